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
        CutScenesSystem _cutScenes; internal CutScenesSystem CutScenesSystem => _cutScenes ??= new CutScenesSystem(this);

        public CutSceneRequest PendingCutScene => CutScenesSystem.Pending;
        public void DismissCutScene(CutSceneRequest request) => CutScenesSystem.Dismiss(request);
        public string CeremonyReason(CutSceneRequest request) => CutScenesSystem.CeremonyReason(request);
        public BattlePlan PrepareCeremonyScene(CutSceneRequest request) => CutScenesSystem.PrepareCeremonyScene(request);

        TutorialSystem _tutorial; internal TutorialSystem TutorialSystem => _tutorial ??= new TutorialSystem(this);
        public static IReadOnlyList<TutorialChapterDef> TutorialChapters => TutorialSystem.Chapters;
        public bool TutorialActive => State.Tutorial?.Active == true;
        public CommandResult StartTutorial(IEnumerable<string> chapters) => TutorialSystem.StartTutorial(chapters);
        public void StopTutorial() => TutorialSystem.StopTutorial();
        public void TutorialNext() => TutorialSystem.TutorialNext();
        public void TutorialBack() => TutorialSystem.TutorialBack();
        public void SetTutorialMinimised(bool minimised) => TutorialSystem.SetTutorialMinimised(minimised);
        public void TutorialSignal(string name) => TutorialSystem.TutorialSignal(name);
        public bool UpdateTutorial() => TutorialSystem.UpdateTutorial();
        public TutorialView TutorialView() => TutorialSystem.View();

        public IEnumerable<QuestState> ActiveQuests => State.Quests.Quests.Where(q => q.Status == QuestStatus.Active);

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

        StoryEventsSystem _storyEvents; internal StoryEventsSystem StoryEventsSystem => _storyEvents ??= new StoryEventsSystem(this);
        public bool EventPending => StoryEventsSystem.EventPending;
        public bool RandomEventsEnabled => StoryEventsSystem.RandomEventsEnabled;
        public CommandResult SetRandomEventsEnabled(bool on) => StoryEventsSystem.SetRandomEventsEnabled(on);
        public StoryPrompt PendingEventPrompt() => StoryEventsSystem.PendingEventPrompt();
        public CommandResult ChooseEventOption(string optionId) => StoryEventsSystem.ChooseEventOption(optionId);
        public CommandResult DeveloperStartEvent(string eventId = "") => StoryEventsSystem.DeveloperStartEvent(eventId);

        /// <summary>A story event: where it can happen (Battle, Settlement, Camp or Road), what Prepare picks for it
        /// (false when it does not fit here), its lines and options, and what an answer does (the summary logged).</summary>
        public sealed class StoryEventDefinition
        {
            public string Id = "", Title = "", Context = "";
            public Func<Campaign, PendingEventState, RandomStream, bool> Prepare = (c, p, r) => true;
            public Func<Campaign, PendingEventState, List<string>> Lines;
            public Func<Campaign, PendingEventState, List<StoryOption>> Options;
            public Func<Campaign, PendingEventState, string, RandomStream, string> Resolve;
        }

        static StoryOption Opt(string id, string text, string reason = "") => StoryEventsSystem.Opt(id, text, reason);
        static List<string> L(params string[] lines) => StoryEventsSystem.L(lines);
        string Wounded(RandomStream r) { string who = StoryEventsSystem.WoundOne(r); return who.Length == 0 ? "" : " A " + who.ToLowerInvariant() + " was hurt."; }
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
                    if (o == "ignore") { c.StoryEventsSystem.AddMorale(-2); return "Your men grumble at your hard heart."; }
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
                    if (o == "pay") { c.StoryEventsSystem.PayPlace(c.StoryEventsSystem.EventPlace(p), p.Amount, "Damages for a tavern brawl"); return "You pay the keeper and march your men out."; }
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
                    var lord = c.State.Heroes.Get(p.HeroId);
                    if (o == "decline" || lord == null) return "The envoy rides off without a gift.";
                    c.StoryEventsSystem.PayPlace(null, p.Amount, "A gift to " + lord.Name);
                    c.AdjustClanRelation(c.State.PlayerClanId, lord.ClanId, 5);
                    return lord.Name + " is pleased with your gift.";
                } },
            new StoryEventDefinition { Id = "event.spoils", Title = "Spoils of the field", Context = "Battle",
                Prepare = (c, p, r) => { p.Amount = 10 * r.Range(5, 16); return true; },
                Lines = (c, p) => L("The fallen lie where they fought. Your men eye their purses and boots."),
                Options = (c, p) => new List<StoryOption> { Opt("bury", "Bury the dead with honour"), Opt("strip", "Strip the bodies") },
                Resolve = (c, p, o, r) =>
                {
                    if (o == "bury") { c.StoryEventsSystem.AddMorale(3); return "The dead are buried, and your men stand a little taller."; }
                    c.Earn(p.Amount, "Spoils of the field");
                    c.StoryEventsSystem.AddMorale(-3);
                    return "You take " + c.StoryEventsSystem.Gold(p.Amount) + " from the dead; some of your men look away.";
                } },
        };

        partial void StartedStories() { TutorialSystem.EnsureTutorialFields(); DeveloperSystem.EnsureDeveloperChoice(); StoryEventsSystem.EnsureStoryEventFields(); }
        partial void HourlyStories() { StoryEventsSystem.HourlyStoryEvents(); }
    }
}
