/*
 * Rewrites a unit's prop and prop-data arrays so that a copy of the unit fits the hero who fights
 * in it. HeroOf finds the hero, and Changes decides whether the sex rules touch the unit. Apply
 * runs on a copy already made: it either dresses the copy in an outfit through LookUnits or runs
 * Dress by the configured rules, then appends the hero's worn layers from the second up that the
 * dressing dropped. Dress works on a list of prop/data pairs and writes both arrays back together,
 * so their indexes stay matched. ApplyVoice makes the same outfit-or-rules choice for the voice
 * fields.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Fits a unit's look to the hero who fights in it: hair, beards, head pieces and voice follow the
    /// hero's sex and culture, by the configured rules, and an outfit, where one exists, is the unit's
    /// whole look. The hero's own clothing layers are kept over whatever the look puts on.
    /// </summary>
    internal static class FemaleLooks
    {
        /// <summary>
        /// Dress changes only units whose body object's name begins with this prefix; any other
        /// body keeps its arrays as they are.
        /// </summary>
        private const string StandardBody = "Humanoid_1";
        /// <summary>
        /// What the loadout says of the head slot, as HeadOf reads it: None when the slot is
        /// absent, Bare when it is named but empty, Piece when it names a worn piece.
        /// </summary>
        public enum HeadChoice
        {
            None,
            Bare,
            Piece,
        }

        // Every TABS piece, once, by name, gathered from the blueprints already loaded.
        private static Dictionary<string, KeyValuePair<GameObject, PropItemData>> _pieces;
        /// <summary>
        /// Piece names already warned about, so each missing name is logged once. This set compares
        /// by exact case, although the piece lookup ignores case.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>(System.StringComparer.Ordinal);

        // The row's hero: the one the combatant names, else the one its group names.
        public static Hero HeroOf(Combatant c, Campaign campaign)
        {
            if (c == null || campaign == null)
            {
                return null;
            }
            string heroId = c.HeroId;
            // Without a hero id on the combatant, the id comes from splitting its group; an empty
            // result from either source gives null.
            if (string.IsNullOrEmpty(heroId))
            {
                TownVisitRoles.Split(c.Group, out heroId);
            }
            return string.IsNullOrEmpty(heroId) ? null : campaign.State.Heroes.Get(heroId);
        }

        /// <summary>
        /// Whether the rows of a unit are worth changing for this hero. The standard body is checked where
        /// the copy is made.
        /// </summary>
        public static bool Changes(Hero hero, string tabsId)
        {
            // A hero with no sex, or a unit with no TABS id, is never changed.
            if (hero == null || hero.Sex == HeroSex.None || string.IsNullOrEmpty(tabsId))
            {
                return false;
            }
            // A unit the config names as a woman's changes for a man; any other unit changes for a woman.
            bool lasses = LooksConfig.Current.Women.Contains(tabsId);
            // Example: a female hero on a unit not listed in Women gives true, and a male hero on
            // it gives false; on a listed unit the two answers flip.
            return hero.Sex == HeroSex.Female ? !lasses : lasses;
        }

        /// <summary>
        /// The wider test for a combatant is true when the sex rule changes its TABS unit, or when
        /// LookUnits has a look for its unit id and the hero's sex, even where the sex rule would
        /// not apply.
        /// </summary>
        public static bool Changes(Combatant c, Campaign campaign)
        {
            Hero hero = HeroOf(c, campaign);
            if (hero == null || campaign == null)
            {
                return false;
            }
            // A unit id with no definition passes a null TABS id, which makes the first test
            // false.
            return Changes(hero, campaign.UnitDef(c.UnitId)?.TabsUnitId) || LookUnits.For(c.UnitId, hero.Sex) != null;
        }

        // Puts the look over a copy that has already been made: an outfit where the unit has one and the
        // loadout names none, else the rules; the hero's own clothing layers are kept on top.
        public static void Apply(Hero hero, UnitBlueprint unit, string unitId, string tabsId, HeroEquipmentState loadout, ref GameObject[] props, ref PropItemData[] data)
        {
            // An outfit is looked up only when the loadout names none; a loadout with its own
            // outfit id leaves this null and sends the call to the rules.
            LookUnits.Look outfit = string.IsNullOrEmpty(loadout?.OutfitId) ? LookUnits.For(unitId, hero?.Sex ?? HeroSex.None) : null;
            // The layers are read before dressing, while they still stand in the arrays, so
            // KeepLayers can put back any that the dressing removes.
            List<KeyValuePair<GameObject, PropItemData>> layers = Layers(loadout, props, data);
            if (outfit != null)
            {
                // The slots the loadout names are left to the loadout.
                HashSet<int> named = new HashSet<int>();
                // A slot key that does not parse is ignored, and its slot is left to the outfit.
                foreach (string key in loadout?.Clothing?.Keys ?? System.Linq.Enumerable.Empty<string>())
                {
                    if (Wardrobe.TryParseSlotKey(key, out ClothingSlot slot))
                    {
                        named.Add((int)slot);
                    }
                }
                LookUnits.Dress(outfit, named, ref props, ref data);
            }
            else
            {
                Dress(hero, unit, unitId, tabsId, HeadOf(loadout), ref props, ref data);
            }
            KeepLayers(layers, ref props, ref data);
        }

        // The worn layers from the second up, as they stand in the copy; bare layers are skipped.
        private static List<KeyValuePair<GameObject, PropItemData>> Layers(HeroEquipmentState loadout, GameObject[] props, PropItemData[] data)
        {
            List<KeyValuePair<GameObject, PropItemData>> layers = new List<KeyValuePair<GameObject, PropItemData>>();
            // A null loadout or clothing map yields no layers.
            SortedDictionary<string, WornClothingState> clothing = loadout?.Clothing ?? new SortedDictionary<string, WornClothingState>(System.StringComparer.Ordinal);
            foreach (KeyValuePair<string, WornClothingState> slot in clothing)
            {
                // Only layers numbered 2 and up are kept, and only if worn; a key that
                // TryParseLayerKey rejects is skipped.
                if (!Wardrobe.TryParseLayerKey(slot.Key, out ClothingSlot which, out int layer)
                    || layer < 2
                    || slot.Value == null
                    || slot.Value.Bare)
                {
                    continue;
                }
                CharacterItem piece = WardrobeCatalogueReader.Item(slot.Value.PieceId);
                // A layer counts only if its catalogue item's own GameObject is already in props;
                // a piece the catalogue lacks, or one not in the copy, is not kept.
                int i = piece == null || props == null ? -1 : System.Array.IndexOf(props, piece.gameObject);
                if (i >= 0)
                {
                    // A missing data entry is replaced by fresh default data, so every kept pair
                    // has data.
                    layers.Add(new KeyValuePair<GameObject, PropItemData>(props[i], data != null && i < data.Length ? data[i] : Copy(null)));
                }
            }
            return layers;
        }

        /// <summary>
        /// Appends to both arrays each kept layer whose prop no longer appears in props, so a layer
        /// the dressing left in place is not doubled. With nothing missing, both arrays are left as
        /// they were; otherwise both grow by the same pairs in the same order.
        /// </summary>
        private static void KeepLayers(List<KeyValuePair<GameObject, PropItemData>> layers, ref GameObject[] props, ref PropItemData[] data)
        {
            GameObject[] haveProps = props ?? new GameObject[0];
            List<KeyValuePair<GameObject, PropItemData>> back = new List<KeyValuePair<GameObject, PropItemData>>();
            foreach (KeyValuePair<GameObject, PropItemData> pair in layers)
            {
                if (System.Array.IndexOf(haveProps, pair.Key) < 0)
                {
                    back.Add(pair);
                }
            }
            if (back.Count == 0)
            {
                return;
            }
            props = haveProps.Concat(back.Select(x => x.Key)).ToArray();
            data = (data ?? new PropItemData[0]).Concat(back.Select(x => x.Value)).ToArray();
        }

        /// <summary>
        /// An outfit that carries a voice sets it through LookUnits and skips the rules; an outfit
        /// without a voice, or none at all, falls through to the rule-based voice.
        /// </summary>
        public static void ApplyVoice(UnitBlueprint copy, Hero hero, string unitId, string tabsId, HeroEquipmentState loadout)
        {
            LookUnits.Look outfit = string.IsNullOrEmpty(loadout?.OutfitId) ? LookUnits.For(unitId, hero?.Sex ?? HeroSex.None) : null;
            if (outfit?.Voice != null)
            {
                LookUnits.Voice(outfit, copy);
                return;
            }
            Voice(copy, hero, unitId, tabsId);
        }

        private static int Pick(Hero hero, string salt, int count)
        {
            // The index depends only on the salt, the hero's name and culture, so the same hero
            // gets the same pick every time, and the salt keeps the hair and voice picks apart.
            // For example, with three entries the 64-bit hash of "hair:name:culture" is taken mod
            // 3, giving 0, 1 or 2. A count of 0 or 1 returns 0 without hashing.
            return count > 1 ? (int)(StableHash.Fnv1a64($"{salt}:{hero.Name}:{hero.CultureId}") % (ulong)count) : 0;
        }

        private static bool Has(string name, List<string> fragments)
        {
            // Only the name is lowered, so the test ignores case only where the fragments are
            // written in lower case.
            string lower = (name ?? "").ToLowerInvariant();
            return fragments.Any(f => lower.Contains(f));
        }

        private static bool Matches(string name, string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            // A trailing * makes the pattern a prefix test, so "Hat*" matches "hat_01". Otherwise
            // the whole name must equal the pattern; either way case is ignored. An empty or null
            // pattern matches nothing.
            return pattern.EndsWith("*", System.StringComparison.Ordinal)
                ? name.StartsWith(pattern.Substring(0, pattern.Length - 1), System.StringComparison.OrdinalIgnoreCase)
                : string.Equals(name, pattern, System.StringComparison.OrdinalIgnoreCase);
        }

        // Whether a prop is worn on the head.
        private static bool IsHead(GameObject prop)
        {
            CharacterItem item = prop == null ? null : prop.GetComponent<CharacterItem>();
            return item != null && item.GearT == UnitRig.GearType.Head;
        }

        // The TABS piece with a name, copied and customised; false when the shipped content has no such piece.
        private static bool Piece(LookPiece piece, out GameObject prop, out PropItemData data)
        {
            // The index is built on first use and kept for every later call. The first blueprint
            // to carry a name wins, paired with its data at the same index, or with null where its
            // data array is shorter.
            if (_pieces == null)
            {
                Dictionary<string, KeyValuePair<GameObject, PropItemData>> found = new Dictionary<string, KeyValuePair<GameObject, PropItemData>>(System.StringComparer.OrdinalIgnoreCase);
                foreach (UnitBlueprint bp in TabsAdapter.Blueprints.Values)
                {
                    if (bp?.m_props == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < bp.m_props.Length; i++)
                    {
                        GameObject p = bp.m_props[i];
                        if (p != null && !found.ContainsKey(p.name))
                        {
                            found[p.name] = new KeyValuePair<GameObject, PropItemData>(p, bp.m_propData != null && i < bp.m_propData.Length ? bp.m_propData[i] : null);
                        }
                    }
                }
                _pieces = found;
            }
            prop = null;
            data = null;
            // A null piece returns false without a warning; a name with no entry is warned about
            // once.
            if (piece == null || !_pieces.TryGetValue(piece.Name ?? "", out KeyValuePair<GameObject, PropItemData> entry) || entry.Key == null)
            {
                if (piece != null && MissingLogged.Add(piece.Name ?? ""))
                {
                    BannerlordPlugin.Instance?.Log.LogWarning($"[looks] no TABS piece is called {piece.Name}.");
                }
                return false;
            }
            prop = entry.Key;
            // The data is copied before it is changed, so the cached entry keeps its values. Scale
            // multiplies per axis: a piece scale of (1, 1.2, 1) on data scale (1, 1, 1) gives (1,
            // 1.2, 1). The offset is added.
            data = Copy(entry.Value);
            data.m_scale = Vector3.Scale(data.m_scale, piece.Scale);
            data.m_positionOffset += piece.Offset;
            return true;
        }

        public static void Dress(Hero hero, UnitBlueprint unit, string unitId, string tabsId, bool headChosen, ref GameObject[] props, ref PropItemData[] data)
        {
            // True becomes a chosen head piece and false means no head choice; a bare head cannot
            // be expressed through this overload.
            Dress(hero, unit, unitId, tabsId, headChosen ? HeadChoice.Piece : HeadChoice.None, ref props, ref data);
        }

        public static HeadChoice HeadOf(HeroEquipmentState loadout)
        {
            // A head slot that is absent or null gives None, one marked bare gives Bare, and
            // anything else gives Piece.
            return loadout?.Clothing != null
                && loadout.Clothing.TryGetValue(Wardrobe.SlotKey(ClothingSlot.Head), out WornClothingState head)
                && head != null
                ? (head.Bare ? HeadChoice.Bare : HeadChoice.Piece)
                : HeadChoice.None;
        }

        public static void Dress(Hero hero, UnitBlueprint unit, string unitId, string tabsId, HeadChoice head, ref GameObject[] props, ref PropItemData[] data)
        {
            bool headChosen = head != HeadChoice.None;
            // Before the database is ready, or when Changes rejects this hero and unit, the arrays
            // are left untouched.
            if (!TabsAdapter.DatabaseReady || !Changes(hero, tabsId))
            {
                return;
            }
            if (unit?.UnitBase == null || !unit.UnitBase.name.StartsWith(StandardBody, System.StringComparison.Ordinal))
            {
                return;
            }
            LooksConfig config = LooksConfig.Current;
            List<KeyValuePair<GameObject, PropItemData>> list = new List<KeyValuePair<GameObject, PropItemData>>();
            // Null props are dropped and each prop is paired with its data, so removals below keep
            // the two in step; a missing data entry gets default data.
            for (int i = 0; i < (props?.Length ?? 0); i++)
            {
                if (props[i] != null)
                {
                    list.Add(new KeyValuePair<GameObject, PropItemData>(props[i], data != null && i < data.Length ? data[i] : Copy(null)));
                }
            }
            bool woman = hero.Sex == HeroSex.Female;
            CultureLook look = config.Culture(hero.CultureId);
            // A rule keyed by this unit id, for the hero's sex, takes the place of the culture
            // handling below.
            bool ruled = (woman ? config.WomanRules : config.ManRules).TryGetValue(unitId ?? "", out LookRule rule);
            // A woman wears no beard, whatever else the look does.
            if (woman && config.Beards.Count > 0)
            {
                list.RemoveAll(x => Has(x.Key.name, config.Beards));
            }
            if (ruled)
            {
                // What the rule removes goes first, a chosen head excepted; then what it adds.
                list.RemoveAll(x => (!headChosen || !IsHead(x.Key)) && rule.Remove.Any(r => Matches(x.Key.name, r)));
                foreach (LookPiece piece in rule.Add)
                {
                    Add(list, piece, headChosen);
                }
                // Only a chosen Piece starts this; a Bare head leaves the hair as the rule made
                // it.
                if (woman && head == HeadChoice.Piece && !list.Any(x => Has(x.Key.name, config.WomensHair)))
                {
                    // A woman with a chosen head piece and no hair gets the covered hair.
                    AddHair(list, look.WomanHairCovered ?? config.Culture("default").WomanHairCovered ?? DefaultCoveredHair);
                }
            }
            else if (woman && head != HeadChoice.Bare)
            {
                // Without a chosen head, hair that is not a woman's goes. Where no woman's hair is left, a
                // head item that is not hair gets the covered hair, and a free head gets the culture's hair.
                if (!headChosen)
                {
                    // Only head items whose name contains "hair" are removed here, so a listed
                    // woman's hair or a non-hair head item stays.
                    list.RemoveAll(x => IsHead(x.Key) && x.Key.name.ToLowerInvariant().Contains("hair") && !Has(x.Key.name, config.WomensHair));
                }
                bool hairManaged = list.Any(x => Has(x.Key.name, config.WomensHair));
                bool headManaged = list.Any(x => IsHead(x.Key) && !x.Key.name.ToLowerInvariant().Contains("hair"));
                if (!hairManaged)
                {
                    if (headManaged)
                    {
                        // Covered hair falls back from the hero's culture to the default culture,
                        // then to the built-in piece.
                        AddHair(list, look.WomanHairCovered ?? config.Culture("default").WomanHairCovered ?? DefaultCoveredHair);
                    }
                    else if (look.WomanHair.Count > 0)
                    {
                        AddHair(list, look.WomanHair[Pick(hero, "hair", look.WomanHair.Count)]);
                    }
                }
            }
            else if (!woman && !headChosen)
            {
                // For a man with no chosen head, women's hair goes and the culture's hair and
                // beard are added. A man with a chosen head and no rule, or a woman with a bare
                // head and no rule, gets only the beard step above.
                list.RemoveAll(x => Has(x.Key.name, config.WomensHair));
                if (look.ManHair != null)
                {
                    Add(list, look.ManHair, false);
                }
                if (look.ManBeard != null)
                {
                    Add(list, look.ManBeard, false);
                }
            }
            // Both arrays are rebuilt from the same list, so they come out equal in length and
            // matched by index.
            props = list.Select(x => x.Key).ToArray();
            data = list.Select(x => x.Value).ToArray();
        }

        private static void AddHair(List<KeyValuePair<GameObject, PropItemData>> list, LookPiece piece)
        {
            // Unlike Add, this puts the hair on even when it is a head item and a head is chosen.
            if (Piece(piece, out GameObject prop, out PropItemData data))
            {
                list.Add(new KeyValuePair<GameObject, PropItemData>(prop, data));
            }
        }

        private static void Add(List<KeyValuePair<GameObject, PropItemData>> list, LookPiece piece, bool headChosen)
        {
            // With a head chosen, a piece worn on the head is not added, so the chosen head piece
            // is not doubled.
            if (!Piece(piece, out GameObject prop, out PropItemData data) || (headChosen && IsHead(prop)))
            {
                return;
            }
            list.Add(new KeyValuePair<GameObject, PropItemData>(prop, data));
        }

        public static void Voice(UnitBlueprint copy, Hero hero, string unitId, string tabsId)
        {
            // A null hero is ruled out by Changes before VoiceDonor reads its fields.
            if (copy == null || !Changes(hero, tabsId))
            {
                return;
            }
            UnitBlueprint source = VoiceDonor(hero, unitId);
            if (source == null)
            {
                return;
            }
            Traverse targetTraverse = Traverse.Create(copy);
            Traverse sourceTraverse = Traverse.Create(source);
            // Only the donor's vocalRef and vocalPathData are copied, by reflection, so the copy
            // speaks as the donor and keeps everything else of its own.
            targetTraverse.Field("vocalRef").SetValue(sourceTraverse.Field("vocalRef").GetValue());
            targetTraverse.Field("vocalPathData").SetValue(sourceTraverse.Field("vocalPathData").GetValue());
        }

        public static UnitBlueprint VoiceDonor(Hero hero, string unitId)
        {
            LooksConfig config = LooksConfig.Current;
            bool woman = hero.Sex == HeroSex.Female;
            CultureLook look = config.Culture(hero.CultureId);
            string id = "";
            // A rule's voice wins when it is not empty; otherwise a woman gets a culture pick and
            // a man the culture's voice. A woman whose culture lists no voices gets no donor.
            if ((woman ? config.WomanRules : config.ManRules).TryGetValue(unitId ?? "", out LookRule rule) && rule.Voice.Length > 0)
            {
                id = rule.Voice;
            }
            else if (woman && look.WomanVoice.Count > 0)
            {
                id = look.WomanVoice[Pick(hero, "voice", look.WomanVoice.Count)];
            }
            else if (!woman)
            {
                id = look.ManVoice;
            }
            return string.IsNullOrEmpty(id) ? null : TabsAdapter.Blueprint(id);
        }

        internal static PropItemData Copy(PropItemData source)
        {
            // Arrays are copied, so edits to the result never reach the source. A zero scale
            // becomes one, so data with no scale set still shows; a null source gives unit scale
            // and empty colour arrays.
            return source == null ? new PropItemData { m_scale = Vector3.one, m_colors = new int[0], m_isTeamColor = new bool[0] } : new PropItemData
            {
                m_positionOffset = source.m_positionOffset,
                m_scale = source.m_scale == Vector3.zero ? Vector3.one : source.m_scale,
                m_equip = source.m_equip,
                m_colors = (source.m_colors ?? new int[0]).ToArray(),
                m_isTeamColor = (source.m_isTeamColor ?? new bool[0]).ToArray(),
            };
        }

        /// <summary>
        /// The covered hair used when neither the hero's culture nor the default culture names one.
        /// </summary>
        private static readonly LookPiece DefaultCoveredHair = new LookPiece { Name = "CP_western_hair003" };
    }
}
