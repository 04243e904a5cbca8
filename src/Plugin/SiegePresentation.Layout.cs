// The siege, town and arena grounds' shared types and fixed layout. Coordinates are local to
// the scene's origin: the wall runs along x at z -3.8..3.1 with its walk at y 8, attackers come
// from -z, the gate is at x 0 and the breaches at x ±42.
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Plugin;
using UnityEngine;

namespace TabsBannerlord.MapPresentation
{
    internal partial class CampaignMapGeometry
    {
        /// <summary>A named model from a loaded mod, used instead of the built-in shape.</summary>
        internal static Func<string, GameObject> ModelOverride;
    }
}

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Holds the option sets for building siege, field, arena and town grounds, a ground-plane
    /// rectangle, and the siege wall's fixed layout in scene-local coordinates. SiegeLayout's
    /// constants place the gate, breaches, ladders, stairs and engines, and CrenelCentres derives
    /// the archer spots from which breaches are open and which tower lanes are taken; its list
    /// feeds ArcherWaitingXs. TownWalkGrid samples a 2 m grid once in its constructor, keeping
    /// cells inside the town circle and clear of blocked rectangles. Route then runs A* over those
    /// cells and drops every cell the straight-line test can skip, using the same Open test as
    /// Clear and LineClear.
    /// </summary>
    internal enum SiegeStyle { Stone, Timber, StoneCastle = Stone, Calradic = Stone, Osrc = Stone, TimberFort = Timber, Palisade = Timber, Vanilla = Timber }
    internal enum SiegeMat { Stone, Timber, Counterweight, Ground, Cloth, Roof }
    internal enum LadderState { Lying, Rising, Raised, Falling }
    internal enum TownPostKind { Guard, Merchant, Worker, Priest, Bard, Drill, Noble, Companion, Throne, Prisoner, GaolGuard, KeepGuard, Steward, Gaoler }

    internal sealed class SiegeBuildOptions
    {
        public bool LeftBreach, RightBreach, LeftTower, RightTower, HasRam, Snow;
        public int[] Artillery = new int[4];
        public SiegeStyle Style;
        public Color BannerColor = new Color(0.6f, 0.1f, 0.1f);
    }

    internal sealed class FieldBuildOptions
    {
        public int Seed;
        public FieldGround Ground;
        public FieldFlavor Flavor;
        public float Relief, Trees, Rocks;
        public bool River, Bridge, Ford, Road, Coast, Village, Camp, Ruins, Hill;
        public int HillSide, CoastSide;
        public SiegeStyle Style;
        public Color BannerColor = new Color(0.6f, 0.1f, 0.1f);
    }

    internal sealed class ArenaBuildOptions
    {
        public SiegeStyle Style;
        public bool Snow;
        public Color BannerColor = new Color(0.6f, 0.1f, 0.1f);
    }

    internal sealed class TownBuildOptions
    {
        public bool Castle, Snow;
        public SiegeStyle Style;
        public int Seed;
        public Color BannerColor = new Color(0.6f, 0.1f, 0.1f);
    }

    /// <summary>
    /// A rectangle on the x–z plane. Contains counts points on the edges as inside, and Expanded(d)
    /// moves every side out by d, so a 2 × 2 rectangle expanded by 0.6 becomes 3.2 × 3.2.
    /// </summary>
    internal struct SiegeRect
    {
        public float MinX, MaxX, MinZ, MaxZ;
        public SiegeRect(float minX, float maxX, float minZ, float maxZ) { MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ; }
        public float CenterX => (MinX + MaxX) * 0.5f;
        public float CenterZ => (MinZ + MaxZ) * 0.5f;
        public bool Contains(float x, float z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
        public SiegeRect Expanded(float d) => new SiegeRect(MinX - d, MaxX + d, MinZ - d, MaxZ + d);
    }

    internal sealed class TownPost { public TownPostKind Kind; public Vector3 Position, Facing; }
    internal sealed class TownSpot { public Vector3 Position, Facing; public bool Square; }
    internal sealed class TownAlley { public Vector3 Position, Facing; }

    /// <summary>Where siege works and their crews stand.</summary>
    internal static class SiegeLayout
    {
        /// <summary>
        /// The wall is 6.9 m deep (z -3.8 to 3.1) and spans x -72 to 72. The gate gap is x -4 to 4,
        /// and each breach is 12 m wide, centred at ±42 (x 36 to 48).
        /// </summary>
        public const float WallTop = 8f, WallFront = -3.8f, WallBack = 3.1f, WallEnd = 72f, BreachX = 42f, BreachHalf = 6f, GateHalf = 4f;
        public static readonly float[] LadderXs = { -30f, -22f, 22f, 30f };
        public static readonly float[] StairXs = { -62f, -18f, 18f, 62f };
        public static readonly float[] DrumXs = { -52f, -12f, 12f, 52f };
        public static readonly Vector3[] ArtilleryPositions = { new Vector3(-40f, 0f, -60f), new Vector3(-16f, 0f, -66f), new Vector3(16f, 0f, -66f), new Vector3(40f, 0f, -60f) };
        public static readonly Vector3[] RamCrewSlots = { new Vector3(-1.3f, 0f, -1.5f), new Vector3(1.3f, 0f, -1.5f), new Vector3(-1.3f, 0f, 0.5f), new Vector3(1.3f, 0f, 0.5f), new Vector3(0f, 0f, -3.2f) };
        public static readonly Vector3[] TowerCrewSlots = { new Vector3(-1.2f, 0f, -3.3f), new Vector3(1.2f, 0f, -3.3f), new Vector3(0f, 0f, -3.6f), new Vector3(-2.2f, 0f, -3.1f), new Vector3(2.2f, 0f, -3.1f) };
        /// <summary>
        /// These are z values in each tower lane: a tower starts centred at z -46 and docks centred
        /// at z -6.4, 2.6 m in front of the wall face.
        /// </summary>
        public const float TowerStartCenter = -46f, TowerDockCenter = -6.4f;
        public static float TowerLaneX(int side) => side < 0 ? -56f : 56f;

        /// <summary>The crenels archers hold, skipping the gate, fallen stretches and docked towers' lanes.</summary>
        public static List<float> CrenelCentres(bool leftBreach, bool rightBreach, bool leftTower, bool rightTower)
        {
            var xs = new List<float>();
            // Candidates are every 3 m from -69 to 69, 47 in all. Because the values are whole
            // numbers, adding 3f never drifts.
            for (float x = -69f; x <= 69f; x += 3f)
            {
                // The margin is 4 m wider than the gate, so -6, -3, 0, 3 and 6 are dropped and ±9
                // stay.
                if (Math.Abs(x) < GateHalf + 4f) continue;
                // A breach clears crenels within 7 m of its centre. For the left breach that drops
                // -48, -45, -42, -39 and -36.
                if (leftBreach && Math.Abs(x + BreachX) < BreachHalf + 1f || rightBreach && Math.Abs(x - BreachX) < BreachHalf + 1f) continue;
                // A tower lane at ±56 drops the crenels at ±54 and ±57.
                if (leftTower && Math.Abs(x - TowerLaneX(-1)) < 2.5f || rightTower && Math.Abs(x - TowerLaneX(1)) < 2.5f) continue;
                xs.Add(x);
            }
            return xs;
        }

        /// <summary>Spots a step behind the crest, halfway between neighbouring crenels.</summary>
        public static List<float> ArcherWaitingXs(IList<float> crenels)
        {
            var xs = new List<float>();
            // Neighbouring kept crenels are 3 m apart, so a gap under 4 m means they are adjacent
            // and the spot is their midpoint (-69 and -66 give -67.5). Across a gap, and for the
            // last crenel, the crenel itself is used (-9, whose next crenel is 9, stays -9).
            for (int i = 0; i < crenels.Count; i++) xs.Add(i + 1 < crenels.Count && crenels[i + 1] - crenels[i] < 4f ? (crenels[i] + crenels[i + 1]) * 0.5f : crenels[i]);
            return xs;
        }

        /// <summary>The flank towers at the wall's ends: x, half depth, z.</summary>
        public static IEnumerable<Vector3> FlankTowers() { yield return new Vector3(-WallEnd, 4f, 0f); yield return new Vector3(WallEnd, 4f, 0f); }

        /// <summary>The stair's tread height behind the wall: the walk's height at z 3.1, the ground at z 20.</summary>
        public static float StairHeight(float z) => Mathf.Clamp01((20f - z) / (20f - WallBack)) * WallTop;

        /// <summary>
        /// Both tests use strict bounds and the exact widths, so x 4 is not on the gate. The crenel
        /// skip uses wider margins than these.
        /// </summary>
        public static bool OnGate(float x) => Math.Abs(x) < GateHalf;
        public static bool InBreach(float x, bool left, bool right) => left && Math.Abs(x + BreachX) < BreachHalf || right && Math.Abs(x - BreachX) < BreachHalf;
    }

    /// <summary>The town ground's fixed places.</summary>
    internal static class TownLayout
    {
        /// <summary>
        /// The castle's circle is 46 m and the town's is 64 m. Leaving starts 4 m inside the edge
        /// (42 or 60), and arrival is 8 m inside it on the -z side, at z -38 or -56.
        /// </summary>
        public static float Radius(bool castle) => castle ? 46f : 64f;
        public static float LeaveDistance(bool castle) => Radius(castle) - 4f;
        public static Vector3 Arrival(bool castle) => new Vector3(0f, 0f, -Radius(castle) + 8f);
        /// <summary>A fenced patch away from the streets where people not on show wait.</summary>
        public static readonly Vector3 Pen = new Vector3(0f, 0f, -140f);
    }

    /// <summary>The town's walkable grid: nodes every 2 m inside the walls and clear of buildings.</summary>
    internal sealed class TownWalkGrid
    {
        const float Step = 2f;
        readonly float _radius;
        readonly List<SiegeRect> _blocked;
        /// <summary>
        /// Open cells are keyed by integer grid indices, not metres. Cell rounds a point to the
        /// nearest index to look one up.
        /// </summary>
        readonly HashSet<(int, int)> _open = new HashSet<(int, int)>();
        public readonly List<Vector3> Nodes = new List<Vector3>();

        public TownWalkGrid(float radius, List<SiegeRect> blocked)
        {
            _radius = radius; _blocked = blocked;
            // The index range is the radius over the step, truncated. A radius of 64 gives
            // -32..32, so 4225 candidate cells are tested.
            int n = (int)(radius / Step);
            for (int i = -n; i <= n; i++)
                for (int j = -n; j <= n; j++)
                {
                    var p = new Vector3(i * Step, 0f, j * Step);
                    if (!Open(p)) continue;
                    _open.Add((i, j)); Nodes.Add(p);
                }
        }

        /// <summary>
        /// A point is open when it lies more than 1.5 m inside the circle and outside every blocked
        /// rectangle grown by 0.6 m. Each call scans every rectangle.
        /// </summary>
        bool Open(Vector3 p) => new Vector2(p.x, p.z).magnitude < _radius - 1.5f && !_blocked.Any(r => r.Expanded(0.6f).Contains(p.x, p.z));
        /// <summary>
        /// Each coordinate is divided by 2 and rounded, so (3.1, -0.9) maps to cell (2, 0).
        /// </summary>
        static (int, int) Cell(Vector3 p) => (Mathf.RoundToInt(p.x / Step), Mathf.RoundToInt(p.z / Step));

        /// <summary>Whether a local point is open street.</summary>
        public bool Clear(Vector3 p) => Open(p);

        public bool LineClear(Vector3 a, Vector3 b)
        {
            // Samples are no more than 0.75 m apart, at least one step, and both ends are tested.
            // A 10 m line gives 13 steps, which is 14 samples.
            int steps = Math.Max(1, (int)((b - a).magnitude / 0.75f));
            for (int i = 0; i <= steps; i++) if (!Open(Vector3.Lerp(a, b, i / (float)steps))) return false;
            return true;
        }

        /// <summary>A route over the grid between local points (A*), smoothed; empty when none.</summary>
        public List<Vector3> Route(Vector3 from, Vector3 to)
        {
            var result = new List<Vector3>();
            // A straight clear line gives a one-point route: just the destination.
            if (LineClear(from, to)) { result.Add(to); return result; }
            var start = Nearest(from); var goal = Nearest(to);
            // Nearest only looks 4 cells (8 m) out. If either end has no open cell that close, the
            // route stays empty.
            if (start == null || goal == null) return result;
            // There is no closed set. A cell can be queued again whenever its cost improves, and a
            // stale copy is expanded again later. The cost check in the neighbour loop keeps that
            // from overwriting better values.
            var open = new PriorityQueue<(int, int), float>();
            var came = new Dictionary<(int, int), (int, int)>();
            var cost = new Dictionary<(int, int), float> { [start.Value] = 0f };
            open.Enqueue(start.Value, 0f);
            // The budget counts dequeues. When it runs out before the goal is dequeued, the route
            // comes back empty, the same as when no route exists.
            int budget = 6000;
            while (open.Count > 0 && budget-- > 0)
            {
                var c = open.Dequeue();
                if (c == goal.Value)
                {
                    var cells = new List<(int, int)>();
                    // This walks the parent links back from the goal, stopping before the start
                    // cell, so the start is not in the list. When start and goal are the same
                    // cell, the list is empty and the route is just the destination.
                    for (var k = c; k != start.Value; k = came[k]) cells.Add(k);
                    cells.Reverse();
                    var at = from;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var p = new Vector3(cells[i].Item1 * Step, 0f, cells[i].Item2 * Step);
                        var next = i + 1 < cells.Count ? new Vector3(cells[i + 1].Item1 * Step, 0f, cells[i + 1].Item2 * Step) : to;
                        // A cell is kept only when the line from the last kept point (first the
                        // real start) to the following cell, or to the destination after the last
                        // cell, is blocked. A straight corridor therefore collapses to its turns.
                        if (!LineClear(at, next)) { result.Add(p); at = p; }
                    }
                    result.Add(to);
                    return result;
                }
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var nb = (c.Item1 + dx, c.Item2 + dz);
                        if (dx == 0 && dz == 0 || !_open.Contains(nb)) continue;
                        // Costs are in cell units: 1 for a straight step and 1.41 for a diagonal
                        // one. The heuristic below is the Euclidean cell distance to the goal.
                        float g = cost[c] + (dx != 0 && dz != 0 ? 1.41f : 1f);
                        // A neighbour is only taken when this path reaches it more cheaply than
                        // any found before.
                        if (cost.TryGetValue(nb, out var old) && old <= g) continue;
                        cost[nb] = g; came[nb] = c;
                        open.Enqueue(nb, g + Mathf.Sqrt((nb.Item1 - goal.Value.Item1) * (nb.Item1 - goal.Value.Item1) + (nb.Item2 - goal.Value.Item2) * (nb.Item2 - goal.Value.Item2)));
                    }
            }
            return result;
        }

        (int, int)? Nearest(Vector3 p)
        {
            var c = Cell(p);
            if (_open.Contains(c)) return c;
            (int, int)? best = null; float bestD = float.MaxValue;
            // The rings grow to a 9 × 9 square with no early exit, so the chosen cell is the one
            // with the smallest squared cell distance anywhere in that square. On a tie, the first
            // one found is kept.
            for (int r = 1; r <= 4; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        var nb = (c.Item1 + dx, c.Item2 + dz);
                        float d = dx * dx + dz * dz;
                        if (_open.Contains(nb) && d < bestD) { best = nb; bestD = d; }
                    }
            return best;
        }
    }
}
