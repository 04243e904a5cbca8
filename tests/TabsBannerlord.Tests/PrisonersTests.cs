/*
 * Exercises prisoners, crime and town missions in the campaign: recruiting, releasing, ransoming,
 * moving and executing prisoners, named-hero custody, alleys and overseers, town visits, fines and
 * disguise, prison breaks, captivity, hideout assaults, scouts and rescued troops. Small helpers
 * advance one day, add a companion to the player's party, pick a clan's lord and park the player
 * idle on the map. Tests then set state directly and check both exact refusal strings and the
 * changes to gold, rosters, relations and hero state.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class PrisonersTests
    {
        const string Home = "town.harrowgate", Levy = "unit.south.recruit";

        /// <summary>
        /// Steps through one 1440-minute day, stopping at the first step that reaches or passes it.
        /// </summary>
        static void Day(Campaign c) { long end = c.State.Clock.Minute + 1440; while (c.State.Clock.Minute < end) c.Step(); }

        /// <summary>
        /// The companion goes both into the hero registry and into the player party's hero list;
        /// later tests watch it leave and rejoin that list.
        /// </summary>
        static Hero Companion(Campaign c)
        {
            var h = new Hero { Id = "hero.comp", Name = "Edda", ClanId = "clan.player", Occupation = HeroOccupation.Companion, PartyId = "party.player" };
            c.State.Heroes.Add(h);
            c.State.PlayerParty.Troops.Heroes.Add(h.Id);
            return h;
        }

        /// <summary>
        /// Takes the clan's first hero with the Lord occupation, and throws if there is none.
        /// </summary>
        static Hero Lord(Campaign c, string clanId) { return c.State.Heroes.First(h => h.ClanId == clanId && h.Occupation == HeroOccupation.Lord); }

        /// <summary>
        /// Leaves the player idle on the map at the given point, outside any settlement.
        /// </summary>
        static void OnMapAt(Campaign c, Vec2 at)
        {
            var p = c.State.PlayerParty;
            p.State = PartyState.Active; p.CurrentSettlementId = ""; p.Position = at;
            c.State.Player.Activity = PlayerActivity.Idle;
        }

        [Fact]
        public void PrisonersJoinOnceReady()
        {
            var c = Fixture.Campaign();
            var party = c.State.PlayerParty;
            party.Prisoners.Add(Levy, 6);
            // Fresh prisoners have no readiness yet, so even one is refused.
            Assert.Equal("They're not ready to join you yet.", c.PrisonerRecruitmentReason(Levy, 1));
            // A tier-1 levy takes 2 + 1 days: six healthy prisoners make two ready a day.
            Day(c);
            Assert.Equal(2, c.PrisonerReadyCount(party.Prisoners.Find(Levy)));
            // Recruiting two ready levies adds two troops, costs 4 morale, leaves four prisoners
            // and uses up the ready count.
            int troops = party.Troops.TotalTroops, morale = party.Morale;
            Assert.True(c.RecruitPrisoners(Levy, 2).Ok);
            Assert.Equal(troops + 2, party.Troops.TotalTroops);
            Assert.Equal(morale - 4, party.Morale);
            Assert.Equal(4, party.Prisoners.Find(Levy).Total);
            Assert.Equal(0, c.PrisonerReadyCount(party.Prisoners.Find(Levy)));
        }

        [Fact]
        public void RecruitingPrisonersIsRefusedToAFullPartyOrLowMorale()
        {
            var c = Fixture.Campaign();
            var party = c.State.PlayerParty;
            party.Prisoners.Add(Levy, 4);
            // Setting PrisonerRecruitment to 4 gets readiness out of the way, so the refusals
            // below come from wounds, room and morale.
            party.Prisoners.Find(Levy).PrisonerRecruitment = 4;
            party.Prisoners.Wound(Levy, 1);
            Assert.Equal("The wounded have to heal before they'll join.", c.PrisonerRecruitmentReason(Levy, 4));
            // Filling the party exactly to its size limit leaves no room; removing five frees it,
            // and at 31 morale recruiting even one would go below the 30 floor.
            party.Troops.Add("unit.north.recruit", c.PartySizeLimit(party) - party.Troops.TotalTroops);
            Assert.Equal("Not enough room in your party.", c.PrisonerRecruitmentReason(Levy, 1));
            party.Troops.Remove("unit.north.recruit", 5);
            party.Morale = 31;
            Assert.Equal("You can't drop below 30 morale.", c.PrisonerRecruitmentReason(Levy, 1));
            // A refused recruitment changes nothing: four prisoners remain.
            Assert.False(c.RecruitPrisoners(Levy, 1).Ok);
            Assert.Equal(4, party.Prisoners.Find(Levy).Total);
        }

        [Fact]
        public void PrisonersAreReleasedAndRansomedInAFriendlyTown()
        {
            var c = Fixture.Campaign();
            var party = c.State.PlayerParty; var town = c.State.Settlements.Get(Home);
            party.Prisoners.Add("unit.south.hoplite", 5);
            // Two of five hoplites are released for nothing, leaving three to ransom.
            Assert.True(c.ReleasePrisoners("unit.south.hoplite", 2).Ok);
            long gold = c.State.PlayerClan.Gold, market = town.Market.Gold;
            // Three tier-3 prisoners at 50 a tier.
            Assert.Equal(450, c.QuotePrisonerRansom("unit.south.hoplite", 3).Total);
            // Selling in Harrowgate moves the 450 from the town market's gold to the player clan
            // and empties the prisoner roster.
            Assert.True(c.SellPrisoners().Ok);
            Assert.Equal(gold + 450, c.State.PlayerClan.Gold);
            Assert.Equal(market - 450, town.Market.Gold);
            Assert.Equal(0, party.Prisoners.TotalTroops);
        }

        [Fact]
        public void RansomNeedsAFriendlyTownThatCanPay()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            c.State.PlayerParty.Prisoners.Add("unit.south.hoplite", 5);
            // A market holding 100 gold cannot meet the quote for five hoplites, so the ransom is
            // refused and all five stay.
            town.Market.Gold = 100;
            Assert.Equal("The town can't afford that. Offer fewer.", c.QuoteAllPrisonerRansom().Reason);
            Assert.False(c.RansomPrisoners("unit.south.hoplite", 5).Ok);
            Assert.Equal(5, c.State.PlayerParty.Prisoners.TotalTroops);
            // War with the north makes its town Harrowgate unfriendly, which blocks any ransom
            // there.
            c.State.SetStance("clan.player", "kingdom.north", Stance.War);
            Assert.Equal("Ransoms are arranged in friendly towns.", c.QuotePrisonerRansom("unit.south.hoplite", 1).Reason);
        }

        [Fact]
        public void ACapturedLordIsRansomedByTheirClan()
        {
            var c = Fixture.Campaign();
            var lord = Lord(c, "clan.solari"); var clan = c.State.Clans.Get("clan.solari");
            // Custody records agree, so ransoming moves 300 from the solari clan to the player,
            // frees the lord at town.solmara and empties the player's named prisoners.
            OutcomeCommitter.CaptureHero(c, lord, c.State.PlayerParty);
            Assert.Equal("", c.NamedCustodyIntegrityReason(lord.Id));
            long gold = c.State.PlayerClan.Gold, theirs = clan.Gold;
            Assert.True(c.RansomPrisonerHero(lord.Id).Ok);
            Assert.Equal(gold + 300, c.State.PlayerClan.Gold);
            Assert.Equal(theirs - 300, clan.Gold);
            Assert.Equal(HeroState.Active, lord.State);
            Assert.Equal("town.solmara", lord.SettlementId);
            Assert.Empty(c.State.PlayerParty.Prisoners.Heroes);
        }

        [Fact]
        public void NamedPrisonersNeedOneCustodianAndReleaseWinsRelation()
        {
            var c = Fixture.Campaign();
            var lord = Lord(c, "clan.solari");
            OutcomeCommitter.CaptureHero(c, lord, c.State.PlayerParty);
            // Listing the lord in Harrowgate's dungeon as well as the player party gives two
            // custodians, which blocks both actions and ransom quotes until the extra entry is
            // removed.
            c.State.Settlements.Get(Home).Prisoners.Heroes.Add(lord.Id);
            Assert.Equal("The prisoner has conflicting roster records.", c.NamedPrisonerActionReason(lord.Id, false));
            Assert.False(c.HeroRansomQuote(lord.Id, false).Ok);
            c.State.Settlements.Get(Home).Prisoners.Heroes.Remove(lord.Id);
            // The personality is read before release because the expected relation depends on it.
            var p = Campaign.PersonalityOf(lord);
            Assert.True(c.ReleasePrisonerHero(lord.Id, false).Ok);
            // Release earns 4, and 2 each for an honourable and a merciful nature.
            Assert.Equal(4 + (p.Honor > 0 ? 2 : 0) + (p.Mercy > 0 ? 2 : 0), c.ClanRelation("clan.player", "clan.solari"));
            // Once released, the hero is no longer a prisoner.
            Assert.Equal("That hero isn't a prisoner.", c.NamedPrisonerActionReason(lord.Id, false));
        }

        [Fact]
        public void PrisonersGoToYourDungeonWhereTheyMayBeExecuted()
        {
            var c = Fixture.Campaign();
            var castle = c.State.Settlements.Get("castle.greyhold"); var p = c.State.PlayerParty;
            // The player is made owner of greyhold and placed there, holding a captured lord and
            // 61 levies.
            castle.OwnerClanId = "clan.player"; p.Position = castle.Position; p.CurrentSettlementId = castle.Id;
            var lord = Lord(c, "clan.solari");
            OutcomeCommitter.CaptureHero(c, lord, p);
            p.Prisoners.Add(Levy, 61);
            // Sixty-one levies do not fit the dungeon, but three do.
            Assert.Equal("No room in this dungeon.", c.PrisonerTransferReason(Levy, 61, true));
            Assert.True(c.TransferPrisoners(Levy, 3, true).Ok);
            Assert.Equal(3, castle.Prisoners.TotalTroops);
            // Moving the lord into the dungeon sets his captor settlement; then the false-flag
            // execute check reports him as not held, while the true-flag execution kills him,
            // clears the dungeon's named prisoners and drops relation with clan.solari to -40.
            Assert.True(c.TransferPrisonerHero(lord.Id, true).Ok);
            Assert.Equal(castle.Id, lord.CaptorSettlementId);
            Assert.Equal("You're not holding that hero.", c.ExecuteReason(lord.Id, false));
            Assert.True(c.ExecutePrisoner(lord.Id, true).Ok);
            Assert.Equal(HeroState.Dead, lord.State);
            Assert.Empty(castle.Prisoners.Heroes);
            Assert.Equal(-40, c.ClanRelation("clan.player", "clan.solari"));
        }

        [Fact]
        public void AnExecutedRulerLeavesHisClanANewLeaderAndHisRealmAnElection()
        {
            var c = Fixture.Campaign();
            var clan = c.State.Clans.Require("clan.solari");
            var ruler = c.State.Heroes.Require(clan.LeaderHeroId);
            // Executing the captured southern ruler hands the clan to a living member and queues
            // an election for the southern realm.
            OutcomeCommitter.CaptureHero(c, ruler, c.State.PlayerParty);
            Assert.True(c.ExecutePrisoner(ruler.Id, false).Ok);
            Assert.Equal(HeroState.Dead, ruler.State);
            Assert.Contains(clan.LeaderHeroId, c.State.Heroes.Where(h => h.ClanId == clan.Id && h.State != HeroState.Dead).Select(h => h.Id));
            Assert.Contains("kingdom.south", c.State.Diplomacy.PendingElections);
        }

        [Fact]
        public void AnOverseerRunsAWonAlleyAndCollectsItsTakings()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            // The first alley of Harrowgate has a gang leader to fight; an overseer is refused
            // until the won mission makes the alley the player's.
            var alley = c.AlleysOf(town).First();
            var comp = Companion(c);
            var plan = c.PrepareAlleyFight(alley.Id);
            Assert.Contains(plan.Manifest.Combatants, x => x.Group == "visit.gangleader");
            Assert.Equal("That alley is not yours.", c.AssignOverseerReason(alley.Id, comp.Id));
            Assert.True(c.CompleteCrimeMission(plan.Encounter.Mission, new CrimeMissionResult { Success = true }).Ok);
            Assert.True(c.OwnsAlley(alley));
            // The overseer stays in the town and leaves the player's party; a day later the
            // alley's IncomeTotal equals the quoted daily income, and recall puts the companion
            // back in the party.
            Assert.True(c.AssignOverseer(alley.Id, comp.Id).Ok);
            Assert.Equal(Home, comp.SettlementId);
            Assert.DoesNotContain(comp.Id, c.State.PlayerParty.Troops.Heroes);
            long income = c.AlleyIncome(alley);
            Assert.True(income > 0);
            Day(c);
            Assert.Equal(income, alley.IncomeTotal);
            Assert.True(c.RecallOverseer(alley.Id).Ok);
            Assert.Contains(comp.Id, c.State.PlayerParty.Troops.Heroes);
        }

        [Fact]
        public void ATownVisitBringsTheCompanionsAndTheTownsPeople()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            // The companion gets a unit before planning, and the visit lists it as a follower
            // group.
            var comp = Companion(c); comp.UnitId = Levy;
            var plan = c.PrepareTownVisit();
            // A town visit carries no mission; its roster holds the companion, the town's lord and
            // a noble, exactly four guards, and puts every noble and townsperson on the defending
            // side.
            var groups = plan.Manifest.Combatants.Select(x => x.Group).ToList();
            Assert.Equal(EncounterKind.TownVisit, plan.Encounter.Kind);
            Assert.Equal("", plan.Encounter.Mission);
            Assert.Contains("visit.follower:" + comp.Id, groups);
            Assert.Contains("visit.lord:" + Lord(c, "clan.harrow").Id, groups);
            Assert.Contains("visit.noble:" + c.State.Heroes.First(h => h.Name == "Rowena Harrow").Id, groups);
            Assert.Equal(4, groups.Count(g => g == "visit.guard"));
            Assert.All(plan.Manifest.Combatants.Where(x => x.Group.StartsWith("visit.noble") || x.Group == "visit.folk"), x => Assert.Equal(BattleSide.Defender, x.Side));
            // Role names come from the group prefix and, for the lord, the town's name.
            Assert.Equal("Guard", Campaign.TownRoleName("visit.guard", town));
            Assert.Equal("Lord of Harrowgate", Campaign.TownRoleName("visit.lord", town));
        }

        [Fact]
        public void AFineClearsTheRecord()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            // A crime rating of 35 with the north makes the player Wanted there with a 700 fine;
            // paying clears the tier, and with nothing owed a second payment is refused.
            c.AddCrime("kingdom.north", 35, "a brawl", Home);
            Assert.Equal(CrimeTier.Wanted, c.CrimeTierWith(town));
            Assert.Equal(700, c.CrimeFine("kingdom.north", false));
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.PayCrimeFine(town).Ok);
            Assert.Equal(gold - 700, c.State.PlayerClan.Gold);
            Assert.Equal(CrimeTier.None, c.CrimeTierWith(town));
            Assert.Equal("You owe them nothing.", c.PayCrimeFineReason(town));
            // Adding 70 more makes the player an outlaw there, whom no fine clears.
            c.AddCrime("kingdom.north", 70, "murder", Home);
            Assert.Equal("They take no fine from an outlaw.", c.PayCrimeFineReason(town));
        }

        [Fact]
        public void AWantedPlayerIsTurnedOutAndMaySneakBackInDisguise()
        {
            // Each of eight seeds gets a fresh campaign, and the outcome set must end with both a
            // success and a failure, so the seeds have to split.
            var outcomes = new HashSet<bool>();
            for (ulong seed = 1; seed <= 8; seed++)
            {
                var c = Fixture.Campaign(seed);
                var town = c.State.Settlements.Get(Home);
                c.AddCrime("kingdom.north", 35, "a brawl", Home);
                // One step after the crime the player is put out of the town, which becomes the
                // crime gate; a sneak attempt clears that gate either way.
                c.Step();
                Assert.Null(c.CurrentSettlement());
                Assert.Equal(town, c.CrimeGate());
                double rating = c.CrimeRating("kingdom.north");
                var result = c.SneakIn();
                outcomes.Add(result.Ok);
                Assert.Null(c.CrimeGate());
                // A caught sneak adds 5 to the crime rating; a successful one puts the player in
                // disguise, which blocks some actions, and the next step enters the town.
                if (!result.Ok) { Assert.Equal(rating + 5, c.CrimeRating("kingdom.north")); continue; }
                Assert.Equal("Not while you're in disguise.", c.DisguiseBlockReason());
                c.Step();
                Assert.Equal(town, c.CurrentSettlement());
            }
            Assert.Equal(2, outcomes.Count);
        }

        [Fact]
        public void AFailedPrisonBreakPutsThePlayerInTheCells()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            var lord = Lord(c, "clan.solari");
            // The lord is held by harrow's party, not the town, so a break is refused until
            // custody is moved into Harrowgate's dungeon by hand.
            OutcomeCommitter.CaptureHero(c, lord, c.State.Parties.First(p => p.LeaderHeroId == Lord(c, "clan.harrow").Id));
            Assert.Equal("That prisoner isn't held here.", c.PrisonBreakReason(lord.Id));
            c.State.Parties.Get(lord.CaptorPartyId).Prisoners.Heroes.Remove(lord.Id);
            lord.CaptorPartyId = ""; lord.CaptorSettlementId = Home; town.Prisoners.Heroes.Add(lord.Id);
            Assert.Equal("", c.PrisonBreakReason(lord.Id));
            var plan = c.PreparePrisonBreak(lord.Id);
            // A failed break, with two guards downed and the hero down, sets the north's crime
            // rating to 18, makes the player a captive in Harrowgate with consistent custody,
            // disbands the party and fails the free-player check.
            var result = c.CompleteCrimeMission(plan.Encounter.Mission, new CrimeMissionResult { GuardsDowned = 2, HeroDown = true });
            Assert.False(result.Ok);
            Assert.Equal(18, c.CrimeRating("kingdom.north"));
            Assert.Equal(PlayerActivity.Captive, c.State.Player.Activity);
            Assert.Equal(Home, c.State.PlayerHero.CaptorSettlementId);
            Assert.Equal("", c.NamedCustodyIntegrityReason("hero.player"));
            Assert.Equal(PartyState.Disbanded, c.State.PlayerParty.State);
            Assert.False(c.RequireFree().Ok);
        }

        [Fact]
        public void ACaptivePlayerWalksFreeByTheCaptorsLimit()
        {
            var c = Fixture.Campaign();
            // The captor is the Blackfen guard party, and the grain the player carried moves to
            // its cargo.
            var gang = c.State.Parties.Get(c.Hideout("hideout.blackfen").GuardPartyId);
            c.State.PlayerParty.Cargo["good.grain"] = 4;
            OutcomeCommitter.CaptureHero(c, c.State.PlayerHero, gang);
            Assert.Equal(4, gang.Cargo["good.grain"]);
            // Captivity under bandits is capped by the rules' limit; stepping up to one day more
            // than that frees the player, whose hero and party are active again at the gang's
            // position with the player back in the roster.
            Assert.Equal(c.Rules.BanditMaxCaptivityDays, c.State.Player.CaptivityMaxDays);
            for (int i = 0; i <= c.Rules.BanditMaxCaptivityDays && c.State.Player.Activity == PlayerActivity.Captive; i++) Day(c);
            Assert.NotEqual(PlayerActivity.Captive, c.State.Player.Activity);
            Assert.Equal(HeroState.Active, c.State.PlayerHero.State);
            Assert.Equal(PartyState.Active, c.State.PlayerParty.State);
            Assert.Contains("hero.player", c.State.PlayerParty.Troops.Heroes);
            Assert.Equal(gang.Position, c.State.PlayerParty.Position);
        }

        [Fact]
        public void AHideoutIsFoundAndAssaulted()
        {
            var c = Fixture.Campaign();
            var camp = c.State.Settlements.Get("hideout.blackfen");
            // An unfound camp cannot be assaulted; parking one unit away and stepping six at a
            // time, for at most 48 rounds, lets the camp be found.
            Assert.Equal("You haven't found that camp.", c.HideoutAssaultReason(camp.Id));
            OnMapAt(c, camp.Position + new Vec2(1, 0));
            for (int i = 0; i < 48 && !c.HideoutKnown(camp); i++) for (int s = 0; s < 6; s++) c.Step();
            Assert.True(c.HideoutKnown(camp));
            Assert.Equal(camp, c.HideoutHere());
            // The suggested squad passes its own check, and starting the assault opens a raid
            // encounter that blocks a second assault.
            c.SuggestHideoutSquad(out var troops, out var heroes);
            Assert.Equal("", c.HideoutSquadReason(troops, heroes));
            Assert.True(c.StartHideoutAssault(camp.Id, troops, heroes).Ok);
            var enc = c.State.Encounters.Single(e => e.Kind == EncounterKind.HideoutRaid);
            Assert.Equal(PlayerActivity.InEncounter, c.State.Player.Activity);
            Assert.Equal("The gang of Blackfen is already fighting.", c.HideoutAssaultReason(camp.Id));
            // The raid is completed as won, and the test itself resets the player to idle with no
            // pending encounter before choosing the chief's fate.
            c.CompleteHideoutRaid(enc, null, new BattleReport { EncounterId = enc.Id, PlayerWon = true });
            c.State.Player.Activity = PlayerActivity.Idle; c.State.Player.PendingEncounterId = "";
            Assert.Equal(camp.Id, c.HideoutChiefPending);
            long gold = c.State.PlayerClan.Gold;
            // Releasing the chief abandons the camp and pays at least 250; a new gang is scheduled
            // 28 to 42 days ahead.
            Assert.True(c.ChooseHideoutOption(camp.Id, "release").Ok);
            Assert.False(camp.HideoutActive);
            Assert.True(c.State.PlayerClan.Gold >= gold + 250);
            Assert.Equal(camp.Name + " is abandoned. A new gang will move in before long.", c.HideoutAssaultReason(camp.Id));
            var rec = c.Hideout(camp.Id);
            Assert.InRange(rec.ResettleDay, c.State.Clock.Day + 28, c.State.Clock.Day + 42);
            // Pulling resettlement to tomorrow lets one day show the camp active again with a
            // guard party of at least 12 combatants.
            rec.ResettleDay = c.State.Clock.Day + 1;
            Day(c);
            Assert.True(camp.HideoutActive);
            Assert.True(c.PartyCombatants(c.State.Parties.Get(rec.GuardPartyId)) >= 12);
        }

        [Fact]
        public void AHideoutRaidFieldsTheSquadAndTheDuelThePlayerAlone()
        {
            var c = Fixture.Campaign();
            // The first hideout record is marked found so no search is needed.
            c.State.Hideouts.Records[0].Found = true;
            var camp = c.State.Settlements.Get("hideout.blackfen");
            OnMapAt(c, camp.Position);
            c.State.PlayerParty.Troops.Add("unit.north.footman", 10);
            // Sending two footmen and the player puts three on the attacking side; after the won
            // raid, the duel option leaves only the player attacking.
            Assert.True(c.StartHideoutAssault(camp.Id, new Dictionary<string, int> { ["unit.north.footman"] = 2 }, new List<string> { "hero.player" }).Ok);
            var raid = c.PrepareBattle(null);
            Assert.Equal(3, raid.Manifest.OnSide(BattleSide.Attacker).Count());
            c.CompleteHideoutRaid(raid.Encounter, null, new BattleReport { EncounterId = raid.Encounter.Id, PlayerWon = true });
            c.State.Player.Activity = PlayerActivity.Idle; c.State.Player.PendingEncounterId = "";
            Assert.True(c.ChooseHideoutOption(camp.Id, "duel").Ok);
            Assert.Equal("hero.player", c.PrepareBattle(null).Manifest.OnSide(BattleSide.Attacker).Single().HeroId);
        }

        [Fact]
        public void AHideoutSquadIsHeldToItsLimitAndThePartyFit()
        {
            var c = Fixture.Campaign();
            c.State.Hideouts.Records[0].Found = true;
            var camp = c.State.Settlements.Get("hideout.blackfen");
            OnMapAt(c, camp.Position + new Vec2(5, 0));
            // Five units off the camp the player must travel first; the squad checks refuse nine
            // recruits over the limit of 8, archers the party lacks, and a player hero at 0.2
            // health.
            Assert.Equal("Travel to Blackfen first.", c.HideoutAssaultReason(camp.Id));
            c.State.PlayerParty.Troops.Add("unit.north.recruit", 30);
            Assert.Equal("At most 8 can go in (clan tier and Tactics raise this).", c.HideoutSquadReason(new Dictionary<string, int> { ["unit.north.recruit"] = 9 }, null));
            Assert.Equal("You do not have 3 healthy Northern Archer.", c.HideoutSquadReason(new Dictionary<string, int> { ["unit.north.archer"] = 3 }, null));
            c.State.PlayerHero.Health = 0.2;
            Assert.Equal("Player is too hurt to fight.", c.HideoutSquadReason(null, new List<string> { "hero.player" }));
        }

        [Fact]
        public void AScoutReportsBackFromTheTarget()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            // Hiring the first offer for Solmara takes its price; that offer cannot be hired
            // again, and no second scout may go to the same target.
            var offer = c.ScoutOffers(town).First();
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.HireScout(offer.Index, "town.solmara").Ok);
            Assert.Equal(gold - offer.Price, c.State.PlayerClan.Gold);
            Assert.Equal("That scout has already been hired.", c.ScoutHireReason(offer.Index, "castle.caldera"));
            Assert.Equal("A scout is already on the way to Solmara.", c.ScoutHireReason(c.ScoutOffers(town).First().Index, "town.solmara"));
            var mission = c.ScoutMissions.Single();
            while (c.State.Clock.Minute < mission.ReturnMinute + 60) c.Step();
            var report = c.ScoutReport("town.solmara");
            Assert.NotNull(report);
            Assert.Empty(c.ScoutMissions);
            Assert.True(report.DefendersHigh > 0);
            Assert.Contains(c.DrainEvents(), e => e.Text.StartsWith(offer.Name + " is back from Solmara"));
        }

        [Fact]
        public void RescuedTroopsJoinHealthyFirstWhileTheOfferStands()
        {
            var c = Fixture.Campaign();
            // The report becomes the player's latest, unseen and committed, with the rescue at the
            // current minute and position; two healthy and two wounded footmen are on offer.
            var report = new BattleReport { EncounterId = "enc.1", PlayerWon = true, RescueMinute = c.State.Clock.Minute, RescuePosition = c.State.PlayerParty.Position };
            report.RescuedTroops.Add("unit.north.footman", 2, 2);
            c.State.Player.LastReport = report; c.State.Player.LastReportSeen = false; c.State.CommittedEncounters.Add("enc.1");
            c.State.PlayerParty.State = PartyState.Active;
            // Asking for three takes the two healthy first and then one wounded, leaving one
            // wounded in the offer.
            Assert.True(c.RecruitRescuedTroops("enc.1", "unit.north.footman", 3).Ok);
            var joined = c.State.PlayerParty.Troops.Find("unit.north.footman");
            Assert.Equal((2, 1), (joined.Healthy, joined.Wounded));
            Assert.Equal((0, 1), (report.RescuedTroops.Find("unit.north.footman").Healthy, report.RescuedTroops.Find("unit.north.footman").Wounded));
            // One step later the offer has lapsed.
            c.Step();
            Assert.Equal("The rescued troops have moved on.", c.RescuedTroopReleaseReason("enc.1", "unit.north.footman", 1));
        }
    }
}
