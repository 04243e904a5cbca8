/*
 * Checks a hero's loadout: the looks (clothing layers, colours and size) on their own, as chosen in
 * character creation, and with a campaign, the items in the four slots as well.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    public static class EquipmentValidation
    {
        /// <summary>Adds one error for each fault in the looks: an unknown layer key, a piece id that is no piece, colours out of range, an impossible size.</summary>
        public static void CheckLoadout(HeroEquipmentState looks, string label, List<string> errors)
        {
            if (looks == null) return;
            foreach (var kv in looks.Clothing ?? new SortedDictionary<string, WornClothingState>())
            {
                if (!Wardrobe.TryParseLayerKey(kv.Key, out _, out _)) errors.Add(label + " wears something in an unknown slot (" + kv.Key + ").");
                else if (kv.Value == null || !kv.Value.Bare && !Wardrobe.IsPieceId(kv.Value.PieceId)) errors.Add(label + " wears an unknown piece in the " + kv.Key + " slot.");
                else if (kv.Value.Colors != null && (kv.Value.Colors.Count > 12 || kv.Value.Colors.Any(c => c < -1 || c > 255))) errors.Add(label + " has impossible colours in the " + kv.Key + " slot.");
            }
            if (!Wardrobe.ValidSize(looks.Size)) errors.Add(label + " has an impossible size.");
        }

        /// <summary>The looks, then each slot's item: it must exist and belong in its slot, and a shield or second weapon needs a free hand.</summary>
        public static void CheckLoadout(CampaignState state, HeroEquipmentState loadout, string label, List<string> errors)
        {
            if (loadout == null) return;
            CheckLoadout(loadout, label, errors);
            foreach (var kv in loadout.Clothing ?? new SortedDictionary<string, WornClothingState>())
                if (kv.Value != null && !kv.Value.Bare && state?.Wardrobe?.Pieces?.ContainsKey(kv.Value.PieceId) != true && Wardrobe.IsPieceId(kv.Value.PieceId))
                    errors.Add(label + " wears a piece the catalogue no longer has (" + kv.Value.PieceId + ").");
            foreach (EquipmentSlot slot in new[] { EquipmentSlot.Weapon, EquipmentSlot.Shield, EquipmentSlot.Outfit, EquipmentSlot.Ammo })
            {
                string id = loadout.ItemId(slot);
                if (id.Length == 0) continue;
                var item = OwnedItems.Resolve(state, id);
                bool offHand = slot == EquipmentSlot.Shield && item?.Slot == EquipmentSlot.Weapon
                    && (item.Kit != null ? EquipmentCatalog.OffHandKit(item.Kit) : Smithing.ClassDef(item.Crafted.Class)?.OffHand == true);
                if (item == null) errors.Add(label + " carries an unknown item (" + id + ").");
                else if (item.Slot != slot && !offHand) errors.Add(label + " carries " + item.Name + " in the wrong slot.");
            }
            var weapon = OwnedItems.Resolve(state, loadout.WeaponId);
            bool both = weapon?.Kit != null ? weapon.Kit.Hand == EquipmentHand.Both : weapon?.Crafted != null && Smithing.ClassDef(weapon.Crafted.Class)?.BothHands == true;
            if (both && !string.IsNullOrEmpty(loadout.ShieldId)) errors.Add(label + " has no free hand for " + (OwnedItems.Resolve(state, loadout.ShieldId)?.Name ?? "the off-hand item") + ".");
        }
    }
}
