/*
 * Reconciles the campaign after war or peace changes. Council, sieges and governors are updated
 * first. Then each active party's settlement stay, orders and raids are checked, followed by
 * workshop status, and finally contracts, military parties and player time states. The party pass
 * walks a copied list, so the loop is unaffected if its calls change the active set.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Campaign
{
    // Diplomatic cleanup coordination.
    internal sealed class DiplomacyConsequencesSystem
    {
        private readonly Campaign C;internal DiplomacyConsequencesSystem(Campaign host){C=host;}private CampaignState State=>C.State;
        public void OnDiplomacyChanged()
        {
            C.ReconcileCouncil();
            C.UpdateSieges(false);
            C.CleanupGovernors();
            foreach(Party party in State.ActiveParties.ToList())
            {
                // Parties reserved for military use, or in an encounter, are left alone.
                if(C.MilitaryPartyReserved(party.Id)||!string.IsNullOrEmpty(party.EncounterId))continue;
                Settlement current=State.Settlements.Get(party.CurrentSettlementId);
                // A party inside a settlement it may no longer enter is put outside, with its
                // order and wait cleared. For the player, the player wait is also reset and a
                // warning is raised.
                if(party.State==PartyState.InSettlement&&current!=null&&!C.CanEnter(party,current))
                {C.LeaveSettlementInternal(party);C.ClearOrder(party);party.WaitUntilMinute=0;if(party.Id==State.PlayerPartyId){State.Player.WaitUntilMinute=0;C.Raise(CampaignEventKind.Warning,"War closes the gates of "+current.Name+".",true,current.Id);}}
                // Flee orders point at the threat and other orders at the target. The target id is
                // also looked up as a settlement for GoToSettlement.
                Party target=State.Parties.Get(party.Order.Kind==OrderKind.Flee?party.Order.ThreatId:party.Order.TargetId);
                Settlement targetHome=State.Settlements.Get(party.Order.TargetId);
                bool gone=target==null||target.State==PartyState.Destroyed||target.State==PartyState.Disbanded;
                // Engage and Flee orders end once the other party is gone or no longer hostile.
                // GoToSettlement ends when the destination is missing or closed to the party.
                if(((party.Order.Kind==OrderKind.Engage||party.Order.Kind==OrderKind.Flee)&&(gone||!State.AreHostile(party,target)))
                    ||(party.Order.Kind==OrderKind.GoToSettlement&&(targetHome==null||!C.CanEnter(party,targetHome))))C.ClearOrder(party);
                // A raid already in progress takes precedence over a raid order when picking the
                // settlement to check.
                string raid=party.ActiveRaid?.SettlementId??(party.Order.Kind==OrderKind.Raid?party.Order.TargetId:"");
                if(!string.IsNullOrEmpty(raid))
                {
                    // Clan hostility, not party hostility, decides whether the raid continues.
                    Settlement target2=State.Settlements.Get(raid);if(target2==null||!State.AreHostile(State.Clans.Get(party.ClanId),State.Clans.Get(target2.OwnerClanId)))C.CancelRaid(party,"peace ended the raid",true);
                }
                // Pulling the next think time back to now makes every party due to reconsider at
                // once.
                party.NextThinkMinute=Math.Min(party.NextThinkMinute,State.Clock.Minute);
            }
            foreach(WorkshopState w in State.Workshops)
            {
                Settlement town=State.Settlements.Get(w.SettlementId);Clan owner=State.Clans.Get(w.OwnerClanId),holder=town==null?null:State.Clans.Get(town.OwnerClanId);
                // A workshop is suspended when its town, its clans or its type are missing, when
                // the town has changed owner since it was recorded, when the owner is hostile to
                // the holder, or when the town is besieged. A suspended workshop that passes these
                // checks returns to Ready or Paused according to Enabled, and other statuses stay
                // unchanged.
                if(town==null||owner==null||holder==null||WorkshopTypes.Get(w.TypeId)==null||town.OwnerClanId!=w.SettlementOwnerClanId||State.AreHostile(owner,holder)||C.IsSettlementBesieged(town))w.Status="Suspended";
                else if(w.Status=="Suspended")w.Status=w.Enabled?"Ready":"Paused";
            }
            C.DailyContracts();
            C.ReconcileMilitaryParties();
            C.UpdatePlayerTimeStates();
            State.Touch();
        }
    }
}
