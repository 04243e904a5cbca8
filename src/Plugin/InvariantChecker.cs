/*
 * Walks a campaign's state once and collects one sentence for every broken link, without stopping
 * at the first. The player's own hero, clan and party are checked first, then every hero, clan,
 * living party and settlement in turn. An empty id counts as "no link" and is not reported.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Checks that a campaign's records point at each other: the player's hero, clan and party
    /// exist and belong together, every reference names a real record, and no troop count or
    /// purse is negative. Each broken rule is one line; an empty list means the campaign is sound.
    /// </summary>
    internal static class InvariantChecker
    {
        internal static List<string> Check(Campaign c)
        {
            var problems = new List<string>();
            CampaignState s = c?.State;
            // Every later check reads the state, so a null campaign or null state gives this
            // single line.
            if (s == null) { problems.Add("There is no campaign state."); return problems; }
            Hero player = s.PlayerHero;
            Party party = s.PlayerParty;
            if (player == null) problems.Add("The player's hero " + s.PlayerHeroId + " does not exist.");
            if (s.PlayerClan == null) problems.Add("The player's clan " + s.PlayerClanId + " does not exist.");
            if (party == null) problems.Add("The player's party " + s.PlayerPartyId + " does not exist.");
            // The membership checks run only when the record exists, so a missing hero or party is
            // reported once, not twice.
            if (player != null && player.ClanId != s.PlayerClanId) problems.Add("The player's hero is not in the player's clan.");
            if (party != null && party.ClanId != s.PlayerClanId) problems.Add("The player's party is not the player's clan's.");
            // Only a non-empty ClanId has to name an existing clan.
            foreach (Hero h in s.Heroes)
                if (h.ClanId.Length > 0 && s.Clans.Get(h.ClanId) == null) problems.Add("Hero " + h.Id + " names a missing clan " + h.ClanId + ".");
            foreach (Clan clan in s.Clans)
                if (clan.LeaderHeroId.Length > 0 && s.Heroes.Get(clan.LeaderHeroId) == null) problems.Add("Clan " + clan.Id + " is led by a missing hero " + clan.LeaderHeroId + ".");
            // Parties that are not alive are skipped, so references they still hold are not
            // reported.
            foreach (Party p in s.Parties.Where(p => p.IsAlive))
            {
                if (p.ClanId.Length > 0 && s.Clans.Get(p.ClanId) == null) problems.Add("Party " + p.Id + " names a missing clan " + p.ClanId + ".");
                if (p.LeaderHeroId.Length > 0 && s.Heroes.Get(p.LeaderHeroId) == null) problems.Add("Party " + p.Id + " is led by a missing hero " + p.LeaderHeroId + ".");
                if (p.CurrentSettlementId.Length > 0 && s.Settlements.Get(p.CurrentSettlementId) == null) problems.Add("Party " + p.Id + " is in a missing settlement " + p.CurrentSettlementId + ".");
                // Troops and prisoners are checked together, giving one line per party however
                // many stacks are negative.
                if (p.Troops.Stacks.Concat(p.Prisoners.Stacks).Any(t => t.Healthy < 0 || t.Wounded < 0)) problems.Add("Party " + p.Id + " has a negative troop count.");
                if (p.Food < 0 || p.Gold < 0) problems.Add("Party " + p.Id + " has negative food or gold.");
            }
            foreach (Settlement t in s.Settlements)
                if (t.OwnerClanId.Length > 0 && s.Clans.Get(t.OwnerClanId) == null) problems.Add("Settlement " + t.Id + " is owned by a missing clan " + t.OwnerClanId + ".");
            return problems;
        }
    }
}
