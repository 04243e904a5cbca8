/*
 * The politics area's campaign-side carriers: bargains at the barter table, the answers of a
 * pact or peace quote, and the conversation a ransom talk opens in (that last one in its plainest
 * form, for the heroes area to complete).
 */
using System.Collections.Generic;

namespace TabsBannerlord.Core.Campaign
{
    public enum BarterKind { None, Ransom, Bribe, Tribute, Peace, Recruit }
    public enum BarterItemKind { Gold, Goods, Horse, Prisoners, Captive, Fief }
    public enum PeaceTermKind { WhitePeace, PayTribute, DemandTribute }

    public sealed class BarterItem
    {
        public BarterItemKind Kind;
        public string Id = "", Name = "";
        public bool FromPlayer;
        public int Count, Max;
    }

    public sealed class BarterSession
    {
        public BarterKind Kind;
        public string HeroId = "", ClanId = "", PartyId = "", EncounterId = "", Counterparty = "", Deal = "", Result = "";
        public bool Finished, Accepted;
        public List<BarterItem> Offer = new List<BarterItem>();
    }

    /// <summary>Balance is what the offer is worth to them; they accept when it reaches Needed.</summary>
    public sealed class BarterEvaluation
    {
        public long DealValue, Balance, Needed;
        public bool Acceptable;
        public string Why = "";
        public long Shortfall => System.Math.Max(0, Needed - Balance);
    }

    /// <summary>A pact the other side is asked for: Reason blocks it; otherwise Accepted says whether they would agree, and Why.</summary>
    public sealed class PactQuote
    {
        public string Reason = "", Why = "";
        public bool Accepted;
        public long Cost;
        public bool Ok => string.IsNullOrEmpty(Reason);
    }

    public sealed class PeaceOffer
    {
        public PeaceTermKind Kind;
        public long DailyTribute, Days;
        public bool Accepted;
        public string Reason = "", Why = "";
        public bool Ok => string.IsNullOrEmpty(Reason);
    }

    /// <summary>A conversation may carry a bargain under way.</summary>
    public sealed partial class Conversation { public BarterSession Barter; }
}

// Elections (and prisoners) import this namespace; nothing of it is used yet.
namespace TabsBannerlord.Core.Support { }
