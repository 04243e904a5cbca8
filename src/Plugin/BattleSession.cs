using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin;

sealed partial class BattleSession
{
    /// <summary>
    /// Lift at or below this is treated as 0, so normal standing height and small bumps never shift
    /// a unit's siege level.
    /// </summary>
    const float LiftThreshold = 0.6f;

    // Ranged units shooting shorter than this fight the walls as infantry.
    internal const float MinimumSiegeShotRange = 15f;

    bool _attackerArchersAssault;

    const int HeavyReserve = 4;

    const float HipHeight = 1.1f; // a standing unit's position above its feet
    const float ReachHeight = 1.2f;

    readonly BannerlordPlugin _plugin;
    BattleSession.SiegeUnitInfo _engageEnemy;

    readonly TabsBannerlord.Core.Campaign.Campaign _campaign;
    readonly HeroEquipmentBlueprints _equipment;

    public readonly BattlePlan Plan;
    public readonly ReinforcementScheduler Scheduler;
    public readonly OrderSystem Orders;

    public readonly string AttemptId;
    int _deploymentOrderRevision;
    int _nextTemporaryToken;

    public bool StartingNativeBattle;

    BattleSession.TownPerson _talkPartner;
    public bool TournamentWon;
    public BattleEvaluation Evaluation;
    float _schedulerDt;
    public bool EntryChoicePending;
    public bool StalemateChoicePending;

    public bool FullRetreat;
    public float BattleSeconds;

    public CommitResult Commit;
    public bool SlowMotion;
    int _sceneHandle;
    float _nextSiegePlan;
    float _lastZoneCheck;
    float _lastCasualtyTime;

    int _pathBudgetFrame;
    int _pathBudget;
    const float ForceEntrySeconds = 12f;
    float _retreatStarted;
    BattleHorizon _horizon;
    bool _siegeOverrun, _siegeSally;
    float _nextSiegeDiagnostics;
    int _enemyCount;
    Vector3 _enemyCentre;
    const float HoldFireDefence = 3.5f;
    System.Nullable<GroupOrder> _cursorOrder;
    int _cursorOrderFrame;
    const float SightRange = 7.5f;
    const float SightRangeIndoors = 6f;
    const float SightCone = 0.55f;
    const float Touching = 2.2f;
    const float NoticeSeconds = 0.7f;
    const float ShoutRange = 16f;
    const float LockpickSeconds = 2.5f;
    const float LockpickReach = 2.4f;

    Vector3 _missionStart;
    bool _missionStartSet;

    BattleSession.NightScene _night;
    bool _missionLeftTown;
    BattleLighting _lighting;
    bool _darkEnoughForFire;
    int _flamesReported;

    GameObject _fieldRoot;
    SiegeBattleGeometry _fieldGeometry;
    ArenaNavigation _fieldNavigation;
    SiegeSceneSettings _fieldSettings;

    GameObject _modSceneRoot;
    ModBattleScene _modScene;
    ArenaNavigation _modSceneNavigation;
    SiegeSceneSettings _modSceneSettings;

    const float TalkReach = 3.2f;
    const float TalkCone = 0.45f;

    bool _talking;

    const float CeremonyOpening = 4.5f;
    const float CeremonyClose = 4f;
    const float CeremonyAfter = 4f;
    float _nextClimbScan;
    CutSceneKind _ceremonyKind;
    bool _ceremonyClosed;
    int _guardsPlaced;
    int _lastPossessedGroup;
    DeploymentArea _deploymentArea;
    DeploymentNativeControl _deploymentControls;
    bool _deploymentStartRequested;
    float _nextDeploymentPreview;
    float _nextKeepScan;
    TabsBannerlord.Core.Battle.WinnerSide _finishCandidateWinner;
    int _projectileCaptures;

    float _nextCorpseRest;
    GameObject _siegeRoot;
    SiegeBattleGeometry _siegeGeometry;
    SiegeNavigation _siegeNavigation;
    const float SiegeEngineLineZ = -59f;
    SiegeSceneSettings _siegeSettings;
    TabsBannerlord.Core.Battle.SiegeAssault _siegeAssault;
    SiegeEngines _siegeEngines;
    SiegeNavLayout _siegeLayout;
    float _nextArrowSillCheck;
    int _arrowSillProjectileMask;
    bool _arrowSillWarned;

    float _nextUnstick;

    GameObject _arenaRoot;
    SiegeBattleGeometry _arenaGeometry;
    ArenaNavigation _arenaNavigation;
    SiegeSceneSettings _arenaSettings;

    float _nextPossessionCheck;
    bool _possessionWarned;
    bool _spectating;
    BattleOrderMarkers _orderMarkers;
    bool _orderMarkersUnavailable;
    float _orderFeedbackUntil;
    bool _shotDamagerWarned;

