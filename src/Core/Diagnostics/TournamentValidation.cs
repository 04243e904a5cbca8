/*
 * Collects readable error messages for a campaign save without changing it. It first checks the
 * ability registry and each hero's learned and equipped abilities. It then checks every active
 * tournament's id, town, timing and prize. When a tournament has a run under way, it also checks
 * the bracket, matches, bets and where the player party is. A null state, or a missing active
 * list, ends the check early and returns whatever was found so far.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks one save's tournament progress against the facts the rest of the game relies on.</summary>
    public static class TournamentValidation
    {
        /// <summary>
        /// Each problem adds one message and checking goes on, so one save can give many messages;
        /// a null state gives an empty list.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            if (state == null) return errors;

            var abilities = state.Abilities?.Known;
            if (abilities != null)
                foreach (var definition in abilities)
                    if (definition.Value == null || definition.Value.Id != definition.Key || !Tournaments.IsAbilityId(definition.Key))
                        errors.Add($"ability {definition.Key} is malformed");

            if (state.Heroes != null)
            foreach (var hero in state.Heroes)
            {
                if (hero == null) continue;
                var known = hero.Abilities ?? new List<string>();
                // With ordinal comparison, a distinct count below the list count means a repeat,
                // e.g. ["a","b","a"] gives 2 against 3.
                if (known.Distinct(System.StringComparer.Ordinal).Count() != known.Count)
                    errors.Add($"hero {hero.Id} learned an ability twice");
                // Each id must pass the Tournaments.IsAbilityId format check. The registry lookup
                // applies only when the known-abilities map exists and is not empty.
                foreach (var id in known)
                    if (!Tournaments.IsAbilityId(id) || (abilities != null && abilities.Count > 0 && !abilities.ContainsKey(id)))
                        errors.Add($"hero {hero.Id} knows an unknown ability {id}");
                // Every equipped ability must be in the hero's learned list; a null loadout counts
                // as equipping nothing.
                foreach (var id in hero.Loadout?.Abilities ?? new List<string>())
                    if (!known.Contains(id))
                        errors.Add($"hero {hero.Id} uses an ability they have not learned: {id}");
            }

            var progress = state.Tournaments;
            // With no active tournaments, only the ability errors are returned.
            if (progress?.Active == null) return errors;

            // These sets span all active records, so a repeated id or town is reported against the
            // later record.
            var ids = new HashSet<string>(System.StringComparer.Ordinal);
            var towns = new HashSet<string>(System.StringComparer.Ordinal);
            // Counts tournaments that have a run; more than one is reported after the loop.
            int inProgress = 0;
            foreach (var tournament in progress.Active)
            {
                if (tournament == null) { errors.Add("a tournament record is empty"); continue; }
                string label = $"tournament {tournament.Id}";
                if (string.IsNullOrEmpty(tournament.Id) || !ids.Add(tournament.Id)) errors.Add($"{label} has a missing or repeated id");

                // A null TownId is looked up as the empty string.
                var town = state.Settlements?.Get(tournament.TownId ?? "");
                // The one-tournament-per-town check runs only for records held at an actual town.
                if (town == null || town.Type != SettlementType.Town) errors.Add($"{label} is not held at a town");
                else if (!towns.Add(town.Id)) errors.Add($"{label} is the second tournament at {town.Id}");

                // Equal minutes pass; only an end strictly before the announcement is reported.
                if (tournament.EndMinute < tournament.AnnouncedMinute) errors.Add($"{label} ends before it was announced");
                var prize = tournament.Prize;
                if (prize == null) errors.Add($"{label} has no prize");
                else
                {
                    // A weapon prize counts as valid when Smithing.DesignReason returns an empty
                    // string for its class and parts.
                    if (prize.Kind == TournamentPrizeKind.Weapon && (prize.Weapon == null || Smithing.DesignReason(prize.Weapon.Class, prize.Weapon.Parts).Length > 0))
                        errors.Add($"{label} offers an invalid weapon");
                    if (prize.Kind == TournamentPrizeKind.Horse && (prize.Horse == null || Horses.Breed(prize.Horse.BreedId) == null))
                        errors.Add($"{label} offers an invalid horse");
                    if (prize.Kind == TournamentPrizeKind.Ability && !Tournaments.IsAbilityId(prize.AbilityId))
                        errors.Add($"{label} offers an invalid ability");
                }
                // Records with no Run skip the bracket, bet and location checks and are not
                // counted in inProgress.
                if (tournament.Run == null) continue;
                inProgress++;

                var run = tournament.Run;
                // Later steps enumerate both fighters and matches, so a missing one stops the
                // checks for this record.
                if (run.Fighters == null || run.Matches == null) { errors.Add($"{label} has an incomplete bracket"); continue; }
                // Valid rounds run from 0 to Tournaments.Rounds - 1.
                if (run.Round < 0 || run.Round >= Tournaments.Rounds) errors.Add($"{label} is in an unknown round {run.Round}");
                // Sixteen fighters with distinct ids, all within 1..16, means each of 1 to 16
                // appears exactly once.
                if (run.Fighters.Count != 16 || run.Fighters.Select(f => f.Id).Distinct().Count() != run.Fighters.Count ||
                    run.Fighters.Any(f => f.Id < 1 || f.Id > 16))
                    errors.Add($"{label} does not have sixteen numbered fighters");
                var first = run.Fighters.FirstOrDefault(f => f.Id == 1);
                // Fighter 1 must be of the player kind and point at the save's player hero.
                if (first == null || first.Kind != TournamentFighterKind.Player || first.HeroId != state.PlayerHeroId)
                    errors.Add($"{label} does not list your character first");
                // Any count of player-kind fighters other than one is reported, including zero.
                if (run.Fighters.Count(f => f.Kind == TournamentFighterKind.Player) != 1) errors.Add($"{label} lists your character more than once");
                foreach (var match in run.Matches)
                {
                    // A winner is accepted only in the range -1..1.
                    if (match.Winner < -1 || match.Winner > 1) errors.Add($"{label} has a match with an unknown winner");
                    // Every id on both teams must match a fighter in this same bracket.
                    if (match.TeamA.Concat(match.TeamB).Any(id => !run.Fighters.Any(f => f.Id == id))) errors.Add($"{label} has a match with unknown fighters");
                }
                // This round's bet must lie in 0..150, while the total and the payout only need to
                // be non-negative.
                if (run.BetThisRound < 0 || run.BetThisRound > 150 || run.BetTotal < 0 || run.BetPayout < 0)
                    errors.Add($"{label} has invalid bets");
                // While a run is active, the player party, if present, must be in a settlement
                // whose id equals the tournament's town id.
                if (state.PlayerParty != null && (state.PlayerParty.State != PartyState.InSettlement || state.PlayerParty.CurrentSettlementId != tournament.TownId))
                    errors.Add($"{label}: you left the town during your tournament");
            }
            if (inProgress > 1) errors.Add("you are in several tournaments at once");
            return errors;
        }
    }
}
