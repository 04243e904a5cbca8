/*
 * Exercises realm politics through the public Campaign API: war and peace, mercenary and vassal
 * service, council votes on policies, laws, peace and rulers, founding and seceding, alliances and
 * calls to war, rebellions, gifts, and barters for peace, bribes and ransom. Each test builds its
 * own campaign from the fixture, sets up a situation by writing State directly, and advances time
 * with Days. Reason methods are checked for exact player-facing strings next to the actions that
 * return Ok, so both the refusal text and the effect are pinned.
 */
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class PoliticsTests
    {
        const string North = "kingdom.north", South = "kingdom.south";

        /// <summary>
        /// Steps until the clock reaches the start minute plus 1440 per day, so n = 7 adds 10080
        /// minutes; a step that overshoots simply ends the loop, leaving the clock past the target.
        /// </summary>
        static void Days(Campaign c, int n) { long end = c.State.Clock.Minute + 1440L * n; while (c.State.Clock.Minute < end) c.Step(); }

        /// <summary>
        /// Sets the party's position, state and current settlement together with the player's
        /// activity, so checks that need the player inside their own town or castle see a
        /// consistent picture.
        /// </summary>
        static void MoveInto(Campaign c, string settlementId)
        {
            var p = c.State.PlayerParty; var s = c.State.Settlements.Require(settlementId);
            p.Position = s.Position; p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id;
            c.State.Player.Activity = PlayerActivity.InSettlement;
        }

        /// <summary>
        /// Renown 150 clears the 100-renown bar that ServiceJoinReason enforces, and the true flag
        /// asks for vassalage of the northern realm rather than mercenary service.
        /// </summary>
        static Campaign Vassal()
        {
            var c = Fixture.Campaign();
            c.State.PlayerClan.Renown = 150;
            Assert.True(c.JoinKingdomService(North, true).Ok);
            return c;
        }

        /// <summary>Every holding content (loyalty 60, above the restless 55), so no clan votes from need.</summary>
        static void Content(Campaign c) { foreach (var s in c.State.Settlements) s.Loyalty = 60; }

        [Fact]
        public void WarIsDeclaredAndPeaceBoughtWithATruce()
        {
            var c = Fixture.Campaign();
            // Declaring succeeds once and a second declaration is refused; both treasuries are
            // then snapshotted so the 1000 paid for peace can be seen leaving the player and
            // reaching the solari clan.
            Assert.True(c.DeclareKingdomWar(South).Ok);
            Assert.True(c.State.AtWar("clan.player", South));
            Assert.Equal("You are already at war with this kingdom.", c.DeclareKingdomWarReason(South));
            long gold = c.State.PlayerClan.Gold, theirs = c.State.Clans.Require("clan.solari").Gold;
            Assert.True(c.MakeKingdomPeace(South).Ok);
            Assert.False(c.State.AtWar("clan.player", South));
            Assert.Equal(gold - 1000, c.State.PlayerClan.Gold);
            Assert.Equal(theirs + 1000, c.State.Clans.Require("clan.solari").Gold);
            // Peace starts a truce that blocks a new declaration for seven days.
            Assert.Equal("The truce lasts another 7 days.", c.DeclareKingdomWarReason(South));
            Assert.Equal("Your clan needs 1000 denars to secure peace.", DeclaredAgain(c));
            // A vassal leaves war and peace to the ruler.
            Assert.Equal("Your ruler decides war and peace.", Vassal().DeclareKingdomWarReason(South));
        }

        /// <summary>
        /// Waits out the seven-day truce, declares again and returns the peace quote's refusal; the
        /// first peace already took 1000, which leaves the player short of the same price.
        /// </summary>
        static string DeclaredAgain(Campaign c)
        {
            Days(c, 7);
            Assert.True(c.DeclareKingdomWar(South).Ok);
            return c.QuoteKingdomPeace(South).Reason;
        }

        [Fact]
        public void AMercenaryIsPaidUntilTheContractEnds()
        {
            var c = Fixture.Campaign();
            // The fixture's renown is under the 100 that vassalage needs, and the southern realm
            // is refused because the player is not in one of its towns or castles.
            Assert.Equal("Earn 100 renown before swearing vassalage.", c.ServiceJoinReason(North, true));
            Assert.Equal("Go to a town or castle of this kingdom to swear service.", c.ServiceJoinReason(South, false));
            // Mercenary service with the north makes the solari clan hostile, gives no council
            // seat and blocks any second service.
            Assert.True(c.JoinKingdomService(North, false).Ok);
            Assert.True(c.State.AreHostile(c.State.PlayerClan, c.State.Clans.Require("clan.solari")));
            Assert.Equal("Mercenaries have no seat on the council.", c.PlayerCouncilReason());
            Assert.Equal("Leave your current service first.", c.ServiceJoinReason(North, true));
            // Seven days of stepping yield six retainer payments in the ledger, after which the
            // contract has lapsed: no service kind and an empty kingdom id.
            Days(c, 7);
            Assert.Equal(6 * Campaign.MercenaryPay, c.State.Ledger.Where(l => l.ClanId == "clan.player" && l.Reason.StartsWith("Retainer")).Sum(l => l.Amount));
            Assert.Equal(ClanServiceKind.None, c.State.ClanService.Kind);
            Assert.Equal("", c.State.PlayerClan.KingdomId);
        }

        [Fact]
        public void AVassalSitsOnTheCouncilAndHandsBackItsHoldingsOnLeaving()
        {
            var c = Vassal();
            // A vassal is a council member, and an empty reason means the player may take part.
            Assert.Contains(c.CouncilMembers(North), x => x.Id == "clan.player");
            Assert.Equal("", c.PlayerCouncilReason());
            var ashford = c.State.Settlements.Require("village.ashford");
            // Owning a village makes a plain departure refuse; leaving with the true flag returns
            // the village to clan.harrow and zeroes the 40 influence.
            c.ChangeSettlementOwner(ashford, "clan.player");
            c.State.PlayerClan.Influence = 40;
            Assert.Equal("Hand back your holdings, or break away with them.", c.LeaveServiceReason(false));
            Assert.True(c.LeaveService(true).Ok);
            Assert.Equal("clan.harrow", ashford.OwnerClanId);
            Assert.Equal(0, c.State.PlayerClan.Influence);
            Assert.Equal("You serve no realm.", c.LeaveServiceReason(true));
        }

        [Fact]
        public void APolicyProposedAndVotedIsDecidedAfterTwoDays()
        {
            var c = Vassal();
            // Loyalty 60 everywhere keeps other clans from opening votes of their own, so the
            // player's proposal is the only decision; proposing costs 50 of the 100 influence.
            Content(c);
            c.State.PlayerClan.Influence = 100;
            Assert.True(c.ProposeRealmPolicy(RealmPolicy.WarLevy).Ok);
            Assert.Equal(50, c.State.PlayerClan.Influence);
            Assert.Equal("The council already has a vote open.", c.ProposePolicyReason(RealmPolicy.LocalCharters));
            var d = c.State.Politics.Decisions.Single();
            // The player votes in favour backed by 10 influence; a second vote from the same clan
            // is refused.
            Assert.True(c.VoteCouncil(d.Id, true, 10).Ok);
            Assert.Equal("Your clan has already voted.", c.CouncilVoteReason(d.Id, false, 0));
            // Three days of stepping pass the two-day voting window; the result text starts with
            // the tally, here five for and none against.
            Days(c, 3);
            Assert.Equal(KingdomDecisionStatus.Resolved, d.Status);
            Assert.StartsWith("Passed (5–0)", d.Result);
            Assert.Equal(RealmPolicy.WarLevy, c.RealmPolicyFor(North));
            // The levy raises the realm's taxes by 15 %.
            var (harrowgate, realm) = (c.State.Settlements.Require("town.harrowgate"), c.State.Politics.KingdomPolicies.Single());
            // Tax is measured under the levy, the policy is switched to Balanced only to measure
            // the base, and the levy is put back so the loyalty checks below still run under it;
            // the two figures must agree to six decimal places.
            double levied = c.SettlementDailyTax(harrowgate);
            realm.Policy = RealmPolicy.Balanced; Assert.Equal(levied, 1.15 * c.SettlementDailyTax(harrowgate), 6); realm.Policy = RealmPolicy.WarLevy;
            Assert.Equal(2, c.ClanRelation("clan.player", "clan.grey"));
            Settlement greyhold = c.State.Settlements.Require("castle.greyhold"), solmara = c.State.Settlements.Require("town.solmara");
            // Each holding's loyalty is projected two days ahead from its current daily change;
            // the northern castle under the levy ends one point below that projection, while the
            // southern town lands exactly on it.
            double loyalty = greyhold.Loyalty + 2 * c.SettlementLoyaltyChange(greyhold), theirs = solmara.Loyalty + 2 * c.SettlementLoyaltyChange(solmara);
            Days(c, 2);
            Assert.Equal(loyalty - 1, greyhold.Loyalty);
            Assert.Equal(theirs, solmara.Loyalty);
        }

        [Fact]
        public void ATiedLawVoteFailsAndBailiffsPassOnlyWithRestlessClansBehindThem()
        {
            var c = Vassal();
            Content(c);
            var greyhold = c.State.Settlements.Require("castle.greyhold");
            // Harrow gets 20 influence and the player 200, so even a 30-influence vote in favour
            // ties the council four against four, a tie rejects the law, and greyhold's unrest
            // rate stays 1.0.
            c.State.Clans.Require("clan.harrow").Influence = 20;
            c.State.PlayerClan.Influence = 200;
            Assert.True(c.ProposeLaw(KingdomLaw.Bailiffs, false).Ok);
            Assert.True(c.VoteCouncil(c.State.Politics.Decisions.Last().Id, true, 30).Ok);
            Days(c, 3);
            Assert.StartsWith("Tied; rejected (4–4)", c.State.Politics.Decisions.Last().Result);
            Assert.Equal(1.0, c.UnrestRate(greyhold));
            // Greyhold at 30 loyalty is below the restless 55, and with clan.grey's 10 influence
            // in play the second proposal passes and halves the castle's unrest rate to 0.5.
            greyhold.Loyalty = 30; c.State.Clans.Require("clan.grey").Influence = 10;
            Assert.True(c.ProposeLaw(KingdomLaw.Bailiffs, false).Ok);
            Assert.True(c.VoteCouncil(c.State.Politics.Decisions.Last().Id, true, 10).Ok);
            Days(c, 3);
            Assert.True(c.State.Politics.Decisions.Last().Passed);
            Assert.Equal(0.5, c.UnrestRate(greyhold));
            // A law already in force cannot be proposed again.
            Assert.Equal("That law is already in force.", c.ProposeLawReason(KingdomLaw.Bailiffs, false));
        }

        [Fact]
        public void AKingdomIsFoundedFromAnOwnCastleAndKeepsItsWars()
        {
            var c = Fixture.Campaign();
            // War with the south comes before founding so the new kingdom can be seen to inherit
            // it.
            Assert.True(c.DeclareKingdomWar(South).Ok);
            c.ChangeSettlementOwner(c.State.Settlements.Require("castle.greyhold"), "clan.player");
            // Owning greyhold is not enough while the player is outside it; once inside, renown
            // must reach 200.
            Assert.Equal("Hold court from a town or castle of your own.", c.FoundKingdomReason("Free March"));
            MoveInto(c, "castle.greyhold");
            Assert.Equal("Earn 200 renown before founding a kingdom.", c.FoundKingdomReason("Free March"));
            c.State.PlayerClan.Renown = 250;
            // ' ab ' is refused on length although it has four characters with its spaces, and '
            // kingdom of northmarch' counts as an existing name despite its padding and case.
            Assert.Equal("Pick a name 3 to 40 characters long, plain text only.", c.FoundKingdomReason(" ab "));
            Assert.Equal("A kingdom already goes by that name.", c.FoundKingdomReason(" kingdom of northmarch"));
            Assert.True(c.FoundKingdom("Free March").Ok);
            // The founder becomes ruler, the southern war carries over to the new kingdom id, the
            // clan's gold is asserted at zero, and a ruler cannot leave without abdicating.
            var k = c.State.Kingdoms.Single(x => x.Name == "Free March");
            Assert.Equal("clan.player", k.RulerClanId);
            Assert.Equal(ClanServiceKind.Ruler, c.State.ClanService.Kind);
            Assert.True(c.State.AtWar(k.Id, South));
            Assert.Equal(0, c.State.PlayerClan.Gold);
            Assert.Equal("A ruler can't leave their own kingdom. Abdicate first.", c.LeaveServiceReason(false));
        }

        [Fact]
        public void APeaceIsBargainedForGoldWithTheirRuler()
        {
            var c = Fixture.Campaign();
            Assert.True(c.DeclareKingdomWar(South).Ok);
            string ruler = c.State.Clans.Require("clan.solari").LeaderHeroId;
            // Only a realm's ruler may barter peace: the calder leader gets a reason starting
            // 'Only ', the solari leader none.
            Assert.StartsWith("Only ", c.BarterReason(BarterKind.Peace, c.State.Clans.Require("clan.calder").LeaderHeroId, ""));
            Assert.Equal("", c.BarterReason(BarterKind.Peace, ruler, ""));
            // With 20000 gold the opening barter is unacceptable and its deal value negative;
            // Balance adjusts it until acceptable, and Offer ends the war, starts a truce and
            // takes some of the gold.
            c.State.PlayerClan.Gold = 20000;
            var s = c.BarterSystem.Start(BarterKind.Peace, ruler, "");
            var e = c.BarterSystem.Evaluate(s);
            Assert.False(e.Acceptable);
            Assert.True(e.DealValue < 0);
            Assert.True(c.BarterSystem.Balance(s).Ok);
            Assert.True(c.BarterSystem.Evaluate(s).Acceptable);
            Assert.True(c.BarterSystem.Offer(s).Ok);
            Assert.False(c.State.AtWar("clan.player", South));
            Assert.True(c.TruceDaysRemaining("clan.player", South) > 0);
            Assert.True(c.State.PlayerClan.Gold < 20000);
        }

        [Fact]
        public void PeaceTermsFollowHowTheWarStands()
        {
            var c = Fixture.Campaign();
            // Out of war, the first offer carries the not-at-war reason.
            Assert.Equal("You are not at war with them.", c.PeaceOffers(South)[0].Reason);
            Assert.True(c.DeclareKingdomWar(South).Ok);
            var offers = c.PeaceOffers(South);
            // Offers come in a fixed order: white peace, paying tribute, demanding tribute.
            Assert.Equal(new[] { PeaceTermKind.WhitePeace, PeaceTermKind.PayTribute, PeaceTermKind.DemandTribute }, offers.Select(o => o.Kind));
            // A lone clan against a realm: only paying is accepted, and only if the treasury can cover it.
            Assert.Equal(new[] { false, true, false }, offers.Select(o => o.Accepted));
            // The tribute offer is marked accepted yet its reason notes the treasury shortfall,
            // and negotiating white peace is refused outright.
            Assert.StartsWith("Your treasury can't cover", offers[1].Reason);
            Assert.StartsWith("They refuse: ", c.NegotiatePeace(South, PeaceTermKind.WhitePeace).Message);
            // With 100000 gold the tribute peace goes through with the player as payer; one day
            // later the player's tribute ledger entries add up to minus one daily amount.
            c.State.PlayerClan.Gold = 100000;
            Assert.True(c.NegotiatePeace(South, PeaceTermKind.PayTribute).Ok);
            var tribute = c.AgreementsOf("clan.player").Single();
            Assert.Equal("clan.player", tribute.PayerFactionId);
            Days(c, 1);
            Assert.Equal(-tribute.DailyAmount, c.State.Ledger.Where(l => l.ClanId == "clan.player" && l.Reason.StartsWith("Tribute")).Sum(l => l.Amount));
        }

        [Fact]
        public void AWeekLaterALopsidedWarEndsInTribute()
        {
            var c = Fixture.Campaign();
            // Stripping both southern garrisons and emptying and freezing every solari and calder
            // party leaves the war lopsided in the north's favour.
            foreach (var id in new[] { "town.solmara", "castle.caldera" }) c.State.Settlements.Require(id).Garrison.Stacks.Clear();
            foreach (var p in c.State.Parties.Where(p => p.ClanId == "clan.solari" || p.ClanId == "clan.calder")) { p.Troops.Stacks.Clear(); p.AiFrozen = true; }
            // The war's start is moved back to minute -40000; a week of stepping then ends it with
            // the south paying tribute to the north and a truce in place.
            c.State.FindStance(North, South).SinceMinute = -40000;
            Days(c, 7);
            Assert.False(c.State.AtWar(North, South));
            var tribute = c.AgreementsOf(North).Single(a => a.Kind == AgreementKind.Tribute);
            Assert.Equal(South, tribute.PayerFactionId);
            Assert.True(c.TruceDaysRemaining(North, South) > 0);
        }

        [Fact]
        public void AnAllyInTheSameWarIsWonAndCannotBeAttacked()
        {
            var c = Fixture.Campaign();
            // WithWar declares war on the south on this same campaign, so the alliance with the
            // south is refused and the player stays at war with the south for the rest of the
            // test.
            Assert.Equal("Make peace first.", WithWar(c).QuoteAlliance(South).Reason);
            var q = c.QuoteAlliance(North);
            // The quote's Why text is the assertion message, so a refusal shows its reason.
            Assert.True(q.Accepted, q.Why);
            Assert.True(c.ProposeAlliance(North).Ok);
            Assert.True(c.Allied("clan.player", North));
            // An ally cannot be declared on, and a call against the south is refused because the
            // north already fights it.
            Assert.Equal("You're allies. End the alliance before going to war.", c.DeclareKingdomWarReason(North));
            Assert.Equal("They are already at war with them.", c.QuoteCallToWar(North, South, 0).Reason);
        }

        static Campaign WithWar(Campaign c) { Assert.True(c.DeclareKingdomWar(South).Ok); return c; }

        [Fact]
        public void UnrestInADisloyalCastleRisesIntoARebellion()
        {
            var c = Fixture.Campaign();
            var castle = c.State.Settlements.Require("castle.greyhold");
            // Low loyalty, some militia and no garrison, with every grey party pulled out of
            // settlements onto the map, leave the castle open to unrest.
            castle.Loyalty = 10; castle.Militia = 30; castle.Garrison.Stacks.Clear();
            foreach (var p in c.State.Parties.Where(p => p.ClanId == "clan.grey")) { p.State = PartyState.Active; p.CurrentSettlementId = ""; }
            Days(c, 6);
            // After six days the risk reason reports the unrest; the loop then steps at most 40
            // more days, stopping once the owner is no longer clan.grey.
            Assert.StartsWith("Unrest is building (6", c.RebellionRiskReason(castle));
            for (int i = 0; i < 40 && castle.OwnerClanId == "clan.grey"; i++) Days(c, 1);
            // The new owner must be a rebel clan at war with the north that fields a living party
            // with healthy troops.
            var rebels = c.State.Clans.Require(castle.OwnerClanId);
            Assert.True(c.IsRebelClan(rebels.Id));
            Assert.True(c.State.AtWar(rebels.Id, North));
            Assert.Contains(c.State.Parties, p => p.ClanId == rebels.Id && p.IsAlive && p.Troops.TotalHealthy > 0);
        }

        [Fact]
        public void ARulersDeathCallsAnElectionOnce()
        {
            var c = Fixture.Campaign();
            var harrow = c.State.Clans.Require("clan.harrow");
            // Killing the ruling harrow leader queues exactly one pending election; the next day
            // turns it into a ruler-election decision naming clan.grey and empties the queue.
            c.HeroDies(c.State.Heroes.Require(harrow.LeaderHeroId), "in battle");
            Assert.Single(c.State.Diplomacy.PendingElections);
            Days(c, 1);
            var election = c.State.Politics.Decisions.Single(d => d.Kind == KingdomDecisionKind.RulerElection);
            Assert.Equal("clan.grey", election.CandidateClanId);
            Assert.Empty(c.State.Diplomacy.PendingElections);
            // Three days later the election is resolved and the north's ruling clan is asserted to
            // be clan.harrow.
            Days(c, 3);
            Assert.Equal(KingdomDecisionStatus.Resolved, election.Status);
            Assert.Equal("clan.harrow", c.State.Kingdoms.Require(North).RulerClanId);
        }

        [Fact]
        public void AnAllyCallsThePlayerToItsWarEachWeekUntilAnswered()
        {
            // The player allies with the north while at war with the south, then makes peace, so
            // the ally's southern war is one the player no longer fights.
            var c = WithWar(Fixture.Campaign());
            Assert.True(c.ProposeAlliance(North).Ok);
            Assert.True(c.MakeKingdomPeace(South).Ok);
            // A week later the ally calls; refusing drops clan.harrow's relation to -10 and closes
            // the call.
            Days(c, 7);
            var call = c.PendingCallsTo("clan.player").Single();
            Assert.Equal(South, call.EnemyFactionId);
            Assert.True(c.AnswerCallToWar(call.Id, false).Ok);
            Assert.Equal(-10, c.ClanRelation("clan.harrow", "clan.player"));
            Assert.Equal("That call is no longer waiting on you.", c.AnswerCallToWarReason(call.Id, true));
            // Another week brings a fresh call; accepting puts the player at war with the south
            // and adds call.Payment to the clan's gold.
            Days(c, 7);
            call = c.PendingCallsTo("clan.player").Single();
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.AnswerCallToWar(call.Id, true).Ok);
            Assert.True(c.State.AtWar("clan.player", South));
            Assert.Equal(gold + call.Payment, c.State.PlayerClan.Gold);
        }

        [Fact]
        public void ACallToAWarThatHasEndedIsDropped()
        {
            var c = Fixture.Campaign();
            // Developer tools are switched on so the ally can be made to call at once.
            c.State.DeveloperTools = true;
            Assert.True(c.DeveloperAllyCallsYou(North).Ok);
            var call = c.PendingCallsTo("clan.player").Single();
            // Peace between north and south ends the war the call was about: it leaves the pending
            // list at once, and after one day it is gone from the stored calls as well.
            c.MakeNegotiatedPeace(North, South, "", 0);
            Assert.Empty(c.PendingCallsTo("clan.player"));
            Assert.Equal("That call is no longer waiting on you.", c.AnswerCallToWarReason(call.Id, true));
            Days(c, 1);
            Assert.DoesNotContain(call, c.State.Diplomacy.Calls);
        }

        [Fact]
        public void AVassalSecedesWithItsCastleAndARulerRecruitsALandlessClan()
        {
            var c = Vassal();
            // The vassal owns greyhold but must be inside it to secede; seceding starts war with
            // the north and keeps the castle.
            c.ChangeSettlementOwner(c.State.Settlements.Require("castle.greyhold"), "clan.player");
            Assert.Equal("Hold court from a town or castle of your own.", c.SecedeKingdomReason());
            MoveInto(c, "castle.greyhold");
            Assert.True(c.SecedeKingdom().Ok);
            Assert.True(c.State.AtWar("clan.player", North));
            Assert.Equal("clan.player", c.State.Settlements.Require("castle.greyhold").OwnerClanId);
            // Peace with the north, a week of stepping, and gold and renown set by hand let the
            // player found Greymark.
            Assert.True(c.MakeKingdomPeace(North).Ok);
            Days(c, 7);
            c.State.PlayerClan.Gold = 5000; c.State.PlayerClan.Renown = 250;
            Assert.True(c.FoundKingdom("Greymark").Ok);
            string realm = c.State.PlayerClan.KingdomId;
            c.State.PlayerClan.Influence = 50;
            // Recruiting clan.grey needs relation 20; raising it by 25 gives a quote of 1000 gold,
            // and the recruited clan joins the council with a seven-day allegiance cooldown.
            Assert.Equal("This clan requires 20 relation with you (currently 0).", c.QuoteClanRecruitment("clan.grey").Reason);
            c.AdjustClanRelation("clan.player", "clan.grey", 25);
            var quote = c.QuoteClanRecruitment("clan.grey");
            Assert.Equal(1000, quote.GoldCost);
            Assert.True(c.RecruitClan("clan.grey", quote).Ok);
            Assert.Contains(c.CouncilMembers(realm), x => x.Id == "clan.grey");
            Assert.Equal(7, c.ClanAllegianceCooldown("clan.grey"));
        }

        [Fact]
        public void DeveloperDiplomacyNeedsTheToolsAndSettlesWarsOnTheSpot()
        {
            var c = Fixture.Campaign();
            // Without developer tools a developer command is refused with a message.
            Assert.StartsWith("Developer tools were not enabled", c.DeveloperAlliance(North, true).Message);
            c.State.DeveloperTools = true;
            // A developer tribute peace with the south records the south as payer; a developer
            // ally call then makes the north an ally calling the player against the south.
            Assert.True(c.DeveloperTributePeace(South, true).Ok);
            Assert.Equal(South, c.AgreementsOf("clan.player").Single().PayerFactionId);
            Assert.True(c.DeveloperAllyCallsYou(North).Ok);
            Assert.True(c.Allied("clan.player", North));
            Assert.Equal(South, c.PendingCallsTo("clan.player").Single().EnemyFactionId);
            Assert.True(c.AnswerCallToWar(c.PendingCallsTo("clan.player")[0].Id, true).Ok);
            Assert.True(c.State.AtWar("clan.player", South));
            // The southern ruler's death opens one election, and closing council votes by hand
            // decides it at once.
            Assert.True(c.DeveloperRulerDies(South).Ok);
            var election = c.State.Politics.Decisions.Single(d => d.KingdomId == South && d.Kind == KingdomDecisionKind.RulerElection);
            Assert.Equal("Developer: 1 council vote decided.", c.DeveloperCloseCouncilVotes().Message);
            Assert.Equal(KingdomDecisionStatus.Resolved, election.Status);
        }

        [Fact]
        public void ARealmsLordWinsInfluenceWithAVictory()
        {
            var c = Fixture.Campaign();
            // Lord picks each clan's first party; cutting the calder lord's first stack to 2
            // healthy lets harrow's lord win the fight BattlesTests.Meet sets up.
            Party Lord(string clan) => c.State.Parties.First(p => p.ClanId == clan);
            Lord("clan.calder").Troops.Stacks[0].Healthy = 2;
            var harrow = c.State.Clans.Require("clan.harrow");
            Assert.True(c.ResolveAiEncounter(BattlesTests.Meet(c, Lord("clan.harrow").Id, Lord("clan.calder").Id)).Success);
            // Only the winner's clan gains influence; the loser's stays at 0.
            Assert.True(harrow.Influence > 0);
            Assert.Equal(0, c.State.Clans.Require("clan.calder").Influence);
        }

        [Fact]
        public void TheCouncilVotesPeaceAndTheRulingClanPaysForIt()
        {
            var c = Vassal();
            c.State.PlayerClan.Influence = 100;
            // The realm is already at war with the south, so the vassal can only propose peace.
            Assert.Equal("You are already at war with this kingdom.", c.ProposeKingdomWarReason(South));
            Assert.True(c.ProposeKingdomPeace(South).Ok);
            // Adding every harrow ledger entry since the start minute to the snapshot cancels the
            // clan's other income and costs over the three days, so the remaining gap is the 1000
            // paid for peace.
            long gold = c.State.Clans.Require("clan.harrow").Gold, start = c.State.Clock.Minute;
            Days(c, 3);
            gold += c.State.Ledger.Where(l => l.ClanId == "clan.harrow" && l.Minute >= start).Sum(l => l.Amount);
            var d = c.State.Politics.Decisions.Single();
            Assert.True(d.Passed, d.Result);
            Assert.False(c.State.AtWar(North, South));
            Assert.Equal(gold - 1000, c.State.Clans.Require("clan.harrow").Gold);
            Assert.Equal("The truce lasts another 7 days.", c.ProposeKingdomWarReason(South));
        }

        [Fact]
        public void AGiftWinsRelationOnceADay()
        {
            var c = Fixture.Campaign();
            // A 5000 gift exceeds the clan's gold; 500 raises relation to 10, a second gift the
            // same day is refused, and a day later 100 more brings it to 12, read in either order.
            Assert.Equal("Your clan can't afford that.", c.ClanGiftReason("clan.grey", 5000));
            Assert.True(c.GiveClanGift("clan.grey", 500).Ok);
            Assert.Equal(10, c.ClanRelation("clan.grey", "clan.player"));
            Assert.Equal("You've already sent them a gift today.", c.ClanGiftReason("clan.grey", 100));
            Days(c, 1);
            Assert.True(c.GiveClanGift("clan.grey", 100).Ok);
            Assert.Equal(12, c.ClanRelation("clan.player", "clan.grey"));
        }

        [Fact]
        public void ABribeCallsOffTheAmbushAndKeepsTheAttackersAway()
        {
            var c = Fixture.Campaign();
            // Twenty raider clubbers stand on the player's position; marking the encounter as an
            // ambush they started rules out a tribute demand but allows a bribe.
            var bandits = new Party { Id = "party.bandits", Name = "Looters", Kind = PartyKind.Bandit, ClanId = "clan.raiders", Position = c.State.PlayerParty.Position };
            bandits.Troops.Add("unit.raider.clubber", 20);
            c.State.Parties.Add(bandits);
            var enc = BattlesTests.Meet(c, bandits.Id, c.State.PlayerPartyId);
            enc.Kind = EncounterKind.BanditAmbush; enc.InitiatorPartyId = bandits.Id;
            Assert.Equal("They caught you: you're in no place to make demands.", c.BarterReason(BarterKind.Tribute, "", bandits.Id));
            Assert.Equal("", c.BarterReason(BarterKind.Bribe, "", bandits.Id));
            // Balancing and offering the bribe cancels the encounter, clears the player's pending
            // encounter and keeps the bandits away for 480 minutes.
            var s = c.BarterSystem.Start(BarterKind.Bribe, "", bandits.Id);
            Assert.Equal(bandits.Id, s.PartyId);
            Assert.True(c.BarterSystem.Balance(s).Ok);
            Assert.True(c.BarterSystem.Offer(s).Ok);
            Assert.Equal(EncounterPhase.Cancelled, enc.Phase);
            Assert.Null(c.PendingPlayerEncounter);
            Assert.Equal(c.State.Clock.Minute + 480, bandits.DisengagedUntilMinute);
        }

        [Fact]
        public void ACaptivePaysARansomAtTheTalkAndGoesFree()
        {
            var c = Fixture.Campaign();
            // No ransom talk opens while the player is free.
            Assert.Null(c.StartRansomTalk());
            var captor = c.State.Parties.First(p => p.ClanId == "clan.solari");
            OutcomeCommitter.CaptureHero(c, c.State.PlayerHero, captor);
            Assert.Equal(PlayerActivity.Captive, c.State.Player.Activity);
            // With a solari party holding the player, the talk's barter is with the captor's
            // leader; it cannot be balanced until gold is set to 5000, after which offering and
            // closing free the player and end the talk with a 'You paid' line.
            var talk = c.StartRansomTalk();
            Assert.Equal(captor.LeaderHeroId, talk.Barter.HeroId);
            Assert.StartsWith("Even all your gold isn't enough", c.BalanceBarter(talk.Barter).Message);
            c.State.PlayerClan.Gold = 5000;
            Assert.True(c.BalanceBarter(talk.Barter).Ok);
            Assert.True(c.OfferBarter(talk.Barter).Ok);
            c.CloseBarter(talk);
            Assert.Null(talk.Barter);
            Assert.StartsWith("You paid ", talk.Lines.Last());
            Assert.Equal(HeroState.Active, c.State.PlayerHero.State);
            Assert.NotEqual(PlayerActivity.Captive, c.State.Player.Activity);
        }
    }
}
