using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private void BeginDeployment()
        {
            // The area is framed along the line between the two zones. Forward points from the
            // player's zone towards the enemy's, and right is forward turned a quarter clockwise.
            // Example: player zone at z = -100 and enemy at z = 100 give center (0,0), forward
            // (0,1), right (1,0), and depth max(45, 100 + 35) = 135.
            FieldZone playerZone = _zones.First(z => z.Side == Plan.PlayerSide);
            FieldZone enemyZone = _zones.First(z => z.Side != Plan.PlayerSide);
            Vec2 center = new Vec2(
                (playerZone.Center.x + enemyZone.Center.x) * 0.5,
                (playerZone.Center.z + enemyZone.Center.z) * 0.5);
            Vec2 forward = new Vec2(
                enemyZone.Center.x - playerZone.Center.x,
                enemyZone.Center.z - playerZone.Center.z).Normalized;
            Vec2 right = new Vec2(forward.Y, -forward.X);
            double width = 30d;
            double depth = Math.Max(
                45d,
                Vec2.Distance(center, new Vec2(playerZone.Center.x, playerZone.Center.z)) + 35d);
            // Widens and deepens the area so every troop already placed stays inside it, with an
            // 8-unit margin beyond its radius. Depth is measured behind the center, against
            // forward.
            foreach (Combatant combatant in Manifest.OnSide(Plan.PlayerSide))
            {
                DeploymentPlacement settled;
                if (!_deployment.TryGetValue(combatant.Id, out settled))
                {
                    continue;
                }
                Vec2 relative = settled.Position - center;
                width = Math.Max(
                    width,
                    Math.Abs(Vec2.Dot(relative, right)) + settled.Radius + 8d);
                depth = Math.Max(
                    depth,
                    -Vec2.Dot(relative, forward) + settled.Radius + 8d);
            }
            double safetyDepth = 4d;
            // Siege battles ignore the zone geometry and the loop above. They use a fixed frame
            // around the origin, sized by whether the player attacks or defends.
            if (IsSiegeBattle)
            {
                center = Vec2.Zero;
                forward = new Vec2(0d, Plan.PlayerSide == BattleSide.Attacker ? 1 : -1);
                right = new Vec2(forward.Y, -forward.X);
                width = 65d;
                depth = Plan.PlayerSide == BattleSide.Attacker ? 92 : 66;
                safetyDepth = Plan.PlayerSide == BattleSide.Attacker ? 59 : 18;
            }
            _deploymentArea = new DeploymentArea(center, forward, width, depth, safetyDepth);
            _deploymentBoundary.Clear();
            // Corners of the allowed band: width to each side of the center, from safetyDepth to
            // depth behind it. A corner the ground probe cannot resolve keeps its requested
            // height.
            foreach (Vec2 corner in new[]
            {
                center - right * width - forward * safetyDepth,
                center + right * width - forward * safetyDepth,
                center + right * width - forward * depth,
                center - right * width - forward * depth
            })
            {
                Vector3 requested = new Vector3(
                    (float)corner.X, playerZone.Center.y, (float)corner.Y);
                Vector3 g;
                _deploymentBoundary.Add(
                    TabsAdapter.Ground(requested, out g) ? g : requested);
            }

            _deploymentControls = DeploymentNativeControl.Enter();
            Phase = BattlePhase.Deploying;
            Status = "";
            _plugin.Log.LogInfo(
                "[battle] waiting for player deployment; the reinforcement clock is stopped.");
        }

        public void SelectDeploymentUnit(int id, bool additive)
        {
            if (Phase != BattlePhase.Deploying ||
                !DeployableTroops.Any(c => c.Id == id))
            {
                return;
            }

            DeploymentMoveTargeting = false;
            if (!additive)
            {
                DeploymentSelection.Clear();
            }

            // With shift held, clicking a selected unit deselects it, because Remove succeeds and
            // Add is skipped. Without shift the selection becomes exactly this unit.
            if (!additive || !DeploymentSelection.Remove(id))
            {
                DeploymentSelection.Add(id);
            }
            ForgetPendingFormationIfSelectionChanged();
            DeploymentFeedback = "";
            _deploymentPreview.Clear();
            // Zeroing the throttle makes the next update recompute the preview immediately.
            _nextDeploymentPreview = 0f;
        }

        public void SelectDeploymentGroup(string group, bool additive = false)
        {
            if (Phase != BattlePhase.Deploying)
            {
                return;
            }

            DeploymentMoveTargeting = false;
            if (!additive)
            {
                DeploymentSelection.Clear();
            }

            foreach (Combatant combatant in
                DeployableTroops.Where(c => c.Group == group))
            {
                DeploymentSelection.Add(combatant.Id);
            }
            ForgetPendingFormationIfSelectionChanged();
            DeploymentFeedback = "";
            _deploymentPreview.Clear();
            _nextDeploymentPreview = 0f;
        }

        public void SelectAllDeployment()
        {
            if (Phase != BattlePhase.Deploying)
            {
                return;
            }

            DeploymentMoveTargeting = false;
            DeploymentSelection.Clear();
            foreach (Combatant combatant in DeployableTroops)
            {
                DeploymentSelection.Add(combatant.Id);
            }
            ForgetPendingFormationIfSelectionChanged();
            DeploymentFeedback = "";
            _deploymentPreview.Clear();
            _nextDeploymentPreview = 0f;
        }

        public bool RequestBattleStart()
        {
            // The flag blocks a second start request, for example Return pressed twice before the
            // phase changes.
            if (Phase != BattlePhase.Deploying || _deploymentStartRequested)
            {
                return false;
            }
            // Starting needs every deployed unit to still exist. A null entry means the scene lost
            // one of them.
            if (_units.Count == 0 || _units.Values.Any(u => u == null))
            {
                DeploymentFeedback = "A deployed unit is missing. Cancel and prepare the battle again.";
                return false;
            }
            _deploymentStartRequested = true;
            DeploymentMoveTargeting = false;
            _deploymentPreview.Clear();
            Phase = BattlePhase.Placing;
            Status = "Starting battle…";
            return true;
        }

        private void EndDeployment()
        {
            // Releases the native deployment controls and clears all selection and formation
            // state, so a later deployment starts empty.
            _deploymentControls?.Dispose();
            _deploymentControls = null;
            DeploymentMoveTargeting = false;
            _deploymentPreview.Clear();
            DeploymentSelection.Clear();
            _pendingFormation = null;
            _deploymentFormationSettings.Clear();
            _deploymentFormationHeadings.Clear();
        }

        public bool DeploymentLooking
        {
            get
            {
                return Phase == BattlePhase.Deploying &&
                    _deploymentControls != null && _deploymentControls.Looking;
            }
        }

        internal static bool DeploymentPointerKey
        {
            get
            {
                return Input.GetKey(KeyCode.LeftAlt) ||
                    Input.GetKey(KeyCode.RightAlt);
            }
        }

        public bool DeploymentAiming
        {
            get
            {
                // Holding Alt frees the pointer while looking. Otherwise input aims from the
                // screen center.
                return DeploymentLooking && _deploymentHud && !DeploymentPointerKey;
            }
        }

        public bool DeploymentPointerFree
        {
            get { return DeploymentLooking && !DeploymentAiming; }
        }

        internal void UpdateDeploymentInput(
            bool pointerOverUi, bool hudOpen = true)
        {
            if (Phase != BattlePhase.Deploying)
            {
                return;
            }
            _deploymentHud = hudOpen;

            if (Input.GetKeyDown(KeyCode.F) && _deploymentControls != null)
            {
                try { _deploymentControls.ToggleLook(); }
                catch (Exception e)
                {
                    _plugin.Log.LogWarning(
                        "[battle] free camera: " +
                        (e.InnerException ?? e).Message);
                }
            }

            bool looking = DeploymentLooking;
            bool aiming = DeploymentAiming;
            // When aiming, the UI is not under the pointer, because the ray comes from the screen
            // center.
            if (aiming)
            {
                pointerOverUi = false;
            }
            _deploymentControls?.Tick(!pointerOverUi || looking, looking && !aiming);

            // Escape only cancels move targeting and consumes the frame's input.
            if (DeploymentMoveTargeting && Input.GetKeyDown(KeyCode.Escape))
            {
                CancelDeploymentMove();
                return;
            }

            bool additive = Input.GetKey(KeyCode.LeftShift) ||
                Input.GetKey(KeyCode.RightShift);
            for (int i = 0; i < OrderSystem.Groups.Length; i++)
            {
                // Number keys from 1 upward select groups by their index in OrderSystem.Groups.
                // Shift adds to the current selection.
                if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                {
                    SelectDeploymentGroup(OrderSystem.Groups[i], additive);
                }
            }
            if (Input.GetKeyDown(KeyCode.Alpha0))
            {
                SelectAllDeployment();
            }
            if (Input.GetKeyDown(KeyCode.F1))
            {
                QueueDeploymentOrder(GroupOrder.Hold);
            }
            if (Input.GetKeyDown(KeyCode.F2))
            {
                QueueDeploymentOrder(GroupOrder.Native);
            }
            if (Input.GetKeyDown(KeyCode.F4))
            {
                QueueDeploymentOrder(GroupOrder.Retreat);
            }
            if (Input.GetKeyDown(KeyCode.F5))
            {
                QueueDeploymentOrder(GroupOrder.Charge);
            }
            if (Input.GetKeyDown(KeyCode.F8))
            {
                QueueDeploymentOrder(GroupOrder.Follow);
            }
            if (Input.GetKeyDown(KeyCode.Q))
            {
                RotateDeployment(-15);
            }
            if (Input.GetKeyDown(KeyCode.E))
            {
                RotateDeployment(15f);
            }
            if (Input.GetKeyDown(KeyCode.Return))
            {
                RequestBattleStart();
                return;
            }
            if (DeploymentMoveTargeting && Input.GetMouseButtonDown(1))
            {
                CancelDeploymentMove();
                return;
            }
            if (pointerOverUi)
            {
                return;
            }

            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            // RaycastAll returns hits in no particular order. They are sorted so index 0 is the
            // nearest hit.
            RaycastHit[] hits = Physics.RaycastAll(
                camera.ScreenPointToRay(aiming
                    ? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)
                    : Input.mousePosition),
                1000f, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).ToArray();
            bool order = Input.GetKeyDown(KeyCode.F3) ||
                (DeploymentMoveTargeting && Input.GetMouseButtonDown(0));

            if (Input.GetMouseButtonDown(0) && !DeploymentMoveTargeting)
            {
                Unit clicked = hits.Length > 0 && hits[0].collider != null
                    ? hits[0].collider.GetComponentInParent<Unit>() : null;
                int id;
                if (clicked != null && _actorRegistry.TryGetGroup(
                    clicked.GetInstanceID(), out id))
                {
                    SelectDeploymentUnit(id, additive);
                }
                else if (!additive)
                {
                    DeploymentSelection.Clear();
                    _pendingFormation = null;
                    DeploymentFeedback = "";
                }
            }

            if (DeploymentSelection.Count == 0)
            {
                _deploymentPreview.Clear();
                if (order)
                {
                    DeploymentFeedback = "Select troops before giving an order.";
                }
                return;
            }

            // The first non-unit surface under the ray is treated as the ground. A normal with y
            // below 0.8 means a slope steeper than about 37 degrees, which is rejected.
            RaycastHit terrain = hits.FirstOrDefault(h =>
                h.collider != null &&
                h.collider.GetComponentInParent<Unit>() == null);
            if (terrain.collider == null || terrain.normal.y < 0.8f)
            {
                _deploymentPreview.Clear();
                if (order)
                {
                    DeploymentFeedback = "Choose clear, level ground for the move order.";
                }
                else if (Input.GetMouseButtonDown(1))
                {
                    DeploymentFeedback = "Choose clear, level ground inside your deployment area.";
                }
                return;
            }
            if (order)
            {
                QueueDeploymentOrder(GroupOrder.Move, terrain.point);
                return;
            }
            if (DeploymentMoveTargeting)
            {
                return;
            }
            // The preview refreshes at most every 0.1 s of unscaled time. A right-click commit
            // bypasses the throttle so it always uses a fresh proposal.
            bool commit = Input.GetMouseButtonDown(1);
            if (!commit && Time.unscaledTime < _nextDeploymentPreview)
            {
                return;
            }
            _nextDeploymentPreview = Time.unscaledTime + 0.1f;

            Vec2 target = new Vec2(terrain.point.x, terrain.point.z);
            List<DeploymentPlacement> proposed;
            Dictionary<int, Vector3> positions;
            string reason;
            bool valid = ProposeDeployment(target, 0, out proposed, out positions, out reason);
            DeploymentPreviewValid = valid;
            _deploymentPreview.Clear();
            // The preview shows the positions even when the proposal is invalid.
            foreach (KeyValuePair<int, Vector3> e in positions)
            {
                _deploymentPreview[e.Key] = e.Value;
            }
            if (!commit)
            {
                return;
            }
            // Ids are sorted so placement follows a stable order.
            int[] selected = DeploymentSelection.OrderBy(id => id).ToArray();
            if (!valid)
            {
                DeploymentFeedback = reason;
                return;
            }
            if (ApplyDeployment(proposed, positions, selected))
            {
                CommitPendingFormation(selected);
            }
        }

        /// <summary>
        /// turn is in degrees. If the layout transform produced nothing, no positions are computed
        /// and its reason is returned. When both checks fail, the layout reason wins over the
        /// ground reason.
        /// </summary>
        private bool ProposeDeployment(
            Vec2 target, double turn, out List<DeploymentPlacement> proposed,
            out Dictionary<int, Vector3> positions, out string reason)
        {
            bool valid = DeploymentLayout.TryTransform(
                DeploymentLayoutForSelection(), DeploymentSelection, target, turn,
                _deploymentArea, out proposed, out reason);
            positions = new Dictionary<int, Vector3>();
            if (proposed == null)
            {
                return false;
            }
            string groundReason;
            bool grounded = DeploymentGround(
                proposed, DeploymentSelection, positions, out groundReason);
            if (valid && !grounded)
            {
                reason = groundReason;
            }
            return valid && grounded;
        }

        /// <summary>
        /// Returns true when there are no selected placements. Each placement gets a position even
        /// when it fails, so the preview can still draw it. Reason holds the last failure found.
        /// </summary>
        private bool DeploymentGround(
            IEnumerable<DeploymentPlacement> layout, ICollection<int> selected,
            Dictionary<int, Vector3> positions, out string reason)
        {
            bool valid = true;
            reason = "";
            foreach (DeploymentPlacement placement in
                layout.Where(p => selected.Contains(p.CombatantId)))
            {
                // The zone height is only the starting height for the ground probe.
                Vector3 requested = new Vector3(
                    (float)placement.Position.X,
                    _zones[0].Center.y,
                    (float)placement.Position.Y);
                Vector3 ground;
                bool sound = TabsAdapter.Ground(requested, out ground);
                // In a siege, ground more than 0.3 away from the siege origin's height counts as
                // unsound.
                if (sound && IsSiegeBattle &&
                    Math.Abs(ground.y - SiegeOrigin.y) > 0.3f)
                {
                    sound = false;
                }
                positions[placement.CombatantId] = sound ? ground : requested;
                float footprint = (float)placement.Radius;
                // Four points at the footprint radius must all resolve to ground within
                // ReachHeight of the center. This rejects cliff edges and steps.
                foreach (Vector3 direction in new[]
                {
                    Vector3.forward, Vector3.back, Vector3.left, Vector3.right
                })
                {
                    Vector3 sampled;
                    if (sound && (!TabsAdapter.Ground(
                            requested + direction * footprint, out sampled) ||
                        Math.Abs(sampled.y - ground.y) > ReachHeight))
                    {
                        sound = false;
                    }
                }
                if (sound)
                {
                    // Box centered above the ground, just under the footprint's width. Non-unit
                    // colliders reaching more than 0.7 above the ground count as obstacles, while
                    // units may overlap.
                    Collider[] overlaps = Physics.OverlapBox(
                        ground + Vector3.up * (0.6f + 0.35f),
                        new Vector3(footprint * 0.9f, 0.6f, footprint * 0.9f),
                        Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                    sound = !overlaps.Any(c =>
                        c != null && c.GetComponentInParent<Unit>() == null &&
                        c.bounds.max.y > ground.y + 0.7f);
                }
                if (sound && IsSiegeBattle && _siegeNavigation != null &&
                    !_siegeNavigation.IsFlatDeploymentGround(ground, footprint))
                {
                    valid = false;
                    reason = "Keep the ram's and siege towers' lanes clear.";
                }
                else if (!sound)
                {
                    valid = false;
                    reason = "Choose clear, level ground away from cliffs and obstacles.";
                }
            }
            return valid;
        }

        public void RotateDeployment(float degrees)
        {
            if (Phase != BattlePhase.Deploying || DeploymentSelection.Count == 0)
            {
                return;
            }
            int[] headingSelection;
            if (!TryDeploymentFormationSelection(out headingSelection))
            {
                return;
            }
            // A pending formation is turned in place of the placed troops.
            if (RotatePendingFormation(degrees))
            {
                return;
            }
            int[] selected = headingSelection;
            // Placed troops turn about the centroid of their current positions.
            Vec2 centroid = DeploymentLayout.Centroid(_deployment.Values
                .Where(p => DeploymentSelection.Contains(p.CombatantId)).ToList());
            List<DeploymentPlacement> proposed;
            Dictionary<int, Vector3> positions;
            string reason;
            if (ProposeDeployment(centroid, degrees, out proposed, out positions, out reason))
            {
                if (ApplyDeployment(proposed, positions, selected))
                {
                    // Headings change only after the units were actually re-placed.
                    foreach (int id in headingSelection)
                    {
                        _deploymentFormationHeadings[id] = DeploymentLayout.NormalizeDegrees(
                            DeploymentHeading(id) + degrees);
                    }
                }
            }
            else
            {
                DeploymentFeedback = reason;
            }
        }

        public void ResetDeployment()
        {
            if (Phase != BattlePhase.Deploying)
            {
                return;
            }
            int[] selected = DeployableTroops.Select(c => c.Id).ToArray();
            Dictionary<int, Vector3> positions = new Dictionary<int, Vector3>();
            // All deployable troops go back to their opening placements. Other entries are kept as
            // they are.
            List<DeploymentPlacement> proposed = _deployment.Values
                .Select(p => selected.Contains(p.CombatantId) ? _openingDeployment[p.CombatantId] : p)
                .ToList();
            string reason;
            // Both the area and the ground are checked before anything is spawned.
            if (!DeploymentLayout.TryValidate(proposed, selected, _deploymentArea, out reason) ||
                !DeploymentGround(proposed, selected, positions, out reason))
            {
                DeploymentFeedback = reason;
                return;
            }
            if (ApplyDeployment(proposed, positions, selected))
            {
                // A reset also drops queued orders and formation edits, and restores the opening
                // headings.
                ClearQueuedDeploymentOrders();
                _pendingFormation = null;
                _deploymentFormationSettings.Clear();
                foreach (int id in selected)
                {
                    _deploymentFormationHeadings[id] = _openingDeployment[id].YawDegrees;
                }
            }
        }

        /// <summary>
        /// Placement runs in two phases. First every new unit is spawned while the old ones stay in
        /// place. Only when all spawns succeed are the old units swapped out. A failure in the
        /// first phase therefore leaves the previous deployment fully intact.
        /// </summary>
        private bool ApplyDeployment(
            List<DeploymentPlacement> proposed, Dictionary<int, Vector3> positions,
            int[] selected)
        {
            if (Phase != BattlePhase.Deploying || selected.Length == 0 ||
                selected.Any(id => !IsCommandable(Manifest.Get(id))))
            {
                return false;
            }
            Dictionary<int, Unit> placed = new Dictionary<int, Unit>();
            // Snapshot of every unit's instance id before spawning. On rollback, any non-rider
            // unit missing from this set was created by this call and is removed.
            HashSet<int> before = new HashSet<int>(
                UnityEngine.Object.FindObjectsOfType<Unit>().Select(u => u.GetInstanceID()));
            try
            {
                foreach (DeploymentPlacement placement in proposed
                    .Where(p => selected.Contains(p.CombatantId)))
                {
                    Combatant combatant = Manifest.Get(placement.CombatantId);
                    UnitBlueprint blueprint = BlueprintFor(combatant);
                    if (blueprint == null)
                    {
                        throw new InvalidOperationException("The unit blueprint is unavailable.");
                    }
                    Unit unit;
                    try
                    {
                        unit = TabsAdapter.Place(
                            blueprint, TeamOf(combatant.Side), positions[combatant.Id],
                            Quaternion.Euler(0f, (float)placement.YawDegrees, 0f));
                    }
                    finally
                    {
                        // Runs even when Place throws, so equipment handed out for the spawn is
                        // kept track of on both paths.
                        _equipment.RetainSpawned(combatant);
                    }
                    if (unit == null)
                    {
                        throw new InvalidOperationException("TABS could not place the formation there.");
                    }
                    placed.Add(combatant.Id, unit);
                }
            }
            catch (Exception e)
            {
                foreach (Unit unit in UnityEngine.Object.FindObjectsOfType<Unit>()
                    .Where(u => !u.IsRider && !before.Contains(u.GetInstanceID())).ToArray())
                {
                    DeploymentNativeControl.RemoveUnit(unit);
                }
                DeploymentFeedback = "Placement failed; your previous positions were kept.";
                _plugin.Log.LogWarning("[deployment] rolled back: " + e);
                return false;
            }

            // By this point old units are being torn down. A failure here cannot be rolled back
            // the way spawning can, so it goes to Crash instead of returning feedback.
            try
            {
                foreach (KeyValuePair<int, Unit> entry in placed)
                {
                    Unit old = UnitOf(entry.Key);
                    // The old unit's actors are unregistered from every lookup before the unit
                    // itself is removed. This stops orders and group lookups from pointing at a
                    // removed unit.
                    foreach (int actor in _actorRegistry.GetActors(entry.Key))
                    {
                        int removedGroup;
                        bool removedLast;
                        _actorRegistry.RemoveActor(
                            actor, out removedGroup, out removedLast);
                        _actors.Remove(actor);
                        _actorOwners.Remove(actor);
                        Orders.UntrackActor(actor);
                    }
                    DeploymentNativeControl.RemoveUnit(old);
                    _units[entry.Key] = entry.Value;
                    BindBodies(Manifest.Get(entry.Key), entry.Value);
                }
                // Every proposed entry is stored, not only the selected ones. The proposal is
                // treated as the complete new layout.
                foreach (DeploymentPlacement placement in proposed)
                {
                    _deployment[placement.CombatantId] = placement;
                }
                InvalidateOverlappingDeploymentFormations(selected);
                DeploymentFeedback = "";
                _deploymentPreview.Clear();
                _nextDeploymentPreview = 0f;
                return true;
            }
            catch (Exception e)
            {
                Crash(e);
                return false;
            }
        }

        public bool IsKeepBattle
        {
            get
            {
                return Plan.Encounter.Kind == EncounterKind.Siege && Plan.Encounter.IsKeepBattle;
            }
        }
    }
}
