using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameMode.Systems;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using TabsState = Landfall.TABS.GameState.GameState;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// A battlefield from the sandbox maps screen, played in TABS's own sandbox: TABS's sandbox map is
    /// loaded, the chosen ground is built over it, and the Sandbox*Patch classes keep placement on it
    /// through Active. Finished once the player has left that map.
    /// </summary>
    internal sealed class SandboxScene : IDisposable
    {
        static readonly Vector3 Origin = new Vector3(0f, 60f, 0f);
        /// <summary>The sandbox the patches work for; null when none runs.</summary>
        internal static SandboxScene Active;

        readonly BannerlordPlugin _plugin;
        readonly SandboxMapOptions _options;
        readonly HashSet<Collider> _ground = new HashSet<Collider>();
        readonly int _launchFrame = Time.frameCount;
        readonly float _deadline = Time.unscaledTime + 90f;
        GameObject _root;
        SiegeBattleGeometry _geometry;
        SiegeEngines _engines;
        SiegeAssault _assault;
        SiegeSceneSettings _settings;
        BattleLighting _lighting;
        BattleHorizon _horizon;
        Bounds _bounds;
        int _sceneHandle;

        internal bool Built { get; private set; }
        internal bool Finished { get; private set; }

        SandboxScene(BannerlordPlugin plugin, SandboxMapOptions options) { _plugin = plugin; _options = options; }

        /// <summary>Asks TABS to load its sandbox map for these options; null, with the reason, when it cannot.</summary>
        internal static SandboxScene Launch(BannerlordPlugin plugin, SandboxMapOptions options, out string error)
        {
            error = !TabsAdapter.DatabaseReady ? "TABS is still loading its units and maps. Try again in a moment."
                : TABSSceneManager.IsLoading ? "TABS is still loading a scene. Try again in a moment." : "";
            if (error.Length > 0) return null;
            // The content's generic stand-in map is TABS's plain sandbox ground; any map will do without it.
            var standIn = plugin.Content?.BattleMaps.FirstOrDefault(m => m.GenericStandIn);
            MapAsset map = TabsAdapter.FindMap(standIn?.TabsMapMatch) ?? TabsAdapter.Maps().FirstOrDefault(m => m != null);
            if (map == null) { error = "No TABS map is installed to build the sandbox on."; return null; }
            try
            {
                CampaignPlayerDataHolder.StartedPlayingSandbox();
                ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();
                TABSSceneManager.LoadMap(map, true);
            }
            catch (Exception e) { error = "TABS could not open its sandbox: " + e.Message; return null; }
            plugin.Log.LogInfo("[sandbox] " + options.Label + " on TABS's " + map.MapName + ".");
            return Active = new SandboxScene(plugin, options);
        }

        internal void Update()
        {
            if (Finished) return;
            if (!Built)
            {
                // A frame passes first, so the checks see the new load rather than the scene it replaces.
                if (Time.frameCount <= _launchFrame) return;
                if (!TABSSceneManager.IsLoading && TABSSceneManager.IsInGameScene() && TabsAdapter.InPlacement && TabsAdapter.Mode.Brush != null)
                    Build();
                else if (Time.unscaledTime > _deadline || !TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene())
                {
                    _plugin.Log.LogWarning("[sandbox] TABS's sandbox map did not open; nothing was built.");
                    Dispose();
                }
                return;
            }
            // Back to the menu (or on to another map): the built ground went with the scene.
            if (_root == null || SceneManager.GetActiveScene().handle != _sceneHandle) { Dispose(); return; }
            _horizon?.Update();
            if (_assault != null && TabsAdapter.Mode?.GameStateManager.GameState == TabsState.BattleState) TickSiege(Time.deltaTime);
        }

        void Build()
        {
            var o = _options;
            var style = o.Timber ? SiegeStyle.Timber : SiegeStyle.Stone;
            _root = new GameObject("Bannerlord sandbox");
            _root.transform.position = Origin;
            int layer = LayerMask.NameToLayer("Ground");
            if (layer >= 0) _root.layer = layer;
            _geometry = new SiegeBattleGeometry();
            var lamps = new List<Vector3>();
            switch (o.Kind)
            {
                case SandboxMapKind.Field:
                    var rng = new System.Random(o.Seed);
                    _geometry.BuildField(_root.transform, null, new FieldBuildOptions
                    {
                        Seed = o.Seed, Ground = o.Ground, Flavor = o.Flavor, Hill = o.Hill, HillSide = rng.Next(2) * 2 - 1,
                        River = o.River, Bridge = o.River, Village = o.Village, Ruins = o.Ruins, Camp = o.Camp, Style = style,
                        Trees = 0.3f + 0.7f * (float)rng.NextDouble(), Rocks = (float)rng.NextDouble(),
                    });
                    lamps.AddRange(_geometry.FieldLampSpots());
                    break;
                case SandboxMapKind.Arena:
                    _geometry.BuildArena(_root.transform, null, new ArenaBuildOptions { Style = style, Snow = o.Snow });
                    break;
                case SandboxMapKind.Town:
                case SandboxMapKind.Castle:
                    _geometry.BuildTown(_root.transform, null, new TownBuildOptions { Castle = o.Kind == SandboxMapKind.Castle, Snow = o.Snow, Style = style, Seed = o.Seed });
                    break;
                default:
                    var siege = new SiegeBuildOptions
                    {
                        LeftBreach = o.LeftBreach, RightBreach = o.RightBreach, LeftTower = o.LeftTower, RightTower = o.RightTower,
                        HasRam = o.Ram, Snow = o.Snow, Style = style,
                    };
                    // The camp's artillery: a catapult, two ballistas and a trebuchet.
                    if (o.Artillery) siege.Artillery = new[] { SiegeEngineKind.Catapult, SiegeEngineKind.Ballista, SiegeEngineKind.Ballista, SiegeEngineKind.Trebuchet }.Select(k => (int)k).ToArray();
                    _geometry.Build(_root.transform, null, siege);
                    lamps.AddRange(BattleSession.SiegeLampSpots());
                    if (o.WorkingSiege) { _engines = new SiegeEngines(_geometry); _assault = new SiegeAssault(o.Ram ? 1 : 0); }
                    break;
            }
            // The town's hidden holding pen is no part of the map: its bounds and placing leave it out.
            _ground.UnionWith(_geometry.GroundColliders.Where(c => c != null && c.name != "pen"));
            // As in the mod's battles: where the Map layer meets the units' layers, the ground goes on it.
            int map = LayerMask.NameToLayer("Map");
            if (map >= 0 && !Physics.GetIgnoreLayerCollision(0, map) && !Physics.GetIgnoreLayerCollision(14, map))
                foreach (var c in _ground) c.gameObject.layer = map;
            Physics.SyncTransforms();
            _bounds = new Bounds(Origin, Vector3.zero);
            foreach (var c in _ground) _bounds.Encapsulate(c.bounds);

            _settings = SiegeSceneSettings.Create(Origin, _root.transform, false);
            // BattleHorizon.Land begins with the five field grounds, in FieldGround's order.
            if (_plugin.CfgFarCountry == null || _plugin.CfgFarCountry.Value)
                _horizon = BattleHorizon.Create(Origin, _root.transform, o.Kind == SandboxMapKind.Field ? (BattleHorizon.Land)(int)o.Ground
                    : o.Snow ? BattleHorizon.Land.ViklandSnowy : BattleHorizon.Land.CalradiaGreenStone, o.Seed);
            float daylight = (float)DayNight.Daylight(o.Hour * 60L);
            _lighting = BattleLighting.Apply(o.Hour, daylight, lamps.Select(p => Origin + p).ToList(), _root.transform, o.Hour + ":00", 0f);
            _geometry.SetNightLights(daylight <= 0.5f, -1);
            // TABS's placement camera starts behind blue's ground in the south, looking north.
            var camera = TabsAdapter.Mode.PlacementCamera;
            if (camera != null)
            {
                camera.transform.position = new Vector3(Origin.x, Origin.y + 45f, _bounds.min.z - 20f);
                camera.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
            }
            _sceneHandle = SceneManager.GetActiveScene().handle;
            Built = true;
            _plugin.Log.LogInfo("[sandbox] built " + o.Label + ": " + _ground.Count + " ground pieces, " + _geometry.TriangleCount + " triangles, "
                + (_lighting?.Report ?? "") + (_assault != null ? "; working siege" : "") + ".");
        }

        /// <summary>The working siege: blue's ram batters the gate open, ladders and towers carry blue up the wall.</summary>
        void TickSiege(float dt)
        {
            var units = Object.FindObjectsOfType<Unit>().Where(u => !u.IsDown() && u.data.mainRig != null).ToList();
            var gate = Origin + new Vector3(0f, 0f, SiegeLayout.WallFront - 2f);
            int Near(Team team, Vector3 at, float radius) => units.Count(u => u.Team == team && (u.Position() - at).sqrMagnitude < radius * radius);
            int crew = _engines.HasRam ? (_engines.RamDocked ? _engines.RamCrew : 0) : Near(Team.Blue, gate, 5f);
            if (_assault.Tick(dt, crew, Near(Team.Red, gate, 5f), true))
            {
                _geometry.SetGateOpen(true);
                Physics.SyncTransforms();
                _plugin.Log.LogInfo("[sandbox] the gate is broken.");
            }
            _engines.Tick(dt, _assault.GateOpen, _assault.RamWorking);
            _engines.FixedTick(dt, _assault.GateOpen);
            // Routes 0-3 are the ladders, 10 and 11 the towers.
            foreach (int r in new[] { 0, 1, 2, 3, 10, 11 }.Where(_engines.RouteOpen))
                foreach (var u in units.Where(u => u.Team == Team.Blue && !_engines.IsClimbing(u.GetInstanceID())
                    && (u.Position() - _engines.RouteFootWorld(r)).sqrMagnitude < 2.6f))
                    if (_engines.ClimbersOn(r) < 3) _engines.TryStartClimb(u.GetInstanceID(), u.data.mainRig, u.data.allRigs.AllRigs, r);
        }

        /// <summary>The first piece of this map's ground, or unit, a ray meets: props, roofs and banners are looked past.</summary>
        internal bool Cast(Ray ray, out RaycastHit hit, float distance)
        {
            foreach (var h in Physics.RaycastAll(ray, distance).OrderBy(h => h.distance))
                if (h.collider != null && (_ground.Contains(h.collider) || h.collider.GetComponentInParent<Unit>() != null)) { hit = h; return true; }
            hit = default;
            return false;
        }

        /// <summary>On this map's ground, blue in the south and red in the north (a siege splits before the gatehouse).</summary>
        internal bool MayPlace(Team team, Vector3 point)
        {
            float split = Origin.z + (_options.Kind == SandboxMapKind.Siege ? SiegeLayout.WallFront - 3f : 0f);
            return (team == Team.Blue ? point.z < split : point.z >= split)
                && Physics.RaycastAll(point + Vector3.up * 2f, Vector3.down, 4f).Any(h => _ground.Contains(h.collider));
        }

        /// <summary>Each side faces the other: blue north, red south.</summary>
        internal Quaternion Facing(Team team) => Quaternion.LookRotation(team == Team.Blue ? Vector3.forward : Vector3.back);

        /// <summary>Keeps a camera over this map: within its bounds and a margin, and above its ground.</summary>
        internal void Hover(Transform camera)
        {
            var p = camera.position;
            var kept = new Vector3(Mathf.Clamp(p.x, _bounds.min.x - 30f, _bounds.max.x + 30f), Mathf.Clamp(p.y, Origin.y + 4f, Origin.y + 300f),
                Mathf.Clamp(p.z, _bounds.min.z - 30f, _bounds.max.z + 30f));
            if (kept != p) camera.position = kept;
        }

        public void Dispose()
        {
            if (Active == this) Active = null;
            if (Finished) return;
            Finished = true;
            _lighting?.Dispose();
            _settings?.Dispose();
            _horizon?.Dispose();
            _geometry?.Dispose();
            if (_root != null) Object.Destroy(_root);
            _lighting = null; _settings = null; _horizon = null; _geometry = null; _root = null;
            _engines = null; _assault = null;
            _ground.Clear();
        }
    }
}
