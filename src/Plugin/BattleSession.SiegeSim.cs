using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin;

internal sealed partial class BattleSession
{
    void FightOutside(List<SiegeUnitInfo> ai)
    {
        List<SiegeUnitInfo>? intruders = null;
        bool opening = SiegeGateOpen || _siegeLayout.LeftBreach || _siegeLayout.RightBreach;
        if (!opening) for (int o = 0; o < SiegePresentation.SiegeLayout.LadderXs.Length; o++)
                if (_siegeEngines.Ladders[o].State == LadderState.Raised) { opening = true; break; }
        // Walks backwards so RemoveAt does not shift units not yet visited.
        for (int i = ai.Count - 1; i >= 0; i--)
        {
            var a = ai[i];
            if (a.Inside || a.OnWall || a.Flies || a.Local.z > -3f) continue;
            if (_siegeClimbing.Contains(a.U.GetInstanceID())) continue;
            // Built lazily, once per call, and only when some defender is actually eligible to
            // sally.
            intruders ??= _siegeAttackers.Where(x => !x.Inside && !x.OnWall && x.Local.z < -2.5f && !Unreachable(x) && !_siegeClimbing.Contains(x.U.GetInstanceID())).ToList();
            if (intruders.Count == 0) return;
            var t = TaskOf(a.C);
            SiegeUnitInfo? wanted = null;
            // A sallier keeps his current target while it is still an intruder, so targets do not
            // flip between nearer ones.
            if (t.Job == SiegeJob.Sally && _siegeInfoByCombatant.TryGetValue(t.Target, out var w) && intruders.Contains(w)) wanted = w;
            if (wanted == null)
            {
                // With a gate, breach or raised ladder open, a sally only reaches 30 m. With the
                // walls sealed, any distance goes.
                float best = opening ? 30f * 30f : float.MaxValue;
                foreach (var b in intruders) { float d = (b.P - a.P).sqrMagnitude; if (d < best) { best = d; wanted = b; } }
            }
            if (wanted == null) continue;
            if (t.Job != SiegeJob.Sally || t.Target != wanted.C.Id) SetJob(a, SiegeJob.Sally, wanted.C.Id);
            // Removed units are not handed another job by later passes.
            ai.RemoveAt(i);
        }
    }

    List<Vector3>? _heavySpots;

    List<Vector3> HeavySpots()
    {
        if (_heavySpots != null) return _heavySpots;
        var openings = new List<float> { 0f };
        foreach (int o in new[] { -1, 1 }) if (_siegeLayout.HasBreach(o)) openings.Add(o * 42f);
        var spots = new List<Vector3>();
        for (float z = 14f; z <= 47f; z += 11f)
        {
            for (float x = -60f; x <= 60f; x += 12f)
            {
                if (Math.Abs(x) <= 15f && z >= 16f && z <= 36f) continue;
                // Only the front row (z = 14) is affected: it keeps an 11 m lane clear in front of
                // the gate and each breach.
                if (z <= 22f && (Math.Abs(x) <= 11f || openings.Any(o => Math.Abs(x - o) <= 11f))) continue;
                var p = SiegeWorld(x, 0f, z);
                if (_siegeNavigation == null || !_siegeNavigation.IsWalkable(p, 5f)) continue;
                spots.Add(p);
            }
        }
        // Spots closest to a point 10 m inside any opening come first, so low slots fill nearest
        // the gate and breaches.
        _heavySpots = spots.OrderBy(p => openings.Min(o => new Vector2(p.x - SiegeOrigin.x - o, p.z - SiegeOrigin.z - 10f).sqrMagnitude)).ToList();
        _plugin.Log.LogInfo("[siege] " + _heavySpots.Count + " waiting spots for large defenders.");
        return _heavySpots;
    }

    void AssignHeavySpots(List<SiegeUnitInfo> units)
    {
        var spots = HeavySpots();
        if (units.Count == 0 || spots.Count == 0) return;
        var used = new HashSet<int>();
        var rest = new List<SiegeUnitInfo>();
        foreach (var a in units)
        {
            var t = TaskOf(a.C);
            // Target 4 marks the heavy reserve. A slot out of range or already claimed sends the
            // unit back to be placed again.
            if (t.Job != SiegeJob.CourtyardReserve || t.Target != 4 || t.Slot >= spots.Count || !used.Add(t.Slot)) rest.Add(a);
        }
        for (int slot = 0; slot < spots.Count && rest.Count > 0; slot++)
        {
            if (used.Contains(slot)) continue;
            // Slots are filled in order, each with the nearest unit still unplaced.
            var a = rest.OrderBy(x => (x.P - spots[slot]).sqrMagnitude).First();
            rest.Remove(a); used.Add(slot);
            SetJob(a, SiegeJob.CourtyardReserve, 4, slot);
        }
        // Units beyond the spot count share spots round-robin.
        for (int i = 0; i < rest.Count; i++) SetJob(rest[i], SiegeJob.CourtyardReserve, 4, i % spots.Count);
    }

