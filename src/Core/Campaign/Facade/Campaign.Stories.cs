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

        partial void StartedStories() { TutorialSystem.EnsureTutorialFields(); DeveloperSystem.EnsureDeveloperChoice(); }
    }
}
