using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;
using UnityEngine.UI;

namespace TabsBannerlord.Plugin
{
    internal sealed class SiegeWorksPanel
    {
        private readonly CampaignUi Ui;
        private SiegeCampView _campView;

        internal SiegeWorksPanel(CampaignUi host) => Ui = host;

        private Campaign C => Ui.C;
        private static SiegeEngineKind[] SiegeArtilleryChoices => CampaignUi.SiegeArtilleryChoices;
        private GUIStyle _button => Ui._button;
        private GUIStyle _mapLabel => Ui._mapLabel;
        private bool _siegeWorksExpanded => Ui._siegeWorksExpanded;

        /// <summary>
        /// The stored flag alone is not enough: the works only show while the player's siege is
        /// preparing or ready.
        /// </summary>
        internal bool SiegeWorksExpanded => _siegeWorksExpanded && C?.PlayerSiege != null
            && (C.PlayerSiege.Stage == SiegeStage.Preparing || C.PlayerSiege.Stage == SiegeStage.Ready);

        internal void ResetSiegeWorksView()
        {
            Ui._siegeWorksExpanded = true;
            // -1 means no emplacement is selected, so the build picker stays closed.
            Ui._siegeBuildSlot = -1;
            Ui._siegeWorksId = "";
        }

        // ---------------------------------------------------------- draw
        internal void DrawSiegeWorks(Rect panel, SiegeState siege, int selectedSlot)
        {
            float x = panel.x + 12f, width = panel.width - 24f;
            // The right 312 pixels are left for the side column: 300 wide plus a 12 pixel gap.
            Rect view = new Rect(x, panel.y + 108f, width - 312f, panel.height - 108f - 44f);
            DrawCampView(view, siege, selectedSlot);
            DrawSiegeSide(new Rect(view.xMax + 12f, view.y, 300f, view.height), siege, selectedSlot);
        }


        /// <summary>
        /// Releases the camp render.
        /// </summary>
        internal void DisposeCampView()
        {
            _campView?.Dispose();
            _campView = null;
        }