    List<Vector3> MobileSpots(int opening)
    {
        float x0 = MobileOpeningX(opening);
        // 5 columns, 3 m apart, by 3 rows from z 11 to 17: 15 spots per opening.
        return Grid(x0 - 6f, x0 + 6f, 3f, 11f, 17f, 3f, 0f);
    }

    static float MobileOpeningX(int opening) => opening == 3 ? 42f : opening == 2 ? -42f : 0f;

    List<Vector3> Grid(float x0, float x1, float dx, float z0, float z1, float dz, float y = 0f)
    {
        var r = new List<Vector3>();
        // The 0.01 slack keeps float accumulation from dropping the last row or column.
        for (float z = z0; z <= z1 + .01f; z += dz)
            for (float x = x0; x <= x1 + .01f; x += dx)
                r.Add(SiegeWorld(x, y, z));
        return r;
    }

    void AssignSpots(List<SiegeUnitInfo> units, SiegeJob job, int target, List<Vector3> spots)
    {
        if (spots.Count == 0) return;
        var taken = new HashSet<int>();
        var rest = new List<SiegeUnitInfo>();
        // keep everyone who is already on a valid spot for this job
        foreach (var a in units)
        {
            var t = TaskOf(a.C);
            if (t.Job != job || t.Target != target || t.Slot >= spots.Count || !taken.Add(t.Slot)) rest.Add(a);
        }
        // the rest take the nearest free spot; if all are taken we stack
        foreach (var a in rest)
        {
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < spots.Count; i++)
            {
                if (taken.Contains(i)) continue;
                float d = (spots[i] - a.P).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            if (best < 0) best = taken.Count % spots.Count; else taken.Add(best);
            SetJob(a, job, target, best);
        }
    }

    /// <summary>
    /// Horizontal circle plus a vertical limit, so units one floor apart never count as near.
    /// </summary>
    static bool Near(Vector3 a, Vector3 b, float radius) => (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z) < radius * radius && Math.Abs(a.y - b.y) < 2.2f;

    int GateCrewAtGate()
    {
        var gate = SiegeWorld(0f, 0f, -4.4f);
        int n = 0;
        foreach (var a in _siegeAttackers)
            if (TaskOf(a.C).Job == SiegeJob.GateCrew || !a.Ai) { if (Near(a.P, gate, 3.2f)) n++; }
        return n;
    }

    int DefendersContestingGate()
    {
        // With a ram present, the contest is measured around the ram, not the gate.
        var gate = _siegeEngines.HasRam ? _siegeEngines.RamWorld(Vector3.zero) : SiegeWorld(0f, 0f, -4.4f);
        int n = 0;
        foreach (var d in _siegeDefenders)
            if (d.Local.z < -3f && d.Local.y < 3f && Near(d.P, gate, 7f)) n++;
        return n;
    }

    internal bool SiegeLook(Landfall.TABS.AI.UnitAPI api, ref Vector3 direction)
    {
        var s = Steer(api);
        if (s == null || !s.Handled) return false;
        // A direction shorter than 0.1 leaves the game's own direction, but the call still reports
        // handled.
        if (s.Steer && s.Direction.sqrMagnitude > .01f) direction = s.Direction;
        return true;
    }

    internal bool SiegeSpeed(Landfall.TABS.AI.UnitAPI api, ref float speed)
    {
        var s = Steer(api);
        if (s == null || !s.Handled) return false;
        if (s.Steer) speed = s.Speed;
        return true;
    }

