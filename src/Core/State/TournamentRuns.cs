/*
 * What the running of tournaments keeps besides the saved progress in Tournaments.cs: the match
 * under way and the tally of wins.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    public sealed partial class TournamentRunState
    {
        /// <summary>The match being fought or watched (its index in Matches) and the attempt its result must carry.</summary>
        public string AttemptId = "";
        public int MatchIndex = -1;
    }

    /// <summary>Tournaments won, by hero.</summary>
    public sealed partial class TournamentsState { public SortedDictionary<string, int> Wins = new SortedDictionary<string, int>(StringComparer.Ordinal); }
}