        // ---------------------------------------------------------- the camp, in the round
        private void DrawCampView(Rect view, SiegeState siege, int selectedSlot)
        {
            Ui.ViewBackdrop(view);
            // Created on first draw. After DisposeCampView the next draw builds a new one.
            _campView ??= new SiegeCampView();
            Event e = Event.current;
            // The 3D render and texture blit happen only on Repaint. Layout and input passes skip
            // them.
            if (e.type == EventType.Repaint)
            {
                _campView.Show(C, siege);
                // The render size is in screen pixels. A 600×400 view at scale 1.5 renders
                // 900×600.
                int w = Mathf.RoundToInt(view.width * Ui._scale);
                int h = Mathf.RoundToInt(view.height * Ui._scale);
                _campView.Render(w, h);
                if (_campView.Ready)
                {
                    GUI.DrawTexture(view, _campView.Texture, ScaleMode.StretchToFill, false);
                    _campView.DrawShots(view);
                }
            }
            // While the view isn't ready, every event pass stops here, so no labels or camera
            // input are handled. A non-empty Error replaces the placeholder text.
            if (!_campView.Ready)
            {
                GUI.Label(new Rect(view.x + 16f, view.center.y - 30f, view.width - 32f, 60f),
                    _campView.Error.Length > 0 ? _campView.Error : "Preparing the camp…", Ui._small);
                return;
            }
            SiegeWorksState works = siege.Works;
            double maxWall = C.SiegeWallMaxHealth(siege);
            // Walls first so the emplacements sit above them where the two overlap.
            for (int side = -1; side <= 1; side += 2)
            {
                // When Project returns false, that label isn't drawn this frame. Walls come before
                // the emplacements so the emplacements draw on top.
                if (!_campView.Project(SiegeCampView.WallSection(side), view, out Vector2 at)) continue;
                // With no works state yet, both walls show at full health.
                DrawSiegeWall(Fit(new Rect(at.x - 80f, at.y - 12f, 160f, 25f), view),
                    side < 0 ? "Left wall" : "Right wall",
                    side < 0 ? works != null ? works.LeftWallHealth : maxWall : works != null ? works.RightWallHealth : maxWall, maxWall);
            }
            // The defenders' engines.
            for (int i = 0; i < 4; i++)
            {
                if (!_campView.Project(SiegeCampView.DefenderSlot(i), view, out Vector2 at)) continue;
                DrawSiegeEngineSlot(Fit(new Rect(at.x - 42f, at.y - 46f, 84f, 40f), view),
                    siege, SiegeEngineAt(works?.Defenders, i), i, attacker: false, false);
            }
            // The attacker's seven.
            for (int slot = 0; slot < 7; slot++)
            {
                if (!_campView.Project(SiegeCampView.AttackerSlot(slot), view, out Vector2 at)) continue;
                // Clicking the selected emplacement again deselects it. Clicking another one
                // selects that one instead.
                if (DrawSiegeEngineSlot(Fit(new Rect(at.x - 46f, at.y - 48f, 92f, 44f), view),
                    siege, SiegeEngineAt(works?.Attackers, slot), slot, attacker: true,
                    selectedSlot == slot)) Ui._siegeBuildSlot = selectedSlot == slot ? -1 : slot;
            }
            // Orbit and scroll zoom, on our own hot control and only over the camp view.
            int camera = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.GetTypeForControl(camera))
            {
                case EventType.MouseDown:
                    if (view.Contains(e.mousePosition))
                    {
                        // Taking the hot control keeps the drag going after the cursor leaves the
                        // view, until the matching MouseUp releases it.
                        GUIUtility.hotControl = camera;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == camera)
                    {
                        // Horizontal drag turns faster than vertical. A 100 pixel drag orbits by
                        // 25 and 15.
                        _campView.Orbit(e.delta.x * 0.25f, e.delta.y * 0.15f);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == camera)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.ScrollWheel:
                    if (view.Contains(e.mousePosition))
                    {
                        // 0.9090909 is 1/1.1, so one notch in and one notch out return to the same
                        // zoom.
                        _campView.Zoom(e.delta.y > 0f ? 1.1f : 0.9090909f);
                        e.Use();
                    }
                    break;
            }
            // Back to the starting view.
            if (Ui.IconButton(new Rect(view.xMax - 40f, view.y + 6f, 34f, 30f),
                UiIcon.Center, "", "Back to the view from the camp.", true, false)) _campView.ResetView();
            // The hint stops 46 pixels short of the right edge to leave room for the reset button.
            Ui.Hint(new Rect(view.x, view.y, view.width - 46f, 36f),
                "Drag to look around, scroll to come closer. Click an emplacement to build there.");
        }

        /// <summary>
        /// Moves a label inside the view with a 2 pixel margin. Its size is never changed.
        /// </summary>
        private static Rect Fit(Rect r, Rect view)
        {
            float x = Mathf.Clamp(r.x, view.x + 2f, view.xMax - r.width - 2f);
            float y = Mathf.Clamp(r.y, view.y + 2f, view.yMax - r.height - 2f);
            return new Rect(x, y, r.width, r.height);
        }

