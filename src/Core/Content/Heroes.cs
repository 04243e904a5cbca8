/*
 * The rules of heroes: skills and the attribute each one grows from, the perk trees (pairs of
 * perks per skill tier, one of each pair to choose), family rules (names, marriage gifts,
 * courtship odds, kin nouns) and the local notables' titles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    public sealed class SkillDef { public string Id = "", Name = "", Attribute = "", Description = ""; }
    public sealed class AttributeDef { public string Id = "", Name = ""; }

    public static class Skills
    {
        static SkillDef S(string id, string name, string attribute, string description) => new SkillDef { Id = id, Name = name, Attribute = attribute, Description = description };

        /// <summary>Every skill in SkillIds.All order, each growing from one of AttributeIds.All.</summary>
        public static readonly IReadOnlyList<SkillDef> All = new[]
        {
            S("one_handed", "One-handed", "strength", "Swords, axes and maces in one hand."),
            S("two_handed", "Two-handed", "strength", "Great swords, axes and hammers."),
            S("polearm", "Polearm", "strength", "Spears, pikes and lances."),
            S("bow", "Bow", "agility", "Shooting with bows."),
            S("crossbow", "Crossbow", "agility", "Shooting with crossbows."),
            S("throwing", "Throwing", "agility", "Javelins, knives and axes thrown."),
            S("riding", "Riding", "endurance", "Handling horses in battle and on the road."),
            S("athletics", "Athletics", "endurance", "Running, climbing and staying on your feet."),
            S("smithing", "Smithing", "endurance", "Smelting, refining and forging at the anvil."),
            S("scouting", "Scouting", "cunning", "Finding tracks and the way: the scout's skill."),
            S("tactics", "Tactics", "cunning", "Winning battles fought without you on the field."),
            S("roguery", "Roguery", "cunning", "The underworld, bribes and loot."),
            S("charm", "Charm", "presence", "Winning people over."),
            S("leadership", "Leadership", "presence", "Keeping a party loyal, large and in good spirits."),
            S("trade", "Trade", "presence", "Buying low and selling high."),
            S("stewardship", "Stewardship", "intellect", "Provisions and wages: the quartermaster's skill."),
            S("medicine", "Medicine", "intellect", "Healing the wounded: the surgeon's skill."),
            S("engineering", "Engineering", "intellect", "Siege works and building: the engineer's skill."),
            S("diplomacy", "Diplomacy", "intellect", "Treaties, ransoms and the council."),
        };

        public static readonly IReadOnlyList<AttributeDef> Attributes = new[]
        {
            new AttributeDef { Id = "strength", Name = "Strength" }, new AttributeDef { Id = "agility", Name = "Agility" },
            new AttributeDef { Id = "endurance", Name = "Endurance" }, new AttributeDef { Id = "cunning", Name = "Cunning" },
            new AttributeDef { Id = "presence", Name = "Presence" }, new AttributeDef { Id = "intellect", Name = "Intellect" },
        };

        /// <summary>Null for an unknown skill.</summary>
        public static SkillDef Get(string id) => All.FirstOrDefault(s => s.Id == id);
        public static AttributeDef Attribute(string id) => Attributes.FirstOrDefault(a => a.Id == id);
        /// <summary>"" for an unknown skill.</summary>
        public static string AttributeOf(string skill) => Get(skill)?.Attribute ?? "";
        /// <summary>The skill's name, or the id itself when unknown.</summary>
        public static string Name(string skill) => Get(skill)?.Name ?? skill ?? "";
        public static IEnumerable<SkillDef> Of(string attribute) => All.Where(s => s.Attribute == attribute);

        /// <summary>The skill a weapon class trains; shields go with one-handed, ammunition with its launcher.</summary>
        public static string WeaponSkill(WeaponClass c)
        {
            switch (c)
            {
                case WeaponClass.TwoHandedSword: case WeaponClass.TwoHandedAxe: case WeaponClass.TwoHandedMace: return "two_handed";
                case WeaponClass.Pike: case WeaponClass.TwoHandedPolearm: return "polearm";
                case WeaponClass.Javelin: case WeaponClass.ThrowingKnife: case WeaponClass.ThrowingAxe: return "throwing";
                case WeaponClass.Bow: case WeaponClass.Arrows: return "bow";
                case WeaponClass.Crossbow: case WeaponClass.Bolts: return "crossbow";
                default: return "one_handed";
            }
        }
    }

    /// <summary>Who a perk's bonus reaches: the hero, the party they serve, or their clan.</summary>
    public enum PerkScope { Personal, Party, Clan }

    public enum PerkEffect
    {
        AutoResolve, BattleRenown, BuildSpeed, CaravanTrade, Cargo, CrimeDecay, DefenderSiegeBuild, EscapeChance, FoodUse, FootSpeed,
        GarrisonWages, GarrisonXp, Healing, HeroDamage, HeroDamageTaken, HeroHealth, Influence, Learning, Loyalty, Militia, Morale,
        PartySize, PartySpeed, Persuasion, PrisonerLimit, Prosperity, RaidLoot, RaidSpeed, Ransom, RecruitCost, RelationBonus, Security,
        SiegeBuild, Sight, SmithRecovery, SmithStamina, SneakChance, Tax, TerrainSpeed, TradePrices, TroopBattleXp, TroopDailyXp,
        TroopDamage, TroopHealth, UpgradeCost, Wages, WoundSurvival
    }

    /// <summary>One bonus of a perk: a fraction (0.1 is +10%) or, for relations, points. Target narrows it to a skill or troop role.</summary>
    public sealed class PerkMod { public PerkScope Scope; public PerkEffect Effect; public string Target = ""; public double Value; }

    public sealed class HeroPerkDef
    {
        public string Id = "", Name = "", Description = "", Skill = "", Group = "";
        public int RequiredSkill;
        public List<PerkMod> Mods = new List<PerkMod>();
    }

    public static class PerkTrees
    {
        public static string ScopeShort(PerkScope scope) => scope == PerkScope.Party ? "Party" : scope == PerkScope.Clan ? "Clan" : "Personal";

        /// <summary>"+10% party speed", "+2 relation".</summary>
        public static string Short(PerkMod mod)
        {
            string what = mod.Effect.ToString();
            what = string.Concat(what.Select((ch, i) => i > 0 && char.IsUpper(ch) ? " " + char.ToLowerInvariant(ch) : ch.ToString()));
            if (mod.Target.Length > 0) what += " (" + (Skills.Get(mod.Target)?.Name ?? mod.Target) + ")";
            return mod.Effect == PerkEffect.RelationBonus
                ? (mod.Value >= 0 ? "+" : "") + mod.Value.ToString("0", CultureInfo.InvariantCulture) + " relation"
                : (mod.Value >= 0 ? "+" : "") + (mod.Value * 100).ToString("0", CultureInfo.InvariantCulture) + "% " + what.ToLowerInvariant();
        }
    }

    public static class HeroPerks
    {
        static PerkMod M(PerkScope scope, PerkEffect effect, double value, string target = "") => new PerkMod { Scope = scope, Effect = effect, Value = value, Target = target };

        // A pair: two perks of one skill at one requirement, of which a hero takes one.
        static IEnumerable<HeroPerkDef> Pair(string skill, string group, int required, string aId, string aName, string aText, PerkMod[] aMods, string bId, string bName, string bText, PerkMod[] bMods)
        {
            yield return new HeroPerkDef { Id = aId, Name = aName, Description = aText, Skill = skill, Group = group, RequiredSkill = required, Mods = (aMods ?? new PerkMod[0]).ToList() };
            yield return new HeroPerkDef { Id = bId, Name = bName, Description = bText, Skill = skill, Group = group, RequiredSkill = required, Mods = (bMods ?? new PerkMod[0]).ToList() };
        }

        // A generic pair of one mod each, ids "perk.<skill>.<key>".
        static IEnumerable<HeroPerkDef> Simple(string skill, int required, string aKey, string aName, PerkMod a, string bKey, string bName, PerkMod b) =>
            Pair(skill, skill + "." + required, required, "perk." + skill + "." + aKey, aName, PerkTrees.Short(a) + ".", new[] { a },
                "perk." + skill + "." + bKey, bName, PerkTrees.Short(b) + ".", new[] { b });

        // Perks whose effects the systems apply themselves, by id, in pairs of rising requirement.
        static IEnumerable<HeroPerkDef> Named(string skill, string prefix, int first, int step, params string[] pairs)
        {
            for (int i = 0; i + 3 < pairs.Length; i += 4)
            {
                int required = first + step * (i / 4);
                foreach (var p in Pair(skill, skill + "." + required, required, prefix + pairs[i], pairs[i + 1], pairs[i + 1] + ".", null, prefix + pairs[i + 2], pairs[i + 3], pairs[i + 3] + ".", null)) yield return p;
            }
        }

        const PerkScope Me = PerkScope.Personal, Party = PerkScope.Party, Clan = PerkScope.Clan;

        public static readonly IReadOnlyList<HeroPerkDef> All = new IEnumerable<HeroPerkDef>[]
        {
            Simple("one_handed", 50, "swordsman", "Swordsman", M(Me, PerkEffect.HeroDamage, 0.1, "one_handed"), "shield_wall", "Shield wall", M(Me, PerkEffect.HeroDamageTaken, 0.1)),
            Simple("two_handed", 50, "cleaver", "Cleaver", M(Me, PerkEffect.HeroDamage, 0.1, "two_handed"), "thick_hide", "Thick hide", M(Me, PerkEffect.HeroHealth, 0.1)),
            Simple("polearm", 50, "pikeman", "Pikeman", M(Me, PerkEffect.HeroDamage, 0.1, "polearm"), "drillmaster", "Drillmaster", M(Party, PerkEffect.TroopDamage, 0.05, "Warrior")),
            Simple("bow", 50, "deadeye", "Deadeye", M(Me, PerkEffect.HeroDamage, 0.1, "bow"), "bowyer", "Bowyer", M(Party, PerkEffect.TroopDamage, 0.05, "Ranged")),
            Simple("crossbow", 50, "marksman", "Marksman", M(Me, PerkEffect.HeroDamage, 0.1, "crossbow"), "pavise", "Pavise", M(Me, PerkEffect.HeroDamageTaken, 0.1)),
            Simple("throwing", 50, "quick_hands", "Quick hands", M(Me, PerkEffect.HeroDamage, 0.1, "throwing"), "skirmisher", "Skirmisher", M(Party, PerkEffect.TroopDamage, 0.05, "Ranged")),
            Named("riding", "perk.riding.", 25, 25,
                "nimble_rider", "Nimble rider", "steady_seat", "Steady seat",
                "horse_whisperer", "Horse whisperer", "groom", "Groom",
                "trail_rider", "Trail rider", "packmaster", "Packmaster",
                "cavalier", "Cavalier", "lancer", "Lancer",
                "horse_trader", "Horse trader", "breeder", "Breeder",
                "rough_rider", "Rough rider", "forager", "Forager",
                "trainer", "Trainer", "remount", "Remount",
                "war_rider", "War rider", "endurance", "Endurance",
                "stud_master", "Stud master", "veterinarian", "Veterinarian",
                "centaur", "Centaur", "born_in_the_saddle", "Born in the saddle"),
            Simple("athletics", 50, "runner", "Runner", M(Party, PerkEffect.FootSpeed, 0.05), "strong", "Strong", M(Me, PerkEffect.HeroHealth, 0.1)),
            Named("smithing", "perk.smith.", 25, 25,
                "charcoal", "Charcoal burner", "iron", "Iron maker",
                "curious_smelter", "Curious smelter", "steel", "Steel maker",
                "curious_smith", "Curious smith", "steel2", "Fine steel maker",
                "experienced", "Experienced smith", "steel3", "Thamaskene maker",
                "practical_refiner", "Practical refiner", "practical_smelter", "Practical smelter",
                "artisan", "Artisan", "practical_smith", "Practical smith",
                "master", "Master smith", "edge", "Keen edge",
                "tip", "Sharp tip", "legendary", "Legendary smith"),
            Named("scouting", "perk.scout.", 25, 25, "pathfinder", "Pathfinder", "keen_eye", "Keen eye").Select(p => Regroup(p, "scout")),
            Simple("scouting", 100, "tracker", "Tracker", M(Party, PerkEffect.Sight, 0.1), "forest_kin", "Forest kin", M(Party, PerkEffect.TerrainSpeed, 0.1)),
            Simple("tactics", 50, "strategist", "Strategist", M(Party, PerkEffect.AutoResolve, 0.1), "ambusher", "Ambusher", M(Party, PerkEffect.RaidSpeed, 0.1)),
            Simple("roguery", 50, "fence", "Fence", M(Party, PerkEffect.RaidLoot, 0.1), "slippery", "Slippery", M(Me, PerkEffect.EscapeChance, 0.1)),
            Simple("charm", 50, "warm_words", "Warm words", M(Me, PerkEffect.RelationBonus, 1), "silver_tongue", "Silver tongue", M(Me, PerkEffect.Persuasion, 0.1)),
            Simple("leadership", 50, "inspiring", "Inspiring", M(Party, PerkEffect.Morale, 0.1), "raise_the_banners", "Raise the banners", M(Party, PerkEffect.PartySize, 0.1)),
            Simple("leadership", 125, "mentor", "Mentor", M(Party, PerkEffect.TroopDailyXp, 0.1), "teacher", "Teacher", M(Me, PerkEffect.Learning, 0.1)),
            Simple("trade", 50, "haggler", "Haggler", M(Party, PerkEffect.TradePrices, 0.05), "caravan_master", "Caravan master", M(Clan, PerkEffect.CaravanTrade, 0.1)),
            Named("stewardship", "perk.quartermaster.", 25, 25, "frugal", "Frugal", "paymaster", "Paymaster").Select(p => Regroup(p, "quartermaster")),
            Simple("stewardship", 100, "packer", "Packer", M(Party, PerkEffect.Cargo, 0.1), "warden", "Warden", M(Party, PerkEffect.PrisonerLimit, 0.2)),
            Named("medicine", "perk.surgeon.", 25, 25, "field_medic", "Field medic", "survivor", "Survivor").Select(p => Regroup(p, "surgeon")),
            Simple("medicine", 100, "physician", "Physician", M(Party, PerkEffect.WoundSurvival, 0.03), "hale", "Hale", M(Me, PerkEffect.HeroHealth, 0.05)),
            Simple("engineering", 50, "sapper", "Sapper", M(Party, PerkEffect.SiegeBuild, 0.1), "fortifier", "Fortifier", M(Party, PerkEffect.DefenderSiegeBuild, 0.1)),
            Simple("diplomacy", 50, "envoy", "Envoy", M(Clan, PerkEffect.Influence, 0.1), "ransomer", "Ransomer", M(Party, PerkEffect.Ransom, 0.1)),
        }.SelectMany(x => x).ToList();

        static HeroPerkDef Regroup(HeroPerkDef perk, string group) { perk.Group = group; return perk; }

        public static HeroPerkDef Get(string id) => All.FirstOrDefault(p => p.Id == id);

        /// <summary>A skill's pairs, lowest requirement first.</summary>
        public static List<List<HeroPerkDef>> Tiers(string skill) =>
            All.Where(p => p.Skill == skill).GroupBy(p => p.Group).OrderBy(g => g.First().RequiredSkill).Select(g => g.ToList()).ToList();
    }

    /// <summary>Family rules: names, kin words, marriage gifts and courtship odds.</summary>
    public static class Families
    {
        /// <summary>Days in a year of the campaign calendar.</summary>
        public const int DaysPerYear = 84;
        /// <summary>Heroes come of age at 18.</summary>
        public const int GrownAge = 18;

        static readonly Dictionary<string, string[][]> NamesByCulture = new Dictionary<string, string[][]>(StringComparer.Ordinal)
        {
            ["culture.north"] = new[] { new[] { "Aldric", "Berengar", "Conrad", "Edric", "Godwin", "Harald", "Leofric", "Osric", "Wulfric", "Alaric", "Eadmund", "Sigurd" },
                new[] { "Rowena", "Edith", "Matilda", "Aelfgifu", "Hilda", "Gytha", "Sigrid", "Ingrid", "Eadgyth", "Wynn" } },
            ["culture.south"] = new[] { new[] { "Aurelio", "Casimir", "Darius", "Evander", "Lysander", "Marcellus", "Nikandros", "Teodor", "Cassian", "Orestes" },
                new[] { "Ilaria", "Sabina", "Livia", "Aurelia", "Calliope", "Helena", "Octavia", "Theodora", "Xanthe", "Lucilla" } },
        };
        static readonly string[][] CommonNames =
        {
            new[] { "Anselm", "Bran", "Corin", "Dunstan", "Emeric", "Florian", "Gideon", "Hugo", "Ivo", "Jory" },
            new[] { "Adela", "Brenna", "Cora", "Delia", "Elspeth", "Freya", "Greta", "Hedda", "Isolde", "Jocasta" },
        };

        /// <summary>A first name of the culture and sex, with the surname after it; avoids used names while others are left.</summary>
        public static string Name(string cultureId, HeroSex sex, string surname, RandomStream rng, ICollection<string> used)
        {
            string[][] lists;
            if (cultureId == null || !NamesByCulture.TryGetValue(cultureId, out lists)) lists = CommonNames;
            string[] pool = lists[sex == HeroSex.Female ? 1 : 0];
            string Full(string first) => string.IsNullOrEmpty(surname) ? first : first + " " + surname;
            var free = pool.Where(n => used == null || !used.Contains(Full(n))).ToList();
            var from = free.Count > 0 ? free : pool.ToList();
            return Full(from[rng.Range(0, from.Count)]);
        }

        /// <summary>A child's upbringing follows the life stages of character creation, each due at an age.</summary>
        public static readonly IReadOnlyList<(string StageId, int Age)> EducationAges = new[] { ("family", 2), ("childhood", 6), ("adolescence", 12), ("adulthood", 16) };

        /// <summary>The life stage a child is raised through; null when unknown.</summary>
        public static LifeStageDef EducationStage(string stageId) => CharacterCreation.LifeStages.FirstOrDefault(s => s.Id == stageId);

        /// <summary>True for a woman's name of the culture's list (or the common list for other cultures).</summary>
        public static bool IsFemaleName(string cultureId, string first)
        {
            string[][] lists;
            if (cultureId == null || !NamesByCulture.TryGetValue(cultureId, out lists)) lists = CommonNames;
            return lists[1].Contains(first);
        }

        /// <summary>The word for a man, a woman, or either.</summary>
        public static string Noun(HeroSex sex, string male, string female, string either) => sex == HeroSex.Male ? male : sex == HeroSex.Female ? female : either;

        /// <summary>The gift a suitor's clan pays the other clan: 1,000 denars and 1,000 more for each clan tier.</summary>
        public static long MarriageGift(int clanTier) => 1000 + 1000L * Math.Max(0, clanTier);

        /// <summary>The chance one courting conversation goes well: 40%, +1% per 5 charm, +1% per 2 relation, held to 10..90%.</summary>
        public static double CourtshipChance(int charm, int relation) => Math.Max(0.1, Math.Min(0.9, 0.4 + charm / 500.0 + relation / 200.0));
    }

    /// <summary>Family names of wanderers and new houses, by culture.</summary>
    public static class Wanderers
    {
        static readonly Dictionary<string, string[]> Surnames = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["culture.north"] = new[] { "Ashdown", "Blackmere", "Cole", "Dunmore", "Eastwick", "Fenwick", "Holt", "Marsh", "Redfern", "Thorne" },
            ["culture.south"] = new[] { "Aurantis", "Castellan", "Delmaro", "Ferrante", "Lucanis", "Marcanti", "Orsini", "Pelago", "Soriano", "Valeri" },
        };
        static readonly string[] Common = { "Brook", "Carver", "Drake", "Fletcher", "Hale", "Mason", "Rook", "Stone", "Tanner", "Weaver" };

        /// <summary>A surname of the culture (or a common one), picked by the hash.</summary>
        public static string Surname(string cultureId, ulong hash)
        {
            string[] list;
            if (cultureId == null || !Surnames.TryGetValue(cultureId, out list)) list = Common;
            return list[(int)(hash % (ulong)list.Length)];
        }
    }

    /// <summary>What a settlement's notable is called; a settlement without its own entry goes by its type.</summary>
    public sealed class NotableTemplate { public string Occupation; }

    public static class Notables
    {
        static readonly string[] Given = { "Odo", "Berta", "Garrick", "Maud", "Tobin", "Ysolde", "Walt", "Agnes", "Piers", "Elva", "Hamo", "Nell" };

        /// <summary>Settlements have no titles of their own in this pack, so null; the type's title is used.</summary>
        public static NotableTemplate Get(string settlementId) => null;

        /// <summary>A stable given name per settlement and generation, "of" the settlement.</summary>
        public static string NameFor(string settlementId, string settlementName, int generation)
        {
            ulong h = Common.StableHash.Fnv1a64((settlementId ?? "") + "|" + generation.ToString(CultureInfo.InvariantCulture));
            return Given[(int)(h % (ulong)Given.Length)] + " of " + settlementName;
        }
    }

    /*
     * Borrowed: the equipment catalogue of the crafting area, in its plainest form, until that
     * area lands (listed in the area's report for the lead to dedupe).
     */
}
