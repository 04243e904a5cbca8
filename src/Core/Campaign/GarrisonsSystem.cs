/*
 * Garrison parties: a settlement's own warband out on the map. When its home is besieged or a
 * fight breaks out at its walls, it answers the call.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class GarrisonsSystem
    {
        private Campaign C { get; }
        private CampaignState State => C.State;
        internal GarrisonsSystem(Campaign host) => C = host;

        /// <summary>
        /// "defend" when a free garrison party of the place stands within reach of its walls; ""
        /// otherwise (no call).
        /// </summary>
        internal string SiegeCall(Party g, Settlement s)
        {
            if (g == null || s == null || g.Kind != PartyKind.Garrison || !g.IsAlive || g.HomeSettlementId != s.Id
                || !string.IsNullOrEmpty(g.EncounterId) || C.MilitaryPartyReserved(g.Id) || C.PartyCombatants(g) == 0) return "";
            bool near = g.State == PartyState.InSettlement ? g.CurrentSettlementId == s.Id : Vec2.Distance(g.Position, s.Position) <= C.Rules.JoinBattleRadius;
            return near ? "defend" : "";
        }

        /// <summary>The garrison drops what it was doing and stands at the walls for the fight.</summary>
        internal void BringToSiege(Party g, Settlement s)
        {
            C.ClearOrder(g);
            g.Position = s.Position;
        }
    }
}