    const float StrollPace = 0.55f;

    const float ChildPace = 0.85f;
    const float ReturnPace = 0.7f;
    System.Random _townRandom;

    int _routesThisFrame;
    const float ReadingSeconds = 4.5f;
    const float BlowGrace = 5f;
    const float AfterSeconds = 4.5f;
    bool _blowAllowed;
    bool _forced;
    Camera _cutCamera, _hiddenMain;
    int _hiddenMask;

    GameObject _townRoot;
    SiegeBattleGeometry _townGeometry;
    ArenaNavigation _townNavigation;
    SiegeSceneSettings _townSettings;
    bool _townCastle;
    public bool LeaveTownRequested;
    internal TownStart TownStartAt;
    bool _keepOpen;
    float _nextKeepCheck;

    const float WedgedSeconds = 1.5f;
    const float NoProgressSeconds = 4f;
    const float FreeCooldown = 5f;
    BattleSession.PendingDeploymentFormation _pendingFormation;
    /// <summary>
    /// Clears every siege cache, so bodies, lift logs and tasks are rebuilt from scratch on the
    /// next scan.
    /// </summary>
    void ResetSiegeAi() {
        _siegeInfoPool.Clear();
        _siegeTasks.Clear();
        _siegeAttackers.Clear();
        _siegeDefenders.Clear();
        _siegeInfoByCombatant.Clear();
        _siegeApiActors.Clear();
        _siegeSteer.Clear();
        _wallFront.Clear();
        _wallRear.Clear();
        _nextSiegePlan = 0f;
        _siegeOverrun = false;
        _siegeSally = false;
        _nextSiegeDiagnostics = 0f;
        _siegeBodies.Clear();
        _siegeLiftLogged.Clear();
        _siegeBodyLogged.Clear();
        _heavySpots = null;
        _stuckWatch.Clear();
        SiegeDefenceSummary = "";
    }

    Vector3 SiegeWorld(float x, float y, float z) {
        return SiegeOrigin + new Vector3(x, y, z);
    }

    void ScanSiegeUnits() {
        _siegeAttackers.Clear();
        _siegeDefenders.Clear();
        _siegeInfoByCombatant.Clear();
        // Maps each api instance id to its actor key; entries are overwritten here and only
        // cleared by ResetSiegeAi.
        foreach (KeyValuePair<int, Unit> actor in _actors) {
            UnitAPI api = actor.Value != null ? actor.Value.api : null;
            if (api != null) {
                _siegeApiActors[api.GetInstanceID()] = actor.Key;
            }
        }
        foreach (KeyValuePair<int, Unit> entry in _units) {
            Unit unit = entry.Value;
            if (TabsAdapter.IsDown(unit)) {
                continue;
            }
            Combatant c = Manifest.Get(entry.Key);
            if (c == null) {
                continue;
            }
            Vector3 pos = SiegePosition(unit, entry.Key);
            Vector3 local = SiegeLocal(pos);
            BattleSession.SiegeBody body = BodyOf(unit, entry.Key);

            // A horse is a thing the unit is wearing, slow enough to check once a second.
            if (BattleSeconds >= body.MountedNext) {
                body.MountedNext = BattleSeconds + 1f;
                body.Mounted = BattleSession.IsMounted(unit);
            }
            BattleSession.SiegeUnitInfo info;
            if (!_siegeInfoPool.TryGetValue(c.Id, out info)) {
                _siegeInfoPool[c.Id] = info = new BattleSession.SiegeUnitInfo();
            }
            info.C = c;
            info.U = unit;
            info.P = pos;
            info.Local = local;
            // Local coordinates are offsets from SiegeOrigin; above 6.4 counts as on the wall.
            info.OnWall = local.y > 6.4f;
            // Inside means the box 3 < z < 80 and |x| < 76, independent of height.
            info.Inside = local.z > 3f && System.Math.Abs(local.x) < 76f && local.z < 80f;
            info.Large = c.Workload >= 3d;
            info.Cavalry = c.Role == TroopRole.Cavalry || body.Mounted;
            info.Flies = body.Flies;
            // A ranged unit whose range was never read keeps its ranged role.
            info.Ranged = (c.Role == TroopRole.Ranged || unit.api != null && unit.api.IsRangedUnit) && !ShortRange(body.ShotRange);
            // Possessed units and units under a player order are not AI; JobCounts reports them as
            // "ordered".
            info.Ai = unit.api != null && !unit.api.IsPossessed && !Orders.HasOverride(unit.api);
            (c.Side == BattleSide.Attacker ? _siegeAttackers : _siegeDefenders).Add(info);
            _siegeInfoByCombatant[c.Id] = info;
        }
    }

