/*
 * Saved crafting: the smithy's record (stamina, learned parts, research, forged weapons and town
 * orders), the herd with its stud farms and the lords' mounts, the clothing catalogue, and what
 * heroes carry: the four equipment slots over the archetype's own kit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.State
{
    public enum HorseSex { Stallion, Mare, Gelding }
    /// <summary>Sound and None are one state, as are Lame and Lamed.</summary>
    public enum HorseInjury { Sound, Bruised, Lame, Grave, None = Sound, Lamed = Lame }
    /// <summary>With a party (PlaceId the party), at a stud farm (the farm's id) or for sale in a town's market (the town id). Herd is a party's herd.</summary>
    public enum HorsePlace { Party, Stud, Market, Herd = Party }
    public enum OwnedItemKind { Kit, Shield, Outfit, Ammo, CraftedWeapon, Clothing, Material, WeaponKit = Kit }

    public sealed class SmithingState
    {
        /// <summary>Tired heroes only: a hero with no entry is at full stamina.</summary>
        public SortedDictionary<string, double> Stamina = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public SortedSet<string> UnlockedParts = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>Research points by Smithing.ClassKey.</summary>
        public SortedDictionary<string, int> Research = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, CraftedWeaponState> Weapons = new SortedDictionary<string, CraftedWeaponState>(StringComparer.Ordinal);
        public List<CraftingOrderState> Orders = new List<CraftingOrderState>();
        public bool PartsInitialized, OrdersInitialized;
        public long LastOrderDay = -1;
        public int NextOrderNumber = 1, NextWeaponNumber = 1;
    }

    public sealed partial class CraftedWeaponState
    {
        public WeaponQuality Quality = WeaponQuality.Common;
        public WeaponStats Stats = new WeaponStats();
        public long Value;
        public int Tier = 1, Difficulty;
        public double TierScore;
        public string CrafterHeroId = "";
        public long CraftedMinute;
        /// <summary>Forged weight, which is what it weighs in the bag.</summary>
        public double Weight => Stats?.Weight ?? 0;
    }

    /// <summary>A weapon a town's notable or a visiting lord asks for: a design to match or beat.</summary>
    public sealed class CraftingOrderState
    {
        public string Id = "", SettlementId = "", IssuerKind = "", IssuerId = "", IssuerName = "";
        public int Slot;
        public WeaponClass Class;
        public List<string> DesignParts = new List<string>();
        public long PostedDay, BaseReward;
        /// <summary>The design is still one a smith could forge.</summary>
        public bool Valid => Smithing.DesignReason(Class, DesignParts) == "";
        /// <summary>The stats the ordered design gives: what the delivery is measured against.</summary>
        public WeaponStats Required => Valid ? Smithing.Stats(Class, DesignParts) : new WeaponStats();
        public int Difficulty => Smithing.Difficulty(DesignParts);
        public long OrderValue => Valid ? Smithing.Value(Class, Smithing.TierScore(Class, Required, DesignParts), WeaponQuality.Common) : 0;
    }

    public sealed partial class HorseState
    {
        public HorseSex Sex;
        public int Coat, Temperament = 50, InjuryDays, Battles;
        public long BornDay, AcquiredDay;
        public double Speed, Manoeuvre, Charge, HitPoints, Stamina, Experience;
        /// <summary>Condition 1 is fresh; fatigue 0 is rested.</summary>
        public double Condition = 1, Fatigue;
        public HorseInjury Injury;
        public string Origin = "", PlaceId = "", CrossBreedId = "";
        /// <summary>A foal's parents, "" for a horse of unknown breeding.</summary>
        public string DamName = "", SireName = "";
        public HorsePlace Place;
        /// <summary>Bond with each rider, 0..100.</summary>
        public SortedDictionary<string, double> Bond = new SortedDictionary<string, double>(StringComparer.Ordinal);
        /// <summary>A mare in foal since PregnantSinceDay (-1 when not): the sire's name, breed and five stats.</summary>
        public long PregnantSinceDay = -1;
        public string FoalSireName = "", FoalSireBreedId = "";
        public List<double> FoalSireTraits = new List<double>();
    }

    /// <summary>A stud farm the clan owns beside a town: it keeps horses and breeds them.</summary>
    public sealed class StudFarmState { public string Id = "", SettlementId = ""; public long BoughtDay; public long Price; }

    public sealed class HorsesState
    {
        public SortedDictionary<string, HorseState> Horses = new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
        public List<StudFarmState> StudFarms = new List<StudFarmState>();
        /// <summary>The market period each town's horses were last drawn for.</summary>
        public SortedDictionary<string, long> MarketPeriods = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public SortedDictionary<string, double> TravelRidingToday = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public bool RidingInitialized;
        public SortedDictionary<string, HorseState> LordHorses = new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
        public SortedDictionary<string, long> LordRemountDay = new SortedDictionary<string, long>(StringComparer.Ordinal);
        public long LordHorsesDay = -1;
        public int NextHorseNumber = 1;
    }

    /// <summary>A horse's stats as a battle or the stable reads them.</summary>
    public sealed class HorseStats { public double Speed, Manoeuvre, Charge, HitPoints, Stamina; }

    /// <summary>What a rider takes into battle.</summary>

    public sealed class WardrobeState
    {
        public SortedDictionary<string, ClothingPieceDef> Pieces = new SortedDictionary<string, ClothingPieceDef>(StringComparer.Ordinal);
        public SortedDictionary<string, List<string>> UnitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    }

    public sealed partial class HeroEquipmentState
    {
        /// <summary>Item ids in the slots; "" leaves the archetype's own. A one-handed weapon may sit in the shield slot as a second weapon.</summary>
        public string OutfitId = "", ShieldId = "", AmmoId = "";
        public string ItemId(EquipmentSlot slot)
        {
            switch (slot)
            {
                case EquipmentSlot.Weapon: return WeaponId ?? "";
                case EquipmentSlot.Shield: return ShieldId ?? "";
                case EquipmentSlot.Outfit: return OutfitId ?? "";
                default: return AmmoId ?? "";
            }
        }
        public void SetItem(EquipmentSlot slot, string id)
        {
            id = id ?? "";
            switch (slot)
            {
                case EquipmentSlot.Weapon: WeaponId = id; break;
                case EquipmentSlot.Shield: ShieldId = id; break;
                case EquipmentSlot.Outfit: OutfitId = id; break;
                default: AmmoId = id; break;
            }
        }
        /// <summary>The items equipped, in slot order.</summary>
        public IEnumerable<string> SlotItems() => new[] { WeaponId, ShieldId, OutfitId, AmmoId }.Where(id => !string.IsNullOrEmpty(id));
        /// <summary>Anything that changes the archetype's own look or kit.</summary>
        public bool HasOverrides => SlotItems().Any() || (Clothing?.Count ?? 0) > 0 || (Abilities?.Count ?? 0) > 0 || SizeChosen || Math.Abs(Size - 1) > 1e-9;
        public HeroEquipmentState Copy() => new HeroEquipmentState
        {
            WeaponId = WeaponId, ShieldId = ShieldId, OutfitId = OutfitId, AmmoId = AmmoId, Size = Size, SizeChosen = SizeChosen,
            Abilities = new List<string>(Abilities ?? new List<string>()),
            Clothing = new SortedDictionary<string, WornClothingState>((Clothing ?? new SortedDictionary<string, WornClothingState>()).ToDictionary(
                kv => kv.Key, kv => new WornClothingState { PieceId = kv.Value.PieceId, Bare = kv.Value.Bare, Colors = new List<int>(kv.Value.Colors ?? new List<int>()) }), StringComparer.Ordinal)
        };
    }

    public sealed partial class Hero
    {
        /// <summary>Goes on foot though a horse is assigned.</summary>
        public bool Dismounted;
    }

    public sealed partial class CampaignState
    {
        public SmithingState Smithing = new SmithingState();
        public HorsesState Horses = new HorsesState();
        public WardrobeState Wardrobe = new WardrobeState();
    }
}
