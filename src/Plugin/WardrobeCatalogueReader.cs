using System;
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The game's clothing, read from the units' blueprints once and cached: each worn prop with
    /// a CharacterItem becomes a piece ("clothing." plus its database id) in the slot its gear
    /// type fills, and each unit lists the pieces it wears. Colours come from the prop's own
    /// materials; pieces carry no icon art, so Icon is null and the wardrobe draws its fallback.
    /// </summary>
    internal static class WardrobeCatalogueReader
    {
        static WardrobeCatalogue _catalogue;
        static readonly Dictionary<string, CharacterItem> Items = new Dictionary<string, CharacterItem>(StringComparer.Ordinal);

        static ClothingSlot Slot(UnitRig.GearType gear) => gear switch
        {
            UnitRig.GearType.Head or UnitRig.GearType.Hair => ClothingSlot.Head,
            UnitRig.GearType.Face => ClothingSlot.Face,
            UnitRig.GearType.Back => ClothingSlot.Neck,
            UnitRig.GearType.Shoulders => ClothingSlot.Shoulders,
            UnitRig.GearType.Hands => ClothingSlot.Hands,
            UnitRig.GearType.Belt => ClothingSlot.Waist,
            UnitRig.GearType.Legs => ClothingSlot.Legs,
            UnitRig.GearType.Feet => ClothingSlot.Feet,
            _ => ClothingSlot.Torso,
        };

        internal static WardrobeCatalogue Read(Core.Content.ContentDatabase content)
        {
            if (_catalogue != null) return _catalogue;
            var pieces = new Dictionary<string, WardrobeCatalogue.Piece>(StringComparer.Ordinal);
            var catalogue = new WardrobeCatalogue();
            foreach (UnitBlueprint bp in DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBlueprints())
            {
                if (bp == null || bp.Entity == null) continue;
                var worn = new List<string>();
                for (int i = 0; i < bp.m_props.Length; i++)
                {
                    CharacterItem item = bp.m_props[i] == null ? null : bp.m_props[i].GetComponent<CharacterItem>();
                    if (item?.Entity == null) continue;
                    string id = Wardrobe.PiecePrefix + TabsAdapter.Id(item.Entity);
                    PropItemData data = i < bp.m_propData.Length ? bp.m_propData[i] : item.PropData;
                    int cost = bp.GetUnitCost(false);
                    if (!pieces.TryGetValue(id, out var piece))
                    {
                        pieces[id] = piece = new WardrobeCatalogue.Piece { Id = id, Name = item.Entity.Name, Slot = Slot(item.GearT), WearerCost = cost, ColorChannels = data?.m_colors?.Length ?? 0 };
                        Items[id] = item;
                    }
                    else piece.WearerCost = Math.Min(piece.WearerCost, cost);
                    worn.Add(id);
                }
                if (worn.Count == 0) continue;
                // Listed under the game's unit id and under each campaign unit it stands for, as heroes, creation and loot look it up.
                string gameId = TabsAdapter.Id(bp.Entity);
                catalogue.UnitPieces[gameId] = worn.Distinct().ToList();
                foreach (UnitDef unit in (content ?? BannerlordPlugin.Instance?.Content)?.Units.Where(u => u.TabsUnitId == gameId) ?? Enumerable.Empty<UnitDef>())
                    catalogue.UnitPieces[unit.Id] = catalogue.UnitPieces[gameId];
            }
            catalogue.Pieces = pieces.Values.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
            return _catalogue = catalogue;
        }

        /// <summary>The installed prop for a piece, or null when the game lacks it.</summary>
        internal static CharacterItem Item(string pieceId)
        {
            if (_catalogue == null) Read(null);
            return pieceId != null && Items.TryGetValue(pieceId, out CharacterItem item) ? item : null;
        }

        internal static Sprite Icon(string pieceId) => null;

        /// <summary>Icons are not loaded in the background in this build, so there is nothing to retry.</summary>
        internal static void RetryMissingIcons() { }

        /// <summary>The unit editor's colours, which a piece's channels may be dyed with.</summary>
        internal static Color[] Palette() => DM.ContentDatabase.Instance().GetUnitEditorColorPalette()?.TeamColors ?? new Color[0];

        /// <summary>A channel's own colour: the prop's material of that index, or null when it has none.</summary>
        internal static Color? OwnColor(string pieceId, int channel)
        {
            CharacterItem item = Item(pieceId);
            Renderer renderer = item == null ? null : item.GetComponentInChildren<Renderer>();
            Material[] materials = renderer == null ? null : renderer.sharedMaterials;
            return materials != null && channel >= 0 && channel < materials.Length && materials[channel] != null ? materials[channel].color : (Color?)null;
        }
    }
}
