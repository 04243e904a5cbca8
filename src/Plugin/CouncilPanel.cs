using System;
using UnityEngine;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using CampaignState = TabsBannerlord.Core.State.CampaignState;
using Clan = TabsBannerlord.Core.State.Clan;
using Hero = TabsBannerlord.Core.State.Hero;
using Kingdom = TabsBannerlord.Core.State.Kingdom;
using KingdomDecision = TabsBannerlord.Core.State.KingdomDecision;
using KingdomDecisionKind = TabsBannerlord.Core.State.KingdomDecisionKind;
using KingdomDecisionStatus = TabsBannerlord.Core.State.KingdomDecisionStatus;
using KingdomLaw = TabsBannerlord.Core.State.KingdomLaw;
using RealmPolicy = TabsBannerlord.Core.State.RealmPolicy;
using Settlement = TabsBannerlord.Core.State.Settlement;
using SettlementType = TabsBannerlord.Core.Content.SettlementType;
using LawCatalog = TabsBannerlord.Core.Content.KingdomLaws;

namespace TabsBannerlord.Plugin {
/// <summary>
/// Draws the council screen. All of its state lives on the CampaignUi host. The properties below
/// are get-only views of the host's fields, so every write goes through Ui.
/// </summary>
internal sealed class CouncilPanel {
    readonly CampaignUi Ui;
    internal CouncilPanel(CampaignUi host) { Ui = host; }
    Campaign C => Ui.C;
    float _abdicateArmedUntil => Ui._abdicateArmedUntil;
    string _clanAllegianceReview => Ui._clanAllegianceReview;
    CampaignUi.CouncilAction _councilAction => Ui._councilAction;
    string _councilDiplomacyReview => Ui._councilDiplomacyReview;
    string _councilFiefId => Ui._councilFiefId;
    string _councilReviewDecision => Ui._councilReviewDecision;
    long _councilReviewGold => Ui._councilReviewGold;

    int _councilReviewInfluence => Ui._councilReviewInfluence;
    string _councilReviewKingdom => Ui._councilReviewKingdom;
    KingdomLaw _councilReviewLaw => Ui._councilReviewLaw;
    string _councilReviewOwner => Ui._councilReviewOwner;
    string _councilReviewPlayer => Ui._councilReviewPlayer;
    RealmPolicy _councilReviewPolicy => Ui._councilReviewPolicy;
    string _councilReviewRecipient => Ui._councilReviewRecipient;
    bool _councilReviewRepeal => Ui._councilReviewRepeal;
    bool _councilReviewSupport => Ui._councilReviewSupport;
    string _councilReviewTarget => Ui._councilReviewTarget;
    int _councilTab => Ui._councilTab;
    int _councilVoteInfluence => Ui._councilVoteInfluence;

    GUIStyle _heading => Ui._heading;
    GUIStyle _muted => Ui._muted;
    GUIStyle _small => Ui._small;

    /// <summary>
    /// Returns the council to its first tab with a 0-influence vote, no fief selected and no
    /// pending review.
    /// </summary>
    internal void ResetCouncilView() {
        Ui._councilTab = Ui._councilVoteInfluence = 0;
        Ui._councilScroll = Ui._councilRecipientScroll = Vector2.zero;
        Ui._councilFiefId = "";
        ClearCouncilAction();
    }

    /// <summary>
    /// Support, policy, law and repeal are not reset here. Every path that later reads them sets
    /// them right after BeginCouncilAction.
    /// </summary>
    internal void ClearCouncilAction() {
        Ui._councilAction = CampaignUi.CouncilAction.None;
        Ui._councilReviewTarget = Ui._councilReviewRecipient = Ui._councilReviewOwner = "";
        Ui._councilReviewKingdom = Ui._councilReviewPlayer = Ui._councilReviewDecision = "";
        Ui._councilReviewGold = 0;
        Ui._councilReviewInfluence = 0;
        Ui._clanRecruitmentReview = null;
        Ui._clanAllegianceReview = ""; Ui._councilDiplomacyReview = "";
    }

    /// <summary>
    /// Returns true only when a confirmation was open, so a caller can tell whether the dismissal
    /// used up the input.
    /// </summary>
    internal bool DismissCouncilConfirmation() {
        if (_councilAction == CampaignUi.CouncilAction.None) return false;
        ClearCouncilAction();
        return true;
    }

    internal void DrawCouncil(Rect r) {
        string[] tabs = {
            "Decisions", "Policies", "Fiefs", "Clans", "Diplomacy"
        };
        var icons = new[] {
            UiIcon.Chronicle, UiIcon.Flag, UiIcon.Castle, UiIcon.Party,
            UiIcon.Diplomacy
        };
        var tips = new[] {
            "Open ballots and recent council decisions.",
            "The realm's tax policy and laws. The council votes each one " +
                "in or out.",
            "Propose giving away a town or castle. Needs a majority.",
            "Clan relations, recruitment, expulsion and gifts.",
            "Propose war or a funded peace agreement for your kingdom."
        };
        // Five tabs at a 158 px pitch end at 4 × 158 + 146 = 778 px. The kingdom label starts at
        // 796. Switching tabs resets both scrolls and drops any pending review, so it cannot carry
        // into another tab.
        for (int i = 0; i < tabs.Length; i++)
            if (Ui.TabButton(new Rect(r.x + i * 158, r.y, 146, 32),
                    icons[i], tabs[i], tips[i], true, _councilTab == i)) {
                Ui._councilTab = i;
                Ui._councilScroll =
                    Ui._councilRecipientScroll = Vector2.zero;
                ClearCouncilAction();
            }
        var kingdom = C.State.Kingdoms.Get(C.State.PlayerClan.KingdomId);
        var reason = C.PlayerCouncilReason();
        Ui.IconValue(new Rect(r.x + 796, r.y + 2, r.width - 796, 28),
            UiIcon.Crown,
            CampaignUi.Trim(kingdom?.Name ?? "Independent", 26),
            reason.Length > 0 ? reason :
                "Council member. One ballot per clan; a tie fails. " +
                    "Influence spent on proposals or votes is gone.", Ui.Muted);
        var body = new Rect(r.x, r.y + 48, r.width, r.height - 48);
        // The confirmation page replaces every tab and is drawn before the kingdom check. A
        // pending gift therefore still shows for a player without a kingdom.
        if (_councilAction != CampaignUi.CouncilAction.None) {
            DrawCouncilConfirmation(body);
            return;
        }
        // Clans is drawn before the kingdom check, so independent players can still see clans and
        // send gifts.
        if (_councilTab == 3) {
            DrawCouncilClans(body);
            return;
        }
        // The remaining tabs all need a living kingdom.
        if (kingdom == null || kingdom.IsEliminated) {
            Ui.Icon(new Rect(body.center.x - 28, body.y + 70, 56, 56),
                UiIcon.Crown, Ui.Muted);
            GUI.Label(new Rect(body.center.x - 240, body.y + 146, 480, 36),
                "No kingdom council", _heading);
            Ui.IconValue(new Rect(body.x + 80, body.y + 202,
                body.width - 160, 28), UiIcon.Info,
                CampaignUi.Trim(reason, 88), reason, Ui.Muted);
            return;
        }
        if (_councilTab == 1) {
            DrawCouncilPolicies(body, kingdom.Id);
            return;
        }
        if (_councilTab == 2) {
            DrawCouncilFiefs(body, kingdom.Id);
            return;
        }
        if (_councilTab == 4) {
            Ui.DrawCouncilDiplomacy(body, kingdom.Id);
            return;
        }
        // Tab 0, and any tab value not matched above, shows the decisions list.
        DrawCouncilDecisions(body, kingdom.Id);
    }

