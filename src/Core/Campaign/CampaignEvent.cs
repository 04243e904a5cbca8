/*
 * Carries one campaign event: its kind, its text, a list of link strings and a ForcesPause flag.
 */
using System.Collections.Generic;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class CampaignEvent
    {
        public CampaignEventKind Kind;
        public string Text = "";
        public List<string> Links = new List<string>();
        public bool ForcesPause;
    }
}
