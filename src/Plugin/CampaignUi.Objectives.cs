using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    internal sealed class ObjectivesPanel
    {
        private readonly CampaignUi Ui;

        internal ObjectivesPanel(CampaignUi host) => Ui = host;

        private Campaign C => Ui.C;

        /// <summary>
        /// Whether an economy target can be focused, the check behind <see cref="FocusEconomyTarget"/>.
        /// Refused while captive, in an encounter, in a battle and while an unread report is up.
        /// Settlements, the player's own parties and parties sighted recently can be focused.
        /// </summary>
        internal bool CanFocusEconomyTarget(string id)
        {
            if (C == null || string.IsNullOrEmpty(id)) return false;
            PlayerState player = C.State.Player;
            // Any of these activities, or a report not yet read, refuses focus. A null report
            // never blocks.
            if (player.Activity == PlayerActivity.Captive
                || player.Activity == PlayerActivity.InEncounter
                || player.Activity == PlayerActivity.InBattle
                || (!player.LastReportSeen && player.LastReport != null)) return false;
            // Settlement ids pass before any party lookup, so a settlement never needs a sighting.
            if (C.State.Settlements.Contains(id)) return true;
            Party party = C.State.Parties.Get(id);
            if (party == null || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded) return false;
            // The player's own party, caravans and military parties pass whatever their sighting.
            if (party.Id == C.State.PlayerPartyId || C.IsPlayerCaravan(party) || C.IsPlayerMilitaryParty(party)) return true;
            // Other parties need a live or recent sighting. With a two-hour expiry at minute 1000,
            // anything seen from minute 880 on still counts.
            return C.State.PlayerSightings.TryGetValue(id, out Sighting sighting)
                && sighting != null
                && (sighting.CurrentlyVisible
                    || sighting.SeenAtMinute >= C.State.Clock.Minute - (long)(C.Rules.SightingExpiryHours * 60.0));
        }

        /// <summary>
        /// Focuses the map on an economy target and puts the open panels away.
        /// Targets that can't be focused are ignored.
        /// </summary>
        internal void FocusEconomyTarget(string id)
        {
            if (!CanFocusEconomyTarget(id)) return;
            Ui.Focus(id);
            // Pressing a place is a move, not a read: the panels put themselves away.
            Ui._settlementDismissed = true;
            Ui._economyOpen = false;
            Ui._realmOpen = false;
        }
    }
}
