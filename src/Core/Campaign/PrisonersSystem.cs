/*
 * Handles the player's prisoners. Each "Reason" method returns an empty string when an action is
 * allowed, or a message saying why not, and each command runs its matching check again before it
 * changes rosters, morale and the log. A stack's PrisonerRecruitment is a fractional readiness
 * counter. Daily care raises it by healthy prisoners divided by the unit's recruitment days, and
 * recruiting, releasing and transferring trim it or carry it along so it never exceeds the stack
 * size. Daily care also heals part of the wounded prisoners in free parties and in every
 * settlement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Support;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class PrisonersSystem
    {
        private readonly Campaign C;
        internal PrisonersSystem(Campaign host) { C = host; }
        private Content.CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }
        /// <summary>
        /// Base days plus the unit's tier, with tier counted as 1 for an unknown unit, and never
        /// below 1. With base 2 and tier 3 this gives 5 days, so 10 healthy prisoners add 2
        /// readiness a day.
        /// </summary>
        public double PrisonerRecruitmentDays(string unitId) { return Math.Max(1, Rules.PrisonerRecruitmentBaseDays + (C.UnitDef(unitId) == null ? 1 : C.UnitDef(unitId).Tier)); }
        public int PrisonerReadyCount(TroopStack stack)
        {
            // Readiness is floored to whole men. The tiny epsilon makes a sum such as
            // 2.9999999999, built from daily fractions, count as 3. The result is capped at the
            // healthy count because wounded prisoners can't join.
            return stack == null ? 0 : Math.Min(stack.Healthy,
                (int)Math.Floor(PrisonerProgress(stack) + 0.000000001));
        }
        internal static double PrisonerProgress(TroopStack stack)
        {
            // NaN or infinite values read as 0, and the stored value is clamped to 0..Total, so
            // every caller gets a usable readiness figure.
            return stack == null || double.IsNaN(stack.PrisonerRecruitment) || double.IsInfinity(stack.PrisonerRecruitment)
                ? 0 : Math.Max(0, Math.Min(stack.Total, stack.PrisonerRecruitment));
        }
        internal string PrisonerCommandReason()
        {
            // The player must first be free of other blocking activity. The clan, party state,
            // encounter and hero checks follow, so the first failing rule supplies the message.
            CommandResult blocked = C.RequireFree(); if (!blocked.Ok) return blocked.Message;
            Party player = State.PlayerParty; Hero hero = State.PlayerHero;
            if (State.PlayerClan == null || player.ClanId != State.PlayerClanId) return "Your party has no valid clan.";
            if (player.State != PartyState.Free && player.State != PartyState.InSettlement) return "Can't manage prisoners right now.";
            if (C.MilitaryPartyReserved(player.Id) || !string.IsNullOrEmpty(player.EncounterId)) return "Deal with the encounter first.";
            if (hero == null || hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(player, hero)) return "You have to be with the party to manage prisoners.";
            return "";
        }
        internal string PrisonerStackReason(TroopRoster roster, string unitId, int count)
        {
            if (count <= 0) return "Pick at least one.";
            if (string.IsNullOrEmpty(unitId) || C.UnitDef(unitId) == null) return "Unknown prisoner troop type.";
            // Total includes the wounded, so recruitment adds its own healthy check after this
            // one.
            TroopStack stack = roster.Find(unitId); return stack != null && stack.Total >= count ? "" : "Not enough prisoners of that type.";
        }
        public string PrisonerRecruitmentReason(string unitId, int count)
        {
            string reason = PrisonerCommandReason(); if (reason.Length > 0) return reason;
            Party party = State.PlayerParty; reason = PrisonerStackReason(party.Prisoners, unitId, count); if (reason.Length > 0) return reason;
            // The stack is known to exist because PrisonerStackReason has already passed.
            TroopStack stack = party.Prisoners.Find(unitId); if (stack.Healthy < count) return "The wounded have to heal before they'll join.";
            if (PrisonerReadyCount(stack) < count) return "They're not ready to join you yet.";
            // Free room is the party size limit minus the troops already in it.
            if (count > C.PartySizeLimit(party) - party.Troops.TotalTroops) return "Not enough room in your party.";
            double moraleCost = Math.Max(0, Rules.PrisonerRecruitmentMoraleCost) * count;
            // The morale cost is per recruit and negative rule values count as 0. With a cost of
            // 2, five recruits take morale from 40 to 30, and the recruitment is refused if that
            // falls below the minimum.
            if (party.Morale - moraleCost < Rules.PrisonerRecruitmentMinMorale) return string.Format("You can't drop below {0:0} morale.", Rules.PrisonerRecruitmentMinMorale);
            return "";
        }
        public CommandResult RecruitPrisoners(string unitId, int count)
        {
            string reason = PrisonerRecruitmentReason(unitId, count); if (reason.Length > 0) return CommandResult.Fail(reason);
            Party party = State.PlayerParty;
            TroopStack source = party.Prisoners.Find(unitId);
            // Readiness left after recruiting is worked out before removal. With readiness 4.5 and
            // 3 recruits, 1.5 stays with the remaining prisoners, capped at their new total.
            double readyPart = Math.Max(0, PrisonerProgress(source) - count);
            party.Prisoners.RemoveHealthy(unitId, count);
            TroopStack leftover = party.Prisoners.Find(unitId);
            if (leftover != null) leftover.PrisonerRecruitment = Math.Min(leftover.Total, readyPart);
            // Recruits join healthy with no XP, and the morale cost is charged with the same
            // formula the check used.
            party.Troops.Add(unitId, count, 0, 0); party.Morale -= (int)(Math.Max(0, Rules.PrisonerRecruitmentMoraleCost) * count);
            string message = string.Format("{0} {1} joined your warband from captivity.", count, C.UnitDef(unitId).Name);
            State.AddLog(LogCategory.Recruitment, message, party.Id);
            State.Touch(); return CommandResult.Success(message);
        }
        public string PrisonerReleaseReason(string unitId, int count)
        {
            string reason = PrisonerCommandReason(); return reason.Length > 0 ? reason : PrisonerStackReason(State.PlayerParty.Prisoners, unitId, count);
        }
        public CommandResult ReleasePrisoners(string unitId, int count)
        {
            string reason = PrisonerReleaseReason(unitId, count); if (reason.Length > 0) return CommandResult.Fail(reason);
            State.PlayerParty.Prisoners.Remove(unitId, count, false);
            string message = string.Format("Released {0} {1}.", count, C.UnitDef(unitId).Name);
            State.AddLog(LogCategory.Captivity, message, State.PlayerPartyId); State.Touch(); return CommandResult.Success(message);
        }
        public string PrisonerHeroReleaseReason(string heroId) { return C.NamedPrisonerActionReason(heroId, false); }
        public CommandResult ReleasePrisonerHero(string heroId) { return C.ReleasePrisonerHero(heroId, false); }
        /// <summary>
        /// Returns a dungeon only when prisoner commands are allowed and the current settlement is
        /// a town or castle owned by the player's clan. The party must also be within the enter
        /// radius, with 0.01 of slack for rounding.
        /// </summary>
        public Settlement PrisonerDungeon()
        {
            if (PrisonerCommandReason().Length > 0) return null;
            Settlement s = C.CurrentSettlement();
            if (s == null || s.OwnerClanId != State.PlayerClanId || (s.Type != Content.SettlementType.Town && s.Type != Content.SettlementType.Castle)) return null;
            return Vec2.Distance(State.PlayerParty.Position, s.Position) <= Rules.SettlementEnterRadius + 0.01 ? s : null;
        }
        public string PrisonerTransferReason(string unitId, int count, bool toDungeon)
        {
            string reason = PrisonerCommandReason(); if (reason.Length > 0) return reason;
            Settlement dungeon = PrisonerDungeon(); if (dungeon == null) return "Prisoners are moved in your own towns or castles.";
            Party party = State.PlayerParty;
            // The direction swaps which roster gives prisoners and which receives them.
            TroopRoster source = toDungeon ? party.Prisoners : dungeon.Prisoners, target = toDungeon ? dungeon.Prisoners : party.Prisoners;
            reason = PrisonerStackReason(source, unitId, count); if (reason.Length > 0) return reason;
            // A dungeon has a flat limit from the rules, clamped at 0. The party's limit comes
            // from the campaign.
            int limit = toDungeon ? Math.Max(0, Rules.DungeonPrisonerLimit) : C.PrisonerLimit(party);
            if (count > limit - target.TotalTroops) return toDungeon ? "No room in this dungeon." : "No room for more prisoners.";
            return "";
        }
        public CommandResult TransferPrisoners(string unitId, int count, bool toDungeon)
        {
            string reason = PrisonerTransferReason(unitId, count, toDungeon); if (reason.Length > 0) return CommandResult.Fail(reason);
            // The dungeon is non-null here because the transfer check required it.
            Settlement dungeon = PrisonerDungeon(); Party party = State.PlayerParty;
            TroopRoster source = toDungeon ? party.Prisoners : dungeon.Prisoners, target = toDungeon ? dungeon.Prisoners : party.Prisoners;
            // The XP and readiness that leave the source roster travel with the
            // moved prisoners.
            TroopStack before = source.Find(unitId);
            // The moved group is counted as healthy first, with the rest wounded. Moving 6 from 5
            // healthy and 3 wounded gives 5 healthy and 1 wounded.
            int healthy = Math.Min(count, before.Healthy), wounded = count - healthy;
            int xp = before.Xp; double readiness = PrisonerProgress(before);
            source.Remove(unitId, count, false);
            TroopStack after = source.Find(unitId);
            // Moved XP is measured as the drop in the source stack's XP, so the target gains
            // exactly what the source lost. If the source stack is gone, all of its XP moves.
            int xpLeft = xp - (after == null ? 0 : after.Xp);
            // Moved readiness is measured the same way, as the source's readiness before removal
            // minus after.
            double willingLeft = readiness - PrisonerProgress(after);
            target.Add(unitId, healthy, wounded, xpLeft);
            TroopStack staying = target.Find(unitId);
            // The target keeps its own readiness and adds the moved amount. Negative differences
            // are ignored, and the total is capped at the stack's new size.
            staying.PrisonerRecruitment = Math.Min(staying.Total, PrisonerProgress(staying) + Math.Max(0, willingLeft));
            string message = string.Format("{0} {1} transferred to {2}.", count, C.UnitDef(unitId).Name, toDungeon ? dungeon.Name + "'s dungeon" : "your party");
            State.AddLog(LogCategory.Captivity, message, party.Id, dungeon.Id); State.Touch(); return CommandResult.Success(message);
        }
        public string PrisonerRansomReason()
        {
            // The disguise check comes first. After it, the reason from quoting a ransom for all
            // prisoners is used.
            string disguise = C.DisguiseBlockReason(); if (disguise.Length > 0) return disguise;
            return C.QuoteAllPrisonerRansom().Reason;
        }
        public void DailyPrisonerCare()
        {
            foreach (Party party in State.Parties)
            {
                if (party.State != PartyState.Free && party.State != PartyState.InSettlement) continue;
                // Only the player's own party gains willingness, and only when it isn't starving,
                // the player isn't captive and the player hero is active and present. Every other
                // party only heals.
                bool world = party.Id == State.PlayerPartyId && party.StarvingDays == 0 && State.Player.Activity != PlayerActivity.Captive && State.PlayerHero?.State == HeroState.Active && Campaign.IsPresentPartyHero(party, State.PlayerHero);
                CareForPrisoners(party.Prisoners, world);
            }
            // Settlement dungeons heal their prisoners but never gain willingness.
            foreach (Settlement s in State.Settlements) CareForPrisoners(s.Prisoners, false);
        }
        internal void CareForPrisoners(TroopRoster roster, bool gainWillingness)
        {
            foreach (TroopStack stack in roster.Stacks)
            {
                // The healthy count is taken before healing, so prisoners healed today add no
                // willingness until tomorrow.
                int cared = stack.Healthy;
                // About a quarter of the wounded heal, at least one. Math.Round rounds halves to
                // even, so 3 wounded heal 1 and 10 wounded heal 2.
                if (stack.Wounded > 0) roster.Heal(stack.UnitId, Math.Max(1, (int)Math.Round(stack.Wounded * 0.25)));
                double progress = gainWillingness && C.UnitDef(stack.UnitId) != null ? cared / PrisonerRecruitmentDays(stack.UnitId) : 0;
                // The clamp keeps readiness from ever exceeding the stack's size.
                stack.PrisonerRecruitment = Math.Min(stack.Total, PrisonerProgress(stack) + progress);
            }
        }
    }
}
