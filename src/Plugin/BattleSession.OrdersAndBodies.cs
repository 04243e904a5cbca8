using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using UnityEngine;
namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        void AssignHunt(SiegeUnitInfo u, List<SiegeUnitInfo> enemies)
        {
            var cur = TaskOf(u.C);
            // With no enemies left, the unit returns to native behaviour with zero target and
            // slot.
            if (enemies.Count == 0) { SetJob(u, SiegeJob.Native, 0, 0); return; }
            var best = enemies.OrderBy(e => HuntScore(u, e)).First();
            // Keep the current hunt target while it is still a listed enemy, unless the best
            // candidate scores at most half as much. Scores are squared distances, so a target 10
            // m away (100) is only replaced by one within about 7.07 m (50). An 8 m target (64)
            // does not take over.
            if (cur.Job == SiegeJob.Hunt && _siegeInfoByCombatant.TryGetValue(cur.Target, out var inc)
                && inc.C.Side != u.C.Side && enemies.Contains(inc) && HuntScore(u, best) > HuntScore(u, inc) * 0.5f) return;
            SetJob(u, SiegeJob.Hunt, best.C.Id, 0);
        }
        static float HuntScore(SiegeUnitInfo from, SiegeUnitInfo to)
        {
            float dx = to.P.x - from.P.x, dz = to.P.z - from.P.z;
            // A height gap of 2 m or more counts as 25 m of extra distance. Being on opposite
            // sides of the wall, with neither unit on the wall, counts as 30 m. So a foe 10 m away
            // across the wall scores 1000 and loses to a foe 30 m away on the same side (900).
            float plane = Math.Abs(to.P.y - from.P.y) < 2f ? 0f : 25f;
            bool direct = from.Inside == to.Inside || from.OnWall || to.OnWall;
            return dx * dx + dz * dz + plane * plane + (direct ? 0f : 30f * 30f);
        }
        /// <summary>
        /// Counts as pressing when inside, on the wall, climbing, or inside the local box |x| &lt;
        /// 82, -16.5 &lt; z &lt; 84.
        /// </summary>
        bool Pressing(SiegeUnitInfo a) => a.Inside || a.OnWall || _siegeClimbing.Contains(a.U.GetInstanceID()) || (a.Local.z > -16.5f && a.Local.z < 84f && Math.Abs(a.Local.x) < 82f);
        List<Vector3> Openings()
        {
            var openings = new List<Vector3>();
            foreach (int side in new[] { -1, 1 })
                if (_siegeLayout.HasBreach(side)) openings.Add(SiegeWorld(side * 42f, 0f, 6f));
            if (SiegeGateOpen) openings.Add(SiegeWorld(0f, 0f, 6f));
            return openings;
        }
        bool InOpening(Vector3 local)
        {
            if (local.z < -12.5f || local.z > 6.5f) return false;
            foreach (int side in new[] { -1, 1 })
                if (_siegeLayout.HasBreach(side) && Math.Abs(local.x - side * 42f) < 12f) return true;
            return SiegeGateOpen && Math.Abs(local.x) < 9f;
        }
        Vector3 DefenceSpot(SiegeTask task)
        {
            switch (task.Job)
            {
                case SiegeJob.LadderGuard:
                    {
                        // Target is clamped into the ladder array, so out-of-range values use the
                        // first or last ladder.
                        var cx = TabsBannerlord.SiegePresentation.SiegeLayout.LadderXs[Math.Max(0, Math.Min(task.Target, TabsBannerlord.SiegePresentation.SiegeLayout.LadderXs.Length - 1))];
                        var spots = new[] { new Vector3(cx, 8f, 0.2f), new Vector3(cx - 1.5f, 8f, 0.7f), new Vector3(cx + 1.5f, 8f, 0.7f), new Vector3(cx, 8f, 1.4f) };
                        // Slots past the last spot wrap around and share positions.
                        return SiegeOrigin + spots[task.Slot % spots.Length];
                    }
                case SiegeJob.TowerGuard:
                    {
                        var cx = TabsBannerlord.SiegePresentation.SiegeLayout.TowerLaneX(task.Target);
                        var spots = new[] { new Vector3(cx - 2.4f, 8f, 0.9f), new Vector3(cx - 0.8f, 8f, 0.9f), new Vector3(cx + 0.8f, 8f, 0.9f), new Vector3(cx + 2.4f, 8f, 0.9f), new Vector3(cx - 1.6f, 8f, 1.6f), new Vector3(cx + 1.6f, 8f, 1.6f) };
                        return SiegeOrigin + spots[task.Slot % spots.Length];
                    }
                case SiegeJob.GateGuard:
                    // Rows of five, 1.6 apart from x = -3.2. Slot 7 is column 2, row 1: x = 0, z =
                    // 6.8.
                    return SiegeWorld(-3.2f + (task.Slot % 5) * 1.6f, 0f, 5f + (task.Slot / 5) * 1.8f);
                case SiegeJob.BreachGuard:
                    // Target is the breach side. Rows of seven, 2 apart. Target 1, slot 8 gives x
                    // = 38, z = 6.5.
                    return SiegeWorld(task.Target * 42f - 6f + (task.Slot % 7) * 2f, 0f, 4.5f + (task.Slot / 7) * 2f);
                default:
                    if (task.Target == 4)
                    {
                        var heavySpots = HeavySpots();
                        // Extra units past the last heavy spot stack on it.
                        if (heavySpots.Count > 0) return heavySpots[Math.Min(task.Slot, heavySpots.Count - 1)];
                    }
                    if (task.Target >= 1 && task.Slot < 15)
                        return SiegeWorld(MobileOpeningX(task.Target) - 6f + (task.Slot % 5) * 3f, 0f, 11f + (task.Slot / 5) * 3f);
                    {
                        int lane = task.Target >= 1 ? task.Slot - 15 : task.Slot;
                        // Lanes wrap after 45 (9 columns by 5 rows), so positions repeat.
                        return SiegeWorld(-10f + (lane % 9) * 2.5f, 0f, 21f + (lane / 9 % 5) * 2.5f);
                    }
            }
        }
        public int QueuedDeploymentOrderCount => _queuedDeploymentOrders.Count;
        public GroupOrder? GetDeploymentQueuedOrder(int id) =>
            _queuedDeploymentOrders.TryGetValue(id, out var queued) ? queued.Order : (GroupOrder?)null;
        public bool DeploymentMoveTargeting { get; private set; }
        public bool ArmDeploymentMove()
        {
            // Needs a valid selection. The move preview is cleared while the player picks a
            // destination.
            if (!TryDeploymentOrderSelection(out _)) return false;
            DeploymentMoveTargeting = true;
            _deploymentPreview.Clear();
            DeploymentFeedback = "Choose move destination: click the ground. Right-click or Escape cancels.";
            return true;
        }
        public void CancelDeploymentMove()
        {
            DeploymentMoveTargeting = false;
            DeploymentFeedback = "";
        }
        public string DeploymentOrderSummary
        {
            get
            {
                if (DeploymentSelection.Count == 0) return "Select troops";
                var labels = DeploymentSelection.Select(id =>
                    _queuedDeploymentOrders.TryGetValue(id, out var queued) ? DeploymentOrderName(queued.Order) : "Default AI")
                    .Distinct().ToArray();
                return labels.Length == 1 ? labels[0] : "Mixed orders";
            }
        }
        static string DeploymentOrderName(GroupOrder order) => OrderSystem.OrderName(order);
        public List<string> DeploymentOrderGroups()
        {
            var deployable = DeployableTroops.ToList();
            var selected = deployable.Where(t => DeploymentSelection.Contains(t.Id)).ToList();
            var present = new HashSet<string>((selected.Count > 0 ? selected : deployable).Select(t => t.Group));
            return OrderSystem.Groups.Where(present.Contains).ToList();
        }
        public bool QueueDeploymentOrder(GroupOrder order, Vector3? point = null)
        {
            if (Phase != BattlePhase.Deploying) return false;
            // Rejects integers cast to the enum that match no declared order.
            if (!Enum.IsDefined(typeof(GroupOrder), order))
            {
                DeploymentFeedback = "Choose an available order.";
                return false;
            }
            if (!TryDeploymentOrderSelection(out var selected)) return false;
            if (order == GroupOrder.Follow && FollowLeader() == null)
            {
                DeploymentFeedback = "Your hero is not on the field to follow.";
                return false;
            }
            // These orders are refused during deployment.
            if (order == GroupOrder.Face || order == GroupOrder.Advance || order == GroupOrder.FallBack)
            {
                DeploymentFeedback = "Give that order once the battle has begun.";
                return false;
            }
            Vector3? moveTarget = null;
            if (order == GroupOrder.Move)
            {
                if (!point.HasValue || !TryDeploymentOrderGround(point.Value, out var ground))
                {
                    DeploymentFeedback = "Choose clear, level ground for the move order.";
                    return false;
                }
                moveTarget = ground;
            }
            // Each queue call gets one shared entry with a new revision. Grouping by that entry
            // later gathers exactly the troops from this call. A later call overwrites a troop's
            // earlier order.
            var orderGroup = new QueuedDeploymentOrder { Order = order, Point = moveTarget, Revision = ++_deploymentOrderRevision };
            foreach (var id in selected) _queuedDeploymentOrders[id] = orderGroup;
            DeploymentMoveTargeting = false;
            DeploymentFeedback = DeploymentOrderName(order) + " queued for " +
                selected.Length + (selected.Length == 1 ? " troop" : " troops") + ". Executes when battle begins.";
            return true;
        }
        bool TryDeploymentOrderSelection(out int[] selected)
        {
            // The selection is sorted and assigned before the phase check, so the out value is
            // always set.
            selected = DeploymentSelection.OrderBy(id => id).ToArray();
            if (Phase != BattlePhase.Deploying) return false;
            if (selected.Length == 0)
            {
                DeploymentFeedback = "Select troops before giving an order.";
                return false;
            }
            // One invalid troop rejects the whole selection.
            if (selected.Any(id => !IsCommandable(Manifest.Get(id)) || !_deployment.ContainsKey(id) || UnitOf(id) == null))
            {
                DeploymentFeedback = "Only your deployed troops can receive starting orders.";
                return false;
            }
            return true;
        }
        bool TryDeploymentOrderGround(Vector3 point, out Vector3 ground)
        {
            ground = default;
            // Both the clicked point and the projected ground must be finite.
            if (!FiniteDeploymentOrderPoint(point) || !TabsAdapter.Ground(point, out ground) || !FiniteDeploymentOrderPoint(ground)) return false;
            // Rejects ground whose height differs from the clicked point by more than ReachHeight.
            if (Math.Abs(ground.y - point.y) > ReachHeight) return false;
            // In sieges the ground must lie within 0.3 of the navigation surface and be walkable
            // at radius 0.7.
            if (IsSiegeBattle) return _siegeNavigation != null && Math.Abs(ground.y - _siegeNavigation.SurfaceHeight(ground)) <= 0.3f && _siegeNavigation.IsWalkable(ground, 0.7f);
            var blockers = Physics.OverlapBox(ground + Vector3.up * 0.95f, new Vector3(0.45f, 0.6f, 0.45f),
                Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            float groundHeight = ground.y;
            // Colliders belonging to units are ignored. Only scenery rising more than 0.7 above
            // the ground blocks the move.
            return !blockers.Any(c => c != null && c.GetComponentInParent<Unit>() == null && c.bounds.max.y > groundHeight + 0.7f);
        }
        static bool FiniteDeploymentOrderPoint(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z)
                && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }
        public IEnumerable<MoveOrderTarget> GetQueuedMoveTargets()
            => _queuedDeploymentOrders.Values.Distinct()
                .Where(order => order.Order == GroupOrder.Move && order.Point.HasValue)
                .OrderBy(order => order.Revision)
                .Select(order => new MoveOrderTarget("queued-" + order.Revision, order.Point.Value, order.Revision))
                .ToArray();
        public void ApplyQueuedDeploymentOrders()
        {
            if (Phase != BattlePhase.Fighting) return;
            // Only runs once fighting has begun. Troops that can no longer be commanded or have
            // lost their unit are skipped, and the whole queue is cleared afterwards.
            foreach (var group in _queuedDeploymentOrders.GroupBy(pair => pair.Value).OrderBy(group => group.Key.Revision))
            {
                var selected = group.Select(pair => pair.Key).Where(id => IsCommandable(Manifest.Get(id)) && UnitOf(id) != null).ToArray();
                if (selected.Length > 0) Orders.CommandCombatants(selected, group.Key.Order, group.Key.Point);
            }
            ClearQueuedDeploymentOrders();
        }
        public void ClearQueuedDeploymentOrders()
        {
            _queuedDeploymentOrders.Clear();
            DeploymentMoveTargeting = false;
        }
        internal bool TrackingNativeSpawns => Fighting || StartingNativeBattle;
        /// <summary>
        /// Precedence: the given root, then a Unit on the transform root, then the Unit that owns
        /// the TeamHolder's spawner.
        /// </summary>
        internal static Unit NativeOwner(Component component, Unit root = null, TeamHolder holder = null)
        {
            if (root != null) return root;
            if (component == null) return null;
            root = component.transform.root.GetComponent<Unit>();
            if (root != null) return root;
            if (holder == null) holder = component.GetComponentInParent<TeamHolder>();
            return holder != null && holder.spawner != null ? holder.spawner.GetComponentInParent<Unit>() : null;
        }
        /// <summary>
        /// Breadth-first walk over spawned objects and riders. Deduplicating by instance id ends
        /// cycles and keeps each body once.
        /// </summary>
        static List<Unit> BodyBundle(Unit root)
        {
            var units = new Dictionary<int, Unit>();
            var queue = new Queue<Unit>();
            if (root != null) queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var unit = queue.Dequeue();
                if (unit == null || units.ContainsKey(unit.GetInstanceID())) continue;
                units.Add(unit.GetInstanceID(), unit);
                if (unit.spawnedObjects != null)
                    foreach (var owned in unit.spawnedObjects)
                        if (owned != null)
                            foreach (var nested in owned.GetComponentsInChildren<Unit>(true)) queue.Enqueue(nested);
                var riderHolder = unit.GetComponent<RiderHolder>();
                if (riderHolder != null && riderHolder.riders != null)
                    foreach (var rider in riderHolder.riders)
                        if (rider != null)
                            foreach (var nested in rider.GetComponentsInChildren<Unit>(true)) queue.Enqueue(nested);
            }
            return units.Values.ToList();
        }
        void BindBodies(Combatant owner, Unit root)
        {
            var bundle = BodyBundle(root);
            _actorRegistry.RegisterGroup(owner.Id, bundle.Select(u => u.GetInstanceID()));
            foreach (var body in bundle) TrackBody(owner, body);
            TrackMountedHero(owner, root, bundle);
        }
        void TrackBody(Combatant owner, Unit body)
        {
            int id = body.GetInstanceID();
            _actors[id] = body;
            _actorOwners[id] = owner;
            Orders.Track(body, owner);
        }
        internal bool BeginNativeSpawn(Unit source, bool replacement, bool provisionalHandoff, out NativeSpawnTicket ticket, Combatant inheritedOwner = null)
        {
            ticket = null;
            // Returning true with a null ticket means the spawn goes ahead untracked.
            if (!TrackingNativeSpawns) return true;
            Combatant owner = inheritedOwner;
            if (source != null && _actorOwners.TryGetValue(source.GetInstanceID(), out var sourceOwner)) owner = sourceOwner;
            if (owner == null) return true;
            // A replacement or handoff needs a source that is already in a group. A source only
            // allows one pending handoff at a time.
            if ((replacement || provisionalHandoff) && (source == null || !_actorRegistry.TryGetGroup(source.GetInstanceID(), out _) || _handoffSources.Contains(source.GetInstanceID()))) return false;
            ticket = new NativeSpawnTicket { Battle = this, Source = source, Owner = owner, Replacement = replacement, ProvisionalHandoff = provisionalHandoff };
            if (!replacement && !provisionalHandoff)
            {
                ticket.Token = ++_nextTemporaryToken;
                // Fresh copies must reserve scheduler capacity first, with at least 1 slot and 1
                // unit of workload. If the reservation fails, the ticket is dropped.
                if (!Scheduler.TryReserveTemporary(ticket.Token, owner.Side, Math.Max(1, owner.Slots), Math.Max(1d, owner.Workload)))
                {
                    ticket = null;
                    return false;
                }
            }
            if (provisionalHandoff) _handoffSources.Add(source.GetInstanceID());
            _nativeSpawns.Add(ticket);
            return true;
        }
        internal void ObserveNativeBody(Unit source, Unit result, bool handoff = false)
        {
            if (source == null || result == null) return;
            // The newest unfinished ticket for this source takes the body.
            var ticket = _nativeSpawns.LastOrDefault(t => t.Source == source && !t.Completed);
            if (ticket == null) return;
            ticket.Result = result;
            if (handoff) ticket.HandoffObserved = true;
        }
        internal void ObserveReplacementBlueprint(GameObject[] objects)
        {
            // Only the most recent ticket can receive a blueprint, and only if it is a
            // replacement. Rider units are skipped.
            var ticket = _nativeSpawns.LastOrDefault();
            if (ticket == null || !ticket.Replacement || objects == null) return;
            var unit = objects.Where(o => o != null).Select(o => o.GetComponent<Unit>())
                .FirstOrDefault(u => u != null && !u.IsRider);
            if (unit != null) ticket.Result = unit;
        }
        internal void CompleteNativeSpawn(NativeSpawnTicket ticket, Exception error)
        {
            if (ticket == null || ticket.Completed) return;
            // Marking the ticket complete first makes repeated calls do nothing.
            ticket.Completed = true;
            _nativeSpawns.Remove(ticket);
            bool retainedTemporary = false;
            try
            {
                // An error, tracking ending, no resulting body, or a handoff that never showed up
                // all discard the spawn. Bodies not bound to any group are removed.
                if (error != null || !TrackingNativeSpawns || ticket.Result == null || ticket.ProvisionalHandoff && !ticket.HandoffObserved)
                {
                    if (ticket.ProvisionalHandoff && ticket.Source != null) _handoffSources.Remove(ticket.Source.GetInstanceID());
                    RemoveUnboundBundle(ticket.Result);
                    return;
                }
                var bundle = BodyBundle(ticket.Result);
                if (ticket.Replacement || ticket.ProvisionalHandoff)
                {
                    if (ticket.Source == null || !_actorRegistry.TryGetGroup(ticket.Source.GetInstanceID(), out int groupId))
                    {
                        RemoveUnboundBundle(ticket.Result);
                        return;
                    }
                    if (ticket.Replacement)
                    {
                        int sourceId = ticket.Source.GetInstanceID();
                        _actorRegistry.ReplaceActor(sourceId, bundle.Select(u => u.GetInstanceID()));
                        _actors.Remove(sourceId);
                        Orders.UntrackActor(sourceId);
                    }
                    else _actorRegistry.AddActors(groupId, bundle.Select(u => u.GetInstanceID()));
                    foreach (var body in bundle) TrackBody(ticket.Owner, body);
                    // Only campaign groups (id above zero) update the unit map.
                    if (groupId > 0) _units[groupId] = ticket.Result;
                }
                else
                {
                    foreach (var body in bundle)
                    {
                        if (_actorRegistry.TryGetGroup(body.GetInstanceID(), out int existingGroup))
                        {
                            // Positive group ids are campaign troops and must never be reused. A
                            // body from an earlier temporary copy is retired here and rebound to
                            // this copy.
                            if (existingGroup > 0) throw new InvalidOperationException("A native copy reused a live campaign body.");
                            RetireActor(body.GetInstanceID());
                        }
                        _handoffSources.Remove(body.GetInstanceID());
                    }
                    var source = ticket.Owner;
                    var owner = new Combatant
                    {
                        Id = -ticket.Token,
                        Side = source.Side,
                        PartyId = source.PartyId,
                        UnitId = source.UnitId,
                        Group = source.Group,
                        Slots = source.Slots,
                        Workload = source.Workload
                    };
                    BindBodies(owner, ticket.Result);
                    retainedTemporary = true;
                }
                _lastCasualtyTime = BattleSeconds;
            }
            catch (Exception spawnFailure)
            {
                RemoveUnboundBundle(ticket.Result);
                Crash(spawnFailure);
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions. A reserved temporary
                // slot is freed unless a bound copy now owns it.
                if (ticket.Token > 0 && !retainedTemporary) Scheduler.ReleaseTemporary(ticket.Token);
            }
        }
        void RemoveUnboundBundle(Unit root)
        {
            // Bodies already registered to a group are left alone, so only orphaned parts are
            // destroyed.
            foreach (var body in BodyBundle(root))
                if (!_actorRegistry.TryGetGroup(body.GetInstanceID(), out _))
                    TabsAdapter.RemoveUnit(body);
        }
        static bool ActorDown(Unit body) => TabsAdapter.IsDown(body) || !body.gameObject.activeInHierarchy;
    }
}
