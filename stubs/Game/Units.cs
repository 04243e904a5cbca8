// Stand-in for the host battle game's units, as the plug-in uses them: unit blueprints that spawn
// units (with mounts and riders) for a team, the unit and its data, health (TakeDamage, Die), the
// unit's AI handle, team holders and spawners, props and the database entities that name things.
// Written from the plug-in's calls; it keeps no game rules beyond health reaching zero.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }
    public enum DamageType { Default, Slice, Blunt }
    public enum RigType { Humanoid, Horse, Other }

    public static class UnitRig
    {
        public enum GearType { Head, Torso, Legs, Back, Face, Hair, Shoulders, Hands, Feet, Belt }
    }

    /// <summary>A stable id in the game's database.</summary>
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_ID;
        public DatabaseID(int id) { m_ID = id; }
        public static DatabaseID DefaultUnassignedID => new DatabaseID(-1);
        public bool IsValid => m_ID >= 0;
        public bool Equals(DatabaseID other) => other.m_ID == m_ID;
        public override bool Equals(object obj) => obj is DatabaseID d && Equals(d);
        public override int GetHashCode() => m_ID;
        public override string ToString() => m_ID.ToString();
    }

    /// <summary>What the database knows of a thing: its name and id.</summary>
    public class DatabaseEntity
    {
        public DatabaseEntity(string name, DatabaseID id) { Name = name; GUID = id; }
        public string Name { get; set; }
        public DatabaseID GUID { get; }
    }

    /// <summary>How a prop sits on a unit and how it is dyed.</summary>
    [Serializable]
    public class PropItemData
    {
        public Vector3 m_positionOffset;
        public Vector3 m_scale = Vector3.one;
        public bool m_equip = true;
        public int[] m_colors = new int[0];
        public bool[] m_isTeamColor = new bool[0];
    }

    /// <summary>A pooled spawn's bookkeeping; the stand-in keeps no pool.</summary>
    public struct UnitPoolInfo
    {
        public int poolIndex;
    }

    /// <summary>A unit type: its body prefab, weapons, props and numbers. Spawn makes a live unit of it.</summary>
    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity;
        public RigType RigType;
        public GameObject UnitBase;
        public UnitBlueprint Mount;
        public UnitBlueprint[] UnitRiders = new UnitBlueprint[0];
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];
        public GameObject RightWeapon, LeftWeapon;
        public PropItemData RightWeaponData = new PropItemData(), LeftWeaponData = new PropItemData();
        public GameObject rightProjectile, leftProjectile;
        public bool holdinigWithTwoHands, scaleWeapons;
        public float weaponSeparation;
        public float health = 100f, sizeMultiplier = 1f, massMultiplier = 1f;
        public bool forceNoRandomSize;
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public bool Head = true, Hip = true, Torso = true, ArmLeft = true, ElbowLeft = true, ArmRight = true, ElbowRight = true,
            LegLeft = true, KneeLeft = true, LegRight = true, KneeRight = true, WristLeft = true, WristRight = true, FootLeft = true, FootRight = true;
        public int cost = 100;
        DatabaseID m_rightWeaponDatabaseId = DatabaseID.DefaultUnassignedID, m_leftWeaponDatabaseId = DatabaseID.DefaultUnassignedID;
        object vocalRef, vocalPathData;

        public int GetUnitCost(bool includeRiders = true) =>
            cost + (Mount != null ? Mount.GetUnitCost(false) : 0) + (includeRiders ? UnitRiders.Where(r => r != null).Sum(r => r.GetUnitCost(false)) : 0);

        /// <summary>Spawns the unit for a team. A blueprint with a Mount spawns the mount carrying this unit as
        /// its rider; UnitRiders ride this unit. Returns the unit's object first, then its riders'.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float size = 1f, UnitPoolInfo? poolInfo = null)
        {
            if (Mount != null)
            {
                var mount = Mount.SpawnBody(position, rotation, team, size);
                var rider = SpawnBody(position + Vector3.up * 1.5f, rotation, team, size);
                Carry(mount, rider);
                return new[] { mount.gameObject, rider.gameObject };
            }
            var main = SpawnBody(position, rotation, team, size);
            var all = new List<GameObject> { main.gameObject };
            foreach (var riderPrint in UnitRiders.Where(r => r != null))
            {
                var rider = riderPrint.SpawnBody(position + Vector3.up * 1.5f, rotation, team, size);
                Carry(main, rider);
                all.Add(rider.gameObject);
            }
            return all.ToArray();
        }

        static void Carry(Unit mount, Unit rider)
        {
            rider.IsRider = true;
            (mount.GetComponent<RiderHolder>() ?? mount.gameObject.AddComponent<RiderHolder>()).riders.Add(rider.gameObject);
        }

        Unit SpawnBody(Vector3 position, Quaternion rotation, Team team, float size)
        {
            if (UnitBase == null) throw new InvalidOperationException("The blueprint " + name + " has no unit base.");
            var go = Object.Instantiate(UnitBase, position, rotation);
            go.name = name;
            go.SetActive(true);
            float scale = size * sizeMultiplier;
            go.transform.localScale = Vector3.one * scale;
            var unit = go.GetComponent<Unit>() ?? go.AddComponent<Unit>();
            unit.Setup(this, team);
            foreach (var child in objectsToSpawnAsChildren.Where(c => c != null))
                Object.Instantiate(child, go.transform).SetActive(true);
            Hold(unit, RightWeapon, true);
            Hold(unit, LeftWeapon, false);
            for (int i = 0; i < m_props.Length; i++)
            {
                var data = i < m_propData.Length ? m_propData[i] : null;
                if (m_props[i] == null || data != null && !data.m_equip) continue;
                var prop = Object.Instantiate(m_props[i], go.transform);
                prop.SetActive(true);
                if (data != null) { prop.transform.localPosition += data.m_positionOffset; prop.transform.localScale = data.m_scale; }
            }
            return unit;
        }

        static void Hold(Unit unit, GameObject weapon, bool right)
        {
            if (weapon == null) return;
            var copy = Object.Instantiate(weapon, unit.transform);
            copy.SetActive(true);
            copy.transform.localPosition = new Vector3(right ? 0.4f : -0.4f, 1.2f, 0.3f);
            foreach (var team in copy.GetComponentsInChildren<TeamHolder>(true)) { team.team = unit.Team; team.spawner = unit.gameObject; }
            unit.WeaponHandler.Held.Add(copy);
        }
    }

    /// <summary>A live unit: its team, blueprint, data and AI handle.</summary>
    public class Unit : MonoBehaviour
    {
        public Team Team;
        public UnitBlueprint unitBlueprint;
        public RigType RigType;
        public DataHandler data;
        public UnitAPI api;
        public bool IsRider;
        public bool dead;
        public float m_AttackDistance = 2f;
        public List<GameObject> spawnedObjects = new List<GameObject>();
        internal WeaponHandler WeaponHandler => GetComponent<WeaponHandler>() ?? gameObject.AddComponent<WeaponHandler>();

        internal void Setup(UnitBlueprint blueprint, Team team)
        {
            unitBlueprint = blueprint; Team = team; RigType = blueprint.RigType;
            data = GetComponent<DataHandler>() ?? gameObject.AddComponent<DataHandler>();
            api = GetComponent<UnitAPI>() ?? gameObject.AddComponent<UnitAPI>();
            data.Setup(this, blueprint.health);
            api.unit = this;
            foreach (var holder in GetComponentsInChildren<TeamHolder>(true)) { holder.team = team; holder.spawner = gameObject; }
            if (blueprint.RightWeapon != null && blueprint.RightWeapon.GetComponent<RangeWeapon>() != null) m_AttackDistance = 40f;
        }
    }

    public class RigidbodyHolder
    {
        public Rigidbody[] AllRigs = new Rigidbody[0];
    }

    /// <summary>A unit's body data: health, rigidbodies and the target it is after.</summary>
    public class DataHandler : MonoBehaviour
    {
        public Unit unit;
        public float health, maxHealth;
        public bool Dead;
        public HealthHandler healthHandler;
        public Rigidbody mainRig;
        public Transform torso;
        public RigidbodyHolder allRigs = new RigidbodyHolder();
        public float cantFallForSeconds;
        public Rigidbody targetMainRig;

        internal void Setup(Unit owner, float hp)
        {
            unit = owner; health = maxHealth = hp;
            healthHandler = GetComponent<HealthHandler>() ?? gameObject.AddComponent<HealthHandler>();
            healthHandler.unit = owner;
            var rigs = GetComponentsInChildren<Rigidbody>(true);
            if (rigs.Length == 0) rigs = new[] { gameObject.AddComponent<Rigidbody>() };
            allRigs.AllRigs = rigs;
            mainRig = rigs[0];
            torso = transform.Find("Torso") ?? mainRig.transform;
        }

        void Update() { if (cantFallForSeconds > 0f) cantFallForSeconds = Mathf.Max(0f, cantFallForSeconds - Time.deltaTime); }
    }

    /// <summary>Takes damage off the unit's health; at zero the unit dies.</summary>
    public class HealthHandler : MonoBehaviour
    {
        public Unit unit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
        {
            var data = unit != null ? unit.data : null;
            if (data == null || data.Dead || damage <= 0f) return;
            data.health -= damage;
            if (data.mainRig != null && direction != Vector3.zero) data.mainRig.AddForce(direction.normalized * damage * 0.05f, ForceMode.VelocityChange);
            if (data.health <= 0f) Die(damager);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager = null)
        {
            var data = unit != null ? unit.data : null;
            if (data == null || data.Dead) return;
            data.health = 0f;
            data.Dead = true;
            unit.dead = true;
            if (unit.api != null) unit.api.enabled = false;
            var riders = GetComponent<RiderHolder>();
            if (riders != null) foreach (var rider in riders.riders.Where(r => r != null)) { var u = rider.GetComponent<Unit>(); if (u != null) u.IsRider = false; }
            riders?.riders.Clear();
        }
    }

    /// <summary>The units riding this one (a mount's riders).</summary>
    public class RiderHolder : MonoBehaviour
    {
        public List<GameObject> riders = new List<GameObject>();
    }

    public class Wings : MonoBehaviour
    {
        public LayerMask mask;
        public bool useWings = true;
    }

    /// <summary>Who fired or spawned an object, and for which team.</summary>
    public class TeamHolder : MonoBehaviour
    {
        public Team team;
        public Team rootTeam;
        public GameObject spawner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TeamHolder AddTeamHolder(GameObject target, Unit unit, TeamHolder source)
        {
            var holder = target.GetComponent<TeamHolder>() ?? target.AddComponent<TeamHolder>();
            holder.team = holder.rootTeam = unit != null ? unit.Team : source != null ? source.team : holder.team;
            holder.spawner = unit != null ? unit.gameObject : source != null ? source.spawner : null;
            return holder;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TeamHolder AddTeamHolder(GameObject target, GameObject source)
        {
            var from = source == null ? null : source.GetComponentInParent<TeamHolder>();
            return AddTeamHolder(target, source == null ? null : source.GetComponentInParent<Unit>(), from);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeOnSpawn()
        {
            var unit = spawner == null ? null : spawner.GetComponentInParent<Unit>();
            if (unit != null) team = rootTeam = unit.Team;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release() { spawner = null; }
    }

    /// <summary>Spawns a blueprint's units for the team of whoever owns it (a summon).</summary>
    public class UnitSpawner : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public Unit rootUnit;
        public TeamHolder teamHolder;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn()
        {
            if (unitBlueprint == null) return new GameObject[0];
            if (teamHolder == null) teamHolder = GetComponentInParent<TeamHolder>();
            Team team = rootUnit != null ? rootUnit.Team : teamHolder != null ? teamHolder.team : Team.Red;
            var spawned = unitBlueprint.Spawn(transform.position, transform.rotation, team);
            if (rootUnit != null) rootUnit.spawnedObjects.AddRange(spawned);
            return spawned;
        }
    }

    /// <summary>A prop a unit can wear, with its gear slot and placement.</summary>
    public class CharacterItem : MonoBehaviour
    {
        public DatabaseEntity Entity;
        public UnitRig.GearType GearT;
        public PropItemData PropData = new PropItemData();
    }

    /// <summary>A playable side and its units.</summary>
    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity;
        public bool IsCustom, IsModFaction, IsSecret;
        public bool m_displayFaction = true;
        public UnitBlueprint[] Units = new UnitBlueprint[0];
    }
}

