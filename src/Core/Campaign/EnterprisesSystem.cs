/*
 * Runs the player's workshops. Each command pairs a Reason method with an action. The Reason
 * method returns an empty string when the action is allowed and a message otherwise. The action
 * re-runs that check before moving gold between the player clan, the workshop's capital and the
 * town market. A workshop stores the town's owner clan at purchase as its charter; once the town's
 * owner differs, management and production stop until it is rechartered. DailyEnterprises runs
 * each workshop at most once per day, trading with the town market and paying operating fees to
 * the town's owner. Each state change ends with State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class EnterprisesSystem
    {
        /// <summary>
        /// Host campaign, used for the disguise, cargo, location, market stock, pricing and siege
        /// checks.
        /// </summary>
        readonly Campaign C;

        internal EnterprisesSystem(Campaign host) { C = host; }

        private CampaignState State => C.State;

        /// <summary>
        /// Gives a state with no workshop list an empty one. Every other method here reads
        /// State.Workshops without a null check, so this must run first. Touch is called only when
        /// the list is created.
        /// </summary>
        public void EnsureEnterpriseFields()
        {
            if (State.Workshops != null) { return; }
            State.Workshops = new System.Collections.Generic.List<WorkshopState>();
            State.Touch();
        }

        public string BuyWorkshopReason(string typeId)
        {
            // Disguise and cargo blocks are checked first, so their messages take precedence over
            // every workshop-specific reason.
            string d = C.DisguiseBlockReason();
            if (d.Length > 0) { return d; }
            string cr = C.CargoCommandReason();
            if (cr.Length > 0) { return cr; }
            Settlement town = C.CompanionMeetingSettlement(true);
            if (town == null) { return "Workshops are bought in friendly towns."; }
            WorkshopTypeDef def = WorkshopTypes.Get(typeId);
            if (def == null) { return "Unknown workshop type."; }
            if (State.Clans.Get(town.OwnerClanId) == null) { return "Nobody here is selling a workshop."; }
            // Only the player clan's workshops count toward the cap; entries with other owners are
            // ignored.
            if (State.Workshops.Count(x => x.OwnerClanId == State.PlayerClanId) >= 3)
            {
                return "Three workshops is the limit.";
            }
            // Any workshop in the list with the same town and type blocks this, whoever owns it.
            if (State.Workshops.Any(x => x.SettlementId == town.Id && x.TypeId == typeId))
            {
                return "You already have that workshop here.";
            }
            if (State.PlayerClan.Gold < def.Cost) { return "You need " + def.Cost + " denars."; }
            // The seller is credited the cost minus the 200 denars kept as capital, so market gold
            // is guarded against overflow before BuyWorkshop adds that sum.
            if (town.Market.Gold > long.MaxValue - (def.Cost - 200L))
            {
                return "The seller cannot receive payment.";
            }
            return "";
        }

        public CommandResult BuyWorkshop(string typeId)
        {
            string r = BuyWorkshopReason(typeId);
            if (r.Length > 0) { return CommandResult.Fail(r); }
            // The town and type are fetched again here; the check just proved both exist.
            Settlement town = C.CompanionMeetingSettlement(true);
            WorkshopTypeDef def = WorkshopTypes.Get(typeId);
            State.Transact(State.PlayerClan, -def.Cost, LedgerAccount.Trade, "Bought " + def.Name,
                false);
            // Of the price, 200 denars stay in the workshop as capital and the rest goes to the
            // town market; for example, a cost of 1000 pays the market 800.
            town.Market.Gold += def.Cost - 200L;
            // SettlementOwnerClanId records the current town owner as the charter. Setting LastDay
            // to today makes DailyEnterprises skip the workshop until the next day.
            WorkshopState w = new WorkshopState
            {
                Id = "workshop." + State.Ids.AllocateNumber("workshop"),
                OwnerClanId = State.PlayerClanId,
                SettlementId = town.Id,
                SettlementOwnerClanId = town.OwnerClanId,
                TypeId = def.Id,
                PurchasePrice = def.Cost,
                Capital = 200L,
                LastDay = State.Clock.Day
            };
            State.Workshops.Add(w);
            State.AddLog(LogCategory.Economy, "Bought a " + def.Name + " in " + town.Name +
                "; 200 denars stay in as capital.", town.Id);
            State.Touch();
            return CommandResult.Success(def.Name + " purchased.");
        }

        public string WorkshopActionReason(string id, string action, long amount = 0L)
        {
            string cr = C.CargoCommandReason();
            if (cr.Length > 0) { return cr; }
            WorkshopState w = State.Workshops.FirstOrDefault(x => x.Id == id);
            if (w == null || w.OwnerClanId != State.PlayerClanId)
            {
                return "This is not your workshop.";
            }
            Settlement town = C.CompanionMeetingSettlement(true);
            if (town == null || town.Id != w.SettlementId)
            {
                return "Go to its town to manage it.";
            }
            if (town.OwnerClanId != w.SettlementOwnerClanId)
            {
                return "The town changed hands, so the workshop's shut.";
            }
            // Pausing or resuming needs only ownership, presence in the town and an unchanged
            // charter.
            if (action == "enable" || action == "disable")
            {
                return "";
            }
            // Amounts must be positive and covered by the giving side, and the receiving side is
            // checked so it cannot pass long.MaxValue.
            if (action == "fund")
            {
                if (amount <= 0L) { return "Choose a positive amount."; }
                if (State.PlayerClan.Gold < amount) { return "You can't afford that."; }
                if (w.Capital > long.MaxValue - amount)
                {
                    return "The workshop cannot hold this deposit.";
                }
                return "";
            }
            if (action == "withdraw")
            {
                if (amount <= 0L) { return "Choose a positive amount."; }
                if (w.Capital < amount) { return "The workshop hasn't got that much."; }
                if (State.PlayerClan.Gold > long.MaxValue - amount)
                {
                    return "Your treasury's full.";
                }
                return "";
            }
            if (action == "sell")
            {
                // The valuation can exceed long.MaxValue.
                if (w.Capital > long.MaxValue - 750L) { return "The sale amount is too large."; }
                // Merchants pay only a flat 750, and the capital comes out of the workshop itself,
                // so market gold is checked against 750 alone. For example, capital 300 gives the
                // player 1050 while the market loses 750.
                long val = 750L + w.Capital;
                if (town.Market.Gold < 750L)
                {
                    return "The merchants here can't afford it.";
                }
                if (State.PlayerClan.Gold > long.MaxValue - val)
                {
                    return "Your treasury can't take that much.";
                }
                return "";
            }
            // Any other action string is refused, so callers must pass exactly one of the five
            // names above.
            return "Unknown workshop action.";
        }

        public CommandResult SetWorkshopEnabled(string id, bool enabled)
        {
            string r = WorkshopActionReason(id, enabled ? "enable" : "disable");
            if (r.Length > 0) { return CommandResult.Fail(r); }
            WorkshopState w = State.Workshops.First(x => x.Id == id);
            // Setting the current state again succeeds without calling Touch.
            if (w.Enabled == enabled)
            {
                return CommandResult.Success(enabled ? "Already enabled." : "Already paused.");
            }
            w.Enabled = enabled;
            // Status shows Ready or Paused until the next daily run replaces it.
            w.Status = enabled ? "Ready" : "Paused";
            State.Touch();
            return CommandResult.Success(w.Status);
        }

        public CommandResult FundWorkshop(string id, long amount)
        {
            string r = WorkshopActionReason(id, "fund", amount);
            if (r.Length > 0) { return CommandResult.Fail(r); }
            WorkshopState w = State.Workshops.First(x => x.Id == id);
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Trade,
                "Workshop operating capital", false);
            w.Capital = w.Capital + amount;
            State.Touch();
            return CommandResult.Success("Operating capital added.");
        }

        public CommandResult WithdrawWorkshop(string id, long amount)
        {
            string r = WorkshopActionReason(id, "withdraw", amount);
            if (r.Length > 0) { return CommandResult.Fail(r); }
            WorkshopState w = State.Workshops.First(x => x.Id == id);
            // Capital is lowered before the treasury is credited; the check already proved capital
            // covers the amount.
            w.Capital -= amount;
            State.Transact(State.PlayerClan, amount, LedgerAccount.Trade,
                "Workshop withdrawal", false);
            State.Touch();
            return CommandResult.Success("Capital withdrawn.");
        }

        public CommandResult SellWorkshop(string id)
        {
            string r = WorkshopActionReason(id, "sell");
            if (r.Length > 0) { return CommandResult.Fail(r); }
            WorkshopState w = State.Workshops.First(x => x.Id == id);
            // Require is used because the check showed the player stands in this town.
            Settlement town = State.Settlements.Require(w.SettlementId);
            long value = 750L + w.Capital;
            town.Market.Gold -= 750L;
            w.Capital = 0L;
            State.Transact(State.PlayerClan, value, LedgerAccount.Trade,
                "Sold workshop at " + town.Name, false);
            // Once removed, the workshop is no longer processed daily or counted toward the limit
            // of three.
            State.Workshops.Remove(w);
            State.AddLog(LogCategory.Economy,
                "Sold a workshop at " + town.Name + " for " + value + " denars including capital.",
                town.Id);
            State.Touch();
            return CommandResult.Success("Workshop sold.");
        }

        public string AbandonWorkshopReason(string id)
        {
            string cr = C.CargoCommandReason();
            if (cr.Length > 0) { return cr; }
            WorkshopState w = State.Workshops.FirstOrDefault(x => x.Id == id);
            if (w == null || w.OwnerClanId != State.PlayerClanId)
            {
                return "This is not your workshop.";
            }
            Settlement town = State.Settlements.Get(w.SettlementId);
            // Abandoning is allowed only when the town is gone, its owner no longer matches the
            // charter, or its owner clan is hostile to the player.
            if (town == null || town.OwnerClanId != w.SettlementOwnerClanId
                || State.AreHostile(State.PlayerClan, State.Clans.Get(town.OwnerClanId)))
            {
                return "";
            }
            return "You can only walk away from a workshop shut by war or a lost charter. Otherwise sell it in its town.";
        }

        public CommandResult AbandonWorkshop(string id)
        {
            string r = AbandonWorkshopReason(id);
            if (r.Length > 0) { return CommandResult.Fail(r); }
            WorkshopState w = State.Workshops.First(x => x.Id == id);
            Settlement town = State.Settlements.Get(w.SettlementId);
            // No gold moves: the capital is zeroed and discarded, and nobody receives it.
            long lost = w.Capital;
            w.Capital = 0L;
            State.Workshops.Remove(w);
            State.AddLog(LogCategory.Economy,
                "Abandoned a workshop at " + (town?.Name ?? "a lost settlement")
                + "; its assets and " + lost + " denars of operating capital were lost.",
                w.SettlementId);
            State.Touch();
            return CommandResult.Success("Workshop abandoned. Its assets and " + lost + " denars of capital were lost.");
        }

        public string RecharterWorkshopReason(string id)
        {
            string cr = C.CargoCommandReason();
            if (cr.Length > 0) { return cr; }
            WorkshopState w = State.Workshops.FirstOrDefault(x => x.Id == id);
            if (w == null || w.OwnerClanId != State.PlayerClanId)
            {
                return "This is not your workshop.";
            }
            Settlement town = C.CompanionMeetingSettlement(true);
            if (town == null || town.Id != w.SettlementId)
            {
                return "Renew the charter in its town (it has to be friendly).";
            }
            // Renewal applies only after the town's owner has changed; a matching owner means the
            // charter still holds.
            if (town.OwnerClanId == w.SettlementOwnerClanId)
            {
                return "The charter's still good.";
            }
            if (State.Clans.Get(town.OwnerClanId) == null)
            {
                return "This town can't renew it.";
            }
            if (State.PlayerClan.Gold < 250L)
            {
                return "Renewing the charter costs " + 250L + " denars.";
            }
            if (town.Market.Gold > long.MaxValue - 250L)
            {
                return "The town's merchants cannot receive the charter fee.";
            }
            return "";
        }

        public CommandResult RecharterWorkshop(string id)
        {
            string r = RecharterWorkshopReason(id);
            if (r.Length > 0) { return CommandResult.Fail(r); }
            WorkshopState w = State.Workshops.First(x => x.Id == id);
            Settlement town = State.Settlements.Require(w.SettlementId);
            State.Transact(State.PlayerClan, -250L, LedgerAccount.Trade,
                "Renewed workshop charter at " + town.Name, false);
            // The 250 fee goes to the town market, not to the owner clan.
            town.Market.Gold += 250L;
            // Adopting the new owner as charter reopens the workshop. It is enabled even if it was
            // paused, and setting LastDay to today delays production until the next day.
            w.SettlementOwnerClanId = town.OwnerClanId;
            w.Enabled = true;
            w.Status = "Ready";
            w.LastProfit = 0L;
            w.LastDay = State.Clock.Day;
            State.AddLog(LogCategory.Economy,
                "Renewed a workshop charter at " + town.Name + " for " + 250L + " denars.", town.Id);
            State.Touch();
            return CommandResult.Success("Workshop charter renewed.");
        }

        public void DailyEnterprises()
        {
            bool changed = false;
            // Ordinal id order repeats market effects in the same sequence each day, since each
            // workshop changes the stock and gold that later ones read.
            foreach (WorkshopState w in State.Workshops.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                // This guard stops a workshop from running twice on one day; a workshop bought or
                // rechartered today is skipped.
                if (w.LastDay >= State.Clock.Day)
                {
                    continue;
                }
                w.LastDay = State.Clock.Day;
                // LastProfit is reset for every workshop reached today, so any stop below leaves
                // it at zero.
                w.LastProfit = 0L;
                changed = true;
                Settlement town = State.Settlements.Get(w.SettlementId);
                Clan owner = State.Clans.Get(w.OwnerClanId);
                Clan charter = town == null ? null : State.Clans.Get(town.OwnerClanId);
                WorkshopTypeDef def = WorkshopTypes.Get(w.TypeId);
                // Checks run in a fixed order, and the first failure sets Status. A suspended
                // workshop keeps its capital and is tried again each day.
                if (town == null || owner == null || charter == null || def == null
                    || town.OwnerClanId != w.SettlementOwnerClanId
                    || State.AreHostile(owner, charter) || C.IsSettlementBesieged(town))
                {
                    w.Status = "Suspended";
                    continue;
                }
                if (!w.Enabled)
                {
                    w.Status = "Paused";
                    continue;
                }
                // Every input must be fully in stock; no partial production happens.
                if (def.Inputs.Any(x => C.MarketStock(town, x.Key) < x.Value))
                {
                    w.Status = "Needs materials";
                    continue;
                }
                // A market stock of 500 or more of the output stops production.
                if (C.MarketStock(town, def.OutputGoodId) >= 500)
                {
                    w.Status = "Market full";
                    continue;
                }
                long input = 0L;
                // Each input unit is priced at the stock level left as units are taken. For
                // example, needing 2 with stock 10 prices the first unit at stock 10 and the
                // second at 9.
                foreach (KeyValuePair<string, int> need in def.Inputs)
                {
                    for (int i = 0; i < need.Value; i++)
                    {
                        input += C.CommodityPrice(town, need.Key, true,
                            C.MarketStock(town, need.Key) - i);
                    }
                }
                // One output unit is sold, priced at the stock it will reach: current stock plus
                // one.
                long sale = C.CommodityPrice(town, def.OutputGoodId, false,
                    C.MarketStock(town, def.OutputGoodId) + 1);
                // Capital must cover inputs plus the operating fee; sale proceeds do not count
                // toward this.
                long opex = input + def.OperatingCost;
                if (w.Capital < opex)
                {
                    w.Status = "Needs capital";
                    continue;
                }
                // The market receives the input cost before paying for the output, so its gold
                // plus input must reach the sale price. The first test keeps that sum from
                // overflowing.
                if (town.Market.Gold > long.MaxValue - input || town.Market.Gold + input < sale)
                {
                    w.Status = "Merchant short of cash";
                    continue;
                }
                // Example: input 30, operating cost 10 and sale 55 give opex 40 and net 15.
                // Capital 100 becomes 115, and market gold drops by 25.
                long net = sale - opex;
                // Every balance changed below is checked for overflow first, so a blocked run
                // changes nothing but Status.
                if ((net > 0L && (w.Capital > long.MaxValue - net
                        || w.TotalProfit > long.MaxValue - net))
                    || (net < 0L && w.TotalProfit < long.MinValue - net)
                    || charter.Gold > long.MaxValue - def.OperatingCost)
                {
                    w.Status = "Treasury full";
                    continue;
                }
                // Inputs leave the market stock, and one output unit is added.
                foreach (KeyValuePair<string, int> need in def.Inputs)
                {
                    town.Market.Stock[need.Key] = C.MarketStock(town, need.Key) - need.Value;
                }
                town.Market.Stock[def.OutputGoodId]
                    = C.MarketStock(town, def.OutputGoodId) + 1;
                town.Market.Gold += input - sale;
                w.Capital += net;
                w.LastProfit = net;
                w.TotalProfit += net;
                // The operating fee goes to the town's owner clan, which holds the charter.
                State.Transact(charter, def.OperatingCost, LedgerAccount.Trade,
                    def.Name + " operating fees at " + town.Name, false);
                w.Status = "Produced";
            }
            // Touch runs only if at least one workshop was reached today.
            if (changed) { State.Touch(); }
        }
    }

}
