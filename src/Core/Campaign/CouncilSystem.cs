/*
 * Runs a kingdom's council votes from proposal to outcome. Player proposals are checked by the
 * matching *Reason method, built by NewCouncilDecision, paid for in influence and opened at once.
 * A captured fief is instead queued for DailyCouncil to open later. Each vote freezes its eligible
 * clans when it opens. Once the deadline passes, DailyCouncil casts a ballot for every computer
 * clan that hasn't voted, sums the weights in CouncilSupportWeight and applies the result in
 * ResolveCouncilDecision. ReconcileCouncil cancels votes whose premise no longer holds, and
 * PruneCouncilHistory caps the finished records. All state lives in the host's CampaignState.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class CouncilSystem
    {
        /// <summary>
        /// Host passed to the constructor; every call that isn't on State goes through it.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;

        internal CouncilSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

        private CampaignState State => C.State;

        /// <summary>
        /// Read-only view of the host's flag; DailyCouncil writes the host field directly, so the
        /// guard holds for every CouncilSystem sharing that host.
        /// </summary>
        private bool _processingCouncil => C._processingCouncil;

        /// <summary>
        /// A decision counts as live while Queued or Voting; null is never live. The history,
        /// weight and reconcile logic all split on this test.
        /// </summary>
        internal static bool CouncilIsLive(KingdomDecision decision)
        {
            return decision != null && (decision.Status == KingdomDecisionStatus.Queued ||
                                        decision.Status == KingdomDecisionStatus.Voting);
        }


        /// <summary>
        /// Membership is a linear scan of the host's current council list, so it reflects the
        /// present moment, not the snapshot taken when a vote opened.
        /// </summary>
        internal bool CouncilMember(string kingdomId, string clanId) { return C.CouncilMembers(kingdomId).Any(clan => clan.Id == clanId); }

        /// <summary>
        /// Returns an empty string when the player may propose, otherwise the first failing reason.
        /// The checks run in order: the host's own block, then an initialized council, then a ruler
        /// who sits on the council, then no live vote in the kingdom, then a deadline that fits in
        /// a long, then affordable and finite influence.
        /// </summary>
        internal string NewCouncilProposalReason()
        {
            var blocked = C.PlayerCouncilReason();
            if (blocked.Length > 0) return blocked;
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null)
                return "The council can't sit right now.";
            var ruler = C.ServiceRuler(State.PlayerClan.KingdomId);
            if (ruler == null || !CouncilMember(State.PlayerClan.KingdomId, ruler.Id))
                return "The kingdom needs a living ruler before the council can sit.";
            if (State.Politics.Decisions.Any(d => CouncilIsLive(d) && d.KingdomId == State.PlayerClan.KingdomId))
                return "The council already has a vote open.";
            // Guards the later ClosesMinute = Minute + 2880 from overflowing past long.MaxValue.
            if (State.Clock.Minute > long.MaxValue - 2880L)
                return "A council deadline cannot be recorded at this date.";
            // NaN must be tested on its own because NaN < cost is false and would otherwise pass.
            // Infinity is rejected as well, so the influence deduction always acts on a finite
            // value.
            if (double.IsNaN(State.PlayerClan.Influence) || double.IsInfinity(State.PlayerClan.Influence) ||
                State.PlayerClan.Influence < C.PlayerProposalCost())
                return "Proposing a council decision costs " + C.PlayerProposalCost() + " influence.";
            return "";
        }


        public string ProposePolicyReason(RealmPolicy policy)
        {
            var reason = NewCouncilProposalReason();
            if (reason.Length > 0) return reason;
            // Rejects enum values cast from out-of-range integers, which Enum.IsDefined would not
            // find among the declared members.
            if (!Enum.IsDefined(typeof(RealmPolicy), policy)) return "Unknown realm policy.";
            return C.RealmPolicyFor(State.PlayerClan.KingdomId) == policy ? "Your kingdom already follows this policy." : "";
        }

        /// <summary>
        /// All three Propose* commands follow the same order: validate, build a Queued decision,
        /// charge the proposal cost, store it, then open voting at once. Opening immediately is
        /// allowed because the reason check has already ruled out another live vote in this
        /// kingdom.
        /// </summary>
        public CommandResult ProposeRealmPolicy(RealmPolicy policy)
        {
            var reason = ProposePolicyReason(policy);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // NewCouncilDecision reads the ruler's Id without a null check; the reason check above
            // has already confirmed that a ruler exists.
            var decision = NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId,
                KingdomDecisionKind.Policy);
            decision.Policy = policy;
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(decision);
            OpenCouncilDecision(decision);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success("Policy proposed. The council has two days to vote; the influence is spent.");
        }

        public string ProposeFiefGrantReason(string settlementId, string recipientClanId)
        {
            var reason = NewCouncilProposalReason();
            if (reason.Length > 0) return reason;
            var settlement = State.Settlements.Get(settlementId);
            // Only towns and castles can be granted; their bound villages move with them in
            // ResolveCouncilDecision.
            if (settlement == null || (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle))
                return "Pick a town or castle. Its villages go with it.";
            var kingdomId = State.PlayerClan.KingdomId;
            if (!CouncilMember(kingdomId, settlement.OwnerClanId))
                return "This fief doesn't belong to a full member of your kingdom.";
            // The proposer must be the current owner or the ruler. The recipient must be a
            // different council clan, and no siege of the fief may be running.
            if (State.PlayerClanId != settlement.OwnerClanId && C.ServiceRuler(kingdomId)?.Id != State.PlayerClanId)
                return "Only the owner or the ruler can propose giving it away.";
            if (!CouncilMember(kingdomId, recipientClanId)) return "Pick a clan of your kingdom to receive the fief.";
            if (recipientClanId == settlement.OwnerClanId) return "This clan already owns the fief.";
            if (C.SiegeForSettlement(settlement.Id) != null) return "Finish the siege first.";
            return "";
        }

        public CommandResult ProposeFiefGrant(string settlementId, string recipientClanId)
        {
            var reason = ProposeFiefGrantReason(settlementId, recipientClanId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var settlement = State.Settlements.Require(settlementId);
            var decision = NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId,
                KingdomDecisionKind.FiefGrant);
            // OwnerClanId is recorded now so that CouncilStaleReason can cancel the grant if the
            // fief changes hands before the vote resolves.
            decision.SettlementId = settlement.Id;
            decision.OwnerClanId = settlement.OwnerClanId;
            decision.RecipientClanId = recipientClanId;
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(decision);
            OpenCouncilDecision(decision);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success("Fief grant proposed. The owner keeps it until the council decides.");
        }

        public string ProposeClanExpulsionReason(string targetClanId)
        {
            var reason = NewCouncilProposalReason();
            if (reason.Length > 0) return reason;
            var kingdomId = State.PlayerClan.KingdomId;
            // Only the ruler may propose an expulsion; CouncilStaleReason enforces the same rule
            // later, by requiring the proposer and the ruler to be the same clan.
            if (C.ServiceRuler(kingdomId)?.Id != State.PlayerClanId) return "Only the ruler can propose an expulsion.";
            return C.CouncilExpulsionReason(targetClanId, kingdomId);
        }

        public CommandResult ProposeClanExpulsion(string targetClanId)
        {
            var reason = ProposeClanExpulsionReason(targetClanId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var decision = NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId,
                KingdomDecisionKind.ClanExpulsion);
            decision.TargetClanId = targetClanId;
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(decision);
            OpenCouncilDecision(decision);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success("Expulsion proposed. The clan stays a member during the two-day vote; " +
                                         "if expelled it keeps everything, and goes to war if it has land.");
        }

        /// <summary>
        /// Draws ids from the "council" allocator until one isn't already used by a stored
        /// decision. It also captures the current ruler, whom CouncilStaleReason compares against
        /// later. The caller is responsible for adding the result to the list.
        /// </summary>
        internal KingdomDecision NewCouncilDecision(string kingdomId, string proposer,
            KingdomDecisionKind kind)
        {
            string id;
            do { id = State.Ids.Allocate("council"); }
            while (State.Politics.Decisions.Any(d => d.Id == id));
            return new KingdomDecision
            {
                Id = id,
                KingdomId = kingdomId,
                ProposerClanId = proposer,
                RulerClanId = C.ServiceRuler(kingdomId).Id,
                Kind = kind,
                CreatedMinute = State.Clock.Minute,
                Status = KingdomDecisionStatus.Queued
            };
        }

        /// <summary>
        /// Moves a decision to Voting, with a deadline 2880 minutes later; the logged text calls
        /// this two days. It also snapshots the eligible voters, sorted ordinally. Clans that join
        /// the council afterwards can't vote, and clans that leave are filtered out again in
        /// CouncilSupportWeight.
        /// </summary>
        internal void OpenCouncilDecision(KingdomDecision decision)
        {
            decision.Status = KingdomDecisionStatus.Voting;
            decision.OpenedMinute = State.Clock.Minute;
            decision.ClosesMinute = State.Clock.Minute + 2880L;
            decision.EligibleClanIds = C.CouncilMembers(decision.KingdomId).Select(c => c.Id)
                .OrderBy(id => id, StringComparer.Ordinal).ToList();
            // Builds the subject of the log line by kind. Missing clans or settlements fall back
            // to placeholder names instead of throwing.
            var settlement = decision.Kind == KingdomDecisionKind.Policy ? "realm policy" :
                decision.Kind == KingdomDecisionKind.RulerElection
                    ? ("its ruler: " + (State.Clans.Get(decision.CandidateClanId)?.Name ?? "a claimant") + " or " +
                       (State.Clans.Get(decision.RivalClanId)?.Name ?? "a claimant"))
                    : decision.Kind == KingdomDecisionKind.Law
                        ? ((decision.Repeal ? "repealing " : "enacting ") +
                           KingdomLaws.Name(decision.Law))
                        : decision.Kind == KingdomDecisionKind.ClanExpulsion
                            ? ("expelling " + (State.Clans.Get(decision.TargetClanId)?.Name ?? "a clan"))
                            : Campaign.CouncilDiplomacyDecision(decision)
                                ? ((decision.Kind == KingdomDecisionKind.MakePeace ? "peace with " : "war against ") +
                                   C.DiplomacyFactionName(decision.TargetKingdomId))
                                : State.Settlements.Get(decision.SettlementId)?.Name ?? "a fief";
            State.AddLog(LogCategory.Politics, State.Kingdoms.Require(decision.KingdomId).Name +
                                               " opened a two-day council vote on " + settlement + ".",
                decision.KingdomId, decision.Id);
            // The player is notified only when their clan is in the frozen eligible list.
            if (decision.EligibleClanIds.Contains(State.PlayerClanId))
                C.Raise(CampaignEventKind.Info, "The council is voting, for two days. See Realm → Council.",
                    false, decision.Id);
            State.Touch();
        }

        /// <summary>
        /// Checks run from the general to the specific: the host block, council readiness, an open
        /// decision, the player's kingdom and eligibility, the deadline, diplomacy reservations,
        /// staleness, one ballot per clan, the allowed influence amounts, then affordability.
        /// </summary>
        public string CouncilVoteReason(string decisionId, bool support, int influence)
        {
            var blocked = C.PlayerCouncilReason();
            if (blocked.Length > 0) return blocked;
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null)
                return "The council can't sit right now.";
            var decision = State.Politics.Decisions.FirstOrDefault(d => d.Id == decisionId);
            if (decision == null || decision.Status != KingdomDecisionStatus.Voting) return "That vote isn't open.";
            if (decision.KingdomId != State.PlayerClan.KingdomId ||
                !decision.EligibleClanIds.Contains(State.PlayerClanId))
                return "Your clan wasn't on the council when this vote opened.";
            // The vote closes at ClosesMinute itself, matching DailyCouncil, which resolves votes
            // whose ClosesMinute is not after the current minute.
            if (State.Clock.Minute >= decision.ClosesMinute) return "Too late; voting's closed.";
            if (C.CouncilDiplomacyReserved(decision)) return "Wait for both kingdoms' fighting to finish.";
            var stale = CouncilStaleReason(decision);
            if (stale.Length > 0) return stale;
            if (decision.Ballots.Any(b => b.ClanId == State.PlayerClanId)) return "Your clan has already voted.";
            // Only 0, 10 or 30 are accepted; CouncilSupportWeight turns these into base weights of
            // 1, 2 and 4.
            if (influence != 0 && influence != 10 && influence != 30)
                return "Choose 0, 10 or 30 influence, for a weight of 1, 2 or 4.";
            if (double.IsNaN(State.PlayerClan.Influence) || double.IsInfinity(State.PlayerClan.Influence) ||
                State.PlayerClan.Influence < influence)
                return "Not enough influence for that.";
            return "";
        }

        /// <summary>
        /// The influence is deducted and the ballot stored with no way to undo it; the reason check
        /// has already ruled out a second ballot from this clan.
        /// </summary>
        public CommandResult VoteCouncil(string decisionId, bool support, int influence)
        {
            var reason = CouncilVoteReason(decisionId, support, influence);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            var decision = State.Politics.Decisions.First(d => d.Id == decisionId);
            State.PlayerClan.Influence -= influence;
            decision.Ballots.Add(new CouncilBallot
                {ClanId = State.PlayerClanId, Support = support, InfluenceSpent = influence});
            State.AddLog(LogCategory.Politics, State.PlayerClan.Name + " voted " +
                                               (support ? "for" : "against") + " the council proposal, spending " +
                                               influence + " influence.", decision.Id, State.PlayerClanId);
            // Diplomacy training grows with the stake: 0 influence gives 20, 10 gives 25 and 30
            // gives 35.
            C.TrainDiplomacy(20 + influence * 0.5);
            State.Touch();
            return CommandResult.Success("Vote cast. The influence is spent and there's no changing it.");
        }

        /// <summary>
        /// Sums the weight of one side. A resolved vote returns its stored totals, and a cancelled
        /// vote counts 0. Otherwise ballots count only from clans in the frozen eligible list,
        /// narrowed to current council members while the vote is live.
        /// </summary>
        public int CouncilSupportWeight(KingdomDecision decision, bool support)
        {
            if (decision?.Ballots == null || decision.EligibleClanIds == null) return 0;
            if (decision.Status == KingdomDecisionStatus.Resolved)
                return support ? decision.FinalSupportWeight : decision.FinalOppositionWeight;
            if (decision.Status == KingdomDecisionStatus.Cancelled) return 0;
            var eligible = new System.Collections.Generic.HashSet<string>(decision.EligibleClanIds,
                StringComparer.Ordinal);
            if (CouncilIsLive(decision)) eligible.IntersectWith(C.CouncilMembers(decision.KingdomId).Select(c => c.Id));
            // Each clan counts once, using its first ballot. Its weight is (1 + influence/10)
            // times the law multiplier, so with a multiplier of 1, spending 30 gives 4, 10 gives 2
            // and 0 gives 1.
            return decision.Ballots.Where(b => b != null && b.Support == support && eligible.Contains(b.ClanId))
                .GroupBy(b => b.ClanId, StringComparer.Ordinal)
                .Sum(group => (1 + group.First().InfluenceSpent / 10) *
                              C.LawBallotMultiplier(decision, group.Key));
        }


        /// <summary>
        /// Counts towns and castles only; villages and other settlement types are excluded.
        /// </summary>
        internal int ClanFortCount(string clanId)
        {
            return State.Settlements.Count(s => s.OwnerClanId == clanId &&
                                                (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));
        }

        /// <summary>
        /// Predicts how a computer clan votes; CastNpcCouncilBallots uses this as the actual
        /// ballot. Diplomacy, law and election kinds are delegated to the host. Expulsion, fief
        /// grant and policy are scored here, and any other kind falls through to the policy rules.
        /// </summary>
        public bool CouncilPreference(KingdomDecision decision, Clan clan)
        {
            if (decision == null || clan == null) return false;
            if (Campaign.CouncilDiplomacyDecision(decision))
                return C.CouncilDiplomacyPreference(decision, clan, out _);
            if (decision.Kind == KingdomDecisionKind.Law) return C.CouncilLawPreference(decision, clan, out _);
            if (decision.Kind == KingdomDecisionKind.RulerElection)
                return C.CouncilElectionPreference(decision, clan, out _);
            if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                // The target always opposes and the proposer always supports. Other clans support
                // if the target is feuding with the ruler (relation -20 or lower) and they dislike
                // the target, or if they are friends with the proposer (20 or more) while not
                // being friends with the target.
                if (clan.Id == decision.TargetClanId) return false;
                if (clan.Id == decision.ProposerClanId) return true;
                var toTarget = C.ClanRelation(clan.Id, decision.TargetClanId);
                return C.ClanRelation(decision.TargetClanId, decision.RulerClanId) <= -20 && toTarget < 0 ||
                       C.ClanRelation(clan.Id, decision.ProposerClanId) >= 20 && toTarget < 20;
            }
            if (decision.Kind == KingdomDecisionKind.FiefGrant)
            {
                // The recipient always supports and the current owner always opposes.
                if (clan.Id == decision.RecipientClanId) return true;
                if (clan.Id == decision.OwnerClanId) return false;
                // Recipient and owner are the same clan for a captor keeping a captured fief.
                // Voters support when the captor holds at most one fort, or when they don't
                // dislike the captor.
                if (decision.RecipientClanId == decision.OwnerClanId)
                    return ClanFortCount(decision.RecipientClanId) <= 1 ||
                           !(C.ClanRelation(clan.Id, decision.RecipientClanId) < 0);
                // Scores the transfer. Five points go per fort the owner holds beyond the
                // recipient, plus the voter's relation to the recipient, minus its relation to the
                // owner, plus half its relation to the proposer. For example, forts 3 and 1 give
                // 10, and relations 10, 30 and 20 add 10 - 30 + 10, for a total of 0. That is not
                // above 0, so the clan opposes.
                return (ClanFortCount(decision.OwnerClanId) - ClanFortCount(decision.RecipientClanId)) * 5 +
                       C.ClanRelation(clan.Id, decision.RecipientClanId) -
                       C.ClanRelation(clan.Id, decision.OwnerClanId) +
                       C.ClanRelation(clan.Id, decision.ProposerClanId) / 2 > 0;
            }
            // For policies, a strong relation to the proposer decides the vote outright, either
            // way, before war or loyalty is considered.
            var relation = C.ClanRelation(clan.Id, decision.ProposerClanId);
            if (relation >= 20) return true;
            if (relation <= -20) return false;
            // The kingdom counts as at war if any War stance includes it. A clan counts as
            // vulnerable if it owns a non-hideout settlement with loyalty below 55.
            var atWar = State.Stances.Any(s => s.Stance == Stance.War &&
                                               (s.A == decision.KingdomId || s.B == decision.KingdomId));
            var vulnerable = State.Settlements.Any(s => s.OwnerClanId == clan.Id &&
                                                        s.Type != SettlementType.Hideout && s.Loyalty < 55);
            if (decision.Policy == RealmPolicy.LocalCharters) return !atWar || vulnerable;
            if (decision.Policy == RealmPolicy.WarLevy) return atWar && !vulnerable;
            // For any other policy a clan supports at peace or when vulnerable. A poorer clan,
            // with gold under 1000, also supports leaving LocalCharters.
            return !atWar || vulnerable ||
                   C.RealmPolicyFor(decision.KingdomId) == RealmPolicy.LocalCharters && clan.Gold < 1000;
        }

        /// <summary>
        /// Text for the same prediction. Expulsion and fief cases call CouncilPreference and then
        /// explain its answer, so the two methods have to be edited together.
        /// </summary>
        public string CouncilPreferenceReason(KingdomDecision decision, Clan clan)
        {
            if (decision == null || clan == null) return "No idea how they'll vote.";
            if (Campaign.CouncilDiplomacyDecision(decision))
            {
                C.CouncilDiplomacyPreference(decision, clan, out var diplomacyReason);
                return diplomacyReason;
            }
            if (decision.Kind == KingdomDecisionKind.RulerElection)
            {
                C.CouncilElectionPreference(decision, clan, out var electionReason);
                return electionReason;
            }
            if (decision.Kind == KingdomDecisionKind.Law)
            {
                C.CouncilLawPreference(decision, clan, out var lawReason);
                return lawReason;
            }
            var supports = CouncilPreference(decision, clan);
            if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                if (clan.Id == decision.TargetClanId) return "Against its own expulsion, naturally.";
                if (clan.Id == decision.ProposerClanId) return "For the expulsion it proposed.";
                if (supports && C.ClanRelation(decision.TargetClanId, decision.RulerClanId) <= -20 &&
                    C.ClanRelation(clan.Id, decision.TargetClanId) < 0)
                    return "For: it dislikes the clan, and the clan's feuding with the ruler.";
                if (supports) return "For: the proposer's a friend, the target isn't.";
                // On the against side, only the relation to the target (20 or more) decides which
                // of the two explanations appears.
                return C.ClanRelation(clan.Id, decision.TargetClanId) < 20
                    ? "Against: no feud with the target, no close ties to the proposer."
                    : "Against: the target's a friend.";
            }
            if (decision.Kind == KingdomDecisionKind.FiefGrant)
            {
                if (clan.Id == decision.RecipientClanId) return "For: it's their own claim.";
                if (clan.Id == decision.OwnerClanId) return "Against: it's their fief.";
                if (decision.RecipientClanId == decision.OwnerClanId)
                    return supports ? "Happy for the captor to keep it."
                        : "Against: doesn't want a clan it dislikes getting more land.";
                return (supports ? "Supports" : "Opposes") +
                       " the grant based on current holdings and clan relations.";
            }
            if (Math.Abs(C.ClanRelation(clan.Id, decision.ProposerClanId)) >= 20)
                return supports ? "On friendly terms with the proposer, so leaning for."
                    : "At feud with the proposer, so leaning against.";
            return (supports ? "Supports" : "Opposes") +
                   " this policy based on war, treasury and loyalty pressure.";
        }


        /// <summary>
        /// Queues, without opening, a fief grant for a fief just taken by a council clan. Every
        /// guard must pass: the siege is stored and in Assault, the settlement and captor are the
        /// stored instances, the captor already owns the fief, and no decision exists for this
        /// siege yet. No influence is charged.
        /// </summary>
        public void QueueCapturedFiefCouncil(SiegeState siege, Clan captor, Settlement settlement)
        {
            if (State.Politics == null || !State.Politics.Initialized ||
                siege == null || captor == null || settlement == null ||
                !State.Sieges.Contains(siege) || siege.Stage != SiegeStage.Assault ||
                siege.SettlementId != settlement.Id || State.Settlements.Get(settlement.Id) != settlement ||
                settlement.OwnerClanId != captor.Id || State.Clans.Get(captor.Id) != captor ||
                !CouncilMember(captor.KingdomId, captor.Id) ||
                State.Politics.Decisions.Any(d => d.SourceSiegeId == siege.Id)) return;
            var encounter = State.Encounters.FirstOrDefault(e => e.SiegeId == siege.Id &&
                                                                 e.Phase == EncounterPhase.Committed);
            // Requires a committed encounter for this siege, so the grant is queued only once the
            // assault has been committed.
            if (encounter == null || !State.CommittedEncounters.Contains(encounter.Id)) return;
            // The recipient is the council clan with the fewest forts. On ties the captor comes
            // first, then the lowest id by ordinal order. The captor already owns the captured
            // fief, so it wins only if every other clan has at least as many forts.
            var recipient = C.CouncilMembers(captor.KingdomId)
                .OrderBy(c => ClanFortCount(c.Id))
                .ThenBy(c => c.Id != captor.Id ? 1 : 0)
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            var ruler = C.ServiceRuler(captor.KingdomId);
            if (recipient == null || ruler == null || !CouncilMember(captor.KingdomId, ruler.Id)) return;
            var decision = NewCouncilDecision(captor.KingdomId, captor.Id, KingdomDecisionKind.FiefGrant);
            decision.SettlementId = settlement.Id;
            decision.OwnerClanId = captor.Id;
            decision.RecipientClanId = recipient.Id;
            decision.SourceSiegeId = siege.Id;
            // The decision stays Queued. DailyCouncil opens it once the kingdom has no vote
            // running and the settlement's siege is gone.
            State.Politics.Decisions.Add(decision);
            State.AddLog(LogCategory.Politics,
                settlement.Name + " remains under " + captor.Name +
                " pending the kingdom council's fief award.", decision.Id, settlement.Id);
            State.Touch();
        }

        /// <summary>
        /// Returns why a decision should no longer proceed, or an empty string if it still applies.
        /// The ruler and proposer checks come first, then a check specific to the kind. Fief
        /// grants, and any kind not listed, fall through to the settlement checks at the end.
        /// </summary>
        internal string CouncilStaleReason(KingdomDecision decision)
        {
            var kingdom = State.Kingdoms.Get(decision.KingdomId);
            if (kingdom == null || kingdom.IsEliminated ||
                C.ServiceRuler(decision.KingdomId)?.Id != decision.RulerClanId ||
                !CouncilMember(decision.KingdomId, decision.RulerClanId)) return "The kingdom's ruler has changed.";
            if (!CouncilMember(decision.KingdomId, decision.ProposerClanId))
                return "The proposing clan has left the council.";
            if (Campaign.CouncilDiplomacyDecision(decision)) return C.CouncilDiplomacyStaleReason(decision);
            if (decision.Kind == KingdomDecisionKind.Law) return C.LawDecisionStaleReason(decision);
            if (decision.Kind == KingdomDecisionKind.RulerElection) return C.ElectionStaleReason(decision);
            // A policy vote becomes stale once the kingdom already follows that policy, for
            // example after an earlier vote passed it.
            if (decision.Kind == KingdomDecisionKind.Policy)
                return C.RealmPolicyFor(decision.KingdomId) != decision.Policy
                    ? "" : "That policy's already in force.";
            if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                if (decision.ProposerClanId != decision.RulerClanId)
                    return "The expulsion was not proposed by the ruler.";
                return C.ClanExpulsionStaleReason(decision.TargetClanId, decision.KingdomId);
            }
            // The fief must still be a town or castle owned by the recorded owner, who is still on
            // the council, and the recipient must still be on the council.
            var settlement = State.Settlements.Get(decision.SettlementId);
            if (settlement == null || (settlement.Type != SettlementType.Town &&
                                       settlement.Type != SettlementType.Castle) ||
                settlement.OwnerClanId != decision.OwnerClanId ||
                !CouncilMember(decision.KingdomId, decision.OwnerClanId))
                return "The fief has changed hands or sides.";
            return CouncilMember(decision.KingdomId, decision.RecipientClanId)
                ? ""
                : "The chosen clan can no longer receive this fief.";
        }

        /// <summary>
        /// Deferred decisions are neither resolved nor opened. They wait while the kingdom or
        /// decision is reserved for diplomacy, or while the granted fief is under siege.
        /// </summary>
        internal bool CouncilDeferred(KingdomDecision decision)
        {
            return C.DiplomacyFactionReserved(decision.KingdomId) ||
                   C.CouncilDiplomacyReserved(decision) ||
                   decision.Kind == KingdomDecisionKind.FiefGrant &&
                   C.SiegeForSettlement(decision.SettlementId) != null;
        }

        /// <summary>
        /// Cancels live decisions that have gone stale; reserved decisions are skipped and left
        /// live. Cancelled votes keep their spent influence and ballots, and get a ResolvedMinute
        /// so pruning can order them.
        /// </summary>
        public void ReconcileCouncil()
        {
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null)
                return;
            // The query is copied to a list so the loop works on a fixed set while statuses
            // change.
            foreach (var decision in State.Politics.Decisions.Where(CouncilIsLive).ToList())
            {
                if (C.DiplomacyFactionReserved(decision.KingdomId) || C.CouncilDiplomacyReserved(decision))
                    continue;
                var stale = CouncilStaleReason(decision);
                if (stale.Length == 0) continue;
                decision.Status = KingdomDecisionStatus.Cancelled;
                decision.ResolvedMinute = State.Clock.Minute;
                decision.Passed = false;
                decision.Result = stale + " The influence isn't refunded.";
                State.AddLog(LogCategory.Politics, "Council decision cancelled: " + decision.Result,
                    decision.Id, decision.KingdomId);
                State.Touch();
            }
            PruneCouncilHistory();
        }


        /// <summary>
        /// Runs once per day. The flag blocks re-entry while processing is underway and is always
        /// cleared in finally. Reconciling runs first, so stale votes are cancelled before anything
        /// is resolved. Due votes are then resolved in deadline order, then by id, and queued ones
        /// are opened in creation order.
        /// </summary>
        public void DailyCouncil()
        {
            if (_processingCouncil || State.Politics == null || !State.Politics.Initialized ||
                State.Politics.Decisions == null) return;
            C._processingCouncil = true;
            try
            {
                ReconcileCouncil();
                // A vote is due when ClosesMinute is not after the current minute. The loop works
                // on a snapshot, so each item's status and presence in the list are checked again
                // before it is resolved.
                foreach (var decision in State.Politics.Decisions.Where(d =>
                             d.Status == KingdomDecisionStatus.Voting &&
                             !(d.ClosesMinute > State.Clock.Minute))
                             .OrderBy(d => d.ClosesMinute).ThenBy(d => d.Id, StringComparer.Ordinal).ToList())
                    if (decision.Status == KingdomDecisionStatus.Voting &&
                        State.Politics.Decisions.Contains(decision) &&
                        !CouncilDeferred(decision))
                    {
                        CastNpcCouncilBallots(decision);
                        ResolveCouncilDecision(decision);
                    }

                // The voting-exists test is re-evaluated for every queued item. At most one vote
                // per kingdom opens each day, the oldest eligible one, and the deadline overflow
                // guard applies here too.
                foreach (var decision in State.Politics.Decisions.Where(d =>
                             d.Status == KingdomDecisionStatus.Queued)
                             .OrderBy(d => d.CreatedMinute).ThenBy(d => d.Id, StringComparer.Ordinal).ToList())
                    if (!State.Politics.Decisions.Any(d =>
                            d.Status == KingdomDecisionStatus.Voting && d.KingdomId == decision.KingdomId) &&
                        State.Clock.Minute <= long.MaxValue - 2880L &&
                        !CouncilDeferred(decision)) OpenCouncilDecision(decision);

                PruneCouncilHistory();
            }
            finally
            {
                C._processingCouncil = false;
            }
        }

        /// <summary>
        /// Every eligible council clan except the player's that hasn't voted gets a ballot, in
        /// ordinal id order. A clan spends 10 influence, for a weight of 2, when it has at least
        /// 10; otherwise it spends 0.
        /// </summary>
        internal void CastNpcCouncilBallots(KingdomDecision decision)
        {
            foreach (var clan in C.CouncilMembers(decision.KingdomId).Where(c =>
                         c.Id != State.PlayerClanId && decision.EligibleClanIds.Contains(c.Id) &&
                         !decision.Ballots.Any(b => b.ClanId == c.Id)).OrderBy(c => c.Id, StringComparer.Ordinal))
            {
                var influence = clan.Influence >= 10 ? 10 : 0;
                clan.Influence -= influence;
                decision.Ballots.Add(new CouncilBallot
                {
                    ClanId = clan.Id,
                    Support = CouncilPreference(decision, clan),
                    InfluenceSpent = influence
                });
            }
        }

        /// <summary>
        /// The weights are read before Status becomes Resolved. Once it is Resolved,
        /// CouncilSupportWeight returns the stored totals, which haven't been set yet. A tie is
        /// rejected because support must be strictly greater.
        /// </summary>
        internal void ResolveCouncilDecision(KingdomDecision decision)
        {
            var supportWeight = CouncilSupportWeight(decision, true);
            var opposeWeight = CouncilSupportWeight(decision, false);
            decision.FinalSupportWeight = supportWeight;
            decision.FinalOppositionWeight = opposeWeight;
            decision.Passed = supportWeight > opposeWeight;
            decision.Status = KingdomDecisionStatus.Resolved;
            decision.ResolvedMinute = State.Clock.Minute;
            var message = "The status quo remains.";
            // Elections are applied whether or not Passed is true, leaving it to the host's
            // election logic to read the outcome. The other kinds take effect only when passed.
            if (decision.Kind == KingdomDecisionKind.RulerElection)
            {
                C.ApplyElection(decision, out message);
            }
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.Policy)
            {
                // Creates the kingdom's policy record the first time a policy passes.
                var policyState = State.Politics.KingdomPolicies.FirstOrDefault(p =>
                    p.KingdomId == decision.KingdomId);
                if (policyState == null)
                {
                    policyState = new KingdomPolicyState {KingdomId = decision.KingdomId};
                    State.Politics.KingdomPolicies.Add(policyState);
                }

                policyState.Policy = decision.Policy;
                policyState.ChangedMinute = State.Clock.Minute;
                message = decision.Policy + " is now the realm policy.";
            }
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.Law)
            {
                C.ApplyLawDecision(decision, out message);
            }
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                // If the expulsion can't be applied, the decision is marked cancelled with zeroed
                // weights and no refund. The early return skips the relation changes and the
                // result broadcast below.
                var result = C.ApplyCouncilExpulsion(decision);
                if (!result.Ok)
                {
                    decision.Status = KingdomDecisionStatus.Cancelled;
                    decision.Passed = false;
                    decision.FinalSupportWeight = 0;
                    decision.FinalOppositionWeight = 0;
                    decision.Result = result.Message + " The influence isn't refunded.";
                    State.AddLog(LogCategory.Politics, "Council decision cancelled: " + decision.Result,
                        decision.Id, decision.KingdomId);
                    State.Touch();
                    return;
                }

                message = result.Message;
            }
            else if (decision.Passed && Campaign.CouncilDiplomacyDecision(decision))
            {
                var result = C.ApplyCouncilDiplomacy(decision);
                if (!result.Ok)
                {
                    decision.Status = KingdomDecisionStatus.Cancelled;
                    decision.Passed = false;
                    decision.FinalSupportWeight = decision.FinalOppositionWeight = 0;
                    decision.Result = result.Message + " The influence isn't refunded.";
                    State.AddLog(LogCategory.Politics, "Council decision cancelled: " + decision.Result,
                        decision.Id, decision.KingdomId);
                    State.Touch();
                    return;
                }

                message = result.Message;
            }
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.FiefGrant)
            {
                var settlement = State.Settlements.Require(decision.SettlementId);
                var recipient = State.Clans.Require(decision.RecipientClanId);
                // When the recipient is also the owner, nothing changes hands. Otherwise the town
                // or castle moves together with the villages bound to it that the old owner still
                // holds.
                if (recipient.Id == decision.OwnerClanId) message = recipient.Name + " retains " + settlement.Name + ".";
                else
                {
                    var fiefs = State.Settlements.Where(s =>
                        s.Id == settlement.Id || s.Type == SettlementType.Village &&
                        s.BoundTo == settlement.Id && s.OwnerClanId == decision.OwnerClanId).ToList();
                    foreach (var fief in fiefs) C.ChangeSettlementOwner(fief, recipient.Id);
                    // The proposer gains 10 relation with the recipient and loses 10 with the old
                    // owner.
                    C.AdjustClanRelation(decision.ProposerClanId, recipient.Id, 10);
                    C.AdjustClanRelation(decision.ProposerClanId, decision.OwnerClanId, -10);
                    message = recipient.Name + " receives " + settlement.Name +
                              (fiefs.Count > 1 ? " and its bound villages." : ".");
                    C.OnDiplomacyChanged();
                }
            }

            // Except for expulsions, each ballot from a clan still on the council moves that
            // clan's relation with the proposer by +2 for support or -2 for opposition.
            foreach (var ballot in decision.Ballots.Where(b => decision.Kind != KingdomDecisionKind.ClanExpulsion &&
                                                               CouncilMember(decision.KingdomId, b.ClanId)))
                C.AdjustClanRelation(decision.ProposerClanId, ballot.ClanId, ballot.Support ? 2 : -2);
            // The result text is "Passed", "Tied; rejected" or "Rejected", followed by the
            // weights. For example, with 6 for and 6 against the text is "Tied; rejected (6–6)."
            decision.Result = (decision.Passed ? "Passed" : supportWeight == opposeWeight ? "Tied; rejected" : "Rejected") +
                              " (" + supportWeight + "–" + opposeWeight + "). " + message;
            State.AddLog(LogCategory.Politics, "Council: " + decision.Result, decision.Id, decision.KingdomId);
            if (State.PlayerClan?.KingdomId == decision.KingdomId)
                C.Raise(CampaignEventKind.Info, "Council: " + decision.Result, false, decision.Id);
            State.Touch();
        }

        /// <summary>
        /// Keeps the 24 most recently resolved non-live decisions, breaking ties by descending
        /// ordinal id, and deletes the rest. Live decisions are never pruned.
        /// </summary>
        internal void PruneCouncilHistory()
        {
            var old = State.Politics.Decisions.Where(d => !CouncilIsLive(d)).OrderByDescending(d => d.ResolvedMinute)
                .ThenByDescending(d => d.Id, StringComparer.Ordinal).Skip(24)
                .ToList();
            foreach (var decision in old) State.Politics.Decisions.Remove(decision);
            if (old.Count > 0) State.Touch();
        }
    }
}