namespace Landfall.TABS.UnitEditor
{
    public class SpecialAbility : CharacterItem
    {
        public string DisplayName => name;
    }
}

namespace Landfall.TABS.AI
{
    /// <summary>The AI's handle on a unit: range, possession and the look and speed it is steered with.</summary>
    public class UnitAPI : MonoBehaviour
    {
        public Unit unit;
        public Vector3 LookDirection = Vector3.forward;
        public float MovementSpeed = 1f;
        public bool IsRangedUnit => unit != null && unit.m_AttackDistance > 10f;
        public bool IsPossessed => CameraAbilityPossess.Current != null && CameraAbilityPossess.Current.currentUnit == unit && unit != null;
        public float GetAttackRange() => unit != null ? unit.m_AttackDistance : 0f;
        public float GetPrefferedRange() => GetAttackRange() * 0.8f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 direction, bool force = false)
        {
            if (direction.sqrMagnitude > 1e-6f) LookDirection = direction.normalized;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed, bool force = false) { MovementSpeed = speed; }
    }
}

namespace Landfall.TABS.AI.Components
{
    /// <summary>What a unit's AI knows of its target.</summary>
    public struct TargetData
    {
        public float DistanceToTarget;
        public int TargetInAttackRange;
        public int TargetInPreferredRange;
    }
}
