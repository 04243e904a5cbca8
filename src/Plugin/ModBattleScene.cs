using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>A battlefield a mod brings as a prefab: its ground put on the battle's layers, the walkable
    /// surface for navigation, the zone markers it names, and the ground under a point.</summary>
    internal sealed class ModBattleScene
    {
        readonly Transform _root, _unpacked;
        int _colliders, _surfaces;
        public string Report => "mod scene '" + (_unpacked != null ? _unpacked.name : "") + "': " + _colliders + " colliders, " + _surfaces + " walkable surfaces.";

        public ModBattleScene(Transform root, Transform unpacked) { _root = root; _unpacked = unpacked; }

        /// <summary>Puts every collider of the scene on the truth layer (the one units stand on) and the rest on ground.</summary>
        public void Prepare(int groundLayer, int truthLayer)
        {
            foreach (var t in _unpacked.GetComponentsInChildren<Transform>(true))
            {
                bool solid = t.GetComponent<Collider>() != null;
                if (solid) _colliders++;
                int layer = solid ? truthLayer : groundLayer;
                if (layer >= 0) t.gameObject.layer = layer;
            }
        }

        /// <summary>The scene's upward-facing surfaces in world space, grown by margin at the edges of each piece.</summary>
        public Mesh NavMesh(float margin)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            _surfaces = 0;
            foreach (var filter in _unpacked.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null))
            {
                var mesh = filter.sharedMesh;
                var world = mesh.vertices.Select(v => filter.transform.TransformPoint(v)).ToArray();
                var centre = world.Length == 0 ? Vector3.zero : world.Aggregate(Vector3.zero, (a, b) => a + b) / world.Length;
                var tris = mesh.triangles;
                bool any = false;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
                    if (Vector3.Cross(b - a, c - a).normalized.y < 0.6f) continue;
                    foreach (var p in new[] { a, b, c })
                    {
                        var outward = p - centre; outward.y = 0f;
                        vertices.Add(p + (outward.sqrMagnitude > 0.01f ? outward.normalized * margin : Vector3.zero));
                        triangles.Add(vertices.Count - 1);
                    }
                    any = true;
                }
                if (any) _surfaces++;
            }
            return new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        }

        /// <summary>The scene's objects whose names start with prefix (AttackerZone, DefenderZone...), by name.</summary>
        public List<Transform> Markers(string prefix) =>
            _unpacked.GetComponentsInChildren<Transform>(true).Where(t => t != _unpacked && t.name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.name).ToList();

        public Vector3 GroundAt(Vector3 point) => TabsAdapter.Ground(point, out var ground) ? ground : point;

        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
        }
    }
}