        private void DrawSiegeSide(Rect r, SiegeState siege, int selectedSlot)
        {
            SiegeWorksState works = siege.Works;
            float x = r.x, w = r.width, y = r.y;
            double maxWall = C.SiegeWallMaxHealth(siege);
            Ui.SectionLabel(new Rect(x, y, w - 26f, 16f), "Walls"); y += 22f;
            DrawSiegeWall(new Rect(x, y, w, 25f), "Left wall", works != null ? works.LeftWallHealth : maxWall, maxWall);
            DrawSiegeWall(new Rect(x, y + 30f, w, 25f), "Right wall", works != null ? works.RightWallHealth : maxWall, maxWall);
            // Two 25-high rows at offsets 0 and 30, then a gap before the next section.
            y += 66f;

            Ui.SectionLabel(new Rect(x, y, w - 26f, 16f), "Your siege works");
            Ui.Icon(new Rect(x + w - 18f, y - 2f, 17f, 17f), UiIcon.Info, Ui.Muted,
                "Click an emplacement in the camp to queue or swap an engine. Let time pass to build and bombard.\nYour artillery goes for working defender engines first, then the walls. Their catapults go for your working artillery, then your towers and ram.\nOne build queue: lower-numbered slots first, then the towers and ram. The shooting doesn't stop while you build.");
            y += 24f;
            int engineering = C.SiegeEngineering(siege);
            double speed = SiegeWorksRules.EngineeringSpeed(engineering);
            Ui.IconValue(new Rect(x, y, w, 22f), UiIcon.Engineering, engineering + " · ×" + speed.ToString("0.##"),
                "Effective engineering: " + engineering + ". Construction speed: ×" + speed.ToString("0.##") + " (a trebuchet takes "
                + SiegeWorkTime(SiegeWorksRules.AttackerBuildMinutes(SiegeEngineKind.Trebuchet, C.SiegeBuildRate(siege), 0d))
                + "). Your best fit engineer sets the build speed. Making camp still takes six hours.");
            y += 28f;
            // Slot 6 is the last slot, so this sums the whole queue plus whatever remains of
            // making camp.
            double queueMinutes = SiegeQueueMinutes(siege, 6);
            bool anyBuilding = HasSiegeConstruction(works?.Attackers);
            // Remaining camp time alone shows a dash. A time appears only while an engine is under
            // construction.
            Ui.IconValue(new Rect(x, y, w, 22f), UiIcon.Clock,
                anyBuilding ? SiegeWorkTime(queueMinutes) : "—",
                anyBuilding
                    ? "Time until the queue is done, camp included, if nothing changes. Destroyed engines have to be queued again."
                    : "Nothing being built. Pick an empty or wrecked emplacement.");
            y += 40f;
            // Only slots 0 to 6 open the picker. -1 means nothing is selected.
            if (selectedSlot >= 0 && selectedSlot < 7)
            {
                DrawSiegeBuildPicker(new Rect(x, y, w, 80f), siege, selectedSlot);
                return;
            }
            GUI.Label(new Rect(x, y, w, 60f), "Click an emplacement in the camp to build there.", Ui._small);
        }

