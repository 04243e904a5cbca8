/*
 * The ground of an open-field battle, drawn from where the encounter happens: its land, relief, woods
 * and features, the same every time for the same encounter.
 */
using System;
using TabsBannerlord.Core.Campaign;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>What an open battlefield looks like. Ground: grass, snow, sand, swamp, ash; Flavor: "", autumn,
    /// golden, sakura, volcanic. Relief, Trees and Rocks run 0..1; HillSide and CoastSide are -1 (left) or 1 (right).</summary>
    public sealed class FieldSite
    {
        public int Seed, HillSide = 1, CoastSide = 1;
        public string Ground = "grass", Flavor = "", Name = "Open field";
        public double Relief, Trees, Rocks;
        public bool River, Bridge, Ford, Road, Coast, Village, Camp, Ruins, Hill, StoneBuildings;
        public FieldSite Copy() => (FieldSite)MemberwiseClone();
    }

    public static class FieldBattlefield
    {
        public static bool Supports(EncounterKind kind) =>
            kind == EncounterKind.Engagement || kind == EncounterKind.BanditAmbush || kind == EncounterKind.FieldBattle;

        /// <summary>The site for an encounter: the campaign's override when it has one, else drawn from the
        /// encounter's biome with a seed of its id.</summary>
        public static FieldSite Plan(Campaign.Campaign campaign, Encounter encounter)
        {
            if (campaign?.FieldSiteOverride != null) return campaign.FieldSiteOverride;
            int seed = StableSeed(encounter?.Id ?? "");
            var random = new Random(seed);
            string biome = (encounter?.Biome ?? "").ToLowerInvariant();
            var site = new FieldSite { Seed = seed, HillSide = random.Next(2) == 0 ? -1 : 1, CoastSide = random.Next(2) == 0 ? -1 : 1 };
            site.Ground = biome == "snow" || biome == "mountains" ? "snow" : biome == "desert" || biome == "beach" ? "sand" : biome == "swamp" ? "swamp" : "grass";
            site.Relief = biome == "hills" || biome == "mountains" ? 0.5 + random.NextDouble() * 0.4 : random.NextDouble() * 0.35;
            site.Trees = biome == "forest" ? 0.6 + random.NextDouble() * 0.3 : site.Ground == "sand" ? random.NextDouble() * 0.05 : random.NextDouble() * 0.3;
            site.Rocks = random.NextDouble() * (site.Relief + 0.2);
            site.River = biome == "river" || biome == "ford" || biome == "bridge" || random.NextDouble() < 0.15;
            site.Ford = site.River && (biome == "ford" || random.NextDouble() < 0.4);
            site.Bridge = site.River && !site.Ford && (biome == "bridge" || random.NextDouble() < 0.5);
            site.Road = biome == "road" || site.Bridge || random.NextDouble() < 0.3;
            site.Coast = biome == "beach" || biome == "water";
            site.Hill = site.Relief > 0.4 || random.NextDouble() < 0.25;
            site.Village = random.NextDouble() < 0.15;
            site.Camp = !site.Village && random.NextDouble() < 0.15;
            site.Ruins = random.NextDouble() < 0.1;
            site.StoneBuildings = site.Village && random.NextDouble() < 0.4;
            if (site.Ground == "grass") site.Flavor = random.NextDouble() < 0.2 ? "autumn" : random.NextDouble() < 0.1 ? "golden" : "";
            site.Name = (site.Ground == "snow" ? "Snowfield" : site.Ground == "sand" ? "Dunes" : site.Ground == "swamp" ? "Marsh"
                : site.Trees > 0.55 ? "Forest clearing" : site.Hill ? "Hillside" : "Open field")
                + (site.River ? (site.Bridge ? " by a bridge" : site.Ford ? " at a ford" : " by a river") : site.Village ? " by a village" : "");
            return site;
        }

        static int StableSeed(string text)
        {
            unchecked
            {
                int h = 17;
                foreach (char ch in text) h = h * 31 + ch;
                return h & 0x7fffffff;
            }
        }
    }
}
