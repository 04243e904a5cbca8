/*
 * The loaded content pack. Each JSON file is an object whose sections ("Pack", "Rules", "Units",
 * "Cultures", "Worlds", "Scenarios", "BattleMaps") add to the database; files are read in ordinal
 * name order and a later definition with the same id replaces an earlier one. Mods load on top
 * of the pack, each whole or not at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Serialization;

namespace TabsBannerlord.Core.Content
{
    /// <summary>Definitions by id, in the order first added. Get gives null for an unknown id.</summary>
    public sealed class DefTable<T> : IEnumerable<T> where T : class
    {
        readonly Func<T, string> _id;
        readonly List<T> _items = new List<T>();
        public DefTable(Func<T, string> id) { _id = id; }
        public int Count { get { return _items.Count; } }
        public T this[int index] { get { return _items[index]; } }
        /// <summary>
        /// This is a linear scan that returns the first match; a null or empty id gives null
        /// without searching.
        /// </summary>
        public T Get(string id) { return string.IsNullOrEmpty(id) ? null : _items.FirstOrDefault(x => _id(x) == id); }
        public bool Contains(string id) { return Get(id) != null; }
        /// <summary>Adds, or replaces the definition with the same id in its place.</summary>
        public void Add(T item)
        {
            // A replacement keeps the old item's index, so enumeration order stays the order in
            // which each id was first added.
            int i = _items.FindIndex(x => _id(x) == _id(item));
            if (i >= 0) _items[i] = item; else _items.Add(item);
        }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public sealed partial class ContentDatabase
    {
        public PackInfo Pack = new PackInfo();
        public CampaignRules Rules = new CampaignRules();
        public readonly DefTable<UnitDef> Units = new DefTable<UnitDef>(u => u.Id);
        public readonly DefTable<CultureDef> Cultures = new DefTable<CultureDef>(c => c.Id);
        public readonly DefTable<ScenarioDef> Scenarios = new DefTable<ScenarioDef>(s => s.Id);
        public readonly DefTable<BattleMapDef> BattleMaps = new DefTable<BattleMapDef>(m => m.Id);
        public readonly Dictionary<string, WorldDef> Worlds = new Dictionary<string, WorldDef>(StringComparer.Ordinal);
        public ContentManifest Manifest = new ContentManifest();

        /// <summary>
        /// Unlike DefTable.Get, an unknown or missing id throws here instead of returning null.
        /// </summary>
        public CultureDef Culture(string id) { return Cultures.Get(id) ?? throw new KeyNotFoundException("Unknown culture '" + id + "'."); }
        public WorldDef World(string id) { WorldDef w; return id != null && Worlds.TryGetValue(id, out w) ? w : throw new KeyNotFoundException("Unknown world '" + id + "'."); }

        /// <summary>Loads the pack alone; any broken file throws with its name.</summary>
        public static ContentDatabase Load(IDictionary<string, string> files)
        {
            // Load has no use for the mod results, so it discards them and runs the same path with
            // no mods.
            List<ModLoadResult> ignored;
            return LoadWithMods(files, null, out ignored);
        }

        /// <summary>
        /// Loads the pack, then each mod on top. A broken pack file throws; a broken mod is left
        /// out whole, with its error in the results.
        /// </summary>
        public static ContentDatabase LoadWithMods(IDictionary<string, string> files, IEnumerable<ModContent> mods, out List<ModLoadResult> results)
        {
            // Results are assigned first, so the out list exists even when the pack itself throws.
            results = new List<ModLoadResult>();
            if (files == null || files.Count == 0) throw new InvalidOperationException("The content pack has no files.");
            var db = new ContentDatabase();
            // Ordinal order makes loading independent of the dictionary's own order: "B.json"
            // loads before "a.json", and a later file's definitions replace earlier ones.
            foreach (var f in files.OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                // Only parse, format, overflow and invalid-operation errors are rewrapped with the
                // file name; any other exception passes through as it is.
                try { db.AddFile(f.Value); }
                catch (Exception e) when (e is JsonException || e is FormatException || e is OverflowException || e is InvalidOperationException)
                { throw new InvalidOperationException(f.Key + ": " + e.Message, e); }
            }
            // References are checked only after every pack file is in, so a unit may upgrade to
            // one defined in a later file.
            string problem = db.Problem();
            if (problem.Length > 0) throw new InvalidOperationException(problem);
            // The hash input is each file's name and text, in load order, joined by newlines;
            // loaded mods append their id and files below, so the hash changes when a file, a file
            // name or the set of loaded mods changes.
            string hashInput = string.Join("\n", files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "\n" + f.Value));
            foreach (var mod in mods ?? Enumerable.Empty<ModContent>())
            {
                var result = new ModLoadResult { Id = mod.Id };
                results.Add(result);
                try
                {
                    // A copy takes the mod's files, so a broken mod leaves the database as it was.
                    var trial = db.Copy();
                    // Mod files apply in ordinal name order too, and only to the trial copy.
                    foreach (var f in mod.Files.OrderBy(f => f.Key, StringComparer.Ordinal)) trial.AddFile(f.Value);
                    string why = trial.Problem();
                    // A mod that parses but leaves a broken reference is skipped like a mod that
                    // fails to parse; the database keeps its state from before that mod.
                    if (why.Length > 0) { result.Error = why; continue; }
                    db = trial;
                    db.Manifest.Mods.Add(mod.Id);
                    hashInput += "\n" + mod.Id + "\n" + string.Join("\n", mod.Files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "\n" + f.Value));
                    result.Loaded = true;
                }
                catch (Exception e) { result.Error = e.Message; }
            }
            // This is set after the mods, so a mod's Pack section decides the manifest's id and
            // version.
            db.Manifest.PackId = db.Pack.Id; db.Manifest.Version = db.Pack.Version;
            // "x16" gives sixteen lowercase hex digits, with leading zeros kept.
            db.Manifest.Hash = StableHash.Fnv1a64(hashInput).ToString("x16");
            return db;
        }

        void AddFile(string text)
        {
            var s = new JsonSerializer();
            // Each file must be a JSON object; its sections apply in the order their keys are
            // enumerated.
            JsonObject o = JsonParser.Parse(text).AsObject;
            foreach (string key in o.Keys)
            {
                JsonNode n = o[key];
                switch (key)
                {
                    // Pack and Rules are replaced whole, not merged field by field, so the last
                    // file with such a section wins.
                    case "Pack": Pack = s.FromJson<PackInfo>(n); break;
                    case "Rules": Rules = s.FromJson<CampaignRules>(n); break;
                    case "Units": foreach (var u in s.FromJson<List<UnitDef>>(n)) Units.Add(u); break;
                    case "Cultures": foreach (var c in s.FromJson<List<CultureDef>>(n)) Cultures.Add(c); break;
                    case "Scenarios": foreach (var x in s.FromJson<List<ScenarioDef>>(n)) Scenarios.Add(x); break;
                    case "BattleMaps": foreach (var m in s.FromJson<List<BattleMapDef>>(n)) BattleMaps.Add(m); break;
                    // Worlds are keyed by id, so a later world with the same id replaces the
                    // earlier one.
                    case "Worlds": foreach (var w in s.FromJson<List<WorldDef>>(n)) Worlds[w.Id] = w; break;
                    // Unlike the other sections, a legend is added only when Legends.For gives
                    // null for its unit, so an earlier legend for that unit stays.
                    case "Legends": foreach (var l in s.FromJson<List<LegendDef>>(n)) if (Legends.For(l.Unit) == null) Legends.All.Add(l); break;
                    // An unknown section fails the whole file; the caller adds the file name to
                    // the message.
                    default: throw new JsonException("unknown section '" + key + "'");
                }
            }
            // Serializer warnings are raised only after every section has been read, and just the
            // first is reported.
            if (s.Warnings.Count > 0) throw new JsonException(s.Warnings[0]);
        }

        /// <summary>The first broken reference between definitions, or "".</summary>
        string Problem()
        {
            if (string.IsNullOrEmpty(Pack.Id)) return "The content pack has no Pack id.";
            foreach (var u in Units)
            {
                if (string.IsNullOrEmpty(u.Id)) return "A unit has no id.";
                foreach (var up in u.Upgrades) if (!Units.Contains(up.To)) return "Unit " + u.Id + " upgrades to unknown unit " + up.To + ".";
            }
            // Every culture's basic troop, hero unit and town and village recruits must name a
            // loaded unit; a null or empty name fails, since Contains gives false for it.
            foreach (var c in Cultures)
                foreach (string unit in new[] { c.BasicTroop, c.HeroUnit }.Concat(c.TownRecruits.Concat(c.VillageRecruits).Select(w => w.Unit)))
                    if (!Units.Contains(unit)) return "Culture " + c.Id + " names unknown unit '" + unit + "'.";
            foreach (var sc in Scenarios)
            {
                // A scenario may name "world.continent" without a matching entry in Worlds; any
                // other world must be loaded.
                if (sc.World != "world.continent" && !Worlds.ContainsKey(sc.World)) return "Scenario " + sc.Id + " names unknown world " + sc.World + ".";
                if (sc.PlayerStarts.Count == 0) return "Scenario " + sc.Id + " has no player start.";
            }
            return "";
        }

        ContentDatabase Copy()
        {
            // The copy shares the same Pack, Rules and definition objects but has its own tables
            // and mod list, so adding to or replacing in the copy leaves the original's tables as
            // they are.
            var c = new ContentDatabase { Pack = Pack, Rules = Rules, Manifest = new ContentManifest { Mods = new List<string>(Manifest.Mods) } };
            foreach (var u in Units) c.Units.Add(u);
            foreach (var x in Cultures) c.Cultures.Add(x);
            foreach (var x in Scenarios) c.Scenarios.Add(x);
            foreach (var x in BattleMaps) c.BattleMaps.Add(x);
            foreach (var w in Worlds) c.Worlds[w.Key] = w.Value;
            return c;
        }
    }
}
