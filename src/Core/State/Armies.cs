/*
 * Saved state of the armies: the player's clan army and its members, the realms' field armies,
 * the companion warbands' records and a party's raid in progress.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    public enum MilitaryPartyDirective { Patrol, Follow, Recall }

    /// <summary>A companion warband split off from the player's party, tracked by its own record.</summary>
    public sealed partial class MilitaryPartyState
    {
        public string OwnerClanId = "", LeaderHeroId = "", HomeSettlementId = "", Status = "Active";
        public MilitaryPartyDirective Directive;
        public long StartedMinute;
        public bool IsActive { get { return Status == "Active"; } }
    }

    /// <summary>A party in the player's clan army: a companion warband, or a lord's party answering a kingdom call.</summary>
    public sealed class ClanArmyMember
    {
        public string PartyId = "", OwnerClanId = "", LeaderHeroId = "", KingdomId = "";
        public MilitaryPartyDirective PreviousDirective;
        public bool KingdomCall;
        public long JoinedMinute;
        public int DailyInfluence;
    }

    public sealed class ClanArmyState
    {
        public string Id = "", OwnerClanId = "", LeaderPartyId = "";
        public bool Active;
        public List<ClanArmyMember> Members = new List<ClanArmyMember>();
        public long StartedMinute, LastDailyDay = -1, LastRallyDay = -1;
        public double Cohesion = 100;
    }

    /// <summary>A realm's field army: a marshal and the lords following him.</summary>
    public sealed class AiArmy
    {
        public string Id = "", KingdomId = "", LeaderPartyId = "", LeaderHeroId = "", TargetSettlementId = "";
        public List<string> MemberPartyIds = new List<string>();
        public long FormedDay, PlayerJoinedDay = -1;
        public double Cohesion = 100;
        public bool PlayerJoined;
    }

    public sealed class KingdomArmiesState
    {
        public List<AiArmy> Armies = new List<AiArmy>();
        public SortedDictionary<string, string> AttachedTo = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public bool Initialized;
        public long LastDay;
    }

    public sealed partial class CampaignState
    {
        public ClanArmyState ClanArmy = new ClanArmyState();
        public KingdomArmiesState KingdomArmies = new KingdomArmiesState();
    }
}