    SiegeSteer? Steer(Landfall.TABS.AI.UnitAPI api)
    {
        if (_siegeEngines == null || api == null || !Fighting) return null;
        if (!_siegeApiActors.TryGetValue(api.GetInstanceID(), out int id)) return null;
        if (!_actors.TryGetValue(id, out var unit) || !_actorOwners.TryGetValue(id, out var c)) return null;
        // A random first NextPath in [0,1) spreads the first path requests of a new unit over its
        // first second.
        if (!_siegeSteer.TryGetValue(id, out var st)) _siegeSteer[id] = st = new SiegeSteer { NextPath = UnityEngine.Random.value };
        // SiegeLook and SiegeSpeed both call this in the same frame. The second call reuses this
        // result, so both see one decision.
        if (st.Frame == Time.frameCount) return st;
        st.Frame = Time.frameCount; st.Handled = false; st.Steer = false;
        if (_siegeEngines.IsClimbing(id))
        {
            st.Handled = st.Steer = true; st.Speed = 0f;
            st.Direction = _siegeEngines.ClimbFacing(id);
            return st;
        }
        if (api.IsPossessed || Orders.HasOverride(api)) return st;
        if (!_siegeTasks.TryGetValue(c.Id, out var t)) return st;
        var p = SiegePosition(unit, c.Id);
        _siegeInfoByCombatant.TryGetValue(c.Id, out var info);
        // Workload 3 or more uses the large-unit paths.
        bool heavy = c.Workload >= 3;
        switch (t.Job)
        {
            case SiegeJob.Native: return st;
            case SiegeJob.RamCrew:
                return Station(st, unit, p, _siegeEngines.RamWorld(SiegePresentation.SiegeLayout.RamCrewSlots[Math.Min(t.Slot, SiegePresentation.SiegeLayout.RamCrewSlots.Length - 1)]),
                    _siegeEngines.RamDocked ? 0f : _siegeEngines.RamSpeed, heavy);
            case SiegeJob.TowerCrew:
            {
                var slot = SiegePresentation.SiegeLayout.TowerCrewSlots[Math.Min(t.Slot, SiegePresentation.SiegeLayout.TowerCrewSlots.Length - 1)];
                var tw = _siegeEngines.TowerOn(t.Target);
                // The tower can be wedged in the gateway: no slot inside it is reachable, so
                // we never end up "arrived" there and the job never finishes. We go around to
                // the tower's own outer wall, hug that (a mob can always walk around a wall)
                // and rejoin the tower once we are in clear ground.
                var local = tw.Rig.Root.InverseTransformPoint(p);
                float clear = 3.5f;
                float standoff = 3.5f;
                // Positions are in the tower's own frame. A unit inside the footprint or behind
                // the tower goes to its slot directly.
                bool rejoined = Math.Abs(local.x) < clear - .25f && local.z < standoff - .3f && local.z > -standoff - .2f;
                bool behind = local.z < -standoff - .4f;
                if (rejoined || behind) return Station(st, unit, p, _siegeEngines.TowerWorld(t.Target, slot), tw.Speed, heavy);
                // At exactly x = 0 the unit picks the +x side.
                float side = Math.Abs(local.x) < .01f ? 1f : Math.Sign(local.x);
                var detour = local.z > -standoff
                    ? new Vector3(side * (clear + 1.4f), 0f, Math.Min(local.z, -standoff - 1.8f))
                    : new Vector3(slot.x, 0f, -standoff - 1.8f);
                // Alongside the tower, it first steps out sideways and 1 m back before heading
                // round.
                if (Math.Abs(local.x) < clear + 1f && local.z > -standoff) detour = new Vector3(side * (clear + 1.4f), 0f, local.z - 1f);
                return MoveTo(st, p, _siegeEngines.TowerWorld(t.Target, detour), 0.6f, heavy, false);
            }
            case SiegeJob.GateCrew:
                // Pushing the ram is a team effort, and the numbers are what decide it.
                // Spread sideways so the game does not pile everyone onto one point.
                return MoveTo(st, p, SiegeWorld((t.Slot - 1) * 2.2f, 0f, -4.4f), 1f, heavy, true);
            case SiegeJob.TowerEscort:
            {
                var tw = _siegeEngines.TowerOn(t.Target);
                if (!tw.Present) return st;
                // The tower moves slowly; people must be able to walk with it and fight off
                // anyone who lunges in. Nobody goes ahead of it: squares go where squares go.
                if (EngageNearby(t, info, c.Side, 5f)) return Engage(st, unit, p, heavy);
                // Once the bridge is down the tower is standing at the inner wall, a rig
                // reach away from the hole it opened. The troops who have come up with it
                // go through the battlement and fight on the inside: near the 3 m wall
                // line, which is roof height, their mark would sit on the crest and we
                // would say we were at the spot while standing on the wrong floor.
                if (tw.BridgeDown) return MoveTo(st, p, _siegeEngines.RouteFootWorld(SiegePresentation.SiegeEngines.TowerRoute(t.Target)), .9f, heavy, false);
                // Id modulo 12 gives 4 columns by 3 rows behind the tower, rows 1.7 m apart from z
                // -6.7.
                int i = c.Id % 12;
                var spot = new Vector3((i % 4 - 1.5f) * 1.6f, 0f, -6.7f - (i / 4) * 1.7f);
                return MoveTo(st, p, _siegeEngines.TowerWorld(t.Target, spot), 1.4f, heavy, true);
            }
            case SiegeJob.Ladder:
            {
                var lad = _siegeEngines.Ladders[t.Target]; if (!lad.Present) return st;
                // Nobody wastes time climbing into a person. Anyone who reaches a ladder
                // foot while an attacker is there fights at the bottom until that is
                // settled; the game does not do this on its own.
                if (EngageNearby(t, info, c.Side, 4.5f)) return Engage(st, unit, p, heavy);
                return MoveTo(st, p, _siegeEngines.RouteFootWorld(t.Target), .8f, heavy, false);
            }
            case SiegeJob.Breach:
            {
                if (EngageNearby(t, info, c.Side, 7f)) return Engage(st, unit, p, heavy);
                // Id modulo 15 gives 5 columns, 2.6 m apart and centred on the breach at Target ×
                // 42.
                int i = c.Id % 15;
                return MoveTo(st, p, SiegeWorld(t.Target * 42f + ((i % 5) - 2) * 2.6f, 0f, 7f + (i / 5) * 2.4f), 1.5f, heavy, false);
            }
            case SiegeJob.Gate:
            {
                if (EngageNearby(t, info, c.Side, 7f)) return Engage(st, unit, p, heavy);
                int i = c.Id % 12;
                return MoveTo(st, p, SiegeWorld(((i % 4) - 1.5f) * 2.4f, 0f, 8f + (i / 4) * 2.4f), 1.5f, heavy, false);
            }
            case SiegeJob.FiringLine:
                if (EngageNearby(t, info, c.Side, 6f)) return Engage(st, unit, p, heavy);
                return MoveTo(st, p, _attackerFiringLine.Count == 0 ? p : _attackerFiringLine[Math.Min(t.Slot, _attackerFiringLine.Count - 1)], 1.2f, heavy, true);
            case SiegeJob.Reserve:
                if (EngageNearby(t, info, c.Side, 9f)) return Engage(st, unit, p, heavy);
                // Even slots gather at x -22, odd at +22; every 10 slots move 4 m further back.
                // Slot 13: x 17.5, z -52.
                return MoveTo(st, p, SiegeWorld((t.Slot % 10 - 4.5f) * 3f + (t.Slot % 2 == 0 ? -22 : 22), 0f, -48f - (t.Slot / 10) * 4f), 1.5f, heavy, true);
            case SiegeJob.Sally:
            case SiegeJob.Hunt:
            {
                if (!_siegeInfoByCombatant.TryGetValue(t.Target, out var target) || info == null) return st;
                var d = target.P - p;
                // Crossing the wall is a climb like any other, but it is one we are starting
                // ourselves, on the far side the game is not watching. The spot on the tread
                // is the ascent destination; it must not be treated as a fight.
                if (c.Side == BattleSide.Attackers && info.OnWall)
                {
                    var mine = SiegeLocal(p);
                    foreach (var x in SiegePresentation.SiegeLayout.LadderXs)
                        if (Math.Abs(mine.x - x) < Touching && mine.z < 1.2f)
                        {
                            // Ladders beyond |60| always step inward; others step toward the
                            // target's side.
                            float side = Math.Abs(x) > 60f ? (x < 0f ? 1f : -1f) : SiegeLocal(target.P).x >= x ? 1f : -1f;
                            return MoveTo(st, p, SiegeWorld(x + side * 3.6f, 8f, .7f), .8f, heavy, false);
                        }
                }
                // A ranged unit within 24 m of his target stops and fires.
                if (info.Ranged && new Vector2(d.x, d.z).sqrMagnitude < 24f * 24f) { st.Handled = st.Steer = true; st.Speed = 0f; st.Direction = Vector3.zero; return st; }
                // Once the game's own AI has the target close, it takes over the last few metres.
                bool close = NativeTargetClose(unit);
                if (close && Math.Abs(d.y) < ReachHeight)
                {
                    float engage = t.Engaging ? 9f : 6f;
                    // Hysteresis: hand-over starts inside 6 m and holds out to 9 m.
                    if (new Vector2(d.x, d.z).sqrMagnitude < engage * engage) { t.Engaging = true; return st; }
                }
                t.Engaging = false;
                // A close native target with an enemy at hand also leaves the fight to the game.
                if (close && EngageNearby(t, info, c.Side, 3.5f)) return st;
                return MoveTo(st, p, target.P, 1.5f, heavy, false);
            }
            default:
                return Defend(st, t, info, p, heavy);
        }
    }

