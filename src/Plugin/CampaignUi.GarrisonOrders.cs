/*
 * Draws a settlement's garrison orders tab and the difficulty overlay with Unity IMGUI, rebuilding
 * both from campaign state on every GUI pass. Each button or stepper sends one command through C
 * and passes the returned CommandResult to CommandFeedback, so the screen holds no copy of the
 * orders. Only the scroll position (_garrisonScroll), the chosen transfer destination
 * (_garrisonSendIndex) and whether the difficulty overlay is open (_difficultyOpen) persist in
 * fields between frames. The remaining members forward their arguments unchanged to
 * ConversationPanel, SettlementDetailsPanel, HudCachePanel, DeveloperCampaignPanel,
 * SelectionPanel, JournalPanel and the other panels, so callers reach all of them through this one
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using TabsBannerlord.Core.Conversation;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Runs on every IMGUI event, so all values are read afresh each pass. An empty
        /// ownershipReason means the player may edit the orders; otherwise that text replaces every
        /// tooltip and the edit controls are disabled.
        /// </summary>
        internal void DrawSettlementGarrisonOrders(Rect r, Settlement s)
        {
            GarrisonOrderState wishes = C.GarrisonOrders(s);
            SettlementManagementState management = s.Management;
            string ownershipReason = C.GarrisonOrdersReason();
            bool canEdit = ownershipReason.Length == 0;
            float width = r.width - 24f;
            // Empty stacks are dropped and the highest tier comes first. A unit with no definition
            // counts as tier 1, and ties sort by ordinal unit id, so the rows keep a stable order
            // from frame to frame.
            List<TroopStack> stacks = s.Garrison.Stacks.Where(st => st.Total > 0)
                .OrderByDescending(st => C.UnitDef(st.UnitId)?.Tier ?? 1).ThenBy(st => st.UnitId, StringComparer.Ordinal).ToList();
            List<(GarrisonPartyState Record, Party Body)> out_ = C.GarrisonPartiesFrom(s).ToList();
            // Estimates the scrolled height: 194 for the orders panel and section heading, 58 per
            // soldier row, 52 for the second heading, 58 per party row and 70 for the closing
            // line. Empty lists still count one row for their placeholder. With 3 stacks and no
            // parties: 130 + 64 + 174 + 52 + 58 + 70 = 548.
            float contentHeight = 130f + 64f + System.Math.Max(1, stacks.Count) * 58f + 52f + System.Math.Max(1, out_.Count) * 58f + 70f;

            // The inner height is never less than the view, so nothing scrolls when the content
            // fits. This must be paired with the GUI.EndScrollView at the end, which is why no
            // early return sits between them.
            _garrisonScroll = GUI.BeginScrollView(r, _garrisonScroll, new Rect(0, 0, width, System.Math.Max(r.height, contentHeight)));
            
            // Orders, one button per concern.
            Surface(new Rect(0, 0, width, 136f));
            // Splits the panel, less 24 pixels of margin, into four equal columns starting 12
            // pixels in.
            float col = (width - 24f) / 4, x0 = 12;
            Rect drill = Cell(0, 0);
            // The tooltip describes the action the click would take: stopping if the garrison is
            // already drilling, otherwise the daily gain. The watchtower clause appears only when
            // GarrisonDrillXp returns more than 5.
            if (IconButton(drill, UiIcon.Drill, wishes.Training ? "Drilling" : "Drill", canEdit
                ? (wishes.Training ? "Stop the daily drill." : "Each day every healthy soldier gains " + C.GarrisonDrillXp(s)
                    + " experience" + (C.GarrisonDrillXp(s) > 5 ? " (one more for the watchtower)." : "."))
                : ownershipReason, canEdit, wishes.Training))
            {
                // Every toggle here sends the negation of the current wish, so a second click
                // undoes the first.
                CommandFeedback(C.SetGarrisonTraining(!wishes.Training));
            }

            if (IconButton(Cell(1, 0), UiIcon.Crown, wishes.AutoUpgrade ? "Promoting" : "Promote", canEdit
                ? (wishes.AutoUpgrade ? "Stop promoting soldiers on their own." : "At dawn, soldiers with enough experience are promoted, paid from your treasury at the usual price, within the wage limit and the tier cap.")
                : ownershipReason, canEdit, wishes.AutoUpgrade))
            {
                CommandFeedback(C.SetGarrisonAutoUpgrade(!wishes.AutoUpgrade));
            }

            // TierCap 0 shows "any tier". Minus is disabled at 1 and plus is disabled at 0, which
            // puts 0 at the top of the stepper's range, above every numbered cap.
            StepperCell(Cell(2, 0), "Promote up to", wishes.TierCap == 0 ? "any tier" : "tier " + wishes.TierCap,
                canEdit ? "The highest tier a soldier is promoted to. Keeps wages down." : ownershipReason,
                canEdit && wishes.TierCap != 1, canEdit && wishes.TierCap != 0, () => StepTier(-1), () => StepTier(1));
            // Target 0 means no recruiting target. Plus is disabled once the target equals the
            // last entry of GarrisonTargetSteps, and minus is disabled at 0.
            StepperCell(Cell(3, 0), "Recruit up to", wishes.Target == 0 ? "no target" : wishes.Target + " soldiers",
                canEdit ? "The size the garrison recruits to (volunteers and prisoners). With no target, only the wage limit (Manage tab) stops it." : ownershipReason,
                canEdit && wishes.Target > 0, canEdit && wishes.Target < TabsBannerlord.Core.Campaign.Campaign.GarrisonTargetSteps.Last(),
                () => StepTarget(-1), () => StepTarget(1));

            if (IconButton(Cell(0, 1), UiIcon.Prisoners, wishes.RecruitPrisoners ? "Prisoners join" : "Take prisoners", canEdit
                ? (wishes.RecruitPrisoners ? "Keep prisoners in the dungeon." : "Prisoners in the dungeon come round to serving over time (twice as slowly as in your party) and then join the garrison, up to its target and wage limit.")
                : ownershipReason, canEdit, wishes.RecruitPrisoners))
            {
                CommandFeedback(C.SetGarrisonRecruitPrisoners(!wishes.RecruitPrisoners));
            }

            // The auto-recruit flag counts only while the management record's owner clan matches
            // the settlement's owner. A flag left over from a previous owner therefore reads as
            // off, and the next click turns it on.
            bool autoRecruit = management.GarrisonAutoRecruit && management.OwnerClanId == s.OwnerClanId;
            // Asks why the intended new value (!autoRecruit) would be refused. An empty answer
            // enables the button and brings back the normal tooltip.
            string disobeys = C.GarrisonAutoRecruitReason(!autoRecruit);
            Rect recruit = Cell(1, 1);
            if (IconButton(recruit, UiIcon.Recruit, autoRecruit ? "Recruiting" : "Recruit", disobeys.Length > 0 ? disobeys
                : (autoRecruit ? "Stop taking on volunteers." : "Each dawn the garrison takes on up to " + 4
                    + " volunteers from the town, and volunteers from its villages once " + 5
                    + " can march in together, paid from the treasury, up to its target size and wage limit."), disobeys.Length == 0, autoRecruit))
            {
                CommandFeedback(C.SetGarrisonAutoRecruit(!autoRecruit));
            }

            // The current numbers, on the orders panel itself so they read beside the settings
            // they explain rather than sitting in a bare strip between the buttons and the list.
            int incoming = C.GarrisonIncoming(s);
            int serving = s.Prisoners.Stacks.Sum(st => st.Total);
            // Example: 12 troops, target 20, 3 incoming, wages 45.6, wage limit 60 gives "12 of 20
            // soldiers, 3 on the way · 46 of 60 denars a day". The "of" parts appear only when the
            // target or limit is above zero, and "0" formatting rounds the wages to a whole
            // number.
            string figures = s.Garrison.TotalTroops + (wishes.Target > 0 ? " of " + wishes.Target : "") + " soldiers"
                + (incoming > 0 ? ", " + incoming + " on the way" : "") + " · " + C.GarrisonDailyWages(s).ToString("0")
                + (management.GarrisonWageLimit > 0 ? " of " + management.GarrisonWageLimit : "") + " denars a day"
                + "\nDungeon: " + s.Prisoners.TotalTroops + " prisoners" + (serving > 0 ? ", " + serving + " ready to serve" : "");
            // Fills the right half of the orders panel (columns 2 and 3) below the first row of
            // buttons.
            GUI.Label(new Rect(x0 + col * 2, 76, col * 2 - 10, 52), figures, _small);

            // Everyone garrisoned, with where they stand and what can be done with them.
            float y = 150f;
            List<Settlement> destinations = C.GarrisonTransferDestinations(s).ToList();
            SectionLabel(new Rect(0, y, 300, 24), "SOLDIERS");
            if (destinations.Count > 0)
            {
                // The list of destinations can shrink between frames, so the remembered index is
                // clamped before use to keep destinations[_garrisonSendIndex] in range.
                _garrisonSendIndex = Mathf.Clamp(_garrisonSendIndex, 0, destinations.Count - 1);
                GUI.Label(new Rect(width - 470, y, 90, 26), "Send to", _small);
                // Adding Count before the modulo keeps the index non-negative. With 3
                // destinations, stepping back from 0 gives (0 + 3 - 1) % 3 = 2.
                if (IconButton(new Rect(width - 380, y - 6, 36, 32), UiIcon.Back, "", "The previous town or castle.", destinations.Count > 1, false)) _garrisonSendIndex = (_garrisonSendIndex + destinations.Count - 1) % destinations.Count;
                GUI.Label(new Rect(width - 338, y, 290, 26), Trim(destinations[_garrisonSendIndex].Name, 26), _label);
                // Wraps forward. With 3 destinations, stepping on from 2 gives 0.
                if (IconButton(new Rect(width - 40, y - 6, 36, 32), UiIcon.Forward, "", "The next town or castle.", destinations.Count > 1, false)) _garrisonSendIndex = (_garrisonSendIndex + 1) % destinations.Count;
            }
            y += 36;
            // The placeholder advances y by one row height, matching the Max(1, ...) row counted
            // in contentHeight.
            if (stacks.Count == 0)
            {
                GUI.Label(new Rect(16, y + 10, width - 32, 30), "No soldiers. Leave some from your party (Manage tab), or recruit.", _muted);
                y += 58;
            }
            foreach (TroopStack stack in stacks)
            {
                UnitDef unit = C.UnitDef(stack.UnitId);
                Surface(new Rect(0, y, width, 52f));
                Icon(new Rect(14, y + 13, 26, 26), UnitIcon(stack.UnitId), Brass);
                GUI.Label(new Rect(50, y + 6, 250, 24), Trim(unit?.Name ?? stack.UnitId, 28), _label);
                GUI.Label(new Rect(50, y + 28, 250, 20), "Tier " + (unit?.Tier ?? 1) + " · " + stack.Healthy + " healthy"
                    + (stack.Wounded > 0 ? ", " + stack.Wounded + " wounded" : ""), _small);

                // promotion is the single upgrade the garrison would take now and paths are all
                // the upgrades offered. A null promotion sends the row to the else branch below.
                UpgradeDef promotion = C.GarrisonPromotion(s, stack.UnitId);
                List<UpgradeDef> paths = C.GarrisonPromotions(s, stack.UnitId);
                if (promotion != null)
                {
                    // Experience is pooled per stack, so the number ready is the pool divided by
                    // the cost for one soldier, capped at the healthy count. Example: Xp 250, cost
                    // 100, 4 healthy gives min(4, 2) = 2. Max(1, ...) keeps a zero cost from
                    // dividing by zero.
                    int ready = System.Math.Min(stack.Healthy, stack.Xp / System.Math.Max(1, promotion.Xp));
                    // Progress towards promoting the whole stack. Example: 250 / (5 × 100) = 0.5.
                    // The value is clamped to 0–1 so a surplus pool still draws a full bar.
                    float share = stack.Total == 0 ? 0 : Mathf.Clamp01((float)stack.Xp / (stack.Total * System.Math.Max(1, promotion.Xp)));
                    ProgressBar(new Rect(312, y + 30, 170, 6), share);
                    GUI.Label(new Rect(312, y + 6, 200, 22), ready > 0 ? ready + " ready (" + promotion.Gold + " each)" : "Training", _small);
                    Hint(new Rect(312, y, 180, 52), "Experience towards promotion: " + stack.Xp + " of " + (stack.Total * promotion.Xp) + " for all of them (" + promotion.Xp + " each).");

                    // An empty string means no path was chosen for this unit, and the garrison
                    // picks among the paths itself.
                    string altChosen = wishes.UpgradePaths.TryGetValue(stack.UnitId, out string chosen) ? chosen : "";
                    // The trailing asterisk marks an automatic choice among several paths.
                    string altTitle = "→ " + Trim(C.UnitDef(promotion.To)?.Name ?? promotion.To, 20) + (paths.Count > 1 && altChosen.Length == 0 ? " *" : "");
                    string altTip = paths.Count > 1 ? "Promoted to " + C.UnitDef(promotion.To)?.Name + (altChosen.Length == 0 ? " (whichever the garrison has fewer of)" : "")
                        + ". Click to choose: " + string.Join(", ", paths.Select(u => C.UnitDef(u.To)?.Name ?? u.To).ToArray()) + " or either." : "Promoted to " + C.UnitDef(promotion.To)?.Name + ".";
                    if (IconButton(new Rect(500, y + 8, 250, 36), UiIcon.Upgrade, altTitle, canEdit ? altTip : ownershipReason, canEdit && paths.Count > 1, false))
                    {
                        // Clicks cycle automatic → first path → … → last path → automatic. An
                        // empty or unknown choice gives index -1, so the next click picks
                        // paths[0]. With two paths: "" → A → B → "".
                        int at = altChosen.Length == 0 ? -1 : paths.FindIndex(u => u.To == altChosen);
                        string next = at + 1 < paths.Count ? paths[at + 1].To : "";
                        CommandFeedback(C.SetGarrisonUpgradePath(stack.UnitId, next));
                    }
                }
                else
                {
                    // A unit with upgrades but no current promotion is held back by the tier cap.
                    // A unit with no upgrades, or with no definition, is at the top of its line.
                    GUI.Label(new Rect(312, y + 16, 430, 24), unit != null && unit.Upgrades.Count > 0 ? "Promotion above the tier cap" : "Top of its line", _muted);
                }

                if (destinations.Count > 0)
                {
                    Settlement destination = destinations[_garrisonSendIndex];
                    // Each click sends at most five healthy soldiers. The reason is asked for at
                    // least one soldier, so a stack with no healthy troops still gets an
                    // explanatory tooltip, while count 0 keeps the button disabled.
                    int count = System.Math.Min(5, stack.Healthy);
                    string sendReason = C.SendGarrisonTroopsReason(destination.Id, stack.UnitId, System.Math.Max(1, count));
                    if (IconButton(new Rect(width - 236, y + 8, 226, 36), UiIcon.Map, "Send " + count, sendReason.Length == 0
                        ? "March " + count + " of them to the garrison of " + destination.Name + ". They can be attacked on the way."
                        : sendReason, sendReason.Length == 0 && count > 0, false))
                    {
                        CommandFeedback(C.SendGarrisonTroops(destination.Id, stack.UnitId, count));
                    }
                }
                y += 58;
            }

            // Anyone else out of the garrison, whatever they are doing there.
            y += 8;
            SectionLabel(new Rect(0, y, 300, 24), "OUT OF THE GARRISON");
            // Right-aligns the guard buttons, each 130 pixels wide plus a 6-pixel gap, so three
            // sizes start 408 pixels from the right edge.
            float groupX = width - TabsBannerlord.Core.Campaign.Campaign.GarrisonGuardSizes.Length * 136;
            foreach (int size in TabsBannerlord.Core.Campaign.Campaign.GarrisonGuardSizes)
            {
                string guardsReason = C.FormGarrisonGuardsReason(size);
                if (IconButton(new Rect(groupX, y - 6, 130, 34), UiIcon.Shield, "Guards " + size, guardsReason.Length == 0
                    ? "Send out " + size + " soldiers, a share of each kind, to patrol the land round " + s.Name
                      + ". Give them other orders here or on the map: select a village, castle or town of your realm to guard it, or a party of your clan to escort it. Paid half as much again as in the garrison."
                    : guardsReason, guardsReason.Length == 0, false))
                {
                    CommandFeedback(C.FormGarrisonGuards(size));
                }
                groupX += 136;
            }
            y += 42;
            // As with soldiers, the empty message takes one row, matching the Max(1, ...) in
            // contentHeight.
            if (out_.Count == 0)
            {
                GUI.Label(new Rect(16, y + 10, width - 32, 30), "No guards, recruits or transfers out.", _muted);
                y += 58;
            }
            foreach ((GarrisonPartyState record, Party party) in out_)
            {
                Surface(new Rect(0, y, width, 52f));
                Icon(new Rect(14, y + 13, 26, 26), record.Role == GarrisonPartyRole.Guard ? UiIcon.Shield : UiIcon.Recruit, Brass);
                GUI.Label(new Rect(50, y + 6, 330, 24), Trim(party.Name, 34), _label);
                GUI.Label(new Rect(50, y + 28, 420, 20), Trim(party.Troops.TotalTroops + " soldiers · " + C.DescribeGarrisonParty(record), 60), _small);
                // Guard parties get order buttons; any other role gets only the marching label
                // (see DrawGarrisonPartyOrders).
                DrawGarrisonPartyOrders(new Rect(width - 470, y + 8, 460, 36), record);
                y += 58;
            }

            // The other lords' garrisons follow a campaign rule, shown here for reference.
            y += 6;
            // Read from the campaign settings; the hint beneath presents this as fixed for the
            // whole campaign.
            bool influencesOthers = C.Settings.AiGarrisonsImprove;
            Icon(new Rect(4, y + 7, 22, 22), UiIcon.Crown, Muted);
            Rect othersLine = new Rect(34, y + 6, width - 40, 26);
            GUI.Label(othersLine, influencesOthers
                    ? "Other lords' garrisons drill, promote and take in prisoners as yours do (a campaign rule)."
                    : "Other lords' garrisons don't drill or promote (a campaign rule).",
                _small);
            Hint(othersLine, "Chosen in the campaign rules when this campaign began, and fixed for all of it.");
            // Closes the scroll view opened at the top. Leaving it unpaired would unbalance
            // IMGUI's clip stack.
            GUI.EndScrollView();

        }

        /// <summary>
        /// The label, value and hint take the cell's width minus 90 pixels on the right, where the
        /// minus and plus buttons sit. Both buttons show the same tip, and the callbacks run only
        /// when IconButton reports a click.
        /// </summary>
        private void StepperCell(Rect r, string label, string value, string tip, bool canLower, bool canRaise, System.Action lower, System.Action raise)
        {
            GUI.Label(new Rect(r.x + 4, r.y, r.width - 96, 22), label, _small);
            GUI.Label(new Rect(r.x + 4, r.y + 22, r.width - 96, 28), value, _label);
            Hint(new Rect(r.x, r.y, r.width - 96, r.height), tip);
            if (IconButton(new Rect(r.xMax - 90, r.y + 8, 42, 36), UiIcon.Minus, "", tip, canLower, false)) lower();
            if (IconButton(new Rect(r.xMax - 44, r.y + 8, 42, 36), UiIcon.Plus, "", tip, canRaise, false)) raise();
        }

        /// <summary>
        /// Non-guard parties get a marching label and no buttons. Guard orders are checked with an
        /// empty target id, meaning the order is given without a settlement or party to guard.
        /// </summary>
        internal void DrawGarrisonPartyOrders(Rect r, GarrisonPartyState record)
        {
            if (record.Role != GarrisonPartyRole.Guard)
            {
                GUI.Label(new Rect(r.x, r.y + 6, r.width, 24), "On the march", _muted);
                return;
            }
            (GarrisonPartyOrder Order, UiIcon Icon, string Title, string Tip)[] options =
            {
                (GarrisonPartyOrder.Patrol, UiIcon.Map, "Patrol", "Patrol round their garrison, attacking enemies and outlaws who come near."),
                (GarrisonPartyOrder.Follow, UiIcon.Flag, "Follow", "Follow you, and fight beside you in battles on the map."),
                (GarrisonPartyOrder.Return, UiIcon.Castle, "Return", "Go back into the garrison."),
            };
            // Three buttons with two 6-pixel gaps. A 460-pixel row gives (460 - 12) / 3 ≈ 149
            // pixels each.
            float button = (r.width - 12) / 3;
            for (int i = 0; i < options.Length; i++)
            {
                (GarrisonPartyOrder order, UiIcon icon, string title, string tip) = options[i];
                string reason = C.GarrisonPartyOrderReason(record.Id, order, "");
                // The active order is drawn highlighted. A refused order shows its reason and is
                // disabled.
                if (IconButton(new Rect(r.x + i * (button + 6), r.y, button, r.height), icon, title, reason.Length == 0 ? tip : reason, reason.Length == 0, record.Order == order))
                {
                    CommandFeedback(C.SetGarrisonPartyOrder(record.Id, order, ""));
                }
            }
        }

        /// <summary>
        /// Finds the player clan's guard party nearest to a point that may take the given order and
        /// target but isn't already under exactly that order and target. Sorting by squared
        /// distance gives the same order as true distance without a square root. When none
        /// qualifies, FirstOrDefault returns a tuple of two nulls.
        /// </summary>
        internal (GarrisonPartyState Garrison, Party Party) NearestGuards(Vec2 at, GarrisonPartyOrder order, string targetId)
        {
            return C.GarrisonPartiesOf(C.State.PlayerClanId)
                .Where(x => x.Item1.Role == GarrisonPartyRole.Guard
                            && C.GarrisonPartyOrderReason(x.Item1.Id, order, targetId).Length == 0
                            && (x.Item1.Order != order || x.Item1.TargetId != targetId))
                .OrderBy(x => (x.Item2.Position.X - at.X) * (x.Item2.Position.X - at.X) + (x.Item2.Position.Y - at.Y) * (x.Item2.Position.Y - at.Y))
                .FirstOrDefault();
        }

        /// <summary>
        /// From here on the members pass their arguments to a panel object unchanged and add no
        /// logic of their own.
        /// </summary>
        internal bool ConversationOpen => ConversationPanel.ConversationOpen;

        internal bool OpenConversation(string heroId)
        {
            return ConversationPanel.OpenConversation(heroId);
        }

        internal void OpenTownConversation(string role, int person)
        {
            ConversationPanel.OpenTownConversation(role, person);
        }

        internal void EndConversation()
        {
            ConversationPanel.EndConversation();
        }

        internal void DisposeTalkPreview()
        {
            ConversationPanel.DisposeTalkPreview();
        }

        internal void DrawConversation(float w, float h, bool inPerson = false)
        {
            ConversationPanel.DrawConversation(w, h, inPerson);
        }

        internal void DrawSettlementRecruitment(Rect r, Settlement s, Party party, bool owned, bool canManage)
        {
            SettlementDetailsPanel.DrawSettlementRecruitment(r, s, party, owned, canManage);
        }

        internal void DrawSettlementLocals(Rect r, Settlement s)
        {
            SettlementDetailsPanel.DrawSettlementLocals(r, s);
        }

        internal void DrawSettlementManagement(Rect r, Settlement s, Party party)
        {
            SettlementDetailsPanel.DrawSettlementManagement(r, s, party);
        }

        /// <summary>
        /// key, interval, version and shadow go untouched to HudCachePanel.CachedPanel, which
        /// decides when to call draw.
        /// </summary>
        internal void CachedPanel(string key, Rect rect, float interval, object version, bool shadow, Action draw)
        {
            HudCachePanel.CachedPanel(key, rect, interval, version, shadow, draw);
        }

        /// <summary>
        /// Escape closes the overlay and marks the event used so that nothing else handles the same
        /// key press. The early return skips drawing on that pass.
        /// </summary>
        internal void DrawDifficulty(float w, float h)
        {
            Event current = Event.current;
            if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
            {
                _difficultyOpen = false;
                current.Use();
                return;
            }
            Dim(w, h);
            // Centers a 1000 × 690 sheet over the dimmed screen.
            Rect r = Center(w, h, 1000f, 690);
            Document(r, PaperKind.Codex);
            PanelHeading(r, "Campaign", "Difficulty", "Change it at any time. A preset fills in every setting below, and each can be changed after.");
            string preset = C.DifficultyPreset;
            float x = r.x + 32, width = r.width - 64;
            float iy = r.y + 124;
            // Sized for four preset buttons separated by three 12-pixel gaps.
            float choice = (width - 36) / 4;
            for (int i = 0; i < Difficulty.Presets.Length; i++)
            {
                string name = Difficulty.Presets[i];
                // The active preset is highlighted. Choosing it sends the preset command, which
                // fills in every option below.
                if (Button(new Rect(x + i * (choice + 12), iy, choice, 44), name, true, name == preset)) CommandFeedback(C.SetDifficultyPreset(name));
                Hint(new Rect(x + i * (choice + 12), iy, choice, 44), Difficulty.Describe(name));
            }
            // Any preset name other than "Custom" is followed by a colon and its description.
            GUI.Label(new Rect(x, iy + 54, width, 26), (preset == "Custom" ? "Custom: " : preset + ": ") + Difficulty.Describe(preset), _small);
            iy += 100;
            Divider(x, iy, width);
            iy += 14;
            foreach (DifficultyOption option in Difficulty.Options)
            {
                GUI.Label(new Rect(x, iy + 8, 300, 28), option.Name, _label);
                Hint(new Rect(x, iy, 300, 44), option.Help);
                // The option works out its selected index from the current settings, so the
                // highlight follows whichever preset or single choice was last applied.
                int selected = option.IndexOf(C.Settings);
                // Shares the space right of the 300-pixel label column among the values, less the
                // 12-pixel gaps. Example: width 936 with 3 values gives (936 - 300 - 24) / 3 =
                // 204.
                float each = (width - 300 - 12 * (option.Values.Length - 1)) / option.Values.Length;
                for (int j = 0; j < option.Values.Length; j++)
                {
                    Rect cell = new Rect(x + 300 + j * (each + 12), iy, each, 40);
                    // Clicking the already-selected value sends no command.
                    if (Button(cell, option.Labels[j], true, j == selected) && j != selected) CommandFeedback(C.SetDifficultyOption(option.Id, j));
                    Hint(cell, option.Help);
                }
                iy += 56;
            }
            PanelFooter(r);
            // Done closes the overlay, just as Escape does above.
            if (IconButton(new Rect(r.xMax - 224, r.yMax - 64, 200, 44), UiIcon.Back, "Done", "Back to the Escape menu (Escape).", true, true)) _difficultyOpen = false;
        }

        /// <summary>
        /// run is handed on uncalled, and enabled defaults to true.
        /// </summary>
        internal void DevAction(Rect r, string label, string tip, Func<CommandResult> run, bool enabled = true)
        {
            DeveloperCampaignPanel.DevAction(r, label, tip, run, enabled);
        }

        internal void DevBox(Rect r, string title)
        {
            DeveloperCampaignPanel.DevBox(r, title);
        }

        /// <summary>
        /// The scroll position is passed by reference so that the panel's changes reach the
        /// caller's field.
        /// </summary>
        internal void DevList(Rect r, ref Vector2 scroll, int count, float rowHeight, Action<Rect, int> drawRow, string empty)
        {
            DeveloperCampaignPanel.DevList(r, ref scroll, count, rowHeight, drawRow, empty);
        }

        internal bool DevRow(Rect row, bool selected, string left, string right, string tip)
        {
            return DeveloperCampaignPanel.DevRow(row, selected, left, right, tip);
        }

        internal void DrawDeveloperClanTab(Rect body)
        {
            DeveloperCampaignPanel.DrawDeveloperClanTab(body);
        }

        internal void DrawDeveloperPartyTab(Rect body)
        {
            DeveloperCampaignPanel.DrawDeveloperPartyTab(body);
        }

        internal void DrawDeveloperWorldTab(Rect body)
        {
            DeveloperCampaignPanel.DrawDeveloperWorldTab(body);
        }

        internal void UpdateDeveloperSkip()
        {
            DeveloperCampaignPanel.UpdateDeveloperSkip();
        }

        internal void StopDeveloperSkip(string stopped)
        {
            DeveloperCampaignPanel.StopDeveloperSkip(stopped);
        }

        internal void DrawSidePanel(float w, float h)
        {
            SelectionPanel.DrawSidePanel(w, h);
        }

        internal void NotifyCommand(CommandResult result)
        {
            SelectionPanel.NotifyCommand(result);
        }

        internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip)
        {
            SelectionPanel.SelectionValue(x, ref y, width, icon, value, tooltip);
        }

        /// <summary>
        /// Static, so it can be called without a CampaignUi instance.
        /// </summary>
        internal static UiIcon SelectionSettlementIcon(SettlementType type)
        {
            return TabsBannerlord.Plugin.SelectionPanel.SelectionSettlementIcon(type);
        }

        internal void DrawCreationStartPage(Rect left, Rect side, List<ScenarioDef> scenarios, ScenarioDef scenario, PlayerStartDef start)
        {
            CreationStartPanel.DrawCreationStartPage(left, side, scenarios, scenario, start);
        }

        internal float DrawDeploymentFormations(BattleSession battle, float x, float y, int count)
        {
            return DeploymentFormationsPanel.DrawDeploymentFormations(battle, x, y, count);
        }

        /// <summary>
        /// By default opens tab 0 with nothing selected.
        /// </summary>
        internal void OpenJournal(int tab = 0, string select = "")
        {
            JournalPanel.OpenJournal(tab, select);
        }

        internal void CloseJournal()
        {
            JournalPanel.CloseJournal();
        }

        internal void DrawJournal(float w, float h)
        {
            JournalPanel.DrawJournal(w, h);
        }

        internal Rect MapTrackerRect => JournalPanel.MapTrackerRect;

        internal void DrawQuestTracker()
        {
            JournalPanel.DrawQuestTracker();
        }

        internal void DrawSitesAndQuestMarker()
        {
            JournalPanel.DrawSitesAndQuestMarker();
        }

        internal Rect MapExploreRect => JournalPanel.MapExploreRect;

        internal bool ExploreVisible => JournalPanel.ExploreVisible;

        internal void DrawExploreButton()
        {
            JournalPanel.DrawExploreButton();
        }

        /// <summary>
        /// defectionReason and cooldown are passed straight through to build the tooltip text.
        /// </summary>
        internal string ClanAllegianceTooltip(Clan clan, string defectionReason, long cooldown)
        {
            return ClanAllegiancePanel.ClanAllegianceTooltip(clan, defectionReason, cooldown);
        }

        internal string ClanAllegianceSnapshot(string clanId)
        {
            return ClanAllegiancePanel.ClanAllegianceSnapshot(clanId);
        }

        internal void DrawClanAllegianceAction(Rect r, Clan clan)
        {
            ClanAllegiancePanel.DrawClanAllegianceAction(r, clan);
        }
    }
}
