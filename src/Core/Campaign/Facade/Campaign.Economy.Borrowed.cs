/*
 * Members and types of OTHER areas that the economy's files call and that did not exist when the
 * economy area was brought in, each in its plainest real form. At merge, where the owning area
 * has its own, that one wins and the twin here goes: Travel (navigation, entry, orders, AI
 * options, sightings), Heroes (companions, notables, perks, skill experience, roles), Crafting
 * (equipment and horses), Armies/Prisoners (party and prisoner limits, disguise), Sieges (sieges),
 * Armies/Politics (raids).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.State
{
    public enum SiegeStage { None, Preparing, Assault, Ended }

    public sealed class SiegeState { public string Id = "", SettlementId = "", BesiegerPartyId = ""; public SiegeStage Stage; }

    public sealed partial class CampaignState
    {
        public List<SiegeState> Sieges = new List<SiegeState>();
    }
}

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {

        public UnitDef UnitDef(string id)
        {
            return Content.Units.Get(id) ?? State.CustomContent?.Units?.FirstOrDefault(u => !string.IsNullOrEmpty(id) && u.Id == id);
        }

        /// <summary>A party with a raid order on the village stands at it.</summary>
        public bool IsVillageBeingRaided(Settlement v)
        {
            return v != null && State.ActiveParties.Any(p => p.Order.Kind == OrderKind.Raid && p.Order.TargetId == v.Id && Vec2.Distance(p.Position, v.Position) <= Rules.SettlementEnterRadius);
        }

        public bool IsSettlementBesieged(Settlement s) { return s != null && State.Sieges.Any(x => x.SettlementId == s.Id && x.Stage != SiegeStage.Ended); }


        /// <summary>30 troops, and one more for each 10 renown of the clan up to 100.</summary>
        public int PartySizeLimit(Party p) { return 30 + (int)Math.Min(70, (State.Clans.Get(p?.ClanId)?.Renown ?? 0) / 10); }
    }
}
