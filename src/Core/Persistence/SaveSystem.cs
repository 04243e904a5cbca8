/*
 * Saves in one folder, one file a slot: "<slot>.json" holds a header and the campaign's state as a
 * body with its checksum. A write goes through "<slot>.json.tmp" and keeps the previous save as
 * "<slot>.json.bak"; "<slot>.json.gen" holds the slot's last generation. A load that finds the save
 * damaged falls back to the backup, brings an older schema forward, and repairs units and cultures
 * the current content no longer has.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Storage;

namespace TabsBannerlord.Core.Persistence
{
    /// <summary>
    /// Persists a CampaignState per slot as a JSON snapshot whose header carries a checksum of the
    /// serialized body, and reads it back with checks. Save takes the next generation from the
    /// ".gen" companion, marks the write stale when that disk value is ahead of what this instance
    /// last saw in _known, and records the new generation there. Load runs Read and Body on the
    /// main file, then on the backup only if either fails. It then notes schema migration and
    /// compares the header's manifest and the state's culture and unit ids with the given
    /// ContentDatabase, repairing or refusing. List, Delete and NextAutosaveSlot work on the same
    /// folder through the same slot sanitizing.
    /// </summary>
    public sealed class SaveSystem
    {
        /// <summary>The schema this build writes. Older saves load with the fields they lack at their defaults.</summary>
        public const int SchemaVersion = 1;
        /// <summary>
        /// SanitizeSlot returns this when nothing usable is left of the name.
        /// </summary>
        public const string DefaultSlot = "campaign";
        /// <summary>
        /// PathFor appends this to every slot file, and List uses it, and it plus ".bak", to
        /// recognize slot files in the folder.
        /// </summary>
        const string Extension = ".json";

        /// <summary>The generation this session last read or wrote per slot, to tell when another writer got there first.</summary>
        readonly Dictionary<string, long> _known = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds every slot file and its companions; List treats a missing folder as having no
        /// saves.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// A null folder throws here, so every later Path.Combine has a folder to start from.
        /// </summary>
        public SaveSystem(string folder) { Folder = folder ?? throw new ArgumentNullException(nameof(folder)); }

        /// <summary>
        /// A slot name safe for a file name on any system: letters (in lower case, as slots compare
        /// without case), digits, '-' and '_' kept, runs of anything else become one '-', at most
        /// 64 characters; "campaign" when nothing is left.
        /// </summary>
        public static string SanitizeSlot(string slot)
        {
            // Example: "  My Save!! 2 " is trimmed, then 'M' becomes 'm', the space becomes '-',
            // the two '!' and the next space add nothing because the last character is already
            // '-', and '2' is kept, giving "my-save-2".
            var sb = new StringBuilder();
            foreach (char ch in (slot ?? "").Trim())
            {
                // The ch < 128 test keeps only ASCII, since char.IsLetterOrDigit alone would also
                // pass accented letters and other scripts.
                bool ok = ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_');
                if (ok) sb.Append(char.ToLowerInvariant(ch));
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            // Removes a '-' left at either end, for example from input that starts with '-' or
            // ends in punctuation.
            string s = sb.ToString().Trim('-');
            // TrimEnd runs after the cut so that a cut landing just after a '-' does not leave a
            // trailing one.
            if (s.Length > 64) s = s.Substring(0, 64).TrimEnd('-');
            // Example: "!!!" leaves nothing and becomes "campaign".
            return s.Length == 0 ? DefaultSlot : s;
        }

        /// <summary>
        /// Different spellings that sanitize to the same name, such as "My Save" and "my-save",
        /// share one file.
        /// </summary>
        public string PathFor(string slot) { return Path.Combine(Folder, SanitizeSlot(slot) + Extension); }

        /// <summary>
        /// The FNV-1a 64-bit hash as 16 lowercase hex digits; a null body hashes like an empty one.
        /// Read compares the header against this.
        /// </summary>
        static string Checksum(string body) { return StableHash.Fnv1a64(body ?? "").ToString("x16"); }

        /// <summary>
        /// Returns 0 when the ".gen" file is missing, unreadable or not an integer, so the first
        /// save of a slot gets generation 1.
        /// </summary>
        long DiskGeneration(string path)
        {
            try { return File.Exists(path + ".gen") && long.TryParse(File.ReadAllText(path + ".gen").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long g) ? g : 0; }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Never throws for I/O trouble: failures end up in WriteResult.Error with Success left
        /// false.
        /// </summary>
        public WriteResult Save(CampaignState state, string slot, SaveKind kind, string description)
        {
            string path = PathFor(slot);
            var wr = new WriteResult { Path = path };
            if (state == null) { wr.Error = "There is no campaign to save."; return wr; }
            try
            {
                string name = SanitizeSlot(slot);
                // Stale is only a flag and the save still goes ahead, numbering from the disk
                // value. Example: _known holds 4 and the ".gen" file says 6, so Stale is true and
                // the save writes generation 7. A slot this instance never touched is never stale.
                long disk = DiskGeneration(path);
                wr.Stale = _known.TryGetValue(name, out long known) && disk > known;
                // Serialized once so the checksum covers exactly the string stored as Body.
                string body = JsonSerializer.Serialize(state, false);
                var header = new SaveHeader
                {
                    SchemaVersion = SchemaVersion, CampaignId = state.CampaignId, Generation = disk + 1, Revision = state.Revision, Kind = kind,
                    Slot = name, SavedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Description = description ?? "",
                    CampaignMinute = state.Clock.Minute, PlayerName = state.PlayerHero?.Name ?? "", Content = state.Content ?? new ContentManifest(),
                    Checksum = Checksum(body), Ironman = state.Settings?.Ironman ?? false
                };
                // The snapshot is written before the ".gen" file and _known, so those two advance
                // only after the main write has returned.
                AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new SaveSnapshot { Header = header, Body = body }));
                File.WriteAllText(path + ".gen", header.Generation.ToString(CultureInfo.InvariantCulture));
                // Keyed by the sanitized name, so it matches what Load and Delete use for the same
                // slot.
                _known[name] = header.Generation;
                wr.Generation = header.Generation;
                wr.Success = true;
            }
            catch (Exception e) { wr.Error = "Could not save to " + SanitizeSlot(slot) + ": " + e.Message; }
            return wr;
        }

        /// <summary>Reads one file and checks it whole; the problem is "" when it is sound.</summary>
        static SaveSnapshot Read(string file, out string problem)
        {
            // Checks run in order: header present, checksum matches the body, schema not newer. A
            // sound file from an older schema passes. The body is not turned into a campaign here.
            problem = "";
            try
            {
                if (!File.Exists(file)) { problem = "The file is missing."; return null; }
                var snap = JsonSerializer.Deserialize<SaveSnapshot>(File.ReadAllText(file));
                if (snap?.Header == null) problem = "The save has no header.";
                else if (snap.Header.Checksum != Checksum(snap.Body)) problem = "The save is damaged (checksum mismatch).";
                else if (snap.Header.SchemaVersion > SchemaVersion) problem = "The save was made by a newer version (schema " + snap.Header.SchemaVersion + ").";
                // A snapshot comes back only when problem is still empty, so any failed check
                // yields null.
                return problem.Length == 0 ? snap : null;
            }
            catch (Exception e) { problem = "The save cannot be read: " + e.Message; return null; }
        }

        /// <summary>
        /// Success is true only after the state is read and the content checks pass; lr.State is
        /// set only then.
        /// </summary>
        public LoadResult Load(string slot, ContentDatabase content)
        {
            string path = PathFor(slot);
            var lr = new LoadResult();
            SaveSnapshot snap = Read(path, out string problem);
            // Body overwrites problem, so the message explains whichever step failed: reading the
            // file or reading the campaign in it.
            CampaignState state = snap != null ? Body(snap, out problem) : null;
            if (state == null)
            {
                SaveSnapshot bak = Read(path + ".bak", out string bakProblem);
                CampaignState fromBak = bak != null ? Body(bak, out bakProblem) : null;
                // The backup's problem is appended only when a ".bak" file exists, since otherwise
                // it would just say the file is missing.
                if (fromBak == null) { lr.Error = "Could not load " + SanitizeSlot(slot) + ": " + problem + (File.Exists(path + ".bak") ? " The backup failed too: " + bakProblem : ""); return lr; }
                snap = bak; state = fromBak;
                lr.RecoveredFromBackup = true;
                // The notice keeps the main file's problem together with the backup's save time.
                lr.Notices.Add(problem + " The backup from " + bak.Header.SavedAtUtc + " was loaded instead.");
            }
            lr.Header = snap.Header;
            // This only flags the save and notes it; older saves are meant to load with the fields
            // they lack at their defaults.
            if (snap.Header.SchemaVersion < SchemaVersion)
            {
                lr.Migrated = true;
                lr.Notices.Add("This save was brought forward from schema " + snap.Header.SchemaVersion + " to " + SchemaVersion + ".");
            }
            // A null content database skips every pack, mod, unit and culture check.
            if (content != null)
            {
                lr.MissingContent.AddRange(MissingContent(state, snap.Header, content));
                if (lr.MissingContent.Count > 0)
                {
                    // When the gaps cannot be repaired the load fails and the state read so far is
                    // not returned.
                    if (!SaveContentRepair.Repairable(lr.MissingContent))
                    { lr.Error = "This save needs content that is not loaded: " + string.Join(", ", lr.MissingContent.ToArray()) + "."; return lr; }
                    string note = SaveContentRepair.Repair(state, content);
                    if (note.Length > 0) lr.Notices.Add(note + ".");
                    // After a repair the state's manifest is replaced by the loaded content's, so
                    // the next save names the current pack and mods. The mod list is built anew
                    // rather than shared.
                    state.Content = new ContentManifest { PackId = content.Manifest.PackId, Version = content.Manifest.Version, Hash = content.Manifest.Hash, Mods = new List<string>(content.Manifest.Mods) };
                }
            }
            // Uses the header's slot, which is how Save keyed it, and falls back to the requested
            // slot for headers without one. After a backup recovery this records the backup's
            // older generation.
            _known[snap.Header.Slot.Length > 0 ? snap.Header.Slot : SanitizeSlot(slot)] = snap.Header.Generation;
            lr.State = state;
            lr.Success = true;
            return lr;
        }

        static CampaignState Body(SaveSnapshot snap, out string problem)
        {
            problem = "";
            // A body that deserializes to null counts as a failure, so Load then tries the backup.
            try { return JsonSerializer.Deserialize<CampaignState>(snap.Body) ?? throw new JsonException("The campaign is empty."); }
            catch (Exception e) { problem = "The campaign in the save cannot be read: " + e.Message; return null; }
        }

        /// <summary>What the save names that the content lacks: "pack", "mod", "unit" and "culture" entries.</summary>
        static List<string> MissingContent(CampaignState s, SaveHeader header, ContentDatabase content)
        {
            // The sorted set drops duplicates and orders entries, so a unit missing from many
            // rosters is listed once.
            var missing = new SortedSet<string>(StringComparer.Ordinal);
            ContentManifest saved = header.Content ?? new ContentManifest();
            // A save with no pack id skips the pack check.
            if (saved.PackId.Length > 0 && saved.PackId != content.Manifest.PackId) missing.Add("pack " + saved.PackId);
            // Only mods the save names are checked; extra mods loaded now do not count as missing.
            foreach (string mod in saved.Mods ?? new List<string>()) if (!content.Manifest.Mods.Contains(mod)) missing.Add("mod " + mod);
            // Empty or null ids are skipped by Unit and Culture, and Roster accepts a null roster.
            void Unit(string id) { if (!string.IsNullOrEmpty(id) && !content.Units.Contains(id)) missing.Add("unit " + id); }
            void Culture(string id) { if (!string.IsNullOrEmpty(id) && !content.Cultures.Contains(id)) missing.Add("culture " + id); }
            void Roster(TroopRoster r) { foreach (TroopStack st in r?.Stacks ?? new List<TroopStack>()) Unit(st.UnitId); }
            foreach (Kingdom k in s.Kingdoms) Culture(k.CultureId);
            foreach (Clan c in s.Clans) Culture(c.CultureId);
            foreach (Settlement t in s.Settlements) { Culture(t.CultureId); Roster(t.Garrison); Roster(t.Prisoners); }
            foreach (Hero h in s.Heroes) { Culture(h.CultureId); Unit(h.UnitId); }
            foreach (Party p in s.Parties) { Roster(p.Troops); Roster(p.Prisoners); }
            // Combatants in unresolved encounters can name units too, so their manifests are
            // checked as well.
            foreach (Encounter e in s.Encounters) foreach (Combatant c in e?.Manifest?.Combatants ?? new List<Combatant>()) Unit(c?.UnitId);
            return missing.ToList();
        }

        /// <summary>Every save in the folder, newest first; one that cannot be read is listed with its problem.</summary>
        public List<SaveInfo> List()
        {
            var list = new List<(SaveInfo info, DateTime when)>();
            if (!Directory.Exists(Folder)) return new List<SaveInfo>();
            // A slot counts if it has either its main file or its ".bak"; for example
            // "campaign.json.bak" gives "campaign", and Distinct merges it with "campaign.json"
            // without regard to case.
            var slots = Directory.GetFiles(Folder).Select(Path.GetFileName)
                .Select(f => f.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? f.Substring(0, f.Length - Extension.Length)
                    : f.EndsWith(Extension + ".bak", StringComparison.OrdinalIgnoreCase) ? f.Substring(0, f.Length - Extension.Length - 4) : null)
                .Where(x => x != null).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (string slot in slots)
            {
                string path = Path.Combine(Folder, slot + Extension);
                // Only the main file is read, so a slot that has only a backup is listed as
                // unreadable with "The file is missing."
                SaveSnapshot snap = Read(path, out string problem);
                var info = new SaveInfo { Slot = slot, Path = path, Readable = snap != null, Header = snap?.Header, Problem = problem };
                // Sorts by the saved time in the header when it parses; otherwise it uses the last
                // write time of the main file, or of the backup when only that exists.
                DateTime when = snap != null && DateTime.TryParse(snap.Header.SavedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime t)
                    ? t.ToUniversalTime() : File.GetLastWriteTimeUtc(File.Exists(path) ? path : path + ".bak");
                list.Add((info, when));
            }
            // Slots saved at the same moment are ordered by name.
            return list.OrderByDescending(x => x.when).ThenBy(x => x.info.Slot, StringComparer.OrdinalIgnoreCase).Select(x => x.info).ToList();
        }

        /// <summary>Deletes a save with its backup and companions; "" when done, else why not.</summary>
        public string Delete(string slot)
        {
            string path = PathFor(slot);
            // Collects only the companions that exist; a slot with just a leftover ".tmp" still
            // counts as a save to delete.
            var files = new[] { path, path + ".bak", path + ".gen", path + ".tmp" }.Where(File.Exists).ToList();
            if (files.Count == 0) return "There is no save named " + SanitizeSlot(slot) + ".";
            // Deletion stops at the first failure, and files deleted before it stay deleted.
            try { foreach (string f in files) File.Delete(f); }
            catch (Exception e) { return "Could not delete " + SanitizeSlot(slot) + ": " + e.Message; }
            // The known generation is dropped only after every file is gone.
            _known.Remove(SanitizeSlot(slot));
            return "";
        }

        /// <summary>
        /// The autosave slot to write next for the active slot: "&lt;active&gt;-auto-1" to "-auto-N",
        /// the first that is free, else the one written longest ago.
        /// </summary>
        public string NextAutosaveSlot(int autosaveSlots, string activeSlot)
        {
            // The sanitized active slot is the stem for every autosave name.
            string stem = SanitizeSlot(activeSlot);
            // Any count of zero or less still gives one slot. Each name is sanitized again so the
            // combined name keeps to the 64-character limit. Example: "My Game" with 3 gives
            // "my-game-auto-1" to "my-game-auto-3".
            var slots = Enumerable.Range(1, Math.Max(1, autosaveSlots)).Select(i => SanitizeSlot(stem + "-auto-" + i)).ToList();
            // Example: if all three exist, written at 10:00, 09:00 and 11:00, "-auto-2" is chosen;
            // equal times fall back to name order.
            return slots.FirstOrDefault(s => !File.Exists(PathFor(s)))
                ?? slots.OrderBy(s => File.GetLastWriteTimeUtc(PathFor(s))).ThenBy(s => s, StringComparer.Ordinal).First();
        }
    }
}
