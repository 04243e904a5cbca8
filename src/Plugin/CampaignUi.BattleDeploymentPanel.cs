using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using Landfall.TABS;
using UnityEngine;

namespace TabsBannerlord.Plugin;

// Pre-battle placement: the badges over the opening force, the header, the feedback strip
// and the order panel along the bottom. Only the opening force is placed; reserves come
// on during the battle.
sealed class BattleDeploymentPanel {
    readonly CampaignUi Ui;
    internal BattleDeploymentPanel(CampaignUi host) {
        Ui = host;
    }
    Campaign C => Ui.C;
    static UiIcon[] DeploymentGroupIcons => CampaignUi.DeploymentGroupIcons;
    UiScreen Screen => Ui.Screen;
    GUIStyle _battleFeedLabel => Ui._battleFeedLabel;
    BannerlordPlugin _p => Ui._p;
    float _scale => Ui._scale;
    GUIStyle _stripLabel => Ui._stripLabel;
    GUIStyle _stripLabelBase => Ui._stripLabelBase;
    internal static Rect DeploymentHeaderRect(float w) {
        return new Rect(w / 2 - 320, 12, 640, 46);
    }
    internal static Rect DeploymentFeedbackRect(float w) {
        return new Rect(w / 2 - 430, 62, 860, 26);
    }
    internal static bool DeploymentSiegeOrders(BattleSession battle) {
        // Siege toggles are offered only when the player is the attacker in a siege.
        return battle.IsSiegeBattle && battle.Plan.PlayerSide == BattleSide.Attacker;
    }
    internal static Rect DeploymentPanelRect(BattleSession battle, float w, float h) {
        return new Rect(w / 2 - 630, h - 124, 1260, 114);
    }
    internal bool DeploymentPointerOverUi() {
        BattleSession battle = _p.ActiveBattle;
        if (Screen != UiScreen.BattleHud || battle == null
            || battle.Phase != BattlePhase.Deploying) return false;
        // While aiming with the free camera the cross is the pointer, so no panel blocks it.
        if (battle.DeploymentAiming) return false;
        // The floor keeps the divisor at 0.1 or more, even for a zero or negative scale.
        float s = Mathf.Max(0.1f, _scale);
        float w = UnityEngine.Screen.width / s, h = UnityEngine.Screen.height / s;
        // Input.mousePosition counts y from the bottom; flipping and scaling it puts it in the
        // same space as the rects it is tested against.
        Vector2 p = new Vector2(Input.mousePosition.x / s,
            (UnityEngine.Screen.height - Input.mousePosition.y) / s);
        if (DeploymentHeaderRect(w).Contains(p) || DeploymentFeedbackRect(w).Contains(p)
            || DeploymentPanelRect(battle, w, h).Contains(p)) return true;
        Camera camera = Camera.main;
        if (camera == null) return false;
        // This is the same visibility test as drawing, so a badge that is not shown never blocks
        // the pointer.
        foreach (Combatant troop in battle.DeployableTroops) {
            if (DeploymentBadge(battle, troop, camera, w, h, out Rect badge) && badge.Contains(p))
                return true;
        }
        return false;
    }
    internal void DrawBattleDeployment(BattleSession battle, float w, float h) {
        List<Combatant> deployable = battle.DeployableTroops.ToList();
        Rect header = DeploymentHeaderRect(w), panel = DeploymentPanelRect(battle, w, h);
        Camera camera = Camera.main;
        bool aiming = battle.DeploymentAiming;
        if (camera != null) {
            DrawDeploymentBoundary(battle, camera, w, h);
            DrawDeploymentPreview(battle, camera, w, h);
            // Badge clicks are ignored while aiming.
            foreach (Combatant troop in deployable) {
                if (!DeploymentBadge(battle, troop, camera, w, h, out Rect badge)) continue;
                bool on = battle.DeploymentSelection.Contains(troop.Id);
                string troopName = C?.UnitDef(troop.UnitId)?.Name ?? troop.UnitId;
                // An order queued for battle start is shown with the troop it is set on.
                GroupOrder? queued = battle.GetDeploymentQueuedOrder(troop.Id);
                string note = (troop.IsHero ? "Hero · " : "") + troopName
                    + "\nClick to select; Shift-click to add or remove."
                    + (queued.HasValue ? "\nAt battle start: " + OrderSystem.OrderName(queued.Value) : "");
                // IconButton runs before the aiming check, so the badge and its tooltip still draw
                // while aiming.
                if (Ui.IconButton(badge, troop.IsHero ? UiIcon.Hero : Ui.UnitIcon(troop.UnitId),
                        "", note, true, on) && !aiming)
                    battle.SelectDeploymentUnit(troop.Id, Event.current.shift);
                if (on) Ui.Outline(new Rect(badge.x - 2, badge.y - 2, badge.width + 4, badge.height + 4),
                    Ui.Brass, 1f);
            }
        }
        // Only troops in the opening force are counted, so selection ids outside it do not add to
        // the total.
        int selected = deployable.Count(t => battle.DeploymentSelection.Contains(t.Id));
        Ui.Board(header);
        Ui.Icon(new Rect(header.x + 12, header.y + 10, 26, 26),
            battle.IsSiegeBattle ? UiIcon.Siege : UiIcon.Orders);
        Ui.Title(new Rect(header.x + 48, header.y + 9, 150, 28), "Deployment");
        Ui.IconValue(new Rect(header.x + 206, header.y + 10, 168, 26), UiIcon.Party,
            deployable.Count.ToString() + " on the field",
            "Your opening force. Reserves come on during the battle.");
        Ui.IconValue(new Rect(header.x + 380, header.y + 10, 124, 26), UiIcon.Check,
            selected.ToString() + " selected", "The selected troops move and rotate together.",
            selected > 0 ? Ui.Brass : Ui.Muted);
        if (battle.QueuedDeploymentOrderCount > 0)
            Ui.IconValue(new Rect(header.x + 506, header.y + 10, 88, 26), UiIcon.Clock,
                battle.QueuedDeploymentOrderCount.ToString(),
                "Troops with an order waiting for Begin battle. " + battle.DeploymentOrderSummary);
        Ui.Icon(new Rect(header.xMax - 38, header.y + 11, 24, 24), UiIcon.Help, Ui.Muted,
            DeploymentHeaderHelp(battle.IsSiegeBattle));
        DrawDeploymentFeedback(battle, w, h);
        Ui.Board(panel);
        float x = panel.x + 12, y = panel.y + 8;
        // An empty force counts as not all selected, so the All button is never lit with nothing
        // to select.
        bool all = deployable.Count > 0 && deployable.All(t => battle.DeploymentSelection.Contains(t.Id));
        if (Ui.IconButton(new Rect(x, y, 92, 30), UiIcon.Party, "0 · All",
            "Select every troop in your opening force. [0]", deployable.Count > 0, all))
            battle.SelectAllDeployment();
        for (int i = 0; i < OrderSystem.Groups.Length; i++) {
            string group = OrderSystem.Groups[i];
            List<Combatant> troops = deployable.Where(t => t.Group == group).ToList();
            bool full = troops.Count > 0 && troops.All(t => battle.DeploymentSelection.Contains(t.Id));
            // group[0] needs a non-empty group name.
            string tip = char.ToUpperInvariant(group[0]) + group.Substring(1) + ": "
                + troops.Count + " troops. [" + (i + 1) + "]\nShift-click adds this formation.";
            // Group buttons sit 96 apart after the All button. Six end at x + 96 + 5·96 + 92 = x +
            // 668, before the formation controls at x + 684. DeploymentGroupIcons needs an entry
            // for each group.
            if (Ui.IconButton(new Rect(x + 96 + i * 96, y, 92, 30), DeploymentGroupIcons[i],
                (i + 1) + " · " + troops.Count, tip, troops.Count > 0, full))
                battle.SelectDeploymentGroup(group, Event.current.shift);
        }
        Ui.DrawDeploymentFormations(battle, x + 672 + 12, y, selected);
        y = panel.y + 42;
        if (Ui.IconButton(new Rect(x, y, 64, 30), UiIcon.Back, "Q",
            "Turn the selection 15 degrees left. [Q]", selected > 0)) battle.RotateDeployment(-15f);
        if (Ui.IconButton(new Rect(x + 68, y, 60, 30), UiIcon.Play, "E",
            "Turn the selection 15 degrees right. [E]", selected > 0)) battle.RotateDeployment(15f);
        if (Ui.IconButton(new Rect(x + 132, y, 88, 30), UiIcon.Tactics, "Reset",
            "Back to the opening positions and facing. Clears queued orders.",
            deployable.Count > 0)) battle.ResetDeployment();
        Ui.DrawDeploymentQueue(battle, x + 232, y, selected);
        if (Ui.IconButton(new Rect(panel.xMax - 256, y, 98, 30), UiIcon.Back, "Cancel",
            _p.IsPractice ? "End the practice and go back to your campaign. [F9]"
            : _p.IsDeveloperSiege ? "End this test and return to the developer tools. [F9]"
            : "Back to the encounter without fighting.",
            !_p.IsDeveloperSiege || _p.CanEndDeveloperSiege)) {
            // Nothing after this is drawn in the frame the player cancels.
            _p.ReturnFromBattle();
            return;
        }
        if (Ui.IconButton(new Rect(panel.xMax - 152, y, 140, 30), UiIcon.Sword, "Begin battle",
            "Start the battle with these positions. [Enter]", true, true)) battle.RequestBattleStart();
        y = panel.y + 76;
        List<string> fireGroups = battle.DeploymentOrderGroups();
        // One fireGroups list scopes both the fire buttons and the siege toggles, so both act on
        // the same groups.
        string fireScope = CampaignUi.AppliesTo(fireGroups)
            + " (The groups of the selected troops, or every group when nothing is selected; "
            + "carried into the battle.)";
        float fireEnd = Ui.DrawFireButtons(battle, x, y, fireGroups, fireScope);
        if (DeploymentSiegeOrders(battle))
            Ui.DrawSiegeToggles(battle, fireEnd + 16, y, fireGroups, fireScope);
    }
    static string DeploymentHeaderHelp(bool siege) {
        return "Click a troop or its badge to select it; Shift adds or removes.\n"
            + "1–6 select a formation; 0 selects all. Shift adds another formation.\n"
            + "Pick a layout from the formation symbols. Frontage sets men per rank, spacing the gaps.\n"
            + "A formation that won't fit slides inward as a whole. Obstacles still block it.\n"
            + "Layouts only set where troops start and which way they face. Once the fighting starts it's TABS AI and your orders.\n"
            + "Right-click inside the gold boundary to place them.\n"
            + "F1 Hold, F2 Attack, F3 Move, F4 Retreat, F5 Charge, F8 Follow: queue orders for the selection. Nobody moves until Begin battle.\n"
            + "Fire and siege orders apply to each selected troop's whole group (all groups "
            + "if nothing's selected) and carry into battle.\n"
            + "Point at ground and press F3, or click F3 Move then click the ground. Escape/right-click cancels targeting.\n"
            + "Move targets can be outside your starting area. Reserves keep their usual orders.\n"
            + "Q / E rotate the selection. Reset restores the opening formation.\n"
            + "WASD moves the camera; the wheel zooms. F switches to the free camera and back: fly anywhere, look with the mouse.\n"
            + "In the free camera the cross in the middle does what the pointer does: click selects, right-click places, F3 orders a move.\n"
            + "Hold Alt in the free camera to bring the pointer back and hold the view, for the formation and order buttons.\n"
            + "Enter starts the battle. Only the opening force can be placed; reserves come later."
            + (siege ? "\nSiege: attackers deploy on or behind the engine line, out of the engine lanes. Troops on "
               + "Attack crew the ram and towers, climb ladders and storm breaches; archers hold a firing line.\n"
               + "Siege orders shut a group out of an engine or way in, so it uses the others. A group with no way left waits in reserve.\n"
               + "Defenders man the walls, ladder tops and gate by themselves. Hold, Move and Retreat always win." : "");
    }
    internal void DrawDeploymentFeedback(BattleSession battle, float w, float h) {
        Rect r = DeploymentFeedbackRect(w);
        Ui.Board(r, false);
        if (battle.DeploymentAiming) DrawDeploymentCross(battle, w, h);
        string feedback = !string.IsNullOrEmpty(battle.DeploymentFeedback)
            ? battle.DeploymentFeedback
            : battle.DeploymentPointerFree
                ? "Pointer: click troops, ground and the formation buttons · let go of Alt to look around again"
                : battle.DeploymentLooking
                    ? "Free camera: WASD flies · cross: click selects, right-click places · "
                      + "hold Alt for the pointer · F leaves"
                    : "Right-click to position · F1–F5, F8 queue starting orders · Q / E rotate · F free camera · Enter begins";
        // The centred strip style is rebuilt whenever the feed label style changes.
        if (!ReferenceEquals(_stripLabelBase, _battleFeedLabel)) {
            // ReferenceEquals compares instances, so a new feed style rebuilds the strip style
            // even when its settings match.
            Ui._stripLabelBase = _battleFeedLabel;
            Ui._stripLabel = new GUIStyle(_battleFeedLabel) { alignment = TextAnchor.MiddleCenter };
        }
        // The tooltip always carries the non-siege help text.
        GUI.Label(new Rect(r.x + 12, r.y + 2, r.width - 24, r.height - 4),
            new GUIContent(feedback, DeploymentHeaderHelp(false)), _stripLabel);
    }
    // The free camera's aiming cross at the middle of the view: brass when the selection can
    // be placed where it would land, red when it cannot, white with nothing selected.
    void DrawDeploymentCross(BattleSession battle, float w, float h) {
        Vector2 c = new Vector2(w / 2, h / 2);
        // An empty preview counts as placeable, so the cross turns red only when a preview exists
        // and is invalid.
        Color on = battle.DeploymentSelection.Count > 0
            ? (battle.DeploymentPreviewValid || battle.DeploymentPreview.Count == 0
                ? Ui.Brass : new Color(0.86f, 0.32f, 0.26f))
            : new Color(1f, 1f, 1f, 0.8f);
        Color shadow = new Color(0, 0, 0, 0.55f);
        // The shadow pass comes first, grown by 1 on every side, and the colour goes on top. Each
        // arm starts 3 units from the centre, leaving a gap there.
        foreach ((Color col, float g) in new[] { (shadow, 1f), (on, 0f) }) {
            Ui.Fill(new Rect(c.x - 11 - g, c.y - 1 - g, 8 + g * 2, 2 + g * 2), col);
            Ui.Fill(new Rect(c.x + 3 - g, c.y - 1 - g, 8 + g * 2, 2 + g * 2), col);
            Ui.Fill(new Rect(c.x - 1 - g, c.y - 11 - g, 2 + g * 2, 8 + g * 2), col);
            Ui.Fill(new Rect(c.x - 1 - g, c.y + 3 - g, 2 + g * 2, 8 + g * 2), col);
        }
    }
    internal bool DeploymentBadge(BattleSession battle, Combatant troop, Camera camera, float w, float h,
        out Rect badge) {
        badge = default;
        Unit unit = battle.UnitOf(troop.Id);
        if (unit == null || !DeploymentProject(camera,
            TabsAdapter.Position(unit) + Vector3.up * 2.5f,
            out Vector2 p)) return false;
        // This is a 30×30 square centred on the point projected 2.5 units above the unit, with its
        // bottom edge on that point.
        badge = new Rect(p.x - 15, p.y - 30, 30, 30);
        // A badge within 2 units of the screen edge, or one over the header, feedback strip or
        // order panel, is not shown. It then cannot take clicks meant for those.
        return badge.x >= 2 && badge.y >= 2 && badge.xMax <= w - 2 && badge.yMax <= h - 2
            && !badge.Overlaps(DeploymentHeaderRect(w)) && !badge.Overlaps(DeploymentFeedbackRect(w))
            && !badge.Overlaps(DeploymentPanelRect(battle, w, h));
    }
    internal bool DeploymentProject(Camera camera, Vector3 position, out Vector2 point) {
        Vector3 p = camera.WorldToScreenPoint(position);
        // Screen y grows upward and GUI y downward. Both coordinates are divided by the UI scale
        // to match the unscaled panel rects.
        point = new Vector2(p.x / _scale, (UnityEngine.Screen.height - p.y) / _scale);
        // Explicit finite gate: a behind-camera or NaN projection must not drift a badge offscreen.
        return p.z > camera.nearClipPlane && !float.IsNaN(point.x) && !float.IsNaN(point.y)
            && !float.IsInfinity(point.x) && !float.IsInfinity(point.y);
    }
    internal void DrawDeploymentPreview(BattleSession battle, Camera camera, float w, float h) {
        IReadOnlyDictionary<int, Vector3> positions = battle.DeploymentPreview;
        if (positions == null || positions.Count == 0) return;
        Color tick = battle.DeploymentPreviewValid
            ? new Color(0.53f, 0.9f, 0.63f, 0.95f) : new Color(1f, 0.38f, 0.28f, 0.95f);
        foreach (Vector3 where in positions.Values) {
            if (!DeploymentProject(camera, where + Vector3.up * 0.2f, out Vector2 p)) continue;
            // Marks within 8 units of the screen edge are skipped rather than clipped.
            if (p.x < 8 || p.y < 8 || p.x > w - 8 || p.y > h - 8) continue;
            Ui.Outline(new Rect(p.x - 7, p.y - 5, 14, 10), tick, 2f);
            Ui.Fill(new Rect(p.x - 1, p.y - 1, 2, 2), tick);
        }
    }
    internal void DrawDeploymentBoundary(BattleSession battle, Camera camera, float w, float h) {
        IReadOnlyList<Vector3> boundary = battle.DeploymentBoundary;
        // Boundary dots draw on Repaint only, and fewer than two points make no line.
        if (boundary == null || boundary.Count < 2 || Event.current.type != EventType.Repaint) return;
        Rect viewport = new Rect(2, 2, w - 4, h - 4);
        for (int i = 0; i < boundary.Count; i++) {
            // The last point joins back to the first, so the boundary draws as a closed loop.
            if (!DeploymentProject(camera, boundary[i] + Vector3.up * 0.2f, out Vector2 from)
                || !DeploymentProject(camera, boundary[(i + 1) % boundary.Count] + Vector3.up * 0.2f,
                    out Vector2 to) || !ClipDeploymentLine(viewport, ref from, ref to)) continue;
            float length = Vector2.Distance(from, to);
            // Both ends clipped to nearly the same point: nothing to draw.
            if (length < 1) continue;
            // A dot goes every 8 units along the clipped segment; d = 0 puts one at each segment's
            // start.
            for (float d = 0; d <= length; d += 8) {
                Vector2 dot = Vector2.Lerp(from, to, d / length);
                Ui.Fill(new Rect(dot.x - 1.5f, dot.y - 1.5f, 3, 3), Ui.Brass);
            }
        }
    }
    // Liang–Barsky in screen space: clips a projected boundary segment to the given bounds.
    // True when any of it is left in view.
    internal static bool ClipDeploymentLine(Rect bounds, ref Vector2 from, ref Vector2 to) {
        Vector2 delta = to - from;
        float start = 0, end = 1;
        if (!ClipDeploymentEdge(-delta.x, from.x - bounds.xMin, ref start, ref end)
            || !ClipDeploymentEdge(delta.x, bounds.xMax - from.x, ref start, ref end)
            || !ClipDeploymentEdge(-delta.y, from.y - bounds.yMin, ref start, ref end)
            || !ClipDeploymentEdge(delta.y, bounds.yMax - from.y, ref start, ref end)) return false;
        // to is set first because it is computed from the unclipped from; swapping the two lines
        // would measure the far end from the already-moved start.
        to = from + end * delta;
        from = from + start * delta;
        return true;
    }

    // One side of ClipDeploymentLine: keep the part of the hop that is inside this edge
    // (direction and offset per Liang–Barsky), false once nothing is left.
    internal static bool ClipDeploymentEdge(float direction, float offset, ref float start, ref float end) {
        // A hop parallel to this edge is never cut: it lies wholly inside when offset >= 0 and
        // wholly outside otherwise.
        if (Math.Abs(direction) < 0.0001f) return offset >= 0;
        // A negative direction means the hop enters through this edge, so at raises start; a
        // positive one leaves through it and lowers end. From x −10 to 90 against xMin 2:
        // direction −100, offset −12, at 0.12, so from moves to x 2.
        float at = offset / direction;
        if (direction < 0) start = Math.Max(start, at);
        else end = Math.Min(end, at);
        return start <= end;
    }
}
