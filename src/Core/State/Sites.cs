/*
 * The saved state of the world's discovery sites: where each lies, whether the player has found
 * and explored it, and the legend or quest tied to it.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State
{
    public sealed class DiscoverySite
    {
        public string Id = "", Name = "", RegionSettlementId = "", Outcome = "", QuestId = "", LegendPlace = "";
        public SiteKind Kind;
        public Vec2 Position;
        public bool Found, Explored;
        /// <summary>When the player first saw it; -1 while unfound.</summary>
        public long FoundMinute = -1;
    }

    public sealed partial class CampaignState
    {
        public List<DiscoverySite> Sites = new List<DiscoverySite>();
        /// <summary>Set once the world's sites were laid into Sites.</summary>
        public bool SitesLaid;
    }
}
