/*
 * Travel state: the route a party follows towards its order's goal, and what the player last
 * saw of parties now out of sight.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.State
{
    /// <summary>The route a party's order follows.</summary>
    public sealed partial class MovementOrder
    {
        public List<Vec2> Path = new List<Vec2>();
        public int PathIndex;
        public Vec2 PathGoal;
        /// <summary>The party fled from or the reason the order was given.</summary>
        public string ThreatId = "", Reason = "";
        public bool HasPath { get { return Path != null && PathIndex < Path.Count; } }
    }

    /// <summary>A computer-run party's last decision, for the AI inspector: not saved.</summary>
    public sealed class PartyAiRecord
    {
        public string Task = "", Reason = "", PreviousTask = "";
        /// <summary>How often the party went back to the task it had just left.</summary>
        public int OscillationCount;
        public List<(string Task, double Score)> Alternatives = new List<(string Task, double Score)>();
    }

    public sealed partial class Party
    {
        [NonSerialized] public PartyAiRecord Ai = new PartyAiRecord();
    }
}
