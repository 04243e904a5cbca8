/*
 * Manages trading caravans owned by clans: it launches a player caravan from a friendly town,
 * moves gold in and out, recalls it and disbands it back into the player's party, and drives the
 * AI that plans routes, buys cargo, sells it on arrival and keeps food stocked. Each player
 * command follows one pattern: a ...Reason method returns an empty string when the action is
 * allowed, or else a player-facing refusal, and the matching command checks it first and fails
 * without touching state. A caravan record (CaravanState) in State.Caravans is linked to its Party
 * in State.Parties by PartyId. The record's CargoCosts holds what the current cargo cost to buy,
 * so sales on arrival can report profit. DailyCaravans reconciles records with their parties and
 * resupplies caravans in settlements, and TrimCaravanHistory prunes finished records once their
 * parties are empty and unreferenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Extracted subsystem of <see cref="Campaign"/> — caravans.
    /// </summary>
    internal sealed class CaravansSystem
    {
        /// <summary>
        /// Host campaign; every market, cargo, movement and ledger helper used here is reached
        /// through it.
        /// </summary>
        private readonly Campaign C;
        internal CaravansSystem(Campaign host) { C = host; }

        private NavGrid Nav { get { return C.Nav; } }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Fills in a null caravan list and any null CargoCosts map with empty ones using ordinal
        /// key order. State.Touch runs only when something was created, so calling this on complete
        /// state changes nothing.
        /// </summary>
        public void EnsureCaravanFields()
        {
            var changed = false;
            if (State.Caravans == null) { State.Caravans = new List<CaravanState>(); changed = true; }
            foreach (var c in State.Caravans)
            {
                if (c.CargoCosts == null)
                {
                    c.CargoCosts = new SortedDictionary<string, long>(StringComparer.Ordinal);
                    changed = true;
                }
            }
            if (changed) State.Touch();
        }
        /// <summary>
        /// Finds the active record whose PartyId equals the party's Id and ignores inactive ones. A
        /// null party compares a null Id, so it matches only an active record with a null PartyId.
        /// </summary>
        internal CaravanState CaravanFor(Party p)
        {
            return State.Caravans.FirstOrDefault(c => c.PartyId == p?.Id && c.IsActive);
        }
        /// <summary>
        /// Caravan commands share the cargo command gate; an empty string means commands are
        /// allowed.
        /// </summary>
        internal string CaravanCommandReason()
        {
            return C.CargoCommandReason();
        }
        /// <summary>
        /// Trade skill used in caravan prices. It is 0 for non-caravans, for merchant caravans, and
        /// when the leader is missing, not alive or not present with the party. Otherwise it is the
        /// leader's trade skill plus the player clan's CaravanTrade perk (player-clan caravans
        /// only, negative bonus ignored, rounded), clamped to 0..300; e.g. skill 120 with bonus
        /// 24.6 gives 145.
        /// </summary>
        public int CaravanTradeSkill(Party p)
        {
            if (p == null || p.Kind != PartyKind.Caravan || C.IsMerchantCaravan(p))
                return 0;
            var h = State.Heroes.Get(p.LeaderHeroId ?? "");
            if (h == null || h.State != HeroState.Alive || !Campaign.IsPresentPartyHero(p, h))
                return 0;
            var bonus = p.ClanId == State.PlayerClanId
                ? C.ClanPerk(State.PlayerClan, PerkEffect.CaravanTrade)
                : 0d;
            return Math.Max(0, Math.Min(300, h.Skill("trade")
                + (int)Math.Round(Math.Max(0d, bonus))));
        }
        /// <summary>
        /// Returns the player's current settlement only if it is a town the player party may enter
        /// and the party stands within 0.01 of its position. Otherwise it returns null, which every
        /// caller treats as not being at a friendly town.
        /// </summary>
        internal Settlement CaravanMeetingTown()
        {
            var town = C.CurrentSettlement();
            return town == null || town.Type != SettlementType.Town
                || !C.CanEnter(State.PlayerParty, town)
                || Vec2.Distance(State.PlayerParty.Position, town.Position) > 0.01
                ? null : town;
        }
        /// <summary>
        /// Checks launch preconditions in order and returns the first failure, or an empty string.
        /// The limit counts only active, non-merchant player-clan caravans, so a third is refused
        /// while two run. The 1000-denar check matches the fixed sum LaunchCaravan debits.
        /// </summary>
        public string LaunchCaravanReason(string companionId, string unitId)
        {
            var command = CaravanCommandReason();
            if (command.Length > 0) return command;
            var town = CaravanMeetingTown();
            if (town == null) return "Caravans set out from friendly towns.";
            if (State.Caravans.Count(c => c.OwnerClanId == State.PlayerClanId
                    && c.IsActive && !c.Merchant) >= 2)
                return "Two caravans is the limit.";
            var h = State.Heroes.Get(companionId);
            if (!C.IsOwnedCompanion(h) || !h.CanFight
                || !Campaign.IsPresentPartyHero(State.PlayerParty, h))
                return "Pick a healthy companion who's with you.";
            // Any party that is neither destroyed nor disbanded counts, so a companion still
            // leading a live party cannot be launched.
            if (State.Parties.Any(p => p.LeaderHeroId == h.Id
                    && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                return "This companion already leads a party.";
            // The escort must be five healthy troops of one existing unit type, because exactly
            // five are removed in LaunchCaravan.
            if (C.UnitDef(unitId) == null || State.PlayerParty.Troops.Healthy(unitId) < 5)
                return "The escort is five healthy soldiers of one type.";
            if (State.PlayerClan.Gold < 1000) return "A caravan needs 1000 denars to start with.";
            if (town.Market?.Stock == null
                || !town.Market.Initialized)
                return "The market here is closed.";
            return "";
        }
        public CommandResult LaunchCaravan(string companionId, string unitId)
        {
            // Repeats LaunchCaravanReason so the Require and town lookups below run only on
            // validated state.
            var reason = LaunchCaravanReason(companionId, unitId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var h = State.Heroes.Require(companionId);
            var town = CaravanMeetingTown();
            var player = State.PlayerParty;
            // The escort's experience is the drop in the player's stack xp after five healthy
            // troops are removed, so the caravan gets exactly what the player lost. If the stack
            // disappears, Find returns null and the whole previous xp moves; e.g. xp 900 falling
            // to 600 gives the escort 300.
            var escortXp = player.Troops.Find(unitId).Xp;
            player.Troops.RemoveHealthy(unitId, 5);
            escortXp -= player.Troops.Find(unitId)?.Xp ?? 0;
            // The party starts inside the town holding the 1000 denars debited from the clan
            // below, with its next think time set to the current minute.
            var p = new Party
            {
                Id = State.Ids.Allocate("party"),
                Name = h.Name + "'s Caravan",
                Kind = PartyKind.Caravan,
                ClanId = State.PlayerClanId,
                LeaderHeroId = h.Id,
                HomeSettlementId = town.Id,
                State = PartyState.InSettlement,
                CurrentSettlementId = town.Id,
                Position = town.Position,
                Gold = 1000,
                CreatedAtMinute = State.Clock.Minute,
                NextThinkMinute = State.Clock.Minute
            };
            p.Troops.Add(unitId, 5, 0, escortXp);
            p.Troops.Heroes.Add(h.Id);
            // The companion leaves the player party's roster and role assignments before it is
            // recorded as the caravan's leader. Clearing SettlementId keeps it from also being
            // placed in a town.
            C.ClearHeroRoleAssignments(h.Id);
            player.Troops.Heroes.Remove(h.Id);
            h.PartyId = p.Id;
            h.SettlementId = "";
            C.HorseFollows(h, player, p);
            var record = new CaravanState
            {
                Id = State.Ids.Allocate("caravan"),
                PartyId = p.Id,
                OwnerClanId = p.ClanId,
                HomeSettlementId = town.Id,
                StartedMinute = State.Clock.Minute
            };
            // Party and record are added together; the record's PartyId and OwnerClanId tie it to
            // this party.
            State.Parties.Add(p);
            State.Caravans.Add(record);
            State.Transact(State.PlayerClan, -1000, LedgerAccount.Trade,
                "Funded " + p.Name);
            // Food is bought from the caravan's own 1000 denars, not the clan treasury.
            ResupplyCaravan(p, town);
            State.AddLog(LogCategory.Economy, p.Name + " formed at " + town.Name + ".",
                p.Id, town.Id);
            State.Touch();
            return CommandResult.Success(p.Name + " is ready to trade.");
        }
        /// <summary>
        /// Shared validation for recall, fund, withdraw and disband on a player-owned, non-merchant
        /// caravan. Every action needs a live caravan party of the owner's clan with its leader
        /// alive and present. Fund, withdraw and disband also need the player and the caravan
        /// inside the same enterable town, both within 0.01 of it.
        /// </summary>
        public string CaravanActionReason(string id, string action, long amount = 0)
        {
            var command = CaravanCommandReason();
            if (command.Length > 0) return command;
            var c = State.Caravans.FirstOrDefault(x => x.Id == id);
            var p = State.Parties.Get(c?.PartyId ?? "");
            if (c == null || !c.IsActive || c.Merchant
                || c.OwnerClanId != State.PlayerClanId || p == null
                || p.ClanId != c.OwnerClanId || p.Kind != PartyKind.Caravan
                || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded)
                return "That caravan is gone.";
            var leader = State.Heroes.Get(p.LeaderHeroId);
            if (leader == null || leader.State != HeroState.Alive
                || !Campaign.IsPresentPartyHero(p, leader))
                return "This caravan has lost its leader.";
            // Recall works from anywhere and is refused only when a recall is already pending.
            if (action == "recall") return c.RecallRequested ? "It's already heading back." : "";
            if (action != "fund" && action != "withdraw" && action != "disband")
                return "Unknown caravan action.";
            var town = CaravanMeetingTown();
            if (town == null || p.State != PartyState.InSettlement
                || p.CurrentSettlementId != town.Id
                || Vec2.Distance(p.Position, town.Position) > 0.01 || !C.CanEnter(p, town))
                return "Meet the caravan at a friendly town first.";
            if (action == "fund" || action == "withdraw")
            {
                if (amount <= 0) return "Choose a positive amount.";
                // Overflow guards: funding fails if the clan lacks the amount or the caravan's
                // gold would pass long.MaxValue; withdraw mirrors this for the treasury.
                if (action == "fund" && (State.PlayerClan.Gold < amount
                        || p.Gold > long.MaxValue - amount))
                    return "Not enough money, or the caravan can't take it.";
                if (action == "withdraw" && (p.Gold < amount
                        || State.PlayerClan.Gold > long.MaxValue - amount))
                    return "The caravan hasn't got it, or your treasury can't take it.";
            }
            else
            {
                // Disband merges cargo into the player party, so the combined weight must fit the
                // player's capacity plus 2 per joining guard and 10 per caravan hero. E.g.
                // capacity 100, 4 joining guards and 1 hero allow 118; the 1e-9 absorbs
                // floating-point rounding.
                var mainParty = State.PlayerParty;
                var limit = C.CargoCapacity(mainParty)
                    + CaravanGuardsJoining(p) * 2
                    + p.Troops.Heroes.Count * 10;
                if (C.CargoWeight(mainParty) + C.CargoWeight(p) > limit + 1e-9)
                    return "No room for the caravan's cargo.";
                var reunionReason = C.EquipmentReunionReason(p, mainParty);
                if (reunionReason.Length > 0) return reunionReason;
                // All of the caravan's gold goes to the treasury on disband, so that sum must not
                // overflow.
                if (State.PlayerClan.Gold > long.MaxValue - p.Gold)
                    return "Your treasury can't hold that much.";
                // Stack xp is an int, so the sum with the player's matching stack is taken in
                // long, which catches overflow before any troops move.
                foreach (var stack in p.Troops.Stacks)
                {
                    var mainXp = (long)(mainParty.Troops.Find(stack.UnitId)?.Xp ?? 0);
                    if (mainXp + stack.Xp > int.MaxValue)
                        return "Your troops cannot hold more training experience.";
                }
                foreach (var stack in p.Prisoners.Stacks)
                {
                    var mainXp = (long)(mainParty.Prisoners.Find(stack.UnitId)?.Xp ?? 0);
                    if (mainXp + stack.Xp > int.MaxValue)
                        return "Your prisoner roster cannot hold more training experience.";
                }
            }
            return "";
        }
        public CommandResult RecallCaravan(string id)
        {
            // Takes the same gate as the other actions, so the record and party lookups below are
            // known to succeed.
            var r = CaravanActionReason(id, "recall");
            if (r.Length > 0) return CommandResult.Fail(r);
            var c = State.Caravans.First(x => x.Id == id);
            var p = State.Parties.Require(c.PartyId);
            c.RecallRequested = true;
            c.Status = "Returning";
            // Think and wait times are set to now so the AI reconsiders the caravan without
            // waiting out its current pause.
            p.NextThinkMinute = State.Clock.Minute;
            p.WaitUntilMinute = State.Clock.Minute;
            // The order is kept while engaged or fleeing so a fight or escape is not cut off.
            // CaravanOptions then issues the return order.
            if (p.State != PartyState.Engaged && p.Order.Kind != OrderKind.Flee) C.ClearOrder(p);
            State.AddLog(LogCategory.Economy,
                p.Name + " has been recalled to a friendly town.", p.Id);
            State.Touch();
            return CommandResult.Success("Caravan recalled.");
        }
        public CommandResult FundCaravan(string id, long amount)
        {
            return TransferCaravanFunds(id, amount, true);
        }
        public CommandResult WithdrawCaravan(string id, long amount)
        {
            return TransferCaravanFunds(id, amount, false);
        }
        /// <summary>
        /// Moves amount between caravan and treasury in opposite directions; the ledger entry is
        /// negative when funding. Balance and overflow limits were already enforced by
        /// CaravanActionReason.
        /// </summary>
        internal CommandResult TransferCaravanFunds(string id, long amount, bool funding)
        {
            var r = CaravanActionReason(id, funding ? "fund" : "withdraw", amount);
            if (r.Length > 0) return CommandResult.Fail(r);
            var c = State.Caravans.First(x => x.Id == id);
            var p = State.Parties.Require(c.PartyId);
            p.Gold += funding ? amount : -amount;
            State.Transact(State.PlayerClan, funding ? -amount : amount,
                LedgerAccount.Trade, (funding ? "Funded " : "Withdrew from ") + p.Name);
            State.Touch();
            return CommandResult.Success("Transferred " + amount + " denars.");
        }
        /// <summary>
        /// Folds the caravan into the player party. Guards join up to free party space, prisoners
        /// up to free prisoner space, and companions, hero prisoners, cargo, equipment, horses,
        /// food and gold all move. Guards and prisoners that do not fit are cleared with the party
        /// and reported in the log. The record stays, marked Disbanded.
        /// </summary>
        public CommandResult DisbandCaravan(string id)
        {
            var r = CaravanActionReason(id, "disband");
            if (r.Length > 0) return CommandResult.Fail(r);
            var c = State.Caravans.First(x => x.Id == id);
            var p = State.Parties.Require(c.PartyId);
            var player = State.PlayerParty;
            var joining = CaravanGuardsJoining(p);
            var left = p.Troops.TotalTroops - joining;
            var mainAdded = joining;
            // Highest-tier guards join first, with ties broken by unit id for a stable order.
            // Healthy troops of a stack are taken before wounded, and xp moves in proportion to
            // the troops taken: a stack of 10 with 1000 xp giving 4 passes 400, computed in long.
            foreach (var stack in p.Troops.Stacks.OrderByDescending(st =>
                         C.UnitDef(st.UnitId)?.Tier ?? 0)
                     .ThenBy(st => st.UnitId, StringComparer.Ordinal).ToList())
            {
                var healthy = Math.Min(stack.Healthy, joining);
                var wounded = Math.Min(stack.Wounded, joining - healthy);
                joining -= healthy + wounded;
                // Once joining reaches zero the remaining stacks take nothing and are skipped, so
                // no empty stacks are added to the player party.
                if (healthy + wounded == 0) continue;
                var xp = stack.Total == 0 ? 0
                    : (int)((long)stack.Xp * (healthy + wounded) / stack.Total);
                player.Troops.Add(stack.UnitId, healthy, wounded, xp);
            }
            p.Troops.Stacks.Clear();
            // Names are collected before the heroes move so the log can mention who rejoins.
            var companions = string.Join(" and ", p.Troops.Heroes
                .Select(heroId => State.Heroes.Get(heroId)?.Name)
                .Where(n => !string.IsNullOrEmpty(n)).ToArray());
            foreach (var heroId in p.Troops.Heroes.ToList())
                C.JoinCompanionToPlayerParty(State.Heroes.Require(heroId));
            p.Troops.Heroes.Clear();
            // The guards already sit in the player party, so 0 is passed and the helper reads the
            // prisoner limit directly from the current troop total.
            var prisonersJoining = CaravanPrisonersJoining(p, 0);
            var prisonersLeft = p.Prisoners.TotalTroops - prisonersJoining;
            foreach (var stack in p.Prisoners.Stacks.ToList())
            {
                var healthy = Math.Min(stack.Healthy, prisonersJoining);
                var wounded = Math.Min(stack.Wounded, prisonersJoining - healthy);
                prisonersJoining -= healthy + wounded;
                if (healthy + wounded == 0) continue;
                var xp = stack.Total == 0 ? 0
                    : (int)((long)stack.Xp * (healthy + wounded) / stack.Total);
                player.Prisoners.Add(stack.UnitId, healthy, wounded, xp);
                // Recruitment progress from the caravan's stack is added to the player's matching
                // stack, which Add has just ensured exists.
                player.Prisoners.Find(stack.UnitId).PrisonerRecruitment
                    += stack.PrisonerRecruitment;
            }
            p.Prisoners.Stacks.Clear();
            // Hero prisoners all move regardless of prisoner space, and the player party becomes
            // their captor.
            foreach (var heroId in p.Prisoners.Heroes)
            {
                player.Prisoners.Heroes.Add(heroId);
                State.Heroes.Require(heroId).CaptorPartyId = player.Id;
            }
            p.Prisoners.Heroes.Clear();
            // Each known good's cargo count is added to the player's before the caravan's cargo is
            // cleared.
            foreach (var good in TradeGoods.All)
            {
                var count = C.CargoCount(p, good.Id);
                if (count > 0) player.Cargo[good.Id] = C.CargoCount(player, good.Id) + count;
            }
            p.Cargo.Clear();
            C.ReuniteEquipment(p, player);
            C.ReuniteHorses(p, player);
            // Cost records go with the cargo, so later sales never report profit against goods the
            // player now holds.
            c.CargoCosts.Clear();
            player.Food += p.Food;
            p.Food = 0;
            State.Transact(State.PlayerClan, p.Gold, LedgerAccount.Trade,
                "Closed " + p.Name);
            p.Gold = 0;
            // The party stays in State.Parties as an empty disbanded shell; TrimCaravanHistory
            // removes it once nothing references it.
            p.State = PartyState.Disbanded;
            p.LeaderHeroId = "";
            p.RoleAssignments.Clear();
            p.CurrentSettlementId = "";
            C.ClearOrder(p);
            c.Status = "Disbanded";
            // Lists the guards and prisoners that could not join, counted before the transfers
            // ran.
            var extras = (left > 0 ? "; " + left + (left == 1 ? " guard" : " guards")
                + " didn't fit in your party and went home" : "")
                + (prisonersLeft > 0 ? "; " + prisonersLeft
                    + " prisoners you had no room for were set free" : "");
            var log = p.Name + " disbanded. "
                + (companions.Length > 0 ? companions + " rejoins you, bringing"
                    : "You take back")
                + " its cargo and money"
                + (mainAdded > 0 ? " and " + mainAdded
                    + (mainAdded == 1 ? " guard" : " guards") : "") + extras + ".";
            State.AddLog(LogCategory.Economy, log, p.Id);
            // Disbanding makes a record inactive, which may push old records past the history
            // limit.
            TrimCaravanHistory();
            State.Touch();
            return CommandResult.Success(log);
        }
        /// <summary>
        /// Caravan troops that fit in the player party: the free slots under the party size limit,
        /// capped by the caravan's troops and floored at 0. E.g. limit 60, 55 troops and a 10-troop
        /// caravan give 5.
        /// </summary>
        internal int CaravanGuardsJoining(Party caravan)
        {
            var player = State.PlayerParty;
            return Math.Max(0, Math.Min(
                caravan.Troops.TotalTroops,
                C.PartySizeLimit(player) - player.Troops.TotalTroops));
        }
        /// <summary>
        /// Prisoners that fit, capped by the caravan's prisoners. joiningGuards adds the gain in
        /// whole quarters of the troop count that those guards bring; e.g. 38 troops plus 5 guards
        /// add 43/4 - 38/4 = 1 slot to the prisoner limit, less the prisoners already held.
        /// </summary>
        private int CaravanPrisonersJoining(Party caravan, int joiningGuards)
        {
            var player = State.PlayerParty;
            var before = player.Troops.TotalTroops;
            return Math.Max(0, Math.Min(caravan.Prisoners.TotalTroops,
                C.PrisonerLimit(player) + (before + joiningGuards) / 4
                - before / 4 - player.Prisoners.TotalTroops));
        }
        /// <summary>
        /// Computes the guards and prisoners a disband would leave behind, counting the guards that
        /// would join first, without changing state. Returns zeros when the record or party is
        /// missing.
        /// </summary>
        public (int Guards, int Prisoners) CaravanDisbandLosses(string id)
        {
            var record = State.Caravans.FirstOrDefault(c => c.Id == id);
            var caravan = State.Parties.Get(record?.PartyId ?? "");
            if (caravan == null) return (0, 0);
            var guardsJoining = CaravanGuardsJoining(caravan);
            return (caravan.Troops.TotalTroops - guardsJoining,
                caravan.Prisoners.TotalTroops
                    - CaravanPrisonersJoining(caravan, guardsJoining));
        }
        /// <summary>
        /// Sets the status to Recalled. The log and event fire only on the first transition, so
        /// repeated calls while waiting do not repeat the notice; a null town updates the status
        /// but posts nothing.
        /// </summary>
        private void CaravanArrivedForRecall(Party p, CaravanState c, Settlement town)
        {
            var firstNotice = c.Status != "Recalled";
            c.Status = "Recalled";
            if (!firstNotice || town == null) return;
            var captain = State.Heroes.Get(p.LeaderHeroId ?? "");
            var log = p.Name + " is waiting for you at " + town.Name
                + ". Meet it there and disband it to take "
                + (captain?.Name ?? "its captain") + " and its guards back.";
            State.AddLog(LogCategory.Economy, log, town.Id);
            C.Raise(CampaignEventKind.Info, log, false, town.Id);
        }
        /// <summary>
        /// Settlements the caravan can trade at, ordered by id for deterministic results. Towns
        /// always qualify and castles only for non-merchant caravans, since &amp;&amp; binds
        /// tighter than ||. Each must have an initialized market, be enterable and share a
        /// navigation component with the caravan.
        /// </summary>
        internal IEnumerable<Settlement> CaravanMarkets(Party p)
        {
            return State.Settlements
                .Where(s => (s.Type == SettlementType.Town
                    || s.Type == SettlementType.Castle && !C.IsMerchantCaravan(p))
                    && s.Market?.Stock != null && s.Market.Initialized
                    && C.CanEnter(p, s)
                    && Nav.SameComponent(p.Position, s.Position))
                .OrderBy(s => s.Id, StringComparer.Ordinal);
        }
        /// <summary>
        /// Prefers the caravan's home town while it is still a valid market town, else the nearest
        /// one with ties broken by id. Returns null when none is reachable.
        /// </summary>
        internal Settlement CaravanRecallTown(Party p, CaravanState c)
        {
            var towns = CaravanMarkets(p).Where(s => s.Type == SettlementType.Town).ToList();
            return towns.FirstOrDefault(s => s.Id == c.HomeSettlementId)
                ?? towns.OrderBy(s => Vec2.Distance(p.Position, s.Position))
                    .ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }
        /// <summary>
        /// Adds AI choices for a caravan with an active record: flee-or-fight first, then either
        /// the return task at 0.9 or a trade task at 0.8. A recalled caravan gets no trade task.
        /// The Apply closures capture the town chosen now, so the target is fixed when the option
        /// is built.
        /// </summary>
        internal void CaravanOptions(Party p, double strength, List<(Party R, double Dist, double Strength)> hostiles,
                                     List<Campaign.AiOption> options)
        {
            var c = CaravanFor(p);
            if (c == null) return;
            C.AddFleeOrFight(p, strength, hostiles, options, false);
            if (c.RecallRequested)
            {
                var town = CaravanRecallTown(p, c);
                options.Add(new Campaign.AiOption
                {
                    Task = "Return caravan",
                    Score = 0.9,
                    Detail = town?.Name ?? "No safe town",
                    Apply = () =>
                    {
                        if (town == null) { c.Status = "Waiting"; C.ClearOrder(p); } // No safe town is reachable.
                        else if (p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id)
                        {
                            CaravanArrivedForRecall(p, c, town);
                            C.ClearOrder(p);
                        }
                        else
                        {
                            c.Status = "Returning";
                            // The order is reissued only when it differs, so a route already in
                            // progress is not restarted.
                            if (p.Order.Kind != OrderKind.GoToSettlement || p.Order.TargetId != town.Id)
                                C.SetMoveOrder(p, OrderKind.GoToSettlement, town.Position, town.Id, "caravan recall");
                        }
                    }
                });
                return;
            }
            // An existing go-to order toward an enterable, reachable settlement is kept, and that
            // option has no Apply. Otherwise the route is planned afresh.
            var current = State.Settlements.Get(p.Order.TargetId);
            if (p.Order.Kind == OrderKind.GoToSettlement && current != null
                    && C.CanEnter(p, current) && Nav.SameComponent(p.Position, current.Position))
                options.Add(new Campaign.AiOption { Task = "Trade at " + current.Name, Score = 0.8, Detail = "carrying goods" });
            else options.Add(new Campaign.AiOption { Task = "Plan caravan route", Score = 0.8, Detail = "compare market prices", Apply = () => PlanCaravanDeparture(p, c) });
        }
        /// <summary>
        /// Chooses the next destination and, when the caravan carries nothing, what to buy here.
        /// Loaded caravans head where CaravanSaleQuote over (10 + distance) is highest. Empty ones
        /// inside an enterable market buy food, then try every good, quantity and destination to
        /// maximise (revenue - buy cost) over (10 + distance). Merchant and clan caravans settle
        /// accounts at their home first and may be sent home.
        /// </summary>
        internal void PlanCaravanDeparture(Party p, CaravanState c)
        {
            var current = p.State == PartyState.InSettlement ? State.Settlements.Get(p.CurrentSettlementId) : null;
            var merchant = C.IsMerchantCaravan(p);
            var tradeSkill = CaravanTradeSkill(p);
            if (merchant && current != null && current.Id == p.MerchantTownId && C.CanEnter(p, current))
                C.SettleMerchantAccounts(p, current);
            if (c.ClanCaravan && current != null && current.Id == c.HomeSettlementId
                && C.CanEnter(p, current))
                C.SettleClanCaravan(p, c, current);
            // The current settlement is never a candidate destination.
            var others = CaravanMarkets(p).Where(s => s.Id != current?.Id).ToList();
            // When a merchant or clan caravan should go home, its home market becomes the only
            // candidate, if it is still a valid market.
            var routeOverride = merchant && current != null && C.MerchantCaravanShouldGoHome(p)
                ? others.FirstOrDefault(s => s.Id == p.MerchantTownId)
                : c.ClanCaravan && current != null && C.ClanCaravanShouldGoHome(p)
                    ? others.FirstOrDefault(s => s.Id == c.HomeSettlementId) : null;
            if (routeOverride != null) others = new List<Settlement>{routeOverride};
            Settlement destination = null;
            var best = 0d;
            var buyGoodId = "";
            var buyQty = 0;
            long buyCost = 0;
            if (TradeGoods.All.Any(good => C.CargoCount(p, good.Id) > 0))
            {
                foreach (var candidate in others)
                {
                    // Adding 10 to the distance avoids dividing by zero at the caravan's own
                    // position and damps the edge of very short trips.
                    var score = CaravanSaleQuote(p, candidate) / (10d + Vec2.Distance(p.Position, candidate.Position));
                    if (score > best) { best = score; destination = candidate; }
                }
            }
            else if (current != null && C.CanEnter(p, current))
            {
                ResupplyCaravan(p, current);
                foreach (var good in TradeGoods.All)
                {
                    var available = C.MarketStock(current, good.Id);
                    // Units that still fit by weight, floored; at most 10 per good, or 20 for
                    // merchant caravans.
                    var capacityQty = (int)Math.Max(0,
                        Math.Floor((C.CargoCapacity(p) - C.CargoWeight(p)) / good.Weight));
                    var qty = Math.Min(C.IsMerchantCaravan(p) ? 20 : 10,
                        Math.Min(available, capacityQty));
                    if (qty <= 0) continue;
                    // Pre-compute how much this batch costs to BUY (escalating market
                    // price over the units actually taken), so per-unit profit nets out
                    // the buy cost.
                    var buyCumulative = new long[qty + 1];
                    // buyCumulative[q] is the cost of the first q units, each priced at the stock
                    // left before it is taken: with 8 in stock the first unit prices at stock 8
                    // and the second at 7.
                    for (var q = 1; q <= qty; q++)
                        buyCumulative[q] = buyCumulative[q - 1]
                            + C.CommodityPrice(current, good.Id, true, available - q + 1, tradeSkill);
                    // Pick the destination that maximises profit per distance travelled:
                    // score = (sale revenue - buy cost) / distance.
                    foreach (var candidate in others)
                    {
                        var destinationStock = C.MarketStock(candidate, good.Id);
                        var distance = 10d + Vec2.Distance(current.Position, candidate.Position);
                        long revenue = 0;
                        // Each sold unit raises the destination stock by one, and the loop stops
                        // once that stock would pass 500.
                        for (var q = 1; q <= qty && destinationStock + q <= 500; q++)
                        {
                            var batchCost = buyCumulative[q];
                            var sale = C.CommodityPrice(candidate, good.Id, false, destinationStock + q, tradeSkill);
                            // Stops when the next unit sells for no more than it cost to buy, so
                            // only units with a positive margin count.
                            if (sale <= buyCumulative[q] - buyCumulative[q - 1])
                                break;
                            revenue += sale;
                            // Stops before a batch the caravan cannot pay while keeping 200 gold
                            // in reserve, one the destination cannot pay for, or one that would
                            // overflow the seller market's gold.
                            if (batchCost > Math.Max(0L, p.Gold - 200L) || revenue > candidate.Market.Gold || current.Market.Gold > long.MaxValue - batchCost) break;
                            // Every prefix quantity is scored, so the best q per good and
                            // destination is found; e.g. revenue 450 against cost 300 over
                            // distance 40 scores 3.75.
                            var score = (revenue - batchCost) / distance;
                            if (score > best)
                            {
                                best = score;
                                destination = candidate;
                                buyGoodId = good.Id;
                                buyQty = q;
                                buyCost = batchCost;
                            }
                        }
                    }
                }
            }
            if (destination == null && routeOverride != null) destination = routeOverride;
            if (destination == null && (merchant || c.ClanCaravan) && current != null && C.CanEnter(p, current)
                && !TradeGoods.All.Any(good => C.CargoCount(p, good.Id) > 0))
                destination = C.MerchantSourceTown(p, current, others);  // Returning home with cash can still replace the cargo it sold.
            // A caravan already inside an enterable settlement gets no fallback and waits there;
            // one outside moves to the nearest market.
            if (destination == null)
            {
                // Prefer a market town nearby over a far one on ties (stable).
                destination = current != null && C.CanEnter(p, current)
                    ? null
                    : others.OrderBy(s => Vec2.Distance(p.Position, s.Position))
                        .ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            }
            if (destination == null)
            {
                c.Status = "Waiting"; C.ClearOrder(p);
                // Merchant caravans pause 720 minutes before replanning, and others 360.
                p.WaitUntilMinute = State.Clock.Minute + (merchant ? 720 : 360);
                return;
            }
            // An unreachable destination clears the order with no new wait time set, and nothing
            // is bought.
            if (!Nav.FindPath(p.Position, destination.Position).Success)
            {
                c.Status = "Waiting"; C.ClearOrder(p); return;
            }
            // Buying comes only after the path is confirmed, so a failed route never leaves
            // purchased cargo. The cost record is reset because buying happens only when the
            // caravan held no cargo.
            if (buyQty > 0)
            {
                // Book the purchase that was already evaluated on the net-profit score.
                c.CargoCosts.Clear();
                current.Market.Stock[buyGoodId] -= buyQty;
                C.PayMarket(p, current.Market, buyCost);
                p.Gold -= buyCost;
                p.Cargo[buyGoodId] = C.CargoCount(p, buyGoodId) + buyQty;
                // The whole batch cost is stored, and CaravanTradeArrival prorates it when the
                // units sell.
                c.CargoCosts[buyGoodId] = buyCost;
            }
            // Clearing LastArrivalSettlementId re-enables CaravanTradeArrival at the next stop,
            // even a settlement visited before.
            c.Status = "Trading"; p.DestinationSettlementId = destination.Id; c.LastArrivalSettlementId = "";
            C.SetMoveOrder(p, OrderKind.GoToSettlement, destination.Position, destination.Id, "caravan trade");
            State.Touch();
        }
        /// <summary>
        /// Estimates what all current cargo would fetch at s without changing state. Each unit
        /// prices at the stock after it is added. Counting stops at stock 500 or when the market's
        /// remaining gold, shared across all goods, cannot cover the next unit.
        /// </summary>
        internal long CaravanSaleQuote(Party p, Settlement s)
        {
            long sales = 0;
            var tradeSkill = CaravanTradeSkill(p);
            foreach (var good in TradeGoods.All)
            {
                var stock = C.MarketStock(s, good.Id);
                for (var qty = 0; qty < C.CargoCount(p, good.Id) && stock + qty < 500; qty++)
                {
                    var price = C.CommodityPrice(s, good.Id, false, stock + qty + 1, tradeSkill);
                    if (price > s.Market.Gold - sales) break;
                    sales += price;
                }
            }
            return sales;
        }
        /// <summary>
        /// Sells cargo once per arrival. The guards require the caravan to be inside, at and
        /// allowed in s with an initialized market, and LastArrivalSettlementId blocks a second
        /// sale there until the next departure. Each good sells unit by unit as in
        /// CaravanSaleQuote, also stopping before the caravan's gold would overflow. Afterwards the
        /// caravan resupplies, pauses 60 minutes and updates its status.
        /// </summary>
        public void CaravanTradeArrival(Party p, Settlement s)
        {
            var c = CaravanFor(p);
            if (c == null || s == null || State.Parties.Get(p.Id) != p || p.Kind != PartyKind.Caravan
                || p.State != PartyState.InSettlement || p.CurrentSettlementId != s.Id
                || Vec2.Distance(p.Position, s.Position) > 0.01 || !C.CanEnter(p, s)
                || s.Market?.Stock == null || !s.Market.Initialized || c.LastArrivalSettlementId == s.Id) return;
            c.LastArrivalMinute = State.Clock.Minute; c.LastArrivalSettlementId = s.Id;
            decimal tripProfit = 0;
            var tradeSkill = CaravanTradeSkill(p);
            foreach (var good in TradeGoods.All)
            {
                var qty = C.CargoCount(p, good.Id); var sold = 0; var stock = C.MarketStock(s, good.Id); long revenue = 0;
                while (sold < qty && stock + sold < 500)
                {
                    var price = C.CommodityPrice(s, good.Id, false, stock + sold + 1, tradeSkill);
                    if (price > s.Market.Gold - revenue || p.Gold > long.MaxValue - revenue - price) break;
                    revenue += price; sold++;
                }
                if (sold == 0) continue;
                long originalCost = 0;
                c.CargoCosts.TryGetValue(good.Id, out originalCost);
                // Recorded cost is charged in proportion to the units sold, rounded down, and
                // selling everything charges the full cost so no remainder is left. E.g. 10 units
                // costing 305 with 4 sold charge 122 and leave 183 on the record.
                var costPerUnit = sold == qty ? originalCost : (long)decimal.Floor((decimal)originalCost * sold / qty);
                tripProfit += revenue - costPerUnit;
                if (sold == qty) { p.Cargo.Remove(good.Id); c.CargoCosts.Remove(good.Id); }
                else { p.Cargo[good.Id] = qty - sold; c.CargoCosts[good.Id] = originalCost - costPerUnit; }
                s.Market.Stock[good.Id] = stock + sold; s.Market.Gold -= revenue; p.Gold += revenue;
            }
            // Profit accumulates in decimal and is clamped into the long range, so huge trips
            // cannot overflow the totals.
            c.LastTradeProfit = (long)Math.Max(long.MinValue, Math.Min(long.MaxValue, tripProfit));
            c.TotalTradeProfit = (long)Math.Max(long.MinValue,
                Math.Min(long.MaxValue, (decimal)c.TotalTradeProfit + tripProfit));
            // A player-clan captain present with a non-merchant caravan gains trade experience
            // from 10% of a profitable trip.
            if (!c.Merchant && tripProfit > 0)
            {
                var captain = State.Heroes.Get(p.LeaderHeroId ?? "");
                if (captain != null && captain.ClanId == State.PlayerClanId
                    && Campaign.IsPresentPartyHero(p, captain))
                    C.GrantDailySkillExperience(captain, "trade",
                        (double)tripProfit * 0.1,
                        100d);
            }
            ResupplyCaravan(p, s); p.WaitUntilMinute = State.Clock.Minute + 60;
            if (c.RecallRequested)
            {
                var town = CaravanRecallTown(p, c);
                // Reaching the chosen recall town posts the waiting notice; any other stop keeps
                // it returning.
                if (town?.Id == s.Id)
                {
                    CaravanArrivedForRecall(p, c, s);
                }
                else c.Status = "Returning";
            }
            else c.Status = "Trading";
            State.Touch();
        }
        /// <summary>
        /// Tops food up to four times DailyFoodNeed when the caravan has gold and the settlement
        /// has food. The amount is capped by need, by the settlement's food, and by what the
        /// caravan's gold buys at the food price (at least 1). That gold is also capped so the
        /// market's gold cannot overflow; e.g. need 12, price 3 and gold 30 buy 10 food for 30.
        /// </summary>
        internal void ResupplyCaravan(Party p, Settlement s)
        {
            if (s.Market == null || !C.CanEnter(p, s)
                || p.Gold <= 0 || C.SettlementFood(s) <= 0) return;
            var target = C.DailyFoodNeed(p) * 4d;
            var needed = Math.Max(0, target - p.Food);
            var price = Math.Max(1, C.FoodPrice(s));
            var amount = Math.Min(needed, Math.Min(C.SettlementFood(s),
                Math.Min(p.Gold, long.MaxValue - s.Market.Gold) / price));
            var cost = (long)Math.Ceiling(amount * price);
            // Rechecks after rounding the cost up, so a fractional price never spends more gold
            // than the caravan holds.
            if (amount <= 0 || cost > p.Gold || cost > long.MaxValue - s.Market.Gold) return;
            p.Food += C.TakeSettlementFood(s, amount);
            p.Gold -= cost;
            C.PayMarket(p, s.Market, cost);
        }
        /// <summary>
        /// Daily pass. Records are reconciled first, so lost caravans are marked before merchant
        /// and clan caravan upkeep runs. Then every active caravan inside a settlement buys food,
        /// or is woken to retry if it cannot enter.
        /// </summary>
        public void DailyCaravans()
        {
            ReconcileCaravans();
            C.DailyMerchantCaravans();
            C.DailyClanCaravans();
            foreach (var c in State.Caravans.Where(x => x.IsActive))
            {
                var p = State.Parties.Get(c.PartyId);
                if (p?.State != PartyState.InSettlement) continue;
                var town = State.Settlements.Get(p.CurrentSettlementId);
                if (town != null && C.CanEnter(p, town)) ResupplyCaravan(p, town);
                else
                {
                    // A caravan stranded where it cannot trade retries every day.
                    p.WaitUntilMinute = 0;
                    p.NextThinkMinute = 0;
                }
            }
        }
        /// <summary>
        /// Keeps active player-style caravan records consistent with their parties; merchant and
        /// clan caravans go to their own reconcilers. Cost entries for goods no longer carried are
        /// dropped. A record whose party is gone, changed kind or clan, or lost its living, present
        /// leader is marked Lost. A party that still exists is destroyed, and the owning player
        /// gets a warning.
        /// </summary>
        public void ReconcileCaravans()
        {
            var changed = false;
            // Snapshots the active records so status changes inside the loop do not alter the
            // enumeration.
            foreach (var c in State.Caravans.Where(x => x.IsActive).ToList())
            {
                if (c.Merchant)
                {
                    if (C.ReconcileMerchantCaravan(c)) changed = true;
                    continue;
                }
                if (c.ClanCaravan)
                {
                    if (C.ReconcileClanCaravan(c)) changed = true;
                    continue;
                }
                var p = State.Parties.Get(c.PartyId);
                var captain = State.Heroes.Get(p?.LeaderHeroId ?? "");
                foreach (var id in c.CargoCosts.Keys.Where(id => C.CargoCount(p, id) == 0).ToList())
                {
                    c.CargoCosts.Remove(id);
                    changed = true;
                }
                if (p == null || p.Kind != PartyKind.Caravan || p.ClanId != c.OwnerClanId
                    || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded
                    || captain == null || captain.State != HeroState.Alive
                    || !Campaign.IsPresentPartyHero(p, captain))
                {
                    if (p != null && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)
                    {
                        var lostTroops = p.Troops.TotalTroops;
                        // Troops are counted and cleared before the party is destroyed, and the
                        // log reports them as scattered.
                        p.Troops.Stacks.Clear();
                        OutcomeCommitter.DestroyParty(C, p, "caravan leader lost");
                        if (lostTroops > 0)
                            State.AddLog(LogCategory.Battle, lostTroops + " troops of " + p.Name
                                + " scattered after losing their leader.", p.Id);
                    }
                    c.Status = "Lost";
                    c.CargoCosts.Clear(); // The company is gone; its cost records go with it.
                    var log = (p?.Name ?? "Caravan") + " was lost.";
                    if (captain != null && captain.State == HeroState.Captive)
                        log += " " + captain.Name + " is captive.";
                    State.AddLog(LogCategory.Economy, log, c.PartyId);
                    if (c.OwnerClanId == State.PlayerClanId)
                        C.Raise(CampaignEventKind.Warning, log, false, c.PartyId, captain?.Id ?? "");
                    changed = true;
                }
            }
            if (TrimCaravanHistory()) changed = true;
            if (changed) State.Touch();
        }
        /// <summary>
        /// Removes finished records: every inactive merchant or clan caravan record, and inactive
        /// player-style records beyond the 30 most recent by start time (ties by id). A record
        /// stays while an unfinished encounter involves its party or any hero belongs to or is held
        /// by it. Its party is removed only if it is an emptied, destroyed or disbanded caravan,
        /// otherwise the record stays too. Returns whether anything was removed.
        /// </summary>
        internal bool TrimCaravanHistory()
        {
            var removeIds = new List<CaravanState>();
            removeIds.AddRange(State.Caravans
                .Where(c => !c.IsActive && (c.Merchant || c.ClanCaravan))
                .ToList());
            removeIds.AddRange(State.Caravans.Where(c => !c.IsActive && !c.Merchant
                && !c.ClanCaravan)
                .OrderByDescending(c => c.StartedMinute)
                .ThenByDescending(c => c.Id, StringComparer.Ordinal)
                .Skip(30));
            var changed = false;
            foreach (var c in removeIds.ToList())
            {
                var party = State.Parties.Get(c.PartyId);
                if (State.Encounters.Any(e => e.Phase != EncounterPhase.Committed
                        && e.Phase != EncounterPhase.Cancelled
                        && (e.InitiatorPartyId == c.PartyId
                            || e.AllParties.Contains(c.PartyId)))
                    || State.Heroes.Any(h => h.PartyId == c.PartyId
                        || h.CaptorPartyId == c.PartyId)) continue;
                if (party != null)
                {
                    if (party.Kind != PartyKind.Caravan
                        || (party.State != PartyState.Destroyed
                            && party.State != PartyState.Disbanded)
                        || (!party.Troops.IsEmpty || !party.Prisoners.IsEmpty
                            || party.Gold != 0 || party.Food != 0
                            || party.Cargo.Count != 0)
                        || party.Equipment?.Count > 0) continue;
                    State.Parties.Remove(party.Id);
                }
                // Sightings of the party are dropped together with its record.
                State.PlayerSightings.Remove(c.PartyId);
                State.Caravans.Remove(c);
                changed = true;
            }
            return changed;
        }
    }
}
