/*
 * Politics state: the council's decisions and the realm policies and laws they set, diplomacy's
 * truces, pacts and calls to war, the player clan's service to a ruler, clan relations and
 * allegiance changes, rebellions, and the fields these need on shared entities.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    public enum KingdomDecisionKind { Policy, FiefGrant, ClanExpulsion, Law, RulerElection, DeclareWar, MakePeace, Succession }
    public enum KingdomDecisionStatus { Queued, Voting, Resolved, Cancelled }
    public enum RealmPolicy { Balanced, LocalCharters, WarLevy }
    public enum KingdomLaw { None, Bailiffs }
    /// <summary>
    /// Independent is an alias of None, so an independent clan and one in no service share the
    /// value 0, which is also the default Kind of a new ClanServiceState.
    /// </summary>
    public enum ClanServiceKind { None, Mercenary, Vassal, Ruler, Independent = None }
    public enum ClanAllegianceChange { Recruited, Expelled, Seceded, Swore }
    public enum AgreementKind { Alliance, TradeAgreement, Tribute }
    /// <summary>
    /// Pending is 0, so a new CallToWarRequest is Pending until its Status is set.
    /// </summary>
    public enum CallStatus { Pending, Accepted, Refused, Expired }
    /// <summary>
    /// Holding is 0, so a new RebellionRecord reads as Holding until its outcome is set.
    /// </summary>
    public enum RebellionOutcome { Holding, Crushed, JoinedKingdom, Recognised, Unresolved }

    /// <summary>
    /// One clan's vote on a decision: Support true is for it, and the default false is against it,
    /// along with the influence that clan put behind its vote.
    /// </summary>
    public sealed class CouncilBallot { public string ClanId = ""; public bool Support; public int InfluenceSpent; }

    /// <summary>
    /// One record serves every decision kind, so each id field starts as "" and each number as 0
    /// until set; Policy defaults to Balanced and Law to None, both value 0.
    /// </summary>
    public sealed class KingdomDecision
    {
        public string Id = "", KingdomId = "", ProposerClanId = "", RulerClanId = "", SettlementId = "", OwnerClanId = "", RecipientClanId = "";
        public string TargetClanId = "", CandidateClanId = "", RivalClanId = "", TargetKingdomId = "", TargetRulerClanId = "", SourceSiegeId = "", Result = "";
        public KingdomDecisionKind Kind;
        public KingdomDecisionStatus Status;
        public RealmPolicy Policy;
        public KingdomLaw Law;
        public bool Repeal, Passed, Abdication;
        /// <summary>
        /// Every time here is in minutes, while TreatyPayment is an amount of coin.
        /// </summary>
        public long CreatedMinute, OpenedMinute, ClosesMinute, ResolvedMinute, TreatyPayment, TargetStanceSinceMinute;
        public List<string> EligibleClanIds = new List<string>();
        public List<CouncilBallot> Ballots = new List<CouncilBallot>();
        /// <summary>
        /// These sit beside Ballots as plain numbers, and nothing here recomputes them from the
        /// ballots.
        /// </summary>
        public int FinalSupportWeight, FinalOppositionWeight;
    }

    /// <summary>
    /// A kingdom's current policy, the minute it last changed and its laws; a new one starts
    /// Balanced with ChangedMinute 0 and no laws.
    /// </summary>
    public sealed class KingdomPolicyState { public string KingdomId = ""; public RealmPolicy Policy; public long ChangedMinute; public List<KingdomLaw> Laws = new List<KingdomLaw>(); }

    /// <summary>One clan's standing with another, kept once per unordered pair.</summary>
    public sealed class ClanRelationRecord { public string A = "", B = ""; public int Value; }

    public sealed class PoliticsState
    {
        public bool Initialized;
        public List<KingdomDecision> Decisions = new List<KingdomDecision>();
        public List<KingdomPolicyState> KingdomPolicies = new List<KingdomPolicyState>();
        public List<ClanRelationRecord> Relations = new List<ClanRelationRecord>();
        /// <summary>Clan id to the day of the player's last gift to it.</summary>
        public SortedDictionary<string, long> GiftDays = new SortedDictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>
    /// A truce's sides A and B, who pays whom, how much, and the days it was signed and ends.
    /// </summary>
    public sealed class DiplomaticTruce { public string A = "", B = "", PayerClanId = "", RecipientClanId = ""; public long SignedDay, EndsDay, Payment; }

    /// <summary>A pact between two factions: an alliance, a trade agreement or a tribute paid daily by one side.</summary>
    public sealed class Agreement
    {
        public string Id = "", A = "", B = "", PayerFactionId = "", PayeeFactionId = "";
        public AgreementKind Kind;
        public long StartDay, EndsDay, DailyAmount;
    }

    public sealed class CallToWarRequest
    {
        public string Id = "", CallerFactionId = "", AllyFactionId = "", EnemyFactionId = "";
        public long Payment, MadeDay, ExpiresDay;
        public CallStatus Status;
    }

    /// <summary>
    /// LastAiDay and LastPactDay start at day 0, like every other long field here with no
    /// initializer.
    /// </summary>
    public sealed class DiplomacyState
    {
        public bool Initialized;
        public long LastAiDay, LastPactDay;
        public List<DiplomaticTruce> Truces = new List<DiplomaticTruce>();
        public List<Agreement> Agreements = new List<Agreement>();
        public List<CallToWarRequest> Calls = new List<CallToWarRequest>();
        public List<string> PendingElections = new List<string>();
    }

    public sealed class ClanServiceState
    {
        public bool Initialized;
        public ClanServiceKind Kind;
        public string KingdomId = "";
        /// <summary>
        /// EndsDay starts at -1, unlike the other days, so a new record can be told apart from one
        /// ending on day 0.
        /// </summary>
        public long StartedDay, EndsDay = -1, LastPaidDay, LastPayment;
    }

    public sealed class ClanAllegianceRecord
    {
        public string ClanId = "", PreviousKingdomId = "", KingdomId = "", SponsorClanId = "";
        public ClanAllegianceChange Kind;
        public long ChangedDay, CooldownUntilDay, SigningPayment;
    }

    /// <summary>
    /// Initialized starts false and Records empty on a new instance.
    /// </summary>
    public sealed class ClanAllegianceState { public bool Initialized; public long LastAiDay; public List<ClanAllegianceRecord> Records = new List<ClanAllegianceRecord>(); }

    public sealed class RebellionRecord
    {
        public string Id = "", ClanId = "", SettlementId = "", FormerOwnerClanId = "", FormerFactionId = "", KingdomId = "";
        public long RoseDay, EndedDay;
        public RebellionOutcome Outcome;
    }

    public sealed class RebellionState { public bool Initialized; public long LastDay; public List<RebellionRecord> Records = new List<RebellionRecord>(); }


    public sealed partial class CampaignState
    {
        /// <summary>
        /// Unlike Families, Crime or Quests, these five have no initializer, so they are null on a
        /// new CampaignState until something assigns them.
        /// </summary>
        public PoliticsState Politics;
        public DiplomacyState Diplomacy;
        public ClanServiceState ClanService;
        public ClanAllegianceState ClanAllegiance;
        public RebellionState Rebellions;
    }
}
