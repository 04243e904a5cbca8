/*
 * Borrowed: the two battle-outcome helpers this area's files call (destroying a party, releasing
 * a held hero), in their plainest form, until the battles area brings OutcomeCommitter in; listed
 * in the area's report for the lead to dedupe.
 */
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    public static class OutcomeCommitter
    {
        /// <summary>Removes a party from the world: its companions find shelter, other heroes go home, its prisoners go free.</summary>
        public static void DestroyParty(Campaign.Campaign campaign, Party p, string reason)
        {
            CampaignState state = campaign.State;
            if (p.State == PartyState.Destroyed) return;
            p.State = PartyState.Destroyed;
            p.EncounterId = "";
            p.RoleAssignments?.Clear();
            p.Cargo?.Clear();
            p.Food = 0;
            campaign.ClearOrder(p);
            foreach (string hid in p.Troops.Heroes.ToList())
            {
                Hero h = state.Heroes.Get(hid);
                if (h == null || h.PartyId != p.Id) continue;
                if (h.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(h, p.Position, "their party was destroyed");
                else { h.PartyId = ""; h.SettlementId = p.HomeSettlementId; }
            }
            p.Troops.Heroes.Clear();
            foreach (string hid in p.Prisoners.Heroes.ToList()) ReleaseHero(campaign, state.Heroes.Get(hid), "freed when their captors were destroyed");
            p.Prisoners.Heroes.Clear();
            p.Prisoners.Stacks.Clear();
            state.AddLog(LogCategory.Battle, p.Name + " was destroyed (" + reason + ").", p.Id);
        }

        /// <summary>Frees a captive: a companion finds shelter, a lord goes to their clan's first settlement.</summary>
        public static void ReleaseHero(Campaign.Campaign campaign, Hero hero, string reason)
        {
            if (hero == null || hero.State != HeroState.Captive) return;
            CampaignState state = campaign.State;
            Party captor = state.Parties.Get(hero.CaptorPartyId);
            captor?.Prisoners.Heroes.Remove(hero.Id);
            Settlement cell = state.Settlements.Get(hero.CaptorSettlementId);
            cell?.Prisoners.Heroes.Remove(hero.Id);
            var pos = captor != null ? captor.Position : cell != null ? cell.Position : state.PlayerParty?.Position ?? Common.Vec2.Zero;
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            hero.State = HeroState.Active;
            hero.PartyId = hero.CaptorPartyId = hero.CaptorSettlementId = "";
            if (hero.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(hero, pos, reason);
            else
            {
                hero.SettlementId = state.Settlements.FirstOrDefault(s => s.OwnerClanId == hero.ClanId)?.Id ?? "";
                state.AddLog(LogCategory.Captivity, hero.Name + " was released (" + reason + ").", hero.Id);
            }
        }
    }
}