    SiegeSteer Station(SiegeSteer st, Landfall.TABS.Unit unit, Vector3 p, Vector3 slot, float engineSpeed, bool large)
    {
        var d = slot - p; d.y = 0f;
        float dist = d.magnitude;
        // Beyond 6 m the unit paths there; only near the slot does it steer straight.
        if (dist > 6f) return MoveTo(st, p, slot, .5f, large, false);
        st.Handled = st.Steer = true;
        var facing = _siegeRoot != null ? _siegeRoot.transform.forward : Vector3.forward;
        if (dist < 0.45f)
        {
            st.Direction = facing;
            // While the engine moves, the crew creeps at 0.25 to keep pace.
            st.Speed = engineSpeed > 0f ? .25f : 0f;
        }
        else
        {
            st.Direction = d / dist;
            // Example: 0.5 m away gives speed 0.4.
            st.Speed = Mathf.Clamp(dist * .8f, .2f, 1f);
        }
        return st;
    }

    SiegeSteer MoveTo(SiegeSteer st, Vector3 p, Vector3 goal, float arrive, bool large, bool holdOnArrival)
    {
        st.Handled = true;
        var remaining = goal - p; remaining.y = 0f;
        // A unit already holding gets an extra 0.9 m before it leaves, so small shoves do not
        // restart walking. The height gap must also stay under 2.5 m.
        if (remaining.magnitude < (holdOnArrival && st.Holding ? arrive + .9f : arrive) && Math.Abs(goal.y - p.y) < 2.5f)
        {
            st.Holding = holdOnArrival;
            st.Steer = true;
            st.Speed = 0f;
            st.Direction = Vector3.zero;
            return st;
        }
        st.Holding = false;
        // A* is slow and several dozen of us ask at once. The goal barely ever changes, so the
        // answer can be reused for a second or so; we only spend it when the target has moved
        // on, or the waypoint we were following has been reached. And only a few a frame.
        float moveGoal = (st.Goal - goal).sqrMagnitude;
        float toGoal = remaining.sqrMagnitude;
        // The goal counts as moved once it shifts by more than 20% of the remaining distance, and
        // never by less than 1 m. At 20 m out that is 4 m (16 vs 0.04 × 400).
        if ((moveGoal > Math.Max(1f, toGoal * 0.04f) || BattleSeconds >= st.NextPath
             || (st.Waypoint - p).sqrMagnitude < 1.2f)
            && _pathBudgetFrame != Time.frameCount)
        {
            _pathBudgetFrame = Time.frameCount;
            _pathBudget = 4;
        }
        // At most four A* queries run per frame across all units. A unit refused here keeps its
        // old waypoint and asks again next frame, because its trigger still holds.
        if (_pathBudget > 0 && (moveGoal > Math.Max(1f, toGoal * 0.04f) || BattleSeconds >= st.NextPath
             || (st.Waypoint - p).sqrMagnitude < 1.2f))
        {
            _pathBudget--;
            st.Goal = goal;
            st.NextPath = BattleSeconds + 1.3f + UnityEngine.Random.value * 0.6f;
            long tp = BattlePerf.Start();
            st.PathValid = _siegeNavigation!.TryWaypoint(p, goal, large, out st.Waypoint);
            BattlePerf.Stop(BattlePerf.Part.Paths, tp);
        }
        st.Steer = true;
        var d = StairAssist(p, goal, st.PathValid ? st.Waypoint : goal) - p;
        d.y = 0f;
        if (d.sqrMagnitude < .01f)
        {
            st.Speed = 0f;
            st.Direction = Vector3.zero;
            return st;
        }
        st.Direction = d.normalized;
        st.Speed = remaining.magnitude < 3f ? 0.6f : 1f;
        return st;
    }