    /// <summary>
    /// Balanced and any value not listed both read as "Balanced rule".
    /// </summary>
    internal string CouncilPolicyName(RealmPolicy policy) {
        switch (policy) {
            case RealmPolicy.WarLevy: return "War levy";
            case RealmPolicy.LocalCharters: return "Local charters";
            default: return "Balanced rule";
        }
    }

    internal string CouncilPolicyEffects(RealmPolicy policy) {
        switch (policy) {
            case RealmPolicy.WarLevy:
                return "Settlement taxes +15%; loyalty −0.5 per day.";
            case RealmPolicy.LocalCharters:
                return "Settlement taxes −10%; loyalty +0.5 per day.";
            default: return "Normal taxes; no effect on loyalty.";
        }
    }

    internal string CouncilDecisionTitle(KingdomDecision decision) {
        if (Ui.CouncilDiplomacyDecision(decision))
            return (decision.Kind == KingdomDecisionKind.MakePeace
                   ? "Peace with " : "War with ")
               + (C.State.Kingdoms.Get(decision.TargetKingdomId)?.Name
                   ?? "Unavailable kingdom");
        if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            return "Expel "
               + (C.State.Clans.Get(decision.TargetClanId)?.Name
                   ?? "Unavailable clan");
        if (decision.Kind == KingdomDecisionKind.RulerElection)
            return (decision.Abdication ? "Abdication · " : "The crown · ")
               + (C.State.Clans.Get(decision.CandidateClanId)?.Name ?? "?")
               + " or " + (C.State.Clans.Get(decision.RivalClanId)?.Name ?? "?");
        if (decision.Kind == KingdomDecisionKind.FiefGrant)
            return (C.State.Settlements.Get(decision.SettlementId)?.Name
                       ?? "Unavailable fief") + " → "
                   + (C.State.Clans.Get(decision.RecipientClanId)?.Name
                       ?? "Unavailable clan");
        if (decision.Kind == KingdomDecisionKind.Law)
            return (decision.Repeal ? "Repeal " : "Enact ")
                + LawCatalog.Name(decision.Law);
        // Any kind not matched above is titled as a tax-policy decision.
        return CouncilPolicyName(decision.Policy);
    }

    internal static string CouncilLawEffects(KingdomLaw law) {
        var def = LawCatalog.Get(law);
        // The third line appears only when the law rules out another one.
        if (def == null) return "Unknown policy.";
        return def.Summary + "\n" + def.Effects + (def.Excludes != KingdomLaw.None
            ? "\nCannot stand beside " + LawCatalog.Name(def.Excludes) + "."
            : "");
    }

    /// <summary>
    /// This fingerprint is taken at review time and compared again on the confirmation page to
    /// catch a proposal that changed underneath the player. It leaves out Status and Ballots, so
    /// other clans voting does not trip it. A null decision gives "", which never matches a stored
    /// fingerprint, so a vanished decision also blocks the vote.
    /// </summary>
    internal string CouncilDecisionSnapshot(KingdomDecision decision) {
        return decision == null ? "" : string.Join("|", new[] { decision.Id,
            decision.KingdomId, decision.ProposerClanId, decision.RulerClanId,
            decision.Kind.ToString(), decision.SettlementId, decision.OwnerClanId,
            decision.RecipientClanId, decision.SourceSiegeId,
            decision.TargetClanId, decision.TargetKingdomId,
            decision.TargetRulerClanId, decision.TreatyPayment.ToString(),
            decision.TargetStanceSinceMinute.ToString(),
            decision.Policy.ToString(), decision.Law.ToString(),
            decision.Repeal.ToString(),
            decision.OpenedMinute.ToString(), decision.ClosesMinute.ToString() });
    }

    internal string CouncilTimeLeft(KingdomDecision decision) {
        if (decision.Status == KingdomDecisionStatus.Queued) return "Queued";
        if (decision.Status == KingdomDecisionStatus.Cancelled)
            return "Cancelled";
        if (decision.Status == KingdomDecisionStatus.Resolved)
            return decision.Passed ? "Passed" : "Rejected";
        var minutes = Math.Max(0,
            decision.ClosesMinute - C.State.Clock.Minute);
        // Hours are rounded up. For example, 61 minutes gives (61 + 59) / 60 = 2 → "2h left", 60
        // gives "1h left", and 59 gives "59m left". Past the deadline but before resolution it
        // reads "0m left".
        return minutes >= 60 ? (minutes + 59) / 60 + "h left"
            : minutes + "m left";
    }

    internal string CouncilBallotTooltip(KingdomDecision decision) {
        return "Ballots cast. 0 / 10 / 30 influence buys a weight of 1 / 2 " +
            "/ 4. A clan that leaves before the count loses its vote, and " +
            "doesn't get the influence back. Once resolved, totals are " +
            "final.\n" + string.Join("\n", decision.Ballots.Select(b =>
                (C.State.Clans.Get(b.ClanId)?.Name ?? b.ClanId) + ": "
                + (b.Support ? "support" : "oppose") + ", "
                + b.InfluenceSpent + " influence"
            ));
    }

