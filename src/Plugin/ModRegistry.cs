/*
 * Finds mod folders, reads their manifests and the saved on/off set and order, and keeps the
 * result in Mods, sorted into load order. Discover has to run first: it rebuilds Mods and records
 * the enabled order, so Changed can tell when later Move or SetEnabled calls differ from what this
 * start runs. Move and SetEnabled save straight to mods.json. Content hands the running mods' JSON
 * files to the content loader, and ContentResults writes back which of them loaded and any error.
 * ReadAssets clears the model table and only warns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>A mod's mod.json: its version (a whole number) and author.</summary>
    internal sealed class ModPack { public int Version; public string Author = ""; }

    /// <summary>One folder under ModRegistry.ModsDir.</summary>
    internal sealed class ModInfo
    {
        /// <summary>
        /// Id and Name start as the folder name. A non-empty Error at discovery keeps the mod from
        /// running.
        /// </summary>
        public string Id = "", Name = "", Folder = "", Error = "";
        /// <summary>
        /// Enabled is the player's choice for the next start, Running is fixed by Discover for this
        /// start, and Loaded is set by ContentResults.
        /// </summary>
        public bool Enabled, Running, Loaded, HasContent, HasAssets, HasCode;
        public ModPack Pack = new ModPack();
    }

    /// <summary>
    /// Mods: folders with a mod.json under the loader's plug-in folder. Their content/*.json joins
    /// the content database; which are on and their order live in mods.json beside them, and take
    /// effect at the next start (Running is what this start loaded).
    /// </summary>
    internal static class ModRegistry
    {
        /// <summary>
        /// Kept in load order; Move reorders it and Save writes that order out.
        /// </summary>
        internal static readonly List<ModInfo> Mods = new List<ModInfo>();
        static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        internal static string ModsDir => Path.Combine(Paths.PluginPath, "BannerlordMods");
        static string SettingsFile => Path.Combine(ModsDir, "mods.json");

        /// <summary>True when the on/off set or order differs from what is running.</summary>
        internal static bool Changed => Mods.Any(m => m.Enabled != m.Running) || _startOrder != Order();
        static string _startOrder = "";
        static string Order() => string.Join("|", Mods.Where(m => m.Enabled).Select(m => m.Id));

        internal static void Discover(Action<string> log)
        {
            Mods.Clear();
            // Without the folder, Mods stays empty and nothing is created.
            if (!Directory.Exists(ModsDir)) { log?.Invoke("[mods] no mods folder at " + ModsDir); return; }
            var order = new List<string>();
            var off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An unreadable mods.json is logged and treated as empty, so every valid mod comes on
            // and sorts by id alone.
            try
            {
                if (File.Exists(SettingsFile) && JsonParser.Parse(File.ReadAllText(SettingsFile)) is JsonObject s)
                {
                    foreach (JsonNode n in s.GetArray("order")?.Items ?? Enumerable.Empty<JsonNode>()) order.Add(n.AsString);
                    foreach (JsonNode n in s.GetArray("off")?.Items ?? Enumerable.Empty<JsonNode>()) off.Add(n.AsString);
                }
            }
            catch (Exception e) { log?.Invoke("[mods] mods.json unreadable: " + e.Message); }
            foreach (string dir in Directory.GetDirectories(ModsDir))
            {
                string manifest = Path.Combine(dir, "mod.json");
                // Folders without a mod.json are not mods and are skipped.
                if (!File.Exists(manifest)) continue;
                var mod = new ModInfo { Folder = dir, Id = Path.GetFileName(dir), Name = Path.GetFileName(dir) };
                // A broken manifest keeps the folder-name defaults and records the error, which
                // keeps the mod off.
                try
                {
                    JsonObject m = JsonParser.Parse(File.ReadAllText(manifest)).AsObject;
                    mod.Id = m.GetString("id", mod.Id); mod.Name = m.GetString("name", mod.Id);
                    mod.Pack.Author = m.GetString("author");
                    mod.Pack.Version = m.Has("version") ? m["version"].AsInt : 0;
                }
                catch (Exception e) { mod.Error = "mod.json: " + e.Message; }
                // Content needs at least one .json file in content/, while assets only needs the
                // folder to exist; .dll files are looked for only at the top of the mod folder.
                mod.HasContent = Directory.Exists(Path.Combine(dir, "content")) && Directory.GetFiles(Path.Combine(dir, "content"), "*.json").Length > 0;
                mod.HasAssets = Directory.Exists(Path.Combine(dir, "assets"));
                mod.HasCode = Directory.GetFiles(dir, "*.dll").Length > 0;
                mod.Enabled = mod.Running = mod.Error.Length == 0 && !off.Contains(mod.Id);
                Mods.Add(mod);
            }
            // Mods named in the saved order keep that position, and unnamed ones rank int.MaxValue
            // and fall after them; ties break by ordinal id. For example, the order [b, a] with
            // mods a, b and c sorts to b, a, c.
            Mods.Sort((a, b) => Rank(order, a.Id).CompareTo(Rank(order, b.Id)) is int c && c != 0 ? c : string.CompareOrdinal(a.Id, b.Id));
            _startOrder = Order();
            log?.Invoke("[mods] " + Mods.Count + " found, " + Mods.Count(m => m.Running) + " on");
        }

        static int Rank(List<string> order, string id) { int i = order.IndexOf(id); return i < 0 ? int.MaxValue : i; }

        /// <summary>The running mods' content files, in load order.</summary>
        internal static IEnumerable<ModContent> Content()
        {
            // The files are read lazily, each time the sequence is enumerated, giving one
            // ModContent per running mod that has content.
            foreach (ModInfo mod in Mods.Where(m => m.Running && m.HasContent))
            {
                var c = new ModContent { Id = mod.Id };
                foreach (string f in Directory.GetFiles(Path.Combine(mod.Folder, "content"), "*.json"))
                    c.Files[Path.GetFileName(f)] = File.ReadAllText(f);
                yield return c;
            }
        }

        /// <summary>
        /// Results are matched by exact id, ids that are not found are skipped, and an empty Error
        /// leaves an earlier one in place. Running mods without content files count as loaded when
        /// they have no error.
        /// </summary>
        internal static void ContentResults(List<ModLoadResult> results)
        {
            foreach (ModLoadResult r in results ?? new List<ModLoadResult>())
            {
                ModInfo mod = Mods.FirstOrDefault(m => m.Id == r.Id);
                if (mod == null) continue;
                mod.Loaded = r.Loaded;
                if (!string.IsNullOrEmpty(r.Error)) mod.Error = r.Error;
            }
            foreach (ModInfo mod in Mods.Where(m => m.Running && !m.HasContent)) mod.Loaded = mod.Error.Length == 0;
        }

        /// <summary>
        /// Battle scenes come as asset bundles in a mod's assets folder; this build has no bundle
        /// loader, so a mod with assets is reported and its scenes stay unavailable.
        /// </summary>
        internal static void ReadAssets(Action<string> warn)
        {
            Models.Clear();
            foreach (ModInfo mod in Mods.Where(m => m.Running && m.HasAssets))
                warn?.Invoke("[mods] " + mod.Id + ": battle scenes in assets/ can't be loaded by this build.");
        }

        internal static bool HasModel(string name) => Model(name) != null;
        /// <summary>
        /// A null or unknown name gives null, and the lookup ignores case.
        /// </summary>
        internal static GameObject Model(string name) => name != null && Models.TryGetValue(name, out GameObject g) ? g : null;

        /// <summary>
        /// The delta is a signed step: index 2 with delta -1 moves the mod to index 1. A move past
        /// either end is ignored and saves nothing.
        /// </summary>
        internal static void Move(ModInfo mod, int delta)
        {
            int i = Mods.IndexOf(mod), j = i + delta;
            if (i < 0 || j < 0 || j >= Mods.Count) return;
            Mods.RemoveAt(i); Mods.Insert(j, mod);
            Save();
        }

        /// <summary>
        /// Running is left as it is, so Changed turns true until the next start.
        /// </summary>
        internal static void SetEnabled(ModInfo mod, bool on) { mod.Enabled = on; Save(); }

        static void Save()
        {
            var s = new JsonObject();
            // The order lists every mod, disabled ones included, so a disabled mod keeps its
            // place; off lists the disabled ones.
            var order = new JsonArray(); foreach (ModInfo m in Mods) order.Add(m.Id);
            var off = new JsonArray(); foreach (ModInfo m in Mods.Where(m => !m.Enabled)) off.Add(m.Id);
            s["order"] = order; s["off"] = off;
            Directory.CreateDirectory(ModsDir);
            File.WriteAllText(SettingsFile, s.ToJson(true));
        }
    }
}
