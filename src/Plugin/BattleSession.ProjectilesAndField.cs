using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.State;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    /// <summary>The translation between what happens in Bannerlord and what happens in the arena.</summary>
    internal sealed partial class BattleSession
    {
        // --- Actors ----------------------------------------------------------
        void RetireActor(int actor)
        {
            // An actor the registry no longer knows is skipped, so retiring the same actor twice
            // does nothing.
            if (!_actorRegistry.RemoveActor(actor, out var group, out var emptied)) return;
            // NoteCorpse needs the unit, so it must run before the actor leaves _actors.
            if (_actors.TryGetValue(actor, out var unit)) NoteCorpse(unit);
            _actors.Remove(actor);
            Orders.UntrackActor(actor);
            if (emptied)
            {
                // A negative group id stands for a temporary, released under its positive number.
                // Only non-negative groups report an outcome to the scheduler.
                if (group < 0) Scheduler.ReleaseTemporary(-group);
                else
                {
                    Scheduler.OnExited(group, CombatOutcome.Downed);
                    _units.Remove(group);
                }
                _lastCasualtyTime = BattleSeconds;
                return;
            }
            // The group lives on: its leading unit becomes one still standing.
            if (group >= 0 && ActorDown(UnitOf(group)))
                _units[group] = _actorRegistry.GetActors(group).Select(id => _actors[id]).FirstOrDefault(u => !ActorDown(u));
        }

        void UpdateActors()
        {
            UpdateMountedHeroes();
            // Collect first and retire afterwards. RetireActor removes entries from _actors, and
            // doing that inside this foreach would break the enumeration.
            _downActors.Clear();
            foreach (var pair in _actors)
                if (ActorDown(pair.Value)) _downActors.Add(pair.Key);
            foreach (var actor in _downActors) RetireActor(actor);
            if (Orders.AnyRetreat)
                foreach (var group in Orders.RetreatedOut()) RemoveGroup(group, CombatOutcome.Fled);
        }

        void RemoveGroup(int group, CombatOutcome outcome)
        {
            // A mounted hero in the group is marked ended before its actors are removed.
            if (_mountedHeroes.TryGetValue(group, out var hero)) hero.Ended = true;
            foreach (var actor in _actorRegistry.GetActors(group))
            {
                var unit = _actors[actor];
                _actorRegistry.RemoveActor(actor, out _, out _);
                _actors.Remove(actor);
                Orders.UntrackActor(actor);
                TabsAdapter.RemoveUnit(unit);
            }
            if (group < 0) { Scheduler.ReleaseTemporary(-group); return; }
            Scheduler.OnExited(group, outcome);
            _units.Remove(group);
        }

        void ClearActorTracking()
        {
            foreach (var ticket in _nativeSpawns) ticket.Completed = true;
            _nativeSpawns.Clear();
            Scheduler.ClearTemporary(null);
            _actorRegistry.Clear();
            _actors.Clear();
            _actorOwners.Clear();
            _handoffSources.Clear();
            _mountedHeroes.Clear();
            ClearProjectileOwners();
            ClearCredits();
            ClearOrderControl();
            ClearCorpses();
            Orders.Clear();
        }

        /// <summary>A finish counts once the same winner has held it for two seconds with no spawns pending.</summary>
        bool StableFinish(BattleEvaluation evaluation)
        {
            if (!evaluation.Finished) { _finishCandidateSince = -1f; return false; }
            if (_finishCandidateSince < 0f || _finishCandidateWinner != evaluation.Winner)
            {
                _finishCandidateSince = BattleSeconds;
                _finishCandidateWinner = evaluation.Winner;
            }
            // Example: a winner first seen at 10.0 s counts from 12.0 s, provided no native spawns
            // are pending by then. A change of winner restarts the clock, and an unfinished
            // evaluation clears it.
            return _nativeSpawns.Count == 0 && BattleSeconds - _finishCandidateSince >= 2f;
        }

        // --- Projectile owners -----------------------------------------------
        Combatant DirectProjectileOwner(Unit source)
        {
            if (source == null || !_actorOwners.TryGetValue(source.GetInstanceID(), out var owner)) return null;
            _projectileSources[source.gameObject] = owner;
            return owner;
        }

        Combatant ProjectileSourceOwner(GameObject source)
        {
            // Checks the managed reference, not Unity's null. A destroyed spawner still works as a
            // dictionary key, so an owner cached before it was destroyed is still found.
            if (ReferenceEquals(source, null)) return null;
            if (_projectileSources.TryGetValue(source, out var owner)) return owner;
            // Unity's null test is needed here, because GetComponentInParent on a destroyed object
            // would throw.
            if (source == null) return null;
            return DirectProjectileOwner(source.GetComponentInParent<Unit>());
        }

        Combatant CachedProjectileOwner(TeamHolder holder)
        {
            if (holder == null) return null;
            // An entry counts only if it holds this very holder object. A matching instance ID
            // alone is not enough.
            if (!_projectileOwners.TryGetValue(holder.GetInstanceID(), out var cached) || !ReferenceEquals(cached.Holder, holder)) return null;
            return cached.Owner;
        }

        internal Combatant ResolveProjectileOwner(TeamHolder holder)
        {
            // Returns null whenever native spawns are not being tracked.
            if (!TrackingNativeSpawns || holder == null) return null;
            var owner = CachedProjectileOwner(holder) ?? ProjectileSourceOwner(holder.spawner);
            if (owner == null)
            {
                // A child part of a projectile may have no owner of its own; the TeamHolder on its
                // root object is tried next.
                var root = holder.transform.root.GetComponent<TeamHolder>();
                if (root != null && !ReferenceEquals(root, holder))
                    owner = CachedProjectileOwner(root) ?? ProjectileSourceOwner(root.spawner);
            }
            if (owner != null) StoreProjectileOwner(holder, owner);
            return owner;
        }

        internal void CaptureProjectileOwner(TeamHolder holder, Unit source, TeamHolder sourceHolder)
        {
            if (!TrackingNativeSpawns || holder == null) return;
            // Lookup order: the firing unit first, then whoever owns the source holder, then the
            // projectile's own spawner.
            var owner = DirectProjectileOwner(source) ?? ResolveProjectileOwner(sourceHolder) ?? ProjectileSourceOwner(holder.spawner);
            // With no owner found, any older entry for this holder is dropped so the new shot is
            // not credited to a previous owner.
            if (owner == null) { ReleaseProjectileOwner(holder); return; }
            StoreProjectileOwner(holder, owner);
        }

        internal void LightArrow(GameObject projectile)
        {
            if (!_darkEnoughForFire || projectile == null || Phase != BattlePhase.Fighting || !_campaign.FireArrows || !ArrowFlame.Takes(projectile)) return;
            try
            {
                ArrowFlame.Light(projectile);
                // Only the first lit arrow of a battle is logged.
                if (_flamesReported++ == 0)
                    _plugin.Log.LogInfo("[battle] fire arrows: first lit '" + projectile.name + "' (shader " + ArrowFlame.ShaderName + ").");
            }
            catch (System.Exception ex)
            {
                // One failure turns fire arrows off until _darkEnoughForFire is set again, so a
                // broken effect is not retried on every arrow.
                _darkEnoughForFire = false;
                _plugin.Log.LogWarning("[battle] fire arrows are off for this battle: " + ex.Message);
            }
        }

        internal void CaptureProjectileBundle(GameObject projectile, Unit source)
        {
            if (!TrackingNativeSpawns || projectile == null) return;
            var holder = projectile.GetComponent<TeamHolder>();
            CaptureProjectileOwner(holder, source, null);
            var owner = CachedProjectileOwner(holder);
            // Every TeamHolder under the projectile, inactive ones included, gets the root's
            // owner. With no owner, their stale entries are released instead.
            foreach (var child in projectile.GetComponentsInChildren<TeamHolder>(true))
            {
                if (ReferenceEquals(child, holder)) continue;
                if (owner != null) StoreProjectileOwner(child, owner);
                else ReleaseProjectileOwner(child);
            }
        }

        internal void PreserveProjectileSource(TeamHolder holder)
        {
            var owner = ResolveProjectileOwner(holder);
            // Recording the spawner keeps later projectiles from the same source resolvable
            // through ProjectileSourceOwner.
            if (owner != null && !ReferenceEquals(holder.spawner, null))
                _projectileSources[holder.spawner] = owner;
        }

        void StoreProjectileOwner(TeamHolder holder, Combatant owner)
        {
            _projectileOwners[holder.GetInstanceID()] = new ProjectileOwner { Holder = holder, Owner = owner };
            if (!ReferenceEquals(holder.spawner, null)) _projectileSources[holder.spawner] = owner;
            // Every hundred captures, forget the holders that are gone.
            if (++_projectileCaptures % 100 != 0) return;
            // Holder == null uses Unity's null, so destroyed holders are pruned here too. The scan
            // runs on every hundredth store, not every call.
            foreach (var stale in _projectileOwners.Where(p => p.Value.Holder == null).ToArray())
                _projectileOwners.Remove(stale.Key);
        }

        internal void ReleaseProjectileOwner(TeamHolder holder)
        {
            if (holder == null) return;
            var id = holder.GetInstanceID();
            if (_projectileOwners.TryGetValue(id, out var cached) && ReferenceEquals(cached.Holder, holder))
                _projectileOwners.Remove(id);
        }

        void ClearProjectileOwners()
        {
            _projectileOwners.Clear();
            _projectileSources.Clear();
            _projectileCaptures = 0;
        }

        // --- Open-field battlefield ------------------------------------------
        FieldSite _fieldSite;
        public FieldSite FieldSite => _fieldSite;
        public bool IsBuiltField =>
            Plan.Map != null && Plan.Map.Id == "map.bannerlord_field_v1" &&
            FieldBattlefield.Supports(Plan.Encounter.Kind);
        List<FieldZone> BuildFieldBattlefield()
        {
            // The field map's content must match this build before anything is built.
            if (Plan.Map.ContentVersion != 1)
                throw new System.InvalidOperationException("The open-field battlefield content does not match this build of the mod.");
            var site = FieldBattlefield.Plan(_campaign, Plan.Encounter);
            _fieldSite = site;
            var options = new FieldBuildOptions
            {
                Seed = site.Seed,
                Ground = site.Ground == "snow" ? FieldGround.Snow
                       : site.Ground == "sand" ? FieldGround.Sand
                       : site.Ground == "swamp" ? FieldGround.Swamp
                       : site.Ground == "ash" ? FieldGround.Ash
                       : FieldGround.Grass,
                Flavor = site.Flavor == "golden" ? FieldFlavor.Golden
                       : site.Flavor == "sakura" ? FieldFlavor.Sakura
                       : site.Flavor == "autumn" ? FieldFlavor.Autumn
                       : site.Flavor == "volcanic" ? FieldFlavor.Volcanic
                       : FieldFlavor.None,
                Relief = (float)site.Relief, Trees = (float)site.Trees, Rocks = (float)site.Rocks,
                River = site.River, Bridge = site.Bridge, Ford = site.Ford, Road = site.Road,
                Coast = site.Coast, Village = site.Village, Camp = site.Camp, Ruins = site.Ruins,
                Hill = site.Hill, HillSide = site.HillSide, CoastSide = site.CoastSide,
                Style = site.StoneBuildings ? SiegeStyle.Osrc : SiegeStyle.Vanilla,
            };
            // The clan of the first defending party gives the battlefield its
            // banner colour, so the battlefield shows who is actually there.
            var holder = Plan.Encounter.DefenderParties.Select(id => _campaign.State.Parties.Get(id))
                .FirstOrDefault(p => p != null);
            // If the clan has no parsable colour, BannerColor keeps its default.
            var clan = holder == null ? null : _campaign.State.Clans.Get(holder.ClanId);
            if (clan != null && ColorUtility.TryParseHtmlString(clan.Color, out var warpaint))
                options.BannerColor = warpaint;

            _fieldRoot = new GameObject("Bannerlord field battle");
            _fieldRoot.transform.position = FieldOrigin;
            var ground = LayerMask.NameToLayer("Ground");
            if (ground >= 0) _fieldRoot.layer = ground;
            _fieldGeometry = new SiegeBattleGeometry();
            _fieldGeometry.BuildField(_fieldRoot.transform, null, options);

            // Where the Map layer collides with layers 0 and 14, the field's
            // ground colliders are moved onto it.
            var map = LayerMask.NameToLayer("Map");
            if (map >= 0 && !Physics.GetIgnoreLayerCollision(0, map) && !Physics.GetIgnoreLayerCollision(14, map))
                foreach (var collider in _fieldGeometry.GroundColliders)
                    if (collider != null) collider.gameObject.layer = map;

            // Transform changes must reach the physics scene before the navigation mesh is sampled
            // and the flank ground checks below cast against it.
            Physics.SyncTransforms();
            // The navigation grid samples the field's own walkable mesh.
            var built = _fieldGeometry;
            _fieldNavigation = ArenaNavigation.Create(FieldOrigin,
                margin => built.FieldNavMesh(margin, out _), "Field");
            _fieldSettings = SiegeSceneSettings.Create(FieldOrigin, _fieldRoot.transform,
                Plan.PlayerSide == BattleSide.Attacker);
            BuildHorizon(FieldOrigin, _fieldRoot.transform, HorizonLand(options.Ground), options.Seed);
            MapName = site.Name;
            ZoneReport = _fieldGeometry.FieldReport + " " + _fieldNavigation.Report;

            var zones = new List<FieldZone>();
            foreach (var side in new[] { BattleSide.Attacker, BattleSide.Defender })
            {
                var facing = side == BattleSide.Attacker ? Vector3.forward : Vector3.back;
                var across = Vector3.Cross(Vector3.up, facing);
                var where = side == BattleSide.Attacker ? "the south" : "the north";

                // The 0.05 m lift keeps the zone centre just above the ground surface.
                var ahead = FieldOrigin + _fieldGeometry.FieldZoneCenter(side == BattleSide.Attacker) + new Vector3(0f, 0.05f, 0f);
                zones.Add(new FieldZone
                {
                    Id = side + "-main", Side = side, Center = ahead, Forward = facing,
                    Direction = where, Searched = false,
                });
                // Zone ids come out as "Attacker-left", "Defender-right" and so on.
                foreach (var (label, wing) in new[] { ("left", -1f), ("right", 1f) })
                {
                    // Flanks sit 18 m to each side of the main zone and 6 m behind it. For the
                    // attacker, across is +x, so its left flank is at (-18, y, -6) from the main
                    // centre. A flank is kept only if ground is found there within 4 m of the main
                    // zone's height.
                    var flank = ahead + across * wing * 18f - facing * 6f;
                    if (TabsAdapter.Ground(flank, out var open) && Mathf.Abs(open.y - ahead.y) < 4f)
                        zones.Add(new FieldZone
                        {
                            Id = side + "-" + label, Side = side, Center = open, Forward = facing,
                            Direction = where + " (" + label + " flank)", Searched = false,
                        });
                }
            }
            _plugin.Log.LogInfo("[field] " + site.Name + ": " + ZoneReport);
            return zones;
        }
        /// <summary>
        /// The arena is a stage TABS dressed itself. Anything it drew over
        /// our battlefield - a mode banner, a clone left on for a cutscene,
        /// a shop prop - is the bug on the screen, so say exactly what it is.
        /// </summary>
        void LogFieldIntruders()
        {
            try
            {
                if (_fieldSettings != null && _fieldSettings.HiddenElsewhere.Count > 0)
                    _plugin.Log.LogInfo("[field] hid scenery from other loaded scenes: " +
                        string.Join(", ", _fieldSettings.HiddenElsewhere));

                var ui = LayerMask.NameToLayer("UI");
                var found = new List<string>();
                foreach (var renderer in Object.FindObjectsOfType<Renderer>())
                {
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    if (renderer.transform.IsChildOf(_fieldRoot.transform)) continue;
                    if (renderer.gameObject.layer == ui) continue;
                    if (renderer.GetComponentInParent<Unit>() != null) continue;
                    if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                    var box = renderer.bounds;
                    // Only renderers within 400 m of the origin on x and z count, and not lying
                    // wholly more than 20 m below it.
                    if (box.max.y < FieldOrigin.y - 20f || Mathf.Abs(box.center.x - FieldOrigin.x) > 400f || Mathf.Abs(box.center.z - FieldOrigin.z) > 400f) continue;
                    var path = renderer.name;
                    // Parent names are prepended until the path reaches 160 characters or the
                    // root.
                    for (var p = renderer.transform.parent; p != null && path.Length < 160; p = p.parent) path = p.name + "/" + path;
                    found.Add(renderer.GetType().Name + " '" + path + "' in " + renderer.gameObject.scene.name +
                        " at " + box.center.ToString("F0") + " size " + box.size.ToString("F0") +
                        " shader " + (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null ? renderer.sharedMaterial.shader.name : "none"));
                    // At most 15 objects are reported.
                    if (found.Count >= 15) break;
                }
                if (found.Count > 0)
                    _plugin.Log.LogInfo("[field] other objects drawn over the battlefield: " + string.Join("; ", found));
            }
            catch (System.Exception ex) { _plugin.Log.LogWarning("[field] intruder scan: " + ex.Message); }
        }

        /// <summary>
        /// Put the placement camera up at your own zone once the field is
        /// built, looking toward the middle of the battlefield.
        /// </summary>
        void FrameFieldCamera()
        {
            if (!IsBuiltField || _fieldRoot == null) return;
            LogFieldIntruders();
            var mode = TabsAdapter.Mode;
            var camera = mode?.PlacementCamera;
            if (camera == null) return;
            // For the attacker the camera goes 42 m toward -z of its zone, and for the defender 42
            // m toward +z, always 32 m up.
            var towardEnemy = Plan.PlayerSide == BattleSide.Attacker ? -1f : 1f;
            var zone = FieldOrigin + _fieldGeometry.FieldZoneCenter(Plan.PlayerSide == BattleSide.Attacker);
            var position = zone + new Vector3(0, 32, towardEnemy * 42);
            camera.transform.position = position;
            // The look target is the field origin raised to the zone's height, so the downward
            // tilt comes only from the 32 m of height.
            camera.transform.rotation = Quaternion.LookRotation(FieldOrigin + new Vector3(0, zone.y - FieldOrigin.y, 0) - position);
            var movement = camera.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
            // These private fields set where the placement camera starts and resets, so it returns
            // to this framing. AccessTools.Field gives null when a field is absent, and the set is
            // then skipped.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
        }
        void ReleaseField()
        {
            // The finally makes sure everything else is released even if disposing the navigation
            // throws.
            try
            {
                _fieldNavigation?.Dispose();
            }
            finally
            {
                _fieldNavigation = null;
                ReleaseHorizon();
                _fieldSettings?.Dispose();
                _fieldSettings = null;
                _fieldGeometry?.Dispose();
                _fieldGeometry = null;
                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the field at once.
                if (_fieldRoot != null) { _fieldRoot.SetActive(false); Object.Destroy(_fieldRoot); _fieldRoot = null; }
            }
        }
        // --- Maps that bring their own battlefield -------------------------
        // A map whose Prefab field names a battle scene from an enabled mod
        // is instantiated and played on as it is built.
        public bool IsModScene => Plan.Map != null && !string.IsNullOrEmpty(Plan.Map.Prefab)
            && !IsSiegeBattle && !IsKeepBattle && !IsTournament && !IsTownVisit && !IsBuiltField;

        List<FieldZone> BuildModScene()
        {
            var prefab = ModRegistry.Model(Plan.Map.Prefab);
            if (prefab == null) throw new System.InvalidOperationException(
                "The battle scene '" + Plan.Map.Prefab + "' of " + Plan.Map.Name + " is not in any mod that is on.");
            _modSceneRoot = new GameObject("Bannerlord mod battlefield " + Plan.Map.Id);
            _modSceneRoot.transform.position = FieldOrigin;
            var ground = LayerMask.NameToLayer("Ground");
            var map = LayerMask.NameToLayer("Map");
            // Colliders use the Map layer only where it collides with layers 0 and 14. Otherwise
            // they fall back to Ground.
            var truth = map >= 0 && !Physics.GetIgnoreLayerCollision(0, map) && !Physics.GetIgnoreLayerCollision(14, map) ? map : ground;
            if (ground >= 0) _modSceneRoot.layer = ground;
            // Instantiated without keeping its world position and then zeroed, so the prefab's
            // origin sits at FieldOrigin.
            var unpacked = Object.Instantiate(prefab, _modSceneRoot.transform, false);
            unpacked.transform.localPosition = Vector3.zero;
            unpacked.SetActive(true);
            _modScene = new ModBattleScene(_modSceneRoot.transform, unpacked.transform);
            _modScene.Prepare(ground, truth);
            Physics.SyncTransforms();
            var built = _modScene;
            _modSceneNavigation = ArenaNavigation.Create(FieldOrigin, margin => built.NavMesh(margin), "Mod battlefield");
            _modSceneSettings = SiegeSceneSettings.Create(FieldOrigin, _modSceneRoot.transform,
                Plan.PlayerSide == BattleSide.Attacker);
            MapName = Plan.Map.Name;
            ZoneReport = _modScene.Report + " " + _modSceneNavigation.Report;

            var zones = new List<FieldZone>();
            foreach (var side in new[] { BattleSide.Attacker, BattleSide.Defender })
            {
                var where = side == BattleSide.Attacker ? "the south" : "the north";
                var markers = _modScene.Markers(side == BattleSide.Attacker ? "AttackerZone" : "DefenderZone");
                if (markers.Count == 0)
                {
                    // Without markers, each side stands on the ground found
                    // 30 metres from the middle toward its own end.
                    var facing = side == BattleSide.Attacker ? Vector3.forward : Vector3.back;
                    // Example: the attacker's zone is the ground under FieldOrigin + (0, 0, -30),
                    // and the defender's is under +30.
                    var ahead = _modScene.GroundAt(FieldOrigin + new Vector3(0f, 0f, side == BattleSide.Attacker ? -30f : 30f)) + new Vector3(0f, 0.05f, 0f);
                    zones.Add(new FieldZone { Id = side + "-main", Side = side, Center = ahead, Forward = facing, Direction = where, Searched = false });
                    var across = Vector3.Cross(Vector3.up, facing);
                    foreach (var (label, wing) in new[] { ("left", -1f), ("right", 1f) })
                    {
                        var flank = ahead + across * wing * 18f - facing * 6f;
                        if (TabsAdapter.Ground(flank, out var open) && Mathf.Abs(open.y - ahead.y) < 4f)
                            zones.Add(new FieldZone { Id = side + "-" + label, Side = side, Center = open, Forward = facing, Direction = where + " (" + label + " flank)", Searched = false });
                    }
                }
                else for (var i = 0; i < markers.Count; i++)
                {
                    var mark = markers[i];
                    var facing = Vector3.ProjectOnPlane(mark.forward, Vector3.up);
                    // A marker pointing almost straight up or down has under about 0.1 of
                    // horizontal length, so the side's default facing is used instead.
                    if (facing.sqrMagnitude < 0.01f) facing = side == BattleSide.Attacker ? Vector3.forward : Vector3.back;
                    zones.Add(new FieldZone
                    {
                        Id = side + (i == 0 ? "-main" : "-" + i), Side = side,
                        Center = _modScene.GroundAt(mark.position) + new Vector3(0f, 0.05f, 0f),
                        Forward = facing.normalized,
                        Direction = where + (i == 0 ? "" : " (" + mark.name + ")"),
                        Searched = false,
                    });
                }
            }
            _plugin.Log.LogInfo("[mod scene] " + Plan.Map.Id + ": " + ZoneReport);
            return zones;
        }

        void FrameModSceneCamera()
        {
            if (!IsModScene || _modSceneRoot == null) return;
            var camera = TabsAdapter.Mode?.PlacementCamera;
            // Zones are added main-first, so this picks the player side's main zone.
            var zone = _zones?.FirstOrDefault(z => z.Side == Plan.PlayerSide);
            if (camera == null || zone == null) return;
            // The camera sits 42 m behind the zone along its facing and 32 m up, looking at a
            // point 30 m ahead of it.
            var position = zone.Center - zone.Forward * 42 + new Vector3(0f, 32f, 0f);
            camera.transform.position = position;
            camera.transform.rotation = Quaternion.LookRotation(zone.Center + zone.Forward * 30 - position);
            var movement = camera.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
        }
        void ReleaseModScene()
        {
            try
            {
                _modSceneNavigation?.Dispose();
            }
            finally
            {
                _modSceneNavigation = null;
                _modSceneSettings?.Dispose();
                _modSceneSettings = null;
                _modScene?.Dispose();
                _modScene = null;
                if (_modSceneRoot != null) { _modSceneRoot.SetActive(false); Object.Destroy(_modSceneRoot); _modSceneRoot = null; }
            }
        }
        // --- Town visits: daytime --------------------------------------------
        public bool TownTalking => _talking;
        // The player talks to whoever stands closest in front of the camera.
        float _nextTalkScan;
        TownPerson _talkTarget;
        void UpdateTownTalkTarget()
        {
            // While a conversation runs, the target stays as it was.
            if (_talking) return;
            if (BattleSeconds < _nextTalkScan) return;
            // The scan runs at most every 0.15 s of battle time. Each scan clears the target
            // before searching again.
            _nextTalkScan = BattleSeconds + 0.15f;
            _talkTarget = null;
            TownTalkTargetName = "";
            TownTalkPrompt = "";
            var unit = TournamentHeroUnit;
            var possession = TabsAdapter.Possession;
            // A target is sought only while the player possesses the living tournament hero unit.
            if (unit == null || ActorDown(unit) || possession == null || !possession.IsPossessing || possession.currentUnit != unit) return;
            var me = TabsAdapter.Position(unit);
            if (IsCrimeMission)
            {
                // In a crime mission the only prompt is the lock, never a conversation.
                if (LockpickTarget(me)) { TownTalkTargetName = PrisonerName; TownTalkPrompt = "Pick the lock of " + PrisonerName + "'s cell"; }
                return;
            }
            var view = Camera.main;
            var facing = view != null ? view.transform.forward : unit.transform.forward;
            facing.y = 0f;
            // A camera looking straight up or down leaves no horizontal facing, so nobody is
            // targeted.
            if (facing.sqrMagnitude < 0.0001f) return;
            facing.Normalize();
            var best = float.MaxValue;
            foreach (var person in _townPeople.Values)
            {
                if (person.Hidden || person.Unit == null || ActorDown(person.Unit)) continue;
                var to = TabsAdapter.Position(person.Unit) - me;
                to.y = 0f;
                var distance = to.magnitude;
                // People closer than 0.05 m are skipped, which also keeps the division below away
                // from near zero.
                if (distance > TalkReach || distance < 0.05f) continue;
                var dot = Vector3.Dot(facing, to / distance);
                if (dot < TalkCone) continue;
                // Being off-centre makes a person count as farther away. Example: someone 2 m dead
                // ahead (dot 1) costs 2, while someone 1.5 m away at dot 0.5 costs 2.25, so the
                // one straight ahead is chosen.
                var cost = distance * (2f - dot);
                if (cost < best) { best = cost; _talkTarget = person; }
            }
            if (_talkTarget != null) { TownTalkTargetName = TalkName(_talkTarget); TownTalkPrompt = "Talk to " + TownTalkTargetName; }
        }
    }
}
