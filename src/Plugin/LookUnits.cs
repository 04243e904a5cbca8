/*
 * Outfit looks: looks/looks.json may name, per campaign unit and hero sex, a TABS unit whose whole
 * outfit (and by default voice) a hero's copy of that unit takes on:
 *   "outfits": { "<campaign unit id>": { "woman": "<TABS unit id>" | { "unit": id, "voice": id | "" }, "man": ... } }
 * The section is read again whenever LooksConfig reloads the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Units whose outfit a hero of one sex wears in place of the unit's own props.</summary>
    internal static class LookUnits
    {
        /// <summary>An outfit look: the unit worn, and the unit spoken with (null keeps the voice rules).</summary>
        internal sealed class Look
        {
            public UnitBlueprint Unit;
            public UnitBlueprint Voice;
        }

        private static LooksConfig _readFor;
        private static JsonObject _outfits;
        private static readonly HashSet<string> MissingLogged = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>The outfit look for a campaign unit and sex, or null when none is configured or installed.</summary>
        public static Look For(string unitId, HeroSex sex)
        {
            if (sex == HeroSex.None || string.IsNullOrEmpty(unitId) || !TabsAdapter.DatabaseReady)
            {
                return null;
            }
            JsonNode entry = Outfits().GetObject(unitId)?[sex == HeroSex.Female ? "woman" : "man"];
            if (entry == null || entry.IsNull)
            {
                return null;
            }
            JsonObject o = entry as JsonObject;
            string unit = ((o != null ? o["unit"] : entry) as JsonString)?.Value ?? "";
            string voice = o?["voice"] == null ? unit : (o["voice"] as JsonString)?.Value ?? "";
            UnitBlueprint bp = TabsAdapter.Blueprint(unit);
            // Only a plain humanoid with props can lend its outfit.
            if (bp == null || bp.UnitBase == null || bp.Mount != null || (bp.UnitRiders != null && bp.UnitRiders.Length > 0) || bp.m_props == null)
            {
                if (MissingLogged.Add(unit))
                {
                    BannerlordPlugin.Instance?.Log.LogWarning($"[looks] outfit unit {unit} for {unitId} is not an installed humanoid.");
                }
                return null;
            }
            return new Look { Unit = bp, Voice = TabsAdapter.Blueprint(voice) };
        }

        /// <summary>
        /// Puts the look's outfit on: props in the slots the loadout names stay, every other prop
        /// gives way to the look unit's props outside those slots. Both arrays stay index-matched.
        /// </summary>
        public static void Dress(Look look, HashSet<int> namedSlots, ref GameObject[] props, ref PropItemData[] data)
        {
            if (look?.Unit?.m_props == null)
            {
                return;
            }
            List<GameObject> outProps = new List<GameObject>();
            List<PropItemData> outData = new List<PropItemData>();
            for (int i = 0; i < (props?.Length ?? 0); i++)
            {
                int slot = SlotOf(props[i]);
                if (slot >= 0 && namedSlots != null && namedSlots.Contains(slot))
                {
                    outProps.Add(props[i]);
                    outData.Add(data != null && i < data.Length ? data[i] : FemaleLooks.Copy(null));
                }
            }
            PropItemData[] source = look.Unit.m_propData ?? new PropItemData[0];
            for (int i = 0; i < look.Unit.m_props.Length; i++)
            {
                GameObject prop = look.Unit.m_props[i];
                int slot = SlotOf(prop);
                if (prop != null && (slot < 0 || namedSlots == null || !namedSlots.Contains(slot)))
                {
                    outProps.Add(prop);
                    outData.Add(FemaleLooks.Copy(i < source.Length ? source[i] : null));
                }
            }
            props = outProps.ToArray();
            data = outData.ToArray();
        }

        /// <summary>Gives the copy the look's voice, as FemaleLooks.Voice does for the rules' donor.</summary>
        public static void Voice(Look look, UnitBlueprint copy)
        {
            if (copy == null || look?.Voice == null)
            {
                return;
            }
            Traverse target = Traverse.Create(copy);
            Traverse source = Traverse.Create(look.Voice);
            target.Field("vocalRef").SetValue(source.Field("vocalRef").GetValue());
            target.Field("vocalPathData").SetValue(source.Field("vocalPathData").GetValue());
        }

        // The "outfits" section of looks.json, read again when LooksConfig hands out a new config.
        private static JsonObject Outfits()
        {
            LooksConfig config = LooksConfig.Current;
            if (_outfits != null && ReferenceEquals(config, _readFor))
            {
                return _outfits;
            }
            _readFor = config;
            _outfits = new JsonObject();
            try
            {
                if (File.Exists(LooksConfig.FilePath))
                {
                    _outfits = JsonParser.Parse(File.ReadAllText(LooksConfig.FilePath)).AsObject.GetObject("outfits") ?? _outfits;
                }
            }
            catch (System.Exception e)
            {
                BannerlordPlugin.Instance?.Log.LogWarning("[looks] outfits could not be read: " + e.Message);
            }
            return _outfits;
        }

        // The clothing slot a prop fills, as the wardrobe catalogue files it; -1 when it is no catalogue piece.
        private static int SlotOf(GameObject prop)
        {
            CharacterItem item = prop == null ? null : prop.GetComponent<CharacterItem>();
            if (item?.Entity == null)
            {
                return -1;
            }
            string id = Wardrobe.PiecePrefix + TabsAdapter.Id(item.Entity);
            WardrobeCatalogue.Piece piece = WardrobeCatalogueReader.Read(null).Pieces.FirstOrDefault(p => p.Id == id);
            return piece == null ? -1 : (int)piece.Slot;
        }
    }
}
