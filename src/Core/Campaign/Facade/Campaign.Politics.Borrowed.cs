/*
 * Members and types of OTHER areas that the politics files call and that did not exist when the
 * politics area was brought in, each in its plainest real form. At merge, where the owning area
 * has its own, that one wins and the twin here goes: Heroes (skill training, personality, kin,
 * deaths, family surnames), Armies (strength, lord parties, raids, military parties, realm
 * armies), Travel (leaving settlements, encounters called off, time states), Sieges (governors,
 * management, settlement loyalty and security), Prisoners (custody, prisoner transfers), Crafting
 * (horses).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    public sealed partial class CultureDef { public string Symbol = ""; }
}

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>Calls the encounter off: its parties are freed, the player's choice with it.</summary>
        public void CancelEncounter(Encounter e, string reason, string partyId = null)
        {
            if (e == null || e.Phase == EncounterPhase.Committed || e.Phase == EncounterPhase.Cancelled) return;
            e.Phase = EncounterPhase.Cancelled;
            foreach (string id in e.AllParties) { Party p = State.Parties.Get(id); if (p != null && p.EncounterId == e.Id) { p.EncounterId = ""; if (p.State == PartyState.Engaged) p.State = PartyState.Active; } }
            if (State.Player.PendingEncounterId == e.Id) { State.Player.PendingEncounterId = ""; State.Player.Activity = PlayerActivity.Idle; UpdatePlayerTimeStates(); }
            State.AddLog(LogCategory.Battle, reason ?? "The encounter was called off.", e.Id);
            State.Touch();
        }
    }
}
