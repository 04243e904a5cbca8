// The attackers' siege engines on the fortress ground: the ram rolling to the gate, the two
// towers rolling to the wall and dropping their bridges, the four scaling ladders, and the
// soldiers carried up a raised ladder or a docked tower. Engines move while men stand at them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using L = TabsBannerlord.SiegePresentation.SiegeLayout;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Moves the attackers' siege engines according to how many bodies stand at them. Tick rolls
    /// the ram and the two towers toward the wall at a speed set by their counted crew, swings a
    /// docked tower's bridge down, and raises or throws down each ladder; it moves the geometry's
    /// objects and fires the events as states change. TryStartClimb enters a unit on an open route
    /// (ladders 0 to 3, towers 10 and 11, at most three climbers each), and FixedTick then carries
    /// all its rigidbodies from the route's foot to its top. Crew counts refresh only every quarter
    /// second through one shared timer. The geometry must already be built, because the constructor
    /// reads its towers.
    /// </summary>
    internal sealed class SiegeEngines
    {
        internal sealed class Rig { public Transform Root; }

        /// <summary>
        /// One tower's run: Progress goes from 0 at its start to 1 at the wall, and Docked is set
        /// there; Bridge then goes from 0 to 1, and BridgeDown opens its climbing route.
        /// </summary>
        internal sealed class Tower
        {
            public int Side;
            public bool Present, Docked, BridgeDown;
            public float Progress, Speed, Bridge;
            public Rig Rig;
        }

        /// <summary>
        /// Raise is 0 when lying and 1 against the crest. Waited adds 0.25 on each scan while the
        /// state's trigger condition holds.
        /// </summary>
        internal sealed class Ladder
        {
            public LadderState State = LadderState.Lying;
            public bool Present = true;
            public float Raise, Waited;
        }

        /// <summary>
        /// T runs from 0 to 1 along the route. Rigs holds every body of the unit, so all of them
        /// move together.
        /// </summary>
        sealed class Climb { public Rigidbody Main; public Rigidbody[] Rigs; public int Route; public float T; }

        /// <summary>
        /// Local z of the ram's start (SetRam places it at the same -64.7) and of its stop at the
        /// gate; LadderTop is the height a climb ends at.
        /// </summary>
        const float RamStart = -64.7f, RamEnd = -8.3f, LadderTop = 8.3f;
        readonly SiegeBattleGeometry _geometry;
        /// <summary>
        /// Keyed by unit instance id, so a unit climbs at most one route at a time.
        /// </summary>
        readonly Dictionary<int, Climb> _climbs = new Dictionary<int, Climb>();
        /// <summary>
        /// Seconds left until the next crew count; between counts the last speeds and counts hold.
        /// </summary>
        float _scan;

        /// <summary>
        /// Gives the ladder index, with true once it stands raised and false when it starts
        /// falling.
        /// </summary>
        public event Action<int, bool> LadderChanged;
        public event Action<int> TowerDocked;
        public event Action RamArrived;

        public readonly Tower[] Towers;
        public readonly Ladder[] Ladders;
        public bool HasRam => _geometry.RamObject != null;
        public bool RamDocked { get; private set; }
        public float RamProgress { get; private set; }
        public float RamSpeed { get; private set; }
        public int RamCrew { get; private set; }

        public SiegeEngines(SiegeBattleGeometry geometry)
        {
            _geometry = geometry;
            // Index 0 is the west tower (side -1) and 1 the east, as TowerOn expects. A missing
            // tower gets no Rig, and Tick skips it.
            Towers = new[] { -1, 1 }.Select(s => new Tower
            {
                Side = s, Present = geometry.HasTower(s),
                Rig = geometry.HasTower(s) ? new Rig { Root = geometry.TowerObject(s).transform } : null,
            }).ToArray();
            Ladders = L.LadderXs.Select(_ => new Ladder()).ToArray();
        }

        Transform Site => _geometry.Root != null ? _geometry.Root.transform : null;
        Vector3 World(Vector3 local) => Site != null ? Site.TransformPoint(local) : local;

        /// <summary>
        /// Any negative side means west; zero or positive means east.
        /// </summary>
        public Tower TowerOn(int side) => Towers[side < 0 ? 0 : 1];
        public static int TowerRoute(int side) => side < 0 ? 10 : 11;
        public static void SetVelocity(Rigidbody body, Vector3 v) { if (body != null && !body.isKinematic) body.velocity = v; }

        /// <summary>
        /// Without a ram object, points are measured from the gate end of the ram's track.
        /// </summary>
        public Vector3 RamWorld(Vector3 local) => HasRam ? _geometry.RamObject.transform.TransformPoint(local) : World(new Vector3(0f, 0f, RamEnd) + local);
        public Vector3 TowerWorld(int side, Vector3 local)
        {
            var t = TowerOn(side);
            return t.Present && t.Rig?.Root != null ? t.Rig.Root.TransformPoint(local) : World(new Vector3(L.TowerLaneX(side), 0f, L.TowerStartCenter) + local);
        }

        /// <summary>Living bodies (one per unit) standing within <paramref name="radius"/> of a point.</summary>
        static int BodiesNear(Vector3 world, float radius) =>
            Physics.OverlapSphere(world, radius).Select(c => c.attachedRigidbody).Where(b => b != null && !b.isKinematic)
                .Select(b => b.transform.root).Distinct().Count();

        /// <summary>
        /// Example with dt 0.1: _scan goes 0.25, 0.15, 0.05, then -0.05, so every third call scans
        /// and resets the timer to 0.25.
        /// </summary>
        public void Tick(float dt, bool gateOpen, bool ramWorking)
        {
            if (Site == null) return;
            _scan -= dt;
            bool scan = _scan <= 0f;
            if (scan) _scan = 0.25f;
            // The ram rolls while its crew pushes and stops at the gate.
            if (HasRam)
            {
                var ram = _geometry.RamObject.transform;
                // Distinct transform roots are counted, so a ragdoll's many bodies count as one
                // crewman.
                if (scan) RamCrew = BodiesNear(ram.position, 4f);
                // Each crewman adds 0.25, capped at 1.1: two men push at 0.5, five or more at 1.1.
                // Speed is 0 once docked or once the gate is open.
                RamSpeed = RamDocked || gateOpen ? 0f : Mathf.Min(1.1f, RamCrew * 0.25f);
                var p = ram.localPosition;
                p.z = Mathf.Min(RamEnd, p.z + RamSpeed * dt);
                // Example: at z -36.5 the progress is (-36.5 + 64.7) / 56.4 = 0.5.
                RamProgress = Mathf.Clamp01((p.z - RamStart) / (RamEnd - RamStart));
                // RamDocked is never cleared, so RamArrived fires only once.
                if (!RamDocked && p.z >= RamEnd) { RamDocked = true; RamArrived?.Invoke(); }
                // The log swings while it is battering the gate.
                var log = ram.Find("ram log");
                // The log swings ±0.6 around its rest z of 0.5 while the ram works and the gate
                // stands.
                if (log != null) log.localPosition = new Vector3(0f, 1.4f, 0.5f + (ramWorking && !gateOpen ? Mathf.Sin(Time.time * 4f) * 0.6f : 0f));
                ram.localPosition = p;
            }
            foreach (var t in Towers)
            {
                if (!t.Present || t.Rig?.Root == null) continue;
                var root = t.Rig.Root;
                if (!t.Docked)
                {
                    // -1 marks a call without a scan, so t.Speed keeps its last value. Pushers are
                    // counted 3.3 behind the tower's centre.
                    int crew = scan ? BodiesNear(root.TransformPoint(new Vector3(0f, 0f, -3.3f)), 3.5f) : -1;
                    // Each crewman adds 0.2, capped at 0.9 from five men up.
                    if (crew >= 0) t.Speed = Mathf.Min(0.9f, crew * 0.2f);
                    var p = root.localPosition;
                    p.z = Mathf.Min(L.TowerDockCenter, p.z + t.Speed * dt);
                    root.localPosition = p;
                    t.Progress = Mathf.Clamp01((p.z - L.TowerStartCenter) / (L.TowerDockCenter - L.TowerStartCenter));
                    if (p.z >= L.TowerDockCenter) { t.Docked = true; t.Speed = 0f; }
                }
                else if (!t.BridgeDown)
                {
                    // The bridge takes 1.5 s to go from -80°, upright, to 0°, flat.
                    t.Bridge = Mathf.MoveTowards(t.Bridge, 1f, dt / 1.5f);
                    var bridge = root.Find("bridge");
                    if (bridge != null) bridge.localRotation = Quaternion.Euler(Mathf.Lerp(-80f, 0f, t.Bridge), 0f, 0f);
                    if (t.Bridge >= 1f) { t.BridgeDown = true; TowerDocked?.Invoke(t.Side); }
                }
            }
            // A ladder goes up once men have stood at its foot for three seconds, and is thrown
            // down when the crest above it has been held for four with nobody below or on it.
            for (int i = 0; i < Ladders.Length; i++)
            {
                var l = Ladders[i];
                if (scan)
                {
                    int below = BodiesNear(World(new Vector3(L.LadderXs[i], 0f, -7f)), 2.5f);
                    int above = BodiesNear(World(new Vector3(L.LadderXs[i], L.WallTop, -1f)), 1.6f);
                    // Any scan with nobody below resets a lying ladder's wait to 0, so the three
                    // seconds must be unbroken.
                    if (l.State == LadderState.Lying) l.Waited = below > 0 ? l.Waited + 0.25f : 0f;
                    else if (l.State == LadderState.Raised) l.Waited = above > 0 && below == 0 && ClimbersOn(i) == 0 ? l.Waited + 0.25f : 0f;
                    // Twelve scans in a row, which is 3 s, start the rise.
                    if (l.State == LadderState.Lying && l.Waited >= 3f) { l.State = LadderState.Rising; l.Waited = 0f; }
                    if (l.State == LadderState.Raised && l.Waited >= 4f) { l.State = LadderState.Falling; l.Waited = 0f; LadderChanged?.Invoke(i, false); }
                }
                if (l.State == LadderState.Rising || l.State == LadderState.Falling)
                {
                    l.Raise = Mathf.MoveTowards(l.Raise, l.State == LadderState.Rising ? 1f : 0f, dt / 1.5f);
                    _geometry.PlaceLadder(i, l.Raise);
                    if (l.State == LadderState.Rising && l.Raise >= 1f) { l.State = LadderState.Raised; LadderChanged?.Invoke(i, true); }
                    else if (l.State == LadderState.Falling && l.Raise <= 0f) l.State = LadderState.Lying;
                }
            }
        }

        // ---- climbing: routes 0..3 are the ladders, 10 and 11 the towers ----
        public bool RouteOpen(int r)
        {
            // A ladder is climbable only when fully raised, not while rising or falling.
            if (r >= 0 && r < Ladders.Length) return Ladders[r].Present && Ladders[r].State == LadderState.Raised;
            if (r == 10 || r == 11) { var t = TowerOn(r == 10 ? -1 : 1); return t.Present && t.BridgeDown; }
            return false;
        }

        public Vector3 RouteFootWorld(int r)
        {
            if (r == 10 || r == 11) return TowerWorld(r == 10 ? -1 : 1, new Vector3(0f, 0f, -3.2f));
            // Out-of-range route numbers are clamped to the nearest ladder rather than throwing.
            return World(new Vector3(L.LadderXs[Mathf.Clamp(r, 0, L.LadderXs.Length - 1)], 0f, -5.7f));
        }

        Vector3 RouteTopWorld(int r) => r == 10 || r == 11
            ? World(new Vector3(L.TowerLaneX(r == 10 ? -1 : 1), LadderTop, -0.5f))
            : World(new Vector3(L.LadderXs[Mathf.Clamp(r, 0, L.LadderXs.Length - 1)], LadderTop, -0.5f));

        public int ClimbersOn(int r) => _climbs.Values.Count(c => c.Route == r);
        public bool IsClimbing(int id) => _climbs.ContainsKey(id);
        public Vector3 ClimbFacing(int id) => Site != null ? Site.forward : Vector3.forward;

        public bool TryStartClimb(int id, Rigidbody main, Rigidbody[] rigs, int r)
        {
            // Refuses a unit that is already climbing, and a route with three climbers on it.
            if (main == null || !RouteOpen(r) || _climbs.ContainsKey(id) || ClimbersOn(r) >= 3) return false;
            _climbs[id] = new Climb { Main = main, Rigs = rigs ?? new[] { main }, Route = r };
            return true;
        }

        /// <summary>Carries each climber up its route: a ladder in 3.5 s, a tower in 5 s, at the
        /// climber's own pace, dropping the climb when the route closes under it.</summary>
        public void FixedTick(float dt, bool gateOpen)
        {
            // Loops over a copy, because entries are removed inside the loop.
            foreach (var pair in _climbs.ToList())
            {
                var c = pair.Value;
                // A destroyed body or a closed route ends the climb and leaves the unit where it
                // is.
                if (c.Main == null || !RouteOpen(c.Route)) { _climbs.Remove(pair.Key); continue; }
                // At dt 0.02, T grows by 0.0057 per call on a ladder and 0.004 on a tower.
                c.T += dt / (c.Route >= 10 ? 5f : 3.5f);
                var target = Vector3.Lerp(RouteFootWorld(c.Route), RouteTopWorld(c.Route), Mathf.Clamp01(c.T)) + Vector3.up * 1.1f;
                var shift = target - c.Main.position;
                // Every rig moves by the main body's offset, which keeps the pose. Velocities are
                // zeroed so physics does not carry the body on.
                foreach (var rig in c.Rigs) if (rig != null) { rig.position += shift; SetVelocity(rig, Vector3.zero); }
                if (c.T >= 1f) _climbs.Remove(pair.Key);
            }
        }
    }
}
