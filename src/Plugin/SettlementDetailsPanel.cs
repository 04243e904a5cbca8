/*
 * Draws the pages of the settlement screen with Unity IMGUI on every frame. It reads settlement
 * and party state from the host UI's campaign, turns each button press into a campaign command and
 * hands the result back to the host as feedback. Each page opens a scroll view whose content
 * height is worked out first from the same row and card sizes the drawing uses afterwards, so the
 * two must change together. Most actions first ask the campaign for a reason string: an empty one
 * means the action is allowed; otherwise the text replaces the tooltip, and its emptiness is the
 * flag passed to the button. Owner-only values are shown only while the management record's owner
 * clan matches the settlement's current owner.
 */
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Math = System.Math;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The detail panel for a settlement the player has entered: its recruits,
    /// trade and business doors, the markets, the local notable and their
    /// quests, and, where the player owns it, the treasury and the place's own
    /// troops.
    /// </summary>
    internal sealed class SettlementDetailsPanel
    {
        /// <summary>
        /// Host UI that holds the campaign, the scroll positions, the styles and the drawing
        /// helpers. The panel keeps no state of its own between frames.
        /// </summary>
        private readonly CampaignUi Ui;

        internal SettlementDetailsPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// Shorthand for the host's campaign. It is read on every access, so the panel always works
        /// on whatever campaign the host currently holds.
        /// </summary>
        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;

        /// <summary>
        /// Text styles are taken from the host rather than built here, so every page shares the
        /// host's look.
        /// </summary>
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _muted => Ui._muted;
        private GUIStyle _small => Ui._small;
        private GUIStyle _title => Ui._title;

                /// <summary>
                /// Draws the recruiting page: a two-column grid of volunteer cards, then the tavern
                /// row for towns, then trade and food rows for anything but a castle, then
                /// prisoners, then garrison transfers. The garrison section appears here only when
                /// the player owns the place but cannot manage it, because the management page
                /// draws its own.
                /// </summary>
                internal void DrawSettlementRecruitment(Rect r, Settlement s, Party party, bool owned, bool canManage)
        {
            float width = r.width - 24;
            // Two cards per 88-unit row, rounded up, with at least one row kept for the
            // empty-state label. For example, 5 recruits give (5+1)/2 = 3 rows, which is 264
            // units.
            float recruitmentHeight = Math.Max(1, (s.Recruits.Count + 1) / 2) * 88;
            // The prisoner row is needed if the party holds any captive troops or heroes, or if
            // the settlement has a dungeon at all, even an empty one.
            bool hasPrisoners = party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count > 0 || C.PrisonerDungeon() != null;
            // Unit types from the party and the garrison are merged without duplicates, so a type
            // held in both places still gets only one 60-unit row.
            var localGarrisonTypes = party.Troops.Stacks.Select(st => st.UnitId).Concat(s.Garrison.Stacks.Select(st => st.UnitId)).Distinct().ToList();
            // Each term matches a section drawn below: 82 for the tavern (a 70-unit surface plus a
            // gap), 116 for the trade buttons and food row (52 + 64), 66 for prisoners, and 44
            // plus one 60-unit row per unit type for the garrison.
            float height = recruitmentHeight + 14 + (s.Type == SettlementType.Town ? 82 : 0)
                + (s.Type == SettlementType.Castle ? 0 : 116) + (hasPrisoners ? 66 : 0) + (owned && !canManage ? 44 + Math.Max(1, localGarrisonTypes.Count) * 60 : 0);
            // The content height never drops below the visible rect, so short pages still fill the
            // view.
            Ui._settlementScroll = GUI.BeginScrollView(r, Ui._settlementScroll, new Rect(0, 0, width, Math.Max(r.height, height)));

            if (s.Recruits.Count == 0) GUI.Label(new Rect(16, 16, width - 32, 32), "No volunteers available", _muted);
            // The cards are drawn from a list copy, but the position i is what gets passed to
            // RecruitmentReason and Recruit. The order of s.Recruits is therefore what ties a card
            // to the slot that is hired.
            var recruits = s.Recruits.ToList();
            NotableState trainer = C.SettlementNotable(s.Id);
            for (int i = 0; i < recruits.Count; i++)
            {
                RecruitSlot slot = recruits[i];
                // A slot that is not available has no definition, so the card shows a clock, "No
                // volunteer" and "Recovering" in place of the price and wage.
                var def = slot.Available ? C.UnitDef(slot.UnitId) : null;
                // The column comes from i % 2 and the row from i / 2. For example, card 3 sits at
                // x 520, y 88.
                var rect = new Rect(i % 2 * 520, i / 2 * 88, 508, 78);
                Ui.Surface(rect, false);
                string blocked = C.RecruitmentReason(i);
                Ui.Icon(new Rect(rect.x + 14, rect.y + 13, 28, 28), def == null ? UiIcon.Clock : Ui.UnitIcon(slot.UnitId), Ui.Brass);
                GUI.Label(new Rect(rect.x + 52, rect.y + 10, 284, 26), def?.Name ?? "No volunteer", _heading);
                if (def != null)
                {
                    Ui.IconValue(new Rect(rect.x + 52, rect.y + 43, 88, 24), UiIcon.Gold, C.RecruitPrice(C.State.PlayerParty, def).ToString(), "Recruitment cost in denars");
                    Ui.IconValue(new Rect(rect.x + 152, rect.y + 43, 90, 24), UiIcon.Clock, def.DailyWage + "/d", "Daily wage in denars");
                }
                else GUI.Label(new Rect(rect.x + 52, rect.y + 43, 180, 24), "Recovering", _small);
                // The relation value is shown in brass when the campaign gives no relation reason
                // for this slot, and muted otherwise. The tooltip says that ownership makes
                // relation irrelevant.
                bool relationMet = C.RecruitSlotRelationReason(s, slot, C.State.PlayerClanId).Length == 0;
                Ui.IconValue(new Rect(rect.x + 252, rect.y + 43, 92, 24), UiIcon.Diplomacy, slot.RequiredRelation.ToString(),
                    owned ? "You own the place, so relation doesn't matter." : $"Requires {slot.RequiredRelation} relation with {trainer?.Name ?? "the local notable"}.", relationMet ? Ui.Brass : Ui.Muted);
                UiIcon icon = blocked.Length == 0 ? UiIcon.Plus : UiIcon.Stop;
                // When hiring is allowed, the tooltip repeats the price at the same call as the
                // cost shown on the card. When it is blocked, the campaign's reason is shown
                // instead.
                if (Ui.IconButton(new Rect(rect.x + 356, rect.y + 18, 138, 40), icon, "Hire",
                    blocked.Length == 0 ? $"Hire {def?.Name} for {C.RecruitPrice(C.State.PlayerParty, def)} denars." : blocked, blocked.Length == 0, false)) Ui.CommandFeedback(C.Recruit(i));
            }
            // Sections below the grid start 14 units under it, the same offset used in the height
            // sum.
            float y = recruitmentHeight + 14;

            if (s.Type == SettlementType.Town)
            {
                Ui.Surface(new Rect(0, y, width, 70), false);
                Ui.Icon(new Rect(16, y + 20, 30, 30), UiIcon.Hero, Ui.Brass);
                GUI.Label(new Rect(60, y + 10, 220, 26), "Tavern", _heading);
                // Only the count of available companions is shown here. The Companions button
                // opens the character screen, where they can actually be met.
                Ui.IconValue(new Rect(60, y + 40, 234, 24), UiIcon.Recruit, C.AvailableCompanions().Count().ToString(), "Companions available to hire here");
                int used = C.CompanionCount(), limit = C.CompanionLimit();
                Ui.IconValue(new Rect(334, y + 23, 210, 26), UiIcon.Hero, $"{used} / {limit}", "Companion places used / limit. Captives still take one.");
                if (Ui.IconButton(new Rect(556, y + 14, 160, 42), UiIcon.Scout, "Scouts",
                    "Hire a scout to look over a foreign town or castle, and read their reports.")) Ui.ScoutsPanel.Open("");
                if (Ui.IconButton(new Rect(730, y + 14, 284, 42), UiIcon.Hero, "Companions", "Meet local companions and manage your heroes.")) Ui.OpenCharacters(true);
                y += 82;
            }
            // Castles have no market, so the trade doors and food figures are skipped for them.
            // Towns and every other type get both.
            if (s.Type != SettlementType.Castle)
            {
                // Trade, Workshops and Contracts open economy tabs 0, 1 and 2. The locals page
                // reuses tab 2 for its Contracts button.
                if (Ui.IconButton(new Rect(0, y, 330, 40), UiIcon.Trade, "Trade", "Buy and sell goods, or manage cargo.")) Ui.OpenEconomy(0);
                if (Ui.IconButton(new Rect(344, y, 330, 40), UiIcon.Engineering, "Workshops", "Your businesses and their capital.")) Ui.OpenEconomy(1);
                if (Ui.IconButton(new Rect(688, y, 340, 40), UiIcon.Chronicle, "Contracts", "Local work and your contracts.")) Ui.OpenEconomy(2);
                y += 52;
                Ui.Surface(new Rect(0, y, width, 52), false);
                // Market food is shown as a whole number and party food with one decimal. Each
                // tooltip carries the campaign's breakdown of that figure.
                Ui.IconValue(new Rect(16, y + 12, 330, 28), UiIcon.Food, C.SettlementFood(s).ToString("0"),
                    $"Food in this market: {C.SettlementFoodBreakdown(s)}. It is all the food {s.Name} has: its people eat it every day. Buy food goods in Trade.");
                Ui.IconValue(new Rect(360, y + 12, 330, 28), UiIcon.Quartermaster, C.FoodSupply(party).ToString("0.#"),
                    $"Food carried by your party: {C.FoodSupplyBreakdown(party)}");
                y += 64;
            }

            // The row is offset by the same 66 units that the height sum reserved when
            // hasPrisoners is true.
            if (hasPrisoners) { DrawSettlementPrisonerServices(y, party, s); y += 66; }
            if (owned && !canManage) DrawSettlementGarrison(y, width, party, s);
            GUI.EndScrollView();
        }

                /// <summary>
                /// Draws one 66-unit row: the party's captive count, the dungeon count when there
                /// is one, ransom in towns only, and a button to the prisoner screen that is always
                /// shown.
                /// </summary>
                internal void DrawSettlementPrisonerServices(float y, Party party, Settlement s)
        {
            // Captive heroes are added to captive troops, so the number is the total of all bodies
            // held.
            Ui.IconValue(new Rect(16, y + 8, 220, 30), UiIcon.Prisoners, (party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count).ToString(), "Travelling prisoners");
            Settlement dungeon = C.PrisonerDungeon();
            if (dungeon != null) Ui.IconValue(new Rect(266, y + 8, 250, 30), UiIcon.Castle, (dungeon.Prisoners.TotalTroops + dungeon.Prisoners.Heroes.Count).ToString(), "Prisoners in this settlement's dungeon");
            if (s.Type == SettlementType.Town)
            {
                // Ransom is the only prisoner action taken directly from this row. Its reason
                // string disables the button and replaces the usual tooltip.
                string ransomReason = C.PrisonerRansomReason();
                if (Ui.IconButton(new Rect(548, y, 170, 42), UiIcon.Gold, "Ransom all", ransomReason.Length > 0 ? ransomReason : "Sell your prisoners for denars.", ransomReason.Length == 0)) Ui.CommandFeedback(C.SellPrisoners());
            }
            if (Ui.IconButton(new Rect(730, y, 284, 42), UiIcon.Prisoners, "Prisoners", "Recruit, release or transfer prisoners.")) Ui.OpenPrisoners();
        }

                /// <summary>
                /// Draws the locals page: the notable's card and relation, the three recruit-access
                /// tiers, the buttons for asking about work, a village or culture strip, and
                /// finally any quests waiting on a decision here.
                /// </summary>
                internal void DrawSettlementLocals(Rect r, Settlement s)
        {
            float width = r.width - 24;
            var localQuests = C.QuestsWithDecisionHere();
            // The quest list starts below the strip: a village's recovery panel ends at 446 (356 +
            // 90), so quests start at 458; the culture strip ends at 402, so they start at 414.
            float quests = s.Type == SettlementType.Village ? 458 : 414;
            // With quests, the content runs to the header's 28 units plus 52 per quest. For
            // example, a town with 2 quests needs 414 + 28 + 104 = 546. Without quests it stops at
            // the strip's end plus a margin.
            Ui._settlementLocalScroll = GUI.BeginScrollView(r, Ui._settlementLocalScroll, new Rect(0, 0, width, Math.Max(r.height, localQuests.Count > 0 ? quests + 28 + localQuests.Count * 52 : s.Type == SettlementType.Village ? 458 : 404)));
            var notable = C.SettlementNotable(s.Id);
            if (notable == null) GUI.Label(new Rect(16, 16, width - 32, 36), "No local notable", _muted);
            else
            {
                int relation = C.NotableRelationFor(C.State.PlayerClanId, notable);
                Ui.Surface(new Rect(0, 0, width, 124), false);
                Ui.Icon(new Rect(20, 26, 52, 52), UiIcon.Diplomacy, Ui.Brass);
                Ui.EncyclopediaName(new Rect(94, 18, 520, 32), notable.Name, _title, notable.Id);
                GUI.Label(new Rect(96, 61, 520, 26), notable.Occupation + (string.IsNullOrEmpty(notable.CultureId) ? "" : ", " + C.CultureName(notable.CultureId)), _small);
                // The format gives a signed value for gains and losses, such as +5 or -3, and a
                // bare 0.
                Ui.IconValue(new Rect(728, 23, 268, 30), UiIcon.Diplomacy, relation.ToString("+0;-0;0"), "Your relation with this notable. +5 for a finished contract, −2 for one dropped or expired. Nothing lost if it falls through on its own.");
                // The bar is the relation divided by 20, so a relation of 10 fills half of it and
                // 20 fills it completely.
                var bar = new Rect(730, 70, 264, 6); Ui.ProgressBar(bar, relation / 20f);
                Ui.Hint(new Rect(722, 60, 280, 42), "More recruits at 0, 10 and 20 relation. The bar runs to 20.");
                Ui.SectionLabel(new Rect(0, 144, width, 24), "RECRUIT ACCESS");
                var relationSteps = new[] { 0, 10, 20 };
                for (int i = 0; i < relationSteps.Length; i++)
                {
                    int relationStep = relationSteps[i];
                    // Only slots that this notable provides at exactly this threshold are counted.
                    // Slots from other providers, or at other thresholds, appear in no tier card.
                    int slots = s.Recruits.Count(slot => slot.ProviderId == notable.Id && slot.RequiredRelation == relationStep);
                    bool owned = s.OwnerClanId == C.State.PlayerClanId;
                    // Owning the settlement unlocks every tier, whatever the relation. Otherwise a
                    // tier opens once the relation reaches its step, so a relation of 12 opens 0
                    // and 10 but not 20.
                    bool unlocked = owned || relation >= relationStep;
                    // Tier cards are 332 wide on a 348 pitch, giving three side by side.
                    float x = i * 348; Ui.Surface(new Rect(x, 178, 332, 94), false);
                    Ui.IconValue(new Rect(x + 16, 193, 130, 28), UiIcon.Diplomacy, relationStep.ToString(), "Required relation", unlocked ? Ui.Brass : Ui.Muted);
                    Ui.Icon(new Rect(x + 284, 195, 24, 24), unlocked ? UiIcon.Check : UiIcon.Stop, unlocked ? Ui.Brass : Ui.Muted,
                        owned ? "You own the place, so relation doesn't matter." : unlocked ? "Relation requirement met" : "Do work for this notable to unlock these.");
                    Ui.IconValue(new Rect(x + 16, 233, 276, 26), UiIcon.Recruit, slots + (slots == 1 ? " slot" : " slots"), "Recruits at this relation");
                }
                if (Ui.IconButton(new Rect(0, 298, 330, 44), UiIcon.Chronicle, "Contracts", "Local work and your contracts.")) Ui.OpenEconomy(2);
                // The notable's own id is the quest giver here, so asking about troubles is
                // checked and answered per notable.
                DrawAskForWork(new Rect(344, 298, 330, 44), notable.Id, "Ask about their troubles", $"{notable.Name} may have a problem you could help with: each has two or three ways to go about it.");
            }
            // The tavern stranger uses "tavern:" plus the settlement id as its giver id, which
            // keeps it separate from any notable and from other towns. It is drawn even when there
            // is no notable.
            if (s.Type == SettlementType.Town)
                DrawAskForWork(new Rect(688, 298, 340, 44), "tavern:" + s.Id, "A stranger in the tavern", "Someone in the tavern has a story to tell, and a task that comes with it. Each story is told once a campaign.");
            // Villages show their recovery panel (90 tall). Towns and castles show the 46-unit
            // culture strip, which is what moves the quest list's start.
            if (s.Type == SettlementType.Village) Ui.DrawVillageRecovery(new Rect(0, 356, width, 90), s);
            else Ui.DrawCultureStrip(new Rect(0, 356, width, 46), s);
            if (localQuests.Count > 0)
            {
                Ui.SectionLabel(new Rect(0, quests, width, 22), "Quests: decisions here");
                for (int qi = 0; qi < localQuests.Count; qi++)
                {
                    var q = localQuests[qi];
                    // Each pending quest becomes a button with its title cut to 60 characters.
                    // Clicking it opens that quest's story view.
                    if (Ui.IconButton(new Rect(0, quests + 28 + qi * 52, 680, 44), UiIcon.Warning, CampaignUi.Trim(q.Title, 60),
                        "Something to decide about this quest, here.", true, true)) Ui.OpenStory("quest", q.Id);
                }
            }
            GUI.EndScrollView();
        }

                /// <summary>
                /// Shared by the notable and tavern buttons. When clicked and allowed, it asks the
                /// campaign for work from the given giver and then shows wherever the answer leads.
                /// </summary>
                internal void DrawAskForWork(Rect r, string giverId, string label, string tooltip)
        {
            string blocked = C.QuestWorkReason(giverId);
            // Nothing happens unless the button was clicked this frame, so the rest runs once per
            // press.
            if (!Ui.IconButton(r, UiIcon.Quest, label, blocked.Length > 0 ? blocked : tooltip, blocked.Length == 0)) return;
            var result = C.AskForWork(giverId, out string questId);
            // On failure only the feedback is shown, and the quest id from the out parameter is
            // not used.
            if (!result.Ok) { Ui.CommandFeedback(result); return; }
            var quest = C.Quest(questId);
            // An active quest with no prompt waiting (QuestPrompt gives null) opens straight in
            // journal tab 0. Anything else, including a quest that still needs an answer, opens in
            // the story view.
            if (quest != null && quest.Status == QuestStatus.Active && C.QuestPrompt(questId, "") == null) Ui.OpenJournal(0, questId);
            else Ui.OpenStory("quest", questId);
        }

                /// <summary>
                /// Draws the owner's management page from top to bottom: stats, tax policy, current
                /// construction, the three projects, the build queue, budgets, governor and
                /// garrison. Each part sits at a fixed y, except the garrison, which moves with the
                /// governor block's height.
                /// </summary>
                internal void DrawSettlementManagement(Rect r, Settlement s, Party party)
        {
            SettlementManagementState m = s.Management;
            // If the management record belongs to a different clan than the current owner, its
            // values are ignored: the page shows the default policy, no budgets, no project and no
            // queue.
            bool owner = m.OwnerClanId == s.OwnerClanId;
            float width = r.width - 24;
            var localGarrisonTypes = party.Troops.Stacks.Select(st => st.UnitId).Concat(s.Garrison.Stacks.Select(st => st.UnitId)).Distinct().ToList();
            float governorHeight = SettlementGovernorHeight(s);
            // 664 is where the garrison starts (616) plus its header and margin, before adding the
            // governor block and one 60-unit row per unit type.
            float contentHeight = 664 + governorHeight + Math.Max(1, localGarrisonTypes.Count) * 60;
            Ui._settlementManageScroll = GUI.BeginScrollView(r, Ui._settlementManageScroll, new Rect(0, 0, width, Math.Max(r.height, contentHeight)));
            // Four equal stat columns share the width after a 16-unit margin.
            float sw = (width - 16) / 4;
            Ui.IconValue(new Rect(16, 4, sw - 12, 28), UiIcon.Shield, s.Security.ToString("0.#"), $"Security / 100. Daily change: {C.SettlementSecurityChange(s):+0.#;-0.#;0}.");
            Ui.IconValue(new Rect(16 + sw, 4, sw - 12, 28), UiIcon.Morale, s.Loyalty.ToString("0.#"), $"Loyalty / 100. Daily change: {C.SettlementLoyaltyChange(s):+0.#;-0.#;0}.");
            Ui.IconValue(new Rect(16 + sw * 2, 4, sw - 12, 28), UiIcon.Food, C.SettlementFood(s).ToString("0"),
                $"Food in the settlement's market: {C.SettlementFoodBreakdown(s)}.");
            if (s.Type == SettlementType.Town)
            {
                double hardship = m.Hardship;
                // From 25 hardship upward the figure turns to a stop icon in the loss colour.
                // Below that it keeps the morale icon and the default colour.
                bool pressing = hardship >= 25;
                Ui.IconValue(new Rect(16 + sw * 3, 4, sw - 12, 28),
                    pressing ? UiIcon.Stop : UiIcon.Morale,
                    Campaign.HardshipTier(hardship) + " " + hardship.ToString("0"),
                    HardshipTip(s),
                    pressing ? Ui.Loss : (Color?)null);
            }
            // The hardship note appears only when the tax factor is under 1. For example, a factor
            // of 0.9 shows as "(−10 %)" after the policy.
            Ui.IconValue(new Rect(16, 46, sw - 12, 28), UiIcon.Gold, C.SettlementDailyTax(s).ToString("0") + " / day",
                $"Daily tax, after tax policy{(C.HardshipTaxFactor(s) < 1 ? $" and hardship ({C.HardshipTaxFactor(s) - 1:P0})" : "")}.");
            Ui.IconValue(new Rect(16 + sw, 46, sw - 12, 28), UiIcon.Castle, C.GarrisonDailyWages(s).ToString("0") + " / day",
                $"Daily garrison wages{(owner && m.GarrisonWageLimit > 0 ? $" (limit {m.GarrisonWageLimit})" : "")}.");
            Ui.IconValue(new Rect(16 + sw * 2, 46, sw - 12, 28), UiIcon.Party, s.Garrison.TotalTroops.ToString(), "Garrison troop count");
            // The amount spent counts only if it was recorded on today's clock day. A figure left
            // over from an earlier day shows as 0.
            if (owner && m.GovernorBudget > 0) Ui.IconValue(new Rect(16 + sw * 3, 46, sw - 12, 28), UiIcon.Hero,
                $"{(m.GovernorSpendDay == C.State.Clock.Day ? m.GovernorSpentToday : 0)} / {m.GovernorBudget}", "What the governor spent on relief today, of their daily budget.");
            // The policies, their tips and the index check i == 1 for the Relief icon are
            // parallel, so their order must stay in step.
            var policies = new[] { TaxPolicy.Balanced, TaxPolicy.Relief, TaxPolicy.Levy };
            var policyTips = new[]
            {
                "Normal taxes and loyalty.",
                "Taxes −25%; loyalty +1 per day before other effects. Eases hardship in a town.",
                "Taxes +25%; loyalty −1 per day before other effects. Adds to hardship in a town."
            };
            for (int i = 0; i < policies.Length; i++)
            {
                TaxPolicy p = policies[i];
                string blocked = C.SettlementPolicyReason(p);
                // The highlighted button is the stored policy when the owners match; otherwise it
                // is default(TaxPolicy), the enum's zero value.
                if (Ui.IconButton(new Rect(i * 348, 96, 332, 40), i == 1 ? UiIcon.Food : UiIcon.Turn,
                    p.ToString(), blocked.Length == 0 ? policyTips[i] : blocked, blocked.Length == 0, (owner ? m.Policy : default(TaxPolicy)) == p)) Ui.CommandFeedback(C.SetSettlementPolicy(p));
            }
            Ui.Surface(new Rect(0, 150, width, 76), false);
            // A project shows only if it has an id and both the management record and the project
            // belong to the current owner.
            bool hasProject = owner && m.ProjectOwnerClanId == s.OwnerClanId && !string.IsNullOrEmpty(m.ProjectId);
            Ui.Icon(new Rect(16, 173, 30, 30), UiIcon.Engineering, Ui.Brass);
            GUI.Label(new Rect(60, 162, 456, 28), hasProject ? C.ProjectName(m.ProjectId) : "No construction", _heading);
            if (hasProject)
            {
                Ui.IconValue(new Rect(542, 173, 248, 28), UiIcon.Clock, m.ProjectRemainingDays + " days", "Daily construction updates remaining");
                // Progress is one minus the remaining share of the project's full days. For
                // example, 3 of 10 days left gives 0.7. The cast keeps the division from being
                // done in whole numbers.
                Ui.ProgressBar(new Rect(60, 204, 444, 5), 1f - (float)m.ProjectRemainingDays / Campaign.ProjectDays(m.ProjectId));
                string cancelReason = C.CancelSettlementProjectReason();
                if (Ui.IconButton(new Rect(816, 167, 196, 42), UiIcon.Close, "Cancel", cancelReason.Length == 0
                    ? "Stop building. Gold and materials already spent are gone." : cancelReason, cancelReason.Length == 0)) Ui.CommandFeedback(C.CancelSettlementProject());
            }
            else GUI.Label(new Rect(60, 194, 700, 24), "Build with materials from your cargo, or queue work to be paid for as it starts.", _small);
            // Project ids, icons and effect texts are parallel arrays matched by index.
            var projectIds = new[] { "project.granary", "project.watchtower", "project.walls" };
            var projectIcons = new[] { UiIcon.Food, UiIcon.Scout, UiIcon.Castle };
            var projectEffects = new[]
            {
                "Each level reduces town food use by 10% and adds 120 to the food the market can be filled to.",
                "Each level adds 0.5 security per day.",
                $"Each level adds half again to the health of each siege wall section ({SiegeWorksRules.WallMaxHealthFor(1):N0} at level 1)."
            };
            for (int i = 0; i < projectIds.Length; i++)
            {
                string id = projectIds[i];
                float x = i * 346;
                int level = C.ProjectLevel(s, id);
                int max = Campaign.ProjectMaxLevel(id);
                // The planned level includes work under way and queued. Non-owners see planned
                // equal to current, so no arrow appears.
                int planned = owner ? C.PlannedProjectLevel(s, id) : level;
                Ui.Surface(new Rect(x, 240, 336, 126), false);
                Ui.Icon(new Rect(x + 14, 256, 28, 28), projectIcons[i], Ui.Brass);
                GUI.Label(new Rect(x + 54, 252, 160, 28), C.ProjectName(id), _heading);
                // For example, level 1 of 3 with one more queued reads "1 / 3 → 2", and the
                // tooltip adds the planned level.
                Ui.IconValue(new Rect(x + 222, 253, 104, 28), UiIcon.Upgrade, level + " / " + max + (planned > level ? " → " + planned : ""),
                    projectEffects[i] + (planned > level ? $" Planned: level {planned} once the work under way and queued is done." : ""));
                Ui.IconValue(new Rect(x + 14, 292, 100, 25), UiIcon.Gold, C.ProjectCost(id).ToString(), "Treasury cost");
                Ui.IconValue(new Rect(x + 118, 292, 66, 25), CampaignUi.EconomyGoodIcon("good.timber"), C.ProjectTimber(id).ToString(), "Hardwood required from party cargo");
                Ui.IconValue(new Rect(x + 188, 292, 66, 25), UiIcon.Engineering, C.ProjectTools(id).ToString(), "Tools required from party cargo");
                Ui.IconValue(new Rect(x + 258, 292, 74, 25), UiIcon.Clock, Campaign.ProjectDays(id) + " d", "Days to build one level");
                string blocked = C.ProjectStartReason(id);
                // Build starts the next level at once using cargo materials, while Queue defers
                // payment to the treasury. The two have separate reason checks.
                if (Ui.IconButton(new Rect(x + 14, 326, 150, 30), UiIcon.Plus, "Build", blocked.Length == 0
                    ? $"Build the next level now, with materials from your cargo. {projectEffects[i]}" : blocked, blocked.Length == 0)) Ui.CommandFeedback(C.StartSettlementProject(id));
                string queueBlocked = C.QueueProjectReason(id);
                // The queued cost is an estimate at today's prices, which is why the tooltip says
                // "about".
                long queuedCost = C.QueuedProjectCost(s, id);
                if (Ui.IconButton(new Rect(x + 172, 326, 150, 30), UiIcon.Clock, "Queue", queueBlocked.Length == 0
                    ? $"Add a level to the build queue. It is paid for from the treasury when work starts: about {queuedCost:N0} denars today, with the hardwood and tools {(s.Type == SettlementType.Town ? "bought here or carted in." : "carted in.")}" : queueBlocked,
                    queueBlocked.Length == 0)) Ui.CommandFeedback(C.QueueSettlementProject(id));
            }
            // The vertical order is: queue at 378 (58 tall), budgets at 448, governor at 616, then
            // the garrison after the governor's own height.
            DrawBuildQueue(new Rect(0, 378, width, 58), s, owner);
            DrawBudgets(448, width, s, owner);
            DrawSettlementGovernor(616, width, s);
            DrawSettlementGarrison(616 + governorHeight, width, party, s);
            GUI.EndScrollView();
        }

                /// <summary>
                /// Builds the hardship tooltip: the level and tier, the tier's effects, the level
                /// it is heading towards with tomorrow's change, and the pressure lines behind it.
                /// </summary>
                private string HardshipTip(Settlement s)
        {
            StatForecast forecast = C.HardshipPressure(s);
            // Each pressure line is indented and given a signed value, such as "  Levy +3". With
            // no lines, the text says nothing is pressing.
            string lines = string.Join("\n", forecast.Lines.Select(l => "  " + l.Label + " " + l.Value.ToString("+0;-0;0")));
            double next = C.HardshipChange(s);
            // forecast.Change is the level hardship moves towards, and HardshipChange is the
            // single step expected tomorrow. The two are shown side by side.
            return $"Hardship {s.Management.Hardship:0} / 100: {Campaign.HardshipTier(s.Management.Hardship).ToLowerInvariant()}.\n"
                + $"{Campaign.HardshipEffects(s.Management.Hardship)}\n\n"
                + $"It moves towards {forecast.Change:0} ({next:+0.#;-0.#;0} tomorrow):"
                + (lines.Length > 0 ? "\n" + lines : " nothing is pressing on the town.")
                + $"\n\nA governor with a budget eases it with food and alms.";
        }

        /// <summary>
        /// What is waiting in the build queue.
        /// </summary>
                private void DrawBuildQueue(Rect r, Settlement s, bool currentOwner)
        {
            Ui.Surface(r, false);
            Ui.Icon(new Rect(r.x + 16, r.y + 16, 26, 26), UiIcon.Clock, Ui.Brass,
                $"The build queue: each project starts when the one before it is done, paid for from the treasury then.");
            // Only the current owner's queue is read, so an earlier owner's leftovers show as an
            // empty queue.
            List<string> queue = currentOwner ? s.Management.ProjectQueue : null;
            if (queue == null || queue.Count == 0)
            {
                GUI.Label(new Rect(r.x + 56, r.y + 16, r.width - 70, 26),
                    "Nothing queued. Queue up to 3 projects to follow the current one.", _muted);
                return;
            }
            // The waiting note is shown only on the first entry, since entries start one after
            // another.
            bool waiting = s.Management.QueueWaitingDay >= 0;
            // The width after the icon is split into three columns, one per queued project.
            float width = (r.width - 70) / 3;
            for (int i = 0; i < queue.Count; i++)
            {
                var slot = new Rect(r.x + 56 + i * width, r.y + 9, width - 10, 40);
                string id = queue[i];
                long cost = C.QueuedProjectCost(s, id);
                GUI.Label(new Rect(slot.x, slot.y + 2, slot.width - 50, 22), $"{i + 1}. {C.ProjectName(id)}", _label);
                GUI.Label(new Rect(slot.x, slot.y + 22, slot.width - 50, 20), $"≈{cost:N0} denars" + (i == 0 && waiting ? " · waiting for money" : ""), _small);
                string removeReason = C.RemoveQueuedProjectReason(i);
                // Removal goes by queue position, so the index i must match the order of
                // ProjectQueue.
                if (Ui.IconButton(new Rect(slot.xMax - 42, slot.y + 4, 36, 32), UiIcon.Close, "", removeReason.Length == 0
                    ? "Take it out of the queue. Nothing has been paid for it." : removeReason, removeReason.Length == 0)) Ui.CommandFeedback(C.RemoveQueuedProject(i));
            }
        }

        /// <summary>One step along a budget's offered steps, to the nearest one in that direction if the current value is not one of them.</summary>
                private static long Step(long[] steps, long current, int direction)
        {
            // If the value is one of the steps, the move is simply one index up or down, clamped
            // to the ends.
            int at = Array.IndexOf(steps, current);
            // A value between steps is placed just below or above its position. For example, steps
            // {0, 50, 100, 200} with 75: two steps lie below, so going up starts at index 1 and
            // lands on 100, and going down starts at 2 and lands on 50.
            if (at < 0) at = steps.Count(v => v < current) - (direction > 0 ? 1 : 0);
            // The result is clamped, so stepping past either end returns the first or last step.
            return steps[Math.Max(0, Math.Min(steps.Length - 1, at + direction))];
        }

        /// <summary>
        /// Where the day's money goes: the wage limit on the garrison and the
        /// food-and-alms budget of its governor.
        /// </summary>
                private void DrawBudgets(float y, float width, Settlement s, bool currentOwner)
        {
            SettlementManagementState m = s.Management;
            Ui.SectionLabel(new Rect(0, y, width, 24), "BUDGETS");
            y += 32;
            Ui.Surface(new Rect(0, y, width, 120), false);
            // One budget reason guards all the wage and relief buttons. When it is set, it also
            // replaces every tooltip.
            string reason = C.SettlementBudgetReason();
            bool canSet = reason.Length == 0;

            // Wages, on the left.
            long wages = currentOwner ? m.GarrisonWageLimit : 0;
            // Non-owners read both budgets as 0, which shows as "No limit" and "Nothing".
            long allowance = currentOwner ? m.GovernorBudget : 0;
            Ui.Icon(new Rect(16, y + 14, 26, 26), UiIcon.Castle, Ui.Brass);
            GUI.Label(new Rect(52, y + 10, 230, 26), "Garrison wages", _heading);
            GUI.Label(new Rect(52, y + 38, 240, 24), wages == 0 ? "No limit" : $"At most {wages} a day", _label);
            // Minus is disabled at 0, since 0 means no limit. Plus is disabled at the last offered
            // step.
            if (Ui.IconButton(new Rect(296, y + 12, 44, 36), UiIcon.Minus, "", canSet
                ? "Lower the limit. At dawn the costliest soldiers over it go home." : reason, canSet && wages > 0))
                Ui.CommandFeedback(C.SetGarrisonWageLimit(Step(Campaign.GarrisonWageLimitSteps, wages, -1)));
            if (Ui.IconButton(new Rect(346, y + 12, 44, 36), UiIcon.Plus, "", canSet ? "Raise the limit." : reason,
                canSet && wages < Campaign.GarrisonWageLimitSteps.Last()))
                Ui.CommandFeedback(C.SetGarrisonWageLimit(Step(Campaign.GarrisonWageLimitSteps, wages, 1)));
            bool recruiting = currentOwner && m.GarrisonAutoRecruit;
            // The reason is asked for the state the click would switch to, not the current one.
            string recruitReason = C.GarrisonAutoRecruitReason(!recruiting);
            if (Ui.IconButton(new Rect(16, y + 70, 374, 38), UiIcon.Recruit, recruiting ? "Recruiting volunteers" : "Recruit volunteers",
                recruitReason.Length == 0 ? (recruiting ? "Stop taking on volunteers."
                    : "Each dawn the garrison takes on up to 4 volunteers from here and the villages around, paid from the treasury, while its wages stay within the limit.") : recruitReason,
                recruitReason.Length == 0, recruiting))
                Ui.CommandFeedback(C.SetGarrisonAutoRecruit(!recruiting));

            // Relief, on the right.
            float half = width / 2 + 20;
            Ui.Icon(new Rect(half, y + 14, 26, 26), UiIcon.Hero, Ui.Brass);
            GUI.Label(new Rect(half + 36, y + 10, 260, 26), "Governor's relief", _heading);
            GUI.Label(new Rect(half + 36, y + 38, 260, 24), allowance == 0 ? "Nothing" : $"Up to {allowance} a day", _label);
            // The imported grain price is read from the campaign each frame. The numbers 10 days
            // and 4 denars appear only in the tooltip text.
            string tip = $"Each dawn an active governor may spend this from the treasury: grain carted in ({C.ImportedFoodPrice()} each) when the stores hold under 10 days' food, then alms and public works that ease hardship (4 denars a point).";
            if (Ui.IconButton(new Rect(width - 104, y + 12, 44, 36), UiIcon.Minus, "", canSet ? tip : reason, canSet && allowance > 0))
                Ui.CommandFeedback(C.SetGovernorBudget(Step(Campaign.GovernorBudgetSteps, allowance, -1)));
            if (Ui.IconButton(new Rect(width - 54, y + 12, 44, 36), UiIcon.Plus, "", canSet ? tip : reason,
                canSet && allowance < Campaign.GovernorBudgetSteps.Last()))
                Ui.CommandFeedback(C.SetGovernorBudget(Step(Campaign.GovernorBudgetSteps, allowance, 1)));
            // The note under the relief budget depends on whether a governor is active: without
            // one, the budget is set but nothing is spent.
            bool spending = C.GovernorActive(s);
            GUI.Label(new Rect(half, y + 74, width - half - 12, 40), allowance == 0 ? "Set a budget for the governor to spend on food and relief."
                : spending ? "Your governor spends it each dawn." : "Nobody spends it until a paid, healthy governor is here.", _small);
        }

        /// <summary>Height of the governor page: compact once somebody is appointed.</summary>
                internal float SettlementGovernorHeight(Settlement s)
        {
            // 164 covers the label's 34 units plus the 110-unit governor card and a margin.
            if (C.SettlementGovernor(s) != null) return 164;
            // Candidate cards sit two to a 100-unit row, with at least one row kept. For example,
            // 3 candidates give 2 rows and 248 in all.
            return 48 + Math.Max(1, (C.GovernorCandidates().Count() + 1) / 2) * 100;
        }

        /// <summary>
        /// The governor, with the way to appoint one. Until they are paid and
        /// healthy none of the standing modifiers apply, so the page says why
        /// rather than showing a promise.
        /// </summary>
                internal void DrawSettlementGovernor(float y, float width, Settlement s)
        {
            Ui.SectionLabel(new Rect(0, y, width, 24), "GOVERNOR");
            y += 34;
            Hero governor = C.SettlementGovernor(s);
            if (governor != null)
            {
                bool active = C.GovernorActive(s);
                // The 10% tax and 0.5 loyalty figures are written out here, in the two value
                // badges and in the candidate tip. All four must be changed together.
                string effect = $"A healthy governor adds {0.1:P0} settlement tax and {0.5:0.#} loyalty a day once fully paid. First pay is due next dawn.";
                Ui.Surface(new Rect(0, y, width, 110), false);
                Ui.Icon(new Rect(16, y + 18, 42, 42), UiIcon.Hero, Ui.Brass);
                GUI.Label(new Rect(76, y + 12, 332, 28), new GUIContent(CampaignUi.Trim(governor.Name, 27), governor.Name), _heading);
                // A hero who cannot fight shows as recovering before anything else. Otherwise the
                // state is serving when active and awaiting pay when not.
                string state = !governor.CanFight ? "Recovering" : active ? "Serving" : "Awaiting pay";
                Ui.IconValue(new Rect(76, y + 52, 330, 25), active ? UiIcon.Check : UiIcon.Clock, state, effect, active ? Ui.Brass : Ui.Muted);
                Ui.IconValue(new Rect(422, y + 15, 166, 25), UiIcon.Health, governor.Health.ToString("P0"), "Health. A sick or captive governor does nothing.");
                Ui.IconValue(new Rect(614, y + 15, 174, 25), UiIcon.Gold, C.GovernorDailyWages(s).ToString("0") + " / day", "Governor's pay, from your treasury each dawn.");
                Ui.IconValue(new Rect(422, y + 56, 166, 25), UiIcon.Gold, "+" + 0.1.ToString("P0"), effect, active ? Ui.Brass : Ui.Muted);
                Ui.IconValue(new Rect(614, y + 56, 174, 25), UiIcon.Morale, "+" + 0.5.ToString("0.#") + " / day", effect, active ? Ui.Brass : Ui.Muted);
                string reason = C.GovernorRecallReason();
                if (Ui.IconButton(new Rect(816, y + 31, 196, 42), UiIcon.Party, "Recall", reason.Length == 0
                    ? "Take this governor back into the party. They don't get their old role back automatically." : reason, reason.Length == 0)) Ui.CommandFeedback(C.RecallGovernor());
                // Once someone governs, the candidate list is skipped. This matches the fixed 164
                // height.
                return;
            }
            var candidates = C.GovernorCandidates().ToList();
            if (candidates.Count == 0)
            {
                Ui.Surface(new Rect(0, y, width, 78), false);
                Ui.IconValue(new Rect(16, y + 24, width - 32, 28), UiIcon.Hero, "Bring a companion", "Any healthy, free companion with you can govern here. They leave the party, and pay starts next dawn.", Ui.Muted);
                return;
            }
            for (int i = 0; i < candidates.Count; i++)
            {
                Hero hero = candidates[i];
                // Same grid as the recruit cards: columns at x 0 and 520, rows every 100 units.
                float x = i % 2 * 520, row = y + i / 2 * 100;
                Ui.Surface(new Rect(x, row, 508, 88), false);
                Ui.Icon(new Rect(x + 14, row + 14, 28, 28), UiIcon.Hero, Ui.Brass);
                GUI.Label(new Rect(x + 54, row + 10, 286, 26), new GUIContent(CampaignUi.Trim(hero.Name, 25), hero.Name), _heading);
                Ui.IconValue(new Rect(x + 54, row + 48, 128, 25), UiIcon.Gold, hero.DailyWage + " / day", "Governor's pay from your treasury, from next dawn.");
                Ui.IconValue(new Rect(x + 196, row + 48, 132, 25), UiIcon.Health, hero.Health.ToString("P0"), "Current companion health");
                string blocked = C.GovernorAssignmentReason(hero.Id);
                string tip = $"Appoint {hero.Name}. They give up their party role and stay here. Once paid and healthy: +{0.1:P0} tax and +{0.5:0.#} loyalty per day.";
                if (Ui.IconButton(new Rect(x + 354, row + 24, 140, 40), UiIcon.Castle, "Appoint", blocked.Length == 0 ? tip : blocked, blocked.Length == 0)) Ui.CommandFeedback(C.AssignGovernor(hero.Id));
            }
        }

                /// <summary>
                /// Draws one row per unit type found in the party or the garrison, with buttons to
                /// move up to 5 healthy troops each way.
                /// </summary>
                internal void DrawSettlementGarrison(float y, float width, Party party, Settlement s)
        {
            Ui.SectionLabel(new Rect(0, y, width, 24), "GARRISON");
            y += 38;
            var localGarrisonTypes = party.Troops.Stacks.Select(st => st.UnitId).Concat(s.Garrison.Stacks.Select(st => st.UnitId)).Distinct().ToList();
            if (localGarrisonTypes.Count == 0) GUI.Label(new Rect(16, y, width - 32, 32), "No troops to transfer", _muted);
            foreach (string id in localGarrisonTypes)
            {
                Ui.Surface(new Rect(0, y, width, 54), false);
                // A type present on only one side has no stack on the other, so that count reads
                // 0.
                int healthy = party.Troops.Find(id)?.Healthy ?? 0;
                int garrison = s.Garrison.Find(id)?.Healthy ?? 0;
                // Free party space is the size limit minus current troops, floored at 0 so an
                // overfull party reads as full.
                int space = Math.Max(0, C.PartySizeLimit(party) - party.Troops.TotalTroops);
                Ui.Icon(new Rect(16, y + 13, 26, 26), Ui.UnitIcon(id), Ui.Brass);
                GUI.Label(new Rect(54, y + 14, 332, 24), C.UnitDef(id)?.Name ?? id, _label);
                Ui.IconValue(new Rect(400, y + 14, 112, 26), UiIcon.Party, healthy.ToString(), "Healthy troops in your party");
                Ui.IconValue(new Rect(538, y + 14, 112, 26), UiIcon.Castle, garrison.ToString(), "Healthy troops in the garrison");
                // The label shows how many would move, which is at most 5. The command always asks
                // for 5, and wounded troops stay with the party.
                if (Ui.IconButton(new Rect(674, y + 8, 162, 38), UiIcon.Castle, "Send " + Math.Min(5, healthy), "Leave up to 5 healthy troops in the garrison. The wounded stay with you.", healthy > 0)) Ui.CommandFeedback(C.TransferToGarrison(id, 5));
                // Taking is limited by both the garrison count and party space. For example, with
                // 8 in the garrison and 3 free places the button reads "Take 3".
                if (Ui.IconButton(new Rect(846, y + 8, 168, 38), UiIcon.Party, "Take " + Math.Min(5, Math.Min(garrison, space)), space == 0 ? "Your party is full." : "Take up to 5 healthy troops from the garrison.", garrison > 0 && space > 0)) Ui.CommandFeedback(C.TakeFromGarrison(id, 5));
                y += 60;
            }
        }
    }
}