    internal void DrawCouncilDecisions(Rect r, string kingdomId) {
        Ui.IconValue(new Rect(r.x, r.y + 2, 182, 28), UiIcon.Diplomacy,
            "Vote weight",
            "Choose how much influence to put in, then for or against. One " +
                "ballot per clan, and no taking it back.", Ui.Muted);
        // The values and weights are paired by index. The same mapping is repeated on the
        // confirmation page.
        int[] values = { 0, 10, 30 };
        int[] weights = { 1, 2, 4 };
        for (int i = 0; i < values.Length; i++)
            if (Ui.IconButton(new Rect(r.x + 190 + i * 118, r.y, 106, 32),
                    UiIcon.Diplomacy, values[i] + " · " + weights[i] + "×",
                    "Spend " + values[i] + " influence for a ballot with " +
                        "weight " + weights[i] + ". No refund, even if it " +
                        "fails or is cancelled.", true,
                    _councilVoteInfluence == values[i]))
                Ui._councilVoteInfluence = values[i];
        var iAmRuler = C.ServiceRuler(kingdomId)?.Id
            == C.State.PlayerClanId;
        Ui.IconValue(new Rect(r.x + 566, r.y + 2,
            r.width - 566 - (iAmRuler ? 200 : 0), 28), UiIcon.Clock,
            "48h ballot", "Other clans vote at the deadline. Until then " +
                "these are guesses and can change. A tie fails.",
            Ui.Muted);
        if (iAmRuler) {
            var blocked = C.AbdicateReason();
            // Two-click confirmation. The first click arms the button for 4 seconds of unscaled
            // time, so the game's time scale or pause does not shorten or stretch the window. A
            // second click inside that window abdicates.
            var armed = _abdicateArmedUntil > Time.unscaledTime;
            if (Ui.IconButton(new Rect(r.xMax - 194, r.y, 194, 32),
                    UiIcon.Crown, armed ? "Confirm abdication" : "Abdicate",
                    blocked.Length > 0 ? blocked :
                        "Give up the crown. The council chooses between the " +
                            "two strongest other clans over two days; you " +
                            "rule until then and stay a vassal after. " +
                            (armed ? "Click again to confirm." :
                                "Click twice to confirm."),
                    blocked.Length == 0, armed)) {
                if (armed) {
                    // The arm is cleared before calling Abdicate, so the button returns to its
                    // first state whatever the result.
                    Ui._abdicateArmedUntil = 0;
                    Ui.CommandFeedback(C.Abdicate());
                } else Ui._abdicateArmedUntil = Time.unscaledTime + 4;
            }
        }
        // Order is voting, then queued, then closed. Queued decisions run oldest first. Closed
        // ones run newest first, through the negated CreatedMinute. Id breaks ties so rows stay in
        // a fixed order between frames.
        var decisions = C.State.Politics.Decisions
            .Where(d => d.KingdomId == kingdomId)
            .OrderBy(d => d.Status == KingdomDecisionStatus.Voting ? 0
                : d.Status == KingdomDecisionStatus.Queued ? 1 : 2)
            .ThenBy(d => d.Status == KingdomDecisionStatus.Queued
                ? d.CreatedMinute : -d.CreatedMinute)
            .ThenBy(d => d.Id).ToList();
        var content = new Rect(r.x, r.y + 44, r.width, r.height - 44);
        var width = r.width - 24;
        Ui._councilScroll = GUI.BeginScrollView(content, Ui._councilScroll,
            new Rect(0, 0, width, Math.Max(content.height,
                decisions.Count * 164)));
        if (decisions.Count == 0)
            Ui.EconomyEmpty(width, UiIcon.Chronicle, "No council decisions");
        for (int i = 0; i < decisions.Count; i++) {
            var decision = decisions[i];
            var y = i * 164;
            Ui.Surface(new Rect(0, y, width, 152));
            var voting = decision.Status == KingdomDecisionStatus.Voting;
            if (voting) Ui.Outline(new Rect(0, y, width, 152), Ui.Brass);
            Ui.IconValue(new Rect(14, y + 12, width - 228, 30),
                Ui.CouncilDecisionIcon(decision),
                CampaignUi.Trim(CouncilDecisionTitle(decision), 74),
                CouncilDecisionTitle(decision));
            Ui.IconValue(new Rect(width - 208, y + 14, 194, 26),
                voting || decision.Status == KingdomDecisionStatus.Queued
                    ? UiIcon.Clock
                    : decision.Passed ? UiIcon.Check : UiIcon.Close,
                CouncilTimeLeft(decision), decision.Result.Length > 0
                    ? decision.Result : "The council decides at the deadline.",
                Ui.Muted);
            var yes = C.CouncilSupportWeight(decision, true);
            var no = C.CouncilSupportWeight(decision, false);
            Ui.IconValue(new Rect(16, y + 54, 206, 26), UiIcon.Check,
                "For " + yes, CouncilBallotTooltip(decision));
            Ui.IconValue(new Rect(230, y + 54, 206, 26), UiIcon.Close,
                "Against " + no, CouncilBallotTooltip(decision), Ui.Muted);
            // Peers are the other council members who have not yet voted. While queued there is no
            // eligibility list yet, so every member counts. Once voting, only clans on
            // EligibleClanIds count.
            var peers = C.CouncilMembers(kingdomId)
                .Where(clan => clan.Id != C.State.PlayerClanId
                    && (decision.Status == KingdomDecisionStatus.Queued
                        || decision.EligibleClanIds.Contains(clan.Id))
                    && !decision.Ballots.Any(ballot
                        => ballot.ClanId == clan.Id))
                .ToList();
            // A clan with at least 10 influence is counted at weight 2, otherwise 1. The forecast
            // never assumes a 30-influence ballot.
            var forecastYes = peers.Where(clan => C.CouncilPreference(decision,
                clan)).Sum(clan => clan.Influence >= 10 ? 2 : 1);
            var forecastNo = peers.Where(clan => !C.CouncilPreference(decision,
                clan)).Sum(clan => clan.Influence >= 10 ? 2 : 1);
            var forecast = "How the other clans look set to vote, by today's "
                + "influence. It can change before the deadline.\n"
                + string.Join("\n", peers.Select(clan => clan.Name + ": "
                    + (C.CouncilPreference(decision, clan) ? "support"
                        : "oppose") + " (weight " + (clan.Influence >= 10
                        ? 2 : 1) + ") — "
                    + C.CouncilPreferenceReason(decision, clan)));
            // While a decision is open this shows the forecast. Once it is closed it shows the
            // recorded result instead.
            Ui.IconValue(new Rect(452, y + 54, width - 468, 26),
                UiIcon.Scout, voting || decision.Status
                    == KingdomDecisionStatus.Queued
                    ? "Forecast +" + forecastYes + " / −" + forecastNo
                    : CampaignUi.Trim(decision.Result, 55),
                voting || decision.Status == KingdomDecisionStatus.Queued
                    ? forecast : decision.Result, Ui.Muted);
            // The player's own ballot, if any. The vote buttons show only while voting and before
            // the player has voted.
            var ballot = decision.Ballots.FirstOrDefault(candidate
                => candidate.ClanId == C.State.PlayerClanId);
            if (voting && ballot == null) {
                var yesReason = C.CouncilVoteReason(decision.Id, true,
                    _councilVoteInfluence);
                var noReason = C.CouncilVoteReason(decision.Id, false,
                    _councilVoteInfluence);
                // In an election, "support" backs the candidate clan and "oppose" backs the rival.
                var election = decision.Kind
                    == KingdomDecisionKind.RulerElection;
                var yesLabel = election
                    ? "For " + CampaignUi.Trim(C.State.Clans.Get(
                        decision.CandidateClanId)?.Name ?? "", 20)
                    : "Support";
                var noLabel = election
                    ? "For " + CampaignUi.Trim(C.State.Clans.Get(
                        decision.RivalClanId)?.Name ?? "", 20)
                    : "Oppose";
                if (Ui.IconButton(new Rect(14, y + 104, 230, 34),
                        election ? UiIcon.Crown : UiIcon.Check,
                        yesLabel, yesReason.Length > 0 ? yesReason
                            : "Review a supporting ballot for "
                                + _councilVoteInfluence + " influence.",
                        yesReason.Length == 0)) BeginCouncilVote(decision,
                            true);
                if (Ui.IconButton(new Rect(256, y + 104, 230, 34),
                        election ? UiIcon.Crown : UiIcon.Close,
                        noLabel, noReason.Length > 0 ? noReason
                            : "Review an opposing ballot for "
                                + _councilVoteInfluence + " influence.",
                        noReason.Length == 0)) BeginCouncilVote(decision,
                            false);
            } else Ui.IconValue(new Rect(16, y + 108, 470, 26),
                ballot == null ? UiIcon.Info
                    : (ballot.Support ? UiIcon.Check : UiIcon.Close),
                ballot == null
                    ? decision.Status == KingdomDecisionStatus.Queued
                        ? "Awaiting a council opening" : "Ballot closed"
                    : "Your ballot: "
                        + (ballot.Support ? "support" : "oppose") + " · "
                        + ballot.InfluenceSpent,
                ballot == null ? decision.Result
                    : "Your vote is final. " + ballot.InfluenceSpent
                        + " influence was spent.", Ui.Muted);
            var proposer = C.State.Clans.Get(decision.ProposerClanId);
            Ui.IconValueLink(new Rect(510, y + 108, width - 526, 26),
                UiIcon.Person, CampaignUi.Trim(proposer?.Name ?? "Council", 42),
                Ui.CouncilDiplomacyDecision(decision)
                    ? Ui.CouncilDiplomacyConsequenceTooltip(decision)
                    : decision.Kind == KingdomDecisionKind.ClanExpulsion
                        ? "Proposed by the ruler. If expelled, the clan keeps "
                            + "everything, and a landed one goes to war with "
                            + "the kingdom."
                        : "Proposed by this clan. A captured fief stays with "
                            + "whoever took it until a grant passes.",
                Ui.Muted, proposer?.Name ?? "", NameLinksPanel.ClanLink(proposer?.Id));
        }
        GUI.EndScrollView();
    }

