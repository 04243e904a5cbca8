/*
 * Runs the player's clan army on the shared campaign state, reaching both the state and the nav
 * grid through the host campaign. Every public command first calls ClanArmyActionReason, where an
 * empty string means the action is allowed, and only then changes state. Joining saves the
 * warband's directive and switches it to Follow. Releasing, ending and reconciling put the saved
 * directive back through RestoreClanArmyMember. ReconcileClanArmy drops members that can no longer
 * serve and ends the army when the player can't lead or nobody is left. Nothing is changed while
 * any party in the army is in a battle or encounter, and each change ends with State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;


namespace TabsBannerlord.Core.Campaign {
    internal sealed class ClanArmySystem {
        private readonly Campaign C;
        internal ClanArmySystem(Campaign host) { C = host; }
        private NavGrid Nav { get { return C.Nav; } }
        private CampaignState State { get { return C.State; } }
        /// <summary>
        /// Repairs missing army data and calls Touch only when something was actually created or
        /// reset, so a state that is already complete is not marked as changed.
        /// </summary>
        public void EnsureClanArmyFields() {
            var changed = false;
            if (State.ClanArmy == null) { State.ClanArmy = new ClanArmyState(); changed = true; }
            var army = State.ClanArmy;
            // The member list is created whenever it is missing, whether or not the army is
            // active, so later code can read it.
            if (army.Members == null) { army.Members = new System.Collections.Generic.List<ClanArmyMember>(); changed = true; }
            // A LastDailyDay of -1 means unset and is replaced with the current day.
            if (army.LastDailyDay == -1) { army.LastDailyDay = State.Clock.Day; changed = true; }
            if (changed) State.Touch();
        }
        /// <summary>
        /// The leader counts as contained. An inactive army contains nobody, even if old members
        /// are still listed.
        /// </summary>
        public bool ClanArmyContains(string partyId) {
            var army = State.ClanArmy;
            return !string.IsNullOrEmpty(partyId) && army != null && army.Active
                && (army.LeaderPartyId == partyId || (army.Members != null && army.Members.Any(member => member.PartyId == partyId)));
        }
        public IEnumerable<Party> ClanArmyParties() {
            var army = State.ClanArmy;
            if (army == null || !army.Active) yield break;
            var leader = State.Parties.Get(army.LeaderPartyId);
            if (ClanArmyLiveParty(leader, army.OwnerClanId)) yield return leader;
            // Members are de-duplicated by PartyId, the leader is skipped and the rest are sorted
            // ordinally, so enumeration order does not depend on insertion order.
            foreach (var member in (army.Members ?? new List<ClanArmyMember>())
                .Where(m => m.PartyId != army.LeaderPartyId).GroupBy(m => m.PartyId).Select(g => g.First())
                .OrderBy(m => m.PartyId, StringComparer.Ordinal)) {
                var party = State.Parties.Get(member.PartyId);
                // Kingdom-call members are checked by the host's kingdom rules. Companions only
                // need to be alive and in the owner clan.
                if (member.KingdomCall ? C.KingdomArmyMemberAvailable(party, member) : ClanArmyLiveParty(party, army.OwnerClanId)) yield return party;
            }
        }
        internal static bool ClanArmyLiveParty(Party party, string clanId) { return party != null && party.ClanId == clanId && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded; }
        /// <summary>
        /// A party is reserved if the military system holds it or it has an encounter id. An empty
        /// id is never reserved.
        /// </summary>
        internal bool ClanArmyPartyReserved(string partyId) {
            return !string.IsNullOrEmpty(partyId) && (C.MilitaryPartyReserved(partyId) || !string.IsNullOrEmpty(State.Parties.Get(partyId)?.EncounterId));
        }
        /// <summary>
        /// True if the leader or any member is reserved. End and Reconcile both do nothing while
        /// this holds.
        /// </summary>
        internal bool ClanArmyBattleReserved() {
            var army = State.ClanArmy;
            return army != null && army.Active && (ClanArmyPartyReserved(army.LeaderPartyId) ||
                (army.Members != null && army.Members.Any(member => ClanArmyPartyReserved(member.PartyId))));
        }
        /// <summary>
        /// A null player clan makes `IsEliminated == false` fail, so the player counts as
        /// unavailable.
        /// </summary>
        internal bool ClanArmyPlayerAvailable() {
            var party = State.PlayerParty;
            var hero = State.PlayerHero;
            return ClanArmyLiveParty(party, State.PlayerClanId) && party.LeaderHeroId == State.PlayerHeroId
                && hero != null && hero.State == HeroState.Active && hero.ClanId == State.PlayerClanId && Campaign.IsPresentPartyHero(party, hero)
                && State.Player.Activity != PlayerActivity.Captive && State.PlayerClan?.IsEliminated == false;
        }
        /// <summary>
        /// The party must still be led by the hero the record names, and that hero must be an
        /// active owned companion who is present in the party.
        /// </summary>
        internal bool ClanArmyMemberAvailable(Party party, MilitaryPartyState record) {
            if (record == null || !record.IsActive || record.OwnerClanId != State.PlayerClanId ||
                !ClanArmyLiveParty(party, record.OwnerClanId) || party.Kind != PartyKind.Lord || party.LeaderHeroId != record.LeaderHeroId) return false;
            var hero = State.Heroes.Get(record.LeaderHeroId);
            return C.IsOwnedCompanion(hero) && hero.State == HeroState.Active && Campaign.IsPresentPartyHero(party, hero);
        }
        /// <summary>
        /// Returns "" when the action is allowed, otherwise the first failing reason. The checks
        /// run from general to specific, so player-level problems are reported before warband-level
        /// ones.
        /// </summary>
        public string ClanArmyActionReason(string militaryId, string action) {
            if (action != "form" && action != "add" && action != "release" && action != "disband") return "Unknown army action.";
            var baggage = C.CargoCommandReason();
            if (baggage.Length > 0) return baggage;
            if (!ClanArmyPlayerAvailable()) return "Your commander has to be here to lead an army.";
            if ((action == "form" || action == "add") && !State.PlayerHero.CanFight) return "Let your commander recover before gathering more warbands.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || ClanArmyPartyReserved(State.PlayerPartyId)) return "Resolve your current encounter first.";
            var army = State.ClanArmy;
            if (army == null || army.Members == null) return "Clan armies are unavailable.";
            if (action == "form") {
                if (army.Active) return "Your clan already has an army.";
                // Cohesion has to be finite and at least 20. For example, 19.9 or NaN is refused
                // and 20.0 passes.
                if (!Campaign.MilitaryFinite(army.Cohesion) || army.Cohesion < 20.0) return "Clan cohesion has to be back to 20 before you form another army.";
                // Members left over from a previous army must be empty, which also makes the first
                // attached warband the only member.
                if (army.Members.Count != 0) return "Sort out the last army's orders first.";
            } else {
                if (!army.Active || army.OwnerClanId != State.PlayerClanId || army.LeaderPartyId != State.PlayerPartyId) return "You have no clan army out.";
                if (ClanArmyBattleReserved()) return "Wait until every party in the army has finished its battle.";
            }
            // Disband needs no warband, so it returns after the army-wide checks and ignores
            // militaryId.
            if (action == "disband") return "";
            var record = State.MilitaryParties?.FirstOrDefault(candidate => candidate.Id == militaryId);
            var party = State.Parties.Get(record?.PartyId ?? "");
            if (record == null || record.OwnerClanId != State.PlayerClanId) return "Pick one of your companion warbands.";
            var included = army.Members.Any(candidate => candidate.PartyId == record.PartyId);
            // Release skips the availability checks, so a warband that has lost its commander can
            // still be released.
            if (action == "release") return included ? "" : "This warband is not in your army.";
            if (!ClanArmyMemberAvailable(party, record)) return "This warband needs its commander before it can join.";
            if (!State.Heroes.Require(record.LeaderHeroId).CanFight) return "Let this warband's commander recover before gathering.";
            if (ClanArmyPartyReserved(party.Id)) return "Wait until this warband resolves its battle.";
            if (included) return "This warband is already in your army.";
            // There are at most two companion (non kingdom-call) members and five members in
            // total. For example, 2 companions plus 1 kingdom call is refused for companions, and
            // 1 companion plus 4 kingdom calls is refused on the total.
            if (army.Members.Count(m => !m.KingdomCall) >= 2 || army.Members.Count >= 5) return "No companion slots left.";
            // Both positions must be passable and in the same connected nav component.
            if (!Nav.IsPassable(State.PlayerParty.Position) || !Nav.IsPassable(party.Position) ||
                !Nav.SameComponent(State.PlayerParty.Position, party.Position)) return "This warband can't reach your army.";
            return "";
        }
        /// <summary>
        /// The current directive is saved before it is overwritten with Follow, so release can
        /// restore it. Sorting keeps members in ordinal PartyId order.
        /// </summary>
        internal void AttachClanArmyParty(MilitaryPartyState record) {
            var party = State.Parties.Require(record.PartyId);
            State.ClanArmy.Members.Add(new ClanArmyMember { PartyId = party.Id, PreviousDirective = record.Directive });
            State.ClanArmy.Members.Sort((a, b) => StringComparer.Ordinal.Compare(a.PartyId, b.PartyId));
            record.Directive = MilitaryPartyDirective.Follow;
            WakeClanArmyParty(party);
        }
        /// <summary>
        /// Clears the current order and makes the party both due to think and done waiting at the
        /// current minute.
        /// </summary>
        internal void WakeClanArmyParty(Party party) {
            C.ClearOrder(party);
            party.NextThinkMinute = State.Clock.Minute;
            party.WaitUntilMinute = State.Clock.Minute;
        }
        public CommandResult FormClanArmy(string militaryId) {
            var reason = ClanArmyActionReason(militaryId, "form");
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var army = State.ClanArmy;
            army.Active = true;
            army.Id = State.Ids.Allocate("army");
            army.OwnerClanId = State.PlayerClanId;
            army.LeaderPartyId = State.PlayerPartyId;
            army.StartedMinute = State.Clock.Minute;
            // `First` cannot throw here, because ClanArmyActionReason already found this record.
            var record = State.MilitaryParties.First(candidate => candidate.Id == militaryId);
            AttachClanArmyParty(record);
            var text = "Your clan army is gathering. " + State.Parties.Require(record.PartyId).Name + " will join your warband.";
            State.AddLog(LogCategory.Travel, text, army.Id, record.PartyId);
            State.Touch();
            return CommandResult.Success(text);
        }
        public CommandResult AddClanArmyParty(string militaryId) {
            var reason = ClanArmyActionReason(militaryId, "add");
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var record = State.MilitaryParties.First(candidate => candidate.Id == militaryId);
            AttachClanArmyParty(record);
            var text = State.Parties.Require(record.PartyId).Name + " is gathering with your army.";
            State.AddLog(LogCategory.Travel, text, State.ClanArmy.Id, record.PartyId);
            State.Touch();
            return CommandResult.Success(text);
        }
        /// <summary>
        /// Kingdom-call members have no saved directive and are only woken, and only if they are
        /// alive and not reserved. Companions get their directive back only if their record still
        /// belongs to the army's owner clan.
        /// </summary>
        internal void RestoreClanArmyMember(ClanArmyMember member) {
            var party = State.Parties.Get(member.PartyId);
            if (member.KingdomCall) {
                if (ClanArmyLiveParty(party, member.OwnerClanId) && !ClanArmyPartyReserved(party.Id)) WakeClanArmyParty(party);
                return;
            }
            var record = C.MilitaryPartyFor(party);
            if (record == null || record.OwnerClanId != State.ClanArmy.OwnerClanId || !ClanArmyLiveParty(party, record.OwnerClanId)) return;
            record.Directive = member.PreviousDirective;
            WakeClanArmyParty(party);
        }
        public CommandResult ReleaseClanArmyParty(string militaryId) {
            var reason = ClanArmyActionReason(militaryId, "release");
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var record = State.MilitaryParties.First(candidate => candidate.Id == militaryId);
            var army = State.ClanArmy;
            // Releasing the only member ends the whole army instead. EndClanArmy restores that
            // member, and its battle check has already been ruled out by the reason check.
            if (army.Members.Count == 1) {
                EndClanArmy("The last companion warband was released.", false);
                return CommandResult.Success("Your army has broken up. The warbands go back to their own orders.");
            }
            // The member is restored before it is removed, because restoring reads its saved
            // directive.
            var member = army.Members.First(candidate => candidate.PartyId == record.PartyId);
            RestoreClanArmyMember(member);
            army.Members.Remove(member);
            var text = (State.Parties.Get(record.PartyId)?.Name ?? "The warband") + " left your army and went back to its old orders.";
            State.AddLog(LogCategory.Travel, text, army.Id, member.PartyId);
            State.Touch();
            return CommandResult.Success(text);
        }
        public CommandResult DisbandClanArmy() {
            var reason = ClanArmyActionReason("", "disband");
            if (reason.Length > 0) return CommandResult.Fail(reason);
            EndClanArmy("Your commander dismissed the army.", false);
            return CommandResult.Success("Your army has broken up. The warbands go back to their own orders.");
        }
        /// <summary>
        /// Does nothing while inactive or during a battle, so the army then stays active. Members
        /// are restored in ordinal order, and the army Id is kept for the log entry.
        /// </summary>
        public void EndClanArmy(string reason, bool notify = true) {
            var army = State.ClanArmy;
            if (army == null || !army.Active || ClanArmyBattleReserved()) return;
            foreach (var member in army.Members.OrderBy(member => member.PartyId, StringComparer.Ordinal)) RestoreClanArmyMember(member);
            army.Members.Clear(); army.Active = false; var text = "Your army dispersed. " + reason;
            State.AddLog(LogCategory.Travel, text, army.Id);
            if (notify) C.Raise(CampaignEventKind.Warning, text, false, army.Id);
            State.Touch();
        }
        /// <summary>
        /// Is skipped during battles. It ends the army if the player no longer owns or leads it or
        /// is unavailable.
        /// </summary>
        public void ReconcileClanArmy() {
            var army = State.ClanArmy;
            if (army == null || !army.Active || ClanArmyBattleReserved()) return;
            if (army.OwnerClanId != State.PlayerClanId || army.LeaderPartyId != State.PlayerPartyId || !ClanArmyPlayerAvailable()) {
                EndClanArmy("Your commander can't lead it any more.", true); return;
            }
            var changed = false;
            // Iterates over a copy because members are removed inside the loop.
            foreach (var member in army.Members.ToList()) {
                var party = State.Parties.Get(member.PartyId);
                var record = C.MilitaryPartyFor(party);
                var available = member.KingdomCall ? C.KingdomArmyMemberAvailable(party, member) : ClanArmyMemberAvailable(party, record);
                if (!available) {
                    RestoreClanArmyMember(member);
                    army.Members.Remove(member);
                    // Only kingdom-call departures get their own log entry and warning. Companion
                    // departures are covered by the summary log below.
                    if (member.KingdomCall) {
                        var text = (party?.Name ?? "An allied warband") + " left your army: " + C.KingdomArmyDepartureReason(party, member);
                        State.AddLog(LogCategory.Politics, text, army.Id, member.PartyId);
                        C.Raise(CampaignEventKind.Warning, text, false, army.Id, member.PartyId);
                    }
                    changed = true;
                }
            }
            // An army with no members left is ended with a notification, which skips the summary
            // log.
            if (army.Members.Count == 0) { EndClanArmy("No supporting warbands remain.", true); return; }
            if (changed) { State.AddLog(LogCategory.Travel, "Warbands that couldn't stay have left your army.", army.Id); State.Touch(); }
        }
    }
}