    /// <summary>
    /// A unit that carries any live rider counts as mounted too, not only the rider itself.
    /// </summary>
    internal static bool IsMounted(Unit unit) {
        if (unit == null) {
            return false;
        }
        if (unit.IsRider) {
            return true;
        }
        RiderHolder holder = unit.GetComponent<RiderHolder>();
        if (holder == null || holder.riders == null) {
            return false;
        }
        foreach (GameObject rider in holder.riders) {
            if (rider != null) {
                return true;
            }
        }
        return false;
    }

    // A unit's feet for the siege's levels: its position, less any lift off the surface under it,
    // sampled a few times a second.
    Vector3 SiegePosition(Unit unit, int combatantId) {
        // The position is read before the null check, so a null unit gets its position back
        // unchanged.
        Vector3 pos = TabsAdapter.Position(unit);
        if (unit == null) {
            return pos;
        }
        int key = unit.GetInstanceID();
        BattleSession.SiegeBody body = BodyOf(unit, combatantId);
        if (BattleSeconds >= body.Next) {
            // Resampled every 0.25 to 0.35 s; the random part spreads the raycasts of many units
            // across frames.
            body.Next = BattleSeconds + 0.25f + UnityEngine.Random.value * 0.1f;
            // Climbing units are not measured, so a unit on a ladder keeps its real height.
            body.Lift = _siegeClimbing.Contains(key) ? 0f : MeasureLift(pos);
            // Counts consecutive lifted samples; any sample at 0 resets the streak.
            body.LiftStreak = body.Lift > 0f ? body.LiftStreak + 1 : 0;
            // Logged only when the streak reaches exactly 4, about a second of steady lift, and
            // only once per unit name.
            if (body.LiftStreak == 4) {
                string name = Manifest.Get(combatantId)?.UnitId ?? unit.name;
                if (_siegeLiftLogged.Add(name)) {
                    // HipHeight is added back so the log shows the position's full height above
                    // the surface.
                    _plugin.Log.LogInfo((object)("[siege] " + name + " rides " + (body.Lift + HipHeight).ToString("0.0") + " m above the surface under it; siege levels use that surface."));
                }
            }
        }
        if (body.Lift > 0f) {
            pos.y -= body.Lift;
        }
        return pos;
    }

    /// <summary>
    /// A range of 0 means unread, not short. Example: 12 is short, 0 and 20 are not.
    /// </summary>
    static bool ShortRange(float range) {
        return range > 0f && range < MinimumSiegeShotRange;
    }

    // What is read about a unit's body once: whether it has wings, and how far it shoots.
    BattleSession.SiegeBody BodyOf(Unit unit, int combatantId) {
        int key = unit.GetInstanceID();
        BattleSession.SiegeBody body;
        if (_siegeBodies.TryGetValue(key, out body)) {
            return body;
        }
        _siegeBodies[key] = body = new BattleSession.SiegeBody();
        string name = (combatantId != 0 ? Manifest.Get(combatantId)?.UnitId : null) ?? unit.name;
        Collider ground = _siegeGeometry != null ? _siegeGeometry.GroundColliders.FirstOrDefault((Collider g) => g != null) : null;
        // With no siege geometry, or no live ground collider, layer 0 is reported.
        int groundLayer = ground != null ? ground.gameObject.layer : 0;
        foreach (Wings wings in unit.GetComponentsInChildren<Wings>(true)) {
            if (wings == null) {
                continue;
            }
            body.Flies = true;
            if (_siegeBodyLogged.Add("wings " + name)) {
                _plugin.Log.LogInfo((object)("[siege] " + name + " has wings: probe mask 0x" + wings.mask.value.ToString("X") + ", siege ground on layer " + groundLayer + " (" + LayerMask.LayerToName(groundLayer) + "): " + ((wings.mask.value & (1 << groundLayer)) != 0 ? "seen" : "NOT seen") + "; flight " + (wings.useWings ? "on" : "off") + "."));
            }
        }
        Combatant c = combatantId != 0 ? Manifest.Get(combatantId) : null;
        // Parsed as (manifest role is Ranged) or (the unit's api reports ranged).
        if (c != null && c.Role == TroopRole.Ranged || unit.api != null && unit.api.IsRangedUnit) {
            // Read once, so later changes to the attack distance are not seen.
            body.ShotRange = unit.m_AttackDistance;
            if (_siegeBodyLogged.Add("range " + name)) {
                _plugin.Log.LogInfo((object)("[siege] " + name + " shoots " + body.ShotRange.ToString("0.#") + " m" + (ShortRange(body.ShotRange) ? ": too short for the walls, fights as infantry." : ".")));
            }
        }
        return body;
    }

