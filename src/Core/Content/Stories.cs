/*
 * What the journal shows of a quest: its entry, objectives and log lines.
 */
using System.Collections.Generic;

namespace TabsBannerlord.Core.Quests
{
    public sealed class QuestObjective { public bool Done; public string Text = ""; }
    public sealed class QuestLogLine { public long Minute; public string Text = ""; }

    /// <summary>A row of the journal: Kind is "quest" or "contract"; GiverLink "hero:id" for a lord; EndedMinute -1 while open.</summary>
    public sealed class JournalEntry
    {
        public string Id = "", Kind = "quest", Title = "", SourceLabel = "", GiverName = "", GiverLink = "", StatusText = "", Summary = "";
        public bool Open, Succeeded, Tracked, CanAbandon, HasDecisionHere;
        public long DeadlineMinute, EndedMinute = -1, Reward;
        public List<QuestObjective> Objectives = new List<QuestObjective>();
        public List<QuestLogLine> Log = new List<QuestLogLine>();
        public List<string> Places = new List<string>();
    }
}
