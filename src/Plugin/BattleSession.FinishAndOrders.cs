using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Unity.Mathematics;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using TabsBannerlord.SceneBuilder;
using AIComponents = Landfall.TABS.AI.Components;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// Runs at most once per battle and only while fighting. The FullRetreat flag is set first,
        /// so a second press does nothing.
        /// </summary>
        public void RetreatAll()
        {
            if (FullRetreat || Phase != BattlePhase.Fighting) return;
            FullRetreat = true;
            _retreatStarted = BattleSeconds;
            Scheduler.RetreatAll(Plan.PlayerSide);
            // Player-side actors are handed to Orders before RetreatEverything, so that call
            // reaches every one of them.
            foreach (KeyValuePair<int, Unit> pair in _actors)
                if (_actorOwners[pair.Key].Side == Plan.PlayerSide) Orders.Track(pair.Value, _actorOwners[pair.Key]);
            Orders.RetreatEverything();
            // Once the retreat is ordered, any pending entry or stalemate prompt is dismissed.
            EntryChoicePending = StalemateChoicePending = false;
            Log("Full retreat ordered. Troops that reach your edge escape; the fallen are left behind.");
        }

        /// <summary>
        /// Dismisses both prompts without changing the battle.
        /// </summary>
        public void KeepWaiting()
        {
            EntryChoicePending = false;
            StalemateChoicePending = false;
            // A stalemate check does not need to wait for the next dead body.
            _lastCasualtyTime = BattleSeconds;
        }

        public void ToggleSlowMotion()
        {
            if (Phase != BattlePhase.Fighting || TabsAdapter.Mode == null) return;
            SlowMotion = !SlowMotion;
            // GameTime's world scale; 1 is normal, lower is slower.
            TabsAdapter.Mode.TimeService.SetState(SlowMotion ? 0.25f : 1f, 0.25f, true);
        }

        // ---------- settlement ----------

        private void Finish(BattleEvaluation eval)
        {
            // A tournament leaves before Phase becomes Results and before anything is submitted as
            // a campaign battle result.
            if (IsTournament)
            {
                ReleaseBattleOrders();
                FinishTournament(eval);
                return;
            }
            Phase = BattlePhase.Results;
            // Orders are released before the result is built.
            ReleaseBattleOrders();
            BattleResult result = Scheduler.BuildResult(_campaign.State.CampaignId,
                Plan.Encounter.Id, AttemptId, Plan.Encounter.ExpectedRevision, eval, BattleSeconds);
            // Mount outcomes and credits go into the result before it is submitted, so the
            // campaign receives them together.
            ApplyMountOutcomes(result);
            result.Credits.AddRange(BattleCredits());
            Commit = _campaign.SubmitBattleResult(result);
            // A rejected result keeps the error in Status and skips the save. The display and log
            // below then show that error instead of the summary.
            if (!Commit.Success)
            {
                _plugin.Log.LogError("[battle] result rejected: " + Commit.Error);
                Status = "The battle result could not be recorded: " + Commit.Error;
            }
            else
            {
                _plugin.SaveAfterBattle();
                Status = "";
            }

            // The native winner display is wrapped so that a failure there still lets the log line
            // and actor cleanup run.
            try
            {
                var possession = TabsAdapter.Possession;
                if (possession != null && possession.IsPossessing) possession.ExitUnit();
                if (SlowMotion)
                {
                    SlowMotion = false;
                    TabsAdapter.Mode.TimeService.SetState(1f, 0.1f, true);
                }
                // With no report the player counts as the loser, so EnemyTeam is shown as the
                // winner.
                bool playerWon = Commit.Report != null && Commit.Report.PlayerWon;
                TabsAdapter.Mode.OnWinnerDecided(playerWon ? PlayerTeam : EnemyTeam,
                    Commit.Success ? Plan.Encounter.ResultSummary : Status);
            }
            catch (Exception ex) { _plugin.Log.LogWarning("[battle] native result display failed: " + ex.Message); }

            Log(Commit.Success ? Plan.Encounter.ResultSummary : Status);
            ClearActorTracking();
        }

        public void Interrupt(string reason)
        {
            // Terminal phases return at once. Phase becomes Failed before any cleanup, so a nested
            // call stops here.
            if (Phase == BattlePhase.Results || Phase == BattlePhase.Closed || Phase == BattlePhase.Failed) return;
            Phase = BattlePhase.Failed;
            EndDeployment();
            ReleaseBattleOrders();
            FailureReason = reason;
            // Only tournaments and regular battles have an attempt to abort in the campaign.
            if (IsTournament) _campaign.AbortTournamentMatch(reason);
            else if (!IsTownVisit) _campaign.AbortBattle(reason);
            // Town visits have no durable battle attempt to abort.
            ClearActorTracking();
            _equipment.Dispose();
            ReleaseSiege();
            _plugin.Log.LogWarning("[battle] interrupted: " + reason);
        }

        private void Fail(string reason, Exception ex = null)
        {
            if (ex != null) _plugin.Log.LogError(ex);
            // Status is written after Interrupt, so it is set even when Interrupt returned early
            // because the battle had already ended.
            Interrupt(reason);
            Status = reason;
        }

        /// <summary>Frees the particles/meshes but KEEPS the handlers and units,
        /// so the same (possibly dead) actors can be given to the next scene.</summary>
        public void ReleaseEquipment()
        {
            // Unlike Close, this leaves Phase and _units as they are.
            EndDeployment();
            ReleaseBattleOrders();
            ClearActorTracking();
            _equipment.Dispose();
            ReleaseSiege();
        }

        public void Close()
        {
            // Closing twice does nothing.
            if (Phase == BattlePhase.Closed) return;
            // Leaving a town visit mid-fight abandons it (nothing reserved);
            // any other unfinished battle is interrupted.
            if (!(IsTownVisit && Phase == BattlePhase.Fighting) &&
                (Phase == BattlePhase.Fighting || Phase == BattlePhase.Preparing ||
                 Phase == BattlePhase.Placing || Phase == BattlePhase.Deploying))
                Interrupt("Left the battle before it ended.");
            // Must come after the Interrupt check, because Interrupt returns early once the phase
            // is Closed.
            Phase = BattlePhase.Closed;
            EndDeployment();
            ReleaseBattleOrders();
            try
            {
                var possession = TabsAdapter.Possession;
                if (possession != null && possession.IsPossessing) possession.ExitUnit();
                BaseGameMode mode = TabsAdapter.Mode;
                if (mode != null)
                {
                    // Restores normal time, opens the curtains and unpauses, so the menu is never
                    // left slowed, covered or paused.
                    mode.TimeService.SetState(1f, 0f, false);
                    if (mode.CurtainController != null && mode.CurtainController.AreCurtainsClosed)
                        mode.CurtainController.OpenCurtains();
                    mode.TimeService.UnPause();
                }
            }
            catch (Exception ex) { _plugin.Log.LogWarning("[battle] cleanup: " + ex.Message); }
            _units.Clear();
            ClearActorTracking();
            _equipment.Dispose();
            ReleaseSiege();
            // The main menu is loaded only when it is not already the current scene.
            if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu();
        }

        // ---------- horizon & backdrop ----------

        private void BuildHorizon(Vector3 origin, Transform parent,
            BattleHorizon.Land land, int seed)
        {
            // Any earlier horizon is disposed first, so a rebuild never leaves two behind.
            ReleaseHorizon();
            // Only an explicit false setting turns the far country off. A missing plugin or config
            // still builds it.
            if (BannerlordPlugin.Instance?.CfgFarCountry?.Value == false) return;
            try
            {
                _horizon = BattleHorizon.Create(origin, parent, land, seed);
                _plugin.Log.LogInfo("[battle] " + _horizon.Report);
            }
            catch (Exception ex)
            {
                _horizon = null;
                _plugin.Log.LogWarning("[battle] no far country this time: " + ex.Message);
            }
        }

        private static BattleHorizon.Land HorizonLand(FieldGround ground)
        {
            switch (ground)
            {
                case FieldGround.Ash: return BattleHorizon.Land.Ash;
                case FieldGround.Swamp: return BattleHorizon.Land.Swamp;
                case FieldGround.Sand: return BattleHorizon.Land.Sand;
                case FieldGround.Snow: return BattleHorizon.Land.Snow;
                // Any ground without its own backdrop uses grass.
                default: return BattleHorizon.Land.Grass;
            }
        }

        private void UpdateHorizon()
        {
            try { _horizon?.Update(); }
            catch (Exception ex)
            {
                // A failing update disposes the horizon. With the field null, later frames do not
                // throw again.
                _plugin.Log.LogWarning("[battle] far country: " + ex.Message);
                ReleaseHorizon();
            }
        }

        private void ReleaseHorizon()
        {
            try { _horizon?.Dispose(); }
            catch (Exception ex) { _plugin.Log.LogWarning("[battle] far country cleanup: " + ex.Message); }
            // Cleared even when Dispose throws, so the next build starts fresh.
            _horizon = null;
        }

        // ---------- enemies & order targeting ----------

        private void RefreshEnemies()
        {
            // Rebuilt at most once per frame, however many units ask.
            if (_enemyFrame == Time.frameCount) return;
            _enemyFrame = Time.frameCount;
            _enemyCount = 0;
            Vector3 sum = Vector3.zero;
            // Keeps only living enemy actors that have a known owner. Player-side, null and downed
            // units are skipped.
            foreach (KeyValuePair<int, Unit> pair in _actors)
            {
                if (!_actorOwners.TryGetValue(pair.Key, out Combatant combatant) ||
                    combatant == null || combatant.Side == Plan.PlayerSide) continue;
                Unit unit = pair.Value;
                if (unit == null || ActorDown(unit)) continue;
                // EnemyBody objects are pooled and reused. Only the first _enemyCount entries are
                // current; any beyond it are stale.
                if (_enemyCount == _enemyBodies.Count) _enemyBodies.Add(new EnemyBody());
                EnemyBody body = _enemyBodies[_enemyCount++];
                body.Unit = unit;
                body.P = TabsAdapter.Position(unit);
                body.Group = combatant.Group;
                sum += body.P;
            }
            // With no enemies the centre is zero, and callers must check _enemyCount.
            _enemyCentre = _enemyCount > 0 ? sum / _enemyCount : Vector3.zero;
        }

        internal bool NearestEnemy(Vector3 from, string group, out Vector3 position)
        {
            Unit unused;
            return NearestEnemyBody(from, group, out position, out unused);
        }

        private bool NearestEnemyBody(Vector3 from, string group, out Vector3 position, out Unit unit)
        {
            RefreshEnemies();
            position = Vector3.zero; unit = null;
            // Squared horizontal distance is compared, so height differences never change which
            // enemy is nearest.
            float best = float.MaxValue;
            for (int i = 0; i < _enemyCount; i++)
            {
                EnemyBody body = _enemyBodies[i];
                // A null group matches enemies of any group.
                if (group != null && body.Group != group) continue;
                Vector3 d = body.P - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr < best) { best = sqr; position = body.P; unit = body.Unit; }
            }
            // Returns false when nothing matched. Position is then zero and unit is null.
            return unit != null;
        }

        internal Vector3 EnemyDirectionFrom(Vector3 from)
        {
            RefreshEnemies();
            // 0.25 is 0.5 squared. An enemy centre closer than half a metre sideways gives no
            // usable direction, so the player zone's forward is used.
            Vector3 d = _enemyCount > 0 ? _enemyCentre - from : PlayerZoneForward;
            d.y = 0f;
            return d.sqrMagnitude > 0.25f ? d.normalized : PlayerZoneForward;
        }

        internal List<string> EnemyGroupsOnField()
        {
            RefreshEnemies();
            HashSet<string> present = new HashSet<string>();
            for (int i = 0; i < _enemyCount; i++)
                if (_enemyBodies[i].Group != null) present.Add(_enemyBodies[i].Group);
            // Ordered as in OrderSystem.Groups so the focus cycle is stable. Groups not listed
            // there are dropped.
            return OrderSystem.Groups.Where(present.Contains).ToList();
        }

        internal Unit FollowLeader()
        {
            var possession = TabsAdapter.Possession;
            // The possessed unit counts only while alive and owned by the player side. After that
            // the tournament hero is tried, and otherwise there is no leader.
            if (possession != null && possession.IsPossessing && possession.currentUnit != null &&
                !ActorDown(possession.currentUnit) &&
                _actorOwners.TryGetValue(possession.currentUnit.GetInstanceID(), out Combatant pc) &&
                pc.Side == Plan.PlayerSide)
                return possession.currentUnit;
            Unit tournament = TournamentHeroUnit;
            if (tournament != null && !ActorDown(tournament) && TournamentHero.Side == Plan.PlayerSide)
                return tournament;
            return null;
        }

        internal double FormationRadius(int combatantId)
        {
            Combatant c = Manifest.Get(combatantId);
            // For example, a spacing of 2 gives 0.8. An unknown combatant also gets 0.8.
            return c != null ? Spacing(c) * 0.4 : 0.8;
        }

        internal bool TryOrderGround(Vector3 point, out Vector3 ground)
        {
            return TryDeploymentOrderGround(point, out ground);
        }

        internal void FireTarget(UnitAPI api, ref float3 targetPos, ref Rigidbody targetRig,
                                 ref DataHandler targetData, ref AIComponents.TargetData target,
                                 ref bool canSee, ref bool startAttack)
        {
            // Writes the AI's target fields by ref. At Will, or a unit with no order, leaves the
            // AI's own choice unchanged.
            if (!Fighting || IsTownVisit || api == null || !api.IsRangedUnit) return;
            FireOrder order; string group; Unit self;
            if (!Orders.FireFor(api, out order, out group, out self) || order == FireOrder.AtWill) return;
            if (order == FireOrder.HoldFire)
            {
                // Hold fire still allows attacks within HoldFireDefence, so ranged troops can
                // defend themselves up close.
                if (target.DistanceToTarget > HoldFireDefence) startAttack = false;
                return;
            }

            Unit focus; float distance;
            if (!FocusTarget(api, self, group, out focus, out distance)) return;
            DataHandler data = focus.data;
            targetPos = data.torso != null ? data.torso.position : data.mainRig.position;
            targetRig = data.mainRig;
            targetData = data;
            target.DistanceToTarget = distance;
            // The focused enemy is forced as in range because FocusTarget has already checked it
            // against the attack range.
            target.TargetInAttackRange = 1;
            target.TargetInPreferredRange = distance <= api.GetPrefferedRange() ? 1 : 0;
            canSee = true;
        }

        internal bool MayFire(WeaponHandler handler, Vector3 at)
        {
            if (!Fighting || IsTownVisit || handler == null) return true;
            int id = handler.GetInstanceID();
            // The handler's UnitAPI is cached by instance id. A null lookup is cached too and is
            // never looked up again.
            if (!_handlerApis.TryGetValue(id, out UnitAPI api))
                _handlerApis[id] = api = handler.GetComponentInParent<Unit>()?.api;
            if (api == null || !api.IsRangedUnit) return true;
            FireOrder order; string group; Unit self;
            // Shots are allowed by default. Only units on hold fire are limited.
            if (!Orders.FireFor(api, out order, out group, out self) || order != FireOrder.HoldFire)
                return true;
            Vector3 d = at - TabsAdapter.Position(self); d.y = 0f;
            // Hold fire blocks a shot aimed more than 3.5 m away horizontally.
            return d.sqrMagnitude <= 12.25f; // 3.5 m
        }

        internal void FocusLook(UnitAPI api, ref Vector3 direction)
        {
            if (!Fighting || IsTownVisit || api == null || !api.IsRangedUnit) return;
            FireOrder order; string group; Unit self;
            if (!Orders.FireFor(api, out order, out group, out self) || order != FireOrder.Focus) return;
            Unit enemy; float distance;
            if (!FocusTarget(api, self, group, out enemy, out distance)) return;
            Vector3 d = TabsAdapter.Position(enemy) - TabsAdapter.Position(self); d.y = 0f;
            // Below 0.1 m the direction is left unchanged rather than normalising a near-zero
            // vector.
            if (d.sqrMagnitude > 0.01f) direction = d.normalized;
        }

        private bool FocusTarget(UnitAPI api, Unit self, string group,
                                 out Unit enemy, out float distance)
        {
            enemy = null; distance = 0f;
            if (self == null || string.IsNullOrEmpty(group)) return false;
            Vector3 from = TabsAdapter.Position(self);
            // The group filters enemy bodies by their Group, so only that enemy group is searched.
            if (!NearestEnemyBody(from, group, out Vector3 position, out enemy)) return false;
            Vector3 d = position - from; d.y = 0f;
            distance = d.magnitude;
            DataHandler data = enemy.data;
            // mainRig is required because FireTarget reads it to set the target.
            return distance <= api.GetAttackRange() && data != null && data.mainRig != null;
        }

        internal bool CommandAtCursor(GroupOrder order)
        {
            if (Phase != BattlePhase.Fighting) return false;
            if (!CursorGround(out Vector3 position))
            {
                SetOrderFeedback(order == GroupOrder.Face
                    ? "Point at the ground the troops should face."
                    : "Choose clear ground for the move order.");
                return false;
            }
            bool accepted = Orders.Command(order, position, out string message);
            SetOrderFeedback(accepted
                ? (order == GroupOrder.Move
                    ? "Move ordered · destination marked on the ground"
                    : "Facing where you pointed")
                : (message.Length > 0 ? message : "No selected troops can receive this order."));
            return accepted;
        }

        internal GroupOrder? CursorOrderArmed
        { get { return Phase == BattlePhase.Fighting ? _cursorOrder : null; } }

        /// <summary>
        /// Choosing the armed order again disarms it.
        /// </summary>
        internal void ArmCursorOrder(GroupOrder order)
        {
            if (Phase != BattlePhase.Fighting)
                return;
            if (_cursorOrder == order)
            {
                _cursorOrder = null;
                SetOrderFeedback("Order cancelled");
                return;
            }
            _cursorOrder = order;
            // The frame is recorded so the click that armed the order does not also place it.
            _cursorOrderFrame = Time.frameCount;
            SetOrderFeedback(order == GroupOrder.Face
                ? "Click the ground the troops should face"
                : "Click the ground to march to");
        }

        internal void UpdateOrderTargeting(bool pointerOverUi)
        {
            if (!_cursorOrder.HasValue)
                return;
            if (Phase != BattlePhase.Fighting)
            {
                _cursorOrder = null;
                return;
            }
            // Escape or a right click cancels the armed order.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                _cursorOrder = null;
                SetOrderFeedback("Order cancelled");
                return;
            }
            if (Time.frameCount == _cursorOrderFrame || pointerOverUi || !Input.GetMouseButtonDown(0))
                return;
            // With a locked cursor the mouse is not pointing at the ground, so clicks are ignored.
            if (Cursor.lockState != CursorLockMode.None)
                return;
            // A refused command leaves the order armed so the player can click again.
            if (CommandAtCursor(_cursorOrder.Value))
                _cursorOrder = null;
        }

        /// <summary>A battle order issued from the panel's own buttons.</summary>
        internal bool CommandOrder(GroupOrder order)
        {
            if (Phase != BattlePhase.Fighting) return false;
            // Move and Face need a point, so they go through the cursor.
            if (order == GroupOrder.Move || order == GroupOrder.Face) return CommandAtCursor(order);
            bool accepted = Orders.Command(order, null, out string message);
            // The 10 m here appears only in the feedback text.
            string outcome = order == GroupOrder.Charge
                ? (IsSiegeBattle ? "Charge! Storming now, archers included" : "Charge! Every soldier runs at the enemy")
                : order == GroupOrder.Advance ? "Advancing " + 10f.ToString("0") + " m towards the enemy"
                : order == GroupOrder.FallBack ? "Falling back " + 10f.ToString("0") + " m, facing the enemy"
                : order == GroupOrder.Follow ? "Following your hero"
                : OrderSystem.OrderName(order) + " ordered";
            SetOrderFeedback(accepted ? outcome
                : (message.Length > 0 ? message : "No selected troops can receive this order."));
            return accepted;
        }

        internal bool CommandFormation(DeploymentFormation formation)
        {
            if (Phase != BattlePhase.Fighting) return false;
            bool accepted = Orders.CommandFormation(formation);
            SetOrderFeedback(accepted ? OrderSystem.FormationName(formation) + " · the troops form up"
                : "No selected troops can form up.");
            return accepted;
        }

        internal bool CommandFire(FireOrder fire, IEnumerable<string> groups = null)
        {
            // Fire orders can also be set while deploying.
            if (Phase != BattlePhase.Fighting && Phase != BattlePhase.Deploying) return false;
            string focus = null;
            if (fire == FireOrder.Focus)
            {
                // Each press moves the focus on to the next enemy group present.
                List<string> enemies = EnemyGroupsOnField();
                if (enemies.Count == 0)
                {
                    Feedback("There is no enemy to focus on.");
                    return false;
                }
                List<string> targeted = (groups ?? Orders.TargetGroups()).ToList();
                FireOrder? shared = Orders.CommonFire(targeted);
                // Cycling continues from the first targeted group's focus, and only when all
                // targeted groups share Focus.
                string current = shared == FireOrder.Focus && targeted.Count > 0 ? Orders.FocusOf(targeted[0]) : null;
                int index = current != null ? enemies.IndexOf(current) : -1;
                // A missing or vanished focus gives index -1, which picks the first group. For
                // example, with [A, B, C] and current C: (2 + 1) % 3 = 0, so A.
                focus = enemies[(index + 1) % enemies.Count];
            }

            bool accepted = Orders.CommandFire(fire, focus, groups);
            Feedback(accepted
                ? (fire == FireOrder.Focus ? "Focus fire on the enemy " + focus + " (when in range)"
                    : fire == FireOrder.HoldFire ? "Hold fire · ranged troops will not shoot"
                    : "Fire at will")
                : "No selected troops can receive this order.");
            return accepted;
        }

        /// <summary>Tick boxes for a siege attack: which routes the chosen groups use.</summary>
        internal bool ToggleSiegeRoute(SiegeRoutes route, IEnumerable<string> groups = null)
        {
            // Only the attacking side in a siege can pick routes, with the player as side 0.
            if (!IsSiegeBattle || Plan.PlayerSide != 0) return false;
            // The new state is the opposite of what the chosen groups currently allow.
            bool allow = !Orders.RouteAllowed(route, groups);
            bool accepted = Orders.SetRoute(route, allow, groups);
            if (accepted)
                Feedback(SiegeRouteName(route) + (allow ? " in use" : " ignored")
                    + " for " + GroupList(groups ?? Orders.TargetGroups()));
            return accepted;
        }

        internal static string SiegeRouteName(SiegeRoutes route)
        {
            switch (route)
            {
                case SiegeRoutes.Ram: return "Ram";
                case SiegeRoutes.LeftTower: return "Left tower";
                case SiegeRoutes.RightTower: return "Right tower";
                case SiegeRoutes.Ladders: return "Ladders";
                case SiegeRoutes.Breaches: return "Breaches";
                case SiegeRoutes.Gate: return "Gate";
                default: return route.ToString();
            }
        }

        private static string GroupList(IEnumerable<string> groups)
        {
            List<string> list = groups.ToList();
            if (list.Count == 0) return "no troops";
            // Judged by count alone: a list as long as OrderSystem.Groups reads as every group.
            if (list.Count == OrderSystem.Groups.Length) return "every group";
            return string.Join(", ", list);
        }

        /// <summary>Shows a message on the deployment line while deploying,
        /// otherwise on the order line.</summary>
        private void Feedback(string message)
        {
            if (Phase == BattlePhase.Deploying) DeploymentFeedback = message;
            else SetOrderFeedback(message);
        }

        /// <summary>The clear ground under the mouse: the nearest hit that is not a
        /// unit, facing up enough, and accepted as order ground.</summary>
        private bool CursorGround(out Vector3 ground)
        {
            ground = Vector3.zero;
            Camera camera = Camera.main;
            if (camera == null) return false;
            // All layers are hit and triggers ignored. Unit colliders are skipped so troops under
            // the cursor do not block the ground behind them.
            RaycastHit hit = Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition),
                    1000f, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance)
                .FirstOrDefault(h => h.collider != null
                    && h.collider.GetComponentInParent<Unit>() == null);
            // A normal.y of at least 0.8 allows slopes up to about 36.9°. The default hit has a
            // null collider, so a miss fails here.
            return hit.collider != null && hit.normal.y >= 0.8f
                && TryDeploymentOrderGround(hit.point, out ground);
        }

        // ---------- siege jobs ----------

        /// <summary>Whether the unit's group allows the route this siege job uses.</summary>
        private bool SiegeRouteAllowed(SiegeUnitInfo u, SiegeJob job, int target)
        {
            // Null or non-commandable units are never limited by route choices.
            if (u == null || !IsCommandable(u.C)) return true;
            SiegeRoutes routes = Orders.RoutesOf(u.C.Group);
            switch (job)
            {
                case SiegeJob.RamCrew: case SiegeJob.GateCrew:
                    // Gate crews share the Ram route.
                    return (routes & SiegeRoutes.Ram) != 0;
                case SiegeJob.TowerCrew: case SiegeJob.TowerEscort:
                    // A negative target means the left tower; zero or more means the right.
                    return (routes & (target < 0 ? SiegeRoutes.LeftTower : SiegeRoutes.RightTower)) != 0;
                case SiegeJob.Ladder: return (routes & SiegeRoutes.Ladders) != 0;
                case SiegeJob.Breach: return (routes & SiegeRoutes.Breaches) != 0;
                case SiegeJob.Gate: return (routes & SiegeRoutes.Gate) != 0;
                default: return true;
            }
        }

        private bool SiegeCharging(SiegeUnitInfo u)
        {
            return u != null && IsCommandable(u.C) && Orders.OrderOfCombatant(u.C) == GroupOrder.Charge;
        }

        private void ClearOrderControl()
        {
            _enemyBodies.Clear();
            _enemyCount = 0;
            // -1 makes the next RefreshEnemies rebuild even within the same frame.
            _enemyFrame = -1;
            _handlerApis.Clear();
            _cursorOrder = null;
        }
    }
}
