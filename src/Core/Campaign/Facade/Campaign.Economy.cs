/*
 * The economy's part of the facade: markets with their stock, gold and prices, cargo and food,
 * wages, buying and selling goods, the merchants' own caravans, and the forwarders to the
 * caravan, clan caravan, workshop and contract systems. A good's price rises as a market's stock
 * falls and drops as it fills, so goods are cheap where they are made; the trade rate then takes
 * the buyer's or seller's cut, which the trader's skill narrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Goods = TabsBannerlord.Core.Content.TradeGoods;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class TradeQuote
    {
        public long Total;
        public string Reason = "";
        public bool Ok => string.IsNullOrEmpty(Reason);
    }

    public sealed class ShoppingLine
    {
        public string GoodId = "", Name = "", Reason = "";
        public int Count;
        public long AveragePrice, Total;
        public double Weight;
    }

    /// <summary>What a shopping list costs and weighs now; Reason names the first line or limit that stops it.</summary>
    public sealed class ShoppingQuote
    {
        public string Reason = "";
        public long Total;
        public double Weight;
        public List<ShoppingLine> Lines = new List<ShoppingLine>();
        public bool Ok => string.IsNullOrEmpty(Reason);
    }

    /// <summary>One labelled part of a daily change.</summary>
    public sealed class StatLine { public string Label = ""; public double Value; }

    /// <summary>A town's or castle's food stores: what they hold and can hold, and tomorrow's change by cause.</summary>
    public sealed class FoodForecast
    {
        public double Stock, Capacity, Change, DaysLeft = double.PositiveInfinity;
        /// <summary>Besieged: the fields give nothing. Starving: the stores are empty and still falling.</summary>
        public bool Besieged, Starving;
        public List<StatLine> Lines = new List<StatLine>();
    }

    /// <summary>What a village makes: the good and how much a day at full output.</summary>
    public sealed class VillageProductInfo { public string Name = "", GoodId = ""; public double GoodsPerDay; }

    public sealed partial class Campaign
    {
        /// <summary>No market holds more than this of one good.</summary>
        public const int MarketStockCap = 500;
        /// <summary>Seed purse of a merchant caravan and the guards it keeps.</summary>
        const long MerchantPurse = 1000;
        const int MerchantGuards = 8;

        CaravansSystem _caravans; internal CaravansSystem CaravansSystem => _caravans ??= new CaravansSystem(this);
        ClanCaravansSystem _clanCaravans; internal ClanCaravansSystem ClanCaravansSystem => _clanCaravans ??= new ClanCaravansSystem(this);
        EnterprisesSystem _enterprises; internal EnterprisesSystem EnterprisesSystem => _enterprises ??= new EnterprisesSystem(this);
        ContractsSystem _contracts; internal ContractsSystem ContractsSystem => _contracts ??= new ContractsSystem(this);

        partial void StartedEconomy()
        {
            CaravansSystem.EnsureCaravanFields();
            ClanCaravansSystem.EnsureClanCaravanFields();
            EnterprisesSystem.EnsureEnterpriseFields();
            ContractsSystem.EnsureContractFields();
            EnsureMarkets();
        }

        /// <summary>A caravan that has reached the market it set out for trades there.</summary>
        partial void HourlyEconomy()
        {
            foreach (var c in State.Caravans.Where(x => x.IsActive).ToList())
            {
                var p = State.Parties.Get(c.PartyId);
                if (p != null && p.State == PartyState.InSettlement && p.DestinationSettlementId == p.CurrentSettlementId
                    && c.LastArrivalSettlementId != p.CurrentSettlementId)
                    CaravansSystem.CaravanTradeArrival(p, State.Settlements.Get(p.CurrentSettlementId));
            }
        }

        partial void DailyEconomy()
        {
            EnsureMarkets();
            RestockMarkets();
            DailySettlementFood();
            CaravansSystem.DailyCaravans();
            EnterprisesSystem.DailyEnterprises();
            ContractsSystem.DailyContracts();
            foreach (var p in State.ActiveParties.Where(x => x.Kind == PartyKind.Player || x.Kind == PartyKind.Caravan).ToList()) PartyUpkeep(p);
        }

        // ---------------- markets ----------------

        /// <summary>The stock a market drifts back to: more of what the place makes, food in villages.</summary>
        internal static int UsualStock(Settlement s, string goodId)
        {
            if (s == null || s.Type == SettlementType.Hideout) return 0;
            if (s.Product == goodId) return s.Type == SettlementType.Town ? 120 : s.Type == SettlementType.Village ? 80 : 40;
            if (s.Type == SettlementType.Town) return 40;
            if (s.Type == SettlementType.Castle) return 15;
            return Goods.IsFood(goodId) ? 30 : 5;
        }

        internal static long UsualMarketGold(Settlement s)
        {
            double p = Math.Max(0, s.Prosperity);
            return s.Type == SettlementType.Town ? 2000 + (long)p : s.Type == SettlementType.Castle ? 1000 + (long)(p / 2) : 300 + (long)p;
        }

        /// <summary>Lays down every settlement market that has none yet (hideouts have none).</summary>
        internal void EnsureMarkets()
        {
            foreach (var s in State.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                if (s.Market == null) s.Market = new MarketState();
                if (s.Market.Initialized) continue;
                foreach (var g in Goods.All) s.Market.Stock[g.Id] = UsualStock(s, g.Id);
                s.Market.Gold = UsualMarketGold(s);
                s.Market.Initialized = true;
                State.Touch();
            }
        }

        /// <summary>
        /// A day of making and using: each good's stock moves a tenth of the way back to its usual
        /// level (at least one unit), and the merchants' gold a twentieth. A town's or castle's
        /// food goes by its stores instead (DailySettlementFood).
        /// </summary>
        void RestockMarkets()
        {
            foreach (var s in State.Settlements.Where(x => x.Market != null && x.Market.Initialized))
            {
                foreach (var g in Goods.All.Where(g => s.Type == SettlementType.Village || g.Category != GoodCategory.Food))
                {
                    int stock = MarketStock(s, g.Id), diff = UsualStock(s, g.Id) - stock;
                    if (diff != 0) s.Market.Stock[g.Id] = stock + (diff > 0 ? Math.Max(1, diff / 10) : Math.Min(-1, diff / 10));
                }
                long gold = UsualMarketGold(s) - s.Market.Gold;
                s.Market.Gold += gold / 20;
            }
        }

        public int MarketStock(Settlement s, string goodId)
        {
            int n;
            return s?.Market?.Stock != null && goodId != null && s.Market.Stock.TryGetValue(goodId, out n) ? Math.Max(0, n) : 0;
        }

        /// <summary>Gold paid to a market's merchants for what they sell.</summary>
        public void PayMarket(Party payer, MarketState market, long amount)
        {
            if (market == null || amount <= 0) return;
            market.Gold += amount;
        }

        /// <summary>
        /// Share of a good's value a trader pays or gets: buying at 110% and selling at 80%
        /// untrained, 102% and 92% at trade 300; haggling moves both the trader's way.
        /// </summary>
        public static double TradeRate(bool buying, int skill, double haggle = 0)
        {
            double t = Math.Max(0, Math.Min(300, skill)) / 300.0, h = Math.Max(0, Math.Min(0.05, haggle));
            return buying ? 1.10 - 0.08 * t - h : 0.80 + 0.12 * t + h;
        }

        /// <summary>
        /// One unit's price with the market holding stock units: the base price times the scarcity,
        /// which is 1 at a town's ordinary 40 units, 5/3 when empty and falls as it fills (so goods
        /// are cheap where they are made), then the trade rate.
        /// </summary>
        public long CommodityPrice(Settlement s, string goodId, bool buying, int stock, int tradeSkill = 0, double haggle = 0)
        {
            var good = Goods.Get(goodId);
            if (good == null || s == null) return 0;
            double scarcity = Math.Max(0.2, 100.0 / (60 + Math.Max(0, stock)));
            return Math.Max(1, (long)Math.Round(good.BasePrice * scarcity * TradeRate(buying, tradeSkill, haggle)));
        }

        public int PlayerTradeSkill() { return Math.Max(0, Math.Min(300, State.PlayerHero?.Skill("trade") ?? 0)); }
        public double PlayerHaggle() { return Math.Max(0, ClanPerk(State.PlayerClan, PerkEffect.TradePrices)) / 100.0; }

        /// <summary>The market the player can trade at now: the friendly settlement the party is inside.</summary>
        Settlement PlayerMarket()
        {
            var s = CurrentSettlement();
            return s != null && s.Market != null && s.Market.Initialized && CanEnter(State.PlayerParty, s) ? s : null;
        }

        /// <summary>Price of n units bought (stock falling) or sold (stock rising) one by one.</summary>
        long BatchPrice(Settlement s, string goodId, int n, bool buying)
        {
            int stock = MarketStock(s, goodId), skill = PlayerTradeSkill();
            double haggle = PlayerHaggle();
            long total = 0;
            for (int i = 0; i < n; i++) total += CommodityPrice(s, goodId, buying, buying ? stock - i : stock + i + 1, skill, haggle);
            return total;
        }

        public TradeQuote QuoteTrade(string goodId, int count, bool buying)
        {
            var q = new TradeQuote { Reason = CargoCommandReason() };
            if (!q.Ok) return q;
            var s = PlayerMarket();
            var good = Goods.Get(goodId);
            var party = State.PlayerParty;
            if (s == null) q.Reason = "Trade at a friendly settlement's market.";
            else if (good == null) q.Reason = "Nobody trades in that.";
            else if (count <= 0) q.Reason = "Choose how many.";
            else if (buying && MarketStock(s, goodId) < count) q.Reason = "The market hasn't got that many.";
            else if (!buying && CargoCount(party, goodId) < count) q.Reason = "You haven't got that many.";
            else if (!buying && MarketStock(s, goodId) + count > MarketStockCap) q.Reason = "The market is full of it.";
            if (!q.Ok) return q;
            q.Total = BatchPrice(s, goodId, count, buying);
            if (buying && State.PlayerClan.Gold < q.Total) q.Reason = "Not enough gold: it costs " + q.Total + ".";
            else if (buying && CargoWeight(party) + good.Weight * count > CargoCapacity(party) + 1e-9) q.Reason = "No room in your cargo.";
            else if (buying && s.Market.Gold > long.MaxValue - q.Total) q.Reason = "The merchants can't take that much.";
            else if (!buying && s.Market.Gold < q.Total) q.Reason = "The merchants can't afford that.";
            else if (!buying && State.PlayerClan.Gold > long.MaxValue - q.Total) q.Reason = "Your treasury can't take that much.";
            return q;
        }

        /// <summary>Buys or sells count units at the local market, gold through the Trade ledger.</summary>
        public CommandResult TradeGoods(string goodId, int count, bool buying)
        {
            var q = QuoteTrade(goodId, count, buying);
            if (!q.Ok) return CommandResult.Fail(q.Reason);
            var s = PlayerMarket();
            var party = State.PlayerParty;
            var name = Goods.Get(goodId).Name;
            int stock = MarketStock(s, goodId), held = CargoCount(party, goodId);
            s.Market.Stock[goodId] = buying ? stock - count : stock + count;
            long paid = buying ? q.Total : TakeCargoCost(goodId, count, held);
            SetCargo(party, goodId, buying ? held + count : held - count);
            if (buying) { PayMarket(party, s.Market, q.Total); AddCargoCost(goodId, paid); }
            else
            {
                s.Market.Gold -= q.Total;
                // A sale above what the goods cost teaches Trade: a tenth of the margin, at most 100 a day.
                if (q.Total > paid) GrantDailySkillExperience(State.PlayerHero, "trade", (q.Total - paid) * 0.1, 100);
            }
            State.Transact(State.PlayerClan, buying ? -q.Total : q.Total, LedgerAccount.Trade, (buying ? "Bought " : "Sold ") + count + " " + name + " at " + s.Name);
            State.Touch();
            return CommandResult.Success((buying ? "Bought " : "Sold ") + count + " " + name + " for " + q.Total + " denars.");
        }

        /// <summary>Prices every line of the list at the local market, lines in id order.</summary>
        public ShoppingQuote QuoteShoppingList(SortedDictionary<string, int> list)
        {
            var q = new ShoppingQuote();
            var s = PlayerMarket();
            foreach (var kv in list ?? new SortedDictionary<string, int>(StringComparer.Ordinal))
            {
                var good = Goods.Get(kv.Key);
                var line = new ShoppingLine { GoodId = kv.Key, Name = good?.Name ?? kv.Key, Count = kv.Value };
                if (good == null) line.Reason = "Nobody trades in that.";
                else if (kv.Value <= 0) line.Reason = "Choose how many.";
                else if (s == null) line.Reason = "Not for sale here.";
                else if (MarketStock(s, kv.Key) < kv.Value) line.Reason = "Only " + MarketStock(s, kv.Key) + " in stock.";
                else
                {
                    line.Total = BatchPrice(s, kv.Key, kv.Value, true);
                    line.AveragePrice = line.Total / kv.Value;
                    line.Weight = good.Weight * kv.Value;
                }
                q.Total += line.Total; q.Weight += line.Weight;
                q.Lines.Add(line);
                if (q.Ok && line.Reason.Length > 0) q.Reason = line.Name + ": " + line.Reason;
            }
            if (!q.Ok) return q;
            q.Reason = CargoCommandReason();
            if (!q.Ok) return q;
            var party = State.PlayerParty;
            if (s == null) q.Reason = "Trade at a friendly settlement's market.";
            else if (q.Lines.Count == 0) q.Reason = "The list is empty.";
            else if (State.PlayerClan.Gold < q.Total) q.Reason = "Not enough gold: the list costs " + q.Total + ".";
            else if (CargoWeight(party) + q.Weight > CargoCapacity(party) + 1e-9) q.Reason = "No room in your cargo for all of it.";
            else if (s.Market.Gold > long.MaxValue - q.Total) q.Reason = "The merchants can't take that much.";
            return q;
        }

        /// <summary>Buys the whole list or nothing.</summary>
        public CommandResult BuyShoppingList(SortedDictionary<string, int> list)
        {
            var q = QuoteShoppingList(list);
            if (!q.Ok) return CommandResult.Fail(q.Reason);
            var s = PlayerMarket();
            var party = State.PlayerParty;
            foreach (var line in q.Lines)
            {
                s.Market.Stock[line.GoodId] = MarketStock(s, line.GoodId) - line.Count;
                SetCargo(party, line.GoodId, CargoCount(party, line.GoodId) + line.Count);
                AddCargoCost(line.GoodId, line.Total);
            }
            PayMarket(party, s.Market, q.Total);
            State.Transact(State.PlayerClan, -q.Total, LedgerAccount.Trade, "Bought a shopping list at " + s.Name);
            State.Touch();
            return CommandResult.Success("Bought " + q.Lines.Sum(l => l.Count) + " goods for " + q.Total + " denars.");
        }

        // ---------------- cargo ----------------

        public int CargoCount(Party p, string goodId)
        {
            int n;
            return p?.Cargo != null && goodId != null && p.Cargo.TryGetValue(goodId, out n) ? Math.Max(0, n) : 0;
        }

        /// <summary>Sets a good's count; none left removes the entry, and for the player what it cost.</summary>
        void SetCargo(Party p, string goodId, int count)
        {
            if (count > 0) { p.Cargo[goodId] = count; return; }
            p.Cargo.Remove(goodId);
            if (p.Id == State.PlayerPartyId) State.PlayerCargoCosts.Remove(goodId);
        }

        void AddCargoCost(string goodId, long cost)
        {
            long had; State.PlayerCargoCosts.TryGetValue(goodId, out had);
            State.PlayerCargoCosts[goodId] = had + cost;
        }

        /// <summary>The share of what the player's goods cost that count of held units carry, taken off the record.</summary>
        long TakeCargoCost(string goodId, int count, int held)
        {
            long had; State.PlayerCargoCosts.TryGetValue(goodId, out had);
            long share = held <= 0 ? 0 : count >= held ? had : (long)((decimal)had * count / held);
            State.PlayerCargoCosts[goodId] = had - share;
            return share;
        }

        /// <summary>Goods by their weight; anything the goods table doesn't know weighs 1. Provisions weigh nothing.</summary>
        public double CargoWeight(Party p)
        {
            return p?.Cargo == null ? 0 : p.Cargo.Where(kv => kv.Value > 0).Sum(kv => (Goods.Get(kv.Key)?.Weight ?? 1) * kv.Value);
        }

        /// <summary>20 for the party, 5 per troop and 10 per hero; a caravan's pack train adds 100.</summary>
        public double CargoCapacity(Party p)
        {
            if (p == null) return 0;
            return 20 + 5 * p.Troops.TotalTroops + 10 * p.Troops.Heroes.Count + (p.Kind == PartyKind.Caravan ? 100 : 0);
        }

        public string CargoDropReason(string goodId, int count)
        {
            var r = CargoCommandReason();
            if (r.Length > 0) return r;
            if (count <= 0) return "Choose how many.";
            return CargoCount(State.PlayerParty, goodId) < count ? "You haven't got that many." : "";
        }

        public CommandResult DropCargo(string goodId, int count)
        {
            var r = CargoDropReason(goodId, count);
            if (r.Length > 0) return CommandResult.Fail(r);
            var party = State.PlayerParty;
            TakeCargoCost(goodId, count, CargoCount(party, goodId));
            SetCargo(party, goodId, CargoCount(party, goodId) - count);
            State.Touch();
            return CommandResult.Success("Threw away " + count + " " + (Goods.Get(goodId)?.Name ?? goodId) + ".");
        }

        // ---------------- food and wages ----------------

        /// <summary>Provisions: the food a party carries apart from food goods.</summary>
        public static double Provisions(Party p) { return p == null ? 0 : Math.Max(0, p.Food); }

        public int EdibleCargoTotal(Party p)
        {
            return p?.Cargo == null ? 0 : p.Cargo.Where(kv => Goods.IsFood(kv.Key)).Sum(kv => Math.Max(0, kv.Value));
        }

        public double FoodSupply(Party p) { return Provisions(p) + EdibleCargoTotal(p); }

        public string FoodSupplyBreakdown(Party p)
        {
            var parts = new List<string> { Provisions(p).ToString("0.#") + " provisions" };
            foreach (var g in Goods.All.Where(g => g.Category == GoodCategory.Food && CargoCount(p, g.Id) > 0))
                parts.Add(CargoCount(p, g.Id) + " " + g.Name.ToLowerInvariant());
            return string.Join(", ", parts) + ".";
        }

        /// <summary>Each troop, hero and prisoner eats a tenth of a unit a day.</summary>
        public double DailyFoodNeed(Party p)
        {
            return p == null ? 0 : (p.Troops.TotalTroops + p.Troops.Heroes.Count + p.Prisoners.TotalTroops + p.Prisoners.Heroes.Count) / 10.0;
        }

        /// <summary>The troops' daily pay by their units' wages.</summary>
        public double DailyWages(Party p)
        {
            return p == null ? 0 : p.Troops.Stacks.Sum(s => (double)(UnitDef(s.UnitId)?.DailyWage ?? 0) * s.Total);
        }

        /// <summary>The food goods in a settlement's market.</summary>
        public double SettlementFood(Settlement s)
        {
            return s?.Market?.Stock == null ? 0 : Goods.All.Where(g => g.Category == GoodCategory.Food).Sum(g => MarketStock(s, g.Id));
        }

        public string SettlementFoodBreakdown(Settlement s)
        {
            var parts = Goods.All.Where(g => g.Category == GoodCategory.Food && MarketStock(s, g.Id) > 0).Select(g => MarketStock(s, g.Id) + " " + g.Name.ToLowerInvariant()).ToList();
            return parts.Count == 0 ? "no food" : string.Join(", ", parts);
        }

        /// <summary>What one unit of provisions costs here: the cheapest food good in stock, else the rules' food price.</summary>
        public double FoodPrice(Settlement s)
        {
            var g = Goods.All.Where(x => x.Category == GoodCategory.Food && MarketStock(s, x.Id) > 0)
                .OrderBy(x => CommodityPrice(s, x.Id, true, MarketStock(s, x.Id))).FirstOrDefault();
            return g == null ? Rules.FoodPrice : CommodityPrice(s, g.Id, true, MarketStock(s, g.Id));
        }

        /// <summary>
        /// Takes up to amount food from the market, cheapest goods first; the market gives whole
        /// units, so a part unit costs it a whole one. Returns what the taker got.
        /// </summary>
        public double TakeSettlementFood(Settlement s, double amount)
        {
            int want = (int)Math.Ceiling(Math.Max(0, amount) - 1e-9), taken = 0;
            foreach (var g in Goods.All.Where(x => x.Category == GoodCategory.Food).OrderBy(x => CommodityPrice(s, x.Id, true, MarketStock(s, x.Id))).ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                int n = Math.Min(want - taken, MarketStock(s, g.Id));
                if (n <= 0) continue;
                s.Market.Stock[g.Id] = MarketStock(s, g.Id) - n;
                taken += n;
            }
            return Math.Min(Math.Max(0, amount), taken);
        }

        public void AddSettlementFood(Settlement s, string goodId, double amount)
        {
            if (s?.Market?.Stock == null || amount < 1) return;
            s.Market.Stock[goodId] = Math.Min(MarketStockCap, MarketStock(s, goodId) + (int)Math.Floor(amount));
        }

        /// <summary>
        /// Tomorrow's food for a town or castle: its fields and its villages bring food, the
        /// townsfolk (by prosperity), the garrison and the militia eat it; null for other places.
        /// </summary>
        public FoodForecast SettlementFoodForecast(Settlement s)
        {
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return null;
            bool town = s.Type == SettlementType.Town;
            // Each granary level stores 120 more and cuts what is eaten by a tenth.
            int granary = ProjectLevel(s, "project.granary");
            double use = 1 - 0.1 * granary;
            var f = new FoodForecast { Stock = SettlementFood(s), Capacity = (town ? 200 + Math.Max(0, s.Prosperity) / 10 : 150) + 120 * granary };
            void Line(string label, double value) { if (value != 0) f.Lines.Add(new StatLine { Label = label, Value = value }); }
            Line("Fields", IsSettlementBesieged(s) ? 0 : town ? 8 : 3);
            Line("Villages", BoundVillagesOf(s).Where(v => VillageSuppliesFief(v, s)).Sum(v => VillageFoodToFief(v)));
            if (town) Line("Townsfolk", -Math.Max(0, s.Prosperity) / 500 * use);
            Line("Garrison", -s.Garrison.TotalTroops / 10.0 * use);
            Line("Militia", -Math.Max(0, s.Militia) / 20.0 * use);
            f.Change = f.Lines.Sum(l => l.Value);
            if (f.Change < 0) f.DaysLeft = f.Stock / -f.Change;
            f.Besieged = IsSettlementBesieged(s); f.Starving = f.Stock <= 0 && f.Change < 0;
            return f;
        }

        IEnumerable<Settlement> BoundVillagesOf(Settlement s) { return State.Settlements.Where(v => v.Type == SettlementType.Village && v.BoundTo == s.Id); }

        public VillageProductInfo VillageProduct(Settlement v)
        {
            var good = v?.Type == SettlementType.Village ? Goods.Get(v.Product) : null;
            return good == null ? null : new VillageProductInfo { GoodId = good.Id, Name = good.Name + (good.Category == GoodCategory.Food ? " farms" : " makers"), GoodsPerDay = 2 + Math.Max(0, v.Prosperity) / 200 };
        }

        /// <summary>Share of its output a village makes today: none while it is being raided, less the damage a raid left.</summary>
        public double VillageOutputFactor(Settlement v) { return v == null || IsVillageBeingRaided(v) ? 0 : 1 - Math.Max(0, Math.Min(100, v.VillageRecovery?.Damage ?? 0)) / 100.0; }

        /// <summary>A village feeds its own town or castle while neither is hostile to the other, the fief isn't besieged and it produces.</summary>
        public bool VillageSuppliesFief(Settlement v, Settlement fief)
        {
            return v != null && fief != null && v.BoundTo == fief.Id && !IsSettlementBesieged(fief) && VillageOutputFactor(v) > 0
                && !State.AreHostile(State.Clans.Get(v.OwnerClanId), State.Clans.Get(fief.OwnerClanId));
        }

        /// <summary>Food a village sends its fief each day: one, and one more per 200 hearths, at its output.</summary>
        public double VillageFoodToFief(Settlement v) { return v == null ? 0 : (1 + Math.Max(0, v.Prosperity) / 200) * VillageOutputFactor(v); }

        /// <summary>The day's food in each town and castle: what comes in is stored as grain up to capacity; what is eaten goes cheapest first.</summary>
        void DailySettlementFood()
        {
            foreach (var s in State.Settlements.Where(x => x.Market != null && x.Market.Initialized))
            {
                var f = SettlementFoodForecast(s);
                if (f == null) continue;
                double change = Math.Round(f.Change);
                if (change > 0) AddSettlementFood(s, "good.grain", Math.Min(change, Math.Max(0, Math.Floor(f.Capacity - f.Stock))));
                else if (change < 0) TakeSettlementFood(s, -change);
            }
        }

        /// <summary>
        /// A day's keep: the party eats its provisions, then its food goods cheapest first, and
        /// pays its troops (the player's from the clan treasury, a caravan from its purse). Going
        /// short of either lowers morale.
        /// </summary>
        void PartyUpkeep(Party p)
        {
            double need = DailyFoodNeed(p), fromStores = Math.Min(need, Provisions(p));
            p.Food -= fromStores; need -= fromStores;
            foreach (var g in Goods.All.Where(x => x.Category == GoodCategory.Food).OrderBy(x => x.BasePrice).ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                int n = Math.Min(CargoCount(p, g.Id), (int)Math.Ceiling(need - 1e-9));
                if (n <= 0) continue;
                if (p.Id == State.PlayerPartyId) TakeCargoCost(g.Id, n, CargoCount(p, g.Id));
                SetCargo(p, g.Id, CargoCount(p, g.Id) - n);
                // A unit eaten in part leaves the rest as provisions.
                p.Food += Math.Max(0, n - need);
                need = Math.Max(0, need - n);
            }
            if (need > 1e-9) { p.StarvingDays++; p.Morale = Math.Max(0, p.Morale - 10); }
            else p.StarvingDays = 0;
            long wages = (long)Math.Ceiling(DailyWages(p));
            if (wages <= 0) return;
            var clan = State.Clans.Get(p.ClanId);
            bool player = p.Id == State.PlayerPartyId;
            long purse = player ? Math.Max(0, clan?.Gold ?? 0) : Math.Max(0, p.Gold), paid = Math.Min(wages, purse);
            if (player) State.Transact(clan, -paid, LedgerAccount.Wages, "Wages for " + p.Name);
            else p.Gold -= paid;
            if (paid < wages)
            {
                p.Morale = Math.Max(0, p.Morale - 5);
                if (player) Raise(CampaignEventKind.Warning, "Your treasury couldn't meet the troops' wages.", false);
            }
            State.Touch();
        }

        // ---------------- merchant caravans ----------------

        /// <summary>A caravan the player's clan sent out: always shown where it is.</summary>
        public bool IsPlayerCaravan(Party p) { return p != null && p.Kind == PartyKind.Caravan && !IsMerchantCaravan(p) && p.ClanId == State.PlayerClanId; }
        public bool IsMerchantCaravan(Party p) { return p != null && p.Kind == PartyKind.Caravan && !string.IsNullOrEmpty(p.MerchantTownId); }

        /// <summary>
        /// Guards for a caravan of a culture: count troops spread over the culture's town recruits
        /// by weight (largest first, remainders to the front), or its basic troop when it has none.
        /// </summary>
        public List<(string UnitId, int Count)> MerchantCaravanEscort(string cultureId, int count)
        {
            var result = new List<(string UnitId, int Count)>();
            var culture = Content.Cultures.Get(cultureId) ?? State.CustomContent?.Cultures?.FirstOrDefault(x => x.Id == cultureId);
            if (culture == null || count <= 0) return result;
            var table = culture.TownRecruits.Where(w => w.Weight > 0 && UnitDef(w.Unit) != null)
                .OrderByDescending(w => w.Weight).ThenBy(w => w.Unit, StringComparer.Ordinal).ToList();
            if (table.Count == 0)
            {
                if (UnitDef(culture.BasicTroop) != null) result.Add((culture.BasicTroop, count));
                return result;
            }
            double total = table.Sum(w => w.Weight);
            var counts = table.Select(w => (int)Math.Floor(count * w.Weight / total)).ToArray();
            for (int i = 0; counts.Sum() < count; i = (i + 1) % counts.Length) counts[i]++;
            for (int i = 0; i < table.Count; i++)
                if (counts[i] > 0) result.Add((table[i].Unit, counts[i]));
            return result;
        }

        /// <summary>Each town whose holder is a living clan, with an open market, that has no merchant caravan out.</summary>
        IEnumerable<Settlement> MerchantTownsWithoutCaravan()
        {
            return State.Settlements.Where(s => s.Type == SettlementType.Town && s.Market != null && s.Market.Initialized
                    && State.Clans.Get(s.OwnerClanId) is Clan owner && !owner.IsEliminated && !owner.IsBandit
                    && !State.Caravans.Any(c => c.Merchant && c.IsActive && c.HomeSettlementId == s.Id))
                .OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>Every town's merchants send out their first caravan, at no cost.</summary>
        public void StartMerchantCaravans()
        {
            State.MerchantCaravansStarted = true;
            foreach (var town in MerchantTownsWithoutCaravan()) FormMerchantCaravan(town);
            State.Touch();
        }

        Party FormMerchantCaravan(Settlement town)
        {
            var escort = MerchantCaravanEscort(town.CultureId, MerchantGuards);
            if (escort.Count == 0) return null;
            long now = State.Clock.Minute;
            var p = new Party
            {
                Id = State.Ids.Allocate("party"), Name = town.Name + " merchants", Kind = PartyKind.Caravan, ClanId = town.OwnerClanId,
                HomeSettlementId = town.Id, MerchantTownId = town.Id, State = PartyState.InSettlement, CurrentSettlementId = town.Id,
                Position = town.Position, Gold = MerchantPurse, CreatedAtMinute = now, NextThinkMinute = now,
                WaitUntilMinute = now + 60 * State.Random.Get("merchantcaravans").Range(1, 13)
            };
            foreach (var (unitId, n) in escort) p.Troops.Add(unitId, n);
            State.Parties.Add(p);
            State.Caravans.Add(new CaravanState { Id = State.Ids.Allocate("caravan"), PartyId = p.Id, OwnerClanId = p.ClanId, HomeSettlementId = town.Id, StartedMinute = now, Merchant = true });
            CaravansSystem.ResupplyCaravan(p, town);
            State.AddLog(LogCategory.Economy, "The merchants of " + town.Name + " sent out a caravan.", p.Id, town.Id);
            return p;
        }

        /// <summary>
        /// Starts the merchants' caravans on a campaign that has none yet; afterwards a town whose
        /// caravan was lost sends another once its merchants can pay the purse and guards and keep
        /// 2000 in hand.
        /// </summary>
        public void DailyMerchantCaravans()
        {
            if (!State.MerchantCaravansStarted) { StartMerchantCaravans(); return; }
            foreach (var town in MerchantTownsWithoutCaravan())
            {
                long cost = MerchantPurse + MerchantCaravanEscort(town.CultureId, MerchantGuards).Sum(e => (long)(UnitDef(e.UnitId)?.RecruitCost ?? 0) * e.Count);
                if (town.Market.Gold < cost + 2000) continue;
                if (FormMerchantCaravan(town) == null) continue;
                town.Market.Gold -= cost;
                State.Touch();
            }
        }

        /// <summary>
        /// Keeps a merchant caravan under the colours of whoever holds its town; one without its
        /// town, its guards or its party is lost. True when the record changed.
        /// </summary>
        public bool ReconcileMerchantCaravan(CaravanState c)
        {
            var p = State.Parties.Get(c.PartyId);
            var town = State.Settlements.Get(c.HomeSettlementId);
            var holder = State.Clans.Get(town?.OwnerClanId);
            bool alive = p != null && p.Kind == PartyKind.Caravan && p.IsAlive;
            if (alive && p.Troops.TotalTroops > 0 && holder != null && !holder.IsEliminated && !holder.IsBandit)
            {
                if (p.ClanId == holder.Id && c.OwnerClanId == holder.Id) return false;
                p.ClanId = c.OwnerClanId = holder.Id;
                return true;
            }
            if (alive)
            {
                p.Troops.Stacks.Clear();
                OutcomeCommitter.DestroyParty(this, p, "its merchants gave up");
            }
            c.Status = "Lost";
            c.CargoCosts.Clear();
            State.AddLog(LogCategory.Economy, (p?.Name ?? "A merchant caravan") + " was lost.", c.PartyId);
            return true;
        }

        /// <summary>
        /// At home the merchants bank the purse above its seed, top a short one up from the
        /// market's gold above 2000, and hire guards back up to strength from the same gold.
        /// </summary>
        public void SettleMerchantAccounts(Party p, Settlement town)
        {
            if (p == null || town?.Market == null) return;
            if (p.Gold > MerchantPurse && town.Market.Gold <= long.MaxValue - (p.Gold - MerchantPurse))
            {
                town.Market.Gold += p.Gold - MerchantPurse;
                p.Gold = MerchantPurse;
            }
            else if (p.Gold < MerchantPurse && town.Market.Gold > 2000)
            {
                long top = Math.Min(MerchantPurse - p.Gold, town.Market.Gold - 2000);
                town.Market.Gold -= top; p.Gold += top;
            }
            int open = MerchantGuards - p.Troops.TotalTroops;
            foreach (var (unitId, n) in MerchantCaravanEscort(town.CultureId, open))
            {
                long cost = Math.Max(0, UnitDef(unitId)?.RecruitCost ?? 0);
                int hired = cost == 0 ? n : (int)Math.Min(n, Math.Max(0, town.Market.Gold - 2000) / cost);
                if (hired <= 0) continue;
                p.Troops.Add(unitId, hired);
                town.Market.Gold -= hired * cost;
            }
            State.Touch();
        }

        /// <summary>Home when its guards are down to three or its purse has tripled.</summary>
        public bool MerchantCaravanShouldGoHome(Party p) { return p.Troops.TotalHealthy < 4 || p.Gold > 3 * MerchantPurse; }

        /// <summary>Where an empty merchant caravan goes to buy: its own town if it can reach it, else the nearest.</summary>
        public Settlement MerchantSourceTown(Party p, Settlement current, List<Settlement> others)
        {
            var towns = (others ?? new List<Settlement>()).Where(s => s.Type == SettlementType.Town).ToList();
            return towns.FirstOrDefault(s => s.Id == p.MerchantTownId)
                ?? towns.OrderBy(s => Common.Vec2.Distance(p.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        // ---------------- caravans ----------------

        public string LaunchCaravanReason(string companionId, string unitId) { return CaravansSystem.LaunchCaravanReason(companionId, unitId); }
        public CommandResult LaunchCaravan(string companionId, string unitId) { return CaravansSystem.LaunchCaravan(companionId, unitId); }
        public string CaravanActionReason(string id, string action, long amount = 0) { return CaravansSystem.CaravanActionReason(id, action, amount); }
        public CommandResult RecallCaravan(string id) { return CaravansSystem.RecallCaravan(id); }
        public CommandResult FundCaravan(string id, long amount) { return CaravansSystem.FundCaravan(id, amount); }
        public CommandResult WithdrawCaravan(string id, long amount) { return CaravansSystem.WithdrawCaravan(id, amount); }
        public CommandResult DisbandCaravan(string id) { return CaravansSystem.DisbandCaravan(id); }
        public (int Guards, int Prisoners) CaravanDisbandLosses(string id) { return CaravansSystem.CaravanDisbandLosses(id); }
        public int CaravanTradeSkill(Party p) { return CaravansSystem.CaravanTradeSkill(p); }
        internal CaravanState CaravanFor(Party p) { return CaravansSystem.CaravanFor(p); }
        internal void ResupplyCaravan(Party p, Settlement s) { CaravansSystem.ResupplyCaravan(p, s); }
        public void ReconcileCaravans() { CaravansSystem.ReconcileCaravans(); }
        internal void CaravanOptions(Party p, double strength, List<(Party, double, double)> hostiles, List<AiOption> options) { CaravansSystem.CaravanOptions(p, strength, hostiles, options); }
        public void CaravanTradeArrival(Party p, Settlement s) { CaravansSystem.CaravanTradeArrival(p, s); }

        public void DailyClanCaravans() { ClanCaravansSystem.DailyClanCaravans(); }
        internal bool ReconcileClanCaravan(CaravanState c) { return ClanCaravansSystem.ReconcileClanCaravan(c); }
        internal void SettleClanCaravan(Party p, CaravanState c, Settlement home) { ClanCaravansSystem.SettleClanCaravan(p, c, home); }
        internal bool ClanCaravanShouldGoHome(Party p) { return ClanCaravansSystem.ClanCaravanShouldGoHome(p); }
        public bool IsClanCaravan(Party p) { return ClanCaravansSystem.IsClanCaravan(p); }

        // ---------------- workshops ----------------

        public string BuyWorkshopReason(string typeId) { return EnterprisesSystem.BuyWorkshopReason(typeId); }
        public CommandResult BuyWorkshop(string typeId) { return EnterprisesSystem.BuyWorkshop(typeId); }
        public string WorkshopActionReason(string id, string action, long amount = 0) { return EnterprisesSystem.WorkshopActionReason(id, action, amount); }
        public CommandResult SetWorkshopEnabled(string id, bool enabled) { return EnterprisesSystem.SetWorkshopEnabled(id, enabled); }
        public CommandResult FundWorkshop(string id, long amount) { return EnterprisesSystem.FundWorkshop(id, amount); }
        public CommandResult WithdrawWorkshop(string id, long amount) { return EnterprisesSystem.WithdrawWorkshop(id, amount); }
        public CommandResult SellWorkshop(string id) { return EnterprisesSystem.SellWorkshop(id); }
        public string RecharterWorkshopReason(string id) { return EnterprisesSystem.RecharterWorkshopReason(id); }
        public CommandResult RecharterWorkshop(string id) { return EnterprisesSystem.RecharterWorkshop(id); }
        public string AbandonWorkshopReason(string id) { return EnterprisesSystem.AbandonWorkshopReason(id); }
        public CommandResult AbandonWorkshop(string id) { return EnterprisesSystem.AbandonWorkshop(id); }

        // ---------------- contracts ----------------

        public void RefreshContractOffers() { ContractsSystem.RefreshContractOffers(); }
        public IEnumerable<ContractState> CurrentContractOffers() { return ContractsSystem.CurrentContractOffers(); }
        public string ContractAcceptReason(string id) { return ContractsSystem.ContractAcceptReason(id); }
        public CommandResult AcceptContract(string id) { return ContractsSystem.AcceptContract(id); }
        public string ContractCompleteReason(string id) { return ContractsSystem.ContractCompleteReason(id); }
        public CommandResult CompleteContract(string id) { return ContractsSystem.CompleteContract(id); }
        public string ContractAbandonReason(string id) { return ContractsSystem.ContractAbandonReason(id); }
        public CommandResult AbandonContract(string id) { return ContractsSystem.AbandonContract(id); }
        public void DailyContracts() { ContractsSystem.DailyContracts(); }
        public void RecordContractBattle(Encounter encounter, BattleResult result, BattleReport report) { ContractsSystem.RecordContractBattle(encounter, result, report); }
        public static bool IsCargoContract(ContractState contract) { return ContractsSystem.IsCargoContract(contract); }
    }
}
