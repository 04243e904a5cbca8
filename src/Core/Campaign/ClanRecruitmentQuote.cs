using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class ClanRecruitmentQuote
    {
        public long GoldCost;
        public long CooldownDays;
        public int RequiredRelation;
        public int Relation;
        public bool StartsWar;
        public bool EndsWar;
        /// <summary>
        /// A quote is acceptable exactly when Reason is empty.
        /// </summary>
        public bool Ok => string.IsNullOrEmpty(Reason);
        public string Reason = "";
        public string ClanId = "";
        public string LeaderHeroId = "";
        public string SponsorClanId = "";
        public string FromKingdomId = "";
        public string ToKingdomId = "";
        /// <summary>
        /// Influence defaults to 20 unless the quote sets another cost.
        /// </summary>
        public int InfluenceCost = 20;
        public List<string> HoldingIds = new List<string>();
    }
}
