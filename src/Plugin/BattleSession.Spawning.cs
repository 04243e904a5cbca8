using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.ArtificialIntelligence;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameMode.Systems;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using UnityEngine;
using UnityEngine.SceneManagement;
using TabsGameState = Landfall.TABS.GameState.GameState;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// One battle awaiting deployment, fighting, or returning the player to the campaign.
    /// </summary>
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// Runs the battle steps; an exception in any step closes the session
        /// instead of leaving the coroutine running.
        /// </summary>
        public IEnumerator Run()
        {
            return Guarded(RunSteps());
        }

        private IEnumerator Guarded(IEnumerator inner)
        {
            while (true)
            {
                object current = null;
                bool moved;
                try
                {
                    // A session that is already Failed or Closed is not advanced again, even when
                    // that phase was set from outside the coroutine. This lets Update stop a
                    // waiting step, such as the deployment wait below.
                    moved = Phase != BattlePhase.Failed && Phase != BattlePhase.Closed && inner.MoveNext();
                    if (moved)
                    {
                        current = inner.Current;
                    }
                }
                catch (Exception ex)
                {
                    Crash(ex);
                    moved = false;
                }
                if (!moved)
                {
                    yield break;
                }
                // The yield sits outside the try because C# does not allow a yield return inside a
                // try block that has a catch clause. That is why each step is advanced and its
                // Current read inside the try, and only handed on afterwards.
                yield return current;
            }
        }

        /// <summary>
        /// Logs an internal error and stops a battle that is still being set up or fought.
        /// </summary>
        public void Crash(Exception ex)
        {
            // Failures are told apart by message only, so different exceptions with the same text
            // are logged once.
            if (_lastCrash != ex.Message)
            {
                // Repeated every frame of a broken tick would flood the log;
                // one line per distinct failure is enough.
                _lastCrash = ex.Message;
                _plugin.Log.LogError("[battle] internal error: " + ex);
            }
            // Only a battle still being set up or fought is stopped. A crash in any other phase is
            // only logged.
            if (Phase == BattlePhase.Starting || Phase == BattlePhase.Placing ||
                Phase == BattlePhase.Deploying || Phase == BattlePhase.Fighting)
            {
                Interrupt("an internal error stopped the battle (" +
                          ex.GetType().Name + ": " + ex.Message + ")");
                Status = FailureReason;
            }
        }

        private IEnumerator RunSteps()
        {
            _equipment.Prepare(Manifest);
            BattleMapDef mapDef = Plan.Map;
            _plugin.Log.LogInfo("[battle] start: map def '" + mapDef?.Id
                + "', attempt " + AttemptId + ".");

            MapAsset map = mapDef == null ? null : TabsAdapter.FindMap(mapDef.TabsMapMatch);
            // Sieges, keep fights, tournaments and town visits never fall back; without their map
            // they fail below.
            if (map == null && !IsSiegeBattle && !IsKeepBattle && !IsTournament && !IsTownVisit)
            {
                // An unmapped location is fought on generic ground rather than refused.
                BattleMapDef fallback = _campaign.Content.BattleMaps.FirstOrDefault(m => m.GenericStandIn);
                map = fallback == null ? null : TabsAdapter.FindMap(fallback.TabsMapMatch);
                if (map != null)
                {
                    Log("Map for '" + mapDef?.Name
                        + "' not found; using the generic stand-in '" + fallback.Name + "'.");
                }
            }
            if (map == null)
            {
                Fail("No registered battle map is installed.");
                yield break;
            }

            MapName = map.MapName;
            Status = "Loading " + map.MapName + "…";

            // Let any load still in progress settle before switching to the battle mode.
            float settle = Time.unscaledTime + 30f;
            while (TABSSceneManager.IsLoading && Time.unscaledTime < settle)
            {
                yield return null;
            }
            if (TabsAdapter.Mode is SandboxGameMode)
            {
                TabsAdapter.Mode.TimeService.UnPause();
            }
            CampaignPlayerDataHolder.StartedPlayingSandbox();

            ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();

            TABSSceneManager.LoadMap(map, true);
            // This is unscaled time, so a paused or slowed game does not stretch the 90 s limit.
            float deadline = Time.unscaledTime + 90f;
            // One frame passes after the load is requested, so the checks below see the new load
            // rather than the scene being replaced.
            yield return null;
            while (TABSSceneManager.IsLoading
                || !TABSSceneManager.IsInGameScene()
                || !TabsAdapter.InPlacement
                || TabsAdapter.Mode.Brush == null
                || TabsAdapter.Mode.Brush.IsRunningPlacementRoutine)
            {
                if (Time.unscaledTime > deadline)
                {
                    Fail("The battle map took too long to load.");
                    yield break;
                }
                yield return null;
            }
            // One more beat for the scene's own start-of-game setup.
            yield return new WaitForSecondsRealtime(0.50f);
            // Update compares the active scene with this handle to detect that the battle scene
            // was closed or replaced.
            _sceneHandle = SceneManager.GetActiveScene().handle;

            Phase = BattlePhase.Placing;
            Status = "Deploying troops…";

            // Every failure while building the field or placing units ends here as a Fail with its
            // message, including the explicit checks below. One example is a hero whose equipment
            // could not be placed.
            Exception placeFailure = null;
            try
            {
                TabsAdapter.ClearField();
                string zoneReport;
                if (IsSiegeBattle)
                {
                    _zones = BuildSiegeField();
                    zoneReport = ZoneReport;
                }
                else if (IsKeepBattle)
                {
                    _zones = BuildKeepField();
                    zoneReport = ZoneReport;
                }
                else if (IsTournament)
                {
                    _zones = BuildArenaField();
                    zoneReport = ZoneReport;
                }
                else if (IsTownVisit)
                {
                    _zones = BuildTownField();
                    zoneReport = ZoneReport;
                }
                else if (IsBuiltField)
                {
                    _zones = BuildFieldBattlefield();
                    zoneReport = ZoneReport;
                }
                else if (IsModScene)
                {
                    _zones = BuildModScene();
                    zoneReport = ZoneReport;
                }
                else
                {
                    _zones = ZoneFinder.Find(mapDef, Plan.PlayerSide, out zoneReport);
                }
                ZoneReport = zoneReport;
                ApplyBattleLighting();
                _plugin.Log.LogInfo("[battle] " + zoneReport + " "
                    + string.Join("; ", _zones.Select(z => string.Format("{0} {1} facing {2}",
                        z.Id, z.Center, z.Forward))));

                // Both sides need at least one zone. The First calls below rely on this for the
                // player's side.
                if (!_zones.Any(z => z.Side == BattleSide.Attacker)
                    || !_zones.Any(z => z.Side == BattleSide.Defender))
                {
                    throw new InvalidOperationException(
                        "Could not find clear ground for both armies on " + map.MapName + ".");
                }

                FieldZone playerZone = _zones.First(z => z.Side == Plan.PlayerSide);

                // The retreat point lies behind the player's zone, on the ground where it can be found.
                PlayerZoneForward = playerZone.Forward;
                // With centre (10, 0, 5) and forward (0, 0, 1), the point is (10, 0, -13) before
                // it is dropped to the ground.
                Orders.RetreatPoint = playerZone.Center - playerZone.Forward * 18f;
                Vector3 retreatGround;
                if (TabsAdapter.Ground(Orders.RetreatPoint, out retreatGround))
                {
                    Orders.RetreatPoint = retreatGround;
                }
                else
                {
                    Orders.RetreatPoint = playerZone.Center;
                }
                if (IsSiegeBattle)
                {
                    // Sieges ignore the zone. The point is 86 m on -z from the siege origin for
                    // attackers and 70 m on +z for defenders, lifted 0.05 m.
                    Orders.RetreatPoint = SiegeOrigin + new Vector3(0f, 0.05f,
                        Plan.PlayerSide == BattleSide.Attacker ? -86f : 70f);
                }
                if (IsKeepBattle)
                {
                    Orders.RetreatPoint = KeepRetreatPoint();
                }

                RegisterZones();
                foreach (SpawnRequest req in Scheduler.TakeInitialSpawns())
                {
                    PlaceInitial(req);
                }

                // Only bound units count. Failed spawns are reported to the scheduler and left out
                // of _units.
                int made = _units.Keys.Count(id => Manifest.Get(id).Side == Plan.PlayerSide);
                int enemies = _units.Count - made;
                _plugin.Log.LogInfo(string.Format("[battle] placed {0} of our troops and {1} enemies.", made, enemies));

                if (made == 0)
                {
                    throw new InvalidOperationException(
                        "None of your troops could be placed on the battlefield (see the log for missing TABS units).");
                }
                if (enemies == 0)
                {
                    throw new InvalidOperationException(
                        "None of the enemy troops could be placed on the battlefield (see the log for missing TABS units).");
                }
            }
            catch (Exception ex)
            {
                placeFailure = ex;
            }
            if (placeFailure != null)
            {
                Fail(placeFailure.Message, placeFailure);
                yield break;
            }

            yield return null;
            // One settle pass for the placed units.
            yield return new WaitForSecondsRealtime(0.3f);
            FrameSiegeCamera();
            FrameFieldCamera();
            FrameModSceneCamera();
            // Tournaments, keep fights and town visits request the start themselves; only
            // field-style battles wait for the player.
            if (IsTournament)
            {
                FrameArenaCamera();
                _deploymentStartRequested = true;
                Status = "The fighters take their places…";
            }
            else if (IsKeepBattle)
            {
                FrameKeepCamera();
                _deploymentStartRequested = true;
                Status = Plan.PlayerSide == BattleSide.Attacker
                    ? "Your men gather before the keep door…"
                    : "The keep guard bars the hall…";
            }
            else if (IsTownVisit)
            {
                // A town visit skips the deployment phase.
                FrameTownCamera();
                _deploymentStartRequested = true;
                Status = IsExecution
                    ? "The crowd gathers before the scaffold…"
                    : IsCeremony
                    ? "The townsfolk gather before the keep…"
                    : IsCrimeMission
                    ? "Night falls over the town…"
                    : TownStartAt == TownStart.Keep ? "You step into the keep…"
                    : TownStartAt == TownStart.KeepDoor ? "You walk up to the keep…" : "You walk in through the gate…";
            }
            else
            {
                BeginDeployment();
                // This wait has no deadline. It ends when the start is requested or when the
                // session is no longer advanced, for example after Update interrupts a closed
                // deployment scene.
                while (!_deploymentStartRequested)
                {
                    yield return null;
                }
            }

            // Start the battle and wait until the scene is actually fighting.
            yield return null;
            yield return new WaitForSecondsRealtime(0.3f);
            deadline = Time.unscaledTime + 15f;
            float nextTry = 0f;
            int tries = 0;
            while (TabsAdapter.Mode != null
                && TabsAdapter.Mode.GameStateManager.GameState != TabsGameState.BattleState)
            {
                if (Time.unscaledTime > deadline)
                {
                    Fail("TABS did not start the battle (" + StartDiagnostics() + ").");
                    yield break;
                }
                // There is at most one start attempt per second, and only while the scene is still
                // in placement.
                if (Time.unscaledTime >= nextTry && TabsAdapter.InPlacement)
                {
                    nextTry = Time.unscaledTime + 1.0f;
                    tries++;
                    try
                    {
                        EndDeployment();
                        StartingNativeBattle = true;
                        TabsAdapter.Mode.StartGame();
                    }
                    finally
                    {
                        // The flag is true only for the duration of StartGame and is reset even if
                        // StartGame throws. Such a throw reaches Guarded and closes the session.
                        StartingNativeBattle = false;
                    }
                    if (TabsAdapter.Mode.GameStateManager.GameState != TabsGameState.BattleState)
                    {
                        // Re-arm the native deployment controls for the next attempt.
                        _deploymentControls = DeploymentNativeControl.Enter();
                        _plugin.Log.LogWarning(string.Format(
                            "[battle] start attempt {0} did not begin the battle: {1}",
                            tries, StartDiagnostics()));
                    }
                }
                // Break as soon as the state has changed, without spending another frame.
                if (TabsAdapter.Mode != null
                    && TabsAdapter.Mode.GameStateManager.GameState == TabsGameState.BattleState)
                {
                    break;
                }
                yield return null;
            }
            if (TabsAdapter.Mode == null)
            {
                Fail("The battle scene closed while starting.");
                yield break;
            }
            Scheduler.StartCombat();
            Phase = BattlePhase.Fighting;
            // Orders given in the scene before battle began are deferred; now that
            // the mode is live, they can be delivered.
            ApplyQueuedDeploymentOrders();
            MaintainHeroPossession();
            Status = "";
            _lastCasualtyTime = 0f;
            if (IsTownVisit)
            {
                Log("You walk into " + TownName + ".");
            }
            else
            {
                Log(string.Format("Battle on {0}: {1} vs {2} troops, {3} active slots.",
                    MapName, Manifest.OnSide(Plan.PlayerSide).Count(),
                    Manifest.Combatants.Count - Manifest.OnSide(Plan.PlayerSide).Count(),
                    Plan.Config.Budget));
            }
        }

        private string StartDiagnostics()
        {
            List<string> parts = new List<string>();
            try
            {
                BaseGameMode mode = TabsAdapter.Mode;
                if (mode == null)
                {
                    return "no game mode";
                }
                parts.Add("state " + mode.GameStateManager.GameState);
                parts.Add("inputBlocked " + UIScreenInputBlocker.BlockInput);
                parts.Add("placementRoutine " + (mode.Brush != null && mode.Brush.IsRunningPlacementRoutine));
                // Reflection on a private field may find nothing, in which case "?" is reported.
                // Everything here is caught because the text is only used inside failure messages.
                FieldInfo field = AccessTools.Field(typeof(BaseGameMode), "m_enterPlacementStateSequencer");
                object sequencer = field == null ? null : field.GetValue(mode);
                object running = sequencer == null
                    ? null
                    : AccessTools.Property(sequencer.GetType(), "IsRunning")?.GetValue(sequencer, null);
                parts.Add("placementSequencer " + (running ?? "?"));
                parts.Add("redLayout " + mode.TeamLayouts.TeamLayoutHasUnits(Team.Red));
                parts.Add("blueLayout " + mode.TeamLayouts.TeamLayoutHasUnits(Team.Blue));
                parts.Add("units " + _units.Count);
            }
            catch (Exception ex)
            {
                parts.Add("diagnostics failed: " + ex.Message);
            }
            return string.Join(", ", parts);
        }

        // -- Setting up the battle ------------------------------------------

        private void RegisterZones()
        {
            Scheduler.SetZones(_zones.Select(z => new EntryZoneState
            {
                Id = z.Id,
                Side = z.Side,
                Direction = z.Direction
            }));
        }

        private UnitBlueprint BlueprintFor(Combatant c)
        {
            UnitBlueprint blueprint = _equipment.Get(c);
            // Town and keep battles place people rather than soldiers.
            return IsTownVisit || IsKeepBattle ? HeroEquipmentBlueprints.PersonOf(blueprint) : blueprint;
        }

        private float Spacing(Combatant c)
        {
            // Workload of 3 or more gets 6 m, 1.5 up to 3 gets 3 m, and anything lighter gets 2 m.
            return c.Workload >= 3.0 ? 6.0f : c.Workload >= 1.5 ? 3.0f : 2.0f;
        }

        /// <summary>
        /// Picks the next free slot for a unit in its zone.
        /// </summary>
        private Vector3 NextSlot(FieldZone zone, Combatant c, bool reinforcement)
        {
            if (IsSiegeBattle)
            {
                return SiegeSlot(zone, c, reinforcement);
            }
            if (IsKeepBattle)
            {
                return KeepSlot(zone, c, reinforcement);
            }
            if (IsTournament)
            {
                return ArenaSlot(zone, c);
            }
            if (IsTownVisit)
            {
                return TownSlot(zone, c);
            }
            bool big = c.Workload >= 3.0;
            string key = zone.Id + (big ? "-heavy" : "");
            int allowance = Math.Max(10, c.Side == Plan.PlayerSide
                ? Plan.PlayerSideAllowance : Plan.EnemySideAllowance);
            // Heavy units always get 4 per row. Others get the root of 2.5 times the allowance,
            // kept between 6 and 16. For example, an allowance of 40 gives sqrt(100) = 10 per row,
            // and the minimum allowance of 10 gives 5, raised to 6.
            int perRow = big ? 4 : Math.Max(6, Math.Min(16, (int)Math.Ceiling(Math.Sqrt(allowance * 2.5))));
            int slot;
            _zoneSlotCursor.TryGetValue(key, out slot);
            // Reinforcements reuse only the first three rows, so they never walk the cursor far
            // from the entry. For example, 10 per row gives slot % 30. The cursor still advances
            // for every call, including ones that fall back to the search.
            int cursor = reinforcement ? slot % (perRow * 3) : slot;
            float pitch = Spacing(c);
            // Heavy units stand behind the rows of the others. With an allowance of 40 and 4 per
            // row, they stand 8 + 10 * 2 = 28 m back.
            float standOff = big
                ? 8.0f + (float)Math.Ceiling(allowance / (double)perRow) * 2.0f
                : 0f;
            List<Vector3> candidates = ZoneFinder.Slots(zone, 1, pitch, cursor, perRow, standOff);
            _zoneSlotCursor[key] = slot + 1;
            float clearance = big ? 2.5f : 0.6f;
            Vector3 checkedSlot;
            // The grid slot itself is not tested against earlier claims; only the fallback search
            // below checks them.
            if (candidates.Count > 0 && SolidSpawnGround(candidates[0], clearance, zone.Center.y, out checkedSlot))
            {
                return Claim(checkedSlot, clearance, reinforcement);
            }
            // When the slot is not on solid ground, search for a safe point around it.
            var offset = ZoneFinder.SlotOffset(cursor, perRow, pitch, standOff);
            float depth = offset.Item1, across = offset.Item2;
            return Claim(SafeSpawnPoint(zone, depth, across, clearance, reinforcement), clearance, reinforcement);
        }

        /// <summary>
        /// Remembers a placed point and its radius so that later initial placements keep clear of it.
        /// </summary>
        private Vector3 Claim(Vector3 at, float radius, bool reinforcement)
        {
            // Reinforcements are never recorded, so they can overlap each other and the opening
            // lines.
            if (!reinforcement)
            {
                _spawnClaims.Add(new ValueTuple<Vector3, float>(at, radius));
            }
            return at;
        }

        /// <summary>
        /// Reinforcements are exempt from the claimed-space check.
        /// </summary>
        private bool Unclaimed(Vector3 at, float radius, bool reinforcement)
        {
            if (reinforcement)
            {
                return true;
            }
            foreach (ValueTuple<Vector3, float> taken in _spawnClaims)
            {
                Vector3 p = taken.Item1;
                float other = taken.Item2;
                // Distance is horizontal only, and 10% overlap is allowed. Two claims of radius 2
                // conflict when their centres are closer than 3.6 m.
                if (new Vector2(p.x - at.x, p.z - at.z).magnitude < (other + radius) * 0.9f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A spawn point is only valid where ground is found near the expected height and
        /// the ground around it, at the unit's radius, lies within two metres of it.
        /// </summary>
        private static bool SolidSpawnGround(Vector3 point, float radius, float height, out Vector3 ground)
        {
            // Ground more than 4 m above or below the zone height is rejected. Each of eight
            // probes, 45° apart at the unit's radius, must lie within 2 m of the centre point.
            if (!TabsAdapter.Ground(point, out ground) || Math.Abs(ground.y - height) > 4f)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 direction = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                Vector3 seat;
                if (!TabsAdapter.Ground(point + direction * radius, out seat)
                    || Math.Abs(seat.y - ground.y) > 2f)
                {
                    return false;
                }
            }
            return true;
        }

        private Vector3 SafeSpawnPoint(FieldZone zone, float depth, float across, float radius, bool reinforcement)
        {
            // Search along the requested slot's line first, then in rings around the zone centre.
            Vector3 forward = zone.Forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            float height = zone.Center.y;
            // The for loop is the body of this foreach. It tries 17 steps at the full lateral
            // offset, then 17 at 40% of it.
            foreach (float along in new[] { across, across * 0.4f })
            for (int step = 0; step <= 16; step++)
            {
                Vector3 candidate = zone.Center - forward * (depth * (1f - step / 16f)) + right * along;
                Vector3 ground;
                if (SolidSpawnGround(candidate, radius, height, out ground) && Unclaimed(ground, radius, reinforcement))
                {
                    return ground;
                }
            }
            // Ring angles start directly behind the zone and fan out to each side, so points
            // facing the enemy are tried last.
            float[] angles = { 180f, 150f, 210f, 120f, 240f, 90f, 270f, 60f, 300f, 30f, 330f, 0f };
            // Rings run from twice the radius to 48 m, growing by the radius but at least 2 m.
            for (float dist = radius * 2f; dist <= 48f; dist += Math.Max(2f, radius))
            {
                foreach (float a in angles)
                {
                    Vector3 ground;
                    if (SolidSpawnGround(zone.Center + Quaternion.Euler(0f, a, 0f) * forward * dist, radius,
                        height, out ground) && Unclaimed(ground, radius, reinforcement))
                    {
                        return ground;
                    }
                }
            }
            Vector3 anywhere;
            // If nothing fits, the zone centre is used even though it was not checked for
            // clearance or claims.
            return TabsAdapter.Ground(zone.Center, out anywhere) ? anywhere : zone.Center;
        }

        // One note per unit and per kind of failure.
        private void SpawnProblem(Combatant c, UnitBlueprint bp, Exception ex)
        {
            // The key is the unit type, not the combatant. Each type warns at most once for a
            // thrown error and once for an empty result.
            if (!_spawnProblems.Add(c.UnitId + (ex == null ? "" : "!")))
            {
                return;
            }
            UnitDef def = _campaign.UnitDef(c.UnitId);
            string name = (def?.Name ?? c.UnitId) + " (" + c.UnitId + ", TABS unit "
                + (def?.TabsUnitId ?? "?") + " \"" + (bp == null ? "?" : bp.name) + "\")";
            if (ex != null)
            {
                _plugin.Log.LogWarning("[battle] TABS couldn't make " + name + ": " + ex);
            }
            else
            {
                _plugin.Log.LogWarning("[battle] TABS made nothing for " + name + ".");
            }
        }

        private void PlaceInitial(SpawnRequest req)
        {
            Combatant c = Manifest.Get(req.CombatantId);
            UnitBlueprint bp = BlueprintFor(c);
            if (bp == null)
            {
                Scheduler.OnSpawnFailed(c.Id, "blueprint missing");
                Log("No TABS unit for " + c.UnitId + ".");
                return;
            }
            FieldZone zone = _zones.First(z => z.Side == c.Side);
            Vector3 point = NextSlot(zone, c, false);
            Quaternion rot = Quaternion.LookRotation(zone.Forward);
            // A town visit may give the unit its own facing.
            Vector3 townGround;
            if (IsTownVisit && TownSpawn(c, out townGround, out Quaternion townRot))
            {
                rot = townRot;
            }
            Unit unit = null;
            try
            {
                unit = TabsAdapter.Place(bp, TeamOf(c.Side), point, rot);
            }
            catch (Exception ex)
            {
                SpawnProblem(c, bp, ex);
            }
            finally
            {
                // This runs whether or not Place threw.
                _equipment.RetainSpawned(c);
            }
            // An equipped hero must appear; losing one cancels the battle. Ordinary units are
            // skipped with a note.
            if (unit == null && HeroEquipmentBlueprints.HasEquipment(c))
            {
                throw new InvalidOperationException("The equipped hero could not be placed. The battle has been cancelled.");
            }
            if (unit == null)
            {
                SpawnProblem(c, bp, null);
                Scheduler.OnSpawnFailed(c.Id, "placement failed");
                return;
            }
            Bind(c, unit);
            RememberOpeningPlacement(c, point, rot);
        }

        private void Bind(Combatant c, Unit unit)
        {
            _units[c.Id] = unit;
            Scheduler.OnSpawned(c.Id);
            BindBodies(c, unit);
        }
        // -- The live battle -------------------------------------------------

        public void Update()
        {
            UpdateHorizon();
            if (Phase == BattlePhase.Deploying)
            {
                if (SceneManager.GetActiveScene().handle != _sceneHandle || !TabsAdapter.InPlacement)
                {
                    Interrupt("The deployment scene was closed.");
                    return;
                }
                UpdateOrderMarkers();
                return;
            }
            if (Phase != BattlePhase.Fighting)
            {
                return;
            }
            if (SceneManager.GetActiveScene().handle != _sceneHandle
                || !(TabsAdapter.Mode is SandboxGameMode)
                || TabsAdapter.Mode.GameStateManager.GameState != TabsGameState.BattleState)
            {
                Interrupt("The battle scene was closed.");
                return;
            }
            float dt = Time.deltaTime;
            BattleSeconds += dt;

            // A town visit skips the strategy layer.
            if (IsTownVisit)
            {
                UpdateTownVisit();
                return;
            }

            // Elapsed time is accumulated and handed over in one piece. At about 60 fps, the
            // scheduler ticks every 7th frame with roughly 0.11 s.
            _schedulerDt += dt;
            bool tickStrategy = _schedulerDt >= 0.1f;
            if (tickStrategy)
            {
                Scheduler.Tick(_schedulerDt);
                _schedulerDt = 0f;
            }

            UpdateActors();
            RestCorpses();
            Orders.Tick(BattleSeconds);
            UpdateOrderMarkers();
            UpdateSiege(dt);
            UpdateKeepBattle();
            MaintainHeroPossession();
            ShowPendingPossessionMessage();

            // Blocking is checked once a second of real time, not every frame.
            if (Time.unscaledTime - _lastZoneCheck > 1f)
            {
                _lastZoneCheck = Time.unscaledTime;
                UpdateZoneBlocking();
            }

            if (Scheduler.PendingSpawnCount > 0)
            {
                foreach (SpawnRequest req in Scheduler.TakeSpawnRequests())
                {
                    SpawnReinforcement(req);
                }
            }
            // Announcements are drained only on scheduler ticks.
            if (tickStrategy)
            {
                foreach (string message in Scheduler.DrainAnnouncements())
                {
                    Log(message);
                }
            }

            if (FullRetreat && BattleSeconds - _retreatStarted > 45f)
            {
                // Several actors can share one owner, so owners are made distinct before each
                // group is removed once. The list is copied first because removing groups changes
                // the actors.
                foreach (int id in _actors.Keys.Select(id => _actorOwners[id])
                    .Where(c => c.Side == Plan.PlayerSide).Select(c => c.Id).Distinct().ToList())
                {
                    RemoveGroup(id, CombatOutcome.Fled);
                }
                Scheduler.CompleteRetreat(Plan.PlayerSide);
            }

            // The stability count advances on the scheduler's own clock.
            if (!tickStrategy && Evaluation != null)
            {
                return;
            }

            Evaluation = Scheduler.Evaluate();
            // The player is asked only once; the pending flag is not cleared here.
            if (Evaluation.EntryProblem && Evaluation.EntryProblemSide == Plan.PlayerSide && !EntryChoicePending)
            {
                EntryChoicePending = true;
                Log("Reinforcements cannot find a safe entry. Choose to keep waiting or withdraw.");
            }
            // The casualty clock restarts at 0 when fighting begins, so this prompt comes no
            // earlier than 180 s in. It is raised once per session here.
            if (!StalemateChoicePending && BattleSeconds - _lastCasualtyTime > 150f && BattleSeconds > 180f)
            {
                StalemateChoicePending = true;
                Log("No casualties for a long time. You may withdraw or keep fighting.");
            }
            if (StableFinish(Evaluation))
            {
                Finish(Evaluation);
            }
        }

        /// <summary>
        /// An entry only works while enemy bodies are not standing on it.
        /// </summary>
        private void UpdateZoneBlocking()
        {
            Dictionary<BattleSide, List<Vector3>> liveBySide = new Dictionary<BattleSide, List<Vector3>>
            {
                { BattleSide.Attacker, new List<Vector3>() },
                { BattleSide.Defender, new List<Vector3>() }
            };
            foreach (KeyValuePair<int, Unit> kv in _actors)
            {
                Combatant c = _actorOwners[kv.Key];
                if (c != null && !TabsAdapter.IsDown(kv.Value))
                {
                    // Each living unit is listed under the opposite side, so a zone's list holds
                    // the positions of its enemies. A unit within 10 m of the centre (squared 100)
                    // blocks that zone.
                    liveBySide[c.Side == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker].Add(TabsAdapter.Position(kv.Value));
                }
            }
            foreach (FieldZone zone in _zones)
            {
                bool blocked = IsKeepBattle
                    ? !KeepEntryOpen(zone.Side)
                    : liveBySide[zone.Side].Any(p => (p - zone.Center).sqrMagnitude < 100f);
                // An entry of the other side that stays blocked too long is forced open.
                if (blocked && zone.Side != Plan.PlayerSide)
                {
                    if (!_zoneBlockedSince.TryGetValue(zone.Id, out float since))
                    {
                        _zoneBlockedSince[zone.Id] = since = BattleSeconds;
                    }
                    if (BattleSeconds - since >= ForceEntrySeconds)
                    {
                        if (IsKeepBattle && !_keepForcedEntry.Contains(zone.Side))
                        {
                            _keepForcedEntry.Add(zone.Side);
                            Log((zone.Side == BattleSide.Defender ? "The keep guard's" : "The attackers'")
                                + " reserves force their way in.");
                        }
                        // Once forced, a field entry is reported open while enemies still stand on
                        // it. The timer is kept, so it stays open until the entry is clear once. A
                        // keep entry is re-checked after its side is added to the forced set,
                        // which happens only once per side.
                        blocked = IsKeepBattle && !KeepEntryOpen(zone.Side);
                        if (!IsKeepBattle)
                        {
                            blocked = false;
                        }
                    }
                }
                else
                {
                    _zoneBlockedSince.Remove(zone.Id);
                }
                Scheduler.SetZoneBlocked(zone.Id, blocked);
            }
        }

        private void SpawnReinforcement(SpawnRequest req)
        {
            Combatant c = Manifest.Get(req.CombatantId);
            UnitBlueprint bp = BlueprintFor(c);
            // If the requested entry no longer exists, the first zone of the unit's side is used.
            FieldZone zone = _zones.FirstOrDefault(z => z.Id == req.ZoneId)
                ?? _zones.FirstOrDefault(z => z.Side == c.Side);
            if (bp == null || zone == null)
            {
                Scheduler.OnSpawnFailed(c.Id, bp == null ? "blueprint missing" : "no zone");
                return;
            }
            Unit unit = null;
            try
            {
                // The slot is chosen inside the try, so an error there is treated like a failed
                // spawn.
                Vector3 point = NextSlot(zone, c, true);
                unit = TabsAdapter.SpawnInBattle(bp, TeamOf(c.Side), point, Quaternion.LookRotation(zone.Forward));
            }
            catch (Exception ex)
            {
                SpawnProblem(c, bp, ex);
            }
            finally
            {
                _equipment.RetainSpawned(c);
            }
            if (unit == null && HeroEquipmentBlueprints.HasEquipment(c))
            {
                // This throw leaves Update, unlike ordinary spawn failures, which are only
                // reported to the scheduler.
                throw new InvalidOperationException("The equipped hero could not enter the battle. The battle has been cancelled.");
            }
            if (unit == null)
            {
                SpawnProblem(c, bp, null);
                Scheduler.OnSpawnFailed(c.Id, "spawn failed");
                return;
            }
            Bind(c, unit);
        }

        public void OnGroupRetreat(string group)
        {
            Scheduler.RetreatGroup(Plan.PlayerSide, group);
        }
    }
}
