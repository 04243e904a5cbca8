/*
 * Tournaments: towns announce them with a prize and hold them on a set day. The player enters in
 * town with up to fifteen others (their companions, lords staying there, locals): three rounds of
 * two against two and a one-on-one final, with bets on winning it all. The player fights their own
 * matches; the others are decided by the fighters' strength and a roll. Knocked out, the player may
 * watch the rest from the stands or skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Runs tournaments on the shared CampaignState: Ensure announces and expires them, Join builds
    /// a run for the player, and Prepare, Begin and the Complete methods carry each arena fight
    /// through Decide until Finish removes the tournament. The player is always bracket number 1
    /// throughout.
    /// </summary>
    internal sealed class TournamentsSystem
    {
        /// <summary>
        /// Fighters is the bracket size Join fills to, RoundBetLimit caps the stakes summed within
        /// one round, WinnerRenown is added to the winning hero's clan, and MaxActive caps how many
        /// tournaments Ensure lets stand at once.
        /// </summary>
        public const int Fighters = 16, RoundBetLimit = 150, WinnerRenown = 3, MaxActive = 3;

        private Campaign C { get; }
        private CampaignState State => C.State;
        internal TournamentsSystem(Campaign host) => C = host;
        /// <summary>
        /// Every random draw here comes from the stream named "tournaments", so bracket, prize and
        /// simulated outcomes depend only on that stream's state.
        /// </summary>
        RandomStream Rng => State.Random.Get("tournaments");

        /// <summary>
        /// Ensure never announces a second tournament in a town that has one, so the first match is
        /// the only one.
        /// </summary>
        internal TournamentState At(string townId) { return State.Tournaments.Active.FirstOrDefault(t => t.TownId == townId); }
        /// <summary>
        /// Only Join sets Run, and JoinReason refuses while one already has a Run, so this finds
        /// the single tournament the player is in, or null.
        /// </summary>
        internal TournamentState PlayerTournament => State.Tournaments.Active.FirstOrDefault(t => t.Run != null);
        /// <summary>
        /// Looks a fighter up by bracket number rather than list position; a null run or unknown
        /// number gives null.
        /// </summary>
        internal static TournamentFighterState Fighter(TournamentRunState run, int id) { return run?.Fighters.FirstOrDefault(f => f.Id == id); }

        /// <summary>The player's match of the current round, or null once they are out.</summary>
        internal static TournamentMatchState PlayerMatch(TournamentRunState run)
        {
            // Also returns the player's match when it is already decided; FightReason relies on
            // that to report waiting rather than knocked out. Once the player is out of the
            // bracket or spectating, no match of the round holds number 1 and this gives null.
            return run == null || run.Spectating ? null : run.Matches.FirstOrDefault(m => m.Round == run.Round && (m.TeamA.Contains(1) || m.TeamB.Contains(1)));
        }

        internal static TournamentMatchState NextSpectatorMatch(TournamentRunState run)
        {
            // Matches are taken in list order, which is the order Pair drew them for the round.
            return run == null || !run.Spectating ? null : run.Matches.FirstOrDefault(m => m.Round == run.Round && m.Winner < 0);
        }

        // ----- announcing and holding ---------------------------------------------------------

        /// <summary>
        /// Up to three towns hold a tournament at a time: a town without one announces one at dawn
        /// on a one-in-four roll, held a week or two later. One whose day comes without the player
        /// is held without them.
        /// </summary>
        internal void Ensure()
        {
            var active = State.Tournaments.Active;
            // Tournaments whose day has passed without the player are settled first, which frees
            // their slots for new announcements below. The ToList snapshot is needed because
            // HeldWithoutPlayer removes entries from the list being scanned.
            foreach (var t in active.Where(t => t.Run == null && t.EndMinute <= State.Clock.Minute).ToList()) HeldWithoutPlayer(t);
            var rng = Rng;
            // Towns are visited in ordinal id order so the same random state always yields the
            // same announcements.
            foreach (var town in State.Settlements.Where(s => s.Type == SettlementType.Town).OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                if (active.Count >= MaxActive) break;
                // Because of short-circuiting, the one-in-four roll is drawn only for towns that
                // have no tournament and are not besieged.
                if (At(town.Id) != null || C.IsSettlementBesieged(town) || !rng.Chance(0.25)) continue;
                // Range is upper-exclusive (it is also used to pick list indices), so the wait is
                // 7 to 14 days; for example, a roll of 7 puts EndMinute 10080 minutes ahead.
                active.Add(new TournamentState { Id = State.Ids.Allocate("tournament"), TownId = town.Id, AnnouncedMinute = State.Clock.Minute,
                    EndMinute = State.Clock.Minute + 1440L * rng.Range(7, 15), Prize = NewPrize(town, rng) });
                State.Touch();
            }
        }

        /// <summary>An ability the player hasn't learned when any is known; otherwise a horse of the town's culture.</summary>
        TournamentPrizeState NewPrize(Settlement town, RandomStream rng)
        {
            // A missing player hero or ability catalogue counts as nothing learned and no
            // abilities known, which leads to the horse prize.
            var learned = State.PlayerHero?.Abilities ?? new List<string>();
            var abilities = (State.Abilities?.Known?.Values ?? Enumerable.Empty<AbilityDef>()).Where(a => !learned.Contains(a.Id)).ToList();
            if (abilities.Count > 0)
            {
                var a = abilities[rng.Range(0, abilities.Count)];
                // Ability prizes carry a fixed value of 2000 whatever the ability.
                return new TournamentPrizeState { Kind = TournamentPrizeKind.Ability, AbilityId = a.Id, Name = a.Name + " ability", Value = 2000 };
            }
            var breeds = Horses.Breeds.Where(b => b.Cultures.Contains(town.CultureId)).ToList();
            // When no breed lists the town's culture, any breed may be drawn.
            if (breeds.Count == 0) breeds = Horses.Breeds.ToList();
            var breed = breeds[rng.Range(0, breeds.Count)];
            // The horse's id is allocated at announcement, even if nobody ever claims the prize.
            return new TournamentPrizeState { Kind = TournamentPrizeKind.Horse, Name = breed.Name.ToLowerInvariant() + " from " + town.Name, Value = breed.BasePrice,
                Horse = new HorseState { Id = State.Ids.Allocate("horse"), Name = breed.Name + " of " + town.Name, BreedId = breed.Id } };
        }

        /// <summary>
        /// Picks the winner uniformly among fit lords resting in the town. With no lord present,
        /// nobody is credited and the log names a local fighter instead.
        /// </summary>
        void HeldWithoutPlayer(TournamentState t)
        {
            var town = State.Settlements.Get(t.TownId);
            var lords = LordsIn(town).ToList();
            var rng = Rng;
            var winner = lords.Count == 0 ? null : lords[rng.Range(0, lords.Count)];
            if (winner != null) Won(winner);
            State.Tournaments.Active.Remove(t);
            State.AddLog(LogCategory.Info, "The " + town?.Name + " tournament was won by " + (winner?.Name ?? "a local fighter") + ".", t.TownId);
            State.Touch();
        }

        void Won(Hero h)
        {
            // TryGetValue leaves wins at 0 for a hero with no entry, so a first win stores 1.
            State.Tournaments.Wins.TryGetValue(h.Id, out int wins);
            State.Tournaments.Wins[h.Id] = wins + 1;
            var clan = State.Clans.Get(h.ClanId);
            // A hero whose clan isn't found still gets the win counted, but no renown is added.
            if (clan != null) clan.Renown += WinnerRenown;
        }

        IEnumerable<Hero> LordsIn(Settlement town)
        {
            if (town == null) return Enumerable.Empty<Hero>();
            // Only living lord parties inside this town count, never the player's own; ordering by
            // party id keeps entrant order stable, and leaders that are missing or unfit to fight
            // are dropped.
            return State.Parties.Where(p => p.IsAlive && p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id && p.Id != State.PlayerPartyId && p.Kind == PartyKind.Lord)
                .OrderBy(p => p.Id, StringComparer.Ordinal).Select(p => State.Heroes.Get(p.LeaderHeroId)).Where(h => h != null && h.CanFight);
        }

        IEnumerable<Hero> Companions()
        {
            var p = State.PlayerParty;
            // Only heroes travelling in the player's party with the companion occupation and able
            // to fight are counted.
            return p == null ? Enumerable.Empty<Hero>() : p.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null && h.Occupation == HeroOccupation.Companion && h.CanFight);
        }

        /// <summary>Entrants besides the player: up to three companions and four lords in town.</summary>
        internal (int, int) EntrantPreview(string townId)
        {
            // The caps of three and four mirror the Take(3) and Take(4) in Join, so the preview
            // matches who would actually enter.
            return (Math.Min(3, Companions().Count()), Math.Min(4, LordsIn(State.Settlements.Get(townId ?? "")).Count()));
        }

        // ----- entering -----------------------------------------------------------------------

        internal string BusyReason()
        {
            var t = PlayerTournament;
            // An empty string means the player is free to enter; the callers test Length rather
            // than null.
            return t == null ? "" : "You're in the " + State.Settlements.Get(t.TownId)?.Name + " tournament.";
        }

        internal string JoinReason(string townId)
        {
            var town = State.Settlements.Get(townId ?? "");
            var p = State.PlayerParty;
            if (town == null || town.Type != SettlementType.Town) return "Tournaments are held in towns.";
            var t = At(town.Id);
            if (t == null) return "There's no tournament in " + town.Name + ".";
            string busy = BusyReason();
            if (busy.Length > 0) return busy;
            // The player's party must be resting inside this very town, not merely nearby.
            if (p == null || p.State != PartyState.InSettlement || p.CurrentSettlementId != town.Id) return "You have to be in " + town.Name + " to enter.";
            if (C.PendingPlayerEncounter != null) return "Deal with the encounter first.";
            if (C.IsSettlementBesieged(town)) return town.Name + " is under siege.";
            if (State.PlayerHero == null || !State.PlayerHero.CanFight) return "You're in no state to fight.";
            return "";
        }

        internal CommandResult Join(string townId)
        {
            string why = JoinReason(townId);
            if (why.Length > 0) return CommandResult.Fail(why);
            // Require is safe here because JoinReason has already confirmed the town exists and
            // has a tournament.
            var town = State.Settlements.Require(townId);
            var t = At(town.Id);
            var rng = Rng;
            var run = new TournamentRunState();
            // The player is fixed as number 1; PlayerMatch, UpdateOdds, CompleteMatch and Withdraw
            // all find the player by that number.
            run.Fighters.Add(new TournamentFighterState { Id = 1, Kind = TournamentFighterKind.Player, Name = State.PlayerHero.Name, HeroId = State.PlayerHeroId, UnitId = State.PlayerHero.UnitId });
            var others = Companions().Take(3).Select(h => (TournamentFighterKind.Companion, h))
                .Concat(LordsIn(town).Take(4).Select(h => (TournamentFighterKind.Lord, h))).ToList();
            // These entrants keep the default id until the shuffled numbering below assigns one.
            foreach (var (kind, h) in others) run.Fighters.Add(new TournamentFighterState { Kind = kind, Name = h.Name, HeroId = h.Id, UnitId = h.UnitId });
            // Locals are recruitable units of the town's culture up to tier 4, sorted so that the
            // same draws give the same units.
            var units = C.Content.Units.Where(u => u.Culture == town.CultureId && u.Tier <= 4 && u.RecruitCost > 0).OrderBy(u => u.Id, StringComparer.Ordinal).ToList();
            while (run.Fighters.Count < Fighters)
            {
                var u = units.Count == 0 ? null : units[rng.Range(0, units.Count)];
                // Without such a unit, a local falls back to the culture's basic troop, or an
                // empty unit id if the culture isn't found.
                run.Fighters.Add(new TournamentFighterState { Kind = TournamentFighterKind.Local, Name = (u?.Name ?? "Fighter") + " of " + town.Name, UnitId = u?.Id ?? C.Content.Cultures.Get(town.CultureId)?.BasicTroop ?? "" });
            }
            // Numbers 2 to 16 are drawn at random, so the bracket does not follow the entry order.
            var numbers = Enumerable.Range(2, Fighters - 1).OrderBy(_ => rng.NextULong()).ToList();
            // The fifteen shuffled numbers go to the entrants after the player; with a full field,
            // every one of numbers 2 to 16 is used once.
            for (int i = 1; i < run.Fighters.Count; i++) run.Fighters[i].Id = numbers[i - 1];
            // Re-sorting makes list order match bracket number, with the player first.
            run.Fighters = run.Fighters.OrderBy(f => f.Id).ToList();
            // Setting Run is what makes this the PlayerTournament and exempts it from the expiry
            // in Ensure.
            t.Run = run;
            Pair(run, rng);
            UpdateOdds(run);
            State.Player.WaitUntilMinute = 0;
            State.Touch();
            return CommandResult.Success("You entered the " + town.Name + " tournament.");
        }

        /// <summary>The round's fighters still in are drawn into matches: pairs against pairs, one against one in the final.</summary>
        static void Pair(TournamentRunState run, RandomStream rng)
        {
            // Survivors are reshuffled each round, so pairings and partners change from round to
            // round.
            var left = run.Fighters.Where(f => !f.Eliminated).Select(f => f.Id).OrderBy(_ => rng.NextULong()).ToList();
            int side = run.Round == Tournaments.Rounds - 1 ? 1 : 2;
            // With 16 fighters and sides of two, i runs 0, 4, 8 and 12, giving four matches;
            // fighters left over when the count isn't a multiple of 2 × side get no match and stay
            // in.
            for (int i = 0; i + 2 * side <= left.Count; i += 2 * side)
                run.Matches.Add(new TournamentMatchState { Round = run.Round, TeamA = left.Skip(i).Take(side).ToList(), TeamB = left.Skip(i + side).Take(side).ToList() });
        }

        double Power(TournamentRunState run, int id)
        {
            var f = Fighter(run, id);
            var h = State.Heroes.Get(f?.HeroId ?? "");
            int tier = C.UnitDef(f?.UnitId ?? "")?.Tier ?? 1;
            // A hero counts 3 + tier + level / 5; anyone else counts 1 + tier, and a unit that
            // isn't found counts as tier 1. For example, a tier-3 hero at level 10 scores 8, while
            // a tier-3 local scores 4.
            return h == null ? 1 + tier : 3 + tier + h.Level / 5.0;
        }

        double TeamPower(TournamentRunState run, List<int> team) { return team.Sum(id => Power(run, id)); }

        /// <summary>
        /// Odds on the player winning it all: their share of strength in a match, raised to the
        /// matches left, turned into odds against (at least 1.1 to 1).
        /// </summary>
        void UpdateOdds(TournamentRunState run)
        {
            var match = PlayerMatch(run);
            if (match == null) return;
            // The player's partner is not looked at: the player's own power is doubled outside the
            // final, and the field is the average of everyone else still in, times the same team
            // size.
            double mine = Power(run, 1) * (run.Round == Tournaments.Rounds - 1 ? 1 : 2);
            double field = run.Fighters.Where(f => !f.Eliminated && f.Id != 1).Select(f => Power(run, f.Id)).DefaultIfEmpty(1).Average() * (run.Round == Tournaments.Rounds - 1 ? 1 : 2);
            // Example with two matches left: mine 18 against field 6 gives 0.75 per match and a
            // 0.5625 chance overall; odds of 0.4375 / 0.5625 ≈ 0.8 then rise to the 1.1 floor. The
            // 1e-6 guards against a zero chance.
            double chance = Math.Pow(mine / (mine + field), Tournaments.Rounds - run.Round);
            run.Odds = Math.Max(1.1, Math.Round((1 - chance) / Math.Max(1e-6, chance), 1));
        }

        /// <summary>Settles a match; when the round is decided the losers go out and the next round is drawn, or the final ends it.</summary>
        void Decide(TournamentState t, TournamentMatchState m, bool teamAWon)
        {
            var run = t.Run;
            // Winner is 0 for team A and 1 for team B; a negative value marks a match not yet
            // decided.
            m.Winner = teamAWon ? 0 : 1;
            foreach (int id in teamAWon ? m.TeamB : m.TeamA) Fighter(run, id).Eliminated = true;
            // The round advances only once its last match is decided, so the order in which
            // matches are settled doesn't matter.
            if (run.Matches.Any(x => x.Round == run.Round && x.Winner < 0)) return;
            if (run.Round == Tournaments.Rounds - 1) { Finish(t); return; }
            run.Round++;
            // The per-round betting cap resets as soon as a new round is drawn.
            run.BetThisRound = 0;
            Pair(run, Rng);
            UpdateOdds(run);
        }

        /// <summary>The stronger side wins a match decided without the player in proportion to its strength.</summary>
        void Simulate(TournamentState t, TournamentMatchState m)
        {
            double a = TeamPower(t.Run, m.TeamA), b = TeamPower(t.Run, m.TeamB);
            // Team A wins with probability a / (a + b); with a = 8 and b = 12, team A wins 40
            // percent of the time.
            Decide(t, m, Rng.NextDouble() < a / Math.Max(1e-9, a + b));
        }

        /// <summary>The other matches of the round are fought out while the player fights theirs.</summary>
        void SimulateOthers(TournamentState t)
        {
            int round = t.Run.Round;
            // The snapshot is needed because Decide changes the match list. Each step re-checks
            // that the round hasn't advanced and the tournament is still active, since a Decide
            // can draw the next round or call Finish.
            foreach (var m in t.Run.Matches.Where(x => x.Round == round && x.Winner < 0 && !x.TeamA.Contains(1) && !x.TeamB.Contains(1)).ToList())
                if (t.Run.Round == round && State.Tournaments.Active.Contains(t)) Simulate(t, m);
        }

        void Finish(TournamentState t)
        {
            var run = t.Run;
            var town = State.Settlements.Get(t.TownId);
            // Fighters are sorted by number, so if more than one is still in, the lowest-numbered
            // one is champion.
            var champion = run.Fighters.First(f => !f.Eliminated);
            var hero = State.Heroes.Get(champion.HeroId);
            bool playerWon = champion.Id == 1;
            var result = new TournamentResultState { TownName = town?.Name ?? "", WinnerName = champion.Name, PrizeName = t.Prize?.Name ?? "", PlayerWon = playerWon,
                ClanWon = hero != null && hero.ClanId == State.PlayerClanId, BetTotal = run.BetTotal, BetPaid = playerWon ? run.BetPayout : 0 };
            // Local champions have no hero, so they get no win count and no renown.
            if (hero != null) Won(hero);
            if (playerWon)
            {
                // The clan renown itself is added by Won above, through the player's hero; this
                // line only records it on the result.
                result.Renown = WinnerRenown;
                // BetPayout already includes the returned stakes, because Bet added stake × odds
                // while taking the stake away.
                if (run.BetPayout > 0) State.Transact(State.PlayerClan, run.BetPayout, LedgerAccount.Events, "Tournament bets at " + town?.Name);
                GivePrize(State.PlayerHero, t.Prize, result);
                result.Lines.Add("You won the " + result.TownName + " tournament and " + result.PrizeName + ".");
                C.CutScenesSystem.OnTournamentWon(town, result.PrizeName);
                C.Raise(CampaignEventKind.Info, "You won the " + result.TownName + " tournament!", false, t.TownId);
            }
            else
            {
                // The prize stays in the player's clan when one of its heroes wins; any other
                // champion's prize is not handed out.
                if (result.ClanWon) GivePrize(hero, t.Prize, result);
                result.Lines.Add(champion.Name + " won the " + result.TownName + " tournament.");
                if (run.BetTotal > 0) result.Lines.Add("Your bets of " + run.BetTotal + " denars were lost.");
            }
            State.Tournaments.LastResult = result;
            // After removal PlayerTournament is null, which is how CompleteMatch and Withdraw tell
            // that the tournament has ended.
            State.Tournaments.Active.Remove(t);
            State.AddLog(LogCategory.Info, champion.Name + " won the " + result.TownName + " tournament.", t.TownId);
            State.Touch();
        }

        /// <summary>An ability is learned by the winner; a horse is theirs to ride.</summary>
        void GivePrize(Hero hero, TournamentPrizeState prize, TournamentResultState result)
        {
            if (hero == null || prize == null) return;
            if (prize.Kind == TournamentPrizeKind.Ability) C.LearnAbility(hero, prize.AbilityId);
            else if (prize.Kind == TournamentPrizeKind.Horse && prize.Horse != null) hero.MountId = prize.Horse.Id;
            result.Lines.Add(hero.Name + " takes " + prize.Name + ".");
        }

        // ----- bets and matches ---------------------------------------------------------------

        internal string BetReason(long stake)
        {
            var run = PlayerTournament?.Run;
            if (run == null) return "You aren't in a tournament.";
            // Bets are allowed only while the player is still in and has a match in the current
            // round.
            if (run.Spectating || PlayerMatch(run) == null) return "You're out of the tournament.";
            if (!string.IsNullOrEmpty(run.AttemptId)) return "Your match is under way.";
            if (stake <= 0) return "Stake something.";
            // The cap is cumulative within a round: after staking 100, a further 60 is refused
            // because 160 exceeds 150.
            if (run.BetThisRound + stake > RoundBetLimit) return "At most " + RoundBetLimit + " denars a round.";
            if (State.PlayerClan.Gold < stake) return "You need " + stake + " denars.";
            return "";
        }

        internal CommandResult Bet(long stake)
        {
            string why = BetReason(stake);
            if (why.Length > 0) return CommandResult.Fail(why);
            var run = PlayerTournament.Run;
            State.Transact(State.PlayerClan, -stake, LedgerAccount.Events, "Tournament bet");
            run.BetThisRound += stake;
            run.BetTotal += stake;
            // Each stake is locked in at the odds current when it is placed; 100 at 2.5 adds 250
            // to the payout. The payout is paid only in Finish, and only if the player wins.
            run.BetPayout += (long)Math.Round(stake * run.Odds);
            State.Touch();
            return CommandResult.Success("You staked " + stake + " denars at " + run.Odds.ToString("0.0") + " to 1.");
        }

        internal string FightReason()
        {
            var run = PlayerTournament?.Run;
            if (run == null) return "You aren't in a tournament.";
            var m = PlayerMatch(run);
            if (m == null) return "You're out of the tournament.";
            // This case is reached through the match returned by PlayerMatch even after it has
            // been decided.
            if (m.Winner >= 0) return "Waiting for the other matches.";
            if (!string.IsNullOrEmpty(run.AttemptId)) return "Your match is under way.";
            return "";
        }

        internal string WatchReason()
        {
            var run = PlayerTournament?.Run;
            if (run == null || !run.Spectating) return "You aren't watching a tournament.";
            if (NextSpectatorMatch(run) == null) return "No match is waiting.";
            return !string.IsNullOrEmpty(run.AttemptId) ? "A match is under way." : "";
        }

        /// <summary>The arena fight: the player's team (or, watching, the next match's first team) attacks.</summary>
        internal BattlePlan Prepare()
        {
            var t = PlayerTournament ?? throw new InvalidOperationException("You aren't in a tournament.");
            var run = t.Run;
            // Throws instead of returning a failure, so callers are expected to check FightReason
            // or WatchReason first.
            string why = run.Spectating ? WatchReason() : FightReason();
            if (why.Length > 0) throw new InvalidOperationException(why);
            var m = run.Spectating ? NextSpectatorMatch(run) : PlayerMatch(run);
            // While spectating, team A always fights as attacker; CompleteSpectated relies on that
            // mapping.
            bool playerA = !run.Spectating && m.TeamA.Contains(1);
            var mine = run.Spectating || playerA ? m.TeamA : m.TeamB;
            var theirs = mine == m.TeamA ? m.TeamB : m.TeamA;
            // The arena is built on the battle map the street encounters use.
            var map = C.Content.BattleMaps.Get("map.bannerlord_siege_v1");
            var enc = new Encounter { Id = State.Ids.Allocate("tournament-match"), Kind = EncounterKind.Tournament, CreatedAtMinute = State.Clock.Minute,
                Position = State.Settlements.Get(t.TownId)?.Position ?? Vec2.Zero, PlayerInvolved = !run.Spectating, PlayerSide = BattleSide.Attacker, BattleMapId = map.Id };
            var manifest = new BattleManifest { EncounterId = enc.Id };
            foreach (var (side, team) in new[] { (BattleSide.Attacker, mine), (BattleSide.Defender, theirs) })
                foreach (int id in team)
                {
                    var f = Fighter(run, id);
                    var u = C.UnitDef(f.UnitId);
                    // Combatant ids run from 1 with attackers first; Group holds the bracket
                    // number as invariant-culture text.
                    manifest.Combatants.Add(new Combatant { Id = manifest.Combatants.Count + 1, Side = side, UnitId = f.UnitId, HeroId = f.HeroId ?? "",
                        Role = u?.Role ?? TroopRole.Warrior, Tier = u?.Tier ?? 1, Slots = 1, Workload = u?.Workload ?? 1, Group = id.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }
            // Allowances and budget equal the team sizes, so every fighter is on the field at once
            // (4 in a two-against-two match).
            manifest.AttackerAllowance = mine.Count; manifest.DefenderAllowance = theirs.Count; manifest.Budget = mine.Count + theirs.Count;
            enc.Manifest = manifest;
            return new BattlePlan { Encounter = enc, Manifest = manifest, Budget = manifest.Budget, PlayerSide = BattleSide.Attacker, Map = map, MapIsStandIn = false,
                PlayerSideAllowance = mine.Count, EnemySideAllowance = theirs.Count, Config = ReinforcementConfig.FromRules(C.Rules, manifest.Budget),
                SuggestedInitial = manifest.OnSide(BattleSide.Attacker).Select(c => c.Id).ToList(), EnemyInitial = manifest.OnSide(BattleSide.Defender).Select(c => c.Id).ToList() };
        }

        internal string Begin(BattlePlan plan)
        {
            var run = PlayerTournament?.Run ?? throw new InvalidOperationException("You aren't in a tournament.");
            // AttemptId and MatchIndex together tie a later result to this exact match; Attempted
            // rejects any result that doesn't carry this id.
            run.AttemptId = plan.Encounter.Id + "#1";
            run.MatchIndex = run.Matches.IndexOf(run.Spectating ? NextSpectatorMatch(run) : PlayerMatch(run));
            State.Touch();
            return run.AttemptId;
        }

        /// <summary>
        /// Clearing the attempt makes FightReason, WatchReason and BetReason pass again; the match
        /// stays undecided and can be fought anew.
        /// </summary>
        internal void Abort(string reason)
        {
            var run = PlayerTournament?.Run;
            if (run == null || string.IsNullOrEmpty(run.AttemptId)) return;
            run.AttemptId = "";
            State.AddLog(LogCategory.Info, "A tournament match was called off (" + reason + ").");
            State.Touch();
        }

        TournamentMatchState Attempted(string attemptId, out TournamentState t, out string why)
        {
            t = PlayerTournament;
            var run = t?.Run;
            // A result is stale when there is no attempt under way or when its id differs from the
            // one Begin stored.
            why = run == null ? "You aren't in a tournament." : string.IsNullOrEmpty(attemptId) || attemptId != run.AttemptId ? "That match result is stale." : "";
            var m = why.Length > 0 || run.MatchIndex < 0 || run.MatchIndex >= run.Matches.Count ? null : run.Matches[run.MatchIndex];
            if (why.Length == 0 && (m == null || m.Winner >= 0)) why = "That match is already decided.";
            // Clearing the attempt on acceptance makes sure the same result cannot be applied
            // twice.
            if (why.Length == 0) run.AttemptId = "";
            return why.Length > 0 ? null : m;
        }

        /// <summary>The player's match is over: the rest of the round is fought out and the bracket moves on.</summary>
        internal CommandResult CompleteMatch(string attemptId, bool won, bool playerFell)
        {
            var m = Attempted(attemptId, out var t, out string why);
            if (m == null) return CommandResult.Fail(why);
            var run = t.Run;
            // The round is captured before Decide, which may advance it, so the message names the
            // round just fought.
            int round = run.Round;
            bool playerA = m.TeamA.Contains(1);
            // The other matches are settled first, so that deciding the player's match closes the
            // round and draws the next one.
            SimulateOthers(t);
            // won == playerA turns the player's win or loss into a team A or team B win.
            Decide(t, m, won == playerA);
            // The tournament is no longer active only when the final was just decided and Finish
            // removed it.
            if (!State.Tournaments.Active.Contains(t))
                return CommandResult.Success(won ? "You won the tournament!" : "You lost the final.");
            if (!won)
            {
                run.Spectating = true;
                if (run.BetTotal > 0) State.AddLog(LogCategory.Info, "Your tournament bets of " + run.BetTotal + " denars were lost.");
                // BetTotal is kept so the loss can still be reported; only the pending payout and
                // this round's total are cleared.
                run.BetThisRound = 0; run.BetPayout = 0;
            }
            State.Touch();
            return CommandResult.Success(won ? "You won your " + Tournaments.RoundNames[round].ToLowerInvariant() + " match." : "You were knocked out" + (playerFell ? " in the fighting." : "."));
        }

        internal CommandResult CompleteSpectated(string attemptId, bool attackersWon)
        {
            var m = Attempted(attemptId, out var t, out string why);
            if (m == null) return CommandResult.Fail(why);
            // Attackers are always team A in a spectated fight, so attackersWon maps straight onto
            // team A.
            Decide(t, m, attackersWon);
            return CommandResult.Success("The match is decided.");
        }

        internal CommandResult SkipSpectatorMatch()
        {
            var t = PlayerTournament;
            var m = NextSpectatorMatch(t?.Run);
            // The failure reason comes from WatchReason, covering both not spectating and no match
            // waiting.
            if (m == null) return CommandResult.Fail(WatchReason());
            Simulate(t, m);
            return CommandResult.Success("The match is decided.");
        }

        internal string WithdrawReason()
        {
            var run = PlayerTournament?.Run;
            if (run == null) return "You aren't in a tournament.";
            return !string.IsNullOrEmpty(run.AttemptId) ? "A match is under way." : "";
        }

        /// <summary>Leaving: the player is out (bets lost), and the rest is decided at once.</summary>
        internal CommandResult Withdraw()
        {
            string why = WithdrawReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var t = PlayerTournament;
            var run = t.Run;
            if (!run.Spectating)
            {
                var mine = PlayerMatch(run);
                run.Spectating = true; run.BetPayout = 0;
                // An undecided match is forfeited to the other team; if the player's match was
                // already decided, the player is simply marked out.
                if (mine != null && mine.Winner < 0) Decide(t, mine, !mine.TeamA.Contains(1));
                else Fighter(run, 1).Eliminated = true;
            }
            while (State.Tournaments.Active.Contains(t) && NextSpectatorMatch(run) is TournamentMatchState m) Simulate(t, m);
            return CommandResult.Success("You left the tournament.");
        }

        internal List<KeyValuePair<Hero, int>> Leaderboard()
        {
            // Zero counts and heroes that no longer exist are dropped; the most wins come first,
            // with ties broken by ordinal hero id.
            return State.Tournaments.Wins.Where(kv => kv.Value > 0).Select(kv => new KeyValuePair<Hero, int>(State.Heroes.Get(kv.Key), kv.Value)).Where(kv => kv.Key != null)
                .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.Id, StringComparer.Ordinal).ToList();
        }
    }
}
