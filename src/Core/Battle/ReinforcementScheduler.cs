/*
 * The flow of troops in a fight: which combatants stand on the field at the start, when reserves come
 * in and by which entry, what became of each, and whether the fight is over. Pure bookkeeping: the
 * battle spawns what it is asked to spawn and reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>An entry a side's troops come in by; Direction is the words the feed names it with.</summary>
    public sealed class EntryZoneState
    {
        public string Id = "", Direction = "";
        public BattleSide Side;
        /// <summary>
        /// A blocked entry gets no reserve waves, but the opening placement still falls back to the
        /// first entry of the side, blocked or not.
        /// </summary>
        public bool Blocked;
    }

    public sealed class SpawnRequest
    {
        public int CombatantId;
        /// <summary>
        /// Stays "" when the side has no entry at all at the opening placement.
        /// </summary>
        public string ZoneId = "";
    }

    /// <summary>
    /// Finished is set once a side has nothing standing; EntryProblem is only looked for while the
    /// fight goes on.
    /// </summary>
    public sealed class BattleEvaluation
    {
        public bool Finished, EntryProblem;
        public WinnerSide Winner = WinnerSide.Neither;
        public BattleEndKind EndKind;
        public BattleSide LosingSide = BattleSide.None, EntryProblemSide = BattleSide.None;
    }

    /// <summary>A side's counts for the battle bar; Temporary is what summoned copies hold.</summary>
    public struct SideStatus
    {
        /// <summary>
        /// Temporary counts slots, the others count combatants; Resolved also takes in withdrawn
        /// reserves.
        /// </summary>
        public int Active, Incoming, Reserve, Resolved, Temporary;
        /// <summary>Seconds to the next wave when it will bring someone; null when none is due.</summary>
        public double? NextArrivalIn;
        /// <summary>Who the next wave would bring, by unit, and why it waits.</summary>
        public List<KeyValuePair<string, int>> NextCandidate;
        /// <summary>
        /// Empty when the next wave can come; otherwise the first reason found by Status.
        /// </summary>
        public string Delay;
    }

    public sealed class ReinforcementScheduler
    {
        /// <summary>
        /// An entry moves Reserve, Initial (SelectInitial), Incoming (TakeInitialSpawns or Tick),
        /// Active (OnSpawned), Resolved (OnExited, OnSpawnFailed, CompleteRetreat).
        /// </summary>
        enum Stage { Reserve, Initial, Incoming, Active, Resolved }
        /// <summary>
        /// Withdrawn keeps a reserve in its stage but takes it out of Reserves, counts it as
        /// Resolved in Status and as gone in Standing.
        /// </summary>
        sealed class Entry { public Combatant C; public Stage Stage; public CombatOutcome Outcome; public bool Withdrawn; }
        /// <summary>
        /// Room held for units spawned outside the manifest, keyed by the caller's token.
        /// </summary>
        sealed class Temporary { public BattleSide Side; public int Slots; }

        readonly BattleManifest _manifest;
        readonly ReinforcementConfig _config;
        readonly Func<string, string> _unitName;
        /// <summary>
        /// One entry per combatant id; a later combatant with the same id replaces the earlier.
        /// </summary>
        readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
        readonly Dictionary<int, Temporary> _temporary = new Dictionary<int, Temporary>();
        /// <summary>
        /// Set by SelectInitial; a side never set falls back to half the budget, at least 1.
        /// </summary>
        readonly Dictionary<BattleSide, int> _allowance = new Dictionary<BattleSide, int>();
        readonly HashSet<BattleSide> _retreating = new HashSet<BattleSide>();
        readonly List<SpawnRequest> _pending = new List<SpawnRequest>();
        readonly List<string> _announcements = new List<string>();
        List<EntryZoneState> _zones;
        /// <summary>
        /// Tick does nothing until StartCombat sets this.
        /// </summary>
        bool _combat;
        /// <summary>
        /// Counts down in Tick; at or below zero a wave is due.
        /// </summary>
        double _waveTimer;

        public ReinforcementScheduler(BattleManifest manifest, ReinforcementConfig config, List<EntryZoneState> zones, Func<string, string> unitName)
        {
            // Null arguments become empty defaults, so no later call checks for null.
            _manifest = manifest ?? new BattleManifest();
            _config = config ?? new ReinforcementConfig();
            _zones = zones ?? new List<EntryZoneState>();
            _unitName = unitName ?? (u => u);
            foreach (var c in _manifest.Combatants) _entries[c.Id] = new Entry { C = c };
        }

        public int PendingSpawnCount => _pending.Count;

        /// <summary>Marks the chosen combatants of a side for the opening placement, up to allowance slots.</summary>
        public void SelectInitial(BattleSide side, IEnumerable<int> ids, int allowance)
        {
            // With allowance 0 and Budget 60 each side gets 30; Budget 1 gives 1 / 2 = 0, raised
            // to 1.
            _allowance[side] = allowance > 0 ? allowance : Math.Max(1, _config.Budget / 2);
            int used = 0;
            // Ids are tried in the given order and one that does not fit is skipped, not ended on:
            // with room 5 and slots 3, 3, 2, the first and third go in. Unknown, other-side or
            // already chosen ids are ignored.
            foreach (int id in ids ?? Enumerable.Empty<int>())
                if (_entries.TryGetValue(id, out var e) && e.C.Side == side && e.Stage == Stage.Reserve && used + Slots(e) <= _allowance[side])
                {
                    e.Stage = Stage.Initial;
                    used += Slots(e);
                }
        }

        /// <summary>
        /// The list is copied, but the zone objects are shared, so SetZoneBlocked changes the
        /// caller's zones too.
        /// </summary>
        public void SetZones(IEnumerable<EntryZoneState> zones) { _zones = zones.ToList(); }
        /// <summary>
        /// Every zone with that id changes.
        /// </summary>
        public void SetZoneBlocked(string id, bool blocked) { foreach (var z in _zones.Where(z => z.Id == id)) z.Blocked = blocked; }

        public IEnumerable<SpawnRequest> TakeInitialSpawns()
        {
            var list = new List<SpawnRequest>();
            foreach (var e in _entries.Values.Where(e => e.Stage == Stage.Initial))
            {
                e.Stage = Stage.Incoming;
                // Opening spawns pass true, so they use a blocked entry when the side has no open
                // one.
                list.Add(new SpawnRequest { CombatantId = e.C.Id, ZoneId = ZoneFor(e.C.Side, true)?.Id ?? "" });
            }
            return list;
        }

        /// <summary>
        /// The timer is zeroed so the first Tick after this sends a wave at once.
        /// </summary>
        public void StartCombat() { _combat = true; _waveTimer = 0; }

        /// <summary>Every wave interval, sends each side's next reserves in while it has room and an open entry.</summary>
        public void Tick(double dt)
        {
            if (!_combat) return;
            _waveTimer -= dt;
            if (_waveTimer > 0) return;
            // At least one second between waves, even when the interval is set to zero or less.
            _waveTimer = Math.Max(1, _config.WaveIntervalSeconds);
            foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
            {
                // The status says why a side's next wave waits: retreating, no open entry, no room, no reserves.
                var status = Status(side);
                // Delay covers no reserves, not begun, retreating, no open entry and no room for
                // the first reserve, so zone is never null below.
                if (status.Delay.Length > 0) continue;
                var zone = ZoneFor(side, false);
                // Allowance 30 with 20 active, 3 incoming and 2 temporary slots leaves room 5.
                int room = Allowance(side) - status.Active - status.Incoming - status.Temporary;
                var sent = new List<string>();
                foreach (var e in Reserves(side).Take(Math.Max(0, _config.WaveSize)))
                {
                    // Stops at the first reserve that does not fit instead of skipping it, so
                    // priority order holds: with room 5 and slots 2, 4, 1 only the first goes.
                    if (Slots(e) > room) break;
                    room -= Slots(e);
                    e.Stage = Stage.Incoming;
                    _pending.Add(new SpawnRequest { CombatantId = e.C.Id, ZoneId = zone.Id });
                    sent.Add(_unitName(e.C.UnitId));
                }
                // Three of one unit and one of another give "4 reinforcements for the attackers
                // from the west: 3 Archer, Knight."; names keep their first-seen order.
                if (sent.Count > 0)
                    _announcements.Add(sent.Count + " reinforcement" + (sent.Count == 1 ? "" : "s") + " for the " + (side == BattleSide.Attacker ? "attackers" : "defenders")
                        + " from " + (string.IsNullOrEmpty(zone.Direction) ? zone.Id : zone.Direction) + ": "
                        + string.Join(", ", sent.GroupBy(n => n).Select(g => g.Count() > 1 ? g.Count() + " " + g.Key : g.Key)) + ".");
            }
        }

        public IEnumerable<SpawnRequest> TakeSpawnRequests()
        {
            // Copied then cleared, so each request is handed out once.
            var list = _pending.ToList();
            _pending.Clear();
            return list;
        }

        public IEnumerable<string> DrainAnnouncements()
        {
            var list = _announcements.ToList();
            _announcements.Clear();
            return list;
        }

        /// <summary>
        /// Unknown ids are ignored; EverDeployed stays set for the result.
        /// </summary>
        public void OnSpawned(int id)
        {
            if (!_entries.TryGetValue(id, out var e)) return;
            e.Stage = Stage.Active;
            e.C.EverDeployed = true;
        }

        /// <summary>A combatant that could not be put on the field sits the fight out.</summary>
        public void OnSpawnFailed(int id, string why)
        {
            // An entry already resolved keeps its first outcome; it counts Survived because it
            // never fought.
            if (!_entries.TryGetValue(id, out var e) || e.Stage == Stage.Resolved) return;
            e.Stage = Stage.Resolved;
            e.Outcome = CombatOutcome.Survived;
            _announcements.Add(_unitName(e.C.UnitId) + " could not enter the field (" + why + ").");
        }

        public void OnExited(int id, CombatOutcome outcome)
        {
            if (!_entries.TryGetValue(id, out var e) || e.Stage == Stage.Resolved) return;
            e.Stage = Stage.Resolved;
            e.Outcome = outcome;
        }

        /// <summary>Holds room on a side for units the game spawns of itself (copies, summons); false when full.</summary>
        public bool TryReserveTemporary(int token, BattleSide side, int slots, double workload)
        {
            // Reserving a token twice succeeds without holding more room.
            if (_temporary.ContainsKey(token)) return true;
            var s = Status(side);
            // Temporary units may overrun the allowance by up to the wave size (at least 1):
            // allowance 30 and wave size 6 allow 36 in all. Their slots also shrink the room Tick
            // leaves for reserves.
            if (s.Active + s.Incoming + s.Temporary + slots > Allowance(side) + Math.Max(1, _config.WaveSize)) return false;
            _temporary[token] = new Temporary { Side = side, Slots = slots };
            return true;
        }

        /// <summary>
        /// An unknown token does nothing.
        /// </summary>
        public void ReleaseTemporary(int token) { _temporary.Remove(token); }

        public void ClearTemporary(BattleSide? side)
        {
            // A null side clears every side's holdings.
            foreach (var token in _temporary.Where(t => side == null || t.Value.Side == side).Select(t => t.Key).ToList()) _temporary.Remove(token);
        }

        /// <summary>The group's reserves stay away; those on the field leave through the session.</summary>
        public void RetreatGroup(BattleSide side, string group)
        {
            // Only reserves are withdrawn and the side is not marked retreating, so its other
            // reserves keep coming.
            foreach (var e in Reserves(side).Where(e => e.C.Group == group).ToList()) e.Withdrawn = true;
        }

        public void RetreatAll(BattleSide side)
        {
            // Marking the side stops its waves and makes a loss by it end as Retreat in Evaluate.
            _retreating.Add(side);
            foreach (var e in Reserves(side).ToList()) e.Withdrawn = true;
        }

        /// <summary>The side has left: whoever of it is still counted has fled.</summary>
        public void CompleteRetreat(BattleSide side)
        {
            _retreating.Add(side);
            foreach (var e in _entries.Values.Where(e => e.C.Side == side && e.Stage != Stage.Resolved))
            {
                // Those on the field or on the way have fled; reserves that never came count as
                // Survived.
                e.Outcome = e.Stage == Stage.Active || e.Stage == Stage.Incoming ? CombatOutcome.Fled : CombatOutcome.Survived;
                e.Stage = Stage.Resolved;
                e.Withdrawn = true;
            }
        }

        public BattleEvaluation Evaluate()
        {
            // A side stands while any entry is unresolved, not counting withdrawn reserves.
            bool atk = Standing(BattleSide.Attacker), def = Standing(BattleSide.Defender);
            var eval = new BattleEvaluation();
            if (!atk || !def)
            {
                eval.Finished = true;
                eval.Winner = atk ? WinnerSide.Attacker : def ? WinnerSide.Defender : WinnerSide.Neither;
                eval.LosingSide = atk ? BattleSide.Defender : def ? BattleSide.Attacker : BattleSide.None;
                // If attackers have nothing left and defenders do, defenders win and attackers
                // lose, as Retreat when the attackers had been retreating.
                eval.EndKind = !atk && !def ? BattleEndKind.MutualDestruction : _retreating.Contains(eval.LosingSide) ? BattleEndKind.Retreat : BattleEndKind.Victory;
                return eval;
            }
            foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
            {
                var s = Status(side);
                // Nobody on the field or coming, reserves waiting, and no open entry: the fight
                // would stall. Attackers are checked first and only one side is reported.
                if (s.Active + s.Incoming == 0 && Reserves(side).Any() && ZoneFor(side, false) == null)
                {
                    eval.EntryProblem = true;
                    eval.EntryProblemSide = side;
                    break;
                }
            }
            return eval;
        }

        /// <summary>The report for the campaign: everyone's fate, unfought and surviving men as Survived.</summary>
        public BattleResult BuildResult(string campaignId, string encounterId, string attemptId, long expectedRevision, BattleEvaluation eval, double battleSeconds)
        {
            // A null evaluation reports Interrupted with no winner; entries still unresolved, on
            // the field or never sent, count as Survived.
            var result = new BattleResult
            {
                CampaignId = campaignId ?? "", EncounterId = encounterId ?? "", AttemptId = attemptId ?? "", ExpectedRevision = expectedRevision,
                EndKind = eval?.EndKind ?? BattleEndKind.Interrupted, Winner = eval?.Winner ?? WinnerSide.Neither,
                LosingSide = eval?.LosingSide ?? BattleSide.None, BattleSeconds = battleSeconds,
            };
            foreach (var e in _entries.Values)
                result.Outcomes.Add(new CombatantResult { Id = e.C.Id, Outcome = e.Stage == Stage.Resolved ? e.Outcome : CombatOutcome.Survived });
            return result;
        }

        public SideStatus Status(BattleSide side)
        {
            var s = new SideStatus();
            foreach (var e in _entries.Values.Where(e => e.C.Side == side))
                switch (e.Stage)
                {
                    case Stage.Active: s.Active++; break;
                    case Stage.Incoming: s.Incoming++; break;
                    case Stage.Resolved: s.Resolved++; break;
                    // Reserve and Initial stages land here.
                    default: if (e.Withdrawn) s.Resolved++; else s.Reserve++; break;
                }
            s.Temporary = _temporary.Values.Where(t => t.Side == side).Sum(t => t.Slots);
            // The preview takes reserves in the same order and wave size Tick uses.
            var next = Reserves(side).Take(Math.Max(0, _config.WaveSize)).ToList();
            int room = Allowance(side) - s.Active - s.Incoming - s.Temporary;
            s.NextCandidate = next.GroupBy(e => e.C.UnitId).Select(g => new KeyValuePair<string, int>(g.Key, g.Count())).ToList();
            // The first reason matched wins, and only the first reserve's slots are held against
            // the room.
            s.Delay = next.Count == 0 ? "no reserves" : !_combat ? "the fight has not begun" : _retreating.Contains(side) ? "retreating"
                : ZoneFor(side, false) == null ? "no open entry" : Slots(next[0]) > room ? "no room on the field" : "";
            // Stays null while a wave is delayed; a timer already below zero shows 0.
            if (next.Count > 0 && s.Delay.Length == 0) s.NextArrivalIn = Math.Max(0, _waveTimer);
            return s;
        }

        /// <summary>
        /// A combatant with zero or fewer slots still takes one.
        /// </summary>
        static int Slots(Entry e) => Math.Max(1, e.C.Slots);
        int Allowance(BattleSide side) => _allowance.TryGetValue(side, out int a) ? a : Math.Max(1, _config.Budget / 2);
        /// <summary>
        /// Includes chosen Initial entries not yet spawned, ordered by Priority, then by Id.
        /// </summary>
        IEnumerable<Entry> Reserves(BattleSide side) => _entries.Values.Where(e => e.C.Side == side && (e.Stage == Stage.Reserve || e.Stage == Stage.Initial) && !e.Withdrawn).OrderBy(e => e.C.Priority).ThenBy(e => e.C.Id);
        bool Standing(BattleSide side) => _entries.Values.Any(e => e.C.Side == side && e.Stage != Stage.Resolved && !(e.Withdrawn && e.Stage != Stage.Active && e.Stage != Stage.Incoming));
        /// <summary>
        /// The first open entry of the side; failing that, when evenBlocked, its first entry of any
        /// kind; else null.
        /// </summary>
        EntryZoneState ZoneFor(BattleSide side, bool evenBlocked) => _zones.FirstOrDefault(z => z.Side == side && !z.Blocked) ?? (evenBlocked ? _zones.FirstOrDefault(z => z.Side == side) : null);
    }
}
