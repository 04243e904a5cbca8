/*
 * xUnit tests that drive the hero side of Campaign through its public calls: keep access,
 * attributes and focus, perks and party roles, companions, courtship, marriage, children and
 * heirs, conversations, notables and recruits, education, the encyclopedia, abilities, difficulty,
 * culture and persuasion. Most tests start from Fixture.Campaign, and a few build through
 * CampaignFactory.Create. The helpers chain together: HireCompanion waits a day for a wanderer,
 * WinRowena pays the keep and repeats courtship, and NewbornChild builds on WinRowena. Tests often
 * write state directly (gold, level, skills, BornDay) to reach a case quickly, then check the
 * reason strings, where an empty string means the action is allowed.
 */
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class HeroesTests
    {
        /// <summary>
        /// This matches the player hero id that Fixture assigns.
        /// </summary>
        const string Me = "hero.player";

        /// <summary>
        /// The target day is fixed before looping, and Step is called until the clock reaches it.
        /// With n = 0, no step runs.
        /// </summary>
        static void Days(Campaign c, int n) { long end = c.State.Clock.Day + n; while (c.State.Clock.Day < end) c.Step(); }

        /// <summary>
        /// This finds the first hero with exactly that name, and throws when there is none.
        /// </summary>
        static Hero Noble(Campaign c, string name) => c.State.Heroes.First(h => h.Name == name);

        // The first day brings a wanderer to Harrowgate's tavern, where the player is.
        static Hero HireCompanion(Campaign c)
        {
            // One day is enough for the wanderer to appear. Single also checks that exactly one
            // companion is on offer.
            Days(c, 1);
            var wanderer = c.AvailableCompanions().Single();
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.RecruitCompanion(wanderer.Id).Ok);
            // Hiring costs exactly the wanderer's HireCost and nothing more.
            Assert.Equal(gold - wanderer.HireCost, c.State.PlayerClan.Gold);
            return wanderer;
        }

        // Wins Rowena Harrow's favour: relations at their best, the keep's guards paid, talks repeated past the cooldown.
        static Hero WinRowena(Campaign c)
        {
            // The gold is enough to cover the bribe and every courtship talk, so money never stops
            // the loop.
            c.State.PlayerClan.Gold = 20000;
            var rowena = Noble(c, "Rowena Harrow");
            // Before the bribe, an unaffiliated player is barred from the keep, and the reason
            // says so.
            Assert.Equal("You need to get into the keep to meet Rowena Harrow: bribe the guards, or come as a member of the realm.", c.CourtReason(rowena.Id));
            Assert.True(c.BribeKeepGuards().Ok);
            // Relations are pushed up by 100 so that courtship can succeed.
            c.AdjustClanRelation("clan.player", rowena.ClanId, 100);
            // Before the first talk there is no courtship record. The null-conditional then yields
            // null, which is not true, so the loop still runs. At most eight talks are tried.
            for (int i = 0; i < 8 && c.CourtshipOf(rowena.Id)?.Won != true; i++)
            {
                Assert.Equal("", c.CourtReason(rowena.Id));
                Assert.True(c.Court(rowena.Id).Ok);
                // Moving LastTalkDay back two days clears the talk cooldown without stepping the
                // clock, which would change other state.
                c.CourtshipOf(rowena.Id).LastTalkDay -= 2;
            }
            // Eight talks must be enough to win her favour.
            Assert.True(c.CourtshipOf(rowena.Id).Won);
            return rowena;
        }

        // Married to Rowena, the player has a child born the next day.
        static Hero NewbornChild(Campaign c)
        {
            var rowena = WinRowena(c);
            // The proposal's result is not checked here; the test CourtANobleAndMarry covers it.
            c.Propose(rowena.Id);
            // Setting the due day to today makes the next day step deliver the birth.
            rowena.ChildDueDay = c.State.Clock.Day;
            Days(c, 1);
            // Single checks that exactly one child was born.
            return c.ChildrenOf(c.State.PlayerHero).Single();
        }

        [Fact]
        public void TheKeepIsOpenToTheRealmOrForABribe()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get("town.harrowgate");
            Assert.True(Campaign.HasKeep(town));
            // For a player outside any realm, the free-access reason is empty and there is no
            // access.
            Assert.Equal("", c.KeepFreeAccessReason(town));
            Assert.False(c.HasKeepAccess(town));
            // Joining the realm that holds the town grants access without a bribe.
            c.State.PlayerClan.KingdomId = "kingdom.north";
            Assert.Equal("House Harrow hold it for your realm.", c.KeepFreeAccessReason(town));
            Assert.True(c.HasKeepAccess(town));
            // Slipped in disguise, the player is kept out of the keep, paid or not.
            c.State.Crime.DisguisedSettlementId = town.Id;
            Assert.False(c.HasKeepAccess(town));
            Assert.Equal("Not while you're in disguise.", c.KeepBribeReason());
        }

        /// <summary>
        /// The bribe must last only the visit: leaving the town and entering again takes the access
        /// away.
        /// </summary>
        [Fact]
        public void AKeepBribeLastsOnlyTheVisit()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get("town.harrowgate");
            // The fixture's default gold is enough to pay the guards.
            Assert.True(c.BribeKeepGuards().Ok);
            Assert.True(c.HasKeepAccess(town));
            c.LeaveSettlement();
            c.TryEnterSettlement(c.State.PlayerParty, town);
            Assert.False(c.HasKeepAccess(town));
        }

        [Fact]
        public void InvestAttributeAndFocusThenRetrain()
        {
            var c = Fixture.Campaign();
            var me = c.State.PlayerHero;
            // Level 4 earns one attribute point, which raises strength to 3. A second attribute is
            // then refused.
            me.Level = 4;
            Assert.True(c.InvestHeroAttribute(Me, "strength").Ok);
            Assert.Equal(3, c.HeroAttribute(me, "strength"));
            Assert.Equal("An attribute point comes every 4 levels.", c.HeroAttributeChoiceReason(Me, "agility"));
            Assert.True(c.InvestHeroFocus(Me, "one_handed").Ok);
            // Focus and attribute both widen the learning limit: 40 + 20 + 30.
            Assert.Equal(90, c.HeroLearningLimit(me, "one_handed"));
            // The quote carries the state revision it was made at, and RetrainHero accepts only
            // that revision.
            var quote = c.QuoteHeroRetraining(Me);
            Assert.True(quote.Allowed, quote.Reason);
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.RetrainHero(Me, quote.ExpectedRevision).Ok);
            // Retraining clears all focus points but keeps invested attributes, and it costs
            // exactly 500 gold.
            Assert.Empty(me.SkillFocus);
            Assert.Equal(3, c.HeroAttribute(me, "strength"));
            Assert.Equal(gold - 500, c.State.PlayerClan.Gold);
        }

        [Fact]
        public void FocusLimitsAndStaleRetraining()
        {
            var c = Fixture.Campaign();
            var me = c.State.PlayerHero;
            // Level 20 gives enough focus points to put five into bow.
            me.Level = 20;
            for (int i = 0; i < 5; i++) Assert.True(c.InvestHeroFocus(Me, "bow").Ok);
            Assert.Equal("Five focus points is the most.", c.HeroFocusChoiceReason(Me, "bow"));
            var mate = HireCompanion(c);
            // Companions cannot take focus in Diplomacy.
            Assert.StartsWith("Only you learn Diplomacy", c.HeroFocusChoiceReason(mate.Id, "diplomacy"));
            // Level 1 gives two focus points; corrupt records block all spending.
            mate.Level = 1; mate.Xp = 0;
            Assert.True(c.InvestHeroFocus(mate.Id, "scouting").Ok);
            Assert.True(c.InvestHeroFocus(mate.Id, "scouting").Ok);
            Assert.Equal("Level up to earn another focus point.", c.HeroFocusChoiceReason(mate.Id, "medicine"));
            // A focus value of 9 is above the cap of five, which marks the records invalid and
            // blocks all spending.
            mate.SkillFocus["scouting"] = 9;
            Assert.Equal("This hero's focus records are invalid.", c.HeroFocusChoiceReason(mate.Id, "medicine"));
            var quote = c.QuoteHeroRetraining(Me);
            // Touch moves the revision forward, so the earlier quote is stale and refused, and bow
            // keeps its 5 points.
            c.State.Touch();
            Assert.False(c.RetrainHero(Me, quote.ExpectedRevision).Ok);
            Assert.Equal(5, me.SkillFocus["bow"]);
        }

        [Fact]
        public void ChooseAPerkAndItsPairIsClosed()
        {
            var c = Fixture.Campaign();
            var me = c.State.PlayerHero;
            // With no Scouting, the perk is refused for needing 25; setting Scouting to 30 meets
            // that.
            Assert.Equal("Requires 25 Scouting.", c.HeroPerkChoiceReason(Me, "perk.scout.pathfinder"));
            me.Skills["scouting"] = 30;
            Assert.True(c.ChooseHeroPerk(Me, "perk.scout.pathfinder").Ok);
            Assert.Equal("The other perk of this pair is already chosen.", c.HeroPerkChoiceReason(Me, "perk.scout.keen_eye"));
            // The leader covers the unfilled scout role, so the perk counts for the party while the skill holds.
            Assert.True(c.HasRolePerk(c.State.PlayerParty, PartyRole.Scout, "perk.scout.pathfinder"));
            // Dropping Scouting to 10, below the perk's 25, takes the perk away from the party
            // while the choice itself stays.
            me.Skills["scouting"] = 10;
            Assert.False(c.HasRolePerk(c.State.PlayerParty, PartyRole.Scout, "perk.scout.pathfinder"));
        }

        [Fact]
        public void HireACompanionAndGiveThemARole()
        {
            var c = Fixture.Campaign();
            var party = c.State.PlayerParty;
            var mate = HireCompanion(c);
            // A freshly hired companion is counted as present in the player's party.
            Assert.True(Campaign.IsPresentPartyHero(party, mate));
            mate.Skills["medicine"] = 80;
            // RoleSkill reads the holder's skill in the role's subject, here medicine at 80.
            Assert.True(c.AssignPartyRole(PartyRole.Surgeon, mate.Id).Ok);
            Assert.Same(mate, c.RoleHolder(party, PartyRole.Surgeon));
            Assert.Equal(80, c.RoleSkill(party, PartyRole.Surgeon));
        }

        [Fact]
        public void RolesFallBackAndCompanionsComeAndGo()
        {
            var c = Fixture.Campaign();
            var party = c.State.PlayerParty;
            // The gold is enough to hire the companion and later rehire them.
            c.State.PlayerClan.Gold = 5000;
            var mate = HireCompanion(c);
            // This first assignment is not checked; the surgeon assignment after it takes the
            // companion away from scout.
            c.AssignPartyRole(PartyRole.Scout, mate.Id);
            Assert.True(c.AssignPartyRole(PartyRole.Surgeon, mate.Id).Ok);
            // One role at a time: the scout post went back to the leader.
            Assert.Same(c.State.PlayerHero, c.RoleHolder(party, PartyRole.Scout));
            // At this low health the companion no longer holds the role, and the player covers it
            // again.
            mate.Health = 0.1;
            Assert.Same(c.State.PlayerHero, c.RoleHolder(party, PartyRole.Surgeon));
            // Dismissal clears the companion's clan and every role assignment, and puts them back
            // on offer.
            Assert.True(c.DismissCompanion(mate.Id).Ok);
            Assert.Equal("", mate.ClanId);
            Assert.Empty(party.RoleAssignments);
            Assert.Contains(mate, c.AvailableCompanions());
            Assert.Equal("Pick yourself or a companion.", c.PartyRoleAssignmentReason(PartyRole.Scout, mate.Id));
            // Rehired, then separated and found again in this town.
            Assert.True(c.RecruitCompanion(mate.Id).Ok);
            // Sheltering removes the companion from the party at its current spot. Rejoining in
            // the same town brings them back.
            c.ShelterCompanion(mate, party.Position, "lost in the crowd");
            Assert.False(Campaign.IsPresentPartyHero(party, mate));
            Assert.True(c.RejoinCompanion(mate.Id).Ok);
            Assert.True(Campaign.IsPresentPartyHero(party, mate));
            // Renown 0 fixes the companion limit low. Filler companions are added until the count
            // reaches that limit, and after a day the newly offered wanderer is refused with the
            // limit of 3.
            c.State.PlayerClan.Renown = 0;
            while (c.CompanionCount() < c.CompanionLimit()) c.State.Heroes.Add(new Hero { Id = c.State.Ids.Allocate("hero"), Name = "Extra", Occupation = HeroOccupation.Companion, ClanId = "clan.player" });
            Days(c, 1);
            Assert.StartsWith("Your clan has room for 3 companions", c.CompanionRecruitmentReason(c.AvailableCompanions().Single().Id));
        }

        [Fact]
        public void CourtANobleAndMarry()
        {
            var c = Fixture.Campaign();
            var rowena = WinRowena(c);
            long gold = c.State.PlayerClan.Gold;
            // The gift is quoted before proposing, because the proposal changes both clans' gold.
            long gift = c.MarriageGiftFor(rowena);
            var herClan = c.State.Clans.Get(rowena.ClanId);
            var oldParty = c.State.Parties.Get(rowena.PartyId);
            // Proposing moves her into the player's clan and party, disbands her old party, and
            // transfers the gift.
            Assert.True(c.Propose(rowena.Id).Ok);
            Assert.Same(rowena, c.SpouseOf(c.State.PlayerHero));
            Assert.Equal("clan.player", rowena.ClanId);
            Assert.True(Campaign.IsPresentPartyHero(c.State.PlayerParty, rowena));
            Assert.Equal(gold - gift, c.State.PlayerClan.Gold);
            Assert.Equal(PartyState.Disbanded, oldParty.State);
            // The gift is measured against her clan's starting gold in the scenario, which assumes
            // her clan's gold has not otherwise changed.
            Assert.Equal(gift, herClan.Gold - c.Content.Scenarios.Get("scenario.vale").Clans.First(x => x.Id == herClan.Id).Gold);
        }

        [Fact]
        public void MarriageRulesHoldAndChildrenAreBorn()
        {
            var c = Fixture.Campaign();
            var me = c.State.PlayerHero;
            var aldric = Noble(c, "Aldric Harrow");
            // A hero who can't be a match for the player gets a reason containing "can't marry".
            Assert.Contains("can't marry", c.MarriageReason(me, aldric));
            var rowena = WinRowena(c);
            // A proposal still needs relations of at least 0 with her clan.
            c.AdjustClanRelation("clan.player", rowena.ClanId, -150);
            Assert.StartsWith("Aldric Harrow won't agree", c.ProposeReason(rowena.Id));
            // Raising relations by 100 brings them back up far enough for the proposal to be
            // accepted.
            c.AdjustClanRelation("clan.player", rowena.ClanId, 100);
            Assert.True(c.Propose(rowena.Id).Ok);
            // Once married, the player is refused any other match.
            Assert.Equal(me.Name + " is already married.", c.MarriageReason(me, Noble(c, "Livia Solari")));
            rowena.ChildDueDay = c.State.Clock.Day;
            Days(c, 1);
            var child = c.ChildrenOf(me).Single();
            Assert.Equal("clan.player", child.ClanId);
            // Both parents are sorted by id, so the comparison does not depend on the order
            // ParentsOf returns them in.
            Assert.Equal(new[] { me, rowena }.OrderBy(h => h.Id), c.ParentsOf(child).OrderBy(h => h.Id));
            // After the birth, the due day goes back to -1.
            Assert.Equal(-1, rowena.ChildDueDay);
            Assert.Equal(child.Name + " is not of age.", c.MarriageReason(child, aldric));
        }

        [Fact]
        public void ADeadRulersHeirIsChosen()
        {
            var c = Fixture.Campaign();
            var rowena = WinRowena(c);
            c.Propose(rowena.Id);
            // The player's death with a spouse alive leaves an heir to pick: the clock pauses with
            // that reason and companion commands are blocked.
            c.HeroDies(c.State.PlayerHero, "of a fever");
            Assert.True(c.AwaitingHeir);
            Assert.Equal("Choose your heir", c.State.Clock.PauseReason);
            Assert.Equal("Choose your heir first.", c.CompanionCommandReason());
            // The new spouse is the only candidate.
            Assert.Equal(new[] { rowena }, c.HeirCandidates());
            Assert.True(c.ChooseHeir(rowena.Id).Ok);
            Assert.False(c.AwaitingHeir);
            Assert.Same(rowena, c.State.PlayerHero);
            Assert.Equal(rowena.Id, c.State.PlayerClan.LeaderHeroId);
            Assert.Equal(rowena.Id, c.State.PlayerParty.LeaderHeroId);
            // The heir becomes the player hero, clan leader and party leader, and is placed first
            // in the party's hero list.
            Assert.Equal(rowena.Id, c.State.PlayerParty.Troops.Heroes[0]);
        }

        [Fact]
        public void WithoutFamilyTheLineEndsAndAiClansPassOn()
        {
            var c = Fixture.Campaign();
            // Without spouse or children the line ends, and no heir is asked for.
            c.HeroDies(c.State.PlayerHero, "");
            Assert.True(c.LineEnded);
            Assert.Equal("Nobody needs to succeed you.", c.HeirReason("hero.player"));
            // An AI lord's death passes the clan's lead to the next grown noble.
            var harrow = c.State.Clans.Get("clan.harrow");
            // For an AI clan, the leader's death passes the lead on automatically, with no choice
            // to make.
            c.HeroDies(c.State.Heroes.Get(harrow.LeaderHeroId), "");
            Assert.Equal(Noble(c, "Rowena Harrow").Id, harrow.LeaderHeroId);
        }

        [Fact]
        public void TalkToAHeroAndTakeAnOption()
        {
            var c = Fixture.Campaign();
            var rowena = Noble(c, "Rowena Harrow");
            // A "released" memory makes the hero greet the player with thanks on the first line.
            c.RememberHero(rowena, "released");
            var talk = c.StartConversation(rowena.Id);
            Assert.EndsWith("You set me free once. I have not forgotten.", talk.Lines.Single());
            Assert.Equal("Of " + c.State.Clans.Get(rowena.ClanId).Name, talk.Title);
            // Courting is offered but disabled here, and choosing it fails.
            var court = talk.Options.Single(o => o.Id == "court");
            Assert.False(court.Enabled);
            Assert.False(c.ChooseConversationOption(talk, "court").Ok);
            // Choosing an option replaces the hero's lines and records the player's line.
            Assert.True(c.ChooseConversationOption(talk, "about").Ok);
            Assert.StartsWith("I am Rowena Harrow", talk.Lines.Single());
            Assert.Equal("Tell me about yourself.", talk.PlayerLine);
            // Saying goodbye ends the talk and clears its options.
            c.ChooseConversationOption(talk, "bye");
            Assert.True(talk.Ended);
            Assert.Empty(talk.Options);
            // A hero who is not here can't be talked to, and StartConversation returns null for
            // them.
            Assert.Equal("Osric Grey is not here.", c.TalkReason(Noble(c, "Osric Grey").Id));
            Assert.Null(c.StartConversation(Noble(c, "Osric Grey").Id));
            // The guard shares news once; asking a second time in the same talk fails.
            var guard = c.StartTownConversation("visit.guard", 3);
            Assert.Equal("Guard", guard.Name);
            Assert.True(c.ChooseConversationOption(guard, "news").Ok);
            Assert.False(c.ChooseConversationOption(guard, "news").Ok);
        }

        [Fact]
        public void HireThroughTalkAndAgesStillWhenAgeingIsOff()
        {
            var c = Fixture.Campaign();
            Days(c, 1);
            var wanderer = c.AvailableCompanions().Single();
            var talk = c.StartConversation(wanderer.Id);
            // Hiring through the talk works like RecruitCompanion, and the hire option then
            // disappears.
            Assert.True(c.ChooseConversationOption(talk, "hire").Ok);
            Assert.True(c.IsOwnedCompanion(wanderer));
            Assert.DoesNotContain(talk.Options, o => o.Id == "hire");
            // With ageing off, the age after three days is equal to six decimal places.
            c.SetFamilyRule("aging", false);
            double age = c.HeroAge(wanderer);
            Days(c, 3);
            Assert.Equal(age, c.HeroAge(wanderer), 6);
        }

        [Fact]
        public void EverySettlementHasANotableWhoProvidesItsRecruits()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get("town.harrowgate");
            var notable = c.SettlementNotable(town.Id);
            // Each settlement except hideouts has exactly one notable.
            Assert.Equal(c.State.Settlements.Count(s => s.Type != Core.Content.SettlementType.Hideout), c.State.Notables.Count);
            notable.IsAlive = false;
            // A day after the notable dies, a successor of generation 1 takes the place and the
            // dead one is removed.
            Days(c, 1);
            var next = c.SettlementNotable(town.Id);
            Assert.Equal(1, next.Generation);
            Assert.DoesNotContain(notable, c.State.Notables);
            // A relation change of 150 is clamped at 100.
            c.AdjustNotableRelation(next.Id, 150, "test");
            Assert.Equal(100, next.PlayerRelation);
        }
    
        [Fact]
        public void HiredVolunteersComeBackOfTheCulturesTroops()
        {
            var c = CampaignFactory.Create(Pack.Load(), new NewCampaignOptions { Seed = 11, ScenarioId = "scenario.vale", StartId = "start.wanderer", PlayerName = "Ada" });
            var town = c.CurrentSettlement();
            c.State.PlayerClan.Gold = 20000;
            c.AdjustNotableRelation(c.SettlementNotable(town.Id).Id, 100, "test");
            // Gold and top relation allow every available slot to be hired by its index, which
            // empties them all.
            for (int i = 0; i < town.Recruits.Count; i++) if (town.Recruits[i].Available) Assert.True(c.Recruit(i).Ok);
            Assert.DoesNotContain(town.Recruits, slot => slot.Available);
            // After three days some slots refill, and every refilled unit comes from the culture's
            // TownRecruits table.
            Days(c, 3);
            var table = c.Content.Culture(town.CultureId).TownRecruits.Select(w => w.Unit).ToList();
            Assert.Contains(town.Recruits, slot => slot.Available);
            Assert.All(town.Recruits.Where(slot => slot.Available), slot => Assert.Contains(slot.UnitId, table));
        }

        [Fact]
        public void AVillageWithFiftyDamageOrMoreRecruitsNobodyUntilItIsRepaired()
        {
            var c = CampaignFactory.Create(Pack.Load(), new NewCampaignOptions { Seed = 7, ScenarioId = "scenario.vale", StartId = "start.wanderer", PlayerName = "Ada" });
            var village = c.State.Settlements.First(s => s.Type == Core.Content.SettlementType.Village);
            foreach (var slot in village.Recruits) slot.Available = false;
            // With damage set at 70, no slot refills on the first day and recruiting is refused;
            // after a second day a slot is available again.
            village.VillageRecovery = new VillageRecoveryState { Damage = 70 };
            Days(c, 1);
            Assert.Equal(village.Name + " is too damaged to recruit (50/100).", c.RecruitSlotRelationReason(village, village.Recruits[0], c.State.PlayerClanId));
            Assert.DoesNotContain(village.Recruits, slot => slot.Available);
            Days(c, 1);
            Assert.Contains(village.Recruits, slot => slot.Available);
        }

        [Fact]
        public void ChildrenAreRaisedStageByStage()
        {
            var c = Fixture.Campaign();
            var child = NewbornChild(c);
            Assert.Empty(c.EducationDue());
            // Moving BornDay back 2 × 84 days ages the child two years, which makes the "family"
            // stage due.
            child.BornDay -= 2 * 84;
            var (due, step) = c.EducationDue().Single();
            Assert.Same(child, due);
            Assert.Equal("family", step.StageId);
            // A later stage can't be chosen before its time.
            Assert.Equal(child.Name + " is not ready for that.", c.EducationReason(child.Id, "childhood", "books"));
            // The "smiths" choice gives smithing 10, one smithing focus point and endurance 3, and
            // leaves no attribute points.
            Assert.True(c.ChooseEducation(child.Id, "family", "smiths").Ok);
            Assert.Equal(10, child.Skill("smithing"));
            Assert.Equal(1, child.SkillFocus["smithing"]);
            Assert.Equal(3, c.HeroAttribute(child, "endurance"));
            Assert.Equal(0, c.HeroAttributePointsAvailable(child));
            // A stage left open is decided once the next falls due.
            child.BornDay -= 10 * 84;
            Days(c, 1);
            Assert.Equal("adolescence", c.EducationDue().Single().Item2.StageId);
            Assert.True(child.Education.ContainsKey("childhood"));
        }

        [Fact]
        public void TheLastStageLeftOpenIsDecidedAsTheChildComesOfAge()
        {
            var c = Fixture.Campaign();
            var child = NewbornChild(c);
            // Sixteen years in, after three days the adulthood stage is due and left open.
            child.BornDay -= 16 * 84;
            Days(c, 3);
            Assert.Equal("adulthood", c.EducationDue().Single().Item2.StageId);
            int skills = child.Skills.Values.Sum();
            // BornDay = today + 2 − 1512 makes the child 1510 days old now and 1512, eighteen
            // years of 84 days, after two steps.
            child.BornDay = c.State.Clock.Day + 2 - 18 * 84;
            Days(c, 2);
            Assert.True(c.IsGrown(child));
            var choice = Core.Content.CharacterCreation.LifeStageChoice("adulthood", child.Education["adulthood"]);
            // Coming of age decides adulthood, so the skill total rises by exactly that choice's
            // bonuses.
            Assert.Equal(skills + choice.SkillBonuses.Values.Sum(), child.Skills.Values.Sum());
        }

        [Fact]
        public void EncyclopediaListsFiltersAndPages()
        {
            var c = Fixture.Campaign();
            var clans = c.EncyclopediaEntries(EncyclopediaCategory.Clans);
            // Sorting by renown, highest first, and filtering on the northern realm gives exactly
            // these three clans in this order.
            var query = new EncyclopediaQuery { Sort = "Renown", Descending = true };
            query.Toggle("Realm", c.State.Kingdoms.Get("kingdom.north").Name);
            Assert.Equal(new[] { "clan.harrow", "clan.grey", "clan.ashby" }, Campaign.EncyclopediaFilter(clans, query).Select(e => e.Link.Substring("Clans:".Length)));
            // Clans with no realm show up under an Independent facet.
            Assert.Contains("Independent", Campaign.EncyclopediaFacets(clans)["Realm"]);
            var rowena = Noble(c, "Rowena Harrow");
            var page = c.EncyclopediaPage(EncyclopediaLinks.For(EncyclopediaCategory.Clans, "clan.harrow"));
            Assert.Contains(page.Sections.Single(x => x.Title == "Members").Rows, r => r.Link == EncyclopediaLinks.For(EncyclopediaCategory.Heroes, rowena.Id));
            // A list link and an unknown hero id both yield no page.
            Assert.Null(c.EncyclopediaPage("list:Clans"));
            Assert.Null(c.EncyclopediaPage("Heroes:nobody"));
            Assert.Equal("Rowena Harrow", c.EncyclopediaSearch("rowena", 60).Single().Title);
            Assert.True(c.ToggleEncyclopediaBookmark(page.Link).Ok);
            Assert.True(c.IsEncyclopediaBookmark(page.Link));
            // Bookmarking an unknown unit fails. Toggling the clan page a second time removes it,
            // which leaves the list empty.
            Assert.False(c.ToggleEncyclopediaBookmark("Units:unit.none").Ok);
            c.ToggleEncyclopediaBookmark(page.Link);
            Assert.Empty(c.EncyclopediaBookmarks);
        }
    
        [Fact]
        public void CompanionApprovalRisesWithCoinAndDefeatsDriveThemAway()
        {
            var c = Fixture.Campaign();
            var mate = HireCompanion(c);
            var talk = c.StartConversation(mate.Id);
            long gold = c.State.PlayerClan.Gold;
            // Giving coin costs 100 gold and lifts approval to 3. The option is then blocked for
            // the rest of the week.
            Assert.True(c.ChooseConversationOption(talk, "coin").Ok);
            Assert.Equal(3, c.Approval(mate));
            Assert.Equal(gold - 100, c.State.PlayerClan.Gold);
            Assert.Equal("You gave them coin this week.", talk.Options.Single(o => o.Id == "coin").Reason);
            while (c.IsOwnedCompanion(mate)) c.CompanionsReactToBattle(false);
            Assert.Equal("", mate.ClanId);
            Assert.False(Campaign.IsPresentPartyHero(c.State.PlayerParty, mate));
            Assert.Equal(2, c.DrainEvents().Count(e => e.Text.Contains(mate.Name)));
        }
    
        [Fact]
        public void DivorceSendsTheSpouseHomeAndEndedLinesPassToKin()
        {
            var c = Fixture.Campaign();
            var me = c.State.PlayerHero;
            var rowena = WinRowena(c);
            c.Propose(rowena.Id);
            // An empty reason means divorce is allowed. It sends her back to her old clan and
            // blocks remarrying her.
            Assert.Equal("", c.DivorceReason());
            Assert.True(c.Divorce().Ok);
            Assert.Null(c.SpouseOf(me));
            Assert.Equal("clan.harrow", rowena.ClanId);
            Assert.EndsWith("ended in divorce.", c.MarriageReason(me, rowena));
            // Osric Grey dies the last of his line; his daughter Rowena's clan inherits.
            var osric = Noble(c, "Osric Grey");
            // Making Osric her father links the lines, so when his clan ends, a day later, its
            // castle passes to her clan; an unrelated clan is untouched.
            rowena.FatherId = osric.Id;
            c.HeroDies(osric, "");
            Days(c, 1);
            Assert.True(c.State.Clans.Get("clan.grey").IsEliminated);
            Assert.Equal("clan.harrow", c.State.Settlements.Get("castle.greyhold").OwnerClanId);
            Assert.False(c.State.Clans.Get("clan.calder").IsEliminated);
        }
    
        [Fact]
        public void AbilitiesAreLearnedAndAtMostFiveAreOn()
        {
            var c = Fixture.Campaign();
            var mate = HireCompanion(c);
            var ids = Enumerable.Range(1, 6).Select(i => "ability.a" + i).ToList();
            // Six valid ids are imported and the malformed one is rejected. The display name is
            // taken from the id's last part.
            Assert.Equal(6, c.ImportAbilities(ids.Select(id => new AbilityDef { Id = id }).Append(new AbilityDef { Id = "not.an.ability" })));
            Assert.Equal("a1", c.AbilityName("ability.a1"));
            // Learning all six leaves five active. Turning one off frees a slot for the sixth.
            foreach (var id in ids) c.LearnAbility(mate, id);
            Assert.Equal(5, c.ActiveAbilityCount(mate));
            Assert.False(c.AbilityActive(mate, "ability.a6"));
            Assert.StartsWith("A hero can use at most 5", c.AbilityToggleReason(mate.Id, "ability.a6", true));
            Assert.True(c.SetAbilityActive(mate.Id, "ability.a1", false).Ok);
            Assert.True(c.SetAbilityActive(mate.Id, "ability.a6", true).Ok);
            // A mounted archetype takes no abilities.
            c.State.PlayerHero.UnitId = "unit.north.knight";
            Assert.Equal("This archetype can't use special abilities.", c.AbilityHeroReason(Me));
        }
    
        [Fact]
        public void AYearKeepsFamiliesConsistent()
        {
            // Seed 11 over 84 days, a year, checks the family invariants: some lord is married,
            // spouses share a clan, leaders belong to their clans, and dead heroes have a death
            // day and no party.
            var c = Fixture.Campaign(11);
            Days(c, 84);
            var s = c.State;
            Assert.Contains(s.Heroes, h => h.Occupation == HeroOccupation.Lord && c.SpouseOf(h) != null);
            Assert.All(s.Heroes.Where(h => c.SpouseOf(h) != null), h => Assert.Equal(h.ClanId, c.SpouseOf(h).ClanId));
            Assert.All(s.Clans.Where(x => !x.IsBandit && !x.IsEliminated && x.LeaderHeroId.Length > 0), x => Assert.Equal(x.Id, s.Heroes.Get(x.LeaderHeroId).ClanId));
            Assert.All(s.Heroes.Where(h => h.State == HeroState.Dead), h => Assert.True(h.DeathDay >= 0 && h.PartyId.Length == 0));
        }
    
        [Fact]
        public void DifficultyPresetsFillEverySetting()
        {
            var c = Fixture.Campaign();
            // Relaxed halves the damage the player takes. Changing a single option turns the
            // preset into Custom, which can't be picked directly, and 3 is out of range for
            // ai_lords.
            Assert.Equal("Normal", c.DifficultyPreset);
            Assert.True(c.SetDifficultyPreset("Relaxed").Ok);
            Assert.Equal(0.5, c.Settings.PlayerDamageTaken);
            Assert.Equal("Relaxed", c.DifficultyPreset);
            Assert.True(c.SetDifficultyOption("ai_lords", 2).Ok);
            Assert.Equal("Custom", c.DifficultyPreset);
            Assert.False(c.SetDifficultyOption("ai_lords", 3).Ok);
            Assert.False(c.SetDifficultyPreset("Custom").Ok);
        }
    
        [Fact]
        public void NewKinJoinTheClanAndThePartySkillIsTheBestAtHand()
        {
            var c = Fixture.Campaign();
            var harrow = c.State.Clans.Get("clan.harrow");
            // The new kin takes the clan's name, is 20 years old and is in town, so they are
            // listed among the nobles here.
            var kin = c.NewKin(harrow, HeroSex.Female, 20, c.State.Settlements.Get("town.harrowgate"), new Core.Common.RandomStream("t", 1), new System.Collections.Generic.HashSet<string>(), true, "");
            Assert.EndsWith(" Harrow", kin.Name);
            Assert.Equal(20, c.HeroYears(kin));
            Assert.Contains(kin, c.NoblesHere());
            var mate = HireCompanion(c);
            mate.Skills["tactics"] = 70; mate.Skills["scouting"] = 90;
            // Tactics is not a role skill, so the best value in the party counts, which is the
            // companion's 70.
            Assert.Equal(70, c.Skill("tactics"));
            // Scouting is a role skill: the leader covers the unfilled role.
            Assert.Equal(c.State.PlayerHero.Skill("scouting"), c.Skill("scouting"));
            c.AssignPartyRole(PartyRole.Scout, mate.Id);
            // Once the companion holds the scout role, their 90 counts instead of the player's.
            Assert.Equal(90, c.Skill("scouting"));
        }

        [Fact]
        public void ChangingCultureIsPaidInTownAndSpreadsToHeldTowns()
        {
            var c = Fixture.Campaign();
            Assert.Equal("Your clan is already Northmarch.", c.CultureChangeReason("culture.north"));
            Assert.Equal("That culture is not in this campaign.", c.CultureChangeReason("culture.raiders"));
            // The change costs 5000, so with 6000 the clan keeps 1000 and both clan and hero take
            // the new culture.
            Assert.Equal("You need 5,000 denars.", c.CultureChangeReason("culture.south"));
            c.State.PlayerClan.Gold = 6000;
            Assert.True(c.ChangePlayerCulture("culture.south").Ok);
            Assert.Equal(("culture.south", "culture.south", 1000L), (c.State.PlayerClan.CultureId, c.State.PlayerHero.CultureId, c.State.PlayerClan.Gold));
            // The hero's archetypes follow the new culture.
            Assert.All(c.HeroArchetypes(Me), u => Assert.Equal("culture.south", u.Culture));
            var town = c.State.Settlements.Get("town.harrowgate");
            town.OwnerClanId = "clan.player";
            // After 70 days under the player's clan, the town shows a 25% share of the new
            // culture. After 61 days under another clan, that share is cleared.
            Days(c, 70);
            Assert.Equal("Northmarch, 25% " + c.CultureName("culture.south"), c.SettlementCultureText(town));
            town.OwnerClanId = c.State.Clans.First(x => !x.IsBandit && !x.IsPlayerClan).Id;
            Days(c, 61);
            Assert.Equal(("", 0.0), (town.TakenCultureId, town.TakenCultureShare));
        }

        [Fact]
        public void CustomFactionComesInAsACultureOnce()
        {
            var c = Fixture.Campaign();
            var f = new TabsBannerlord.Core.Content.CustomFactionDef { Name = "Sea Wolves", Color = "#224466" };
            // A custom faction needs at least two units before it can be added.
            Assert.Equal("Sea Wolves needs at least two units.", c.AddCustomCultureReason(f));
            f.Units.Add(new TabsBannerlord.Core.Content.CustomFactionUnitDef { Name = "Oar", TabsUnitId = "tabs.a", Tier = 1 });
            f.Units.Add(new TabsBannerlord.Core.Content.CustomFactionUnitDef { Name = "Jarl", TabsUnitId = "tabs.b", Tier = 4 });
            // The culture id and unit ids come from the name with spaces removed and the text in
            // lower case; the hero unit is the faction's first unit.
            Assert.True(c.AddCustomCulture(f).Ok);
            Assert.Contains("culture.custom.seawolves", c.CampaignCultureIds());
            Assert.Equal("unit.custom.seawolves.1", c.Content.Cultures.Get("culture.custom.seawolves").HeroUnit);
            Assert.Single(c.State.CustomContent.Cultures);
            // The same faction can't be added twice.
            Assert.Equal("Sea Wolves is already in this campaign.", c.AddCustomCulture(f).Message);
        }

        [Fact]
        public void HeroFightsAsAnotherTroopAndTakesANewName()
        {
            var c = Fixture.Campaign();
            Assert.True(c.ChangeHeroArchetype(Me, "unit.north.knight").Ok);
            Assert.Equal("unit.north.knight", c.State.PlayerHero.UnitId);
            // Picking the same unit again is refused, and so is a unit of another culture.
            Assert.Equal("Player already fights as " + c.UnitDef("unit.north.knight").Name + ".", c.ArchetypeChangeReason(Me, "unit.north.knight"));
            Assert.Equal("Player can't fight as that.", c.ArchetypeChangeReason(Me, "unit.south.lord"));
            var lord = c.State.Heroes.First(h => h.Occupation == HeroOccupation.Lord);
            // Only the player and companions can change archetype, and only the player's clan can
            // be renamed.
            Assert.Equal("Pick yourself or a companion.", c.ArchetypeChangeReason(lord.Id, lord.UnitId));
            Assert.Equal("You can only rename your own clan.", c.RenameHero(lord.Id, "Bob").Message);
            Assert.Equal("The new name cannot hold control characters or < >.", c.RenameHero(Me, "<b>").Message);
            // Names with control characters or angle brackets are refused, and surrounding spaces
            // are trimmed.
            Assert.True(c.RenameHero(Me, "  Aldric  ").Ok);
            Assert.Equal("Aldric", c.State.PlayerHero.Name);
        }

        [Fact]
        public void PersuadeAClanHeadToSwear()
        {
            var c = Fixture.Campaign();
            var head = Noble(c, "Osric Grey"); var here = c.CurrentSettlement();
            // Osric is brought to the current settlement, by his party if he has one or else
            // himself, so the talk can start. The town is then handed to the player.
            if (c.State.Parties.Get(head.PartyId) is { } p) { p.State = PartyState.InSettlement; p.CurrentSettlementId = here.Id; } else head.SettlementId = here.Id;
            c.ChangeSettlementOwner(here, "clan.player");
            var talk = c.StartConversation(head.Id);
            // Without a realm of their own, the player can't offer vassalage.
            Assert.Equal("Only a ruler can offer vassalage.", talk.Options.Single(o => o.Id == "persuade").Reason);
            // A lord asked for work gives a quest, and has nothing more while it is in hand.
            Assert.True(c.ChooseConversationOption(talk, "work").Ok);
            // Exactly one quest is active, given by the clan head.
            Assert.Equal(head.Id, Assert.Single(c.ActiveQuests).GiverId);
            Assert.Equal("You already have their task in hand.", talk.Options.Single(o => o.Id == "work").Reason);
            c.State.PlayerClan.Renown = 250; c.State.PlayerClan.Gold = 5000;
            // Renown 250 and 5000 gold are enough to found a kingdom. The reason is shown if
            // founding fails.
            Assert.True(c.FoundKingdom("Greymark").Ok, c.FoundKingdomReason("Greymark"));
            c.State.PlayerClan.Influence = 50;
            // At ease 0 the persuasion is lost and the clan stays closed. At ease 10 a retry wins
            // with two rounds left.
            c.Settings.PersuasionEase = 0;
            talk = c.StartConversation(head.Id);
            Assert.True(c.ChooseConversationOption(talk, "persuade").Ok, c.PersuadeReason(head));
            while (!talk.Persuasion.Finished) c.ChooseConversationOption(talk, "argue");
            Assert.False(talk.Persuasion.Won);
            Assert.StartsWith("This clan requires", c.QuoteClanRecruitment(head.ClanId).Reason);
            c.Settings.PersuasionEase = 10;
            // The oath option stays blocked until persuasion succeeds.
            Assert.StartsWith("Persuade Osric first", talk.Options.Single(o => o.Id == "oath").Reason);
            Assert.True(c.ChooseConversationOption(talk, "persuade").Ok);
            while (!talk.Persuasion.Finished) c.ChooseConversationOption(talk, "argue");
            Assert.True(talk.Persuasion.Won);
            Assert.Equal(2, talk.Persuasion.RoundsLeft);
            // Talked round, the clan head hears an offer for the oath at the barter table.
            Assert.True(c.ChooseConversationOption(talk, "oath").Ok);
            Assert.Equal(BarterKind.Recruit, talk.Barter.Kind);
            // Balancing the barter makes the offer acceptable, and the clan then joins the
            // player's new kingdom.
            Assert.True(c.BalanceBarter(talk.Barter).Ok);
            Assert.True(c.OfferBarter(talk.Barter).Ok, c.EvaluateBarter(talk.Barter).Why);
            Assert.Equal(c.State.PlayerClan.KingdomId, c.State.Clans.Get(head.ClanId).KingdomId);
        }
    }
}
