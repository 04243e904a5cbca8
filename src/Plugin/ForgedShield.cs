using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Forged shields take repeated hard blows seriously: a component accumulates the damage of enemy weapons that
    // strike it, and failure drops the shield, hides its visuals and throws a few splinters.
    internal sealed class ForgedShield : MonoBehaviour
    {
        /// <summary>
        /// Resolved once by reflection. Each may be null if the member is absent, and every use
        /// checks for that.
        /// </summary>
        private static readonly MethodInfo Dissarm = AccessTools.Method(typeof(Holdable), "Dissarm");
        private static readonly FieldInfo HolderData = AccessTools.Field(typeof(Holdable), "holderData");
        public bool Broken;
        public float HitPoints = 1000f;
        public float MaxHitPoints = 1000f;
        public string Label = "";
        /// <summary>
        /// Last blow time per weapon instance, so one weapon deals at most one blow every 0.25 s.
        /// </summary>
        private readonly Dictionary<int, float> _lastBlow = new Dictionary<int, float>();

        private static object Holder(Component part)
        {
            var holdable = part == null ? null : part.GetComponentInParent<Holdable>();
            // Any reflection failure yields null, which turns off the same-holder check below.
            try { return holdable == null || HolderData == null ? null : HolderData.GetValue(holdable); }
            catch { return null; }
        }

        // Damage that does not arrive through a weapon collision: applies it to the forged shield the collider
        // belongs to, if any.
        public static void Hit(Collider collider, float damage)
        {
            if (collider == null || damage <= 0f) return;
            var shield = collider.GetComponentInParent<ForgedShield>();
            if (shield != null) shield.TakeDamage(damage);
        }

        public void TakeDamage(float amount)
        {
            // Ignoring hits once broken means Break runs only once.
            if (Broken || amount <= 0f) return;
            HitPoints -= amount;
            if (HitPoints <= 0f) Break();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (Broken || collision == null || collision.collider == null) return;
            var weapon = collision.collider.GetComponentInParent<CollisionWeapon>();
            // Weapons parented under the shield itself never damage it.
            if (weapon == null || weapon.transform.IsChildOf(transform)) return;

            object shieldOwner = Holder(this);
            // Both holders must be non-null and equal, so a shield is spared only by its own
            // holder's weapons.
            if (shieldOwner != null && shieldOwner == Holder(weapon)) return;

            int id = weapon.GetInstanceID();
            if (_lastBlow.TryGetValue(id, out float previous) && Time.time - previous < .25f) return;
            _lastBlow[id] = Time.time;

            // Relative speed is divided by 8 and clamped to 0.1–1.5. For example, a 4 m/s blow
            // from a 200-damage weapon deals 100. At 20 m/s the factor caps at 1.5, for 300.
            float speed = Mathf.Clamp(collision.relativeVelocity.magnitude / 8f, .1f, 1.5f);
            TakeDamage(weapon.damage * speed);
        }

        private void Break()
        {
            // Set first so any further collisions during the break are ignored.
            Broken = true;
            HitPoints = 0f;
            try
            {
                var holdable = GetComponent<Holdable>();
                if (holdable != null && Dissarm != null) Dissarm.Invoke(holdable, null);
            }
            catch (Exception e)
            {
                BannerlordPlugin.Instance?.Log.LogWarning("[smithy] could not drop a broken shield: " + e.Message);
            }

            Material material = null;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                // The first visible material is kept before the renderers are hidden, so the
                // splinters match the shield.
                if (material == null && renderer.enabled && renderer.sharedMaterial != null) material = renderer.sharedMaterial;
                renderer.enabled = false;
            }
            // With its colliders off, the broken shield stops taking or blocking hits.
            foreach (Collider collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
            Splinters(material);
            BannerlordPlugin.Instance?.Log.LogInfo("[smithy] " + (Label.Length > 0 ? Label : "a forged shield") + " splintered.");
        }

        private void Splinters(Material material)
        {
            Vector3 centre = transform.position;
            for (int i = 0; i < 7; i++)
            {
                var shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var ownCollider = shard.GetComponent<Collider>();
                // The primitive's own collider is removed, so splinters cannot block or strike
                // anything.
                if (ownCollider != null) UnityEngine.Object.Destroy(ownCollider);
                shard.name = "Shield splinter";
                shard.transform.position = centre + UnityEngine.Random.insideUnitSphere * .25f;
                shard.transform.rotation = UnityEngine.Random.rotation;
                shard.transform.localScale = new Vector3(
                    UnityEngine.Random.Range(.04f, .12f), UnityEngine.Random.Range(.2f, .45f), .025f);
                var renderer = shard.GetComponent<Renderer>();
                if (renderer != null && material != null) renderer.sharedMaterial = material;
                var body = shard.AddComponent<Rigidbody>();
                body.mass = .2f;
                body.velocity = UnityEngine.Random.insideUnitSphere * 4f + Vector3.up * 3f;
                body.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
                // Each splinter removes itself after 1.4 s.
                UnityEngine.Object.Destroy(shard, 1.4f);
            }
        }
    }
}
