/*
 * Handles the world map's keyboard input, the layout of its on-screen sheets, the clock, camera
 * and command bar, and the field guide. Every flag it reads or sets belongs to the host
 * CampaignUi; this class keeps no state of its own. HandleOverlayKeys works through the open
 * layers in a fixed order, so one Escape press closes only the topmost layer. After that come the
 * letter shortcuts, where each "close" check comes before the matching "open" check. The rectangle
 * properties are used both for drawing and for IsPointerOverMapUi, so a click is blocked exactly
 * where a sheet is drawn.
 */
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.Modding;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Escape / key handling for the world overlays: closing Encyclopedia /
    // Journal / Family / Help / Stable / Realm / etc., plus the overlay keyboard
    // shortcuts. Escape is handled before the IsModalOpenForInput rule.

    // The world overlay's own sheets: the resource banner, the selection sheet,
    // the command bar, the clock, the camera buttons and what counts as covering
    // the map, so the map never answers a click the overlay was drawn over.
    internal sealed class NavigationPanel
    {
        readonly CampaignUi Ui;

        internal NavigationPanel(CampaignUi host) => Ui = host;

        /// <summary>
        /// Read-only forwards to the host's state. Writes go straight to Ui fields, because these
        /// properties have no setters.
        /// </summary>
        Campaign C => Ui.C;
        bool SettlementMenuOpen => Ui.SettlementMenuOpen;
        bool _charactersOpen => Ui._charactersOpen;
        bool _economyOpen => Ui._economyOpen;
        string _encSearch => Ui._encSearch;
        bool _encyclopediaOpen => Ui._encyclopediaOpen;
        string _familyEducationChildId => Ui._familyEducationChildId;
        bool _familyOpen => Ui._familyOpen;
        GUIStyle _heading => Ui._heading;
        bool _helpOpen => Ui._helpOpen;
        bool _historyOpen => Ui._historyOpen;
        bool _inspectorOpen => Ui._inspectorOpen;
        bool _journalOpen => Ui._journalOpen;
        GUIStyle _muted => Ui._muted;
        BannerlordPlugin _p => Ui._p;
        bool _partyOpen => Ui._partyOpen;
        bool _realmOpen => Ui._realmOpen;
        bool _saveOpen => Ui._saveOpen;
        string _selected => Ui._selected;
        UiSkin _skin => Ui._skin;
        GUIStyle _small => Ui._small;
        bool _smithyOpen => Ui._smithyOpen;
        bool _stableOpen => Ui._stableOpen;
        Conversation _talk => Ui._talk;

        internal void HandleOverlayKeys()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Escape)
            {
                // An early return skips e.Use, so the Escape stays unconsumed. The same applies
                // below to encounters, pending events, succession and the body prompt.
                if (!C.State.Player.LastReportSeen && C.State.Player.LastReport != null) return;        // the report must be acknowledged first
                if (C.State.Player.Activity == PlayerActivity.InEncounter) return;
                // The chain goes from innermost to outermost. Conversation, story and meeting come
                // before pending events, so those can still be closed while an event is waiting.
                if (_talk != null) Ui.EndConversation();
                else if (Ui.DismissStory()) { }
                else if (Ui.MeetingOpen) Ui.CloseMeeting();
                else if (C.EventPending || C.HideoutChiefPending.Length > 0) return;
                else if (Ui.HideoutAssaultOpen) Ui.CloseHideoutAssault();
                else if (Ui.NamePromptOpen) Ui.CloseNamePrompt();
                else if (Ui._tutorialChooserOpen) Ui._tutorialChooserOpen = false;
                else if (Ui._tutorialPromptOpen) { Ui._tutorialPromptOpen = false; Ui.Announce("No tutorial. You can start it any time from the Escape menu."); }
                else if (Ui.CrimeGateOpen) C.LeaveGate();
                else if (_saveOpen)
                {
                    // The difficulty picker sits on top of the save sheet, so it closes first and
                    // the save sheet closes on the next press.
                    if (Ui._difficultyOpen) Ui._difficultyOpen = false;
                    else Ui._saveOpen = false;
                }
                else if (Ui.SuccessionOpen) return;                                           // the succession decision cannot be waved away
                else if (Ui.PlayerSexPromptOpen) return;                                      // nor can the decision about your body
                else if (Ui.SiegeConfirmationOpen) Ui.DismissSiegeConfirmation();
                else if (_journalOpen) Ui.CloseJournal();
                else if (_familyOpen)
                {
                    // Both education ids are cleared together, which leaves the education sub-view
                    // before the family sheet itself closes.
                    if (_familyEducationChildId.Length > 0) Ui._familyEducationChildId = Ui._familyEducationStageId = "";
                    else Ui.CloseFamily();
                }
                else if (_economyOpen) Ui._economyOpen = false;
                else if (_realmOpen)
                {
                    // An open confirmation is dismissed first; the realm view is reset only when
                    // DismissRealmConfirmation returns false.
                    if (!Ui.DismissRealmConfirmation()) Ui.ResetRealmView();
                }
                else if (_partyOpen) Ui._partyOpen = false;
                else if (_charactersOpen)
                {
                    if (Ui.WardrobeOpen) Ui.CloseWardrobe();
                    else if (Ui.DismissHeroRetrainingReview()) { }
                    else Ui._charactersOpen = false;
                }
                else if (_inspectorOpen) Ui._inspectorOpen = false;
                else if (_helpOpen) Ui._helpOpen = false;
                else if (_historyOpen) Ui._historyOpen = false;
                else if (_smithyOpen)
                {
                    if (Ui.AnvilOpen) Ui.CancelAnvil();
                    else Ui._smithyOpen = false;
                }
                else if (_stableOpen) Ui.ResetStableView();
                else if (_encyclopediaOpen)
                {
                    // The first press clears a non-empty search and drops keyboard focus from the
                    // field; the second press closes the encyclopedia.
                    if (!string.IsNullOrEmpty(_encSearch)) { Ui._encSearch = ""; GUI.FocusControl(null); }
                    else Ui.CloseEncyclopedia();
                }
                else if (Ui.SettlementStatsOpen) Ui._statsSettlementId = "";
                else if (Ui.TournamentPanelOpen) { if (C.PlayerTournament == null) Ui.CloseTournament(); }
                else if (Ui._scoutsOpen) Ui.ScoutsPanel.Close();
                else if (Ui.ModWindowOpen) BannerlordApi.OpenWindow.Close();
                else if (Ui._cultureOpen) Ui.CloseCulture();
                else if (SettlementMenuOpen) Ui._settlementDismissed = true;
                else { Ui._saveName = _p.ActiveSlot; Ui._saveOpen = true; }
                // Every branch that closes or opens something reaches this point, so the key press
                // is consumed.
                e.Use();
                return;
            }
            // I closes the overlay it opened. Checked before the modal rule
            // below, which would otherwise swallow the key.
            if (_economyOpen && e.keyCode == KeyCode.I)
            {
                Ui._economyOpen = false;
                e.Use();
                return;
            }
            // K closes the realm view it opened, unless the kingdom's name is being typed.
            if (_realmOpen && e.keyCode == KeyCode.K && GUI.GetNameOfFocusedControl() != "RealmKingdomName")
            {
                Ui.ResetRealmView();
                e.Use();
                return;
            }
            // Each shortcut opens its sheet only when no modal is open for input. A close branch
            // placed before an open branch lets the same key toggle the sheet.
            if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.P)
            {
                Ui._partyOpen = true;
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.H)
            {
                Ui.OpenCharacters();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.I)
            {
                Ui.OpenEconomy();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.K)
            {
                Ui.OpenRealm();
                e.Use();
            }
            // J closes the stable it opened. Left alone while a horse's
            // name is being typed, where the key is a letter.
            else if (_stableOpen && e.keyCode == KeyCode.J
                     && GUI.GetNameOfFocusedControl() != "StableHorseName")
            {
                // If the horse-name field has focus, this branch is skipped and the J is left to
                // the next branch.
                Ui.ResetStableView();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.J)
            {
                Ui.OpenStable();
                e.Use();
            }
            // N closes the encyclopedia unless its search is being typed in.
            else if (_encyclopediaOpen && e.keyCode == KeyCode.N && !Ui.EncyclopediaTyping)
            {
                Ui.CloseEncyclopedia();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.N)
            {
                Ui.OpenEncyclopedia();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.F1)
            {
                Ui._helpOpen = true;
                e.Use();
            }
            else if (_journalOpen && e.keyCode == KeyCode.L)
            {
                Ui.CloseJournal();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.L)
            {
                Ui.OpenJournal();
                e.Use();
            }
            else if (_familyOpen && e.keyCode == KeyCode.F)
            {
                Ui.CloseFamily();
                e.Use();
            }
            else if (!Ui.IsModalOpenForInput() && e.keyCode == KeyCode.F)
            {
                Ui.OpenFamily(CampaignUi.FamilyOrigin.Map);
                e.Use();
            }
        }

        /// <summary>
        /// This banner spans 748 px and ends 12 px from the map's right edge (xMax − 760 + 748).
        /// The selection sheet also keeps that 12 px margin and is capped at map height − 128 px:
        /// on a 600 px map, the 566 px sheet with aid shrinks to 472 px.
        /// </summary>
        internal Rect MapResourcesRect => new Rect(Ui._mapRect.xMax - 760f, Ui._mapRect.y + 12f, 748f, 40f);

        // Taller when the selected settlement has aid on offer, but never
        // reaching down into the bottom bar.
        internal Rect MapSelectionRect => new Rect(Ui._mapRect.xMax - 326f, Ui._mapRect.y + 64f, 314f,
            Mathf.Min(470f + (SelectionHasAid() ? 96f : 0f), Ui._mapRect.height - 128f));

        // Tolerant of a sheet poked at from outside a save: the rectangle is asked
        // about whatever is selected, settlement or party.
        bool SelectionHasAid()
        {
            // The check passes only when the selected id is found in Settlements, so a selected
            // party never gets the extra height. Any exception is treated as "no aid".
            try { return C != null && !string.IsNullOrEmpty(Ui._selected)
                && C.State.Settlements.Get(Ui._selected) != null && C.AidOffered(Ui._selected); }
            catch (System.Exception) { return false; }
        }

        // The command bar in the bottom-left corner. It grows by one slot each
        // while the developer settings show the inspector and the siege buttons.
        internal Rect MapNavigationRect => new Rect(
            Ui._mapRect.x + 12f, Ui._mapRect.yMax - 56f,
            496f + (Ui.CampaignInspector ? 40f : 0f) + (Ui.CampaignDevTools ? 40f : 0f), 44f);

        /// <summary>
        /// The captive width is 40 px wider to hold the fourth (rapid) button at x + 322.
        /// </summary>
        internal Rect MapClockRect
        {
            get
            {
                // The clock is centred on the map but pushed right of the command bar. On a 1280
                // px map starting at 0, the centred x is 475, but the bar ends at 508, so the
                // clock starts at 520.
                float width = C != null && C.State.Player.Activity == PlayerActivity.Captive ? 370f : 330f;
                // Clamped so the command bar can never slide under it.
                return new Rect(Mathf.Max(Ui._mapRect.center.x - width / 2f, MapNavigationRect.xMax + 12f), Ui._mapRect.yMax - 56f, width, 44f);
            }
        }

        // Modders' own buttons, laid out in a row just above the command bar.
        internal Rect MapModButtonsRect => new Rect(MapNavigationRect.x,
            MapNavigationRect.y - 50f, BannerlordApi.MapButtonsWidth(Ui), 44f);

        /// <summary>
        /// Five 36 px buttons at a 44 px pitch from x + 6 end at 218, which leaves a 6 px margin
        /// inside the 224 px board.
        /// </summary>
        internal Rect MapCameraRect => new Rect(Ui._mapRect.xMax - 236f, Ui._mapRect.yMax - 56f, 224f, 44f);

        /// <summary>
        /// Sheets that appear only sometimes count only while they are shown: mod buttons, raid and
        /// siege HUDs, a tracked quest, explore, and a selection.
        /// </summary>
        internal bool IsPointerOverMapUi(Vector2 pointer)
            => MapResourcesRect.Contains(pointer) || MapNavigationRect.Contains(pointer)
               || (BannerlordApi.HasMapButtons && MapModButtonsRect.Contains(pointer))
               || MapClockRect.Contains(pointer)
               || MapCameraRect.Contains(pointer) || (Ui.RaidHudVisible && Ui.RaidHudRect.Contains(pointer))
               || (Ui.SiegeHudVisible && Ui.SiegeHudRect.Contains(pointer))
               || (C?.TrackedQuest != null && Ui.MapTrackerRect.Contains(pointer))
               || (Ui.ExploreVisible && Ui.MapExploreRect.Contains(pointer))
               || (!string.IsNullOrEmpty(_selected) && MapSelectionRect.Contains(pointer))
               || Ui.TutorialCardOver(pointer);

        /// <summary>
        /// Draws the clock and the speed buttons; it is called from DrawMapTools unless a
        /// settlement menu covers the clock.
        /// </summary>
        internal void DrawMapClock()
        {
            ClockState clock = C.State.Clock;
            // The status has a priority order: an open modal, then flowing time, then a pause with
            // its reason, and last awaiting orders. A backlog of 130 minutes shows as "Catching
            // up: 2 hours".
            string statusText = Ui.IsModalOpenForInput() ? "Paused while this menu is open"
                : C.IsTimeFlowing ? C.BacklogMinutes > 60 ? $"Catching up: {C.BacklogMinutes / 60d:0} hours" : "Time advancing"
                : clock.Speed == TimeSpeed.Paused ? string.IsNullOrEmpty(clock.PauseReason) ? "Paused" : "Paused / " + clock.PauseReason
                : "Paused / awaiting orders";
            // Speed buttons count as current only while time actually flows and no modal is open.
            bool canPause = !Ui.IsModalOpenForInput() && C.IsTimeFlowing;
            Rect panel = MapClockRect;
            Ui.Board(panel);
            _skin.Recess(new Rect(panel.x + 8f, panel.y + 7f, 186f, 30f));
            Ui.IconValue(new Rect(panel.x + 14f, panel.y + 8f, 178f, 28f), Ui.ClockIcon(), C.FormatTime(clock.Minute), statusText + "\n" + Ui.DayNightLine());
            // The last flag is set on Pause whenever pausing isn't possible, which means time is
            // already stopped.
            if (Ui.IconButton(new Rect(panel.x + 202f, panel.y + 6f, 36f, 32f), UiIcon.Pause, "", "Pause (Space)", true, !canPause)) C.ForcePause("Paused");
            string speedHint = C.State.Player.Activity == PlayerActivity.InSettlement ? "\nYou stay here while time passes." : "";
            // The hint is added only inside a settlement, where passing time keeps the player in
            // place.
            if (Ui.IconButton(new Rect(panel.x + 242f, panel.y + 6f, 36f, 32f), UiIcon.Play, "", "Normal speed (1)" + speedHint, true, canPause && clock.Speed == TimeSpeed.Normal)) Ui.ChooseSpeed(TimeSpeed.Normal);
            if (Ui.IconButton(new Rect(panel.x + 282f, panel.y + 6f, 36f, 32f), UiIcon.Fast, "", "Fast speed (2)" + speedHint, true, canPause && clock.Speed == TimeSpeed.Fast)) Ui.ChooseSpeed(TimeSpeed.Fast);
            // The rapid button is drawn only for a captive player. It calls C.SetSpeed directly,
            // while the other two buttons go through Ui.ChooseSpeed.
            if (C.State.Player.Activity == PlayerActivity.Captive && Ui.IconButton(new Rect(panel.x + 322f, panel.y + 6f, 36f, 32f), UiIcon.Clock, "", "Pass the days of captivity quickly: a day a second (3)", true, canPause && clock.Speed == TimeSpeed.Rapid)) C.SetSpeed(TimeSpeed.Rapid);
        }

        /// <summary>
        /// Draw order: HUDs, camera board, clock, modders' buttons, then the command bar. The
        /// positions come from the same rectangles that IsPointerOverMapUi tests.
        /// </summary>
        internal void DrawMapTools(float w, float h)
        {
            Ui.DrawRaidHud();
            Ui.DrawSiegeHud();
            Rect camera = MapCameraRect;
            Ui.Board(camera);
            if (Ui.IconButton(new Rect(camera.x + 6f, camera.y + 6f, 36f, 32f), UiIcon.Center, "", "Centre on your warband (C)")) Ui.CenterOnPlayer();
            // Zoom steps are a factor of 1.2 in each direction, and rotation steps are 15 each
            // way.
            if (Ui.IconButton(new Rect(camera.x + 50f, camera.y + 6f, 36f, 32f), UiIcon.Minus, "", "Zoom out (mouse wheel)")) Ui.ZoomMap(1f / 1.2f);
            if (Ui.IconButton(new Rect(camera.x + 94f, camera.y + 6f, 36f, 32f), UiIcon.Plus, "", "Zoom in (mouse wheel)")) Ui.ZoomMap(1.2f);
            if (Ui.IconButton(new Rect(camera.x + 138f, camera.y + 6f, 36f, 32f), UiIcon.Back, "", "Rotate left (Q)")) Ui.RotateMap(-15f);
            if (Ui.IconButton(new Rect(camera.x + 182f, camera.y + 6f, 36f, 32f), UiIcon.Play, "", "Rotate right (E)")) Ui.RotateMap(15f);

            // Hidden while a settlement menu sits where it would appear.
            if (!Ui.ClockOverSettlementMenu) DrawMapClock();
            // Modders' buttons are drawn only when any are registered, the same condition
            // IsPointerOverMapUi uses.
            if (BannerlordApi.HasMapButtons) BannerlordApi.DrawMapButtons(Ui, MapModButtonsRect);

            Rect nav = MapNavigationRect;
            Ui.Board(nav);
            // Buttons sit at a 40 px pitch from x + 10. The twelve standard ones end at 476 inside
            // the 496 px bar, and each optional button adds 40 px to both its position and
            // MapNavigationRect.
            float x = nav.x + 10f, y = nav.y + 6f;
            if (Ui.IconButton(new Rect(x, y, 36f, 32f), UiIcon.Party, "", "Party (P)")) Ui._partyOpen = true;
            if (Ui.IconButton(new Rect(x + 40f, y, 36f, 32f), UiIcon.Hero, "", "Characters and companions (H)")) Ui.OpenCharacters();
            if (Ui.IconButton(new Rect(x + 80f, y, 36f, 32f), UiIcon.Chronicle, "", "Campaign chronicle")) Ui._historyOpen = true;
            if (Ui.IconButton(new Rect(x + 120f, y, 36f, 32f), UiIcon.Save, "", "Save / load (Escape)")) { Ui._saveName = _p.ActiveSlot; Ui._saveOpen = true; }
            // This is worked out before Stop runs, so the button acts on the state at the time of
            // the click: it stops waiting and then reopens the settlement sheet.
            bool settlementSheetOpen = C.State.Player.Activity == PlayerActivity.InSettlement || C.WaitingInSettlement;
            // With no settlement sheet to open, the button waits six hours instead. The flag
            // passed is false for a captive player.
            if (Ui.IconButton(new Rect(x + 160f, y, 36f, 32f), settlementSheetOpen ? UiIcon.Study : UiIcon.Rest,
                    "", settlementSheetOpen ? "Open settlement" + (C.WaitingInSettlement ? " (stops waiting)" : "") : "Wait six hours", C.State.Player.Activity != PlayerActivity.Captive)) { if (C.WaitingInSettlement) C.Stop(); if (settlementSheetOpen) Ui._settlementDismissed = false; else Ui.NotifyCommand(C.Wait(6d)); }
            if (Ui.IconButton(new Rect(x + 200f, y, 36f, 32f), UiIcon.Stop, "", "Cancel travel, waiting or raiding", C.State.Player.Activity != PlayerActivity.Captive)) Ui.NotifyCommand(C.Stop());
            if (Ui.IconButton(new Rect(x + 240f, y, 36f, 32f), UiIcon.Help, "", "Controls (F1)")) Ui._helpOpen = true;
            if (Ui.IconButton(new Rect(x + 280f, y, 36f, 32f), UiIcon.Trade, "", "Cargo, trade, workshops and contracts (I)")) Ui.OpenEconomy();
            if (Ui.IconButton(new Rect(x + 320f, y, 36f, 32f), UiIcon.Crown, "", "Clan and kingdom (K)")) Ui.OpenRealm();
            if (Ui.IconButton(new Rect(x + 360f, y, 36f, 32f), UiIcon.Horse, "", "Stable: your horses, riders, markets and stud farms (J)")) Ui.OpenStable();
            if (Ui.IconButton(new Rect(x + 400f, y, 36f, 32f), UiIcon.Book, "", "Encyclopedia: heroes, clans, kingdoms, settlements, troops and concepts (N)")) Ui.OpenEncyclopedia();
            if (Ui.IconButton(new Rect(x + 440f, y, 36f, 32f), UiIcon.Quest, "", "Journal: quests, contracts, places you have found and random events (L)")) Ui.OpenJournal();
            if (Ui.CampaignInspector && Ui.IconButton(new Rect(x + 480f, y, 36f, 32f), UiIcon.Info, "", "AI inspector")) Ui._inspectorOpen = true;
            // The siege tools move one slot right when the inspector button is shown, matching the
            // extra width in MapNavigationRect.
            if (Ui.CampaignDevTools && Ui.IconButton(new Rect(x + 480f + (Ui.CampaignInspector ? 40f : 0f), y, 36f, 32f), UiIcon.Engineering, "", "Siege test tools (F8)")) Ui.OpenDeveloperTools();
        }

        /// <summary>
        /// The field guide covers the screen with a dim layer and is closed by its own button or by
        /// Escape in HandleOverlayKeys.
        /// </summary>
        internal void DrawHelp(float w, float h)
        {
            Ui.Dim(w, h);
            Rect panel = Ui.Center(w, h, 960f, 670f);
            Ui.Document(panel, PaperKind.Codex);
            Ui.PanelHeading(panel, "Field guide", "Command your campaign", "Travel, build your warband, and return from battle with your survivors.");
            Ui.SectionLabel(new Rect(panel.x + 24f, panel.y + 128f, 420f, 20f), "On the campaign map");
            // The two arrays are paired by index and the loop runs over controls.Length, so
            // actions must hold at least as many entries.
            string[] controls = { "Left click", "Right click", "Wheel / zoom buttons", "Middle drag / WASD", "Q / E / C", "Space / 1 / 2", "P / H / I / K / J / F1", "N / F / L" };
            string[] actions = { "Inspect a settlement or known party", "Travel, enter a settlement or intercept", "Zoom the 3D map", "Pan the map", "Rotate left / right / centre on warband", "Pause / normal speed / fast speed", "Party / heroes / trade / clan / stable / controls", "Encyclopedia / family / journal" };
            // Eight rows at 38 px from y + 164: the last starts at 430 and its divider at 465,
            // just above the note at 474.
            for (int i = 0; i < controls.Length; i++)
            {
                float y = panel.y + 164f + i * 38f;
                GUI.Label(new Rect(panel.x + 24f, y, 166f, 34f), controls[i], _heading);
                GUI.Label(new Rect(panel.x + 200f, y + 2f, 322f, 34f), actions[i], _muted);
                Ui.Divider(panel.x + 24f, y + 35f, 496f);
            }
            // The steps are placed at offsets 54, 160 and 266. The last one ends at 368 (266 + 38
            // + 64), within the card's 404 px.
            Rect guide = new Rect(panel.x + 552f, panel.y + 128f, 384f, 404f);
            Ui.Surface(guide);
            Ui.SectionLabel(new Rect(guide.x + 20f, guide.y + 18f, 344f, 20f), "Your first journey");
            HelpJourneyStep(guide, 54f, UiIcon.Village, "Visit a village", "Recruit volunteers and buy food goods for your journey.");
            HelpJourneyStep(guide, 160f, UiIcon.Food, "Keep your warband supplied", "Watch food and wages in the resource bar. Hover any symbol for details.");
            HelpJourneyStep(guide, 266f, UiIcon.Scout, "Choose your battles", "Scout enemy strength before committing. Reserves enter automatically.");
            GUI.Label(new Rect(panel.x + 24f, panel.y + 474f, 496f, 96f),
                "Escape closes a menu, or opens Save on the map. Time only moves while you travel or wait; menus pause it. Orders don't pause a battle, so use slow motion.", _muted);
            // The retreat-all and slow-motion keys are read from the plugin's configuration, so
            // the sheet shows whatever bindings are currently set.
            GUI.Label(new Rect(panel.x + 24f, panel.y + 580f, 630f, 60f), $"Battle: 1–6 groups / 0 all / F1 hold / F2 attack / F3 move / F4 retreat / F5 charge\nF6 advance / F7 fall back / F8 follow / F11 face · formations, fire and siege orders on the panel\n{_p.CfgRetreatAll.Value}: retreat all / {_p.CfgSlowMotion.Value}: slow motion / normal TABS possession", _small);
            if (Ui.IconButton(new Rect(panel.xMax - 244f, panel.yMax - 68f, 220f, 44f), UiIcon.Back, "Return to map", "Close the field guide (Escape)", true, true))
                Ui._helpOpen = false;
        }

        /// <summary>
        /// Places an icon, a title and a text 38 px below the title at the given offset inside the
        /// card. Each step needs about 102 px of height.
        /// </summary>
        internal void HelpJourneyStep(Rect card, float offset, UiIcon icon, string title, string text)
        {
            Ui.Icon(new Rect(card.x + 20f, card.y + offset, 30f, 30f), icon, Ui.Brass);
            GUI.Label(new Rect(card.x + 62f, card.y + offset + 2f, card.width - 82f, 42f), title, _heading);
            GUI.Label(new Rect(card.x + 62f, card.y + offset + 38f, card.width - 82f, 64f), text, _muted);
        }
    }
}
