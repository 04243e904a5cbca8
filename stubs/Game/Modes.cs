// Stand-in for the host battle game's scenes and game modes, as the plug-in uses them: the scene
// manager (main menu with its CampaignButton, loading a map), the game mode with its placement and
// battle states, time, budget, curtains, the placement brush and camera, possession, the input
// blocker and cursor manager, and the service locator that picks the next mode.
// Plain behaviour only: units are placed, the battle starts, and a side with no one standing loses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.Budget;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameMode.Systems;
using Landfall.TABS.Services;
using Landfall.TABS.UnitPlacement;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TabsState = Landfall.TABS.GameState.GameState;

namespace Landfall.TABS
{
    /// <summary>A battle map: its shown name and the scene that holds it.</summary>
    public class MapAsset : ScriptableObject
    {
        public string MapName = "";
        public string SceneName = "";
    }

    /// <summary>Scene changes. Boot registers the scenes with the engine; loads finish at the end of the frame.</summary>
    public static class TABSSceneManager
    {
        public const string MainMenuScene = "MainMenu";
        static bool _booted;

        public static bool IsLoading { get; private set; }
        public static MapAsset CurrentMap { get; private set; }

        /// <summary>Called once by the start program: lists the menu and map scenes, builds each scene as it
        /// loads, and asks for the main menu (shown after the first frame).</summary>
        public static void Boot()
        {
            if (_booted) return;
            _booted = true;
            var maps = DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAssets();
            SceneManager.SetBuildScenes(new[] { MainMenuScene }.Concat(maps.Select(m => m.SceneName)).ToArray());
            SceneManager.SceneBuilder = Build;
            SceneManager.sceneLoaded += (scene, mode) => IsLoading = false;
            LoadMainMenu();
        }

        public static bool IsInMainMenuScene() => SceneManager.GetActiveScene().name == MainMenuScene;
        public static bool IsInGameScene() => CurrentMap != null && SceneManager.GetActiveScene().name == CurrentMap.SceneName;

        public static void LoadMainMenu()
        {
            IsLoading = true;
            CurrentMap = null;
            SceneManager.LoadScene(MainMenuScene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadMap(MapAsset map, bool showLoadingScreen)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            IsLoading = true;
            CurrentMap = map;
            SceneManager.LoadScene(map.SceneName);
        }

        static void Build(Scene scene)
        {
            if (scene.name == MainMenuScene) MainMenuButtons.BuildMenu();
            else if (CurrentMap != null && scene.name == CurrentMap.SceneName) BaseGameMode.BuildMap(CurrentMap);
        }
    }

    /// <summary>The main menu's button column; its buttons are found by name under Canvas/TitleSafe/SafeSpace/Main/Group.</summary>
    public class MainMenuButtons : MonoBehaviour
    {
        public static MainMenuButtons Instance { get; private set; }
        public readonly List<Button> Buttons = new List<Button>();

        void Awake() { Instance = this; }
        void Start() { RebuildNavigation(); }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Collects the active buttons of the column in order, for keyboard navigation.</summary>
        void RebuildNavigation()
        {
            Buttons.Clear();
            var group = transform.Find("Group");
            if (group == null) return;
            foreach (Transform child in group)
                if (child.gameObject.activeSelf && child.GetComponent<Button>() is Button b && b != null) Buttons.Add(b);
        }

        internal static void BuildMenu()
        {
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            Transform parent = canvas.transform;
            foreach (string name in new[] { "TitleSafe", "SafeSpace", "Main", "Group" })
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                parent = go.transform;
            }
            AddButton(parent, "CampaignButton", "CAMPAIGN", () => Debug.Log("The campaign is not part of this stand-in."));
            AddButton(parent, "SandboxButton", "SANDBOX", () =>
            {
                CampaignPlayerDataHolder.StartedPlayingSandbox();
                ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();
                TABSSceneManager.LoadMap(DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAssets()[0], true);
            });
            AddButton(parent, "QuitButton", "QUIT", Application.Quit);
            parent.parent.gameObject.AddComponent<MainMenuButtons>();
            SettingsMenu.Build(canvas.transform);
        }

