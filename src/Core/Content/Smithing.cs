/*
 * The smithy's rules: the weapon classes a smith can forge, the parts each class is built from
 * and the check that a design is complete. A design is four part ids, one per PartSlot value; a
 * slot the class does not use holds "". Every used slot of every class has parts at tiers 1 to 5
 * (town orders ask for any tier), the tier-1 parts are known from the start, and each used slot
 * has a tier-2 part of shape 0 (the battle templates measure against it; a shield's board also
 * has one of shape 1).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static TabsBannerlord.Core.Content.PartSlot;
using static TabsBannerlord.Core.Content.WeaponClass;

namespace TabsBannerlord.Core.Content
{
    /// <summary>What a smith can forge, in the order the class picker lists it; the values run from 0 without gaps.</summary>
    public enum WeaponClass
    {
        OneHandedSword, TwoHandedSword, Dagger, OneHandedAxe, TwoHandedAxe, Mace, TwoHandedMace, Pike, TwoHandedPolearm,
        Javelin, ThrowingKnife, ThrowingAxe, Shield, Bow, Arrows, Crossbow, Bolts
    }

    /// <summary>Slot values double as indexes into a design. Head is the blade slot of axes, maces and polearms.</summary>
    public enum PartSlot { Blade, Guard, Handle, Pommel, Head = Blade }

    public enum WeaponFamily { Melee, Thrown, Shield, Bow, Crossbow, Ammo }

    /// <summary>Hardwood and iron ore are cargo; the rest are smithy stock, from the lowest metal grade up.</summary>
    public enum SmithingMaterial { Hardwood, IronOre, Charcoal, CrudeIron, WroughtIron, Iron, Steel, FineSteel, Thamaskene }

    public sealed class WeaponClassDef
    {
        public WeaponClass Class;
        public string Name = "";
        public WeaponFamily Family;
        /// <summary>The used slots in slot order, and a name for each slot value ("" where unused).</summary>
        public PartSlot[] Slots = new PartSlot[0];
        public string[] SlotNames = { "", "", "", "" };
        /// <summary>A melee weapon held in both hands.</summary>
        public bool TwoHanded;
        public bool Thrown => Family == WeaponFamily.Thrown;
        public bool Launcher => Family == WeaponFamily.Bow || Family == WeaponFamily.Crossbow;
        /// <summary>Leaves no hand for a shield or a second weapon.</summary>
        public bool BothHands => TwoHanded || Launcher;
        /// <summary>A one-handed melee weapon, which may be carried in the off hand.</summary>
        public bool OffHand => Family == WeaponFamily.Melee && !TwoHanded;
        public TroopRole Role => Family == WeaponFamily.Melee || Family == WeaponFamily.Shield ? TroopRole.Warrior : TroopRole.Ranged;
        public bool Uses(PartSlot slot) => Array.IndexOf(Slots, slot) >= 0;
    }

    /// <summary>
    /// One part design. Weight is in kg, Length and Breadth in cm. Cut, Pierce and Blunt are a
    /// blade's or head's damage, and an arrowhead's or bolt head's bonus; on a shield's fittings
    /// Blunt is the bash multiplier and Toughness the hit points added (a board's are its own).
    /// Draw is a stave's or prod's pull in lb, and a string's share of it in percent; Cap is the
    /// heaviest pull in lb a crossbow's spanner can span.
    /// </summary>
    public sealed class SmithingPartDef
    {
        public string Id = "", Name = "";
        public WeaponClass Class;
        public PartSlot Slot;
        public int Tier, ShapeIndex;
        public double Weight, Length, Breadth, Toughness, Blunt, Cut, Pierce, Cap, Draw, Accuracy;
        public SortedDictionary<SmithingMaterial, int> Materials = new SortedDictionary<SmithingMaterial, int>();
        public bool GivenByDefault => Tier == 1;
    }

    public static class Smithing
    {
        /// <summary>Forged weapons carry ids "crafted.N".</summary>
        public static bool IsCraftedId(string id) { return id != null && id.StartsWith("crafted.", System.StringComparison.Ordinal); }
        public static readonly IReadOnlyList<WeaponClassDef> Classes = new[]
        {
            Class(OneHandedSword, "One-handed sword", WeaponFamily.Melee, false, "Blade|Guard|Grip|Pommel"),
            Class(TwoHandedSword, "Two-handed sword", WeaponFamily.Melee, true, "Blade|Guard|Grip|Pommel"),
            Class(Dagger, "Dagger", WeaponFamily.Melee, false, "Blade|Guard|Grip|Pommel"),
            Class(OneHandedAxe, "One-handed axe", WeaponFamily.Melee, false, "Head||Handle|"),
            Class(TwoHandedAxe, "Two-handed axe", WeaponFamily.Melee, true, "Head||Haft|"),
            Class(Mace, "Mace", WeaponFamily.Melee, false, "Head||Handle|Cap"),
            Class(TwoHandedMace, "Two-handed mace", WeaponFamily.Melee, true, "Head||Handle|Cap"),
            Class(Pike, "Pike", WeaponFamily.Melee, true, "Head||Shaft|Butt"),
            Class(TwoHandedPolearm, "Two-handed polearm", WeaponFamily.Melee, true, "Head||Shaft|Butt"),
            Class(Javelin, "Javelin", WeaponFamily.Thrown, false, "Head||Shaft|"),
            Class(ThrowingKnife, "Throwing knife", WeaponFamily.Thrown, false, "Blade||Grip|"),
            Class(ThrowingAxe, "Throwing axe", WeaponFamily.Thrown, false, "Head||Handle|"),
            Class(WeaponClass.Shield, "Shield", WeaponFamily.Shield, false, "Board|Rim|Boss|Straps"),
            Class(WeaponClass.Bow, "Bow", WeaponFamily.Bow, false, "Stave|String|Grip|Tips"),
            Class(Arrows, "Arrows", WeaponFamily.Ammo, false, "Head|Fletching|Shaft|Nock"),
            Class(WeaponClass.Crossbow, "Crossbow", WeaponFamily.Crossbow, false, "Prod|String|Stock|Spanner"),
            Class(Bolts, "Bolts", WeaponFamily.Ammo, false, "Head|Vanes|Shaft|Tail"),
        };

        /// <summary>Null for a value outside the enum.</summary>
        public static WeaponClassDef ClassDef(WeaponClass c) => (int)c >= 0 && (int)c < Classes.Count ? Classes[(int)c] : null;

        /// <summary>The metal a part of each tier is made of; set before Parts, which reads it.</summary>
        private static readonly SmithingMaterial[] TierMetal =
            { SmithingMaterial.WroughtIron, SmithingMaterial.Iron, SmithingMaterial.Steel, SmithingMaterial.FineSteel, SmithingMaterial.Thamaskene };

        /// <summary>
        /// Each row is one slot of one class: a part material ('m' the tier's metal, 'w' hardwood,
        /// '-' nothing bought), five names from tier 1 to 5, and numbers as "key tier-1 tier-5"
        /// triples, straight in between. Keys: w Weight, l Length, b Breadth, t Toughness, k Blunt,
        /// c Cut, p Pierce, x Cap, d Draw, a Accuracy.
        /// </summary>
        public static readonly IReadOnlyList<SmithingPartDef> Parts = new List<SmithingPartDef>()
            .Row(OneHandedSword, Blade, 'm', "Plain Blade|Fullered Blade|Leaf Blade|Tempered Blade|Ripple-Steel Blade", "w 1 .9 l 72 90 b 5 4.5 c 22 34 p 14 22")
            .Row(OneHandedSword, Guard, 'm', "Bar Guard|Curved Guard|Ringed Guard|Swept Guard|Gilded Guard", "w .25 .2 b 16 20")
            .Row(OneHandedSword, Handle, 'w', "Wooden Grip|Cord Grip|Leather Grip|Wire Grip|Ray-Skin Grip", "w .15 .12 l 12 14")
            .Row(OneHandedSword, Pommel, 'm', "Disc Pommel|Wheel Pommel|Pear Pommel|Faceted Pommel|Crowned Pommel", "w .2 .3")
            .Row(TwoHandedSword, Blade, 'm', "Long Blade|Broad Long Blade|Hand-and-Half Blade|Tempered Great Blade|Ripple-Steel Great Blade", "w 1.8 1.6 l 100 125 b 6 5.5 c 32 46 p 18 26")
            .Row(TwoHandedSword, Guard, 'm', "Long Bar Guard|Crossed Guard|Lugged Guard|Swept Great Guard|Gilded Great Guard", "w .35 .3 b 24 30")
            .Row(TwoHandedSword, Handle, 'w', "Long Wooden Grip|Long Cord Grip|Long Leather Grip|Long Wire Grip|Long Ray-Skin Grip", "w .25 .2 l 24 30")
            .Row(TwoHandedSword, Pommel, 'm', "Heavy Disc Pommel|Heavy Wheel Pommel|Heavy Faceted Pommel|Fishtail Pommel|Great Crowned Pommel", "w .35 .45")
            .Row(Dagger, Blade, 'm', "Knife Blade|Spear-Point Blade|Rondel Blade|Tempered Stiletto|Ripple-Steel Dirk", "w .3 .25 l 25 34 b 3.5 3 c 14 20 p 18 28")
            .Row(Dagger, Guard, 'm', "Stub Guard|Quillon Guard|Disc Guard|Ring Guard|Gilded Quillons", "w .08 .1 b 8 10")
            .Row(Dagger, Handle, 'w', "Bone Grip|Wrapped Grip|Horn Grip|Wire-Bound Grip|Ebony Grip", "w .08 .08 l 10 11")
            .Row(Dagger, Pommel, 'm', "Knob Pommel|Ball Pommel|Rondel Pommel|Lobed Pommel|Jewelled Pommel", "w .08 .1")
            .Row(OneHandedAxe, Head, 'm', "Hatchet Head|Bearded Head|Broad Head|Tempered Head|Ripple-Steel Head", "w 1 .9 l 16 20 b 14 17 c 28 40")
            .Row(OneHandedAxe, Handle, 'w', "Ash Handle|Oak Handle|Hickory Handle|Banded Handle|Inlaid Handle", "w .5 .45 l 60 72")
            .Row(TwoHandedAxe, Head, 'm', "Felling Head|Long-Bearded Head|Great Broad Head|Tempered Great Head|Ripple-Steel Great Head", "w 1.6 1.5 l 22 28 b 20 26 c 38 54")
            .Row(TwoHandedAxe, Handle, 'w', "Ash Haft|Oak Haft|Hickory Haft|Banded Haft|Inlaid Haft", "w .9 .8 l 100 120")
            .Row(Mace, Head, 'm', "Knobbed Head|Ribbed Head|Flanged Head|Spiked Head|Crowned Head", "w 1.1 1 l 10 13 b 7 9 k 24 34")
            .Row(Mace, Handle, 'w', "Cudgel Handle|Oak Handle|Iron-Shod Handle|Banded Handle|Inlaid Handle", "w .4 .35 l 55 65")
            .Row(Mace, Pommel, 'm', "Plain Cap|Ring Cap|Knob Cap|Lobed Cap|Gilded Cap", "w .15 .2")
            .Row(TwoHandedMace, Head, 'm', "Maul Head|Great Ribbed Head|Great Flanged Head|Great Spiked Head|Great Crowned Head", "w 2 1.8 l 14 18 b 10 13 k 34 48")
            .Row(TwoHandedMace, Handle, 'w', "Long Cudgel Handle|Long Oak Handle|Long Iron-Shod Handle|Long Banded Handle|Long Inlaid Handle", "w .8 .7 l 85 100")
            .Row(TwoHandedMace, Pommel, 'm', "Heavy Cap|Heavy Ring Cap|Heavy Knob Cap|Heavy Lobed Cap|Heavy Gilded Cap", "w .3 .35")
            .Row(Pike, Head, 'm', "Socket Point|Leaf Point|Square Point|Tempered Point|Ripple-Steel Point", "w .35 .3 l 20 28 b 4 3.5 p 26 36")
            .Row(Pike, Handle, 'w', "Rough Pole|Ash Pole|Seasoned Pole|Banded Pole|Lacquered Pole", "w 2.4 2.2 l 300 380")
            .Row(Pike, Pommel, 'm', "Iron Ferrule|Socket Ferrule|Spiked Ferrule|Weighted Ferrule|Gilded Ferrule", "w .25 .3")
            .Row(TwoHandedPolearm, Head, 'm', "Bill Head|Glaive Head|Halberd Head|Tempered Halberd Head|Ripple-Steel Halberd Head", "w 1.2 1.1 l 30 40 b 16 20 c 30 42 p 22 30")
            .Row(TwoHandedPolearm, Handle, 'w', "Rough Shaft|Ash Shaft|Seasoned Shaft|Banded Shaft|Lacquered Shaft", "w 1.4 1.2 l 160 190")
            .Row(TwoHandedPolearm, Pommel, 'm', "Iron Ferrule|Socket Ferrule|Spiked Ferrule|Weighted Ferrule|Gilded Ferrule", "w .25 .3")
            .Row(Javelin, Head, 'm', "Barbed Point|Leaf Point|Long Point|Tempered Point|Ripple-Steel Point", "w .25 .2 l 14 20 b 3 2.5 p 24 34 a 0 4")
            .Row(Javelin, Handle, 'w', "Rough Shaft|Ash Shaft|Balanced Shaft|Weighted Shaft|Lacquered Shaft", "w .7 .6 l 110 125 a 0 6")
            .Row(ThrowingKnife, Blade, 'm', "Throwing Spike|Leaf Knife|Balanced Knife|Tempered Knife|Ripple-Steel Knife", "w .15 .12 l 14 18 b 2.5 2.2 c 8 12 p 16 24 a 0 6")
            .Row(ThrowingKnife, Handle, 'w', "Bare Grip|Cord Grip|Leather Grip|Wire Grip|Horn Grip", "w .06 .06 l 8 9")
            .Row(ThrowingAxe, Head, 'm', "Small Head|Curved Head|Balanced Head|Tempered Head|Ripple-Steel Head", "w .6 .55 l 10 13 b 10 12 c 22 30 a 0 4")
            .Row(ThrowingAxe, Handle, 'w', "Ash Handle|Oak Handle|Hickory Handle|Banded Handle|Inlaid Handle", "w .3 .28 l 32 38")
            .Row(WeaponClass.Shield, Blade, 'w', "Plank Round Board|Hide-Faced Round Board|Glued Round Board|Layered Round Board|Lacquered Round Board", "w 3.4 3 l 60 76 b 60 76 t 90 180")
            .Row(WeaponClass.Shield, Blade, 'w', "Plank Heater Board|Hide-Faced Heater Board|Glued Heater Board|Layered Heater Board|Lacquered Heater Board", "w 3.8 3.3 l 80 98 b 54 64 t 100 200", 1)
            .Row(WeaponClass.Shield, Guard, 'm', "Iron Band Rim|Riveted Rim|Double-Band Rim|Steel Rim|Polished Rim", "w .6 .5 t 10 40")
            .Row(WeaponClass.Shield, Handle, 'm', "Dome Boss|Ribbed Boss|Spiked Boss|Steel Boss|Polished Boss", "w .5 .45 t 5 20 k 1.1 1.5")
            .Row(WeaponClass.Shield, Pommel, '-', "Rope Grip|Hide Straps|Leather Straps|Padded Straps|Buckled Straps", "w .2 .2 t 2 10")
            .Row(WeaponClass.Bow, Blade, 'w', "Self Stave|Flat Stave|Reflex Stave|Horn-Backed Stave|Composite Stave", "w .9 .8 l 150 170 d 50 110")
            .Row(WeaponClass.Bow, Guard, '-', "Flax String|Hemp String|Gut String|Silk String|Waxed Silk String", "w .02 .02 d 90 100 a 0 4")
            .Row(WeaponClass.Bow, Handle, '-', "Bare Grip|Cord Grip|Leather Grip|Shaped Grip|Fitted Grip", "w .1 .12 a 0 6")
            .Row(WeaponClass.Bow, Pommel, '-', "Cut Nocks|Horn Nocks|Bone Nocks|Stiff Tips|Capped Tips", "w .04 .05 a 0 2")
            .Row(Arrows, Blade, 'm', "Forged Point|Leaf Head|Bodkin Head|Tempered Bodkin|Ripple-Steel Bodkin", "w .02 .025 p 2 10")
            .Row(Arrows, Guard, '-', "Goose Fletching|Trimmed Fletching|Spiral Fletching|Swan Fletching|Matched Fletching", "w .005 .005 a 0 8")
            .Row(Arrows, Handle, 'w', "Reed Shaft|Birch Shaft|Ash Shaft|Spruce Shaft|Matched Shaft", "w .03 .028 l 70 76 a 0 4")
            .Row(Arrows, Pommel, '-', "Cut Nock|Bound Nock|Horn Nock|Bone Nock|Fitted Nock", "w .003 .003 a 0 2")
            .Row(WeaponClass.Crossbow, Blade, 'm', "Iron Prod|Laminated Prod|Steel Prod|Spring Steel Prod|Fine Steel Prod", "w 1.6 2.2 l 60 76 d 150 400")
            .Row(WeaponClass.Crossbow, Guard, '-', "Hemp Cord|Twisted Cord|Gut Cord|Waxed Cord|Silk Cord", "w .05 .05 d 90 100 a 0 3")
            .Row(WeaponClass.Crossbow, Handle, 'w', "Plain Stock|Shaped Stock|Braced Stock|Inlaid Stock|Sighted Stock", "w 2 1.8 l 70 80 a 2 10")
            .Row(WeaponClass.Crossbow, Pommel, 'm', "Belt Hook|Stirrup|Lever|Goat's-Foot Lever|Windlass", "w .3 .8 x 150 450")
            .Row(Bolts, Blade, 'm', "Forged Quarrel|Square Quarrel|Bodkin Quarrel|Tempered Quarrel|Ripple-Steel Quarrel", "w .04 .05 p 4 14")
            .Row(Bolts, Guard, '-', "Paper Vanes|Leather Vanes|Feather Vanes|Trimmed Vanes|Matched Vanes", "w .004 .004 a 0 6")
            .Row(Bolts, Handle, 'w', "Rough Shaft|Birch Shaft|Ash Shaft|Spruce Shaft|Matched Shaft", "w .04 .04 l 32 36 a 0 4")
            .Row(Bolts, Pommel, '-', "Plain Tail|Bound Tail|Tapered Tail|Weighted Tail|Fitted Tail", "w .004 .004 a 0 2");

        private static readonly Dictionary<string, SmithingPartDef> ById = Parts.ToDictionary(p => p.Id, StringComparer.Ordinal);

        /// <summary>Null for an unknown, null or empty id.</summary>
        public static SmithingPartDef Part(string id) => id != null && ById.TryGetValue(id, out var part) ? part : null;

        /// <summary>A class's parts for one slot, lowest tier first.</summary>
        public static IEnumerable<SmithingPartDef> PartsFor(WeaponClass c, PartSlot slot) => Parts.Where(p => p.Class == c && p.Slot == slot);

        /// <summary>
        /// "" when every slot the class uses holds a part of that class and slot and every other
        /// entry is empty; otherwise why not. Missing entries count as empty.
        /// </summary>
        public static string DesignReason(WeaponClass c, IList<string> parts)
        {
            var def = ClassDef(c);
            if (def == null) return "Unknown weapon class.";
            int count = parts?.Count ?? 0;
            for (int i = 0; i < Math.Max(4, count); i++)
            {
                string id = i < count ? parts[i] ?? "" : "";
                if (i >= 4 || !def.Uses((PartSlot)i))
                {
                    if (id.Length > 0) return "A part sits in a slot a " + def.Name.ToLowerInvariant() + " doesn't use.";
                    continue;
                }
                string slot = def.SlotNames[i].ToLowerInvariant();
                if (id.Length == 0) return "Choose the " + slot + ".";
                var part = Part(id);
                if (part == null) return "Unknown part " + id + ".";
                if (part.Class != c || part.Slot != (PartSlot)i) return part.Name + " does not fit as the " + slot + ".";
            }
            return "";
        }

        private static WeaponClassDef Class(WeaponClass c, string name, WeaponFamily family, bool twoHanded, string slotNames)
        {
            string[] names = slotNames.Split('|');
            return new WeaponClassDef
            {
                Class = c, Name = name, Family = family, TwoHanded = twoHanded, SlotNames = names,
                Slots = Enumerable.Range(0, 4).Where(i => names[i].Length > 0).Select(i => (PartSlot)i).ToArray()
            };
        }

        /// <summary>
        /// Adds one row's five parts. A metal part costs a unit of its tier's metal per half kilo
        /// (at least one), a wooden part one hardwood. Ids are "part.", the class and the name.
        /// </summary>
        private static List<SmithingPartDef> Row(this List<SmithingPartDef> list, WeaponClass c, PartSlot slot, char material,
            string names, string numbers, int shape = 0)
        {
            string[] each = names.Split('|'), values = numbers.Split(' ');
            for (int i = 0; i < each.Length; i++)
            {
                var part = new SmithingPartDef
                {
                    Id = "part." + c.ToString().ToLowerInvariant() + "." + new string(each[i].ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()),
                    Name = each[i], Class = c, Slot = slot, Tier = i + 1, ShapeIndex = shape
                };
                for (int k = 0; k + 2 < values.Length; k += 3)
                {
                    double low = double.Parse(values[k + 1], CultureInfo.InvariantCulture), high = double.Parse(values[k + 2], CultureInfo.InvariantCulture);
                    double v = Math.Round(low + (high - low) * i / 4d, 3);
                    switch (values[k])
                    {
                        case "w": part.Weight = v; break;
                        case "l": part.Length = v; break;
                        case "b": part.Breadth = v; break;
                        case "t": part.Toughness = v; break;
                        case "k": part.Blunt = v; break;
                        case "c": part.Cut = v; break;
                        case "p": part.Pierce = v; break;
                        case "x": part.Cap = v; break;
                        case "d": part.Draw = v; break;
                        case "a": part.Accuracy = v; break;
                    }
                }
                if (material == 'm') part.Materials[TierMetal[i]] = Math.Max(1, (int)Math.Round(part.Weight / 0.5));
                else if (material == 'w') part.Materials[SmithingMaterial.Hardwood] = 1;
                list.Add(part);
            }
            return list;
        }
    }
}