    // How far a body stands above the highest walkable surface under it; other units' bodies are
    // not ground. Within the threshold, or with no floor at all, the lift is 0.
    static float MeasureLift(Vector3 body) {
        float floor = float.NegativeInfinity;
        // Casts straight down up to 16 m on every layer, ignoring triggers, into the
        // shared LiftHits buffer; hits beyond the buffer's length are dropped, so a crowded column
        // may miss its floor.
        int hits = Physics.RaycastNonAlloc(body, Vector3.down, LiftHits, 16f, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++) {
            RaycastHit hit = LiftHits[i];
            // Only surfaces facing up at 60° or less count as floor, and the highest one wins;
            // colliders under a Unit are skipped so a unit standing on another body is measured
            // from the ground.
            if (hit.collider == null || hit.normal.y < 0.5f || hit.point.y <= floor || hit.collider.GetComponentInParent<Unit>() != null) {
                continue;
            }
            floor = hit.point.y;
        }
        if (float.IsNegativeInfinity(floor)) {
            return 0f;
        }
        // Example: position at y 3.0 over a floor at 1.0 gives 3.0 - 1.0 - 1.1 = 0.9, above the
        // 0.6 threshold, so the lift is 0.9.
        float lift = body.y - floor - HipHeight;
        return lift > LiftThreshold ? lift : 0f;
    }

    /// <summary>
    /// A combatant seen for the first time starts on the Native job.
    /// </summary>
    BattleSession.SiegeTask TaskOf(Combatant c) {
        BattleSession.SiegeTask task;
        if (!_siegeTasks.TryGetValue(c.Id, out task)) {
            _siegeTasks[c.Id] = task = new BattleSession.SiegeTask {
                Job = SiegeJob.Native
            };
        }
        return task;
    }
    void SetJob(BattleSession.SiegeUnitInfo u, SiegeJob job, int target = 0, int slot = 0) {
        BattleSession.SiegeTask t = TaskOf(u.C);
        // Engaging and Returning reset only when the job or target changes; a new slot alone keeps
        // them.
        if (t.Job != job || t.Target != target) {
            t.Engaging = t.Returning = false;
        }
        t.Job = job;
        t.Target = target;
        t.Slot = slot;
    }

    /// <summary>
    /// Runs at most every 0.5 s. Tasks are pruned against the last ScanSiegeUnits result, so the
    /// scan must run first or live units lose their tasks.
    /// </summary>
    void UpdateSiegeAssignments() {
        if (BattleSeconds < _nextSiegePlan) {
            return;
        }
        _nextSiegePlan = BattleSeconds + 0.5f;
        foreach (int gone in _siegeTasks.Keys.Where((int id) => !_siegeInfoByCombatant.ContainsKey(id)).ToList()) {
            _siegeTasks.Remove(gone);
        }
        PlanAttackers();
        PlanDefenders();
        if (BattleSeconds >= _nextSiegeDiagnostics) {
            // The zero value marks the first report: it comes 6 s after the first plan, then every
            // 30 s.
            _nextSiegeDiagnostics = BattleSeconds + (_nextSiegeDiagnostics == 0f ? 6 : 30);
            _plugin.Log.LogInfo((object)("[siege] t=" + BattleSeconds.ToString("0") + "s attackers " + JobCounts(_siegeAttackers) + " | defenders " + JobCounts(_siegeDefenders) + " | " + SiegeDefenceSummary + (_siegeSally ? " · sally" : "") + (_siegeOverrun ? " · overrun" : "")));
        }
    }

    /// <summary>
    /// The counts overlap (a mounted archer is both ranged and mounted). Only AI units are listed
    /// by job, those with no task as Native, in enum order.
    /// </summary>
    string JobCounts(List<BattleSession.SiegeUnitInfo> side) {
        int ranged = side.Count((BattleSession.SiegeUnitInfo u) => u.Ranged);
        int cavalry = side.Count((BattleSession.SiegeUnitInfo u) => u.Cavalry);
        int large = side.Count((BattleSession.SiegeUnitInfo u) => u.Large);
        int player = side.Count((BattleSession.SiegeUnitInfo u) => !u.Ai);
        string list = string.Join(", ", from g in side.Where((BattleSession.SiegeUnitInfo u) => u.Ai).GroupBy((BattleSession.SiegeUnitInfo u) => _siegeTasks.TryGetValue(u.C.Id, out var t)
                ? t.Job
                : SiegeJob.Native)
            orderby g.Key
            select g.Key + " " + g.Count());
        return side.Count + " (" + ranged + " ranged, " + cavalry + " mounted, " + large + " large, " + player + " ordered): " + list;
    }

    // Inside the walls, on them, or climbing them.
    bool AttackerInside(BattleSession.SiegeUnitInfo u) {
        // A climbing attacker already counts as inside.
        return u.Inside || u.OnWall || _siegeClimbing.Contains(((UnityEngine.Object)u.U).GetInstanceID());
    }
}
