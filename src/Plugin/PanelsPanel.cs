using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using static TabsBannerlord.Plugin.CampaignUi;

namespace TabsBannerlord.Plugin {

    /// <summary>Settlements, battle entry and aftermath, branded start, party roster.</summary>
    internal sealed class PanelsPanel {
        /// <summary>
        /// These properties only read the host's fields. Every write goes through Ui, so CampaignUi
        /// owns all panel state between frames.
        /// </summary>
        private readonly CampaignUi Ui;
        internal PanelsPanel(CampaignUi host) { Ui = host; }
        private BannerlordPlugin _p => Ui._p;
        private Campaign C => Ui.C;
        private UiScreen Screen => Ui.Screen;
        private UiSkin _skin => Ui._skin;
        private GUIStyle _title => Ui._title;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private GUIStyle _small => Ui._small;
        private GUIStyle _muted => Ui._muted;
        private GUIStyle _italic => Ui._italic;
        private GUIStyle _field => Ui._field;
        private GUIStyle _battleFeedLabel => Ui._battleFeedLabel;
        private GUIStyle _startTitle => Ui._startTitle;
        private GUIStyle _startSub => Ui._startSub;
        private Dictionary<string, int> _deployCounts => Ui._deployCounts;
        private string _panelFeedback => Ui._panelFeedback;
        private float _panelFeedbackUntil => Ui._panelFeedbackUntil;
        private bool _partyPrisoners => Ui._partyPrisoners;
        private BattlePlan _plan => Ui._plan;
        private ReservePriority _priority => Ui._priority;
        private int _reportTab => Ui._reportTab;
        private string _rosterFilter => Ui._rosterFilter;
        private List<SaveInfo> _saveList => Ui._saveList;
        private float _saveListRefreshAt => Ui._saveListRefreshAt;
        private string _saveName => Ui._saveName;
        private Campaign _settlementDetailsCampaign => Ui._settlementDetailsCampaign;
        private string _settlementDetailsId => Ui._settlementDetailsId;
        private int _settlementTab => Ui._settlementTab;
        private List<(string, float, string)> _toasts => Ui._toasts;

        /// <summary>
        /// The panel is centred on the canvas. With a 1920×1080 canvas and a 600×300 panel, the
        /// origin is (660, 390). A panel larger than the canvas gets a negative origin.
        /// </summary>
        internal Rect Center(float w, float h, float pw, float ph) {
            return new Rect((w - pw) / 2f, (h - ph) / 2f, pw, ph);
        }
        /// <summary>Darkens the field behind letter-style panels.</summary>
        internal void Dim(float w, float h) { _skin.Dim(new Rect(0f, 0f, w, h)); }
        /// <summary>The table under the papers, for the screens that are not letters.</summary>
        internal void TableBackdrop(float w, float h) {
            Ui.Fill(new Rect(0f, 0f, w, h), CampaignUi.Night);
            _skin.TableTop(new Rect(0f, 0f, w, h), new Vector2(w * 0.5f, h * 0.4f));
        }
        /// <summary>The big branded heading on the start pages.</summary>
        internal void StartMasthead(Rect r) {
            // The start styles are built once and stored on the host, then reused every frame.
            if (_startTitle == null) {
                Ui._startTitle = new GUIStyle(_title) { alignment = TextAnchor.MiddleCenter, fontSize = 44 };
            }
            if (_startSub == null) {
                Ui._startSub = new GUIStyle(_italic) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            }
            // The skin's title face is used when it can render the word. Otherwise the label falls
            // back to the enlarged title style.
            if (_skin.CanTitle("Bannerlord")) {
                _skin.Title(new Rect(r.x, r.y + 40f, r.width, 84f), "Bannerlord", 80f, Ui.Paper, TextAnchor.MiddleCenter);
            } else {
                GUI.Label(new Rect(r.x, r.y + 40f, r.width, 84f), "Bannerlord", _startTitle);
            }
            GUI.Label(new Rect(r.x, r.y + 124f, r.width, 24f), "A campaign for Totally Accurate Battle Simulator", _startSub);
            _skin.Rule(new Rect(r.x + 70f, r.y + 156f, r.width - 140f, 16f), new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.85f));
        }
        /// <summary>
        /// Developer tools follow the campaign's own setting. The inspector additionally needs the
        /// developer config switch.
        /// </summary>
        internal bool CampaignDevTools { get { return _p.Campaign != null && _p.Campaign.State.DeveloperTools; } }
        internal bool CampaignInspector { get { return _p.CfgDeveloper.Value && CampaignDevTools; } }

