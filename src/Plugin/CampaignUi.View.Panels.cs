/*
 * Draws the tips card for practice battles and sieges and the weapon stat sheet, and hands siege
 * works, family, military party, anvil, clan army and character creation calls to their panel
 * objects. The tips card takes its title and text from the current screen and the active battle's
 * phase, and a hidden flag swaps the card for one button that brings it back. The weapon sheet
 * opens by storing an item id and a hero id. Each time it is drawn, DrawWeaponSheet rebuilds the
 * sheet from C and closes itself if C returns no sheet.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Draws nothing unless this is a practice with an active battle.
        /// </summary>
        internal void DrawPracticeHints(float w, float h)
        {
            var battle = _p.ActiveBattle;
            if (!_p.IsPractice || battle == null)
            {
                return;
            }
            // Counts as a siege only when the test label equals "Practice siege" exactly. That
            // choice adds the siege sentences and picks the siege icon and the header wording.
            var siege = _p.DeveloperTestLabel == "Practice siege";
            string title;
            string text;
            // The Deployment screen is tested before the phase, so its text wins whatever phase
            // the battle is in. Any phase other than Deploying or Fighting falls through to the
            // "Over" text.
            if (Screen == UiScreen.Deployment)
            {
                title = "Choosing your force";
                text = "This screen picks who fights first: the battle limit is shared by both sides, and the rest wait as reserves. Change the numbers, choose a reserve priority, then Position troops.";
            }
            else if (battle.Phase == BattlePhase.Deploying)
            {
                title = "Positioning";
                text = "Click a soldier or press 1–6 for a group (0 for all). Choose a formation, then right-click to place them and Q/E to turn them. F1–F8 queue their opening orders."
                    + (siege ? " Siege orders pick each group's way in: ram, towers, ladders, breaches or gate." : "")
                    + " Begin battle (Enter) starts it.";
            }
            else if (battle.Phase == BattlePhase.Fighting)
            {
                title = "Fighting";
                text = "Select groups with 1–6 or 0, then: F1 Hold · F2 Attack · F3 Move (right-click the spot) · F4 Retreat · F5 Charge · F6 Advance · F7 Fall back · F8 Follow · F11 Face. Backspace retreats everyone; T is slow motion."
                    + (siege ? " Charge storms the walls by the ways you chose." : "")
                    + " F9 ends the practice.";
            }
            else
            {
                title = "Over";
                text = "Campaign (Tab) takes you back to your campaign, just as you left it.";
            }
            // The card is 380 wide with a 16 margin from the right edge, so a width of 1920 gives
            // a left edge of 1524. The hidden-state button uses the same left edge and the same y
            // of 70.
            var left = w - 380f - 16f;
            // While hidden, only the restore button is drawn. The early return skips measuring and
            // laying out the card.
            if (_practiceHintsHidden)
            {
                if (IconButton(new Rect(left, 70f, 150f, 40f), UiIcon.Help, "Practice tips", "Show the tips again.", true, false))
                {
                    _practiceHintsHidden = false;
                }
                return;
            }
            // Measured at 348, the card width minus the 16 padding on each side used by the body
            // label. The body starts 76 down, so 86 plus the text height leaves 10 below it: text
            // 60 high gives a card 146 high.
            var textHeight = _small.CalcHeight(new GUIContent(text), 348f);
            var card = new Rect(left, 70f, 380f, 86f + textHeight);
            Document(card, PaperKind.Note, default(Color?));
            Icon(new Rect(card.x + 14f, card.y + 14f, 22f, 22f), siege ? UiIcon.Siege : UiIcon.Sword, Brass, null);
            GUI.Label(new Rect(card.x + 42f, card.y + 12f, card.width - 100f, 24f), (siege ? "Practice siege" : "Practice battle") + " · tips", _small);
            // The click only sets the flag. The rest of this call still draws the card, and it
            // disappears on the next draw.
            if (IconButton(new Rect(card.xMax - 44f, card.y + 8f, 32f, 30f), UiIcon.Minus, "", "Hide the tips.", true, false))
            {
                _practiceHintsHidden = true;
            }
            GUI.Label(new Rect(card.x + 16f, card.y + 42f, card.width - 32f, 30f), title, _heading);
            GUI.Label(new Rect(card.x + 16f, card.y + 76f, card.width - 32f, textHeight), text, _small);
        }

        /// <summary>
        /// These members and the ones below them pass straight through to the panel objects.
        /// Callers keep using CampaignUi, and the panels hold the state.
        /// </summary>
        internal bool SiegeWorksExpanded { get { return SiegeWorksPanel.SiegeWorksExpanded; } }

        internal void ResetSiegeWorksView() { SiegeWorksPanel.ResetSiegeWorksView(); }

        internal void DrawSiegeWorks(Rect panel, SiegeState siege, int selectedSlot) { SiegeWorksPanel.DrawSiegeWorks(panel, siege, selectedSlot); }

        internal static string SiegeWorkTime(double minutes) { return SiegeWorksPanel.SiegeWorkTime(minutes); }

        internal string SiegeAssaultPreparationHint(SiegeState siege) { return SiegeWorksPanel.SiegeAssaultPreparationHint(siege); }

        internal bool SuccessionOpen { get { return FamilyPanel.SuccessionOpen; } }

        internal bool PlayerSexPromptOpen { get { return FamilyPanel.PlayerSexPromptOpen; } }

        internal void OpenFamily(FamilyOrigin origin = FamilyOrigin.Map) { FamilyPanel.OpenFamily(origin); }

        internal void CloseFamily() { FamilyPanel.CloseFamily(); }

        internal void ResetFamilyView() { FamilyPanel.ResetFamilyView(); }

        internal void DrawFamily(float w, float h) { FamilyPanel.DrawFamily(w, h); }

        internal void DrawSettlementNobles(Rect body, Settlement s) { FamilyPanel.DrawSettlementNobles(body, s); }

        internal void DrawSuccession(float w, float h) { FamilyPanel.DrawSuccession(w, h); }

        internal void DrawPlayerSexPrompt(float w, float h) { FamilyPanel.DrawPlayerSexPrompt(w, h); }

        internal void ResetMilitaryPartyView() { MilitaryPartiesPanel.ResetMilitaryPartyView(); }

        internal void OpenMilitaryParties() { MilitaryPartiesPanel.OpenMilitaryParties(); }

        internal void DrawMilitaryParties(Rect r) { MilitaryPartiesPanel.DrawMilitaryParties(r); }

        internal bool AnvilOpen { get { return AnvilPanel.AnvilOpen; } }

        internal void CancelAnvil() { AnvilPanel.CancelAnvil(); }

        internal void OpenAnvil(Hero smith, CraftingOrderState order, string title, ForgingSetup setup) { AnvilPanel.OpenAnvil(smith, order, title, setup); }

        internal void DrawAnvil(Rect r) { AnvilPanel.DrawAnvil(r); }

        /// <summary>
        /// True only while an item id is stored and C exists. CloseWeaponSheet clears the id, which
        /// makes this false.
        /// </summary>
        internal bool WeaponSheetOpen
        {
            get { return !string.IsNullOrEmpty(_weaponSheetId) && C != null; }
        }

        /// <summary>
        /// Nulls are stored as empty strings, so a null item id leaves the sheet closed.
        /// </summary>
        internal void OpenWeaponSheet(string itemId, string heroId = "")
        {
            _weaponSheetId = itemId ?? "";
            _weaponSheetHeroId = heroId ?? "";
        }

        internal void CloseWeaponSheet()
        {
            _weaponSheetId = "";
            _weaponSheetHeroId = "";
        }

        /// <summary>
        /// The button appears only when C returns a sheet with a Class value for this item. That
        /// check asks for the sheet with no hero, and the hero id is kept for the full draw.
        /// </summary>
        internal void WeaponSheetButton(Rect r, string itemId, string heroId = "")
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return;
            }
            var sheet = C?.WeaponSheet(itemId, null);
            if (sheet == null || !sheet.Class.HasValue)
            {
                return;
            }
            if (IconButton(r, UiIcon.Info, "", "Stats: class, hands, damage, speed, reach and more.", true, false))
            {
                OpenWeaponSheet(itemId, heroId);
            }
        }

        internal void DrawWeaponSheet(float w, float h)
        {
            // Uses C without a null check, so it relies on WeaponSheetOpen being true. The stored
            // hero id, which may be empty, is looked up and passed with the item id.
            var hero = C.State.Heroes.Get(_weaponSheetHeroId);
            var sheet = C.WeaponSheet(_weaponSheetId, hero);
            // With no sheet, the view closes so that WeaponSheetOpen turns false.
            if (sheet == null)
            {
                CloseWeaponSheet();
                return;
            }
            var hasSecond = sheet.SecondLines.Count > 0;
            // A second weapon adds its own lines plus two rows' worth for the gap and the "With
            // it" heading. For example, 8 lines and 3 second lines count as 13 rows.
            var lineCount = sheet.Lines.Count + (hasSecond ? sheet.SecondLines.Count + 2 : 0);
            // Notes are measured at 560, the 640 panel width minus its 40 padding on each side,
            // which matches the width used when they are drawn. Empty notes are skipped here and
            // when drawing.
            var notesHeight = sheet.Notes
                .Where(n => n.Length > 0)
                .Sum(n => _small.CalcHeight(new GUIContent(n), 560f) + 4f);
            Dim(w, h);
            // The height is 236 plus 30 per row plus the notes plus 70. For 13 rows and notes 40
            // high that is 736, and on a screen 700 high the height is capped at 660.
            var panel = Center(w, h, 640f, Mathf.Min(h - 40f, 236 + lineCount * 30 + notesHeight + 70f));
            Document(panel, PaperKind.Missive, default(Color?));
            // The quality is appended to the origin unless it is empty or "Common".
            PanelHeading(
                panel,
                sheet.Origin + (sheet.Quality.Length > 0 && sheet.Quality != "Common" ? " · " + sheet.Quality : ""),
                sheet.Name,
                sheet.Use);
            var x = panel.x + 40f;
            var y = panel.y + 128f;
            var width = panel.width - 80f;
            // Bow and crossbow share the bow icon, a shield gets the shield icon, and every other
            // family gets the sword.
            var familyIcon = sheet.Family == WeaponFamily.Bow || sheet.Family == WeaponFamily.Crossbow
                ? UiIcon.Bow
                : sheet.Family == WeaponFamily.Shield ? UiIcon.Shield : UiIcon.Sword;
            // The top row splits the width 42, 38 and 20 percent. The last cell, for tier, is
            // drawn only when the tier is above zero.
            IconValue(new Rect(x, y, width * 0.42f, 26f), familyIcon, sheet.ClassName, "The kind of weapon: forged weapons of the same class are made the same way.", default(Color?));
            IconValue(new Rect(x + width * 0.42f, y, width * 0.38f, 26f), UiIcon.Hero, sheet.Hands, "How it is held.", default(Color?));
            if (sheet.Tier > 0)
            {
                IconValue(new Rect(x + width * 0.8f, y, width * 0.2f, 26f), UiIcon.Upgrade, "Tier " + sheet.Tier, "1 is plain, 5 the finest work.", default(Color?));
            }
            y += 40f;
            y = DrawSheetLines(x, y, width, sheet.Lines);
            if (hasSecond)
            {
                y += 6f;
                GUI.Label(new Rect(x, y, width, 24f), "With it: " + sheet.SecondName, _heading);
                y += 30f;
                y = DrawSheetLines(x, y, width, sheet.SecondLines);
            }
            y += 6f;
            foreach (var note in sheet.Notes.Where(n => n.Length > 0))
            {
                var noteHeight = _small.CalcHeight(new GUIContent(note), width);
                GUI.Label(new Rect(x, y, width, noteHeight), note, _small);
                y += noteHeight + 4f;
            }
            PanelFooter(panel);
            // The Close button and Esc both call CloseWeaponSheet.
            if (IconButton(new Rect(panel.xMax - 204f, panel.yMax - 64f, 180f, 44f), UiIcon.Close, "Close", "Back to where you were. [Esc]", true, true))
            {
                CloseWeaponSheet();
            }
            var current = Event.current;
            // Using the Esc event stops later GUI code in the same pass from acting on it as well.
            if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
            {
                CloseWeaponSheet();
                current.Use();
            }
        }

        /// <summary>
        /// Rows are 30 apart with cells 26 high: the label column is 170 wide, the value column
        /// starts at 172 and is 130 wide, and the bar runs from 310 to the right edge. Returns the
        /// y below the last row so callers continue from there, or the y unchanged for an empty
        /// list.
        /// </summary>
        private float DrawSheetLines(float x, float y, float width, List<WeaponSheetLine> lines)
        {
            foreach (var line in lines)
            {
                var row = new Rect(x, y, width, 26f);
                GUI.Label(new Rect(x, y, 170f, 26f), line.Label, _label);
                // Falls back to the label style when _value is null.
                GUI.Label(new Rect(x + 172f, y, 130f, 26f), line.Value, _value ?? _label);
                // A negative Bar means no bar is drawn for this line.
                if (line.Bar >= 0d)
                {
                    ProgressBar(new Rect(x + 310f, y + 10f, width - 310f, 7f), (float)line.Bar, default(Color?));
                }
                if (line.Tip.Length > 0)
                {
                    // The hint covers the whole row and repeats the label so the tip reads on its
                    // own.
                    Hint(row, line.Label + ": " + line.Tip);
                }
                y += 30f;
            }
            return y;
        }

        /// <summary>
        /// The clan army members pass straight through to ClanArmyPanel.
        /// </summary>
        internal void ResetClanArmyView() { ClanArmyPanel.ResetClanArmyView(); }

        internal void OpenClanArmy() { ClanArmyPanel.OpenClanArmy(); }

        internal void DrawClanArmy(Rect r) { ClanArmyPanel.DrawClanArmy(r); }

        /// <summary>
        /// The creation members, static and instance alike, pass straight through to
        /// CreationLifePanel.
        /// </summary>
        internal static int CreationStageCount { get { return CreationLifePanel.CreationStageCount; } }

        internal static string CreationStageName(int index) { return CreationLifePanel.CreationStageName(index); }

        internal void ResetCreationLife() { CreationLifePanel.ResetCreationLife(); }

        internal SortedDictionary<string, int> CreationPlacedFocus() { return CreationLifePanel.CreationPlacedFocus(); }

        internal SortedDictionary<string, int> CreationStageFocus() { return CreationLifePanel.CreationStageFocus(); }

        internal SortedDictionary<string, int> CreationSkills() { return CreationLifePanel.CreationSkills(); }

        internal static string CreationBonuses(CharacterChoiceDef choice) { return CreationLifePanel.CreationBonuses(choice); }

        internal void DrawCreationLife(Rect r) { CreationLifePanel.DrawCreationLife(r); }
    }
}
