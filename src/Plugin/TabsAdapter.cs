using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;
using TabsGameState = Landfall.TABS.GameState.GameState;

namespace TabsBannerlord.Plugin
{
    /// <summary>The bridge to the game: its mode and placement state, the unit database, spawning and removing
    /// units, maps, and probes of the ground.</summary>
    internal static class TabsAdapter
    {
        static Dictionary<string, UnitBlueprint> _blueprints;

        public static BaseGameMode Mode => Object.FindObjectOfType<BaseGameMode>();
        public static CameraAbilityPossess Possession => Object.FindObjectOfType<CameraAbilityPossess>();
        public static bool InPlacement { get { var mode = Mode; return mode != null && mode.GameStateManager.GameState == TabsGameState.PlacementState; } }
        public static string GameVersion => typeof(BaseGameMode).Assembly.GetName().Version?.ToString() ?? "";

        public static bool DatabaseReady
        {
            get
            {
                try { return DM.ContentDatabase.Instance()?.LandfallContentDatabase?.GetUnitBlueprints().Length > 0; }
                catch (System.Exception) { return false; }
            }
        }

        /// <summary>The game's blueprints by clean id ("medieval.peasant"), built once the database is there.</summary>
        public static Dictionary<string, UnitBlueprint> Blueprints
        {
            get
            {
                if (_blueprints == null && DatabaseReady)
                {
                    _blueprints = new Dictionary<string, UnitBlueprint>();
                    foreach (var bp in DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprints())
                        if (bp != null && bp.Entity != null) _blueprints[Id(bp.Entity)] = bp;
                }
                return _blueprints ?? new Dictionary<string, UnitBlueprint>();
            }
        }

        public static UnitBlueprint Blueprint(string tabsUnitId) =>
            string.IsNullOrEmpty(tabsUnitId) ? null : Blueprints.TryGetValue(tabsUnitId, out var bp) ? bp : null;

        public static UnitBlueprint CloneBlueprint(UnitBlueprint original) => Object.Instantiate(original);

        /// <summary>An entity's clean id: the key without its kind, lower case, the first part a dot
        /// (UNIT_MEDIEVAL_PEASANT is medieval.peasant).</summary>
        public static string Id(DatabaseEntity entity)
        {
            string name = entity?.Name ?? "";
            int kind = name.IndexOf('_');
            if (kind >= 0) name = name.Substring(kind + 1);
            name = name.ToLowerInvariant();
            int part = name.IndexOf('_');
            return part < 0 ? name : name.Substring(0, part) + "." + name.Substring(part + 1);
        }

        public static IEnumerable<MapAsset> Maps() => DatabaseReady ? DM.ContentDatabase.Instance().LandfallContentDatabase.GetMapAssets() : new MapAsset[0];

        /// <summary>The map whose name is match, else the first whose name contains it.</summary>
        public static MapAsset FindMap(string match)
        {
            if (string.IsNullOrEmpty(match)) return null;
            var maps = Maps().Where(m => m != null).ToList();
            return maps.FirstOrDefault(m => string.Equals(m.MapName, match, System.StringComparison.OrdinalIgnoreCase) || m.name == match)
                ?? maps.FirstOrDefault(m => (m.MapName ?? "").IndexOf(match, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static void ClearField()
        {
            foreach (var unit in Object.FindObjectsOfType<Unit>()) RemoveUnit(unit);
        }

        /// <summary>Puts a unit on the field during placement; a mounted blueprint gives the rider.</summary>
        public static Unit Place(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation) => Spawn(blueprint, team, position, rotation);

        /// <summary>Brings a unit onto the field while the battle runs.</summary>
        public static Unit SpawnInBattle(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation) => Spawn(blueprint, team, position, rotation);

        static Unit Spawn(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation)
        {
            if (blueprint == null) return null;
            var spawned = blueprint.Spawn(position, rotation, team);
            return spawned == null ? null : spawned.Select(o => o == null ? null : o.GetComponent<Unit>()).LastOrDefault(u => u != null);
        }

        /// <summary>Takes a unit off the field with its riders and its mount.</summary>
        public static void RemoveUnit(Unit unit)
        {
            if (unit == null) return;
            var riders = unit.GetComponent<RiderHolder>();
            if (riders != null) foreach (var rider in riders.riders) if (rider != null) Object.Destroy(rider);
            foreach (var holder in Object.FindObjectsOfType<RiderHolder>())
                if (holder != null && holder.riders.Contains(unit.gameObject)) Object.Destroy(holder.gameObject);
            Object.Destroy(unit.gameObject);
        }

        public static bool IsDown(this Unit unit) => unit == null || unit.dead || unit.data == null || unit.data.Dead;

        public static Vector3 Position(this Unit unit)
        {
            if (unit == null) return Vector3.zero;
            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
        }

        /// <summary>How far the blueprint's main weapon reaches.</summary>
        public static float WeaponRange(UnitBlueprint blueprint)
        {
            if (blueprint == null) return 0f;
            float range = 0f;
            foreach (var prefab in new[] { blueprint.RightWeapon, blueprint.LeftWeapon })
            {
                var weapon = prefab == null ? null : prefab.GetComponent<Weapon>();
                if (weapon != null) range = Mathf.Max(range, weapon.maxRange);
            }
            return range;
        }

        /// <summary>The ground under a point, searched from high above it (units are not ground).</summary>
        public static bool Ground(Vector3 point, out Vector3 ground) => Probe(point + Vector3.up * 200f, 400f, out ground);

        /// <summary>The ground at most maxDrop below a point (from a little above it).</summary>
        public static bool GroundBelow(Vector3 point, float maxDrop, out Vector3 ground) => Probe(point + Vector3.up * 0.5f, maxDrop + 0.5f, out ground);

        static bool Probe(Vector3 from, float distance, out Vector3 ground)
        {
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider == null || hit.collider.GetComponentInParent<Unit>() != null) continue;
                ground = hit.point;
                return true;
            }
            ground = from;
            return false;
        }
    }
}
