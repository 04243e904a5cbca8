using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using Defender = TabsBannerlord.Plugin.BattleSession.SiegeUnitInfo;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// Runs every turn and rebuilds the tasks of AI defenders only. When the walls are overrun
        /// it returns early, and only keep and hunt jobs are handed out.
        /// </summary>
        void PlanDefenders()
        {
            // The wall spots are built once and cached. Crenels are sorted by distance to the
            // nearest threat (the ladders, the gate at x 0 and any towers), so the lowest front
            // slots sit closest to danger.
            if (_wallFront.Count == 0)
            {
                var threatsX = new List<float>(SiegeLayout.LadderXs) { 0f };
                foreach (var side in new[] { -1, 1 })
                    if (_siegeLayout.HasTower(side)) threatsX.Add(SiegeLayout.TowerLaneX(side));
                var crenelXs = SiegeLayout.CrenelCentres(_siegeLayout.LeftBreach, _siegeLayout.RightBreach,
                    _siegeLayout.HasTower(-1), _siegeLayout.HasTower(1))
                    .OrderBy(x => threatsX.Min(t => Math.Abs(t - x))).ToList();
                _wallFront = crenelXs.Select(x => SiegeWorld(x, 8f, -1.3f)).ToList();
                _wallRear = SiegeLayout.ArcherWaitingXs(crenelXs).Select(x => SiegeWorld(x, 8f, 1.6f)).ToList();
            }

            // The keep, hunt, sally and post assignments below depend on this list holding no
            // human defenders.
            var aiDef = _siegeDefenders.Where(u => u.Ai).ToList();
            // Human defenders are steered by their players, so they hold no AI task.
            foreach (var u in _siegeDefenders.Where(u => !u.Ai)) _siegeTasks.Remove(u.C.Id);

            FightOutside(aiDef);
            var indoors = _siegeAttackers.Count(u => u.Inside || u.OnWall);
            // There must be at least six attackers inside, and more than one and a half per
            // defender. With 4 defenders, 6 attackers is not enough (6 > 6 fails) but 7 is.
            _siegeOverrun = indoors >= 6 && indoors > _siegeDefenders.Count * 1.5f;
            // Overrun archers and overflow archers share this counter, so each gets its own keep
            // slot.
            var keepSlot = 0;
            if (_siegeOverrun)
            {
                // The walls are gone: archers fall back to the keep, everyone else hunts the attackers.
                foreach (var u in aiDef)
                    if (u.Ranged) SetJob(u, SiegeJob.Keep, 0, keepSlot++);
                    else AssignHunt(u, _siegeAttackers);
                SiegeDefenceSummary = "Walls overrun · falling back";
                return;
            }
            var engines = _siegeEngines;

            // 1. Walls first: archers already on a front crenel keep it, the nearest others fill
            //    the free ones, the rest wait behind them and any overflow goes to the keep.
            var archers = aiDef.Where(u => u.Ranged && !u.Large && !u.Cavalry).ToList();
            // An archer already on an in-range front slot keeps it, so posts don't reshuffle every
            // turn. The slot check drops tasks that point past the current list.
            var defended = archers.Where(u => TaskOf(u.C) is { Job: SiegeJob.WallPost, Target: 0 } a
                && a.Slot < _wallFront.Count).ToList();
            var extra = archers.Except(defended).ToList();
            // Only free front slots are filled, and the count is clamped at zero.
            var towerSlots = Math.Max(0, _wallFront.Count - defended.Count);
            var toTowers = towerSlots == 0 ? new List<Defender>()
                : extra.OrderBy(u => _wallFront.Min(f => (f - u.P).sqrMagnitude)).Take(towerSlots).ToList();
            AssignSpots(defended.Concat(toTowers).ToList(), SiegeJob.WallPost, 0, _wallFront);
            var rest = extra.Except(toTowers).ToList();
            AssignSpots(rest.Take(_wallRear.Count).ToList(), SiegeJob.WallPost, 1, _wallRear);
            foreach (var u in rest.Skip(_wallRear.Count)) SetJob(u, SiegeJob.Keep, 0, keepSlot++);

            // 2. Everything else covers threats: the gate, every breach, every present tower and
            //    every ladder — each with its own spots and a weight for its share of the infantry.
            var defenceNeeds = new List<(SiegeJob job, int target, float weight, List<UnityEngine.Vector3> spots)>();
            var gateWeight = SiegeGateOpen ? 8f : 1.2f + 4f * (float)(1d - SiegeGateIntegrity)
                + (engines.RamDocked ? 2f : 0f);
            
            defenceNeeds.Add((SiegeJob.GateGuard, 0, gateWeight, Grid(-3.2f, 3.2f, 1.6f, 5f, 9f, 1.8f)));
            foreach (var side in new[] { -1, 1 })
                if (_siegeLayout.HasBreach(side))
                    defenceNeeds.Add((SiegeJob.BreachGuard, side, 6f, Grid(side * 42f - 6f, side * 42f + 6f, 2f, 4.5f, 8.5f, 2f)));
            foreach (var t in engines.Towers) if (t.Present)
                {
                    float wx = SiegeLayout.TowerLaneX(t.Side);
                    // Four spots along the walk by the tower's lane and two behind them; the weight
                    // grows as the tower closes in and peaks once its bridge is down.
                    defenceNeeds.Add((SiegeJob.TowerGuard, t.Side, t.BridgeDown ? 6f : 1f + 4f * t.Progress,
                        new List<UnityEngine.Vector3>
                        {
                            SiegeWorld(wx - 2.4f, 8f, 0.9f), SiegeWorld(wx - 0.8f, 8f, 0.9f),
                            SiegeWorld(wx + 0.8f, 8f, 0.9f), SiegeWorld(wx + 2.4f, 8f, 0.9f),
                            SiegeWorld(wx - 1.6f, 8f, 1.6f), SiegeWorld(wx + 1.6f, 8f, 1.6f),
                        }));
                }
            for (int l = 0; l < SiegeLayout.LadderXs.Length; l++)
            {
                var e = engines.Ladders[l];
                var foot = SiegeWorld(SiegeLayout.LadderXs[l], 0f, -5.7f);
                // A ladder counts as engaged when any attacker is within 14 of its foot (compared
                // squared, against 196).
                var engaged = _siegeAttackers.Any(a => (a.P - foot).sqrMagnitude < 14f * 14f);
                float ladderX = SiegeLayout.LadderXs[l];
                defenceNeeds.Add((SiegeJob.LadderGuard, l,
                    e.State == LadderState.Raised ? 3f : (engaged ? 2f : 0.6f),
                    new List<UnityEngine.Vector3>
                    {
                        SiegeWorld(ladderX, 8f, 0.2f), SiegeWorld(ladderX - 1.5f, 8f, 0.7f),
                        SiegeWorld(ladderX + 1.5f, 8f, 0.7f), SiegeWorld(ladderX, 8f, 1.4f),
                    }));
            }
            var medium = Grid(-10f, 10f, 2.5f, 21f, 31f, 2.5f);

            // Melee, large and mounted defenders: the heavy ones are placed apart from the infantry.
            var fighters = aiDef.Where(u => !u.Ranged || u.Large || u.Cavalry).ToList();
            var heavy = fighters.Where(u => u.Large || u.Cavalry).ToList();
            var v = fighters.Where(u => !u.Large && !u.Cavalry).ToList();
            bool wayOut = SiegeGateOpen || _siegeLayout.LeftBreach || _siegeLayout.RightBreach;
            // Flyers among the heavy units go straight for attackers already in, on the walls,
            // or reachable through an opening without climbing.
            var wallFighters = _siegeAttackers.Where(a => a.Inside || a.OnWall || wayOut && !_siegeClimbing.Contains(a.U.GetInstanceID())).ToList();
            if (wallFighters.Count > 0)
            {
                // Large flyers stay in the heavy list and are placed later.
                var strays = heavy.Where(u => u.Flies && !u.Large).ToList();
                foreach (var u in strays) AssignHunt(u, wallFighters);
                heavy = heavy.Except(strays).ToList();
            }
            var swordsOut = _siegeAttackers.Count(a => !a.Ranged && Pressing(a));
            var bodyCount = _siegeAttackers.Count(a => !a.Ranged) - swordsOut;
            var mobileAtt = v.Count + heavy.Count;
            int sallySize = 0;
            if (wayOut && _siegeAttackers.Count > 0 && mobileAtt > 0)
            {
                // A sally needs a way out and enough mobile defenders to spare: each pressing
                // attacker costs three, every other swordsman one and a half. A sally under way
                // carries on with fewer.
                int size = mobileAtt - 3 * swordsOut - (bodyCount * 3 + 1) / 2;
                // A new sally needs at least three, one under way needs one. With no melee
                // attackers, any positive size will do.
                if (size >= (_siegeSally ? 1 : 3) || (size > 0 && swordsOut + bodyCount == 0))
                    sallySize = size;
            }
            _siegeSally = sallySize > 0;
            // Those already sallying and those nearest an opening go out; each keeps a live
            // target or picks a new one, archers first.
            if (_siegeSally)
            {
                var exits = Openings();
                var marchers = v.Concat(heavy)
                    .OrderBy(u => TaskOf(u.C).Job != SiegeJob.Sally ? 1 : 0)
                    .ThenBy(u => exits.Count == 0 ? 0f : exits.Min(e => (e - u.P).sqrMagnitude))
                    .Take(sallySize).ToList();
                foreach (var u in marchers)
                {
                    var a = TaskOf(u.C);
                    // A unit picks a new target when it was not sallying or its target is no
                    // longer known.
                    if (a.Job != SiegeJob.Sally || !_siegeInfoByCombatant.ContainsKey(a.Target))
                    {
                        // The +400 ranks melee attackers behind ranged ones. The list is non-empty
                        // because a sally requires attackers.
                        var pick = _siegeAttackers.OrderBy(h => HuntScore(u, h) + (h.Ranged ? 0 : 400)).First();
                        SetJob(u, SiegeJob.Sally, pick.C.Id, 0);
                    }
                }
                v = v.Except(marchers).ToList();
                heavy = heavy.Except(marchers).ToList();
            }

            float totalWeight = defenceNeeds.Sum(s => s.weight) + 1.5f;
            var solid = new List<Defender>(v);
            // Threats with the highest weight pick the nearest infantry first. Each take is capped
            // at the threat's spot count. For example, 10 infantry at weight 6 of 20 gives 3.
            // Anyone left by rounding or caps goes to the courtyard reserve.
            foreach (var slot in defenceNeeds.OrderByDescending(s => s.weight))
            {
                int needed = Math.Min(slot.spots.Count, Mathf.RoundToInt(v.Count * slot.weight / totalWeight));
                // Units already holding this job and target keep it before newcomers are drawn in.
                var group = solid.Where(u => TaskOf(u.C) is { Job: var j } && j == slot.job && TaskOf(u.C).Target == slot.target).Take(needed).ToList();
                foreach (var u in solid.Except(group).OrderBy(u => (u.P - slot.spots[0]).sqrMagnitude).Take(needed - group.Count)) group.Add(u);
                AssignSpots(group, slot.job, slot.target, slot.spots);
                solid = solid.Except(group).ToList();
            }
            AssignSpots(solid, SiegeJob.CourtyardReserve, 0, medium);
            // Large units take spots of their own.
            var spreadOut = heavy.Where(u => u.Large).ToList();
            AssignHeavySpots(spreadOut);
            heavy = heavy.Except(spreadOut).ToList();
            // The mounted form up behind the gate and each breach, shared by the same weights;
            // whoever is left over joins the gate.
            var heavyNeeds = new List<(int anchor, float weight)> { (1, gateWeight) };
            foreach (var side in new[] { -1, 1 })
                if (_siegeLayout.HasBreach(side)) heavyNeeds.Add((side < 0 ? 2 : 3, 6f));
            float heavyWeight = heavyNeeds.Sum(o => o.weight);
            var unplaced = new List<Defender>(heavy);
            var heavyGroups = new Dictionary<int, List<Defender>>();
            foreach (var need in heavyNeeds.OrderByDescending(o => o.weight))
            {
                var centre = MobileSpots(need.anchor)[7];
                int needed = Math.Min(unplaced.Count, Mathf.RoundToInt(heavy.Count * need.weight / heavyWeight));
                var group = unplaced.Where(u => TaskOf(u.C) is { Job: SiegeJob.CourtyardReserve } a && a.Target == need.anchor).Take(needed).ToList();
                foreach (var u in unplaced.Except(group).OrderBy(u => (u.P - centre).sqrMagnitude).Take(needed - group.Count).ToList()) group.Add(u);
                heavyGroups[need.anchor] = group;
                unplaced = unplaced.Except(group).ToList();
            }
            // Gate entry 1 is always added, so this key always exists.
            heavyGroups[1].AddRange(unplaced);
            foreach (var g in heavyGroups)
                AssignSpots(g.Value, SiegeJob.CourtyardReserve, g.Key, MobileSpots(g.Key).Concat(medium).ToList());
            int posted = _siegeTasks.Values.Count(t => t.Job is SiegeJob.WallPost or SiegeJob.LadderGuard or SiegeJob.TowerGuard);
            int sallying = _siegeDefenders.Count(u => u.Ai && TaskOf(u.C).Job == SiegeJob.Sally);
            SiegeDefenceSummary = $"{posted} on the walls · {_siegeTasks.Values.Count(t => t.Job == SiegeJob.GateGuard)} at the gate" + (sallying > 0 ? $" · {sallying} sallying out" : "");
        }
    }
}
