/*
 * Draws the whole interface once per IMGUI event. Draw scales a fixed reference layout to the
 * window and releases previews that belong to screens no longer shown. It then hands off to the
 * current screen's drawing method and restores the caller's GUI state even if drawing throws. On
 * the map screen, DrawMapScreen prepares the 3D map view, applies this event's input, renders the
 * map texture and markers, then draws at most one dialog chosen by a fixed priority chain. Map
 * clicks resolve through Pick into an id string, which Act turns into a move, visit, follow or
 * attack order. Each repaint, the open panels are packed into a bitmask so a change between frames
 * can play an interface sound.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.MapView;
using TabsBannerlord.Core.Quests;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        public void Draw()
        {
            var currentEvent = Event.current.type;
            // During a battle that is not a town visit, only repaint, mouse button and scroll
            // events get through; every other event type returns here before any state is touched.
            if (Screen == UiScreen.BattleHud && _p.ActiveBattle != null
                && !_p.ActiveBattle.IsTownVisit
                && currentEvent != EventType.Repaint && currentEvent != EventType.MouseDown && currentEvent != EventType.MouseUp
                && currentEvent != EventType.ScrollWheel)
                return;
            // Resources tied to a screen are released as soon as another screen is current, before
            // any drawing, so nothing below can reach a disposed preview.
            if (Screen != UiScreen.Map) SuspendMap();
            if (Screen != UiScreen.SandboxMaps && _sandboxPreview is not null)
                DisposeSandboxPreview();
            if (Screen != UiScreen.NewGame && _creationPreview is not null)
                DisposeCreationPreview();
            if (!_charactersOpen || Screen != UiScreen.Map)
                ClearHeroRetrainingReview();
            EnsureStyles();
            // The caller's GUI state is captured so the finally block can restore it even when a
            // screen throws halfway through.
            var previousMatrix = GUI.matrix;
            var previousColor = GUI.color;
            var previousEnabled = GUI.enabled;
            var previousSkin = GUI.skin;

            if (_guiSkin != null)
                GUI.skin = _guiSkin;
            OnWood();
            _docKind = PaperKind.Note;
            float fit = Mathf.Min(UnityEngine.Screen.width / RefW, UnityEngine.Screen.height / RefH);
            // The config value can only shrink the layout, never grow it past the fit. With fit
            // 1.5 and config 0.8 the scale is min(1.5, 1.2) = 1.2. With config 1.5 it stays 1.5.
            // The 0.1 floor keeps the matrix from collapsing on a tiny window.
            _scale = Mathf.Max(0.1f, Mathf.Min(fit, fit * Mathf.Clamp(_p.CfgUiScale.Value, 0.6f, 2f)));
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));
            // w and h are the window size in scaled units, so layouts fill the whole screen: a
            // 1920-pixel-wide window at scale 1.2 gives w = 1600.
            float w = UnityEngine.Screen.width / _scale, h = UnityEngine.Screen.height / _scale;

            try {
            HandleDeveloperShortcut();
            switch (Screen)
            {
                case UiScreen.Start:
                    // With a dialog open, the start screen is still drawn underneath but disabled,
                    // so only the dialog takes clicks. GUI.enabled is put back before the dialog
                    // is drawn.
                    if (_tutorialChooserOpen) {
                        bool enabled = GUI.enabled;
                        GUI.enabled = false;
                        DrawStart(w, h);
                        GUI.enabled = enabled;
                        DrawTutorialChooser(w, h);
                    } else if (WhatsNewOpen && (!FrameCapture.Active || !_p.Capture.HideInterface)) {
                        bool enabled = GUI.enabled;
                        GUI.enabled = false;
                        DrawStart(w, h);
                        GUI.enabled = enabled;
                        DrawWhatsNew(w, h);
                    } else DrawStart(w, h);
                    break;
                case UiScreen.NewGame: DrawNewGame(w, h); break;
                case UiScreen.Load: DrawLoad(w, h); break;
                case UiScreen.Map: DrawMapScreen(w, h); break;
                case UiScreen.Deployment:
                    DrawDeployment(w, h);
                    if (_p.IsPractice) DrawPracticeHints(w, h);
                    break;
                case UiScreen.BattleHud:
                    DrawBattleHud(w, h);
                    if (_p.IsPractice) DrawPracticeHints(w, h);
                    break;
                case UiScreen.Developer: DrawDeveloperTools(w, h); break;
                case UiScreen.GameSettings: DrawGameSettingsScreen(w, h); break;
                case UiScreen.Mods: ModsPanel.Draw(w, h); break;
                case UiScreen.SandboxMaps: DrawSandboxMaps(w, h); break;
            }
            // The tooltip is drawn after every screen so it sits on top.
            DrawTooltip(w, h);
            // The panel mask is compared only on Repaint, once per frame, rather than on every
            // input event.
            if (Event.current.type == EventType.Repaint)
                PlayPanelSounds();
            if (_menuBackdrop is not null && _menuBackdrop.Idle) {
                _menuBackdrop.Dispose();
                _menuBackdrop = null;
            }
            }
            catch (Exception ex) {
                // The same message is logged and shown only once until a different message
                // arrives, so an error that repeats every frame does not flood the log.
                if (_lastUiError != ex.Message) { _lastUiError = ex.Message;
                    _p.Log.LogError("[ui] " + Screen + " screen error: " + ex);
                    _p.Notice = "Interface error on the " + Screen + " screen: " + ex.GetType().Name + " — " + ex.Message + " (details in BepInEx\\LogOutput.log)";
                }
                // Never leave the deployment screen over the map: a failed frame must
                // not strand the player away from the world they are in.
                if (Screen == UiScreen.Deployment && _p.ActiveBattle is null) {
                    // C may be null here; recovery is then skipped, but the screen still switches
                    // back to the map.
                    _plan = null; C?.RecoverPlayerEncounter("the deployment screen failed"); Screen = UiScreen.Map;
                }
            }
            finally {
                GUI.matrix = previousMatrix;
                GUI.color = previousColor;
                GUI.enabled = previousEnabled;
                GUI.skin = previousSkin;
            }
        }
        /// <summary>
        /// Styles are built lazily on the first draw. The _box check makes later calls return at
        /// once, so InitializeTheme runs only while _box is still null.
        /// </summary>
        private void EnsureStyles()
        {
            if (_box is not null) return;
            _white = Solid(Color.white);
            InitializeTheme();
        }
        /// <summary>
        /// Builds a 1x1 texture that DrawTexture stretches to any rectangle. HideAndDontSave keeps
        /// it out of scene saves and scene unloads, and every texture made is recorded in
        /// _uiTextures.
        /// </summary>
        private Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            _uiTextures.Add(t);
            return t;
        }
        /// <summary>
        /// A disabled button still plays a deny sound when clicked. GUI.enabled is put back to the
        /// caller's value afterwards. Accent buttons use the accent style and the confirm sound.
        /// </summary>
        internal bool Button(Rect r, string text, bool enabled = true, bool accent = false)
        {
            var was = GUI.enabled;
            DenyIfPressed(r, was, enabled);
            GUI.enabled = was && enabled;
            bool press = GUI.Button(r, text, accent ? _accentButton : _button);
            GUI.enabled = was;
            if (press) PlayUi(accent ? UiSound.Confirm : UiSound.Click);
            return press;
        }
        internal void PlayUi(UiSound sound) { _p.UiAudio?.Request(sound); }
        internal bool UiButton(Rect r, GUIContent content, GUIStyle style)
        {
            var press = GUI.Button(r, content, style);
            if (press) PlayUi(UiSound.Click);
            return press;
        }
        internal void DenyIfPressed(Rect r, bool parentEnabled, bool enabled)
        {
            var e = Event.current;
            // The sound plays only when the enclosing scope is enabled, so a control inside an
            // already disabled area stays silent.
            if (parentEnabled && !enabled && e is not null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                PlayUi(UiSound.Deny);
        }
        private int PanelMask()
        {
            // The current screen takes bit 16 + its index, so a screen change also
            // changes the mask. Panels take fixed low and high bits, one each or shared by a
            // group.
            int mask = 1 << (16 + (int)Screen);
            if (_partyOpen) mask |= 1 << 0; if (_charactersOpen) mask |= 1 << 1;
            if (_saveOpen) mask |= 1 << 2; if (_inspectorOpen) mask |= 1 << 3;
            if (_helpOpen) mask |= 1 << 4; if (_historyOpen) mask |= 1 << 5;
            if (_economyOpen) mask |= 1 << 6; if (_realmOpen) mask |= 1 << 7;
            if (SiegeConfirmationOpen) mask |= 1 << 8; if (_realmFoundingOpen) mask |= 1 << 9;
            if (_realmLeaveConfirmation) mask |= 1 << 10; if (_smithyOpen) mask |= 1 << 14;
            if (_stableOpen) mask |= 1 << 28; if (_encyclopediaOpen) mask |= 1 << 30;
            // These four panels share bit 29, so switching directly between two of them leaves the
            // mask unchanged. The 1 << 15 assignment after it is a separate statement guarded by
            // SettlementStatsOpen.
            if (TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _cultureOpen)
                mask |= 1 << 29; if (SettlementStatsOpen) mask |= 1 << 15;
            if (_familyOpen) mask |= 1 << 24;
            if (SuccessionOpen) mask |= 1 << 25; if (PlayerSexPromptOpen) mask |= 1 << 26;
            // Bit 27 is shared by the journal, hideout assault and both tutorial dialogs. Bit 31
            // is shared by story and meeting.
            if (_journalOpen || HideoutAssaultOpen
                || _tutorialChooserOpen || _tutorialPromptOpen)
                mask |= 1 << 27; if (StoryOpen || MeetingOpen) mask |= 1 << 31;
            // Bits 11 to 13 come from campaign state, so they stay clear while no campaign is
            // loaded.
            if (C is not null) {
                if (SettlementMenuOpen) mask |= 1 << 11;
                if (C.State.Player.Activity == PlayerActivity.InEncounter) mask |= 1 << 12;
                if (!C.State.Player.LastReportSeen && C.State.Player.LastReport is not null) mask |= 1 << 13;
            }
            return mask;
        }
        private void PlayPanelSounds()
        {
            int mask = PanelMask();
            // The comparison runs only when a previous mask has been stored; the new mask is
            // stored either way.
            if (_lastPanelMask != -1) {
                var sound = UiSounds.ForPanelChange(_lastPanelMask, mask);
                if (sound is not null) PlayUi(sound.Value);
            }
            _lastPanelMask = mask;
        }
        /// <summary>
        /// Tints the white texture through GUI.color and restores the previous color, so callers
        /// need no texture of their own.
        /// </summary>
        internal void Fill(Rect r, Color c) { var p = GUI.color; GUI.color = c; GUI.DrawTexture(r, _white); GUI.color = p; }
        /// <summary>
        /// A string that does not parse as an HTML colour gives gray instead of throwing.
        /// </summary>
        internal static Color Hex(string hex) { return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.gray; }
        /// <summary>
        /// Parse results are cached per string. Null gives gray without being cached, since a
        /// dictionary cannot hold a null key.
        /// </summary>
        internal Color CachedHex(string hex) { return hex is null ? Color.gray
            : _hexColors.TryGetValue(hex, out var color) ? color : _hexColors[hex] = Hex(hex); }
        internal float MapLabelWidth(string name) {
            // Measured with the _mapTag style plus 12 units of padding, clamped to 104–280, and
            // cached per name. A name measuring 50 gives 62 and is raised to 104. Null is measured
            // as an empty name.
            name ??= ""; return _mapLabelWidths.TryGetValue(name, out float width) ? width
                : _mapLabelWidths[name] = Mathf.Clamp(_mapTag.CalcSize(new GUIContent(name)).x + 12f, 104f, 280f);
        }
        /// <summary>
        /// Without a map view, a point far off-screen is returned, so MapPointVisible rejects
        /// anything projected before the view exists.
        /// </summary>
        internal Vector2 WorldToScreen(Vec2 p) => _mapView is not null ? _mapView.Project(p, 0.12f) : new Vector2(-100000f, -100000f);

        internal bool MapPointVisible(Vector2 p)
            => p.x > -48f && p.y > -48f && p.x < _mapRect.width + 48f && p.y < _mapRect.height + 48f;
        private void PrepareMapView()
        {
            // Once a map error is recorded, nothing is attempted until _mapError is cleared by the
            // Retry button.
            if (C is null || !string.IsNullOrEmpty(_mapError)) return;
            try
            {
                _mapView ??= new CampaignMapView(C.World);
                ConfigureMapView();
            }
            catch (Exception ex) { MapViewFailed(ex); }
        }
        private void ConfigureMapView()
        {
            if (_mapView is null) return;
            // Pan and zoom are clamped on every call because the minimum zoom depends on the map
            // rectangle's size, which changes with the window.
            _pan = _mapView.ClampFocus(_pan);
            _zoom = Mathf.Clamp(_zoom, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
            _mapView.Configure(_pan, _zoom, _mapYaw, _mapRect.size, _scale);
        }
        /// <summary>
        /// Records the message, disposes the view and pauses the campaign. PrepareMapView then
        /// skips the map until retry. C must be non-null here; both callers run only with a
        /// campaign loaded.
        /// </summary>
        private void MapViewFailed(Exception ex)
        {
            _mapError = ex.Message;
            _p.Log.LogError("[map] 3D campaign map failed: " + ex);
            _mapView?.Dispose();
            _mapView = null;
            C.ForcePause("The campaign map could not be drawn");
        }
        internal void ZoomMap(float multiplier)
        {
            if (_mapView is null) return;
            // With zoom 10, a scroll down multiplies by 0.88 to 8.8, then the value is clamped
            // into the view's allowed range.
            _zoom = Mathf.Clamp(_zoom * multiplier, _mapView.MinimumZoom(_mapRect.size), _mapView.MaximumZoom);
        }
        /// <summary>
        /// Repeat wraps the angle into 0–360: 350 + 15 gives 5, and 5 − 15 gives 350.
        /// </summary>
        internal void RotateMap(float degrees) { _mapYaw = Mathf.Repeat(_mapYaw + degrees, 360f); }
        private void DrawMapScreen(float w, float h)
        {
            // Without a campaign, the map cannot be drawn, so the start screen takes over.
            if (C is null) { Screen = UiScreen.Start; return; }
            Fill(new Rect(0, 0, w, h), Night);
            _mapRect = new Rect(12, 12, w - 24, h - 24);
            PrepareMapView();
            // The captivity box is reserved only while captive. Otherwise the default empty
            // rectangle contains no point, so it blocks no input.
            _captivityArea = C.State.Player.Activity == PlayerActivity.Captive
                ? new Rect(w / 2f - 330f, 230f, 660f, 172f) : default;
            UpdateToastArea(w);
            if (Event.current.type == EventType.Repaint) TutorialTick();
            _mapPointerOverUi = IsPointerOverMapUi(Event.current.mousePosition);
            HandleOverlayKeys();
            HandleMapInput();
            // The view is configured again after input so this frame renders with the pan, zoom
            // and rotation just changed.
            ConfigureMapView();
            _skin.TableFrame(_mapRect, 12);
            // Inside the group, coordinates are local to _mapRect until EndGroup.
            GUI.BeginGroup(_mapRect);
            Fill(new Rect(0, 0, _mapRect.width, _mapRect.height), new Color(0.14f, 0.21f, 0.24f));
            if (_mapView is not null)
            {
                try {
                    // Map state updates and the render run only on Repaint, each timed by
                    // PerfMonitor. The render is skipped when the view reports nothing has
                    // changed.
                    if (Event.current.type == EventType.Repaint)
                    {
                        long mapStart = PerfMonitor.Start();
                        UpdateMapLighting(); UpdateMapParties(); UpdateMapEffects();
                        PerfMonitor.Stop(PerfMonitor.Part.MapUpdate, mapStart);
                        if (_mapView.NeedsRender) { mapStart = PerfMonitor.Start(); _mapView.Render(); PerfMonitor.Stop(PerfMonitor.Part.MapRender, mapStart); }
                    }
                } catch (Exception ex) { MapViewFailed(ex); }
                // The catch above may have disposed the view, so it is checked again before its
                // texture is used.
                if (_mapView is not null) {
                    GUI.DrawTexture(new Rect(0, 0, _mapRect.width, _mapRect.height), _mapView.Texture, ScaleMode.StretchToFill, false);
                    if (Event.current.type == EventType.Repaint) {
                        // Overlays are drawn after the map texture so they sit on top of it.
                        DrawNightSight(); DrawPlayerPath(); DrawSettlements(); DrawSitesAndQuestMarker(); DrawParties();
                    }
                }
            }
            if (!string.IsNullOrEmpty(_mapError))
            {
                var box = new Rect(_mapRect.width / 2f - 290f, _mapRect.height / 2f - 90f, 580f, 180f);
                Document(box, PaperKind.Note);
                GUI.Label(new Rect(box.x + 20, box.y + 18, box.width - 40, 30), "The 3D map could not be drawn", _heading);
                GUI.Label(new Rect(box.x + 20, box.y + 55, box.width - 40, 55), _mapError, _muted);
                // The mouse position is shifted back by the group origin before testing the toast
                // area, which is in screen coordinates. Clicking Retry clears _mapError so the
                // next PrepareMapView builds the view again.
                if (Button(new Rect(box.x + 190, box.y + 125, 200, 36), "Retry map",
                        enabled: !IsModalOpenForInput()
                            && !_toastArea.Contains(Event.current.mousePosition + _mapRect.position), accent: true))
                    _mapError = "";
            }
            OnWood();
            DrawMapTitle();
            DrawQuestTracker();
            GUI.EndGroup();
            var prevEnabled = GUI.enabled;
            var overToasts = _toastArea.Contains(Event.current.mousePosition);
            // Side controls are disabled while a modal is open or the pointer is over toasts; the
            // finally block restores the flag.
            GUI.enabled = prevEnabled && !IsModalOpenForInput() && !overToasts;
            try { DrawResourceBar(w); DrawSidePanel(w, h);
                // Drawing these panels can leave campaign mode or drop the campaign, so the state
                // is checked again. Returning from inside the try still restores GUI.enabled but
                // skips everything below, toasts included.
                if (!_p.ModeEntered || C is null) return;
                DrawMapTools(w, h);
                if (!_p.ModeEntered || C is null) return;
                DrawExploreButton(); DrawCaptivity(w); }
            finally { GUI.enabled = prevEnabled; }
            // The difficulty picker lives inside the save dialog and closes with it.
            if (!_saveOpen) _difficultyOpen = false;
            // Read before any dialog is drawn, so a dialog opening or closing this frame cannot
            // change whether the clock is drawn.
            bool clockAboveMenu = ClockOverSettlementMenu;
            UpdateMeeting();
            bool sheetOpen = WeaponSheetOpen;
            // Dialogs are disabled while the weapon sheet is open, because the sheet is drawn
            // last, on top, and must be the only thing taking clicks.
            GUI.enabled = prevEnabled && !overToasts && !sheetOpen;
            // Only the first matching branch draws. Succession comes first unless the save dialog
            // is open. Then come campaign-driven states: reports, encounters, events and hideout
            // chiefs. Player-opened panels follow, and the settlement menu comes near the end.
            if (SuccessionOpen && !_saveOpen) DrawSuccession(w, h);
            else if (!C.State.Player.LastReportSeen && C.State.Player.LastReport is not null) DrawReport(w, h);
            else if (C.State.Player.Activity == PlayerActivity.InEncounter)
            { if (_talk is not null && _talk.EncounterId.Length > 0) DrawConversation(w, h);
                else DrawEncounter(w, h); }
            else if (C.EventPending || _storyKind == "event") { ShowPendingEvent(); DrawStory(w, h); }
            else if (C.HideoutChiefPending.Length > 0 || _storyKind == "hideout") { ShowHideoutChief(); DrawStory(w, h); }
            else if (HideoutAssaultOpen) DrawHideoutAssault(w, h);
            else if (SiegeConfirmationOpen) DrawSiegeConfirmation(w, h);
            else if (_tutorialPromptOpen) DrawTutorialPrompt(w, h);
            else if (_tutorialChooserOpen) DrawTutorialChooser(w, h);
            else if (_saveOpen) DrawSaveDialog(w, h);
            else if (PlayerSexPromptOpen) DrawPlayerSexPrompt(w, h);
            else if (_talk is not null) DrawConversation(w, h);
            else if (StoryOpen) DrawStory(w, h);
            else if (MeetingOpen) DrawMeeting(w, h);
            else if (_journalOpen) DrawJournal(w, h);
            else if (_familyOpen) DrawFamily(w, h);
            else if (_partyOpen) DrawPartyScreen(w, h);
            else if (_charactersOpen) DrawCharacters(w, h);
            else if (_economyOpen) DrawEconomy(w, h);
            else if (_realmOpen) DrawRealm(w, h);
            else if (_inspectorOpen) DrawInspector(w, h);
            else if (_helpOpen) DrawHelp(w, h);
            else if (_historyOpen) DrawHistory(w, h);
            else if (_smithyOpen) DrawSmithyPanel(w, h);
            else if (_stableOpen) DrawStablePanel(w, h);
            else if (_encyclopediaOpen) DrawEncyclopedia(w, h);
            else if (SettlementStatsOpen) DrawSettlementStatsPanel(w, h);
            else if (TournamentPanelOpen) DrawTournamentPanel(w, h);
            else if (_scoutsOpen) ScoutsPanel.Draw(w, h);
            else if (ModWindowOpen) Modding.BannerlordApi.DrawWindow(this, w, h);
            else if (_cultureOpen) DrawCulturePanel(w, h);
            else if (SettlementMenuOpen) DrawSettlement(w, h);
            else if (CrimeGateOpen) DrawCrimeGate(w, h);
            // The clock is redrawn above the settlement menu only when that menu is the sole
            // blocker.
            if (clockAboveMenu && _p.ModeEntered && C is not null) NavigationPanel.DrawMapClock();
            GUI.enabled = prevEnabled && !overToasts && !sheetOpen;
            if (_p.ModeEntered && C is not null) DrawTutorialCard(w, h);
            GUI.enabled = prevEnabled;
            if (sheetOpen) DrawWeaponSheet(w, h);
            ReleaseIdleWeaponPreview();
            DrawToasts(w);
        }
        private void HandleMapInput()
        {
            var e = Event.current;
            bool overToasts = _toastArea.height > 0 && _toastArea.Contains(e.mousePosition);
            // Map gestures count only with a live view, with the pointer inside the map and not
            // over toasts, the captivity box or map controls, and with no modal open.
            bool mouse = _mapView is not null && _mapRect.Contains(e.mousePosition) && !IsModalOpenForInput() && !overToasts
                && !_captivityArea.Contains(e.mousePosition)
                && !IsPointerOverMapUi(e.mousePosition);
            // Zooming keeps the world point under the cursor fixed. The point is picked before
            // zooming, then up to three corrections pan by the drift. If the anchor was (100, 50)
            // and the cursor now hits (104, 47), the pan moves by (−4, 3). A positive scroll delta
            // zooms by 0.88, a negative one by 1.14.
            if (e.type == EventType.ScrollWheel && mouse)
            {
                var local = e.mousePosition - _mapRect.position;
                bool picked = _mapView.TryPick(local, out var anchor);
                ZoomMap(e.delta.y > 0 ? 0.88f : 1.14f);
                ConfigureMapView();
                for (int iteration = 0; picked && iteration < 3 && _mapView.TryPick(local, out var now); iteration++)
                { _pan += new Vector2((float)(anchor.X - now.X), (float)(anchor.Y - now.Y)); ConfigureMapView(); }
                e.Use();
            }
            if (e.type == EventType.MouseDown && e.button == 2 && mouse)
            { _dragging = true; e.Use(); }
            // Leaving the map area ends a middle-button drag, so panning does not resume when the
            // pointer returns with the button still held.
            if (!mouse) _dragging = false;
            if (e.type == EventType.MouseDrag && e.button == 2 && _dragging) { _pan += _mapView.PanDelta(e.delta); e.Use(); }
            if (e.type == EventType.MouseUp && e.button == 2) _dragging = false;
            // Keys work wherever the pointer is, as long as no modal is open. Pan keys move by 60
            // screen units, converted by PanDelta; Q and E rotate by 15 degrees. Key 3 selects
            // rapid speed only while captive.
            if (e.type == EventType.KeyDown && !IsModalOpenForInput())
            {
                bool handled = true;
                if (_mapView is not null && (e.keyCode == KeyCode.W || e.keyCode == KeyCode.UpArrow)) _pan += _mapView.PanDelta(new Vector2(0, 60));
                else if (_mapView is not null && (e.keyCode == KeyCode.S || e.keyCode == KeyCode.DownArrow)) _pan += _mapView.PanDelta(new Vector2(0, -60));
                else if (_mapView is not null && (e.keyCode == KeyCode.A || e.keyCode == KeyCode.LeftArrow)) _pan += _mapView.PanDelta(new Vector2(60, 0));
                else if (_mapView is not null && (e.keyCode == KeyCode.D || e.keyCode == KeyCode.RightArrow)) _pan += _mapView.PanDelta(new Vector2(-60, 0));
                else if (e.keyCode == KeyCode.Q) RotateMap(-15);
                else if (e.keyCode == KeyCode.E) RotateMap(15);
                else if (e.keyCode == KeyCode.Space) TogglePause();
                else if (e.keyCode == KeyCode.C) CenterOnPlayer();
                else if (e.keyCode == KeyCode.Alpha1) ChooseSpeed(TimeSpeed.Normal);
                else if (e.keyCode == KeyCode.Alpha2) ChooseSpeed(TimeSpeed.Fast);
                else if (e.keyCode == KeyCode.Alpha3 && C.State.Player.Activity == PlayerActivity.Captive) C.SetSpeed(TimeSpeed.Rapid);
                else handled = false;
                if (handled) e.Use();
            }
            if (e.type == EventType.MouseDown && mouse && (e.button == 0 || e.button == 1))
            {
                var local = e.mousePosition - new Vector2(_mapRect.x, _mapRect.y);
                string hit = Pick(local);
                // A left click on a site opens the journal on page 2 with the id after the
                // five-character "site:" prefix. A left click on anything else selects it, and
                // empty ground clears the selection.
                if (e.button == 0 && hit is not null && hit.StartsWith("site:", StringComparison.Ordinal))
                    OpenJournal(2, hit.Substring(5));
                else if (e.button == 0) _selected = hit ?? "";
                else {
                    // Two right clicks count as a double click when they fall within
                    // DoubleClickSeconds and 10 units of each other. The time is
                    // then set to −1 so a third click cannot pair with the second.
                    bool doubleClick = Time.unscaledTime - _lastRightClickTime < DoubleClickSeconds
                        && Vector2.Distance(local, _lastRightClickAt) < 10f;
                    _lastRightClickTime = doubleClick ? -1f : Time.unscaledTime; _lastRightClickAt = local;
                    bool issued = false;
                    // The ground point under the cursor is the target when picking succeeds.
                    // Otherwise, a hit marker is still ordered, with the player party's position
                    // as the fallback point.
                    if (_mapView.TryPick(local, out var world)) issued = Act(hit, world);
                    else if (hit is not null) issued = Act(hit, C.State.PlayerParty.Position);
                    // A successful double-click order also switches time to fast.
                    if (doubleClick && issued)
                        C.SetSpeed(TimeSpeed.Fast);
                }
                e.Use();
            }
        }
        internal bool IsModalOpenForInput() { return ModalOpenBesidesSettlement() || SettlementMenuOpen; }

        /// <summary>
        /// True only when the settlement menu is the sole thing blocking input, which lets the
        /// clock be drawn above it.
        /// </summary>
        internal bool ClockOverSettlementMenu => SettlementMenuOpen && !ModalOpenBesidesSettlement();

        internal bool ModalOpenBesidesSettlement()
        {
            // Campaign-driven states count as modal too: pending events, hideout chiefs,
            // encounters and unseen reports block map input just like opened panels.
            return _partyOpen || _charactersOpen || _saveOpen || _tutorialPromptOpen || _tutorialChooserOpen
                || _inspectorOpen || _helpOpen || _historyOpen || _economyOpen || _realmOpen || _smithyOpen
                || _stableOpen || _encyclopediaOpen || SettlementStatsOpen || SiegeConfirmationOpen
                || TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _cultureOpen || _familyOpen
                || SuccessionOpen || PlayerSexPromptOpen || _talk is not null || _journalOpen || StoryOpen || MeetingOpen
                || HideoutAssaultOpen || CrimeGateOpen
                || (C is not null && (C.EventPending || C.HideoutChiefPending.Length > 0
                    || C.State.Player.Activity == PlayerActivity.InEncounter
                    || (!C.State.Player.LastReportSeen && C.State.Player.LastReport is not null)));
        }

        internal void ChooseSpeed(TimeSpeed speed)
        {
            // Time runs only while the player is waiting. In a settlement that means waiting there
            // and dismissing its menu; on the map it means halting with WaitHere. If either fails,
            // the message is shown and the speed is left unchanged.
            if (C.State.Player.Activity == PlayerActivity.InSettlement) {
                var result = C.WaitInSettlement();
                if (!result.Ok) { NotifyCommand(result); return; }
                _settlementDismissed = true;
            } else if (C.State.Player.Activity == PlayerActivity.OnMap) {
                var result = C.WaitHere();
                if (!result.Ok) { NotifyCommand(result); return; }
            }
            C.SetSpeed(speed);
        }
        internal void CenterOnPlayer()
        {
            var party = C.State.PlayerParty;
            // Pan is held in world coordinates; ConfigureMapView clamps it into range later.
            if (party is not null) _pan = new Vector2((float)party.Position.X, (float)party.Position.Y);
        }
        private void TogglePause()
        {
            // Falls back to Normal when the last running speed was Paused. On the map the key goes
            // through ChooseSpeed with that speed; elsewhere it toggles between paused and that
            // speed.
            var running = C.State.Clock.LastRunningSpeed == TimeSpeed.Paused ? TimeSpeed.Normal : C.State.Clock.LastRunningSpeed;
            if (C.State.Player.Activity == PlayerActivity.OnMap) { ChooseSpeed(running); return; }
            if (C.State.Clock.Speed == TimeSpeed.Paused) C.SetSpeed(running); else C.ForcePause("Paused");
        }
        private string Pick(Vector2 local)
        {
            // Looks in tiers: visible parties within 12 units, then shown settlements within
            // 14, then known sites within 12 units, with ids prefixed "site:". The
            // nearest wins inside a tier, and any hit in an earlier tier beats a nearer one in a
            // later tier.
            string best = null; float d = 12f;
            foreach (var p in C.State.Parties)
                if (p.Kind != PartyKind.SiegeDefender && p.State != PartyState.Destroyed
                    && p.State != PartyState.Disbanded && p.State != PartyState.InSettlement
                    && C.IsKnownToPlayer(p) && !C.HiddenOnMap(p)) {
                    var point = PartyDisplayPosition(p); float dist = Vector2.Distance(WorldToScreen(point), local);
                    // A party with a figure can also be hit 12 units above its head point, so
                    // clicking the figure's body counts.
                    if (PartyFigureHead(p, out var head))
                        dist = Math.Min(dist, Vector2.Distance(head - new Vector2(0f, 12f), local));
                    if (dist < d) { d = dist; best = p.Id; } }
            if (best is not null) return best;
            d = 14f;
            foreach (var s in C.State.Settlements)
                if (SettlementMarkerShown(s)) { float dist = Vector2.Distance(WorldToScreen(s.Position), local); if (dist < d) { d = dist; best = s.Id; } }
            if (best is not null) return best;
            d = 12f;
            foreach (DiscoverySite s in C.KnownSites()) { float dist = Vector2.Distance(WorldToScreen(s.Position), local); if (dist < d) { d = dist; best = "site:" + s.Id; } }
            return best;
        }
        private bool Act(string hit, Vec2 world)
        {
            // Sites and hideouts get a plain move to their position. Other settlements get a
            // visit. Hostile parties are engaged and others followed, with a followed party
            // remembered for a meeting. Empty ground gets a move to the clicked world point.
            DiscoverySite site = hit is not null && hit.StartsWith("site:", StringComparison.Ordinal) ? C.Site(hit.Substring(5)) : null;
            var hitSettlement = hit is null ? null : C.State.Settlements.Get(hit);
            CommandResult r;
            if (site is not null) r = C.MoveTo(site.Position);
            else if (hitSettlement is not null && hitSettlement.Type == SettlementType.Hideout)
                r = C.MoveTo(hitSettlement.Position);
            else if (hit is not null && C.State.Settlements.Contains(hit)) r = C.GoToSettlement(hit);
            else if (hit is not null && C.State.Parties.Contains(hit))
            {
                var target = C.State.Parties.Get(hit);
                var attack = C.State.AreHostile(C.State.PlayerParty, target);
                r = attack ? C.EngageParty(hit) : C.FollowParty(hit);
                _meetPartyId = !attack && r.Ok ? hit : "";
            }
            else r = C.MoveTo(world);
            // Any order not aimed at a party clears the remembered meeting partner.
            if (hit is null || !C.State.Parties.Contains(hit)) _meetPartyId = "";
            _settlementDismissed = false;
            // The command's message shows as a toast for four seconds; the return value tells the
            // caller whether the order was accepted.
            if (!string.IsNullOrEmpty(r.Message)) _toasts.Add((r.Message, Time.unscaledTime + 4f, null));
            return r.Ok;
        }
    }
}
