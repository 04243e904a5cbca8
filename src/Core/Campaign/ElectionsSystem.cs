/*
 * Chooses a kingdom's next ruling clan. When a ruling clan's leader dies, the kingdom is queued in
 * PendingElections. DailyElections later turns each queued entry into a council RulerElection,
 * with the strongest other clan as CandidateClanId against the sitting ruler as RivalClanId, or
 * drops the entry. Abdication builds the same decision from the two strongest clans other than the
 * player's, or passes the crown at once if only one exists. CouncilElectionPreference gives each
 * clan's vote, ApplyElection settles the outcome, and TransferCrown moves the crown, updates the
 * player's service record and announces the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Support;

namespace TabsBannerlord.Core.Campaign
{
    // Elections: when a ruling clan's leader dies or the ruler abdicates, the council chooses the next ruling house.
    internal sealed class ElectionsSystem
    {
        private readonly Campaign C;
        internal ElectionsSystem(Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }
        /// <summary>How strong a claim a clan makes when the throne changes
        /// hands: renown, towns and castles held, and the strength of its
        /// lords' parties.</summary>
        public double ClaimScore(Clan clan)
        {
            if (clan == null) return 0;
            // Only towns and castles count as holdfasts.
            int holdfasts = State.Settlements.Count(s => s.OwnerClanId == clan.Id
                && (s.Type == Content.SettlementType.Town || s.Type == Content.SettlementType.Castle));
            double armies = State.ActiveParties.Where(p => p.ClanId == clan.Id
                && (p.Kind == PartyKind.Lord || p.Kind == PartyKind.Player)).Sum(C.PartyStrength);
            // For example, renown 400, 2 holdfasts and 500 party strength score 400 + 300 + 100 =
            // 800.
            return clan.Renown + holdfasts * 150 + armies / 5.0;
        }
        /// <summary>A ruling clan's leader has died; if the clan rules a kingdom the council must choose.</summary>
        internal void NoteRulerDeath(Hero h)
        {
            Clan clan = State.Clans.Get(h?.ClanId ?? "");
            // Only the death of the clan's leader triggers an election. The containment check
            // below keeps a kingdom from being queued twice.
            if (clan == null || clan.LeaderHeroId != h.Id || State.Diplomacy?.PendingElections == null) return;
            foreach (Kingdom live in State.Kingdoms.Where(k => !k.IsEliminated && k.RulerClanId == clan.Id))
                if (!State.Diplomacy.PendingElections.Contains(live.Id)) State.Diplomacy.PendingElections.Add(live.Id);
            State.Touch();
        }
        internal bool ElectionLive(string kingdomId)
        {
            // The comparison with true turns a missing politics state into false.
            return State.Politics?.Decisions?.Any(d => d.KingdomId == kingdomId
                && d.Kind == KingdomDecisionKind.RulerElection && Campaign.CouncilIsLive(d)) == true;
        }
        /// <summary>Holds a pending election once the kingdom has a living ruler and no election is already running.</summary>
        internal void DailyElections()
        {
            List<string> pending = State.Diplomacy?.PendingElections;
            if (pending == null || pending.Count == 0 || State.Politics == null || !State.Politics.Initialized) return;
            // The loop runs over a copy because entries are removed from the pending list as it
            // goes.
            foreach (string kingdomId in pending.ToList())
            {
                Clan ruler = C.ServiceRuler(kingdomId);
                // The entry is dropped for good if there is no ruling clan, or if the kingdom is
                // missing or eliminated, since the inequality with false catches a null kingdom as
                // well.
                if (ruler == null || State.Kingdoms.Get(kingdomId)?.IsEliminated != false) { pending.Remove(kingdomId); State.Touch(); continue; }
                // While there is no living ruler, a ruler election is already running or the
                // faction is reserved, the entry stays queued and is tried again the next day.
                if (C.LivingDiplomacyRuler(kingdomId) == null || ElectionLive(kingdomId)
                    || C.DiplomacyFactionReserved(kingdomId)) continue;
                // The entry is removed before the rival checks, so an election with no rival, or
                // whose ruler has left the council, is discarded rather than retried.
                pending.Remove(kingdomId); State.Touch();
                // Ties in claim score are broken by ordinal clan id, so the same state always
                // yields the same challenger.
                Clan rival = C.CouncilMembers(kingdomId).Where(c => c.Id != ruler.Id)
                    .OrderByDescending(ClaimScore).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault();
                if (rival == null || !C.CouncilMember(kingdomId, ruler.Id)) continue;
                KingdomDecision decision = C.NewCouncilDecision(kingdomId, ruler.Id, KingdomDecisionKind.RulerElection);
                // The challenger is the candidate and the sitting ruler is the rival, so a passed
                // vote puts the challenger on the throne.
                decision.CandidateClanId = rival.Id; decision.RivalClanId = ruler.Id;
                State.Politics.Decisions.Add(decision);
                // The council answers one question at a time (as the player does),
                // so if another vote is already in hand this one waits its turn.
                if (State.Politics.Decisions.Any(d => d != decision && d.KingdomId == kingdomId
                    && d.Status == KingdomDecisionStatus.Voting))
                    State.AddLog(LogCategory.Politics, State.Kingdoms.Require(kingdomId).Name + " will elect its ruler once the council's current vote is done.", kingdomId, decision.Id);
                else C.OpenCouncilDecision(decision);
            }
        }
        /// <summary>Abdication reason.</summary>
        public string AbdicateReason()
        {
            string blocker = C.PlayerCouncilReason(); if (blocker.Length > 0) return blocker;
            string kingdomId = State.PlayerClan.KingdomId;
            Clan ruler = C.ServiceRuler(kingdomId);
            if (ruler == null || ruler.Id != State.PlayerClanId) return "Only the ruler can abdicate.";
            // At least one other council clan must exist to receive the crown.
            if (C.CouncilMembers(kingdomId).Count(c => c.Id != State.PlayerClanId) == 0) return "Nobody else on the council could take the crown.";
            if (State.Politics.Decisions.Any(d => Campaign.CouncilIsLive(d) && d.KingdomId == kingdomId)) return "Wait for the council's current vote to end.";
            // This leaves room on the clock for a vote two days long, 2880 minutes, without the
            // minute counter overflowing.
            if (State.Clock.Minute > long.MaxValue - 2880) return "A vote cannot be recorded at this date.";
            return "";
        }
        /// <summary>Steps down (abdication). The council chooses between the two
        /// most powerful other clans over two days; if only one other clan sits
        /// on the council it takes over at once.</summary>
        public CommandResult Abdicate()
        {
            string blocked = AbdicateReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            string kingdomId = State.PlayerClan.KingdomId;
            // Up to two clans are taken, ordered by claim score, so the first option is the
            // strongest.
            List<Clan> options = C.CouncilMembers(kingdomId).Where(c => c.Id != State.PlayerClanId)
                .OrderByDescending(ClaimScore).ThenBy(c => c.Id, StringComparer.Ordinal).Take(2).ToList();
            if (options.Count == 1) { TransferCrown(kingdomId, options[0]); return CommandResult.Success("You abdicated. " + options[0].Name + " now rules " + State.Kingdoms.Require(kingdomId).Name + "."); }
            KingdomDecision decision = C.NewCouncilDecision(kingdomId, State.PlayerClanId, KingdomDecisionKind.RulerElection);
            // The strongest clan is the rival and the second strongest is the candidate, so a
            // failed vote crowns the strongest. The abdication flag also removes the loyalty bias
            // toward the rival.
            decision.CandidateClanId = options[1].Id; decision.RivalClanId = options[0].Id; decision.Abdication = true;
            State.Politics.Decisions.Add(decision);
            C.OpenCouncilDecision(decision);
            State.Touch(); return CommandResult.Success("You will abdicate. The council chooses between " + options[0].Name + " and " + options[1].Name + " over two days; you still rule until then.");
        }
        internal string ElectionStaleReason(KingdomDecision decision)
        {
            // The election becomes stale when a claimant has left the council or both claimants
            // are the same clan.
            if (!C.CouncilMember(decision.KingdomId, decision.CandidateClanId) || !C.CouncilMember(decision.KingdomId, decision.RivalClanId)) return "A claimant no longer sits on the council.";
            return decision.CandidateClanId == decision.RivalClanId ? "There is only one claimant." : "";
        }
        internal bool CouncilElectionPreference(KingdomDecision decision, Clan clan, out string reason)
        {
            if (clan.Id == decision.CandidateClanId) { reason = "Votes for itself."; return true; }
            if (clan.Id == decision.RivalClanId) { reason = "Votes for itself."; return false; }
            Clan candidate = State.Clans.Get(decision.CandidateClanId), rival = State.Clans.Get(decision.RivalClanId);
            // Relation difference over 20 plus claim difference over 300 decides the vote, minus
            // 0.5 outside abdication. Relations of +30 and -10 give a favour of 2, and claims of
            // 900 and 600 give 1, so 2 + 1 - 0.5 > 0 backs the candidate. With everything equal,
            // an ordinary election backs the ruler and an abdication backs the rival.
            double favour = (C.ClanRelation(clan.Id, decision.CandidateClanId) - C.ClanRelation(clan.Id, decision.RivalClanId)) / 20.0;
            double claim = (ClaimScore(candidate) - ClaimScore(rival)) / 300.0;
            bool forCandidate = favour + claim - (decision.Abdication ? 0 : 0.5) > 0;
            string backed = forCandidate ? candidate?.Name : rival?.Name;
            // The stated reason names whichever influence is larger, provided it exceeds 0.25.
            // Otherwise it falls back to leaning or loyalty wording.
            reason = Math.Abs(favour) >= Math.Abs(claim) && Math.Abs(favour) > 0.25 ? "Favours " + backed + ", its friends."
                   : Math.Abs(claim) > 0.25 ? "Thinks " + backed + " has the stronger claim."
                   : decision.Abdication ? "Leans to " + backed + "." : "Loyal to the ruling clan.";
            return forCandidate;
        }
        internal void ApplyElection(KingdomDecision decision, out string effect)
        {
            // A passed vote makes the candidate the winner, and a failed one the rival.
            Clan winner = State.Clans.Get(decision.Passed ? decision.CandidateClanId : decision.RivalClanId);
            Kingdom kingdom = State.Kingdoms.Require(decision.KingdomId);
            if (winner == null) { effect = "Nobody could take the crown."; return; }
            // When the sitting ruler wins, no relations change and the crown isn't transferred.
            if (winner.Id == kingdom.RulerClanId) { effect = "The crown stays with " + winner.Name + "."; return; }
            // The new ruler gains 5 relation with each clan whose ballot matched the outcome and
            // loses 5 with each clan that voted the other way.
            foreach (CouncilBallot ballot in decision.Ballots.Where(b => b != null)) C.AdjustClanRelation(winner.Id, ballot.ClanId, ballot.Support == decision.Passed ? 5 : -5);
            TransferCrown(decision.KingdomId, winner);
            effect = winner.Name + " now rules " + kingdom.Name + ".";
        }
        internal void TransferCrown(string kingdomId, Clan winner)
        {
            Kingdom kingdom = State.Kingdoms.Require(kingdomId);
            string previous = kingdom.RulerClanId;
            // The ruler is set before the service update and log, so both see the new ruler.
            kingdom.RulerClanId = winner.Id;
            ClanServiceState service = State.ClanService;
            if (service != null && service.Initialized)
            {
                if (winner.Id == State.PlayerClanId)
                {
                    // The player becomes ruler with open-ended service, since EndsDay is -1, and
                    // pay is counted from today.
                    service.Kind = ClanServiceKind.Ruler; service.KingdomId = kingdomId;
                    service.StartedDay = State.Clock.Day; service.EndsDay = -1; service.LastPaidDay = State.Clock.Day;
                }
                else if (previous == State.PlayerClanId && service.Kind == ClanServiceKind.Ruler && service.KingdomId == kingdomId)
                {
                    // A player who loses this kingdom's crown stays in it as a vassal, with
                    // service restarted today.
                    service.Kind = ClanServiceKind.Vassal; service.StartedDay = State.Clock.Day;
                    service.EndsDay = -1; service.LastPaidDay = State.Clock.Day;
                }
            }
            string message = winner.Name + " takes the crown of " + kingdom.Name + (string.IsNullOrEmpty(previous) ? "." : " from " + (State.Clans.Get(previous)?.Name ?? "its last rulers") + ".");
            State.AddLog(LogCategory.Politics, message, kingdomId, winner.Id);
            // The event is a diplomacy change only when the player's clan gains or loses the
            // crown, and the flag passed alongside is true only in that case.
            C.Raise(winner.Id == State.PlayerClanId || previous == State.PlayerClanId ? CampaignEventKind.DiplomacyChanged : CampaignEventKind.WorldMessage,
                message, winner.Id == State.PlayerClanId || previous == State.PlayerClanId, kingdomId, winner.Id);
            C.OnDiplomacyChanged(); State.Touch();
        }
    }
}
