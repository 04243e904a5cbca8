/*
 * Takes a hand-laid encounter through to its committed outcome. Meet puts parties into an engaged
 * encounter and, when the player is among them, marks the player as pending in it. Player fights
 * then go through BeginBattle, a simulated or hand-built BattleResult and SubmitBattleResult,
 * while fights without the player are resolved by Step. The assertions fix what a commit changes:
 * the dead, the wounded, prisoners, loot paid to clans, morale, captivity and the state revision.
 * Results that do not match the encounter's attempt, revision, campaign or manifest are refused
 * and leave the encounter in battle.
 */
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class BattlesTests
    {
        /// <summary>An encounter laid by hand, as encounter detection would leave it.</summary>
        internal static Encounter Meet(Campaign c, string attacker, string defender)
        {
            // The id comes from the campaign's allocator under the "encounter" prefix, and the
            // creation minute comes from the clock.
            var e = new Encounter { Id = c.State.Ids.Allocate("encounter"), Kind = EncounterKind.FieldBattle, CreatedAtMinute = c.State.Clock.Minute };
            e.AttackerParties.Add(attacker); e.DefenderParties.Add(defender);
            // Require makes each listed party exist. Each one is set Engaged and given a link back
            // to the encounter, and later tests check that commit or cancellation clears this
            // link.
            foreach (string id in e.AllParties) { var p = c.State.Parties.Require(id); p.State = PartyState.Engaged; p.EncounterId = e.Id; }
            e.PlayerInvolved = e.AllParties.Contains(c.State.PlayerPartyId);
            // The player side, the pending id and the InEncounter activity are set only when the
            // player's party is in one of the two lists. Encounters between lords stay free of
            // player state.
            if (e.PlayerInvolved) { e.PlayerSide = e.SideOf(c.State.PlayerPartyId); c.State.Player.PendingEncounterId = e.Id; c.State.Player.Activity = PlayerActivity.InEncounter; }
            c.State.Encounters.Add(e);
            return e;
        }

        /// <summary>
        /// The party id is fixed as "party.bandits", so a test can add only one such party. It
        /// stands on the player's position with the given number of clubbers, and its gold defaults
        /// to 120.
        /// </summary>
        static Party Bandits(Campaign c, int clubbers, long gold = 120)
        {
            var p = new Party { Id = "party.bandits", Name = "Looters", Kind = PartyKind.Bandit, ClanId = "clan.raiders", Position = c.State.PlayerParty.Position, Gold = gold };
            p.Troops.Add("unit.raider.clubber", clubbers);
            c.State.Parties.Add(p);
            return p;
        }

        /// <summary>
        /// Takes the first party of the clan. First throws if the fixture has no party for that
        /// clan.
        /// </summary>
        static Party Lord(Campaign c, string clanId) { return c.State.Parties.First(p => p.ClanId == clanId); }

        [Fact]
        public void AutoResolvedBattleCommitsLossesPrisonersAndLootOnce()
        {
            var c = Fixture.Campaign();
            var player = c.State.PlayerParty;
            player.Troops.Add("unit.north.footman", 30);
            var enc = Meet(c, player.Id, Bandits(c, 12).Id);
            // The troop count is read before the battle, so the loss check below can compare
            // against it.
            int before = player.Troops.TotalTroops;
            long gold = c.State.PlayerClan.Gold;
            // BeginBattle returns the attempt id that a result must carry to be accepted.
            string attempt = c.BeginBattle();
            Assert.Equal(EncounterPhase.InBattle, enc.Phase);
            // The simulation draws from the campaign's "test" random stream and stamps its result
            // with the current attempt.
            var result = AutoResolver.Simulate(c, enc, c.State.Random.Get("test"));
            Assert.Equal(attempt, result.AttemptId);
            var commit = c.SubmitBattleResult(result);
            Assert.True(commit.Success, commit.Error);
            var mine = commit.Report.Parties.Single(p => p.PartyId == player.Id);
            var theirs = commit.Report.Parties.Single(p => p.PartyId == "party.bandits");
            Assert.True(commit.Report.PlayerWon);
            Assert.True(theirs.Killed > 0 && theirs.Captured > 0 && mine.Wounded > 0);
            // Only the killed leave the roster, so the wounded still count in TotalTroops. For
            // example, 31 troops with 2 killed and 3 wounded leave 29, and 3 of them are wounded.
            Assert.Equal(before - mine.Killed, player.Troops.TotalTroops);
            Assert.Equal(mine.Wounded, player.Troops.TotalWounded);
            Assert.Equal(mine.PrisonersTaken, player.Prisoners.TotalTroops);
            // Loot goes to the clan's gold, not to the party's gold, which stays at 0.
            Assert.True(mine.Loot > 60 && player.Gold == 0);
            Assert.Equal(gold + mine.Loot, c.State.PlayerClan.Gold);
            Assert.True(mine.Xp > 0);
            Assert.Same(commit.Report, c.State.Player.LastReport);
            Assert.Equal(EncounterPhase.Committed, enc.Phase);
            Assert.Equal(PlayerActivity.Idle, c.State.Player.Activity);
            // The revision is read before the second submission, so the test can show that a
            // duplicate changes no state.
            long revision = c.State.Revision;
            var again = c.SubmitBattleResult(result);
            Assert.False(again.Success);
            Assert.True(again.Duplicate);
            Assert.Equal(revision, c.State.Revision);
        }

        [Fact]
        public void APreparedBattleFallsInByFormation()
        {
            var c = Fixture.Campaign();
            var player = c.State.PlayerParty;
            player.Troops.Add("unit.north.archer", 3);
            player.Troops.Add("unit.north.knight", 2);
            var bandits = Bandits(c, 4);
            bandits.Troops.Add("unit.raider.thrower", 2);
            Meet(c, player.Id, bandits.Id);
            // Builds a map from unit id to its formation group. Single throws if the manifest
            // splits one unit across groups, so every troop of a unit falls into the same group.
            var groups = c.PrepareBattle(null).Manifest.Combatants.GroupBy(x => x.UnitId).ToDictionary(g => g.Key, g => g.Select(x => x.Group).Distinct().Single());
            Assert.Equal("Ranged", groups["unit.north.archer"]);
            Assert.Equal("Cavalry", groups["unit.north.knight"]);
            Assert.Equal("Infantry", groups["unit.raider.clubber"]);
            Assert.Equal("Ranged", groups["unit.raider.thrower"]);
        }

        [Fact]
        public void AiEncountersAreFoughtOnTheStepAndPayTheWinnersClan()
        {
            var c = Fixture.Campaign();
            Party north = Lord(c, "clan.harrow"), south = Lord(c, "clan.solari");
            var enc = Meet(c, north.Id, south.Id);
            // With no player involved, one Step resolves and commits the encounter without a
            // separate BeginBattle.
            c.Step();
            Assert.Equal(EncounterPhase.Committed, enc.Phase);
            Assert.Contains(enc.Id, c.State.CommittedEncounters);
            // The loser's morale ends at 40, so the party above 50 must be the winner.
            Party winner = north.Morale > 50 ? north : south, loser = winner == north ? south : north;
            Assert.Equal(40, loser.Morale);
            Assert.True(winner.Prisoners.TotalTroops > 0);
            Assert.Contains(c.State.Ledger, l => l.ClanId == winner.ClanId && l.Account == LedgerAccount.Loot && l.Amount > 0);
            Assert.Equal("", winner.EncounterId);
            // The beaten party cannot be drawn into a new encounter until a minute after the
            // current one.
            Assert.True(loser.DisengagedUntilMinute > c.State.Clock.Minute);
            // Two days on, the settled encounter is pruned; its id still refuses a commit.
            for (int i = 0; i < 300; i++) c.Step();
            Assert.DoesNotContain(enc, c.State.Encounters);
            // A bare result carrying only the campaign and encounter id is flagged Duplicate, so
            // the committed id is still remembered in CommittedEncounters after the encounter
            // itself is gone.
            Assert.True(c.SubmitBattleResult(new BattleResult { CampaignId = c.State.CampaignId, EncounterId = enc.Id }).Duplicate);
        }

        [Fact]
        public void AFightThatCannotCommitLeavesNoPartyBoundToIt()
        {
            var c = Fixture.Campaign();
            Party north = Lord(c, "clan.harrow"), south = Lord(c, "clan.solari");
            var mine = Meet(c, c.State.PlayerPartyId, Bandits(c, 3).Id);
            // ResolveAiEncounter refuses an encounter that involves the player and leaves it
            // Pending.
            Assert.False(c.ResolveAiEncounter(mine).Success);
            Assert.Equal(EncounterPhase.Pending, mine.Phase);
            var enc = Meet(c, north.Id, south.Id);
            // Removing one side means the resolver cannot find that party. The encounter is
            // cancelled, and the remaining party is set free.
            c.State.Parties.Remove(south);
            Assert.Contains("missing", c.ResolveAiEncounter(enc).Error);
            Assert.Equal(EncounterPhase.Cancelled, enc.Phase);
            Assert.Equal(PartyState.Active, north.State);
            Assert.Equal("", north.EncounterId);
            // The player's own fight that cannot commit goes back to their decision.
            c.State.Parties.Remove("party.bandits");
            // Auto-resolving fails once the bandits are gone, but the encounter is not cancelled.
            Assert.False(c.ChooseAutoResolve().Success);
            Assert.Equal(EncounterPhase.Pending, mine.Phase);
            Assert.Equal(PlayerActivity.InEncounter, c.State.Player.Activity);
        }

        [Fact]
        public void ResultsThatDoNotFitTheBattleAreRefused()
        {
            var c = Fixture.Campaign();
            var enc = Meet(c, c.State.PlayerPartyId, Bandits(c, 4).Id);
            c.BeginBattle();
            // This result carries the first attempt's id and revision.
            var stale = AutoResolver.Simulate(c, enc, c.State.Random.Get("test"));
            // Called off and begun again: the first attempt's result no longer fits.
            Assert.True(c.RecoverPlayerEncounter("test"));
            Assert.Equal(EncounterPhase.Pending, enc.Phase);
            Assert.Equal(PlayerActivity.InEncounter, c.State.Player.Activity);
            // A second recovery returns false because the encounter is no longer in battle.
            Assert.False(c.RecoverPlayerEncounter("test"));
            // While the encounter is Pending, every result is refused before its attempt is
            // compared.
            Assert.Contains("not in battle", c.SubmitBattleResult(stale).Error);
            c.BeginBattle();
            // The new BeginBattle issued a new attempt id, so the first result is now obsolete.
            Assert.Contains("Obsolete", c.SubmitBattleResult(stale).Error);
            var fresh = AutoResolver.Simulate(c, enc, c.State.Random.Get("test"));
            var partial = AutoResolver.Simulate(c, enc, c.State.Random.Get("test"));
            partial.Outcomes.RemoveAt(0);
            // Dropping one outcome leaves a manifest combatant without a result.
            Assert.Contains("Outcomes cover", c.SubmitBattleResult(partial).Error);
            partial.Outcomes.Insert(0, new CombatantResult { Id = fresh.Outcomes[0].Id, Outcome = CombatOutcome.None });
            // The outcome is back for that combatant, but None counts as unresolved.
            Assert.Contains("Unresolved", c.SubmitBattleResult(partial).Error);
            // Each field is broken and then restored in turn, so each submission fails on exactly
            // one mismatch.
            fresh.ExpectedRevision--;
            Assert.Contains("changed since", c.SubmitBattleResult(fresh).Error);
            fresh.ExpectedRevision++; fresh.CampaignId = "other";
            Assert.Contains("different campaign", c.SubmitBattleResult(fresh).Error);
            fresh.CampaignId = c.State.CampaignId; fresh.EndKind = BattleEndKind.Interrupted;
            Assert.Contains("Interrupted", c.SubmitBattleResult(fresh).Error);
            // None of the refused submissions moved the encounter out of battle.
            Assert.Equal(EncounterPhase.InBattle, enc.Phase);
        }

        [Fact]
        public void SurrenderTakesTheWholeHostAndItsLeaderUpToThePrisonerLimit()
        {
            var c = Fixture.Campaign();
            Party lord = Lord(c, "clan.solari");
            c.State.PlayerParty.Troops.Add("unit.north.footman", 2);
            var enc = Meet(c, c.State.PlayerPartyId, lord.Id);
            c.BeginBattle();
            var result = new BattleResult { CampaignId = c.State.CampaignId, EncounterId = enc.Id, AttemptId = enc.CurrentAttemptId, ExpectedRevision = enc.ExpectedRevision,
                EndKind = BattleEndKind.Surrender, Winner = WinnerSide.Attacker, LosingSide = BattleSide.Defender };
            // Every combatant is Unhurt, so surrender alone decides the captures and no one dies.
            result.Outcomes.AddRange(enc.Manifest.Combatants.Select(x => new CombatantResult { Id = x.Id, Outcome = CombatOutcome.Unhurt }));
            var commit = c.SubmitBattleResult(result);
            Assert.True(commit.Success, commit.Error);
            // The beaten party's leader is made captive and held among the winner's prisoner
            // heroes.
            Hero leader = c.State.Heroes.Require(lord.LeaderHeroId);
            Assert.Equal(HeroState.Captive, leader.State);
            Assert.Contains(leader.Id, c.State.PlayerParty.Prisoners.Heroes);
            // 20 surrendered, room for 10 + 10 / 4 = 12: the rest are let go.
            Assert.Equal(12, c.State.PlayerParty.Prisoners.TotalTroops);
            Assert.Contains(commit.Report.Lines, l => l.StartsWith("8 captives were released"));
            // Leaderless and empty, the beaten party is gone; surrendering cost no lives.
            Assert.Equal(PartyState.Destroyed, lord.State);
            Assert.All(commit.Report.Parties, p => Assert.Equal(0, p.Killed));
        }

        [Fact]
        public void ABeatenPlayerIsTakenAndTheirPartyDisbanded()
        {
            var c = Fixture.Campaign();
            Party lord = Lord(c, "clan.solari");
            var enc = Meet(c, lord.Id, c.State.PlayerPartyId);
            // The last argument, 7, is passed to both estimates unchanged.
            Assert.True(AutoResolver.EstimateWinChance(c, enc, BattleSide.Attacker, 7) > 0.9);
            // Attacker and defender chances add up to 1 to nine digits, so each estimate is the
            // complement of the other.
            Assert.Equal(1.0, AutoResolver.EstimateWinChance(c, enc, BattleSide.Attacker, 7) + AutoResolver.EstimateWinChance(c, enc, BattleSide.Defender, 7), 9);
            c.BeginBattle();
            var result = new BattleResult { CampaignId = c.State.CampaignId, EncounterId = enc.Id, AttemptId = enc.CurrentAttemptId, ExpectedRevision = enc.ExpectedRevision,
                EndKind = BattleEndKind.Victory, Winner = WinnerSide.Attacker, LosingSide = BattleSide.Defender };
            // Every defender is Downed, including the player's hero, and every attacker survives.
            result.Outcomes.AddRange(enc.Manifest.Combatants.Select(x => new CombatantResult { Id = x.Id, Outcome = x.Side == BattleSide.Defender ? CombatOutcome.Downed : CombatOutcome.Survived }));
            var commit = c.SubmitBattleResult(result);
            Assert.True(commit.Success, commit.Error);
            Assert.True(commit.Report.PlayerCaptured);
            Hero me = c.State.PlayerHero;
            Assert.Equal(HeroState.Captive, me.State);
            Assert.True(me.Health <= 0.2);
            Assert.Equal(PlayerActivity.Captive, c.State.Player.Activity);
            Assert.Equal(lord.Id, c.State.Player.CaptorPartyId);
            Assert.Equal(PartyState.Disbanded, c.State.PlayerParty.State);
            Assert.Equal(0, c.State.PlayerParty.Troops.TotalTroops);
            // Loot is 10 a tier downed: the player's hero (5), six recruits (1) and two archers (2).
            Assert.Equal(150, commit.Report.Parties.Single(p => p.PartyId == lord.Id).Loot);
            // Releasing the captive player reactivates the disbanded party, returns the player to
            // Idle and puts the hero back in the party, where he is its only hero.
            OutcomeCommitter.ReleaseHero(c, me, "ransomed");
            Assert.Equal(PartyState.Active, c.State.PlayerParty.State);
            Assert.Equal(PlayerActivity.Idle, c.State.Player.Activity);
            Assert.Equal(me.Id, c.State.PlayerParty.Troops.Heroes.Single());
        }

        /// <summary>Heroes go into the player's battle in their gear and on their horses: the player with the sword he bought and equipped, on the horse he rides, the enemy lord on his own; afterwards the player's horse counts the battle.</summary>
        [Fact]
        public void HeroesTakeTheirGearAndHorsesIntoBattle()
        {
            var c = Fixture.Campaign();
            Hero me = c.State.PlayerHero;
            // The footman unit and riding skill let the hero ride, and the gold covers the horse
            // and the sword.
            me.UnitId = "unit.north.footman"; me.Skills["riding"] = 120; c.State.PlayerClan.Gold = 100000;
            // An empty HorseRideReason means the hero is allowed to ride that horse.
            var horse = c.MarketHorses("town.harrowgate").First(h => Campaign.BreedOf(h).Kind != HorseKind.Pack && c.HorseRideReason(h, null) == "");
            Assert.True(c.BuyHorse(horse.Id).Ok && c.AssignMount(me.Id, horse.Id).Ok);
            Assert.True(c.TradeEquipment("kit.footman_sword", true).Ok && c.EquipHeroItem(me.Id, "kit.footman_sword").Ok);
            Party lord = Lord(c, "clan.solari");
            // Lord horses are ensured before BeginBattle builds the manifest, so the lord's
            // combatant carries his horse.
            c.EnsureLordHorses();
            var enc = Meet(c, c.State.PlayerPartyId, lord.Id);
            c.BeginBattle();
            Combatant mine = enc.Manifest.Combatants.Single(x => x.HeroId == me.Id), his = enc.Manifest.Combatants.Single(x => x.HeroId == lord.LeaderHeroId);
            Assert.Equal("kit.footman_sword", mine.Loadout.WeaponId);
            Assert.Equal(horse.Id, mine.Mount.HorseId);
            Assert.Equal(c.LordHorse(c.State.Heroes.Get(lord.LeaderHeroId)).Id, his.Mount.HorseId);
            Assert.True(c.SubmitBattleResult(AutoResolver.Simulate(c, enc, c.State.Random.Get("test"))).Success);
            // The commit added exactly one battle to the horse the player rode.
            Assert.Equal(1, horse.Battles);
        }
    }
}