    internal void DrawCouncilPolicies(Rect r, string kingdomId) {
        var current = C.RealmPolicyFor(kingdomId);
        var policies = new[] {
            RealmPolicy.Balanced, RealmPolicy.LocalCharters,
            RealmPolicy.WarLevy
        };
        var groups = LawCatalog.All
            .GroupBy(d => d.Group).ToList();
        var width = r.width - 24;
        // 236 is where the law list starts: 196 plus a 40 px info row. Each group is budgeted 34
        // px of header plus 62 px per law, with 20 px of slack at the bottom.
        var contentHeight = 236 + groups.Sum(g => 34 + g.Count() * 62) + 20;
        Ui._councilScroll = GUI.BeginScrollView(r, Ui._councilScroll,
            new Rect(0, 0, width, Math.Max(r.height, contentHeight)));
        Ui.SectionLabel(new Rect(0, 0, width, 22),
            "Realm tax policy · one at a time");
        // Three cards share the width with two 14 px gaps.
        var cardWidth = (width - 28) / 3;
        for (int i = 0; i < policies.Length; i++) {
            var policy = policies[i];
            var card = new Rect(i * (cardWidth + 14), 28, cardWidth, 156);
            var active = policy == current;
            Ui.Surface(card);
            if (active) Ui.Outline(card, Ui.Brass);
            Ui.Icon(new Rect(card.x + 16, card.y + 14, 28, 28),
                policy == RealmPolicy.WarLevy ? UiIcon.Warning
                    : policy == RealmPolicy.LocalCharters ? UiIcon.Village
                    : UiIcon.Flag,
                Ui.Brass);
            GUI.Label(new Rect(card.x + 56, card.y + 12, cardWidth - 72, 30),
                CouncilPolicyName(policy), _heading);
            Ui.IconValue(new Rect(card.x + 16, card.y + 54,
                cardWidth - 32, 26), UiIcon.Gold,
                policy == RealmPolicy.WarLevy
                    ? "+15% taxes · −0.5 loyalty"
                    : policy == RealmPolicy.LocalCharters
                    ? "−10% taxes · +0.5 loyalty" : "Standard taxes",
                CouncilPolicyEffects(policy));
            var blocked = C.ProposePolicyReason(policy);
            if (Ui.IconButton(new Rect(card.x + 14, card.y + 102,
                    cardWidth - 28, 40), active ? UiIcon.Check : UiIcon.Scout,
                    active ? "Current policy" : "Propose · "
                        + C.PlayerProposalCost(),
                    blocked.Length > 0 ? blocked
                        : "Review a 48-hour policy vote. "
                            + C.PlayerProposalCost() + " influence. If it "
                            + "passes, it replaces the current policy.",
                    !active && blocked.Length == 0)) {
                BeginCouncilAction(CampaignUi.CouncilAction.Policy,
                    "");
                // This must come after BeginCouncilAction, which clears the review state and would
                // zero the fee.
                Ui._councilReviewPolicy = policy;
                Ui._councilReviewInfluence = C.PlayerProposalCost();
            }
        }
        var sectionY = 196f;
        var current_laws = C.LawsInForce(kingdomId);
        Ui.IconValue(new Rect(4f, sectionY, width - 8, 28f),
            UiIcon.Info, "Kingdom policies · " + current_laws.Count
                + " in force",
            "Any number of laws can stand at once. Each goes in or out by "
                + "a 48-hour council vote, and the clans vote for whatever "
                + "suits their own holdings. Your kingdom's other clans "
                + "bring proposals of their own about once a week.",
            Ui.Muted);
        sectionY += 40f;
        const float RowHeight = 62f, HeaderHeight = 30f;
        foreach (var group in groups) {
            Ui.SectionLabel(new Rect(0, sectionY, width, 22), group.Key);
            sectionY += HeaderHeight;
            foreach (var def in group) {
                var law = def.Law;
                var inForce = current_laws.Contains(law);
                var row = new Rect(0, sectionY, width, RowHeight - 8);
                Ui.Surface(row);
                if (inForce) Ui.Outline(row, Ui.Brass);
                Ui.Icon(new Rect(14, sectionY + 13, 28, 28),
                    inForce ? UiIcon.Check : UiIcon.Scout,
                    inForce ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(54, sectionY + 4, 300, 26),
                    new GUIContent(def.Name, CouncilLawEffects(law)), _heading);
                GUI.Label(new Rect(54, sectionY + 28, 300, 22),
                    inForce ? "In force" : "Not in force", _small);
                GUI.Label(new Rect(364, sectionY + 6, width - 364 - 214, 44),
                    new GUIContent(CampaignUi.Trim(def.Effects, 120),
                        CouncilLawEffects(law)), _muted);
                // The in-force flag doubles as the repeal flag. A law in force can only be
                // proposed for repeal.
                var reason = C.ProposeLawReason(law, inForce);
                if (Ui.IconButton(new Rect(width - 200, sectionY + 8, 186, 38),
                        inForce ? UiIcon.Close : UiIcon.Building,
                        (inForce ? "Repeal · " : "Enact · ")
                            + C.PlayerProposalCost(),
                        reason.Length > 0 ? reason
                            : "Review a 48-hour vote to "
                                + (inForce ? "repeal " : "enact ")
                                + def.Name + " for "
                                + C.PlayerProposalCost()
                                + " influence.", reason.Length == 0)) {
                    // The law and repeal flag are set after BeginCouncilAction for the same
                    // reason: it wipes the review state.
                    BeginCouncilAction(CampaignUi.CouncilAction.Law, "");
                    Ui._councilReviewLaw = law;
                    Ui._councilReviewRepeal = inForce;
                    Ui._councilReviewInfluence = C.PlayerProposalCost();
                }
                sectionY += RowHeight;
            }
        }
        GUI.EndScrollView();
    }

