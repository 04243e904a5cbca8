/*
 * Plain data holders: an army-call quote that is valid when Reason is empty, with default
 * influence and service days, and a cutscene request whose mission key joins kind, settlement and
 * other hero.
 */
using System;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class KingdomArmyCallQuote { public bool Ok=>string.IsNullOrEmpty(Reason); public string Reason=""; public string PartyId="",OwnerClanId="",LeaderHeroId="",KingdomId="",LeaderPartyId=""; public int InfluenceCost=20,DailyInfluence=2,ServiceDays=7; }
    public sealed class CutSceneRequest { public CutSceneKind Kind; public string SettlementId="",OtherHeroId="",Title="",Opening="",Closing=""; public long QueuedMinute; public string Mission=>"ceremony:"+Kind.ToString().ToLowerInvariant()+":"+SettlementId+":"+OtherHeroId; }
}
