// The Council's diplomacy tab: one card per other kingdom with its war or
// truce state, and the two-page proposal for changing it. Its styles, colours
// and the action/review state are the host's.

using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class CouncilDiplomacyPanel
{
    private readonly CampaignUi Ui;

    internal CouncilDiplomacyPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// These read-only shortcuts give no way to assign, so every write to the shared review state
    /// goes through Ui directly, as BeginCouncilDiplomacyProposal does.
    /// </summary>
    private Campaign C => Ui.C;
    private CampaignUi.CouncilAction _councilAction => Ui._councilAction;
    private string _councilDiplomacyReview => Ui._councilDiplomacyReview;
    private string _councilReviewDecision => Ui._councilReviewDecision;
    private long _councilReviewGold => Ui._councilReviewGold;
    private int _councilReviewInfluence => Ui._councilReviewInfluence;
    private string _councilReviewKingdom => Ui._councilReviewKingdom;
    private string _councilReviewPlayer => Ui._councilReviewPlayer;
    private bool _councilReviewSupport => Ui._councilReviewSupport;
    private string _councilReviewTarget => Ui._councilReviewTarget;
    private GUIStyle _heading => Ui._heading;

    /// <summary>
    /// A null decision gives false, and so does any kind other than war or peace. Callers can pass
    /// a missing decision without a check.
    /// </summary>
    internal bool CouncilDiplomacyDecision(KingdomDecision decision) =>
        decision is not null && (decision.Kind == KingdomDecisionKind.DeclareWar
                                 || decision.Kind == KingdomDecisionKind.MakePeace);

    /// <summary>
    /// Kinds without their own icon, including any added later, fall back to the flag.
    /// </summary>
    internal UiIcon CouncilDecisionIcon(KingdomDecision decision) => decision.Kind switch
    {
        KingdomDecisionKind.DeclareWar => UiIcon.Sword,
        KingdomDecisionKind.MakePeace => UiIcon.Diplomacy,
        KingdomDecisionKind.Succession => UiIcon.Castle,
        KingdomDecisionKind.ClanExpulsion => UiIcon.Party,
        _ => UiIcon.Flag,
    };

    /// <summary>
    /// Builds a fingerprint of everything the review page depends on: both kingdoms' ruling clans
    /// and eliminated flags, the payment, the stance kind and its start minute, and the running
    /// truces. The confirmation page rebuilds it every frame and compares it with the stored copy,
    /// so any change in any field shows as changed terms. A missing kingdom or stance yields empty
    /// fields, or -1 for the start minute, rather than throwing.
    /// </summary>
    internal string CouncilDiplomacySnapshot(string kingdomId, string targetId, long payment)
    {
        Kingdom proposer = C.State.Kingdoms.Get(kingdomId);
        Kingdom target = C.State.Kingdoms.Get(targetId);
        var stance = C.State.FindStance(kingdomId, targetId);
        // Only truces that end after today count. The pair matches in either order, so a truce
        // stored with the target as A still counts.
        var truces = C.State.Diplomacy.Truces.Where(t => t.EndsDay > C.State.Clock.Day
            && ((t.A == kingdomId && t.B == targetId) || (t.B == kingdomId && t.A == targetId)));
        // Truces are sorted by end day and written as "signed:ends", so the same set always gives
        // the same string whatever the list order. For example, a truce signed on day 12 that ends
        // on day 19 becomes "12:19".
        return string.Join("|", kingdomId, proposer?.RulerClanId ?? "", proposer?.IsEliminated.ToString() ?? "",
            targetId, target?.RulerClanId ?? "", target?.IsEliminated.ToString() ?? "",
            payment.ToString(), stance?.Stance.ToString() ?? "", (stance?.SinceMinute ?? -1).ToString(),
            string.Join(",", truces.OrderBy(t => t.EndsDay).Select(t => t.SignedDay.ToString() + ":" + t.EndsDay.ToString())));
    }

    internal string CouncilDiplomacyConsequenceTooltip(KingdomDecision decision)
    {
        // War gets fixed wording. Every other kind falls through to the peace text below.
        if (decision.Kind == KingdomDecisionKind.DeclareWar)
            return "If it passes, the whole kingdom goes to war. Not possible during a truce. Nobody's holdings or prisoners change hands.";

        // Unknown clan ids fall back to generic wording, so the sentence never has a blank name.
        string payer = C.State.Clans.Get(decision.RulerClanId)?.Name ?? "your kingdom's ruling clan";
        string receiver = C.State.Clans.Get(decision.TargetRulerClanId)?.Name ?? "the target's ruling clan";
        // "N0" groups thousands in the current culture's format, so a payment of 1000 shows as
        // "1,000" in an English culture.
        return "A passed vote pays " + decision.TreatyPayment.ToString("N0") + " denars from " + payer
             + " to " + receiver + " and signs a 7-day truce for every clan on both sides."
             + " Nothing is paid if the vote fails. Holdings and prisoners stay where they are.";
    }

    /// <summary>
    /// Starts a proposal and fills the shared review state that the confirmation page checks later.
    /// The snapshot is taken last, with the gold already set. The page rebuilds it with the same
    /// _councilReviewGold, so a fresh proposal starts with matching snapshots.
    /// </summary>
    internal void BeginCouncilDiplomacyProposal(string targetId, bool peace)
    {
        Ui.BeginCouncilAction(peace ? CampaignUi.CouncilAction.ProposePeace : CampaignUi.CouncilAction.ProposeWar, targetId);
        // Peace always carries a fixed 1000-denar payment and war carries none, matching the
        // figure the card shows.
        Ui._councilReviewGold = peace ? 1000 : 0;
        // The influence cost is fixed at this moment and shown on the review page as it was.
        Ui._councilReviewInfluence = C.PlayerProposalCost();
        Ui._councilDiplomacyReview = CouncilDiplomacySnapshot(_councilReviewKingdom, targetId, _councilReviewGold);
    }

    // A second tab in the council, next to the vote: one card per other kingdom
    // with where it stands, and a button to propose war or peace with it.
    internal void DrawCouncilDiplomacy(Rect r, string kingdomId)
    {
        // Eliminated realms drop out.
        var neighbours = C.State.Kingdoms.Where(k => !k.IsEliminated && k.Id != kingdomId)
            .OrderBy(k => k.Name).ThenBy(k => k.Id).ToList();
        // The width is split into two columns with a 14-unit gap. For example, r.width 624 gives
        // width 600 and colWidth 293.
        float width = r.width - 24;
        float gap = 14;
        float colWidth = (width - gap) / 2;
        const float rowHeight = 174;
        // Rows come from integer division, so 5 neighbours give (5+1)/2 = 3 rows and a 522-unit
        // view. The view is never shorter than the visible rect.
        float viewH = Math.Max(r.height, (neighbours.Count + 1) / 2 * rowHeight);
        Ui._councilScroll = GUI.BeginScrollView(r, Ui._councilScroll, new Rect(0, 0, width, viewH));
        // The empty state is drawn inside the scroll view, so the Begin/End pair below stays
        // balanced.
        if (neighbours.Count == 0)
            Ui.EconomyEmpty(width, UiIcon.Diplomacy, "No other kingdoms");
        for (int i = 0; i < neighbours.Count; i++)
        {
            var k = neighbours[i];
            // The ruler may be null. The leader lookup then uses "" and the labels fall back to
            // "Unavailable" text.
            var ruler = C.ServiceRuler(k.Id);
            var leader = C.State.Heroes.Get(ruler?.LeaderHeroId ?? "");
            bool war = C.State.AtWar(kingdomId, k.Id);
            long truceDays = C.TruceDaysRemaining(kingdomId, k.Id);
            var stance = C.State.FindStance(kingdomId, k.Id);
            // Whole campaign days are the minutes since the stance began divided by 1440, with the
            // remainder dropped. For example, 3000 minutes gives 2 days. A missing stance gives 0,
            // and a start minute in the future is clamped to 0.
            long warDays = Math.Max(0, (C.State.Clock.Minute - (stance?.SinceMinute ?? C.State.Clock.Minute)) / 1440L);
            // Cards fill left, then right. Index 3 lands in column 1 of row 1, at x = colWidth +
            // gap and y = 174. Each card is 162 tall, which leaves 12 units between rows.
            float x = (i % 2) * (colWidth + gap);
            float y = (i / 2) * rowHeight;
            var card = new Rect(x, y, colWidth, 162);
            Ui.Surface(card);
            Ui.Icon(new Rect(x + 14, y + 14, 30, 30), war ? UiIcon.Sword : UiIcon.Diplomacy,
                CampaignUi.Hex(k.Color), war ? "At war" : "At peace");
            // Only the visible text is trimmed. The tooltip and the link keep the full name.
            var name = CampaignUi.Trim(k.Name, 34);
            Ui.LabelLink(new Rect(x + 56, y + 10, colWidth - 72, 30), new GUIContent(name, k.Name),
                _heading, k.Name, NameLinksPanel.KingdomLink(k.Id));
            Ui.IconValueLink(new Rect(x + 16, y + 49, colWidth - 32, 25), UiIcon.Party,
                CampaignUi.Trim(ruler?.Name ?? "No ruling clan", 42),
                "Ruling clan: " + (ruler?.Name ?? "Unavailable") + "\nLeader: " + (leader?.Name ?? "Unavailable"),
                Ui.Muted, ruler?.Name ?? "", NameLinksPanel.ClanLink(ruler?.Id));
            // The text checks war first, then truce, then peace.
            string state = war ? "War · " + warDays + " days"
                : truceDays > 0 ? "Truce · " + truceDays + " days" : "At peace";
            // The icon checks in a different order: the shield shows whenever truce days remain,
            // even when the war flag is set.
            UiIcon stateIcon = truceDays > 0 ? UiIcon.Shield : war ? UiIcon.Sword : UiIcon.Diplomacy;
            Ui.IconValue(new Rect(x + 16, y + 81, colWidth - 32, 25), stateIcon, state,
                war ? "War has lasted " + warDays + " complete campaign days." : truceDays > 0
                    ? "War cannot be proposed during the remaining " + truceDays + " days of this truce."
                    : "If it passes, your whole kingdom goes to war.",
                Ui.Muted);
            // At war, this box shows the 1000-denar payment a peace would carry. Otherwise it
            // shows the influence fee for proposing war.
            Ui.IconValue(new Rect(x + 16, y + 121, 170, 26), war ? UiIcon.Wealth : UiIcon.Peace,
                war ? 1000L.ToString("N0")
                    : C.PlayerProposalCost().ToString() + " influence",
                war ? "If passed, your ruling clan pays " + 1000L.ToString("N0")
                        + " denars to " + (ruler?.Name ?? "the target's ruling clan")
                        + ". Proposing separately costs " + C.PlayerProposalCost().ToString() + " influence."
                    : "The fee is paid now, not refunded. War costs no gold.");
            // The button always proposes the opposite of the current state. An empty reason means
            // the proposal is allowed. A non-empty reason becomes the tooltip and disables the
            // button.
            string reason = war ? C.ProposeKingdomPeaceReason(k.Id) : C.ProposeKingdomWarReason(k.Id);
            if (Ui.IconButton(new Rect(x + 196, y + 117, colWidth - 210, 32), war ? UiIcon.Peace : UiIcon.Sword,
                    war ? "Propose peace" : "Propose war",
                    reason.Length > 0 ? reason : "Review a 48-hour council vote for " + C.PlayerProposalCost().ToString() + " influence.",
                    reason.Length == 0))
                BeginCouncilDiplomacyProposal(k.Id, war);
        }
        // Nothing returns between BeginScrollView and here, so the pair always matches.
        GUI.EndScrollView();
    }

    // The review page before a vote or proposal is sent: the consequence list
    // and the Escape return. Guarded by its own snapshot of the rulers and terms.
    internal void DrawCouncilDiplomacyConfirmation(Rect r, KingdomDecision decision)
    {
        // One page serves two flows: a ballot on an existing decision, or the player's own
        // proposal. Terms come from the decision when voting and from the stored review fields
        // otherwise.
        bool voting = _councilAction == CampaignUi.CouncilAction.Vote;
        bool peace = voting ? decision?.Kind == KingdomDecisionKind.MakePeace
                            : _councilAction == CampaignUi.CouncilAction.ProposePeace;
        // The decision may be null while voting. The kingdom then falls back to the review kingdom
        // and the target to "".
        string kingdomId = voting ? decision?.KingdomId ?? _councilReviewKingdom : _councilReviewKingdom;
        string targetId = voting ? decision?.TargetKingdomId ?? "" : _councilReviewTarget;
        var target = C.State.Kingdoms.Get(targetId);
        // When voting, this is the ruling clan the decision recorded. For a proposal, it is
        // whoever rules the kingdom now.
        var proposerRuler = C.State.Clans.Get(voting ? decision?.RulerClanId ?? ""
            : C.State.Kingdoms.Get(kingdomId)?.RulerClanId ?? "");
        var receiverRuler = C.State.Clans.Get(voting ? decision?.TargetRulerClanId ?? ""
            : target?.RulerClanId ?? "");
        long payment = voting ? decision?.TreatyPayment ?? 0 : _councilReviewGold;
        string heading = (voting ? _councilReviewSupport ? "Support: " : "Oppose: " : "Propose ")
            + (peace ? "peace with " : "war with ") + (target?.Name ?? "Unavailable kingdom");
        var headingIcon = peace ? UiIcon.Peace : UiIcon.Sword;
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), headingIcon, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), new GUIContent(CampaignUi.Trim(heading, 82), heading), _heading);
        // An empty string means the action may proceed. The vote check passes the same three
        // arguments the final VoteCouncil call receives.
        string changed = voting ? C.CouncilVoteReason(_councilReviewTarget, _councilReviewSupport, _councilReviewInfluence) : peace ? C.ProposeKingdomPeaceReason(targetId) : C.ProposeKingdomWarReason(targetId);
        // An allegiance change overrides any other reason. The snapshot comparison runs only when
        // allegiance is unchanged. It rebuilds the fingerprint from current state and compares it
        // with the stored copy, and for a vote it also compares the decision's own snapshot.
        if (_councilReviewPlayer != C.State.PlayerClanId || _councilReviewKingdom != C.State.PlayerClan.KingdomId)
            changed = "Your allegiance changed. Go back and check again.";
        else if ((voting && Ui.CouncilDecisionSnapshot(decision) != _councilReviewDecision)
            || CouncilDiplomacySnapshot(kingdomId, targetId, payment) != _councilDiplomacyReview)
            changed = "The rulers or terms changed. Go back and check again.";
        // Traced values: 30 influence gives weight 4, 10 gives 2, and any other amount gives 1.
        int weight = _councilReviewInfluence == 30 ? 4
            : _councilReviewInfluence == 10 ? 2 : 1;
        Ui.RealmConfirmationFact(r, 48, voting ? _councilReviewSupport ? UiIcon.Check : UiIcon.Warning : UiIcon.Peace,
            voting ? weight.ToString() + " vote weight · " + _councilReviewInfluence.ToString() + " influence · "
                + (decision == null ? "Unavailable" : Ui.CouncilTimeLeft(decision)) : _councilReviewInfluence.ToString() + " influence · 48-hour council vote",
            voting ? "The influence goes at once. No changing your ballot, and no refund if the vote fails or falls through." : "The fee is paid now, not refunded. You still have to vote. Needs a majority; a tie fails.");
        Ui.RealmConfirmationFact(r, 88, peace ? UiIcon.Peace : UiIcon.Sword,
            peace ? "Peace for every clan on both sides" : "Your whole kingdom goes to war",
            peace ? "If it passes: no more fighting, raids or sieges between them." : "If it passes, every clan on both sides is at war, parties and settlements included.");
        Ui.RealmConfirmationFact(r, 128, UiIcon.Wealth,
            peace ? payment.ToString("N0") + " from " + (proposerRuler?.Name ?? "your ruler") + " → "
                + (receiverRuler?.Name ?? "the target's ruler") : "No gold payment",
            peace ? "Paid only if it passes, from your ruler's treasury to theirs. A vassal proposing it pays only the influence. If a ruler changes or the money isn't there, it's cancelled and the influence is lost."
                  : "War costs no gold. Influence spent on it is lost even if the vote fails.");
        Ui.RealmConfirmationFact(r, 168, peace ? UiIcon.Shield : UiIcon.Diplomacy,
            peace ? "7-day truce from the agreement" : "Existing truces must be honoured",
            peace ? "Neither side can declare war until it ends. It starts when the agreement passes." : "You can't declare war through a truce. If the terms change, the proposal is cancelled and the influence lost.");
        Ui.RealmConfirmationFact(r, 208, UiIcon.Castle, "Holdings, troops and prisoners stay with their owners",
            "No land, garrisons, troops or prisoners change hands. Ransoms are a separate deal. Any fight already under way finishes first.");
        // This warning row shows the blocking reason whenever there is one, so the player sees why
        // Submit is disabled.
        Ui.RealmConfirmationFact(r, 254, UiIcon.Warning,
            changed.Length > 0 ? changed : "Influence is not refunded if rejected or cancelled",
            changed.Length > 0 ? changed : "A new ruler, a change in diplomacy or a peace nobody can pay for cancels the vote. The influence is still lost.");
        // Go back clears the action and returns at once, so the submit button is not drawn or
        // handled this frame.
        if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Change nothing. [Escape]", true)) { Ui.ClearCouncilAction(); return; }
        // The button is enabled only while changed is empty. This is re-evaluated on every frame.
        if (Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42),
            voting ? UiIcon.Diplomacy : headingIcon,
            voting ? "Cast " + (_councilReviewSupport ? "support" : "opposition") : "Submit proposal",
            changed.Length > 0 ? changed : "Confirm the displayed terms.", changed.Length == 0))
        {
            // The command is checked against the state at the moment of the click. Its result is
            // reported whether it succeeds or fails.
            var result = voting ? C.VoteCouncil(_councilReviewTarget, _councilReviewSupport, _councilReviewInfluence)
                : peace ? C.ProposeKingdomPeace(targetId) : C.ProposeKingdomWar(targetId);
            Ui.CommandFeedback(result);
            // Only a success leaves the review, resets the scroll to the top and switches back to
            // tab 0. On failure the page stays, so the message can be read and the player can go
            // back.
            if (result.Ok)
            {
                Ui.ClearCouncilAction();
                Ui._councilScroll = Vector2.zero;
                Ui._councilTab = 0;
            }
        }
    }
}
