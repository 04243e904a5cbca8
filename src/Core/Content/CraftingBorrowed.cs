/*
 * Borrowed for crafting from other areas, in their plainest form: the trade goods (Economy) and
 * the hero perks with their effects (Heroes). Only the smithing and riding perks are listed here,
 * in pairs: a hero holds one perk of a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public enum GoodCategory { Food, Raw, Goods, Luxury }
    public sealed class TradeGoodDef { public string Id = "", Name = ""; public GoodCategory Category; public double Weight = 1; public long BasePrice; }

    public static class TradeGoods
    {
        public static readonly IReadOnlyList<TradeGoodDef> All = new[]
        {
            Good("good.grain", "Grain", GoodCategory.Food, 1, 12), Good("good.wool", "Wool", GoodCategory.Raw, 1, 30), Good("good.hides", "Hides", GoodCategory.Raw, 1.5, 35),
            Good("good.timber", "Timber", GoodCategory.Raw, 2, 25), Good("good.ore", "Iron ore", GoodCategory.Raw, 2, 40), Good("good.fur", "Fur", GoodCategory.Raw, 1, 90),
            Good("good.cloth", "Cloth", GoodCategory.Goods, 1, 70), Good("good.leather", "Leather", GoodCategory.Goods, 1, 80), Good("good.tools", "Tools", GoodCategory.Goods, 2, 110),
            Good("good.horses", "Horses", GoodCategory.Goods, 0, 250), Good("good.silver", "Silver", GoodCategory.Luxury, 1, 300), Good("good.jewelry", "Jewelry", GoodCategory.Luxury, 0.5, 500),
        };
        static TradeGoodDef Good(string id, string name, GoodCategory c, double weight, long price) => new TradeGoodDef { Id = id, Name = name, Category = c, Weight = weight, BasePrice = price };
        public static TradeGoodDef Get(string id) => All.FirstOrDefault(g => g.Id == id);
    }

    public enum PerkEffect
    {
        None, AutoResolve, BattleRenown, BuildSpeed, CaravanTrade, Cargo, CrimeDecay, DefenderSiegeBuild, EscapeChance, FoodUse, FootSpeed, GarrisonWages, GarrisonXp,
        Healing, HeroDamage, HeroDamageTaken, HeroHealth, Influence, Learning, Loyalty, Militia, Morale, PartySize, PartySpeed, Persuasion, PrisonerLimit, Prosperity,
        RaidLoot, RaidSpeed, Ransom, RecruitCost, RelationBonus, Security, SiegeBuild, Sight, SmithRecovery, SmithStamina, SneakChance, Tax, TerrainSpeed, TradePrices,
        TroopBattleXp, TroopDailyXp, TroopDamage, TroopHealth, UpgradeCost, Wages, WoundSurvival
    }

    public sealed class HeroPerkDef
    {
        public string Id = "", Name = "", Description = "", Skill = "", Group = "";
        public int RequiredSkill;
        /// <summary>A personal effect and its size (0.1 is +10%); None for perks the rules check by id.</summary>
        public PerkEffect Effect;
        public double Value;
    }

    public static class HeroPerks
    {
        public static readonly IReadOnlyList<HeroPerkDef> All = Pairs("smithing",
                "charcoal|Charcoal Burner|3 charcoal per batch", "iron|Iron Maker|3 crude iron per ore",
                "curious_smelter|Curious Smelter|2× smelting research", "steel|Steel Maker|Refine steel",
                "curious_smith|Curious Smith|2× forging research", "steel2|Fine Steel Maker|Refine fine steel",
                "experienced|Experienced Smith|+5% forging score", "steel3|Thamaskene Maker|Refine Thamaskene",
                "practical_refiner|Practical Refiner|½ refining stamina", "practical_smelter|Practical Smelter|½ smelting stamina",
                "artisan|Artisan|65% sale value", "practical_smith|Practical Smith|½ forging stamina",
                "master|Master Smith|Wider blows", "edge|Keen Edge|+2% swing damage",
                "tip|Fine Tip|+2% thrust damage", "legendary|Legendary Smith|Legendary sooner")
            .Concat(Pairs("riding",
                "nimble_rider|Nimble Rider|+5% horse speed", "steady_seat|Steady Seat|-15 difficulty",
                "horse_whisperer|Horse Whisperer|1.5× bonding", "groom|Groom|+30% recovery",
                "trail_rider|Trail Rider|+3% party speed", "packmaster|Packmaster|+20% pack capacity",
                "cavalier|Cavalier|+10% horse health", "lancer|Lancer|+15% charge",
                "horse_trader|Horse Trader|-10% buy, 70% sell", "breeder|Breeder|+4% foal quality",
                "rough_rider|Rough Rider|2× battle Riding XP", "forager|Forager|-30% horse feed",
                "trainer|Trainer|1.5× horse training", "remount|Remount|1.5× remount speed",
                "war_rider|War Rider|+10% horse speed", "endurance|Endurance|No fatigue",
                "stud_master|Stud Master|+4 stud places", "veterinarian|Veterinarian|2× healing",
                "centaur|Centaur|+10% rider health", "born_in_the_saddle|Born in the Saddle|Ride any horse")).ToList();

        /// <summary>Perks two by two, each pair 25 skill above the last.</summary>
        static IEnumerable<HeroPerkDef> Pairs(string skill, params string[] rows)
        {
            string prefix = skill == "smithing" ? "smith" : skill;
            for (int i = 0; i < rows.Length; i++)
            {
                var f = rows[i].Split('|');
                yield return new HeroPerkDef { Id = "perk." + prefix + "." + f[0], Name = f[1], Description = f[2], Skill = skill, RequiredSkill = 25 * (i / 2 + 1), Group = skill + "." + (i / 2 + 1) };
            }
        }
        public static HeroPerkDef Get(string id) => All.FirstOrDefault(p => p.Id == id);
        /// <summary>A skill's perk pairs, lowest first.</summary>
        public static IEnumerable<List<HeroPerkDef>> Tiers(string skill) => All.Where(p => p.Skill == skill).GroupBy(p => p.Group).Select(g => g.ToList());
    }
}
