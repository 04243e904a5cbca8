/*
 * Checks tournaments on a fixture campaign. EnsureTournaments is called until Harrowgate announces
 * one, then the player joins and fights matches by preparing, beginning and completing each with a
 * chosen result. The facts cover a sixteen-fighter bracket halving each round, bets and their
 * per-round cap, spectating after a loss, withdrawing, and tournaments held without the player
 * when their end minute comes. TournamentValidation.Check is run between rounds and must report
 * nothing.
 */
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class TournamentsTests
    {
        /// <summary>Dawns pass until Harrowgate, where the player stands, announces a tournament, and the player enters.</summary>
        static Campaign Entered(out TournamentState t)
        {
            var c = Fixture.Campaign();
            // At most sixty calls are made. If none announces a tournament at Harrowgate, the
            // JoinTournament assertion below fails.
            for (int i = 0; i < 60 && c.TournamentAt("town.harrowgate") == null; i++) c.EnsureTournaments();
            t = c.TournamentAt("town.harrowgate");
            Assert.True(c.JoinTournament("town.harrowgate").Ok);
            return c;
        }

        static string Fight(Campaign c, bool won)
        {
            // One match from plan to result: the begun match's id is returned so that a caller can
            // try to complete it a second time.
            string id = c.BeginTournamentMatch(c.PrepareTournamentMatch());
            Assert.True(c.CompleteTournamentMatch(id, won, false).Ok);
            return id;
        }

        [Fact]
        public void AMatchIsPlannedOnTheArenasMap()
        {
            var c = Entered(out _);
            var plan = c.PrepareTournamentMatch();
            // Tournament matches are planned on the siege map, and the encounter's battle map is
            // the same one.
            Assert.Equal("map.bannerlord_siege_v1", plan.Map?.Id);
            Assert.Equal(plan.Map.Id, plan.Encounter.BattleMapId);
        }

        /// <summary>
        /// Winning all four rounds pays the bet's payout, gives the prize horse as the hero's
        /// mount, queues the tournament cut scene and records one win on the leaderboard.
        /// </summary>
        [Fact]
        public void EnterBetAndWinEveryRoundForThePrize()
        {
            var c = Entered(out var t);
            var run = t.Run;
            Assert.Equal(16, run.Fighters.Count);
            Assert.Contains(run.Fighters, f => f.Kind == TournamentFighterKind.Lord);
            Assert.Empty(TournamentValidation.Check(c.State));
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.PlaceTournamentBet(100).Ok);
            long payout = run.BetPayout;
            Assert.True(payout > 100);
            for (int round = 0; round < 3; round++)
            {
                Fight(c, true);
                Assert.Equal(round + 1, run.Round);
                // Each won round halves the fighters still in: 16 >> 1 = 8, then 4, then 2.
                Assert.Equal(16 >> (round + 1), run.Fighters.Count(f => !f.Eliminated));
                Assert.Empty(TournamentValidation.Check(c.State));
            }
            // With two fighters left, the player's match is one against one, so team A holds only
            // the player.
            Assert.Single(c.PlayerMatch(run).TeamA);
            Fight(c, true);
            Assert.Null(c.PlayerTournament);
            Assert.True(c.State.Tournaments.LastResult.PlayerWon);
            Assert.Equal(gold - 100 + payout, c.State.PlayerClan.Gold);
            Assert.Equal(t.Prize.Horse.Id, c.State.PlayerHero.MountId);
            Assert.Equal((CutSceneKind.Tournament, t.TownId), (c.PendingCutScene.Kind, c.PendingCutScene.SettlementId));
            Assert.Equal(1, c.TournamentLeaderboard().Single().Value);
        }

        [Fact]
        public void AKnockedOutPlayerWatchesAndLosesTheirBetsAndStaleResultsAreRefused()
        {
            var c = Entered(out var t);
            // The cap is 150 per round and counts bets already placed, so after 150 even a bet of
            // 1 is refused.
            Assert.Equal("At most 150 denars a round.", c.TournamentBetReason(151));
            c.PlaceTournamentBet(150);
            Assert.Equal("At most 150 denars a round.", c.TournamentBetReason(1));
            string first = Fight(c, true);
            // The round's bet resets to 0 after the match, and completing the same match id again
            // is refused.
            Assert.Equal(0, t.Run.BetThisRound);
            Assert.False(c.CompleteTournamentMatch(first, true, false).Ok);
            // Gold is taken after the first round's bet is settled. It is unchanged after the loss
            // and the skipped matches, so spectating costs nothing further.
            long gold = c.State.PlayerClan.Gold;
            Fight(c, false);
            Assert.True(t.Run.Spectating);
            Assert.Equal("You're out of the tournament.", c.TournamentFightReason());
            int guard = 0;
            while (c.PlayerTournament != null && guard++ < 10) Assert.True(c.SkipSpectatorMatch().Ok);
            Assert.Null(c.PlayerTournament);
            Assert.False(c.State.Tournaments.LastResult.PlayerWon);
            Assert.Equal(gold, c.State.PlayerClan.Gold);
        }

        [Fact]
        public void WithdrawingDecidesTheRestAtOnce()
        {
            var c = Entered(out _);
            // While entered at Harrowgate, joining another town's tournament is refused with a
            // message naming the current one.
            Assert.Equal("You're in the " + c.State.Settlements.Require("town.harrowgate").Name + " tournament.", c.TournamentJoinReason("town.solmara"));
            // Withdrawing ends the tournament at once: a result is recorded and Harrowgate no
            // longer has one active.
            Assert.True(c.WithdrawFromTournament().Ok);
            Assert.Null(c.PlayerTournament);
            Assert.NotNull(c.State.Tournaments.LastResult);
            Assert.Null(c.TournamentAt("town.harrowgate"));
        }

        [Fact]
        public void AnnouncedTournamentsAreValidAndAreHeldWithoutThePlayerOnTheirDay()
        {
            var c = Fixture.Campaign();
            // With this ability known, every tournament announced here offers an Ability prize.
            c.State.Abilities.Known["ability.charge"] = new AbilityDef { Id = "ability.charge", Name = "Charge" };
            for (int i = 0; i < 60 && c.State.Tournaments.Active.Count < 2; i++) c.EnsureTournaments();
            Assert.Equal(2, c.State.Tournaments.Active.Count);
            Assert.All(c.State.Tournaments.Active, t => Assert.Equal(TournamentPrizeKind.Ability, t.Prize.Kind));
            Assert.Empty(TournamentValidation.Check(c.State));
            // Moving the clock to the earliest end minute lets EnsureTournaments hold that
            // tournament without the player, remove it and log its winner.
            var first = c.State.Tournaments.Active.OrderBy(t => t.EndMinute).First();
            c.State.Clock.Minute = first.EndMinute;
            c.EnsureTournaments();
            Assert.DoesNotContain(first, c.State.Tournaments.Active);
            Assert.Contains(c.State.Log, l => l.Text.Contains("tournament was won by"));
        }
    }
}
