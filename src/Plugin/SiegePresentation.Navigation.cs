// How the battle AI finds its way on the built grounds: the fortress by its levels (outside, the
// yard, each stretch of wall-walk) joined by the gate, breaches, stairs, raised ladders and
// docked towers; the open grounds by their extent. Also the scene settings a built ground
// needs while it is shown, and the arena's crowd.
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Plugin;
using UnityEngine;
using L = TabsBannerlord.SiegePresentation.SiegeLayout;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Routes battle AI across the fortress as a graph of portals: the gate, breaches, stairs,
    /// ladders and siege towers. Create sets these up in scene-local coordinates, along with solid
    /// rectangles beside the gate and at the flank towers. The Set methods open and close the gate,
    /// ladder and tower portals as the siege goes on. TryWaypoint runs Dijkstra over the ends of
    /// the open portals, grouped by Level, while IsWalkable, SurfaceHeight and
    /// IsFlatDeploymentGround answer single-point queries after subtracting the origin.
    /// ArenaNavigation only keeps an optional mesh and a report. SiegeSceneSettings hides other
    /// scenery and sets fog until Dispose, and ArenaCrowd seats spectators.
    /// </summary>
    internal sealed class SiegeNavigation : IDisposable
    {
        /// <summary>
        /// A runs to B. OneWay allows only that direction, and Climb marks the ladders and towers
        /// that heavy movers skip. Add always sets Open, so the default here is never what decides.
        /// </summary>
        sealed class Portal { public Vector3 A, B; public bool OneWay, Climb, Open = true; }

        /// <summary>
        /// This is the local box outside which nothing is walkable.
        /// </summary>
        const float MinX = -100f, MaxX = 100f, MinZ = -105f, MaxZ = 85f;
        Vector3 _origin;
        SiegeNavLayout _layout;
        Portal _gate;
        /// <summary>
        /// There is one ladder portal per ladder position. Index 0 of the tower array is the left
        /// side and index 1 the right; an entry stays null when that side has no tower.
        /// </summary>
        readonly Portal[] _ladders = new Portal[L.LadderXs.Length], _towers = new Portal[2];
        readonly List<Portal> _portals = new List<Portal>();
        readonly List<SiegeRect> _solid = new List<SiegeRect>();
        public string Report { get; private set; } = "";

        public static SiegeNavigation Create(Vector3 origin, SiegeNavLayout layout)
        {
            var n = new SiegeNavigation { _origin = origin, _layout = layout };
            // The gate passage runs from z -7 to z 7 and starts shut, so nothing routes through it
            // until SetGateOpen(true).
            n._gate = n.Add(new Vector3(0f, 0f, -7f), new Vector3(0f, 0f, 7f), false, false, false);
            foreach (var s in new[] { -1, 1 })
                if (layout.HasBreach(s)) n.Add(new Vector3(s * L.BreachX, 0f, -10f), new Vector3(s * L.BreachX, 0f, 10f), false, false, true);
            // Each stair joins the yard ground at z 21 to the walk at z 2.2. It can be used both
            // ways and is always open.
            foreach (var sx in L.StairXs) n.Add(new Vector3(sx, 0f, 21f), new Vector3(sx, L.WallTop, 2.2f), false, false, true);
            for (int i = 0; i < L.LadderXs.Length; i++)
                n._ladders[i] = n.Add(new Vector3(L.LadderXs[i], 0f, -5.7f), new Vector3(L.LadderXs[i], L.WallTop, -0.5f), true, true, false);
            foreach (var s in new[] { -1, 1 })
                if (layout.HasTower(s)) n._towers[s < 0 ? 0 : 1] = n.Add(new Vector3(L.TowerLaneX(s), 0f, L.TowerDockCenter - 3.2f), new Vector3(L.TowerLaneX(s), L.WallTop, -0.5f), true, true, false);
            foreach (var s in new[] { -1f, 1f })
            {
                // Min and Max keep MinX below MaxX for both signs. For s -1 this gives x -10 to
                // -4, and for s 1 x 4 to 10, with z -6.3 to 4.1: blocks on each side of the gate
                // passage.
                n._solid.Add(new SiegeRect(Math.Min(s * L.GateHalf, s * (L.GateHalf + 6f)), Math.Max(s * L.GateHalf, s * (L.GateHalf + 6f)), L.WallFront - 2.5f, L.WallBack + 1f));
                // Each flank tower is an 8 m square at x ±72.
                n._solid.Add(new SiegeRect(s * L.WallEnd - 4f, s * L.WallEnd + 4f, -4f, 4f));
            }
            // Passages are the gate, any breaches and the four stairs. Climbs are the four ladders
            // and any towers. With no breach or tower the report reads 5 passages and 4 climbs.
            n.Report = "Siege navigation: " + n._portals.Count(p => !p.Climb) + " passages, " + n._portals.Count(p => p.Climb) + " climbs.";
            return n;
        }

        Portal Add(Vector3 a, Vector3 b, bool oneWay, bool climb, bool open)
        {
            var p = new Portal { A = a, B = b, OneWay = oneWay, Climb = climb, Open = open };
            _portals.Add(p);
            return p;
        }

        public static IEnumerable<SiegeRect> EngineLanes(SiegeNavLayout layout)
        {
            // The ram's lane is 5 m wide on the gate axis, from z -70 to the wall face. Each tower
            // lane is 6 m wide and starts 3 m behind the tower's starting centre.
            yield return new SiegeRect(-2.5f, 2.5f, -70f, L.WallFront);
            foreach (var s in new[] { -1, 1 })
                if (layout.HasTower(s)) yield return new SiegeRect(L.TowerLaneX(s) - 3f, L.TowerLaneX(s) + 3f, L.TowerStartCenter - 3f, L.WallFront);
        }

        /// <summary>
        /// An index outside the ladder array is ignored.
        /// </summary>
        public void SetLadderRaised(int index, bool raised) { if (index >= 0 && index < _ladders.Length) _ladders[index].Open = raised; }
        /// <summary>
        /// Only the sign of side matters. A side without a tower does nothing.
        /// </summary>
        public void SetTowerDocked(int side, bool docked) { var t = _towers[side < 0 ? 0 : 1]; if (t != null) t.Open = docked; }
        public void SetGateOpen(bool open) => _gate.Open = open;

        bool OnWallBand(float x, float z) => Math.Abs(x) <= L.WallEnd && z >= L.WallFront && z <= L.WallBack && !L.OnGate(x)
            && !L.InBreach(x, _layout.LeftBreach, _layout.RightBreach);

        float LocalSurface(Vector3 l)
        {
            // On the wall, within 10 m of the gate's centre the surface is 12 m, not the walk's 8.
            // Within 1.5 m of a stair's x and behind the wall, the height falls along the stair;
            // for example, z 11.55 gives half of 8, which is 4.
            if (OnWallBand(l.x, l.z)) return Math.Abs(l.x) < L.GateHalf + 6f ? 12f : L.WallTop;
            foreach (var sx in L.StairXs) if (Math.Abs(l.x - sx) <= 1.5f && l.z > L.WallBack && l.z < 20f) return L.StairHeight(l.z);
            return 0f;
        }

        public float SurfaceHeight(Vector3 world) => _origin.y + LocalSurface(world - _origin);

        public bool IsWalkable(Vector3 world, float radius)
        {
            var l = world - _origin;
            // The point must keep its full radius inside the local box.
            if (l.x < MinX + radius || l.x > MaxX - radius || l.z < MinZ + radius || l.z > MaxZ - radius) return false;
            // The radius used to grow the solids is capped at 2 m, while the box margin above uses
            // the full radius.
            float r = Math.Min(radius, 2f);
            if (_solid.Any(s => s.Expanded(r).Contains(l.x, l.z))) return false;
            // The shut gate's leaf stands in the passage.
            return _gate.Open || !(L.OnGate(l.x) && l.z > L.WallFront - r && l.z < L.WallBack + r);
        }

        public bool IsFlatDeploymentGround(Vector3 world, float radius)
        {
            if (!IsWalkable(world, radius)) return false;
            var l = world - _origin;
            // Ground is refused from one radius in front of the wall face to one radius past the
            // stairs' end at z 20. With radius 3, only z below -6.8 or above 23 can pass.
            if (l.z > L.WallFront - radius && l.z < 20f + radius) return false;
            // The centre and the four points one radius away along x and z must all have surface
            // height 0.
            return new[] { Vector3.zero, Vector3.left, Vector3.right, Vector3.forward, Vector3.back }.All(d => LocalSurface(l + d * radius) == 0f);
        }

        /// <summary>Which level a local point stands on: 0 outside, 1 the yard, 10+ a stretch of wall-walk.</summary>
        int Level(Vector3 l)
        {
            // A point counts as on the walk only when it is above 4 m and within the wall's
            // footprint plus 1 m in depth. Otherwise the z sign decides outside (0) or yard (1).
            if (l.y > 4f && Math.Abs(l.x) <= L.WallEnd && l.z >= L.WallFront - 1f && l.z <= L.WallBack + 1f)
            {
                // The gate splits the walk at x 0, giving 10 on the left and 14 on the right. Each
                // open breach adds 1 to every point past it. With only the left breach open, x -50
                // gives 10, x -30 gives 11 and x 30 gives 15.
                int stretch = 10 + (l.x > 0f ? 4 : 0);
                if (_layout.LeftBreach && l.x > -L.BreachX) stretch++;
                if (_layout.RightBreach && l.x > L.BreachX) stretch++;
                return stretch;
            }
            return l.z < 0f ? 0 : 1;
        }

        /// <summary>The next point to head for on the way from one point to another; false when no way is open.</summary>
        public bool TryWaypoint(Vector3 from, Vector3 goal, bool heavy, out Vector3 waypoint)
        {
            waypoint = goal;
            Vector3 a = from - _origin, b = goal - _origin;
            // On the same level the goal is returned directly, with no obstacle check.
            if (Level(a) == Level(b)) return true;
            // Dijkstra over the portal ends, each joined to the others on its own level.
            var nodes = new List<(Vector3 p, int level)> { (a, Level(a)), (b, Level(b)) };
            var links = new List<(int, int, float)>();
            foreach (var p in _portals)
            {
                // Closed portals are left out, and so are climbs for heavy movers.
                if (!p.Open || heavy && p.Climb) continue;
                int i = nodes.Count;
                nodes.Add((p.A, Level(p.A))); nodes.Add((p.B, Level(p.B)));
                float len = (p.B - p.A).magnitude;
                links.Add((i, i + 1, len));
                if (!p.OneWay) links.Add((i + 1, i, len));
            }
            var dist = Enumerable.Repeat(float.MaxValue, nodes.Count).ToArray();
            var prev = Enumerable.Repeat(-1, nodes.Count).ToArray();
            var done = new bool[nodes.Count];
            dist[0] = 0f;
            // This is a plain selection-based Dijkstra. It stops when the goal is the nearest
            // unfinished node or when nothing reachable is left.
            for (int step = 0; step < nodes.Count; step++)
            {
                int u = -1;
                for (int i = 0; i < nodes.Count; i++) if (!done[i] && dist[i] < float.MaxValue && (u < 0 || dist[i] < dist[u])) u = i;
                if (u < 0 || u == 1) break;
                done[u] = true;
                void Relax(int v, float cost) { if (dist[u] + cost < dist[v]) { dist[v] = dist[u] + cost; prev[v] = u; } }
                for (int v = 0; v < nodes.Count; v++)
                    if (v != u && nodes[v].level == nodes[u].level) Relax(v, (nodes[v].p - nodes[u].p).magnitude);
                foreach (var (x, y, c) in links) if (x == u) Relax(y, c);
            }
            // If the goal was never reached there is no way. The method returns false and the
            // waypoint stays the goal.
            if (prev[1] < 0) return false;
            var path = new List<int>();
            // The walk back stops before node 0, so path[0] is the first point after the start.
            for (int k = 1; k > 0; k = prev[k]) path.Add(k);
            path.Reverse();
            // A portal's near end already reached gives way to its far end.
            int next = path[0];
            // The distance is measured in x–z only. Standing within 1.5 m of a portal's foot
            // counts as having reached it, so the mover heads for the far end, such as the top of
            // a ladder.
            if (path.Count > 1 && new Vector2(nodes[next].p.x - a.x, nodes[next].p.z - a.z).magnitude < 1.5f) next = path[1];
            waypoint = _origin + nodes[next].p;
            return true;
        }

        public void Dispose() => _portals.Clear();
    }

    /// <summary>An open ground's navigation: the area it spans, or a walkable mesh sampled from the scene.</summary>
    internal sealed class ArenaNavigation : IDisposable
    {
        Mesh _mesh;
        public Vector3 Origin { get; private set; }
        public string Report { get; private set; } = "";

        public static ArenaNavigation Create(Vector3 origin, Func<float, Mesh> navMesh, string name)
        {
            var n = new ArenaNavigation { Origin = origin };
            // The navMesh callback is called with 1. If it throws, only the message is kept in the
            // report and the mesh stays null.
            try { n._mesh = navMesh?.Invoke(1f); }
            catch (Exception e) { n.Report = name + " navigation failed: " + e.Message; return n; }
            // The triangle count is the index count divided by 3.
            n.Report = n._mesh == null ? name + " navigation: none." : name + " navigation: " + n._mesh.triangles.Length / 3 + " triangles.";
            return n;
        }

        /// <summary>
        /// This overload has no mesh; it only records the size of the area.
        /// </summary>
        public static ArenaNavigation Create(Vector3 origin, float halfX, float halfZ) =>
            new ArenaNavigation { Origin = origin, Report = "Navigation over " + (halfX * 2f).ToString("0") + " × " + (halfZ * 2f).ToString("0") + " m." };

        public void Dispose() { if (_mesh != null) UnityEngine.Object.Destroy(_mesh); _mesh = null; }
    }

    /// <summary>
    /// What a built ground needs while it is shown: the host's other scenery put away, fog that
    /// hides the ground's edge, and both given back on Dispose.
    /// </summary>
    internal sealed class SiegeSceneSettings : IDisposable
    {
        readonly List<GameObject> _hidden = new List<GameObject>();
        public readonly List<string> HiddenElsewhere = new List<string>();
        bool _fog;
        Color _fogColour;
        float _fogStart, _fogEnd;

        public static SiegeSceneSettings Create(Vector3 origin, Transform root, bool scaled)
        {
            // The fog settings are saved before anything changes so that Dispose can restore them.
            var s = new SiegeSceneSettings { _fog = RenderSettings.fog, _fogColour = RenderSettings.fogColor, _fogStart = RenderSettings.fogStartDistance, _fogEnd = RenderSettings.fogEndDistance };
            // The built ground's own root is left out of hiding.
            var ours = root != null ? root.root : null;
            // Scenery is whatever draws and runs nothing: roots with renderers and no behaviours.
            foreach (var top in UnityEngine.Object.FindObjectsOfType<Renderer>().Select(r => r.transform.root).Distinct().ToList())
            {
                // Inactive roots are skipped, so they are not reactivated on Dispose. Any root
                // with a behaviour under it stays visible.
                if (top == ours || !top.gameObject.activeSelf || top.GetComponentsInChildren<Behaviour>().Length > 0) continue;
                top.gameObject.SetActive(false);
                s._hidden.Add(top.gameObject);
                s.HiddenElsewhere.Add(top.name);
            }
            RenderSettings.fog = true;
            RenderSettings.fogColor = new Color(0.7f, 0.75f, 0.8f);
            // A scaled ground gets closer fog: 80–220 m instead of 120–320 m.
            RenderSettings.fogStartDistance = scaled ? 80f : 120f;
            RenderSettings.fogEndDistance = scaled ? 220f : 320f;
            return s;
        }

        public void Dispose()
        {
            // Objects destroyed while hidden compare equal to null in Unity and are skipped.
            foreach (var g in _hidden) if (g != null) g.SetActive(true);
            _hidden.Clear();
            RenderSettings.fog = _fog; RenderSettings.fogColor = _fogColour;
            RenderSettings.fogStartDistance = _fogStart; RenderSettings.fogEndDistance = _fogEnd;
        }
    }

    /// <summary>The arena's spectators: plain figures on the stands, more in a richer town.</summary>
    internal static class ArenaCrowd
    {
        public static void Create(GameObject root, SiegeBattleGeometry geometry, Core.Campaign.Campaign campaign, Settlement town, HashSet<string> heroIds, Action<string> log)
        {
            if (root == null || geometry == null || geometry.Root == null) return;
            // The share of seats filled is prosperity over 8000, clamped to 0.25–0.9. With no town
            // it uses 3000, giving 0.375; a prosperity of 4000 gives 0.5.
            double share = Math.Max(0.25, Math.Min(0.9, (town?.Prosperity ?? 3000) / 8000.0));
            // The seed comes from the town id, so the same id gives the same seating within a run.
            // With no id the seed is 5.
            var rng = new System.Random(town?.Id?.GetHashCode() ?? 5);
            var crowd = new GameObject("arena crowd");
            crowd.transform.SetParent(geometry.Root.transform, false);
            var cloth = new[] { new Color(0.55f, 0.2f, 0.15f), new Color(0.2f, 0.3f, 0.5f), new Color(0.5f, 0.45f, 0.3f), new Color(0.3f, 0.4f, 0.25f) }
                .Select(c => new Material(Shader.Find("Standard")) { color = c }).ToArray();
            int count = 0;
            foreach (var seat in geometry.ArenaSeats)
            {
                // Each seat is filled with a probability of roughly the share.
                if (rng.NextDouble() > share) continue;
                var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                go.name = "spectator";
                // The collider is removed so spectators never block anything. Unity carries out
                // the removal at the end of the frame.
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(crowd.transform, false);
                // The capsule primitive is 2 m tall. Scaled to 0.8 it is 1.6 m tall, so lifting
                // its centre by 0.8 puts its base on the seat.
                go.transform.localPosition = seat + new Vector3(0f, 0.8f, 0f);
                go.transform.localScale = new Vector3(0.5f, 0.8f, 0.5f);
                go.GetComponent<Renderer>().sharedMaterial = cloth[rng.Next(cloth.Length)];
                count++;
            }
            // Heroes the campaign can't find, or whose names are empty, are dropped from the log
            // line.
            var names = (heroIds ?? new HashSet<string>()).Select(id => campaign?.State.Heroes.Get(id)?.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
            log?.Invoke("[arena] " + count + " spectators in " + (town?.Name ?? "the arena") + (names.Count > 0 ? ", come to see " + string.Join(", ", names) : "") + ".");
        }
    }
}