        internal static void AddButton(Transform parent, string name, string caption, UnityEngine.Events.UnityAction click)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<Button>().onClick.AddListener(click);
            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = caption;
            var locale = label.AddComponent<TFBGames.LocalizeText>();
            locale.LocaleID = caption;
        }
    }

    public static class CampaignPlayerDataHolder
    {
        public static bool PlayedSandbox { get; private set; }
        public static void StartedPlayingSandbox() { PlayedSandbox = true; }
    }

    /// <summary>Game-wide services by type, made on first request.</summary>
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
        public static T GetService<T>() where T : class, new()
        {
            if (!Services.TryGetValue(typeof(T), out object service)) Services[typeof(T)] = service = new T();
            return (T)service;
        }
    }

    /// <summary>Static switches the game's screens set to keep input from the battle.</summary>
    public static class UIScreenInputBlocker
    {
        public static bool BlockInput { get; set; }
        public static bool BlockCameraMovement { get; set; }
    }

    /// <summary>Keeps the pointer free in placement and hides it while a unit is possessed.</summary>
    public class CursorManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() { Cursor.visible = CameraAbilityPossess.Current == null || !CameraAbilityPossess.Current.IsPossessing; }
    }

    /// <summary>Moves the camera by a velocity that slows down by itself.</summary>
    public class CameraMovement : MonoBehaviour
    {
        public Vector3 Velocity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyVelocityRaw(Vector3 velocity) { Velocity += velocity; }

        void Update()
        {
            transform.position += Velocity * Time.unscaledDeltaTime;
            Velocity *= Mathf.Clamp01(1f - 5f * Time.unscaledDeltaTime);
        }
    }

    /// <summary>The placement camera: moved with W/A/S/D while movement is allowed; free look leaves it where it is.</summary>
    public class SandboxPlacementCamera : MonoBehaviour
    {
        Vector3 placementDefaultPos, cameraPlacementStartPosition;
        Quaternion m_freelookStartRotation = Quaternion.identity;
        bool m_AllowMovement = true;
        CameraMovement m_cameraMovement;
        float m_PlacementCameraForce = 50f;

        public static bool InFreeLook { get; private set; }
        public bool IsReturning { get; private set; }

        void Awake()
        {
            m_cameraMovement = GetComponent<CameraMovement>();
            placementDefaultPos = cameraPlacementStartPosition = transform.position;
            m_freelookStartRotation = transform.rotation;
        }
        void OnDestroy() { InFreeLook = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AllowMovement(bool allow) { m_AllowMovement = allow; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsInFreeLook() => InFreeLook;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleFreeLook()
        {
            InFreeLook = !InFreeLook;
            if (InFreeLook) { cameraPlacementStartPosition = transform.position; m_freelookStartRotation = transform.rotation; return; }
            transform.position = cameraPlacementStartPosition;
            transform.rotation = m_freelookStartRotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (!m_AllowMovement || InFreeLook || UIScreenInputBlocker.BlockCameraMovement || m_cameraMovement == null) return;
            var move = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), 0f,
                                   (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            if (move != Vector3.zero) m_cameraMovement.ApplyVelocityRaw(transform.rotation * move * m_PlacementCameraForce * Time.unscaledDeltaTime);
        }
    }

    /// <summary>Puts the camera in a unit's head: the possessed unit is the player's.</summary>
    public class CameraAbilityPossess : MonoBehaviour
    {
        internal static CameraAbilityPossess Current;
        public Unit currentUnit;
        public bool IsPossessing => currentUnit != null;

        void Awake() { Current = this; }
        void OnDestroy() { if (Current == this) Current = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterUnit(Unit unit)
        {
            if (unit == null || unit.data == null || unit.data.Dead) return;
            currentUnit = unit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitUnit() { currentUnit = null; }

        void LateUpdate()
        {
            if (currentUnit == null) return;
            if (currentUnit.data != null && currentUnit.data.Dead) { ExitUnit(); return; }
            transform.position = currentUnit.transform.position + Vector3.up * 1.8f;
            transform.rotation = currentUnit.transform.rotation;
        }
    }

    /// <summary>The curtains drawn over the field while a battle is set up.</summary>
    public class CurtainController
    {
        public bool AreCurtainsClosed { get; private set; }
        public void CloseCurtains() { AreCurtainsClosed = true; }
        public void OpenCurtains() { AreCurtainsClosed = false; }
    }

    /// <summary>Which teams have units on the field.</summary>
    public class TeamLayouts
    {
        public bool TeamLayoutHasUnits(Team team) =>
            Object.FindObjectsOfType<Unit>().Any(u => u.Team == team && !u.IsRider && u.data != null && !u.data.Dead);
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState }

    /// <summary>The mode's state: placing units, then the battle.</summary>
    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.PlacementState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterBattleState() { GameState = GameState.BattleState; }
        public void EnterPlacementState() { GameState = GameState.PlacementState; }
    }
}

namespace Landfall.TABS.Services
{
    /// <summary>Game time: a target time scale reached over a transition, and pausing.</summary>
    public class TimeService
    {
        float _scale = 1f, _from = 1f, _started, _duration;
        bool _paused;

        public bool IsPaused() => _paused;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause() { _paused = true; Time.timeScale = 0f; }
        public void UnPause() { _paused = false; Time.timeScale = _scale; _duration = 0f; }

        /// <summary>Sets the time scale; with smoothTransition it moves there over transitionTime real seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(float timeScale, float transitionTime, bool smoothTransition)
        {
            _from = _paused ? _scale : Time.timeScale;
            _scale = timeScale;
            _started = Time.unscaledTime;
            _duration = smoothTransition ? transitionTime : 0f;
            if (!_paused && _duration <= 0f) Time.timeScale = _scale;
        }

        internal void Tick()
        {
            if (_paused || _duration <= 0f) return;
            float t = Mathf.Clamp01((Time.unscaledTime - _started) / _duration);
            Time.timeScale = Mathf.Lerp(_from, _scale, t);
            if (t >= 1f) _duration = 0f;
        }
    }
}

namespace Landfall.TABS.Budget
{
    /// <summary>What each team may still spend on units.</summary>
    public class BattleBudget
    {
        readonly Dictionary<Team, int> _budget = new Dictionary<Team, int> { { Team.Red, 10000 }, { Team.Blue, 10000 } };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetBudget(Team team) => _budget[team];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBudget(Team team, int budget) { _budget[team] = budget; }
    }
}

namespace Landfall.TABS.GameMode.Systems
{
    /// <summary>Which game mode the next map loads with.</summary>
    public class GameModeService
    {
        public Type NextMode { get; private set; } = typeof(SandboxGameMode);
        public void SetGameMode<T>() where T : BaseGameMode { NextMode = typeof(T); }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>The placement screen: the unit picker (a button a unit, faction by faction), the team the brush
    /// places for, and its StartBattle button, which starts the battle.</summary>
    public class PlacementUI : MonoBehaviour
    {
        internal BaseGameMode Mode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartBattle() { if (Mode != null) Mode.StartGame(); }

        internal void Build(UnitPlacementBrush brush)
        {
            foreach (var faction in DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions())
                foreach (var unit in faction.Units)
                    MainMenuButtons.AddButton(transform, "Unit", faction.name + " " + unit.name, () => brush.SelectedBlueprint = unit);
            foreach (var team in new[] { Team.Red, Team.Blue })
                MainMenuButtons.AddButton(transform, "Team", team.ToString().ToUpperInvariant(), () => brush.Team = team);
            MainMenuButtons.AddButton(transform, "StartButton", "START", StartBattle);
        }
    }

    /// <summary>Places the selected blueprint for its team where the pointer hits the ground (left click), and
    /// removes the unit under the pointer (right click), while it is told to update.</summary>
    public class UnitPlacementBrush : MonoBehaviour
    {
        bool m_shouldUpdate = true;
        internal BaseGameMode Mode;
        public UnitBlueprint SelectedBlueprint;
        public Team Team = Team.Red;
        public bool IsRunningPlacementRoutine { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShouldUpdate(bool value) { m_shouldUpdate = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (!m_shouldUpdate || Mode == null || Mode.GameStateManager.GameState != TabsState.PlacementState || UIScreenInputBlocker.BlockInput) return;
            var camera = Camera.main;
            if (camera == null || !(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))) return;
            if (!Physics.Raycast(camera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 2000f)) return;
            var unit = hit.collider.GetComponentInParent<Unit>();
            if (Input.GetMouseButtonDown(1)) { if (unit != null) RemoveUnitInternal(unit); }
            else if (SelectedBlueprint != null && unit == null)
                PlaceUnitInternal(SelectedBlueprint, hit.point, Quaternion.LookRotation(Team == Team.Red ? Vector3.forward : Vector3.back), Team);
        }

        /// <summary>Spawns the blueprint for the team if its budget allows; returns the unit or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit PlaceUnitInternal(UnitBlueprint blueprint, Vector3 position, Quaternion rotation, Team team)
        {
            int cost = blueprint.GetUnitCost(true);
            int budget = Mode.BattleBudget.GetBudget(team);
            if (cost > budget) return null;
            IsRunningPlacementRoutine = true;
            try
            {
                var spawned = blueprint.Spawn(position, rotation, team);
                Mode.BattleBudget.SetBudget(team, budget - cost);
                return spawned[0].GetComponent<Unit>();
            }
            finally { IsRunningPlacementRoutine = false; }
        }

        /// <summary>Removes a placed unit with its riders and gives its cost back to its team.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUnitInternal(Unit unit)
        {
            if (unit == null) return;
            if (unit.unitBlueprint != null) Mode.BattleBudget.SetBudget(unit.Team, Mode.BattleBudget.GetBudget(unit.Team) + unit.unitBlueprint.GetUnitCost(true));
            var riders = unit.GetComponent<RiderHolder>();
            if (riders != null) foreach (var rider in riders.riders) if (rider != null) Destroy(rider);
            Destroy(unit.gameObject);
        }
    }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>A loaded map's game mode: placement first, then the battle, and a winner once a team has no one standing.</summary>
    public class BaseGameMode : MonoBehaviour
    {
        sealed class StateSequencer { public bool IsRunning { get; set; } }

        StateSequencer m_enterPlacementStateSequencer = new StateSequencer();
        public SandboxPlacementCamera PlacementCamera { get; private set; }
        public UnitPlacementBrush Brush { get; private set; }
        public PlacementUI PlacementUI { get; private set; }
        public TimeService TimeService { get; } = new TimeService();
        public Landfall.TABS.GameState.GameStateManager GameStateManager { get; } = new Landfall.TABS.GameState.GameStateManager();
        public TeamLayouts TeamLayouts { get; } = new TeamLayouts();
        public CurtainController CurtainController { get; } = new CurtainController();
        public BattleBudget BattleBudget { get; } = new BattleBudget();
        public Team? Winner { get; private set; }
        public string WinnerText { get; private set; } = "";

        /// <summary>Lays out a map scene: ground, light, the placement camera, the mode with its brush and placement screen.</summary>
        internal static void BuildMap(MapAsset map)
        {
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Ground";
            ground.transform.localScale = new Vector3(40f, 1f, 40f);
            new GameObject("Directional Light").AddComponent<Light>().type = LightType.Directional;
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0f, 25f, -40f);
            cameraObject.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<CameraMovement>();
            var camera = cameraObject.AddComponent<SandboxPlacementCamera>();
            cameraObject.AddComponent<CameraAbilityPossess>();
            var ui = new GameObject("PlacementUI", typeof(RectTransform)).AddComponent<PlacementUI>();
            var modeObject = new GameObject("GameMode");
            var brush = modeObject.AddComponent<UnitPlacementBrush>();
            modeObject.AddComponent<CursorManager>();
            var mode = (BaseGameMode)modeObject.AddComponent(ServiceLocator.GetService<GameModeService>().NextMode);
            mode.PlacementCamera = camera; mode.Brush = brush; mode.PlacementUI = ui;
            brush.Mode = ui.Mode = mode;
            ui.Build(brush);
            // The game's menu, with its way back to the main menu.
            MainMenuButtons.AddButton(new GameObject("EscapeMenu", typeof(RectTransform)).transform, "MainMenuButton", "MAIN MENU", TABSSceneManager.LoadMainMenu);
            mode.m_enterPlacementStateSequencer.IsRunning = true;
            Time.timeScale = 1f;
        }

        void Update()
        {
            TimeService.Tick();
            m_enterPlacementStateSequencer.IsRunning = false;
            if (GameStateManager.GameState == TabsState.PlacementState) PlacementStateUpdate();
            else DecideWinner();
        }

        /// <summary>Keeps the placement camera in charge while placing, unless a unit is possessed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void PlacementStateUpdate()
        {
            if (PlacementCamera != null && CameraAbilityPossess.Current != null && CameraAbilityPossess.Current.IsPossessing)
                PlacementCamera.AllowMovement(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            if (GameStateManager.GameState != TabsState.PlacementState) return;
            GameStateManager.EnterBattleState();
            UpdateForEnterExitBattle();
        }

        /// <summary>Shows the placement screen and brush only while placing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void UpdateForEnterExitBattle()
        {
            bool placing = GameStateManager.GameState == TabsState.PlacementState;
            if (PlacementUI != null) PlacementUI.gameObject.SetActive(placing);
            if (Brush != null) Brush.ShouldUpdate(placing);
        }

        /// <summary>Once one team has no unit standing, the other wins.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void DecideWinner()
        {
            if (Winner.HasValue) return;
            bool red = TeamLayouts.TeamLayoutHasUnits(Team.Red), blue = TeamLayouts.TeamLayoutHasUnits(Team.Blue);
            if (red != blue) OnWinnerDecided(red ? Team.Red : Team.Blue, "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWinnerDecided(Team winner, string text)
        {
            Winner = winner;
            WinnerText = text ?? "";
            Debug.Log("[game] " + winner + " wins. " + WinnerText);
        }

        void EnterFreelook() { if (PlacementCamera != null && !PlacementCamera.IsInFreeLook()) PlacementCamera.ToggleFreeLook(); }
        void ExitFreeLook() { if (PlacementCamera != null && PlacementCamera.IsInFreeLook()) PlacementCamera.ToggleFreeLook(); }
    }

    public class SandboxGameMode : BaseGameMode { }
}

namespace TFBGames
{
    /// <summary>Writes a caption looked up by LocaleID into its label while Localized is on (the stand-in's
    /// table is the identity: the id is the caption).</summary>
    public class LocalizeText : MonoBehaviour
    {
        public bool Localized = true;
        public string LocaleID = "";

        void Start()
        {
            var label = GetComponent<TextMeshProUGUI>();
            if (Localized && label != null && !string.IsNullOrEmpty(LocaleID)) label.text = LocaleID;
        }
    }
}
