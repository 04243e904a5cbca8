/*
 * Tests the campaign's armies: companion warbands launched from the player's party, the player's
 * clan army with its cohesion, warbands called from the player's kingdom for influence, realm
 * armies that lords form on their own, and party size limits. Each test builds a fresh campaign
 * from Fixture.Campaign, then shapes it with helpers. Companion and Warband create and launch
 * companion warbands, Lord finds a lord's party, and Vassal swears the player's clan to the north.
 * Time moves only through Step, which Hours repeats until a number of in-game hours has passed.
 * The tests then check the results of the calls, the exact reason strings for refusals, and the
 * clan, party and ledger state.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class ArmiesTests
    {
        const string Recruit = "unit.north.recruit";

        /// <summary>
        /// Steps until the clock reaches or passes the target minute, so it may overshoot by part
        /// of a step; at minute 480, Hours(c, 2) stops at the first step that reaches 600. It
        /// relies on each Step advancing Clock.Minute.
        /// </summary>
        static void Hours(Campaign c, int n) { long end = c.State.Clock.Minute + 60 * n; while (c.State.Clock.Minute < end) c.Step(); }

        /// <summary>A companion riding with the player, and ten more recruits to give them.</summary>
        static Hero Companion(Campaign c, string id)
        {
            // The hero belongs to the player's clan and is placed in the player's party, which
            // LaunchMilitaryParty expects of a captain.
            var h = new Hero { Id = id, Name = "Edda " + id, ClanId = "clan.player", Occupation = HeroOccupation.Companion, PartyId = "party.player" };
            c.State.Heroes.Add(h);
            c.State.PlayerParty.Troops.Heroes.Add(h.Id);
            // These ten recruits become the warband's troops when Warband launches it, so they are
            // not meant as extra soldiers for the player.
            c.State.PlayerParty.Troops.Add(Recruit, 10);
            return h;
        }

        /// <summary>A companion's warband launched from the player's town; returns its record.</summary>
        static MilitaryPartyState Warband(Campaign c, string heroId)
        {
            Companion(c, heroId);
            Assert.True(c.LaunchMilitaryParty(heroId, Recruit).Ok);
            // The new record is taken to be the last one in the list, so a second Warband call
            // yields the second record.
            return c.State.MilitaryParties.Last();
        }

        /// <summary>
        /// First throws when no party carries that name, so a misspelt lord fails the test at once.
        /// </summary>
        static Party Lord(Campaign c, string name) { return c.State.Parties.First(p => p.Name == name + "'s Party"); }

        /// <summary>The player's clan sworn to the north as a vassal, with influence to spend.</summary>
        static Campaign Vassal(double influence = 50)
        {
            var c = Fixture.Campaign();
            c.State.PlayerClan.KingdomId = "kingdom.north";
            c.State.ClanService.Kind = ClanServiceKind.Vassal;
            // Influence defaults to 50, which the kingdom-call tests spend down: a 20 quote leaves
            // 30.
            c.State.PlayerClan.Influence = influence;
            return c;
        }

        [Fact]
        public void ClanArmyFormsTakesAndReleasesWarbandsAndDisbands()
        {
            var c = Fixture.Campaign();
            var a = Warband(c, "hero.a");
            var b = Warband(c, "hero.b");
            // Recall is set before b joins the army, so the test can show that releasing b
            // restores this directive rather than a default one.
            c.SetMilitaryPartyDirective(b.Id, MilitaryPartyDirective.Recall);
            Assert.True(c.FormClanArmy(a.Id).Ok);
            Assert.True(c.AddClanArmyParty(b.Id).Ok);
            // The test expects three parties in the clan army and two warbands merged into the
            // player's party for this setup.
            Assert.Equal(3, c.ClanArmyParties().Count());
            Assert.Equal(2, c.MergedMembers(c.State.PlayerParty).Count());
            Assert.Equal(MilitaryPartyDirective.Follow, b.Directive);
            Assert.True(c.ReleaseClanArmyParty(b.Id).Ok);
            Assert.Equal(MilitaryPartyDirective.Recall, b.Directive);
            Assert.False(c.ClanArmyContains(b.PartyId));
            Assert.True(c.DisbandClanArmy().Ok);
            Assert.False(c.State.ClanArmy.Active);
            // a was never given a directive, so its launch directive, patrol, comes back when the
            // army disbands.
            Assert.Equal(MilitaryPartyDirective.Patrol, a.Directive);
        }

        [Fact]
        public void CompanionWarbandTakesADirectiveAndRejoins()
        {
            var c = Fixture.Campaign();
            var rec = Warband(c, "hero.a");
            var party = c.State.Parties.Get(rec.PartyId);
            // All ten recruits from Companion move into the warband, leaving the player's party at
            // 8. Disbanding later returns them, for 18.
            Assert.Equal(10, party.Troops.Healthy(Recruit));
            Assert.Equal(8, c.State.PlayerParty.Troops.TotalTroops);
            // A warband starts on patrol, so asking for patrol again is refused with this reason.
            Assert.Equal("It's already doing that.", c.MilitaryPartyActionReason(rec.Id, "patrol"));
            Assert.True(c.SetMilitaryPartyDirective(rec.Id, MilitaryPartyDirective.Follow).Ok);
            // Takes the warband out of the town onto the map, and the player's party leaves next,
            // so the Follow directive has a party on the move to turn into an order.
            party.State = PartyState.Active; party.Position = new Vec2(30, 60);
            c.LeaveSettlementInternal(c.State.PlayerParty);
            Hours(c, 1);
            Assert.Equal((OrderKind.Follow, "party.player"), (party.Order.Kind, party.Order.TargetId));
            Assert.True(c.SetMilitaryPartyDirective(rec.Id, MilitaryPartyDirective.Recall).Ok);
            Hours(c, 1);
            // Recall sends the warband back to the player's town, Harrowgate, as a GoToSettlement
            // order.
            Assert.Equal((OrderKind.GoToSettlement, "town.harrowgate"), (party.Order.Kind, party.Order.TargetId));
            c.TryEnterSettlement(c.State.PlayerParty, c.State.Settlements.Require("town.harrowgate"));
            // Both parties are placed in the town at the same spot before disbanding, which this
            // test shows is accepted.
            party.State = PartyState.InSettlement; party.Position = c.State.PlayerParty.Position;
            Assert.True(c.DisbandMilitaryParty(rec.Id).Ok);
            Assert.Equal(18, c.State.PlayerParty.Troops.TotalTroops);
            Assert.Contains("hero.a", c.State.PlayerParty.Troops.Heroes);
            Assert.Equal(PartyState.Disbanded, party.State);
            Assert.False(rec.IsActive);
        }

        [Fact]
        public void ALordRefillsHisPartyAtHomeAtTheRecruitingPriceWhileHisClanCanPay()
        {
            var c = Fixture.Campaign();
            Party aldric = Lord(c, "Aldric Harrow"), osric = Lord(c, "Osric Grey");
            // Empties both lords' parties so that the single Step triggers recruiting. Osric's
            // clan gets no gold, so only Aldric's clan can pay.
            aldric.Troops.Stacks.Clear(); osric.Troops.Stacks.Clear();
            c.State.Clans.Get(osric.ClanId).Gold = 0;
            c.Step();
            int hired = aldric.Troops.TotalTroops;
            // The hire count must reach at least the rules' recruit threshold and stay within
            // Aldric's size limit.
            Assert.InRange(hired, c.Rules.LordRecruitThreshold, c.PartySizeLimit(aldric));
            // Each recruit is charged at the recruiting price as a negative recruitment entry
            // naming Aldric; for example, 20 hired at 10 each must sum to -200.
            Assert.Equal(-hired * c.RecruitPrice(aldric, c.UnitDef("unit.north.recruit")),
                c.State.Ledger.Where(l => l.ClanId == aldric.ClanId && l.Account == LedgerAccount.Recruitment && l.Reason.Contains(aldric.Name)).Sum(l => l.Amount));
            Assert.Contains(c.State.Log, l => l.Category == LogCategory.Recruitment && l.Links.Contains(aldric.Id));
            // With no clan gold, Osric hires no one, which shows that recruiting depends on the
            // clan's purse.
            Assert.Equal(0, osric.Troops.TotalTroops);
        }

        [Fact]
        public void RealmGathersAnArmyWhoseLordsMarchWithTheMarshal()
        {
            var c = Fixture.Campaign();
            // Thirty influence is enough for the Harrow clan to raise one army. The assertion
            // below shows it costs 20 here, leaving 10.
            c.State.Clans.Get("clan.harrow").Influence = 30;
            // 24 * 3 - 7 = 65 hours of stepping, by which time exactly one realm army must exist.
            Hours(c, 24 * 3 - 7);
            var army = Assert.Single(c.AiArmies);
            Party marshal = Lord(c, "Aldric Harrow"), member = c.State.Parties.Get(Assert.Single(army.MemberPartyIds));
            Assert.Equal(marshal.Id, army.LeaderPartyId);
            Assert.Equal(10, c.State.Clans.Get("clan.harrow").Influence);
            // Puts the marshal on the open map away from his town, so his member must ride after
            // him. Within two hours the member's order is to follow him.
            marshal.State = PartyState.Active; marshal.CurrentSettlementId = ""; marshal.Position = new Vec2(30, 60);
            Hours(c, 2);
            Assert.Equal(OrderKind.Follow, member.Order.Kind);
            Assert.Equal(marshal.Id, member.Order.TargetId);
        }

        [Fact]
        public void ARealmArmysMarshalBuysFoodAtTheMarketOnHisClansPurse()
        {
            var c = Fixture.Campaign();
            c.State.Clans.Get("clan.harrow").Influence = 30;
            // FormAiArmies returns how many armies it formed; one is expected from the Harrow
            // clan's 30 influence.
            Assert.Equal(1, c.FormAiArmies(false));
            Party marshal = Lord(c, "Aldric Harrow");
            // Forty-five extra recruits raise the marshal's daily food need, so the army needs
            // supplies and the single Step picks the supply task.
            marshal.Troops.Add(Recruit, 45);
            Clan clan = c.State.Clans.Get(marshal.ClanId);
            var town = c.State.Settlements.Get("town.harrowgate");
            long gold = clan.Gold; double stock = c.SettlementFood(town);
            c.Step();
            Assert.Equal("Supply the army at Harrowgate", marshal.Ai.Task);
            // The marshal ends with more than five days of food for his enlarged party.
            Assert.True(marshal.Food > 5 * c.DailyFoodNeed(marshal));
            // The town's stock falls by the marshal's food above 20, rounded up; a marshal ending
            // on 30.4 food means 11 taken from the town.
            Assert.Equal(System.Math.Ceiling(marshal.Food - 20), stock - c.SettlementFood(town));
            // The clan's gold changes by exactly the one Food ledger entry, and the next assertion
            // checks that this is a cost.
            Assert.Equal(gold + Assert.Single(c.State.Ledger, l => l.ClanId == clan.Id && l.Account == LedgerAccount.Food).Amount, clan.Gold);
            Assert.True(clan.Gold < gold);
            Hours(c, 2);
            // Two hours later the supplied marshal has left the town and is heading to a
            // settlement.
            Assert.Equal((PartyState.Active, OrderKind.GoToSettlement), (marshal.State, marshal.Order.Kind));
        }

        [Fact]
        public void ARealmArmysMarshalWeighsHisLordTasksBesideTheArmysWhileMembersKeepOnlyTheirs()
        {
            var c = Fixture.Campaign();
            c.State.Clans.Get("clan.harrow").Influence = 30;
            Assert.Equal(1, c.FormAiArmies(false));
            var army = c.AiArmies.Single();
            Party marshal = c.State.Parties.Get(army.LeaderPartyId), member = c.State.Parties.Get(army.MemberPartyIds.Single());
            // Places the member far from the marshal so that the army is not yet gathered.
            member.Position = new Vec2(60, 60);
            var options = new List<Campaign.AiOption>();
            // ArmyOptions returns false for the marshal and true for the member. The options list
            // is not cleared between the two calls, so the member's options are added after the
            // marshal's single one.
            Assert.False(c.ArmyOptions(marshal, options));
            Assert.Equal("Gather the army", Assert.Single(options).Task);
            Assert.True(c.ArmyOptions(member, options));
            // Once the member stands with the marshal, gathering is no longer chosen, and the
            // marshal's next task is a patrol toward a settlement.
            member.Position = marshal.Position;
            c.Step();
            Assert.StartsWith("Patrol to", marshal.Ai?.Task);
            Assert.Equal(OrderKind.GoToSettlement, marshal.Order.Kind);
        }

        [Fact]
        public void KingdomWarbandIsQuotedCalledAndReleased()
        {
            var c = Vassal();
            Party rowena = Lord(c, "Rowena Harrow");
            var quote = c.QuoteKingdomArmyCall(rowena.Id);
            Assert.True(quote.Ok, quote.Reason);
            // In this setup, calling Rowena's party costs 20 influence up front and 2 a day; the
            // 50 from Vassal drops to 30.
            Assert.Equal((20, 2), (quote.InfluenceCost, quote.DailyInfluence));
            Assert.True(c.CallKingdomArmyParty(rowena.Id, quote).Ok);
            Assert.True(c.State.ClanArmy.Active);
            Assert.True(c.IsKingdomArmyParty(rowena));
            Assert.Equal(30, c.State.PlayerClan.Influence);
            // Serializes the state to JSON and loads it into a new Campaign, to check that the
            // called warband is still counted as part of the kingdom army after a save and load.
            var loaded = new Campaign(c.Content, JsonSerializer.Deserialize<CampaignState>(JsonSerializer.Serialize(c.State)));
            Assert.True(loaded.IsKingdomArmyParty(loaded.State.Parties.Get(rowena.Id)));
            // Rowena's party was the army's only member, so releasing it leaves the clan army
            // inactive.
            Assert.True(c.ReleaseKingdomArmyParty(rowena.Id).Ok);
            Assert.False(c.State.ClanArmy.Active);
            Assert.False(c.IsKingdomArmyParty(rowena));
        }

        [Fact]
        public void ClanArmyRefusesLowCohesionAThirdCompanionAndChangesDuringBattle()
        {
            var c = Fixture.Campaign();
            var a = Warband(c, "hero.a");
            // Cohesion is read from the clan army record before any army exists. Here 19.9 is
            // refused for forming and 20 is accepted.
            c.State.ClanArmy.Cohesion = 19.9;
            Assert.StartsWith("Clan cohesion", c.ClanArmyActionReason(a.Id, "form"));
            c.State.ClanArmy.Cohesion = 20;
            var b = Warband(c, "hero.b");
            Assert.True(c.FormClanArmy(a.Id).Ok);
            Assert.True(c.AddClanArmyParty(b.Id).Ok);
            Assert.Equal("Two companion warbands is the limit.", c.LaunchMilitaryPartyReason("hero.x", Recruit));
            // An engaged member blocks disbanding, and EndClanArmy leaves the army active while
            // that party fights.
            c.State.Parties.Get(b.PartyId).State = PartyState.Engaged;
            Assert.StartsWith("Wait until every party", c.ClanArmyActionReason("", "disband"));
            c.EndClanArmy("test");
            Assert.True(c.State.ClanArmy.Active);
            // A warband inside the army is refused its own directive until it is released.
            Assert.Equal("Release it from your army before giving it its own orders.", c.MilitaryPartyActionReason(a.Id, "recall"));
        }

        [Fact]
        public void CohesionRestsUpWearsDownByStragglersAndBreaksTheArmy()
        {
            var c = Fixture.Campaign();
            var a = Warband(c, "hero.a");
            c.State.ClanArmy.Cohesion = 50;
            Assert.True(c.FormClanArmy(a.Id).Ok);
            Hours(c, 16);
            // With the army resting together, cohesion rises from 50 to 65 over these 16 hours.
            Assert.Equal(65, c.State.ClanArmy.Cohesion);
            var p = c.State.Parties.Get(a.PartyId);
            // Parks the warband far out on the map with a wait running 48 hours, longer than the
            // next 24 hours of stepping, so it stays a straggler. Cohesion then drops from 65 back
            // to 50.
            p.State = PartyState.Active; p.CurrentSettlementId = ""; p.Position = new Vec2(60, 60); p.WaitUntilMinute = c.State.Clock.Minute + 60 * 48;
            Hours(c, 24);
            Assert.Equal(50, c.State.ClanArmy.Cohesion);
            c.State.ClanArmy.Cohesion = 10;
            // From 10 cohesion, a day of straggling breaks the army, and the warband returns to
            // its patrol directive.
            Hours(c, 24);
            Assert.False(c.State.ClanArmy.Active);
            Assert.Equal(MilitaryPartyDirective.Patrol, a.Directive);
        }

        [Fact]
        public void KingdomCallRefusesChangedTermsAndUnpaidLordsLeaveAtDawn()
        {
            // Starts with only 21 influence, just above the first quote's cost, so the daily
            // upkeep cannot be met for long.
            var c = Vassal(21);
            Party rowena = Lord(c, "Rowena Harrow");
            c.State.ClanService.Kind = ClanServiceKind.Mercenary;
            Assert.Equal("Become a vassal or ruler to call allied warbands.", c.QuoteKingdomArmyCall(rowena.Id).Reason);
            c.State.ClanService.Kind = ClanServiceKind.Vassal;
            var quote = c.QuoteKingdomArmyCall(rowena.Id);
            // Enlarging Rowena's party after quoting makes the old quote stale, so the call is
            // refused. The fresh quote charges 3 a day instead of 2.
            rowena.Troops.Add(Recruit, 70);
            Assert.Equal("The party or terms changed. Go back and check again.", c.CallKingdomArmyParty(rowena.Id, quote).Message);
            quote = c.QuoteKingdomArmyCall(rowena.Id);
            Assert.Equal(3, quote.DailyInfluence);
            Assert.True(c.CallKingdomArmyParty(rowena.Id, quote).Ok);
            Assert.Equal("This warband is already in your army.", c.QuoteKingdomArmyCall(rowena.Id).Reason);
            Hours(c, 16);
            Assert.False(c.State.ClanArmy.Active);
            // Sixteen hours later, influence stands at 1, below the daily 3, and the called
            // warband has left, ending the army.
            Assert.Equal(1, c.State.PlayerClan.Influence);
        }

        [Fact]
        public void KingdomCallEndsWithTheWarAndRealmArmiesDisband()
        {
            var c = Vassal();
            c.State.Clans.Get("clan.harrow").Influence = 30;
            Party rowena = Lord(c, "Rowena Harrow"), osric = Lord(c, "Osric Grey");
            // Calls Osric first, so the realm army forms without him and Rowena can march in it,
            // which refuses her call.
            Assert.True(c.CallKingdomArmyParty(osric.Id, c.QuoteKingdomArmyCall(osric.Id)).Ok);
            Assert.Equal(1, c.FormAiArmies(false));
            Assert.Equal("It marches with a realm army.", c.QuoteKingdomArmyCall(rowena.Id).Reason);
            // Peace between the two kingdoms refuses new calls and, within 16 hours, ends both the
            // called warband and the realm army.
            c.State.SetStance("kingdom.north", "kingdom.south", Stance.Peace);
            Assert.Equal("Your kingdom has to be at war to call its warbands.", c.QuoteKingdomArmyCall(rowena.Id).Reason);
            Hours(c, 16);
            Assert.Empty(c.AiArmies);
            Assert.False(c.State.ClanArmy.Active);
            Assert.Contains(c.State.Log, l => l.Text.Contains("the wars are over"));
        }

        [Fact]
        public void WarbandThatLosesItsCaptainSendsItsTroopsHome()
        {
            var c = Fixture.Campaign();
            var rec = Warband(c, "hero.a");
            // The player's clan owns Harrowgate, so the captainless warband's troops go into this
            // garrison.
            c.State.Settlements.Get("town.harrowgate").OwnerClanId = "clan.player";
            int before = c.State.Settlements.Get("town.harrowgate").Garrison.Healthy(Recruit);
            c.State.Heroes.Get("hero.a").State = HeroState.Dead;
            c.ReconcileMilitaryParties();
            Assert.Equal("Lost", rec.Status);
            // The warband's ten recruits are added to the garrison, and the party is marked
            // destroyed.
            Assert.Equal(before + 10, c.State.Settlements.Get("town.harrowgate").Garrison.Healthy(Recruit));
            Assert.Equal(PartyState.Destroyed, c.State.Parties.Get(rec.PartyId).State);
        }

        [Fact]
        public void SizeLimitsFollowClanTierAndAiLordsScaleWithTheSetting()
        {
            var c = Fixture.Campaign();
            Party player = c.State.PlayerParty, aldric = Lord(c, "Aldric Harrow");
            // In this setup the player's clan tier allows 30 troops and 12 prisoners. At 400
            // renown the troop limit doubles to 60.
            Assert.Equal(30, c.PartySizeLimit(player));
            Assert.Equal(12, c.PrisonerLimit(player));
            int ai = c.PartySizeLimit(aldric);
            c.State.Settings.AiLordStrength *= 2;
            // A lord's limit scales with the AiLordStrength setting; doubling it doubles the
            // limit.
            Assert.Equal(2 * ai, c.PartySizeLimit(aldric));
            c.State.PlayerClan.Renown = 400;
            Assert.Equal(60, c.PartySizeLimit(player));
        }

        [Fact]
        public void OutmatchedArmyLordFleesAndAStrongerOneFights()
        {
            var c = Fixture.Campaign();
            c.State.Clans.Get("clan.harrow").Influence = 30;
            Assert.Equal(1, c.FormAiArmies(false));
            Party rowena = Lord(c, "Rowena Harrow"), marcellus = Lord(c, "Marcellus Solari");
            // Rowena and Marcellus stand 2 apart on the map, close enough for the army's options
            // to weigh a fight.
            rowena.State = PartyState.Active; rowena.Position = new Vec2(40, 40);
            marcellus.State = PartyState.Active; marcellus.Position = new Vec2(42, 40);
            var options = new List<Campaign.AiOption>();
            Assert.True(c.ArmyOptions(rowena, options));
            // Outnumbered, Rowena's best-scored option is to flee. After 40 more recruits, her
            // best option engages Marcellus.
            Assert.StartsWith("Flee", options.OrderByDescending(o => o.Score).First().Task);
            rowena.Troops.Add(Recruit, 40);
            options.Clear();
            c.ArmyOptions(rowena, options);
            var best = options.OrderByDescending(o => o.Score).First();
            best.Apply();
            Assert.Equal((OrderKind.Engage, marcellus.Id), (rowena.Order.Kind, rowena.Order.TargetId));
        }

        [Fact]
        public void WarbandSuppliesMoveWithinLimitsAndKeepASoldier()
        {
            var c = Fixture.Campaign();
            var rec = Warband(c, "hero.a");
            var party = c.State.Parties.Get(rec.PartyId);
            // The false flag moves troops from the warband to the player and true moves them the
            // other way. Moving all ten out is refused, because one soldier must stay.
            Assert.Equal("Leave the warband at least one soldier.", c.MilitaryTroopTransferReason(rec.Id, Recruit, 10, false));
            Assert.Equal("Not enough healthy soldiers of that type.", c.MilitaryTroopTransferReason(rec.Id, Recruit, 7, true));
            Assert.True(c.TransferMilitaryTroops(rec.Id, Recruit, 5, false).Ok);
            // The player has 6 healthy recruits of their own, so sending 7 fails. Taking 5 back
            // leaves the warband 5 and the player 11.
            Assert.Equal((5, 11), (party.Troops.Healthy(Recruit), c.State.PlayerParty.Troops.Healthy(Recruit)));
            Assert.Equal("The warband doesn't have that much food.", c.MilitaryFoodTransferReason(rec.Id, 3, false));
            Assert.True(c.TransferMilitaryFood(rec.Id, 5, true).Ok);
            // The warband holds fewer than 3 food; after 5 more it has 7, so it started with 2.
            Assert.Equal(7, party.Food);
            c.State.PlayerParty.State = PartyState.Active;
            // Once the player's party is out on the map rather than in the warband's settlement,
            // food transfers are refused.
            Assert.StartsWith("Meet it in the same", c.MilitaryFoodTransferReason(rec.Id, 1, true));
        }

        [Fact]
        public void PlayerMarchesWithARealmArmyOnlyAsItsVassalAndNearTheMarshal()
        {
            var c = Vassal();
            c.State.Clans.Get("clan.harrow").Influence = 30;
            Assert.Equal(1, c.FormAiArmies(false));
            var army = c.AiArmies.Single();
            c.State.ClanService.Kind = ClanServiceKind.None;
            Assert.StartsWith("Only vassals and mercenaries", c.JoinAiArmyReason(army.Id));
            c.State.ClanService.Kind = ClanServiceKind.Vassal;
            c.State.PlayerParty.Position = new Vec2(40, 70);
            // Being a vassal is not enough; the player must also stand at the marshal's position
            // to join.
            Assert.StartsWith("Ride to", c.JoinAiArmyReason(army.Id));
            c.State.PlayerParty.Position = c.State.Parties.Get(army.LeaderPartyId).Position;
            army.Cohesion = 95;
            Assert.True(c.JoinAiArmy(army.Id).Ok);
            // Joining lifts the army's cohesion from 95 to 100.
            Assert.Equal(100, army.Cohesion);
            // While marching with a realm army, the player can neither call a kingdom warband nor
            // join another army.
            Assert.Equal("You're marching with a realm army.", c.QuoteKingdomArmyCall(Lord(c, "Osric Grey").Id).Reason);
            Assert.Equal("You're already marching with an army.", c.JoinAiArmyReason(army.Id));
            Assert.True(c.LeaveAiArmy().Ok);
            Assert.False(army.PlayerJoined);
        }

        [Fact]
        public void ThePlayerMarchingWithARealmArmyIsCalledIntoTheBattlesOfItsLords()
        {
            var c = Vassal();
            c.State.Clans.Get("clan.harrow").Influence = 30;
            c.FormAiArmies(false);
            var army = c.AiArmies.Single();
            Party marshal = c.State.Parties.Get(army.LeaderPartyId), member = c.State.Parties.Get(army.MemberPartyIds[0]), south = Lord(c, "Marcellus Solari");
            c.State.PlayerParty.Position = marshal.Position;
            Assert.True(c.JoinAiArmy(army.Id).Ok);
            // Takes the member, the southern lord and the player out of their settlements, so the
            // encounter happens on the open map.
            foreach (var q in new[] { member, south, c.State.PlayerParty }) c.LeaveSettlementInternal(q);
            // A lord of the army is set upon beyond the join radius: the player marching with it fights at its side.
            south.Position = member.Position = marshal.Position + new Vec2(6, 0);
            // Marcellus attacks the army member, and the player's party must be listed among the
            // defenders.
            Assert.Contains(c.State.PlayerPartyId, c.StartEncounter(south, member).DefenderParties);
        }
    }
}
