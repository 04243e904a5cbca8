/*
 * Decides whether the player may recruit or release soldiers freed in the last won battle, then
 * applies that choice to the battle report and the party roster. Both commands go through the
 * shared gate RescuedTroopActionReason. Recruiting adds checks on unit eligibility, party room and
 * stack overflow. An empty string from any reason method means the action is allowed, and the
 * commands change state only after that. They then take the count out of the rescued roster, raise
 * the recruited or released tally and call State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class RescuedTroopsSystem
    {
        private readonly Campaign C;
        internal RescuedTroopsSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }
        /// <summary>
        /// Returns the first failing check's message and goes from offer staleness down to roster
        /// detail. The final Find runs only after RescueRosterReason has rejected repeated unit
        /// ids, so each type has at most one stack.
        /// </summary>
        internal string RescuedTroopActionReason(string encounterId, string unitId, int count)
        {
            var b = State.Player.LastReport;
            if (b == null || State.Player.LastReportSeen || string.IsNullOrEmpty(encounterId) || b.EncounterId != encounterId || !State.CommittedEncounters.Contains(encounterId)) return "That offer's gone.";
            if (!b.PlayerWon || b.PlayerCaptured || (b.EndKind != BattleEndKind.Normal && b.EndKind != BattleEndKind.Surrender)) return "This battle has no rescue offer.";
            if (RescueValidation.Check(State).Count > 0) return "This battle has invalid rescue records.";
            var free = C.RequireFree(); if (!free.Ok) return free.Message;
            var p = State.PlayerParty; var hero = State.PlayerHero;
            if (p.State != PartyState.PlayerControlled || p.ClanId != State.PlayerClanId || State.PlayerClan == null || hero == null || hero.State != HeroState.Active ||
                !Campaign.IsPresentPartyHero(p, hero) || p.Troops.Heroes.Count(id => id == hero.Id) != 1) return "You have to be with your warband to decide.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(p.EncounterId) || C.MilitaryPartyReserved(p.Id)) return "Deal with the encounter first.";
            // The offer holds only for the same clock minute and within 0.01 of the party.
            // Non-finite positions are rejected first, because a NaN distance compares false
            // against 0.01 and would slip through.
            if (b.RescueMinute != State.Clock.Minute || !RescueFinitePosition(b.RescuePosition) || !RescueFinitePosition(p.Position) || Vec2.Distance(b.RescuePosition, p.Position) > 0.01)
                return "The rescued troops have moved on.";
            if (count <= 0) return "Pick at least one.";
            if (string.IsNullOrEmpty(unitId) || C.UnitDef(unitId) == null) return "Unknown rescued troop type.";
            var reason = RescueRosterReason(b.RescuedTroops, true); if (reason.Length > 0) return reason;
            // Summed in long so that rescued persons plus both tallies can be compared against
            // int.MaxValue without wrapping; each command later adds an int count to one of these
            // tallies.
            long rescuedPersons = b.RescuedTroops.Stacks.Sum(s => (long)s.Healthy + s.Wounded);
            if (b.RescuedRecruited < 0 || b.RescuedReleased < 0 || rescuedPersons + b.RescuedRecruited + b.RescuedReleased > int.MaxValue) return "The rescue offer has invalid totals.";
            var s2 = b.RescuedTroops.Find(unitId); return s2 != null && s2.Total >= count ? "" : "Not that many of that type left.";
        }
        internal static bool RescueFinitePosition(Vec2 position) { return !double.IsNaN(position.X) && !double.IsInfinity(position.X) && !double.IsNaN(position.Y) && !double.IsInfinity(position.Y); }
        internal string RescueRosterReason(TroopRoster roster, bool rescued) {
            // With rescued true the roster must hold no heroes. The player's own roster is checked
            // with rescued false, since it may carry heroes.
            if (roster?.Stacks == null || roster.Heroes == null || rescued && roster.Heroes.Count != 0) return "Invalid rescued troop roster.";
            var seen = new HashSet<string>(StringComparer.Ordinal); long persons = 0; foreach (var stack in roster.Stacks) {
                // A stack fails if its unit id is unknown or repeated, any count or xp is
                // negative, it holds no persons, or PrisonerRecruitment is anything but exactly
                // zero.
                if (stack == null || string.IsNullOrEmpty(stack.UnitId) || C.UnitDef(stack.UnitId) == null || !seen.Add(stack.UnitId) || stack.Healthy < 0 || stack.Wounded < 0 || stack.Xp < 0 || (long)stack.Healthy + stack.Wounded <= 0 ||
                    double.IsNaN(stack.PrisonerRecruitment) || double.IsInfinity(stack.PrisonerRecruitment) || stack.PrisonerRecruitment != 0) return "The troop roster has invalid counts or training records.";
                // The running total is kept in long so the check fires before the sum leaves int
                // range.
                persons += (long)stack.Healthy + stack.Wounded; if (persons > int.MaxValue) return "The troop roster exceeds its supported capacity.";
            }
            return "";
        }
        public string RescuedTroopRecruitmentReason(string encounterId, string unitId, int count)
        {
            var reason = RescuedTroopActionReason(encounterId, unitId, count); if (reason.Length > 0) return reason;
            // def is non-null here because the shared gate already required UnitDef. Unique units,
            // and units with no ordinary access route, are refused.
            var def = C.UnitDef(unitId); if (def.Rarity == UnitRarity.Unique || def.Access == null || !def.Access.Any(a => a == AccessKind.Retinue || a == AccessKind.TownRecruit || a == AccessKind.Upgrade || a == AccessKind.Mercenary || a == AccessKind.Bandit)) return "These troops can't join an ordinary warband.";
            var party = State.PlayerParty; reason = RescueRosterReason(party.Troops, false); if (reason.Length > 0) return reason;
            if ((long)party.Troops.TotalTroops + count > C.PartySizeLimit(party)) return "Not enough room in your party.";
            var source = State.Player.LastReport.RescuedTroops.Find(unitId);
            var current = party.Troops.Find(unitId);
            int xp = RescuedTroopXp(source, count);
            // Merging into an existing stack must keep both its xp and its person count within
            // int.
            if (current != null && ((long)current.Xp + xp > int.MaxValue || (long)current.Total + count > int.MaxValue)) return "Your troop stack cannot hold that much training or manpower.";
            return "";
        }
        /// <summary>
        /// Moves total xp minus the rounded xp that stays, so successive partial takes move exactly
        /// the whole pool. For example, Xp 100 with Total 3 and count 1 keeps round(66.67)=67 and
        /// moves 33; taking the other 2 then moves all 67. The gate guarantees Total &gt;= count
        /// &gt;= 1, so there is no division by zero.
        /// </summary>
        internal static int RescuedTroopXp(TroopStack source, int count) { return source.Xp - (int)Math.Round((double)source.Xp * (source.Total - count) / source.Total); }
        public CommandResult RecruitRescuedTroops(string encounterId, string unitId, int count) {
            var reason = RescuedTroopRecruitmentReason(encounterId, unitId, count);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // Healthy troops fill the count first and only the rest arrive wounded. For example, 5
            // healthy and 3 wounded with count 7 gives 5 healthy and 2 wounded. Xp is read before
            // Remove changes the source stack.
            var report = State.Player.LastReport; var source = report.RescuedTroops.Find(unitId); int healthy = Math.Min(count, source.Healthy), wounded = count - healthy; int xp = RescuedTroopXp(source, count);
            report.RescuedTroops.Remove(unitId, count, false); State.PlayerParty.Troops.Add(unitId, healthy, wounded, xp);
            report.RescuedRecruited += count; State.Touch(); return CommandResult.Success(count + " rescued " + C.UnitDef(unitId).Name + " joined your warband.");
        }
        /// <summary>
        /// Release uses only the shared gate, because nothing is added to the party.
        /// </summary>
        public string RescuedTroopReleaseReason(string encounterId, string unitId, int count) {
            return RescuedTroopActionReason(encounterId, unitId, count); }
        public CommandResult ReleaseRescuedTroops(string encounterId, string unitId, int count) {
            var reason = RescuedTroopReleaseReason(encounterId, unitId, count);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var report = State.Player.LastReport; report.RescuedTroops.Remove(unitId, count); report.RescuedReleased += count;
            State.Touch(); return CommandResult.Success("Released " + count + " rescued " + C.UnitDef(unitId).Name + "."); }
    }
}