        /// <summary>
        /// The save list is cached for 3 seconds of unscaled time, so it still refreshes while the
        /// game is paused. Setting Ui._saveList to null forces a fresh read on the next call.
        /// </summary>
        internal List<SaveInfo> SaveList() {
            if (_saveList == null || Time.unscaledTime >= _saveListRefreshAt) {
                Ui._saveList = _p.Saves.List();
                Ui._saveListRefreshAt = Time.unscaledTime + 3f;
            }
            return _saveList;
        }
        /// <summary>
        /// The panel line lasts 7 seconds. A 4-second toast is added only while the economy panel
        /// is closed.
        /// </summary>
        internal void CommandFeedback(CommandResult result) {
            Ui._panelFeedback = result.Message;
            Ui._panelFeedbackUntil = Time.unscaledTime + 7f;
            if (!Ui._economyOpen) {
                _toasts.Add((result.Message, Time.unscaledTime + 4f, null));
            }
        }
        internal void PanelFeedback(Rect r, string fallback = "") {
            // Once the feedback expires, the fallback text shows instead, which is empty by
            // default.
            GUI.Label(r, Time.unscaledTime < _panelFeedbackUntil ? _panelFeedback : fallback, _small);
        }
        internal void DrawStart(float w, float h) {
            if (Ui._menuBackdrop == null) { Ui._menuBackdrop = new MenuBackdrop(_p); }
            // When Draw returns false, the plain table is drawn here instead.
            if (!Ui._menuBackdrop.Draw(w, h, () => TableBackdrop(w, h))) {
                TableBackdrop(w, h);
            }
            // While capturing with the interface hidden, only the backdrop is drawn.
            if (FrameCapture.Active && _p.Capture.HideInterface) { return; }
            string noticeText = _p.Notice ?? "";
            // The notice wraps at 460 pixels and is at least 30 tall. The band adds 34 for the
            // divider and spacing, so a single short line costs 64.
            float noticeHeight = string.IsNullOrEmpty(noticeText) ? 0f
                : Mathf.Max(30f, _small.CalcHeight(new GUIContent(noticeText), 460f));
            float noticeBand = noticeHeight > 0f ? noticeHeight + 34f : 0f;
            if (!_p.Enabled) {
                // At most six compatibility problems are listed. The content error is added only
                // when no content loaded.
                string problems = string.Join("\n", _p.CompatibilityProblems.Take(6))
                    + (_p.Content == null ? "\nContent: " + _p.ContentError : "");
                float problemHeight = Mathf.Max(60f, _label.CalcHeight(new GUIContent(problems), 460f));
                // The panel grows with the text. For example, 60 pixels of problems and no notice
                // give a 360-tall page.
                Rect r = Center(w, h, 600f, 300f + problemHeight + noticeBand);
                Ui.Document(r, PaperKind.Charter, UiSkin.Vermilion);
                StartMasthead(r);
                float x = r.x + 70f;
                float top = r.y + 190f;
                Ui.IconValue(new Rect(x, top, 460f, 30f), UiIcon.Warning, "Campaign unavailable",
                    "Fix these problems to start a campaign.", Ui.Rubric);
                GUI.Label(new Rect(x, top + 40f, 460f, problemHeight), problems, _label);
                if (Ui.IconButton(new Rect(x, top + 52f + problemHeight, 460f, 42f), UiIcon.Back,
                    "Back to TABS", "Leave campaign mode.", true, false)) {
                    _p.ExitMode();
                }
                if (noticeHeight > 0f) {
                    Ui.Divider(x, top + 110f + problemHeight, 460f);
                    GUI.Label(new Rect(x, top + 126f + problemHeight, 460f, noticeHeight), noticeText, _small);
                }
                return;
            }
            List<SaveInfo> saves = SaveList();
            // "Latest" is the first readable entry in the order SaveList returns. Unreadable saves
            // are skipped for Continue but still count toward enabling Load.
            SaveInfo latest = saves.FirstOrDefault(s => s.Readable);
            // The extra 34 pixels make room for the "Last saved" line drawn at y + 182.
            float top2 = latest == null ? 194 : 228;
            float testToolsGap = CampaignDevTools ? 54f : 0f;
            // The page grows by 54 when developer tools add a row, and by the notice band when a
            // notice shows.
            Rect r2 = Center(w, h, 600f, top2 + 462 + testToolsGap + noticeBand);
            Ui.Document(r2, PaperKind.Charter, UiSkin.Lapis);
            StartMasthead(r2);
            if (latest != null) {
                GUI.Label(new Rect(r2.x + 70f, r2.y + 182f, 460f, 26f), new GUIContent(
                    "Last saved: " + latest.Header.PlayerName + ", day " + (latest.Header.CampaignMinute / 1440 + 1),
                    latest.Header.Description + "\n" + latest.Slot), _startSub);
            }
            float x2 = r2.x + 70f;
            float top3 = r2.y + top2;
            // Continue is enabled and highlighted only when a readable save exists.
            if (Ui.IconButton(new Rect(x2, top3, 460f, 44f), UiIcon.Play, "Continue",
                "Load the newest save that works.", latest != null, latest != null)) {
                _p.LoadCampaign(latest.Slot);
            }
            // New campaign is highlighted only when there is nothing readable to continue.
            if (Ui.IconButton(new Rect(x2, top3 + 54f, 460f, 42f), UiIcon.Plus, "New campaign",
                "Choose a new campaign start.", true, latest == null)) {
                Ui.OpenNewCharacterCreator();
            }
            if (Ui.IconButton(new Rect(x2, top3 + 108f, 460f, 42f), UiIcon.Load, "Load",
                "Browse manual saves and automatic checkpoints.", saves.Count > 0, false)) {
                Ui.Screen = UiScreen.Load;
            }
            if (Ui.IconButton(new Rect(x2, top3 + 162f, 460f, 42f), UiIcon.Help, "Tutorial",
                "Optional guided parts (the basics, battles, sieges, kingdoms, the arena, horses, smithing and more), in a new campaign or your latest one.", true, false)) {
                Ui.OpenTutorialChooser();
                // Returns so the rest of the page is not drawn in the frame another screen opens.
                return;
            }
            // From here the offsets are relative to the shifted top. testToolsGap opens a row for
            // the siege tools only when developer tools are on.
            top3 += 54f;
            if (CampaignDevTools && Ui.IconButton(new Rect(x2, top3 + 162f, 460f, 42f), UiIcon.Engineering, "Siege test tools",
                "Instant attacking and defending siege battles. [F8]", true, false)) {
                Ui.OpenDeveloperTools();
            }
            string settingsReason = GameSettings.AvailabilityReason();
            // An empty reason means settings are available. Any other text becomes the tooltip and
            // disables the button.
            if (Ui.IconButton(new Rect(x2, top3 + 174f + testToolsGap, 460f, 42f), UiIcon.Settings, "Game settings",
                settingsReason.Length == 0 ? "TABS's settings: video, audio, gameplay and controls." : settingsReason,
                settingsReason.Length == 0, false)) {
                Ui.OpenGameSettings();
                return;
            }
            int modCount = ModRegistry.Mods.Count;
            if (Ui.IconButton(new Rect(x2, top3 + 228f + testToolsGap, 460f, 42f), UiIcon.Book,
                modCount == 0 ? "Mods" : "Mods (" + modCount + ")",
                "Turn mods on or off and set their order.", true, false)) {
                Ui.ModsPanel.Open();
                return;
            }
            float btnW = 225f;
            if (Ui.IconButton(new Rect(x2, top3 + 282f + testToolsGap, btnW, 42f), UiIcon.Star, "What's new",
                "What each update added, newest first.", true, false)) {
                Ui.OpenWhatsNew();
                return;
            }
            if (Ui.BlueButton(new Rect(x2 + btnW + 10f, top3 + 282f + testToolsGap, btnW, 42f), UiIcon.Chat,
                "Discord", "Join the TABS: Bannerlord Discord server (opens in your browser).")) {
                Ui.OpenDiscord();
            }
            if (Ui.IconButton(new Rect(x2, top3 + 336f + testToolsGap, 460f, 42f), UiIcon.Back, "Back to TABS",
                "Leave campaign mode.", true, false)) {
                _p.ExitMode();
            }
            if (noticeHeight > 0f) {
                Ui.Divider(x2, top3 + 394f + testToolsGap, 460f);
                GUI.Label(new Rect(x2, top3 + 410f + testToolsGap, 460f, noticeHeight), noticeText, _small);
            }
        }
        internal void DrawLoad(float w, float h) {
            TableBackdrop(w, h);
            Rect r = Center(w, h, 1060f, 740f);
            Ui.Document(r, PaperKind.Codex);
            Ui.PanelHeading(r, "Saved campaigns", "Continue your story",
                "Manual saves and automatic checkpoints, newest first.");
            List<SaveInfo> saves = SaveList();
            Ui._loadScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 132, 1012, 490),
                Ui._loadScroll, new Rect(0, 0, 988, Math.Max(490, saves.Count * 100)));
            if (saves.Count == 0) {
                GUI.Label(new Rect(24, 24, 920, 90), "No saves yet.\nStart a campaign and one gets made.", _label);
            }
            for (int i = 0; i < saves.Count; i++) {
                SaveInfo save = saves[i];
                Rect row = new Rect(0, i * 100, 988, 90);
                Ui.Surface(row);
                Ui.Icon(new Rect(16, row.y + 20, 32, 32), save.Readable ? UiIcon.Save : UiIcon.Warning,
                    save.Readable ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(62, row.y + 12, 620, 26), save.Readable
                    ? save.Header.PlayerName + " · Day " + (save.Header.CampaignMinute / 1440 + 1)
                    : save.Slot + " · Needs recovery", _heading);
                GUI.Label(new Rect(62, row.y + 45, 620, 28), new GUIContent(save.Readable
                    ? (save.Header.Ironman ? "Ironman · " : "") + save.Header.Kind + " · " + save.Header.Description
                    : save.Problem, save.Readable ? save.Slot + "\nSaved " + save.Header.SavedAtUtc : save.Problem), _small);
                // Unreadable saves get "Recover", which goes through the same load call. Loading
                // clears any armed delete.
                if (Ui.IconButton(new Rect(696, row.y + 22, 140, 44), UiIcon.Load, save.Readable ? "Load" : "Recover",
                    save.Readable ? "Load this campaign." : "Attempt backup recovery: " + save.Problem,
                    true, save.Readable)) {
                    Ui._deleteSlot = "";
                    _p.LoadCampaign(save.Slot);
                }
                // The save in play can never be deleted. Slot names compare without case, matching
                // how the rest of this panel compares them.
                bool current = C != null && string.Equals(save.Slot, _p.ActiveSlot, StringComparison.OrdinalIgnoreCase);
                // Delete is two clicks. The first click arms one slot, and the second must land on
                // the same slot within 5 seconds of unscaled time. After that the button falls
                // back to "Delete".
                bool armed = !current && string.Equals(save.Slot, Ui._deleteSlot, StringComparison.OrdinalIgnoreCase)
                    && Time.unscaledTime < Ui._deleteAsked + 5f;
                if (Ui.IconButton(new Rect(846, row.y + 22, 126, 44), UiIcon.Close, armed ? "Really?" : "Delete",
                    current ? "This is the campaign you are playing."
                        : armed ? "Click again to delete this save for good. It can't be brought back."
                        : "Delete this save (and its backup). Asks once more first.",
                    !current, armed)) {
                    if (!armed) {
                        Ui._deleteSlot = save.Slot;
                        Ui._deleteAsked = Time.unscaledTime;
                    } else {
                        // Delete returns an empty string on success. Clearing the cached list
                        // makes the row vanish now rather than after the 3-second refresh.
                        string error = _p.Saves.Delete(save.Slot);
                        Ui._deleteSlot = "";
                        Ui._saveList = null;
                        _p.Notice = error.Length > 0 ? error : "Deleted the save “" + save.Slot + "”.";
                        if (error.Length == 0) {
                            _p.Log.LogInfo("[save] deleted " + save.Slot + " at the player's request.");
                        }
                    }
                }
            }
            GUI.EndScrollView();
            Ui.PanelFooter(r);
            if (Ui.Button(new Rect(r.x + 24, r.yMax - 64, 180, 44), "Back", true)) {
                Ui._deleteSlot = "";
                // Back leads to the save dialog while a campaign is loaded, and to the start page
                // otherwise.
                Ui.Screen = C != null ? UiScreen.Map : UiScreen.Start;
                Ui._saveOpen = C != null;
            }
            GUI.Label(new Rect(r.x + 230, r.yMax - 64, 800, 54), _p.Notice ?? "", _small);
        }
        internal void DrawSettlement(float w, float h) {
            Settlement s = C.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId);
            // The player is not in a known settlement, so the panel marks itself dismissed and
            // closes the name prompt before drawing anything.
            if (s == null) { Ui._settlementDismissed = true; Ui.CloseNamePrompt(); return; }
            Ui.HandleNamePromptInput(w, h);
            bool mine = s.OwnerClanId == C.State.PlayerClanId;
            bool managed = mine && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle);
            // Tab and scroll positions reset when either the campaign object or the settlement id
            // changes. Loading another campaign therefore starts fresh even at the same
            // settlement.
            if (_settlementDetailsCampaign != C || _settlementDetailsId != s.Id) {
                Ui._settlementDetailsCampaign = C;
                Ui._settlementDetailsId = s.Id;
                Ui._settlementTab = 0;
                Ui._settlementScroll = Ui._settlementLocalScroll = Ui._settlementManageScroll = Ui._statsScroll = Ui._garrisonScroll = Vector2.zero;
            }
            // Tab numbers are not button positions: 0 Recruit, 1 Locals, 4 Keep or Nobles, 3
            // Stats, 2 Manage, 6 Garrison, 5 Underworld. Manage (2) and Garrison (6) exist only
            // for a managed settlement, so a stale index falls back to Recruit.
            if ((_settlementTab == 2 || _settlementTab == 6) && !managed) { Ui._settlementTab = 0; }
            Dim(w, h);
            Rect r = Center(w, h, 1100f, 760f);
            Clan owner = C.State.Clans.Get(s.OwnerClanId);
            Party party = C.State.PlayerParty;
            // When the owner clan is missing, a fixed brown stands in for its colour.
            Color rubric = owner != null ? Ui.CachedHex(owner.Color) : new Color(0.45f, 0.30f, 0.15f);
            Ui.Document(r, PaperKind.Proclamation, rubric);
            UiIcon kindIcon = s.Type == SettlementType.Town ? UiIcon.Town
                : s.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.Village;
            Rect pennant = _skin.Pennant(new Rect(r.xMax - 494, r.y + 4, 46, 86), rubric);
            Ui.Icon(pennant, kindIcon, Color.Lerp(rubric, Daylight, 0.75f), owner?.Name ?? "Independent");
            LocationDef shownDef = C.World.Locations.FirstOrDefault(l => l.Id == s.Id);
            Ui.DocTitle(new Rect(r.x + 74, r.y + 16, 560, 40), s.Name, kindIcon, shownDef?.Description, 52f);
            GUI.Label(new Rect(r.x + 74, r.y + 57, 500, 24),
                s.Type + " · " + (owner?.Name ?? "Independent"), _italic);
            Ui.DrawTownVisitButton(r, s);
            Ui.IconValue(new Rect(r.x + 24, r.y + 92, 252, 28), UiIcon.Gold, C.State.PlayerClan.Gold.ToString("N0"), "Your clan treasury");
            Ui.IconValue(new Rect(r.x + 24 + 270, r.y + 92, 252, 28), UiIcon.Party,
                party.Troops.TotalTroops + " / " + C.PartySizeLimit(party), "Party troops / capacity");
            Ui.IconValue(new Rect(r.x + 24 + 540, r.y + 92, 252, 28), UiIcon.Food, C.FoodSupply(party).ToString("0.#"),
                "Food carried by your party: " + C.FoodSupplyBreakdown(party));
            Ui.IconValue(new Rect(r.x + 24 + 810, r.y + 92, 242, 28), mine ? UiIcon.Castle : UiIcon.Recruit,
                mine ? s.Garrison.TotalTroops.ToString() : s.Recruits.Count(slot => slot.Available).ToString(),
                mine ? "Garrison troops" : "Volunteers here, including ones who won't join you yet");
            // This is true for any town or castle, whoever owns it. It decides only whether the
            // Underworld tab exists.
            bool ownSettlement = s.Type == SettlementType.Town || s.Type == SettlementType.Castle;
            // Four tabs always show, two more for a managed settlement and one more for any town
            // or castle. A managed town has 7 tabs, each (1052 - 60) / 7 ≈ 141.7 wide. A village
            // has 4 tabs, each (1052 - 30) / 4 = 255.5 wide.
            int visible = (managed ? 6 : 4) + (ownSettlement ? 1 : 0);
            float tabW = (1052f - 10 * (visible - 1)) / visible;
            Rect SettlementTabRect(int i) => new Rect(r.x + 24 + i * (tabW + 10f), r.y + 134, tabW, 38);
            if (Ui.TabButton(SettlementTabRect(0), UiIcon.Recruit, "Recruit",
                "Volunteers, supplies and settlement services", true, _settlementTab == 0)) { Ui._settlementTab = 0; }
            if (Ui.TabButton(SettlementTabRect(1), UiIcon.Diplomacy, "Locals",
                "Local notable, relations and work", true, _settlementTab == 1)) { Ui._settlementTab = 1; }
            int noblesHere = C.NoblesHere().Count;
            bool hasKeep = Campaign.HasKeep(s);
            string nobleTip = !hasKeep ? "Lords and ladies of other clans staying here: courtship and marriage"
                : C.HasKeepAccess(s) ? "The keep, where lords and ladies of other clans stay. Go courting. "
                    + (C.KeepFreeAccessReason(s).Length > 0 ? C.KeepFreeAccessReason(s) + " The guards let you in."
                        : "You have bribed the guards for this visit.")
                : "The keep. Its guards only let in the realm's own people, unless you bribe them.";
            // The count shows only when nobles are present and the player can reach them: anywhere
            // without a keep, or with keep access.
            bool nobleTabDims = noblesHere > 0 && (!hasKeep || C.HasKeepAccess(s));
            // This is the third button from the left, but it selects tab 4. Tab 2 belongs to
            // Manage.
            if (Ui.TabButton(SettlementTabRect(2), hasKeep ? UiIcon.Castle : UiIcon.Diplomacy,
                (hasKeep ? "Keep" : "Nobles") + (nobleTabDims ? " (" + noblesHere + ")" : ""), nobleTip, true, _settlementTab == 4)) { Ui._settlementTab = 4; }
            if (Ui.TabButton(SettlementTabRect(3), UiIcon.Info, "Stats",
                "Prosperity, food, militia, walls and bound villages", true, _settlementTab == 3)) { Ui._settlementTab = 3; }
            // The fifth button selects tab 2. The highlight and the dispatch below both test 2, so
            // changing one without the other breaks selection.
            if (managed && Ui.TabButton(SettlementTabRect(4), UiIcon.Castle, "Manage",
                "Policies, improvements and your garrison", true, _settlementTab == 2)) { Ui._settlementTab = 2; }
            if (managed && Ui.TabButton(SettlementTabRect(5), UiIcon.Shield, "Garrison",
                "Drill, promotions, recruiting, prisoners, guards and transfers", true, _settlementTab == 6)) { Ui._settlementTab = 6; }
            if (ownSettlement) {
                // Underworld takes the seventh place when Manage and Garrison are shown, and the
                // fifth place otherwise, so the buttons never leave a gap.
                if (Ui.TabButton(SettlementTabRect(managed ? 6 : 4), UiIcon.Skull, "Underworld",
                    "Your record with this realm, the dungeon's prisoners and the town's alleys",
                    true, _settlementTab == 5)) { Ui._settlementTab = 5; }
            }
            // Underworld is dropped for villages, so a remembered tab 5 cannot draw there.
            if (_settlementTab == 5 && !ownSettlement) { Ui._settlementTab = 0; }
            Ui.Fill(new Rect(r.x + 24, r.y + 172, 1052, 1), new Color(Ui.Paper.r, Ui.Paper.g, Ui.Paper.b, 0.6f));
            bool endingSiege = C.BesiegedAgainst(party, s);
            // The content area loses 52 pixels while the party is besieged, making room for the
            // shut-in strip at y + 580.
            Rect content = new Rect(r.x + 24, r.y + 188, 1052, endingSiege ? 384f : 436f);
            if (endingSiege) {
                DrawShutInStrip(new Rect(r.x + 24, r.y + 580, 1052, 44), s);
            }
            if (_settlementTab == 0) { Ui.DrawSettlementRecruitment(content, s, party, mine, managed); }
            else if (_settlementTab == 1) { Ui.DrawSettlementLocals(content, s); }
            else if (_settlementTab == 4) { Ui.DrawSettlementNobles(content, s); }
            else if (_settlementTab == 3) { Ui.DrawSettlementStats(content, s); }
            else if (_settlementTab == 5) { Ui.DrawSettlementUnderworld(content, s); }
            else if (_settlementTab == 6) { Ui.DrawSettlementGarrisonOrders(content, s); }
            else { Ui.DrawSettlementManagement(content, s, party); }
            PanelFeedback(new Rect(r.x + 24, r.y + 634, 1052, 30), "");
            Ui.PanelFooter(r);
            float by = r.yMax - 64f;
            float bx = r.x + 24;
            // Buttons are laid left to right with 10-pixel gaps. Each call advances the shared x,
            // so the town-only buttons close up in villages.
            Rect NextRect(float width) { Rect rr = new Rect(bx, by, width, 44); bx += width + 10f; return rr; }
            if (Ui.IconButton(NextRect(128), UiIcon.Clock, "Rest 1 day",
                "Rest 24 hours.", true)) {
                // Resting and opening the map set the dismissed flag while the party stays put.
                // Leaving clears it.
                C.Wait(24);
                Ui._settlementDismissed = true;
            }
            if (Ui.IconButton(NextRect(108), UiIcon.Clock, "Rest 6h", "Rest 6 hours.", true)) {
                C.Wait(6);
                Ui._settlementDismissed = true;
            }
            if (Ui.IconButton(NextRect(90), UiIcon.Map, "Map", "Look at the map. You stay here.", true)) {
                Ui._settlementDismissed = true;
            }
            if (s.Type == SettlementType.Town) {
                TournamentState arena = C.TournamentAt(s.Id);
                if (Ui.IconButton(NextRect(102), UiIcon.Crown, "Arena",
                    arena != null ? "A tournament is being held here. Prize: " + arena.Prize.Name + "." : "The arena. No tournament here now.", true, arena != null)) {
                    Ui.OpenTournament();
                }
                string smithReason = C.SmithyReason();
                if (Ui.IconButton(NextRect(108), UiIcon.Anvil, "Smithy",
                    smithReason.Length > 0 ? smithReason : "Forge weapons from parts, refine metals, smelt spare weapons and take crafting orders.",
                    smithReason.Length == 0)) {
                    // Clearing the panel feedback keeps an old message from showing inside the
                    // smithy.
                    Ui._smithyOpen = true;
                    Ui._smithBodyScroll = Vector2.zero;
                    Ui._panelFeedback = "";
                    Ui._panelFeedbackUntil = 0f;
                }
                if (Ui.IconButton(NextRect(136), UiIcon.Sword, "Equipment", "The town's equipment shop: buy and sell weapons, shields and outfits, and equip your heroes.", true)) {
                    Ui.OpenEquipmentShop();
                }
            }
            if (Campaign.HasHorseMarket(s)) {
                string stableReason = C.HorseMarketReason();
                if (Ui.IconButton(NextRect(108), UiIcon.Horse, "Horses",
                    stableReason.Length > 0 ? stableReason
                        : Campaign.IsHorseRanch(s) ? "Buy and sell horses at this ranch, and keep a stud farm here."
                        : "Buy and sell horses at this town's horse market.", stableReason.Length == 0)) {
                    Ui.OpenStable();
                    // Set after OpenStable, so the stable opens on the market tab.
                    Ui._stableTab = StableTab.Market;
                }
            }
            if (endingSiege) {
                string breakOutReason = C.BreakOutReason();
                if (Ui.IconButton(new Rect(r.xMax - 174, by, 150, 44), UiIcon.Retreat, "Break out",
                    breakOutReason.Length > 0 ? breakOutReason
                        : "Fight your way out through the besiegers' pickets.", breakOutReason.Length == 0, true)) {
                    CommandResult leaving = C.BreakOutOfSettlement();
                    Ui.CommandFeedback(leaving);
                    // The panel is reset only when the break-out succeeds. On failure the message
                    // shows and the player stays inside.
                    if (leaving.Ok) { Ui._settlementDismissed = false; Ui.CloseNamePrompt(); }
                }
            } else if (Ui.IconButton(new Rect(r.xMax - 174, by, 150, 44), UiIcon.Play, "Leave",
                "Leave and travel on.", true, true)) {
                C.LeaveSettlement();
                Ui._settlementDismissed = false;
                Ui.CloseNamePrompt();
            }
            Ui.DrawNamePrompt(w, h);
        }
        /// <summary>Siege status and the sally-out button for a party shut in by a siege.</summary>
        private void DrawShutInStrip(Rect r, Settlement s) {
            // The siege or its camp may be missing. The strip then names "an enemy host" and shows
            // "?" for its strength.
            SiegeState siege = C.SiegeForSettlement(s.Id);
            Party camp = siege != null ? C.State.Parties.Get(siege.BesiegerPartyId) : null;
            Ui.Fill(r, new Color(0.36f, 0.10f, 0.07f, 0.16f));
            Ui.Icon(new Rect(r.x + 8, r.y + 8, 28, 28), UiIcon.Siege, Ui.Ink, "Under siege");
            string status = "Under siege by " + (camp != null ? camp.Name : "an enemy host")
                + ": " + (camp != null ? C.PartyCombatants(camp).ToString("N0") : "?")
                + " in the camp against " + C.SiegeDefenders(s).ToString("N0") + " defenders.";
            GUI.Label(new Rect(r.x + 46, r.y + 4, r.width - 236, 36), status, _label);
            string sallyReason = C.SallyReason();
            if (Ui.IconButton(new Rect(r.xMax - 180, r.y + 2, 174, 40), UiIcon.Sword, "Sally out",
                sallyReason.Length > 0 ? sallyReason
                    : "Lead the garrison out against the siege camp. Win, and the siege is broken.", sallyReason.Length == 0, false)) {
                Ui.CommandFeedback(C.SallyOut());
            }
        }
        internal void DrawEncounter(float w, float h) {
            Encounter encounter = C.PendingPlayerEncounter;
            if (encounter == null) { return; }
            Dim(w, h);
            Rect r = Center(w, h, 1000, 700);
            Ui.Document(r, PaperKind.Muster);
            // The encounter exists but is not waiting on the player. This path only offers a way
            // back to the decision.
            if (encounter.Phase != EncounterPhase.PendingPlayerDecision) {
                // Not waiting on the player: explain and offer a way back to the decision.
                Ui.PanelHeading(r, "Encounter recovery", "Battle preparation interrupted",
                    "The encounter is still waiting on your decision.");
                GUI.Label(new Rect(r.x + 24, r.y + 150, 952, 80),
                    "The battle didn't start. Go back to the encounter to fight, send troops or leave.", _label);
                if (Ui.Button(new Rect(r.x + 24, r.yMax - 72, 340, 48), "Return to the decision", true, true)) {
                    // The half-built plan is dropped before recovery, so Deployment cannot reuse
                    // it.
                    Ui._plan = null;
                    C.RecoverPlayerEncounter("returned from an interrupted battle preparation");
                }
                return;
            }
            BattleSide playerSide = encounter.PlayerSide;
            BattleSide enemy = playerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            EncounterOptions options = C.GetEncounterOptions();
            // A party that cannot be found gives a null name, which string.Join writes as an empty
            // entry.
            string enemyNames = string.Join(", ", encounter.PartiesOn(enemy).Select(id => C.State.Parties.Get(id)?.Name));
            string allyNames = string.Join(", ", encounter.PartiesOn(playerSide)
                .Where(id => id != C.State.PlayerPartyId).Select(id => C.State.Parties.Get(id)?.Name));
            string sortie = C.SortieOf(encounter);
            // The keep battle takes precedence, then the sortie kind, then plain attack or
            // defence.
            string encounterTitle = encounter.IsKeepBattle
                ? (playerSide == BattleSide.Attacker ? "Storm the keep" : "Hold the keep")
                : sortie == "sally" ? "Sally out against the camp"
                : sortie == "breakout" ? "Break through the siege lines"
                : sortie == "breakin" ? "Fight your way to the gate"
                : playerSide == BattleSide.Attacker ? "Prepare your attack" : "Your party is under attack";
            Ui.PanelHeading(r, "Encounter · " + encounter.Biome.ToString().ToLowerInvariant(),
                encounterTitle, "Enemy: " + enemyNames);
            Ui.StatCard(new Rect(r.x + 24, r.y + 130, 308, 98), "YOUR SIDE", options.FriendlyTroops.ToString(), "Fit to fight");
            Ui.StatCard(new Rect(r.x + 24 + 322, r.y + 130, 308, 98), "ENEMY STRENGTH", "~" + options.EnemyEstimate,
                "Scouting estimate");
            Ui.StatCard(new Rect(r.x + 24 + 644, r.y + 130, 308, 98), "VICTORY ESTIMATE", options.WinEstimate.ToString("P0"),
                "An estimate, not a guarantee");
            GUI.Label(new Rect(r.x + 24, r.y + 246, 952, 50),
                allyNames.Length > 0 ? "Allies joining you: " + allyNames
                    : "You command your own party. Pick your opening force before you go in.", _muted);
            Ui.Divider(r.x + 24, r.y + 308, 952);
            float y = r.y + 332;
            if (Ui.IconButton(new Rect(r.x + 24, y, 462, 50), UiIcon.Sword, "Deploy & fight",
                options.CanFight ? "Choose your deployment, then command the battle."
                    : options.FightReason, options.CanFight, true)) {
                // A budget of zero or less in the config passes null, which leaves the limit to
                // PrepareBattle. The plan must be stored before InitDeployment, because that
                // method reads _plan.
                Ui._plan = C.PrepareBattle(_p.CfgBudget.Value > 0 ? _p.CfgBudget.Value : (int?)null);
                Ui._priority = ReservePriority.Balanced;
                Ui._deployScroll = Ui._enemyScroll = Vector2.zero;
                InitDeployment();
                _p.Notice = "";
                Ui.Screen = UiScreen.Deployment;
                return;
            }
            if (Ui.IconButton(new Rect(r.x + 24 + 490, y, 462, 50), UiIcon.Tactics, "Auto-resolve",
                "Settle it now with your campaign troops. You still take losses.", options.CanSimulate)) {
                CommitResult result = C.ChooseAutoResolve();
                // A save is written only when the auto-resolve committed.
                if (!result.Success) { _p.Notice = result.Error; }
                else { _p.SaveAfterBattle(); }
            }
            if (!options.CanFight) {
                GUI.Label(new Rect(r.x + 24, y + 58, 462, 44), options.FightReason, _small);
            }
            GUI.Label(new Rect(r.x + 24 + 490, y + 58, 462, 44), options.CanSimulate ? "Losses still apply."
                : options.FightReason, _small);
            y += 122;
            // When escaping by sacrifice is possible, it takes the place of Leave.
            if (options.CanSacrifice) {
                if (Ui.IconButton(new Rect(r.x + 24, y, 462, 46), UiIcon.Retreat,
                "Escape · leave " + options.SacrificeCount + " troops",
                    "Get away by leaving this many troops behind.", true)) {
                    C.ChooseSacrifice();
                    return;
                }
            } else if (Ui.IconButton(new Rect(r.x + 24, y, 462, 46), UiIcon.Back, "Leave",
                options.CanLeave ? "Withdraw without fighting."
                    : options.LeaveReason, options.CanLeave)) {
                C.ChooseLeave();
                return;
            }
            if (Ui.IconButton(new Rect(r.x + 24 + 490, y, 462, 46), UiIcon.Flag, "Surrender", "Give up and be taken.",
                options.CanSurrender)) {
                C.ChooseSurrender();
                // Surrender saves straight away, like a finished battle.
                _p.SaveAfterBattle();
                return;
            }
            if (!options.CanLeave) {
                GUI.Label(new Rect(r.x + 24, y + 56, 462, 64), options.LeaveReason, _small);
            }
            GUI.Label(new Rect(r.x + 24 + 490, y + 56, 462, 64),
                options.CanSurrender ? "Give up and be taken." : "Surrender is unavailable for this encounter.", _small);
            y += 124;
            string talkBlock = C.EncounterTalkReason();
            if (Ui.IconButton(new Rect(r.x + 24, y, 462, 46), UiIcon.Diplomacy, "Talk to them",
                talkBlock.Length == 0 ? "Try to talk your way out, pay them off, or make demands of a weaker party."
                    : talkBlock, talkBlock.Length == 0)) {
                Ui._talk = C.StartEncounterTalk();
                Ui.PlayUi(UiSound.Click);
            } else {
                GUI.Label(new Rect(r.x + 24 + 490, y + 4, 462, 44),
                    talkBlock.Length == 0 ? "Persuade, bribe, or demand tribute." : talkBlock, _small);
            }

        }
        /// <summary>
        /// Deploy counts are kept per key, not per soldier. Heroes use "hero:" plus their hero id,
        /// so each is its own row; other troops share their unit id. Only the player's own party is
        /// counted; allied picks come back through AllyInitial.
        /// </summary>
        internal void InitDeployment() {
            _deployCounts.Clear();
            foreach (int id in _plan.SuggestedInitial) {
                Combatant c = _plan.Manifest.Get(id);
                if (c.PartyId != C.State.PlayerPartyId) { continue; }
                string key = c.IsHero ? "hero:" + c.HeroId : c.UnitId;
                _deployCounts.TryGetValue(key, out int count);
                _deployCounts[key] = count + 1;
            }
        }
        internal List<Combatant> OwnCombatants() {
            return _plan.Manifest.OnSide(_plan.PlayerSide).Where(c => c.PartyId == C.State.PlayerPartyId).ToList();
        }
        internal List<int> AllyInitial() {
            return _plan.SuggestedInitial.Where(id => _plan.Manifest.Get(id).PartyId != C.State.PlayerPartyId).ToList();
        }
        /// <summary>
        /// The result is the allies' suggested ids, plus, for each deploy key, the first N of the
        /// player's own combatants in Priority order. If a count exceeds the combatants left under
        /// that key, Take simply yields fewer.
        /// </summary>
        internal List<int> BuildPlayerSelection() {
            List<int> ids = new List<int>(AllyInitial());
            // OrderBy is stable, so combatants with equal Priority keep their manifest order. The
            // same counts therefore pick the same soldiers every frame.
            List<Combatant> ordered = OwnCombatants().OrderBy(c => c.Priority).ToList();
            foreach (KeyValuePair<string, int> kv in _deployCounts) {
                IEnumerable<Combatant> taken = ordered.Where(c => (c.IsHero ? "hero:" + c.HeroId : c.UnitId) == kv.Key).Take(kv.Value);
                ids.AddRange(taken.Select(c => c.Id));
            }
            return ids;
        }
        /// <summary>
        /// Allied slots are counted too, so the player's share of the allowance is what the allies
        /// leave. For example, 10 one-slot allies plus 2 two-slot cavalry give 14.
        /// </summary>
        internal int SelectedSlots() {
            return BuildPlayerSelection().Sum(id => _plan.Manifest.Get(id).Slots);
        }
        internal void DrawDeployment(float w, float h) {
            TableBackdrop(w, h);
            // Without a plan there is nothing to deploy, so the view returns to the map.
            if (_plan == null) { Ui.Screen = UiScreen.Map; return; }
            Rect r = Center(w, h, 1300, 780);
            Ui.Document(r, PaperKind.Muster);
            BattleManifest manifest = _plan.Manifest;
            BattleSide battleEnemy = _plan.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            string map = _plan.Map == null ? "No battlefield available" : _plan.Map.Name + (_plan.MapIsStandIn ? " · Generic stand-in battlefield" : "");
            Ui.PanelHeading(r, "Before the battle", "Deploy your warband", map);
            int selected = SelectedSlots();
            List<Combatant> own = OwnCombatants();
            List<Combatant> enemyFull = manifest.OnSide(battleEnemy).ToList();
            HashSet<int> enemyInitial = new HashSet<int>(_plan.EnemyInitial);
            List<Combatant> allies = manifest.OnSide(_plan.PlayerSide).Where(c => c.PartyId != C.State.PlayerPartyId).ToList();
            Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 302, 88), UiIcon.Party, _plan.Budget.ToString(),
                "Battle limit", "Active slots shared across both sides");
            Ui.IconStatCard(new Rect(r.x + 340, r.y + 126, 302, 88), UiIcon.Shield,
                selected + " / " + _plan.PlayerSideAllowance, "Your opening", "Selected slots / your side's allowance");
            Ui.IconStatCard(new Rect(r.x + 656, r.y + 126, 302, 88), UiIcon.Skull, enemyInitial.Count.ToString(),
                "Enemy opening", _plan.EnemySideAllowance + " allocated slots");
            Ui.IconStatCard(new Rect(r.x + 972, r.y + 126, 304, 88), UiIcon.Clock,
                (enemyFull.Count - enemyInitial.Count).ToString(), "Enemy reserves", enemyFull.Count + " troops in the full force");
            Ui.SectionLabel(new Rect(r.x + 24, r.y + 234, 616, 24), "Your opening force");
            GUI.Label(new Rect(r.x + 24, r.y + 266, 270, 24), "Troop / formation", _small);
            GUI.Label(new Rect(r.x + 300, r.y + 266, 150, 24), "Opening / total", _small);
            GUI.Label(new Rect(r.x + 494, r.y + 266, 145, 24), "Adjust deployment", _small);
            List<IGrouping<string, Combatant>> groups = own.GroupBy(c => c.IsHero ? "hero:" + c.HeroId : c.UnitId).ToList();
            Ui._deployScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 298, 638, 300), Ui._deployScroll,
                new Rect(0, 0, 614, Math.Max(300, groups.Count * 66)));
            int row = 0;
            foreach (IGrouping<string, Combatant> group in groups) {
                Combatant first = group.First();
                string name = first.IsHero ? C.State.Heroes.Get(first.HeroId)?.Name ?? "Hero" : C.UnitDef(first.UnitId)?.Name ?? first.UnitId;
                _deployCounts.TryGetValue(group.Key, out int initial);
                float rowY = row * 66;
                Ui.Surface(new Rect(0, rowY, 614, 60));
                Ui.Icon(new Rect(12, rowY + 16, 26, 26), first.IsHero ? UiIcon.Hero : Ui.UnitIcon(first.UnitId), Ui.Brass,
                    first.Group + (first.IsHero ? " · Hero" : "") + (first.Slots > 1 ? $" · {first.Slots} slots each" : ""));
                GUI.Label(new Rect(48, rowY + 8, 216, 44), new GUIContent(name, first.Group + (first.Slots > 1 ? $" · {first.Slots} slots each" : "")), _label);
                GUI.Label(new Rect(276, rowY + 9, 124, 24), new GUIContent($"{initial} / {group.Count()}", $"{initial} in your opening force; {group.Count() - initial} in reserve."), _heading);
                Ui.ProgressBar(new Rect(276, rowY + 42, 104, 4), group.Count() == 0 ? 0f : (float)initial / group.Count());
                if (Ui.IconButton(new Rect(404, rowY + 11, 42, 38), UiIcon.Minus, "", "Move one troop into reserve.", initial > 0)) {
                    _deployCounts[group.Key] = initial - 1;
                }
                // One more troop of this group must still fit. With allowance 40, 38 selected and
                // a 2-slot troop: 38 + 2 = 40 is allowed, but a 3-slot troop is not.
                bool canAdd = selected + first.Slots <= _plan.PlayerSideAllowance;
                if (Ui.IconButton(new Rect(454, rowY + 11, 42, 38), UiIcon.Plus, "", "Add one troop to the opening force.",
                    initial < group.Count() && canAdd)) {
                    _deployCounts[group.Key] = initial + 1;
                }
                if (Ui.Button(new Rect(504, rowY + 11, 98, 38), "Fill", initial < group.Count() && canAdd)) {
                    // Fill adds as many as the free room holds, capped at the group size. For
                    // example, allowance 40, selected 31 and 2 slots each give (40 - 31) / 2 = 4
                    // more. Math.Max(1, ...) keeps a zero-slot troop from dividing by zero.
                    _deployCounts[group.Key] = Math.Min(group.Count(), initial + Math.Max(0, (_plan.PlayerSideAllowance - selected) / Math.Max(1, first.Slots)));
                }
                row++;
            }
            if (groups.Count == 0) {
                GUI.Label(new Rect(12, 12, 580, 60), "None of your troops can fight this one. Allies show in your side's allowance.", _muted);
            }
            GUI.EndScrollView();
            Ui.SectionLabel(new Rect(r.x + 24 + 666, r.y + 234, 586, 24), "Enemy force · full roster");
            GUI.Label(new Rect(r.x + 702, r.y + 266, 266, 24), "Troop type", _small);
            GUI.Label(new Rect(r.x + 994, r.y + 266, 82, 24), "Total", _small);
            GUI.Label(new Rect(r.x + 1080, r.y + 266, 84, 24), "Opening", _small);
            GUI.Label(new Rect(r.x + 1170, r.y + 266, 86, 24), "Reserve", _small);
            // Enemies are grouped by unit id alone, so enemy heroes merge with their unit type.
            // The largest groups come first.
            List<IGrouping<string, Combatant>> enemyGroups = enemyFull.GroupBy(c => c.UnitId)
                .OrderByDescending(g => g.Count()).ToList();
            Ui._enemyScroll = GUI.BeginScrollView(new Rect(r.x + 24 + 666, r.y + 298, 586, 300), Ui._enemyScroll,
                new Rect(0, 0, 562, Math.Max(300, enemyGroups.Count * 48)));
            row = 0;
            foreach (IGrouping<string, Combatant> group in enemyGroups) {
                int initial = group.Count(c => enemyInitial.Contains(c.Id));
                float rowY = row++ * 48;
                Ui.Surface(new Rect(0, rowY, 562, 42));
                Ui.Icon(new Rect(12, rowY + 9, 24, 24), Ui.UnitIcon(group.Key), Ui.Muted);
                GUI.Label(new Rect(46, rowY + 9, 246, 25), C.UnitDef(group.Key)?.Name ?? group.Key, _label);
                GUI.Label(new Rect(304, rowY + 9, 74, 25), group.Count().ToString(), _label);
                GUI.Label(new Rect(390, rowY + 9, 76, 25), initial.ToString(), _label);
                GUI.Label(new Rect(480, rowY + 9, 70, 25), (group.Count() - initial).ToString(), _label);
            }
            GUI.EndScrollView();
            Ui.IconValue(new Rect(r.x + 24, r.y + 610, 638, 30), selected >= _plan.PlayerSideAllowance ? UiIcon.Check : UiIcon.Clock,
                selected >= _plan.PlayerSideAllowance ? "Opening force full" : "Remaining troops join as reinforcements",
                "Reserves come on by themselves as room opens. Take some out to make room in the opening force.");
            Ui.IconValue(new Rect(r.x + 24 + 666, r.y + 610, 586, 30), allies.Count > 0 ? UiIcon.Diplomacy : UiIcon.Info,
                allies.Count > 0 ? allies.Count + " allied troops" : "Full enemy army shown",
                allies.Count > 0 ? "Allies command themselves and have their own opening share. You can still take over any of their soldiers."
                    : "Enemy reserves keep coming; this is only part of their army.");
            float footerY = r.y + 654;
            if (Ui.IconButton(new Rect(r.x + 24, footerY, 146, 34), UiIcon.Tactics, "Auto", "Restore the suggested opening force.", true)) { InitDeployment(); }
            if (Ui.IconButton(new Rect(r.x + 180, footerY, 124, 34), UiIcon.Close, "Clear", "Move all owned troops into reserve.", true)) { _deployCounts.Clear(); }
            GUI.Label(new Rect(r.x + 330, footerY + 6, 132, 25), "Reserve priority", _small);
            int index = 0;
            foreach (ReservePriority priority in Enum.GetValues(typeof(ReservePriority))) {
                string label = priority == ReservePriority.RosterOrder ? "Roster order"
                    : priority == ReservePriority.TrainingFirst ? "Training first"
                    : priority == ReservePriority.StrongestFirst ? "Strongest first" : "Balanced";
                if (Ui.Button(new Rect(r.x + 468 + index * 202, footerY, 190, 34), label, true, priority == _priority)) {
                    // The choice goes to ManifestBuilder.ApplyPriority at once, not at launch.
                    // _priority only records which button is lit.
                    Ui._priority = priority; ManifestBuilder.ApplyPriority(manifest, _plan.PlayerSide, priority);
                }
                index++;
            }
            Ui.Divider(r.x + 24, r.y + 704, 1252);
            // Going back cancels the preparation and drops the plan. A later fight builds a new
            // one.
            if (Ui.Button(new Rect(r.x + 24, r.y + 722, 180, 40), "Back to encounter", true)) { C.CancelPreparation(); Ui._plan = null; Ui.Screen = UiScreen.Map; return; }
            // The selection is validated every frame. An empty string means it may launch, and any
            // text disables "Position troops" and replaces the notice below.
            string error = C.ValidateInitialSelection(_plan, BuildPlayerSelection());
            if (Ui.Button(new Rect(r.x + 1040, r.y + 722, 236, 40), "Position troops", string.IsNullOrEmpty(error), true)) {
                BattlePlan plan = _plan;
                List<int> selection = BuildPlayerSelection();
                // If LaunchBattle leaves the screen on Deployment, the plan is kept so the same
                // deployment can be tried again. The plan is dropped only once another screen has
                // taken over.
                _p.LaunchBattle(plan, selection); if (Screen != UiScreen.Deployment) { Ui._plan = null; }
                return;
            }
            GUI.Label(new Rect(r.x + 230, r.y + 720, 790, 48), string.IsNullOrEmpty(error) ? (_p.Notice ?? "") : error, _small);
        }
        internal void DrawBattleHud(float w, float canvasH) {
            BattleSession battle = _p.ActiveBattle;
            if (battle == null) { Ui.Screen = UiScreen.Map; return; }
            // Town visits and tournaments have their own overlays and are checked before the
            // generic phases. A tournament in Results therefore never shows the generic results
            // panel.
            if (battle.IsTownVisit && battle.Phase == BattlePhase.Fighting) {
                Ui.DrawTownVisitHud(battle, w, canvasH);
                return;
            }
            if (battle.IsTournament && (battle.Phase == BattlePhase.Fighting || battle.Phase == BattlePhase.Results)) {
                Ui.DrawTournamentHud(battle, w, canvasH);
                return;
            }
            if (battle.Phase == BattlePhase.Deploying) {
                Ui.DrawBattleDeployment(battle, w, canvasH);
                return;
            }
            if (battle.Phase == BattlePhase.BattleMap || battle.Phase == BattlePhase.Placing) {
                TableBackdrop(w, canvasH);
                Rect panel = Center(w, canvasH, 800, 120);
                Ui.Document(panel, PaperKind.Proclamation);
                // The shared title style is centred only for this line and restored, so other
                // panels keep their alignment.
                TextAnchor oldAnchor = _title.alignment;
                _title.alignment = TextAnchor.MiddleCenter;
                Ui.Title(new Rect(panel.x + 30, panel.y + 36, panel.width - 60, 48), battle.Status, false);
                _title.alignment = oldAnchor;
                return;
            }
            if (battle.Phase == BattlePhase.Failed) {
                Dim(w, canvasH);
                Rect panel = Center(w, canvasH, 700, 220);
                Ui.Document(panel, PaperKind.Note);
                GUI.Label(new Rect(panel.x + 24, panel.y + 20, 650, 120), (battle.IsTownVisit
                        ? "Your walk round the town could not continue: "
                        : "The battle could not continue: ") + battle.FailureReason
                    + (_p.IsPractice ? "\nYour campaign is unchanged."
                        : _p.IsDeveloperSiege ? "\nReturn to the developer test tools. Your campaign is unchanged."
                        : battle.IsTournament ? "\nNothing changed; the match will be fought again."
                        : battle.IsTownVisit
                            ? "\nNothing in your campaign changed." : "\nNothing happened; you're back at the encounter."), _label);
                if (Ui.Button(new Rect(panel.x + 230, panel.y + 150, 240, 44), _p.IsDeveloperSiege ? _p.TestReturnLabel : "Return to the map",
                    !_p.IsDeveloperSiege || _p.CanEndDeveloperSiege, true)) {
                    _p.ReturnFromBattle();
                }
                return;
            }
            if (battle.Phase == BattlePhase.Results) {
                DrawBattleFeed(battle, w, canvasH);
                Rect panel = new Rect(w / 2 - 380f, canvasH - 260, 760f, 120);
                Ui.Document(panel, PaperKind.Note);
                GUI.Label(new Rect(panel.x + 20, panel.y + 12, 720f, 60),
                    battle.Commit != null && battle.Commit.Success ? battle.Plan.Encounter.ResultSummary : battle.Status, _label);
                if (Ui.IconButton(new Rect(panel.x + 250, panel.y + 70, 260, 40),
                    _p.IsDeveloperSiege && !_p.IsPractice ? UiIcon.Siege : UiIcon.Play,
                    _p.IsDeveloperSiege && !_p.IsPractice ? "Test tools (Tab)" : "Campaign (Tab)",
                    _p.IsPractice ? "Back to your campaign, just as you left it."
                        : _p.IsDeveloperSiege ? "Discard the test world and set up another siege." : "Back to the campaign to see how it went.",
                    !_p.IsDeveloperSiege || _p.CanEndDeveloperSiege, true)) {
                    _p.ReturnFromBattle();
                }
                return;
            }
            if (_p.IsDeveloperSiege && Ui.IconButton(new Rect(10, 130, 236, 36), UiIcon.Close,
                _p.IsPractice ? "End practice · F9" : "End test · F9",
                _p.IsPractice
                    ? "Stop the practice and go back to your campaign, unchanged."
                    : "Stop this test immediately and return to the siege tools. Your campaign is unchanged.",
                _p.CanEndDeveloperSiege)) {
                _p.ReturnFromBattle();
                return;
            }
            Ui.CachedPanel("battle bar", BattleBarRect(w), 0.5f,
                battle.SlowMotion, true, () => DrawBattleBar(battle, w));
            if (battle.IsSiegeBattle) { Ui.CachedPanel("siege bar", SiegeBarRect, 0.5f, null, true, () => DrawSiegeBar(battle)); }
            Ui.CachedPanel("orders", BattleOrdersRect(battle, canvasH), 0.5f,
                battle.CursorOrderArmed, true, () => Ui.DrawBattleOrders(battle, w, canvasH));
            Ui.DrawBattleOrderFeedback(battle, canvasH);
            Rect feedRect = Ui.BattleFeedRect(battle, w, canvasH);
            // Rebuilt whenever a line is added; the key is the newest line, since the panel shows only a few.
            if (feedRect.width > 0f) {
                Ui.CachedPanel("feed", feedRect, 1f, battle.Feed.Count + "|" + battle.Feed[battle.Feed.Count - 1], true,
                    () => DrawBattleFeed(battle, w, canvasH));
            }
            if (_p.ShowPerfOverlay) {
                string perf = Ui.PerfOverlayText();
                Ui.CachedPanel("performance", Ui.PerfOverlayRect(w, perf), 5f, perf, true,
                    () => Ui.DrawPerfOverlay(w, perf));
            }
            // Blocked reinforcements and a stalemate share one panel. Each button answers
            // whichever is pending.
            if (battle.EntryChoicePending || battle.StalemateChoicePending) {
                Rect panel = Center(w, canvasH, 640, 170);
                Ui.Document(panel, PaperKind.Note);
                GUI.Label(new Rect(panel.x + 20, panel.y + 14, 600, 70), battle.EntryChoicePending
                    ? "Reinforcements can't find a safe way in." : "The fighting has stalled.", _label);
                if (Ui.IconButton(new Rect(panel.x + 20, panel.y + 104, 280, 44), UiIcon.Play, "Keep going", "Keep waiting.", true)) { battle.KeepWaiting(); }
                if (Ui.IconButton(new Rect(panel.x + 340, panel.y + 104, 280, 44), UiIcon.Retreat, "Withdraw", "Order your whole side to retreat.", true, true)) { battle.RetreatAll(); }
            }
        }
        internal static Rect BattleBarRect(float w) { return new Rect(w / 2 - 520, 8, 1040, 58); }
        internal void DrawBattleBar(BattleSession battle, float w) {
            BattleSide player = battle.Plan.PlayerSide;
            BattleSide enemy = player == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            SideStatus own = battle.Scheduler.Status(player), opponent = battle.Scheduler.Status(enemy);
            Rect bar = BattleBarRect(w);
            Ui.Board(bar, true);
            _skin.IronStrap(new Rect(bar.center.x - 3, bar.y + 4, 6, bar.height - 8));
            Ui.Title(new Rect(bar.x + 14, bar.y + 4, 66, 26), "You", false);
            Ui.Title(new Rect(bar.x + 534, bar.y + 4, 66, 26), "Enemy", false);
            UiIcon[] groupIcons = { UiIcon.Sword, UiIcon.Play, UiIcon.Clock, UiIcon.Minus };
            string[] groupTips = { "Active on the field", "Incoming reinforcements", "Waiting in reserve",
                "Out of action (downed or withdrawn)" };
            int[] ownCounts = { own.Active, own.Incoming, own.Reserve, own.Resolved };
            int[] opponentCounts = { opponent.Active, opponent.Incoming, opponent.Reserve, opponent.Resolved };
            // There are four columns per side: active, incoming, reserve and out of action.
            // Temporary summons are added to the active count only, as "12+3".
            for (int i = 0; i < groupIcons.Length; i++) {
                string ownValue = ownCounts[i] + (i == 0 && own.Temporary > 0 ? "+" + own.Temporary : "");
                string enemyValue = opponentCounts[i] + (i == 0 && opponent.Temporary > 0 ? "+" + opponent.Temporary : "");
                string detail = i == 0 ? " (troops + temporary summons)" : "";
                Ui.IconValue(new Rect(bar.x + 84 + i * 104, bar.y + 3, 100, 25), groupIcons[i],
                    ownValue, "Your side: " + groupTips[i] + detail);
                Ui.IconValue(new Rect(bar.x + 604 + i * 104, bar.y + 3, 100, 25), groupIcons[i],
                    enemyValue, "Enemy: " + groupTips[i] + detail);
            }
            // A scheduled arrival time is shown first. Failing that, the next unscheduled group
            // and its delay; failing that, a note that no reserves are left.
            string arrival = opponent.NextArrivalIn.HasValue
                ? string.Format("Enemy reinforcements arriving in {0:0}s", opponent.NextArrivalIn.Value)
                : opponent.Reserve > 0
                    ? "Next enemy group (not yet scheduled): " + string.Join(", ", opponent.NextCandidate.Select(kv => kv.Value + " " + (_p.Campaign.UnitDef(kv.Key)?.Name ?? kv.Key)))
                      + $"  — waiting: {opponent.Delay}"
                    : "No enemy reserves";
            GUI.Label(new Rect(bar.x + 14, bar.y + 32, 1010, 22), arrival + (battle.SlowMotion ? "      Slow motion" : ""), _small);
        }
        internal void DrawSiegeBar(BattleSession battle) {
            Rect f = SiegeBarRect;
            Ui.Board(f);
            // Gate integrity is shown as a percentage, so 0.62 reads "62%". Once the gate is open
            // it just reads "Gate broken".
            Ui.IconValue(new Rect(20, 83, 440, 24), UiIcon.Castle, (battle.SiegeGateOpen ? "Gate broken"
                : "Gate " + (battle.SiegeGateIntegrity * 100).ToString("0") + "%" + (battle.SiegeGateWorking
                    ? (battle.SiegeHasRam ? " · Ram striking" : " · Battering") : ""))
                + (string.IsNullOrEmpty(battle.SiegeDefenceSummary) ? "" : "  ·  " + battle.SiegeDefenceSummary),
                "Ways in: breaches, siege towers pushed to the wall, ladders raised at the wall foot, and the gate "
                    + "once the ram (or crews by hand) breaks it. Troops on Attack crew engines, climb and storm on "
                    + "their own (each group's siege orders choose which engines and ways in it uses). Defenders man "
                    + "the walls, guard ladder tops and throw ladders down when nobody's on them. Beat the defenders "
                    + "to take the place.");
            GUI.Label(new Rect(48, 105, 410, 20), battle.SiegeEngineSummary, _small);
        }
        internal void DrawBattleFeed(BattleSession battle, float w, float h) {
            bool results = battle.Phase == BattlePhase.Results;
            // The recap shows the last 2 lines and the live feed the last 3. A shorter feed shows
            // all of its lines.
            int limit = results ? 2 : 3;
            List<string> lines = battle.Feed.Skip(Math.Max(0, battle.Feed.Count - limit)).ToList();
            if (lines.Count == 0) { return; }
            float lineWidth = 336f;
            float[] lineHeights = lines.Select(line => Ui.FeedLineHeight(line)).ToArray();
            Rect r = Ui.BattleFeedRect(battle, w, h);
            Ui.Document(r, PaperKind.Note);
            Ui.SectionLabel(new Rect(r.x + 12, r.y + 10, lineWidth, 18), results ? "Battle recap" : "Battle updates");
            float y = r.y + 34;
            for (int i = 0; i < lines.Count; i++) {
                GUI.Label(new Rect(r.x + 12, y, lineWidth, lineHeights[i]), new GUIContent(lines[i], lines[i]), _battleFeedLabel);
                y += lineHeights[i] + 6f;
            }
        }
        internal void DrawReport(float w, float h) {
            BattleReport report = C.State.Player.LastReport;
            if (report == null) { return; }
            Ui.PrepareReportView(report);
            Dim(w, h);
            Rect r = Center(w, h, 1240, 730);
            Ui.Document(r, PaperKind.Missive);
            string verdict = report.PlayerCaptured ? "Defeat · taken captive" : report.PlayerWon ? "Victory" : report.Winner == BattleSide.None ? "No victor" : "Defeat";
            Ui.DocTitle(new Rect(r.x + 72, r.y + 16, 1048, 40), verdict, report.PlayerWon ? UiIcon.Crown : UiIcon.Skull, null, 50f);
            Ui.Icon(new Rect(r.xMax - 50, r.y + 26, 24, 24), report.Simulated ? UiIcon.Tactics : UiIcon.Book,
                Ui.Muted, (report.Simulated ? "Auto-resolved battle. " : "Battle report. ") + "Includes reserves who never got on the field.");
            PartyBattleReport own = report.Parties.FirstOrDefault(p => p.PartyId == C.State.PlayerPartyId);
            Ui.IconStatCard(new Rect(r.x + 24, r.y + 76, 228, 80), UiIcon.Skull, (own?.Killed ?? 0).ToString(),
                "Fallen", "Gone for good");
            Ui.IconStatCard(new Rect(r.x + 24 + 241, r.y + 76, 228, 80), UiIcon.Health, (own?.Wounded ?? 0).ToString(),
                "Wounded", "Your troops that need time to recover");
            Ui.IconStatCard(new Rect(r.x + 24 + 482, r.y + 76, 228, 80), UiIcon.Prisoners, (own?.PrisonersTaken ?? 0).ToString(),
                "Prisoners", "Enemies captured by your party");
            Ui.IconStatCard(new Rect(r.x + 24 + 723, r.y + 76, 228, 80), UiIcon.Gold, (own?.Loot ?? 0L).ToString("N0"),
                "Loot", "Denars earned by your party");
            double renown = own?.Renown ?? 0;
            Ui.IconStatCard(new Rect(r.x + 24 + 964, r.y + 76, 228, 80), UiIcon.Crown,
                renown > 0 ? "+" + renown.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "—", "Renown",
                "Fame your clan won here. " + Campaign.RenownStanding(C.State.PlayerClan) + ".");
            bool rescuedHere = (report.RescuedTroops?.TotalTroops ?? 0) > 0 || report.RescuedRecruited > 0 || report.RescuedReleased > 0;
            // Without rescued troops, the tab row is hidden and the summary is forced. The body
            // then starts 46 pixels higher and is 46 taller.
            if (!rescuedHere) { Ui._reportTab = 0; }
            if (rescuedHere) { Ui.DrawReportTabs(r, report); }
            Rect body = new Rect(r.x + 24, r.y + (rescuedHere ? 222 : 176), r.width - 48, (rescuedHere ? 384f : 430f));
            if (_reportTab == 1) { Ui.DrawRescuedTroops(body, report); }
            else { Ui.DrawReportSummary(body, report); }
            PanelFeedback(new Rect(r.x + 24, r.y + 617, r.width - 48, 28), "");
            Ui.PanelFooter(r);
            int rescued = report.RescuedTroops?.TotalTroops ?? 0;
            // Rescued troops take precedence in the label over captivity.
            string continueLabel = rescued > 0 ? "Continue · " + rescued + " leave"
                : report.PlayerCaptured ? "Continue to recovery" : "Campaign";
            string continueTip = rescued > 0
                ? "Continue. The " + rescued + " you didn't recruit will leave for good."
                : report.PlayerCaptured ? "Close the report and go on to captivity and recovery."
                : "Close the report and carry on.";
            if (Ui.IconButton(new Rect(r.xMax - 334, r.yMax - 64, 310, 44),
                report.PlayerCaptured ? UiIcon.Captive : UiIcon.Play, continueLabel, continueTip,
                true, true)) {
                C.AcknowledgeReport();
            }
        }
        /// <summary>
        /// The result is at most n characters, including the ellipsis: Trim("Swordsman", 5) gives
        /// "Swor…". When s is longer than n, n must be at least 1. A null string gives "".
        /// </summary>
        internal static string Trim(string s, int n) { return s == null ? "" : s.Length > n ? s.Substring(0, n - 1) + "…" : s; }
        /// <summary>
        /// Checks run in order and the first failure is returned. An empty string means the upgrade
        /// is allowed.
        /// </summary>
        internal string UpgradeReason(TroopStack stack, UpgradeDef upgrade) {
            if (C.State.Player.Activity == PlayerActivity.Captive) { return "Unavailable while captive"; }
            if (C.State.Player.Activity == PlayerActivity.InEncounter || C.State.Player.Activity == PlayerActivity.InBattle) { return "Resolve the encounter first"; }
            if (stack.Healthy == 0) { return "Needs a healthy troop"; }
            if (stack.Xp < upgrade.Xp) { return "Needs " + (upgrade.Xp - stack.Xp) + " more XP"; }
            long price = C.UpgradePrice(C.State.PlayerParty, upgrade.Gold);
            if (C.State.PlayerClan.Gold < price) { return "Needs " + price + " denars"; }
            if (!string.IsNullOrEmpty(upgrade.RequiresSettlement)) {
                Settlement s = C.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId);
                // RequiresSettlement is compared with the settlement type's enum name, exactly and
                // with case. "Town" matches, "town" does not.
                if (C.State.PlayerParty.State != PartyState.InSettlement || s == null || s.Type.ToString() != upgrade.RequiresSettlement) {
                    return "Visit a " + upgrade.RequiresSettlement;
                }
            }
            return "";
        }
        internal void DrawPartyScreen(float w, float h) {
            Dim(w, h);
            Rect r = Center(w, h, 1180, 770);
            Ui.Document(r, PaperKind.Muster);
            Party party = C.State.PlayerParty;
            Hero hero = C.State.PlayerHero;
            // Without a party or hero, the roster closes itself. The empty document has already
            // been drawn this frame.
            if (party == null || hero == null) {
                Ui._partyOpen = false;
                return;
            }
            Ui.PanelHeading(r, "Party and progression", party.Name, hero.Name + " · " + hero.Health.ToString("P0") + " health · " + (C.UnitDef(hero.UnitId)?.Name ?? hero.UnitId));
            if (_partyPrisoners) {
                Ui.DrawPrisonerSummary(r, party);
            } else {
                Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 271, 88), UiIcon.Party,
                    party.Troops.TotalTroops + " / " + C.PartySizeLimit(party), "Capacity", "Troops in your party / troop limit");
                Ui.IconStatCard(new Rect(r.x + 24 + 287, r.y + 126, 271, 88), UiIcon.Health,
                    party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded, "Healthy / wounded",
                    "Ordinary troops ready for battle / recovering");
                Ui.IconStatCard(new Rect(r.x + 24 + 574, r.y + 126, 271, 88), UiIcon.Clock,
                    C.DailyWages(party).ToString("0"), "Daily wages", "Denars paid from your treasury each day");
                Ui.IconStatCard(new Rect(r.x + 24 + 861, r.y + 126, 271, 88), UiIcon.Gold,
                    C.State.PlayerClan.Gold.ToString("N0"), "Treasury", "Denars available for upgrades");
            }
            if (Ui.TabButton(new Rect(r.x + 24, r.y + 234, 160, 38), UiIcon.Party, "Troops", "Train and upgrade your troops.", true, !_partyPrisoners)) {
                Ui._partyPrisoners = false;
            }
            if (Ui.TabButton(new Rect(r.x + 194, r.y + 234, 190, 38), UiIcon.Prisoners, "Prisoners", "Recruit, release or transfer prisoners.", true, _partyPrisoners)) {
                Ui._partyPrisoners = true;
            }
            if (_partyPrisoners) {
                Ui.DrawPrisonerRoster(r, party);
            } else {
            GUI.Label(new Rect(r.x + 410, r.y + 241, 92, 26), "Find", _label);
            string filter = GUI.TextField(new Rect(r.x + 466, r.y + 234, 470, 38), _rosterFilter, 50, _field);
            // A new filter scrolls back to the top, so matches are not left out of view.
            if (filter != _rosterFilter) {
                Ui._rosterFilter = filter;
                Ui._partyScroll = Vector2.zero;
            }
            if (_rosterFilter.Length > 0 && Ui.IconButton(new Rect(r.x + 946, r.y + 234, 42, 38),
                UiIcon.Close, "", "Clear troop search", true)) {
                Ui._rosterFilter = "";
                Ui._partyScroll = Vector2.zero;
            }
            Ui.Icon(new Rect(r.xMax - 54, r.y + 241, 24, 24), UiIcon.Help, Ui.Muted,
                "Each upgrade trains one healthy troop, using the stack's shared XP and the denars shown.");
            // The match is case-insensitive on the shown name. An empty filter matches every
            // stack.
            List<TroopStack> shownStacks = party.Troops.Stacks.Where(st => (C.UnitDef(st.UnitId)?.Name ?? st.UnitId)
                .IndexOf(_rosterFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Each stack is 82 pixels plus 78 per row of up to three upgrades. This matches the 74
            // + rows × 78 + 8 step below. Four upgrades give 2 rows and 238 pixels.
            float natural = shownStacks.Sum(st =>
                82f + ((C.UnitDef(st.UnitId)?.Upgrades.Count ?? 0) + 2) / 3 * 78f);
            float contentHeight = Math.Max(80f, natural);
            Ui._partyScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 290, 1132, 346), Ui._partyScroll,
                new Rect(0, 0, 1108, Math.Max(346, contentHeight)));
            float rowY = 0;
            if (shownStacks.Count == 0) {
                GUI.Label(new Rect(16, 16, 1076, 50), party.Troops.Stacks.Count == 0
                    ? "Nobody yet. Recruit volunteers in a village or town." : "No troops match your search.", _muted);
                rowY = 80f;
            }
            foreach (TroopStack stack in shownStacks) {
                UnitDef def = C.UnitDef(stack.UnitId);
                int rows = ((def?.Upgrades.Count ?? 0) + 2) / 3;
                float rowH = 74 + rows * 78;
                Ui.Surface(new Rect(0, rowY, 1108, rowH));
                Ui.Icon(new Rect(16, rowY + 15, 32, 32), Ui.UnitIcon(stack.UnitId), Ui.Brass,
                    def == null ? stack.UnitId : $"Tier {def.Tier} · {def.DailyWage} denars per troop per day");
                GUI.Label(new Rect(62, rowY + 10, 360, 28), def?.Name ?? stack.UnitId, _heading);
                Ui.IconValue(new Rect(62, rowY + 42, 160, 23), UiIcon.Gold,
                    def == null ? "—" : def.DailyWage + "/day", "Daily wage per troop");
                if (def != null) { GUI.Label(new Rect(242, rowY + 44, 160, 23), "Tier " + def.Tier, _small); }
                Ui.IconValue(new Rect(448, rowY + 14, 172, 28), UiIcon.Shield, stack.Healthy.ToString(), "Healthy troops ready for battle");
                Ui.IconValue(new Rect(640, rowY + 14, 180, 28), UiIcon.Health, stack.Wounded.ToString(), "Wounded troops recovering");
                Ui.IconValue(new Rect(840, rowY + 14, 120, 28), UiIcon.Upgrade, stack.Xp.ToString("N0"), "XP shared by this stack");
                // Shift-click asks to release the whole stack instead of one troop.
                int releaseCount = Event.current.shift ? stack.Total : 1;
                string releaseWhy = C.TroopReleaseReason(stack.UnitId, releaseCount);
                if (Ui.IconButton(new Rect(968, rowY + 10, 124, 36), UiIcon.Close, "Release",
                    releaseWhy.Length > 0 ? releaseWhy
                        : "Send one " + (def?.Name ?? stack.UnitId) + " home (wounded first). Shift-click: all " + stack.Total + ".", releaseWhy.Length == 0)) {
                    CommandFeedback(C.ReleaseTroops(stack.UnitId, releaseCount));
                }
                if (def != null) {
                    for (int i = 0; i < def.Upgrades.Count; i++) {
                        UpgradeDef upgrade = def.Upgrades[i];
                        UnitDef target = C.UnitDef(upgrade.To);
                        string reason = UpgradeReason(stack, upgrade);
                        // Upgrades sit in a three-column grid, 364 pixels apart, with new rows 78
                        // pixels down.
                        float x = 16 + (i % 3) * 364;
                        float y = rowY + 72 + (i / 3) * 78;
                        long price = C.UpgradePrice(C.State.PlayerParty, upgrade.Gold);
                        string upgradeTip = "Upgrade one troop to " + (target?.Name ?? upgrade.To) + ". Costs " + upgrade.Xp + " XP and " + price + " denars.";
                        if (Ui.IconButton(new Rect(x, y, 348, 38), UiIcon.Upgrade, target?.Name ?? upgrade.To,
                            reason.Length > 0 ? reason + ". " + upgradeTip : upgradeTip, reason.Length == 0)) {
                            CommandFeedback(C.UpgradeTroops(stack.UnitId, upgrade.To, 1));
                        }
                        if (reason.Length > 0) { GUI.Label(new Rect(x, y + 44, 348, 28), new GUIContent(reason, upgradeTip), _small); }
                        else {
                            Ui.IconValue(new Rect(x + 10, y + 44, 144, 26), UiIcon.Upgrade, upgrade.Xp + " XP", "Training XP cost");
                            Ui.IconValue(new Rect(x + 184, y + 44, 144, 26), UiIcon.Gold, price.ToString(), "Denar cost");
                        }
                    }
                }
                rowY += rowH + 8;
            }
            GUI.EndScrollView();
            }
            PanelFeedback(new Rect(r.x + 24, r.y + 650, 1132, 28), "");
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 280, 44), UiIcon.Hero, "Heroes",
                "Your skills, companions and party roles.", true)) {
                Ui.OpenCharacters(false);
            }
            if (Ui.IconButton(new Rect(r.x + 318, r.yMax - 64, 200, 44), UiIcon.Trade, "Cargo",
                "Trade goods, workshops and contracts. [I]", true)) { Ui.OpenEconomy(); }
            if (Ui.IconButton(new Rect(r.xMax - 264, r.yMax - 64, 240, 44), UiIcon.Check, "Done",
                "Close the party roster.", true, true)) {
                Ui._partyOpen = false;
            }
        }

        internal void DrawIronmanSaveNote(Rect r) {
            Ui.IconValue(new Rect(r.x + 24, r.y + 128, 712f, 30), UiIcon.Save,
                "Ironman · " + (_p.ActiveSlot.Length > 0 ? _p.ActiveSlot : "campaign"),
                "This campaign keeps one save, written automatically.");
            GUI.Label(new Rect(r.x + 24, r.y + 166, 712f, 92),
                "This campaign saves itself: each day, when an encounter begins, before and after battles "
                + "and when you leave. No manual saves, no going back. Loading another campaign saves "
                + "this one first.", _small);
        }
        internal void DrawSaveDialog(float w, float h) {
            // The save dialog never opens during a developer siege. Outside practice it goes back
            // to the developer tools.
            if (_p.IsDeveloperSiege) {
                Ui._saveOpen = false;
                if (!_p.IsPractice) { Ui.OpenDeveloperTools(); }
                return;
            }
            // While open, the difficulty panel replaces this dialog.
            if (Ui._difficultyOpen) { Ui.DrawDifficulty(w, h); return; }
            Dim(w, h);
            Rect r = Center(w, h, 760, 548);
            Ui.Document(r, PaperKind.Codex);
            Ui.PanelHeading(r, "Campaign record", "Save your progress", C.IsIronman
                ? "An Ironman campaign keeps a single record." : "Save by hand, or go back to another campaign.");
            string settingsReason = GameSettings.AvailabilityReason();
            if (Ui.IconButton(new Rect(r.xMax - 224, r.y + 18, 200, 40), UiIcon.Settings, "Game settings",
                settingsReason.Length == 0 ? "TABS's settings: video, audio, gameplay and controls." : settingsReason,
                settingsReason.Length == 0, false)) {
                Ui.OpenGameSettings();
                return;
            }
            if (Ui.IconButton(new Rect(r.xMax - 436, r.y + 18, 200, 40), UiIcon.Shield, "Difficulty",
                "Now " + C.DifficultyPreset + ". Damage taken, persuasion, map speed, guards and other lords' parties. Change it at any time.",
                true, false)) {
                Ui._difficultyOpen = true;
                return;
            }
            if (C.IsIronman) {
                DrawIronmanSaveNote(r);
            } else {
                GUI.Label(new Rect(r.x + 24, r.y + 128, 712, 26), "Save slot name", _label);
                Ui._saveName = GUI.TextField(new Rect(r.x + 24, r.y + 162, 712, 42), _saveName ?? "", 128, _field);
                // The typed name is sanitised into a slot. "Exists" is checked against the cached
                // list, which may be up to 3 seconds old.
                string slot = SaveSystem.SanitizeSlot(_saveName);
                bool valid = !string.IsNullOrWhiteSpace(_saveName);
                bool exists = SaveList().Any(s => string.Equals(s.Slot, slot, StringComparison.OrdinalIgnoreCase));
                GUI.Label(new Rect(r.x + 24, r.y + 218, 712, 42), !valid ? "Enter a name for this save."
                    : exists ? "This updates the existing save in “" + slot + "”. The last one is kept as a backup."
                    : "A new save will be created in “" + slot + "”.", _small);
                if (Ui.IconButton(new Rect(r.x + 24, r.y + 270, 344, 46), UiIcon.Save,
                    exists ? "Update save" : "Create save",
                    exists ? "Overwrite this slot. The last save is kept as a backup." : "Make a new save.", valid, true)) {
                    WriteResult result = _p.SaveCampaign(_saveName, SaveKind.Manual, "manual save");
                    _p.Notice = result.Success ? "Saved to " + slot + "." : result.Error;
                    // On success the sanitised slot becomes the active one, and the list is
                    // dropped so the load screen shows the new save.
                    if (result.Success) { _p.ActiveSlot = slot; Ui._saveList = null; Ui._saveOpen = false; }
                }
            }
            if (Ui.IconButton(new Rect(r.x + 392, r.y + 270, 344, 46), UiIcon.Load, "Load",
                "Browse saved campaigns.", true)) {
                Ui._saveOpen = false;
                Ui._saveList = null;
                Ui.Screen = UiScreen.Load;
            }
            Ui.Divider(r.x + 24, r.y + 336, 712);
            bool fireArrows = C.FireArrows;
            if (Ui.IconButton(new Rect(r.x + 24, r.y + 350, 344, 38), fireArrows ? UiIcon.Check : UiIcon.ToggleOff,
                "Fire arrows at night",
                "Archers loose burning arrows in battles fought in the dark. Only a look: every shot hits as it would anyway."
                    + (fireArrows ? " (On)" : " (Off)"), true, fireArrows)) { C.SetFireArrows(!fireArrows); }
            bool cutScenes = C.CutScenes;
            if (Ui.IconButton(new Rect(r.x + 392, r.y + 350, 344, 38), cutScenes ? UiIcon.Check : UiIcon.ToggleOff,
                "Cut scenes",
                "Short scenes after you take a town or castle, win a tournament, swear an oath to a ruler or found a kingdom. Skip one with Tab."
                    + (cutScenes ? " (On)" : " (Off)"), true, cutScenes)) { C.SetCutScenes(!cutScenes); }
            GUI.Label(new Rect(r.x + 24, r.y + 400, 712, 60), _p.Notice ?? "", _small);
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24, r.yMax - 64, 280, 44), UiIcon.Back, "Save and return to menu",
                "Save and go back to the main menu.", true)) {
                // Quitting saves to the active slot. The mode is left only if that save succeeded;
                // otherwise the error stays on screen.
                WriteResult result = _p.SaveCampaign(_p.ActiveSlot, SaveKind.Manual, "quit");
                if (result.Success) { Ui._saveOpen = false; Ui._saveList = null; _p.ExitMode(); return; }
                else { _p.Notice = "Could not save: " + result.Error; }
            }
            if (Ui.IconButton(new Rect(r.x + 316, r.yMax - 64, 172, 44), UiIcon.Help,
                C.TutorialActive ? "Tutorial parts" : "Tutorial",
                "Guided parts: the basics, battles, sieges, kingdoms, the arena, horses, smithing and more. Choose the ones you want.", true)) {
                Ui._saveOpen = false;
                Ui.OpenTutorialChooser();
                return;
            }
            if (Ui.BlueButton(new Rect(r.x + 500, r.yMax - 64, 124, 44), UiIcon.Chat, "Discord",
                "Join the TABS: Bannerlord Discord server (opens in your browser).")) {
                Ui.OpenDiscord();
            }
            if (Ui.IconButton(new Rect(r.xMax - 124, r.yMax - 64, 100, 44), UiIcon.Close, "Close", "Return to the campaign.", true)) {
                Ui._saveOpen = false;
            }
        }
        internal void DrawInspector(float w, float h) {
            Dim(w, h);
            Rect r = Center(w, h, 1100, 700);
            Ui.Document(r, PaperKind.Ledger);
            Ui.PanelHeading(r, "Developer tools", "AI inspector", "Current tasks, decisions and scored alternatives for active parties.");
            // Destroyed parties and the player's own party are left out.
            List<Party> parties = C.State.Parties.Where(p => p.State != PartyState.Destroyed && p.Id != C.State.PlayerPartyId).ToList();
            const int InspectorRowH = 80;
            // Each party takes an 80-pixel row: 72 for its surface and 8 for the gap.
            Ui._inspectorScroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 132, 1052, 468), Ui._inspectorScroll, new Rect(0, 0, 1028, Math.Max(468, parties.Count * InspectorRowH)));
            float y = 0;
            foreach (Party p in parties) {
                string alternatives = string.Join(" | ", p.Ai.Alternatives.Select(a => $"{a.Task} {a.Score:0.00}"));
                Ui.Surface(new Rect(0, y, 1028, InspectorRowH - 8f));
                GUI.Label(new Rect(12, y + 8, 1004, InspectorRowH - 20f), $"{p.Name} [{p.Kind}, {p.State}] troops {p.Troops.TotalTroops} at {p.Position} — {p.Ai.Task}: {p.Ai.Reason}"
                    + (p.Ai.OscillationCount > 0 ? $" (oscillation guard x{p.Ai.OscillationCount})" : "") + $"\n{alternatives}", _small);
                y += InspectorRowH;
            }
            GUI.EndScrollView();
            Ui.PanelFooter(r);
            if (Ui.Button(new Rect(r.x + 430, r.yMax - 56, 240, 40), "Close", true, true)) { Ui._inspectorOpen = false; }
        }
    }
}
