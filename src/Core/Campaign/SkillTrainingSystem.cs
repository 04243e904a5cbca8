/*
 * Awards engineering and diplomacy experience to the hero who did the work. During sieges, only
 * the player's clan is credited: the engineer role holder of the besieging party, or on defence
 * the best engineer among resident player-clan parties, replaced by a stationed governor only when
 * the governor has more skill. Ransoms and talks credit the player hero with diplomacy.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Event XP that reaches the person who did it.</summary>
    internal sealed class SkillTrainingSystem
    {
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal SkillTrainingSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

        private CampaignState State => C.State;

        /// <summary>
        /// Returns the present, able-to-fight hero of the party's own clan with the highest
        /// engineering skill. Ties go by id, and the result is null when there is none.
        /// </summary>
        internal Hero PartyEngineer(Party party)
        {
            if (party == null) return null;
            return party.Troops.Heroes.Select(id => State.Heroes.Get(id))
                .Where(h => h != null && h.CanFight && h.ClanId == party.ClanId && Campaign.IsPresentPartyHero(party, h))
                .OrderByDescending(h => h.Skill("engineering")).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Experience is hours × 5 while building plus 40 per finished work: 3 hours of building
        /// and 1 finished work give 15 + 40 = 55.
        /// </summary>
        internal void TrainSiegeEngineers(SiegeState siege, double hours, bool attackersBuilt, int attackersFinished,
            bool defendersBuilt, int defendersFinished)
        {
            if (hours <= 0) return;
            if (attackersBuilt || attackersFinished > 0)
            {
                var besiegers = State.Parties.Get(siege.BesiegerPartyId);
                if (besiegers != null && besiegers.ClanId == State.PlayerClanId)
                    C.GrantSkillExperience(C.RoleHolder(besiegers, PartyRole.Engineer), "engineering",
                        (attackersBuilt ? hours * 5.0 : 0) + attackersFinished * 40, true);
            }
            if (defendersBuilt || defendersFinished > 0)
            {
                var settlement = State.Settlements.Get(siege.SettlementId);
                // Returning here is safe only because the defender block comes last.
                if (settlement == null) return;
                var trainee = C.SiegeResidentDefenders(settlement).Where(p => p.ClanId == State.PlayerClanId)
                    .Select(p => C.RoleHolder(p, PartyRole.Engineer)).Where(h => h != null)
                    .OrderByDescending(h => h.Skill("engineering")).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
                var governorHero = C.SettlementGovernor(settlement);
                // The governor replaces the trainee only with strictly higher skill, so a tie
                // keeps the party engineer.
                if (governorHero != null && governorHero.ClanId == State.PlayerClanId && governorHero.CanFight
                    && C.IsStationedGovernor(settlement, governorHero) && (trainee == null || governorHero.Skill("engineering") > trainee.Skill("engineering")))
                    trainee = governorHero;
                if (trainee != null)
                    C.GrantSkillExperience(trainee, "engineering",
                        (defendersBuilt ? hours * 5.0 : 0) + defendersFinished * 40, true);
            }
        }

        /// <summary>Diplomacy experience for the player's hero.</summary>
        internal void TrainDiplomacy(double xp) => C.GrantSkillExperience(State.PlayerHero, "diplomacy", xp, true);

        /// <summary>
        /// Gives 2 experience per troop, counts negative troop numbers as 0 and caps the total at
        /// 40: 15 troops give 30, and 25 give 40.
        /// </summary>
        internal void TrainDiplomacyForRansom(long troops) => TrainDiplomacy(Math.Min(40, Math.Max(0L, troops) * 2));
    }
}
