/*
 * The map's content: a world's terrain grid (rows of symbols, each symbol a terrain type), its
 * named regions, and the custom factions a player brings in from the faction creator or a mod,
 * turned into a culture with its units.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public enum TerrainType { Plains, Forest, Hills, Mountains, Water, River, Ford, Road, Bridge, Swamp, Snow, Desert, Beach }

    public sealed class TerrainDef { public string Symbol = ""; public TerrainType Type; }
    public sealed class WorldRegionDef { public string Name = ""; public double X, Y; }

    public sealed partial class WorldDef
    {
        /// <summary>Terrain rows from the top (y = 0) down; a cell is CellSize map units wide.</summary>
        public List<string> Rows = new List<string>();
        public double CellSize = 1;
        public List<TerrainDef> Terrain = new List<TerrainDef>();
        public List<WorldRegionDef> Regions = new List<WorldRegionDef>();
    }

    public sealed class CustomFactionUnitDef { public string Name = "", TabsUnitId = ""; public TroopRole Role; public int Tier = 1; public bool Mounted; }

    /// <summary>A faction from the game's faction creator or a mod, offered as a culture.</summary>
    public sealed class CustomFactionDef
    {
        public string Name = "", Color = "", Source = "";
        public List<CustomFactionUnitDef> Units = new List<CustomFactionUnitDef>();
    }

    /// <summary>Turns custom factions into cultures, units and realms.</summary>
    public static class CustomFactions
    {
        /// <summary>"culture.custom." and the name's letters and digits, lower case.</summary>
        public static string CultureId(CustomFactionDef f)
        {
            string slug = new string((f?.Name ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return "culture.custom." + (slug.Length == 0 ? "unnamed" : slug);
        }

        /// <summary>Why the faction cannot become a culture, or "".</summary>
        public static string Reason(CustomFactionDef f)
        {
            if (f == null || string.IsNullOrWhiteSpace(f.Name)) return "A custom faction needs a name.";
            if (f.Units == null || f.Units.Count(u => u != null && !string.IsNullOrEmpty(u.TabsUnitId)) < 2) return f.Name + " needs at least two units.";
            return "";
        }

        /// <summary>The culture and its units: the weakest unit is the basic troop, the strongest the hero.</summary>
        public static void Build(CustomFactionDef f, out CultureDef culture, out List<UnitDef> units)
        {
            string id = CultureId(f);
            units = f.Units.Where(u => u != null && !string.IsNullOrEmpty(u.TabsUnitId)).Select((u, i) => new UnitDef
            {
                Id = id.Replace("culture.", "unit.") + "." + i, Name = string.IsNullOrWhiteSpace(u.Name) ? f.Name + " " + (i + 1) : u.Name, Culture = id,
                TabsUnitId = u.TabsUnitId, Role = u.Role, Tier = Math.Max(1, Math.Min(6, u.Tier)), Mounted = u.Mounted, RecruitCost = 20 * Math.Max(1, u.Tier), DailyWage = Math.Max(1, u.Tier),
            }).ToList();
            var byTier = units.OrderBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
            culture = new CultureDef { Id = id, Name = f.Name.Trim(), Color = string.IsNullOrEmpty(f.Color) ? "#888888" : f.Color, BasicTroop = byTier[0].Id, HeroUnit = byTier[byTier.Count - 1].Id };
            foreach (var u in byTier.Take(Math.Max(1, byTier.Count - 1)))
            {
                culture.TownRecruits.Add(new UnitWeight { Unit = u.Id, Weight = 1.0 / u.Tier });
                if (u.Tier <= 2) culture.VillageRecruits.Add(new UnitWeight { Unit = u.Id, Weight = 1.0 / u.Tier });
            }
            if (culture.VillageRecruits.Count == 0) culture.VillageRecruits.Add(new UnitWeight { Unit = culture.BasicTroop });
        }

        public static RealmSpec Realm(CustomFactionDef f)
        {
            string name = f.Name.Trim();
            return new RealmSpec { Culture = CultureId(f), Name = "Realm of " + name, Capital = name + " Hold", MarketTown = name + " Market", Biome = "plains" };
        }

        /// <summary>
        /// Adds the cultures and units to the content; registering the same ones again replaces
        /// them in place. Unless replace is set, a pack culture or unit of the same id is kept.
        /// </summary>
        public static void Register(ContentDatabase content, CustomContent custom, bool replace)
        {
            if (content == null || custom == null) return;
            foreach (var u in custom.Units) if (replace || !content.Units.Contains(u.Id) || content.Units.Get(u.Id).Culture.StartsWith("culture.custom.", StringComparison.Ordinal)) content.Units.Add(u);
            foreach (var c in custom.Cultures) if (replace || !content.Cultures.Contains(c.Id) || c.Id.StartsWith("culture.custom.", StringComparison.Ordinal)) content.Cultures.Add(c);
        }
    }
}