    Vector3 StairAssist(Vector3 p, Vector3 goal, Vector3 waypoint)
    {
        var here = SiegeLocal(p);
        var next = SiegeLocal(waypoint);
        var aim = SiegeLocal(goal);
        float height = here.y - HipHeight;
        bool up = aim.y > here.y + 2.5f;
        bool down = aim.y < here.y - 2.5f;
        // Only a change of floor needs the stairs.
        if (!up && !down) return waypoint;
        float halfWidth = 1.9f;
        foreach (float sx in SiegePresentation.SiegeLayout.StairXs)
        {
            float off = here.x - sx;
            bool routed = Math.Abs(next.x - sx) < halfWidth + 2.5f && next.z > 0f && next.z < 23.5f;
            var top = SiegeWorld(sx, 8f, 1.2f);
            var bottom = SiegeWorld(sx, 0f, 22.1f);
            bool centred = Math.Abs(off) < halfWidth - .7f;
            bool onFlight = Math.Abs(off) < halfWidth + .15f && here.z > 2.3f && here.z < 20.8f;
            // Already on the steps: keep going the way we are headed.
            if (onFlight && height > .35f && height < 7.6f) return up ? top : bottom;
            if (!routed && !onFlight) continue;
            if (up && height < LiftThreshold)
            {
                // Beside the flight, the unit first goes round to a point past the stair foot at z
                // 22.4.
                if (Math.Abs(off) >= halfWidth - .1f && Math.Abs(off) < halfWidth + 7f && here.z > 2.5f && here.z < 21.7f)
                    return SiegeWorld(sx + Math.Sign(off) * (halfWidth + 1.1f), 0f, 22.4f);
                if (Math.Abs(off) < 8f && here.z >= 20f && here.z < 29.5f)
                    return centred && here.z < 22.9f ? top : bottom;
            }
            if (down && height > 7.4f && Math.Abs(off) < 8f && here.z > -1.8f)
                return centred && here.z > .4000001f ? bottom : top;
        }
        return waypoint;
    }

