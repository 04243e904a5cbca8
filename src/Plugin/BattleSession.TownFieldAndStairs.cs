using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private bool ExecutionMayAttack(Component source)
        {
            // No hit is allowed until the blow is permitted, and none once a death time has been
            // recorded. After that the victim cannot be struck again.
            if (Phase != BattlePhase.Fighting || source == null || !_blowAllowed || _deadAt >= 0f) return false;
            // The answer is cached per component instance, so GetComponentInParent runs once per
            // weapon or collider. The cache is cleared in ReleaseExecution.
            var key = source.GetInstanceID();
            if (!_executionerHandlers.TryGetValue(key, out var mayAttack))
            {
                var owner = source.GetComponentInParent<Unit>();
                mayAttack = owner != null && owner == ExecutionerUnit;
                _executionerHandlers[key] = mayAttack;
            }
            return mayAttack;
        }

        private void UpdateExecution()
        {
            if (!IsExecution || Phase != BattlePhase.Fighting) return;

            // This uses unscaled time, so the letterbox bars close even if the game is slowed or
            // paused.
            LetterboxAmount = Mathf.MoveTowards(LetterboxAmount, 1f, Time.unscaledDeltaTime * 1.5f);

            var condemned = Condemned;
            var down = condemned?.Unit != null && ActorDown(condemned.Unit);

            // Timeline: the blow is allowed at 4.5 seconds and forced at 9.5. The scene leaves 4.5
            // seconds after the death, and at 18 seconds in any case.
            if (!_blowAllowed && BattleSeconds >= ReadingSeconds)
            {
                _blowAllowed = true;
                ExecutionCaption = "";
                Log("The sentence is carried out.");
            }

            // if the blow has not landed by now, it is forced.
            if (_blowAllowed && !down && !_forced && BattleSeconds >= ReadingSeconds + BlowGrace)
            {
                if (condemned?.Unit != null)
                {
                    // _forced is set before the kill so the forced blow is tried only once, even
                    // if Kill fails and the condemned stays up.
                    _forced = true;
                    Kill(condemned.Unit, ExecutionerUnit);
                }
            }

            if (down && _deadAt < 0f)
            {
                _deadAt = BattleSeconds;
                ExecutionCaption = CondemnedName + " is dead.";
            }

            // away from the block, and back to the game.
            if (_deadAt >= 0f && BattleSeconds - _deadAt > AfterSeconds && !LeaveTownRequested) LeaveTownRequested = true;
            if (BattleSeconds > 18f && !LeaveTownRequested) LeaveTownRequested = true;

            UpdateCutCamera(condemned);
        }

        private void Kill(Unit victim, Unit by)
        {
            // A failure to kill is only logged, so the execution keeps running. The 18-second
            // limit still ends it.
            try
            {
                var health = victim.data != null ? victim.data.healthHandler : null;
                if (health != null) health.Die(by);
            }
            catch (Exception error)
            {
                _plugin.Log.LogWarning("[execution] the blow could not be struck: " + error.Message);
            }
        }

        private void UpdateCutCamera(TownPerson condemned)
        {
            EnsureCutCamera();
            var geometry = _townGeometry;
            // This is the horizontal direction across the scaffold. It is zero only if the facing
            // points straight up or down.
            var side = Vector3.Cross(Vector3.up, geometry.ScaffoldFacing).normalized;
            var face = geometry.ScaffoldFacing;
            var scaffold = TownOrigin + geometry.ScaffoldPoint(0f, 0f, 0f);
            var kneeling = condemned?.Unit != null
                ? TabsAdapter.Position(condemned.Unit)
                : scaffold + Vector3.up * 0.8f;
            var bench = ExecutionerUnit != null
                ? TabsAdapter.Position(ExecutionerUnit)
                : kneeling - side * 1.2f;

            Vector3 position;
            Vector3 target;
            var elapsed = BattleSeconds;

            // There are three shots. First, a pull-in over 4.5 seconds. Second, a side view of the
            // midpoint between condemned and executioner, held until 1.4 seconds after the death.
            // Third, a slow rise toward the block.
            if (!_blowAllowed)
            {
                var pull = Mathf.SmoothStep(0f, 1f, elapsed / ReadingSeconds);

                position = scaffold + Vector3.Lerp(
                    face * 16f + side * 4f + Vector3.up * 6.5f,
                    face * 9.5f + side * 2.2f + Vector3.up * 3.6f,
                    pull);
                target = scaffold + Vector3.up * 2.1f;
            }
            else if (_deadAt < 0f || BattleSeconds - _deadAt < 1.4f)
            {
                // The side offset shrinks from 4.4 to 3.6 over 5 seconds. For example, at 7
                // seconds push is 0.5 and the offset is 4.0.
                var push = Mathf.Clamp01((elapsed - ReadingSeconds) / BlowGrace);
                var middle = (kneeling + bench) * 0.5f;

                position = middle
                    + side * (4.4f - push * 0.8f)
                    + face * 2.4f
                    + Vector3.up * 1.5f;
                target = middle + Vector3.up * 1.1f;
            }
            else
            {
                // The camera closes from 8.8 to 7.2 units in front of the scaffold over the 4.5
                // seconds after the side shot ends.
                var rise = Mathf.Clamp01((elapsed - _deadAt - 1.4f) / 4.5f);

                position = scaffold + face * (8.8f - rise * 1.6f) - side * 2.6f + Vector3.up * 1.7f;
                target = scaffold + Vector3.up * 1.5f;
            }

            _cutCamera.transform.position = position;
            _cutCamera.transform.rotation = Quaternion.LookRotation(target - position);
        }

        private void ReleaseExecution()
        {
            // The main camera's culling mask is restored before the reference is dropped. Without
            // this the main view would stay hidden after the scene.
            if (_hiddenMain != null) _hiddenMain.cullingMask = _hiddenMask;
            _hiddenMain = null;
            if (_cutCamera != null) UnityEngine.Object.Destroy(_cutCamera.gameObject);
            _cutCamera = null;
            _executionerHandlers.Clear();
        }

        public bool IsTownVisit => Plan.Encounter.Kind == EncounterKind.TownVisit;
        public bool BlockAttacks => IsTownVisit
            && (Phase == BattlePhase.Fighting || Phase == BattlePhase.Placing || Phase == BattlePhase.Deploying);
        public bool TownIsCastle => _townCastle;
        public bool InKeep { get; private set; }
        public bool AtShutKeepDoor { get; private set; }

        private List<FieldZone> BuildTownField()
        {
            if (Plan.Map == null || Plan.Map.Id != "map.bannerlord_siege_v1")
                throw new InvalidOperationException("The town needs the supported battle map.");

            var visitParts = Mission.Split(':');
            // For an execution, the settlement id is the fourth ':'-separated field of Mission. A
            // missing or unknown id throws.
            var settlementId = IsExecution && visitParts.Length > 3 ? visitParts[3]
                                : IsCeremony ? CeremonySettlementId
                                : _campaign.State.PlayerParty?.CurrentSettlementId ?? "";
            var settlement = _campaign.State.Settlements.Get(settlementId);
            if (settlement == null)
                throw new InvalidOperationException("You are no longer in a town or castle.");
            _townCastle = settlement.Type == SettlementType.Castle;
            TownName = settlement.Name;

            _townRoot = new GameObject("Bannerlord town visit");
            _townRoot.transform.position = TownOrigin;
            var ground = LayerMask.NameToLayer("Ground");
            if (ground >= 0) _townRoot.layer = ground;

            var culture = settlement.CultureId ?? "";
            var options = new SiegePresentation.TownBuildOptions
            {
                Castle = _townCastle,
                Style = culture == "viking" || culture == "tribal"
                    ? SiegePresentation.SiegeStyle.Timber
                    : SiegePresentation.SiegeStyle.Stone,
                Snow = culture == "viking",
                Seed = StableSeed(settlement.Id)
            };
            var owner = _campaign.State.Clans.Get(settlement.OwnerClanId);
            if (owner != null && UnityEngine.ColorUtility.TryParseHtmlString(owner.Color, out var cloth))
                options.BannerColor = cloth;

            _townGeometry = new SiegePresentation.SiegeBattleGeometry();
            _townGeometry.BuildTown(_townRoot.transform, null, options);
            // The keep door starts fully open or fully shut, so it does not swing on the first
            // frame.
            _townGeometry.SetKeepDoor(KeepOpenToYou() ? 1f : 0f);

            PrepareMission(settlement);
            AssignTownPeople(options.Seed);

            var map = LayerMask.NameToLayer("Map");
            // Ground colliders move to the Map layer only if that layer exists and still collides
            // with layers 0 and 14. This keeps units standing on them.
            if (map >= 0 && !Physics.GetIgnoreLayerCollision(0, map)
                && !Physics.GetIgnoreLayerCollision(14, map))
                foreach (var collider in _townGeometry.GroundColliders)
                    if (collider != null) collider.gameObject.layer = map;
            // Physics.SyncTransforms makes ground raycasts in the same frame see the newly built
            // colliders.
            Physics.SyncTransforms();

            var radius = SiegePresentation.TownLayout.Radius(_townCastle) - 3f;
            _townNavigation = ArenaNavigation.Create(TownOrigin, radius, radius);
            _townSettings = SiegeSceneSettings.Create(TownOrigin, _townRoot.transform, scaled: true);
            MapName = settlement.Name;
            ZoneReport = (_townCastle ? "Castle" : "Town") + " visit ("
                         + (options.Style == SiegePresentation.SiegeStyle.Stone ? "stone" : "timber")
                         + (options.Snow ? ", winter" : "") + "). " + _townNavigation.Report;

            return new List<FieldZone>
            {
                new FieldZone
                {
                    Id = "town-gate", Side = BattleSide.Attacker,
                    Center = TownOrigin + SiegePresentation.TownLayout.Arrival(_townCastle) + new Vector3(0f, 0.05f, 0f),
                    Forward = Vector3.forward, Direction = "the gate", Searched = false
                },
                new FieldZone
                {
                    Id = "town-watch", Side = BattleSide.Defender,
                    Center = TownOrigin + SiegePresentation.TownLayout.Pen + new Vector3(0f, 0.05f, 0f),
                    Forward = Vector3.back, Direction = "out of sight", Searched = false
                }
            };
        }

        /// <summary>
        /// The seed is hashed by hand, so it depends only on the characters and the same settlement
        /// builds the same town on every visit. "a" gives 17*31+97 = 624. The mask keeps 0..32767,
        /// and null or empty gives 17.
        /// </summary>
        private static int StableSeed(string id)
        {
            unchecked
            {
                var hash = 17;
                foreach (var character in id ?? "") hash = hash * 31 + character;
                return hash & 0x7FFF;
            }
        }

        private Vector3 TownSlot(FieldZone zone, Combatant c)
        {
            // Spawn precedence is a fixed slot first, then the mission start, then the keep for
            // the hero, then the zone.
            if (TownSpawn(c, out var fixedSlot, out _)) return fixedSlot;

            if (c.IsHero && zone.Side == BattleSide.Attacker && MissionHeroStart(out var heroLocal))
            {
                var place = TownOrigin + heroLocal;
                return TabsAdapter.GroundBelow(place, 2.5f, out var ground) ? ground : place;
            }

            if (c.IsHero && zone.Side == BattleSide.Attacker && TownStartAt != TownStart.Court
                && _townGeometry != null && _townGeometry.HasKeepHall)
            {
                var place = TownOrigin + (TownStartAt == TownStart.Keep && KeepOpenToYou()
                        ? _townGeometry.KeepEntrance
                        : _townGeometry.KeepDoorFront);
                return TabsAdapter.GroundBelow(place, 2.5f, out var ground) ? ground : place;
            }

            if (zone.Side == BattleSide.Defender) return zone.Center;
            // The attacker point snaps to ground only if that ground is within 2 units of the zone
            // height. This avoids landing on a roof or below the terrain.
            return TabsAdapter.Ground(zone.Center, out var rested)
                && Math.Abs(rested.y - zone.Center.y) < 2f
                ? rested
                : zone.Center;
        }

        private void FrameTownCamera()
        {
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null) return;

            var hero = TownOrigin + SiegePresentation.TownLayout.Arrival(_townCastle);
            var position = hero + new Vector3(0f, 6f, -9f);
            var target = hero + new Vector3(0f, 2f, 12f);

            if (IsStaged && _townGeometry != null && _townGeometry.HasScaffold)
            {
                var scaffold = TownOrigin + _townGeometry.ScaffoldPoint(0f, 0f, 0f);
                position = scaffold + _townGeometry.ScaffoldFacing * 16f + Vector3.up * 6.5f;
                target = scaffold + Vector3.up * 1.8f;
            }
            else
            {
                if (MissionHeroStart(out var inside))
                {
                    position = TownOrigin + inside + new Vector3(0f, 5f, -7f);
                    target = TownOrigin + inside + new Vector3(0f, 1f, 6f);
                }
                else if (TownStartAt != TownStart.Court && _townGeometry != null && _townGeometry.HasKeepHall)
                {
                    // frame whatever is at the keep door.
                    var fire = TownStartAt == TownStart.Keep && KeepOpenToYou();
                    var focus = TownOrigin + (fire ? _townGeometry.KeepEntrance : _townGeometry.KeepDoorFront);
                    position = focus + (fire ? new Vector3(0f, 2.6f, -1.2f) : new Vector3(0f, 4f, -7f));
                    target = focus + new Vector3(0f, fire ? 1.6f : 3f, 10f);
                }
            }

            camera.transform.position = position;
            camera.transform.rotation = Quaternion.LookRotation(target - position);
            var movement = camera.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
            // These private fields are set through reflection so the placement camera resets to
            // this view. If a field is absent, it is skipped silently.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
        }

        private void UpdateTownVisit()
        {
            if (IsExecution) { UpdateTownPeople(); UpdateExecution(); return; }
            if (IsCeremony) { UpdateTownPeople(); UpdateCeremony(); return; }

            MaintainHeroPossession();
            UpdateTownPeople();
            UpdateTownTalkTarget();
            UpdateMission();
            var hero = TournamentHeroUnit;

            // While a crime mission's hero is down, the mission decides the outcome, so no leave
            // is requested here.
            if (IsCrimeMission && MissionHeroDown) return;

            if (hero == null || ActorDown(hero))
            {
                // The 2-second grace covers the hero not existing yet when the visit starts.
                if (!LeaveTownRequested && BattleSeconds > 2f)
                {
                    LeaveTownRequested = true;
                    Log("You can no longer walk round " + TownName + ".");
                }
                return;
            }

            var local = TabsAdapter.Position(hero) - TownOrigin;
            // UpdateKeep gets the full 3D position. Height is dropped only afterwards, so the
            // distance for leaving is measured flat.
            UpdateKeep(local);
            local.y = 0f;

            if (!LeaveTownRequested && local.magnitude > SiegePresentation.TownLayout.LeaveDistance(_townCastle))
            {
                LeaveTownRequested = true;
                if (IsCrimeMission) _missionLeftTown = MissionSucceededOnLeaving(TabsAdapter.Position(hero));
                Log("You leave " + TownName + ".");
            }
        }

        private bool KeepOpenToYou()
        {
            // Keep access is judged by where the player party currently is, not by the settlement
            // the visit was built from.
            var settlement = _campaign.State.Settlements.Get(_campaign.State.PlayerParty?.CurrentSettlementId ?? "");
            return settlement != null && _campaign.HasKeepAccess(settlement);
        }

        private void UpdateKeep(Vector3 local)
        {
            var geometry = _townGeometry;
            if (geometry == null || !geometry.HasKeepHall) return;
            // Access, lights and door state are re-read only every 0.5 seconds. The door keeps
            // animating every frame.
            if (BattleSeconds >= _nextKeepCheck)
            {
                _nextKeepCheck = BattleSeconds + 0.5f;
                _keepOpen = KeepOpenToYou();
                var hall = geometry.KeepHallRect;
                // This is the distance from the hero to the hall rectangle, and it is zero inside.
                // Lights are on within 28 units.
                var distance = new Vector2(
                    Mathf.Max(hall.MinX - local.x, 0f, local.x - hall.MaxX),
                    Mathf.Max(hall.MinZ - local.z, 0f, local.z - hall.MaxZ));
                geometry.SetKeepLightsEnabled(distance.magnitude < 28f);
                InKeep = geometry.InsideKeep(local);
                var toHall = geometry.KeepDoorFront - local;
                toHall.y = 0f;
                AtShutKeepDoor = !_keepOpen && toHall.magnitude < 4.5f;
            }

            var target = _keepOpen ? 1f : 0f;
            if (!Mathf.Approximately(geometry.KeepDoorOpen, target))
                geometry.SetKeepDoor(Mathf.MoveTowards(geometry.KeepDoorOpen, target, Time.deltaTime * 0.6f));
            geometry.AnimateKeepLights(Time.time);
        }

        private void ReleaseTown()
        {
            _keepSpawnPoints.Clear();
            ResetKeepSteering();
            ReleaseMission();
            ReleaseTownPeople();
            // The finally block makes sure the settings, geometry and root are released even if
            // disposing navigation throws.
            try { _townNavigation?.Dispose(); }
            finally
            {
                _townNavigation = null;
                _townSettings?.Dispose();
                _townSettings = null;
                _townGeometry?.Dispose();
                _townGeometry = null;
                if (_townRoot != null)
                {
                    // Destroy takes effect at the end of the frame, so the root is deactivated
                    // first and the town stops acting at once.
                    _townRoot.SetActive(false);
                    UnityEngine.Object.Destroy(_townRoot);
                    _townRoot = null;
                }
            }
        }

        private bool OnWallFace(Vector3 local)
        {
            var x = Math.Abs(local.x);
            // The wall face is a band 14 to 72 units from the centre line, between z -3.8 and 3.1.
            // The height allowed above hip is 0.9 to 8.5 on the outer side and 0.9 to 6.9 on the
            // inner side.
            if (x < 14f || x > 72f) return false;
            if (local.z < -3.8f || local.z > 3.1f) return false;
            var height = local.y - HipHeight;
            var top = local.z < -2.1f ? 8.5f : 6.9f;
            if (height < 0.9f || height > top) return false;
            // Stairs, ladders, open breaches at x = ±42 and the outer face near ±42 are legitimate
            // places to be, so soldiers there are never counted as wedged.
            foreach (var sx in SiegePresentation.SiegeLayout.StairXs)
                if (Math.Abs(local.x - sx) < 2.5f && local.z > 1.9f) return false;
            foreach (var ladX in SiegePresentation.SiegeLayout.LadderXs)
                if (Math.Abs(local.x - ladX) < 1.6f && local.z < -2f) return false;
            if (_siegeLayout != null)
                foreach (var side in new[] { -1, 1 })
                    if (_siegeLayout.HasBreach(side) && Math.Abs(local.x - side * 42f) < 9.5f)
                        return false;
            if (Math.Abs(x - 42f) < 5f && local.z < -2f) return false;
            return true;
        }

        private static bool SunkInStair(Vector3 local, out float stairX)
        {
            stairX = 0f;
            if (local.z <= 2.8f || local.z >= 20.2f) return false;
            foreach (var sx in SiegePresentation.SiegeLayout.StairXs)
                if (Math.Abs(local.x - sx) < 1.6999999f
                    && local.y - HipHeight < SiegePresentation.SiegeLayout.StairHeight(local.z) - LiftThreshold)
                {
                    stairX = sx;
                    return true;
                }
            return false;
        }

        private static bool OverStair(Vector3 local, out float stairX)
        {
            stairX = 0f;
            if (local.z < 1.9f || local.z > 21.1f) return false;
            foreach (var sx in SiegePresentation.SiegeLayout.StairXs)
                if (Math.Abs(local.x - sx) < 2.3f) { stairX = sx; return true; }
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order: wall face, then sunk in a stair, then no progress. Each
        /// branch that applies ends the turn for that soldier, and each one clears the timers of
        /// the checks it skips, so a timer only runs while its condition holds.
        /// </summary>
        private void FreeStuckSoldiers()
        {
            if (_siegeEngines == null) return;
            foreach (var entry in _actors)
            {
                var unit = entry.Value;
                if (_siegeClimbing.Contains(entry.Key) || TabsAdapter.IsDown(unit)
                    || unit.data == null || unit.data.allRigs == null
                    || !_actorOwners.TryGetValue(entry.Key, out var owner) || owner == null)
                    continue;
                if (!_stuckWatch.TryGetValue(entry.Key, out var w))
                    _stuckWatch[entry.Key] = w = new StuckWatch { ProgressAt = TabsAdapter.Position(unit), ProgressTime = BattleSeconds };

                var position = TabsAdapter.Position(unit);
                var local = SiegeLocal(position);
                var flies = BodyOf(unit, entry.Key).Flies;

                // For 5 seconds after a rescue, and while the body is flying, all timers and the
                // progress mark are reset. This stops a soldier who is still settling from being
                // moved again straight away.
                if (BattleSeconds - w.LastFreed < FreeCooldown || flies)
                {
                    w.WedgedSince = w.SunkSince = -1f;
                    w.ProgressAt = position;
                    w.ProgressTime = BattleSeconds;
                    continue;
                }

                if (OnWallFace(local))
                {
                    if (w.WedgedSince < 0f) w.WedgedSince = BattleSeconds;
                    if (BattleSeconds - w.WedgedSince >= WedgedSeconds)
                    {
                        // Defender-side soldiers are put on the wall-walk at height 8.5. All
                        // others go to the ground outside at z -7.3.
                        var atk = owner.Side == BattleSide.Defender;
                        var spot = atk ? SiegeWorld(local.x, 8.5f, 0.45f)
                                       : SiegeWorld(local.x, 1.5f, -7.2999997f);
                        Unstick(entry.Key, unit, w, spot, atk
                            ? "off the wall's face onto the wall-walk"
                            : "off the wall's face to the ground outside");
                    }
                    continue;
                }
                w.WedgedSince = -1f;

                if (SunkInStair(local, out var stairX))
                {
                    if (w.SunkSince < 0f) w.SunkSince = BattleSeconds;
                    if (BattleSeconds - w.SunkSince >= WedgedSeconds)
                        Unstick(entry.Key, unit, w, StairEnd(entry.Key, local, stairX),
                            "out of a stair");
                    continue;
                }
                w.SunkSince = -1f;

                // Moving more than 0.5 units (0.25 squared) counts as progress. Not steering,
                // going slower than 0.55, holding, or a squad that is engaging also counts as
                // progress, so only a soldier trying to walk and not moving is timed.
                if ((position - w.ProgressAt).sqrMagnitude > 0.25f
                    || !_siegeSteer.TryGetValue(entry.Key, out var s) || !s.Steer || s.Speed < 0.55f
                    || s.Holding
                    || (_siegeTasks.TryGetValue(owner.Id, out var setA) && setA.Engaging))
                {
                    w.ProgressAt = position;
                    w.ProgressTime = BattleSeconds;
                    continue;
                }
                if (BattleSeconds - w.ProgressTime < NoProgressSeconds) continue;

                // Someone within 1.3 units means the soldier is pressed in a crowd rather than
                // snagged, so the clock restarts instead of teleporting them.
                var packed = _siegeAttackers.Concat(_siegeDefenders).Any(o =>
                    o.U != unit && (o.P - position).sqrMagnitude < 1.3f * 1.3f);
                if (packed)
                {
                    w.ProgressAt = position;
                    w.ProgressTime = BattleSeconds;
                    continue;
                }

                if (OverStair(local, out var stairUnder))
                {
                    Unstick(entry.Key, unit, w, StairEnd(entry.Key, local, stairUnder), "stuck on a stair");
                    continue;
                }

                var heading = (s.PathValid ? s.Waypoint : s.Goal) - position;
                heading.y = 0f;
                // Being within 0.2 units of the waypoint or goal means the soldier has arrived, so
                // it is not counted as stuck.
                if (heading.sqrMagnitude < 0.04f)
                {
                    w.ProgressAt = position;
                    w.ProgressTime = BattleSeconds;
                    continue;
                }
                // The nudge goes forward along the heading by at most 1.2 and is lifted
                // 0.3 units. It never passes the waypoint itself.
                var ahead = position + heading.normalized * Math.Min(1.2f, heading.magnitude)
                            + Vector3.up * 0.3f;
                Unstick(entry.Key, unit, w, ahead, "stuck on the spot", nearSurface: true);
            }
        }

        private Vector3 StairEnd(int actor, Vector3 local, float stairX)
        {
            // When the soldier is steering toward a real goal, one not at the siege origin, the
            // end is chosen by whether the goal is higher. Otherwise a z below 11.5 picks the top
            // end, which sits at z 1.2.
            var top = _siegeSteer.TryGetValue(actor, out var s) && s.Steer
                      && (s.Goal - SiegeOrigin).sqrMagnitude > 0.01f
                      ? SiegeLocal(s.Goal).y > local.y
                      : local.z < 11.5f;
            return top
                ? SiegeWorld(stairX, 8.5f, 1.2f)
                : SiegeWorld(stairX, 1.5f, 22.3f);
        }

        private void Unstick(int actor, Unit unit, StuckWatch w, Vector3 spot, string why,
            bool nearSurface = false)
        {
            // When nearSurface is set, the ground search uses the shorter ReachHeight. A nudge on
            // an upper level then lands on that level and does not drop to one below.
            var resting = TabsAdapter.GroundBelow(spot, nearSurface ? ReachHeight : 2.5f, out var ground)
                ? ground
                : spot;
            var destination = resting + Vector3.up * HipHeight;
            var delta = destination - TabsAdapter.Position(unit);
            // Every non-kinematic rig moves by the same delta, so the ragdoll keeps its shape.
            // Zeroing velocity stops it carrying its old momentum into the new spot.
            foreach (var rig in unit.data.allRigs.AllRigs)
            {
                if (rig == null || rig.isKinematic) continue;
                rig.position += delta;
                SiegePresentation.SiegeEngines.SetVelocity(rig, Vector3.zero);
            }
            unit.data.cantFallForSeconds = Mathf.Max(unit.data.cantFallForSeconds, 0.5f);
            w.LastFreed = BattleSeconds;
            w.WedgedSince = w.SunkSince = -1f;
            w.ProgressAt = destination;
            w.ProgressTime = BattleSeconds;
            // NextPath is set to 0 so a new path is planned from the new position. Holding is
            // cleared so the soldier moves off at once.
            if (_siegeSteer.TryGetValue(actor, out var s))
            {
                s.NextPath = 0f;
                s.Holding = false;
            }
            _plugin.Log.LogInfo("[siege] freed a soldier " + why + ".");
        }

        private bool Unreachable(SiegeUnitInfo u) => u != null && OnWallFace(u.Local);

        private PendingDeploymentFormation PendingFormationFor(IEnumerable<int> selected)
        {
            var pending = _pendingFormation;
            return pending != null && pending.Key == DeploymentSelectionKey(selected)
                ? pending
                : null;
        }

        private void ForgetPendingFormationIfSelectionChanged()
        {
            if (_pendingFormation != null
                && _pendingFormation.Key != DeploymentSelectionKey(DeploymentSelection))
                _pendingFormation = null;
        }

        private void CommitPendingFormation(int[] selected)
        {
            var pending = PendingFormationFor(selected);
            if (pending == null) return;
            // The pending formation is cleared before its settings and heading are stored, so it
            // is committed once.
            _pendingFormation = null;
            _deploymentFormationSettings[pending.Key] = pending.Settings;
            foreach (var id in selected) _deploymentFormationHeadings[id] = pending.Heading;
        }

        private List<DeploymentPlacement> DeploymentLayoutForSelection()
        {
            var current = _deployment.Values.ToList();
            var pending = PendingFormationFor(DeploymentSelection);
            if (pending == null) return current;

            // Selected soldiers' placements are replaced by the pending shape, and everyone else
            // stays where they are.
            return current
                .Where(placement => !DeploymentSelection.Contains(placement.CombatantId))
                .Concat(pending.Shape)
                .ToList();
        }

        private bool RotatePendingFormation(float degrees)
        {
            var pending = PendingFormationFor(DeploymentSelection);
            if (pending == null) return false;
            // The rotation turns about the shape's centroid, and yaw and heading stay normalised.
            var pivot = DeploymentLayout.Centroid(pending.Shape);
            pending.Shape = pending.Shape.Select(placement => new DeploymentPlacement(
                placement.CombatantId,
                pivot + DeploymentLayout.Rotate(placement.Position - pivot, degrees),
                DeploymentLayout.NormalizeDegrees(placement.YawDegrees + degrees),
                placement.Radius)).ToList();
            pending.Heading = DeploymentLayout.NormalizeDegrees(pending.Heading + degrees);
            // Zeroing the preview time makes the preview redraw on the next update.
            _nextDeploymentPreview = 0f;
            return true;
        }

        private static string DeploymentSelectionKey(IEnumerable<int> selected)
        {
            // Ids are sorted, so the same set of soldiers gives the same key in any order. An
            // empty selection gives an empty key.
            return string.Join(",", selected.OrderBy(id => id));
        }
    }
}
