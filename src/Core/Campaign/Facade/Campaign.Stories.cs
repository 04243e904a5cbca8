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

        partial void StartedStories() { TutorialSystem.EnsureTutorialFields(); }
    }
}
