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
        public string ThreatId = "", OrderReason = "";
        public bool HasPath { get { return Path != null && PathIndex < Path.Count; } }
    }
}
