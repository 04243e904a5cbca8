/*
 * Event handlers for capture, tournament victory, oath and kingdom founding build the scene's
 * texts, pick a place and presenting hero, and hand them to Queue. Queue holds at most one request
 * per kind and settlement. Pending prunes the queue on every read and returns the oldest survivor.
 * Callers should check CeremonyReason before PrepareCeremonyScene, which throws on any non-empty
 * reason. PrepareCeremonyScene turns a request into a BattlePlan built by the underworld system,
 * with the lord, guard and crowd as non-hostile figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class CutScenesSystem
    {
        private readonly Campaign C;
        private readonly List<CutSceneRequest> _queue = new List<CutSceneRequest>();
        /// <summary>
        /// Three days of clock minutes, 4320. A request queued at minute 1000 survives a read at
        /// 5320 and is dropped at 5321.
        /// </summary>
        internal const long StaleMinutes = 3 * 24 * 60;
        internal const int HonourGuard = 4, CeremonyCrowd = 16;

        internal CutScenesSystem(Campaign host) { C = host; }

        private CampaignState State => C.State;

        public CutSceneRequest Pending
        {
            get
            {
                // Pruning is lazy, so a request whose settlement has been removed or that aged out
                // vanishes the next time anyone reads Pending.
                _queue.RemoveAll(r => r == null || State.Clock.Minute - r.QueuedMinute > StaleMinutes || State.Settlements.Get(r.SettlementId) == null);
                return _queue.FirstOrDefault();
            }
        }

        public void Dismiss(CutSceneRequest request)
        {
            // A null request clears the whole queue, not just one entry.
            if (request == null) _queue.Clear();
            else _queue.Remove(request);
        }

        internal void Queue(CutSceneKind kind, Settlement place, Hero other, string title, string opening, string closing)
        {
            if (!State.Settings.CutScenes || place == null || State.PlayerHero == null) return;
            // A repeat of the same kind at the same settlement is ignored while the first is still
            // queued. Different kinds at one place can coexist.
            if (_queue.Any(r => r.Kind == kind && r.SettlementId == place.Id)) return;
            // Missing texts and a missing other hero are stored as empty strings.
            _queue.Add(new CutSceneRequest { Kind = kind, SettlementId = place.Id, OtherHeroId = other?.Id ?? "",
                                              Title = title ?? "", Opening = opening ?? "", Closing = closing ?? "",
                                              QueuedMinute = State.Clock.Minute });
        }

        internal void OnCapture(Settlement settlement, Party besieger)
        {
            // Only captures made by the player's own party produce a scene.
            if (settlement == null || besieger == null || besieger.Id != State.PlayerPartyId) return;
            var clan = State.PlayerClan;
            Queue(CutSceneKind.Capture, settlement, null,
                  (settlement.Type == SettlementType.Castle ? "The fall of " : "The taking of ") + settlement.Name,
                  "The gates are yours. " + settlement.Name + " has fallen to " + (clan?.Name ?? "your clan") + ".",
                  "Your banner flies over " + settlement.Name + ".");
        }

        internal void OnTournamentWon(Settlement town, string prize)
        {
            if (town == null) return;
            var hero = State.PlayerHero;
            var ruler = State.Clans.Get(town.OwnerClanId);
            var host = ruler == null ? null : State.Heroes.Get(ruler.LeaderHeroId);
            // The owner clan's leader presents the prize only if active and not the player.
            // Otherwise the closing line falls back to plain wording.
            if (host != null && (host.State != HeroState.Active || host.IsPlayer || host.Id == hero?.Id)) host = null;
            Queue(CutSceneKind.Tournament, town, host,
                  "Champion of " + town.Name,
                  "The crowd roars for " + (hero?.Name ?? "you") + ", champion of the tournament of " + town.Name + ".",
                  (host != null ? host.Name + " presents the prize: " : "The prize: ") + prize + ".");
        }

        internal void OnOath(Kingdom kingdom)
        {
            if (kingdom == null) return;
            var ruler = State.Clans.Get(kingdom.RulerClanId);
            var sovereign = ruler == null ? null : State.Heroes.Get(ruler.LeaderHeroId);
            // Unlike the tournament host, the sovereign is only checked against IsPlayer, not
            // against the player hero's id.
            if (sovereign != null && (sovereign.State != HeroState.Active || sovereign.IsPlayer)) sovereign = null;
            // If the ruler clan has no usable seat and Nearest also finds nothing, place is null
            // and Queue silently drops the request.
            var place = Seat(ruler) ?? Nearest();
            var hero = State.PlayerHero;
            Queue(CutSceneKind.Oath, place, sovereign,
                  "The oath of " + (State.PlayerClan?.Name ?? "your clan"),
                  (hero?.Name ?? "You") + " swears fealty to " + (sovereign != null ? sovereign.Name + ", ruler of " : "") + kingdom.Name + ".",
                  (State.PlayerClan?.Name ?? "Your clan") + " is now a vassal of " + kingdom.Name + ".");
        }

        internal void OnKingdomFounded(Kingdom kingdom)
        {
            if (kingdom == null) return;
            var place = Seat(State.PlayerClan) ?? Nearest();
            var hero = State.PlayerHero;
            Queue(CutSceneKind.Founding, place, null,
                  "The founding of " + kingdom.Name,
                  "Before the people of " + (place?.Name ?? "the realm") + ", " + (hero?.Name ?? "you") + " is proclaimed ruler.",
                  "Long live " + kingdom.Name + "!");
        }

        /// <summary>
        /// Returns an unbesieged town or castle of the clan, preferring towns, then higher
        /// prosperity, then ordinal id. For example, towns at 3000 and 5000 prosperity plus a
        /// castle give the 5000 town.
        /// </summary>
        private Settlement Seat(Clan clan)
        {
            if (clan == null) return null;
            return State.Settlements
                .Where(s => s.OwnerClanId == clan.Id
                            && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                            && !C.IsSettlementBesieged(s))
                .OrderBy(s => s.Type == SettlementType.Town ? 0 : 1)
                .ThenByDescending(s => s.Prosperity)
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// Uses the current settlement when it is a town or castle. Otherwise it takes the town or
        /// castle closest to the player party, with ties broken by id. Returns null when there is
        /// no party.
        /// </summary>
        private Settlement Nearest()
        {
            var at = C.CurrentSettlement();
            if (at != null && (at.Type == SettlementType.Town || at.Type == SettlementType.Castle)) return at;
            var party = State.PlayerParty;
            if (party == null) return null;
            return State.Settlements
                .Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                .OrderBy(s => Vec2.Distance(s.Position, party.Position))
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// Empty when the hero can walk the ceremony now; otherwise the reason it cannot.
        public string CeremonyReason(CutSceneRequest request)
        {
            // Checks run in order and the first failure's message is returned. The empty string
            // means the scene can start.
            if (request == null) return "There is nothing to show.";
            var place = State.Settlements.Get(request.SettlementId);
            if (place == null || (place.Type != SettlementType.Town && place.Type != SettlementType.Castle)) return "The place is gone.";
            var hero = State.PlayerHero;
            if (hero == null || hero.State != HeroState.Active) return "You are not there to see it.";
            if (!Campaign.WalksTheStreets(C.UnitDef(hero.UnitId))) return "Your hero cannot walk the streets.";
            // A pending encounter on either the player or the player party blocks the ceremony.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(State.PlayerParty?.EncounterId))
                return "Not during an encounter.";
            return "";
        }

        /// The ceremony made walkable: the lord who brought it, the honour guard drawn from
        /// your own men and a crowd of commoners. Throws when CeremonyReason is not empty.
        public BattlePlan PrepareCeremonyScene(CutSceneRequest request)
        {
            var reason = CeremonyReason(request);
            if (reason.Length > 0) throw new InvalidOperationException(reason);
            var place = State.Settlements.Require(request.SettlementId);
            var hero = State.PlayerHero;
            var party = State.PlayerParty;
            // The player's own walkable figure is built first, and it doubles as the crowd
            // fallback below.
            var player = C.TownVisitLocal(place, C.UnitDef(hero.UnitId));
            var shown = new List<(string Job, UnitDef Unit, Hero Set)>();
            var other = State.Heroes.Get(request.OtherHeroId ?? "");
            // The lord is included only when the stored hero still exists and can walk the
            // streets.
            if (other != null && Campaign.WalksTheStreets(C.UnitDef(other.UnitId)))
                shown.Add((TownVisitRoles.Named("visit.lord", other.Id), C.UnitDef(other.UnitId), other));

            // Healthy stacks are ranked by highest tier, then unit id. Each stack contributes one
            // figure regardless of its size, and unknown or non-walking units are filtered before
            // the first four are taken.
            var guard = (party?.Troops.Stacks ?? new List<TroopStack>())
                .Where(st => st.Healthy > 0)
                .OrderByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 0).ThenBy(st => st.UnitId, StringComparer.Ordinal)
                .Select(st => C.UnitDef(st.UnitId)).Where(u => u != null && Campaign.WalksTheStreets(u)).Take(HonourGuard).ToList();
            while (guard.Count < HonourGuard) guard.Add(C.UnderworldSystem.CrimeGuardUnit(place));
            foreach (var unit in guard) shown.Add(("visit.guard", unit, null));

            // Seeding from the settlement id makes the same place draw the same crowd every time.
            var rng = new Random(Campaign.StableSeed("ceremony:" + place.Id));
            var crowd = Campaign.TownCivilians.Select(c => C.UnitDef(c.Item1)).Where(Campaign.WalksTheStreets).ToList();
            // The player's unit stands in when no town civilian can walk the streets, so rng.Next
            // never gets zero.
            if (crowd.Count == 0) crowd.Add(player);
            for (var i = 0; i < CeremonyCrowd; i++)
                shown.Add(("visit.crowd", i % 6 == 5 ? C.UnderworldSystem.CrimeGuardUnit(place) : crowd[rng.Next(crowd.Count)], null));

            // Figures keep the order lord, guard, crowd, and the second list is empty.
            return C.UnderworldSystem.CrimePlan(place, request.Mission, shown, new List<(string Job, UnitDef Unit)>(), true);
        }
    }
}
