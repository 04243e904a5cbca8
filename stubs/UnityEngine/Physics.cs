// Stand-in for the Unity engine (UnityEngine physics): colliders with real ray and overlap tests, Rigidbody with plain integration, Physics queries over the colliders that exist, LayerMask, RaycastHit, Collision.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Colliders answer rays in their own space, and the Physics queries gather the live colliders
    /// in the scene that pass the layer mask and the trigger rule. Rigidbody.Step adds velocity and
    /// gravity, casts along its move with those queries, and on a hit snaps to the hit point. It
    /// then sends OnCollisionEnter to the MonoBehaviours of both objects and keeps only the sliding
    /// part of the velocity.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>Layers by number; the names are Unity's built-in ones until the host names more with <see cref="SetLayerName"/>.</summary>
    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        int _mask;
        public int value { get => _mask; set => _mask = value; }
        public static implicit operator int(LayerMask m) => m._mask;
        public static implicit operator LayerMask(int i) => new LayerMask { _mask = i };
        public static void SetLayerName(int layer, string name) => Names[layer] = name ?? "";
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { var l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>World-space box around the collider.</summary>
        public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds);
        internal bool Live => enabled && !_destroyed && gameObject.activeInHierarchy;

        /// <summary>Ray test in the collider's own space (a box by default), the hit given back in world space.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!LocalRaycast(ray, out var d, out var n) || d > maxDistance) return false;
            hit = new RaycastHit { collider = this, distance = d, point = ray.GetPoint(d), normal = n };
            return true;
        }
        internal virtual bool LocalRaycast(Ray ray, out float distance, out Vector3 normal) => BoxRay(ray, LocalBounds, out distance, out normal);

        internal bool BoxRay(Ray ray, Bounds box, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.up;
            var t = transform; var o = t.InverseTransformPoint(ray.origin); var far = t.InverseTransformPoint(ray.origin + ray.direction);
            var local = new Ray(o, far - o);
            if (!box.IntersectRay(local, out var ld) || ld <= 0) return false; // a ray that starts inside does not hit, as in Unity
            var p = local.GetPoint(ld); var world = t.TransformPoint(p);
            distance = Vector3.Distance(ray.origin, world);
            Vector3 rel = p - box.center, e = box.extents; int axis = 0; float best = -1;
            for (int i = 0; i < 3; i++) { var f = e[i] > 1e-6f ? Math.Abs(rel[i]) / e[i] : 0; if (f > best) { best = f; axis = i; } }
            var ln = Vector3.zero; ln[axis] = Math.Sign(rel[axis]) == 0 ? 1 : Math.Sign(rel[axis]);
            normal = t.TransformDirection(ln).normalized;
            return true;
        }

        /// <summary>
        /// Gives the nearest point on the world-aligned bounds, so for a rotated box or any capsule
        /// the point can lie outside the shape, unlike Unity, which uses the collider's real shape.
        /// </summary>
        public virtual Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
        float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }
        internal override bool LocalRaycast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.up;
            var c = transform.TransformPoint(center); float r = WorldRadius;
            var m = ray.origin - c; float b = Vector3.Dot(m, ray.direction), q = Vector3.Dot(m, m) - r * r;
            if (q <= 0 || b > 0) return false;
            var disc = b * b - q; if (disc < 0) return false;
            distance = Math.Max(0, -b - Mathf.Sqrt(disc));
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
        public override Vector3 ClosestPoint(Vector3 p) { var c = transform.TransformPoint(center); var d = p - c; return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius; }
    }

    /// <summary>Tested as its box (radius across, height along <see cref="direction"/>).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2; s[direction] = Math.Max(height, radius * 2); return new Bounds(center, s); } }
    }

    /// <summary>Rays are tested against the mesh's triangles.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Not read here, so a convex mesh is still tested triangle by triangle, unlike Unity,
        /// which tests its convex hull.
        /// </summary>
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override bool LocalRaycast(Ray ray, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue; normal = Vector3.up;
            if (sharedMesh == null || !bounds.IntersectRay(ray, out _)) return false;
            var t = transform; var v = sharedMesh.vertices; var tris = sharedMesh.triangles; bool hit = false;
            var w = new Vector3[v.Length]; for (int i = 0; i < v.Length; i++) w[i] = t.TransformPoint(v[i]);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = w[tris[i]], e1 = w[tris[i + 1]] - a, e2 = w[tris[i + 2]] - a, p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p); if (Math.Abs(det) < 1e-9f) continue;
                var s = ray.origin - a; float u = Vector3.Dot(s, p) / det; if (u < 0 || u > 1) continue;
                var q = Vector3.Cross(s, e1); float vv = Vector3.Dot(ray.direction, q) / det; if (vv < 0 || u + vv > 1) continue;
                float d = Vector3.Dot(e2, q) / det;
                // Triangles are hit from either side, with the normal flipped to face the ray,
                // whereas Unity by default skips back faces unless Physics.queriesHitBackfaces is
                // set.
                if (d >= 0 && d < distance) { distance = d; var n = Vector3.Cross(e1, e2).normalized; normal = Vector3.Dot(n, ray.direction) > 0 ? -n : n; hit = true; }
            }
            return hit;
        }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
    }

    /// <summary>A body moved by its velocity and gravity each fixed step; it stops on the first collider below it.</summary>
    public class Rigidbody : Component
    {
        Vector3 _velocity;
        bool _sleeping;
        public Vector3 angularVelocity;
        public float mass = 1f, drag, sleepThreshold = 0.005f;
        public bool isKinematic, useGravity = true, detectCollisions = true, freezeRotation;
        public Vector3 velocity { get => _velocity; set { _velocity = value; if (value.sqrMagnitude > 0) _sleeping = false; } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool IsSleeping() => _sleeping;
        public void Sleep() { _sleeping = true; _velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            var dt = Time.fixedDeltaTime;
            // Velocity changes at once, so a read right after AddForce already sees it, whereas
            // Unity gathers forces and applies them in the next simulation step.
            velocity += mode switch { ForceMode.Force => force * dt / mass, ForceMode.Impulse => force / mass, ForceMode.Acceleration => force * dt, _ => force };
        }

        internal void Step(float dt)
        {
            if (isKinematic || _sleeping || !gameObject.activeInHierarchy) return;
            if (useGravity) _velocity += Physics.gravity * dt;
            _velocity *= Math.Max(0, 1 - drag * dt);
            var from = transform.position; var move = _velocity * dt; var len = move.magnitude;
            if (len > 1e-6f && detectCollisions)
            {
                var own = GetComponentsInChildren<Collider>(true);
                var hits = Physics.RaycastAll(from - move / len * 0.05f, move / len, len + 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).Where(h => !own.Contains(h.collider) && !Physics.GetIgnoreLayerCollision(gameObject.layer, h.collider.gameObject.layer)).OrderBy(h => h.distance).ToList();
                if (hits.Count > 0)
                {
                    var h = hits[0]; transform.position = h.point;
                    var hitVelocity = _velocity;
                    // OnCollisionEnter goes out on every step whose move hits something, so a body
                    // sliding along a surface gets it again each step, whereas Unity sends it once
                    // when contact begins and OnCollisionStay after that.
                    foreach (var (self, other) in new[] { (gameObject, h.collider), (h.collider.gameObject, own.FirstOrDefault()) })
                        foreach (var mb in self.GetComponents<MonoBehaviour>())
                            Messages.Send(mb, "OnCollisionEnter", new Collision { collider = other, relativeVelocity = hitVelocity, contacts = new[] { new ContactPoint { point = h.point, normal = h.normal } } });
                    // Only the part of the velocity along the surface is kept, and sharedMaterial
                    // bounciness and friction are never read, unlike Unity, which bounces and
                    // slows the body by its material.
                    _velocity = Vector3.ProjectOnPlane(_velocity, h.normal);
                    // Sleeps at once when the sliding speed is under sqrt(sleepThreshold * 100),
                    // about 0.71 for the default 0.005, whereas Unity waits until the body's
                    // energy has stayed low for a while.
                    if (_velocity.sqrMagnitude < sleepThreshold * 100) Sleep();
                    return;
                }
            }
            transform.position = from + move;
            if (angularVelocity.sqrMagnitude > 0 && !freezeRotation) transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1, IgnoreRaycastLayer = 4;
        static readonly bool[,] Ignored = new bool[32, 32];
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool autoSyncTransforms, queriesHitTriggers = true, autoSimulation = true;
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { Ignored[a, b] = ignore; Ignored[b, a] = ignore; }
        public static bool GetIgnoreLayerCollision(int a, int b) => Ignored[a, b];
        /// <summary>Transforms are read directly, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }
        /// <summary>Moves every live Rigidbody by one step; the frame loop calls it after FixedUpdate.</summary>
        public static void Simulate(float step) { if (autoSimulation) foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.Step(step); }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction); var list = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q)) if (c.Raycast(ray, out var h, maxDistance)) list.Add(h);
            return list.ToArray();
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q); var n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n); return n;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        /// <summary>Colliders whose world box meets the oriented box (tested on the box's axes and the world's).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = Renderer.WorldBounds(new GameObjectlessTransform(center, orientation), new Bounds(Vector3.zero, halfExtents * 2));
            var inv = Quaternion.Inverse(orientation);
            return Colliders(layerMask, q).Where(c =>
            {
                var b = c.bounds; if (!b.Intersects(box)) return false;
                // In the query box's frame, the collider's box must meet the query's extents.
                var lb = new Bounds(inv * (b.center - center), Vector3.zero);
                for (int i = 0; i < 8; i++) lb.Encapsulate(inv * (b.center + new Vector3((i & 1) == 0 ? -b.extents.x : b.extents.x, (i & 2) == 0 ? -b.extents.y : b.extents.y, (i & 4) == 0 ? -b.extents.z : b.extents.z) - center));
                return lb.Intersects(new Bounds(Vector3.zero, halfExtents * 2));
            }).ToArray();
        }

        // A pose without an object, to reuse Renderer.WorldBounds.
        sealed class GameObjectlessTransform : Transform
        {
            public GameObjectlessTransform(Vector3 p, Quaternion q) { localPosition = p; localRotation = q; }
        }
    }
}
