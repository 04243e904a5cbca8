/*
 * Drives the campaign's story features through fresh fixture campaigns, in which the player starts
 * in Harrowgate. It covers the tutorial's steps, developer time skips and gold, story events and
 * their answers, quests from notables and the tavern, and the developer siege and field scenario
 * builders. Each fact builds its own campaign or content pack and works it through public commands
 * and Step calls. It then checks state fields, log text and refusal messages, matching the
 * messages word for word.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    /// <summary>
    /// Every fact builds its own campaign, so no state is shared between facts and they can run in
    /// any order.
    /// </summary>
    public class StoriesTests
    {
        /// <summary>
        /// An unknown chapter id is refused. The accepted list drops the repeated "trade" and
        /// stores "basics" ahead of "trade", so the stored order is not the order the caller gave.
        /// </summary>
        [Fact]
        public void TutorialStepsForwardAndBack()
        {
            var c = Fixture.Campaign();
            Assert.False(c.StartTutorial(new[] { "nothing" }).Ok);
            Assert.True(c.StartTutorial(new[] { "trade", "basics", "trade" }).Ok);
            Assert.Equal(new[] { "basics", "trade" }, c.State.Tutorial.Chapters);
            Assert.False(c.UpdateTutorial()); // the welcome has no check: Next only
            // Three Next calls move from the welcome step to step 4 of the basics chapter, the
            // step asking for a visit to a town.
            c.TutorialNext(); c.TutorialNext(); c.TutorialNext();
            var v = c.TutorialView();
            Assert.Equal(("basics", 4), (v.ChapterId, v.StepNumber));
            // Each UpdateTutorial call does one thing: the first only marks the step done, and the
            // second moves to the next step.
            Assert.True(c.UpdateTutorial()); // in Harrowgate already: stamped done
            Assert.True(c.TutorialView().Done);
            Assert.True(c.UpdateTutorial()); // then moves on
            Assert.Equal("Recruit soldiers", c.TutorialView().Title);
            // Going back shows the earlier step again with Done cleared, since completion is
            // checked anew rather than stored.
            c.TutorialBack();
            Assert.Equal("Visit a town", c.TutorialView().Title);
            Assert.False(c.TutorialView().Done); // a step met before is met again, not remembered
            // Step is forced to 0 so that Back has no earlier step to go to, and the view stays on
            // the welcome.
            c.State.Tutorial.Step = 0; c.TutorialBack(); // the very first step: nothing before it
            Assert.Equal("Welcome", c.TutorialView().Title);
        }

        /// <summary>
        /// A signal heard while a different step is shown is not kept for later. Only a signal sent
        /// while its own step is showing lets UpdateTutorial succeed.
        /// </summary>
        [Fact]
        public void TutorialSignalsCountOnlyForTheirStep()
        {
            var c = Fixture.Campaign();
            c.StartTutorial(new[] { "basics" });
            c.TutorialSignal("party"); // heard on the welcome step
            while (c.TutorialView().Title != "Your party") c.TutorialNext();
            // The "party" signal heard earlier on the welcome step does not carry over, so the
            // check fails here.
            Assert.False(c.UpdateTutorial());
            c.TutorialSignal("party");
            Assert.True(c.UpdateTutorial());
            while (c.TutorialActive) c.TutorialNext();
            // Pressing Next past the last step ends the tutorial: TutorialActive turns false and
            // the view reports Finished.
            Assert.True(c.TutorialView().Finished);
        }
    
        /// <summary>
        /// Covers the developer time skip, which is blocked while tools are off or an encounter is
        /// pending, and developer gold changes, which stop at an empty treasury.
        /// </summary>
        [Fact]
        public void DeveloperSkipOfTimeAdvancesTheClock()
        {
            var c = Fixture.Campaign();
            // With DeveloperTools off the skip does not run, and Stopped carries a non-empty
            // reason.
            Assert.False(c.DeveloperSkipTime(60, 10).Stopped.Length == 0); // tools off as chosen
            c.State.DeveloperTools = true;
            long start = c.State.Clock.Minute;
            var r = c.DeveloperSkipTime(1440, 10000);
            Assert.Equal("", r.Stopped);
            // The clock moves forward by exactly the Minutes reported. An empty Stopped means
            // nothing interrupted the skip, and Minutes is at least the 1440 asked for.
            Assert.Equal(start + r.Minutes, c.State.Clock.Minute);
            Assert.True(r.Minutes >= 1440);
            // DeveloperSkipFinished writes the log line, and a skip of 1440 minutes reads as one
            // day.
            c.DeveloperSkipFinished(r.Minutes, r.Stopped);
            Assert.Contains("skipped 1 day", c.State.Log.Last().Text);
            // A pending encounter id alone is enough to refuse the skip. It is cleared again
            // before the gold checks.
            c.State.Player.PendingEncounterId = "enc.x";
            Assert.Equal("Resolve the current encounter first.", c.DeveloperSkipTime(60, 10).Stopped);
            c.State.Player.PendingEncounterId = "";
            // Removing far more gold than the clan holds still succeeds and leaves the treasury at
            // 0, not negative.
            Assert.True(c.DeveloperAddGold(-1_000_000_000_000).Ok);
            Assert.Equal(0, c.State.PlayerClan.Gold);
            // Once the treasury is at 0, any further removal is refused with this message.
            Assert.Equal("Your treasury is already empty.", c.DeveloperAddGold(-1).Message);
        }
    
        /// <summary>
        /// Forces a story event to come due, answers it and checks the cooldown, the speaker,
        /// refusals, the gold paid and the history entry.
        /// </summary>
        [Fact]
        public void AStoryEventFiresAndItsAnswerTakesEffect()
        {
            var c = Fixture.Campaign();
            Assert.Equal("Nothing's waiting on you.", c.ChooseEventOption("give").Message);
            // Setting NextDay to today makes an event due. The loop then steps, at most 200 times,
            // until one is pending.
            c.State.StoryEvents.NextDay = c.State.Clock.Day;
            for (int i = 0; i < 200 && !c.EventPending; i++) c.Step();
            var p = c.State.StoryEvents.Pending;
            Assert.Contains(p.EventId, new[] { "event.alms", "event.brawl" }); // in Harrowgate: a town's events
            // Firing an event sets that event's cooldown to 120 days after the day it fired.
            Assert.Equal(c.State.Clock.Day + 120, c.State.StoryEvents.CooldownUntilDay[p.EventId]);
            var prompt = c.PendingEventPrompt();
            Assert.Equal("Harrowgate", prompt.SpeakerRole);
            // An option id the prompt does not offer is refused.
            Assert.Equal("That choice is not open.", c.ChooseEventOption("nope").Message);
            long gold = c.State.PlayerClan.Gold;
            // With no gold, the first (paying) option is refused with its reason and the event
            // stays pending, so the same option can be chosen once gold is restored.
            c.State.PlayerClan.Gold = 0; // the paying answer is refused with its reason, and stays open
            Assert.StartsWith("You cannot spare", c.ChooseEventOption(prompt.Options[0].Id).Message);
            c.State.PlayerClan.Gold = gold;
            Assert.True(c.ChooseEventOption(prompt.Options[0].Id).Ok);
            // The chosen option costs exactly the event's Amount, clears the pending event, and
            // adds one history entry holding the option's text.
            Assert.Equal(gold - p.Amount, c.State.PlayerClan.Gold);
            Assert.False(c.EventPending);
            Assert.Equal(prompt.Options[0].Text, c.State.StoryEvents.History.Single().Choice);
        }

        /// <summary>
        /// Developer event starts are refused while tools are off, for unknown ids, and while
        /// another event is pending. Once a battle is remembered, a start with no id picks the
        /// battlefield event.
        /// </summary>
        [Fact]
        public void DeveloperEventsNeedTheToolsAndAKnownId()
        {
            var c = Fixture.Campaign();
            Assert.False(c.DeveloperStartEvent().Ok);
            c.State.DeveloperTools = true;
            Assert.Equal("Unknown event.", c.DeveloperStartEvent("event.none").Message);
            // Records a battle so that the no-argument start below picks the battlefield event,
            // which the next assertion checks is event.spoils.
            c.RememberBattle(null, null, true, true);
            Assert.True(c.DeveloperStartEvent().Ok); // just after a victory: the battlefield's event
            Assert.Equal("event.spoils", c.State.StoryEvents.Pending.EventId);
            Assert.Equal("Something's already waiting for your answer.", c.DeveloperStartEvent().Message);
            int morale = c.State.PlayerParty.Morale;
            // The "bury" answer to event.spoils raises party morale by exactly 3 and clears the
            // pending event, so the next start is allowed.
            c.ChooseEventOption("bury");
            Assert.Equal(morale + 3, c.State.PlayerParty.Morale);
            // An event named by id starts whatever the current context, and it carries its own
            // context, here Camp.
            Assert.True(c.DeveloperStartEvent("event.campfire").Ok); // a named event comes whatever the context
            Assert.Equal("Camp", c.State.StoryEvents.Pending.Context);
        }
    
        /// <summary>
        /// A Harrowgate notable gives the grain quest. Deliveries are partial until the goal is
        /// met, and the notable can be asked again once the quest is done.
        /// </summary>
        [Fact]
        public void AQuestIsTakenProgressedAndCompleted()
        {
            var c = Fixture.Campaign();
            var giver = c.SettlementNotable("town.harrowgate");
            Assert.True(c.AskForWork(giver.Id, out string id).Ok);
            var q = c.Quest(id);
            Assert.Equal("quest.grain", q.TemplateId);
            // While the notable's quest is active, asking them again is refused.
            Assert.Equal("You already have their task in hand.", c.QuestWorkReason(giver.Id));
            Assert.Null(c.QuestPrompt(id, "")); // no grain in the bags: nothing to decide
            var cargo = c.State.PlayerParty.Cargo;
            // Carrying one grain short of the goal gives the quest a decision in this place.
            cargo["good.grain"] = q.Goal - 1;
            Assert.Single(c.QuestsWithDecisionHere());
            // Delivering hands over every grain carried. Progress becomes Goal - 1, the quest
            // stays Active, and the grain key is removed from the cargo rather than left at 0.
            Assert.Null(c.QuestPrompt(id, "deliver")); // all the grain carried is handed over
            Assert.Equal((q.Goal - 1, QuestStatus.Active), (q.Progress, q.Status));
            Assert.False(cargo.ContainsKey("good.grain"));
            // Five more grain is four more than the single one still needed. Only one is taken, so
            // four stay in the cargo and the quest succeeds.
            cargo["good.grain"] = 5;
            long gold = c.State.PlayerClan.Gold; int relation = giver.PlayerRelation;
            Assert.Null(c.QuestPrompt(id, "deliver"));
            Assert.Equal((QuestStatus.Succeeded, 4), (q.Status, cargo["good.grain"]));
            // On success the reward is paid into the clan's gold and the giver's relation with the
            // player rises.
            Assert.Equal(gold + q.Reward, c.State.PlayerClan.Gold);
            Assert.True(giver.PlayerRelation > relation);
            Assert.Single(c.JournalEntries(false));
            Assert.Equal("", c.QuestWorkReason(giver.Id)); // done: they may ask again
        }

        /// <summary>
        /// The tavern stranger's quest points to a site that is already found. Searching it there
        /// completes the quest, pays the reward and frees the site.
        /// </summary>
        [Fact]
        public void TheStrangersTaleLeadsToASiteWhereSearchingFindsTheKeepsake()
        {
            var c = Fixture.Campaign();
            Assert.True(c.AskForWork("tavern:town.harrowgate", out string id).Ok);
            // The quest has a single place entry. Its first five characters are dropped to get the
            // site id.
            var site = c.Site(c.QuestPlacesFor(id).Single().Substring(5));
            Assert.True(site.Found); // the stranger says where it is
            Assert.Equal(id, site.QuestId);
            // The party must leave the settlement before it is moved onto the site's position.
            c.LeaveSettlement();
            c.State.PlayerParty.Position = site.Position;
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.ChooseSiteOption(site.Id, "search").Ok);
            Assert.Equal(QuestStatus.Succeeded, c.Quest(id).Status);
            Assert.Equal(gold + c.Quest(id).Reward, c.State.PlayerClan.Gold);
            // Once the quest is done, the site no longer holds the quest's id.
            Assert.Equal("", site.QuestId);
        }

        /// <summary>
        /// Work requests fail for ids that give no work and for taverns the player is not in. A
        /// tracked quest past its deadline fails on the next Step, which clears its site, its
        /// tracking and its tavern.
        /// </summary>
        [Fact]
        public void QuestsRefuseStrangersAndFailWhenTimeRunsOut()
        {
            var c = Fixture.Campaign();
            Assert.Equal("Nobody here has work for you.", c.QuestWorkReason("hero.player"));
            // The first town other than Harrowgate is used, so the player is not there to ask.
            Assert.Equal("You must be there to ask.", c.QuestWorkReason("tavern:" + c.State.Settlements.First(s => s.Type == SettlementType.Town && s.Id != "town.harrowgate").Id));
            Assert.True(c.AskForWork("tavern:town.harrowgate", out string id).Ok);
            Assert.True(c.TrackQuest(id).Ok);
            Assert.Equal(id, c.TrackedQuest.Id);
            Assert.NotEqual("town.harrowgate", c.QuestPlacesFor(id).Single());
            // The clock is put one minute past the deadline, and the next-day and next-hour marks
            // are set to that same minute so that a single Step reaches them.
            c.State.Clock.Minute = c.Quest(id).DeadlineMinute + 1;
            c.State.Clock.NextDayMinute = c.State.Clock.Minute; c.State.Clock.NextHourMinute = c.State.Clock.Minute;
            c.Step();
            Assert.Equal(QuestStatus.Failed, c.Quest(id).Status);
            // A failed quest's site stops waiting for it, and the failed quest stops being the
            // tracked one.
            Assert.DoesNotContain(c.KnownSites(), x => x.QuestId == id); // its place no longer waits for it
            Assert.Null(c.TrackedQuest);
            // The tavern's tale is told only once: after failure it refuses further work, and the
            // failed quest cannot be abandoned.
            Assert.Equal("That story has been told.", c.QuestWorkReason("tavern:town.harrowgate"));
            Assert.False(c.AbandonQuest(id).Ok);
        }

        /// <summary>
        /// Builds the developer siege campaign from one setup three ways: camp only, attacking, and
        /// defending. Each build reflects the setup's troops, clans and fortress.
        /// </summary>
        [Fact]
        public void SiegeTestCampaignIsBuiltFromASetup()
        {
            var content = Pack.Load();
            var setup = DeveloperSiegeScenario.DefaultSetup(content, false, 24, 913, true);
            Assert.Equal("", DeveloperSiegeScenario.SetupReason(content, setup));
            var c = DeveloperSiegeScenario.Create(content, setup);
            var fort = DeveloperSiegeScenario.FortressOf(content, setup.Enemy.ClanId);
            Assert.Equal(fort, c.PlayerSiege.SettlementId); // the camp stands before the enemy clan's fortress
            Assert.Equal(SiegeStage.Preparing, c.PlayerSiege.Stage);
            // The player party's stacks, keyed by unit id with their totals, match the setup's
            // troop dictionary exactly.
            Assert.Equal(setup.Player.Troops, c.State.PlayerParty.Troops.Stacks.ToDictionary(t => t.UnitId, t => t.Total));
            Assert.Equal(setup.Enemy.Total, c.State.Settlements.Require(fort).Garrison.TotalTroops);
            // The player's clan takes the kingdom of the clan chosen in the setup.
            Assert.Equal(c.State.Clans.Require(setup.Player.ClanId).KingdomId, c.State.PlayerClan.KingdomId);

            setup.CampOnly = false; // attacking: the camp is ready and the assault begins, a battle to fight
            var a = DeveloperSiegeScenario.Create(content, setup);
            Assert.Equal(SiegeStage.Assault, a.PlayerSiege.Stage);
            // With the assault underway, PrepareBattle needs no argument and includes the enemy
            // setup's units among the combatants.
            var plan = a.PrepareBattle(null);
            Assert.Contains(plan.Manifest.Combatants, x => setup.Enemy.Troops.ContainsKey(x.UnitId));
            Assert.Equal("map.bannerlord_siege_v1", plan.Map.Id); // fought on the fortified battlefield
            var works = a.PlayerSiege.Works; // as the panel promises: one breach, a tower and a ram
            // The works match the panel: the left wall is down and the right stands, with an
            // operational siege tower in slot 5 and a battering ram in slot 6.
            Assert.True(works.LeftWallHealth <= 0 && works.RightWallHealth > 0);
            Assert.Contains(works.Attackers, e => e.Slot == 5 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational);
            Assert.Contains(works.Attackers, e => e.Slot == 6 && e.Kind == SiegeEngineKind.BatteringRam && e.IsOperational);

            setup.Defend = true; // defending: the player's clan holds its fortress, the enemy lord camps before it
            var d = DeveloperSiegeScenario.Create(content, setup);
            var held = d.State.Settlements.Require(DeveloperSiegeScenario.FortressOf(content, setup.Player.ClanId));
            Assert.Equal(d.State.PlayerClanId, held.OwnerClanId);
            Assert.NotNull(d.SiegeForSettlement(held.Id));
            // In defence, the setup's player total is split between the fortress garrison and the
            // player party, and the two add up to the total.
            Assert.Equal(setup.Player.Total, held.Garrison.TotalTroops + d.State.PlayerParty.Troops.TotalTroops);
        }

        /// <summary>
        /// SetupReason and Create agree: Create throws InvalidOperationException whose message is
        /// the same reason SetupReason gives.
        /// </summary>
        [Fact]
        public void BadSiegeSetupIsRefusedWithItsReason()
        {
            var content = Pack.Load();
            var setup = DeveloperSiegeScenario.DefaultSetup(content);
            // With both sides in the same clan, the reason ends with "are not at war.".
            setup.Enemy.ClanId = setup.Player.ClanId;
            string why = DeveloperSiegeScenario.SetupReason(content, setup);
            Assert.EndsWith("are not at war.", why);
            Assert.Equal(why, Assert.Throws<InvalidOperationException>(() => DeveloperSiegeScenario.Create(content, setup)).Message);
            setup = DeveloperSiegeScenario.DefaultSetup(content);
            // Each check starts from a fresh default setup, so only one fault is tested at a time.
            setup.Player.Troops.Clear();
            Assert.Equal("Your side needs troops.", DeveloperSiegeScenario.SetupReason(content, setup));
        }

        /// <summary>
        /// The field scenario carries the setup's site seed into FieldSiteOverride, starts with an
        /// encounter already pending, and gives the player 20 troops, the count passed to
        /// DefaultSetup.
        /// </summary>
        [Fact]
        public void FieldTestCampaignMeetsTheEnemyOnTheSetupsGround()
        {
            var content = Pack.Load();
            var setup = DeveloperFieldScenario.DefaultSetup(content, 20);
            setup.Site.Seed = 7;
            var c = DeveloperFieldScenario.Create(content, setup);
            Assert.Equal(7, c.FieldSiteOverride.Seed);
            Assert.NotNull(c.PendingPlayerEncounter);
            Assert.Equal(20, c.State.PlayerParty.Troops.TotalTroops);
        }
    }
}
