// Stand-in for the host battle game's content database, as the plug-in uses it: factions and their
// unit blueprints, the maps, the unit editor's special abilities and colour palette. The content is a
// small made-up roster built once, on first use, from plain prefabs kept in an inactive holder object.
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DM
{
    public class UnitColorPalette
    {
        public Color[] TeamColors = { new Color(0.8f, 0.15f, 0.1f), new Color(0.1f, 0.3f, 0.85f) };
    }

    /// <summary>The game's content: reached through the static Instance().</summary>
    public class ContentDatabase
    {
        static ContentDatabase _instance;
        readonly List<SpecialAbility> _abilities = new List<SpecialAbility>();
        readonly UnitColorPalette _palette = new UnitColorPalette();

        public static ContentDatabase Instance() => _instance ?? (_instance = new ContentDatabase());
        public LandfallContentDatabase LandfallContentDatabase { get; }

        ContentDatabase()
        {
            var holder = new GameObject("GameDatabase");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            LandfallContentDatabase = new LandfallContentDatabase(holder.transform, _abilities);
        }

        public IEnumerable<SpecialAbility> GetEditorVisibleSpecialAbilities() => _abilities;
        public UnitColorPalette GetUnitEditorColorPalette() => _palette;
    }

    /// <summary>Factions with their units, and the maps.</summary>
    public class LandfallContentDatabase
    {
        readonly List<Faction> _factions = new List<Faction>();
        readonly List<MapAsset> _maps = new List<MapAsset>();
        readonly Transform _holder;
        int _nextId = 1;

        /// <summary>The roster: faction, unit, cost, health, right and left hand, mounted. Entity names are keys
        /// (FACTION_MEDIEVAL, UNIT_MEDIEVAL_PEASANT, ABILITY_DASH); blueprints and factions are named plainly.</summary>
        internal LandfallContentDatabase(Transform holder, List<SpecialAbility> abilities)
        {
            _holder = holder;
            var humanoid = Body("Humanoid", RigType.Humanoid, 1.8f);
            // The clothing the units wear: a few props for each slot.
            var clothes = new (string name, UnitRig.GearType gear)[]
            {
                ("Helmet", UnitRig.GearType.Head), ("Hood", UnitRig.GearType.Head), ("Crown", UnitRig.GearType.Head),
                ("Tunic", UnitRig.GearType.Torso), ("Chainmail", UnitRig.GearType.Torso), ("Robe", UnitRig.GearType.Torso),
                ("Trousers", UnitRig.GearType.Legs), ("Greaves", UnitRig.GearType.Legs), ("Boots", UnitRig.GearType.Feet),
                ("Sandals", UnitRig.GearType.Feet), ("Gloves", UnitRig.GearType.Hands), ("Pauldrons", UnitRig.GearType.Shoulders),
                ("Belt", UnitRig.GearType.Belt), ("Cape", UnitRig.GearType.Back), ("Warpaint", UnitRig.GearType.Face),
            }.ToDictionary(c => c.name, c => Prop(c.name, c.gear));
            var weapons = new Dictionary<string, GameObject>
            {
                ["sword"] = Melee("Sword", 60f, 1.8f), ["spear"] = Melee("Spear", 50f, 3f), ["club"] = Melee("Club", 40f, 1.5f), ["bow"] = Bow(),
            };
            var shield = Prefab("Shield", PrimitiveType.Cube);
            shield.AddComponent<Holdable>(); shield.AddComponent<Armor>();
            weapons["shield"] = shield;
            var horse = Blueprint("UNIT_HORSE", "Horse", Body("Horse", RigType.Horse, 1.6f), 100, 150f, null, null);
            horse.RigType = RigType.Horse;
            var roster = new (string faction, string unit, int cost, float health, string right, string left, bool mounted, string wears)[]
            {
                ("Medieval", "Peasant", 80, 80f, "club", null, false, "Hood Tunic Trousers Sandals"),
                ("Medieval", "Squire", 200, 100f, "sword", "shield", false, "Helmet Chainmail Trousers Boots Belt"),
                ("Medieval", "Archer", 220, 80f, "bow", null, false, "Hood Tunic Trousers Boots Gloves"),
                ("Medieval", "Knight", 900, 200f, "sword", "shield", true, "Helmet Chainmail Greaves Boots Gloves Pauldrons Cape"),
                ("Medieval", "King", 1500, 300f, "sword", null, true, "Crown Robe Greaves Boots Gloves Cape"),
                ("Ancient", "Shield Bearer", 90, 100f, "sword", "shield", false, "Helmet Tunic Sandals"),
                ("Ancient", "Hoplite", 250, 120f, "spear", "shield", false, "Helmet Chainmail Greaves Sandals"),
                ("Ancient", "Archer", 180, 80f, "bow", null, false, "Tunic Sandals Belt"),
                ("Ancient", "Sarissa", 500, 120f, "spear", null, false, "Helmet Chainmail Greaves Sandals Belt"),
                ("Ancient", "Cavalry", 1200, 200f, "spear", "shield", true, "Helmet Chainmail Boots Cape"),
                ("Tribal", "Clubber", 70, 80f, "club", null, false, "Trousers Warpaint"),
                ("Tribal", "Spearthrower", 130, 80f, "bow", null, false, "Tunic Trousers Warpaint"),
                ("Tribal", "Chieftain", 600, 250f, "club", null, false, "Hood Robe Trousers Boots Belt Pauldrons Warpaint"),
            };
            foreach (var faction in roster.GroupBy(r => r.faction))
                Faction(faction.Key, faction.Select(r =>
                {
                    var unit = Blueprint("UNIT_" + Key(r.faction) + "_" + Key(r.unit), r.unit, humanoid, r.cost, r.health,
                        weapons[r.right], r.left == null ? null : weapons[r.left], r.wears.Split(' ').Select(w => clothes[w]).ToArray());
                    if (r.mounted) { unit.Mount = horse; unit.cost -= horse.cost; }
                    return unit;
                }).ToArray());
            foreach (string name in new[] { "Dash", "Heal" })
            {
                var ability = Prefab(name, null).AddComponent<SpecialAbility>();
                ability.Entity = Entity("ABILITY_" + Key(name));
                abilities.Add(ability);
            }
            foreach (string name in new[] { "Simulation", "Plains", "Forest", "Snow", "Desert" })
            {
                var map = ScriptableObject.CreateInstance<MapAsset>();
                map.name = map.MapName = name;
                map.SceneName = "Map_" + name;
                _maps.Add(map);
            }
        }

        static string Key(string name) => name.ToUpperInvariant().Replace(' ', '_');

        public Faction[] GetFactions() => _factions.ToArray();
        /// <summary>Every unit blueprint: the factions' units and the mounts they ride.</summary>
        public UnitBlueprint[] GetUnitBlueprints() => _factions.SelectMany(f => f.Units).SelectMany(u => new[] { u, u.Mount }).Where(u => u != null).Distinct().ToArray();
        public MapAsset[] GetMapAssets() => _maps.ToArray();

        DatabaseEntity Entity(string name) => new DatabaseEntity(name, new DatabaseID(_nextId++));

        GameObject Prefab(string name, PrimitiveType? shape)
        {
            var go = shape.HasValue ? GameObject.CreatePrimitive(shape.Value) : new GameObject();
            go.name = name;
            go.transform.SetParent(_holder, false);
            return go;
        }

        GameObject Body(string name, RigType rig, float height)
        {
            var body = Prefab(name, null);
            var hip = Prefab("Hip", PrimitiveType.Capsule);
            hip.transform.SetParent(body.transform, false);
            hip.transform.localPosition = Vector3.up * height * 0.5f;
            hip.AddComponent<Rigidbody>().isKinematic = true;
            var torso = new GameObject("Torso");
            torso.transform.SetParent(body.transform, false);
            torso.transform.localPosition = Vector3.up * height * 0.75f;
            body.AddComponent<Unit>().RigType = rig;
            return body;
        }

        GameObject Prop(string name, UnitRig.GearType gear)
        {
            var prop = Prefab(name, PrimitiveType.Cube);
            var item = prop.AddComponent<CharacterItem>();
            item.Entity = Entity(name);
            item.GearT = gear;
            return prop;
        }

        GameObject Melee(string name, float damage, float reach)
        {
            var weapon = Prefab(name, PrimitiveType.Cube);
            weapon.AddComponent<Holdable>();
            weapon.AddComponent<Rigidbody>().isKinematic = true;
            weapon.AddComponent<MeleeWeapon>().maxRange = reach;
            var blade = Prefab("Blade", null);
            blade.transform.SetParent(weapon.transform, false);
            blade.AddComponent<CollisionWeapon>().damage = damage;
            return weapon;
        }

        GameObject Bow()
        {
            var arrow = Prefab("Arrow", PrimitiveType.Cube);
            arrow.AddComponent<Rigidbody>();
            arrow.AddComponent<TeamHolder>();
            arrow.AddComponent<MoveTransform>();
            arrow.AddComponent<RaycastTrail>();
            arrow.AddComponent<ProjectileHit>();
            var bow = Prefab("Bow", PrimitiveType.Cube);
            bow.AddComponent<Holdable>();
            var range = bow.AddComponent<RangeWeapon>();
            range.maxRange = 40f; range.internalCooldown = 2f;
            range.objectToSpawn = arrow;
            return bow;
        }

        UnitBlueprint Blueprint(string key, string name, GameObject body, int cost, float health, GameObject right, GameObject left, params GameObject[] props)
        {
            var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.name = name;
            blueprint.Entity = Entity(key);
            blueprint.UnitBase = body;
            blueprint.cost = cost;
            blueprint.health = health;
            blueprint.RightWeapon = right;
            blueprint.LeftWeapon = left;
            if (right != null && right.GetComponent<RangeWeapon>() != null) blueprint.rightProjectile = right.GetComponent<RangeWeapon>().objectToSpawn;
            blueprint.m_props = props;
            blueprint.m_propData = props.Select(p => new PropItemData()).ToArray();
            return blueprint;
        }

        void Faction(string name, params UnitBlueprint[] units)
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = name;
            faction.Entity = Entity("FACTION_" + Key(name));
            faction.Units = units;
            _factions.Add(faction);
        }
    }
}

// Namespaces the plug-in imports whose types it does not otherwise name; each holds one plain type so
// that the imports resolve.
namespace Landfall.TABS.GameMap
{
    /// <summary>The map a scene shows (see TABSSceneManager.CurrentMap).</summary>
    public static class MapInfo
    {
        public static MapAsset Current => TABSSceneManager.CurrentMap;
    }
}

namespace Landfall.TABS.ArtificialIntelligence
{
    /// <summary>How far a unit's AI looks for targets.</summary>
    public static class TargetingSettings
    {
        public static float SearchRadius = 200f;
    }
}

namespace Pathfinding
{
    /// <summary>The navigation graph; the stand-in's units do not path-find, so it holds nothing.</summary>
    public abstract class NavGraph { }
}
