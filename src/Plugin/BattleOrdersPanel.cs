/*
 * Lays out and draws the battle HUD in GUI units, which are screen pixels divided by the host's
 * scale: the order bar at the bottom left, the feed box at the bottom right, a feedback note just
 * above the bar, and a text overlay at the top right. The rectangle methods compute geometry
 * without drawing, so BattlePointerOverUi tests the mouse against the same boxes that are drawn.
 * Clicks go straight to BattleSession methods. The deployment panel's methods each take an x and
 * return the next free x, so a caller can chain them along one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The battle HUD's order bar (group toggles, movement orders, formations, fire orders and, in a siege,
    /// the siege routes), the order feedback line, the feed's frame and the performance overlay.
    /// </summary>
    internal sealed class BattleOrdersPanel
    {
        readonly CampaignUi Ui;
        internal BattleOrdersPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// The plugin is reached through the host panel rather than held here.
        /// </summary>
        BannerlordPlugin _p => Ui._p;
        /// <summary>
        /// FeedWidth is the wrap width for feed text; the feed's height measurement and its
        /// rectangle both depend on it.
        /// </summary>
        const float RowH = 36f, Pad = 10f, FeedWidth = 336f;
        static readonly (FireOrder Order, UiIcon Icon, string Label, string Tip)[] Fire =
        {
            (FireOrder.AtWill, UiIcon.Bow, "Fire at will", "Archers shoot whatever they see."),
            (FireOrder.HoldFire, UiIcon.Blocked, "Hold fire", "Archers keep their arrows."),
            (FireOrder.Focus, UiIcon.Marker, "Focus", "Archers shoot at the nearest enemy formation."),
        };

        /// <summary>
        /// The bar is as wide as the wider of two rows: the movement orders (each button's width
        /// plus a 4-unit gap) or seven 68-unit tabs (select-all plus the group tabs). Padding is
        /// then added on both sides.
        /// </summary>
        static float Width => Mathf.Max(CampaignUi.BattleMovementOrders.Sum(o => o.width + 4f), 7 * 68f) + 2 * Pad;

        internal static Rect BattleOrdersRect(BattleSession b, float h)
        {
            // A siege adds a fifth row for the routes, and a null battle counts as four rows. With
            // four rows the bar is 4 * 40 + 20 = 180 units tall; with five it is 220.
            int rows = b != null && b.IsSiegeBattle ? 5 : 4;
            float height = rows * (RowH + 4f) + 2 * Pad;
            // The bar is anchored 12 units from the left and bottom edges, so it grows upward as
            // rows are added.
            return new Rect(12f, h - height - 12f, Width, height);
        }

        /// <summary>
        /// Input.mousePosition counts from the bottom-left in raw pixels. Here y is flipped to the
        /// GUI's top-left origin and both axes are divided by the scale, so the point matches the
        /// scaled rectangles.
        /// </summary>
        Vector2 Pointer => new Vector2(Input.mousePosition.x / Ui._scale, (UnityEngine.Screen.height - Input.mousePosition.y) / Ui._scale);

        internal bool BattlePointerOverUi()
        {
            BattleSession b = _p.ActiveBattle;
            if (b == null) return false;
            // Screen size is converted into the same scaled units that the rectangles use.
            float w = UnityEngine.Screen.width / Ui._scale, h = UnityEngine.Screen.height / Ui._scale;
            Vector2 m = Pointer;
            return BattleOrdersRect(b, h).Contains(m) || BattleFeedRect(b, w, h).Contains(m);
        }

        internal float FeedLineHeight(string line) => Ui._battleFeedLabel.CalcHeight(new GUIContent(line), FeedWidth);

        internal Rect BattleFeedRect(BattleSession battle, float w, float h)
        {
            // An empty feed returns a zero-size rectangle at the bottom-right corner, which
            // Contains never matches.
            if (battle == null || battle.Feed.Count == 0) return new Rect(w - 12f, h - 12f, 0f, 0f);
            // The results screen keeps only the last two lines; otherwise the last three are
            // shown.
            int limit = battle.Phase == BattlePhase.Results ? 2 : 3;
            // Height is 44 units of frame plus each shown line's wrapped height plus 6. For
            // example, two 18-unit lines give 44 + 24 + 24 = 92.
            float height = 44f + battle.Feed.Skip(Math.Max(0, battle.Feed.Count - limit)).Sum(line => FeedLineHeight(line) + 6f);
            // The box is 24 units wider than the text, and its right edge sits at w - 12.
            return new Rect(w - FeedWidth - 36f, h - height - 12f, FeedWidth + 24f, height);
        }

        internal void DrawBattleOrders(BattleSession b, float w, float h)
        {
            // Tournaments and town visits draw no order bar.
            if (b == null || b.IsTournament || b.IsTownVisit) return;
            Rect r = BattleOrdersRect(b, h);
            Ui.Board(r, false);
            float x = r.x + Pad, y = r.y + Pad;
            // Row one holds the select-all tab, then one tab per group, numbered from 1 and
            // highlighted while that group is selected.
            if (Ui.TabButton(new Rect(x, y, 64f, RowH), UiIcon.List, "0", "Select every formation. [0]", true)) b.Orders.SelectAll();
            // The loop is bounded by both arrays, so a shorter icon list cannot index past its
            // end.
            for (int i = 0; i < OrderSystem.Groups.Length && i < CampaignUi.BattleGroupIcons.Length; i++)
            {
                string g = OrderSystem.Groups[i];
                if (Ui.TabButton(new Rect(x + 68f * (i + 1), y, 64f, RowH), CampaignUi.BattleGroupIcons[i], (i + 1).ToString(),
                    "Select or drop " + g + ". [" + (i + 1) + "]", true, b.Orders.IsSelected(g))) b.Orders.ToggleGroup(g);
            }
            y += RowH + 4f;
            // The armed cursor order is read once per draw, and its button shows as active.
            GroupOrder? armed = b.CursorOrderArmed;
            foreach (var o in CampaignUi.BattleMovementOrders)
            {
                if (Ui.TabButton(new Rect(x, y, o.width, RowH), o.icon, o.key, o.hint + " [" + o.key + "]", true, armed == o.order))
                {
                    // Move and Face need a ground click, so they arm the cursor; every other order
                    // is sent at once.
                    if (o.order == GroupOrder.Move || o.order == GroupOrder.Face) b.ArmCursorOrder(o.order);
                    else b.CommandOrder(o.order);
                }
                x += o.width + 4f;
            }
            x = r.x + Pad; y += RowH + 4f;
            // The formation arrays are indexed in parallel with DeploymentFormations as the bound,
            // so the icon, name and hint arrays must be at least as long.
            for (int i = 0; i < CampaignUi.DeploymentFormations.Length; i++)
            {
                if (Ui.IconButton(new Rect(x, y, 140f, RowH), CampaignUi.DeploymentFormationIcons[i], CampaignUi.DeploymentFormationNames[i],
                    CampaignUi.DeploymentFormationHints[i])) b.CommandFormation(CampaignUi.DeploymentFormations[i]);
                x += 144f;
            }
            x = r.x + Pad; y += RowH + 4f;
            foreach (var f in Fire)
            {
                if (Ui.IconButton(new Rect(x, y, 150f, RowH), f.Icon, f.Label, f.Tip)) b.CommandFire(f.Order);
                x += 154f;
            }
            // Only sieges draw the routes row, which matches the fifth row counted in
            // BattleOrdersRect.
            if (!b.IsSiegeBattle) return;
            x = r.x + Pad; y += RowH + 4f;
            foreach (var s in CampaignUi.BattleSiegeRoutes)
            {
                if (Ui.IconButton(new Rect(x, y, s.width, RowH), s.icon, s.label, s.hint)) b.ToggleSiegeRoute(s.route);
                x += s.width + 4f;
            }
        }

        internal void DrawBattleOrderFeedback(BattleSession b, float h)
        {
            // A null battle or null feedback becomes an empty line, and nothing is drawn.
            string line = b?.OrderFeedback ?? "";
            if (line.Length == 0) return;
            Rect orders = BattleOrdersRect(b, h);
            // The note sits 40 units above the bar. Its width is the text width plus 32, capped at
            // 640.
            var r = new Rect(orders.x, orders.y - 40f, Mathf.Min(640f, Ui._small.CalcSize(new GUIContent(line)).x + 32f), 32f);
            Ui.Document(r, PaperKind.Note);
            GUI.Label(new Rect(r.x + 16f, r.y, r.width - 24f, r.height), line, Ui._small);
        }

        internal string PerfOverlayText() => BattlePerf.Report() + "\n" + PerfMonitor.Report();

        internal Rect PerfOverlayRect(float w, string text)
        {
            Vector2 size = Ui._small.CalcSize(new GUIContent(text));
            // The overlay is sized to the unwrapped text and placed 12 units from the top, with
            // its right edge at w - 12.
            return new Rect(w - size.x - 36f, 12f, size.x + 24f, size.y + 16f);
        }

        internal void DrawPerfOverlay(float w, string text)
        {
            Rect r = PerfOverlayRect(w, text);
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.7f));
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, r.height - 16f), text, Ui._small);
        }
    }

    /// <summary>
    /// Orders given during deployment: the queue that runs when the battle begins, and the fire
    /// orders and siege routes, which apply to the selected troops' formations (or all of them).
    /// </summary>
    internal sealed class DeploymentOrdersPanel
    {
        readonly CampaignUi Ui;
        internal DeploymentOrdersPanel(CampaignUi host) { Ui = host; }
        static readonly (FireOrder Order, UiIcon Icon, string Label, string Tip)[] Fire =
        {
            (FireOrder.AtWill, UiIcon.Bow, "At will", "Archers shoot whatever they see."),
            (FireOrder.HoldFire, UiIcon.Blocked, "Hold", "Archers keep their arrows until told."),
            (FireOrder.Focus, UiIcon.Marker, "Focus", "Archers shoot at the nearest enemy formation."),
        };

        /// <summary>
        /// A null or empty list means every formation. For example, ["Archers", "Cavalry"] gives
        /// "Applies to Archers, Cavalry."
        /// </summary>
        internal static string AppliesTo(List<string> groups)
            => groups == null || groups.Count == 0 ? "Applies to every formation." : "Applies to " + string.Join(", ", groups) + ".";

        /// <summary>Queue buttons for the selected troops; returns the right edge.</summary>
        internal float DrawDeploymentQueue(BattleSession battle, float x, float y, int selectedCount)
        {
            foreach (var o in CampaignUi.DeploymentQueueOrders)
            {
                // A button shows as queued when any entry in the whole queue matches its order.
                bool queued = Enumerable.Range(0, battle.QueuedDeploymentOrderCount).Any(i => battle.GetDeploymentQueuedOrder(i) == o.order);
                // With no troops selected, the button is disabled and its tip says to select
                // troops.
                if (Ui.TabButton(new Rect(x, y, o.width, 30f), o.icon, o.key, selectedCount > 0 ? o.hint : "Select troops first.", selectedCount > 0, queued))
                {
                    // Move waits for a ground click; the others are queued at once.
                    if (o.order == GroupOrder.Move) battle.ArmDeploymentMove();
                    else battle.QueueDeploymentOrder(o.order, null);
                }
                x += o.width + 4f;
            }
            return x;
        }

        internal float DrawFireButtons(BattleSession battle, float x, float y, List<string> groups, string applies)
        {
            foreach (var f in Fire)
            {
                // The group list is passed on unchanged with the fire order, and the tooltip
                // appends the applies-to line.
                if (Ui.IconButton(new Rect(x, y, 110f, 30f), f.Icon, f.Label, f.Tip + "\n" + applies)) battle.CommandFire(f.Order, groups);
                x += 114f;
            }
            return x;
        }

        internal float DrawSiegeToggles(BattleSession battle, float x, float y, List<string> groups, string applies)
        {
            foreach (var s in CampaignUi.BattleSiegeRoutes)
            {
                if (Ui.IconButton(new Rect(x, y, s.width, 30f), s.icon, s.label, s.hint + "\n" + applies)) battle.ToggleSiegeRoute(s.route, groups);
                x += s.width + 4f;
            }
            return x;
        }
    }
}
