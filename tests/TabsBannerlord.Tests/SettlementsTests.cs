/*
 * Tests settlement management on the fixture campaign: garrison recruiting, training and
 * promotion, building projects and their queue, tax policies, hardship, governors, garrison
 * parties, and troop upgrades in the player's party. Most tests use Holder to give town.harrowgate
 * to the player clan with 20000 gold. They then set options through Campaign commands that return
 * a result with Ok and Message, advance whole days with Days, and check garrison counts,
 * management state and the ledger. Refusals are checked through the matching Reason methods, which
 * return the sentence explaining why.
 */
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class SettlementsTests
    {
        /// <summary>The player holds Harrowgate, where their party stands, with a full treasury.</summary>
        static Campaign Holder(out Settlement town)
        {
            var c = Fixture.Campaign();
            town = c.State.Settlements.Require("town.harrowgate");
            // Only ownership and gold change here. The garrison and project commands in these
            // tests take no settlement argument, yet their effects land on this town.
            town.OwnerClanId = "clan.player";
            c.State.PlayerClan.Gold = 20000;
            return c;
        }

        /// <summary>What a clan's holdings brought in taxes less garrison wages and promotions and its lords' recruits, as the ledger has it.</summary>
        internal static long Upkeep(Campaign c, string clanId)
        {
            // Because && binds tighter than ||, each account test is paired only with its own
            // reason check. Tax entries count regardless of reason. The sum keeps each entry's
            // sign as the ledger stored it.
            return c.State.Ledger.Where(l => l.ClanId == clanId && (l.Account == LedgerAccount.Tax || l.Account == LedgerAccount.Wages && l.Reason.StartsWith("Garrison of")
                || l.Account == LedgerAccount.Recruitment && (l.Reason.Contains("promotions in the garrison") || l.Reason.StartsWith("Recruited ")))).Sum(l => l.Amount);
        }

        /// <summary>
        /// Days treats one day as 144 campaign steps.
        /// </summary>
        static void Days(Campaign c, int days) { for (int i = 0; i < days * 144; i++) c.Step(); }

        [Fact]
        public void AGarrisonRecruitsToItsTargetAndAQueuedProjectIsBuilt()
        {
            var c = Holder(out var town);
            Assert.True(c.SetGarrisonTarget(50).Ok);
            Assert.True(c.SetGarrisonTraining(true).Ok);
            // With AI garrison improvement off, the castle's garrison XP stays at zero. The
            // footman XP of 100 after one day therefore comes only from training in the player's
            // town.
            c.State.Settings.AiGarrisonsImprove = false;
            Assert.True(c.SetGarrisonAutoRecruit(true).Ok);
            Assert.True(c.QueueSettlementProject("project.watchtower").Ok);
            Assert.Equal(1, c.PlannedProjectLevel(town, "project.watchtower"));
            long gold = c.State.PlayerClan.Gold;
            Days(c, 1);
            // After one day the garrison has grown to 34 toward its target of 50, and the
            // watchtower has moved from the queue into construction. By day five the tower is
            // level one and the garrison is full. A further day adds no troops, and the ledger
            // holds a construction entry equal to minus the queued cost.
            Assert.Equal(34, town.Garrison.TotalTroops);
            Assert.Equal(100, town.Garrison.Find("unit.north.footman").Xp);
            Assert.Equal(0, c.State.Settlements.Require("castle.greyhold").Garrison.Stacks.Sum(st => st.Xp));
            Assert.Equal("project.watchtower", town.Management.ProjectId);
            Assert.Empty(town.Management.ProjectQueue);
            Days(c, 4);
            Assert.Equal(1, c.ProjectLevel(town, "project.watchtower"));
            Assert.Equal("", town.Management.ProjectId);
            Assert.Equal(50, town.Garrison.TotalTroops);
            Days(c, 1);
            Assert.Equal(50, town.Garrison.TotalTroops);
            Assert.True(c.State.Ledger.Any(l => l.Account == LedgerAccount.Construction && l.Amount == -c.QueuedProjectCost(town, "project.watchtower")));
            Assert.True(c.State.Ledger.Any(l => l.Account == LedgerAccount.Tax && l.Amount > 0));
        }

        [Fact]
        public void TheWageLimitStopsRecruitingAndAPoorTreasuryKeepsTheQueueWaiting()
        {
            var c = Holder(out var town);
            long wages = (long)c.GarrisonDailyWages(town);
            // A wage limit equal to the current daily wages is refused, while 100 is accepted.
            Assert.False(c.SetGarrisonWageLimit(wages).Ok);
            Assert.True(c.SetGarrisonWageLimit(100).Ok);
            c.SetGarrisonAutoRecruit(true);
            c.QueueSettlementProject("project.walls");
            // With only 500 gold the queued walls cannot start: no project is under way, the queue
            // still holds its one entry and QueueWaitingDay is set. Three more days of recruiting
            // still leave daily wages within the limit.
            c.State.PlayerClan.Gold = 500;
            Days(c, 1);
            // 90 a day in wages: a recruit costs 1 more, so ten fit under the limit, four come a day.
            Assert.Equal(34, town.Garrison.TotalTroops);
            Assert.Equal("", town.Management.ProjectId);
            Assert.True(town.Management.QueueWaitingDay >= 0);
            Assert.Single(town.Management.ProjectQueue);
            Days(c, 3);
            Assert.True(c.GarrisonDailyWages(town) <= 100);
        }

        [Fact]
        public void ProjectsAndOrdersAreRefusedWhereThePlayerCannotManage()
        {
            var c = Fixture.Campaign();
            // Without Holder the player's party stands in a town the player does not own, so
            // garrison orders are refused.
            Assert.EndsWith("isn't yours to manage.", c.GarrisonOrdersReason());
            Assert.False(c.SetGarrisonTarget(20).Ok);
            var d = Holder(out var town);
            // Starting a project directly needs materials in party cargo. Eight timber and three
            // tools start the watchtower and are used up entirely, leaving the cargo empty.
            Assert.StartsWith("You need 8 timber", d.ProjectStartReason("project.watchtower"));
            d.State.PlayerParty.Cargo["good.timber"] = 8; d.State.PlayerParty.Cargo["good.tools"] = 3;
            Assert.True(d.StartSettlementProject("project.watchtower").Ok);
            Assert.Empty(d.State.PlayerParty.Cargo);
            // While one project is under way another cannot start. Once the watchtower's planned
            // levels reach its maximum, a further queue entry is refused. Cancelling the build
            // under way leaves a planned level of two.
            Assert.Equal("Something is already being built.", d.ProjectStartReason("project.granary"));
            d.QueueSettlementProject("project.watchtower");
            d.QueueSettlementProject("project.watchtower");
            Assert.Equal("Watchtower can't be built any higher.", d.QueueProjectReason("project.watchtower"));
            Assert.True(d.CancelSettlementProject().Ok);
            Assert.Equal(2, d.PlannedProjectLevel(town, "project.watchtower"));
        }

        [Fact]
        public void TheQueueHoldsThreeProjectsAndTheTaxPoliciesMoveTaxesByAQuarter()
        {
            var c = Holder(out var town);
            // The queue accepts three projects and refuses a fourth. Levy multiplies the daily tax
            // by 1.25 and Relief by 0.75, compared to six decimal places.
            foreach (string id in new[] { "project.granary", "project.watchtower", "project.walls" }) Assert.True(c.QueueSettlementProject(id).Ok);
            Assert.Equal("The queue is full.", c.QueueProjectReason("project.granary"));
            double tax = c.SettlementDailyTax(town);
            Assert.True(c.SetSettlementPolicy(TaxPolicy.Levy).Ok);
            Assert.Equal(tax * 1.25, c.SettlementDailyTax(town), 6);
            Assert.True(c.SetSettlementPolicy(TaxPolicy.Relief).Ok);
            Assert.Equal(tax * 0.75, c.SettlementDailyTax(town), 6);
        }

        [Fact]
        public void ALevyBuildsHardshipAndAPaidGovernorSpendsTheReliefBudget()
        {
            var c = Holder(out var town);
            // A companion is added to the player's clan and to the party's heroes so it can be
            // made governor. Assigning it takes it out of the party, and recalling it puts it
            // back.
            var comp = new Hero { Id = "hero.comp", Name = "Bryn", ClanId = "clan.player", Occupation = HeroOccupation.Companion, UnitId = c.State.PlayerHero.UnitId, PartyId = "party.player" };
            c.State.Heroes.Add(comp); c.State.PlayerParty.Troops.Heroes.Add(comp.Id);
            Assert.True(c.SetSettlementPolicy(TaxPolicy.Levy).Ok);
            // Choosing the policy already in force is refused with its own message.
            Assert.Equal("That is already the policy.", c.SettlementPolicyReason(TaxPolicy.Levy));
            Days(c, 3);
            // Three days under Levy push hardship above five and the hardship tax factor below
            // one.
            Assert.True(town.Management.Hardship > 5);
            Assert.True(c.HardshipTaxFactor(town) < 1);
            Assert.True(c.AssignGovernor(comp.Id).Ok);
            Assert.DoesNotContain(comp.Id, c.State.PlayerParty.Troops.Heroes);
            // GovernorActive reads false right after assignment. It reads true once a budget of
            // 400 is set and a day has passed, and spending is recorded for that day.
            Assert.False(c.GovernorActive(town));
            Assert.True(c.SetGovernorBudget(400).Ok);
            Days(c, 1);
            Assert.True(c.GovernorActive(town));
            Assert.True(town.Management.GovernorSpentToday > 0);
            Assert.Equal(town, c.GovernorAssignedSettlement(comp.Id));
            Assert.True(c.RecallGovernor().Ok);
            Assert.Null(c.SettlementGovernor(town));
            Assert.Contains(comp.Id, c.State.PlayerParty.Troops.Heroes);
        }

        [Fact]
        public void GuardsRideOutTakeOrdersAndTransfersJoinTheirNewGarrison()
        {
            var c = Holder(out var town);
            c.State.Settlements.Require("village.ashford").OwnerClanId = "clan.player";
            var castle = c.State.Settlements.Require("castle.greyhold");
            castle.OwnerClanId = "clan.player";
            // Forming guards moves ten troops into a party of two stacks and leaves the garrison
            // at 20, so it held 30. Guard orders accept the player-owned village but refuse
            // town.solmara.
            Assert.True(c.FormGarrisonGuards(10).Ok);
            var (record, guards) = c.GarrisonPartiesFrom(town).Single();
            Assert.Equal(10, guards.Troops.TotalTroops);
            Assert.Equal(2, guards.Troops.Stacks.Count);
            Assert.Equal(20, town.Garrison.TotalTroops);
            Assert.StartsWith("They guard places", c.GarrisonPartyOrderReason(record.Id, GarrisonPartyOrder.Guard, "town.solmara"));
            Assert.True(c.SetGarrisonPartyOrder(record.Id, GarrisonPartyOrder.Guard, "village.ashford").Ok);
            Assert.Equal("guarding " + c.State.Settlements.Require("village.ashford").Name, c.DescribeGarrisonParty(record));
            Assert.True(c.SetGarrisonPartyOrder(record.Id, GarrisonPartyOrder.Return, "").Ok);
            Assert.True(c.SendGarrisonTroops(castle.Id, "unit.north.archer", 5).Ok);
            Assert.Equal(5, c.GarrisonIncoming(castle));
            // The transfer party is moved onto the castle by hand so that it arrives within the
            // day. The town's 25 is 30 minus 10 guards minus 5 archers sent, plus the 10 guards
            // that returned. Afterwards no garrison parties remain.
            c.GarrisonPartiesOf("clan.player").Single(x => x.Item1.Role == GarrisonPartyRole.Transfer).Item2.Position = castle.Position;
            int before = castle.Garrison.TotalTroops;
            Days(c, 1);
            Assert.Equal(25, town.Garrison.TotalTroops);
            Assert.Equal(before + 5, castle.Garrison.TotalTroops);
            Assert.Empty(c.GarrisonPartiesOf("clan.player"));
        }

        [Fact]
        public void ThePlayerUpgradesAndReleasesTroopsFromTheStacksExperience()
        {
            var c = Fixture.Campaign();
            var troops = c.State.PlayerParty.Troops;
            troops.Stacks.Clear();
            troops.Add("unit.north.recruit", 3, 1, 250);
            long gold = c.State.PlayerClan.Gold, price = c.UpgradePrice(c.State.PlayerParty, 40);
            // Upgrading two recruits takes 100 XP each from the stack, so 250 falls to 50, and the
            // clan pays the quoted price twice. Releasing one recruit then leaves one healthy and
            // none wounded.
            Assert.True(c.UpgradeTroops("unit.north.recruit", "unit.north.footman", 2).Ok);
            Assert.Equal(2, troops.Healthy("unit.north.footman"));
            Assert.Equal(50, troops.Find("unit.north.recruit").Xp);
            Assert.Equal(gold - 2 * price, c.State.PlayerClan.Gold);
            Assert.True(c.ReleaseTroops("unit.north.recruit", 1).Ok);
            Assert.Equal((1, 0), (troops.Healthy("unit.north.recruit"), troops.Find("unit.north.recruit").Wounded));
        }

        [Fact]
        public void AGarrisonPromotesByItsChosenPathWithinItsTierCap()
        {
            var c = Holder(out var town);
            c.State.Settings.AiGarrisonsImprove = false;
            town.Garrison.Stacks.Clear();
            // The 400 XP buys four promotions at 100 each along the chosen footman path: one
            // recruit is left and the footmen grow from 2 to 6. Footmen have no promotion under
            // tier cap 3, so no knights appear despite their 1200 XP.
            town.Garrison.Add("unit.north.recruit", 5, 0, 400);
            town.Garrison.Add("unit.north.footman", 2, 0, 1200);
            Assert.True(c.SetGarrisonAutoUpgrade(true).Ok);
            Assert.True(c.SetGarrisonTierCap(3).Ok);
            Assert.Equal("unit.north.archer", c.GarrisonPromotion(town, "unit.north.recruit").To);
            Assert.True(c.SetGarrisonUpgradePath("unit.north.recruit", "unit.north.footman").Ok);
            Assert.Null(c.GarrisonPromotion(town, "unit.north.footman"));
            Days(c, 1);
            Assert.Equal((1, 6, 0), (town.Garrison.Healthy("unit.north.recruit"), town.Garrison.Healthy("unit.north.footman"), town.Garrison.Healthy("unit.north.knight")));
            Assert.Equal(0, town.Garrison.Find("unit.north.recruit").Xp);
        }

        [Fact]
        public void UpgradesAndPromotionOrdersAreRefusedPastTheirLimits()
        {
            var c = Holder(out var town);
            c.State.PlayerParty.Troops.Add("unit.north.recruit", 2, 0, 150);
            // A knight is not a valid upgrade from a recruit. Two archers need 200 XP against 150,
            // hence 50 more. Releasing more troops than the stack holds, a tier cap of 7, and a
            // recruit-to-knight path are all refused. A captive player is refused upgrades.
            Assert.False(c.UpgradeTroops("unit.north.recruit", "unit.north.knight", 1).Ok);
            Assert.Equal("Needs 50 more XP.", c.UpgradeTroops("unit.north.recruit", "unit.north.archer", 2).Message);
            Assert.False(c.ReleaseTroops("unit.north.recruit", c.State.PlayerParty.Troops.Find("unit.north.recruit").Total + 1).Ok);
            Assert.False(c.SetGarrisonTierCap(7).Ok);
            Assert.False(c.SetGarrisonUpgradePath("unit.north.recruit", "unit.north.knight").Ok);
            c.State.Player.Activity = PlayerActivity.Captive;
            Assert.Equal("You are a prisoner.", c.UpgradeTroops("unit.north.recruit", "unit.north.archer", 1).Message);
        }
    }
}