        internal void DrawSiegeWall(Rect r, string name, double health, double maxHealth)
        {
            // The floor of 1 keeps a zero maximum from dividing by zero. 450 of 600 gives 75%.
            float fraction = Mathf.Clamp01((float)(health / Math.Max(1.0, maxHealth)));
            Ui.Icon(new Rect(r.x, r.y, 20f, 20f), UiIcon.Castle, health > 0.0 ? Ui.Muted : CampaignUi.SiegeDamagedHealth);
            Ui.ProgressBar(new Rect(r.x + 27f, r.y + 8f, r.width - 75f, 5f), fraction,
                health > 0.0 ? CampaignUi.SiegeSoundHealth : CampaignUi.SiegeDamagedHealth);
            GUI.Label(new Rect(r.xMax - 45f, r.y - 1f, 45f, 22f), health > 0.0 ? fraction.ToString("P0") : "×", _mapLabel);
            // Health is rounded up, so a wall at 0.4 reads 1 while it still stands.
            Ui.Hint(r, name + ": " + Math.Ceiling(health).ToString("0") + " / " + maxHealth.ToString("0") + " health. "
                + (health <= 0.0 ? "Breached. A way into the courtyard when you storm." :
                "Your artillery turns on the walls once the defenders' engines are down."));
        }
        internal bool DrawSiegeEngineSlot(Rect r, SiegeState siege, SiegeEngineState engine,
            int slot, bool attacker, bool selected)
        {
            // Four states: empty, building (not yet built), destroyed (built but not operational)
            // and working.
            bool empty = engine == null || engine.Kind == SiegeEngineKind.None;
            bool building = !empty && !engine.IsBuilt;
            bool destroyed = !empty && engine.IsBuilt && !engine.IsOperational;
            // Empty tower and ram slots still show their vehicle icon because each of those slots
            // takes one kind only. Empty batteries show a plus.
            SiegeEngineKind kind = empty ? (attacker && slot >= 4 ? SiegeVehicleKind(slot) : SiegeEngineKind.None) : engine.Kind;
            string tip = (attacker ? SiegeSlotName(slot) : "Defender catapult " + (slot + 1)) + "\n";
            float fraction = 0f; string metric = "+";
            Color color = empty ? Ui.Muted : destroyed ? CampaignUi.SiegeDamagedHealth : Ui.Paper;
            if (empty) tip += attacker ? "Empty. Click to build something." : "No defending engine.";
            else if (building)
            {
                // Progress counts against the base build minutes for the kind, not the time
                // adjusted by engineering.
                fraction = Mathf.Clamp01((float)(engine.BuildProgress / SiegeWorksRules.BuildMinutes(engine.Kind)));
                metric = fraction.ToString("P0");
                tip += SiegeWorksRules.Name(engine.Kind) + " · building " + metric + ".";
                // The estimate covers camp time and every earlier slot still building, not just
                // this engine.
                if (attacker) tip += "\nReady in approximately " + SiegeWorkTime(SiegeQueueMinutes(siege, slot))
                    + " with the current queue and engineering skill.";
                else tip += "\nThe defenders are constructing this engine.";
            }
            else
            {
                fraction = Mathf.Clamp01((float)(engine.Health / engine.MaxHealth));
                metric = destroyed ? "×" : fraction.ToString("P0");
                tip += SiegeWorksRules.Name(engine.Kind) + " · " + Math.Ceiling(engine.Health).ToString("0") + " / " + engine.MaxHealth.ToString("0") + " health.";
                if (destroyed) tip += attacker ? "\nDestroyed. Click to rebuild or clear this emplacement." : "\nDestroyed. Defenders may rebuild their artillery.";
                else tip += attacker && slot < 4 ? "\nTargets defender engines first, then walls."
                    : attacker ? "\nOnce your artillery is down, theirs can hit this." + (slot == 6 ? " A damaged ram breaks the assault gate more slowly." : " A tower that survives gives a ramp over its wall in the assault.") : "\nTargets attacker artillery first, then towers and the ram.";
            }
            if (!empty) tip += SiegeEngineVulnerabilityHint(kind);
            bool clicked = false;
            // Only attacker slots are buttons. Defender slots are drawn as plain surfaces and
            // always return false.
            if (attacker) clicked = Ui.UiButton(r, new GUIContent("", tip), _button);
            else Ui.Surface(r, false);
            if (selected) Ui.Outline(r, Ui.Brass, 1f);
            Ui.Icon(new Rect(r.x + 8f, r.y + 5f, 24f, 24f),
                kind == SiegeEngineKind.None ? UiIcon.Plus : SiegeEngineIcon(kind), color);
            GUI.Label(new Rect(r.x + 35f, r.y + 4f,
                r.width - 40f, 25f), empty && attacker && slot < 4 ? (slot + 1).ToString() : metric, _mapLabel);
            // A clock marks an engine under construction.
            if (building) Ui.Icon(new Rect(r.xMax - 14f, r.y + 3f, 9f, 9f), UiIcon.Clock, Ui.Brass);
            Ui.ProgressBar(new Rect(r.x + 7f, r.yMax - 7f, r.width - 14f, 3f), fraction,
                building ? Ui.Brass : destroyed ? CampaignUi.SiegeDamagedHealth : CampaignUi.SiegeSoundHealth);
            Ui.Hint(r, tip);
            return clicked;
        }
        internal void DrawSiegeBuildPicker(Rect r, SiegeState siege, int slot)
        {
            Ui.Divider(r.x, r.y - 4f, r.width);
            SiegeEngineState existing = SiegeEngineAt(siege.Works?.Attackers, slot);
            bool occupied = existing != null && existing.Kind != SiegeEngineKind.None;
            // Title and actions across the top, the choices in a full-width row beneath.
            Ui.SectionLabel(new Rect(r.x, r.y + 2f, r.width - 78f, 19f), SiegeSlotName(slot));
            // The clear button is disabled on an empty emplacement.
            if (Ui.IconButton(new Rect(r.xMax - 66f, r.y - 2f, 28f, 24f), UiIcon.Stop, "",
                occupied ? "Clear it. Progress and whatever's left of the engine are lost." : "This emplacement is empty.", occupied, false))
            {
                CommandResult cleared = C.ClearSiegeEngine(slot);
                Ui.NotifyCommand(cleared);
                // The picker closes only when the command succeeds. A refusal keeps it open next
                // to the notification.
                if (cleared.Ok) Ui._siegeBuildSlot = -1;
            }
            if (Ui.IconButton(new Rect(r.xMax - 28f, r.y - 2f, 28f, 24f), UiIcon.Close, "",
                "Close construction choices.", true, false)) Ui._siegeBuildSlot = -1;
            if (slot < 4)
            {
                // Sized for three choices with two 8 pixel gaps. A 300 pixel row gives each about
                // 94.7 pixels.
                float width = (r.width - 16f) / 3f;
                for (int i = 0; i < SiegeArtilleryChoices.Length; i++)
                    DrawSiegeBuildChoice(new Rect(r.x + i * (width + 8f), r.y + 30f, width, 40f), siege, slot, SiegeArtilleryChoices[i]);
                return;
            }
            // Tower and ram slots offer only their one fixed kind.
            DrawSiegeBuildChoice(new Rect(r.x, r.y + 30f, r.width, 40f), siege, slot, SiegeVehicleKind(slot));
        }
        internal void DrawSiegeBuildChoice(Rect r, SiegeState siege, int slot, SiegeEngineKind kind)
        {
            // An empty reason means the build is allowed. Otherwise the reason both disables the
            // button and becomes its tooltip.
            string blocked = C.SiegeBuildReason(slot, kind);
            string tip = blocked.Length > 0 ? blocked : "Queue " + SiegeWorksRules.Name(kind).ToLowerInvariant()
                + ". "
                + SiegeWorksRules.MaxHealth(kind).ToString("0") + " health; "
                + SiegeWorkTime(SiegeWorksRules.AttackerBuildMinutes(kind, C.SiegeBuildRate(siege), 0d))
                + " to build at your engineering level, plus earlier slots and what's left of making camp."
                + (SiegeWorksRules.IsArtillery(kind)
                    ? "\nEach volley deals " + SiegeWorksRules.EngineDamage(kind).ToString("0")
                      + " damage to enemy engines, or " + SiegeWorksRules.WallDamage(kind).ToString("0")
                      + " to walls once no defender engines remain. Each defending catapult deals "
                      + 25.0.ToString("0") + " per volley.\nIt opens fire as soon as it's built."
                    : "") + SiegeEngineVulnerabilityHint(kind)
                + "\nReplacing it throws away its health and progress.";
            if (Ui.IconButton(r, SiegeEngineIcon(kind), SiegeWorksRules.Name(kind), tip, blocked.Length == 0, false))
            {
                CommandResult built = C.BuildSiegeEngine(slot, kind);
                Ui.NotifyCommand(built);
                if (built.Ok) Ui._siegeBuildSlot = -1;
            }
        }
        internal static string SiegeEngineVulnerabilityHint(SiegeEngineKind kind)
        {
            // Derived from the rules rather than restated, so a retune can't leave stale copy behind.
            double extra = SiegeWorksRules.IncomingDamageMultiplier(kind);
            // A multiplier of 1.25 reads "25% more". At 1.0 or below, nothing is added.
            return extra > 1.0
                ? "\nExposed frame: takes " + ((extra - 1.0) * 100.0).ToString("0")
                  + "% more damage from their artillery. Best once their battery is quiet."
                : "";
        }
        internal double SiegeQueueMinutes(SiegeState siege, int throughSlot)
        {
            // Making camp takes six hours; after that the queue builds in slot order.
            double minutes = Math.Max(0.0, 360.0 - siege.PreparationMinutes);
            double rate = C.SiegeBuildRate(siege);
            // Inclusive of throughSlot. Empty and finished slots add nothing.
            for (int slot = 0; slot <= throughSlot; slot++)
            {
                SiegeEngineState engine = SiegeEngineAt(siege.Works?.Attackers, slot);
                if (engine != null && engine.Kind != SiegeEngineKind.None && !engine.IsBuilt)
                    minutes += SiegeWorksRules.AttackerBuildMinutes(engine.Kind, rate, engine.BuildProgress);
            }
            return minutes;
        }
        internal static bool HasSiegeConstruction(List<SiegeEngineState> engines)
        {
            if (engines == null) return false;
            for (int i = 0; i < engines.Count; i++)
            {
                SiegeEngineState engine = engines[i];
                if (engine != null && engine.Kind != SiegeEngineKind.None && !engine.IsBuilt) return true;
            }
            return false;
        }
        /// <summary>
        /// Matches on the engine's Slot field, not its list position. With duplicates, the first
        /// one wins.
        /// </summary>
        internal static SiegeEngineState SiegeEngineAt(List<SiegeEngineState> engines, int slot)
        {
            if (engines != null)
                foreach (SiegeEngineState engine in engines)
                    if (engine != null && engine.Slot == slot) return engine;
            return null;
        }
        /// <summary>
        /// Rounded up to whole minutes and negative values become zero. 90.2 minutes shows as 91.
        /// </summary>
        internal static string SiegeWorkTime(double minutes) => CampaignUi.RaidTime((long)Math.Ceiling(Math.Max(0.0, minutes)));
        /// <summary>
        /// Slots 0 to 3 are batteries 1 to 4, 4 and 5 the towers, and every other value names the
        /// ram.
        /// </summary>
        internal static string SiegeSlotName(int slot) => slot < 4
            ? "Battery " + (slot + 1)
            : slot == 4
                ? "Left siege tower"
                : slot == 5 ? "Right siege tower" : "Battering ram";
        /// <summary>
        /// Every slot other than 6 maps to a tower.
        /// </summary>
        internal static SiegeEngineKind SiegeVehicleKind(int slot) =>
            slot == 6
                ? SiegeEngineKind.BatteringRam : SiegeEngineKind.SiegeTower;

