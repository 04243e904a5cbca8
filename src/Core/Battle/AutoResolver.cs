/*
 * The simulated battle. A side's strength is its fit troops and heroes weighed by tier, raised by
 * its commander's tactics and auto-resolve perks; on the day each side fights at 75% to 125% of its
 * strength, and the stronger showing wins. The beaten side loses more men the more lopsided the
 * fight was; the winner fewer. The estimate is the chance of that contest, worked out, not rolled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    public static class AutoResolver
    {
        const double Low = 0.75, High = 1.25;

        /// <summary>A side's fighting strength from its parties' healthy troops and fit heroes.</summary>
        public static double Strength(Campaign.Campaign c, Encounter e, BattleSide side)
        {
            var state = c.State;
            var parties = e.PartiesOn(side).Select(state.Parties.Get).Where(p => p != null).ToList();
            double raw = parties.Sum(c.PartyStrength);
            Party lead = parties.FirstOrDefault();
            Hero leader = state.Heroes.Get(lead?.LeaderHeroId);
            double tactics = leader != null && leader.CanFight ? leader.Skill("tactics") / 1000.0 : 0;
            return raw * (1 + tactics) * (1 + Math.Max(0, c.PartyPerk(lead, PerkEffect.AutoResolve)));
        }

        /// <summary>
        /// The chance that side wins: the odds that its showing beats the other's, integrated over
        /// its own showing in the given number of even steps.
        /// </summary>
        public static double EstimateWinChance(Campaign.Campaign c, Encounter e, BattleSide side, int steps)
        {
            double mine = Strength(c, e, side), theirs = Strength(c, e, side == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker);
            if (mine <= 0 || theirs <= 0) return mine > 0 ? 1 : theirs > 0 ? 0 : 0.5;
            int n = Math.Max(1, steps);
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                double showing = mine * (Low + (High - Low) * (i + 0.5) / n);
                // The chance the other side's showing falls below this one.
                sum += Math.Max(0, Math.Min(1, (showing / theirs - Low) / (High - Low)));
            }
            return sum / n;
        }

        /// <summary>Fights the encounter's current attempt out and returns its result, ready to commit.</summary>
        public static BattleResult Simulate(Campaign.Campaign c, Encounter e, RandomStream rng)
        {
            double att = Strength(c, e, BattleSide.Attacker), def = Strength(c, e, BattleSide.Defender);
            double attShow = att * rng.Range(Low, High), defShow = def * rng.Range(Low, High);
            BattleSide winner = attShow >= defShow ? BattleSide.Attacker : BattleSide.Defender;
            BattleSide loser = winner == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            double share = att + def <= 0 ? 0.5 : (winner == BattleSide.Attacker ? att : def) / (att + def);
            // A winner with 80% of the strength on the field downs each foe at 65% and loses each man at 12%.
            double loserDowned = 0.25 + 0.5 * share, winnerDowned = 0.6 * (1 - share);
            var result = new BattleResult
            {
                CampaignId = c.State.CampaignId, EncounterId = e.Id, AttemptId = e.CurrentAttemptId, ExpectedRevision = e.ExpectedRevision,
                EndKind = BattleEndKind.Victory, Winner = winner == BattleSide.Attacker ? WinnerSide.Attacker : WinnerSide.Defender, LosingSide = loser, Simulated = true
            };
            foreach (Combatant cb in e.Manifest.Combatants.OrderBy(x => x.Id))
            {
                cb.EverDeployed = true;
                double p = (cb.Side == loser ? loserDowned : winnerDowned) * (cb.IsHero ? 0.5 : 1);
                CombatOutcome o = rng.Chance(p) ? CombatOutcome.Downed : cb.Side == loser ? CombatOutcome.Fled : CombatOutcome.Survived;
                result.Outcomes.Add(new CombatantResult { Id = cb.Id, Outcome = o, MountOutcome = cb.Mount != null ? CombatOutcome.Survived : CombatOutcome.None });
            }
            if (result.Outcomes.Count > 0 && result.Outcomes.All(o => o.Outcome == CombatOutcome.Downed))
            { result.EndKind = BattleEndKind.MutualDestruction; result.Winner = WinnerSide.Neither; result.LosingSide = BattleSide.None; }
            return result;
        }
    }
}
