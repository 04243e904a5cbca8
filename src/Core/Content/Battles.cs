/*
 * The battle rules a commit reads (loot, renown and experience per enemy tier downed) and the
 * perk effects it asks a party for.
 */
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public sealed partial class CampaignRules
    {
        /// <summary>Whether a downed hero can die; the campaign's own setting may allow it too.</summary>
        public bool HeroesCanDie;
        public double LootPerEnemyTier = 10, RenownPerEnemyTier = 0.5, XpPerEnemyTier = 10;
        /// <summary>A reserve that never reached the field takes this share of a fighter's experience.</summary>
        public double ReserveXpFactor = 0.5;
    }

    public enum PerkEffect
    {
        None, HeroHealth, HeroDamage, HeroDamageTaken, TroopDamage, TroopHealth, Healing, WoundSurvival, Learning,
        GarrisonWages, RaidLoot, Ransom, RecruitCost, Tax, TradePrices, UpgradeCost, Wages, Persuasion, RelationBonus,
        CrimeDecay, EscapeChance, SneakChance, SmithRecovery, SmithStamina, FootSpeed, PartySpeed, RaidSpeed, TerrainSpeed,
        Sight, FoodUse, PartySize, PrisonerLimit, Cargo, Morale, GarrisonXp, TroopBattleXp, TroopDailyXp, BattleRenown,
        Influence, AutoResolve, DefenderSiegeBuild, SiegeBuild, BuildSpeed, Loyalty, Militia, Prosperity, Security, CaravanTrade
    }

    /// <summary>One effect a perk gives, for one skill when Skill is set.</summary>
    public sealed class PerkMod { public PerkEffect Effect; public double Value; public string Skill = ""; }

    public sealed class HeroPerkDef
    {
        public string Id = "", Name = "", Description = "", Group = "", Skill = "";
        public int RequiredSkill;
        public List<PerkMod> Mods = new List<PerkMod>();
    }

    /// <summary>The perks heroes can choose; the hero-progression rules add the catalogue's entries.</summary>
    public static partial class HeroPerks
    {
        public static readonly List<HeroPerkDef> All = new List<HeroPerkDef>();
        public static HeroPerkDef Get(string id) { return All.FirstOrDefault(p => p.Id == id); }
    }
}
