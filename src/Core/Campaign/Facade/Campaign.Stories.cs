/*
 * The stories area's facade: ceremonies (cut scenes), story events, quests, the tutorial and the
 * developer tools' campaign side, forwarded under the names their callers use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>What a developer skip of time ran: whole steps' minutes, and why it stopped early ("" when it did not).</summary>
    public sealed class DeveloperSkipResult { public int Minutes; public string Stopped = ""; }

    public sealed partial class Campaign
    {
        /// <summary>
        /// Created on first access and reused after that; the system is built with this campaign,
        /// and the members below only forward to it.
        /// </summary>
        CutScenesSystem _cutScenes; internal CutScenesSystem CutScenesSystem => _cutScenes ??= new CutScenesSystem(this);

        /// <summary>
        /// Read from the system on every access, so it changes as soon as the system's pending
        /// request does.
        /// </summary>
        public CutSceneRequest PendingCutScene => CutScenesSystem.Pending;
        public void DismissCutScene(CutSceneRequest request) => CutScenesSystem.Dismiss(request);
        public string CeremonyReason(CutSceneRequest request) => CutScenesSystem.CeremonyReason(request);
        public BattlePlan PrepareCeremonyScene(CutSceneRequest request) => CutScenesSystem.PrepareCeremonyScene(request);

        /// <summary>
        /// Built lazily on first access and then reused, the same way as the cut-scene system
        /// above.
        /// </summary>
        TutorialSystem _tutorial; internal TutorialSystem TutorialSystem => _tutorial ??= new TutorialSystem(this);
        /// <summary>
        /// Static because it reads a static member of TutorialSystem, so no campaign is needed.
        /// </summary>
        public static IReadOnlyList<TutorialChapterDef> TutorialChapters => TutorialSystem.Chapters;
        /// <summary>
        /// Reads State.Tutorial directly without creating the tutorial system; a null tutorial
        /// state counts as inactive.
        /// </summary>
        public bool TutorialActive => State.Tutorial?.Active == true;
        public CommandResult StartTutorial(IEnumerable<string> chapters) => TutorialSystem.StartTutorial(chapters);
        public void StopTutorial() => TutorialSystem.StopTutorial();
        public void TutorialNext() => TutorialSystem.TutorialNext();
        public void TutorialBack() => TutorialSystem.TutorialBack();
        public void SkipTutorialChapter() => TutorialSystem.SkipTutorialChapter();
        public void SetTutorialMinimised(bool minimised) => TutorialSystem.SetTutorialMinimised(minimised);
        public void TutorialSignal(string name) => TutorialSystem.TutorialSignal(name);
        public bool UpdateTutorial() => TutorialSystem.UpdateTutorial();
        public TutorialView TutorialView() => TutorialSystem.View();

        /// <summary>
        /// A lazy filter over every quest in state, so each enumeration sees the statuses as they
        /// are at that moment; DailyStories copies it with ToList before ending quests in its loop.
        /// </summary>
        public IEnumerable<QuestState> ActiveQuests => State.Quests.Quests.Where(q => q.Status == QuestStatus.Active);

        // ---- Quests: a notable's grain, a lord's debt, a tavern stranger's lost keepsake ----
        public static IEnumerable<string> QuestTemplateIds => new[] { "quest.grain", "quest.debt", "quest.tale" };
        /// <summary>
        /// Cargo key for grain; deliveries for the grain quest are taken from this entry of the
        /// player party's cargo.
        /// </summary>
        const string QuestGrain = "good.grain";

        /// <summary>"" always: no quest of this build holds the player back from other business.</summary>
        public string QuestActionReason() { return ""; }
        /// <summary>
        /// First quest with this id, or null; ids are "quest." plus State.Quests.NextNumber, which
        /// OfferQuest raises after each quest it creates, so they do not repeat.
        /// </summary>
        public QuestState Quest(string id) => State.Quests.Quests.FirstOrDefault(q => q.Id == id);
        /// <summary>
        /// Searches only ActiveQuests, so this is null both when nothing is tracked and when the
        /// tracked quest has ended.
        /// </summary>
        public QuestState TrackedQuest => ActiveQuests.FirstOrDefault(q => q.Id == State.Quests.TrackedId);
        /// <summary>
        /// Builds a full prompt for each active quest only to test it for null: a quest counts when
        /// the party stands at its one current place and, for grain, carries some grain.
        /// </summary>
        public List<QuestState> QuestsWithDecisionHere() => ActiveQuests.Where(q => QuestPrompt(q.Id, "") != null).ToList();
        /// <summary>
        /// Each journal line is stamped with the clock's current minute, and Touch marks the state
        /// as changed.
        /// </summary>
        internal void QuestLog(QuestState q, string text) { q.Log.Add(new Quests.QuestLogLine { Minute = State.Clock.Minute, Text = text }); State.Touch(); }
        /// <summary>
        /// An id with the "site:" prefix has those five characters stripped and names a discovery
        /// site; any other id is looked up as a settlement. For example, "site:x" gives
        /// Site("x").Name. Null or unknown ids give "".
        /// </summary>
        string PlaceName(string id) => (id ?? "").StartsWith("site:", StringComparison.Ordinal) ? Site(id.Substring(5))?.Name ?? "" : State.Settlements.Get(id)?.Name ?? "";

        /// <summary>The giver's name: a notable, a tavern's stranger, or a lord of another clan; "" for anyone else.</summary>
        string GiverName(string giverId)
        {
            // A tavern giver's id is "tavern:" plus a settlement id, and the giver is nameless.
            if ((giverId ?? "").StartsWith("tavern:", StringComparison.Ordinal)) return "A stranger";
            var hero = State.Heroes.Get(giverId);
            // A living notable with this id is named first; otherwise only a lord whose clan is
            // not the player's is named. Anyone else, a dead notable included, gets "", which
            // GiverPlace and QuestWorkReason treat as nobody offering work.
            return State.Notables.FirstOrDefault(n => n.Id == giverId && n.IsAlive)?.Name ?? (hero != null && hero.Occupation == HeroOccupation.Lord && hero.ClanId != State.PlayerClanId ? hero.Name : "");
        }

        /// <summary>Where the giver is met: a notable's settlement, the tavern's, a lord's where he stays.</summary>
        string GiverPlace(string giverId)
        {
            // An empty name means there is no giver, so there is no place where the giver is met.
            if (GiverName(giverId).Length == 0) return "";
            // Strips the seven characters of "tavern:" to reach the settlement; an unknown
            // settlement gives "".
            if (giverId.StartsWith("tavern:", StringComparison.Ordinal)) return State.Settlements.Get(giverId.Substring(7))?.Id ?? "";
            // This lookup ignores IsAlive, but the name check above has already turned away dead
            // notables.
            var n = State.Notables.FirstOrDefault(x => x.Id == giverId);
            if (n != null) return n.SettlementId;
            var hero = State.Heroes.Get(giverId);
            // The hero is not null here: GiverName names a giver who is not a notable only when
            // State.Heroes.Get found a lord.
            var party = State.Parties.Get(hero.PartyId);
            // A lord is met only while he is active. Without a party he is at his own settlement.
            // With a party he is met only while that party is inside a settlement; a party on the
            // map gives "".
            return hero.State != HeroState.Active ? "" : party == null ? hero.SettlementId ?? "" : party.State == PartyState.InSettlement ? party.CurrentSettlementId : "";
        }

        /// <summary>
        /// Checks run in this order: no place for the giver, the player not at that place, a
        /// general block, a tavern tale already told, then a task from the same giver still active.
        /// "" means work may be asked for.
        /// </summary>
        public string QuestWorkReason(string giverId)
        {
            string place = GiverPlace(giverId), blocked = QuestActionReason();
            if (place.Length == 0) return "Nobody here has work for you.";
            if (CurrentSettlement()?.Id != place) return "You must be there to ask.";
            if (blocked.Length > 0) return blocked;
            // A tavern gives one tale for the whole campaign: every quest is checked, finished
            // ones included. Other givers may offer again once their quest is no longer active.
            if (giverId.StartsWith("tavern:", StringComparison.Ordinal) && State.Quests.Quests.Any(q => q.GiverId == giverId)) return "That story has been told.";
            return ActiveQuests.Any(q => q.GiverId == giverId) ? "You already have their task in hand." : "";
        }

        /// <summary>
        /// questId stays "" unless a quest is actually created.
        /// </summary>
        public CommandResult AskForWork(string giverId, out string questId)
        {
            questId = "";
            string reason = QuestWorkReason(giverId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // The template follows the giver: a tavern id gives the tale, any hero (a lord, after
            // the checks above) gives the debt, and anyone else, a notable, gives grain.
            return OfferQuest(giverId.StartsWith("tavern:", StringComparison.Ordinal) ? "quest.tale" : State.Heroes.Get(giverId) != null ? "quest.debt" : "quest.grain", giverId, out questId);
        }

        /// <summary>
        /// Skips QuestWorkReason, so there is no need to stand at the giver's place and no
        /// duplicate check; the giver must still have a place, because OfferQuest needs a home
        /// settlement.
        /// </summary>
        public CommandResult DeveloperOfferQuest(string templateId, string giverId, out string questId)
        {
            questId = "";
            string reason = DeveloperCampaignReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            if (!QuestTemplateIds.Contains(templateId)) return CommandResult.Fail("Unknown quest.");
            return GiverPlace(giverId).Length == 0 ? CommandResult.Fail("Choose someone here to give it.") : OfferQuest(templateId, giverId, out questId);
        }

        /// <summary>
        /// Needs GiverPlace(giverId) to name an existing settlement; both callers check this before
        /// calling.
        /// </summary>
        CommandResult OfferQuest(string tpl, string giverId, out string questId)
        {
            questId = "";
            var home = State.Settlements.Get(GiverPlace(giverId));
            // The named "quests" stream; QuestPrompt draws from it again for the debt collection
            // roll.
            var rng = State.Random.Get("quests");
            // The deadline is twenty days of 1440 minutes each: a quest started at minute 1000 is
            // due at 1000 + 28800 = 29800. The id uses NextNumber before it is raised, and it is
            // raised only on success, so a failed offer uses up no number.
            var q = new QuestState { Id = "quest." + State.Quests.NextNumber, TemplateId = tpl, GiverId = giverId, SettlementId = home.Id, StartMinute = State.Clock.Minute, DeadlineMinute = State.Clock.Minute + 20 * 1440L, Goal = 1 };
            // For the debt this is the nearest other town. For grain and the tale it is the
            // nearest village not bound to home; grain never reads it, and the tale only requires
            // that one exists. Ties on distance are broken by ordinal id, so the pick is
            // repeatable.
            var target = State.Settlements.Where(s => s.Id != home.Id && (tpl == "quest.debt" ? s.Type == SettlementType.Town : s.Type == SettlementType.Village && s.BoundTo != home.Id))
                .OrderBy(s => Vec2.Distance(s.Position, home.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            // Grain asks for a number of sacks drawn with Range(5, 11) and pays 45 denars a sack
            // through Round10: 7 sacks give 315 before rounding. The debt has two steps,
            // collecting and handing over, hence a goal of 2.
            if (tpl == "quest.grain") { q.Goal = rng.Range(5, 11); q.Title = "Grain for " + home.Name; q.Reward = QuestsNotableSystem.Round10(q.Goal * 45.0); }
            else if (target == null) return CommandResult.Fail("There is no work here now.");
            else if (tpl == "quest.debt") { q.TargetId = target.Id; q.Goal = 2; q.Title = "A debt in " + target.Name; q.Reward = QuestsNotableSystem.Round10(rng.Range(300, 601)); }
            else
            {
                // The stranger's tale leads to the nearest place of the world with no quest at it; the stranger says where it is.
                var site = DiscoverySites.Where(x => x.QuestId.Length == 0).OrderBy(x => Vec2.Distance(x.Position, home.Position)).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                // Every site already holds a quest, so no tale can be offered.
                if (site == null) return CommandResult.Fail("There is no work here now.");
                // Writing the quest id onto the site reserves it; only sites with an empty QuestId
                // are picked, so no two tales share a site, and EndQuest clears the mark.
                q.TargetId = "site:" + site.Id; site.QuestId = q.Id;
                // Reveals the site so the player can travel to it; a site already found keeps the
                // minute it was first found.
                if (!site.Found) { site.Found = true; site.FoundMinute = State.Clock.Minute; }
                q.Title = "The stranger's keepsake"; q.Reward = QuestsNotableSystem.Round10(rng.Range(150, 351));
            }
            // Raised only after every template's checks have passed.
            State.Quests.NextNumber++;
            State.Quests.Quests.Add(q);
            // Uses GiverName, so a tavern quest's journal opens with "A stranger asks for your
            // help."
            QuestLog(q, GiverName(giverId) + " asks for your help. " + QuestSummary(q));
            questId = q.Id;
            return CommandResult.Success("Quest taken: " + q.Title + ".");
        }

        /// <summary>
        /// The tale's target is a "site:" id, which PlaceName turns into the site's name.
        /// </summary>
        string QuestSummary(QuestState q) => q.TemplateId == "quest.grain" ? "Bring " + q.Goal + " sacks of grain to " + PlaceName(q.SettlementId) + "."
            : q.TemplateId == "quest.debt" ? "Collect a debt owed in " + PlaceName(q.TargetId) + " and bring it to " + PlaceName(q.SettlementId) + "."
            : "Search " + PlaceName(q.TargetId) + " for the keepsake the stranger lost there.";

        /// <summary>
        /// Returns at most one place at a time, the one where the next step happens; an unknown or
        /// inactive quest gives an empty sequence.
        /// </summary>
        public IEnumerable<string> QuestPlacesFor(string questId)
        {
            var q = Quest(questId);
            if (q == null || q.Status != QuestStatus.Active) return Enumerable.Empty<string>();
            // Grain is always delivered at the giver's settlement. The debt points to the target
            // town until it is collected (Progress 1), then back home. The tale's progress goes
            // from 0 straight to its goal, so it stays on the site.
            return new[] { q.TemplateId == "quest.grain" || q.Progress > 0 ? q.SettlementId : q.TargetId };
        }

        /// <summary>
        /// First builds the prompt without a choice to check that the option exists, then builds it
        /// again with the choice so that it takes effect.
        /// </summary>
        public CommandResult ChooseQuestOption(string questId, string choice)
        {
            // Besides checking, this first call has no effect on the quest, because an empty
            // choice changes nothing.
            if (QuestPrompt(questId, "")?.Options.Any(o => o.Id == choice) != true) return CommandResult.Fail("Nothing to decide here.");
            // Not null: a prompt exists only for an existing active quest.
            var log = Quest(questId).Log;
            // The log count is taken before the choice, so only the lines that choice adds are
            // returned.
            int before = log.Count;
            QuestPrompt(questId, choice);
            // What the choice did, as the journal tells it; "Not now" does nothing and says nothing.
            return CommandResult.Success(string.Join(" ", log.Skip(before).Select(l => l.Text)));
        }

        /// <summary>What there is to decide about the quest here, null when nothing; a choice is made first when given ("later" closes it).</summary>
        public StoryPrompt QuestPrompt(string questId, string choice)
        {
            var q = Quest(questId);
            // The player's current place: a settlement id when inside one, otherwise "site:" plus
            // the id of a found site the party stands at, otherwise "".
            string here = CurrentSettlement()?.Id ?? (SiteHereId.Length > 0 ? "site:" + SiteHereId : "");
            // First() cannot fail here, because an active quest always yields exactly one place.
            if (q == null || q.Status != QuestStatus.Active || here.Length == 0 || here != QuestPlacesFor(q.Id).First()) return null;
            var prompt = new StoryPrompt { Kind = "quest", SubjectId = q.Id, Title = q.Title, Speaker = GiverName(q.GiverId), SpeakerRole = PlaceName(here) };
            // The party's cargo is changed in place by the delivery below.
            var cargo = State.PlayerParty.Cargo;
            // Offers the smaller of the grain carried and the grain still wanted: carrying 12 with
            // goal 8 and progress 3 offers 5.
            int grain = Math.Min(cargo.TryGetValue(QuestGrain, out int g) ? g : 0, q.Goal - q.Progress);
            // 0.4 plus a third of a percent per point of Skill("charm"), capped at 0.9: charm 90
            // gives 0.7, and charm 150 or more gives 0.9.
            double talk = Math.Min(0.9, 0.4 + Skill("charm") / 300.0);
            if (q.TemplateId == "quest.grain")
            {
                // With no grain to hand over there is nothing to decide, so the quest shows no
                // prompt here.
                if (grain <= 0) return null;
                prompt.Lines.Add(q.Goal - q.Progress + " sacks of grain are still wanted here.");
                prompt.Options.Add(new StoryOption { Id = "deliver", Text = "Hand over " + grain + " sacks" });
            }
            else if (q.TemplateId == "quest.debt" && q.Progress == 0)
            {
                prompt.Lines.Add("The debtor pleads hard times.");
                // The label shows the chance rounded to a whole percent, for example 0.7 shown as
                // 70%.
                prompt.Options.Add(new StoryOption { Id = "collect", Text = "Talk him round (" + (int)Math.Round(talk * 100) + "%; else he pays half)" });
                prompt.Options.Add(new StoryOption { Id = "threaten", Text = "Threaten him", Hint = "The town's guards will hear of it." });
            }
            else if (q.TemplateId == "quest.debt") { prompt.Lines.Add("You have the money owed."); prompt.Options.Add(new StoryOption { Id = "hand", Text = "Hand it over" }); }
            else { prompt.Lines.Add("The stranger said the keepsake was lost somewhere in " + PlaceName(here) + "."); prompt.Options.Add(new StoryOption { Id = "search", Text = "Search the place" }); }
            // "Not now" is added last to every prompt that gets this far.
            prompt.Options.Add(new StoryOption { Id = "later", Text = "Not now" });
            // An empty or unknown choice returns the prompt unchanged and has no effect on the
            // quest.
            if (string.IsNullOrEmpty(choice) || !prompt.Options.Any(o => o.Id == choice)) return prompt;
            // "later" closes the prompt and leaves the quest and its journal untouched.
            if (choice == "later") return null;
            // grain is above zero here, since "deliver" is offered only then; the cargo entry is
            // removed once it reaches zero so no empty entry is left.
            if (choice == "deliver") { cargo[QuestGrain] -= grain; if (cargo[QuestGrain] == 0) cargo.Remove(QuestGrain); q.Progress += grain; QuestLog(q, "You hand over " + grain + " sacks of grain (" + q.Progress + "/" + q.Goal + ")."); }
            else if (choice == "collect" && !State.Random.Get("quests").Chance(talk)) { q.Progress = 1; q.Reward = QuestsNotableSystem.Round10(q.Reward / 2.0); QuestLog(q, "The debtor pays only half."); }
            else if (choice == "collect" || choice == "threaten")
            {
                q.Progress = 1;
                // The crime of 10 goes to the faction of the settlement the player stands in,
                // which for this step is the debt's target town.
                if (choice == "threaten") AddCrime(CrimeFactionOf(State.Settlements.Get(here)), 10, "threatening a debtor in " + PlaceName(here), here);
                QuestLog(q, "The debtor pays in full.");
            }
            else { q.Progress = q.Goal; QuestLog(q, choice == "search" ? "You find the keepsake." : "You hand over the money."); }
            // Grain may need several deliveries; the quest ends on the one that reaches the goal.
            if (q.Progress >= q.Goal) EndQuest(q, QuestStatus.Succeeded, "Done: " + q.Title + ". You earn " + q.Reward + " denars.");
            State.Touch();
            // Returns a fresh prompt for the same quest, which is null once the quest has ended or
            // nothing is left to decide here.
            return QuestPrompt(q.Id, "");
        }

        /// <summary>Closes a quest: a success pays and pleases the giver; a failure or giving up costs their goodwill.</summary>
        void EndQuest(QuestState q, QuestStatus status, string text)
        {
            q.Status = status;
            q.EndedMinute = State.Clock.Minute;
            // Clears the site reserved by a tale so a later tale may use it.
            foreach (var site in DiscoverySites.Where(x => x.QuestId == q.Id)) site.QuestId = "";
            if (State.Quests.TrackedId == q.Id) State.Quests.TrackedId = "";
            // Goodwill change: +5 on success, -5 on failure, and -2 for any other status, such as
            // giving up.
            int delta = status == QuestStatus.Succeeded ? 5 : status == QuestStatus.Failed ? -5 : -2;
            // Only a success pays, booked to the player clan under the quest account.
            if (status == QuestStatus.Succeeded) State.Transact(State.PlayerClan, q.Reward, LedgerAccount.Quest, q.Title);
            var lord = State.Heroes.Get(q.GiverId);
            // A giver who is a hero counts as a lord, so the change goes to the relation between
            // the two clans.
            if (lord != null) AdjustClanRelation(State.PlayerClanId, lord.ClanId, delta);
            else AdjustNotableRelation(q.GiverId, delta, "quest " + status.ToString().ToLowerInvariant());
            QuestLog(q, text);
            // The closing text goes both to the quest's own journal and to the campaign log.
            State.AddLog(LogCategory.Info, text);
        }

        public CommandResult AbandonQuest(string questId)
        {
            var q = Quest(questId);
            // Only an active quest can be given up; a finished one keeps its status.
            if (q == null || q.Status != QuestStatus.Active) return CommandResult.Fail("That quest is not under way.");
            EndQuest(q, QuestStatus.Abandoned, "You gave up: " + q.Title + ".");
            return CommandResult.Success("You gave up " + q.Title + ".");
        }

        public CommandResult TrackQuest(string questId)
        {
            // An empty id clears tracking, and this counts as success.
            if (string.IsNullOrEmpty(questId)) { State.Quests.TrackedId = ""; return CommandResult.Success("No quest is tracked."); }
            var q = Quest(questId);
            if (q == null || q.Status != QuestStatus.Active) return CommandResult.Fail("That quest is not under way.");
            State.Quests.TrackedId = q.Id;
            State.Touch();
            return CommandResult.Success("Tracking " + q.Title + ".");
        }

        public List<Quests.JournalEntry> JournalEntries(bool open)
        {
            // open true lists active quests; false lists every ended one, whether it succeeded,
            // failed or was abandoned. The newest start comes first.
            return State.Quests.Quests.Where(q => (q.Status == QuestStatus.Active) == open).OrderByDescending(q => q.StartMinute).Select(q => new Quests.JournalEntry
            {
                Id = q.Id, Open = open, Succeeded = q.Status == QuestStatus.Succeeded, Tracked = q.Id == State.Quests.TrackedId, CanAbandon = open, Title = q.Title,
                SourceLabel = q.GiverId.StartsWith("tavern:", StringComparison.Ordinal) ? "Tavern" : State.Heroes.Get(q.GiverId) != null ? "Lord" : "Notable",
                GiverName = GiverName(q.GiverId), GiverLink = State.Heroes.Get(q.GiverId) != null ? "hero:" + q.GiverId : "", DeadlineMinute = q.DeadlineMinute, EndedMinute = q.EndedMinute,
                StatusText = q.Status == QuestStatus.Active ? "Under way" : q.Status.ToString(), HasDecisionHere = open && QuestPrompt(q.Id, "") != null, Reward = q.Reward, Summary = QuestSummary(q),
                Objectives = q.TemplateId == "quest.debt"
                    ? new List<Quests.QuestObjective> { new Quests.QuestObjective { Done = q.Progress >= 1, Text = "Collect the debt in " + PlaceName(q.TargetId) }, new Quests.QuestObjective { Done = q.Progress >= 2, Text = "Bring it to " + PlaceName(q.SettlementId) } }
                    : new List<Quests.QuestObjective> { new Quests.QuestObjective { Done = q.Progress >= q.Goal, Text = q.TemplateId == "quest.grain" ? "Grain delivered: " + q.Progress + "/" + q.Goal : "Search " + PlaceName(q.TargetId) } },
                Log = q.Log.ToList(), Places = QuestPlacesFor(q.Id).ToList()
            }).ToList();
        }

        partial void DailyStories()
        {
            // ToList copies the due quests before EndQuest changes their status. The test is
            // strictly less than, so a quest whose deadline equals the current minute survives
            // until the next daily check.
            foreach (var q in ActiveQuests.Where(q => q.DeadlineMinute < State.Clock.Minute).ToList()) EndQuest(q, QuestStatus.Failed, "Time ran out: " + q.Title + ".");
        }

        /// <summary>
        /// Built lazily on first access and reused, like the other systems in this file.
        /// </summary>
        DeveloperSystem _developer; internal DeveloperSystem DeveloperSystem => _developer ??= new DeveloperSystem(this);
        public string DeveloperCampaignReason() => DeveloperSystem.DeveloperCampaignReason();
        public string DeveloperFreeReason() => DeveloperSystem.DeveloperFreeReason();
        public string DeveloperTimeReason() => DeveloperSystem.DeveloperTimeReason();
        public List<Hero> DeveloperHeroes() => DeveloperSystem.DeveloperHeroes();
        public List<UnitDef> DeveloperUnits() => DeveloperSystem.DeveloperUnits();
        public List<Kingdom> DeveloperKingdoms() => DeveloperSystem.DeveloperKingdoms();
        public List<Clan> DeveloperClans() => DeveloperSystem.DeveloperClans();
        public CommandResult DeveloperAddYears(string heroId, int years) => DeveloperSystem.DeveloperAddYears(heroId, years);
        public CommandResult DeveloperAddGold(long amount) => DeveloperSystem.DeveloperAddGold(amount);
        public CommandResult DeveloperSetSkill(string heroId, string skill, int level) => DeveloperSystem.DeveloperSetSkill(heroId, skill, level);
        public CommandResult DeveloperSetAllSkills(string heroId, int level) => DeveloperSystem.DeveloperSetAllSkills(heroId, level);
        public CommandResult DeveloperSetHeroLevel(string heroId, int level) => DeveloperSystem.DeveloperSetHeroLevel(heroId, level);
        public CommandResult DeveloperAddFocus(string heroId, int points) => DeveloperSystem.DeveloperAddFocus(heroId, points);
        public CommandResult DeveloperClearFocus(string heroId) => DeveloperSystem.DeveloperClearFocus(heroId);
        public CommandResult DeveloperClearPerks(string heroId) => DeveloperSystem.DeveloperClearPerks(heroId);
        public CommandResult DeveloperAddRenown(double amount) => DeveloperSystem.DeveloperAddRenown(amount);
        public double DeveloperRenownToNextTier() => DeveloperSystem.DeveloperRenownToNextTier();
        public CommandResult DeveloperAddInfluence(double amount) => DeveloperSystem.DeveloperAddInfluence(amount);
        public CommandResult DeveloperHealParty() => DeveloperSystem.DeveloperHealParty();
        public CommandResult DeveloperAddFood(double amount) => DeveloperSystem.DeveloperAddFood(amount);
        public CommandResult DeveloperAddHorse(string breedId) => DeveloperSystem.DeveloperAddHorse(breedId);
        public CommandResult DeveloperRestoreHorse(string horseId) => DeveloperSystem.DeveloperRestoreHorse(horseId);
        public CommandResult DeveloperTrainHorse(string horseId) => DeveloperSystem.DeveloperTrainHorse(horseId);
        public CommandResult DeveloperAddTroops(string unitId, int count) => DeveloperSystem.DeveloperAddTroops(unitId, count);
        public CommandResult DeveloperClearTroops() => DeveloperSystem.DeveloperClearTroops();
        public DeveloperSkipResult DeveloperSkipTime(int minutes, int maxSteps) => DeveloperSystem.DeveloperSkipTime(minutes, maxSteps);
        public void DeveloperSkipFinished(int minutes, string stopped) => DeveloperSystem.DeveloperSkipFinished(minutes, stopped);
        public CommandResult DeveloperTeleport(string settlementId) => DeveloperSystem.DeveloperTeleport(settlementId);
        public CommandResult DeveloperSetWar(string kingdomId, bool war) => DeveloperSystem.DeveloperSetWar(kingdomId, war);
        public CommandResult DeveloperAddCrime(string settlementId, double amount) => DeveloperSystem.DeveloperAddCrime(settlementId, amount);
        public CommandResult DeveloperRuleKingdom(string kingdomId) => DeveloperSystem.DeveloperRuleKingdom(kingdomId);
        public CommandResult DeveloperCaptureLord() => DeveloperSystem.DeveloperCaptureLord();
        public CommandResult DeveloperJailLord(string settlementId) => DeveloperSystem.DeveloperJailLord(settlementId);
        public CommandResult DeveloperAdjustRelation(string clanId, int delta) => DeveloperSystem.DeveloperAdjustRelation(clanId, delta);

        /// <summary>
        /// Built lazily on first access and reused, like the other systems in this file.
        /// </summary>
        StoryEventsSystem _storyEvents; internal StoryEventsSystem StoryEventsSystem => _storyEvents ??= new StoryEventsSystem(this);
        public bool EventPending => StoryEventsSystem.EventPending;
        public bool RandomEventsEnabled => StoryEventsSystem.RandomEventsEnabled;
        public CommandResult SetRandomEventsEnabled(bool on) => StoryEventsSystem.SetRandomEventsEnabled(on);
        public StoryPrompt PendingEventPrompt() => StoryEventsSystem.PendingEventPrompt();
        public CommandResult ChooseEventOption(string optionId) => StoryEventsSystem.ChooseEventOption(optionId);
        public CommandResult DeveloperStartEvent(string eventId = "") => StoryEventsSystem.DeveloperStartEvent(eventId);
        /// <summary>Every story event as (id, "Title (context)"), for the developer screen's list.</summary>
        public static List<KeyValuePair<string, string>> DeveloperEventList() => StoryEventsSystem.DeveloperEventList();

        /// <summary>A story event: where it can happen (Battle, Settlement, Camp or Road), what Prepare picks for it
        /// (false when it does not fit here), its lines and options, and what an answer does (the summary logged).</summary>
        public sealed class StoryEventDefinition
        {
            public string Id = "", Title = "", Context = "";
            /// <summary>
            /// By default Prepare accepts and fills nothing in, so an event that sets no Prepare,
            /// such as the campfire, has no condition beyond its context.
            /// </summary>
            public Func<Campaign, PendingEventState, RandomStream, bool> Prepare = (c, p, r) => true;
            public Func<Campaign, PendingEventState, List<string>> Lines;
            public Func<Campaign, PendingEventState, List<StoryOption>> Options;
            public Func<Campaign, PendingEventState, string, RandomStream, string> Resolve;
        }

        static StoryOption Opt(string id, string text, string reason = "") => StoryEventsSystem.Opt(id, text, reason);
        static List<string> L(params string[] lines) => StoryEventsSystem.L(lines);
        /// <summary>
        /// Gives "" when nobody was hurt; otherwise a sentence starting with a space, so it can be
        /// appended directly to a result.
        /// </summary>
        string Wounded(RandomStream r) { string who = StoryEventsSystem.WoundOne(r); return who.Length == 0 ? "" : " A " + who.ToLowerInvariant() + " was hurt."; }
        /// <summary>
        /// Event income is paid to the player clan and booked under the events account.
        /// </summary>
        void Earn(long n, string why) => State.Transact(State.PlayerClan, n, LedgerAccount.Events, why);

        /// <summary>The events: a handful, each at most once in 120 days.</summary>
        public static readonly List<StoryEventDefinition> StoryEvents = new List<StoryEventDefinition>
        {
            new StoryEventDefinition { Id = "event.alms", Title = "Hungry children", Context = "Settlement",
                Prepare = (c, p, r) => { p.SettlementId = c.State.PlayerParty.CurrentSettlementId; p.Amount = 20 * r.Range(3, 8); return c.StoryEventsSystem.EventPlace(p) != null; },
                Lines = (c, p) => L("Ragged children follow your men through " + c.StoryEventsSystem.EventPlace(p).Name + ", begging for bread.", "Your soldiers look to you."),
                Options = (c, p) => new List<StoryOption> { Opt("give", "Give them " + c.StoryEventsSystem.Gold(p.Amount) + " for bread", c.StoryEventsSystem.CantAfford(p.Amount)), Opt("ignore", "Walk on") },
                Resolve = (c, p, o, r) =>
                {
                    // Walking on costs 2 morale and costs nothing in gold.
                    if (o == "ignore") { c.StoryEventsSystem.AddMorale(-2); return "Your men grumble at your hard heart."; }
                    // The alms are paid to the settlement Prepare stored, then raise morale by 5.
                    c.StoryEventsSystem.PayPlace(c.StoryEventsSystem.EventPlace(p), p.Amount, "Alms for hungry children");
                    c.StoryEventsSystem.AddMorale(5);
                    return "The children eat tonight, and your men think the better of you.";
                } },
            new StoryEventDefinition { Id = "event.brawl", Title = "A tavern brawl", Context = "Settlement",
                Prepare = (c, p, r) => { p.SettlementId = c.State.PlayerParty.CurrentSettlementId; p.Amount = 50 * r.Range(2, 6); return c.StoryEventsSystem.EventPlace(p)?.Type == SettlementType.Town; },
                Lines = (c, p) => L("Some of your men have wrecked a tavern in " + c.StoryEventsSystem.EventPlace(p).Name + ".", "The keeper wants " + c.StoryEventsSystem.Gold(p.Amount) + " for the damage."),
                Options = (c, p) => new List<StoryOption> { Opt("pay", "Pay for the damage", c.StoryEventsSystem.CantAfford(p.Amount)),
                    Opt("order", "Restore order yourself (" + StoryEventsSystem.Pct(c.StoryEventsSystem.Chance(0.4, "leadership", 300)) + ")") },
                Resolve = (c, p, o, r) =>
                {
                    // Paying settles the brawl with no roll.
                    if (o == "pay") { c.StoryEventsSystem.PayPlace(c.StoryEventsSystem.EventPlace(p), p.Amount, "Damages for a tavern brawl"); return "You pay the keeper and march your men out."; }
                    // Rolls with the same Chance(0.4, "leadership", 300) call used in the option's
                    // label, so the percentage shown comes from the same arguments as the roll.
                    if (r.Chance(c.StoryEventsSystem.Chance(0.4, "leadership", 300))) { c.StoryEventsSystem.AddMorale(4); return "One bellow from you and the brawl is over."; }
                    c.StoryEventsSystem.AddMorale(-4);
                    return "The brawl runs its course before you can stop it." + c.Wounded(r);
                } },
            new StoryEventDefinition { Id = "event.campfire", Title = "Tales by the fire", Context = "Camp",
                Lines = (c, p) => L("The night is long and the fire is warm. An old soldier offers to tell a tale, and the young ones want to spar."),
                Options = (c, p) => new List<StoryOption> { Opt("tale", "Listen to the tale"), Opt("spar", "Let them spar (" + StoryEventsSystem.Pct(c.StoryEventsSystem.Chance(0.5, "tactics", 300)) + ")") },
                Resolve = (c, p, o, r) =>
                {
                    if (o == "tale") { c.StoryEventsSystem.AddMorale(3); return "The tale is old but well told."; }
                    // Each troop stack gains 5 experience per healthy soldier, so a stack with 12
                    // healthy men gains 60.
                    if (r.Chance(c.StoryEventsSystem.Chance(0.5, "tactics", 300))) { foreach (var st in c.State.PlayerParty.Troops.Stacks) st.Xp += 5 * st.Healthy; return "The sparring sharpens your soldiers."; }
                    return "The sparring turns rough." + c.Wounded(r);
                } },
            new StoryEventDefinition { Id = "event.cart", Title = "A broken cart", Context = "Road",
                Prepare = (c, p, r) => { p.SettlementId = c.StoryEventsSystem.NearestPlace(SettlementType.Village, 8)?.Id ?? ""; p.Amount = 25 * r.Range(2, 7); return p.SettlementId.Length > 0; },
                Lines = (c, p) => L("A merchant bound for " + c.StoryEventsSystem.EventPlace(p).Name + " sits by a cart with a broken axle.", "He offers " + c.StoryEventsSystem.Gold(p.Amount) + " if your men can mend it."),
                Options = (c, p) => new List<StoryOption> { Opt("mend", "Mend the cart (" + StoryEventsSystem.Pct(c.StoryEventsSystem.Chance(0.5, "engineering", 200)) + ")"), Opt("pass", "Ride on") },
                Resolve = (c, p, o, r) =>
                {
                    if (o == "pass") return "You leave the merchant to his luck.";
                    // A failed engineering roll pays nothing and may wound one soldier.
                    if (!r.Chance(c.StoryEventsSystem.Chance(0.5, "engineering", 200))) return "The axle snaps again under the load." + c.Wounded(r);
                    c.Earn(p.Amount, "A merchant's thanks");
                    return "The cart rolls again, and the merchant pays " + c.StoryEventsSystem.Gold(p.Amount) + ".";
                } },
            new StoryEventDefinition { Id = "event.envoy", Title = "A lord's envoy", Context = "Road",
                Prepare = (c, p, r) => { var clan = c.StoryEventsSystem.FriendlyLordClan(); p.HeroId = clan?.LeaderHeroId ?? ""; p.Amount = 100 * r.Range(1, 4); return clan != null; },
                Lines = (c, p) => L("An envoy of " + c.State.Heroes.Get(p.HeroId).Name + " rides up: a feast is planned, and friends are expected to send a gift."),
                Options = (c, p) => new List<StoryOption> { Opt("gift", "Send " + c.StoryEventsSystem.Gold(p.Amount), c.StoryEventsSystem.CantAfford(p.Amount)), Opt("decline", "Send your regrets") },
                Resolve = (c, p, o, r) =>
                {
                    // The lord is looked up again when the answer is given; if he is gone, the
                    // answer counts as a decline and nothing is paid.
                    var lord = c.State.Heroes.Get(p.HeroId);
                    if (o == "decline" || lord == null) return "The envoy rides off without a gift.";
                    // The place is null because the gift goes to a lord, not to a settlement.
                    c.StoryEventsSystem.PayPlace(null, p.Amount, "A gift to " + lord.Name);
                    // A gift raises the player clan's relation with the lord's clan by 5.
                    c.AdjustClanRelation(c.State.PlayerClanId, lord.ClanId, 5);
                    return lord.Name + " is pleased with your gift.";
                } },
            new StoryEventDefinition { Id = "event.spoils", Title = "Spoils of the field", Context = "Battle",
                Prepare = (c, p, r) => { p.Amount = 10 * r.Range(5, 16); return true; },
                Lines = (c, p) => L("The fallen lie where they fought. Your men eye their purses and boots."),
                Options = (c, p) => new List<StoryOption> { Opt("bury", "Bury the dead with honour"), Opt("strip", "Strip the bodies") },
                Resolve = (c, p, o, r) =>
                {
                    // Burying brings no gold; stripping earns the drawn amount but costs 3 morale.
                    if (o == "bury") { c.StoryEventsSystem.AddMorale(3); return "The dead are buried, and your men stand a little taller."; }
                    c.Earn(p.Amount, "Spoils of the field");
                    c.StoryEventsSystem.AddMorale(-3);
                    return "You take " + c.StoryEventsSystem.Gold(p.Amount) + " from the dead; some of your men look away.";
                } },
        };

        /// <summary>A victory is remembered for the story events that follow a battle.</summary>
        internal void RememberBattle(Encounter enc, List<(string, BattleSide, string)> parties, bool playerWon, bool loserLost)
        {
            // Only a victory changes state; after a defeat the last victory minute stays as it
            // was.
            if (playerWon) State.StoryEvents.LastVictoryMinute = State.Clock.Minute;
        }

        /// <summary>
        /// Run when the campaign starts, so that each system fills in any missing state fields
        /// before the first use.
        /// </summary>
        partial void StartedStories() { TutorialSystem.EnsureTutorialFields(); DeveloperSystem.EnsureDeveloperChoice(); StoryEventsSystem.EnsureStoryEventFields(); }
        /// <summary>
        /// The hourly tick's story work is handed entirely to the story events system.
        /// </summary>
        partial void HourlyStories() { StoryEventsSystem.HourlyStoryEvents(); }
    }
}
