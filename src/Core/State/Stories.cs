/*
 * Saved stories: the tutorial's progress, the story events (schedule, cooldowns, the one waiting
 * for an answer and the history) and the quests taken from notables.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Quests;

namespace TabsBannerlord.Core.State
{
    public sealed class TutorialState
    {
        public bool Active, Minimised;
        public List<string> Chapters = new List<string>(), Done = new List<string>();
        public string Chapter = "";
        public int Step;
        public long StepStartMinute, StepDoneMinute = -1;
        public SortedDictionary<string, double> Marks = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public SortedSet<string> Signals = new SortedSet<string>(StringComparer.Ordinal);
    }

    public sealed class StoryEventsState
    {
        public bool Started;
        public long NextDay, LastVictoryMinute = -1;
        public int Count;
        public PendingEventState Pending;
        public SortedDictionary<string, long> CooldownUntilDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public List<EventRecord> History = new List<EventRecord>();
    }

    /// <summary>An event waiting for the player's answer, with what Prepare chose for it.</summary>
    public sealed class PendingEventState
    {
        public string InstanceId = "", EventId = "", Context = "", SettlementId = "", HeroId = "", UnitId = "";
        public long Minute, Amount;
    }

    public sealed class EventRecord { public string InstanceId = "", EventId = "", Title = "", Context = "", Choice = "", Result = ""; public long Minute; }

    public enum QuestStatus { Active, Succeeded, Failed, Abandoned }

    /// <summary>A quest taken from a giver (a notable, "tavern:" + settlement id, or a lord).</summary>
    public sealed class QuestState
    {
        public string Id = "", TemplateId = "", Title = "", GiverId = "", SettlementId = "", TargetId = "";
        public QuestStatus Status = QuestStatus.Active;
        public long StartMinute, DeadlineMinute, EndedMinute = -1, Reward;
        public int Progress, Goal;
        public List<QuestLogLine> Log = new List<QuestLogLine>();
    }

    public sealed class QuestsState
    {
        public List<QuestState> Quests = new List<QuestState>();
        public string TrackedId = "";
        public int NextNumber = 1;
    }

    public sealed partial class CampaignState
    {
        public TutorialState Tutorial = new TutorialState();
        public StoryEventsState StoryEvents = new StoryEventsState();
        public QuestsState Quests = new QuestsState();
    }
}

/// <summary>Named by the developer tools' usings; it holds no type of its own yet.</summary>
namespace TabsBannerlord.Core.State.Collections { }

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>One side of a developer test battle: its clan and troops by unit id.</summary>
    public sealed class DeveloperSiegeSide
    {
        public string ClanId = "";
        public SortedDictionary<string, int> Troops = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public int Total => System.Linq.Enumerable.Sum(Troops.Values);
        public DeveloperSiegeSide Copy() => new DeveloperSiegeSide { ClanId = ClanId, Troops = new SortedDictionary<string, int>(Troops, StringComparer.Ordinal) };
    }
}
