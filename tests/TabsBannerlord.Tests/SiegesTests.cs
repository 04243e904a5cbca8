/*
 * These tests drive a fixture campaign through sieges, assaults, sallies, third-party aid, raids
 * and village recovery, and check the state that results. The helpers North, Hours and EnemySiege
 * set up each case. North gives the player's clan a kingdom, troops and food and can place the
 * party beside a settlement. Hours advances the campaign by stepping it. EnemySiege puts a hostile
 * lord beside a settlement and orders a siege. Each test builds its own campaign, and several
 * build a second one, so no state passes from one case to the next.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class SiegesTests
    {
        /// <summary>The player's clan serves the north (at war with the south) and leads a strong warband out on the map.</summary>
        static Campaign North(int footmen, string near = null, bool vassal = false)
        {
            // Every call builds a fresh fixture campaign, so a test that needs two scenarios calls
            // North twice and gets two unrelated worlds.
            var c = Fixture.Campaign();
            // The vassal path sets renown to 150 before joining through the service and asserts
            // that the join worked; the other path only writes KingdomId, so the clan counts as
            // the kingdom's without being a vassal.
            if (vassal) { c.State.PlayerClan.Renown = 150; Assert.True(c.JoinKingdomService("kingdom.north", true).Ok); }
            else c.State.PlayerClan.KingdomId = "kingdom.north";
            var p = c.State.PlayerParty;
            p.Troops.Add("unit.north.footman", footmen);
            // 500 food keeps the warband fed through the longest waits here, which reach 96 hours
            // in one test.
            p.Food = 500;
            if (near != null)
            {
                // Before the party can move on the map it is taken out of any settlement, the
                // player's menu is closed and the activity is reset to Idle.
                p.State = PartyState.Active; p.CurrentSettlementId = ""; c.State.Player.MenuSettlementId = ""; c.State.Player.Activity = PlayerActivity.Idle;
                // The party stands one unit off along y from the target, close enough for the
                // siege and raid orders that follow.
                p.Position = c.State.Settlements.Require(near).Position + new Vec2(0, 1);
            }
            return c;
        }

        /// <summary>
        /// Six steps count as one hour, so Hours(c, 6) runs 36 steps and Hours(c, 24) runs 144.
        /// </summary>
        static void Hours(Campaign c, int hours) { for (int i = 0; i < hours * 6; i++) c.Step(); }

        /// <summary>A southern lord's party lays siege to a northern place from beside its walls.</summary>
        static SiegeState EnemySiege(Campaign c, string settlementId)
        {
            var s = c.State.Settlements.Require(settlementId);
            // The first party of clan.solari in the party list serves as the besieger, so which
            // lord this is depends on the fixture's order.
            var lord = c.State.Parties.First(p => p.ClanId == "clan.solari");
            // The lord is freed from any settlement and placed one unit off along x, so OrderSiege
            // finds it beside the walls.
            lord.State = PartyState.Active; lord.CurrentSettlementId = ""; lord.Position = s.Position + new Vec2(1, 0);
            Assert.True(c.OrderSiege(lord, s).Ok);
            // The siege state is read back from the campaign rather than from OrderSiege's result,
            // so callers can check it against the same lookup the campaign uses.
            return c.SiegeForSettlement(settlementId);
        }

        [Fact]
        public void BesiegeBuildAnEngineStormAndTakeACastle()
        {
            var c = North(200, "castle.caldera");
            Assert.True(c.BesiegeSettlement("castle.caldera").Ok);
            var siege = c.PlayerSiege;
            Assert.Equal(SiegeStage.Preparing, siege.Stage);
            Assert.Single(siege.Works.Defenders);
            // Building a ballista in slot 0 leaves the stage at Preparing; only the six hours that
            // follow bring it to Ready.
            Assert.True(c.BuildSiegeEngine(0, SiegeEngineKind.Ballista).Ok);
            Assert.Equal(SiegeStage.Preparing, c.PlayerSiege.Stage);
            Hours(c, 6);
            Assert.Equal(SiegeStage.Ready, siege.Stage);
            // Four more hours pass so the ballista counts as operational before the assault.
            Hours(c, 4);
            Assert.True(siege.Works.Attackers.Single().IsOperational);

            Assert.True(c.AssaultSettlement(SiegeCapturePolicy.Occupy).Ok);
            var walls = c.PendingPlayerEncounter;
            Assert.Equal(EncounterKind.Siege, walls.Kind);
            // The walls battle and the keep battle are separate encounters, each settled by its
            // own auto-resolve.
            Assert.True(c.ChooseAutoResolve().Success);
            var keep = c.PendingPlayerEncounter;
            Assert.True(keep.IsKeepBattle);
            var taken = c.ChooseAutoResolve();
            Assert.True(taken.Success, taken.Error);
            var castle = c.State.Settlements.Require("castle.caldera");
            Assert.Equal("clan.player", castle.OwnerClanId);
            // The capture's ceremony waits to be played, and a hero on foot can walk it.
            Assert.Equal((CutSceneKind.Capture, castle.Id), (c.PendingCutScene.Kind, c.PendingCutScene.SettlementId));
            c.State.PlayerHero.UnitId = "unit.north.footman";
            // An empty reason means the ceremony is allowed once the player hero has been given a
            // foot unit.
            Assert.Equal("", c.CeremonyReason(c.PendingCutScene));
            Assert.Null(c.PlayerSiege);
            // A successful capture removes the SiegeDefender party made for the assault and clears
            // the player's siege.
            Assert.DoesNotContain(c.State.Parties, p => p.Kind == PartyKind.SiegeDefender);
        }

        [Fact]
        public void ACastleStormedByAVassalGoesToTheCouncilsFiefAward()
        {
            var c = North(200, "castle.caldera", true);
            Assert.True(c.BesiegeSettlement("castle.caldera").Ok);
            Hours(c, 6);
            Assert.True(c.AssaultSettlement(SiegeCapturePolicy.Occupy).Ok);
            Assert.True(c.ChooseAutoResolve().Success);
            Assert.True(c.ChooseAutoResolve().Success);
            var castle = c.State.Settlements.Require("castle.caldera");
            // As a vassal the player clan holds the castle only until the council decides; the log
            // line records that state.
            Assert.Contains(c.State.Log, l => l.Text == castle.Name + " remains under " + c.State.PlayerClan.Name + " pending the kingdom council's fief award.");
            var grant = c.State.Politics.Decisions.Single(d => d.Kind == KingdomDecisionKind.FiefGrant);
            // The fief grant starts Queued, and clan.ashby, not the player, is named as recipient.
            Assert.Equal((KingdomDecisionStatus.Queued, "clan.ashby"), (grant.Status, grant.RecipientClanId));
            Hours(c, 24);
            // After a day in the queue the decision moves to Voting, and 72 more hours bring it to
            // pass and hand the castle over.
            Assert.Equal(KingdomDecisionStatus.Voting, grant.Status);
            Hours(c, 72);
            Assert.True(grant.Passed);
            Assert.Equal("clan.ashby", castle.OwnerClanId);
        }

        [Fact]
        public void PeaceLiftsTheCampAtOnce()
        {
            var c = North(200, "castle.caldera");
            Assert.True(c.BesiegeSettlement("castle.caldera").Ok);
            c.State.SetStance("kingdom.north", "kingdom.south", Stance.Peace);
            // UpdateSieges is called by hand with false to run the check a change of stance runs,
            // without waiting on a step.
            c.UpdateSieges(false); // as a change of war and peace does
            Assert.Null(c.PlayerSiege);
            Assert.False(c.IsSettlementBesieged(c.State.Settlements.Require("castle.caldera")));
            Assert.NotEqual(PlayerActivity.Besieging, c.State.Player.Activity);
        }

        [Fact]
        public void SallyOutBreaksTheSiegeAndBreakingInReachesTheWalls()
        {
            var c = North(150);
            var siege = EnemySiege(c, "town.harrowgate");
            // An empty SallyReason means a sally is allowed from inside the besieged town.
            Assert.Equal("", c.SallyReason());
            int garrison = c.State.Settlements.Require("town.harrowgate").Garrison.TotalTroops;
            Assert.True(c.SallyOut().Ok);
            Assert.True(c.ChooseAutoResolve().Success);
            Assert.Null(c.SiegeForSettlement("town.harrowgate"));
            Assert.Equal(PartyState.InSettlement, c.State.PlayerParty.State);
            Assert.Equal("town.harrowgate", c.State.PlayerParty.CurrentSettlementId);
            Assert.True(c.State.Settlements.Require("town.harrowgate").Garrison.TotalTroops > 0);
            // The garrison keeps at least one troop and never grows past its count before the
            // sally, since losses can only shrink it.
            Assert.True(c.State.Settlements.Require("town.harrowgate").Garrison.TotalTroops <= garrison);

            var d = North(150, "castle.greyhold");
            // The second campaign places the player beside Greyhold, outside the enemy siege, so
            // the player breaks in rather than sallies out.
            EnemySiege(d, "castle.greyhold");
            Assert.Equal("", d.BreakInReason("castle.greyhold"));
            Assert.True(d.BreakIntoSettlement("castle.greyhold").Ok);
            Assert.True(d.ChooseAutoResolve().Success);
            Assert.Equal("castle.greyhold", d.State.PlayerParty.CurrentSettlementId);
            Assert.DoesNotContain(d.State.Parties, p => p.Kind == PartyKind.SiegeDefender);
            // The siege itself survives the break-in, but its sortie encounter id is cleared to
            // empty.
            Assert.Equal("", d.SiegeForSettlement("castle.greyhold").SortieEncounterId);
        }

        [Fact]
        public void SiegeOrdersAreRefusedWhereTheyCannotBeLaid()
        {
            var c = Fixture.Campaign();
            // The fixture's clan has no kingdom at first, so it is at war with no one and the
            // siege order is refused.
            Assert.StartsWith("You aren't at war", c.SiegeReason("castle.caldera"));
            c.State.PlayerClan.KingdomId = "kingdom.north";
            Assert.Equal("Only towns and castles can be besieged.", c.SiegeReason("village.pelleno"));
            EnemySiege(c, "castle.greyhold");
            // Switching the player to the south makes the northern Greyhold a hostile target, so
            // the one refusal left is that it is already besieged.
            c.State.PlayerClan.KingdomId = "kingdom.south";
            Assert.EndsWith("is already under siege.", c.SiegeReason("castle.greyhold"));
            // No player siege exists, so an assault has nothing to act on.
            Assert.Equal("You aren't besieging anywhere.", c.SiegeAssaultReason());
        }

        [Fact]
        public void ArtilleryBreaksTheDefendersEnginesBeforeTheWallsAndBuildsInSlotOrder()
        {
            var c = North(50, "castle.caldera");
            c.BesiegeSettlement("castle.caldera");
            var works = c.PlayerSiege.Works;
            // Slot 6 accepts only a battering ram, so a trebuchet there is refused with that
            // message.
            Assert.Equal("That emplacement takes a battering ram.", c.SiegeBuildReason(6, SiegeEngineKind.Trebuchet));
            Assert.True(c.BuildSiegeEngine(1, SiegeEngineKind.Trebuchet).Ok);
            Assert.True(c.BuildSiegeEngine(0, SiegeEngineKind.Ballista).Ok);
            Hours(c, 10);
            // The ballista in slot 0 is built first (4 h after camp), the trebuchet waits its turn.
            Assert.True(works.Attackers.Single(e => e.Slot == 0).IsBuilt);
            Assert.False(works.Attackers.Single(e => e.Slot == 1).IsBuilt);
            // After ten hours the built ballista has already damaged the single defender engine
            // while the left wall remains at full health.
            Assert.True(works.Defenders.Single().Health < works.Defenders.Single().MaxHealth);
            Assert.Equal(c.SiegeWallMaxHealth(c.PlayerSiege), works.LeftWallHealth);
            Hours(c, 6);
            // Six hours later the defender engine is out of action and the walls have begun to
            // take damage between them.
            Assert.False(works.Defenders.Single().IsOperational);
            Assert.True(works.LeftWallHealth + works.RightWallHealth < 2 * c.SiegeWallMaxHealth(c.PlayerSiege));
        }

        [Fact]
        public void ADefenderChangedUnderTheAssaultRefusesTheResultAndACampLeftBehindIsStruck()
        {
            var c = North(200, "castle.caldera");
            c.BesiegeSettlement("castle.caldera");
            Hours(c, 6);
            Assert.True(c.AssaultSettlement(SiegeCapturePolicy.Occupy).Ok);
            // Five hoplites added once the assault has begun make the defenders differ from those
            // the encounter was opened with.
            c.State.Settlements.Require("castle.caldera").Garrison.Add("unit.south.hoplite", 5);
            var refused = c.ChooseAutoResolve();
            Assert.False(refused.Success);
            Assert.Contains("defenders changed", refused.Error);
            // Called off without a result, the assault hands the defenders back and the siege ends.
            c.PendingPlayerEncounter.Phase = EncounterPhase.Cancelled;
            c.Step();
            // After the cancel the defenders are back in the garrison, which holds 25 troops, and
            // no SiegeDefender party is left.
            Assert.Equal(25, c.State.Settlements.Require("castle.caldera").Garrison.TotalTroops);
            Assert.DoesNotContain(c.State.Parties, p => p.Kind == PartyKind.SiegeDefender);
            Assert.Null(c.PlayerSiege);

            var d = North(200, "castle.caldera");
            d.BesiegeSettlement("castle.caldera");
            // Moving the party far from the castle leaves the camp behind, and within one hour the
            // siege is removed entirely.
            d.State.PlayerParty.Position = new Vec2(50, 50);
            Hours(d, 1);
            Assert.Null(d.PlayerSiege);
            Assert.Null(d.SiegeForSettlement("castle.caldera"));
        }

        [Fact]
        public void DefendersYieldOnlyToOverwhelmingForceAndAPillagedPlaceFillsTheTreasury()
        {
            var c = North(20, "castle.caldera");
            c.BesiegeSettlement("castle.caldera");
            Hours(c, 6);
            // Twenty footmen are not enough to make the defenders yield; adding 400 more makes the
            // reason empty.
            Assert.Contains("won't yield", c.SiegeSurrenderReason());
            c.State.PlayerParty.Troops.Add("unit.north.footman", 400);
            Assert.Equal("", c.SiegeSurrenderReason());
            long gold = c.State.PlayerClan.Gold;
            var castle = c.State.Settlements.Require("castle.caldera");
            long market = castle.Market.Gold;
            double prosperity = castle.Prosperity, loyalty = castle.Loyalty;
            Assert.True(c.DemandSiegeSurrender(SiegeCapturePolicy.Pillage).Ok);
            // Pillage cuts prosperity to 85 percent and loyalty by 30, floored at zero: for
            // example, prosperity 400 becomes 340 and loyalty 20 becomes 0.
            Assert.Equal(prosperity * 0.85, castle.Prosperity, 6);
            Assert.Equal(Math.Max(0, loyalty - 30), castle.Loyalty);
            Assert.Equal("clan.player", castle.OwnerClanId);
            Assert.True(c.State.PlayerClan.Gold > gold);
            // The capture dialog's promise: up to 300, no more than a quarter of the market's money.
            Assert.Equal(Math.Min(300, market / 4), c.State.Ledger.Single(l => l.Reason == "Pillage of " + castle.Name).Amount);
            // Surrender settles the capture with no battle, so no encounter is left pending.
            Assert.Null(c.PendingPlayerEncounter);
        }

        [Fact]
        public void ARaidLootsTheVillageAndLeavesItToRecover()
        {
            var c = North(40, "village.orvieto");
            // The party stands exactly on the village rather than offset from it before the raid
            // is ordered.
            c.State.PlayerParty.Position = c.State.Settlements.Require("village.orvieto").Position;
            Assert.Equal("", c.RaidReason("village.orvieto"));
            Assert.True(c.RaidVillage("village.orvieto").Ok);
            long gold = c.State.PlayerClan.Gold;
            Hours(c, 2);
            var v = c.State.Settlements.Require("village.orvieto");
            // Two hours in, the raid is still running; after 12 more it has ended.
            Assert.True(c.IsVillageBeingRaided(v));
            Hours(c, 12);
            Assert.False(c.IsVillageBeingRaided(v));
            Assert.True(c.State.PlayerClan.Gold > gold);
            Assert.True(c.VillageRecoveryDays(v) > 0);
            // A fully looted village produces nothing while it recovers, and it cannot be raided
            // again.
            Assert.Equal(0, c.VillageOutputFactor(v));
            Assert.Contains("nothing left", c.RaidReason("village.orvieto"));
        }

        [Fact]
        public void PullingOutOfARaidLeavesTheVillageAsItWas()
        {
            var c = North(40, "village.orvieto");
            var v = c.State.Settlements.Require("village.orvieto");
            c.State.PlayerParty.Position = v.Position;
            Assert.True(c.RaidVillage(v.Id).Ok);
            Hours(c, 2);
            Assert.True(c.IsVillageBeingRaided(v));
            Assert.True(c.Stop().Ok);
            Hours(c, 12);
            Assert.False(c.IsVillageBeingRaided(v));
            // With no recovery state recorded, the null-coalescing treats damage as zero, as for
            // an untouched village.
            Assert.Equal(0, v.VillageRecovery?.Damage ?? 0);
            Assert.Equal("", c.RaidReason(v.Id));
        }

        [Fact]
        public void AThirdPartyTakesTheBesiegersSideAndStormsWithTheirCamp()
        {
            var c = North(100, "castle.caldera");
            // Leaving the kingdom and declaring war on the south alone makes the player a third
            // party to Harrow's siege.
            c.State.PlayerClan.KingdomId = "";
            c.State.SetStance("clan.player", "kingdom.south", Stance.War);
            var castle = c.State.Settlements.Require("castle.caldera");
            var lord = c.State.Parties.First(p => p.ClanId == "clan.harrow");
            lord.State = PartyState.Active; lord.CurrentSettlementId = ""; lord.Position = castle.Position + new Vec2(1, 0);
            // Sixty footmen are added to the Harrow lord's party before it orders the siege.
            lord.Troops.Add("unit.north.footman", 60);
            Assert.True(c.OrderSiege(lord, castle).Ok);
            Assert.True(c.AidOffered(castle.Id));
            // The player cannot aid the defenders, since the player is at war with their side.
            Assert.StartsWith("You're at war with", c.AidReason(castle.Id, AidSide.Defenders));
            Assert.True(c.TakeAidSide(castle.Id, AidSide.Attackers).Ok);
            Assert.Equal(AidSide.Attackers, c.AidingSiege(castle.Id));
            // Cloning the state through the JSON serializer checks that the chosen side and the
            // defender works both survive serialization.
            var saved = TabsBannerlord.Core.Serialization.JsonSerializer.Clone(c.State).Sieges.Single();
            Assert.Equal(AidSide.Attackers, saved.PlayerAid);
            Assert.Single(saved.Works.Defenders);
            // After seven hours the besieging lord's assault opens a siege encounter in which the
            // player fights as attacker.
            Hours(c, 7);
            var walls = c.PendingPlayerEncounter;
            Assert.Equal(EncounterKind.Siege, walls.Kind);
            Assert.Equal(BattleSide.Attacker, walls.PlayerSide);
            Assert.True(c.ChooseAutoResolve().Success);
            // A keep battle may or may not follow the walls, so the second auto-resolve runs only
            // if another encounter is pending.
            if (c.PendingPlayerEncounter != null) Assert.True(c.ChooseAutoResolve().Success);
            // The castle goes to the lord's clan rather than the player's, since the player only
            // aided the attack.
            Assert.Equal("clan.harrow", castle.OwnerClanId);
        }

        [Fact]
        public void AWreckedVillageMendsEachDawnAndAidRepairsItOnceADay()
        {
            var c = North(0, "village.orvieto");
            var v = c.State.Settlements.Require("village.orvieto");
            v.VillageRecovery = new VillageRecoveryState { Damage = 100 };
            // The party is placed inside the village directly, as the aid needs.
            c.State.PlayerParty.State = PartyState.InSettlement; c.State.PlayerParty.CurrentSettlementId = v.Id;
            // With no cargo the aid is refused for want of timber; six timber and two tools are
            // then loaded.
            Assert.StartsWith("You need 3 timber", c.VillageRecoveryAidReason());
            c.State.PlayerParty.Cargo["good.timber"] = 6; c.State.PlayerParty.Cargo["good.tools"] = 2;
            Assert.True(c.AidVillageRecovery().Ok);
            // One aid takes 25 off the damage, 100 to 75, and the test expects 4 days left at that
            // damage.
            Assert.Equal(75, v.VillageRecovery.Damage);
            Assert.Equal("You already helped here today.", c.VillageRecoveryAidReason());
            Assert.Equal(4, c.VillageRecoveryDays(v));
            Hours(c, 24);
            // A day's passing takes 75 down to 55, so a dawn here mends 20 damage.
            Assert.Equal(55, v.VillageRecovery.Damage);
        }
    }
}