        internal static UiIcon SiegeEngineIcon(SiegeEngineKind kind)
        {
            switch (kind)
            {
                case SiegeEngineKind.Ballista: return UiIcon.Ballista;
                case SiegeEngineKind.Catapult: return UiIcon.Catapult;
                case SiegeEngineKind.Trebuchet: return UiIcon.Trebuchet;
                case SiegeEngineKind.SiegeTower: return UiIcon.SiegeTower;
                case SiegeEngineKind.BatteringRam: return UiIcon.BatteringRam;
                default: return UiIcon.Plus;
            }
        }
        internal string SiegeAssaultPreparationHint(SiegeState siege)
        {
            SiegeWorksState works = siege?.Works;
            // Without a works state, the assault falls back to the older two-breach layout.
            if (works == null)
                return "Fight the real defenders in a walled courtyard. This old-style siege keeps two open breaches and its ram. Get troops next to the ram to break the gate; defenders close by stop it.";
            // A wall counts as breached at zero health or below.
            int breaches = (works.LeftWallHealth <= 0.0 ? 1 : 0) + (works.RightWallHealth <= 0.0 ? 1 : 0);
            SiegeEngineState ram = SiegeEngineAt(works?.Attackers, 6);
            int assaultTowers = 0;
            for (int i = 4; i < 6; i++)
            {
                SiegeEngineState t = SiegeEngineAt(works.Attackers, i);
                // A tower counts only while it works and its own wall still stands: slot 4 pairs
                // with the left wall, slot 5 with the right. A tower beside a breach adds nothing.
                if (t != null && t.IsOperational && (i == 4
                    ? works.LeftWallHealth > 0.0 : works.RightWallHealth > 0.0)) assaultTowers++;
            }
            return "Fight the real defenders in a walled courtyard. " + breaches
                + " wall section" + (breaches == 1 ? " is" : "s are") + " breached. " + assaultTowers
                + " surviving tower" + (assaultTowers == 1 ? " provides" : "s provide")
                + " stationary ramp access over intact walls. "
                + (ram != null && ram.IsOperational
                    ? "Your ram is waiting at the central gate. Get troops next to it; defenders close by stop it."
                    : "No working ram. Troops can batter the gate by hand, five times slower than a sound ram.")
                + " The assault uses whatever engines survived and the wall damage done so far.";
        }
    }
}
