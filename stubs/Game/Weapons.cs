// Stand-in for the host battle game's weapons and effects, as the plug-in uses them: held weapons,
// melee and ranged weapons, projectiles and what they spawn, the copy and possession effects and the
// conditional events. Plain data with small bodies: no fight is simulated here.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

// These two live outside any namespace: the plug-in names them with only UnityEngine imported.
/// <summary>The damaging part of a melee weapon.</summary>
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 50f;
    Transform multiplierPoint;
}

/// <summary>Something a weapon can be held by.</summary>
public class Holdable : MonoBehaviour
{
    DataHandler holderData;

    void Dissarm()
    {
        holderData = null;
        transform.SetParent(null, true);
    }
}

namespace Landfall.TABS
{
    /// <summary>The weapons a unit holds; Attack swings or fires each of them once.</summary>
    public class WeaponHandler : MonoBehaviour
    {
        internal readonly List<GameObject> Held = new List<GameObject>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack()
        {
            foreach (var weapon in Held.Where(w => w != null).SelectMany(w => w.GetComponentsInChildren<Weapon>()))
                weapon.Attack();
        }
    }

    public class Weapon : MonoBehaviour
    {
        public float internalCooldown = 1f;
        public float maxRange = 2f;
        internal float LastAttack = float.MinValue;
        internal virtual void Attack() { if (Time.time - LastAttack >= internalCooldown) LastAttack = Time.time; }
    }

    public class MeleeWeapon : Weapon
    {
        Transform forcePoint;
    }

    /// <summary>Fires objectToSpawn, numberOfObjects at a time, for the holder's team.</summary>
    public class RangeWeapon : Weapon
    {
        internal GameObject objectToSpawn;
        public int numberOfObjects = 1;
        public float delayPerSpawn, spawnDelay, spread;

        internal override void Attack()
        {
            if (Time.time - LastAttack < internalCooldown || objectToSpawn == null) return;
            LastAttack = Time.time;
            for (int i = 0; i < numberOfObjects; i++)
            {
                var shot = Object.Instantiate(objectToSpawn, transform.position, transform.rotation);
                shot.SetActive(true);
                SetTeamHolder(shot, shot.GetComponent<Rigidbody>());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTeamHolder(GameObject projectile, Rigidbody body)
        {
            var holder = TeamHolder.AddTeamHolder(projectile, GetComponentInParent<Unit>(), GetComponentInParent<TeamHolder>());
            if (body != null && holder != null) body.velocity = transform.forward * 30f;
        }
    }

    public class Armor : MonoBehaviour { }

    public class MoveTransform : MonoBehaviour
    {
        public Vector3 selfImpulse, velocity;
        void Update() { transform.position += velocity * Time.deltaTime; }
    }

    /// <summary>Where and what a projectile hit.</summary>
    public struct HitData
    {
        public Vector3 point, normal;
        public Collider collider;
    }

    /// <summary>An object spawned where something hits.</summary>
    [System.Serializable]
    public class ObjectToSpawn
    {
        public GameObject objectToSpawn;
        public GameObject Spawn(Vector3 position, Vector3 normal) =>
            objectToSpawn == null ? null : Object.Instantiate(objectToSpawn, position, Quaternion.LookRotation(normal));
    }

    /// <summary>A projectile: it damages the unit it hits and spawns its effects there.</summary>
    public class ProjectileHit : MonoBehaviour
    {
        public float damage = 40f;
        public TeamHolder teamHolder;
        public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];

        void Awake() { teamHolder = GetComponent<TeamHolder>(); }
        void Start() { Destroy(gameObject, 10f); }
        void OnCollisionEnter(Collision collision)
        {
            if (collision != null && collision.collider != null)
                Hit(new HitData { point = transform.position, normal = -transform.forward, collider = collision.collider });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(HitData hit)
        {
            var unit = hit.collider == null ? null : hit.collider.GetComponentInParent<Unit>();
            var shooter = teamHolder != null && teamHolder.spawner != null ? teamHolder.spawner.GetComponentInParent<Unit>() : null;
            if (unit != null && unit.data != null && (teamHolder == null || unit.Team != teamHolder.team))
                unit.data.healthHandler.TakeDamage(damage, transform.forward, shooter, DamageType.Default);
            foreach (var spawn in objectsToSpawn) Spawn(spawn, hit);
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Spawn(ObjectToSpawn objectToSpawn, HitData hit)
        {
            var spawned = objectToSpawn?.Spawn(hit.point, hit.normal == Vector3.zero ? Vector3.up : hit.normal);
            if (spawned != null && teamHolder != null) TeamHolder.AddTeamHolder(spawned, null, teamHolder);
            return spawned;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetTeam() { teamHolder = GetComponent<TeamHolder>(); teamHolder?.InitializeOnSpawn(); }
    }

    public class RaycastTrail : MonoBehaviour
    {
        public LayerMask mask = -1;
    }

    /// <summary>Makes a copy of its unit once (a clone ability).</summary>
    public class CopySelf : MonoBehaviour
    {
        public bool done;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEffect()
        {
            var unit = GetComponentInParent<Unit>();
            if (done || unit == null || unit.unitBlueprint == null) return;
            done = true;
            unit.spawnedObjects.AddRange(unit.unitBlueprint.Spawn(unit.transform.position + unit.transform.right, unit.transform.rotation, unit.Team));
        }
    }

    /// <summary>A melee weapon whose victims come back as units of the wielder's team.</summary>
    public class MeleeWeaponCopySelf : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEffect(Transform hitTransform, Collision collision)
        {
            var victim = hitTransform == null ? null : hitTransform.GetComponentInParent<Unit>();
            var owner = GetComponentInParent<Unit>();
            if (victim == null || owner == null || victim.unitBlueprint == null || victim.data == null || !victim.data.Dead) return;
            foreach (var go in victim.unitBlueprint.Spawn(victim.transform.position, victim.transform.rotation, owner.Team))
                OnSpawnedUnit(go.GetComponent<Unit>(), go, victim.transform.position, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnedUnit(Unit unit, GameObject spawned, Vector3 position, bool copied)
        {
            var owner = GetComponentInParent<Unit>();
            if (owner != null && spawned != null) owner.spawnedObjects.Add(spawned);
        }
    }

    /// <summary>Moves the player's possession to another unit's body.</summary>
    public class TransferPossession : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Transfer(GameObject target)
        {
            var possess = CameraAbilityPossess.Current;
            var unit = target == null ? null : target.GetComponentInParent<Unit>();
            if (possess != null && possess.IsPossessing && unit != null) { possess.ExitUnit(); possess.EnterUnit(unit); }
        }
    }

    /// <summary>An event that fires once its conditions hold (here: its unit being alive).</summary>
    public class ConditionalEvent : MonoBehaviour
    {
        public bool fired;
        void Update() { CheckConditionsUpdate(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckConditionsUpdate() { if (!fired && CheckConditions()) fired = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckConditions()
        {
            var unit = GetComponentInParent<Unit>();
            return unit != null && unit.data != null && !unit.data.Dead;
        }
    }
}
