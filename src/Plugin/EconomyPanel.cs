using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    // The "Trade and treasury" window (I) - buying goods, owning workshops, and
    // the two contract kinds.
    internal sealed partial class EconomyPanel
    {
        private readonly CampaignUi Ui;
        private const float TradeRowHeight = 26f;
        private const float TradeGroupHeight = 22f;
        internal EconomyPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// These forward reads to the host. Writes always go through Ui directly.
        /// </summary>
        private Campaign C { get { return Ui.C; } }
        private int _contractView
        {
            get { return Ui._contractView; }
        }
        private int _economyTab
        {
            get { return Ui._economyTab; }
        }
        private GUIStyle _eyebrow
        {
            get { return Ui._eyebrow; }
        }
        private GUIStyle _heading
        {
            get { return Ui._heading; }
        }
        private GUIStyle _label
        {
            get { return Ui._label; }
        }
        private SortedDictionary<string, int> _shoppingList
        {
            get { return Ui._shoppingList; }
        }
        private bool _shoppingReview
        {
            get { return Ui._shoppingReview; }
        }
        private string _shoppingSettlementId
        {
            get { return Ui._shoppingSettlementId; }
        }
        private GUIStyle _small
        {
            get { return Ui._small; }
        }
        private int _tradeQuantity
        {
            get { return Ui._tradeQuantity; }
        }

        /// <summary>
        /// Restores the defaults: closed, first tab, Active contracts, quantity 1, all scrolls at
        /// the top.
        /// </summary>
        internal void ResetEconomyView()
        {
            Ui._economyOpen = false;
            Ui._economyTab = 0;
            Ui._contractView = 0;
            Ui._tradeQuantity = 1;
            Ui._shopScroll = Ui._bagScroll = Ui._workshopScroll = Ui._contractScroll = Ui._ledgerScroll = Vector2.zero;
            Ui.ResetCaravanView();
        }

    internal void OpenEconomy(int tab = 0)
        {
            if (C == null) return;
            Ui._economyOpen = true;
            // Clamped to the five tabs, indexes 0 to 4.
            Ui._economyTab = Mathf.Clamp(tab, 0, 4);
            // Opening this window closes the other campaign windows.
            Ui._partyOpen = Ui._charactersOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._realmOpen = false;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f;
            // Offers are not refreshed while the player is captive, in an encounter or in battle.
            if (C.State.Player.Activity != PlayerActivity.Captive && C.State.Player.Activity != PlayerActivity.InEncounter && C.State.Player.Activity != PlayerActivity.InBattle) C.RefreshContractOffers();
            // The Contracts tab opens on Active when any contract is active, otherwise on Local
            // offers.
            if (tab == 2) Ui._contractView = C.State.Contracts.Any(contract => contract.Status == ContractStatus.Active) ? 0 : 1;
        }

        internal void DrawEconomy(float w, float h)
        {
            Party party = C.State.PlayerParty;
            Clan clan = C.State.PlayerClan;
            // Without a player party or clan the window closes itself.
            if (party == null || clan == null) { Ui._economyOpen = false; return; }
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 1180f, 770f);
            Ui.Document(r, PaperKind.Ledger);
            Ui.DocTitle(new Rect(r.x + 70f, r.y + 20f, 600f, 40f), "Trade and treasury", UiIcon.Trade);
            Ui.IconValue(new Rect(r.x + 24f, r.y + 76f, 222f, 32f), UiIcon.Gold, clan.Gold.ToString("N0"), "Your clan treasury.");
            Ui.IconValue(new Rect(r.x + 266f, r.y + 76f, 290f, 32f), UiIcon.Quartermaster, string.Format("{0:0.#} / {1:0.#}", C.CargoWeight(party), C.CargoCapacity(party)), "Cargo weight / carrying capacity. Food goods count towards it; provisions weigh nothing.");
            Settlement current = C.State.Settlements.Get(party.CurrentSettlementId);
            Ui.IconValue(new Rect(r.x + 580f, r.y + 76f, 568f, 32f), UiIcon.Town, party.State == PartyState.InSettlement && current != null ? current.Name : "On the road", "Trading and contracts need a friendly settlement.");
            string[] tabs = { "Market & cargo", "Workshops", "Contracts", "Ledger", "Caravans" };
            UiIcon[] tabIcons = { UiIcon.Trade, UiIcon.Engineering, UiIcon.Chronicle, UiIcon.Gold, UiIcon.Horse };
            for (int i = 0; i < tabs.Length; i++)
                if (Ui.TabButton(new Rect(r.x + 24f + i * 226, r.y + 124f, 220f, 38f), tabIcons[i], tabs[i], tabs[i], true, _economyTab == i)) Ui._economyTab = i;
            Rect body = new Rect(r.x + 24f, r.y + 180f, 1132f, 466f);
            if (_economyTab == 0) DrawEconomyMarket(body, party, current);
            else if (_economyTab == 1) DrawEconomyWorkshops(body);
            else if (_economyTab == 2) DrawEconomyContracts(body);
            else if (_economyTab == 3) DrawEconomyLedger(body);
            else Ui.DrawEconomyCaravans(body);
            Ui.PanelFeedback(new Rect(r.x + 24f, r.y + 654f, 1132f, 26f), "");
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 190f, 44f), UiIcon.Back, "Campaign", "Close trade and treasury. [I / Escape]")) Ui._economyOpen = false;
        }

    // Lets You trade in any quantity, and lists every good the party carries, bought or spoils.
    internal void DrawEconomyMarket(Rect r, Party party, Settlement settlement)
        {
            bool local = party.State == PartyState.InSettlement && settlement != null;
            double food = C.DailyFoodNeed(party);
            // The days-of-food figure is shown only when the party eats something, which avoids
            // dividing by zero.
            Ui.IconValue(new Rect(r.x + 8f, r.y + 4f, 520f, 28f), UiIcon.Food,
                Campaign.Provisions(party).ToString("0.#") + " provisions + " + C.EdibleCargoTotal(party) + " food goods" +
                    (food > 0 ? " · " + (C.FoodSupply(party) / food).ToString("0.0") + " days" : ""),
                "Your party's food. " + C.FoodSupplyBreakdown(party) + (food > 0 ? " Your party eats " + food.ToString("0.#") + " a day." : ""));
            int[] quantities = { 1, 5, 10 };
            for (int i = 0; i < quantities.Length; i++)
                if (Ui.Button(new Rect(r.xMax - 238f + i * 82, r.y, 74f, 34f), quantities[i].ToString(), true, _tradeQuantity == quantities[i]))
                    Ui._tradeQuantity = quantities[i];
            Ui.Icon(new Rect(r.xMax - 278f, r.y + 4f, 26f, 26f), UiIcon.Party, Ui.Muted, "How many at a time, for goods and the outfitter's items alike. The Value column is the price of one; the buy and sell arrows show the whole amount.");
            int tradeSkill = C.PlayerTradeSkill();
            Ui.Icon(new Rect(r.xMax - 314f, r.y + 4f, 26f, 26f), UiIcon.Trade, tradeSkill > 0 ? Ui.Brass : Ui.Muted,
                "Trade " + tradeSkill + ": you buy at " + Campaign.TradeRate(true, tradeSkill, C.PlayerHaggle()).ToString("P1") + " and sell at " + Campaign.TradeRate(false, tradeSkill, C.PlayerHaggle()).ToString("P1")
                    + " of each good's market value (110% and 80% untrained; 102% and 92% at 300; trading perks move both your way).\nSelling goods for more than you paid teaches Trade.");

            // The shopping list follows the settlement: it's quotes for the local market.
            string here = local ? settlement.Id : "";
            // Leaving or changing settlement empties the list and closes review. Off a settlement
            // the key is "".
            if (_shoppingSettlementId != here)
            {
                _shoppingList.Clear();
                Ui._shoppingReview = false;
                Ui._shoppingSettlementId = here;
            }
            // An empty list never stays in review mode.
            if (_shoppingList.Count == 0) Ui._shoppingReview = false;
            // The bar reserves 58 px for a 50 px strip at the bottom, leaving an 8 px gap above
            // it.
            float barHeight = _shoppingList.Count > 0 ? 58f : 0f;
            if (barHeight > 0) DrawShoppingBar(new Rect(r.x, r.yMax - 50f, r.width, 50f));

            Rect area = new Rect(r.x, r.y + 42f, r.width, r.height - 42f - barHeight);
            // Review mode replaces both trade columns.
            if (_shoppingReview)
            {
                DrawShoppingReview(area);
                return;
            }
            // Two equal columns with a 14 px gap between them.
            float column = (area.width - 14f) / 2f;
            DrawTradeList(new Rect(area.x, area.y, column, area.height), true, party, settlement, local);
            DrawTradeList(new Rect(area.xMax - column, area.y, column, area.height), false, party, settlement, local);
        }

    /// <summary>
    /// The order here is the Group index. Goods fill 0 to 2 by category, and ItemGroup returns 3 to
    /// 8. Tips also index this array, so reordering it mislabels rows.
    /// </summary>
    private static readonly string[] TradeGroups = { "Food goods", "Raw materials", "Workshop goods", "Weapons", "Shields", "Outfits", "Clothing", "Forged weapons", "Smithing stock" };

    /// <summary>
    /// A row holds either Good (a trade good) or Item (outfitter equipment), and the draw code
    /// branches on which is set. Value is the price of one unit.
    /// </summary>
    private sealed class TradeRow
        {
            public string Id;
            public string Name;
            public string Tip;
            public TradeGoodDef Good;
            public OwnedItemInfo Item;
            public int Count;
            public int Group;
            public long Value;
            public double Weight;
            public UiIcon Icon;
        }

    private GUIStyle _rowBase, _row, _rowRight, _rowHead, _rowHeadRight;

        private void EnsureTradeStyles()
        {
            // Styles are rebuilt only when the host's label style object is replaced. Otherwise
            // the cached copies are reused every frame.
            if (_rowBase == Ui._label && _row != null) return;
            _rowBase = Ui._label;
            _row = new GUIStyle(Ui._label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, fontSize = 14 };
            _rowRight = new GUIStyle(_row) { alignment = TextAnchor.MiddleRight };
            _rowHead = new GUIStyle(Ui._eyebrow) { alignment = TextAnchor.MiddleLeft };
            _rowHeadRight = new GUIStyle(_rowHead) { alignment = TextAnchor.MiddleRight };
        }

        // Each item is quoted once per frame, and every row drawn that frame reuses it.
        private readonly Dictionary<string, EquipmentTradeQuote> _quotes = new Dictionary<string, EquipmentTradeQuote>(StringComparer.Ordinal);
        private int _quoteFrame = -1;

        private EquipmentTradeQuote EquipmentQuote(string id, bool buying)
        {
            // The cache lives for a single frame. A new Time.frameCount empties it, so prices are
            // quoted again each frame and never carry over after stock changes.
            if (_quoteFrame != Time.frameCount) { _quotes.Clear(); _quoteFrame = Time.frameCount; }
            // Buy and sell quotes for the same item are kept apart by the "b:" and "s:" prefix.
            string key = (buying ? "b:" : "s:") + id;
            EquipmentTradeQuote quote;
            if (!_quotes.TryGetValue(key, out quote)) _quotes[key] = quote = C.QuoteEquipmentTrade(id, buying);
            return quote;
        }

        /// <summary>
        /// Forged weapons take the shield icon only when they fit the shield slot. Other weapon
        /// kits show a bow when their role is Ranged.
        /// </summary>
        private UiIcon ItemIcon(TabsBannerlord.Core.State.OwnedItemInfo item)
        {
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Outfit) return UiIcon.Outfit;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Clothing) return UiIcon.Outfit;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Shield) return UiIcon.Shield;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Material) return UiIcon.Anvil;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.CraftedWeapon) return C.EquipmentSlotOf(item.Id) == TabsBannerlord.Core.Content.EquipmentSlot.Shield ? UiIcon.Shield : UiIcon.Anvil;
            return C.WeaponRole(item.Id) == TabsBannerlord.Core.Content.TroopRole.Ranged ? UiIcon.Bow : UiIcon.Sword;
        }

        private static int ItemGroup(TabsBannerlord.Core.State.OwnedItemInfo item)
        {
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.WeaponKit) return 3;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Shield) return 4;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Outfit) return 5;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Clothing) return 6;
            if (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.CraftedWeapon) return 7;
            // Material and any kind not listed above fall into the last group, "Smithing stock".
            return 8;
        }

    // Goods and the outfitter's items in one list, sorted by what they are.
        private List<TradeRow> TradeRows(bool shop, Party party, Settlement settlement, bool local)
        {
            List<TradeRow> rows = new List<TradeRow>();
            int tradeSkill = C.PlayerTradeSkill();
            foreach (TradeGoodDef good in TradeGoods.All)
            {
                // In the shop column, goods show only at a local market. Off a settlement the
                // count is 0, and the row is skipped just below.
                int count = shop ? (local ? C.MarketStock(settlement, good.Id) : 0) : C.CargoCount(party, good.Id);
                if (count <= 0) continue;
                int stock = local ? C.MarketStock(settlement, good.Id) : 0;
                // Buying is priced at the current stock. Selling passes stock + 1, the count the
                // market holds once a unit arrives. Off a settlement the value is 0, which the
                // Value column shows as a dash.
                long value = local ? C.CommodityPrice(settlement, good.Id, shop, shop ? stock : stock + 1, tradeSkill, C.PlayerHaggle()) : 0L;
                rows.Add(new TradeRow
                {
                    Id = good.Id, Name = good.Name, Good = good, Count = count, Value = value, Weight = good.Weight, Icon = EconomyGoodIcon(good.Id),
                    Group = good.Category == GoodCategory.Food ? 0 : good.Category == GoodCategory.Raw ? 1 : 2,
                    Tip = good.Name + "\nWeight " + good.Weight.ToString("0.#") + " each · " + C.CargoCount(party, good.Id) + " in your cargo" + (local ? " · " + stock + " in stock here" : "") + (local ? "\n" + (shop ? "Buy" : "Sell") + " price now: " + value.ToString("N0") + " each (it moves as stock changes)." : "") + (good.Category == GoodCategory.Food ? "\nFood: your party eats it once its provisions run out." : "")
                });
            }
            // What the player is carrying, or what the outfitter stocks.
            SortedDictionary<string, int> equipment = shop
                ? (local && settlement.Type == SettlementType.Town ? settlement.Market?.EquipmentStock : null) as SortedDictionary<string, int> ?? new SortedDictionary<string, int>(StringComparer.Ordinal)
                : party.Equipment ?? new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The outfitter exists only in towns. A missing stock or bag becomes an empty ordinal
            // dictionary, so this loop just draws nothing.
            foreach (KeyValuePair<string, int> line in equipment)
            {
                if (line.Value <= 0) continue;
                TabsBannerlord.Core.State.OwnedItemInfo item = C.ItemInfo(line.Key);
                // Items ItemInfo does not know are left out of the list.
                if (item == null) continue;
                // Shop rows show the list price. Cargo rows show the cached one-unit sale quote.
                long value = shop ? item.Price : EquipmentSalePrice(item);
                rows.Add(new TradeRow
                {
                    Id = item.Id, Name = item.Name, Item = item, Count = line.Value, Value = value, Weight = item.Weight, Icon = ItemIcon(item), Group = ItemGroup(item),
                    Tip = item.Name + "\n" + TradeGroups[ItemGroup(item)] + " · weight " + item.Weight.ToString("0.#") + " each · " + C.EquipmentCount(party, item.Id) + " in your bag" + (local && settlement.Type == SettlementType.Town ? " · " + C.EquipmentStock(settlement, item.Id) + " at the outfitter" : "") + (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.CraftedWeapon ? "\nForged · tier " + item.Crafted.Tier + " · " + TabsBannerlord.Core.Content.Smithing.ClassDef(item.Crafted.Class).Name + EquipmentPanel.ForgedSummary(item.Crafted) : "") + (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Outfit || item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Clothing ? "\nLooks only: no stat changes." : "") + (item.Kind == TabsBannerlord.Core.State.OwnedItemKind.Material ? "\nSmithing stock, for the smithy. A town's outfitter buys it at half its value (" + item.Price.ToString("N0") + ")." : "\nEquip it from a hero's equipment (Characters, H).")
                });
            }
            return rows;
        }

        private long EquipmentSalePrice(TabsBannerlord.Core.State.OwnedItemInfo item)
        {
            return EquipmentQuote(item.Id, false).Total;
        }

        // One row: icon, name, count, then the two numbers that matter - weight and
        // value - which together tell you what the goods are worth to carry.
        private void DrawTradeRow(Rect r, TradeRow row, bool shop, bool local, float nameX, float countX, float countW, float weightX, float weightW, float valueX, float valueW, bool shade)
        {
            if (shade) Ui.Fill(r, new Color(Ui.Paper.r, Ui.Paper.g, Ui.Paper.b, 0.06f));
            int qty = _tradeQuantity;
            if (shop)
            {
                Ui.Icon(new Rect(r.x + 8f, r.y + 2f, 20f, 20f), row.Icon, Ui.Brass);
            }
            else
            {
                // Sell every `qty` you hold, or however much there is of it.
                string reason;
                long oneToTwenty;
                if (row.Good != null)
                {
                    TradeQuote sale = C.QuoteTrade(row.Id, Math.Min(qty, row.Count), false);
                    reason = sale.Reason;
                    oneToTwenty = sale.Total;
                }
                else
                {
                    EquipmentTradeQuote sale = EquipmentQuote(row.Id, false);
                    reason = sale.Reason;
                    // Equipment is quoted per unit, so the tooltip multiplies the one-unit sale
                    // quote by the amount.
                    oneToTwenty = sale.Total * Math.Min(qty, row.Count);
                }
                // Trades never ask for more than the row holds. With qty 10 and 3 held, 3 are
                // sold.
                int amount = Math.Min(qty, row.Count);
                // An empty reason means the trade is allowed. Any text disables the button and
                // becomes its tooltip.
                if (Ui.IconButton(new Rect(r.x + 4f, r.y, 34f, r.height), UiIcon.Back, "", reason.Length == 0 ? "Sell " + amount + " " + row.Name + " for " + oneToTwenty.ToString("N0") + " denars." : reason, reason.Length == 0))
                    Ui.CommandFeedback(row.Good != null ? C.TradeGoods(row.Id, amount, false) : TradeEquipment(row, amount, false));
                Ui.Icon(new Rect(r.x + 46f, r.y + 2f, 20f, 20f), row.Icon, Ui.Brass);
            }
            GUI.Label(new Rect(r.x + nameX, r.y, countX - nameX - 6f, r.height), row.Name, _row);
            GUI.Label(new Rect(r.x + countX, r.y, countW, r.height), row.Count.ToString("N0"), _rowRight);
            // A weight width of 0 hides the weight column.
            if (weightW > 0) GUI.Label(new Rect(r.x + weightX, r.y, weightW, r.height), (row.Weight * row.Count).ToString("0.#"), _rowRight);
            GUI.Label(new Rect(r.x + valueX, r.y, valueW, r.height), local && row.Value > 0 ? row.Value.ToString("N0") : "—", _rowRight);
            Ui.Hint(new Rect(r.x + nameX, r.y, valueX + valueW - nameX, r.height), row.Tip);
            float right = r.x + valueX + valueW + 6f;
            if (shop)
            {
                string reason;
                long total;
                int amount;
                if (row.Good != null)
                {
                    // List buys the whole amount in one go; this sets how many to add.
                    int onList;
                    _shoppingList.TryGetValue(row.Id, out onList);
                    // Adding is allowed only at a local market and only while the list stays
                    // within stock. For example, with 8 in stock and 5 on the list, adding 5 more
                    // is refused.
                    bool canAdd = local && onList + qty <= row.Count;
                    if (Ui.IconButton(new Rect(right, r.y, 42f, r.height), UiIcon.Chronicle, onList > 0 ? onList.ToString() : "", canAdd ? "Add " + qty + " " + row.Name + " to your shopping list" + (onList > 0 ? " (" + onList + " on it now)." : ".") + "\nIt adds up the cost and buys the lot in one go." : "The market does not have that many " + row.Name + ".", canAdd, onList > 0))
                        _shoppingList[row.Id] = onList + qty;
                }
                right += 46f;
                amount = Math.Min(qty, row.Count);
                if (row.Good != null)
                {
                    TradeQuote buy = C.QuoteTrade(row.Id, amount, true);
                    reason = buy.Reason;
                    total = buy.Total;
                }
                else
                {
                    EquipmentTradeQuote deal = EquipmentQuote(row.Id, true);
                    // A blueprint availability reason takes precedence over the trade quote's
                    // reason.
                    string blueprint = HeroEquipmentBlueprints.AvailabilityReason(C, row.Id);
                    reason = !string.IsNullOrEmpty(blueprint) ? blueprint : deal.Reason;
                    total = deal.Total * amount;
                }
                if (Ui.IconButton(new Rect(right, r.y, 34f, r.height), UiIcon.Play, "", reason.Length == 0 ? "Buy " + amount + " " + row.Name + " for " + total.ToString("N0") + " denars." + (row.Good != null ? "" : " It goes in the party bag.") : reason, reason.Length == 0))
                {
                    Ui.CommandFeedback(row.Good != null ? C.TradeGoods(row.Id, amount, true) : TradeEquipment(row, amount, true));
                    // Stop drawing this row once a buy has gone through. Its Count and Value were
                    // read before the trade, so the rest of the row would show stale numbers this
                    // frame.
                    return;
                }
            }
            else
            {
                int amount = Math.Min(qty, row.Count);
                string reason = row.Good != null ? C.CargoDropReason(row.Id, amount) : C.EquipmentDropReason(row.Id, amount);
                string forgone = row.Item?.Kind == TabsBannerlord.Core.State.OwnedItemKind.CraftedWeapon ? " It's gone for good." : "";
                if (Ui.IconButton(new Rect(right, r.y, 24f, r.height), UiIcon.Close, "", reason.Length == 0 ? "Throw away " + amount + " " + row.Name + ". Nobody pays you for it." + forgone : reason, reason.Length == 0))
                {
                    Ui.CommandFeedback(row.Good != null ? C.DropCargo(row.Id, amount) : C.DropEquipment(row.Id, amount));
                    // A drop changes what is held, so quotes cached earlier this frame no longer
                    // hold.
                    _quotes.Clear();
                }
            }
        }

        // The outfitter's items go one at a time: each sale reprices the rest of the
        // stock, so a full batch isn't a multiply of the first quote.
        private CommandResult TradeEquipment(TradeRow row, int count, bool buying)
        {
            int done = 0;
            long paid = 0;
            CommandResult last = null;
            for (int i = 0; i < count; i++)
            {
                // The quote is taken before each trade, so paid adds up what each unit actually
                // went for. The total can differ from the first quote times count.
                long price = C.QuoteEquipmentTrade(row.Id, buying).Total;
                last = C.TradeEquipment(row.Id, buying);
                // Stop at the first refusal. Units already traded stay traded.
                if (!last.Ok) break;
                done++;
                paid += price;
            }
            // Trades change stock and holdings, so any quote cached this frame is dropped.
            _quotes.Clear();
            // If nothing was traded, this returns the refusal itself, or a plain failure when
            // count is 0 or less and no trade was tried.
            if (done == 0) return last ?? CommandResult.Fail("Nothing to trade.");
            // A single unit keeps the engine's own message.
            if (done == 1 && done == count) return last;
            // A partial batch reports what was done and adds the reason it stopped. For example,
            // asking for 5 and getting 3 gives "Bought 3 … for N denars." followed by the refusal.
            return CommandResult.Success((buying ? "Bought " : "Sold ") + done + " " + row.Name + " for " + paid.ToString("N0") + " denars." + (done < count ? " " + last.Message : ""));
        }

    // The shopping list: plan what you want, see what it costs, buy the lot.
    internal void DrawShoppingBar(Rect r)
        {
            ShoppingQuote quote = C.QuoteShoppingList(_shoppingList);
            Ui.Surface(r, true);
            // Units adds up quantities, while the line count in the label is the number of
            // distinct goods.
            int units = _shoppingList.Values.Sum();
            Ui.IconValue(new Rect(r.x + 12f, r.y + 11f, 410f, 28f), UiIcon.Chronicle, "Shopping list · " + quote.Lines.Count + " good" + (quote.Lines.Count == 1 ? "" : "s") + ", " + units + " unit" + (units == 1 ? "" : "s"), "Goods you've added with List. Review to see prices and change amounts.");
            Ui.IconValue(new Rect(r.x + 430f, r.y + 11f, 120f, 28f), UiIcon.Gold, quote.Total.ToString("N0"), "What the whole list costs right now.", quote.Ok ? Ui.Brass : Ui.Paper);
            Ui.IconValue(new Rect(r.x + 558f, r.y + 11f, 96f, 28f), UiIcon.Quartermaster, quote.Weight.ToString("0.#"), "Weight the list adds to your cargo.", Ui.Muted);
            if (Ui.IconButton(new Rect(r.xMax - 470f, r.y + 5f, 150f, 40f), _shoppingReview ? UiIcon.Back : UiIcon.List, _shoppingReview ? "Goods" : "Review", _shoppingReview ? "Back to the market's goods." : "See each good on the list, its price and the total.", true, _shoppingReview)) Ui._shoppingReview = !_shoppingReview;
            if (Ui.IconButton(new Rect(r.xMax - 312f, r.y + 5f, 104f, 40f), UiIcon.Close, "Clear", "Empty the shopping list. Nothing is bought."))
            {
                _shoppingList.Clear();
                Ui._shoppingReview = false;
            }
            if (Ui.IconButton(new Rect(r.xMax - 200f, r.y + 5f, 196f, 40f), UiIcon.Check, "Buy all", quote.Ok ? "Buy everything on the list for " + quote.Total.ToString("N0") + " denars." : quote.Reason, quote.Ok, true))
            {
                // The list is emptied only when the purchase succeeds. A failed buy keeps it so
                // the player can adjust and retry.
                CommandResult result = C.BuyShoppingList(_shoppingList);
                Ui.CommandFeedback(result);
                if (result.Ok)
                {
                    _shoppingList.Clear();
                    Ui._shoppingReview = false;
                }
            }
        }

    // The list, item by item, with their prices and amounts adjustable here.
    internal void DrawShoppingReview(Rect view)
        {
            ShoppingQuote quote = C.QuoteShoppingList(_shoppingList);
            float w = view.width - 24f;
            // Content height is a 34 px header plus 64 px per line, but never less than the view,
            // so the scrollbar appears only when needed.
            Ui._shoppingScroll = GUI.BeginScrollView(view, Ui._shoppingScroll, new Rect(0f, 0f, w, Math.Max(view.height, 34f + quote.Lines.Count * 64)));
            GUI.Label(new Rect(58f, 4f, 220f, 24f), "Good", _eyebrow);
            GUI.Label(new Rect(300f, 4f, 200f, 24f), "Quantity", _eyebrow);
            GUI.Label(new Rect(560f, 4f, 150f, 24f), "Each (average)", _eyebrow);
            GUI.Label(new Rect(730f, 4f, 150f, 24f), "Cost", _eyebrow);
            GUI.Label(new Rect(890f, 4f, 120f, 24f), "Weight", _eyebrow);
            float top = 34f;
            // Loops over the quote's lines, not over _shoppingList itself, so the minus, plus and
            // remove buttons can change the dictionary mid-loop without breaking the enumeration.
            // Their edits show from the next frame's quote.
            foreach (ShoppingLine line in quote.Lines)
            {
                Ui.Surface(new Rect(0f, top, w, 56f));
                Ui.Icon(new Rect(14f, top + 14f, 28f, 28f), EconomyGoodIcon(line.GoodId), Ui.Brass);
                GUI.Label(new Rect(58f, top + 6f, 236f, 26f), line.Name, _heading);
                if (line.Reason.Length > 0) GUI.Label(new Rect(58f, top + 30f, 480f, 22f), line.Reason, _small);
                if (Ui.IconButton(new Rect(300f, top + 10f, 40f, 36f), UiIcon.Minus, "", "One fewer " + line.Name + "."))
                {
                    // At one unit, minus removes the entry rather than leaving a zero quantity on
                    // the list.
                    if (line.Count <= 1) _shoppingList.Remove(line.GoodId);
                    else _shoppingList[line.GoodId] = line.Count - 1;
                }
                GUI.Label(new Rect(348f, top + 10f, 70f, 36f), line.Count.ToString(), _heading);
                // The limit is the stock of the settlement the list belongs to.
                bool more = line.Count + 1 <= C.MarketStock(C.State.Settlements.Get(_shoppingSettlementId), line.GoodId);
                if (Ui.IconButton(new Rect(420f, top + 10f, 40f, 36f), UiIcon.Plus, "", more ? "One more " + line.Name + "." : "The market has no more.", more))
                    _shoppingList[line.GoodId] = line.Count + 1;
                Ui.IconValue(new Rect(560f, top + 14f, 160f, 28f), UiIcon.Gold, line.AveragePrice.ToString("N0"), "Average price per unit. It climbs as the market runs low.", Ui.Muted);
                Ui.IconValue(new Rect(730f, top + 14f, 150f, 28f), UiIcon.Gold, line.Total.ToString("N0"), "Cost of " + line.Count + " " + line.Name + ".");
                Ui.IconValue(new Rect(890f, top + 14f, 110f, 28f), UiIcon.Quartermaster, line.Weight.ToString("0.#"), "Weight of this line.", Ui.Muted);
                if (Ui.IconButton(new Rect(w - 52f, top + 10f, 40f, 36f), UiIcon.Close, "", "Take " + line.Name + " off the list."))
                    _shoppingList.Remove(line.GoodId);
                top += 64f;
            }
            GUI.EndScrollView();
        }

        internal static UiIcon EconomyGoodIcon(string goodId)
        {
            if (goodId == "good.tools") return UiIcon.Engineering;
            if (goodId == "good.timber") return UiIcon.Village;
            if (goodId == "good.ore") return UiIcon.Siege;
            if (goodId == "good.wool") return UiIcon.Quartermaster;
            if (goodId == "good.cloth") return UiIcon.Flag;
            // The lookup only matters for the food fallback at the end. A null id is looked up as
            // "".
            TradeGoodDef good = TradeGoods.Get(goodId ?? "");
            if (goodId == "good.horses") return UiIcon.Horse;
            if (goodId == "good.silver" || goodId == "good.jewelry") return UiIcon.Crown;
            if (goodId == "good.hides" || goodId == "good.leather" || goodId == "good.fur") return UiIcon.Shield;
            return good != null && good.Category == GoodCategory.Food ? UiIcon.Food : UiIcon.Trade;
        }

        internal void DrawEconomyWorkshops(Rect r)
        {
            List<WorkshopState> owned = C.State.Workshops.Where(workshop => workshop.OwnerClanId == C.State.PlayerClanId).OrderBy(workshop => workshop.SettlementId).ThenBy(workshop => workshop.Id).ToList();
            List<WorkshopTypeDef> available = WorkshopTypes.All.ToList();
            float w = r.width - 24f;
            // The type browser is two cards per row, 98 px each, plus 12. For example, 7 types
            // give 4 rows, so 4 × 98 + 12 = 404.
            float browser = (available.Count + 1) / 2 * 98 + 12;
            // Room is kept for at least one owned card, so the "No workshops owned" notice fits
            // when none are owned.
            Ui._workshopScroll = GUI.BeginScrollView(r, Ui._workshopScroll, new Rect(0, 0, w, Math.Max(r.height, browser + Math.Max(1, owned.Count) * 138)));
            for (int i = 0; i < available.Count; i++)
            {
                var type = available[i];
                float half = (w - 12f) / 2f;
                float x = (i % 2) * (half + 12f);
                float y = (i / 2) * 98f;
                Ui.Surface(new Rect(x, y, half, 88));
                Ui.Icon(new Rect(x + 12, y + 14, 30, 30), EconomyGoodIcon(type.OutputGoodId), Ui.Brass, type.Description);
                GUI.Label(new Rect(x + 54, y + 10, half - 250, 28), type.Name, _heading);
                GUI.Label(new Rect(x + 54, y + 50, half - 250, 24), new GUIContent(CampaignUi.Trim(type.Description, 46), type.Description), _small);
                Ui.IconValue(new Rect(x + half - 188, y + 4, 174, 22), UiIcon.Gold, type.Cost.ToString("N0"), "Price, including 200 denars of starting capital. " + type.Description);
                string blocked = C.BuyWorkshopReason(type.Id);
                if (Ui.IconButton(new Rect(x + half - 188, y + 34, 174, 42), UiIcon.Plus, "Buy", blocked.Length > 0 ? blocked : "Buy this workshop in the current town. " + type.Description, blocked.Length == 0)) Ui.CommandFeedback(C.BuyWorkshop(type.Id));
            }
            if (owned.Count == 0)
            {
                Ui.Icon(new Rect(w / 2f - 28, browser + 20, 56, 56), UiIcon.Engineering, Ui.Muted);
                GUI.Label(new Rect(w / 2f - 180, browser + 92, 500, 34), "No workshops owned", _heading);
            }
            for (int i = 0; i < owned.Count; i++)
            {
                WorkshopState workshop = owned[i];
                WorkshopTypeDef type = WorkshopTypes.Get(workshop.TypeId);
                Settlement settlement = C.State.Settlements.Get(workshop.SettlementId);
                // A workshop is suspended if its town is gone, has changed owner since the
                // charter, or is held by a clan hostile to the player.
                bool suspended = settlement == null || settlement.OwnerClanId != workshop.SettlementOwnerClanId || C.State.AreHostile(C.State.PlayerClan, C.State.Clans.Get(settlement.OwnerClanId));
                float y = browser + i * 138f;
                Ui.Surface(new Rect(0, y, w, 128));
                Ui.Icon(new Rect(12, y + 12, 30, 30), UiIcon.Engineering, Ui.Brass, type?.Description ?? workshop.TypeId);
                string title = (type?.Name ?? "Workshop") + " · " + (settlement?.Name ?? "Unknown town");
                GUI.Label(new Rect(56, y + 10, 612, 28), new GUIContent(CampaignUi.Trim(title, 50), title), _heading);
                if (Ui.IconButton(new Rect(690, y + 8, 36, 34), UiIcon.Center, "", "Find this workshop's town on the map.", Ui.CanFocusEconomyTarget(workshop.SettlementId))) Ui.FocusEconomyTarget(workshop.SettlementId);
                Ui.IconValue(new Rect(742, y + 10, 350, 28), suspended ? UiIcon.Lock : workshop.Enabled ? UiIcon.Play : UiIcon.Pause, suspended ? "Suspended" : workshop.Status, "How production went last. To pause or manage it, go to its town.", workshop.Enabled && !suspended ? Ui.Paper : Ui.Muted);
                Ui.IconValue(new Rect(16f, y + 49f, 262f, 26f), UiIcon.Quartermaster, workshop.Capital.ToString("N0"), "Capital. Spent on local materials and running costs.");
                Ui.IconValue(new Rect(310f, y + 49f, 284f, 26f), UiIcon.Clock, EconomySigned(workshop.LastProfit), "Profit yesterday. It stays in the workshop's capital.");
                Ui.IconValue(new Rect(630f, y + 49f, 330f, 26f), UiIcon.Gold, EconomySigned(workshop.TotalProfit), "Lifetime net operating profit.");
                if (suspended)
                {
                    string recharter = C.RecharterWorkshopReason(workshop.Id), abandon = C.AbandonWorkshopReason(workshop.Id);
                    if (Ui.IconButton(new Rect(14, y + 84, 320, 34), UiIcon.Check, "Recharter · 250", recharter.Length > 0 ? recharter : "Pay the town's merchants 250 denars to reopen under its new owner. It keeps its capital.", recharter.Length == 0)) Ui.CommandFeedback(C.RecharterWorkshop(workshop.Id));
                    string abandoning = "Walk away for good: the business and all " + workshop.Capital.ToString("N0") + " denars of capital are lost.";
                    if (Ui.IconButton(new Rect(348, y + 84, 242, 34), UiIcon.Close, "Abandon", abandon.Length > 0 ? abandon + "\n" + abandoning : abandoning, abandon.Length == 0)) Ui.CommandFeedback(C.AbandonWorkshop(workshop.Id));
                    // Suspended workshops offer only recharter or abandon. The normal controls
                    // below are skipped.
                    continue;
                }
                // The action to check follows the current state. Money amounts matter only for
                // fund and withdraw.
                string toggle = C.WorkshopActionReason(workshop.Id, workshop.Enabled ? "disable" : "enable", 0);
                string fund = C.WorkshopActionReason(workshop.Id, "fund", 100);
                string withdraw = C.WorkshopActionReason(workshop.Id, "withdraw", 100);
                string sell = C.WorkshopActionReason(workshop.Id, "sell", 0);
                if (Ui.IconButton(new Rect(14, y + 84, 208, 34), workshop.Enabled ? UiIcon.Pause : UiIcon.Play, workshop.Enabled ? "Pause" : "Resume", toggle.Length > 0 ? toggle : "Toggle daily production.", toggle.Length == 0)) Ui.CommandFeedback(C.SetWorkshopEnabled(workshop.Id, !workshop.Enabled));
                if (Ui.IconButton(new Rect(234, y + 84, 242, 34), UiIcon.Plus, "Fund 100", fund.Length > 0 ? fund : "Put 100 denars into the workshop.", fund.Length == 0)) Ui.CommandFeedback(C.FundWorkshop(workshop.Id, 100));
                if (Ui.IconButton(new Rect(488, y + 84, 242, 34), UiIcon.Gold, "Withdraw 100", withdraw.Length > 0 ? withdraw : "Take 100 denars out of the workshop.", withdraw.Length == 0)) Ui.CommandFeedback(C.WithdrawWorkshop(workshop.Id, 100));
                if (Ui.IconButton(new Rect(742, y + 84, 350, 34), UiIcon.Trade, "Sell", sell.Length > 0 ? sell : "Sell for 750 denars, plus whatever capital is left.", sell.Length == 0)) Ui.CommandFeedback(C.SellWorkshop(workshop.Id));
            }
            GUI.EndScrollView();
        }

        internal void DrawEconomyContracts(Rect r)
        {
            // Active contracts are listed with the soonest deadline first.
            List<ContractState> active = C.State.Contracts.Where(contract => contract.Status == ContractStatus.Active).OrderBy(contract => contract.DeadlineMinute).ToList();
            List<ContractState> offers = C.CurrentContractOffers().ToList();
            // History holds only contracts that were accepted and have since ended, newest
            // deadline first, capped at 30.
            List<ContractState> history = C.State.Contracts.Where(contract => contract.WasAccepted && contract.Status != ContractStatus.Active && contract.Status != ContractStatus.Offered).OrderByDescending(contract => contract.DeadlineMinute).Take(30).ToList();
            if (Ui.TabButton(new Rect(r.x, r.y, 220, 36), UiIcon.Flag, "Active · " + active.Count, "Your accepted contracts.", true, _contractView == 0)) { Ui._contractView = 0; Ui._contractScroll = Vector2.zero; }
            if (Ui.TabButton(new Rect(r.x + 234, r.y, 220, 36), UiIcon.Town, "Local · " + offers.Count, "Work on offer here.", true, _contractView == 1)) { Ui._contractView = 1; Ui._contractScroll = Vector2.zero; }
            if (Ui.TabButton(new Rect(r.x + 468, r.y, 180, 36), UiIcon.Chronicle, "History", "Recent contracts: done, failed and dropped.", true, _contractView == 2)) { Ui._contractView = 2; Ui._contractScroll = Vector2.zero; }
            List<ContractState> visible = _contractView == 0 ? active : _contractView == 1 ? offers : history;
            Rect body = new Rect(r.x, r.y + 50f, r.width, r.height - 50f);
            float cw = r.width - 24f;
            Ui._contractScroll = GUI.BeginScrollView(body, Ui._contractScroll, new Rect(0, 0, cw, Math.Max(body.height, visible.Count * 120)));
            if (visible.Count == 0) EconomyEmpty(cw, _contractView == 1 ? UiIcon.Compass : UiIcon.Chronicle, _contractView == 0 ? "No active contracts" : _contractView == 1 ? "No local contracts" : "No completed contracts yet");
            for (int i = 0; i < visible.Count; i++)
            {
                ContractState contract = visible[i];
                float y = i * 120;
                Ui.Surface(new Rect(0, y, cw, 110));
                bool cargo = Campaign.IsCargoContract(contract);
                var item = TradeGoods.All.FirstOrDefault(candidate => candidate.Id == contract.GoodId);
                string target = cargo ? C.State.Settlements.Get(contract.TargetSettlementId)?.Name : C.State.Parties.Get(contract.TargetPartyId)?.Name;
                string title = cargo ? ((contract.Kind == ContractKind.SettlementSupply ? "Local · " : "") + contract.Quantity + " " + (item?.Name ?? "goods") + " → " + (target ?? "destination")) : "Bounty · " + (target ?? "Bandit party");
                Ui.Icon(new Rect(14, y + 13, 30, 30), cargo ? EconomyGoodIcon(contract.GoodId) : UiIcon.Shield, Ui.Brass, contract.Description);
                GUI.Label(new Rect(58, y + 10, 722, 28), new GUIContent(CampaignUi.Trim(title, 66), contract.Description), _heading);
                // A cargo contract points at its destination. A bounty points at its target until
                // progress is made, then at the issuer, where it is claimed.
                string mapTarget = cargo ? contract.TargetSettlementId : contract.Progress > 0 ? contract.IssuerSettlementId : contract.TargetPartyId;
                if (Ui.IconButton(new Rect(798, y + 9, 36, 34), UiIcon.Center, "", "Show it on the map. Moving targets show where they were last seen.", Ui.CanFocusEconomyTarget(mapTarget))) Ui.FocusEconomyTarget(mapTarget);
                string issuer = C.State.Settlements.Get(contract.IssuerSettlementId)?.Name ?? "Unknown settlement";
                NotableState notable = C.State.Notables.FirstOrDefault(x => x.Id == contract.IssuerNotableId);
                string trust = notable == null ? "" : "\n" + notable.Name + ": +5 trust on completion; -2 if abandoned or expired.";
                if (notable != null && contract.Kind == ContractKind.DeliverCargo && contract.TargetSettlementId != contract.IssuerSettlementId)
                {
                    NotableState receiver = C.SettlementNotable(contract.TargetSettlementId);
                    if (receiver != null) trust += "\n" + receiver.Name + ": +5 trust for receiving these supplies.";
                }
                Ui.IconValue(new Rect(16, y + 50, 252, 27), UiIcon.Gold, contract.Reward.ToString("N0"), "Paid when you finish. Given out in " + issuer + "." + trust);
                // Hours are clamped at 0 so an overdue deadline does not show a negative time.
                double hours = Math.Max(0d, (contract.DeadlineMinute - C.State.Clock.Minute) / 60d);
                // From 48 hours up the time is shown in whole days, rounded up, so 50 h reads "3d"
                // and 47.5 h reads "48h". Contracts that have ended show their status instead.
                string remaining = contract.Status == ContractStatus.Active || contract.Status == ContractStatus.Offered ? (hours >= 48 ? Math.Ceiling(hours / 24d) + "d" : Math.Ceiling(hours) + "h") : contract.Status.ToString();
                Ui.IconValue(new Rect(278, y + 50, 216, 27), UiIcon.Clock, remaining, (contract.Status == ContractStatus.Offered ? "Offer expires: " : "Deadline: ") + EconomyDate(contract.DeadlineMinute) + (contract.Status == ContractStatus.Offered ? "\nYou get seven days from accepting." : ""));
                Ui.IconValue(new Rect(502, y + 50, 334, 27), UiIcon.Town, cargo ? (target ?? "Destination") : issuer, cargo ? "Bring the goods here before the deadline." : "Beat the named party, then claim the bounty here.");
                string goodName = item?.Name ?? "goods";
                string destinationName = target ?? "the destination";
                int carried = cargo ? C.CargoCount(C.State.PlayerParty, contract.GoodId) : 0;
                if (contract.Status == ContractStatus.Active)
                    Ui.IconValue(new Rect(58, y + 82, 730, 22), cargo ? UiIcon.Quartermaster : contract.Progress > 0 ? UiIcon.Compass : UiIcon.Shield, CampaignUi.Trim(cargo ? "You carry " + carried + " of " + contract.Quantity + " " + goodName + " · take them to " + destinationName : contract.Progress > 0 ? "Done · return to " + issuer + " for the reward" : "Defeat " + (target ?? "the bandit party") + ", then return to " + issuer, 96), cargo ? "Carried / needed. Buy the goods at any market (or use your own), then bring them all to the destination." : contract.Description, contract.Progress > 0 ? Ui.Brass : Ui.Muted);
                else if (contract.Status == ContractStatus.Offered)
                    Ui.IconValue(new Rect(58, y + 82, 730, 22), cargo ? UiIcon.Quartermaster : UiIcon.Shield, CampaignUi.Trim(cargo ? "Bring " + contract.Quantity + " " + goodName + " to " + destinationName + " · you carry " + carried + " · about " + ((item?.BasePrice ?? 0) * contract.Quantity).ToString("N0") + " to buy" : "Defeat " + (target ?? "the bandit party") + ", then return to " + issuer + " for the reward", 96), (cargo ? "You supply the goods yourself: buy them at any market or use what you carry. The reward is paid on delivery.\n" : "") + contract.Description, Ui.Muted);
                else Ui.IconValue(new Rect(58, y + 82, 730, 22), UiIcon.Town, issuer, contract.Description, Ui.Muted);
                if (contract.Status == ContractStatus.Offered)
                {
                    string reason = C.ContractAcceptReason(contract.Id);
                    // Accepting switches to the Active view so the new contract is visible.
                    if (Ui.IconButton(new Rect(870, y + 34, 222, 42), UiIcon.Check, "Accept", reason.Length > 0 ? reason : contract.Description, reason.Length == 0)) { Ui.CommandFeedback(C.AcceptContract(contract.Id)); Ui._contractView = 0; Ui._contractScroll = Vector2.zero; }
                }
                else if (contract.Status == ContractStatus.Active)
                {
                    string reason = C.ContractCompleteReason(contract.Id);
                    string drop = C.ContractAbandonReason(contract.Id);
                    if (Ui.IconButton(new Rect(852, y + 34, 182, 42), cargo ? UiIcon.Play : UiIcon.Check, cargo ? "Deliver" : "Claim", reason.Length > 0 ? reason : "Hand it in and get paid.", reason.Length == 0)) Ui.CommandFeedback(C.CompleteContract(contract.Id));
                    string dropping = "Close without a reward." + (notable == null ? "" : " Dropping it costs 2 trust; no penalty if it falls through on its own.");
                    if (Ui.IconButton(new Rect(1048, y + 34, 44, 42), UiIcon.Close, "", drop.Length > 0 ? drop : dropping, drop.Length == 0)) Ui.CommandFeedback(C.AbandonContract(contract.Id));
                }
                else Ui.Icon(new Rect(980, y + 40, 32, 32), contract.Status == ContractStatus.Completed ? UiIcon.Compass : UiIcon.Alert, contract.Status == ContractStatus.Completed ? Ui.Brass : Ui.Muted, contract.Status.ToString());
            }
            GUI.EndScrollView();
        }

        internal void DrawEconomyLedger(Rect r)
        {
            // Reversed and then capped, so this is the 60 most recent of the player clan's entries
            // in stored order, newest at the top.
            List<LedgerEntry> entries = C.State.Ledger.Where(entry => entry.ClanId == C.State.PlayerClanId).Reverse().Take(60).ToList();
            float w = r.width - 24f;
            Ui._ledgerScroll = GUI.BeginScrollView(r, Ui._ledgerScroll, new Rect(0, 0, w, Math.Max(r.height, entries.Count * 54f)));
            if (entries.Count == 0) EconomyEmpty(w, UiIcon.Gold, "No transactions yet");
            for (int i = 0; i < entries.Count; i++)
            {
                LedgerEntry entry = entries[i];
                float y = i * 54;
                Ui.Surface(new Rect(0, y, w, 48));
                Ui.IconValue(new Rect(12, y + 11, 174, 26), UiIcon.Clock, EconomyDate(entry.Minute), "When it happened");
                GUI.Label(new Rect(204, y + 12, 226, 25), EconomyAccountName(entry.Account), _label);
                GUI.Label(new Rect(446, y + 12, 438, 25), new GUIContent(CampaignUi.Trim(entry.Reason, 52), entry.Reason), _small);
                Ui.IconValue(new Rect(w - 184, y + 11, 168, 26), UiIcon.Gold, EconomySigned(entry.Amount), entry.Reason, entry.Amount < 0 ? Ui.Muted : Ui.Brass);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// 1440 minutes make a day and days count from 1. Minute 2000, for example, reads "D2 ·
        /// 09:20".
        /// </summary>
        internal static string EconomyDate(long minute) { return "D" + (minute / 1440 + 1) + " · " + (minute % 1440 / 60).ToString("00") + ":" + (minute % 60).ToString("00"); }
        /// <summary>
        /// Zero and negative values get no plus sign. Negatives keep the minus from N0.
        /// </summary>
        internal static string EconomySigned(long value) { return (value > 0 ? "+" : "") + value.ToString("N0"); }
        /// <summary>
        /// Splits a PascalCase enum name before each capital after the first, so "SomeAccount"
        /// reads "Some Account". Consecutive capitals are split one by one.
        /// </summary>
        internal static string EconomyAccountName(LedgerAccount account) { return string.Concat(account.ToString().Select((letter, index) => index > 0 && char.IsUpper(letter) ? " " + letter : letter.ToString())); }
        internal void EconomyEmpty(float width, UiIcon icon, string text)
        {
            Ui.Icon(new Rect(width / 2f - 28, 110, 56, 56), icon, Ui.Muted);
            GUI.Label(new Rect(width / 2f - 240, 192, 480, 36), text, _heading);
        }
    }
}
