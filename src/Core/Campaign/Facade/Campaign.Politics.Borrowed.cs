/*
 * Members and types of OTHER areas that the politics files call and that did not exist when the
 * politics area was brought in, each in its plainest real form. At merge, where the owning area
 * has its own, that one wins and the twin here goes: Heroes (skill training, personality, kin,
 * deaths, family surnames), Armies (strength, lord parties, raids, military parties, realm
 * armies), Travel (leaving settlements, encounters called off, time states), Sieges (sieges,
 * governors, management, settlement loyalty and security), Prisoners (custody, prisoner
 * transfers), Crafting (horses), Stories (ceremonies).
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
    /// <summary>Ceremonies waiting for the player: a kingdom founded, an oath sworn.</summary>
    internal sealed class CeremonyQueue
    {
        readonly Campaign C;
        internal CeremonyQueue(Campaign host) { C = host; }
        internal readonly List<(string Kind, string SettlementId, string Title, long Minute)> Queued = new List<(string, string, string, long)>();

        Settlement Seat(Clan clan)
        {
            return C.State.Settlements.Where(s => clan != null && s.OwnerClanId == clan.Id && RebellionsSystem.Fortified(s) && !C.IsSettlementBesieged(s))
                .OrderBy(s => s.Type == SettlementType.Town ? 0 : 1).ThenByDescending(s => s.Prosperity).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault() ?? C.CurrentSettlement();
        }

        void Queue(string kind, Settlement place, string title)
        {
            if (!C.Settings.CutScenes || place == null || Queued.Any(q => q.Kind == kind && q.SettlementId == place.Id)) return;
            Queued.Add((kind, place.Id, title, C.State.Clock.Minute));
        }

        internal void OnKingdomFounded(Kingdom k) { if (k != null) Queue("founding", Seat(C.State.PlayerClan), "The founding of " + k.Name); }
        internal void OnOath(Kingdom k) { if (k != null) Queue("oath", Seat(C.ServiceRuler(k.Id)), "An oath to " + k.Name); }
    }

    public sealed partial class Campaign
    {
        CeremonyQueue _ceremonies; internal CeremonyQueue CutScenesSystem => _ceremonies ??= new CeremonyQueue(this);

        /// <summary>Sieges of settlements the besieger is no longer hostile to end.</summary>
        public void UpdateSieges(bool daily)
        {
            foreach (SiegeState s in State.Sieges.Where(s => s.Stage != SiegeStage.Ended))
            {
                Party besieger = State.Parties.Get(s.BesiegerPartyId);
                Settlement town = State.Settlements.Get(s.SettlementId);
                if (besieger == null || !besieger.IsAlive || town == null || !State.AreHostile(State.Clans.Get(besieger.ClanId), State.Clans.Get(town.OwnerClanId))) s.Stage = SiegeStage.Ended;
            }
        }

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

        /// <summary>"" while developer tools are on and the player's party, clan and hero exist out of battle.</summary>
        public string DeveloperCampaignReason()
        {
            if (!State.DeveloperTools) return "Developer tools are off.";
            if (State.PlayerParty == null || State.PlayerClan == null || State.PlayerHero == null) return "There is no player party.";
            return State.Player.Activity == PlayerActivity.InBattle ? "Not during a battle." : "";
        }

        public string DeveloperFreeReason()
        {
            string reason = DeveloperCampaignReason();
            return reason.Length > 0 ? reason : CargoCommandReason();
        }

    }
}
