/*
 * What heroes wear and carry: clothing pieces and the wardrobe's rules, the outfitter's catalogue
 * of kit items taken from the pack's troops, and the lookup that tells any owned item id apart
 * (a kit, a forged weapon, a clothing piece or smithy stock) with its price and weight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>Clothing slots; the values run from 0 without gaps and follow the host rig's gear order.</summary>
    public enum ClothingSlot { Head, Face, Neck, Torso, Shoulders, Arms, Hands, Waist, Legs, Feet }

    public sealed class ClothingPieceDef
    {
        public string Id = "", Name = "";
        public ClothingSlot Slot;
        public int Tier = 1, ColorChannels;
        /// <summary>Half a kilo and a quarter more a tier.</summary>
        public double Weight => 0.25 + 0.25 * Tier;
        /// <summary>What an outfitter asks: 30 denars a tier squared.</summary>
        public long Price => 30L * Tier * Tier;
    }

    /// <summary>A wardrobe handshake from the game: its clothing pieces and what each unit wears.</summary>
    public sealed class WardrobeCatalogue
    {
        public sealed class Piece { public string Id = "", Name = ""; public ClothingSlot Slot; public int WearerCost, ColorChannels; }
        public IReadOnlyList<Piece> Pieces = new Piece[0];
        public SortedDictionary<string, List<string>> UnitPieces = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
    }

    public static class Wardrobe
    {
        public const string PiecePrefix = "clothing.";
        public const double MinSize = 0.8, MaxSize = 1.25;
        public static readonly ClothingSlot[] Slots = (ClothingSlot[])Enum.GetValues(typeof(ClothingSlot));
        public static bool IsPieceId(string id) => id != null && id.Length > PiecePrefix.Length && id.StartsWith(PiecePrefix, StringComparison.Ordinal);
        /// <summary>The game's own id of a piece.</summary>
        public static string NativeId(string id) => IsPieceId(id) ? id.Substring(PiecePrefix.Length) : id ?? "";
        public static string SlotName(ClothingSlot slot) => slot.ToString();
        public static string FallbackName(ClothingSlot slot, string nativeId) => SlotName(slot) + " piece " + nativeId;
        /// <summary>A piece's tier from what its wearer costs in the game: under 100, 250, 600 and 1500 give tiers 1 to 4, more gives 5.</summary>
        public static int TierForCost(int cost) => cost < 100 ? 1 : cost < 250 ? 2 : cost < 600 ? 3 : cost < 1500 ? 4 : 5;
        /// <summary>"torso" for the layer over the kit; "torso#2" and "torso#3" on top of it.</summary>
        public static string SlotKey(ClothingSlot slot) => slot.ToString().ToLowerInvariant();
        public static string LayerKey(ClothingSlot slot, int layer) => layer <= 1 ? SlotKey(slot) : SlotKey(slot) + "#" + layer;
        public static bool TryParseSlotKey(string key, out ClothingSlot slot)
        {
            slot = default;
            foreach (var s in Slots) if (SlotKey(s) == key) { slot = s; return true; }
            return false;
        }
        public static bool TryParseLayerKey(string key, out ClothingSlot slot, out int layer)
        {
            layer = 1;
            int hash = (key ?? "").IndexOf('#');
            if (hash < 0) return TryParseSlotKey(key, out slot);
            if (!int.TryParse(key.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out layer) || layer < 2 || layer > 3) { slot = default; return false; }
            return TryParseSlotKey(key.Substring(0, hash), out slot);
        }
        public static bool ValidSize(double size) => !double.IsNaN(size) && size >= MinSize - 1e-9 && size <= MaxSize + 1e-9;
        public static double RoundSize(double size) => Math.Round(size, 2);
        /// <summary>Each colour held to -1..255 (-1 is the piece's own), trailing own colours dropped: all own is empty.</summary>
        public static List<int> NormalizeColors(IList<int> colors)
        {
            var list = (colors ?? new int[0]).Select(c => Math.Max(-1, Math.Min(255, c))).ToList();
            while (list.Count > 0 && list[list.Count - 1] == -1) list.RemoveAt(list.Count - 1);
            return list;
        }
    }

    public enum EquipmentSlot { Weapon, Shield, Outfit, Ammo }
    /// <summary>Main: one hand; Off: the shield hand; Both: both hands (two-handed and launchers).</summary>
    public enum EquipmentHand { Main, Off, Both }

    /// <summary>A kit item the outfitter sells, taken from a troop of the pack (SourceUnitId), in one equipment slot.</summary>
    public sealed class EquipmentDef
    {
        public string Id = "", Name = "", SourceUnitId = "";
        public EquipmentSlot Slot;
        public EquipmentHand Hand;
        /// <summary>The smithing class it counts as, for smelting and forging research; null when none.</summary>
        public WeaponClass? Class;
        public int Tier = 1;
        public long Price;
        public double Weight;
        /// <summary>A shield's defence share: the 8 a tier that the equipment sheet adds, per hundred.</summary>
        public double ShieldDefense => Slot == EquipmentSlot.Shield ? 0.08 * Tier : 0;
    }

    public static class EquipmentCatalog
    {
        public static readonly IReadOnlyList<EquipmentDef> All = new[]
        {
            Kit("kit.footman_sword", "Footman's sword", "unit.north.footman", EquipmentSlot.Weapon, EquipmentHand.Main, WeaponClass.OneHandedSword, 2, 120, 1.4),
            Kit("kit.knight_sword", "Knight's sword", "unit.north.knight", EquipmentSlot.Weapon, EquipmentHand.Main, WeaponClass.OneHandedSword, 4, 420, 1.6),
            Kit("kit.archer_bow", "Archer's bow", "unit.north.archer", EquipmentSlot.Weapon, EquipmentHand.Both, WeaponClass.Bow, 2, 150, 1.1),
            Kit("kit.hoplite_spear", "Hoplite spear", "unit.south.hoplite", EquipmentSlot.Weapon, EquipmentHand.Main, null, 3, 160, 2.2),
            Kit("kit.sarissa", "Sarissa", "unit.south.phalanx", EquipmentSlot.Weapon, EquipmentHand.Both, WeaponClass.Pike, 4, 300, 5),
            Kit("kit.sling", "Sling", "unit.south.slinger", EquipmentSlot.Weapon, EquipmentHand.Both, null, 2, 60, 0.3),
            Kit("kit.raider_club", "Raider's club", "unit.raider.clubber", EquipmentSlot.Weapon, EquipmentHand.Main, WeaponClass.Mace, 1, 40, 1.4),
            Kit("kit.javelins", "Javelins", "unit.raider.thrower", EquipmentSlot.Weapon, EquipmentHand.Main, WeaponClass.Javelin, 2, 90, 2.5),
            Kit("kit.great_club", "Chieftain's great club", "unit.raider.chief", EquipmentSlot.Weapon, EquipmentHand.Both, WeaponClass.TwoHandedMace, 4, 260, 3.5),
            Kit("kit.recruit_shield", "Wicker shield", "unit.south.recruit", EquipmentSlot.Shield, EquipmentHand.Off, WeaponClass.Shield, 1, 40, 3.5),
            Kit("kit.footman_shield", "Footman's shield", "unit.north.footman", EquipmentSlot.Shield, EquipmentHand.Off, WeaponClass.Shield, 2, 80, 4),
            Kit("kit.hoplite_shield", "Hoplite shield", "unit.south.hoplite", EquipmentSlot.Shield, EquipmentHand.Off, WeaponClass.Shield, 3, 140, 6),
            Kit("kit.arrows", "Quiver of arrows", "unit.north.archer", EquipmentSlot.Ammo, EquipmentHand.Main, null, 1, 30, 1.5),
            Kit("kit.raider_outfit", "Raider's furs", "unit.raider.clubber", EquipmentSlot.Outfit, EquipmentHand.Main, null, 1, 30, 3),
            Kit("kit.footman_outfit", "Footman's gambeson", "unit.north.footman", EquipmentSlot.Outfit, EquipmentHand.Main, null, 2, 100, 6),
            Kit("kit.hoplite_outfit", "Hoplite's bronze", "unit.south.hoplite", EquipmentSlot.Outfit, EquipmentHand.Main, null, 3, 220, 10),
            Kit("kit.knight_outfit", "Knight's mail", "unit.north.knight", EquipmentSlot.Outfit, EquipmentHand.Main, null, 4, 600, 18),
        };

        static EquipmentDef Kit(string id, string name, string unit, EquipmentSlot slot, EquipmentHand hand, WeaponClass? c, int tier, long price, double weight)
            => new EquipmentDef { Id = id, Name = name, SourceUnitId = unit, Slot = slot, Hand = hand, Class = c, Tier = tier, Price = price, Weight = weight };

        /// <summary>Null for an unknown, null or empty id.</summary>
        public static EquipmentDef Find(string id) => string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(d => d.Id == id);
        /// <summary>A humanoid archetype the game can dress in other gear.</summary>
        public static bool SupportsArchetype(UnitDef unit) => unit != null && unit.Role != TroopRole.Monster && !string.IsNullOrEmpty(unit.TabsUnitId);
        /// <summary>A one-handed weapon kit that may be carried in the shield hand as a second weapon.</summary>
        public static bool OffHandKit(EquipmentDef def) => def != null && def.Slot == EquipmentSlot.Weapon && def.Hand == EquipmentHand.Main
            && def.Class is WeaponClass c && Smithing.ClassDef(c)?.OffHand == true;
    }

    public static class OwnedItems
    {
        /// <summary>Null for a null, empty or unknown id.</summary>
        public static OwnedItemInfo Resolve(CampaignState state, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (Smithing.IsCraftedId(id))
            {
                if (state?.Smithing?.Weapons == null || !state.Smithing.Weapons.TryGetValue(id, out var w)) return null;
                var def = Smithing.ClassDef(w.Class);
                return new OwnedItemInfo { Id = id, Name = CraftedName(w), Kind = OwnedItemKind.CraftedWeapon, Crafted = w, Price = w.Value, Weight = w.Weight,
                    Slot = def?.Family == WeaponFamily.Shield ? EquipmentSlot.Shield : def?.Family == WeaponFamily.Ammo ? EquipmentSlot.Ammo : EquipmentSlot.Weapon };
            }
            var kit = EquipmentCatalog.Find(id);
            if (kit != null)
                return new OwnedItemInfo { Id = id, Name = kit.Name, Kit = kit, Price = kit.Price, Weight = kit.Weight, Slot = kit.Slot,
                    Kind = kit.Slot == EquipmentSlot.Shield ? OwnedItemKind.Shield : kit.Slot == EquipmentSlot.Outfit ? OwnedItemKind.Outfit : kit.Slot == EquipmentSlot.Ammo ? OwnedItemKind.Ammo : OwnedItemKind.Kit };
            if (Wardrobe.IsPieceId(id))
                return state?.Wardrobe?.Pieces != null && state.Wardrobe.Pieces.TryGetValue(id, out var piece)
                    ? new OwnedItemInfo { Id = id, Name = piece.Name, Kind = OwnedItemKind.Clothing, Piece = piece, Price = piece.Price, Weight = piece.Weight } : null;
            if (Smithing.TryMaterial(id, out var m))
                return new OwnedItemInfo { Id = id, Name = Smithing.MaterialName(m), Kind = OwnedItemKind.Material, Material = m, Price = Smithing.MaterialValue(m), Weight = 0.5 };
            return null;
        }

        /// <summary>The weapon's name, with its quality when it is not Common.</summary>
        public static string CraftedName(CraftedWeaponState w) => w == null ? "" : w.Quality == WeaponQuality.Common ? w.Name : w.Name + " (" + w.Quality.ToString().ToLowerInvariant() + ")";
    }
}

namespace TabsBannerlord.Core.Content
{
    public sealed partial class UnitDef
    {
        /// <summary>An archetype that grows up: its children stand smaller (the wardrobe's growth).</summary>
        public bool Grows;
    }
}

namespace TabsBannerlord.Core.State
{
    using TabsBannerlord.Core.Content;

    /// <summary>What an owned item id is: one of these is set by its Kind.</summary>
    public sealed class OwnedItemInfo
    {
        public string Id = "", Name = "";
        public OwnedItemKind Kind;
        public EquipmentDef Kit;
        public CraftedWeaponState Crafted;
        public ClothingPieceDef Piece;
        public SmithingMaterial Material;
        /// <summary>Full value in denars, and weight in kg.</summary>
        public long Price;
        public double Weight;
        /// <summary>The equipment slot it goes in, null for what is not equipped (clothing, stock).</summary>
        public EquipmentSlot? Slot;
        public bool IsWeapon => Slot == EquipmentSlot.Weapon;
        /// <summary>Catalogue kits are what outfitters stock, up to Limit of each.</summary>
        public bool Shoppable => Kit != null;
        public int Limit => 100;
    }
}
