/*
 * Forms and manages companion-led warbands split off from the player's party. A launch check and a
 * launch command move ten healthy soldiers of one type, two food and the companion into a new lord
 * party and add a matching tracking record. Later commands look that record up by its own id,
 * change its standing order, or fold everything the warband holds back into the player's party.
 * Each command first calls its reason method, which returns an empty string when allowed or the
 * first failing message, and changes state only after that. The tracking list can be null until
 * EnsureMilitaryPartyFields creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class MilitaryPartiesSystem
    {
        /// <summary>
        /// Host campaign through which settlement, capacity, cargo, equipment and hero helpers are
        /// reached; every method here goes through it.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

        internal MilitaryPartiesSystem(global::TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;

        /// <summary>
        /// Creates the empty tracking list once and marks state changed; an existing list is left
        /// untouched, so repeated calls are harmless.
        /// </summary>
        public void EnsureMilitaryPartyFields()
        {
            if (State.MilitaryParties != null) return;
            State.MilitaryParties = new List<MilitaryPartyState>();
            State.Touch();
        }

        /// <summary>
        /// Returns the first active tracking record whose PartyId matches, or null when the party
        /// is null, the list is null or nothing matches.
        /// </summary>
        public MilitaryPartyState MilitaryPartyFor(Party party)
            => party == null
                ? null
                : State.MilitaryParties?.FirstOrDefault(record => record.IsActive && record.PartyId == party.Id);

        /// <summary>
        /// True only when an active record exists, both the record and the party belong to the
        /// player clan, the party is a lord party and it is neither destroyed nor disbanded.
        /// </summary>
        public bool IsPlayerMilitaryParty(Party party)
        {
            var record = MilitaryPartyFor(party);
            return record != null &&
                   record.OwnerClanId == State.PlayerClanId && party.ClanId == record.OwnerClanId &&
                   party.Kind == PartyKind.Lord &&
                   party.State != PartyState.Destroyed && party.State != PartyState.Disbanded;
        }

        /// <summary>
        /// Gives the current settlement only when it is a town or castle the player party can enter
        /// and the party stands within 0.01 of its position; otherwise null.
        /// </summary>
        internal Settlement MilitaryMeetingPlace()
        {
            var settlement = C.CurrentSettlement();
            return settlement != null &&
                   (settlement.Type == SettlementType.Town ||
                    settlement.Type == SettlementType.Castle) &&
                   C.CanEnter(State.PlayerParty, settlement) &&
                   Vec2.Distance(State.PlayerParty.Position, settlement.Position) <= 0.01
                ? settlement
                : null;
        }
        internal static bool MilitaryFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Sums healthy and wounded into a long, so large stacks added together cannot overflow an
        /// int; a roster with no stacks counts as zero.
        /// </summary>
        internal static long MilitaryTroopCount(TroopRoster roster)
            => roster.Stacks.Sum(stack => (long)stack.Healthy + stack.Wounded);

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so cargo command state and
        /// location are reported before anything about the hero or troops.
        /// </summary>
        public string LaunchMilitaryPartyReason(string heroId, string unitId)
        {
            var whyNot = C.CargoCommandReason();
            if (whyNot.Length > 0) return whyNot;
            var meetingPlace = MilitaryMeetingPlace();
            if (meetingPlace == null) return "Warbands are formed in friendly towns or castles.";
            if (State.MilitaryParties == null) return "Clan warbands are unavailable.";
            // Counts active records owned by the player clan; a third warband is refused once two
            // exist.
            if (State.MilitaryParties.Count(record => record.IsActive && record.OwnerClanId == State.PlayerClanId) >= 2)
                return "Two companion warbands is the limit.";
            var hero = State.Heroes.Get(heroId);
            var playerParty = State.PlayerParty;
            if (!C.IsOwnedCompanion(hero) || !hero.CanFight || !Campaign.IsPresentPartyHero(playerParty, hero))
                return "Pick a healthy companion who's with you.";
            if (C.GovernorAssignedSettlement(hero.Id) != null) return "Recall this governor first.";
            if (State.Parties.Any(party => party.LeaderHeroId == hero.Id &&
                                           party.State != PartyState.Destroyed &&
                                           party.State != PartyState.Disbanded))
                return "This companion already commands a party.";
            if (C.UnitDef(unitId) == null || playerParty.Troops.Healthy(unitId) < 10)
                return "Pick ten healthy soldiers of one type.";
            var troopCount = MilitaryTroopCount(playerParty.Troops);
            // Refused when, even after the ten leave, the player party would still hold more
            // troops than its size limit.
            if (troopCount - 10L > C.PartySizeLimit(playerParty))
                return "You'd still be over your troop limit.";
            // Lowers the prisoner limit by the drop in quarter-troop units; with 42 troops, (42 -
            // 10) / 4 = 8 and 42 / 4 = 10, so the limit falls by 2 before current prisoners are
            // compared.
            var prisonerLimit = C.PrisonerLimit(playerParty) +
                                (troopCount - 10L) / 4L - troopCount / 4L;
            if (MilitaryTroopCount(playerParty.Prisoners) > prisonerLimit)
                return "Keep enough men back to guard your prisoners.";
            // A throwaway party carrying only the clan and leader is passed to PartySizeLimit to
            // ask how many men this hero could lead; it is never added to state.
            var table = new Party { ClanId = State.PlayerClanId, LeaderHeroId = hero.Id };
            if (10 > C.PartySizeLimit(table))
                return "This companion can't command ten men yet.";
            var food = C.FoodSupply(playerParty);
            if (!MilitaryFinite(playerParty.Food) ||
                food < 2d ||
                Math.Abs(food - (food - 2d) - 2d) > 1E-6)
                return "You need at least two food to send with them.";
            if (!string.IsNullOrEmpty(playerParty.EncounterId) || C.MilitaryPartyReserved(playerParty.Id))
                return "Deal with the encounter first.";
            // An empty string means every check passed.
            return "";
        }

        public CommandResult LaunchMilitaryParty(string heroId, string unitId)
        {
            // Re-runs the full check, so the lines below can assume the hero, the ten soldiers,
            // the meeting place and the food all exist.
            var whyNot = LaunchMilitaryPartyReason(heroId, unitId);
            if (whyNot.Length > 0) return CommandResult.Fail(whyNot);
            var hero = State.Heroes.Require(heroId);
            var playerParty = State.PlayerParty;
            var meetingPlace = MilitaryMeetingPlace();
            // Experience handed to the warband is measured as the drop in the stack's XP when ten
            // men are removed; the stack may be gone afterwards, hence the fallback to 0. If XP
            // was 600 before and 100 after, the new stack receives 500.
            var before = playerParty.Troops.Find(unitId).Xp;
            playerParty.Troops.RemoveHealthy(unitId, 10);
            var experience = before - (playerParty.Troops.Find(unitId)?.Xp ?? 0);
            var bannerParty = new Party
            {
                Id = State.Ids.Allocate("party"), Name = hero.Name + "'s Warband",
                Kind = PartyKind.Lord, ClanId = State.PlayerClanId,
                LeaderHeroId = hero.Id, HomeSettlementId = meetingPlace.Id, Position = meetingPlace.Position,
                State = PartyState.InSettlement, CurrentSettlementId = meetingPlace.Id,
                Food = 2d, Gold = 0, CreatedAtMinute = State.Clock.Minute,
                NextThinkMinute = State.Clock.Minute
            };
            // Ten healthy, zero wounded, carrying the measured experience.
            bannerParty.Troops.Add(unitId, 10, 0, experience);
            bannerParty.Troops.Heroes.Add(hero.Id);
            C.TakeFood(playerParty, 2d);
            // Role assignments are cleared and the hero leaves the player's hero list before
            // PartyId is pointed at the new warband, so the hero is never recorded in two parties.
            C.ClearHeroRoleAssignments(hero.Id);
            playerParty.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = bannerParty.Id;
            hero.SettlementId = "";
            C.HorseFollows(hero, playerParty, bannerParty);
            // Tracking record linking warband, owning clan, leader and home settlement; later
            // action checks look it up by this record's own Id, not by the party id.
            var record = new MilitaryPartyState
            {
                Id = State.Ids.Allocate("military"), PartyId = bannerParty.Id,
                OwnerClanId = State.PlayerClanId, LeaderHeroId = hero.Id,
                HomeSettlementId = meetingPlace.Id, StartedMinute = State.Clock.Minute
            };
            State.Parties.Add(bannerParty);
            State.MilitaryParties.Add(record);
            State.AddLog(LogCategory.Recruitment,
                bannerParty.Name + " formed at " + meetingPlace.Name + " with ten soldiers and two food. You pay the wages.",
                bannerParty.Id, hero.Id, meetingPlace.Id);
            State.Touch();
            return CommandResult.Success(bannerParty.Name + " is ready to patrol.");
        }

        /// <summary>
        /// Validates merging one roster into another without writing anything. Both rosters must
        /// have unique unit ids, known units, non-negative counts and XP, and prisoner recruitment
        /// progress that is finite and no larger than the stack's headcount. Each merged stack must
        /// then still fit in an int. The prisoners flag only changes the wording of the message.
        /// </summary>
        internal string MilitaryRosterMergeReason(
            TroopRoster source, TroopRoster destination, bool prisoners)
        {
            if (source.Stacks.Select(stack => stack.UnitId).Distinct().Count() != source.Stacks.Count ||
                destination.Stacks.Select(stack => stack.UnitId).Distinct().Count() !=
                    destination.Stacks.Count)
                return "The roster contains duplicate troop stacks.";
            foreach (var stack in source.Stacks.Concat(destination.Stacks))
            {
                if (C.UnitDef(stack.UnitId) == null || stack.Healthy < 0 || stack.Wounded < 0 ||
                    stack.Xp < 0 || (long)stack.Healthy + stack.Wounded > int.MaxValue ||
                    !MilitaryFinite(stack.PrisonerRecruitment) || stack.PrisonerRecruitment < 0 ||
                    stack.PrisonerRecruitment > (long)stack.Healthy + stack.Wounded + 1E-7)
                    return "The roster contains invalid troop accounting.";
            }
            foreach (var stack in source.Stacks)
            {
                var existing = destination.Find(stack.UnitId);
                // Totals are added in long before comparing with int.MaxValue; 2,000,000,000
                // healthy plus 200,000,000 more exceeds 2,147,483,647 and is refused.
                if ((long)stack.Healthy + (existing?.Healthy ?? 0) +
                            stack.Wounded + (existing?.Wounded ?? 0) > int.MaxValue ||
                    (long)stack.Xp + (existing?.Xp ?? 0) > int.MaxValue)
                    return prisoners
                        ? "Your prisoner roster cannot hold more troops or training experience."
                        : "Your roster cannot hold more troops or training experience.";
                if (!MilitaryFinite(stack.PrisonerRecruitment + (existing?.PrisonerRecruitment ?? 0)))
                    return "Your prisoner roster cannot hold more recruitment progress.";
            }
            return "";
        }

        /// <summary>
        /// Shared guard for every warband command: patrol, follow and recall are directive changes,
        /// disband merges the warband back, and transfer needs only the meeting checks. The id is
        /// the tracking record's Id.
        /// </summary>
        public string MilitaryPartyActionReason(string id, string action)
        {
            var whyNot = C.CargoCommandReason();
            if (whyNot.Length > 0) return whyNot;
            var playerParty = State.PlayerParty;
            if (C.MilitaryPartyReserved(State.PlayerPartyId) || !string.IsNullOrEmpty(playerParty.EncounterId))
                return "Deal with the encounter first.";
            if (action != "patrol" && action != "follow" && action != "recall" &&
                action != "disband" && action != "transfer") return "Unknown warband action.";
            var record = State.MilitaryParties?.FirstOrDefault(
                candidate => candidate.Id == id);
            // An empty id is passed when no record is found, so the lookup still runs; the null
            // record is rejected just below.
            var party = State.Parties.Get(record?.PartyId ?? "");
            if (record == null || !record.IsActive || record.OwnerClanId != State.PlayerClanId ||
                party == null || party.Kind != PartyKind.Lord || party.ClanId != record.OwnerClanId ||
                party.State == PartyState.Destroyed || party.State == PartyState.Disbanded)
                return "That warband's gone.";
            if (C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId))
                return "Wait until it's finished its battle.";
            // Transfer is the only action allowed while the warband sits in the clan army.
            if (action != "transfer" && C.ClanArmyContains(party.Id))
                return "Release it from your army before giving it its own orders.";
            var leader = State.Heroes.Get(record.LeaderHeroId);
            if (!C.IsOwnedCompanion(leader) || leader.State != HeroState.Active ||
                party.LeaderHeroId != leader.Id || !Campaign.IsPresentPartyHero(party, leader))
                return "This warband has lost its commander.";
            // Disband and transfer both require the player and the warband to be in the same
            // enterable town or castle, within 0.01 of it.
            if (action == "disband" || action == "transfer")
            {
                var meetingPlace = MilitaryMeetingPlace();
                if (meetingPlace == null || party.State != PartyState.InSettlement ||
                    party.CurrentSettlementId != meetingPlace.Id ||
                    Vec2.Distance(party.Position, meetingPlace.Position) > 0.01 ||
                    !C.CanEnter(party, meetingPlace))
                    return "Meet it in the same friendly town or castle to regroup.";
                // Transfer needs nothing beyond being together at the meeting place.
                if (action == "transfer") return "";
                whyNot = MilitaryRosterMergeReason(party.Troops, playerParty.Troops, false);
                if (whyNot.Length > 0) return whyNot;
                whyNot = MilitaryRosterMergeReason(party.Prisoners, playerParty.Prisoners, true);
                if (whyNot.Length > 0) return whyNot;
                var totalTroops = MilitaryTroopCount(playerParty.Troops) + MilitaryTroopCount(party.Troops);
                if (totalTroops > C.PartySizeLimit(playerParty))
                    return "No room for the survivors.";
                // Mirrors the launch formula in reverse: the prisoner limit rises by the
                // quarter-troop units gained once the survivors join; going from 30 to 50 troops
                // adds 50 / 4 - 30 / 4 = 12 - 7 = 5 places.
                var prisonerLimit = C.PrisonerLimit(playerParty) + totalTroops / 4L -
                                    MilitaryTroopCount(playerParty.Troops) / 4L;
                if (MilitaryTroopCount(playerParty.Prisoners) + MilitaryTroopCount(party.Prisoners) >
                    prisonerLimit) return "No room for its prisoners.";
                if (party.Troops.Heroes.Distinct().Count() != party.Troops.Heroes.Count ||
                    party.Prisoners.Heroes.Distinct().Count() != party.Prisoners.Heroes.Count)
                    return "The warband has duplicate hero records.";
                // Every travelling companion must be an active owned companion actually present in
                // the warband, not already listed in either player roster or among the warband's
                // prisoners, and not a governor.
                foreach (var heroId in party.Troops.Heroes)
                {
                    var companion = State.Heroes.Get(heroId);
                    if (!C.IsOwnedCompanion(companion) || companion.State != HeroState.Active ||
                        !Campaign.IsPresentPartyHero(party, companion) ||
                        playerParty.Troops.Heroes.Contains(heroId) ||
                        playerParty.Prisoners.Heroes.Contains(heroId) ||
                        party.Prisoners.Heroes.Contains(heroId) ||
                        C.GovernorAssignedSettlement(heroId) != null)
                        return "A travelling companion has an incompatible location.";
                }
                // Each named prisoner must be a captive held by this warband itself, not by a
                // settlement, with no party of their own and absent from the player's rosters, so
                // custody can be moved without leaving two owners.
                foreach (var heroId in party.Prisoners.Heroes)
                {
                    var prisoner = State.Heroes.Get(heroId);
                    if (prisoner == null || prisoner.State != HeroState.Captive ||
                        prisoner.CaptorPartyId != party.Id ||
                        !string.IsNullOrEmpty(prisoner.CaptorSettlementId) ||
                        !string.IsNullOrEmpty(prisoner.PartyId) ||
                        playerParty.Prisoners.Heroes.Contains(heroId) ||
                        playerParty.Troops.Heroes.Contains(heroId))
                        return "A named prisoner's custody must be resolved first.";
                }
                foreach (var cargo in party.Cargo)
                {
                    // Unknown goods, negative amounts and totals that would pass int.MaxValue are
                    // all refused before any cargo moves.
                    if (TradeGoods.All.All(good => good.Id != cargo.Key) ||
                        cargo.Value < 0 ||
                        (long)cargo.Value + C.CargoCount(playerParty, cargo.Key) > int.MaxValue)
                        return "You can't carry that much.";
                }
                var playerEquipmentReason = C.EquipmentReunionReason(party, playerParty);
                if (playerEquipmentReason.Length > 0) return playerEquipmentReason;
                // Capacity for the check counts the warband's own carriers: 2 per troop and 10 per
                // hero; ten soldiers and one companion add 30.
                var cargoCapacity = C.CargoCapacity(playerParty) +
                                    MilitaryTroopCount(party.Troops) * 2L +
                                    party.Troops.Heroes.Count * 10L;
                // The small tolerance keeps equal weights from being refused through
                // floating-point rounding.
                if (C.CargoWeight(playerParty) + C.CargoWeight(party) > cargoCapacity + 1E-9)
                    return "No room for its cargo.";
                // Rejects negative warband gold and any amount that would push the clan treasury
                // past long.MaxValue.
                if (party.Gold < 0 || State.PlayerClan.Gold > long.MaxValue - party.Gold)
                    return "Your treasury can't take that much.";
                var food = playerParty.Food + party.Food;
                // Both food values must be finite and non-negative on the warband side, and their
                // sum must be exact within 1E-6 so that no food is lost in rounding.
                if (!MilitaryFinite(playerParty.Food) || !MilitaryFinite(party.Food) || party.Food < 0 ||
                    !MilitaryFinite(food) || Math.Abs(food - playerParty.Food - party.Food) > 1E-6)
                    return "You can't carry that much food.";
                return "";
            }
            // Only patrol, follow and recall reach here; any action other than follow or recall
            // maps to Patrol.
            var directive = action == "follow" ? MilitaryPartyDirective.Follow
                : action == "recall" ? MilitaryPartyDirective.Recall
                : MilitaryPartyDirective.Patrol;
            // Asking for the directive the warband already holds is refused.
            return record.Directive != directive ? "" : "It's already doing that.";
        }

        public CommandResult SetMilitaryPartyDirective(string id, MilitaryPartyDirective directive)
        {
            // Rejects integer values cast to the enum that are not named members.
            if (!Enum.IsDefined(typeof(MilitaryPartyDirective), directive))
                return CommandResult.Fail("Unknown warband directive.");
            // Translates the directive back to the action word so the shared guard in
            // MilitaryPartyActionReason applies unchanged.
            var action = directive == MilitaryPartyDirective.Recall ? "recall"
                : directive == MilitaryPartyDirective.Follow ? "follow" : "patrol";
            var whyNot = MilitaryPartyActionReason(id, action);
            if (whyNot.Length > 0) return CommandResult.Fail(whyNot);
            var record = State.MilitaryParties.First(candidate => candidate.Id == id);
            var party = State.Parties.Require(record.PartyId);
            record.Directive = directive;
            // Drops the current order and sets the think and wait minutes to now, so the warband
            // reconsiders its movement at once under the new directive.
            C.ClearOrder(party);
            party.NextThinkMinute = State.Clock.Minute;
            party.WaitUntilMinute = State.Clock.Minute;
            var message = party.Name +
                          (directive == MilitaryPartyDirective.Recall
                              ? " is heading to a friendly town or castle. Meet it there."
                              : directive == MilitaryPartyDirective.Follow
                                  ? " will follow your warband."
                                  : " will patrol near its home.");
            State.AddLog(LogCategory.Info, message, party.Id, record.HomeSettlementId);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Merges the warband into the player party in a set order: troops, companions, prisoners
        /// and named captives, cargo, equipment, horses, food and gold. The warband is then
        /// emptied, marked disbanded and its record closed. Every capacity and consistency limit
        /// was already checked by the disband guard, so the adds here cannot overflow.
        /// </summary>
        public CommandResult DisbandMilitaryParty(string id)
        {
            var whyNot = MilitaryPartyActionReason(id, "disband");
            if (whyNot.Length > 0) return CommandResult.Fail(whyNot);
            var record = State.MilitaryParties.First(candidate => candidate.Id == id);
            var party = State.Parties.Require(record.PartyId);
            var playerParty = State.PlayerParty;
            foreach (var stack in party.Troops.Stacks)
                playerParty.Troops.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            party.Troops.Stacks.Clear();
            // Iterates a copy, so the loop does not depend on the hero list staying unchanged
            // while each companion joins the player.
            foreach (var heroId in party.Troops.Heroes.ToList())
                C.JoinCompanionToPlayerParty(State.Heroes.Require(heroId));
            party.Troops.Heroes.Clear();
            foreach (var stack in party.Prisoners.Stacks)
            {
                playerParty.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                // Add does not carry recruitment progress, so it is added onto the merged stack
                // afterwards; the guard already checked that the sum is finite.
                playerParty.Prisoners.Find(stack.UnitId).PrisonerRecruitment +=
                    stack.PrisonerRecruitment;
            }
            party.Prisoners.Stacks.Clear();
            foreach (var heroId in party.Prisoners.Heroes)
            {
                playerParty.Prisoners.Heroes.Add(heroId);
                // Custody moves with the captive: the recorded captor becomes the player party.
                State.Heroes.Require(heroId).CaptorPartyId = playerParty.Id;
            }
            party.Prisoners.Heroes.Clear();
            foreach (var cargo in party.Cargo)
                if (cargo.Value > 0)
                    playerParty.Cargo[cargo.Key] =
                        C.CargoCount(playerParty, cargo.Key) + cargo.Value;
            party.Cargo.Clear();
            C.ReuniteEquipment(party, playerParty);
            C.ReuniteHorses(party, playerParty);
            playerParty.Food += party.Food;
            party.Food = 0;
            // Gold reaches the clan treasury through a ledger entry and is then zeroed on the
            // warband, so it is counted only once.
            State.Transact(State.PlayerClan, party.Gold, LedgerAccount.Other,
                "Reunited " + party.Name, false);
            party.Gold = 0;
            party.State = PartyState.Disbanded;
            party.LeaderHeroId = "";
            party.CurrentSettlementId = "";
            party.RoleAssignments.Clear();
            C.ClearOrder(party);
            // The record is marked disbanded along with the party, and the party is dropped from
            // player sightings so the map stops tracking it.
            record.Status = "Disbanded";
            State.PlayerSightings.Remove(party.Id);
            State.AddLog(LogCategory.Recruitment,
                party.Name + " rejoined you with its survivors, prisoners and supplies.",
                party.Id, record.LeaderHeroId);
            C.TrimMilitaryPartyHistory();
            State.Touch();
            return CommandResult.Success("Warbands reunited.");
        }
    }
}
