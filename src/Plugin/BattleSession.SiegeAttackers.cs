using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private void PlanAttackers()
        {
            SiegeEngines engines = _siegeEngines;
            bool gateOpen = SiegeGateOpen;
            int defendersOnWall = _siegeDefenders.Count(d => d.OnWall);

            List<SiegeUnitInfo> walkers = new();
            foreach (SiegeUnitInfo u in _siegeAttackers)
            {
                if (!u.Ai) { _siegeTasks.Remove(u.C.Id); continue; }

                bool hunting = TaskOf(u.C).Job == SiegeJob.Hunt;
                if (AttackerInside(u) || hunting)
                {
                    // Large attackers chase only large defenders, and the rest skip large cavalry.
                    List<SiegeUnitInfo> pool = u.Large ? _siegeDefenders.Where(d => d.Large).ToList() : _siegeDefenders.Where(d => !d.Large || !UnitClassifier.IsCavalry(d.C)).ToList();
                    if (pool.Count > 0) { AssignHunt(u, pool); continue; }
                    // A hunter with nothing to chase who is outside falls through to the walker
                    // pass.
                    if (AttackerInside(u)) { HoldInside(u, gateOpen); continue; }
                }

                SiegeTask held = TaskOf(u.C);
                // A held route that is no longer allowed is dropped before planning.
                if (!SiegeRouteAllowed(u, held.Job, held.Target)) SetJob(u, SiegeJob.Native, 0, 0);
                walkers.Add(u);
            }

            List<SiegeUnitInfo> infantryWalkers = walkers.Where(u => !u.Large && !u.Cavalry && !u.Ranged).ToList();
            if (engines.HasRam && !gateOpen) FillCrew(walkers, infantryWalkers, SiegeJob.RamCrew, 0, 4, engines.RamWorld(Vector3.zero));
            else Unassign(walkers, SiegeJob.RamCrew, 0);
            if (!engines.HasRam && !gateOpen) FillCrew(walkers, infantryWalkers, SiegeJob.GateCrew, 0, 3, SiegeWorld(0f, 0f, -4.5f));
            else Unassign(walkers, SiegeJob.GateCrew, 0);
            foreach (SiegeEngines.Tower tower in engines.Towers)
            {
                if (tower.Present && !tower.Docked) FillCrew(walkers, infantryWalkers, SiegeJob.TowerCrew, tower.Side, 4, engines.TowerWorld(tower.Side, Vector3.zero));
                else Unassign(walkers, SiegeJob.TowerCrew, tower.Side);
            }

            var access = new List<(SiegeJob Job, int Target, float Size, Vector3 At)>();
            foreach (int side in new[] { -1, 1 })
                if (_siegeLayout.HasBreach(side)) access.Add((SiegeJob.Breach, side, Math.Max(1f, 5f), SiegeWorld(side * 42f, 0f, -6f)));
            if (gateOpen) access.Add((SiegeJob.Gate, 0, Math.Max(1f, 6f), SiegeWorld(0f, 0f, -8f)));
            foreach (SiegeEngines.Tower tower in engines.Towers)
                if (tower.Present) access.Add((SiegeJob.TowerEscort, tower.Side, Math.Max(1f, 3f), engines.TowerWorld(tower.Side, Vector3.zero)));
            for (int i = 0; i < SiegeLayout.LadderXs.Length; i++)
                access.Add((SiegeJob.Ladder, i, Math.Max(1f, 1.6f), SiegeWorld(SiegeLayout.LadderXs[i], 0f, -5.7f)));

            List<SiegeUnitInfo> assault = walkers.Where(u => !u.Ranged).OrderBy(u => u.P.x).ToList();
            int archers = walkers.Count(u => u.Ranged);
            // Archers join the assault when no defender is on the wall or they are few: with 40 in
            // the assault the limit is max(2, 5) = 5.
            bool archersAssault = assault.Count > 0 && (defendersOnWall == 0 || archers <= Math.Max(2, assault.Count / 8));
            List<SiegeUnitInfo> bought = walkers.Where(u => archersAssault && u.Ranged).Concat(archersAssault ? assault : assault.Where(SiegeCharging)).ToList();
            bool[] usable = access.Select(a => a.Job == SiegeJob.Breach ? (a.Target == -1 ? _siegeLayout.LeftBreach : _siegeLayout.RightBreach) :
                                            a.Job == SiegeJob.Gate ? gateOpen :
                                            a.Job == SiegeJob.Ladder ||
                                            engines.Towers.Any(t => t.Side == a.Target && t.Present)).ToArray();
            float total = 0f; for (int i = 0; i < access.Count; i++) if (usable[i]) total += access[i].Size;
            // Each usable point gets a share of bought proportional to its size, rounded to
            // nearest: 20 bought, size 5, total 10 gives 10. Unusable points get 0 without
            // dividing, so a total of 0 is never divided by.
            int[] wanted = access.Select((a, i) => usable[i] ? (int)(bought.Count * a.Size / total + 0.5f) : 0).ToArray();
            // Runners who already hold a point from earlier frames count as its members.
            List<SiegeUnitInfo>[] members = access.Select(a => bought.Where(u => u.Runner && TaskOf(u.C).Job == a.Job && TaskOf(u.C).Target == a.Target).ToList()).ToArray();

            for (int i = 0; i < access.Count; i++)
            {
                int extra = members[i].Count - Math.Max(wanted[i], 0);
                if (extra > 0)
                    foreach (SiegeUnitInfo u in members[i].OrderByDescending(u => u.P.x).ToList())
                    {
                        if (extra <= 0) break;
                        int from = i;
                        if (Enumerable.Range(0, access.Count).Any(to => to != from && usable[to] && members[to].Count < Math.Max(wanted[to], 0)))
                        { members[i].Remove(u); SetJob(u, SiegeJob.Native, 0, 0); extra--; }
                    }
            }

            int parked = 0;
            // Members keep their point and crews their engine; the rest are placed.
            foreach (SiegeUnitInfo u in bought.Where(u => u.Runner && !members.Any(m => m.Contains(u)) && TaskOf(u.C).Job is not (SiegeJob.RamCrew or SiegeJob.GateCrew or SiegeJob.TowerCrew)).OrderBy(u => u.P.x))
            {
                int best = -1;
                float bestCost = float.MaxValue;
                for (int i = 0; i < access.Count; i++)
                {
                    if (!SiegeRouteAllowed(u, access[i].Job, access[i].Target)) continue;
                    float deficit = wanted[i] - members[i].Count;
                    // The 1000 bonus makes any under-filled access point beat every full one, so
                    // distance only decides between points of the same kind.
                    float cost = (u.P - access[i].At).magnitude - (deficit > 0 ? 1000 : 0);
                    if (cost < bestCost) { bestCost = cost; best = i; }
                }
                // A runner with no allowed route waits in reserve in the next parking slot.
                if (best < 0) { SetJob(u, SiegeJob.Reserve, 0, parked++); continue; }
                members[best].Add(u);
                SetJob(u, access[best].Job, access[best].Target, 0);
            }

            List<SiegeUnitInfo> archerWaiters = archersAssault ? new List<SiegeUnitInfo>() : walkers.Where(u => u.Ranged).ToList();
            List<Vector3> line = FiringLine(archerWaiters.Count);
            // When the line is shorter than the waiters, the extras share the last spot.
            for (int i = 0; i < archerWaiters.Count; i++) SetJob(archerWaiters[i], SiegeJob.FiringLine, 0, i < line.Count ? i : line.Count - 1);
            _attackerFiringLine = line;
            _attackerArchersAssault = archersAssault;

            bool pieces = _siegeLayout.LeftBreach || _siegeLayout.RightBreach;
            // This pass runs last, so its job replaces any set above for these walkers.
            foreach (SiegeUnitInfo u in walkers.Where(u => !u.Ranged && u.Large))
            {
                bool breach = pieces && SiegeRouteAllowed(u, SiegeJob.Breach, 0);
                if (gateOpen && SiegeRouteAllowed(u, SiegeJob.Gate, 0)) SetJob(u, SiegeJob.Gate, 0, 0);
                else if (breach) { int target = !_siegeLayout.LeftBreach ? 1 : !_siegeLayout.RightBreach ? -1 : (u.P.x - SiegeOrigin.x < 0 ? -1 : 1); SetJob(u, SiegeJob.Breach, target, 0); }
                else SetJob(u, SiegeJob.Reserve, 0, parked++);
            }
        }

        // A man who is inside with no attacker to chase is set to work on whichever way out is open.
        private void HoldInside(SiegeUnitInfo u, bool gateOpen)
        {
            float x = u.Local.x;
            // Prefers the breach on his own side of centre, then the other one; 0 means neither
            // exists.
            int breach = _siegeLayout.HasBreach(x < 0 ? -1 : 1) ? (x < 0 ? -1 : 1) : _siegeLayout.HasBreach(x < 0 ? 1 : -1) ? (x < 0 ? 1 : -1) : 0;
            // Breaches sit at x = ±42, so the gate wins when the man is nearer the centre than his
            // breach.
            if (gateOpen && (breach == 0 || Math.Abs(x) < Math.Abs(x - breach * 42f))) SetJob(u, SiegeJob.Gate, 0, 0);
            else if (breach != 0) SetJob(u, SiegeJob.Breach, breach, 0);
            else SetJob(u, SiegeJob.Native, 0, 0);
        }

        private List<Vector3> FiringLine(int count)
        {
            var spots = new List<Vector3>();
            // At most 6 rows, 2.6 apart from z = -21 back, with spots every 2.6 across ±62 and odd
            // rows shifted 1.3.
            for (int row = 0; spots.Count < count && row < 6; row++)
                for (float lx = -62f; lx <= 62f && spots.Count < count; lx += 2.6f)
                {
                    float x = lx + (row % 2) * 1.3f;
                    // Keep out of the engine lanes.
                    Vector3 local = new Vector3(x, 0f, -21f - row * 2.6f);
                    if (SiegeNavigation.EngineLanes(_siegeLayout).Any(r => r.Expanded(1f).Contains(local.x, local.z))) continue;
                    spots.Add(SiegeOrigin + local);
                }
            // One fallback spot keeps the list non-empty, so line.Count - 1 stays a valid slot.
            if (spots.Count == 0) spots.Add(SiegeWorld(0f, 0f, -24f));
            return spots;
        }

        private void FillCrew(List<SiegeUnitInfo> free, List<SiegeUnitInfo> infantry, SiegeJob job, int target, int size, Vector3 at)
        {
            var crew = free.Where(u => TaskOf(u.C).Job == job && TaskOf(u.C).Target == target).ToList();
            // Existing crew keep their slots, and each newcomer takes the lowest free number.
            var taken = new HashSet<int>(crew.Select(u => TaskOf(u.C).Slot));
            // When no infantry walker exists, any walker that is neither cavalry nor ranged may
            // crew. Large units never crew.
            foreach (SiegeUnitInfo u in (infantry.Count > 0 ? infantry : free.Where(u => !u.Cavalry && !u.Ranged).ToList()).Where(u => !u.Large && !crew.Contains(u)).OrderBy(u => (u.P - at).sqrMagnitude))
            {
                // Counts the crew already held, so a full crew takes no one.
                if (crew.Count >= size) return;
                int slot = 0;
                while (taken.Contains(slot)) slot++;
                taken.Add(slot);
                crew.Add(u);
                SetJob(u, job, target, slot);
            }
        }

        // A man left with a job that no longer exists is handed back to the native AI.
        private void Unassign(List<SiegeUnitInfo> free, SiegeJob job, int target)
        {
            foreach (SiegeUnitInfo u in free.Where(u => TaskOf(u.C).Job == job && TaskOf(u.C).Target == target)) SetJob(u, SiegeJob.Native, 0, 0);
        }
    }
}