    internal void DrawCouncilFiefs(Rect r, string kingdomId) {
        // Only towns and castles can be granted, and only when their owner clan belongs to this
        // kingdom. Sorting by name then id keeps the list order fixed.
        var fiefs = C.State.Settlements
            .Where(s => (s.Type == SettlementType.Town
                    || s.Type == SettlementType.Castle)
                && C.State.Clans.Get(s.OwnerClanId)?.KingdomId == kingdomId)
            .OrderBy(s => s.Name).ThenBy(s => s.Id).ToList();
        // Keeps the previous selection while it is still in the list, otherwise falls back to the
        // first fief. The choice is written back, so a fief that left the kingdom is not kept
        // selected. An empty list stores "".
        var selected = fiefs.FirstOrDefault(s => s.Id == _councilFiefId)
            ?? fiefs.FirstOrDefault();
        Ui._councilFiefId = selected?.Id ?? "";
        var fiefList = new Rect(r.x, r.y, 422, r.height);
        Ui._councilScroll = GUI.BeginScrollView(fiefList, Ui._councilScroll,
            new Rect(0, 0, 398, Math.Max(fiefList.height, fiefs.Count * 88)));
        if (fiefs.Count == 0) Ui.EconomyEmpty(398, UiIcon.Castle,
            "No kingdom fiefs");
        for (int i = 0; i < fiefs.Count; i++) {
            var fief = fiefs[i];
            var y = i * 88;
            if (Ui.IconButton(new Rect(0, y, 398, 38),
                    CampaignUi.SelectionSettlementIcon(fief.Type),
                    CampaignUi.Trim(fief.Name, 30), fief.Name, true,
                    fief == selected)) {
                // A new fief selection restarts the recipient list at the top.
                Ui._councilFiefId = fief.Id;
                Ui._councilRecipientScroll = Vector2.zero;
            }
            var owner = C.State.Clans.Get(fief.OwnerClanId);
            Ui.IconValueLink(new Rect(12, y + 44, 374, 26),
                UiIcon.Scout, CampaignUi.Trim(owner?.Name ?? "Unowned", 34),
                "Current owner. Nothing changes hands until the council " +
                    "passes it.", Ui.Muted, owner?.Name ?? "",
                NameLinksPanel.ClanLink(owner?.Id));
        }
        GUI.EndScrollView();
        if (selected == null) return;
        // The current owner is also listed as a recipient. A grant to the owner is shown on the
        // vote page as confirming the captor's ownership.
        var recipients = C.CouncilMembers(kingdomId)
            .OrderBy(clan => clan.Name).ThenBy(clan => clan.Id).ToList();
        var grant = new Rect(r.x + 444, r.y, r.width - 444, r.height);
        Ui.IconValue(new Rect(grant.x, grant.y, grant.width, 28), UiIcon.Trade,
            "Grant " + CampaignUi.Trim(selected.Name, 42),
            "Only the ruler or the owner can propose a grant. Its villages " +
                "go with it. Needs a majority.");
        // Styles are ensured before _iconText is used for measuring. The clickable name is laid
        // over the heading, just after "Grant " and the 30 px icon. Its width is clamped to the
        // panel.
        Ui.EnsureIconStyles();
        var prefixWidth = Ui._iconText.CalcSize(new GUIContent("Grant ")).x;
        var nameX = grant.x + 30 + prefixWidth;
        Ui.NameLink(new Rect(nameX, grant.y + 2,
            Mathf.Min(grant.xMax - nameX,
                Ui._iconText.CalcSize(new GUIContent(
                    CampaignUi.Trim(selected.Name, 42))).x), 26),
            selected.Name, NameLinksPanel.SettlementLink(selected.Id));
        var list = new Rect(grant.x, grant.y + 44,
            grant.width, grant.height - 44);
        var width = grant.width - 24;
        Ui._councilRecipientScroll = GUI.BeginScrollView(list,
            Ui._councilRecipientScroll, new Rect(0, 0, width,
                Math.Max(list.height, recipients.Count * 86)));
        for (int i = 0; i < recipients.Count; i++) {
            var clan = recipients[i];
            var y = i * 86;
            Ui.Surface(new Rect(0, y, width, 74));
            Ui.IconValueLink(new Rect(12, y + 10, width - 182, 26),
                UiIcon.Party, CampaignUi.Trim(clan.Name, 32), clan.Name, default(Color?),
                clan.Name, NameLinksPanel.ClanLink(clan.Id));
            var fiefCount = C.State.Settlements.Count(s => s.OwnerClanId == clan.Id
                && (s.Type == SettlementType.Town
                    || s.Type == SettlementType.Castle));
            Ui.IconValue(new Rect(12, y + 42, width - 182, 24), UiIcon.Castle,
                fiefCount + " fiefs", "Towns and castles held. Landless clans " +
                    "and relations sway the vote.", Ui.Muted);
            var blocked = C.ProposeFiefGrantReason(selected.Id, clan.Id);
            if (Ui.IconButton(new Rect(width - 164, y + 18, 150, 38),
                    UiIcon.Diplomacy, "Propose", blocked.Length > 0 ? blocked
                        : "Review a grant to " + clan.Name + " for "
                            + C.PlayerProposalCost() + " influence.",
                    blocked.Length == 0)) {
                BeginCouncilAction(CampaignUi.CouncilAction.Fief,
                    selected.Id);
                Ui._councilReviewRecipient = clan.Id;
                // The owner at review time is kept so the confirmation can warn if the fief
                // changed hands before it was committed.
                Ui._councilReviewOwner = selected.OwnerClanId;
                Ui._councilReviewInfluence = C.PlayerProposalCost();
            }
        }
        GUI.EndScrollView();
    }

