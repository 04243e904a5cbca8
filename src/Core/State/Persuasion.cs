/*
 * Persuasion state: the clans whose heads the player has talked round to an oath.
 */
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    public sealed partial class CampaignState
    {
        public List<string> PersuadedClanIds = new List<string>();
    }
}
