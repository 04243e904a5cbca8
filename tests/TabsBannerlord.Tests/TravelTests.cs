/*
 * Covers movement and meetings on the campaign map: sites found and explored, travel to towns,
 * hostile encounters and their options, battle plans, waiting, party speed, visibility and AI
 * parties. It also tests the NavGrid pathing and the procedural world generator. Most facts take
 * the player out of Harrowgate, place a bandit party at a chosen offset, and call Step until the
 * expected state appears, stopping at a fixed number of steps.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>
    /// Bandit parties are made through one helper so that every fact gets them the same way from
    /// the raiders' hideout.
    /// </summary>
    public class TravelTests
    {
        /// <summary>
        /// Spawns a raider party at the Blackfen hideout using the "test" random stream, adds the
        /// given number of clubbers on top of whatever the spawn holds, and places it at the given
        /// point.
        /// </summary>
        static Party Bandits(Campaign c, Vec2 at, int troops)
        {
            var raiders = c.State.Clans.Require("clan.raiders");
            var p = c.SpawnBanditParty(c.State.Settlements.Require("hideout.blackfen"), raiders, c.State.Random.Get("test"));
            p.Troops.Add("unit.raider.clubber", troops);
            p.Position = at;
            return p;
        }

        [Fact]
        public void ASiteIsFoundWhenThePlayerComesNearAndExploredWhenHeStandsAtIt()
        {
            var c = Fixture.Campaign();
            // At the start no site is known. The barrow becomes known only by travelling near it.
            Assert.Empty(c.KnownSites());
            var barrow = c.Site("site.barrow");
            c.LeaveSettlement();
            Assert.True(c.MoveTo(barrow.Position).Ok);
            // Walking toward the barrow marks it Found before arrival. Explored and SiteHereId are
            // set only once the party stands at it.
            for (int i = 0; i < 500 && !barrow.Found; i++) c.Step();
            Assert.Equal(new[] { "site.barrow" }, c.KnownSites().Select(s => s.Id));
            Assert.False(barrow.Explored);
            Assert.Equal("", c.SiteHereId);
            for (int i = 0; i < 500 && !barrow.Explored; i++) c.Step();
            Assert.True(barrow.Explored);
            Assert.Equal("site.barrow", c.SiteHereId);
            Assert.StartsWith("Broken stones", barrow.Outcome);
            // Discovery is per site: reaching the barrow does not reveal the old camp.
            Assert.False(c.Site("site.oldcamp").Found);
        }

        [Fact]
        public void TheLegendAtASiteJoinsWhenAskedAndIsNotOfferedAgain()
        {
            var c = Fixture.Campaign();
            var camp = c.Site("site.oldcamp");
            c.LeaveSettlement();
            // The party is placed on the camp and Found is set directly, so the prompt is opened
            // without travelling there.
            c.State.PlayerParty.Position = camp.Position;
            camp.Found = true;
            Assert.Contains(c.SitePrompt(camp.Id).Options, o => o.Id == "invite");
            // Opening the site's prompt marks it explored.
            Assert.True(camp.Explored);
            Assert.True(c.ChooseSiteOption(camp.Id, "invite").Ok);
            // Inviting adds one healthy hermit to the troops, and the invite option then
            // disappears from the prompt.
            Assert.Equal(1, c.State.PlayerParty.Troops.Healthy("unit.legend.hermit"));
            Assert.DoesNotContain(c.SitePrompt(camp.Id).Options, o => o.Id == "invite");
        }

        /// <summary>
        /// GoToSettlement starts travel at once. Each Step moves the party closer until it enters
        /// Solmara, raises an arrival event and refuses a second order to the same place.
        /// </summary>
        [Fact]
        public void PlayerOrderedToATownTravelsThereOverStepsAndEntersIt()
        {
            var c = Fixture.Campaign();
            var r = c.GoToSettlement("town.solmara");
            Assert.True(r.Ok, r.Message);
            var p = c.State.PlayerParty;
            Assert.Equal(PartyState.Active, p.State);
            double start = Vec2.Distance(p.Position, c.State.Settlements.Require("town.solmara").Position);
            for (int i = 0; i < 3; i++) c.Step();
            Assert.Equal(PlayerActivity.Travelling, c.State.Player.Activity);
            Assert.True(Vec2.Distance(p.Position, c.State.Settlements.Require("town.solmara").Position) < start);
            int steps = 3;
            while (p.State != PartyState.InSettlement && steps++ < 500) c.Step();
            Assert.Equal("town.solmara", c.CurrentSettlement()?.Id);
            Assert.Equal(PlayerActivity.InSettlement, c.State.Player.Activity);
            Assert.Contains(c.DrainEvents(), e => e.Kind == CampaignEventKind.ArrivedAtSettlement);
            Assert.Equal("You are already in Solmara.", c.GoToSettlement("town.solmara").Message);
        }

        [Fact]
        public void HostilePartyMetStartsAnEncounterWhoseOptionsSayWhyAChoiceIsRefused()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            Assert.True(c.LeaveSettlement().Ok);
            // Two hundred extra recruits make the player slower than the band, so it cannot just leave.
            p.Troops.Add("unit.north.recruit", 200);
            // The band of 600 is placed five units away so that it meets the party within the 30
            // steps below and attacks, which makes the player the defender.
            var band = Bandits(c, p.Position + new Vec2(5, 0), 600);
            for (int i = 0; i < 30 && c.PendingPlayerEncounter == null; i++) c.Step();
            var e = c.PendingPlayerEncounter;
            Assert.NotNull(e);
            Assert.Equal(BattleSide.Defender, e.PlayerSide);
            Assert.Equal(PartyState.Engaged, band.State);
            Assert.Equal(PlayerActivity.InEncounter, c.State.Player.Activity);
            // The encounter pauses the clock and puts the player into the InEncounter activity.
            Assert.Equal(TimeSpeed.Paused, c.State.Clock.Speed);
            var o = c.GetEncounterOptions();
            Assert.False(o.CanLeave);
            Assert.Equal(band.Name + " is as fast as you: you cannot get away.", o.LeaveReason);
            Assert.True(o.CanSacrifice && o.CanSurrender && o.CanFight);
            Assert.Equal(o.LeaveReason, c.ChooseLeave().Message);
            // At 0.1 health the hero cannot lead a fight, though the battle can still be
            // simulated.
            c.State.PlayerHero.Health = 0.1;
            o = c.GetEncounterOptions();
            Assert.False(o.CanFight);
            Assert.True(o.CanSimulate);
            Assert.Equal("You are too badly hurt to lead a battle.", o.FightReason);
            // Commands wait on the encounter.
            Assert.Equal("Deal with the encounter first.", c.MoveTo(p.Position + new Vec2(3, 3)).Message);
            Assert.Equal("Deal with the encounter first.", c.CargoCommandReason());
            // Escaping costs a third of the healthy troops, taken by the band as prisoners.
            int healthy = p.Troops.TotalHealthy;
            Assert.True(c.ChooseSacrifice().Ok);
            Assert.Equal(healthy - o.SacrificeCount, p.Troops.TotalHealthy);
            Assert.Equal(o.SacrificeCount, band.Prisoners.TotalTroops);
            Assert.Null(c.PendingPlayerEncounter);
            Assert.True(c.MoveTo(p.Position + new Vec2(3, 3)).Ok);
        }

        /// <summary>
        /// With a budget of 20 slots, the plan gives the player's side as many as it can fill and
        /// the rest to the enemy. The hero starts, and recovering the encounter returns it to
        /// Pending.
        /// </summary>
        [Fact]
        public void BattlePlanSplitsTheBudgetAndStartsTheHeroesAndBestTroops()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            c.LeaveSettlement();
            var band = Bandits(c, p.Position + new Vec2(1, 0), 40);
            // Freezing the band's AI keeps it where it was placed, so the engage order reaches it.
            band.AiFrozen = true;
            Assert.True(c.EngageParty(band.Id).Ok);
            c.Step();
            var plan = c.PrepareBattle(20);
            // Nine of the player's (the hero and eight troops) fill nine slots and leave eleven of twenty to the band.
            Assert.Equal(9 + band.Troops.TotalHealthy, plan.Manifest.Combatants.Count);
            Assert.Equal((9, 11), (plan.PlayerSideAllowance, plan.EnemySideAllowance));
            Assert.Equal(9, plan.SuggestedInitial.Count);
            Assert.Equal(11, plan.EnemyInitial.Count);
            Assert.Contains(plan.Manifest.Combatants, x => x.HeroId == "hero.player" && plan.SuggestedInitial.Contains(x.Id));
            // Of the nine players' fighters, starting the first six leaves three in reserve.
            Assert.Equal(3, plan.Reserves(BattleSide.Attacker, plan.SuggestedInitial.Take(6)));
            Assert.Equal(EncounterPhase.Preparing, plan.Encounter.Phase);
            // The first battle attempt is numbered by adding "#1" to the encounter's id.
            Assert.Equal(plan.Encounter.Id + "#1", plan.Manifest.AttemptId);
            c.RecoverPlayerEncounter("test");
            Assert.Equal(EncounterPhase.Pending, c.PendingPlayerEncounter.Phase);
        }

        /// <summary>
        /// An attacker may leave the encounter. The band goes back to Active with a disengage time
        /// after the current minute, and a second leave finds no encounter.
        /// </summary>
        [Fact]
        public void AttackerMayLeaveAndBothSidesKeepApartAfterwards()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            c.LeaveSettlement();
            var band = Bandits(c, p.Position + new Vec2(6, 0), 3);
            band.AiFrozen = true;
            Assert.True(c.EngageParty(band.Id).Ok);
            for (int i = 0; i < 30 && c.PendingPlayerEncounter == null; i++) c.Step();
            Assert.Equal(BattleSide.Attacker, c.PendingPlayerEncounter.PlayerSide);
            Assert.True(c.ChooseLeave().Ok);
            Assert.Null(c.PendingPlayerEncounter);
            Assert.Equal(PartyState.Active, band.State);
            // DisengagedUntilMinute past the current minute keeps the two parties from meeting
            // again at once.
            Assert.True(band.DisengagedUntilMinute > c.State.Clock.Minute);
            Assert.Equal("There is no encounter.", c.ChooseLeave().Message);
        }

        [Fact]
        public void OrdersAreRefusedWithTheirReasons()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            // War with the southern kingdom closes Solmara to the player. Unreachable points,
            // unknown places and lords not at war with the player are each refused with their own
            // message.
            c.State.SetStance("clan.player", "kingdom.south", Stance.War);
            Assert.Equal("The gates of Solmara are closed to you.", c.GoToSettlement("town.solmara").Message);
            Assert.Equal("You can't travel there.", c.MoveTo(new Vec2(-5, 50)).Message);
            Assert.Equal("There is no such place.", c.GoToSettlement("town.nowhere").Message);
            var lord = c.State.Parties.First(x => x.Kind == PartyKind.Lord && x.ClanId == "clan.harrow");
            // The lord must be out of his settlement before the engage attempt, so the refusal
            // comes from the stance and not from the lord's location.
            c.LeaveSettlementInternal(lord);
            Assert.Equal("You are not at war with " + lord.Name + ".", c.EngageParty(lord.Id).Message);
            // Bandits keep out of towns; lords out of their enemies' towns; nobody but its bandits enters a hideout.
            var band = Bandits(c, p.Position, 5);
            var southLord = c.State.Parties.First(x => x.Kind == PartyKind.Lord && x.ClanId == "clan.solari");
            Assert.False(c.CanEnter(band, c.State.Settlements.Require("town.harrowgate")));
            Assert.True(c.CanEnter(band, c.State.Settlements.Require("hideout.blackfen")));
            Assert.False(c.CanEnter(southLord, c.State.Settlements.Require("town.harrowgate")));
            Assert.False(c.CanEnter(lord, c.State.Settlements.Require("hideout.blackfen")));
            // A captive player cannot give orders, including Stop.
            c.State.Player.Activity = PlayerActivity.Captive;
            Assert.Equal("You are a prisoner.", c.Stop().Message);
        }

        /// <summary>
        /// A Wait runs the clock and ends within six Steps, back at the settlement menu with time
        /// stopped. A move order cancels waiting in a settlement, and outside one WaitHere clears
        /// the path.
        /// </summary>
        [Fact]
        public void WaitingRunsTheClockUntilItEndsOrAnOrderComes()
        {
            var c = Fixture.Campaign();
            Assert.True(c.Wait(1).Ok);
            Assert.True(c.IsTimeFlowing);
            Assert.True(c.WaitingInSettlement);
            Assert.Equal(PlayerActivity.Waiting, c.State.Player.Activity);
            // Six Steps are enough for Wait(1) to run out.
            for (int i = 0; i < 6; i++) c.Step();
            Assert.Equal(PlayerActivity.InSettlement, c.State.Player.Activity);
            // The rest over, the player is back at the settlement's menu with time stopped.
            Assert.False(c.IsTimeFlowing);
            Assert.Contains(c.DrainEvents(), e => e.Kind == CampaignEventKind.ArrivedAtSettlement);
            Assert.True(c.WaitInSettlement().Ok);
            // Giving a move order ends the wait in the settlement and starts travel, so
            // WaitInSettlement is then refused.
            Assert.True(c.MoveTo(c.State.PlayerParty.Position + new Vec2(4, 4)).Ok);
            Assert.False(c.WaitingInSettlement);
            Assert.Equal(PlayerActivity.Travelling, c.State.Player.Activity);
            Assert.Equal("You are not in a settlement.", c.WaitInSettlement().Message);
            Assert.True(c.WaitHere().Ok);
            c.Step();
            Assert.Equal(PlayerActivity.Waiting, c.State.Player.Activity);
            // Waiting in the open leaves the party's order with no path.
            Assert.False(c.State.PlayerParty.Order.HasPath);
        }

        [Fact]
        public void SpeedFallsWithSizeAndWoundsAndRisesWithHorsesAndTheSetting()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            // Each change is compared with the one before it: more troops slow the party, wounds
            // slow it further, and the settings bonus scales the result.
            double baseSpeed = c.ComputeSpeed(p).Speed;
            p.Troops.Add("unit.north.recruit", 50);
            var big = c.ComputeSpeed(p);
            Assert.True(big.Speed < baseSpeed);
            Assert.Contains(big.Factors, f => f.Label == "Party size");
            // Wounding 30 of the recruits lowers the speed below the speed with all of them
            // healthy.
            p.Troops.Wound("unit.north.recruit", 30);
            Assert.True(c.ComputeSpeed(p).Speed < big.Speed);
            p.Troops.Add("unit.north.knight", 40);
            double mounted = c.ComputeSpeed(p).Speed;
            c.State.Settings.PlayerMapSpeedBonus = 0.5;
            // A PlayerMapSpeedBonus of 0.5 multiplies the speed by exactly 1.5, checked to six
            // decimal places.
            Assert.Equal(mounted * 1.5, c.ComputeSpeed(p).Speed, 6);
        }

        [Fact]
        public void AHeroRidingHisOwnHorseSpeedsTheParty()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            double onFoot = c.ComputeSpeed(p).Speed;
            // A riding skill of 300 and 100000 gold make sure both the purchase and the mounting
            // go through.
            c.State.PlayerHero.Skills["riding"] = 300;
            c.State.PlayerClan.Gold = 100000;
            var horse = c.MarketHorses("town.harrowgate").First(h => Campaign.BreedOf(h).Kind != HorseKind.Pack);
            Assert.True(c.BuyHorse(horse.Id).Ok);
            Assert.True(c.AssignMount("hero.player", horse.Id).Ok);
            var riding = c.ComputeSpeed(p);
            // The mounted hero's speed is the speed on foot times the herd's SpeedFactor, and the
            // breakdown shows a riders factor above 1.
            Assert.Equal(onFoot * c.Herd(p).SpeedFactor, riding.Speed, 6);
            Assert.Contains(riding.Factors, f => f.Label == "Riders and remounts" && f.Multiplier > 1);
        }

        [Fact]
        public void ThePlayerKnowsPartiesInSightAndForgetsOldSightings()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            c.LeaveSettlement();
            // At 30 units the band is out of sight, at 5 it is seen, and moved back to 30 it stays
            // known from the sighting.
            var band = Bandits(c, p.Position + new Vec2(30, 0), 2);
            band.AiFrozen = true;
            c.UpdateVisibility();
            Assert.False(c.IsKnownToPlayer(band));
            band.Position = p.Position + new Vec2(5, 0);
            c.UpdateVisibility();
            Assert.True(c.IsKnownToPlayer(band));
            band.Position = p.Position + new Vec2(30, 0);
            c.UpdateVisibility();
            Assert.True(c.IsKnownToPlayer(band));
            // Advancing the clock 25 hours makes the old sighting expire, so UpdateVisibility
            // forgets the band.
            c.State.Clock.Minute += 25 * 60;
            c.UpdateVisibility();
            Assert.False(c.IsKnownToPlayer(band));
        }

        [Fact]
        public void LordsAtWarFightWhenTheyMeetAndTheBeatenAreLeftAlone()
        {
            var c = Fixture.Campaign();
            // The first party of each clan is taken. Both leave their settlements and are put one
            // unit apart.
            Party north = c.State.Parties.First(p => p.ClanId == "clan.harrow"), south = c.State.Parties.First(p => p.ClanId == "clan.solari");
            c.LeaveSettlementInternal(north); c.LeaveSettlementInternal(south);
            south.Position = north.Position + new Vec2(1, 0);
            int before = north.Troops.TotalTroops + south.Troops.TotalTroops;
            for (int i = 0; i < 3; i++) c.Step();
            // Exactly one battle entry appears, linking both parties, and their combined troops
            // drop.
            var battle = Assert.Single(c.State.Log, l => l.Category == LogCategory.Battle);
            Assert.Contains(north.Id, battle.Links);
            Assert.Contains(south.Id, battle.Links);
            Assert.True(north.Troops.TotalTroops + south.Troops.TotalTroops < before);
            // For the rules' disengage hours nobody falls on the beaten party again.
            for (int i = 0; i < 12; i++) c.Step();
            Assert.Single(c.State.Log, l => l.Category == LogCategory.Battle);
        }

        [Fact]
        public void AiPartiesLeaveTheirTownsAndTheOutmatchedFlee()
        {
            var c = Fixture.Campaign();
            var lords = c.State.Parties.Where(x => x.Kind == PartyKind.Lord).ToList();
            var lord = lords[0];
            c.LeaveSettlementInternal(lord);
            // A small band is placed four units from a lord who has left town. Within six Steps it
            // is fleeing with that lord as its threat.
            var band = Bandits(c, lord.Position + new Vec2(4, 0), 1);
            double before = Vec2.Distance(lord.Position, band.Position);
            for (int i = 0; i < 6; i++) c.Step();
            Assert.Equal(OrderKind.Flee, band.Order.Kind);
            Assert.Equal(PartyKind.Lord, c.State.Parties.Get(band.Order.ThreatId).Kind);
            // The lord either moved away from the band or entered a settlement.
            Assert.True(Vec2.Distance(lord.Position, band.Position) > before || lord.State == PartyState.InSettlement);
            for (int i = 0; i < 6 * 24; i++) c.Step();
            // After 144 more Steps, at least one lord is out on the map or in a settlement other
            // than home.
            Assert.Contains(lords, x => x.State == PartyState.Active || x.CurrentSettlementId != x.HomeSettlementId);
        }

        [Fact]
        public void PathsGoRoundWaterAndStopAtClosedShores()
        {
            // The map has a water column at x = 4 in rows 0 to 2, an open row 3, a solid water row
            // 4, and an open row 5 that no path can reach.
            var world = new WorldDef { Rows = { "....w....", "....w....", "....w....", ".........", "wwwwwwwww", "........." }, CellSize = 1,
                Terrain = { new TerrainDef { Symbol = "w", Type = TerrainType.Water } } };
            var nav = new NavGrid(world);
            Vec2 a = new Vec2(1.5, 0.5), b = new Vec2(7.5, 0.5);
            var path = nav.FindPath(a, b);
            Assert.True(path.Success);
            Assert.Equal(b, path.Points.Last());
            // Points a and b are 6 apart in a straight line. The path must go down round the
            // column through row 3, so it is more than 8 long.
            Assert.True(path.Length > Vec2.Distance(a, b) + 2);
            Vec2 at = a;
            // Each leg of the path, starting from a, must have a clear line.
            foreach (var q in path.Points) { Assert.True(nav.LineClear(at, q)); at = q; }
            Assert.False(nav.SameComponent(a, new Vec2(1.5, 5.5)));
            Assert.False(nav.FindPath(a, new Vec2(1.5, 5.5)).Success);
            // Points off the grid are impassable, and a water cell reports the biome "water".
            Assert.False(nav.IsPassable(new Vec2(-1, 0)));
            Assert.Equal("water", nav.TerrainAt(new Vec2(4.5, 0.5)).Biome);
        }

        [Fact]
        public void GeneratedContinentIsJoinedAndRepeatsForItsSeed()
        {
            var content = Pack.Load();
            var realms = new List<RealmSpec> { ProceduralWorld.DefaultRealm("culture.north"), ProceduralWorld.DefaultRealm("culture.south") };
            // The same seed gives the same rows whether the default realms are passed or not, and
            // another seed gives different rows.
            var w = ProceduralWorld.Generate(42);
            Assert.Equal(w.Rows, ProceduralWorld.Generate(42, realms).Rows);
            Assert.NotEqual(w.Rows, ProceduralWorld.Generate(43).Rows);
            var nav = new NavGrid(w);
            var first = new Vec2(w.Locations[0].X, w.Locations[0].Y);
            // Every location can be reached from the first one.
            Assert.All(w.Locations, l => Assert.True(nav.SameComponent(first, new Vec2(l.X, l.Y)), l.Id));
            // The non-hideout locations appear in exactly the order that SettlementIds gives for
            // these realms.
            Assert.Equal(ProceduralWorld.SettlementIds(realms), w.Locations.Where(l => l.Type != SettlementType.Hideout).Select(l => l.Id).ToList());
            var sc = ProceduralWorld.CreateScenario(content, realms);
            Assert.All(sc.Clans.SelectMany(x => x.Settlements), id => Assert.Contains(w.Locations, l => l.Id == id));
            Assert.Contains(w.Locations, l => l.Type == SettlementType.Hideout && l.BanditClan == sc.Clans.Single(x => x.IsBandit).Id);
            Assert.True(ProceduralWorld.IsDefaultSet(realms));
            // Two realms sharing a culture are refused, and so is a single realm, since 2 to 6 are
            // required.
            Assert.Equal("Each realm needs its own culture.", ProceduralWorld.RealmsError(new List<RealmSpec> { realms[0], realms[0] }));
            Assert.Equal("Choose between 2 and 6 realms.", ProceduralWorld.RealmsError(realms.Take(1).ToList()));
        }

        [Fact]
        public void SurrenderingPlayerIsTakenByTheEnemyButAnAttackerMayNotSurrender()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            c.LeaveSettlement();
            var band = Bandits(c, p.Position + new Vec2(1, 0), 10);
            // Here the player attacks, so surrender is unavailable. Leaving ends the encounter
            // before the band starts its own.
            c.StartEncounter(p, band);
            Assert.Equal("Surrender is unavailable for this encounter.", c.ChooseSurrender().Error);
            Assert.True(c.ChooseLeave().Ok);
            var e = c.StartEncounter(band, p);
            // When attacked, the player can surrender. The encounter commits, the player becomes
            // the band's captive, the player party is disbanded and the report records the
            // capture.
            var r = c.ChooseSurrender();
            Assert.True(r.Success, r.Error);
            Assert.Equal(EncounterPhase.Committed, e.Phase);
            Assert.Null(c.PendingPlayerEncounter);
            Assert.Equal(PlayerActivity.Captive, c.State.Player.Activity);
            Assert.Equal(band.Id, c.State.Player.CaptorPartyId);
            Assert.Equal(PartyState.Disbanded, p.State);
            Assert.True(r.Report.PlayerCaptured);
        }

        [Fact]
        public void TalkAtAnEncounterOffersABribeToTheAttackedAndRefusesWhereNoBargainStands()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            c.LeaveSettlement();
            var band = Bandits(c, p.Position + new Vec2(1, 0), 10);
            // Attacked by the band, the player can talk, and the talk opens a bribe bargain tied
            // to this encounter.
            var e = c.StartEncounter(band, p);
            Assert.Equal("", c.EncounterTalkReason());
            var talk = c.StartEncounterTalk();
            Assert.Equal((BarterKind.Bribe, e.Id), (talk.Barter.Kind, talk.EncounterId));
            // Setting MustFight makes the talk reason start with "Ironman", and no talk can be
            // started.
            e.MustFight = true;
            Assert.StartsWith("Ironman", c.EncounterTalkReason());
            Assert.Null(c.StartEncounterTalk());
            // The attacker may only demand tribute, which a band sure of winning won't pay.
            var c2 = Fixture.Campaign();
            c2.LeaveSettlement();
            // The player attacks a band of 600 here, so the demand for tribute is refused.
            c2.StartEncounter(c2.State.PlayerParty, Bandits(c2, c2.State.PlayerParty.Position + new Vec2(1, 0), 600));
            Assert.Equal("They think they can beat you. They won't pay.", c2.EncounterTalkReason());
        }

        [Fact]
        public void OpeningPickMustBeOwnSideWithinTheAllowanceAndCancellingDropsThePlan()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            c.LeaveSettlement();
            var band = Bandits(c, p.Position + new Vec2(1, 0), 40);
            c.StartEncounter(p, band);
            // A budget of 4 leaves the player's side two opening slots. The suggested opening
            // passes validation with an empty reason.
            var plan = c.PrepareBattle(4);
            Assert.Equal("", c.ValidateInitialSelection(plan, plan.SuggestedInitial));
            var own = plan.Manifest.OnSide(plan.PlayerSide).Select(x => x.Id).ToList();
            Assert.Equal("Your opening fills 3 slots; your side has 2.", c.ValidateInitialSelection(plan, own.Take(3).ToList()));
            // Each opening list is checked by itself: too many slots, the same fighter twice, or
            // an enemy fighter each give their own message.
            Assert.Equal("A fighter is chosen twice.", c.ValidateInitialSelection(plan, new List<int> { own[0], own[0] }));
            Assert.Equal("Only fighters of your side can start the battle.", c.ValidateInitialSelection(plan, plan.EnemyInitial.Take(1).ToList()));
            // Cancelling returns the encounter to Pending and makes the old plan stale, though
            // auto-resolve still succeeds.
            c.CancelPreparation();
            Assert.Equal(EncounterPhase.Pending, c.PendingPlayerEncounter.Phase);
            Assert.Equal("This battle plan is out of date.", c.ValidateInitialSelection(plan, plan.SuggestedInitial));
            Assert.True(c.ChooseAutoResolve().Success);
        }
    }
}
