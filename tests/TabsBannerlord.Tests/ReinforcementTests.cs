/*
 * Drives the reinforcement scheduler through one full battle and through temporary reservations.
 * The shared helper builds eight combatants: attackers have ids 1 to 4 and defenders have ids 5 to
 * 8. It gives each side one entry zone and picks each side's opening list with a limit of two. The
 * battle test then calls the scheduler in order: take initial spawns, report each spawn, start
 * combat, tick, report exits, evaluate and build the result.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class ReinforcementTests
    {
        /// <summary>
        /// The attacker list names three ids but the limit is two, so id 3 stays in reserve for the
        /// later wave. Ids 4, 7 and 8 are never selected.
        /// </summary>
        static ReinforcementScheduler Fight(out BattleManifest m)
        {
            m = new BattleManifest();
            for (int i = 1; i <= 8; i++) m.Combatants.Add(new Combatant { Id = i, Side = i <= 4 ? BattleSide.Attacker : BattleSide.Defender, UnitId = "unit" });
            var s = new ReinforcementScheduler(m, new ReinforcementConfig { WaveIntervalSeconds = 5, WaveSize = 6 }, null, u => "Recruit");
            s.SetZones(new[] { new EntryZoneState { Id = "south", Side = BattleSide.Attacker, Direction = "the south" }, new EntryZoneState { Id = "north", Side = BattleSide.Defender } });
            s.SelectInitial(BattleSide.Attacker, new List<int> { 1, 2, 3 }, 2);
            s.SelectInitial(BattleSide.Defender, new List<int> { 5, 6 }, 2);
            return s;
        }

        [Fact]
        public void ReservesComeInAsTheFieldThinsAndTheLastSideStandingWins()
        {
            var s = Fight(out var m);
            var opening = s.TakeInitialSpawns().ToList();
            Assert.Equal(new[] { 1, 2, 5, 6 }, opening.Select(r => r.CombatantId).OrderBy(i => i));
            Assert.Equal("south", opening.First(r => r.CombatantId == 1).ZoneId);
            foreach (var r in opening) s.OnSpawned(r.CombatantId);
            s.StartCombat();
            // A tick right after combat starts queues no spawn, because both sides still hold
            // their opening two.
            s.Tick(0.1);
            Assert.Equal(0, s.PendingSpawnCount);
            s.OnExited(1, CombatOutcome.Downed);
            // Six seconds passes the five-second wave interval, so once attacker 1 is down the
            // reserve id 3 is requested. The announcement quotes the south zone's direction text.
            s.Tick(6);
            var wave = s.TakeSpawnRequests().ToList();
            Assert.Equal(new[] { 3 }, wave.Select(r => r.CombatantId));
            Assert.Contains("the south", s.DrainAnnouncements().Single());
            foreach (int id in new[] { 5, 6 }) s.OnExited(id, CombatOutcome.Downed);
            // Both opening defenders are down and the north zone is blocked. Evaluate flags an
            // entry problem for the defenders instead of ending the battle, and only the completed
            // retreat ends it as an attacker win.
            s.SetZoneBlocked("north", true);
            var blocked = s.Evaluate();
            Assert.False(blocked.Finished);
            Assert.True(blocked.EntryProblem);
            Assert.Equal(BattleSide.Defender, blocked.EntryProblemSide);
            s.CompleteRetreat(BattleSide.Defender);
            var end = s.Evaluate();
            Assert.True(end.Finished);
            Assert.Equal(WinnerSide.Attacker, end.Winner);
            Assert.Equal(BattleEndKind.Retreat, end.EndKind);
            var result = s.BuildResult("c", "e", "a", 3, end, 42);
            // The result covers all eight combatants, and id 7, never deployed, counts as
            // survived. Id 3 was requested in a wave but OnSpawned was never called for it, so
            // EverDeployed stays false.
            Assert.Equal(8, result.Outcomes.Count);
            Assert.Equal(CombatOutcome.Downed, result.Outcomes.Single(o => o.Id == 1).Outcome);
            Assert.Equal(CombatOutcome.Survived, result.Outcomes.Single(o => o.Id == 7).Outcome);
            Assert.True(m.Get(3).EverDeployed == false && m.Get(2).EverDeployed);
        }

        [Fact]
        public void TemporaryCopiesHoldRoomUntilReleased()
        {
            var s = Fight(out _);
            foreach (var r in s.TakeInitialSpawns()) s.OnSpawned(r.CombatantId);
            // The reservation under key 9 adds two to the attacker side's temporary count.
            // ReleaseTemporary with the same key brings the count back to zero.
            Assert.True(s.TryReserveTemporary(9, BattleSide.Attacker, 2, 1));
            Assert.Equal(2, s.Status(BattleSide.Attacker).Temporary);
            s.ReleaseTemporary(9);
            Assert.Equal(0, s.Status(BattleSide.Attacker).Temporary);
        }
    }
}
