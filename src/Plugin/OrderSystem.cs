/*
 * Holds the player's orders for their own units in a battle and turns them into steering every
 * tick. The session registers units with Track. Command, CommandFormation, CommandFire and
 * SetRoute write per-group state, while CommandCombatants writes per-combatant orders. These come
 * first until a later group command or RetreatEverything clears them. Each order takes a revision
 * from one shared counter. Tick lays the ordered men out in the order's shape and sets where they
 * look and how fast they move. Native and Charge orders leave units to their own AI, and units the
 * session doesn't mark commandable are never steered.
 */
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>The player's orders in a fight: groups chosen by number key, what each group was told (move,
    /// hold, retreat, formation, fire, siege routes), and the steering of the units that follow an order.</summary>
    internal sealed class OrderSystem
    {
        /// <summary>
        /// This fixed list sets the order in which TargetGroups returns groups.
        /// </summary>
        public static readonly string[] Groups = { "Infantry", "Ranged", "Cavalry", "Support", "Monsters", "Siege" };

        /// <summary>
        /// Tick groups men by which Orders instance they follow, by reference. A group's men share
        /// one formation, while each combatant given its own order moves alone.
        /// </summary>
        sealed class Orders
        {
            public GroupOrder Order;
            public Vector3? Point;
            public Vector3 Facing;
            /// <summary>
            /// Taken from _revision when the order is given; per-combatant move targets also use it
            /// as their key.
            /// </summary>
            public int Revision;
            /// <summary>
            /// Null means Tick lays the men out as a Line.
            /// </summary>
            public DeploymentFormation? Formation;
        }
        sealed class GroupState
        {
            public Orders Move = new Orders();
            public FireOrder Fire;
            public string Focus;
            /// <summary>
            /// Routes are flags, and a new group starts with all of them allowed.
            /// </summary>
            public SiegeRoutes Routes = SiegeRoutes.All;
        }
        sealed class Tracked { public Unit Unit; public Combatant C; }

        /// <summary>
        /// Step is how far Advance and Fall back move the point along the facing. Arrive is the
        /// flat distance at which a man stops and turns. RetreatReach is how close to RetreatPoint
        /// counts as having left the field.
        /// </summary>
        const float Step = 10f, Arrive = 1.5f, RetreatReach = 4f;
        readonly BattleSession _s;
        readonly Dictionary<int, Tracked> _tracked = new Dictionary<int, Tracked>();
        readonly Dictionary<string, GroupState> _groups = new Dictionary<string, GroupState>();
        /// <summary>
        /// Per-combatant orders, looked up by combatant id, override the group's move state in
        /// OrdersOf.
        /// </summary>
        readonly Dictionary<int, Orders> _combatantOrders = new Dictionary<int, Orders>();
        readonly HashSet<string> _selected = new HashSet<string>();
        /// <summary>
        /// Ids already reported by RetreatedOut, so that each one is reported once.
        /// </summary>
        readonly HashSet<int> _retreatedOut = new HashSet<int>();
        int _revision;
        /// <summary>
        /// Set by RetreatEverything and kept until Clear, so AnyRetreat stays true even after the
        /// groups get new orders.
        /// </summary>
        bool _retreatAll;
        /// <summary>
        /// Centre also falls back to this point when a group has no standing men.
        /// </summary>
        public Vector3 RetreatPoint;

        public OrderSystem(BattleSession session) { _s = session; }

        public static string OrderName(GroupOrder order)
        {
            switch (order)
            {
                case GroupOrder.Native: return "Default AI";
                case GroupOrder.FallBack: return "Fall back";
                default: return order.ToString();
            }
        }

        public static string FormationName(DeploymentFormation formation) => formation == DeploymentFormation.ShieldWall ? "Shield wall" : formation.ToString();

        public bool AnyRetreat => _retreatAll || _groups.Values.Any(g => g.Move.Order == GroupOrder.Retreat) || _combatantOrders.Values.Any(o => o.Order == GroupOrder.Retreat);

        /// <summary>
        /// Units are keyed by instance id; tracking the same unit again replaces its entry.
        /// </summary>
        public void Track(Unit unit, Combatant c) { if (unit != null && c != null) _tracked[unit.GetInstanceID()] = new Tracked { Unit = unit, C = c }; }
        public void UntrackActor(int actor) { _tracked.Remove(actor); }

        public void Clear()
        {
            _tracked.Clear(); _groups.Clear(); _combatantOrders.Clear(); _selected.Clear(); _retreatedOut.Clear();
            _retreatAll = false;
        }

        public bool IsSelected(string group) => _selected.Contains(group);
        public void ToggleGroup(string group) { if (!_selected.Remove(group)) _selected.Add(group); }
        public void SelectAll() { foreach (var g in Groups) _selected.Add(g); }

        /// <summary>The chosen groups on the field, or every own group there when none is chosen.</summary>
        public IEnumerable<string> TargetGroups()
        {
            // Only groups with a commanded unit count. If the selection names none of them, every
            // present group is the target.
            var present = new HashSet<string>(Commanded.Select(t => t.C.Group));
            var chosen = Groups.Where(g => present.Contains(g) && _selected.Contains(g)).ToList();
            return chosen.Count > 0 ? chosen : Groups.Where(present.Contains).ToList();
        }

        /// <summary>
        /// Creates the state on first use, so even reading a group's fire or routes adds an entry;
        /// a null group shares the empty-string entry.
        /// </summary>
        GroupState Group(string group) => _groups.TryGetValue(group ?? "", out var g) ? g : _groups[group ?? ""] = new GroupState();

        public bool Command(GroupOrder order, Vector3? point, out string message)
        {
            message = "";
            var targets = TargetGroups().ToList();
            if (targets.Count == 0) return false;
            if ((order == GroupOrder.Move || order == GroupOrder.Face) && point == null) { message = "The order needs a point on the ground."; return false; }
            if (order == GroupOrder.Follow && _s.FollowLeader() == null) { message = "There is no hero of yours to follow."; return false; }
            // The whole command uses one revision across all the target groups.
            _revision++;
            foreach (var g in targets)
            {
                var state = Group(g).Move;
                state.Order = order;
                state.Revision = _revision;
                // Without a point, the group holds where its standing men are now.
                state.Point = point ?? Centre(g);
                // Face turns from the group's centre toward the clicked point; every other order
                // faces from the centre toward the enemy.
                state.Facing = order == GroupOrder.Face && point != null ? Flat(point.Value - Centre(g)) : _s.EnemyDirectionFrom(Centre(g));
                // Advance and Fall back replace the point with one Step along or against the
                // facing. For example, centre (5,0,5) with facing (0,0,1) gives (5,0,15) for
                // Advance.
                if (order == GroupOrder.Advance || order == GroupOrder.FallBack)
                    state.Point = Centre(g) + state.Facing * (order == GroupOrder.Advance ? Step : -Step);
                if (order == GroupOrder.Retreat) _s.OnGroupRetreat(g);
                // Clearing the group's per-combatant orders makes all its men follow the new group
                // order.
                foreach (var t in Commanded.Where(t => t.C.Group == g)) _combatantOrders.Remove(t.C.Id);
            }
            return true;
        }

        /// <summary>An order for chosen combatants alone (the orders queued while deploying).</summary>
        public void CommandCombatants(int[] ids, GroupOrder order, Vector3? point)
        {
            _revision++;
            foreach (int id in ids)
            {
                // A combatant that isn't tracked gets Vector3.zero as its position.
                var at = Commanded.Where(t => t.C.Id == id).Select(t => t.Unit.Position()).FirstOrDefault();
                _combatantOrders[id] = new Orders { Order = order, Point = point ?? at, Revision = _revision, Facing = _s.EnemyDirectionFrom(point ?? at) };
            }
        }

        public bool CommandFormation(DeploymentFormation formation)
        {
            var targets = TargetGroups().ToList();
            foreach (var g in targets)
            {
                var state = Group(g).Move;
                state.Formation = formation;
                // Tick doesn't steer Native or Charge, so a formation given under those orders
                // switches the group to Hold at its centre for the formation to take effect.
                if (state.Order == GroupOrder.Native || state.Order == GroupOrder.Charge)
                {
                    state.Order = GroupOrder.Hold;
                    state.Point = Centre(g);
                    state.Facing = _s.EnemyDirectionFrom(Centre(g));
                }
            }
            return targets.Count > 0;
        }

        public bool CommandFire(FireOrder fire, string focus, IEnumerable<string> groups)
        {
            var targets = (groups ?? TargetGroups()).ToList();
            // A focus group is kept only for the Focus order.
            foreach (var g in targets) { Group(g).Fire = fire; Group(g).Focus = fire == FireOrder.Focus ? focus : null; }
            return targets.Count > 0;
        }

        /// <summary>The fire order over a unit, the enemy group it focuses on, and the unit itself.</summary>
        public bool FireFor(UnitAPI api, out FireOrder order, out string group, out Unit self)
        {
            // Untracked or uncommandable units return false with these defaults.
            order = FireOrder.AtWill; group = null; self = null;
            if (api == null || api.unit == null || !_tracked.TryGetValue(api.unit.GetInstanceID(), out var t) || !_s.IsCommandable(t.C)) return false;
            var state = Group(t.C.Group);
            order = state.Fire; group = state.Focus; self = t.Unit;
            return true;
        }

        public FireOrder? CommonFire(List<string> groups)
        {
            // Null when the groups disagree or the list is empty.
            var fires = groups.Select(g => Group(g).Fire).Distinct().ToList();
            return fires.Count == 1 ? fires[0] : (FireOrder?)null;
        }

        public string FocusOf(string group) => Group(group).Focus;
        public SiegeRoutes RoutesOf(string group) => Group(group).Routes;
        /// <summary>
        /// True only when every group allows the route, and also true when there are no groups.
        /// </summary>
        public bool RouteAllowed(SiegeRoutes route, IEnumerable<string> groups) => (groups ?? TargetGroups()).All(g => (Group(g).Routes & route) != 0);

        public bool SetRoute(SiegeRoutes route, bool allow, IEnumerable<string> groups)
        {
            var targets = (groups ?? TargetGroups()).ToList();
            // Allowing sets the route's bit, and forbidding clears it.
            foreach (var g in targets) Group(g).Routes = allow ? Group(g).Routes | route : Group(g).Routes & ~route;
            return targets.Count > 0;
        }

        public GroupOrder OrderOfCombatant(Combatant c) => c == null ? GroupOrder.Native : OrdersOf(c).Order;

        /// <summary>Whether an order steers the unit instead of its own AI (Default AI and Charge leave it be).</summary>
        public bool HasOverride(UnitAPI api)
        {
            if (api == null || api.unit == null || !_tracked.TryGetValue(api.unit.GetInstanceID(), out var t) || !_s.IsCommandable(t.C)) return false;
            var order = OrdersOf(t.C).Order;
            return order != GroupOrder.Native && order != GroupOrder.Charge;
        }

        public void RetreatEverything()
        {
            _retreatAll = true;
            _revision++;
            // Only groups with a commanded unit right now are switched, all under one revision.
            // Clearing the per-combatant orders makes every man follow his group's retreat.
            foreach (var g in Commanded.Select(t => t.C.Group).Distinct().ToList()) { Group(g).Move.Order = GroupOrder.Retreat; Group(g).Move.Revision = _revision; }
            _combatantOrders.Clear();
        }

        /// <summary>The combatants whose men have reached the retreat point, each once.</summary>
        public IEnumerable<int> RetreatedOut()
        {
            // The list is built at once so that _retreatedOut.Add runs now. Add comes last in the
            // condition, so an id is recorded only for a standing man within RetreatReach of
            // RetreatPoint, measured on the ground plane.
            var done = Commanded.Where(t => OrdersOf(t.C).Order == GroupOrder.Retreat && !t.Unit.IsDown()
                && Flat(t.Unit.Position() - RetreatPoint).magnitude < RetreatReach && _retreatedOut.Add(t.C.Id)).Select(t => t.C.Id).ToList();
            return done;
        }

        public IEnumerable<MoveOrderTarget> GetMoveTargets()
        {
            // Group targets are keyed by group name. Per-combatant targets are keyed by revision,
            // so every combatant ordered in one call shares one key.
            foreach (var pair in _groups)
                if (pair.Value.Move.Order == GroupOrder.Move && pair.Value.Move.Point.HasValue)
                    yield return new MoveOrderTarget("move-" + pair.Key, pair.Value.Move.Point.Value, pair.Value.Move.Revision);
            foreach (var pair in _combatantOrders)
                if (pair.Value.Order == GroupOrder.Move && pair.Value.Point.HasValue)
                    yield return new MoveOrderTarget("move-" + pair.Value.Revision, pair.Value.Point.Value, pair.Value.Revision);
        }

        /// <summary>Steers every ordered unit: walk to its place in the order's shape, then face the way it was told.</summary>
        public void Tick(float battleSeconds)
        {
            // Drops units whose objects have been destroyed.
            foreach (var key in _tracked.Where(p => p.Value.Unit == null).Select(p => p.Key).ToList()) _tracked.Remove(key);
            var leader = _s.FollowLeader();
            // Downed units, units without an api and possessed units are skipped.
            foreach (var byGroup in Commanded.Where(t => !t.Unit.IsDown() && t.Unit.api != null && !t.Unit.api.IsPossessed).GroupBy(t => OrdersOf(t.C)))
            {
                var orders = byGroup.Key;
                if (orders.Order == GroupOrder.Native || orders.Order == GroupOrder.Charge) continue;
                // Sorting by id keeps each man in the same slot from tick to tick.
                var men = byGroup.OrderBy(t => t.C.Id).ToList();
                // Retreat heads for RetreatPoint, and Follow stands three times the flattened
                // enemy direction behind the leader. Any other order, or Follow with no leader,
                // uses the order's point, or the first man's position when there is none.
                Vector3 anchor = orders.Order == GroupOrder.Retreat ? RetreatPoint
                    : orders.Order == GroupOrder.Follow && leader != null ? leader.Position() - Flat(_s.EnemyDirectionFrom(leader.Position())) * 3f
                    : orders.Point ?? men[0].Unit.Position();
                Vector3 facing = orders.Facing.sqrMagnitude > 0.01f ? orders.Facing : _s.EnemyDirectionFrom(anchor);
                for (int i = 0; i < men.Count; i++)
                {
                    var t = men[i];
                    // Retreating men all head for the same point with no formation. Other men take
                    // their slot, spaced 2.5 times their formation radius.
                    Vector3 goal = orders.Order == GroupOrder.Retreat ? anchor : anchor + Slot(orders.Formation ?? DeploymentFormation.Line, i, men.Count, facing, (float)_s.FormationRadius(t.C.Id) * 2.5f);
                    Vector3 from = t.Unit.Position();
                    // In a siege, a waypoint from the session can replace the goal.
                    if (_s.IsSiegeBattle && _s.TrySiegeOrderWaypoint(t.Unit, from, goal, out var waypoint)) goal = waypoint;
                    Vector3 way = Flat(goal - from);
                    // Within Arrive, a man stops and looks along the order's facing; otherwise he
                    // walks at full speed looking where he is going.
                    bool there = way.magnitude < Arrive;
                    t.Unit.api.SetLookDirection(there ? facing : way.normalized, true);
                    t.Unit.api.SetMovementSpeed(there ? 0f : 1f, true);
                }
            }
        }

        /// <summary>The tracked units the player commands; the enemy's keep the game's own behaviour.</summary>
        IEnumerable<Tracked> Commanded => _tracked.Values.Where(t => _s.IsCommandable(t.C));

        Orders OrdersOf(Combatant c) => _combatantOrders.TryGetValue(c.Id, out var o) ? o : Group(c.Group).Move;

        Vector3 Centre(string group)
        {
            var men = Commanded.Where(t => t.C.Group == group && !t.Unit.IsDown()).Select(t => t.Unit.Position()).ToList();
            // With no standing men, the centre falls back to RetreatPoint.
            return men.Count == 0 ? RetreatPoint : men.Aggregate(Vector3.zero, (a, b) => a + b) / men.Count;
        }

        /// <summary>The i-th of n places in a shape around its centre, facing forward, spacing apart.</summary>
        static Vector3 Slot(DeploymentFormation formation, int i, int n, Vector3 forward, float spacing)
        {
            // A forward with almost no flat length is replaced by Vector3.forward.
            forward = Flat(forward).sqrMagnitude > 0.01f ? Flat(forward).normalized : Vector3.forward;
            // Forward turned a quarter clockwise seen from above: forward (0,0,1) gives right
            // (1,0,0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            int columns;
            // Grid shapes differ in column count and spacing. Shield wall packs tighter in up to
            // two ranks, and Loose and Scatter spread wider, about √(2n) across. Column is at most
            // three wide, Square about √n wide, and the default Line is up to three ranks deep.
            switch (formation)
            {
                case DeploymentFormation.ShieldWall: spacing *= 0.7f; columns = Mathf.Max(1, (int)System.Math.Ceiling(n / 2f)); break;
                case DeploymentFormation.Loose: case DeploymentFormation.Scatter: spacing *= 1.8f; columns = Mathf.Max(1, (int)System.Math.Ceiling(Mathf.Sqrt(n * 2f))); break;
                case DeploymentFormation.Column: columns = Mathf.Min(n, 3); break;
                case DeploymentFormation.Square: columns = Mathf.Max(1, (int)System.Math.Ceiling(Mathf.Sqrt(n))); break;
                case DeploymentFormation.Circle:
                    // Circle spaces the men evenly round a ring whose circumference gives each man
                    // about one spacing, with a radius of at least one spacing; n = 12 with
                    // spacing 2 gives a radius of 24 / 2π ≈ 3.82.
                    float angle = i * Mathf.PI * 2f / Mathf.Max(1, n), radius = Mathf.Max(spacing, n * spacing / (2f * Mathf.PI));
                    return right * (Mathf.Cos(angle) * radius) + forward * (Mathf.Sin(angle) * radius);
                case DeploymentFormation.Wedge:
                    // Wedge fills triangular rows from the tip, and row r holds r + 1 men. So i =
                    // 0 is the tip, i = 1 and 2 sit at -0.5 and +0.5 spacing one row back, and i =
                    // 3 starts row 2.
                    int row = (int)System.Math.Floor((Mathf.Sqrt(8f * i + 1f) - 1f) / 2f), place = i - row * (row + 1) / 2;
                    return right * ((place - row / 2f) * spacing) - forward * (row * spacing);
                default: columns = Mathf.Max(1, (int)System.Math.Ceiling(n / 3f)); break;
            }
            // Rows fill from the front, and a short last row is centred on its own count. For
            // example, Line with n = 7 has three columns, so i = 6 stands alone in row 2, at
            // offset 0 and two spacings back; the jitter is added both sideways and backwards.
            int r = i / columns, c = i % columns;
            int inRow = Mathf.Min(columns, n - r * columns);
            float jitter = (float)DeploymentLayout.Jitter(formation, i, spacing);
            return right * ((c - (inRow - 1) / 2f) * spacing + jitter) - forward * (r * spacing + jitter);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
