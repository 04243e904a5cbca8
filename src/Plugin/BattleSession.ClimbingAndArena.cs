using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    sealed partial class BattleSession
    {
        private void UpdateArrowSillLayer()
        {
            if (_siegeGeometry == null || _siegeGeometry.ArrowSills.Count == 0) return;
            // Collect every layer that projectile trails can hit.
            int mask = 0;
            foreach (var trail in Resources.FindObjectsOfTypeAll<RaycastTrail>())
                if (trail != null) mask |= trail.mask.value;
            // The sills already sit on a layer that projectiles still miss, so only the mask is
            // refreshed. If a trail now hits that layer, the search below runs again.
            if (_arrowSillLayer >= 0 && (mask & (1 << _arrowSillLayer)) == 0)
            {
                _arrowSillProjectileMask = mask;
                return;
            }
            // Which layers are the bodies on? Sample up to forty units.
            var bodyLayers = new HashSet<int>();
            foreach (var actor in _actors.Values.Take(40))
            {
                if (actor == null || actor.data == null || actor.data.allRigs == null ||
                    actor.data.allRigs.AllRigs == null) continue;
                foreach (var rig in actor.data.allRigs.AllRigs)
                {
                    if (rig == null) continue;
                    bodyLayers.Add(rig.gameObject.layer);
                    foreach (var col in rig.GetComponents<Collider>())
                        bodyLayers.Add(col.gameObject.layer);
                }
            }
            // Returns without setting the warning flag, so the search is retried once bodies
            // exist.
            if (bodyLayers.Count == 0) return; // no bodies yet
            // Move the sills to the first layer that no projectile hits, that no
            // body is on, and that still collides with every body layer.
            int layer = 8;
            while (layer < 32)
            {
                // The sill must stay solid to bodies, so no body layer may ignore it. It must also
                // be skipped by every trail mask, and must differ from the body layers so bodies
                // are not made projectile-proof.
                if ((mask & (1 << layer)) == 0 && !bodyLayers.Contains(layer) &&
                    !bodyLayers.Any(b => Physics.GetIgnoreLayerCollision(b, layer)))
                {
                    foreach (var sill in _siegeGeometry.ArrowSills)
                        if (sill != null) sill.gameObject.layer = layer;
                    _arrowSillLayer = layer;
                    _arrowSillProjectileMask = mask;
                    _plugin.Log.LogInfo("[siege] parapet sill tops moved to layer " + layer +
                        " (" + LayerMask.LayerToName(layer) + "): bodies " +
                        string.Join(",", bodyLayers.Select(b => b.ToString()).ToArray()) +
                        ", projectile mask 0x" + mask.ToString("X8") + ".");
                    return;
                }
                layer++;
            }
            // No such layer: the sills stay solid to arrows; warn once.
            if (!_arrowSillWarned)
                _plugin.Log.LogWarning("[siege] no layer is both body-solid and projectile-free; parapet sills stay solid to arrows.");
            // Set on every failed pass, so the warning is logged at most once.
            _arrowSillWarned = true;
        }
        // Soldiers wedged between a siege tower and the wall are pushed out to the
        // side of the tower.
        private void FreeSoldiersTrappedByTowers()
        {
            foreach (var tower in _siegeEngines.Towers)
            {
                if (!tower.Present || tower.Rig == null || tower.Rig.Root == null) continue;
                var rigTransform = tower.Rig.Root.transform;
                float lateral = 3.5f;
                float wallZ = 3.5f;
                Vector3 wallWorld = rigTransform.TransformPoint(new Vector3(0f, 0f, wallZ));
                // Towers whose wall point is more than 4 units short of the siege's wall line are
                // skipped.
                if (SiegeLocal(wallWorld).z < -4f) continue;
                foreach (var pair in _actors)
                {
                    var unit = pair.Value;
                    if (_siegeClimbing.Contains(pair.Key) || unit.IsDown() || unit.data == null || unit.data.allRigs == null) continue;
                    Vector3 pos = unit.Position();
                    Vector3 localWorld = SiegeLocal(pos);
                    // Only soldiers at ground level on the field side of the wall line are
                    // considered. Anyone above 6.5 units, or with siege-local z above -1.9, is
                    // left alone.
                    if (localWorld.y > 6.5f || localWorld.z > -1.9f) continue;
                    Vector3 local = rigTransform.InverseTransformPoint(pos);
                    // The trap box is measured in the tower's own frame: within 0.25 of the
                    // tower's half-width, and from 0.45 in front of the wall plane to
                    // 1.2 past it.
                    if (Math.Abs(local.x) > lateral + 0.25f ||
                        local.z < wallZ - 0.45f || local.z > wallZ + 1.2f) continue;
                    // A soldier exactly on the centre line goes to the +x side.
                    float side = local.x < 0f ? -1 : 1;
                    // The target lies 1.3 units beyond the tower's flank at the same local height.
                    // Its z is kept at least 0.2 in front of the wall plane.
                    Vector3 shove = rigTransform.TransformPoint(
                        new Vector3(side * (lateral + 1.3f), local.y, Math.Min(local.z, wallZ - 0.2f))) - pos;
                    // This replaces the vertical part with a small lift, so the shove never moves
                    // the body up or down by the height difference.
                    shove.y = 0.15f;
                    // Every non-kinematic rig gets the same offset, so the body keeps its shape.
                    foreach (var rig in unit.data.allRigs.AllRigs)
                    {
                        if (rig == null || rig.isKinematic) continue;
                        rig.position += shove;
                        // Velocity is cleared so the old momentum does not carry the body back
                        // between the tower and the wall.
                        SiegeEngines.SetVelocity(rig, Vector3.zero);
                    }
                    _plugin.Log.LogInfo("[siege] freed a soldier wedged between a siege tower and the wall.");
                }
            }
        }
        public void FixedUpdate()
        {
            if (Phase != BattlePhase.Fighting || _siegeEngines == null) return;
            _siegeEngines.FixedTick(Time.fixedDeltaTime, SiegeGateOpen);
            // Units on a ladder must not drop into the fall state.
            foreach (var id in _siegeClimbing)
                if (_actors.TryGetValue(id, out var u) && !u.IsDown() && u.data != null)
                    u.data.cantFallForSeconds = Mathf.Max(u.data.cantFallForSeconds, 0.4f);
        }

        // Units at the foot of an open ladder start climbing it. Attackers climb
        // any route; defenders only the lower-numbered routes, and only when they
        // are steered up the wall.
        private void StartClimbs()
        {
            // Drop climbers the engine no longer tracks.
            _siegeClimbing.RemoveWhere(id => !_siegeEngines.IsClimbing(id));
            // Routes 0 to 3 and 10 to 11 are scanned. On reaching 4 the loop jumps to 10, so
            // routes 4 to 9 are never visited.
            for (int r = 0; r < 12; r++)
            {
                if (r == 4) r = 10;
                if (!_siegeEngines.RouteOpen(r)) continue; // a lowered ladder asks for nothing
                Vector3 foot = _siegeEngines.RouteFootWorld(r);
                foreach (var pair in _actors)
                {
                    var unit = pair.Value;
                    if (_siegeClimbing.Contains(pair.Key) || unit.IsDown() || unit.data == null || unit.data.allRigs == null) continue;
                    // The indexer throws if an actor has no owner entry, so every tracked actor
                    // must have one.
                    Combatant owner = _actorOwners[pair.Key];
                    if (!CanClimb(owner, unit)) continue;
                    if (owner.Side != BattleSide.Attacker)
                    {
                        // Defenders never take routes 10 and 11.
                        if (r >= 10 || !WantsToClimb(pair.Key)) continue;
                    }
                    // A unit under an order override climbs only while the player controls it.
                    if (unit.api != null && Orders.HasOverride(unit.api) && !unit.api.IsPossessed) continue;
                    Vector3 pos = unit.Position();
                    float nx = pos.x - foot.x, nz = pos.z - foot.z;
                    // The foot test compares the squared horizontal distance. 2.6 is about 1.61
                    // units of radius, with at most 2 units of height difference.
                    if (nx * nx + nz * nz > 2.6f || Math.Abs(pos.y - foot.y) > 2f) continue;
                    // Only a climb the engine accepted is tracked.
                    if (_siegeEngines.TryStartClimb(pair.Key, unit.data.mainRig, unit.data.allRigs.AllRigs, r)) _siegeClimbing.Add(pair.Key);
                    // This is checked after each attempt, so scanning of the route ends once it
                    // holds three climbers.
                    if (_siegeEngines.ClimbersOn(r) >= 3) break;
                }
            }
        }

        // A unit wants to climb when its steering, updated within the last thirty
        // frames, is moving it towards a goal well above the siege ground.
        private bool WantsToClimb(int actor)
        {
            SiegeSteer s;
            // Steering older than thirty frames is treated as stale.
            return _siegeSteer.TryGetValue(actor, out s) && s.Frame >= Time.frameCount - 30 &&
                   s.Steer && s.Speed > 0f && s.Goal.y - SiegeOrigin.y > 6f;
        }
        // Heavily laden units, cavalry and mounted units do not climb.
        private static bool CanClimb(Combatant owner, Unit unit)
        {
            return owner.Workload < 3d && owner.Role != TroopRole.Cavalry && !IsMounted(unit);
        }

        private void ReleaseSiege()
        {
            ReleaseBattleLighting();
            // Each cleanup has its own try, so one failure does not skip the rest.
            try { ReleaseArena(); }
            catch (Exception e) { _plugin.Log.LogWarning("[tournament] arena cleanup: " + e.Message); }
            try { ReleaseTown(); }
            catch (Exception e) { _plugin.Log.LogWarning("[town] cleanup: " + e.Message); }
            try { ReleaseField(); }
            catch (Exception e) { _plugin.Log.LogWarning("[field] cleanup: " + e.Message); }
            try { ReleaseModScene(); }
            catch (Exception e) { _plugin.Log.LogWarning("[mod scene] cleanup: " + e.Message); }
            try { ReleaseSiegeArtillery(); }
            catch (Exception e) { _plugin.Log.LogWarning("[siege] engine cleanup: " + e.Message); }
            // The finally resets every field even if Dispose throws.
            try
            {
                _siegeNavigation?.Dispose();
            }
            finally
            {
                _siegeNavigation = null;
                ReleaseHorizon();
                _siegeSettings?.Dispose(); _siegeSettings = null;
                _siegeEngines = null;
                _siegeGeometry?.Dispose(); _siegeGeometry = null;
                // Destroy takes effect at the end of the frame. Deactivating first removes the
                // objects from this frame at once.
                if (_siegeRoot != null) { _siegeRoot.SetActive(false); UnityEngine.Object.Destroy(_siegeRoot); _siegeRoot = null; }
                _siegeAssault = null; _siegeSpawnPoints.Clear();
                _siegeOrderRoutes.Clear();
                _siegeClimbing.Clear(); ResetSiegeAi();
            }
        }

        internal bool TrySiegeOrderWaypoint(Unit unit, Vector3 from, Vector3 goal, out Vector3 waypoint)
        {
            // Keep battles and non-siege battles always succeed. An unwalkable goal returns false
            // with the waypoint left at the goal as passed in, before its height was snapped.
            waypoint = goal;
            if (IsKeepBattle) { waypoint = KeepWaypoint(from, goal); return true; }
            if (!IsSiegeBattle) return true;

            if (_siegeNavigation == null || unit == null) return false;
            int actor = unit.GetInstanceID();
            bool heavy = (_actorOwners.TryGetValue(actor, out var owner) && owner.Workload >= 3d);
            // The heavy cutoff (Workload 3) matches CanClimb, so units too laden to climb also
            // path with wider clearance.
            float clearance = heavy ? 3f : 1f;
            goal.y = _siegeNavigation.SurfaceHeight(goal);
            if (!_siegeNavigation.IsWalkable(goal, clearance)) return false;
            if (!_siegeOrderRoutes.TryGetValue(actor, out var route)) _siegeOrderRoutes[actor] = route = new SiegeOrderRoute();
            Vector3 routeLead = route.Waypoint - from; routeLead.y = 0f;
            // Replan on schedule, when the goal or the gate changes, or a little
            // early once the current waypoint is reached.
            if (BattleSeconds >= route.NextCheck || (route.Goal - goal).sqrMagnitude >
                0.1f || route.Open != SiegeGateOpen ||
                (routeLead.sqrMagnitude < 2f &&
                 BattleSeconds >= route.NextCheck - 0.65f))
            {
                route.Goal = goal; route.Open = SiegeGateOpen;
                route.NextCheck = BattleSeconds + 0.8f;
                route.Valid = _siegeNavigation.TryWaypoint(from, goal, heavy, out route.Waypoint);
            }
            // Between replans the cached waypoint and its validity are returned unchanged.
            waypoint = route.Waypoint; return route.Valid;
        }

        // --- the tournament -----------------------------------------------------

        public bool IsTournament => Plan.Encounter.Kind == EncounterKind.Tournament;
        // A watched match is one the player does not fight in.
        public bool IsSpectatedMatch => IsTournament && _spectating;

        /// <summary>
        /// This is null when the player's hero is not in the manifest, as in a watched match.
        /// </summary>
        private Combatant TournamentHero =>
            Manifest.Combatants.FirstOrDefault(c => !string.IsNullOrEmpty(c.HeroId) && c.HeroId == _campaign.State.PlayerHeroId);
        public Unit TournamentHeroUnit => TournamentHero != null ? UnitOf(TournamentHero.Id) : null;
        public bool TournamentHeroDown => TournamentHeroUnit == null || ActorDown(TournamentHeroUnit);
        public IEnumerable<(string Name, bool Up, bool IsPlayer)> TournamentFighters(BattleSide side)
        {
            foreach (var combatant in Manifest.OnSide(side))
            {
                var unit = UnitOf(combatant.Id);
                bool up = unit != null && !ActorDown(unit);
                string name = combatant.IsHero ? (_campaign.State.Heroes.Get(combatant.HeroId)?.Name ?? combatant.HeroId)
                                               : (_campaign.UnitDef(combatant.UnitId)?.Name ?? combatant.UnitId);
                // A combatant counts as the player only when it is a hero.
                yield return (name, up, combatant.HeroId == _campaign.State.PlayerHeroId && combatant.IsHero);
            }
        }

        // Builds the tournament arena at the arena origin, styled after the town's
        // culture and owner, with its crowd, and returns the starting zones of
        // both sides.
        private List<FieldZone> BuildArenaField()
        {
            // Must run before anything reads IsSpectatedMatch.
            _spectating = _campaign.PlayerTournament?.Run?.Spectating == true;
            if (Plan.Map == null || Plan.Map.Id != "map.bannerlord_siege_v1")
                throw new InvalidOperationException("The arena needs the supported battle map.");
            _arenaRoot = new GameObject("Bannerlord tournament arena");
            _arenaRoot.transform.position = ArenaOrigin;
            int arenaLayer = LayerMask.NameToLayer("Ground");
            if (arenaLayer >= 0) _arenaRoot.layer = arenaLayer;
            // Northern and tribal towns build in timber, the rest in stone;
            // northern towns also get snow.
            var tournament = _campaign.PlayerTournament;
            var town = tournament == null ? null : _campaign.State.Settlements.Get(tournament.TownId);
            // With no town the culture is empty, which gives a stone arena without snow.
            string culture = town != null ? town.CultureId : "";
            var options = new ArenaBuildOptions
            {
                Style = culture == "viking" || culture == "tribal" ? SiegeStyle.Timber : SiegeStyle.Stone,
                Snow = culture == "viking",
            };
            var owner = town == null ? null : _campaign.State.Clans.Get(town.OwnerClanId);
            if (owner != null && ColorUtility.TryParseHtmlString(owner.Color, out var colour)) options.BannerColor = colour;
            _arenaGeometry = new SiegeBattleGeometry();
            _arenaGeometry.BuildArena(_arenaRoot.transform, null, options);
            // The heroes taking part in the bout are handed to the crowd.
            var entranced = new HashSet<string>(
                Manifest.Combatants.Where(c => !string.IsNullOrEmpty(c.HeroId)).Select(c => c.HeroId),
                StringComparer.Ordinal);
            ArenaCrowd.Create(_arenaRoot, _arenaGeometry, _campaign, town, entranced, text => _plugin.Log.LogInfo(text));
            int mapLayer = LayerMask.NameToLayer("Map");
            // The ground colliders move to Map only if Map still collides with layers 0 and 14.
            // Otherwise they keep their current layer.
            if (mapLayer >= 0 && !Physics.GetIgnoreLayerCollision(0, mapLayer) &&
                !Physics.GetIgnoreLayerCollision(14, mapLayer))
                foreach (var collider in _arenaGeometry.GroundColliders)
                    if (collider != null) collider.gameObject.layer = mapLayer;
            // This pushes the new transforms and layers into the physics scene before the arena
            // navigation is built on it.
            Physics.SyncTransforms();
            _arenaNavigation = ArenaNavigation.Create(ArenaOrigin, 30f, 40f);
            _arenaSettings = SiegeSceneSettings.Create(ArenaOrigin, _arenaRoot.transform, Plan.PlayerSide == BattleSide.Attacker);
            MapName = $"{(town?.Name ?? "Town")} arena";
            ZoneReport = $"Tournament arena ({(options.Style == SiegeStyle.Stone ? "stone" : "timber")}" +
                $"{(options.Snow ? ", winter" : "")}). {_arenaNavigation.Report}";
            // 'You' and 'them' facing each other across the centre: your lists are
            // the gate you hold, theirs the far one.
            float lane = Plan.PlayerSide == BattleSide.Attacker ? -1f : 1f;
            return new List<FieldZone>
            {
                new FieldZone { Id = "arena-you", Side = Plan.PlayerSide,
                    Center = ArenaOrigin + new Vector3(0f, 0.05f, lane * 16f), Forward = lane < 0 ? Vector3.forward : Vector3.back, Direction = "your gate", Searched = false },
                new FieldZone { Id = "arena-them", Side = Plan.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker,
                    Center = ArenaOrigin + new Vector3(0f, 0.05f, -lane * 16f), Forward = lane < 0 ? Vector3.back : Vector3.forward, Direction = "their gate", Searched = false }
            };
        }

        // Each fighter stands in his side's row, spaced evenly across the zone, and
        // on the ground where it lies close to the zone's height.
        private Vector3 ArenaSlot(FieldZone zone, Combatant c)
        {
            // Sorting by Id gives each fighter the same slot on every call.
            var side = Manifest.OnSide(c.Side).OrderBy(x => x.Id).ToList();
            // A fighter not found on its side takes slot 0.
            int n = Math.Max(0, side.FindIndex(x => x.Id == c.Id));
            Vector3 across = Vector3.Cross(Vector3.up, zone.Forward);
            // Rows are 3 units apart and centred on the zone. With four fighters, n=0..3 gives
            // offsets of -4.5, -1.5, 1.5 and 4.5. For a forward of +z, "across" is +x.
            Vector3 p = zone.Center + across * ((n - (side.Count - 1) * 0.5f) * 3f);
            // Ground hits more than 2 units above or below the zone are ignored, and the unsnapped
            // point is used instead.
            return TabsAdapter.Ground(p, out var ground) && Math.Abs(ground.y - zone.Center.y) < 2f ? ground : p;
        }

        // Place the placement camera high up behind the player's side, looking at
        // the centre of the arena.
        private void FrameArenaCamera()
        {
            var cam = TabsAdapter.Mode?.PlacementCamera;
            if (cam == null) return;
            float lane = Plan.PlayerSide == BattleSide.Attacker ? -1f : 1f;
            Vector3 pos = ArenaOrigin + new Vector3(0f, 20f, lane * 38f);
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(ArenaOrigin + new Vector3(0f, 1f, 0f) - pos);
            var movement = cam.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
            // Store the new pose as the camera's start pose as well.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(cam, pos);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(cam, pos);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(cam, cam.transform.rotation);
        }

        // In a tournament or town visit, keep the player in control of his own
        // hero while it is standing.
        private void MaintainHeroPossession()
        {
            if ((!IsTournament && !IsTownVisit) || IsStaged || Phase != BattlePhase.Fighting ||
                BattleSeconds < _nextPossessionCheck || _talking) return;
            // The check runs at most every quarter second.
            _nextPossessionCheck = BattleSeconds + 0.25f;
            var unit = TournamentHeroUnit;
            if (unit == null || ActorDown(unit)) return;
            var possess = TabsAdapter.Possession;
            if (possess == null)
            {
                if (!_possessionWarned) { _possessionWarned = true; _plugin.Log.LogWarning("[tournament] TABS possession is unavailable in this scene."); }
                return;
            }
            if (possess.IsPossessing && possess.currentUnit == unit) return;
            // Any unit currently controlled is left before the hero is entered.
            try { if (possess.IsPossessing) possess.ExitUnit(); possess.EnterUnit(unit); }
            catch (Exception e) { if (!_possessionWarned) { _possessionWarned = true; _plugin.Log.LogWarning("[tournament] could not take control of your hero: " + e.Message); } }
        }

        internal bool CanPossess(Unit unit)
        {
            // Outside tournaments and town visits, any player-team unit may be taken. In them only
            // the player's own hero may be taken, and nothing while staged.
            if (!IsTournament && !IsTownVisit) return unit == null || unit.Team == PlayerTeam;
            if (unit == null) return true;
            if (IsStaged) return false;
            return _actorOwners.TryGetValue(unit.GetInstanceID(), out var combatant) &&
                combatant.IsHero && combatant.HeroId == _campaign.State.PlayerHeroId;
        }

        internal bool CanLeavePossession(Unit current)
        {
            // Leaving is refused only while the player controls his own standing hero during the
            // fight and is not talking.
            if ((!IsTournament && !IsTownVisit) || IsStaged || Phase != BattlePhase.Fighting || current == null || ActorDown(current) || _talking) return true;
            return !_actorOwners.TryGetValue(current.GetInstanceID(), out var combatant) ||
                !combatant.IsHero || combatant.HeroId != _campaign.State.PlayerHeroId;
        }

        // Yielding hands the match to the other side. A watched match is stopped
        // by the judges instead, and the side with more fighters standing wins.
        public void YieldTournamentMatch()
        {
            if (!IsTournament || Phase != BattlePhase.Fighting) return;
            if (IsSpectatedMatch)
            {
                int attackers = TournamentFighters(BattleSide.Attacker).Count(f => f.Up);
                int defenders = TournamentFighters(BattleSide.Defender).Count(f => f.Up);
                Log("The judges stop the match.");
                // A tie in a watched match goes to the attackers. 2 standing against 2 makes the
                // attackers win and the defenders lose.
                FinishTournament(new BattleEvaluation { Finished = true,
                    Winner = attackers >= defenders ? WinnerSide.Attacker : WinnerSide.Defender,
                    EndKind = BattleEndKind.Surrender, LosingSide = attackers < defenders ? BattleSide.Attacker : BattleSide.Defender });
                return;
            }
            var winner = Plan.PlayerSide == BattleSide.Attacker ? WinnerSide.Defender : WinnerSide.Attacker;
            Log("You yielded the match.");
            FinishTournament(new BattleEvaluation { Finished = true, Winner = winner, EndKind = BattleEndKind.Surrender, LosingSide = Plan.PlayerSide });
        }

        private void FinishTournament(BattleEvaluation eval)
        {
            // The phase leaves Fighting first, so a second yield returns at its guard.
            Phase = BattlePhase.Results;
            var playerWinner = Plan.PlayerSide == BattleSide.Attacker ? WinnerSide.Attacker : WinnerSide.Defender;
            TournamentWon = eval.Winner == playerWinner;
            // Taken before ClearActorTracking at the end of this method.
            bool playerFell = TournamentHeroDown;
            var result = IsSpectatedMatch
                ? _campaign.CompleteSpectatorMatch(AttemptId,
                    eval.Winner == WinnerSide.Attacker)
                : _campaign.CompleteTournamentMatch(
                    AttemptId, TournamentWon, playerFell);
            TournamentSummary = result.Message;
            // The game is saved only when the campaign accepted the result.
            if (!result.Ok)
                _plugin.Log.LogError($"[tournament] result rejected: {result.Message}");
            else
                _plugin.SaveAfterBattle();
            Commit = new CommitResult { Success = result.Ok, Error = result.Ok ? "" : result.Message };
            // Leave the hero, restore normal time and show the game's own result.
            try
            {
                var possess = TabsAdapter.Possession;
                if (possess != null && possess.IsPossessing) possess.ExitUnit();
                if (SlowMotion) { SlowMotion = false; TabsAdapter.Mode.TimeService.SetState(1f, 0.1f, true); }
                TabsAdapter.Mode.OnWinnerDecided(TournamentWon ? PlayerTeam : EnemyTeam, TournamentSummary);
            }
            catch (Exception e) { _plugin.Log.LogWarning($"[tournament] native result display failed: {e.Message}"); }
            Log(TournamentSummary);
            ClearActorTracking();
        }

        // Tears down the arena's navigation, settings, geometry and root.
        private void ReleaseArena()
        {
            try { _arenaNavigation?.Dispose(); }
            finally
            {
                _arenaNavigation = null;
                _arenaSettings?.Dispose(); _arenaSettings = null;
                _arenaGeometry?.Dispose(); _arenaGeometry = null;
                if (_arenaRoot != null) { _arenaRoot.SetActive(false); UnityEngine.Object.Destroy(_arenaRoot); _arenaRoot = null; }
            }
        }
        /// <summary>
        /// unscaledTime keeps slow motion from stretching how long the feedback shows.
        /// </summary>
        public string OrderFeedback => Time.unscaledTime < _orderFeedbackUntil ? _orderFeedback : "";

        // Orders the player's units to move to the point under the cursor.
        internal bool CommandMoveAtCursor() => CommandAtCursor(GroupOrder.Move);
        private void SetOrderFeedback(string message)
        {
            _orderFeedback = message;
            _orderFeedbackUntil = Time.unscaledTime + 3.5f;
        }

        // Markers at the move targets: queued ones while deploying, active orders
        // during the fight. A failure turns the markers off for the battle.
        private void UpdateOrderMarkers()
        {
            if (_orderMarkersUnavailable) return;
            var targets = (Phase == BattlePhase.Deploying
                ? GetQueuedMoveTargets() : Orders.GetMoveTargets()).ToList();
            // Markers are created only when there is a target. Once they exist, an empty list
            // still updates them.
            if (_orderMarkers == null && targets.Count == 0) return;
            try
            {
                _orderMarkers = _orderMarkers ?? new BattleOrderMarkers();
                _orderMarkers.Update(targets);
            }
            catch (Exception e)
            {
                _orderMarkersUnavailable = true;
                _plugin.Log.LogWarning("[battle] move marker unavailable: " + e.Message);
                _orderMarkers?.Dispose();
                _orderMarkers = null;
            }
        }
        private void ReleaseBattleOrders()
        {
            ClearQueuedDeploymentOrders();
            _orderMarkers?.Dispose();
            _orderMarkers = null;
            _orderFeedback = "";
        }
        // Seconds between shots for each kind of siege engine.
        private static float Reload(SiegeEngineKind kind)
        {
            switch (kind)
            {
                case SiegeEngineKind.Ballista: return 7f;
                case SiegeEngineKind.Catapult: return 11f;
                // Every kind other than ballista and catapult reloads in 16 s.
                default: return 16f;
            }
        }
    }
}
