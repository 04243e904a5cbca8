/*
 * The whole saved campaign: registries of entities by id, the clock, the player's situation,
 * diplomacy stances, the log and the clan ledger. Members are plain saved data except the
 * small helpers every system shares (lookups, gold with its ledger line, stances).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

namespace TabsBannerlord.Core.State
{
    /// <summary>
    /// Entities by id in the order they were added. Get gives null for a null, empty or unknown
    /// id; Require throws.
    /// </summary>
    public sealed class Registry<T> : ICollection<T> where T : Entity
    {
        /// <summary>
        /// _items keeps the order of insertion for enumeration, and _byId gives ordinal lookup.
        /// Add, Remove and Clear change both together, so each registered entity sits once in each.
        /// </summary>
        readonly List<T> _items = new List<T>();
        readonly Dictionary<string, T> _byId = new Dictionary<string, T>(StringComparer.Ordinal);
        public int Count { get { return _items.Count; } }
        public bool IsReadOnly { get { return false; } }
        /// <summary>
        /// The null or empty check comes before TryGetValue because a Dictionary throws on a null
        /// key. Missing ids therefore come back as null rather than as an exception.
        /// </summary>
        public T Get(string id) { T v; return !string.IsNullOrEmpty(id) && _byId.TryGetValue(id, out v) ? v : null; }
        /// <summary>
        /// The message uses the lowercased type name. For example, Require("x") on a
        /// Registry&lt;Hero&gt; with no such id throws "No hero with id 'x'.".
        /// </summary>
        public T Require(string id) { return Get(id) ?? throw new KeyNotFoundException("No " + typeof(T).Name.ToLowerInvariant() + " with id '" + id + "'."); }
        public bool Contains(string id) { return Get(id) != null; }
        /// <summary>
        /// This compares references. A different object that carries a registered id returns false,
        /// so Remove(T) with such an object leaves the stored entity in place.
        /// </summary>
        public bool Contains(T item) { return item != null && Get(item.Id) == item; }
        public void Add(T item)
        {
            // Null items, empty ids and duplicate ids are all rejected with ArgumentException.
            // Nothing is added to either collection in those cases.
            if (item == null || string.IsNullOrEmpty(item.Id)) throw new ArgumentException("An entity needs an id.");
            if (_byId.ContainsKey(item.Id)) throw new ArgumentException("Duplicate id '" + item.Id + "'.");
            _items.Add(item); _byId[item.Id] = item;
        }
        /// <summary>
        /// Resolves the id to the stored instance first, so the identity check in Remove(T) passes.
        /// </summary>
        public bool Remove(string id) { T v = Get(id); return v != null && Remove(v); }
        /// <summary>
        /// Drops the dictionary entry first and then the list entry. The list's result is what gets
        /// returned.
        /// </summary>
        public bool Remove(T item) { if (!Contains(item)) return false; _byId.Remove(item.Id); return _items.Remove(item); }
        public void Clear() { _items.Clear(); _byId.Clear(); }
        public void CopyTo(T[] array, int index) { _items.CopyTo(array, index); }
        /// <summary>
        /// Enumeration follows insertion order. Adding or removing during a foreach over the
        /// registry makes the List enumerator throw.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    /// <summary>
    /// Campaign time is counted in whole minutes, with 1440 to a day. NextHourMinute and
    /// NextDayMinute start at the first hour and day boundaries.
    /// </summary>
    public sealed class ClockState
    {
        public long Minute, NextHourMinute = 60, NextDayMinute = 1440;
        public TimeSpeed Speed = TimeSpeed.Paused, LastRunningSpeed = TimeSpeed.Normal;
        public string PauseReason = "";
        /// <summary>Real-time minutes waiting to be stepped.</summary>
        public double PendingMinutes;
        /// <summary>
        /// Example: Minute 3000 gives Day 3000/1440 = 2 and HourOfDay (3000 % 1440) / 60 = 120 / 60
        /// = 2.
        /// </summary>
        public long Day { get { return Minute / 1440; } }
        public int HourOfDay { get { return (int)(Minute % 1440 / 60); } }
    }

    /// <summary>
    /// Keeps one counter per prefix inside the campaign state, so numbering continues from the
    /// stored counters.
    /// </summary>
    public sealed class IdAllocator
    {
        public SortedDictionary<string, long> Next = new SortedDictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// TryGetValue leaves n at 0 for an unseen prefix, so the first number is 1. Each call
        /// stores the new value before returning it.
        /// </summary>
        public long AllocateNumber(string prefix) { long n; Next.TryGetValue(prefix, out n); n++; Next[prefix] = n; return n; }
        /// <summary>"hero" gives "hero.1", then "hero.2", ...</summary>
        public string Allocate(string prefix) { return prefix + "." + AllocateNumber(prefix); }
    }

    /// <summary>Named random streams over one campaign seed; each keeps its own position in the save.</summary>
    public sealed class RandomStreams
    {
        public ulong Seed;
        public SortedDictionary<string, RandomStream> Streams = new SortedDictionary<string, RandomStream>(StringComparer.Ordinal);
        public RandomStreams() { }
        public RandomStreams(ulong seed) { Seed = seed; }
        public RandomStream Get(string name)
        {
            RandomStream s;
            // A stream is made the first time its name is asked for, from that name and the
            // current Seed. Later calls return the same object, so draws carry on from its kept
            // position.
            if (!Streams.TryGetValue(name, out s)) Streams[name] = s = new RandomStream(name, Seed);
            return s;
        }
    }

    public sealed class PlayerState
    {
        public PlayerActivity Activity;
        public string PendingEncounterId = "", MenuSettlementId = "", CaptorPartyId = "", CaptorSettlementId = "", KeepAccessSettlementId = "";
        public long CaptiveSinceMinute, WaitUntilMinute, LastAutosaveDay;
        public int CaptivityMaxDays;
        public SortedDictionary<string, long> TributeUntilMinute = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public BattleReport LastReport;
        /// <summary>
        /// Starts true, so a fresh state has no report waiting to be seen.
        /// </summary>
        public bool LastReportSeen = true;
    }

    /// <summary>
    /// SetStance stores A and B in ordinal order (A sorts before B). FindStance relies on that
    /// order to match a pair given either way round.
    /// </summary>
    public sealed class StanceRecord { public string A = "", B = ""; public Stance Stance; public long SinceMinute; }
    public sealed class LogEntry { public long Minute; public LogCategory Category; public string Text = ""; public List<string> Links = new List<string>(); }
    public sealed class LedgerEntry { public long Minute; public string ClanId = ""; public long Amount; public LedgerAccount Account; public string Reason = ""; }
    public sealed class WorldGenerationState { public int Version; public ulong Seed; public List<RealmSpec> Realms; }

    public sealed partial class CampaignState
    {
        public string CampaignId = "", ScenarioId = "", WorldId = "", PlayerStartId = "";
        public WorldGenerationState WorldGeneration;
        public CustomContent CustomContent;
        public ContentManifest Content = new ContentManifest();
        public CampaignSettings Settings = new CampaignSettings();
        public bool DeveloperTools, DeveloperToolsDecided, MerchantCaravansStarted;
        /// <summary>
        /// Incremented only by Touch.
        /// </summary>
        public long Revision;
        public ClockState Clock = new ClockState();
        public IdAllocator Ids = new IdAllocator();
        public RandomStreams Random = new RandomStreams();
        public PlayerState Player = new PlayerState();
        public string PlayerHeroId = "", PlayerClanId = "", PlayerPartyId = "";
        public Registry<Hero> Heroes = new Registry<Hero>();
        public Registry<Clan> Clans = new Registry<Clan>();
        public Registry<Kingdom> Kingdoms = new Registry<Kingdom>();
        public Registry<Party> Parties = new Registry<Party>();
        public Registry<Settlement> Settlements = new Registry<Settlement>();
        /// <summary>
        /// Looked up by id through the Get extension, which returns null for an empty or unknown
        /// id.
        /// </summary>
        public List<Encounter> Encounters = new List<Encounter>();
        public List<string> CommittedEncounters = new List<string>();
        public List<StanceRecord> Stances = new List<StanceRecord>();
        public List<LogEntry> Log = new List<LogEntry>();
        public List<LedgerEntry> Ledger = new List<LedgerEntry>();
        public SortedSet<string> AppliedEventIds = new SortedSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// These are worked out from the ids on every read. They return null when the id is empty
        /// or not registered.
        /// </summary>
        [NotSaved] public Hero PlayerHero { get { return Heroes.Get(PlayerHeroId); } }
        [NotSaved] public Clan PlayerClan { get { return Clans.Get(PlayerClanId); } }
        [NotSaved] public Party PlayerParty { get { return Parties.Get(PlayerPartyId); } }
        /// <summary>Parties still in play, on the map or in a settlement.</summary>
        public IEnumerable<Party> ActiveParties { get { return Parties.Where(p => p.IsAlive); } }

        /// <summary>Marks a change: views and saves compare revisions.</summary>
        public void Touch() { Revision++; }

        public void AddLog(LogCategory category, string text, params string[] links)
        {
            // Each entry is stamped with the current clock minute. Null text becomes "", a null
            // links array counts as empty, and null or empty links are dropped.
            Log.Add(new LogEntry { Minute = Clock.Minute, Category = category, Text = text ?? "", Links = (links ?? new string[0]).Where(l => !string.IsNullOrEmpty(l)).ToList() });
            // The log keeps the most recent 500 entries.
            if (Log.Count > 500) Log.RemoveRange(0, Log.Count - 500);
        }

        /// <summary>Moves gold in or out of a clan's treasury, with a ledger line when traced.</summary>
        public void Transact(Clan clan, long amount, LedgerAccount account, string reason, bool trace = true)
        {
            // Amount is signed: a negative value takes gold out. A null clan or a zero amount
            // changes nothing and writes no ledger line.
            if (clan == null || amount == 0) return;
            clan.Gold += amount;
            // With trace false the gold still moves, but nothing is recorded.
            if (!trace) return;
            Ledger.Add(new LedgerEntry { Minute = Clock.Minute, ClanId = clan.Id, Amount = amount, Account = account, Reason = reason ?? "" });
            // Keeps the most recent 2000 ledger lines. For example, at 2001 lines RemoveRange(0,
            // 1) drops the oldest one.
            if (Ledger.Count > 2000) Ledger.RemoveRange(0, Ledger.Count - 2000);
        }

        /// <summary>The kingdom a clan serves, or the clan itself when it has none.</summary>
        public string FactionOf(Clan clan)
        {
            if (clan == null) return "";
            // A clan with no KingdomId, an unknown KingdomId or an eliminated kingdom counts as
            // its own faction. Clan ids and kingdom ids therefore meet as the same kind of faction
            // key in stance records.
            return !string.IsNullOrEmpty(clan.KingdomId) && Kingdoms.Get(clan.KingdomId) is Kingdom k && !k.IsEliminated ? k.Id : clan.Id;
        }

        /// <summary>
        /// Resolves the party's clan. An unknown ClanId gives a null clan and so "".
        /// </summary>
        public string FactionOfParty(Party party) { return party == null ? "" : FactionOf(Clans.Get(party.ClanId)); }

        public StanceRecord FindStance(string a, string b)
        {
            // Empty ids and a faction paired with itself have no record.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) return null;
            // Puts the pair in ordinal order so the argument order doesn't matter. For example,
            // ("b", "a") is looked up as A = "a", B = "b". The search is a linear scan of Stances.
            if (string.CompareOrdinal(a, b) > 0) { var t = a; a = b; b = t; }
            return Stances.FirstOrDefault(s => s.A == a && s.B == b);
        }

        /// <summary>Records the stance between two factions as an ordered pair, with when it began.</summary>
        public void SetStance(string a, string b, Stance stance)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) return;
            // FindStance already orders the pair for the lookup. The swap below is needed only
            // when a new record is created.
            var rec = FindStance(a, b);
            if (rec == null)
            {
                if (string.CompareOrdinal(a, b) > 0) { var t = a; a = b; b = t; }
                Stances.Add(rec = new StanceRecord { A = a, B = b, Stance = stance, SinceMinute = Clock.Minute });
            }
            else if (rec.Stance != stance) { rec.Stance = stance; rec.SinceMinute = Clock.Minute; }
        }

        /// <summary>
        /// With no record, ?. gives null, which is not War, so an unrecorded pair is not at war.
        /// </summary>
        public bool AtWar(string a, string b) { return FindStance(a, b)?.Stance == Stance.War; }

        /// <summary>Bandits are hostile to every other clan; other clans when their factions are at war.</summary>
        public bool AreHostile(Clan a, Clan b)
        {
            // A clan is never hostile to itself, and neither is a null clan.
            if (a == null || b == null || a == b) return false;
            // Bandit clans are hostile to every non-bandit clan but not to each other.
            if (a.IsBandit || b.IsBandit) return !(a.IsBandit && b.IsBandit);
            // Two clans of one kingdom map to the same faction id. FindStance returns null for
            // such a pair, so they are never hostile.
            return AtWar(FactionOf(a), FactionOf(b));
        }

        /// <summary>
        /// An unknown ClanId on either party gives a null clan, so the result is false.
        /// </summary>
        public bool AreHostile(Party a, Party b) { return a != null && b != null && AreHostile(Clans.Get(a.ClanId), Clans.Get(b.ClanId)); }

        /// <summary>Two clans of one faction, or two parties of such clans.</summary>
        public bool AreAllied(Clan a, Clan b) { return a != null && b != null && !a.IsBandit && !b.IsBandit && FactionOf(a) == FactionOf(b); }
        /// <summary>
        /// As with hostility, a party whose clan can't be found is neither allied nor hostile.
        /// </summary>
        public bool AreAllied(Party a, Party b) { return a != null && b != null && AreAllied(Clans.Get(a.ClanId), Clans.Get(b.ClanId)); }
    }
}
