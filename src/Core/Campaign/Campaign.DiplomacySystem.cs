/*
 * Runs war, peace and truces between kingdoms and free clans on a shared campaign state reached
 * through the host Campaign. The player's commands pass through PlayerDiplomacyReason and the
 * per-command checks before they change stances, move gold or add truces, and every change ends in
 * FinishDiplomacyChange. DailyDiplomacy clears truces and wars whose factions are gone, hands off
 * to pacts and elections, and then, at most once a week, lets computer kingdoms make one peace or
 * one war. EnsureDiplomacyFields must run before the daily pass, which does nothing until
 * Diplomacy.Initialized is set.
 */
using B = TabsBannerlord;
using System;
using System.Collections.Generic;
using System.Linq;
namespace TabsBannerlord.Core.Campaign {
internal sealed class DiplomacySystem
{
    readonly Campaign C;
    internal DiplomacySystem(Campaign host) { C = host; }
    B.Core.State.CampaignState State => C.State;
    B.Core.Content.WorldDef World => C.World;
/// <summary>
/// Creates any missing containers and calls Touch only if something was created. On first
/// initialization it sets LastAiDay to today, so the first computer pass comes at least 7 days
/// later.
/// </summary>
public void EnsureDiplomacyFields() { bool d=false; if(State.Diplomacy==null){State.Diplomacy=new B.Core.State.DiplomacyState();d=true;} if(State.Diplomacy.Truces==null){State.Diplomacy.Truces=new List<B.Core.State.DiplomaticTruce>();d=true;} C.EnsurePactFields(ref d); if(!State.Diplomacy.Initialized){State.Diplomacy.Initialized=true;State.Diplomacy.LastAiDay=State.Clock.Day;d=true;} if(d)State.Touch(); }
/// <summary>
/// Truces are matched in either order, and the result is the longest remaining time among them. A
/// truce ending on day 12, read on day 9, gives 3. An expired truce, no truce, a blank id or a
/// faction paired with itself gives 0.
/// </summary>
public long TruceDaysRemaining(string a,string b){ if(string.IsNullOrEmpty(a)||string.IsNullOrEmpty(b)||a==b||State.Diplomacy?.Truces==null)return 0; return State.Diplomacy.Truces.Where(t=>t!=null&&((t.A==a&&t.B==b)||(t.A==b&&t.B==a))).Select(t=>Math.Max(0,t.EndsDay-State.Clock.Day)).DefaultIfEmpty(0).Max(); }
/// <summary>
/// A faction is tied up while any of its parties is engaged or holds an encounter id, or while an
/// encounter that is neither committed nor cancelled involves one of its parties. Diplomacy waits
/// for such factions instead of changing them mid-fight.
/// </summary>
internal bool DiplomacyFactionReserved(string factionId)=>!string.IsNullOrEmpty(factionId)&&(State.Parties.Any(p=>State.FactionOfParty(p)==factionId&&(p.State==B.Core.State.PartyState.Engaged||!string.IsNullOrEmpty(p.EncounterId)))||State.Encounters.Any(e=>e.Phase!=B.Core.Battle.EncounterPhase.Committed&&e.Phase!=B.Core.Battle.EncounterPhase.Cancelled&&(FactionOfDiplomacyParty(e.InitiatorPartyId)==factionId||e.AllParties.Any(id=>FactionOfDiplomacyParty(id)==factionId))));
internal string FactionOfDiplomacyParty(string partyId){ var p=State.Parties.Get(partyId); return p==null?"":State.FactionOfParty(p); }
/// <summary>
/// A known faction is a kingdom that is not eliminated, or a clan that is alive, not bandit and
/// outside any kingdom.
/// </summary>
internal bool KnownDiplomacyFaction(string factionId){ var king=State.Kingdoms.Get(factionId);if(king!=null)return !king.IsEliminated;var clan=State.Clans.Get(factionId);return clan!=null&&!clan.IsEliminated&&!clan.IsBandit&&string.IsNullOrEmpty(clan.KingdomId); }
/// <summary>
/// This is not the inverse of KnownDiplomacyFaction. An id that is neither a kingdom nor a clan
/// counts as inactive, while a free bandit clan is neither known nor inactive.
/// </summary>
internal bool InactiveDiplomacyFaction(string factionId){ var king=State.Kingdoms.Get(factionId);if(king!=null)return king.IsEliminated;var clan=State.Clans.Get(factionId);return clan==null||clan.IsEliminated||!string.IsNullOrEmpty(clan.KingdomId); }
/// <summary>
/// True when the player's clan is outside any kingdom and either is at war with a known faction or
/// holds a truce that has not yet ended.
/// </summary>
internal bool HasIndependentDiplomacyObligations(){ var c=State.PlayerClan;if(c==null||!string.IsNullOrEmpty(c.KingdomId))return false;var id=C.State.PlayerClanId;return State.Stances.Any(s=>s.Stance==B.Core.State.Stance.War&&((s.A==id&&KnownDiplomacyFaction(s.B))||(s.B==id&&KnownDiplomacyFaction(s.A))))||State.Diplomacy?.Truces?.Any(t=>t.EndsDay>State.Clock.Day&&(t.A==id||t.B==id))==true; }
/// <summary>
/// Returns the ruling clan only while its leader hero is neither dead nor inactive and still
/// belongs to that clan. Otherwise it returns null, and callers treat the kingdom as having no
/// living ruler.
/// </summary>
internal B.Core.State.Clan LivingDiplomacyRuler(string kingdomId){ var rec=C.ServiceRuler(kingdomId);var h=rec==null?null:State.Heroes.Get(rec.LeaderHeroId);return h!=null&&h.State!=B.Core.State.HeroState.Dead&&h.State!=B.Core.State.HeroState.Inactive&&h.ClanId==rec.Id?rec:null; }
/// <summary>
/// Returns the first reason the player cannot negotiate, or an empty string when they can. The
/// player must be the clan leader and must act either as a free independent clan or as the living
/// ruler of their own kingdom. Fights involving either side block the action.
/// </summary>
internal string PlayerDiplomacyReason(string targetKingdomId){ if(State.PlayerParty==null)return"Your party is unavailable.";var stop=C.CargoCommandReason();if(stop.Length>0)return stop;var c=State.PlayerClan;var s=C.State.ClanService;if(c.IsBandit||c.IsEliminated||c.LeaderHeroId!=State.PlayerHeroId||State.PlayerHero.ClanId!=c.Id)return"Only your clan leader can negotiate, and they have to be free and here.";if(s==null||!s.Initialized||State.Diplomacy==null||!State.Diplomacy.Initialized)return"Diplomacy is unavailable.";bool free=s.Kind==B.Core.State.ClanServiceKind.Independent&&string.IsNullOrEmpty(c.KingdomId)&&string.IsNullOrEmpty(s.KingdomId);bool ruler=s.Kind==B.Core.State.ClanServiceKind.Ruler&&s.KingdomId==c.KingdomId&&LivingDiplomacyRuler(c.KingdomId)?.Id==c.Id;if(!free&&!ruler)return"Your ruler decides war and peace.";if(LivingDiplomacyRuler(targetKingdomId)==null)return"This kingdom has no living ruler.";var own=State.FactionOf(c);if(own==targetKingdomId)return"You can't negotiate against your own kingdom.";if(!string.IsNullOrEmpty(State.Player.PendingEncounterId)||DiplomacyFactionReserved(own)||DiplomacyFactionReserved(targetKingdomId))return"Wait for the fighting involving these factions to finish.";return""; }
/// <summary>
/// Adds the war-specific checks after the shared ones: no current war, no alliance and no unexpired
/// truce.
/// </summary>
public string DeclareKingdomWarReason(string targetKingdomId){ String reason=PlayerDiplomacyReason(targetKingdomId);if(reason.Length>0)return reason;var own=State.FactionOf(State.PlayerClan);if(State.AtWar(own,targetKingdomId))return"You are already at war with this kingdom.";if(C.Allied(own,targetKingdomId))return"You're allies. End the alliance before going to war.";long left=TruceDaysRemaining(own,targetKingdomId);return left>0?"The truce lasts another "+left+" days.":""; }
/// <summary>
/// Expired truce records for this pair are dropped before the stance changes, so no stale truce is
/// left next to the new war.
/// </summary>
public CommandResult DeclareKingdomWar(string targetKingdomId){ string reason=DeclareKingdomWarReason(targetKingdomId);if(reason.Length>0)return CommandResult.Fail(reason);var own=State.FactionOf(State.PlayerClan);RemoveExpiredPairTruces(own,targetKingdomId);State.SetStance(own,targetKingdomId,B.Core.State.Stance.War);string message=DiplomacyFactionName(own)+" declared war on "+DiplomacyFactionName(targetKingdomId)+".";FinishDiplomacyChange(own,targetKingdomId,message);C.TrainDiplomacy(60);return CommandResult.Success(message); }
/// <summary>
/// Each failed check replaces Reason, and the first failure wins. The checks require a current war
/// and 1000 gold in the player's clan. They also keep the ruler's gold from overflowing on the
/// payment and keep the truce end day, today plus 7, within range.
/// </summary>
public TradeQuote QuoteKingdomPeace(string targetKingdomId){ var q=new TradeQuote{Total=1000,Reason=PlayerDiplomacyReason(targetKingdomId)};if(!q.Ok)return q;if(!State.AtWar(State.FactionOf(State.PlayerClan),targetKingdomId))q.Reason="You are already at peace with this kingdom.";else if(State.PlayerClan.Gold<1000)q.Reason="Your clan needs "+1000L+" denars to secure peace.";else{var r=LivingDiplomacyRuler(targetKingdomId);if(r.Gold<0||r.Gold>long.MaxValue-1000)q.Reason="Their ruler can't take the payment.";else if(State.Clock.Day>long.MaxValue-7)q.Reason="A truce cannot be recorded at this date.";}return q; }
/// <summary>
/// The quote has already confirmed a living target ruler, so r is not null here. The 1000 denars
/// leave the player's clan and go to the ruler's clan, and the truce keeps both clan ids and the
/// sum.
/// </summary>
public CommandResult MakeKingdomPeace(string targetKingdomId){ var q=QuoteKingdomPeace(targetKingdomId);if(!q.Ok)return CommandResult.Fail(q.Reason);var r=LivingDiplomacyRuler(targetKingdomId);var own=State.FactionOf(State.PlayerClan);var message=DiplomacyFactionName(own)+" paid "+1000L+" denars to "+r.Name+" for peace with "+DiplomacyFactionName(targetKingdomId)+"; a "+7+"-day truce was signed.";State.Transact(State.PlayerClan,-1000,B.Core.State.LedgerAccount.Other,message,false);State.Transact(r,1000,B.Core.State.LedgerAccount.Other,message,false);State.SetStance(own,targetKingdomId,B.Core.State.Stance.Peace);AddDiplomacyTruce(own,targetKingdomId,State.PlayerClanId,r.Id,1000);FinishDiplomacyChange(own,targetKingdomId,message);C.TrainDiplomacy(80);return CommandResult.Success(message); }
/// <summary>
/// At most one truce is kept per pair. The pair is stored with A ordinal-smaller than B, and the
/// truce ends 7 days after the day it is signed.
/// </summary>
internal void AddDiplomacyTruce(string a,string b,string payer="",string recipient="",long payment=0){ State.Diplomacy.Truces.RemoveAll(t=>(t.A==a&&t.B==b)||(t.A==b&&t.B==a));State.Diplomacy.Truces.Add(new B.Core.State.DiplomaticTruce{A=string.CompareOrdinal(a,b)<0?a:b,B=string.CompareOrdinal(a,b)<0?b:a,SignedDay=State.Clock.Day,EndsDay=State.Clock.Day+7,PayerClanId=payer,RecipientClanId=recipient,Payment=payment});SortDiplomacyTruces(); }
/// <summary>
/// The list is kept in ordinal A-then-B order so that iteration and saved output stay stable.
/// </summary>
internal void SortDiplomacyTruces()=>State.Diplomacy.Truces.Sort((a,b)=>string.CompareOrdinal(a.A,b.A)!=0?string.CompareOrdinal(a.A,b.A):string.CompareOrdinal(a.B,b.B));
/// <summary>
/// Falls back from kingdom name to clan name to the raw id.
/// </summary>
internal string DiplomacyFactionName(string id)=>State.Kingdoms.Get(id)?.Name??State.Clans.Get(id)?.Name??id;
/// <summary>
/// Logs the change, notifies the host, and raises DiplomacyChanged with the player flag set only
/// when the player's faction is one of the two sides. Any other change is raised as a world event.
/// </summary>
internal void FinishDiplomacyChange(string a,string b,string message){ State.AddLog(B.Core.State.LogCategory.Politics,message,a,b);C.OnDiplomacyChanged();var own=State.FactionOf(State.PlayerClan);C.Raise(own==a||own==b?CampaignEventKind.DiplomacyChanged:CampaignEventKind.WorldEvent,message,own==a||own==b,a,b);State.Touch(); }
/// <summary>
/// Removes every expired truce for the pair, in either order, and logs each one. The stance itself
/// is left as it is.
/// </summary>
internal void RemoveExpiredPairTruces(string a,string b){ foreach(var t in State.Diplomacy.Truces.Where(t=>t.EndsDay<=State.Clock.Day&&((t.A==a&&t.B==b)||(t.A==b&&t.B==a))).ToList()){State.Diplomacy.Truces.Remove(t);State.AddLog(B.Core.State.LogCategory.Politics,"The truce between "+DiplomacyFactionName(t.A)+" and "+DiplomacyFactionName(t.B)+" expired. Peace continues until war is declared.",t.A,t.B);} }
/// <summary>
/// Moves stances and truces from the old faction id to the new one. Links between the two ids
/// themselves are dropped. When the new id already has a stance with the same third faction, only
/// one stance is kept: war wins over any other stance, and between equal stances the older
/// SinceMinute wins. For example, old at war with X and new at peace with X keeps the war. Kept
/// records are re-keyed with ordered A and B.
/// </summary>
internal void MigrateIndependentDiplomacy(string oldFactionId,string newFactionId){ foreach(var s in State.Stances.Where(s=>s.A==oldFactionId||s.B==oldFactionId).ToList()){var other=s.A==oldFactionId?s.B:s.A;State.Stances.Remove(s);if(other==newFactionId)continue;var destination=State.FindStance(newFactionId,other);if(destination!=null)State.Stances.Remove(destination);var keep=destination!=null&&((destination.Stance==B.Core.State.Stance.War&&s.Stance!=B.Core.State.Stance.War)||(destination.Stance==s.Stance&&destination.SinceMinute<s.SinceMinute))?destination:s;keep.A=string.CompareOrdinal(newFactionId,other)<0?newFactionId:other;keep.B=string.CompareOrdinal(newFactionId,other)<0?other:newFactionId;State.Stances.Add(keep);}foreach(var t in State.Diplomacy.Truces.Where(t=>t.A==oldFactionId||t.B==oldFactionId).ToList()){var other=t.A==oldFactionId?t.B:t.A;if(other==newFactionId){State.Diplomacy.Truces.Remove(t);continue;}t.A=string.CompareOrdinal(newFactionId,other)<0?newFactionId:other;t.B=string.CompareOrdinal(newFactionId,other)<0?other:newFactionId;}SortDiplomacyTruces(); }
/// <summary>
/// Adds the strength of lord and player parties, healthy garrison troops times unit power, and
/// garrison hero power in towns and castles owned by living clans of the kingdom. A kingdom with no
/// ruler record scores 0, and the total never goes below 0.
/// </summary>
public double KingdomMilitaryStrength(string kingdomId){ if(C.ServiceRuler(kingdomId)==null)return 0;double total=State.ActiveParties.Where(p=>(p.Kind==B.Core.State.PartyKind.Lord||p.Kind==B.Core.State.PartyKind.Player)&&State.FactionOfParty(p)==kingdomId&&State.Clans.Get(p.ClanId)?.IsEliminated==false).Sum(C.PartyStrength);foreach(var s in State.Settlements.Where(s=>(s.Type==B.Core.Content.SettlementType.Town||s.Type==B.Core.Content.SettlementType.Castle)&&State.Clans.Get(s.OwnerClanId)?.KingdomId==kingdomId&&State.Clans.Get(s.OwnerClanId)?.IsEliminated==false)){total+=s.Garrison.Stacks.Sum(t=>t.Healthy*C.UnitPower(t.UnitId));total+=s.Garrison.Heroes.Sum(id=>C.HeroPower(State.Heroes.Get(id)));}return Math.Max(0,total); }
/// <summary>
/// Two kingdoms share a frontier when some town or castle of a held by a living clan lies within
/// StrategicRange(20) of such a holding of b. Only settlements whose ids are world locations count.
/// </summary>
internal bool DiplomacyFrontier(string a,string b){ var known=new HashSet<string>(World.Locations.Select(l=>l.Id),StringComparer.Ordinal);var holdings=State.Settlements.Where(s=>known.Contains(s.Id)&&(s.Type==B.Core.Content.SettlementType.Town||s.Type==B.Core.Content.SettlementType.Castle)&&State.Clans.Get(s.OwnerClanId)?.IsEliminated==false).ToList();return holdings.Where(s=>State.Clans.Get(s.OwnerClanId)?.KingdomId==a).Any(left=>holdings.Any(right=>State.Clans.Get(right.OwnerClanId)?.KingdomId==b&&B.Core.Common.Vec2.Distance(left.Position,right.Position)<=C.StrategicRange(20))); }
public void DailyDiplomacy()
{
    // Nothing runs until EnsureDiplomacyFields has initialized the state.
    if(State.Diplomacy==null||!State.Diplomacy.Initialized)return;
    bool changed=false;
    foreach(var truce in State.Diplomacy.Truces.ToList())
    {
        // Truces that involve a faction in a fight are left for a later day.
        if(DiplomacyFactionReserved(truce.A)||DiplomacyFactionReserved(truce.B))continue;
        if(!KnownDiplomacyFaction(truce.A)||!KnownDiplomacyFaction(truce.B)){State.Diplomacy.Truces.Remove(truce);State.AddLog(B.Core.State.LogCategory.Politics,"The agreement between "+DiplomacyFactionName(truce.A)+" and "+DiplomacyFactionName(truce.B)+" ended: a faction is gone.",truce.A,truce.B);changed=true;continue;}
        // This can remove several expired records for the pair. A truce that was already removed
        // that way is then only removed from the copy being iterated.
        if(truce.EndsDay<=State.Clock.Day){RemoveExpiredPairTruces(truce.A,truce.B);changed=true;}
    }
    // Ends wars in which either side has been eliminated, has vanished or has joined a kingdom,
    // unless a side is still fighting.
    foreach(var stance in State.Stances.Where(s=>s.Stance==B.Core.State.Stance.War&&(InactiveDiplomacyFaction(s.A)||InactiveDiplomacyFaction(s.B))).ToList())
    {
        if(DiplomacyFactionReserved(stance.A)||DiplomacyFactionReserved(stance.B))continue;
        State.SetStance(stance.A,stance.B,B.Core.State.Stance.Peace);
        FinishDiplomacyChange(stance.A,stance.B,"The war between "+DiplomacyFactionName(stance.A)+" and "+DiplomacyFactionName(stance.B)+" ended: a faction is gone.");
    }
    // Only truce removals need this Touch, because FinishDiplomacyChange already touches for each
    // ended war.
    if(changed)State.Touch();
    C.DailyPacts();
    C.DailyElections();
    // The computer pass below runs only once 7 or more days have passed since the last one.
    if(State.Clock.Day-State.Diplomacy.LastAiDay<7)return;
    State.Diplomacy.LastAiDay=State.Clock.Day;State.Touch();
    // Player-ruled kingdoms and kingdoms without a living ruler are left out. Ordering by id makes
    // the pairs, and so the chosen pair, the same on every run.
    var kingdoms=State.Kingdoms.Where(k=>LivingDiplomacyRuler(k.Id)!=null&&k.RulerClanId!=State.PlayerClanId).OrderBy(k=>k.Id,StringComparer.Ordinal).ToList();
    for(int i=0;i<kingdoms.Count;i++)for(int j=i+1;j<kingdoms.Count;j++)
    {
        string left=kingdoms[i].Id,right=kingdoms[j].Id;var s=State.FindStance(left,right);
        // Only wars that have lasted at least 30240 minutes are settled, and only when neither
        // side is fighting and no council decision is pending for the pair.
        if(s==null||s.Stance!=B.Core.State.Stance.War||State.Clock.Minute-s.SinceMinute<30240||DiplomacyFactionReserved(left)||DiplomacyFactionReserved(right)||C.CouncilDiplomacyPending(left,right))continue;
        double advantage=C.WarAdvantage(left,right);
        // A lopsided war, with an advantage of 0.25 or more either way, goes to a negotiated peace
        // with tribute. The third argument is right when the advantage is positive and left
        // otherwise. Each return means at most one settlement happens per week.
        if(Math.Abs(advantage)>=0.25){C.MakeNegotiatedPeace(left,right,advantage>0?right:left,C.TributeFor(advantage));return;}
        // A closer war ends in white peace with an unpaid 7-day truce.
        State.SetStance(left,right,B.Core.State.Stance.Peace);AddDiplomacyTruce(left,right);
        FinishDiplomacyChange(left,right,kingdoms[i].Name+" and "+kingdoms[j].Name+" agreed to white peace after a long war; a "+7+"-day truce was signed. No payment changed hands.");return;
    }
    for(int i=0;i<kingdoms.Count;i++)for(int j=i+1;j<kingdoms.Count;j++)
    {
        string left=kingdoms[i].Id,right=kingdoms[j].Id;var s=State.FindStance(left,right);
        if(s!=null&&s.Stance==B.Core.State.Stance.War)continue;
        // War is only declared after at least 30240 minutes of peace, or after 20160 minutes since
        // the stance began. A pair with no stance counts from minute 0. The pair must also have no
        // live truce, no fight, no pending council decision, a shared frontier, no alliance and no
        // tribute between them.
        if(State.Clock.Minute-(s?.SinceMinute??0)<20160||TruceDaysRemaining(left,right)>0||DiplomacyFactionReserved(left)||DiplomacyFactionReserved(right)||C.CouncilDiplomacyPending(left,right)||!DiplomacyFrontier(left,right)||C.Allied(left,right)||C.TributeBetween(left,right)!=null)continue;
        double strengthLeft=KingdomMilitaryStrength(left),strengthRight=KingdomMilitaryStrength(right);
        // The stronger side must exceed the weaker by at least 25 percent. Strengths of 130 and
        // 100 lead to war, while 120 and 100 are skipped, and so is any side with zero strength.
        if(strengthLeft<=0||strengthRight<=0||Math.Max(strengthLeft,strengthRight)<Math.Min(strengthLeft,strengthRight)*1.25)continue;
        // Because of the 25 percent margin the two strengths cannot be equal here, so the attacker
        // is always the strictly stronger kingdom.
        string attacker=strengthLeft>=strengthRight?left:right,target=strengthLeft>=strengthRight?right:left;
        State.SetStance(left,right,B.Core.State.Stance.War);FinishDiplomacyChange(left,right,DiplomacyFactionName(attacker)+" declared war on "+DiplomacyFactionName(target)+" after building a military advantage along their frontier.");return;
    }
}
}
}