    static bool NativeTargetClose(Landfall.TABS.Unit unit)
    {
        var t = unit != null && unit.data != null ? unit.data.targetMainRig : null;
        if (t == null) return false;
        var d = (Vector3)t.position - TabsAdapter.Position(unit!);
        return Math.Abs(d.y) < 2.5f && d.x * d.x + d.z * d.z < 10f * 10f;
    }

    bool EngageNearby(SiegeTask task, SiegeUnitInfo? info, BattleSide side, float radius)
    {
        if (info == null) return false;
        var others = side == BattleSide.Attackers ? _siegeDefenders : _siegeAttackers;
        // Once engaged, the radius grows by 3 m so a target hovering at the edge does not flip the
        // unit between fighting and marching.
        float r = task.Engaging ? radius + 3f : radius;
        float best = r * r;
        // _engageEnemy is shared state. Engage reads it, so Engage must follow this call before
        // anything else overwrites it.
        _engageEnemy = null;
        foreach (var x in others)
            if (Math.Abs(x.P.y - info.P.y) < ReachHeight && !Unreachable(x)) { float d = (x.P - info.P).sqrMagnitude; if (d < best) { best = d; _engageEnemy = x; } }
        task.Engaging = _engageEnemy != null;
        return task.Engaging;
    }

    SiegeSteer Engage(SiegeSteer st, Landfall.TABS.Unit unit, Vector3 p, bool large)
    {
        var target = _engageEnemy;
        // With the game's own target close, or the enemy within 3 m (9 = 3²), steering is left
        // unhandled and the game fights.
        if (target == null || NativeTargetClose(unit)) return st;
        var d = target.P - p; d.y = 0f;
        if (d.sqrMagnitude < 9f) return st;
        return MoveTo(st, p, target.P, 1f, large, false);
    }

