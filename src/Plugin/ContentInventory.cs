namespace TabsBannerlord.Plugin;

using System;
using System.IO;
using System.Linq;
using System.Text;
using DM;
using BepInEx;
using Landfall.TABS;
using TabsBannerlord.Core.Serialization;

/// <summary>
/// One-shot survey of the installed TABS catalogue against our content data.
/// Writes what does exist and which of our unit ids and battle maps are
/// missing to BepInEx/config/TabsBannerlord/content-inventory.json.
/// </summary>
internal static class ContentInventory
{
    /// <summary>
    /// Rebuilds the whole report on every call and overwrites content-inventory.json; nothing from
    /// an earlier export is kept.
    /// </summary>
    public static void Export(BannerlordPlugin plugin)
    {
        var content = ContentDatabase.Instance().LandfallContentDatabase;
        var root = new JsonObject();
        root["gameVersion"] = TabsAdapter.GameVersion;
        root["exportedUtc"] = DateTime.UtcNow.ToString("o");

        var factions = new JsonArray();
        // Maps each cleaned unit id to the cleaned name of the first faction that lists it. The
        // ordinal comparer makes ids case-sensitive.
        var all = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        // Custom and mod factions are left out, so units that only they contain never get a
        // faction here.
        foreach (var f in content.GetFactions().Where(f => f != null && !f.IsCustom && !f.IsModFaction))
        {
            var o = new JsonObject();
            o["name"] = f.Entity == null ? f.name : f.Entity.Name;
            // Factions without an Entity get an empty id rather than being skipped.
            o["id"] = f.Entity == null ? "" : TabsAdapter.Id(f.Entity);
            o["displayed"] = f.m_displayFaction;
            o["secret"] = f.IsSecret;
            var units = new JsonArray();
            foreach (var u in (f.Units ?? new UnitBlueprint[0]).Where(u => u != null && u.Entity != null))
            {
                var uo = new JsonObject();
                string cleanId = TabsAdapter.Id(u.Entity);
                uo["id"] = cleanId;
                uo["name"] = u.Entity.Name;
                uo["cost"] = (long)u.GetUnitCost(true);
                units.Add(uo);
                // First faction wins: a unit shared by several factions is checked only against
                // the first one listed.
                if (!all.ContainsKey(cleanId))
                {
                    // Clean turns a name like "FACTION_A_B" into "A B".
                    all[cleanId] = Clean(o.GetString("name"));
                }
            }
            o["units"] = units;
            factions.Add(o);
        }
        root["factions"] = factions;

        var maps = new JsonArray();
        foreach (var map in TabsAdapter.Maps())
        {
            maps.Add(map.MapName + " | " + map.name);
        }
        root["maps"] = maps;

        // Check our campaign data against the installed TABS build: do our unit
        // ids exist, and does each sit under the faction we claim?
        var unitChecks = new JsonArray();
        int missing = 0, mismatched = 0;
        // Without campaign content, campaignUnitChecks is written as an empty array and
        // battleMapChecks is left out.
        if (plugin.Content != null)
        {
            foreach (var u in plugin.Content.Units)
            {
                string line;
                // Whether a unit is missing depends only on the blueprint lookup, not on the
                // faction map built above.
                if (TabsAdapter.Blueprint(u.TabsUnitId) == null)
                {
                    line = "MISSING " + u.Id + ": TABS id " + u.TabsUnitId + " not found";
                    missing++;
                }
                else if (all.TryGetValue(u.TabsUnitId, out string faction)
                         && !string.IsNullOrEmpty(u.TabsFaction)
                         && !string.IsNullOrEmpty(faction)
                         && faction.IndexOf(u.TabsFaction, System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    line = "FACTION " + u.Id + ": content says " + u.TabsFaction + ", game says " + faction;
                    mismatched++;
                }
                else
                {
                    line = "OK " + u.Id + " (" + (faction ?? "no faction") + ")";
                }
                unitChecks.Add(line);
            }

            var battles = new JsonArray();
            foreach (var bm in plugin.Content.BattleMaps)
            {
                battles.Add((TabsAdapter.FindMap(bm.TabsMapMatch) != null ? "OK " : "MISSING ") + bm.Id);
            }
            root["battleMapChecks"] = battles;
        }
        root["campaignUnitChecks"] = unitChecks;

        string dir = Path.Combine(Paths.ConfigPath, "TabsBannerlord");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "content-inventory.json"), root.ToJson(true));
        plugin.Log.LogInfo("Content inventory exported: " + factions.Count + " factions, game " + TabsAdapter.GameVersion + "; campaign units missing=" + missing + ", faction mismatches=" + mismatched + ".");
        if (missing > 0)
        {
            // Only missing units raise a notice; faction mismatches go to the log alone.
            plugin.Notice = missing + " campaign units are missing from this TABS build; see content-inventory.json.";
        }
    }

    private static string Clean(string factionName)
    {
        // Null becomes an empty string, so the faction check at the mismatch test treats it as
        // unknown.
        return (factionName ?? "").Replace("FACTION_", "").Replace("_", " ");
    }
}
