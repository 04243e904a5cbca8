using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Landfall.TABS.UnitPlacement;
using TFBGames;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>Maps-only build: the campaign map, sandboxes and the developer battle tests. It switches
    /// itself off when the full mod is installed, which already has these maps.</summary>
    [BepInPlugin(Guid, "TABS Bannerlord Maps", Version)]
    [BepInIncompatibility(MainGuid)]
    public sealed class BannerlordPlugin : BaseUnityPlugin
    {
        public const string MainGuid = "modder.tabsbannerlord";
        /// <summary>
        /// Also the Harmony id, so UnpatchSelf removes only the patches made under it.
        /// </summary>
        public const string Guid = "modder.tabsbannerlord.maps";
        internal const bool MapsOnly = true;
        public const string Version = "0.3.0";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy.
        /// </summary>
        internal static BannerlordPlugin Instance;

        internal ContentDatabase Content;
        internal SaveSystem Saves;
        internal Campaign Campaign;
        internal bool ModeEntered;
        internal BattleSession ActiveBattle;
        /// <summary>
        /// Empty unless the content failed to load; then it holds the error message.
        /// </summary>
        internal string ContentError = "";
        internal string ActiveSlot = "";
        internal readonly List<string> CompatibilityProblems = new List<string>();
        internal string Notice = "";
        internal bool Enabled;
        internal string PluginDir = "";

        private Harmony _harmony;
        private GameObject _menuButton;
        private GameObject _mapsButton;
        internal SandboxScene Sandbox;
        private CanvasGroup _hiddenMenu;
        private float _oldAlpha;
        private bool _oldInteractable;
        private bool _oldRaycasts;
        private readonly List<EventSystem> _suspendedEvents = new List<EventSystem>();
        private float _nextMenuScan;
        private bool _inventoryDone;

        internal ConfigEntry<int> CfgBudget;
        internal ConfigEntry<float> CfgUiScale;
        internal ConfigEntry<float> CfgCampaignPace;
        internal ConfigEntry<KeyCode> CfgSlowMotion;
        internal ConfigEntry<KeyCode> CfgRetreatAll;
        internal ConfigEntry<KeyCode> CfgPerfOverlay;
        internal ConfigEntry<bool> CfgHudCache;
        internal ConfigEntry<bool> CfgFastPhysics;
        internal bool ShowPerfOverlay;
        internal ConfigEntry<KeyCode> CfgTalk;
        internal ConfigEntry<bool> CfgFarCountry;
        internal ConfigEntry<KeyCode> CfgReturnToHero;
        internal ConfigEntry<string> CfgLastSeenVersion;
        internal ConfigEntry<bool> CfgDeveloper;
        internal ConfigEntry<int> CfgPartyFigures;
        internal ConfigEntry<bool> CfgDeveloperTools;
        private string _ironmanEncounterSaved = "";
        private string _developerReturnSlot = "";
        internal string DeveloperTestLabel { get; private set; } = "Siege test";
        private string _practiceKind = "";
        /// <summary>
        /// This compares the label text, so only a non-practice field test counts. A practice
        /// battle is labelled "Practice battle" and a siege is never "Battlefield test". Renaming
        /// the label in StartDeveloperField changes this property.
        /// </summary>
        internal bool IsDeveloperFieldTest => _developerSiegeActive && DeveloperTestLabel == "Battlefield test";
        internal bool IsPractice => _developerSiegeActive && _practiceKind.Length > 0;
        internal string TestReturnLabel => IsPractice ? "Return to the campaign" : "Return to test tools";
        /// <summary>
        /// Set for both siege and field tests, practice drills included.
        /// </summary>
        bool _developerSiegeActive;
        bool _developerSiegeCampaignTime;
        /// <summary>
        /// The player's own campaign, held aside while a test runs. It may be null.
        /// </summary>
        Core.Campaign.Campaign _developerReturnCampaign;
        private Core.Campaign.Campaign _wardrobeCampaign;
        internal CutSceneRequest ActiveCutScene;
        /// <summary>
        /// -1 means no quiet period is being timed.
        /// </summary>
        private float _mapQuietSince = -1f;
        internal bool IsDeveloperSiege => _developerSiegeActive;
        internal bool DeveloperSceneReady =>
            !TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene();
        /// <summary>
        /// Loading and placing are left out: a test can be ended only once its scene is set up, or
        /// after it has failed or shown results.
        /// </summary>
        internal bool CanEndDeveloperSiege =>
            IsDeveloperSiege && ActiveBattle != null && !TABSSceneManager.IsLoading &&
            (ActiveBattle.Phase == BattlePhase.Deploying || ActiveBattle.Phase == BattlePhase.Fighting ||
             ActiveBattle.Phase == BattlePhase.Results || ActiveBattle.Phase == BattlePhase.Failed);

        /// <summary>Start a walled-settlement siege directly from the developer screen. The campaign is
        /// saved, replaced by a deterministic disposable campaign and restored afterwards.</summary>
        internal bool StartDeveloperSiege(DeveloperSiegeSetup setup, int hour = 12, bool practice = false)
        {
            // Practice drills skip the developer-tools switch; every other check still applies.
            if (!practice && (CfgDeveloperTools == null || !CfgDeveloperTools.Value))
            { Notice = "Enable developer tools before starting a siege test."; return false; }
            if (!Enabled || !ModeEntered || Content == null)
            { Notice = "Open Bannerlord with valid campaign content before starting a siege test."; return false; }
            if (ActiveBattle != null)
            { Notice = "Finish or cancel the current battle before starting another siege test."; return false; }
            if (!DeveloperSceneReady)
            { Notice = "Waiting for TABS to return to the main menu…"; return false; }
            if (!TabsAdapter.DatabaseReady)
            { Notice = "The TABS unit database is still loading. Try the siege test again in a moment."; return false; }
            // Any test left from before is put back first, so the campaign captured below is the
            // player's own and not an earlier disposable one. This does nothing when no test is
            // active or a battle is running.
            RestoreDeveloperCampaign();
            try
            {
                // An impossible test is rejected before the campaign, the save and the battle are disturbed.
                foreach (string unitId in setup.Player.Troops.Keys.Concat(setup.Enemy.Troops.Keys))
                {
                    UnitDef testUnit = Content.Units.Get(unitId);
                    if (testUnit == null || TabsAdapter.Blueprint(testUnit.TabsUnitId) == null)
                        throw new InvalidOperationException(
                            "The siege test troop '" + (testUnit?.Name ?? unitId) + "' is unavailable in this TABS installation.");
                }
                Core.Campaign.Campaign test = DeveloperSiegeScenario.Create(Content, setup);
                AdvanceToHour(test, hour);
                List<string> invariants = InvariantChecker.Check(test);
                if (invariants.Count > 0)
                    throw new InvalidOperationException("Invalid siege test: " +
                        string.Join(" ", invariants.Take(3).ToArray()));
                // A camp-only test fights no battle. It has no plan, and the second troop check
                // below runs over nothing.
                BattlePlan testPlan = setup.CampOnly ? null :
                    test.PrepareBattle(CfgBudget.Value > 0 ? CfgBudget.Value : (int?)null);
                // The plan may bring troops beyond the ones requested, so its combatants are
                // checked again before anything is swapped.
                foreach (string testUnitId in testPlan == null ? Enumerable.Empty<string>() :
                         testPlan.Manifest.Combatants.Select(c => c.UnitId).Distinct())
                {
                    UnitDef testUnit = Content.Units.Get(testUnitId);
                    if (testUnit == null || TabsAdapter.Blueprint(testUnit.TabsUnitId) == null)
                        throw new InvalidOperationException(
                            "The siege test troop '" + testUnitId + "' is unavailable in this TABS installation.");
                }
                // From here the player's campaign is held aside and the disposable one takes its
                // place. Everything above may throw with nothing to undo.
                _developerReturnCampaign = Campaign;
                _developerReturnSlot = ActiveSlot;
                _developerSiegeActive = true;
                _developerSiegeCampaignTime = setup.CampOnly;
                DeveloperTestLabel = practice ? "Practice siege" : "Siege test";
                _practiceKind = practice ? "siege" : "";
                Campaign = test;
                // With the test flag set, SaveCampaign refuses every save until the campaign is
                // restored.
                ActiveSlot = "";
                Notice = "";
                Logger.LogInfo("[developer] disposable siege: " + (setup.CampOnly ? "construction camp" : (setup.Defend ? "defend" : "attack")) + "; you: " + setup.Player.ClanId + " with " + setup.Player.Total +
                    " troops (" + string.Join(", ", setup.Player.Troops.Select(t => t.Value + " " + t.Key).ToArray()) + "); enemy: " +
                    setup.Enemy.ClanId + " with " + setup.Enemy.Total + " troops (" +
                    string.Join(", ", setup.Enemy.Troops.Select(t => t.Value + " " + t.Key).ToArray()) + "); " +
                    hour.ToString("00") + ":00; campaign saves disabled.");
                if (setup.CampOnly)
                {
                    Ui.OpenMap();
                    return true;
                }
                // The plan is not null here, because the camp-only case has already returned.
                if (LaunchBattle(testPlan, testPlan.SuggestedInitial))
                    return true;
                // A failed LaunchBattle leaves ActiveBattle empty, so the player's campaign can be
                // put back at once.
                ReturnFromDeveloperSiege();
                return false;
            }
            catch (Exception e)
            {
                Logger.LogError("[developer] siege test could not start: " + e);
                Notice = "The siege test could not start: " + e.Message;
                // The campaign is restored only when no battle holds the disposable one. If the
                // throw came before the swap, RestoreDeveloperCampaign returns without changing
                // anything.
                if (ActiveBattle == null)
                {
                    RestoreDeveloperCampaign();
                    if (practice) Ui.OpenMap(); else Ui.OpenDeveloperTools();
                }
                return false;
            }
        }

        static void AdvanceToHour(Core.Campaign.Campaign test, int hour)
        {
            var clock = test.State.Clock;
            // The hour is clamped to 0–23 before it becomes minutes of the day, so 25 gives 23:00
            // (1380) and -1 gives midnight (0).
            int desired = Math.Max(0, Math.Min(23, hour)) * 60;
            // Moves the clock forward to the next time the day reaches the wanted hour, never
            // backwards. C#'s % keeps the sign of the left side, so adding 1440 and taking % again
            // turns a negative gap into a forward one. At 15:00 (minute 900 of the day) asking for
            // 12:00 (720) gives -180, then 1260, landing at noon the next day. At 02:00 on the
            // third day (3000) asking for noon adds 600 and lands on 3600. Already at the hour
            // adds 0.
            clock.Minute += ((desired - (int)(clock.Minute % 1440)) % 1440 + 1440) % 1440;
            // Integer division rounds down to the current hour, so the next hour boundary follows
            // the new time: at 3600 it is 3660.
            clock.NextHourMinute = clock.Minute / 60 * 60 + 60;
            // Rounded down to the start of the day, then one day on: at 3600 the next day starts
            // at 4320.
            clock.NextDayMinute = clock.Minute / 1440 * 1440 + 1440;
        }

        /// <summary>Start an ordinary field battle from the developer skirmish. Like the siege test,
        /// the campaign is saved whole, a disposable campaign holds the battle, and the player's own
        /// campaign is restored afterwards with saves disabled throughout.</summary>
        internal bool StartDeveloperField(DeveloperFieldSetup setup, int hour = 12, bool practice = false)
        {
            if (!practice && (CfgDeveloperTools == null || !CfgDeveloperTools.Value))
            { Notice = "Enable developer tools before starting a battlefield test."; return false; }
            if (!Enabled || !ModeEntered || Content == null)
            { Notice = "Open Bannerlord with valid campaign content before starting a battlefield test."; return false; }
            if (ActiveBattle != null)
            { Notice = "Finish or cancel the current battle before starting another test."; return false; }
            if (!DeveloperSceneReady)
            { Notice = "Waiting for TABS to return to the main menu…"; return false; }
            if (!TabsAdapter.DatabaseReady)
            { Notice = "The TABS unit database is still loading. Try again in a moment."; return false; }
            RestoreDeveloperCampaign();
            try
            {
                foreach (string fieldUnitId in setup.Player.Troops.Keys.Concat(setup.Enemy.Troops.Keys))
                {
                    UnitDef fieldUnit = Content.Units.Get(fieldUnitId);
                    if (fieldUnit == null || TabsAdapter.Blueprint(fieldUnit.TabsUnitId) == null)
                        throw new InvalidOperationException("The test troop '" + (fieldUnit?.Name ?? fieldUnitId) + "' is unavailable in this TABS installation.");
                }
                Core.Campaign.Campaign test = DeveloperFieldScenario.Create(Content, setup);
                AdvanceToHour(test, hour);
                BattlePlan battlePlan = test.PrepareBattle(CfgBudget.Value > 0 ? CfgBudget.Value : (int?)null);
                foreach (string unitId in battlePlan.Manifest.Combatants.Select(c => c.UnitId).Distinct())
                {
                    UnitDef testUnit = Content.Units.Get(unitId);
                    if (testUnit == null || TabsAdapter.Blueprint(testUnit.TabsUnitId) == null)
                        throw new InvalidOperationException("The test troop '" + unitId + "' is unavailable in this TABS installation.");
                }
                _developerReturnCampaign = Campaign;
                _developerReturnSlot = ActiveSlot;
                _developerSiegeActive = true;
                _developerSiegeCampaignTime = false;
                DeveloperTestLabel = practice ? "Practice battle" : "Battlefield test";
                _practiceKind = practice ? "battle" : "";
                Campaign = test;
                ActiveSlot = "";
                Notice = "";
                var site = test.FieldSiteOverride;
                Logger.LogInfo("[developer] disposable battlefield: " + site.Name + " (seed " + site.Seed + ", " +
                    site.Ground + (site.Flavor.Length > 0 ? ", " + site.Flavor : "") + ", relief " + site.Relief +
                    ", trees " + site.Trees + ", rocks " + site.Rocks + ", " + hour.ToString("00") + ":00); you " +
                    (setup.Defend ? "defend" : "attack") + " with " + setup.Player.Total + " troops against " + setup.Enemy.Total +
                    "; campaign saves disabled.");
                if (LaunchBattle(battlePlan, battlePlan.SuggestedInitial))
                    return true;
                ReturnFromDeveloperSiege();
                return false;
            }
            catch (Exception e)
            {
                Logger.LogError("[developer] battlefield test could not start: " + e);
                Notice = "The battlefield test could not start: " + e.Message;
                if (ActiveBattle == null)
                {
                    RestoreDeveloperCampaign();
                    if (practice) Ui.OpenMap(); else Ui.OpenDeveloperTools();
                }
                return false;
            }
        }

        internal bool ReturnFromDeveloperSiege()
        {
            if (ActiveBattle != null)
            {
                Notice = "Finish or cancel the current battle before leaving the " + DeveloperTestLabel.ToLowerInvariant() + ".";
                return false;
            }
            // These three are read before RestoreDeveloperCampaign, which clears the test flag and
            // the practice kind. IsDeveloperFieldTest would read false afterwards.
            bool wasField = IsDeveloperFieldTest;
            string testName = DeveloperTestLabel;
            string practice = _practiceKind;
            if (!RestoreDeveloperCampaign())
                return false;
            if (practice.Length > 0)
            {
                Notice = "";
                Ui.OpenMap();
                Campaign?.TutorialSignal("practice-" + practice);
                Ui.Announce(testName + " over. Your campaign is just as you left it.");
                return true;
            }
            // A notice set before this call, such as the failure text from ReturnFromBattle, is
            // kept. The generic message only fills an empty notice.
            if (string.IsNullOrEmpty(Notice))
                Notice = testName + " ended. Your campaign is unchanged.";
            if (wasField)
                Ui._developerTab = CampaignUi.DeveloperTab.Field;
            Ui.OpenDeveloperTools();
            return true;
        }

        /// <summary>Start one of the two practice drills on a disposable copy of the campaign. The
        /// player's own campaign is never touched; leaving the drill puts it back exactly as it was.</summary>
        internal bool StartPractice(string kind)
        {
            // A drill needs a running campaign to come back to, and cannot start inside another
            // test or during a battle.
            if (Campaign == null || IsDeveloperSiege || ActiveBattle != null)
                return false;
            if (kind == "siege")
            {
                DeveloperSiegeSetup practiceSiege = DeveloperSiegeScenario.DefaultSetup(Content, false, 24, 913, false);
                return StartDeveloperSiege(practiceSiege, 11, true);
            }
            DeveloperFieldSetup practice = DeveloperFieldScenario.DefaultSetup(Content, 20);
            // The site seed is set explicitly here instead of being left to the default setup.
            practice.Site.Seed = 7;
            return StartDeveloperField(practice, 10, true);
        }

        bool RestoreDeveloperCampaign()
        {
            // Returns false when no test is running or a battle still uses the disposable
            // campaign. Callers take false to mean the player stays where they are.
            if (!_developerSiegeActive || ActiveBattle != null)
                return false;
            Campaign = _developerReturnCampaign;
            ActiveSlot = _developerReturnSlot;
            _developerReturnCampaign = null;
            _developerReturnSlot = "";
            _developerSiegeActive = false;
            _developerSiegeCampaignTime = false;
            _practiceKind = "";
            return true;
        }

        internal ManualLogSource Log => Logger;
        internal AudioMixerGroup MusicGroup => _music?.MusicGroup;
        MusicPlayer _music;
        internal UiSoundPlayer UiAudio;
        internal IntroPlayer Intro;
        bool _musicErrorLogged;
        internal FrameCapture Capture;

        internal ConfigEntry<float> CfgMusicVolume;
        internal ConfigEntry<float> CfgUiSoundVolume;
        internal ConfigEntry<bool> CfgTutorialNeverAsk;

        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // Falls back to the BepInEx plugin folder when the assembly path gives no directory.
            // Content, sounds and music are all read relative to this folder.
            PluginDir = Path.GetDirectoryName(typeof(BannerlordPlugin).Assembly.Location) ?? Paths.PluginPath;
            // Saves live under the loader's config folder, so updating the plug-in leaves them be.
            Saves = new SaveSystem(Path.Combine(Paths.ConfigPath, "TabsBannerlord", "saves"));
            // Most options are bound to an unused file in the cache folder; only the interface scale,
            // the far country and the interface sound volume go to the plugin's own config.
            var pendingConfig = new ConfigFile(Path.Combine(Paths.CachePath, "TabsBannerlordMaps-unused.cfg"), false)
                { SaveOnConfigSet = false };
            // The file is not saved when it is created, and SaveOnConfigSet is off. Values changed
            // while the game runs are therefore not written back for these entries.
            CfgBudget = pendingConfig.Bind("Battles", "ActiveUnitBudgetOverride", 0,
                "0 = use the campaign's own setting (chosen at New campaign). Set a value (e.g. 30, 100, 150) to override the combined active units for BOTH sides, for benchmarking or to test reinforcements.");
            CfgUiScale = Config.Bind("Interface", "UiScale", 1.0f, "Campaign interface scale (0.6 to 1). Larger configured values are capped to keep every panel on screen.");
            CfgCampaignPace = pendingConfig.Bind("Campaign", "MapTimeMultiplier", 0.25f, new ConfigDescription(
                "Campaign map playback speed for every party and the campaign clock. 0.25 = quarter of the original pace; 1 = original pace. Fast-forward remains four times normal. Does not affect battles or distance travelled per campaign hour.", new AcceptableValueRange<float>(0.05f, 2f)));
            CfgSlowMotion = pendingConfig.Bind("Battles", "SlowMotionKey", KeyCode.T, "Toggle slow motion during campaign battles (there is no tactical pause).");
            CfgRetreatAll = pendingConfig.Bind("Battles", "RetreatAllKey", KeyCode.Backspace, "Order your whole side to retreat.");
            CfgFarCountry = Config.Bind("Battles", "FarCountry", true, "Distant mountains, hills, castles and villages round field battles and sieges.");
            CfgReturnToHero = pendingConfig.Bind("Battles", "ReturnToHeroKey", KeyCode.H, "Take control of your own hero again after controlling another soldier.");
            CfgFastPhysics = pendingConfig.Bind("Battles", "FastPhysicsQueries", true, "While a campaign battle is fought, turn off Unity's per-query transform sync (TABS leaves it on). Much faster with fliers (vampires, Valkyries) and spinning weapons; turn off if physics ever looks wrong in battles.");
            CfgHudCache = pendingConfig.Bind("Battles", "CacheBattleHud", true, "Draw the battle HUD's boards from an image refreshed twice a second instead of every frame (much faster). Turn off if the HUD ever looks wrong.");
            CfgPerfOverlay = pendingConfig.Bind("Battles", "PerformanceOverlayKey", KeyCode.BackQuote, "Show or hide the battle performance overlay (frame time by part; the same report goes to the log every 20 seconds).");
            CfgTalk = pendingConfig.Bind("Towns", "TalkKey", KeyCode.F, "Talk to the person in front of you while walking round a town or castle.");
            CfgPartyFigures = pendingConfig.Bind("Interface", "MapPartyFigures", 16, "How many other parties walk the campaign map as figures (the nearest to the middle of the view); 0 shows markers only.");
            CfgDeveloper = pendingConfig.Bind("Developer", "ShowInspector", false, "Show the AI/encounter inspector button on the campaign map.");
            CfgLastSeenVersion = pendingConfig.Bind("General", "LastSeenVersion", "", "The mod version whose \"What's new\" window was last closed. Clear it to see the window again.");
            CfgDeveloperTools = pendingConfig.Bind("Developer", "EnableTools", false, "Enable the developer tools screen (F8) and disposable siege tests. Siege tests never overwrite campaign saves.");
            CfgMusicVolume = pendingConfig.Bind("Audio", "MusicVolume", 0.8f, new ConfigDescription(
                "Volume of the mod's own music on the campaign map and in its battles (0 = silent). TABS's own music volume setting applies on top. TABS's music is muted while the Bannerlord mode is open.", new AcceptableValueRange<float>(0f, 1f)));
            CfgUiSoundVolume = Config.Bind("Audio", "UiSoundVolume", 0.8f, new ConfigDescription(
                "Volume of the campaign interface's sound effects: button clicks, confirmations, refusals and panels opening or closing (0 = silent). TABS's own volume settings apply on top.", new AcceptableValueRange<float>(0f, 1f)));
            CfgTutorialNeverAsk = pendingConfig.Bind("Tutorial", "NeverAsk", false, "Don't ask about the tutorial when a new campaign begins. It can still be started from the Escape menu or the start screen.");

            // When the full mod is installed this one does nothing; the full mod already has these maps.
            if (FullModPresent())
            {
                Logger.LogInfo("TABS Bannerlord Maps " + Version + " is switched off: the full TABS Bannerlord mod is installed and has the same maps (its BANNERLORD MAPS button).");
                enabled = false;
                return;
            }
            try
            {
                LoadContent();
                RunCompatibilityChecks();
                // Patches go on only when every member the checks look for exists. Otherwise the
                // mode stays off and the problems are logged below.
                if (CompatibilityProblems.Count == 0)
                {
                    _harmony = new Harmony(Guid);
                    try
                    {
                        foreach (Type type in new[] { typeof(SandboxHoverPatch), typeof(SandboxCursorPatch),
                                                      typeof(SandboxPlacePatch) })
                            _harmony.CreateClassProcessor(type).Patch();
                        // The mode is on only when the patches applied and the content loaded.
                        Enabled = Content != null;
                    }
                    catch (Exception e)
                    {
                        CompatibilityProblems.Add("Harmony patching failed: " + e.Message);
                        // Removes whatever patches the loop applied before the failure, so none
                        // stays installed on its own.
                        _harmony.UnpatchSelf();
                        Enabled = false;
                    }
                }
                Logger.LogInfo($"TABS Bannerlord Maps {Version} loaded. Enabled={Enabled}. Content={(Content == null ? "missing: " + ContentError : Content.Pack.Id + " v" + Content.Pack.Version)}.");
                foreach (string problem in CompatibilityProblems) Logger.LogError("Compatibility: " + problem);
            }
            catch (Exception e)
            {
                Enabled = false;
                CompatibilityProblems.Add(e.Message);
                Logger.LogError(e);
            }
        }

        /// <summary>True when the full mod is installed and will carry these maps itself: checked both by
        /// its BepInEx guid and by the assembly alone, so a renamed plugin folder cannot defeat it.</summary>
        static bool FullModPresent()
        {
            // The guid lookup is wrapped, so a failure there still falls through to the assembly
            // search.
            try { if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MainGuid)) return true; }
            catch (Exception) { }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                // An assembly whose name cannot be read is skipped; the search goes on.
                try { name = assembly.GetName().Name; } catch (Exception) { continue; }
                if (name == "TabsBannerlord.Plugin") return true;
            }
            return false;
        }

        void Start()
        {
            // BepInEx finishes loading every plugin before any Start runs, so the main mod is known here.
            WriteRuntimeAudit();
            if (!FullModPresent()) return;
            Logger.LogInfo("TABS Bannerlord Maps switches off: the full TABS Bannerlord mod is installed.");
            Enabled = false;
            if (_mapsButton != null) Destroy(_mapsButton);
            _mapsButton = null;
            if (_harmony != null) _harmony.UnpatchSelf();
            _harmony = null;
            enabled = false;
        }

        void LoadContent()
        {
            string dir = Path.Combine(PluginDir, "content");
            try
            {
                // The core pack first, then each mod's content on top of it.
                ModRegistry.Discover(msg => Logger.LogInfo(msg));
                // Keyed by bare file name with ordinal comparison, so names that differ only in
                // case are separate entries.
                var files = new Dictionary<string, string>(StringComparer.Ordinal);
                // Directory.GetFiles throws when the content folder is missing. The catch below
                // then leaves Content null and keeps the message for the load line in Awake.
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                    files[Path.GetFileName(file)] = File.ReadAllText(file, System.Text.Encoding.UTF8);
                Content = ContentDatabase.LoadWithMods(files, ModRegistry.Content(),
                    out List<ModLoadResult> modResults);
                ModRegistry.ContentResults(modResults);
                foreach (var result in modResults)
                {
                    if (result.Loaded) Logger.LogInfo("[mods] content of " + result.Id + " loaded.");
                    else Logger.LogError("[mods] content of " + result.Id + " left out: " + result.Error);
                }
                ModRegistry.ReadAssets(msg => Logger.LogWarning(msg));
                // Models a mod provides are looked up before the game's own.
                Core.Campaign.Campaign.BattleSceneAvailable = ModRegistry.HasModel;
                MapPresentation.CampaignMapGeometry.ModelOverride = ModRegistry.Model;
                SiegePresentation.SiegeBattleGeometry.ModelOverride = ModRegistry.Model;
            }
            catch (Exception e)
            {
                Content = null;
                ContentError = e.Message;
                Logger.LogError("Campaign content failed to load from " + dir + ": " + e.Message);
            }
        }

        void RunCompatibilityChecks()
        {
            // Each check adds a "Missing Type.Member" line instead of throwing, and any single
            // line keeps the Harmony patches off. Members listed without argument types are
            // matched by name alone. Members listed with argument types must match that exact
            // overload.
            bml(typeof(BaseGameMode), "DecideWinner");
            bml(typeof(BaseGameMode), "StartGame");
            bml(typeof(BaseGameMode), "UpdateForEnterExitBattle");
            bml(typeof(BaseGameMode), "PlacementStateUpdate");
            bml(typeof(BaseGameMode), "OnWinnerDecided");
            bml(typeof(GameStateManager), "EnterBattleState");
            bml(typeof(PlacementUI), "StartBattle");
            bml(typeof(TimeService), "Pause");
            bml(typeof(TimeService), "SetState", typeof(float), typeof(float), typeof(bool));
            bml(typeof(CameraAbilityPossess), "EnterUnit");
            bml(typeof(CameraAbilityPossess), "ExitUnit");
            bml(typeof(HealthHandler), "TakeDamage", typeof(float), typeof(Vector3), typeof(Landfall.TABS.Unit), typeof(DamageType));
            bml(typeof(HealthHandler), "Die", typeof(Landfall.TABS.Unit));
            bmm(typeof(HealthHandler), "unit");
            bml(typeof(WeaponHandler), "Attack");
            bml(typeof(ConditionalEvent), "CheckConditionsUpdate");
            bml(typeof(ConditionalEvent), "CheckConditions");
            bml(typeof(ProjectileHit), "Hit");
            bml(typeof(UnitAPI), "SetLookDirection");
            bml(typeof(UnitAPI), "SetMovementSpeed");
            bml(typeof(UnitPlacementBrush), "PlaceUnitInternal");
            bml(typeof(UnitPlacementBrush), "RemoveUnitInternal");
            bml(typeof(UnitPlacementBrush), "ShouldUpdate", typeof(bool));
            bml(typeof(UnitPlacementBrush), "Update");
            bmm(typeof(UnitPlacementBrush), "m_shouldUpdate");
            bml(typeof(SandboxPlacementCamera), "AllowMovement", typeof(bool));
            bmm(typeof(SandboxPlacementCamera), "m_AllowMovement");
            bmm(typeof(SandboxPlacementCamera), "m_cameraMovement");
            bmm(typeof(SandboxPlacementCamera), "m_PlacementCameraForce");
            bml(typeof(CameraMovement), "ApplyVelocityRaw", typeof(Vector3));
            bmm(typeof(BaseGameMode), "PlacementUI");
            bml(typeof(BattleBudget), "GetBudget", typeof(Team));
            bml(typeof(BattleBudget), "SetBudget", typeof(Team), typeof(int));
            bml(typeof(UnitBlueprint), "Spawn", typeof(Vector3), typeof(Quaternion), typeof(Team), typeof(float), typeof(UnitPoolInfo?));
            bml(typeof(UnitSpawner), "Spawn");
            bml(typeof(TransferPossession), "Transfer", typeof(GameObject));
            bml(typeof(CopySelf), "DoEffect");
            bml(typeof(MeleeWeaponCopySelf), "DoEffect", typeof(Transform), typeof(Collision));
            bml(typeof(MeleeWeaponCopySelf), "OnSpawnedUnit", typeof(Landfall.TABS.Unit), typeof(GameObject), typeof(Vector3), typeof(bool));
            bml(typeof(TeamHolder), "AddTeamHolder", typeof(GameObject), typeof(Landfall.TABS.Unit), typeof(TeamHolder));
            bml(typeof(TeamHolder), "AddTeamHolder", typeof(GameObject), typeof(GameObject));
            bml(typeof(TeamHolder), "InitializeOnSpawn");
            bml(typeof(TeamHolder), "Release");
            bml(typeof(RangeWeapon), "SetTeamHolder", typeof(GameObject), typeof(Rigidbody));
            bml(typeof(ProjectileHit), "Spawn", typeof(ObjectToSpawn), typeof(HitData));
            bml(typeof(ProjectileHit), "ResetTeam");
            bmm(typeof(ProjectileHit), "teamHolder");
            bmm(typeof(TeamHolder), "rootTeam");
            bmm(typeof(UnitSpawner), "rootUnit");
            bmm(typeof(UnitSpawner), "teamHolder");
            bmm(typeof(CopySelf), "done");
            bmm(typeof(Landfall.TABS.Unit), "spawnedObjects");
            bmm(typeof(RiderHolder), "riders");
            bmm(typeof(TeamHolder), "spawner");
            bml(typeof(TABSSceneManager), "LoadMap");
            bmm(typeof(Landfall.TABS.Unit), "dead");
            bmm(typeof(Landfall.TABS.Unit), "api");
            bmm(typeof(DataHandler), "health");
            bmm(typeof(DataHandler), "allRigs");
            bmm(typeof(DataHandler), "mainRig");
            bmm(typeof(DataHandler), "cantFallForSeconds");
            bml(typeof(UnitAPI), "SetLookDirection", typeof(Vector3), typeof(bool));
            bml(typeof(UnitAPI), "SetMovementSpeed", typeof(float), typeof(bool));
        }

        void FixedUpdate()
        {
            if (!Enabled || !ModeEntered || ActiveBattle == null) return;
            long fixedStarted = BattlePerf.Start();
            // A failure in the battle's physics step goes to the session instead of escaping to
            // Unity. The timing is recorded either way.
            try { ActiveBattle.FixedUpdate(); }
            catch (Exception e) { ActiveBattle.Crash(e); }
            BattlePerf.Stop(BattlePerf.Part.PhysicsStep, fixedStarted);
        }

        void Update()
        {
            if (!Enabled) return;
            ScanMainMenu();
            // Once the unit database has loaded, the catalogue is surveyed against the content, once a run.
            if (!_inventoryDone && TabsAdapter.DatabaseReady) { _inventoryDone = true; ContentInventory.Export(this); }
            if (Sandbox != null)
            {
                try { Sandbox.Update(); }
                catch (Exception e) { Logger.LogError("[sandbox] " + e); Sandbox.Dispose(); }
                if (Sandbox.Finished) { Sandbox = null; }
            }
            if (ModeEntered) KeepInputForCampaign();
            if (ModeEntered && ActiveBattle != null)
            {
                // As in FixedUpdate, a failure in the battle's frame goes to the session.
                try { ActiveBattle.Update(); }
                catch (Exception e) { ActiveBattle.Crash(e); }
                UpdateBattleInput();
                if (Input.GetKeyDown(CfgPerfOverlay.Value)) ShowPerfOverlay = !ShowPerfOverlay;
            }
            FastPhysics.Update(ModeEntered && ActiveBattle != null && CfgFastPhysics.Value);
            if (ModeEntered && Campaign != null)
            {
                // The clock runs only on the campaign map with no battle, and in a test only for a camp test.
                if (ActiveBattle == null && Ui.Screen == UiScreen.Map && (!IsDeveloperSiege || _developerSiegeCampaignTime))
                    Campaign.Advance(Time.unscaledDeltaTime, CfgCampaignPace.Value);
                HandleCampaignEvents();
                MaybeAutosave();
            }
            if (ModeEntered) { RecoverStrandedEncounter(); PlayPendingCutScene(); }
            UpdateMusic();
            try
            {
                // Created lazily. Sound and music failures share one flag, so only the first
                // failure of either is logged.
                if (UiAudio == null)
                    UiAudio = new UiSoundPlayer(this, Path.Combine(PluginDir, "sounds"));
                UiAudio.Update(ModeEntered, CfgUiSoundVolume.Value);
            }
            catch (Exception e) { if (!_musicErrorLogged) { _musicErrorLogged = true; Logger.LogWarning("[sounds] " + e.Message); } }
        }

        /// <summary>Choose and play the piece that fits the current mode: the loading piece while the
        /// battle is loading, and the campaign, town, battle and result pieces otherwise.</summary>
        void UpdateMusic()
        {
            try
            {
                if (_music == null) _music = new MusicPlayer(this, Path.Combine(PluginDir, "music"));
                Core.Audio.MusicScene scene = Core.Audio.MusicScene.Outside;
                bool siege = false, won = false;
                BattleSession battle = ActiveBattle;
                // Outside the mode the scene stays Outside. Inside it, no battle means the map, so
                // the branches below always have a battle.
                if (ModeEntered && battle == null) scene = Core.Audio.MusicScene.CampaignMap;
                else if (ModeEntered && battle.IsTownVisit)
                    scene = battle.Phase == BattlePhase.Loading
                        ? Core.Audio.MusicScene.BattleLoading
                        : Core.Audio.MusicScene.Town;
                else if (ModeEntered)
                {
                    siege = battle.IsSiegeBattle || battle.IsKeepBattle;
                    switch (battle.Phase)
                    {
                        case BattlePhase.Loading: scene = Core.Audio.MusicScene.BattleLoading; break;
                        case BattlePhase.Placing: case BattlePhase.Deploying: case BattlePhase.Fighting:
                            scene = battle.IsTournament ? Core.Audio.MusicScene.Tournament
                                                        : Core.Audio.MusicScene.Battle;
                            break;
                        case BattlePhase.Results:
                            // Win and loss have their own score.
                            scene = battle.Commit != null && battle.Commit.Success
                                ? Core.Audio.MusicScene.Victory : Core.Audio.MusicScene.Defeat;
                            won = battle.Commit?.Report != null && battle.Commit.Report.PlayerWon;
                            break;
                        // Failed, and any other phase not listed, gets the failure piece.
                        default: scene = Core.Audio.MusicScene.BattleFailed; break;
                    }
                }
                // No piece is chosen while the intro plays, so campaign music does not start under
                // it.
                _music.Update(Intro != null ? Core.Audio.MusicCue.None
                              : Core.Audio.MusicCues.Choose(scene, siege, won), ModeEntered, CfgMusicVolume.Value);
                if (UiAudio == null) UiAudio = new UiSoundPlayer(this, Path.Combine(PluginDir, "sounds"));
                UiAudio.Update(ModeEntered, CfgUiSoundVolume.Value, _music.MusicGroup);
            }
            catch (Exception e)
            {
                // Sound is ever optional: a failure is reported once and then left alone.
                if (!_musicErrorLogged) { _musicErrorLogged = true; Logger.LogWarning("[music] " + e); }
            }
        }

        void OnGUI()
        {
            // The intro owns the whole GUI while it plays; the campaign interface is not drawn.
            if (Intro != null) { Intro.OnGUI(); return; }
            if (!ModeEntered) return;
            // While frame capture hides the interface, only the map screen still draws.
            if (FrameCapture.Active && Capture.HideInterface && Ui.Screen != UiScreen.Map) return;
            long overlayStarted = PerfMonitor.Start();
            long uiStarted = BattlePerf.Start();
            // Repaint and layout passes are measured apart as well as together.
            bool measureSplit = Event.current.type == EventType.Repaint;
            Ui.Draw();
            PerfMonitor.Stop(PerfMonitor.Part.Interface, overlayStarted);
            BattlePerf.Stop(BattlePerf.Part.Interface, uiStarted);
            // The same start time is charged twice: once to the interface total and once to
            // repaint or layout.
            BattlePerf.Stop(measureSplit ? BattlePerf.Part.UiRepaint : BattlePerf.Part.UiLayout, uiStarted);
        }

        void OnDestroy()
        {
            // Leave physics exactly as TABS had it, whatever happened last.
            FastPhysics.Update(false);
            try
            {
                // Only the player's own campaign is autosaved on close, never during a battle or a
                // test.
                if (!IsDeveloperSiege && Campaign != null && ActiveBattle == null)
                    SaveCampaign(ActiveSlot, SaveKind.Autosave, "game closed");
            }
            catch (Exception e) { Logger.LogError("[save] autosave on close failed: " + e); }
            try { ActiveBattle?.ReleaseEquipment(); }
            catch (Exception e) { Logger.LogWarning("[battle] equipment cleanup: " + e.Message); }
            try { Intro?.Dispose(); } catch (Exception) { }
            try { _music?.Dispose(); UiAudio?.Dispose(); } catch (Exception e) { Logger.LogWarning("[music] cleanup: " + e.Message); }
            // Input and the main menu are given back before the buttons are destroyed.
            RestoreInput();
            RestoreMainMenu();
            if (_ui != null) _ui.Dispose();
            if (_menuButton != null) Destroy(_menuButton);
            if (_mapsButton != null) Destroy(_mapsButton);
            if (_harmony != null) _harmony.UnpatchSelf();
            Instance = null;
        }

        internal CampaignUi Ui => _ui ?? (_ui = new CampaignUi(this));
        CampaignUi _ui;

        /// <summary>Adds the BANNERLORD and BANNERLORD MAPS buttons to the TABS main menu.</summary>
        void ScanMainMenu()
        {
            // Scans at most once a second of real time, so it keeps running while the game is
            // paused with a time scale of 0.
            if (Time.unscaledTime < _nextMenuScan) return;
            _nextMenuScan = Time.unscaledTime + 1f;
            // Once the button exists, nothing more is done until it is destroyed.
            if (!TABSSceneManager.IsInMainMenuScene() || _mapsButton != null) return;
            // The fixed path is tried first. Failing that, every Button is searched, inactive ones
            // included, and scene.IsValid keeps out prefabs and other objects that are not in a
            // scene.
            GameObject button = GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton")
                ?? Resources.FindObjectsOfTypeAll<Button>()
                    .Where(x => x.gameObject.scene.IsValid() && x.name == "CampaignButton")
                    .Select(x => x.gameObject).FirstOrDefault();
            if (button == null) return;
            Transform parent = button.transform.parent;
            if (_menuButton == null)
            {
                Transform existing = parent.Find("TabsBannerlordButton");
                _menuButton = existing != null ? existing.gameObject
                    : MenuButton(button, "TabsBannerlordButton", "BANNERLORD", button.transform.GetSiblingIndex() + 1, EnterMode);
            }
            if (_mapsButton == null)
            {
                // A button of this name already under the parent is reused instead of being cloned
                // a second time.
                Transform existing = parent.Find("TabsBannerlordMapsButton");
                _mapsButton = existing != null
                    ? existing.gameObject
                    : MenuButton(button, "TabsBannerlordMapsButton", "BANNERLORD MAPS",
                                 (_menuButton ?? button).transform.GetSiblingIndex() + 1, EnterSandboxMaps);
            }
            // TABS caches main-menu button navigation when the menu opens. A freshly installed button
            // must therefore ask the existing controller to rebuild its navigation and layout.
            if (MainMenuButtons.Instance != null)
            {
                var rebuild = typeof(MainMenuButtons).GetMethod("RebuildNavigation",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // The method is private and looked up by name. If it is not found, the call is
                // skipped and only the layout rebuild below happens.
                rebuild?.Invoke(MainMenuButtons.Instance, null);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent as RectTransform);
            Logger.LogInfo("Bannerlord main-menu button installed.");
        }

        static GameObject MenuButton(GameObject original, string name, string text, int index, UnityEngine.Events.UnityAction click)
        {
            GameObject go = Instantiate(original, original.transform.parent);
            go.name = name;
            go.transform.SetSiblingIndex(index);
            Button button = go.GetComponent<Button>();
            // The clone carries the original's persistent click listeners. The event is replaced
            // outright, or pressing the new button would also run the campaign button's action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(click);
            button.interactable = true;
            // Localisation is switched off so LocalizeText does not write the original caption
            // back over the new text.
            foreach (var locale in go.GetComponentsInChildren<LocalizeText>(true)) { locale.Localized = false; locale.LocaleID = text; }
            foreach (TextMeshProUGUI label in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                label.text = text;
            // Activated in case the original was inactive when it was found.
            go.SetActive(true);
            return go;
        }

        /// <summary>Enters the mod's own standalone maps-and-sandbox mode (no campaign, no battles).</summary>
        internal void EnterSandboxMaps()
        {
            ModeEntered = true;
            HideMainMenu();
            Notice = "";
            Ui.OpenSandboxMaps();
        }

        /// <summary>Launch a sandbox from the sandbox screen and hand the rest back to TABS. The campaign
        /// must not be running.</summary>
        internal void LaunchSandbox(SandboxMapOptions options)
        {
            if (Campaign != null || ActiveBattle != null)
            { Notice = "Leave the campaign first."; return; }
            // Only one sandbox runs at a time.
            if (Sandbox != null) { Sandbox.Dispose(); Sandbox = null; }
            // A copy is launched, so later changes on the sandbox screen do not reach the running
            // sandbox.
            var applied = (SandboxMapOptions)options.Clone();
            var launched = SandboxScene.Launch(this, applied, out string launchError);
            if (launched == null) { Notice = launchError; return; }
            Sandbox = launched;
            Notice = "";
            // The map leaves the scene; its preview geometry goes with it.
            _ui?.DisposeSandboxPreview();
            _ui?.SuspendMap();
            // Leaving the mode hands input and the main menu back to TABS, whose own sandbox takes
            // over from here.
            ModeEntered = false;
            RestoreInput();
            RestoreMainMenu();
        }

        internal void EnterMode()
        {
            ModeEntered = true;
            HideMainMenu();
            Ui.OpenStartScreen();
        }

        internal void ExitMode()
        {
            // Refused while a battle runs. During a test, leaving returns to the player's campaign
            // instead of closing the mode.
            if (ActiveBattle != null) return;
            if (IsDeveloperSiege) { ReturnFromDeveloperSiege(); return; }
            if (Campaign != null) SaveCampaign(ActiveSlot, SaveKind.Autosave, "left the campaign");
            _ui?.DisposeSandboxPreview();
            _ui?.SuspendMap();
            ModeEntered = false;
            Campaign = null;
            RestoreInput();
            RestoreMainMenu();
            if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu();
        }

        void HideMainMenu()
        {
            GameObject button = _menuButton ?? _mapsButton;
            // Guarded so a second call cannot store the hidden values (alpha 0, no input) as the
            // ones to restore.
            if (button == null || _hiddenMenu != null) return;
            GameObject parent = button.transform.parent.gameObject;
            // An existing CanvasGroup is reused and its settings are kept, so RestoreMainMenu puts
            // back exactly what was there.
            _hiddenMenu = parent.GetComponent<CanvasGroup>() ?? parent.AddComponent<CanvasGroup>();
            _oldAlpha = _hiddenMenu.alpha; _oldInteractable = _hiddenMenu.interactable; _oldRaycasts = _hiddenMenu.blocksRaycasts;
            _hiddenMenu.alpha = 0; _hiddenMenu.interactable = false; _hiddenMenu.blocksRaycasts = false;
        }

        void RestoreMainMenu()
        {
            if (_hiddenMenu != null) { _hiddenMenu.alpha = _oldAlpha; _hiddenMenu.interactable = _oldInteractable; _hiddenMenu.blocksRaycasts = _oldRaycasts; }
            _hiddenMenu = null;
        }

        void KeepInputForCampaign()
        {
            // During a fight TABS keeps its own input. The options screen uses TABS's own UI and needs a
            // free cursor.
            if (ActiveBattle != null && ActiveBattle.Phase == BattlePhase.Fighting)
            {
                RestoreInput();
                return;
            }
            if (Ui.Screen == UiScreen.GameSettings)
            {
                RestoreInput();
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }
            // The campaign screens render through OnGUI, so TABS's event systems are switched off meanwhile.
            for (int depth = 0; depth < 8 && EventSystem.current != null && EventSystem.current.enabled; depth++)
            {
                EventSystem system = EventSystem.current;
                _suspendedEvents.Add(system);
                system.enabled = false;
                if (EventSystem.current == system) break;
            }
            // Once a second, every enabled event system in the scene is also switched off. This
            // catches ones created after the mode opened, for instance by a scene load.
            if (Time.unscaledTime >= _nextEventScan)
            {
                _nextEventScan = Time.unscaledTime + 1f;
                foreach (EventSystem system in UnityEngine.Object.FindObjectsOfType<EventSystem>())
                    if (system.enabled) { _suspendedEvents.Add(system); system.enabled = false; }
            }
            bool aiming = ActiveBattle != null && ActiveBattle.DeploymentAiming;
            Cursor.lockState = aiming ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !aiming;
            // Coming back from a battle restores the main menu, so it is hidden again as soon as
            // the main-menu scene returns.
            if (TABSSceneManager.IsInMainMenuScene() && _hiddenMenu == null) HideMainMenu();
        }

        void RestoreInput()
        {
            // Reset so the next suspension scans at once instead of waiting up to a second.
            _nextEventScan = 0f;
            // Systems destroyed in the meantime are skipped.
            foreach (EventSystem system in _suspendedEvents) if (system != null) system.enabled = true;
            _suspendedEvents.Clear();
        }
        float _nextEventScan;

        internal string NewCampaignSlot(string stem)
        {
            // Example: a stem that sanitizes to "hero" tries "hero", then "hero-2", "hero-3" and
            // so on until none of the slot's files exists.
            string candidate = SaveSystem.SanitizeSlot(stem);
            int index = 2;
            while (NewCampaignSlotExists(candidate))
                candidate = SaveSystem.SanitizeSlot(stem) + "-" + index++;
            return candidate;
        }

        bool NewCampaignSlotExists(string slot)
        {
            string path = Saves.PathFor(slot);
            // A slot is taken if its save or any of its .bak, .gen or .tmp companions exists as a
            // file or a folder. A new campaign therefore never writes over leftovers.
            return new[] { path, path + ".bak", path + ".gen", path + ".tmp" }.Any(file =>
                File.Exists(file) || Directory.Exists(file));
        }

        internal void StartNewCampaign(NewCampaignOptions options, string slot)
        {
            if (IsDeveloperSiege || ActiveBattle != null)
            { Notice = "Finish the battle and leave the siege test before creating a campaign."; return; }
            var errors = CampaignFactory.ValidateOptions(Content, options);
            if (errors.Count > 0) { Notice = string.Join(" ", errors.ToArray()); return; }
            try
            {
                var campaign = CampaignFactory.Create(Content, options);
                var hero = Content.Units.Get(campaign.State.PlayerHero.UnitId);
                // Checked before anything is written, so a missing archetype leaves no save
                // behind.
                if (!TabsAdapter.DatabaseReady || hero == null || TabsAdapter.Blueprint(hero.TabsUnitId) == null)
                { Notice = "This character's TABS archetype is unavailable. Choose another archetype or wait for the unit database to finish loading."; return; }
                // The game's clothing and abilities are read into the campaign before the creator's looks
                // are applied.
                ImportWardrobe(campaign);
                var applied = campaign.ApplyCreationLooks(options.Looks);
                if (!applied.Ok) Logger.LogWarning("[wardrobe] creator looks not applied: " + applied.Message);
                else if (applied.Message.Length > 0) Logger.LogInfo("[wardrobe] " + applied.Message);
                var invariants = InvariantChecker.Check(campaign);
                if (invariants.Count > 0) { Notice = "This character could not start a valid campaign: " + string.Join(" ", invariants.Take(3).ToArray()); return; }
                // Sanitized and checked again here, because the slot may have been taken since it
                // was chosen. The player starts over instead of overwriting it.
                slot = SaveSystem.SanitizeSlot(slot);
                if (NewCampaignSlotExists(slot))
                { Notice = "That save slot is already in use. Begin again to choose a fresh slot."; return; }
                // The first save must succeed before the campaign becomes the running one.
                WriteResult save = Saves.Save(campaign.State, slot, SaveKind.Manual, "new campaign");
                if (!save.Success) { Notice = save.Error; return; }
                Campaign = campaign; ActiveSlot = slot; Notice = "";
                Ui.OpenMap();
                // The intro plays first; the tutorial is offered after it.
                Intro = IntroPlayer.Play(this, campaign);
                Ui.AskTutorialAfterIntro = true;
            }
            catch (Exception e)
            {
                Logger.LogError("Character creation failed: " + e);
                Notice = "Could not create this character: " + e.Message;
            }
        }

        /// <summary>Read the game's clothing and special abilities into the campaign. Read failures only
        /// go to the log; the campaign still plays.</summary>
        void ImportWardrobe(Core.Campaign.Campaign c)
        {
            _wardrobeCampaign = c;
            try
            {
                var wardrobe = WardrobeCatalogueReader.Read(Content);
                int added = c.ImportWardrobe(wardrobe);
                Logger.LogInfo("[wardrobe] " + wardrobe.Pieces.Count + " TABS clothing pieces (" +
                    added + " new to this campaign); " + wardrobe.UnitPieces.Count +
                    " campaign troops' outfits read.");
            }
            catch (Exception e) { Logger.LogWarning("[wardrobe] could not read the game's clothing: " + e.Message); }
            // Abilities are read the same way.
            try
            {
                var abilities = AbilityCatalogueReader.Read();
                int added = c.ImportAbilities(abilities);
                Logger.LogInfo("[abilities] " + abilities.Count + " TABS special abilities (" + added +
                    " new to this campaign); " + c.ActiveTournaments.Count() + " tournaments announced.");
            }
            catch (Exception e)
            {
                // Without the game's catalogue the tournaments are still announced on their own.
                Logger.LogWarning("[abilities] could not read the game's special abilities: " + e.Message);
                try { c.EnsureTournaments(); }
                catch (Exception e2) { Logger.LogWarning("[tournaments] " + e2.Message); }
            }
        }

        internal bool LoadCampaign(string slot)
        {
            if (IsDeveloperSiege || ActiveBattle != null)
            { Notice = "Finish the battle and leave the siege test before loading a campaign."; return false; }
            // An ironman campaign is saved before it is replaced; if that save fails, nothing is loaded.
            if (Campaign != null && Campaign.IsIronman)
            {
                WriteResult kept = SaveCampaign(ActiveSlot, SaveKind.Autosave, "before loading");
                if (!kept.Success)
                { Notice = "Ironman: this campaign could not be saved, so nothing was loaded. " + kept.Error; return false; }
            }
            LoadResult result = Saves.Load(slot, Content);
            if (!result.Success) { Notice = result.Error; return false; }
            var campaign = new Core.Campaign.Campaign(Content, result.State);
            // An encounter left open by a battle that never finished is put back to the decision
            // before the campaign is paused and shown.
            campaign.RecoverPlayerEncounter("the game closed during the battle");
            campaign.ForcePause("Loaded");
            Campaign = campaign;
            // The slot named in the save header wins over the requested one when present.
            ActiveSlot = result.Header?.Slot ?? slot;
            Notice = string.Join(" ", result.Notices.ToArray());
            // Invariant problems are only logged; the load goes ahead.
            foreach (string problem in InvariantChecker.Check(campaign))
                Logger.LogWarning("Invariant after load: " + problem);
            Ui.OpenMap();
            return true;
        }

        /// <summary>Save the running campaign to the given slot ("campaign" when none is given).
        /// Developer battle tests are never saved.</summary>
        internal WriteResult SaveCampaign(string slot, SaveKind kind, string description)
        {
            if (IsDeveloperSiege)
                return new WriteResult { Error = "Developer battle tests are disposable and cannot be saved." };
            if (Campaign == null) return new WriteResult { Error = "No campaign" };
            // Invariant problems are logged but do not stop the save.
            foreach (string problem in InvariantChecker.Check(Campaign))
                Logger.LogWarning("Invariant before save: " + problem);
            WriteResult result = Saves.Save(Campaign.State,
                string.IsNullOrEmpty(slot) ? "campaign" : slot, kind, description);
            if (!result.Success) { Notice = result.Error; Logger.LogError(result.Error); }
            return result;
        }

        void MaybeAutosave()
        {
            if (IsDeveloperSiege) return;
            var state = Campaign.State;
            // Example: minute 5000 falls on day 3 (5000 / 1440). With LastAutosaveDay 1 and an
            // interval of 0 or 1, the gap of 2 reaches the minimum of 1 and a save is made. With
            // an interval of 3, the save waits until day 4.
            long day = state.Clock.Minute / 1440;
            if (day - state.Player.LastAutosaveDay >= Math.Max(1, state.Settings.AutosaveIntervalDays)
                && !Campaign.IsBattleFrozen)
            {
                // The day is recorded before saving, so a failed save is not retried every frame.
                // A frozen battle postpones the save instead, because the day is then left
                // unrecorded.
                state.Player.LastAutosaveDay = day;
                // Ironman campaigns keep to their one slot; the others rotate through the autosave
                // slots.
                SaveCampaign(Campaign.IsIronman
                    ? ActiveSlot : Saves.NextAutosaveSlot(state.Settings.AutosaveSlots, ActiveSlot),
                    SaveKind.Autosave, "daily autosave");
            }
            // An ironman encounter is saved once, when it is first offered.
            var pending = Campaign.IsIronman ? Campaign.PendingPlayerEncounter : null;
            // Keyed by encounter id, so each encounter is saved once however many frames it stays
            // pending.
            if (pending != null && pending.Id != _ironmanEncounterSaved)
            {
                _ironmanEncounterSaved = pending.Id;
                SaveCampaign(ActiveSlot, SaveKind.Autosave, "encounter");
            }
        }

        internal void SaveAfterBattle()
        {
            if (IsDeveloperSiege) return;
            SaveCampaign(ActiveSlot, SaveKind.PostBattle, "after battle");
        }

        void HandleCampaignEvents()
        {
            foreach (var evt in Campaign.DrainEvents()) Ui.PushNotification(evt);
        }

        internal bool LaunchBattle(BattlePlan plan, IList<int> playerInitial)
        {
            if (plan == null || playerInitial == null) { Notice = "No battle is being prepared."; return false; }
            string reason = Campaign.ValidateInitialSelection(plan, playerInitial);
            if (!string.IsNullOrEmpty(reason)) { Notice = reason; return false; }
            try
            {
                Logger.LogInfo($"[battle] launching: {plan.Manifest.Combatants.Count} combatants, budget {plan.Budget}, opening {playerInitial.Count} of ours, map {plan.Map?.Id ?? "none"}.");
                // The battle is begun before the pre-battle save, so that save already holds the
                // encounter as under way. LoadCampaign recovers such an encounter back to the
                // decision.
                string id = Campaign.BeginBattle();
                if (!IsDeveloperSiege)
                    SaveCampaign(ActiveSlot, SaveKind.PreBattle, "before battle");
                // The main-menu overlay has no place during a battle.
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, id, playerInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[battle] launch failed: " + e);
                // A session that was partly built is closed before it is dropped.
                try { ActiveBattle?.Close(); } catch (Exception e2) { Logger.LogWarning("[battle] failed launch cleanup: " + e2.Message); }
                ActiveBattle = null;
                Campaign.RecoverPlayerEncounter("the battle could not start");
                Notice = "The battle could not start (" + e.Message + "). You are back at the encounter decision. Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>Fight, or watch, the player's next match of the running tournament.</summary>
        internal bool LaunchTournamentMatch()
        {
            if (Campaign == null || ActiveBattle != null || IsDeveloperSiege) return false;
            var player = Campaign.PlayerTournament;
            string reason = player?.Run?.Spectating == true
                ? Campaign.TournamentWatchReason()
                : Campaign.TournamentFightReason();
            if (reason.Length > 0) { Notice = reason; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                var plan = Campaign.PrepareTournamentMatch();
                Logger.LogInfo($"[tournament] launching {plan.Encounter.Id}: " +
                               $"{plan.PlayerSideAllowance} vs {plan.EnemySideAllowance}.");
                string id = Campaign.BeginTournamentMatch(plan);
                // The match is saved like any other battle.
                SaveCampaign(ActiveSlot, SaveKind.PreBattle, "before a tournament match");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, id, plan.SuggestedInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[tournament] launch failed: " + e);
                try { ActiveBattle?.Close(); } catch (Exception e2) { Logger.LogWarning("[tournament] failed launch cleanup: " + e2.Message); }
                ActiveBattle = null;
                // The match is aborted so the tournament does not stay waiting on it.
                Campaign.AbortTournamentMatch("the match could not start");
                Notice = "The match could not start (" + e.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>Walk into the castle or town the player is stopped at, as a battle session of its own.</summary>
        internal bool LaunchTownVisit(TownStart start = TownStart.Gate)
        {
            if (Campaign == null || ActiveBattle != null || IsDeveloperSiege) return false;
            string reason = Campaign.TownVisitReason();
            if (reason.Length > 0) { Notice = reason; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                // A town visit makes no pre-battle save.
                var plan = Campaign.PrepareTownVisit();
                Logger.LogInfo($"[town] walking into {Campaign.State.PlayerParty.CurrentSettlementId} ({start}).");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, plan.Encounter.CurrentAttemptId,
                                                 plan.SuggestedInitial) { TownStartAt = start };
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[town] visit failed to start: " + e);
                try { ActiveBattle?.Close(); } catch (Exception e2) { Logger.LogWarning("[town] failed visit cleanup: " + e2.Message); }
                ActiveBattle = null;
                Notice = "You could not walk in (" + e.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>Start a mission with a late-bound plan builder, run through an ordinary battle session.</summary>
        internal bool LaunchCrimeMission(Func<BattlePlan> prepare)
        {
            if (Campaign == null || ActiveBattle != null || IsDeveloperSiege) return false;
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                // The plan is built inside the try, so a failure to prepare it is reported like a
                // failed launch.
                var plan = prepare();
                Logger.LogInfo("[crime] " + plan.Encounter.Mission + " in " +
                    Campaign.State.PlayerParty.CurrentSettlementId + ".");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, plan.Encounter.CurrentAttemptId,
                                                 plan.SuggestedInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("[crime] the night's work failed to start: " + e);
                try { ActiveBattle?.Close(); } catch (Exception e2) { Logger.LogWarning("[crime] failed start cleanup: " + e2.Message); }
                ActiveBattle = null;
                Notice = "It could not begin (" + e.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>Stage a pending cut scene like a mission, one at a time, once the map screen has
        /// been quiet for a moment; the request keeps waiting until then.</summary>
        void PlayPendingCutScene()
        {
            bool sceneReady = !TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene();
            CutSceneRequest request = Campaign != null && !IsDeveloperSiege
                ? Campaign.PendingCutScene : null;
            // A cut scene may close the windows open on the map screen, unless something the player
            // must answer is waiting.
            bool interrupt = request != null && sceneReady && request.Kind != CutSceneKind.None
                && ActiveBattle == null && Ui.Screen == UiScreen.Map
                && TabsAdapter.DatabaseReady
                && Campaign.State.Player.Activity != PlayerActivity.InEncounter
                && !Campaign.EventPending && !Ui.StoryOpen && !Ui.MeetingOpen
                && !Ui.SuccessionOpen && !Ui.PlayerSexPromptOpen && !Ui.CrimeGateOpen
                && !Ui.HideoutAssaultOpen && Campaign.HideoutChiefPending.Length == 0;
            if (interrupt)
            {
                Ui.CloseWindowsForCutScene();
                // Set 2 seconds back so the 1.5-second wait below has already passed, and the
                // scene can start this frame.
                _mapQuietSince = Time.unscaledTime - 2f;   // nothing on screen any longer holds it
            }
            // True only when all of these hold: there is a real campaign (not a test), the scene
            // is ready, no battle runs, the map is showing with no modal open (or the windows were
            // just closed for the scene), the player is not in an encounter, and the unit database
            // is ready.
            if (!(!(Campaign != null && !IsDeveloperSiege) || !sceneReady
                  || ActiveBattle != null || Ui.Screen != UiScreen.Map
                  || !(!Ui.IsModalOpen || interrupt)
                  || Campaign.State.Player.Activity == PlayerActivity.InEncounter
                  || !TabsAdapter.DatabaseReady))
            {
                // The map must stay quiet for 1.5 seconds of real time in a row before a scene is
                // staged.
                if (_mapQuietSince < 0f) _mapQuietSince = Time.unscaledTime;
                else if (Time.unscaledTime - _mapQuietSince >= 1.5f)
                {
                    request = Campaign.PendingCutScene;
                    if (request != null)
                    {
                        // The request is taken off the queue; one that cannot be staged is only logged.
                        Campaign.DismissCutScene(request);
                        string skip = Campaign.CeremonyReason(request);
                        if (skip.Length > 0)
                            Logger.LogInfo("[cut scene] " + request.Kind + " skipped: " + skip);
                        else
                        {
                            ActiveCutScene = request;
                            _mapQuietSince = -1f;
                            Logger.LogInfo("[cut scene] " + request.Kind + " at " +
                                           request.SettlementId + ".");
                            if (!LaunchCrimeMission(() => Campaign.PrepareCeremonyScene(request)))
                            {
                                // After a failed launch this scene is dropped for good, and the
                                // failure notice from LaunchCrimeMission is cleared.
                                ActiveCutScene = null;
                                Notice = "";
                            }
                        }
                    }
                }
                return;
            }
            // Any break in the quiet restarts the wait.
            _mapQuietSince = -1f;
        }

        /// <summary>Put the player back out in the world when the encounter record and the game disagree:
        /// an encounter the record still holds, with nobody to prepare it and no battle running.</summary>
        void RecoverStrandedEncounter()
        {
            if (Campaign == null || ActiveBattle != null || Ui.Screen != UiScreen.Map) return;
            // Nothing happens unless the record had an encounter to recover.
            if (!Campaign.RecoverPlayerEncounter("the battle could not continue")) return;
            Logger.LogWarning("[battle] recovered an encounter that was left mid-preparation or mid-battle.");
            // A notice already set is kept.
            if (string.IsNullOrEmpty(Notice)) Notice = "The battle did not start. You are back at the encounter decision.";
        }

        internal void ReturnFromBattle()
        {
            if (ActiveBattle == null) return;
            // A test cannot be ended while its scene is still loading or placing.
            if (IsDeveloperSiege && !CanEndDeveloperSiege)
            { Notice = "Wait for the TABS scene to finish loading before ending the " + DeveloperTestLabel.ToLowerInvariant() + "."; return; }
            var finished = ActiveBattle;
            // Read before Close, while the session still holds its failure reason.
            string siegeWarning = IsDeveloperSiege && finished.Phase == BattlePhase.Failed
                ? finished.FailureReason : "";
            string crimeNote = "";
            // A crime mission's outcome is recorded before the session closes, and only when the
            // mission reached the fight or is an execution.
            if (Campaign != null && finished.IsCrimeMission
                && (finished.Phase == BattlePhase.Fighting || finished.IsExecution))
            {
                // The mission's own outcome is recorded before the rest.
                try
                {
                    crimeNote = Campaign.CompleteCrimeMission(finished.Mission, finished.MissionResult()).Message ?? "";
                    Logger.LogInfo("[crime] " + finished.Mission + ": " + crimeNote);
                }
                catch (Exception e) { Logger.LogError("[crime] the mission's outcome could not be recorded: " + e); }
            }
            // If closing fails, the equipment is released and the main menu is loaded directly, so
            // the player is not left inside a half-closed battle scene.
            try { finished.Close(); }
            catch (Exception e)
            {
                Logger.LogError("[battle] returning after a cleanup failure: " + e);
                siegeWarning = "Battle cleanup reported an error. Details: BepInEx\\LogOutput.log";
                try { finished.ReleaseEquipment(); }
                catch (Exception e2) { Logger.LogWarning("[battle] fallback cleanup: " + e2.Message); }
                try
                {
                    if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu();
                }
                catch (Exception e3) { Logger.LogWarning("[battle] return to main menu: " + e3.Message); }
            }
            finally { ActiveBattle = null; ActiveCutScene = null; }
            if (IsDeveloperSiege)
            {
                Notice = string.IsNullOrEmpty(siegeWarning)
                    ? DeveloperTestLabel + " ended. Your campaign is unchanged."
                    : DeveloperTestLabel + " stopped: " + siegeWarning;
                // The notice set here survives, because ReturnFromDeveloperSiege only fills an
                // empty one.
                ReturnFromDeveloperSiege();
                return;
            }
            // A battle that ended without resolving the encounter is autosaved with the encounter
            // still open.
            if (Campaign != null && Campaign.State.Player.Activity == PlayerActivity.InEncounter)
                SaveCampaign(ActiveSlot, SaveKind.Autosave, "battle interrupted");
            Ui.OpenMap();
            if (crimeNote.Length > 0) Ui.Announce(crimeNote);
        }

        void UpdateBattleInput()
        {
            var battle = ActiveBattle;
            // F9 ends a test in any phase where ending is allowed, ahead of the phase-specific
            // keys.
            if (CanEndDeveloperSiege && Input.GetKeyDown(KeyCode.F9))
            { ReturnFromBattle(); return; }
            if (battle.Phase == BattlePhase.Deploying)
            { battle.UpdateDeploymentInput(Ui.DeploymentPointerOverUi(), Ui.Screen == UiScreen.BattleHud); return; }
            if (battle.Phase == BattlePhase.Results || battle.Phase == BattlePhase.Failed)
            { if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Return)) ReturnFromBattle(); return; }
            if (battle.Phase != BattlePhase.Fighting) return;
            if (battle.IsTownVisit)
            {
                // Walking round a town instead: Tab leaves by the gate (reaching a gate on foot does the
                // same by itself), the talk key talks to whoever stands nearest.
                if (battle.LeaveTownRequested || Input.GetKeyDown(KeyCode.Tab)) { Ui.EndConversation(); ReturnFromBattle(); return; }
                if (Ui.ConversationOpen)
                {
                    // A conversation takes the mouse back from the possessed soldier, like a dialogue.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    return;
                }
                if (Input.GetKeyDown(CfgTalk.Value)) battle.BeginTownTalk(Ui);
                return;
            }
            // Tournament matches take no orders.
            if (battle.IsTournament) return;
            // Any battle hotkey marks the HUD as used this frame.
            if (Input.anyKeyDown)
            {
                // Any of the battle hotkeys marks the HUD as used this frame, whether or not its
                // order applies below.
                bool slowMotionKey = Input.GetKeyDown(CfgSlowMotion.Value) || Input.GetKeyDown(CfgRetreatAll.Value) ||
                    Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha2) ||
                    Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Alpha5) ||
                    Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Alpha8) ||
                    Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.F1) || Input.GetKeyDown(KeyCode.F2) ||
                    Input.GetKeyDown(KeyCode.F3) || Input.GetKeyDown(KeyCode.F4) || Input.GetKeyDown(KeyCode.F5) ||
                    Input.GetKeyDown(KeyCode.F6) || Input.GetKeyDown(KeyCode.F7) || Input.GetKeyDown(KeyCode.F8) ||
                    Input.GetKeyDown(KeyCode.F11) || Input.GetKeyDown(KeyCode.Escape);
                if (slowMotionKey)
                    Ui._hudInputFrame = Time.frameCount;
            }
            if (Input.GetKeyDown(CfgSlowMotion.Value)) battle.ToggleSlowMotion();
            if (Input.GetKeyDown(CfgRetreatAll.Value)) battle.RetreatAll();
            if (Input.GetKeyDown(CfgReturnToHero.Value)) battle.ReturnToHero();
            for (int i = 0; i < OrderSystem.Groups.Length; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) battle.Orders.ToggleGroup(OrderSystem.Groups[i]);
            if (Input.GetKeyDown(KeyCode.Alpha0)) battle.Orders.SelectAll();
            // F3 and F11 act at the cursor, so they are ignored while the pointer is over one of
            // the mod's panels.
            bool bannerlordPanelFocused = Ui.BattlePointerOverUi();
            if (Input.GetKeyDown(KeyCode.F1)) battle.CommandOrder(GroupOrder.Hold);
            if (Input.GetKeyDown(KeyCode.F2)) battle.CommandOrder(GroupOrder.Native);
            if (Input.GetKeyDown(KeyCode.F3) && !bannerlordPanelFocused) battle.CommandAtCursor(GroupOrder.Move);
            if (Input.GetKeyDown(KeyCode.F4)) battle.CommandOrder(GroupOrder.Retreat);
            if (Input.GetKeyDown(KeyCode.F5)) battle.CommandOrder(GroupOrder.Charge);
            if (Input.GetKeyDown(KeyCode.F6)) battle.CommandOrder(GroupOrder.Advance);
            if (Input.GetKeyDown(KeyCode.F7)) battle.CommandOrder(GroupOrder.FallBack);
            if (Input.GetKeyDown(KeyCode.F8)) battle.CommandOrder(GroupOrder.Follow);
            if (Input.GetKeyDown(KeyCode.F11) && !bannerlordPanelFocused) battle.CommandAtCursor(GroupOrder.Face);
            battle.UpdateOrderTargeting(bannerlordPanelFocused);
        }

        void WriteRuntimeAudit()
        {
            try
            {
                // Written under the BepInEx config folder as runtime-audit.json. Any failure only
                // produces a warning.
                string dir = Path.Combine(Paths.ConfigPath, "TabsBannerlord");
                Directory.CreateDirectory(dir);
                var json = new TabsBannerlord.Core.Serialization.JsonObject();
                json["plugin"] = Version;
                json["unity"] = Application.unityVersion;
                json["bepinex"] = typeof(BaseUnityPlugin).Assembly.GetName().Version.ToString();
                json["harmony"] = typeof(Harmony).Assembly.GetName().Version.ToString();
                // The game assembly's last-write time, in round-trip ISO 8601 form, shows whether
                // the game files changed between runs.
                json["assemblyCSharpWrite"] = File.GetLastWriteTimeUtc(typeof(Landfall.TABS.Unit).Assembly.Location).ToString("o");
                json["enabled"] = Enabled;
                json["contentPack"] = Content == null ? "missing" : Content.Pack.Id + " v" + Content.Pack.Version + " " + Content.Manifest.Hash;
                var problems = new TabsBannerlord.Core.Serialization.JsonArray();
                foreach (string problem in CompatibilityProblems) problems.Add(problem);
                json["compatibilityProblems"] = problems;
                var plugins = new TabsBannerlord.Core.Serialization.JsonArray();
                foreach (var plugin in Chainloader.PluginInfos)
                    plugins.Add(plugin.Key + " " + plugin.Value.Metadata.Version?.ToString());
                json["otherPlugins"] = plugins;
                File.WriteAllText(Path.Combine(dir, "runtime-audit.json"), json.ToJson(true));
            }
            catch (Exception e) { Logger.LogWarning("Runtime audit failed: " + e.Message); }
        }

        /// <summary>
        /// With no argument types the name alone is matched; otherwise the exact parameter list
        /// must match.
        /// </summary>
        void bml(Type t, string name, params Type[] args)
        {
            MethodInfo m = args.Length == 0 ? AccessTools.Method(t, name) : AccessTools.Method(t, name, args);
            if (m == null) CompatibilityProblems.Add("Missing " + t.Name + "." + name);
        }
        /// <summary>
        /// A member passes if it exists either as a field or as a property.
        /// </summary>
        void bmm(Type t, string name) { if (AccessTools.Field(t, name) == null && AccessTools.Property(t, name) == null) CompatibilityProblems.Add("Missing " + t.Name + "." + name); }
    }
}