    SiegeSteer Defend(SiegeSteer st, SiegeTask task, SiegeUnitInfo? info, Vector3 p, bool large)
    {
        Vector3 spot;
        float engage;
        float leash;
        switch (task.Job)
        {
            case SiegeJob.WallPost:
            {
                var spots = task.Target == 1 ? _wallRear : _wallFront;
                spot = spots.Count == 0 ? p : spots[Math.Min(task.Slot, spots.Count - 1)];
                engage = 3.5f; leash = 6f;
                break;
            }
            case SiegeJob.LadderGuard:
            case SiegeJob.TowerGuard:
            case SiegeJob.GateGuard:
            case SiegeJob.BreachGuard:
                spot = DefenceSpot(task);
                engage = task.Job == SiegeJob.GateGuard ? 10f : task.Job == SiegeJob.BreachGuard ? 12f : 7f;
                leash = task.Job == SiegeJob.GateGuard || task.Job == SiegeJob.BreachGuard ? 17f : 12f;
                break;
            case SiegeJob.Keep:
                // 9 per row, 2 m apart. Slot 10: x -56, z 48.
                spot = SiegeWorld(-58 + (task.Slot % 9) * 2, 0f, 50f - (task.Slot / 9) * 2f);
                engage = 6f; leash = 10f;
                break;
            default:
                spot = DefenceSpot(task);
                // Target 4, the heavy reserve, chases furthest.
                if (task.Target == 4) { engage = 30f; leash = 40f; }
                else { engage = 14f; leash = 25f; }
                break;
        }
        if (info != null)
        {
            float spotD = new Vector2(spot.x - p.x, spot.z - p.z).sqrMagnitude;
            // Hysteresis: the unit starts returning beyond the leash and only stops once inside
            // 60% of it (0.36 = 0.6²). With leash 17 that is 10.2 m.
            if (spotD > leash * leash) task.Returning = true;
            else if (spotD < leash * leash * 0.36f) task.Returning = false;

            // A spot more than 3 m above or below counts as away too, so nobody fights on the
            // wrong floor while his post is elsewhere.
            var away = task.Returning || Math.Abs(spot.y - p.y) > 3f;
            float radius = task.Engaging ? engage + 3f : engage;
            // For every job except wall posts and ladder or tower guards, an attacker only counts
            // when he is within ReachHeight vertically.
            bool staysInPlace = task.Job != SiegeJob.WallPost && task.Job != SiegeJob.LadderGuard && task.Job != SiegeJob.TowerGuard;
            float best = radius * radius;
            _engageEnemy = null;
            if (!away)
            foreach (var a in _siegeAttackers)
            {
                float d = (a.P - p).sqrMagnitude;
                if (d < best && Reachable(task.Job, a)) { if (!staysInPlace || Math.Abs(a.P.y - p.y) < ReachHeight) { best = d; _engageEnemy = a; } }
            }
            task.Engaging = _engageEnemy != null;
            if (task.Engaging) return Engage(st, info.U, p, large);
        }
        // A wall-post is animated by waypoints and climbs between platforms; it never steers
        // itself, so someone has to say "stop" once he is in his place.
        if (task.Job == SiegeJob.WallPost && Math.Abs(SiegeLocal(p).y - HipHeight - (spot.y - SiegeOrigin.y)) < 1f)
        {
            var rest = spot - p; rest.y = 0f;
            var restD = rest.magnitude;
            if (restD < 4f)
            {
                st.Handled = st.Steer = true;
                // Stops inside 0.35 m and moves again only past 1.1 m.
                if (restD < (st.Holding ? 1.1f : .35f))
                {
                    st.Holding = true;
                    st.Speed = 0f;
                    st.Direction = Vector3.zero;
                }
                else
                {
                    st.Holding = false;
                    st.Direction = rest / restD;
                    st.Speed = Mathf.Clamp(restD * .9f, .3f, .8f);
                }
                return st;
            }
        }
        return MoveTo(st, p, spot, task.Job == SiegeJob.WallPost ? .7f : 1.1f, large, true);
    }

    bool Reachable(SiegeJob job, SiegeUnitInfo attacker)
    {
        var x = attacker.Local;
        switch (job)
        {
            case SiegeJob.WallPost:
            case SiegeJob.LadderGuard:
            case SiegeJob.TowerGuard:
                // Wall jobs only take attackers above 4.5 m and not more than 4 m outside.
                return x.y > 4.5f && x.z > -4f;
            case SiegeJob.GateGuard:
                // With the gate open, gate guards reach out to 13 m beyond the wall.
                return SiegeGateOpen ? x.z > -13f : x.z > 2.5f;
            case SiegeJob.BreachGuard:
                return x.z > -12.5f && x.y < 3f;
            default:
                return attacker.Inside || (x.y < 3f && InOpening(x));
        }
    }
}