    internal void DrawCouncilClans(Rect r) {
        // Bandit, eliminated and player clans are left out. Clans of the player's own kingdom sort
        // first.
        var clans = C.State.Clans.Where(clan => !clan.IsBandit
            && !clan.IsEliminated && clan.Id != C.State.PlayerClanId)
            .OrderBy(clan => clan.KingdomId != C.State.PlayerClan.KingdomId ? 1 : 0)
            .ThenBy(clan => clan.Name).ThenBy(clan => clan.Id).ToList();
        var width = r.width - 24;
        // Two columns with a 14 px gap. Rows are rounded up: 5 clans → (5 + 1) / 2 = 3 rows × 182
        // = 546 px.
        var columnWidth = (width - 14) / 2;
        Ui._councilScroll = GUI.BeginScrollView(r, Ui._councilScroll,
            new Rect(0, 0, width, Math.Max(r.height,
                (clans.Count + 1) / 2 * 182)));
        if (clans.Count == 0) Ui.EconomyEmpty(width, UiIcon.Party,
            "No other clans");
        for (int i = 0; i < clans.Count; i++) {
            var clan = clans[i];
            var kingdom = C.State.Kingdoms.Get(clan.KingdomId);
            var x = i % 2 * (columnWidth + 14);
            var y = i / 2 * 182;
            Ui.Surface(new Rect(x, y, columnWidth, 170));
            Ui.IconValueLink(new Rect(x + 14, y + 12, columnWidth - 130, 30),
                kingdom?.RulerClanId == clan.Id ? UiIcon.Crown : UiIcon.Party,
                CampaignUi.Trim(clan.Name, 29), clan.Name, default(Color?),
                clan.Name, NameLinksPanel.ClanLink(clan.Id));
            var relation = C.ClanRelation(C.State.PlayerClanId, clan.Id);
            Ui.IconValue(new Rect(x + columnWidth - 108, y + 14, 94, 26),
                UiIcon.Diplomacy,
                relation > 0 ? "+" + relation : relation.ToString(),
                "Relation with your clan. It sways their votes.",
                relation > 0 ? Ui.Brass : Ui.Muted);
            var breakCooldown = C.ClanAllegianceCooldown(clan.Id);
            var defectionReason = C.ClanDefectionReason(clan.Id);
            // A ruling clan is never shown as ready to defect.
            var defectionReady = kingdom != null
                && kingdom.RulerClanId != clan.Id
                && defectionReason.Length == 0;
            Ui.IconValueLink(new Rect(x + 16, y + 52, columnWidth - 162, 26),
                defectionReady ? UiIcon.Build : UiIcon.Scout,
                CampaignUi.Trim(kingdom?.Name ?? "Independent", 29),
                Ui.ClanAllegianceTooltip(clan, defectionReason, breakCooldown),
                defectionReady ? Ui.Brass : Ui.Muted, kingdom?.Name ?? "",
                NameLinksPanel.KingdomLink(kingdom?.Id));
            // The cooldown badge takes the slot ahead of the unrest badge.
            if (breakCooldown > 0)
                Ui.IconValue(new Rect(x + columnWidth - 138, y + 52,
                    122, 26), UiIcon.Clock,
                    breakCooldown + "d", "Allegiance changes are locked for " +
                        "another " + breakCooldown + " days.", Ui.Muted);
            else if (defectionReady) Ui.IconValue(new Rect(x + columnWidth - 138,
                y + 52, 122, 26), UiIcon.Warning, "Unrest",
                "This clan is ready to leave its ruler, and may go at the " +
                    "next political update.", Ui.Brass);
            var fiefs = C.State.Settlements.Where(s => s.OwnerClanId == clan.Id
                && (s.Type == SettlementType.Town
                    || s.Type == SettlementType.Castle)).ToList();
            Ui.IconValue(new Rect(x + 16, y + 90, 170, 26), UiIcon.Castle,
                fiefs.Count + " fiefs", string.Join("\n", fiefs.Select(s =>
                    s.Name)), Ui.Muted);
            var leader = C.State.Heroes.Get(clan.LeaderHeroId);
            Ui.IconValueLink(new Rect(x + 202, y + 90, columnWidth - 218, 26),
                UiIcon.Person, CampaignUi.Trim(leader?.Name ??
                    "No leader", 27), "Clan leader.", Ui.Muted,
                leader?.Name ?? "", NameLinksPanel.HeroLink(leader?.Id));
            long[] amounts = { 100, 500 };
            // The row is split into three: two gift buttons and the allegiance action. 52 px
            // covers the 14 px margins on each side and two 12 px gaps.
            var buttonWidth = (columnWidth - 52) / 3;
            for (int a = 0; a < amounts.Length; a++) {
                var amount = amounts[a];
                var reason = C.ClanGiftReason(clan.Id, amount);
                var button = new Rect(x + 14 + a * (buttonWidth + 12),
                    y + 126, buttonWidth, 32);
                if (Ui.IconButton(button, UiIcon.Gold, amount + " · +"
                        + (amount == 100 ? "2" : "10"), reason.Length > 0
                            ? reason : "Review a gift of " + amount
                            + " denars. Relation rises by up to "
                            + (amount == 100 ? "2" : "10")
                            + ". One gift to this clan per day.",
                        reason.Length == 0)) {
                    BeginCouncilAction(CampaignUi.CouncilAction.Gift,
                        clan.Id);
                    Ui._councilReviewGold = amount;
                }
            }
            Ui.DrawClanAllegianceAction(new Rect(x + 14 + 2 * (buttonWidth + 12),
                y + 126, buttonWidth, 32), clan);
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// This always clears first, so callers must set their own review fields after calling it. It
    /// records the player clan and kingdom at review time. The guard compares them on confirm, so a
    /// player who changed allegiance cannot commit a stale action.
    /// </summary>
    internal void BeginCouncilAction(CampaignUi.CouncilAction action,
        string target) {
        ClearCouncilAction();
        Ui._councilAction = action;
        Ui._councilReviewTarget = target;
        Ui._councilReviewKingdom = C.State.PlayerClan.KingdomId;
        Ui._councilReviewPlayer = C.State.PlayerClanId;
    }

    /// <summary>
    /// Everything needed to re-check the ballot is captured here. For expulsions it also snapshots
    /// the target clan's allegiance. For war or peace it snapshots the treaty terms. A non-empty
    /// diplomacy snapshot later sends the confirmation to the diplomacy page.
    /// </summary>
    internal void BeginCouncilVote(KingdomDecision decision, bool support) {
        BeginCouncilAction(CampaignUi.CouncilAction.Vote, decision.Id);
        Ui._councilReviewSupport = support;
        Ui._councilReviewInfluence = _councilVoteInfluence;
        Ui._councilReviewDecision = CouncilDecisionSnapshot(decision);
        if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            Ui._clanAllegianceReview = Ui.ClanAllegianceSnapshot(
                decision.TargetClanId);
        if (Ui.CouncilDiplomacyDecision(decision))
            Ui._councilDiplomacyReview = Ui.CouncilDiplomacySnapshot(
                decision.KingdomId, decision.TargetKingdomId,
                decision.TreatyPayment);
    }

    internal void DrawCouncilConfirmation(Rect r) {
        if (_councilAction == CampaignUi.CouncilAction.Recruit
                || _councilAction == CampaignUi.CouncilAction.Expel) {
            Ui.DrawClanAllegianceConfirmation(r);
            return;
        }
        // Looked up again by id every frame, so the page reflects the live decision. It is null if
        // the decision is gone.
        var decision = _councilAction == CampaignUi.CouncilAction.Vote
            ? C.State.Politics.Decisions.FirstOrDefault(d => d.Id
                == _councilReviewTarget) : null;
        if (_councilAction == CampaignUi.CouncilAction.ProposeWar
                || _councilAction == CampaignUi.CouncilAction.ProposePeace
                || (_councilAction == CampaignUi.CouncilAction.Vote
                    && _councilDiplomacyReview.Length > 0)) {
            Ui.DrawCouncilDiplomacyConfirmation(r, decision);
            return;
        }
        var settlement = _councilAction
                == CampaignUi.CouncilAction.Fief
            ? C.State.Settlements.Get(_councilReviewTarget) : null;
        // The clan is read only for Fief, where it is the recipient, and for Gift, where it is the
        // target. For other actions the target is not a clan id.
        var clan = C.State.Clans.Get(_councilAction
            == CampaignUi.CouncilAction.Fief
            ? _councilReviewRecipient : _councilReviewTarget);
        var heading = _councilAction == CampaignUi.CouncilAction.Law
            ? (_councilReviewRepeal ? "Propose repealing " : "Propose enacting ")
                + LawCatalog.Name(_councilReviewLaw)
            : _councilAction == CampaignUi.CouncilAction.Policy
                ? "Propose " + CouncilPolicyName(_councilReviewPolicy)
                : _councilAction == CampaignUi.CouncilAction.Vote
            ? (_councilReviewSupport ? "Support: " : "Oppose: ")
                + (decision == null ? "Unavailable decision"
                    : CouncilDecisionTitle(decision))
            : _councilAction == CampaignUi.CouncilAction.Fief
                ? "Propose grant of "
                    + (settlement?.Name ?? "Unavailable fief")
                : "Gift to " + (clan?.Name ?? "Unavailable clan");
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28),
            _councilAction == CampaignUi.CouncilAction.Gift
                ? UiIcon.Gold : UiIcon.Building, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34),
            new GUIContent(CampaignUi.Trim(heading, 82), heading),
            _heading);
        // Re-evaluated every frame. Anything that changed since the review, such as spent
        // influence or a cooldown, blocks the confirm button.
        var reason = _councilAction == CampaignUi.CouncilAction.Law
            ? C.ProposeLawReason(_councilReviewLaw, _councilReviewRepeal)
            : _councilAction == CampaignUi.CouncilAction.Policy
            ? C.ProposePolicyReason(_councilReviewPolicy)
            : _councilAction == CampaignUi.CouncilAction.Vote
            ? C.CouncilVoteReason(_councilReviewTarget,
                _councilReviewSupport, _councilReviewInfluence)
            : _councilAction == CampaignUi.CouncilAction.Fief
                ? C.ProposeFiefGrantReason(_councilReviewTarget,
                    _councilReviewRecipient)
                : C.ClanGiftReason(_councilReviewTarget,
                    _councilReviewGold);
        // Later checks overwrite earlier ones, so only one warning shows. Priority runs fief owner
        // change, then expulsion target change, then decision change, then allegiance change, then
        // the live reason. The confirm button is enabled only when the final guard is empty.
        var guard = reason;
        if (_councilReviewPlayer != C.State.PlayerClanId
                || _councilReviewKingdom != C.State.PlayerClan.KingdomId)
            guard = "Your allegiance changed. Go back and check again.";
        // If the decision has gone, decision is null and its snapshot is "", so this mismatch also
        // covers a removed proposal.
        if (_councilAction == CampaignUi.CouncilAction.Vote
                && CouncilDecisionSnapshot(decision)
                    != _councilReviewDecision)
            guard = "The proposal changed. Go back and check the ballot "
                + "again.";
        if (_councilAction == CampaignUi.CouncilAction.Vote
                && decision != null && decision.Kind
                    == KingdomDecisionKind.ClanExpulsion
                && Ui.ClanAllegianceSnapshot(decision.TargetClanId)
                    != _clanAllegianceReview)
            guard = "The clan's allegiance or holdings changed. Go back and "
                + "check the ballot again.";
        if (_councilAction == CampaignUi.CouncilAction.Fief
                && (settlement == null || settlement.OwnerClanId
                        != _councilReviewOwner))
            guard = "The fief's owner changed. Go back and check the grant "
                + "again.";
        if (_councilAction == CampaignUi.CouncilAction.Vote) {
            // Must match the 0/10/30 → 1/2/4 pairs in DrawCouncilDecisions. Any other amount shows
            // weight 1.
            var weight = _councilReviewInfluence == 30 ? 4
                : _councilReviewInfluence == 10 ? 2 : 1;
            Ui.RealmConfirmationFact(r, 52, _councilReviewSupport
                    ? UiIcon.Check : UiIcon.Close,
                weight + " vote weight · " + _councilReviewInfluence
                    + " influence",
                "The influence goes at once. No changing or withdrawing the "
                    + "ballot.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Clock,
                decision == null ? "Unavailable ballot" : CouncilTimeLeft(
                        decision),
                "The other clans vote at the deadline. A tie fails.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Warning,
                "Final ballot · influence is not refunded",
                "You lose the influence even if the proposal fails or falls "
                    + "through.");
            if (decision != null && decision.Kind
                    == KingdomDecisionKind.FiefGrant)
                Ui.RealmConfirmationFact(r, 184, UiIcon.Castle,
                    decision.OwnerClanId == decision.RecipientClanId
                        ? "Confirms the captor's ownership"
                        : "Bound villages follow a passed grant",
                    decision.OwnerClanId == decision.RecipientClanId
                        ? "Whoever took it keeps it, with its garrison, "
                            + "prisoners, governors and projects."
                        : "Only villages the owner still holds go with it. "
                            + "Garrisons and dungeons stay; governors leave "
                            + "and unfinished projects are lost, unrefunded.");
            else if (decision != null && decision.Kind
                    == KingdomDecisionKind.ClanExpulsion)
                Ui.DrawClanExpulsionConsequence(r, 184, decision.TargetClanId);
            else if (decision != null && decision.Kind
                    == KingdomDecisionKind.Law)
                Ui.RealmConfirmationFact(r, 184, UiIcon.Flag,
                    CampaignUi.Trim(LawCatalog.Get(decision.Law)?.Effects
                        ?? "", 90),
                    (decision.Repeal ? "A passed vote repeals this policy: "
                        : "A passed vote puts this policy in force: ")
                    + CouncilLawEffects(decision.Law));
            else if (decision != null && decision.Kind
                    == KingdomDecisionKind.RulerElection)
                Ui.RealmConfirmationFact(r, 184, UiIcon.Crown,
                    "Backs " + CampaignUi.Trim((C.State.Clans.Get(
                        _councilReviewSupport ? decision.CandidateClanId
                            : decision.RivalClanId)?.Name ?? "?"), 40)
                        + " for the crown",
                    "Support backs the candidate clan and opposition backs the "
                        + "rival. The clan the council chooses takes the crown.");
            else if (decision != null) Ui.RealmConfirmationFact(r, 184, UiIcon.Flag,
                    CouncilPolicyEffects(decision.Policy),
                    "If it passes, it replaces the current policy across the "
                        + "realm.");
        } else if (_councilAction == CampaignUi.CouncilAction.Policy) {
            Ui.RealmConfirmationFact(r, 52, UiIcon.Flag,
                CouncilPolicyEffects(_councilReviewPolicy),
                "If it passes, it sets taxes and daily loyalty across your "
                    + "kingdom.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Diplomacy,
                _councilReviewInfluence + " influence proposal fee",
                "Paid now, not refunded. You still have to vote.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Clock,
                "48-hour council vote",
                "One vote at a time. Needs a majority; a tie keeps the "
                    + "current policy.");
            Ui.RealmConfirmationFact(r, 184, UiIcon.Flag,
                "Replaces "
                    + CouncilPolicyName(C.RealmPolicyFor(_councilReviewKingdom)),
                "Only one at a time. The new one starts when it passes.");
        } else if (_councilAction == CampaignUi.CouncilAction.Law) {
            Ui.RealmConfirmationFact(r, 52, UiIcon.Flag,
                CampaignUi.Trim(LawCatalog.Get(_councilReviewLaw)?.Effects
                    ?? "", 90), CouncilLawEffects(_councilReviewLaw));
            Ui.RealmConfirmationFact(r, 96, UiIcon.Diplomacy,
                _councilReviewInfluence + " influence proposal fee",
                "Paid now, not refunded. You still have to vote.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Clock,
                "48-hour council vote",
                "One vote at a time. Needs a majority; a tie changes nothing.");
            Ui.RealmConfirmationFact(r, 184, UiIcon.Flag,
                _councilReviewRepeal ? "Repeals the policy for the whole kingdom"
                    : "Stands beside the kingdom's other policies",
                _councilReviewRepeal
                    ? "Its effects end when the council passes the repeal."
                    : "Its effects begin when the council passes it, and last "
                        + "until repealed.");
        } else if (_councilAction == CampaignUi.CouncilAction.Fief) {
            // Only villages bound to this fief and still held by the owner recorded at review are
            // listed.
            var bound = settlement == null ? new Settlement[0]
                : C.State.Settlements.Where(village => village.Type
                        == SettlementType.Village
                    && village.BoundTo == settlement.Id && village.OwnerClanId
                        == _councilReviewOwner).ToArray();
            Ui.RealmConfirmationFact(r, 52, UiIcon.Party, "Recipient: "
                + (clan?.Name ?? "Unavailable clan"),
                "Changes hands only if the grant passes.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Village, bound.Length
                + " bound villages included", string.Join("\n", bound.Select(
                    village => village.Name)));
            Ui.RealmConfirmationFact(r, 140, UiIcon.Diplomacy,
                _councilReviewInfluence + " influence · 48-hour vote",
                "The fee is paid now, not refunded. You still have to vote.");
            Ui.RealmConfirmationFact(r, 184, UiIcon.Warning,
                "Governors recalled · unfinished projects cancelled",
                "If it passes, governors leave the fiefs and unfinished "
                    + "projects are lost, unrefunded. Garrisons, prisoners, "
                    + "markets and finished buildings stay put.");
        } else {
            Ui.RealmConfirmationFact(r, 52, UiIcon.Gold, _councilReviewGold
                    + " denars to " + (clan?.Name ?? "Unavailable clan"),
                "Paid at once from your treasury to theirs.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Diplomacy, "Up to +"
                + (_councilReviewGold == 100 ? "2" : "10") + " clan relation",
                "Relations have a cap. Good relations help, but don't buy a "
                    + "vote.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Clock,
                "One gift to this clan per day",
                "The limit is per pair of clans, and it's saved.");
        }
        // Drawn below the facts so the reason confirm is disabled stays visible.
        if (guard.Length > 0) Ui.RealmConfirmationFact(r, 240, UiIcon.Warning,
            guard, guard);
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back,
                "Go back", "Change nothing. [Escape]")) ClearCouncilAction();
        var act = _councilAction == CampaignUi.CouncilAction.Gift
            ? "Send gift"
            : _councilAction == CampaignUi.CouncilAction.Vote
            ? "Cast " + (_councilReviewSupport ? "support" : "opposition")
            : "Submit proposal";
        if (Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42),
                _councilAction == CampaignUi.CouncilAction.Gift
                    ? UiIcon.Gold : UiIcon.Building, act,
                guard.Length > 0 ? guard : "Confirm the displayed terms.",
                guard.Length == 0)) {
            // Recruit, Expel and the diplomacy actions returned earlier. The final branch is the
            // one reached by Gift.
            var result = _councilAction == CampaignUi.CouncilAction.Law
                ? C.ProposeLaw(_councilReviewLaw, _councilReviewRepeal)
                : _councilAction == CampaignUi.CouncilAction.Policy
                ? C.ProposeRealmPolicy(_councilReviewPolicy)
                : _councilAction == CampaignUi.CouncilAction.Vote
                ? C.VoteCouncil(_councilReviewTarget, _councilReviewSupport,
                    _councilReviewInfluence)
                : _councilAction == CampaignUi.CouncilAction.Fief
                    ? C.ProposeFiefGrant(_councilReviewTarget,
                        _councilReviewRecipient)
                    : C.GiveClanGift(_councilReviewTarget, _councilReviewGold);
            Ui.CommandFeedback(result);
            if (result.Ok) {
                // Copied before clearing, because ClearCouncilAction resets _councilAction to
                // None.
                var action = _councilAction;
                ClearCouncilAction();
                Ui._councilScroll = Vector2.zero;
                // Successful proposals jump to the Decisions tab, where the new ballot appears. On
                // failure the review page stays open, so the feedback and any guard stay visible.
                if (action == CampaignUi.CouncilAction.Policy
                        || action == CampaignUi.CouncilAction.Fief
                        || action == CampaignUi.CouncilAction.Law)
                    Ui._councilTab = 0;
            }
        }
    }
}
}
