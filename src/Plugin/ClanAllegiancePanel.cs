/*
 * Builds the council screens for taking a clan into the player's kingdom or proposing its
 * expulsion, and keeps all review state on the host UI. The action button opens a review. For
 * recruitment it stores the quote, and for expulsion it stores a text snapshot of the clan's
 * kingdom, leader and holdings plus the proposal cost. Each frame, the confirmation screen
 * recomputes the quote or snapshot and compares it as a string with the stored one. Any change,
 * including a change to the player's own clan or kingdom, blocks the confirm button. The review is
 * cleared only by going back or by a successful outcome.
 */
using System;
using System.Linq;
using Core = TabsBannerlord.Core;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using Campaign = TabsBannerlord.Core.Campaign.Campaign;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// Clan allegiance, recruitment and expulsion views. Called by CampaignUi,
    /// whose review state it reads and writes.
    internal sealed class ClanAllegiancePanel
    {
        /// <summary>
        /// Host UI that owns the review fields; the properties below only read them, so every write
        /// goes through Ui directly.
        /// </summary>
        private readonly CampaignUi Ui;
        internal ClanAllegiancePanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// Read-only pass-throughs to the host, re-read on every access, so values stored by
        /// DrawClanAllegianceAction are seen by the confirmation screen on the next frame.
        /// </summary>
        private Campaign C => Ui.C;
        private string _clanAllegianceReview => Ui._clanAllegianceReview;
        private ClanRecruitmentQuote _clanRecruitmentReview => Ui._clanRecruitmentReview;
        private CampaignUi.CouncilAction _councilAction => Ui._councilAction;
        private int _councilReviewInfluence => Ui._councilReviewInfluence;
        private string _councilReviewKingdom => Ui._councilReviewKingdom;
        private string _councilReviewPlayer => Ui._councilReviewPlayer;
        private string _councilReviewTarget => Ui._councilReviewTarget;
        private GUIStyle _heading => Ui._heading;

        /// <summary>
        /// Joins a status line, an action line and an optional lock line. A cooldown of 3 appends
        /// "Allegiance locked for another 3 days.", while 0 or less appends nothing.
        /// </summary>
        internal string ClanAllegianceTooltip(Clan clan, string defectionReason, long cooldown)
        {
            var kingdom = C.State.Kingdoms.Get(clan.KingdomId);
            var status = kingdom == null ? "Independent clan." : "Relation with the ruling clan: " + C.ClanRelation(clan.Id, kingdom.RulerClanId) + ".";
            // The checks run in order: no kingdom, then ruling clan, then defection reason. An
            // empty defectionReason means nothing holds the clan back; it must not be null here,
            // because its Length is read.
            var action = kingdom == null ? "Only a kingdom ruler with a funded offer can recruit them." : kingdom.RulerClanId == clan.Id ? "Ruling clan." : defectionReason.Length == 0 ? "Could leave its ruler at the next political update." : defectionReason;
            return status + "\n" + action + (cooldown > 0 ? "\nAllegiance locked for another " + cooldown + " days." : "");
        }

        /// <summary>
        /// Gives "id|kingdom|leader|holdings", with the owned non-hideout settlement ids sorted, so
        /// unchanged state always yields the same string. An unknown clan gives "".
        /// </summary>
        internal string ClanAllegianceSnapshot(string clanId)
        {
            var clan = C.State.Clans.Get(clanId);
            return clan == null ? "" : clan.Id + "|" + clan.KingdomId + "|" + clan.LeaderHeroId + "|"
                + string.Join(",", C.State.Settlements.Where(s => s.Type != SettlementType.Hideout && s.OwnerClanId == clanId).Select(s => s.Id).OrderBy(id => id));
        }

        /// <summary>
        /// Joins every field the confirmation shows, with the holdings sorted. Comparing a stored
        /// quote with a fresh one therefore catches any change in cost, sponsor, kingdoms, relation
        /// threshold or war effects. A null quote gives "".
        /// </summary>
        internal string ClanRecruitmentSnapshot(ClanRecruitmentQuote quote)
        {
            return quote == null ? "" : string.Join("|", new[] { quote.ClanId, quote.LeaderHeroId, quote.SponsorClanId, quote.FromKingdomId, quote.ToKingdomId, quote.GoldCost.ToString(), quote.InfluenceCost.ToString(), quote.RequiredRelation.ToString(), quote.StartsWar.ToString(), quote.EndsWar.ToString(), string.Join(",", quote.HoldingIds.OrderBy(id => id)) });
        }

        internal void DrawClanAllegianceAction(Rect r, Clan clan)
        {
            // The empty check keeps a kingdomless player from being offered Expel against clans
            // whose kingdom id is equally empty.
            if (!string.IsNullOrEmpty(C.State.PlayerClan.KingdomId) && clan.KingdomId == C.State.PlayerClan.KingdomId)
            {
                var reason = C.ProposeClanExpulsionReason(clan.Id);
                // The button is enabled only when the reason is empty; otherwise the reason
                // becomes its tooltip.
                if (Ui.IconButton(r, UiIcon.Retreat, "Expel", reason.Length > 0 ? reason : "Look over an expulsion vote. The clan keeps its holdings, and if it has land it goes to war with you.", reason.Length == 0, false))
                {
                    Ui.BeginCouncilAction(CampaignUi.CouncilAction.Expel, clan.Id);
                    // The snapshot and cost are captured at the click, so the confirmation can
                    // detect later changes and shows the cost as it was then.
                    Ui._clanAllegianceReview = ClanAllegianceSnapshot(clan.Id);
                    Ui._councilReviewInfluence = C.PlayerProposalCost();
                }
                // Returning here keeps the recruit button from also being drawn for a clan of the
                // player's own kingdom.
                return;
            }
            // The quote is recomputed every frame, so the button's cost and enabled state follow
            // the current campaign state.
            var quote = C.QuoteClanRecruitment(clan.Id);
            if (Ui.IconButton(r, UiIcon.Recruit, "Recruit", quote.Reason.Length > 0 ? quote.Reason : "Review recruitment for " + quote.GoldCost.ToString("N0") + " denars and " + quote.InfluenceCost + " influence. The clan brings its holdings.", quote.Reason.Length == 0, false))
            {
                Ui.BeginCouncilAction(CampaignUi.CouncilAction.Recruit, clan.Id);
                // This exact quote object is later handed to RecruitClan, so the confirmed terms
                // are the reviewed terms.
                Ui._clanRecruitmentReview = quote;
            }
        }

        /// <summary>
        /// Uses the same non-hideout ownership filter as the snapshot and sorts by display name; an
        /// empty result reads "No holdings".
        /// </summary>
        internal string ClanHoldingsNames(string clanId)
        {
            var holdings = C.State.Settlements.Where(s => s.Type != SettlementType.Hideout && s.OwnerClanId == clanId).OrderBy(s => s.Name).ToList();
            return holdings.Count == 0 ? "No holdings" : string.Join(", ", holdings.Select(s => s.Name));
        }

        /// <summary>
        /// A clan with any non-hideout holding is shown going to war, and a landless one only going
        /// independent.
        /// </summary>
        internal void DrawClanExpulsionConsequence(Rect r, float y, string clanId)
        {
            var hasHoldings = C.State.Settlements.Any(s => s.Type != SettlementType.Hideout && s.OwnerClanId == clanId);
            Ui.RealmConfirmationFact(r, y, hasHoldings ? UiIcon.War : UiIcon.Flag, hasHoldings ? "Retains all holdings · war with your kingdom" : "Becomes independent · keeps its assets", "If passed: " + ClanHoldingsNames(clanId) + ". It keeps its troops, treasury, enterprises, garrisons, prisoners and governors, but loses its kingdom influence. " + (hasHoldings ? "All clans in your kingdom enter war with it. " : "No war is declared for this landless clan. ") + "Ruler–target relation −30; other vassals' relation with the ruler −5. The clan can't switch sides again for seven days.");
        }

        /// <summary>
        /// The blocker is rebuilt every frame, and later checks overwrite earlier ones. The
        /// precedence is: allegiance change, then a stale offer or snapshot, then the campaign's
        /// own reason.
        /// </summary>
        internal void DrawClanAllegianceConfirmation(Rect r)
        {
            var recruit = _councilAction == CampaignUi.CouncilAction.Recruit;
            var clan = C.State.Clans.Get(_councilReviewTarget)?.Name ?? "Unavailable clan";
            var title = (recruit ? "Recruit " : "Propose expulsion of ") + clan;
            Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), recruit ? UiIcon.Recruit : UiIcon.Retreat, Ui.Brass);
            GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), new GUIContent(CampaignUi.Trim(title, 82), title), _heading);
            string blocker;
            if (recruit)
            {
                var expected = _clanRecruitmentReview;
                var current = C.QuoteClanRecruitment(_councilReviewTarget);
                blocker = current.Reason;
                // A missing stored quote counts as a changed offer, so the button can't be
                // confirmed without a reviewed quote.
                if (expected == null || ClanRecruitmentSnapshot(expected) != ClanRecruitmentSnapshot(current)) blocker = "The offer changed. Go back and check the new terms.";
                // The facts come from the stored quote, not the current one, because the player
                // confirms what was reviewed. Only the relation line also shows the current value.
                if (expected != null)
                {
                    Ui.RealmConfirmationFact(r, 48, UiIcon.Gold, expected.GoldCost.ToString("N0") + " denars · " + expected.InfluenceCost + " influence", "Paid straight from your treasury to the clan. Your influence is spent, and theirs from the old kingdom is lost.");
                    var fromKingdom = C.State.Kingdoms.Get(expected.FromKingdomId)?.Name ?? "Independent";
                    var toKingdom = C.State.Kingdoms.Get(expected.ToKingdomId)?.Name ?? "Unavailable kingdom";
                    Ui.RealmConfirmationFact(r, 88, UiIcon.Flag, fromKingdom + " → " + toKingdom, clan + " joins as a permanent member clan. Leader: " + (C.State.Heroes.Get(expected.LeaderHeroId)?.Name ?? "Unavailable leader") + ". Relation with your clan rises by up to 10." + (string.IsNullOrEmpty(expected.FromKingdomId) ? "" : " Relation with its former ruler falls by up to 20."));
                    var holdingNames = expected.HoldingIds.Count == 0 ? "No holdings" : string.Join(", ", expected.HoldingIds.Select(id => C.State.Settlements.Get(id)?.Name ?? id));
                    Ui.RealmConfirmationFact(r, 128, UiIcon.Castle, "Brings: " + holdingNames, holdingNames + ". Its holdings stay its own; you get no fiefs.");
                    // "Already at war" applies only when the clan comes from a kingdom; an
                    // independent clan never has a continuing war.
                    var alreadyAtWar = !string.IsNullOrEmpty(expected.FromKingdomId) && C.State.AtWar(expected.FromKingdomId, expected.ToKingdomId);
                    // The choice order is StartsWar, EndsWar, then alreadyAtWar, then no war. For
                    // example, with both flags false and the old kingdom at war, the text reads
                    // "War with X continues" with the War icon.
                    Ui.RealmConfirmationFact(r, 168, expected.StartsWar || alreadyAtWar ? UiIcon.War : UiIcon.Agreement, expected.StartsWar ? "War with " + fromKingdom : expected.EndsWar ? "Ends this clan's war with your kingdom" : alreadyAtWar ? "War with " + fromKingdom + " continues" : "No new war", expected.StartsWar ? "The clan keeps its lands. Your whole kingdom goes to war with its old one." : expected.EndsWar ? "Makes peace between this clan and everyone in your kingdom. It keeps any prisoners it holds." : alreadyAtWar ? "The war with its old kingdom goes on, but now the clan fights for you." : "Recruitment does not declare a new war.");
                    Ui.RealmConfirmationFact(r, 208, UiIcon.Party, "Assets retained · prior influence forfeited · 7-day allegiance lock", "The clan keeps its troops, treasury, fiefs, garrisons, dungeons, governors, projects and businesses. Its old influence is lost. Relation needed: " + expected.RequiredRelation + "; current: " + current.Relation + ".");
                }
            }
            else
            {
                blocker = C.ProposeClanExpulsionReason(_councilReviewTarget);
                // A snapshot mismatch replaces the campaign's reason, so a stale review is
                // reported even if the expulsion would still be allowed.
                if (ClanAllegianceSnapshot(_councilReviewTarget) != _clanAllegianceReview) blocker = "The clan's allegiance or holdings changed. Go back and check again.";
                // Shows the influence captured when the review opened, not a recomputed cost.
                Ui.RealmConfirmationFact(r, 48, UiIcon.Diplomacy, _councilReviewInfluence + " influence · 48-hour council vote", "The fee is paid now and not refunded. You still vote separately, and the clan gets a vote too. It will vote against.");
                Ui.RealmConfirmationFact(r, 88, UiIcon.Castle, "Keeps: " + ClanHoldingsNames(_councilReviewTarget), "The expelled clan keeps everything. You get no land, troops or money.");
                DrawClanExpulsionConsequence(r, 128, _councilReviewTarget);
                Ui.RealmConfirmationFact(r, 168, UiIcon.Diplomacy, "−30 relation with target · −5 with other vassals", "These penalties hit the ruling clan only if the expulsion passes.");
                Ui.RealmConfirmationFact(r, 208, UiIcon.Clock, "Prior influence forfeited · 7-day allegiance lock", "If expelled, the clan goes independent, keeps its assets and prisoners, and can't switch sides for seven days.");
            }
            // This check covers both actions and comes last, so it overrides every other blocker.
            if (_councilReviewPlayer != C.State.PlayerClanId || _councilReviewKingdom != C.State.PlayerClan.KingdomId) blocker = "Your allegiance changed. Go back and check again.";
            // The fact rows sit every 40 pixels from 48 to 208, and the warning sits below them at
            // 254.
            if (blocker.Length > 0) Ui.RealmConfirmationFact(r, 254, UiIcon.Warning, blocker, blocker);
            // Going back clears the review without calling the campaign.
            if (Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Change nothing. [Escape]")) { Ui.ClearCouncilAction(); return; }
            if (Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42), recruit ? UiIcon.Recruit : UiIcon.Military, recruit ? "Recruit clan" : "Submit proposal", blocker.Length > 0 ? blocker : "Confirm the displayed terms.", blocker.Length == 0))
            {
                // Recruitment passes the stored quote, so the campaign acts on the reviewed terms.
                var outcome = recruit ? C.RecruitClan(_councilReviewTarget, _clanRecruitmentReview) : C.ProposeClanExpulsion(_councilReviewTarget);
                Ui.CommandFeedback(outcome);
                // On failure the review stays open beside the feedback. On success it is cleared
                // and the scroll reset, and after an expulsion the council returns to tab 0.
                if (outcome.Ok) { Ui.ClearCouncilAction(); Ui._councilScroll = Vector2.zero; if (!recruit) Ui._councilTab = 0; }
            }
        }
    }
}
