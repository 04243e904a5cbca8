/*
 * Two IMGUI panels for the campaign screens, each keeping a CampaignUi host and reaching the
 * Campaign through it. The skills panel draws every attribute with its skills and focus pips, and
 * turns its buttons into campaign commands whose results go to the host's feedback. Retraining
 * works in two steps, and the quote between them lives in the host's _heroRetrainingReview field,
 * which Clear and Dismiss also reset. The barter panel draws both sides' stock from the session
 * and evaluates the deal again on every draw. It sends count changes, balancing and the offer as
 * commands, and closes the barter when the player leaves or an offer succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The characters window's skills tab: skills grouped by attribute with their focus, a focus
    /// button per skill, and the retraining offer that takes focus and perks back for a fee.
    /// </summary>
    internal sealed class CharacterDevelopmentPanel
    {
        readonly CampaignUi Ui;
        internal CharacterDevelopmentPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        /// <summary>
        /// Pixel sizes shared by the layout in DrawCharacterSkills and the height reported by
        /// CharacterSkillsHeight, so a change to one must suit the other.
        /// </summary>
        const float Row = 34f, Heading = 36f, RetrainHeight = 120f;

        internal void ClearHeroRetrainingReview() => Ui._heroRetrainingReview = null;

        /// <summary>Escape closes an open retraining review first; true when it did.</summary>
        internal bool DismissHeroRetrainingReview()
        {
            if (Ui._heroRetrainingReview == null) return false;
            ClearHeroRetrainingReview();
            return true;
        }

        /// <summary>
        /// Matches the draw layout: one heading per attribute, one row per skill, the retraining
        /// box and a margin. With 3 attributes and 12 skills it gives 3*36 + 12*34 + 120 + 24 =
        /// 660, and during recruitment that height still includes the hidden retraining box.
        /// </summary>
        internal float CharacterSkillsHeight() => Skills.Attributes.Count * Heading + Skills.All.Count * Row + RetrainHeight + 24f;

        internal void DrawCharacterSkills(Hero hero, float contentWidth, bool recruitment)
        {
            if (hero == null) return;
            float y = 0f;
            foreach (AttributeDef attribute in Skills.Attributes)
            {
                // An attribute missing from the hero's table is shown as zero points.
                int points = hero.Attributes.TryGetValue(attribute.Id, out int a) ? a : 0;
                Ui.SectionLabel(new Rect(0f, y + 6f, contentWidth, 24f), attribute.Name.ToUpperInvariant() + " · " + points);
                // An empty reason means the raise is allowed, and only then is the button enabled.
                // Otherwise the reason doubles as the tooltip.
                string raise = recruitment ? "Recruit this companion first." : C.HeroAttributeChoiceReason(hero.Id, attribute.Id);
                if (Ui.IconButton(new Rect(contentWidth - 100f, y + 2f, 96f, Row - 4f), UiIcon.Plus, "Raise", raise.Length > 0 ? raise : "Spend an attribute point: " + attribute.Name + " rises by one.", raise.Length == 0))
                    Ui.CommandFeedback(C.InvestHeroAttribute(hero.Id, attribute.Id));
                y += Heading;
                foreach (SkillDef skill in Skills.Of(attribute.Id))
                {
                    int level = hero.Skill(skill.Id), focus = C.HeroSkillFocus(hero, skill.Id);
                    Ui.IconValue(new Rect(0f, y, 260f, Row - 4f), CampaignUi.CharacterSkillIcon(skill.Id), skill.Name + "  " + level,
                        skill.Description + "\n" + CampaignUi.CharacterSkillEffect(skill.Id));
                    // The bar scales the level against 300, so level 150 fills half of it.
                    Ui.ProgressBar(new Rect(270f, y + 11f, contentWidth - 460f, 8f), level / 300f);
                    // Draws five pips, with the first `focus` of them in brass: focus 2 gives two
                    // brass pips and three dim ones.
                    for (int i = 0; i < 5; i++)
                        Ui.Fill(new Rect(contentWidth - 180f + i * 14f, y + 9f, 10f, 10f), i < focus ? Ui.Brass : new Color(0f, 0f, 0f, 0.25f));
                    string why = recruitment ? "Recruit this companion first." : C.HeroFocusChoiceReason(hero.Id, skill.Id);
                    if (Ui.IconButton(new Rect(contentWidth - 100f, y, 96f, Row - 4f), UiIcon.Plus, "Focus", why.Length > 0 ? why : "Spend a focus point: " + skill.Name + " learns faster.", why.Length == 0))
                        Ui.CommandFeedback(C.InvestHeroFocus(hero.Id, skill.Id));
                    y += Row;
                }
            }
            // The 12-pixel gap plus the box's RetrainHeight - 12 adds up to the RetrainHeight
            // counted in CharacterSkillsHeight.
            if (!recruitment) DrawHeroRetraining(hero, contentWidth, y + 12f, recruitment);
        }

        /// <summary>The retraining offer: first a quote to review, then the paid reset.</summary>
        internal void DrawHeroRetraining(Hero hero, float contentWidth, float y, bool recruitment)
        {
            if (hero == null || recruitment) return;
            var r = new Rect(0f, y, contentWidth, RetrainHeight - 12f);
            Ui.Surface(r);
            HeroRetrainingQuote review = Ui._heroRetrainingReview;
            // A stored quote for a different hero counts as no quote, so switching heroes shows
            // the offer again instead of a stale cost.
            if (review == null || review.HeroId != hero.Id)
            {
                GUI.Label(new Rect(r.x + 12f, r.y + 10f, r.width - 220f, r.height - 20f), "Retraining takes back every focus point and perk, to spend again. It is done in a friendly town.", Ui._small);
                if (Ui.IconButton(new Rect(r.xMax - 200f, r.y + 10f, 188f, 40f), UiIcon.Book, "Retrain…", "See what retraining " + hero.Name + " costs."))
                    Ui._heroRetrainingReview = C.QuoteHeroRetraining(hero.Id);
                return;
            }
            GUI.Label(new Rect(r.x + 12f, r.y + 10f, r.width - 24f, 40f), review.Allowed
                ? "Retrain " + hero.Name + " for " + review.Cost.ToString("N0") + " denars?" : review.Reason, Ui._label);
            // Returns at once so that no Pay button is drawn for a quote that was just cleared.
            if (Ui.IconButton(new Rect(r.x + 12f, r.yMax - 50f, 160f, 40f), UiIcon.Close, "Cancel", "Keep things as they are.")) { ClearHeroRetrainingReview(); return; }
            // Pay is enabled only when the quote allows it, and the tooltip shows the refusal
            // reason otherwise.
            if (Ui.IconButton(new Rect(r.xMax - 212f, r.yMax - 50f, 200f, 40f), UiIcon.Gold, "Pay " + review.Cost.ToString("N0"), review.Allowed ? "Take back focus and perks." : review.Reason, review.Allowed, true))
            {
                // Passes back the quote's ExpectedRevision with the hero id. The quote is then
                // cleared whatever the result, so any further attempt needs a new quote.
                CommandResult result = C.RetrainHero(hero.Id, review.ExpectedRevision);
                Ui.CommandFeedback(result);
                ClearHeroRetrainingReview();
            }
        }
    }

    /// <summary>
    /// A barter inside a conversation: what each side can put in, what is on the table, and the
    /// other side's verdict; a deal made, or leaving it, ends the barter.
    /// </summary>
    internal sealed class BarterPanel
    {
        readonly CampaignUi Ui;
        internal BarterPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        /// <summary>
        /// Scroll positions for the two columns, kept in fields because IMGUI redraws the panel
        /// every frame.
        /// </summary>
        Vector2 _mine, _theirs;

        internal void Draw(Rect r, Conversation talk)
        {
            BarterSession s = talk?.Barter;
            if (s == null || C == null) return;
            Ui.Document(r, PaperKind.Ledger);
            Ui.PanelHeading(r, "Barter", s.Counterparty, s.Deal);
            // Two equal columns: a 24-pixel left margin, a 24-pixel gap and a 24-pixel right
            // margin make up the 72 taken off the width.
            float half = (r.width - 72f) / 2f;
            DrawSide(new Rect(r.x + 24f, r.y + 130f, half, r.height - 230f), s, true, ref _mine);
            DrawSide(new Rect(r.x + 48f + half, r.y + 130f, half, r.height - 230f), s, false, ref _theirs);
            // Evaluated on every draw, so the verdict, the tooltips and the Offer button follow
            // each change to the table.
            BarterEvaluation verdict = C.EvaluateBarter(s);
            Color tone = verdict.Acceptable ? Ui.Ink : Ui.Loss;
            Ui.IconValue(new Rect(r.x + 24f, r.yMax - 92f, r.width - 48f, 28f), verdict.Acceptable ? UiIcon.Agreement : UiIcon.Warning,
                verdict.Acceptable ? "They would take this." : verdict.Why + (verdict.Shortfall > 0 ? " (" + verdict.Shortfall.ToString("N0") + " short)" : ""), null, tone);
            // Returns so that nothing else is drawn for a barter that has just closed.
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 56f, 160f, 44f), UiIcon.Close, "Leave it", "End the barter.")) { C.CloseBarter(talk); return; }
            if (Ui.IconButton(new Rect(r.center.x - 90f, r.yMax - 56f, 180f, 44f), UiIcon.Trade, "Balance", "Add what it takes to make the deal fair."))
                Ui.CommandFeedback(C.BalanceBarter(s));
            if (Ui.IconButton(new Rect(r.xMax - 204f, r.yMax - 56f, 180f, 44f), UiIcon.Check, "Offer", verdict.Acceptable ? "Make the deal." : verdict.Why, verdict.Acceptable, true))
            {
                CommandResult result = C.OfferBarter(s);
                Ui.CommandFeedback(result);
                // A failed offer leaves the barter open so the player can adjust it.
                if (result.Ok) C.CloseBarter(talk);
            }
        }

        void DrawSide(Rect r, BarterSession s, bool player, ref Vector2 scroll)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 22f), player ? "YOURS" : "THEIRS");
            List<BarterItem> stock = C.BarterStock(s, player);
            var view = new Rect(r.x, r.y + 28f, r.width, r.height - 28f);
            // Content height is at least the view's height and grows by 36 per row. The 16 pixels
            // taken off the width leave room for the vertical scrollbar.
            scroll = GUI.BeginScrollView(view, scroll, new Rect(0f, 0f, view.width - 16f, Math.Max(view.height, stock.Count * 36f)));
            for (int i = 0; i < stock.Count; i++)
            {
                BarterItem item = stock[i];
                // The table entry is matched on kind, id and side, and if none matches the count
                // is zero.
                BarterItem onTable = s.Offer.FirstOrDefault(o => o.Kind == item.Kind && o.Id == item.Id && o.FromPlayer == player);
                // Gold moves in tenths of the amount available, but never less than 1: a maximum
                // of 250 steps by 25 and a maximum of 5 steps by 1. Other items always move one at
                // a time.
                int count = onTable?.Count ?? 0, step = item.Kind == BarterItemKind.Gold ? Math.Max(1, item.Max / 10) : 1;
                float y = i * 36f;
                // The available amount is shown only when there is more than one.
                GUI.Label(new Rect(0f, y, view.width - 200f, 32f), item.Name + (item.Max > 1 ? " (" + item.Max.ToString("N0") + ")" : ""), Ui._label);
                GUI.Label(new Rect(view.width - 196f, y, 70f, 32f), count.ToString("N0"), Ui._value);
                // Both buttons clamp the new count to 0..Max. Each is enabled only while there is
                // room to move in its direction.
                if (Ui.Button(new Rect(view.width - 120f, y, 48f, 32f), "−", count > 0)) Ui.NotifyCommand(C.SetBarterCount(s, item.Kind, item.Id, player, Math.Max(0, count - step)));
                if (Ui.Button(new Rect(view.width - 68f, y, 48f, 32f), "+", count < item.Max)) Ui.NotifyCommand(C.SetBarterCount(s, item.Kind, item.Id, player, Math.Min(item.Max, count + step)));
            }
            GUI.EndScrollView();
        }
    }
}
