/*
 * Draws a town smithy window with Unity IMGUI: a smith picker, four tabs (forge, refine, smelt,
 * orders), a material stock strip and a scrolling body, with every game action handed to the
 * campaign object. All view state lives on the host CampaignUi; the properties here only read it,
 * so every write goes through Ui and lasts from frame to frame. DrawSmithyPanel is the per-frame
 * entry point; it either shows the anvil or calls DrawSmithy, which sends the body to the drawer
 * for the active tab. Free design and order design share DrawSmithForge, which first repairs the
 * part selection with EnsureSmithDesign and then reports its measured height for the next frame's
 * scroll size. The 3D preview is created lazily when drawn, records the last frame it was used,
 * and is disposed once it goes undrawn.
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
    /// <summary>A town's smithy: forging, refining, smelting and crafting orders. Every
    /// cross-part field is reached through the host CampaignUi reference.</summary>
    internal sealed class SmithingPanel
    {
        /// <summary>
        /// The only stored state; every other value is read from or written to this host.
        /// </summary>
        private readonly CampaignUi Ui;

        internal SmithingPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// Read-only pass-throughs to host fields. Assigning to one would not compile, which is why
        /// writes spell out Ui._field. _smithParts returns the host's array itself, so writes to
        /// its elements (as in EnsureSmithDesign) change the host's selection directly.
        /// </summary>
        private Campaign C => Ui.C;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _field => Ui._field;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private float _scale => Ui._scale;
        private GUIStyle _small => Ui._small;
        private bool _smithChooseClass => Ui._smithChooseClass;
        private WeaponClass _smithClass => Ui._smithClass;
        private float _smithForgeHeight => Ui._smithForgeHeight;
        private string _smithHeroId => Ui._smithHeroId;
        private string _smithName => Ui._smithName;
        private string _smithOrderId => Ui._smithOrderId;
        private PartSlot _smithPartSlot => Ui._smithPartSlot;
        private string[] _smithParts => Ui._smithParts;
        private bool _smithShowLocked => Ui._smithShowLocked;
        private string _smithSmeltId => Ui._smithSmeltId;
        private float _smithVisibleHeight => Ui._smithVisibleHeight;
        private CampaignUi.SmithyTab _smithyTab => Ui._smithyTab;
        private WeaponPreview _weaponPreview => Ui._weaponPreview;
        private int _weaponPreviewFrame => Ui._weaponPreviewFrame;



        /// <summary>
        /// Clears the reference as well as disposing, so the next DrawSmithWeaponModel builds a new
        /// preview rather than reusing a disposed one.
        /// </summary>
        internal void DisposeWeaponPreview()
        {
            _weaponPreview?.Dispose(); Ui._weaponPreview = null;
        }

        internal void ReleaseIdleWeaponPreview()
        {
            // DrawSmithWeaponModel stamps the frame on every draw, so the preview survives while
            // it is on screen. For example, last drawn at frame 100: a call at frame 102 keeps it
            // (2 is not > 2), and a call at frame 103 disposes it.
            if (_weaponPreview != null && Time.frameCount - _weaponPreviewFrame > 2) DisposeWeaponPreview();
        }

        /// <summary>
        /// Returns the smithy to its opening state: any anvil session cancelled, preview freed,
        /// Forge tab, no chosen smith, order, smelt item or name, a one-handed sword with the Blade
        /// slot focused, cleared parts, closed pickers and all scroll positions at the top.
        /// </summary>
        internal void ResetSmithyView()
        {
            Ui.CancelAnvil(); DisposeWeaponPreview(); Ui._smithyTab = CampaignUi.SmithyTab.Forge;
            Ui._smithHeroId = Ui._smithName = Ui._smithOrderId = Ui._smithSmeltId = "";
            Ui._smithClass = WeaponClass.OneHandedSword; Ui._smithPartSlot = PartSlot.Blade;
            Array.Clear(_smithParts, 0, _smithParts.Length); Ui._smithChooseClass = Ui._smithShowLocked = false;
            Ui._smithBodyScroll = Ui._smithPartScroll = Ui._smithRecipeScroll = Ui._smithSmeltScroll = Ui._smithOrderScroll = Vector2.zero;
        }

        /// <summary>
        /// Per-frame entry for the smithy overlay. w and h are the full screen size used to dim the
        /// background and center a 1180×820 panel.
        /// </summary>
        internal void DrawSmithyPanel(float w, float h)
        {
            // The smithy closes itself whenever the player is not inside a settlement of type
            // Town, so leaving town or a missing settlement shuts it without any separate close
            // call.
            var town = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId);
            if (C.State.Player.Activity != PlayerActivity.InSettlement || town == null ||
                town.Type != SettlementType.Town) { Ui._smithyOpen = false; return; }
            Ui.Dim(w, h);
            var panel = Ui.Center(w, h, 1180, 820);
            // While an anvil session is open it replaces the whole smithy, including the close
            // button, until the host closes it.
            if (Ui.AnvilOpen) { Ui.DrawAnvil(panel); return; }
            DrawSmithy(panel);
            // Drawn after the contents so it sits on top of the title row.
            if (Ui.IconButton(new Rect(panel.xMax - 56, panel.y + 14, 36, 36), UiIcon.Close, "",
                              "Close the smithy and return to " + town.Name + ". [Escape]"))
                Ui._smithyOpen = false;
        }

        /// <summary>
        /// Lays out the smithy top to bottom: title, smith selector, tab strip, optional developer
        /// row, stock strip, then a scrolling body holding the active tab, and finally the feedback
        /// line above the bottom edge.
        /// </summary>
        internal void DrawSmithy(Rect r)
        {
            Ui.Document(r, PaperKind.Ledger);
            float x = r.x + 20, cw = r.width - 40;
            var town = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId);
            Ui.DocTitle(new Rect(x + 40, r.y + 12, cw - 88, 40), "Smithy", UiIcon.Anvil);
            Ui.Hint(new Rect(x + 40, r.y + 13, cw - 88, 38), town?.Name ?? "Town smithy");
            // A non-empty reason from the campaign blocks the whole smithy and only the message is
            // shown.
            string locked = C.SmithyReason();
            if (locked.Length > 0) { GUI.Label(new Rect(x, r.y + 74, cw, 60), locked, _label); return; }
            var smiths = C.PartySmiths().ToList();
            // Keeps the remembered smith if still in the party, otherwise falls back to the first
            // one; an empty id, as after ResetSmithyView, always falls back.
            var smith = smiths.FirstOrDefault(h => h.Id == _smithHeroId) ?? smiths.FirstOrDefault();
            if (smith == null) { GUI.Label(new Rect(x, r.y + 74, cw, 60), "None of your party can smith.", _label); return; }
            Ui._smithHeroId = smith.Id;
            DrawSmithSelector(new Rect(x, r.y + 60, cw, 42), smiths, smith);
            // Looked up again because the selector's arrows can change _smithHeroId during this
            // frame. First cannot miss, since the selector only assigns ids taken from this same
            // list.
            smith = smiths.First(h => h.Id == _smithHeroId);
            // Four tabs share the width left after three 8 px gaps.
            float tw = (cw - 24) / 4f;
            var tabs = new[] { UiIcon.Sword, UiIcon.Engineering, UiIcon.Retreat, UiIcon.Chronicle };
            string[] tips = {
                "Forge a weapon from learned parts. The finished weapon goes to your party bag.",
                "Turn hardwood and ore into charcoal and metals. Higher grades need Smithing perks.",
                "Break down an unequipped weapon for materials and to learn its parts.",
                "Forge for a customer. Compare the requested stats before delivering." };
            // The loop index is cast to SmithyTab, and the enum name is used as the label, so the
            // order of the enum values must match the icons and tips above. Switching tabs resets
            // the body scroll.
            for (int i = 0; i < 4; i++)
                if (Ui.TabButton(new Rect(x + i * (tw + 8), r.y + 112, tw, 32), tabs[i],
                        ((CampaignUi.SmithyTab)i).ToString(), tips[i], true, (int)_smithyTab == i))
                { Ui._smithyTab = (CampaignUi.SmithyTab)i; Ui._smithBodyScroll = Vector2.zero; }
            // 42 is the 32 px developer row plus spacing; every later row moves down by it.
            float devH = Ui.CampaignDevTools ? 42 : 0;
            if (devH > 0) DrawSmithDeveloperTools(new Rect(x, r.y + 152, cw, 32), smith);
            // About one stock tile per 118 px, kept between 3 and 9 columns; for example cw 700
            // gives 5 and cw 1140 gives 9.
            int columns = Math.Max(3, Math.Min(9, (int)(cw / 118)));
            // Rounds the row count up, 44 px per row; for example 10 materials in 9 columns need 2
            // rows, 88 px.
            float stockH = ((Smithing.AllMaterials.Length + columns - 1) / columns) * 44;
            DrawSmithingStock(new Rect(x, r.y + 156 + devH, cw, stockH), columns);
            // Only the Orders tab reserves 114 px, which matches the order header that
            // DrawSmithOrders draws above its forge view.
            float bodyY = r.y + 166 + stockH + devH, toolbarH = _smithyTab == CampaignUi.SmithyTab.Orders ? 114 : 0;
            var body = new Rect(x, bodyY, cw, Math.Max(80, r.yMax - 52 - bodyY));
            float vw = body.width - 20, innerH = body.height - toolbarH;
            // Uses the forge height measured on the previous frame; before any measurement it
            // guesses 1166 for the stacked layout (under 800 px) or 606 side by side. A change in
            // the design therefore resizes the scroll area one frame later.
            float height = _smithForgeHeight > 0 ? _smithForgeHeight : vw < 800 ? 1166 : 606;
            // An order being designed uses the same forge layout; Refine, Smelt and the order list
            // get a fixed 430 px of content.
            bool forgeTab = _smithyTab == CampaignUi.SmithyTab.Forge ||
                _smithyTab == CampaignUi.SmithyTab.Orders && _smithOrderId.Length > 0;
            float contentH = forgeTab ? height + toolbarH : 430;
            // Tells DrawSmithForge how much of the body is visible below the toolbar, which caps
            // its left column in the side-by-side layout.
            Ui._smithVisibleHeight = innerH;
            // The content is never shorter than the viewport, so short tabs do not scroll.
            Ui._smithBodyScroll = GUI.BeginScrollView(body, Ui._smithBodyScroll,
                new Rect(0, 0, vw, Math.Max(body.height, contentH)));
            var view = new Rect(0, 0, vw, Math.Max(body.height, contentH));
            if (_smithyTab == CampaignUi.SmithyTab.Forge) DrawSmithForge(view, smith, null);
            else if (_smithyTab == CampaignUi.SmithyTab.Refine) DrawSmithRefine(view, smith);
            else if (_smithyTab == CampaignUi.SmithyTab.Smelt) DrawSmithSmelt(view, smith);
            else DrawSmithOrders(view, smith, town);
            GUI.EndScrollView();
            Ui.Divider(x, r.yMax - 43, cw);
            Ui.PanelFeedback(new Rect(x, r.yMax - 35, cw, 29), "");
        }

        /// <summary>
        /// A row of campaign-changing shortcuts, shown only when the host's developer flag is set.
        /// </summary>
        internal void DrawSmithDeveloperTools(Rect r, Hero smith)
        {
            Ui.Fill(r, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.14f)); Ui.Outline(r, Ui.Brass);
            GUI.Label(new Rect(r.x + 8, r.y + 8, 40, 18), "Dev", _eyebrow);
            Ui.Hint(new Rect(r.x, r.y, 48, r.height), "Developer tools ([Developer] EnableTools). These shortcuts change this campaign and are saved with it.");
            // Read once per frame; the ±25 buttons send this value plus or minus 25 as given, with
            // no bounds applied here (skill 10 sends -15).
            int skill = smith.Skill("smithing");
            // Each entry is (label, tooltip, action); the label also identifies the action after a
            // click.
            var actions = new[] {
                ("+" + 10 + " stock",
                 "Add " + 10 + " of every smithing material, hardwood and ore as cargo. Ignores carrying capacity, so a small party may be slowed.",
                 new Func<CommandResult>(() => C.DeveloperAddSmithingMaterials())),
                ("Clear stock",
                 "Remove every smithing material from the party, including hardwood and iron ore cargo.",
                 new Func<CommandResult>(() => C.DeveloperClearSmithingMaterials())),
                ("-25 skill",
                 "Lower " + smith.Name + "'s Smithing by 25 (now " + skill + ").",
                 new Func<CommandResult>(() => C.DeveloperSetSmithingSkill(smith.Id, skill - 25))),
                ("+25 skill",
                 "Raise " + smith.Name + "'s Smithing by 25 (now " + skill + "). Perks unlock every 25 skill.",
                 new Func<CommandResult>(() => C.DeveloperSetSmithingSkill(smith.Id, skill + 25))),
                ("Skill " + 300,
                 "Set " + smith.Name + "'s Smithing to the maximum.",
                 new Func<CommandResult>(() => C.DeveloperSetSmithingSkill(smith.Id, 300))),
                ("Stamina",
                 "Restore " + smith.Name + "'s smithing stamina to full.",
                 new Func<CommandResult>(() => C.DeveloperRestoreSmithingStamina(smith.Id))),
                ("All parts",
                 "Learn every part of every weapon class.",
                 new Func<CommandResult>(() => C.DeveloperLearnAllSmithingParts())),
                ("New orders",
                 "Replace this town's six crafting orders with new customers.",
                 new Func<CommandResult>(() => C.DeveloperNewSmithingOrders()))
            };
            // Shares the width after the 52 px "Dev" tag, a 4 px right margin and 6 px gaps evenly
            // among all buttons.
            float start = r.x + 52, gap = 6, width = (r.xMax - 4 - start - (actions.Length - 1) * gap) / actions.Length;
            for (int i = 0; i < actions.Length; i++)
            {
                var button = new Rect(start + i * (width + gap), r.y + 3, width, r.height - 6);
                if (Ui.Button(button, actions[i].Item1))
                {
                    var result = actions[i].Item3(); Ui.CommandFeedback(result);
                    // Matched by label text, so renaming the "New orders" label without updating
                    // this check would stop it working. Replaced orders invalidate the open order,
                    // so the selection and list scroll are dropped.
                    if (result.Ok && actions[i].Item1 == "New orders")
                    { Ui._smithOrderId = ""; Ui._smithOrderScroll = Vector2.zero; }
                }
                Ui.Hint(button, actions[i].Item2);
            }
        }

        /// <summary>
        /// Smith name with previous and next arrows, then the smithing skill and a stamina value
        /// with a meter underneath.
        /// </summary>
        internal void DrawSmithSelector(Rect r, List<Hero> smiths, Hero smith)
        {
            // The name block is at most 300 px or 44% of the row; the skill column takes 40% of
            // what remains after a 20 px margin, and stamina gets the rest.
            float width = Mathf.Min(300, r.width * 0.44f), stats = (r.width - width - 20) * 0.4f;
            int current = smiths.IndexOf(smith);
            // Cycles with wraparound; with 3 smiths and the first selected, previous gives (0 + 3
            // − 1) % 3 = 2. Both arrows are disabled when only one smith exists.
            if (Ui.IconButton(new Rect(r.x, r.y + 3, 30, 30), UiIcon.Back, "", "Previous smith",
                              smiths.Count > 1)) Ui._smithHeroId = smiths[(current + smiths.Count - 1) % smiths.Count].Id;
            if (Ui.IconButton(new Rect(r.x + width - 30, r.y + 3, 30, 30), UiIcon.Play, "", "Next smith",
                              smiths.Count > 1)) Ui._smithHeroId = smiths[(current + 1) % smiths.Count].Id;
            GUI.Label(new Rect(r.x + 40, r.y + 6, width - 78, 30), smith.Name, _heading);
            Ui.Hint(new Rect(r.x + 40, r.y, width - 78, r.height),
                "You or a companion here. Each has their own skill, perks and stamina.");
            Ui.IconValue(new Rect(r.x + width + 12, r.y + 4, stats, 28), UiIcon.Engineering,
                smith.Skill("smithing").ToString(),
                "Smithing skill. Trains by refining, smelting, forging and filling orders.");
            float sx = r.x + width + stats + 16, sw = r.xMax - sx;
            double stamina = C.SmithingStamina(smith), maximum = C.SmithingMaxStamina(smith);
            Ui.IconValue(new Rect(sx, r.y, sw, 26), UiIcon.Health, $"{stamina:0} / {maximum:0}",
                $"Smithing stamina. Rest in a settlement for {Smithing.StaminaPerHour(smith.Skill("smithing")):0} an hour.\nOr switch to a companion who's fresher.");
            // Meter fill is stamina over maximum, clamped in SmithMeter.
            SmithMeter(new Rect(sx + 28, r.y + 32, Math.Max(10, sw - 34), 4), stamina / maximum, Ui.Brass);
        }

        /// <summary>
        /// Lays tiles out row by row: index i goes to column i % columns and row i / columns, with
        /// the same 44 px row pitch DrawSmithy used to reserve the strip's height.
        /// </summary>
        internal void DrawSmithingStock(Rect r, int columns)
        {
            float width = r.width / columns;
            for (int i = 0; i < Smithing.AllMaterials.Length; i++)
            {
                var material = Smithing.AllMaterials[i];
                var tile = new Rect(r.x + i % columns * width, r.y + i / columns * 44, width - 6, 38);
                Ui.Surface(tile);
                GUI.Label(new Rect(tile.x + 7, tile.y + 3, tile.width - 14, 15), SmithMaterialShort(material), _eyebrow);
                GUI.Label(new Rect(tile.x + 7, tile.y + 18, tile.width - 14, 18), C.MaterialCount(C.State.PlayerParty, material).ToString(), _small);
                // The tooltip's second line says where more can be had: cargo materials from
                // markets, charcoal from Refine, everything else from refining or smelting.
                Ui.Hint(tile, Smithing.MaterialName(material) + " in the party's shared supplies." +
                    (Smithing.IsCargoMaterial(material) ? "\nCargo: buy " + Smithing.MaterialName(material).ToLowerInvariant() + " at a town or village market." :
                     material == SmithingMaterial.Charcoal ? "\nBurn hardwood in Refine to make charcoal." : "\nRefine lower grades or smelt weapons to get it."));
            }
        }

        /// <summary>
        /// Only Thamaskene gets a fixed label; every other material uses its full name.
        /// </summary>
        internal static string SmithMaterialShort(SmithingMaterial material) =>
            material == SmithingMaterial.Thamaskene ? "Thamaskene" : Smithing.MaterialName(material);

        /// <summary>
        /// Makes the host's design valid for weaponClass. It runs on every forge frame, so it must
        /// leave an already valid design unchanged. It refocuses the Blade slot when the focused
        /// slot is not used by the class, blanks slots the class does not use, and replaces any
        /// part that is missing or belongs to another class or slot.
        /// </summary>
        internal void EnsureSmithDesign(WeaponClass weaponClass)
        {
            Ui._smithClass = weaponClass;
            var def = Smithing.ClassDef(weaponClass);
            if (!def.Uses(_smithPartSlot)) Ui._smithPartSlot = PartSlot.Blade;
            // Slot values 0 to 3 double as indices into _smithParts.
            for (int i = 0; i < 4; i++)
            {
                var slot = (PartSlot)i;
                if (!def.Uses(slot)) { _smithParts[i] = ""; continue; }
                var part = Smithing.Part(_smithParts[i]);
                // The replacement is the first learned part in PartsFor order, or "" when none of
                // that slot is learned yet, which leaves the tile showing "Choose a part".
                if (part == null || part.Class != weaponClass || part.Slot != slot)
                    _smithParts[i] = Smithing.PartsFor(weaponClass, slot)
                        .FirstOrDefault(p => C.PartUnlocked(p.Id))?.Id ?? "";
            }
        }

        /// <summary>
        /// Two columns at 800 px and wider, otherwise parts above preview. A customer order fixes
        /// the weapon class, overriding the player's choice.
        /// </summary>
        internal void DrawSmithForge(Rect r, Hero smith, CraftingOrderState order)
        {
            EnsureSmithDesign(order?.Class ?? _smithClass);
            bool stacked = r.width < 800;
            // Stacked: the parts column is a fixed 510 px. Side by side: it is 55% of the width
            // less 8, and its height is the visible height capped by the available height, never
            // below 380.
            float leftW = stacked ? r.width : r.width * 0.55f - 8, height = stacked ? 510 : Math.Max(380, Math.Min(r.height, _smithVisibleHeight));
            var left = new Rect(r.x, r.y, leftW, height);
            var right = stacked ? new Rect(r.x, r.y + height + 16, r.width, r.height - height - 16) :
                                  new Rect(left.xMax + 16, r.y, r.width - leftW - 16, r.height);
            DrawSmithParts(left, order);
            float previewHeight = DrawSmithPreview(right, smith, order);
            // Stores the total height for DrawSmithy's next scroll size; for example, stacked with
            // a 700 px preview gives 510 + 16 + 700 = 1226.
            Ui._smithForgeHeight = stacked ? height + 16 + previewHeight : Math.Max(380, previewHeight);
        }

        /// <summary>
        /// Class button, then either the class picker or the slot tiles, the design list for the
        /// focused slot and a research footer.
        /// </summary>
        internal void DrawSmithParts(Rect r, CraftingOrderState order)
        {
            var def = Smithing.ClassDef(_smithClass);
            // Ordered work confirms the requested class, then returns to compatible design choices.
            if (Ui.IconButton(new Rect(r.x, r.y, r.width, 38), SmithClassIcon(def), def.Name,
                              order == null ? "Choose what to make." : "This customer requested " + def.Name + ".",
                              order == null, _smithChooseClass)) Ui._smithChooseClass = !_smithChooseClass;
            // The picker hides everything else until a class is chosen. Choosing one also clears
            // the typed name and the part list scroll.
            if (_smithChooseClass && order == null)
            {
                int columns = r.width >= 420 ? 3 : 2;
                float classWidth = (r.width - 8 * (columns - 1)) / columns;
                for (int i = 0; i < Smithing.Classes.Count; i++)
                {
                    var classDef = Smithing.Classes[i];
                    if (Ui.IconButton(new Rect(r.x + i % columns * (classWidth + 8), r.y + 50 + i / columns * 46,
                                               classWidth, 40), SmithClassIcon(classDef), classDef.Name, SmithClassTip(classDef),
                                      true, classDef.Class == _smithClass))
                    { EnsureSmithDesign(classDef.Class); Ui._smithChooseClass = false; Ui._smithName = ""; Ui._smithPartScroll = Vector2.zero; }
                }
                return;
            }
            // Slot tiles sit two per row at a 63 px pitch, so up to four slots fit above the list
            // at r.y + 181 (49 + 63 + 55 = 167).
            float halfW = (r.width - 8) / 2;
            for (int i = 0; i < def.Slots.Length; i++)
            {
                var slot = def.Slots[i];
                var part = Smithing.Part(_smithParts[(int)slot]);
                var tile = new Rect(r.x + i % 2 * (halfW + 8), r.y + 49 + i / 2 * 63, halfW, 55);
                Ui.Surface(tile);
                // An invisible button over the tile makes the whole tile focus its slot.
                if (Ui.UiButton(tile, GUIContent.none, GUIStyle.none)) { Ui._smithPartSlot = slot; Ui._smithPartScroll = Vector2.zero; }
                if (_smithPartSlot == slot) Ui.Outline(tile, Ui.Brass);
                Ui.SectionLabel(new Rect(tile.x + 10, tile.y + 6, tile.width - 20, 16), def.SlotNames[(int)slot]);
                GUI.Label(new Rect(tile.x + 10, tile.y + 25, tile.width - 20, 26), part?.Name ?? "Choose a part", _small);
                Ui.Hint(tile, part == null ? "Choose a compatible part." : part.Name + "\n" + SmithPartTip(part));
            }
            float listY = r.y + 181;
            Ui.SectionLabel(new Rect(r.x, listY + 7, r.width - 150, 18), def.SlotNames[(int)_smithPartSlot] + " designs");
            if (Ui.IconButton(new Rect(r.xMax - 136, listY, 136, 28), _smithShowLocked ? UiIcon.Person : UiIcon.Checklist,
                              _smithShowLocked ? "All parts" : "Learned", "Switch between designs you know and every part.",
                              true, _smithShowLocked)) { Ui._smithShowLocked = !_smithShowLocked; Ui._smithPartScroll = Vector2.zero; }
            // With the toggle on, unlearned parts are listed too, but only for viewing.
            var choices = Smithing.PartsFor(_smithClass, _smithPartSlot).Where(p => _smithShowLocked || C.PartUnlocked(p.Id)).ToList();
            // The list stops 260 px short of the panel height; it starts 219 px down, so it ends
            // 41 px above the bottom, leaving room for the footer at r.yMax − 30.
            var list = new Rect(r.x, listY + 38, r.width, r.height - 260);
            float lw = list.width - 20;
            Ui._smithPartScroll = GUI.BeginScrollView(list, Ui._smithPartScroll, new Rect(0, 0, lw, Math.Max(list.height, choices.Count * 58)));
            if (choices.Count == 0) GUI.Label(new Rect(6, 10, lw - 12, 60), "Forge or smelt this weapon class to learn parts.", _small);
            for (int i = 0; i < choices.Count; i++)
            {
                var part = choices[i]; bool learned = C.PartUnlocked(part.Id), selected = part.Id == _smithParts[(int)_smithPartSlot];
                var row = new Rect(0, i * 58, lw, 51); Ui.Surface(row);
                // Clicks on unlearned rows are ignored, so only learned parts can enter the
                // design.
                if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && learned) _smithParts[(int)_smithPartSlot] = part.Id;
                if (selected) Ui.Outline(row, Ui.Brass);
                Ui.Icon(new Rect(8, row.y + 13, 22, 22), learned ? (selected ? UiIcon.Checklist : UiIcon.Crest) : UiIcon.Person,
                        learned ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(39, row.y + 5, lw - 49, 22), part.Name, learned ? _label : _small);
                GUI.Label(new Rect(39, row.y + 29, lw - 49, 18), SmithPartLine(part) + (learned ? "" : "  ·  Unlearned"), _small);
                Ui.Hint(row, (learned ? "" : "Learn this design by forging or smelting this weapon class.\n") + SmithPartTip(part));
            }
            GUI.EndScrollView();
            // A need of zero from ResearchNeeded is shown as every design in the class being
            // learned.
            int known = Smithing.Parts.Count(p => p.Class == _smithClass && C.PartUnlocked(p.Id)),
                total = Smithing.Parts.Count(p => p.Class == _smithClass), need = C.ResearchNeeded(_smithClass);
            Ui.IconValue(new Rect(r.x, r.yMax - 30, r.width, 25), UiIcon.Chronicle,
                $"{known} / {total} parts",
                need == 0 ? "Every design in this class is learned." :
                    $"Research: {C.ResearchPoints(_smithClass)} / {need} towards another part. Forge and smelt this class to gain research.",
                Ui.Muted);
        }

        /// <summary>
        /// Reuses the compact part line in a looser tooltip form: the leading "T2  ·  " becomes
        /// "Tier 2 · ", the remaining wide separators shrink, and the material cost follows on a
        /// new line. For example "T2  ·  90 cm  ·  1.2 kg" becomes "Tier 2 · 90 cm · 1.2 kg".
        /// </summary>
        internal string SmithPartTip(SmithingPartDef part) => SmithPartLine(part)
            .Replace("T" + part.Tier + "  ·  ", "Tier " + part.Tier + " · ").Replace("  ·  ", " · ") + "\n" +
                SmithMaterialList(part.Materials);

        /// <summary>
        /// Shields get the shield icon, all ranged weapons and ammunition the bow icon, and
        /// everything else the sword.
        /// </summary>
        internal static UiIcon SmithClassIcon(WeaponClassDef def) => def.Family switch
        {
            WeaponFamily.Shield => UiIcon.Shield,
            WeaponFamily.Thrown or WeaponFamily.Bow or WeaponFamily.Crossbow or WeaponFamily.Ammo => UiIcon.Bow,
            _ => UiIcon.Sword
        };

        /// <summary>
        /// In the default branch TwoHanded is checked before Thrown, so a class marked both is
        /// described only as two-handed.
        /// </summary>
        internal static string SmithClassTip(WeaponClassDef def) => def.Family switch
        {
            WeaponFamily.Shield => "Shield: carried in the off hand beside a one-handed or throwing weapon. Raises defence; splinters after enough blows and arrows.",
            WeaponFamily.Bow => "Bow: two-handed, for ranged heroes. Shoots forged arrows if they carry some.",
            WeaponFamily.Crossbow => "Crossbow: two-handed, for ranged heroes. Slow to reload, hits hard; shoots forged bolts.",
            WeaponFamily.Ammo => def.Name + ": a quiver for a forged " + (def.Class == WeaponClass.Bolts ? "crossbow" : "bow") + ". Adds damage and accuracy.",
            _ => def.Name + (def.TwoHanded ? ". Two-handed: leaves no hand for a shield." : def.Thrown ? ". Thrown." : ".")
        };

        /// <summary>
        /// Builds a one-line summary whose fields depend on the weapon family and part; " · " with
        /// double spaces separates fields, which SmithPartTip depends on.
        /// </summary>
        internal static string SmithPartLine(SmithingPartDef part)
        {
            var def = Smithing.ClassDef(part.Class);
            string tier = "T" + part.Tier + "  ·  ", weight = part.Weight.ToString("0.##") + " kg";
            switch (def.Family)
            {
                case WeaponFamily.Shield:
                    // A shield's Blade slot is shown as the board, with its size and full hit
                    // points; other shield slots show added hit points and, if Blunt is positive,
                    // a bash multiplier.
                    return part.Slot == PartSlot.Blade
                        ? tier + part.Length.ToString("0") + "×" + part.Breadth.ToString("0") + " cm  ·  " + weight + "  ·  " + part.Toughness.ToString("0") + " hp"
                        : tier + weight + "  ·  +" + part.Toughness.ToString("0") + " hp" + (part.Blunt > 0 ? "  ·  bash ×" + part.Blunt.ToString("0.##") : "");
                case WeaponFamily.Bow:
                case WeaponFamily.Crossbow:
                    // Checked first: a part with a span cap is described only by the cap, for
                    // example "T2  ·  1.5 kg  ·  spans up to 150 lb".
                    if (part.Cap > 0) return tier + weight + "  ·  spans up to " + part.Cap.ToString("0") + " lb";
                    if (part.Slot == PartSlot.Blade) return tier + part.Length.ToString("0") + " cm  ·  " + weight + "  ·  " + part.Draw.ToString("0") + " lb draw";
                    // The "+0;-0" format always shows a sign: 3 gives "+3" and -2 gives "-2"; zero
                    // accuracy is left out.
                    if (part.Draw > 0) return tier + weight + "  ·  " + part.Draw.ToString("0") + "% of the draw" + (part.Accuracy != 0 ? "  ·  accuracy " + part.Accuracy.ToString("+0;-0") : "");
                    return tier + (part.Length > 1 ? part.Length.ToString("0") + " cm  ·  " : "") + weight + (part.Accuracy != 0 ? "  ·  accuracy " + part.Accuracy.ToString("+0;-0") : "");
                case WeaponFamily.Ammo:
                    // Shows only the largest damage bonus. On ties pierce wins over cut and cut
                    // over blunt, so Cut 5 and Pierce 5 reads "pierce" and Cut 6 with Blunt 6
                    // reads "cut".
                    double strongest = Math.Max(part.Cut, Math.Max(part.Pierce, part.Blunt));
                    string type = part.Pierce >= part.Cut && part.Pierce >= part.Blunt ? "pierce" : part.Cut >= part.Blunt ? "cut" : "blunt";
                    return tier + (strongest > 0 ? "+" + strongest.ToString("0") + " " + type + "  ·  " : "") + (part.Accuracy != 0 ? "accuracy " + part.Accuracy.ToString("+0;-0") + "  ·  " : "") + weight;
                default:
                    return tier + part.Length.ToString("0.#") + " cm  ·  " + weight;
            }
        }

        /// <summary>
        /// Draws the model, name field, stats, cost and the two forge buttons, and returns the
        /// height used measured from r.y so DrawSmithForge can size the layout.
        /// </summary>
        internal float DrawSmithPreview(Rect r, Hero smith, CraftingOrderState order)
        {
            Ui.Surface(r); float x = r.x + 14, cw = r.width - 28, y = r.y + 12;
            // The last argument tells the campaign whether the preview is for an order delivery.
            WeaponDesignPreview preview = C.PreviewWeapon(smith.Id, _smithClass, _smithParts, order != null);
            Ui.SectionLabel(new Rect(x, y, cw, 18), order == null ? "Weapon design" : "Delivery preview");
            y += 24; DrawSmithWeaponModel(new Rect(x, y, cw, CampaignUi.SmithModelHeight)); y += 160;
            // The name field is limited to 40 characters; an empty field is left for the game to
            // make up a name.
            Ui._smithName = GUI.TextField(new Rect(x, y, cw, 36), _smithName, 40, _field);
            // A placeholder drawn over the empty field shows the suggested name.
            if (_smithName.Length == 0) GUI.Label(new Rect(x + 13, y + 9, cw - 26, 21), preview.DefaultName.Length > 0 ? preview.DefaultName : "Weapon name", _small);
            Ui.Hint(new Rect(x, y, cw, 36), "Name it, or leave it blank for one made up for you.");
            y += 46;
            // Without stats the design cannot be made; only the reason is shown and the height
            // stops there.
            if (preview.Stats == null) { GUI.Label(new Rect(x, y, cw, 60), preview.Reason, _label); return y + 72 - r.y; }
            var classDef = Smithing.ClassDef(_smithClass);
            double[] values = Smithing.OrderStatValues(classDef, preview.Stats), required = order == null ? null : Smithing.OrderStatValues(classDef, order.Required);
            string[] names = Smithing.OrderStatNames(classDef);
            int shown = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // A stat is hidden when it is zero or less, unless the customer asks for it, so
                // requested stats always appear even at zero.
                if (values[i] <= 0 && (required == null || required[i] <= 0)) continue;
                float half = cw / 2, tileX = x + shown % 2 * half, tileY = y + shown / 2 * 38;
                GUI.Label(new Rect(tileX, tileY, half - 8, 17), names[i], _small);
                GUI.Label(new Rect(tileX, tileY + 16, half - 8, 22), values[i].ToString("0.#") +
                    (required != null && required[i] > 0 ? " / " + required[i].ToString("0.#") : ""), _label);
                Ui.Hint(new Rect(tileX, tileY, half - 8, 38), names[i] + (required != null ? ": at common quality / what the customer wants. Quality can change it." : ": preview before quality is rolled."));
                shown++;
            }
            // Rounds the row count up for two columns; 5 stats need 3 rows of 38 px.
            y += (shown + 1) / 2 * 38 + 8;
            Ui.IconValue(new Rect(x, y, cw / 2, 25), UiIcon.Engineering, preview.Difficulty + " / " + smith.Skill("smithing"),
                "Difficulty / your smith's skill. More skill than difficulty means easier work at the anvil (wider windows, slower marks) and a higher best.");
            Ui.IconValue(new Rect(x + cw / 2, y, cw / 2, 25), UiIcon.Health, preview.Stamina.ToString("0.#"), "Stamina used to forge one weapon.");
            y += 30;
            var forging = preview.Forging;
            Ui.IconValue(new Rect(x, y, cw, 24), UiIcon.Info,
                "T" + preview.Tier + "  ·  " + preview.Stats.Weight.ToString("0.##") + " kg  ·  Best: " + forging.Ceiling + "  ·  Alone: " + forging.AutoQuality,
                "Quality comes from the work at the anvil: heat, " + forging.Strikes + " hammer blows and the quench." +
                "\nBest: the most " + smith.Name + " can make of this design (skill against difficulty; masterwork needs parts averaging tier 3.5, legendary 4.5)." +
                "\nAlone: the steady result if you let " + smith.Name + " work without you (never better than Common)." +
                "\nShown stats use common quality.",
                Ui.Muted);
            y += 32;
            Ui.SectionLabel(new Rect(x, y, cw, 17), "Materials needed"); y += 23;
            foreach (var entry in preview.Cost)
            {
                int count = C.MaterialCount(C.State.PlayerParty, entry.Key);
                GUI.Label(new Rect(x, y, cw - 76, 22), SmithMaterialShort(entry.Key), _small);
                GUI.Label(new Rect(x + cw - 74, y, 74, 22), entry.Value.ToString() + " / " + count.ToString(), _label);
                if (count < entry.Value) Ui.Icon(new Rect(x + cw - 96, y + 2, 17, 17), UiIcon.Warning, Ui.Brass);
                y += 24;
            }
            string reason = order == null ? preview.Reason : C.OrderReason(smith.Id, order.Id, _smithParts);
            // Checked against the common-quality stats and value, before any anvil result, to tell
            // the player beforehand whether the request would be met.
            var orderPreview = order == null ? null : Campaign.EvaluateOrder(order, preview.Stats, preview.Value);
            // Buttons go to 84 px above the bottom edge, but never above the end of the cost list.
            float actionY = Math.Max(y + 8, r.yMax - 84);
            if (order != null) GUI.Label(new Rect(x, actionY - 27, cw, 23),
                orderPreview.Success ? "Common quality meets the request" : "Common quality falls short", _small);
            float lowerWidth = Mathf.Min(170, cw * 0.4f);
            // Enabled only when the campaign gives no blocking reason; the reason then becomes the
            // tooltip.
            if (Ui.IconButton(new Rect(x, actionY, cw - lowerWidth - 8, 36), UiIcon.Anvil,
                              order == null ? "Forge at the anvil" : "Forge & deliver", reason.Length > 0 ? reason :
                              (order == null ? "Do it yourself: heat, hammer, quench. Better work, better weapon. It goes in the party bag." :
                                              "Do it yourself and hand it over. Poor work, poorer pay.") +
                              "\nNothing is spent until the quench.", reason.Length == 0, true))
                Ui.OpenAnvil(smith, order, preview.DefaultName.Length > 0 && _smithName.Length == 0 ? preview.DefaultName :
                    _smithName.Length > 0 ? _smithName : classDef.Name, forging);
            if (Ui.IconButton(new Rect(x + cw - lowerWidth, actionY, lowerWidth, 36), UiIcon.Engineering,
                              "Let them work", reason.Length > 0 ? reason :
                              "Leave " + smith.Name + " to forge it alone: a steady " + forging.AutoQuality +
                              " from their skill, at once." + (order != null ? " Delivered immediately." : ""), reason.Length == 0))
            {
                // Unlike the anvil path, this passes the typed name as it is, possibly empty.
                var result = order == null
                    ? C.Forge(smith.Id, _smithClass, _smithParts, _smithName)
                    : C.CompleteOrder(smith.Id, order.Id, _smithParts, _smithName);
                Ui.CommandFeedback(result);
                // A fulfilled order no longer resolves, so the view goes back to the order list.
                if (order != null && C.Order(order.Id) == null) { Ui._smithOrderId = ""; Ui._smithBodyScroll = Vector2.zero; }
            }
            GUI.Label(new Rect(x, actionY + 43, cw, 38), reason.Length > 0 ? reason :
                order == null ? "Added to your bag when forged" : "Payment depends on the finished quality", _small);
            // Adds fixed room after the cost list for the buttons and caption (8 + 43 + 38 + 10);
            // the pinned actionY is not part of this figure.
            return y + 8 + 43 + 38 + 10 - r.y;
        }

        /// <summary>
        /// Draws the lazily created 3D preview into view and lets the player turn it with a
        /// left-button drag.
        /// </summary>
        internal void DrawSmithWeaponModel(Rect view)
        {
            Ui.ViewBackdrop(view);
            // Recording the frame keeps ReleaseIdleWeaponPreview from disposing a preview that is
            // still on screen.
            Ui._weaponPreviewFrame = Time.frameCount;
            if (_weaponPreview == null) Ui._weaponPreview = new WeaponPreview();
            Event current = Event.current;
            // Building and rendering happen only on Repaint, not on layout or input passes; the
            // render size is multiplied by the UI scale so the texture matches screen pixels.
            if (current.type == EventType.Repaint)
            {
                _weaponPreview.Show(C, _smithClass, _smithParts);
                _weaponPreview.Render(Mathf.RoundToInt(view.width * _scale), Mathf.RoundToInt(view.height * _scale));
                if (_weaponPreview.Ready) GUI.DrawTexture(view, _weaponPreview.Texture, ScaleMode.StretchToFill, false);
            }
            if (!_weaponPreview.Ready)
            {
                if (_weaponPreview.Error.Length > 0)
                    GUI.Label(new Rect(view.x + 14, view.center.y - 20, view.width - 28, 40), _weaponPreview.Error, _small);
                else Ui.Icon(new Rect(view.center.x - 25, view.center.y - 25, 50, 50), UiIcon.Sword, Ui.Muted);
            }
            if (_weaponPreview.HasModel && Ui.IconButton(new Rect(view.xMax - 34, view.y + 6, 28, 28),
                                                         UiIcon.Center, "", "Reset the view."))
                _weaponPreview.ResetView();

            // The id is requested on every event, not only some, which keeps IMGUI's control ids
            // in the same sequence between passes.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            // GetTypeForControl keeps delivering drag and release events to the control that holds
            // the mouse, even outside the view.
            switch (current.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A drag starts only with the left button, inside the view, and once a model
                    // exists.
                    if (current.button == 0 && view.Contains(current.mousePosition) && _weaponPreview.HasModel)
                    { GUIUtility.hotControl = id; current.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    { _weaponPreview.Rotate(-current.delta.x * 0.6f, -current.delta.y * 0.6f); current.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; current.Use(); }
                    break;
            }
            Ui.Hint(view, Smithing.ClassDef(_smithClass).Name + " · what your troops will carry in battle.\nDrag to turn it.");
        }

        /// <summary>
        /// One tile per refining recipe in a scroll view, 104 px per tile.
        /// </summary>
        internal void DrawSmithRefine(Rect r, Hero smith)
        {
            float width = r.width - 20;
            Ui._smithRecipeScroll = GUI.BeginScrollView(r, Ui._smithRecipeScroll, new Rect(0, 0, width, Math.Max(r.height, Smithing.Recipes.Count * 104)));
            for (int i = 0; i < Smithing.Recipes.Count; i++)
            {
                // Each recipe is adjusted by the smith's own perks, so inputs and outputs can
                // differ between smiths.
                var recipe = Smithing.EffectiveRecipe(Smithing.Recipes[i], perk => C.HasHeroPerk(smith, perk));
                var tile = new Rect(0, i * 104, width, 96); Ui.Surface(tile);
                GUI.Label(new Rect(14, tile.y + 9, width - 154, 25), recipe.Name, _heading);
                GUI.Label(new Rect(14, tile.y + 40, width - 160, 43), SmithMaterialList(recipe.Inputs) + "  →  " + SmithMaterialList(recipe.Outputs), _small);
                string reason = C.RefineReason(smith.Id, recipe.Id);
                if (Ui.IconButton(new Rect(width - 130, tile.y + 15, 116, 36), UiIcon.Engineering, "Refine",
                                  reason.Length > 0 ? reason :
                                  "Make one batch. Costs " + Smithing.RefineStamina(C.HasHeroPerk(smith, "perk.smith.practical_refiner")).ToString("0.#") + " stamina.",
                                  reason.Length == 0)) Ui.CommandFeedback(C.Refine(smith.Id, recipe.Id));
                // A reason that starts with "Requires " reads as "Perk needed"; for every other
                // state, even other blocking reasons, the stamina cost is shown.
                GUI.Label(new Rect(width - 130, tile.y + 59, 116, 22), reason.StartsWith("Requires ", StringComparison.Ordinal) ? "Perk needed" :
                    Smithing.RefineStamina(C.HasHeroPerk(smith, "perk.smith.practical_refiner")).ToString("0.#") + " stamina", _small);
                Ui.Hint(tile, reason.Length > 0 ? reason : recipe.Name);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Lists party equipment that can be smelted and shows what the chosen item gives back,
        /// plus the smelt button.
        /// </summary>
        internal void DrawSmithSmelt(Rect r, Hero smith)
        {
            // Keeps items the party holds at least one of, that can be smelted and that have item
            // info.
            var equipment = C.State.PlayerParty.Equipment.Where(kv => kv.Value > 0 && C.CanSmelt(kv.Key)).Select(kv => C.ItemInfo(kv.Key)).Where(i => i != null).ToList();
            if (equipment.Count == 0)
            {
                Ui.Icon(new Rect(r.center.x - 24, r.y + 30, 48, 48), UiIcon.Sword, Ui.Muted);
                GUI.Label(new Rect(r.x, r.y + 100, r.width, 30), "No spare weapons to smelt", _heading);
                GUI.Label(new Rect(r.x, r.y + 140, r.width, 50), "Buy or loot a weapon or bow, or put a forged item back in the party bag.", _small);
                return;
            }
            // Falls back to the first item when the remembered one is gone, and stores that id so
            // the list highlights it.
            var selected = equipment.FirstOrDefault(i => i.Id == _smithSmeltId) ?? equipment[0]; Ui._smithSmeltId = selected.Id;
            bool stacked = r.width < 800;
            float listWidth = stacked ? r.width : r.width * 0.52f;
            // Stacked under 800 px, the list takes at most 240 px or 45% of the height, and the
            // details go below it.
            var list = new Rect(r.x, r.y, listWidth, stacked ? Math.Min(240, r.height * 0.45f) : r.height);
            float width = list.width - 20;
            Ui._smithSmeltScroll = GUI.BeginScrollView(list, Ui._smithSmeltScroll, new Rect(0, 0, width, Math.Max(list.height, equipment.Count * 67)));
            for (int i = 0; i < equipment.Count; i++)
            {
                var item = equipment[i];
                var tile = new Rect(0, i * 67, width, 59);
                if (Ui.IconButton(tile, UiIcon.Sword, item.Name + "  ×" + C.EquipmentCount(C.State.PlayerParty, item.Id),
                                  "Select to see what you'd get. Smelting destroys it.", true, item.Id == _smithSmeltId)) Ui._smithSmeltId = item.Id;
            }
            GUI.EndScrollView();
            // Looked up again because a list click may have changed the id; First cannot miss
            // since the ids come from this list.
            selected = equipment.First(i => i.Id == _smithSmeltId);
            var side = stacked ? new Rect(r.x, list.yMax + 14, r.width, r.height - list.height - 14) : new Rect(list.xMax + 16, r.y, r.width - list.width - 16, r.height);
            Ui.Surface(side);
            float sx = side.x + 16, sw = side.width - 32, sy = side.y + 15;
            GUI.Label(new Rect(sx, sy, sw - 40, 44), selected.Name, _heading);
            Ui.WeaponSheetButton(new Rect(sx + sw - 32, sy + 6, 32, 32), selected.Id, smith?.Id ?? "");
            sy += 58;
            // A forged weapon takes a new name, as a horse does in the stable; the field reloads when another item is picked.
            if (Ui._smithRenameFor != selected.Id) { Ui._smithRenameFor = selected.Id; Ui._smithRename = selected.Crafted?.Name ?? selected.Name; }
            Ui._smithRename = GUI.TextField(new Rect(sx, sy + 4, sw - 116, 30), Ui._smithRename ?? "", 40, _field);
            string renameWhy = C.RenameReason(selected.Id, Ui._smithRename);
            if (Ui.IconButton(new Rect(sx + sw - 106, sy, 106, 38), UiIcon.Chronicle, "Rename", renameWhy.Length > 0 ? renameWhy : "Rename " + selected.Name + ".", renameWhy.Length == 0))
                Ui.CommandFeedback(C.RenameCraftedWeapon(selected.Id, Ui._smithRename));
            sy += 48;
            Ui.SectionLabel(new Rect(sx, sy, sw, 18), "Recover"); sy += 30;
            foreach (var e in C.SmeltingPreview(selected.Id)) { GUI.Label(new Rect(sx, sy, sw, 24), "+" + e.Value + " " + Smithing.MaterialName(e.Key), _label); sy += 27; }
            sy += 8;
            // The charcoal shown is a fixed label and is not checked against stock here.
            Ui.IconValue(new Rect(sx, sy, sw, 24), UiIcon.Health,
                Smithing.SmeltStamina(C.HasHeroPerk(smith, "perk.smith.practical_smelter")).ToString("0.#") + "  ·  1 charcoal",
                "Stamina and fuel to smelt one.", Ui.Muted);
            sy += 38;
            string reason = C.SmeltReason(smith.Id, selected.Id);
            if (Ui.IconButton(new Rect(sx, sy, sw, 38), UiIcon.Retreat, "Smelt one weapon",
                              reason.Length > 0 ? reason : "Destroy one " + selected.Name + ". You get the materials listed and research for its class.",
                              reason.Length == 0)) Ui.CommandFeedback(C.Smelt(smith.Id, selected.Id));
            GUI.Label(new Rect(sx, sy + 48, sw, 50), reason.Length > 0 ? reason : "The weapon is gone for good.", _small);
        }

        /// <summary>
        /// Shows either the customer list for this town or, when an order of this town is selected,
        /// its header above the shared forge view.
        /// </summary>
        internal void DrawSmithOrders(Rect r, Hero smith, Settlement town)
        {
            var active = C.Order(_smithOrderId);
            // An order that no longer resolves, or that belongs to another town, is not shown; the
            // id is cleared below.
            if (active != null && active.SettlementId == town.Id)
            {
                if (Ui.IconButton(new Rect(r.x, r.y, 116, 30), UiIcon.Back, "Orders", "Return to the customer list."))
                { Ui._smithOrderId = ""; Ui._smithBodyScroll = Vector2.zero; return; }
                GUI.Label(new Rect(r.x + 132, r.y + 3, r.width - 132, 28), active.IssuerName, _heading);
                // The minimum skill shown is difficulty less 50, never below zero: difficulty 40
                // gives 0 and 120 gives 70.
                Ui.IconValue(new Rect(r.x, r.y + 39, r.width / 2, 25), UiIcon.Engineering, active.Difficulty.ToString(),
                    "Order difficulty. You need at least " + Math.Max(0, active.Difficulty - 50) + " Smithing to fulfil it.");
                Ui.IconValue(new Rect(r.x + r.width / 2, r.y + 39, r.width / 2, 25), UiIcon.Gold, active.BaseReward.ToString("N0"),
                    "Pay for meeting the request. Beat it for a bonus; fall short and you get less.");
                GUI.Label(new Rect(r.x, r.y + 75, r.width, 30), "Preview / requested stats · final quality affects payment", _small);
                // The class picker is closed because the customer's class is fixed.
                Ui._smithChooseClass = false;
                // The 114 px offset matches the toolbar height DrawSmithy reserved for this tab.
                DrawSmithForge(new Rect(r.x, r.y + 114, r.width, r.height - 114), smith, active);
                return;
            }
            Ui._smithOrderId = "";
            // Only valid orders are listed, easiest first.
            var orders = C.OrdersAt(town.Id).Where(o => o.Valid).OrderBy(o => o.Difficulty).ToList();
            float width = r.width - 20;
            Ui._smithOrderScroll = GUI.BeginScrollView(r, Ui._smithOrderScroll, new Rect(0, 0, width, Math.Max(r.height, orders.Count * 112)));
            if (orders.Count == 0) GUI.Label(new Rect(10, 15, width - 20, 65), "No orders. New customers turn up as the days go by.", _label);
            for (int i = 0; i < orders.Count; i++)
            {
                var order = orders[i]; var tile = new Rect(0, i * 112, width, 104); Ui.Surface(tile);
                GUI.Label(new Rect(14, tile.y + 10, width - 156, 25), Smithing.ClassDef(order.Class).Name, _heading);
                GUI.Label(new Rect(14, tile.y + 41, width - 156, 22), order.IssuerName, _small);
                Ui.IconValue(new Rect(14, tile.y + 72, 125, 22), UiIcon.Engineering, order.Difficulty.ToString(),
                             "Order difficulty.", Ui.Muted);
                Ui.IconValue(new Rect(144, tile.y + 72, Math.Max(100, width - 300), 22), UiIcon.Gold, order.BaseReward.ToString("N0"),
                             "Pay for meeting the request.", Ui.Muted);
                if (Ui.IconButton(new Rect(width - 128, tile.y + 27, 114, 38), UiIcon.Sword, "Design", "Look at what they want and design a weapon for them."))
                { Ui._smithOrderId = order.Id; Ui._smithName = ""; EnsureSmithDesign(order.Class); Ui._smithBodyScroll = Ui._smithPartScroll = Vector2.zero; }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Each entry becomes its count followed by the lower-cased material name, joined with " +
        /// "; an empty sequence gives an empty string.
        /// </summary>
        internal static string SmithMaterialList(IEnumerable<KeyValuePair<SmithingMaterial, int>> materials) =>
            string.Join(" + ", materials.Select(m => m.Value + " " + Smithing.MaterialName(m.Key).ToLowerInvariant()));

        internal void SmithMeter(Rect r, double fraction, Color color)
        {
            // Background track, then a fill clamped to 0..1 of the width; 0.25 on a 200 px meter
            // fills 50 px.
            Ui.Fill(r, Ui.Edge); Ui.Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01((float)fraction), r.height), color);
        }
    }
}
