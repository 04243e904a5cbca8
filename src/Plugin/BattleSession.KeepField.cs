using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    /// <summary>One live sandbox battle.</summary>
    internal sealed partial class BattleSession
    {
        public BattlePhase Phase { get; private set; } = BattlePhase.Starting;
        /// <summary>
        /// Native victory handling stays off until the session itself reaches Victory or Defeat.
        /// </summary>
        public bool SuppressNativeVictory => Phase is BattlePhase.Starting or BattlePhase.Placing or BattlePhase.Deploying or BattlePhase.Fighting;
        public bool BlockPause => Phase == BattlePhase.Fighting;
        public bool Fighting => Phase == BattlePhase.Fighting;
        public Team PlayerTeam => Team.Red;
        public Team EnemyTeam => Team.Blue;
        public BattleManifest Manifest => Plan.Manifest;
        public IReadOnlyDictionary<int, Unit> ActiveUnits => _units;

        private readonly Dictionary<int, SiegeTask> _siegeTasks = new Dictionary<int, SiegeTask>();
        private readonly List<SiegeUnitInfo> _siegeAttackers = new List<SiegeUnitInfo>();
        private readonly List<SiegeUnitInfo> _siegeDefenders = new List<SiegeUnitInfo>();
        private readonly Dictionary<int, SiegeUnitInfo> _siegeInfoByCombatant = new Dictionary<int, SiegeUnitInfo>();
        private readonly Dictionary<int, int> _siegeApiActors = new Dictionary<int, int>();
        private readonly Dictionary<int, SiegeSteer> _siegeSteer = new Dictionary<int, SiegeSteer>();
        private List<Vector3> _wallFront = new List<Vector3>();
        private List<Vector3> _wallRear = new List<Vector3>();
        public string SiegeDefenceSummary { get; private set; } = "";
        private readonly Dictionary<int, SiegeUnitInfo> _siegeInfoPool = new Dictionary<int, SiegeUnitInfo>();
        private readonly Dictionary<int, SiegeBody> _siegeBodies = new Dictionary<int, SiegeBody>();
        private readonly HashSet<string> _siegeLiftLogged = new HashSet<string>();
        private readonly HashSet<string> _siegeBodyLogged = new HashSet<string>();
        private List<Vector3> _attackerFiringLine = new List<Vector3>();
        private readonly int[] _towerCrewCounts = new int[2];
        private readonly Dictionary<int, QueuedDeploymentOrder> _queuedDeploymentOrders = new Dictionary<int, QueuedDeploymentOrder>();
        private readonly BattleActorRegistry _actorRegistry = new BattleActorRegistry();
        private readonly Dictionary<int, Unit> _actors = new Dictionary<int, Unit>();
        private readonly Dictionary<int, Combatant> _actorOwners = new Dictionary<int, Combatant>();
        private readonly List<NativeSpawnTicket> _nativeSpawns = new List<NativeSpawnTicket>();
        private readonly HashSet<int> _handoffSources = new HashSet<int>();
        private float _finishCandidateSince = -1f;
        private readonly List<int> _downActors = new List<int>();
        private readonly Dictionary<int, ProjectileOwner> _projectileOwners = new Dictionary<int, ProjectileOwner>();
        private readonly Dictionary<GameObject, Combatant> _projectileSources = new Dictionary<GameObject, Combatant>(new NativeReferenceComparer<GameObject>());
        public string TownTalkTargetName { get; private set; } = "";
        public string TownTalkPrompt { get; private set; } = "";
        private readonly List<Corpse> _corpses = new List<Corpse>();
        private readonly Dictionary<int, Vector3> _siegeSpawnPoints = new Dictionary<int, Vector3>();
        private readonly Dictionary<string, float> _blueprintShotRanges = new Dictionary<string, float>();
        private int _arrowSillLayer = -1;
        private readonly HashSet<int> _siegeClimbing = new HashSet<int>();
        private readonly Dictionary<int, SiegeOrderRoute> _siegeOrderRoutes = new Dictionary<int, SiegeOrderRoute>();
        public string TournamentSummary = "";
        private string _orderFeedback = "";
        private readonly List<SiegeGun> _siegeGuns = new List<SiegeGun>();
        private readonly List<SiegeShot> _siegeShots = new List<SiegeShot>();
        private readonly System.Random _gunRandom = new System.Random(1777);
        private readonly Dictionary<int, TownPerson> _townPeople = new Dictionary<int, TownPerson>();
        private readonly Dictionary<int, TownPerson> _townPeopleByApi = new Dictionary<int, TownPerson>();
        private readonly HashSet<int> _claimedSpots = new HashSet<int>();
        private string _ceremonyOtherId = "";
        private string _ceremonyClosing = "";
        private readonly Dictionary<string, HeroBattleCredit> _credits = new Dictionary<string, HeroBattleCredit>(StringComparer.Ordinal);
        private readonly HashSet<int> _creditedVictims = new HashSet<int>();
        private readonly Dictionary<int, float> _dealtMultiplier = new Dictionary<int, float>();
        private readonly Dictionary<int, string> _heroWeaponSkill = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _unitWeaponSkill = new Dictionary<int, string>();
        private readonly Dictionary<int, float> _takenMultiplier = new Dictionary<int, float>();
        private readonly Dictionary<int, DeploymentPlacement> _deployment = new Dictionary<int, DeploymentPlacement>();
        private readonly Dictionary<int, DeploymentPlacement> _openingDeployment = new Dictionary<int, DeploymentPlacement>();
        private readonly Dictionary<int, Vector3> _deploymentPreview = new Dictionary<int, Vector3>();
        private readonly List<Vector3> _deploymentBoundary = new List<Vector3>();
        public readonly HashSet<int> DeploymentSelection = new HashSet<int>();
        public string DeploymentFeedback { get; private set; } = "";
        private bool _deploymentHud = true;
        private readonly Dictionary<int, Vector3> _keepSpawnPoints = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, int> _keepApiActors = new Dictionary<int, int>();
        private readonly Dictionary<int, KeepSteer> _keepSteer = new Dictionary<int, KeepSteer>();
        private readonly List<Vector3>[] _keepSides = { new List<Vector3>(), new List<Vector3>() };
        private readonly HashSet<BattleSide> _keepForcedEntry = new HashSet<BattleSide>();
        public string Status = "Preparing the battlefield…";
        public string FailureReason = "";
        public readonly List<string> Feed = new List<string>();
        public string ZoneReport = "";
        public string MapName = "";
        private readonly Dictionary<int, Unit> _units = new Dictionary<int, Unit>();
        private List<FieldZone> _zones = new List<FieldZone>();
        private readonly Dictionary<string, int> _zoneSlotCursor = new Dictionary<string, int>();
        public Vector3 PlayerZoneForward = Vector3.forward;
        private string _lastCrash = "";
        private readonly List<(Vector3, float)> _spawnClaims = new List<(Vector3, float)>();
        private readonly HashSet<string> _spawnProblems = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _zoneBlockedSince = new Dictionary<string, float>();
        private readonly List<EnemyBody> _enemyBodies = new List<EnemyBody>();
        private int _enemyFrame = -1;
        private readonly Dictionary<int, UnitAPI> _handlerApis = new Dictionary<int, UnitAPI>();
        public float LockpickProgress { get; private set; } = -1f;
        public string PrisonerName { get; private set; } = "";
        public string MissionTitle { get; private set; } = "";
        private string _prisonerHeroId = "";
        private int _alleyIndex = -1;
        private float _alarmAt = -1f;
        private float _heroDownAt = -1f;
        private readonly Dictionary<int, TownPerson> _peopleByHandler = new Dictionary<int, TownPerson>();
        private readonly Dictionary<int, bool> _heroHandlers = new Dictionary<int, bool>();
        public string LightingReport { get; private set; } = "";
        public string CondemnedName { get; private set; } = "";
        public string ExecutionCaption { get; private set; } = "";
        private string _condemnedHeroId = "";
        private float _deadAt = -1f;
        private readonly Dictionary<int, bool> _executionerHandlers = new Dictionary<int, bool>();
        public string TownName = "";
        private readonly Dictionary<int, StuckWatch> _stuckWatch = new Dictionary<int, StuckWatch>();
        private readonly Dictionary<string, DeploymentFormationSettings> _deploymentFormationSettings = new Dictionary<string, DeploymentFormationSettings>();
        private readonly Dictionary<int, double> _deploymentFormationHeadings = new Dictionary<int, double>();
        private readonly Dictionary<int, MountedHero> _mountedHeroes = new Dictionary<int, MountedHero>();

        public BattleSession(BannerlordPlugin plugin, Core.Campaign.Campaign campaign, BattlePlan plan, string attemptId, IList<int> playerInitial) {
            _plugin=plugin;
            _campaign=campaign;
            _equipment=new HeroEquipmentBlueprints(campaign);
            Plan=plan;
            AttemptId=attemptId;
            Orders=new OrderSystem(this);
            var entryZones=new List<EntryZoneState>();
            Scheduler=new ReinforcementScheduler(plan.Manifest, plan.Config, entryZones, u=>campaign.UnitDef(u)?.Name??u);
            // The enemy side is always the opposite of the player's side.
            var enemySide=plan.PlayerSide==BattleSide.Attacker?BattleSide.Defender:BattleSide.Attacker;
            Scheduler.SelectInitial(plan.PlayerSide, playerInitial, plan.PlayerSideAllowance);
            Scheduler.SelectInitial(enemySide, plan.EnemyInitial, plan.EnemySideAllowance);
        }

        public Unit UnitOf(int combatantId) {
            return _units.TryGetValue(combatantId, out var unit)?unit:null;
        }

        /// <summary>
        /// Outside tournaments and town visits, the player commands only their own party's units,
        /// or every unit on their side during a full retreat.
        /// </summary>
        public bool IsCommandable(Combatant c) {
            return !IsTournament && !IsTownVisit && c!=null && c.Side==Plan.PlayerSide
                && (c.PartyId==_campaign.State.PlayerPartyId || FullRetreat);
        }

        private Team TeamOf(BattleSide side) => side==Plan.PlayerSide?PlayerTeam:EnemyTeam;

        private void Log(string text) {
            Feed.Add(text);
            // The feed holds the 8 newest lines; the oldest is dropped first.
            if(Feed.Count>8) Feed.RemoveAt(0);
            _plugin.Log.LogInfo("[battle] "+text);
        }

        private List<FieldZone> BuildKeepField() {
            if(Plan.Map==null || Plan.Map.Id!="map.bannerlord_siege_v1")
                throw new InvalidOperationException("The keep needs the supported battle map.");
            var siege=_campaign.State.Sieges.FirstOrDefault(x=>x.Id==Plan.Encounter.SiegeId);
            var settlement=siege==null?null:_campaign.State.Settlements.Get(siege.SettlementId);
            if(settlement==null) throw new InvalidOperationException("The besieged settlement is gone.");
            _townCastle=settlement.Type==SettlementType.Castle;
            TownName=settlement.Name;
            _townRoot=new GameObject("Bannerlord keep battle");
            _townRoot.transform.position=TownOrigin;
            int groundLayer=LayerMask.NameToLayer("Ground");
            if(groundLayer>=0) _townRoot.layer=groundLayer;
            string culture=settlement.CultureId??"";
            var options=new TownBuildOptions{
                Castle=_townCastle,
                Style=culture=="viking"||culture=="tribal"?SiegeStyle.Timber:SiegeStyle.Stone,
                Snow=culture=="viking",
                Seed=StableSeed(settlement.Id)
            };
            var owner=_campaign.State.Clans.Get(settlement.OwnerClanId);
            // The banner colour changes only when the owner clan's colour parses; otherwise the
            // builder keeps its own colour.
            if(owner!=null && ColorUtility.TryParseHtmlString(owner.Color, out var bannerColor)) options.BannerColor=bannerColor;
            _townGeometry=new SiegeBattleGeometry();
            _townGeometry.BuildTown(_townRoot.transform, null, options);
            if(!_townGeometry.HasKeepHall) throw new InvalidOperationException(settlement.Name+" has no keep to fight in.");
            // The keep door and lights are set before the fight zones are handed out.
            _townGeometry.SetKeepDoor(1f);
            _townGeometry.SetKeepLightsEnabled(true);
            int mapLayer=LayerMask.NameToLayer("Map");
            // Ground moves to the Map layer only when that layer still collides with layers 0 and
            // 14. Otherwise units on those layers would stop touching it.
            if(mapLayer>=0 && !Physics.GetIgnoreLayerCollision(0, mapLayer) && !Physics.GetIgnoreLayerCollision(14, mapLayer)) {
                foreach(var ground in _townGeometry.GroundColliders)
                    if(ground!=null) ground.gameObject.layer=mapLayer;
            }
            // Pushes the new geometry to the physics scene now, so ground probes and walk checks
            // in this frame see it.
            Physics.SyncTransforms();
            // Navigation covers the town radius less 3 in each direction.
            float extent=TownLayout.Radius(_townCastle)-3f;
            _townNavigation=ArenaNavigation.Create(TownOrigin, extent, extent);
            _townSettings=SiegeSceneSettings.Create(TownOrigin, _townRoot.transform, Plan.PlayerSide==BattleSide.Attacker);
            _keepSpawnPoints.Clear();
            ResetKeepSteering();
            MapName="The keep of "+settlement.Name;
            ZoneReport="Keep battle in "+settlement.Name+" ("+(options.Style==SiegeStyle.Stone?"stone":"timber")+(options.Snow?", winter":"")+"). "+_townNavigation.Report;
            var hall=_townGeometry.KeepHallRect;
            return new List<FieldZone>{
                new FieldZone{Id="keep-door", Side=BattleSide.Attacker, Center=TownOrigin+_townGeometry.KeepDoorFront+new Vector3(0f,0.05f,-6f),
                    Forward=Vector3.forward, Direction="the keep door", Searched=false},
                new FieldZone{Id="keep-hall", Side=BattleSide.Defender, Center=TownOrigin+new Vector3(hall.CenterX,0.05f,hall.CenterZ),
                    Forward=Vector3.back, Direction="the great hall", Searched=false}
            };
        }

        private Vector3 KeepSlot(FieldZone zone, Combatant c, bool reinforcement) {
            // The spot is recorded so later searches keep clear of it. When no spot is found, the
            // zone centre is used and nothing is recorded.
            if(FindKeepSlot(c.Id, c.Side, Spacing(c)*0.5f, reinforcement, out var slot)) {
                _keepSpawnPoints[c.Id]=slot;
                return slot;
            }
            return zone.Center;
        }

        /// <summary>
        /// Id -1 matches no recorded spawn, so every spot counts against this probe.
        /// </summary>
        private bool KeepEntryOpen(BattleSide side) => FindKeepSlot(-1, side, 1f, true, out _);

        private bool FindKeepSlot(int id, BattleSide side, float radius, bool reinforcement, out Vector3 found) {
            found=Vector3.zero;
            var geometry=_townGeometry;
            var walk=geometry.TownWalk;
            // Slot pitch keeps neighbours apart but never drops below 1.3. A radius of 0.5 gives
            // 1.25, so 1.3 is used; a radius of 1 gives 2.25.
            float step=Mathf.Max(1.3f, radius*2f+0.25f);
            var hall=geometry.KeepHallRect;
            var door=geometry.KeepDoorFront;
            bool defender=side==BattleSide.Defender;
            // Rows run front to back and the first free point wins, so the nearest row fills
            // before the next one is tried.
            for(int row=0; row<40; row++) {
                // Defenders start 4.5 behind the hall's front wall and move back; defending
                // reinforcements start 1.2 from the rear wall and move forward. Attackers start
                // 1.5 in front of the door, or 12 for reinforcements, and move away from it.
                float z=defender
                    ? (reinforcement?hall.MaxZ-1.2f-row*step:hall.MinZ+4.5f+row*step)
                    : door.z-(reinforcement?12f:1.5f)-row*step;
                // Rows that leave the hall's usable depth are skipped rather than ending the
                // search, since reinforcement rows walk forward from the rear.
                if(defender && (z>hall.MaxZ-1f || z<hall.MinZ+3.5f)) continue;
                for(int col=0; col<41; col++) {
                    // Columns fan out from the door line, left first: with integer division col 1
                    // gives -step, col 2 +step, col 3 -2*step, col 4 +2*step, up to ±20 steps at
                    // col 40.
                    float x=door.x+(col==0?0f:(col+1)/2*step*(col%2==1?-1:1));
                    if(defender?x<hall.MinX+1f || x>hall.MaxX-1f:Math.Abs(x-door.x)>16f) continue;
                    var local=new Vector3(x,0f,z);
                    if(walk!=null && !walk.Clear(local)) continue;
                    // Attackers must stand outside the keep even when the walk grid reports the
                    // point as clear.
                    if(!defender && geometry.InsideKeep(local)) continue;
                    var point=TownOrigin+local+new Vector3(0f,0.05f,0f);
                    if(KeepSlotTaken(id, side, point, radius, reinforcement)) continue;
                    // Snapping to the ground comes after the overlap test; the test ignores
                    // height, so the order does not change the result.
                    if(TabsAdapter.GroundBelow(point, 2.5f, out var ground)) point=ground;
                    found=point;
                    return true;
                }
            }
            return false;
        }

        private bool KeepSlotTaken(int id, BattleSide side, Vector3 point, float radius, bool reinforcement) {
            foreach(var spawn in _keepSpawnPoints) {
                if(spawn.Key==id) continue;
                // For reinforcements, a recorded spawn spot stops counting once its unit is gone,
                // down, or has moved off it.
                if(reinforcement && (!_units.TryGetValue(spawn.Key, out var unit) || TabsAdapter.IsDown(unit) || Moved(unit, spawn.Value))) continue;
                var other=Manifest.Get(spawn.Key);
                var offset=spawn.Value-point;
                offset.y=0f;
                // Clearance is both half-spacings plus 0.3; a combatant missing from the manifest
                // counts as 1 wide.
                float clearance=radius+(other==null?1f:Spacing(other)*0.5f)+0.3f;
                if(offset.sqrMagnitude<clearance*clearance) return true;
            }
            // Opening placement checks only other recorded spawn spots, not live actors.
            if(!reinforcement) return false;
            // Enemies keep reinforcements 6 away, or only 1.6 once that side's entry is forced.
            float enemyGap=_keepForcedEntry.Contains(side)?1.6f:6f;
            foreach(var actor in _actors) {
                if(TabsAdapter.IsDown(actor.Value)) continue;
                var offset=TabsAdapter.Position(actor.Value)-point;
                offset.y=0f;
                // Every live actor needs an owner entry here, or the indexer throws.
                var owner=_actorOwners[actor.Key];
                if(owner.Side!=side) {
                    if(offset.sqrMagnitude<enemyGap*enemyGap) return true;
                } else {
                    float clearance=radius+Spacing(owner)*0.5f+0.3f;
                    if(offset.sqrMagnitude<clearance*clearance) return true;
                }
            }
            return false;
        }

        private static bool Moved(Unit unit, Vector3 spawn) {
            var offset=TabsAdapter.Position(unit)-spawn;
            offset.y=0f;
            // 6.25 is 2.5 squared, so a unit counts as moved once it is more than 2.5 away
            // horizontally.
            return offset.sqrMagnitude>6.25f;
        }

        private Vector3 KeepRetreatPoint() {
            var geometry=_townGeometry;
            // Attackers fall back 30 out from the door; defenders fall back to 2 inside the hall's
            // rear wall.
            var local=Plan.PlayerSide==BattleSide.Attacker
                ? geometry.KeepDoorFront+new Vector3(0f,0f,-30f)
                : new Vector3(geometry.KeepHallRect.CenterX,0f,geometry.KeepHallRect.MaxZ-2f);
            var point=TownOrigin+local+new Vector3(0f,0.05f,0f);
            // Uses the raw point when no ground lies within 2.5.
            return TabsAdapter.GroundBelow(point, 2.5f, out var ground)?ground:point;
        }

        private void FrameKeepCamera() {
            var camera=TabsAdapter.Mode?.PlacementCamera;
            if(camera==null || _townGeometry==null) return;
            var geometry=_townGeometry;
            Vector3 eye, target;
            if(Plan.PlayerSide==BattleSide.Attacker) {
                eye=TownOrigin+geometry.KeepDoorFront+new Vector3(0f,7f,-15f);
                target=TownOrigin+geometry.KeepDoorFront+new Vector3(0f,2.5f,5f);
            } else {
                var hall=geometry.KeepHallRect;
                eye=TownOrigin+new Vector3(hall.CenterX,4.5f,hall.MaxZ-1.5f);
                target=TownOrigin+geometry.KeepEntrance+new Vector3(0f,1.4f,0f);
            }
            camera.transform.position=eye;
            camera.transform.rotation=Quaternion.LookRotation(target-eye);
            var movement=camera.GetComponent<CameraMovement>();
            // Zeroing velocity stops leftover camera motion from carrying it off the new framing.
            if(movement!=null) movement.Velocity=Vector3.zero;
            // These private camera fields are set to the same pose so its stored start and default
            // match this framing. Any field not found is skipped.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, eye);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, eye);
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation")?.SetValue(camera, camera.transform.rotation);
        }

        /// <summary>
        /// Clears all keep steering state and the scan timer together so no redirect from an
        /// earlier build is reused.
        /// </summary>
        private void ResetKeepSteering() {
            _keepApiActors.Clear();
            _keepSteer.Clear();
            _keepSides[0].Clear();
            _keepSides[1].Clear();
            _nextKeepScan=0f;
        }

        internal void KeepLook(UnitAPI api, ref Vector3 direction) {
            var steer=KeepSteerFor(api);
            if(steer!=null && steer.Redirected) direction=steer.Direction;
        }

        internal void KeepSpeed(UnitAPI api, ref float speed) {
            var steer=KeepSteerFor(api);
            // Redirected units are held to speed 1 while their heading is overridden.
            if(steer!=null && steer.Redirected) speed=1f;
        }

        internal Vector3 KeepWaypoint(Vector3 from, Vector3 goal) {
            // Waypoints keep the mover's own height; only x and z come from keep geometry.
            Vector3 World(float x, float z) => new Vector3(TownOrigin.x+x, from.y, TownOrigin.z+z);
            var geometry=_townGeometry;
            if(geometry==null || !geometry.HasKeepHall) return goal;
            var start=from-TownOrigin;
            var end=goal-TownOrigin;
            var outer=geometry.KeepOuterRect;
            var hall=geometry.KeepHallRect;
            float doorX=geometry.KeepDoorFront.x;
            // Door lane width is the door half-width less 0.4, but at least 0.4. A half-width of
            // 1.5 gives 1.1.
            float doorHalf=Mathf.Max(0.4f, geometry.KeepDoorHalf-0.4f);
            bool startInside=outer.Contains(start.x, start.z);
            bool endInside=outer.Contains(end.x, end.z);
            // Both ends on the same side of the outer wall: inside, or outside with a straight
            // path clear of the wall plus 0.6, needs no waypoint.
            if(startInside==endInside) {
                if(startInside || !CrossesKeep(start, end, outer.Expanded(0.6f))) return goal;
                // Detour corners sit 1.8 beyond each outer corner, in keep-local space.
                var corners=new[]{
                    new Vector3(outer.MinX-1.8f,0f,outer.MinZ-1.8f),
                    new Vector3(outer.MaxX+1.8f,0f,outer.MinZ-1.8f),
                    new Vector3(outer.MinX-1.8f,0f,outer.MaxZ+1.8f),
                    new Vector3(outer.MaxX+1.8f,0f,outer.MaxZ+1.8f)};
                var best=goal;
                float bestLength=float.MaxValue;
                // Picks the shortest two-leg route whose first leg clears the keep. If no first
                // leg is clear, the goal itself is returned.
                foreach(var corner in corners) {
                    if(CrossesKeep(start, corner, outer.Expanded(0.6f))) continue;
                    float length=Flat(corner-start)+Flat(end-corner);
                    if(length<bestLength) {
                        bestLength=length;
                        best=World(corner.x, corner.z);
                    }
                }
                return best;
            }
            bool atDoor=Math.Abs(start.x-doorX)<doorHalf;
            if(!startInside) {
                // Entering: inside the door lane and within 3 of the front wall, aim 1.2 into the
                // hall. In front but off the lane, line up on the door 1.6 out. Beside or behind
                // the keep, go to the near front corner first.
                if(atDoor && start.z>outer.MinZ-3f && start.z<hall.MinZ) return World(doorX, hall.MinZ+1.2f);
                if(start.z<outer.MinZ-0.5f) return World(doorX, outer.MinZ-1.6f);
                return World(start.x<doorX?outer.MinX-1.8f:outer.MaxX+1.8f, outer.MinZ-2.2f);
            }
            // Leaving: in the door lane near the hall front, step out 2.2 past the front wall;
            // otherwise walk to the door first.
            if(atDoor && start.z<hall.MinZ+1.6f) return World(doorX, outer.MinZ-2.2f);
            return World(doorX, hall.MinZ+0.9f);
        }

        private static float Flat(Vector3 v) {
            v.y=0f;
            return v.magnitude;
        }

        private static bool CrossesKeep(Vector3 from, Vector3 to, SiegeRect rect) {
            // Samples the 15 interior points at sixteenths of the segment, so the two endpoints
            // themselves are never tested.
            for(int i=1; i<16; i++) {
                var p=Vector3.Lerp(from, to, i/16f);
                if(rect.Contains(p.x, p.z)) return true;
            }
            return false;
        }
    }

    internal enum BattlePhase { Starting, Placing, Deploying, Fighting, Results, Failed, Closed, Loading = Starting, Preparing = Starting, BattleMap = Starting }
}
