/*
 * What the content pack defines: units, cultures, worlds, scenarios with their starts, battle
 * maps and the campaign rules. Read from the pack's JSON files by the serializer, so member
 * names are the JSON keys.
 */
// A weighted unit is one type, named UnitWeight in content and WeightedUnit in the state.
global using UnitWeight = TabsBannerlord.Core.State.WeightedUnit;
using System.Collections.Generic;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Core.Content
{
    public enum SettlementType { Town, Castle, Village, Hideout }
    public enum TroopRole { Warrior, Ranged, Support, Cavalry, Monster }
    public enum StartKind { Independent, Commander }

    public sealed class PackInfo { public string Id = "", Name = "", Version = ""; }

    /// <summary>What a campaign was made with: the pack, its hash and the mods on top.</summary>
    public sealed class ContentManifest
    {
        public string PackId = "", Version = "", Hash = "";
        public List<string> Mods = new List<string>();
    }

    public sealed partial class UnitDef
    {
        public string Id = "", Name = "", Culture = "", TabsUnitId = "", TabsFaction = "";
        public TroopRole Role;
        public int Tier = 1, TabsCost, Slots = 1, RecruitCost, DailyWage;
        public double Workload = 1;
        public bool Mounted;
        public List<UpgradeDef> Upgrades = new List<UpgradeDef>();
        /// <summary>A line about the unit for the creator's and the outfitter's cards.</summary>
        public string Notes = "";
        /// <summary>The ratings by tier that the hero's equipment sheet and the auto-resolve's weight start from.</summary>
        public double Attack => 10 + 6 * Tier;
        public double Defense => 5 + 3 * Tier;
        public double Health => 1 + Tier;
    }

    /// <summary>An upgrade path: the unit it leads to, its experience and denar cost per troop, and the settlement type it needs, if any.</summary>
    public sealed class UpgradeDef { public string To = "", RequiresSettlement = ""; public int Xp, Gold; }

    public sealed class RosterEntryDef { public string Unit = ""; public int Count; }

    public sealed partial class CultureDef
    {
        public string Id = "", Name = "", Color = "", BasicTroop = "", HeroUnit = "", TabsFaction = "";
        public List<string> HeroNames = new List<string>();
        public List<UnitWeight> TownRecruits = new List<UnitWeight>(), VillageRecruits = new List<UnitWeight>();
    }

    public sealed class LocationDef
    {
        public string Id = "", Name = "", Culture = "", BoundTo = "", BanditClan = "", Product = "", Description = "";
        public SettlementType Type;
        public double X, Y, Prosperity;
        public int WallLevel, RecruitSlots;
    }

    public sealed partial class WorldDef
    {
        public string Id = "", Name = "";
        public int GenerationVersion;
        public double Width = 100, Height = 100;
        public List<LocationDef> Locations = new List<LocationDef>();
    }

    public sealed class KingdomStartDef { public string Id = "", Name = "", Culture = "", RulerClan = "", Color = "", Symbol = ""; }
    public sealed class LordDef { public string Name = "", Unit = ""; public int PartyTroops = 12; public List<RosterEntryDef> Troops = new List<RosterEntryDef>(); }
    public sealed class GarrisonDef { public string Settlement = ""; public List<RosterEntryDef> Troops = new List<RosterEntryDef>(); }
    public sealed class StanceDef { public string A = "", B = ""; public bool War; }

    public sealed class ClanStartDef
    {
        public string Id = "", Name = "", Kingdom = "", Culture = "", Color = "", Symbol = "";
        public long Gold;
        public double Renown;
        public bool IsBandit;
        public List<UnitWeight> BanditTroops = new List<UnitWeight>();
        public List<string> Settlements = new List<string>();
        public List<LordDef> Lords = new List<LordDef>();
    }

    public sealed class PlayerStartDef
    {
        public string Id = "", Name = "", Description = "", Culture = "", Kingdom = "", ClanName = "", HeroUnit = "", StartLocation = "";
        public StartKind Kind;
        public long Gold;
        public double Renown, Food;
        public List<RosterEntryDef> Troops = new List<RosterEntryDef>();
        public List<string> OwnedSettlements = new List<string>();
        public List<GarrisonDef> Garrisons = new List<GarrisonDef>();
    }

    public sealed partial class ScenarioDef
    {
        public string Id = "", Name = "", Description = "", World = "";
        public int VillagerPartiesPerVillage = 1;
        public List<PlayerStartDef> PlayerStarts = new List<PlayerStartDef>();
        public List<KingdomStartDef> Kingdoms = new List<KingdomStartDef>();
        public List<ClanStartDef> Clans = new List<ClanStartDef>();
        public List<GarrisonDef> Garrisons = new List<GarrisonDef>();
        public List<StanceDef> Stances = new List<StanceDef>();
    }

    public sealed class EntryZoneDef { public string Id = "", Side = ""; public double X, Z, FacingDegrees; }

    public sealed class BattleMapDef
    {
        public string Id = "", Name = "", Prefab = "", TabsMapMatch = "";
        public int ContentVersion;
        public bool GenericStandIn;
        public List<EntryZoneDef> EntryZones = new List<EntryZoneDef>();
    }

    /// <summary>A realm of a generated world.</summary>
    public sealed class RealmSpec { public string Culture = "", Name = "", Capital = "", MarketTown = "", Biome = ""; }

    /// <summary>Cultures and units a campaign made for itself, kept in its save.</summary>
    public sealed class CustomContent { public List<CultureDef> Cultures = new List<CultureDef>(); public List<UnitDef> Units = new List<UnitDef>(); }

    /// <summary>The numbers the campaign's rules run on.</summary>
    public sealed partial class CampaignRules
    {
        public int StepMinutes = 10;
        public double SettlementEnterRadius = 1.5, ContactRadius = 2, JoinBattleRadius = 4, FleeStrengthRatio = 1.5;
        public double DisengageHours = 6, SightingExpiryHours = 24;
        public double FoodPrice = 10, RansomPerTier = 50, BaseWoundSurvival = 0.75;
        public int LordMaxCaptivityDays = 30, BanditMaxCaptivityDays = 10, DungeonPrisonerLimit = 60;
        public int LordRecruitThreshold = 30;
        public double PrisonerRecruitmentBaseDays = 2, PrisonerRecruitmentMinMorale = 30, PrisonerRecruitmentMoraleCost = 2;
        public double ReinforcementIntervalSeconds = 8;
        public int ReinforcementWaveSize = 6;
    }

    /// <summary>The content that a mod adds: its id and its JSON files by name.</summary>
    public sealed class ModContent { public string Id = ""; public Dictionary<string, string> Files = new Dictionary<string, string>(); }

    public sealed class ModLoadResult { public string Id = ""; public bool Loaded; public string Error = ""; }
}
