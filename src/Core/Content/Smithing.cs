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

    public enum DamageKind { Undefined, Cut, Pierce, Blunt, None = Undefined }
    /// <summary>How well a weapon was worked; Common is what a steady smith makes alone.</summary>
    public enum WeaponQuality { Crude, Common, Fine, Masterwork, Legendary }

    /// <summary>A weapon's numbers. Speeds and handling run to about 100; a launcher's DrawSpeed is how fast it readies.</summary>
    public sealed class WeaponStats
    {
        public double Weight, Length, Breadth, Handling, HitPoints;
        public double SwingDamage, ThrustDamage, MissileDamage, SwingSpeed, ThrustSpeed, MissileSpeed, Accuracy, DrawSpeed, Range;
        public DamageKind SwingKind, ThrustKind, MissileKind;
        public WeaponStats Copy() => (WeaponStats)MemberwiseClone();
    }

    public sealed class RefiningRecipe
    {
        public string Id = "", Name = "", RequiredPerk = "";
        public SortedDictionary<SmithingMaterial, int> Inputs = new SortedDictionary<SmithingMaterial, int>(), Outputs = new SortedDictionary<SmithingMaterial, int>();
    }

    /// <summary>How the anvil plays for one smith and design: heat band and time, blows with their window, the quench.</summary>
    public sealed class ForgingSetup
    {
        public int Strikes;
        public double Window, Perfect, Speed, HeatLow, HeatHigh, HeatSeconds, Cooling, QuenchSpeed, QuenchCentre, ScoreBonus;
        public WeaponQuality AutoQuality, Ceiling;
    }

    /// <summary>The player's work at the anvil: the share of time in the heat band, each blow's distance from the mark, and the quench's.</summary>
    public sealed class ForgingWork { public double Heat, QuenchOffset; public List<double> StrikeOffsets = new List<double>(); }

    /// <summary>A design as the smithy sees it: its numbers, and Reason "" when it may be forged now.</summary>
    public sealed class WeaponDesignPreview
    {
        public string Reason = "", DefaultName = "";
        public bool Ok => string.IsNullOrEmpty(Reason);
        public WeaponStats Stats = new WeaponStats();
        public int Difficulty, Tier = 1;
        public double TierScore, Stamina;
        public long Value;
        public SortedDictionary<SmithingMaterial, int> Cost = new SortedDictionary<SmithingMaterial, int>();
        public ForgingSetup Forging = new ForgingSetup();
    }

    public sealed class OrderEvaluation { public bool Success; public double RequiredSum, DeliveredSum; public long Reward; }

    public static class Smithing
    {
        /// <summary>Forged weapons carry ids "crafted.N".</summary>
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

        // ---------------- materials and refining ----------------

        public static readonly SmithingMaterial[] AllMaterials = (SmithingMaterial[])Enum.GetValues(typeof(SmithingMaterial));
        public static bool IsCargoMaterial(SmithingMaterial m) => m == SmithingMaterial.Hardwood || m == SmithingMaterial.IronOre;
        /// <summary>Cargo materials are the trade goods timber and ore; the rest are bag items "material.*".</summary>
        public static string MaterialItemId(SmithingMaterial m) =>
            m == SmithingMaterial.Hardwood ? "good.timber" : m == SmithingMaterial.IronOre ? "good.ore" : "material." + m.ToString().ToLowerInvariant();
        public static string MaterialName(SmithingMaterial m) =>
            m == SmithingMaterial.IronOre ? "Iron ore" : m == SmithingMaterial.CrudeIron ? "Crude iron" : m == SmithingMaterial.WroughtIron ? "Wrought iron"
            : m == SmithingMaterial.FineSteel ? "Fine steel" : m.ToString();
        /// <summary>The material a bag item id stands for, false for any other id.</summary>
        public static bool TryMaterial(string itemId, out SmithingMaterial m)
        {
            foreach (var x in AllMaterials) if (MaterialItemId(x) == itemId && !IsCargoMaterial(x)) { m = x; return true; }
            m = default; return false;
        }
        /// <summary>What a unit of smithy stock sells for at full value.</summary>
        public static long MaterialValue(SmithingMaterial m) => new long[] { 20, 40, 15, 30, 60, 100, 160, 260, 420 }[(int)m];
        public static bool IsCraftedId(string id) => id != null && id.StartsWith("crafted.", StringComparison.Ordinal);
        public static string ClassKey(WeaponClass c) => c.ToString();

        /// <summary>Each batch turns the inputs into the outputs; a perk may be required or improve it (EffectiveRecipe).</summary>
        public static readonly IReadOnlyList<RefiningRecipe> Recipes = new[]
        {
            Recipe("recipe.charcoal", "Burn charcoal", "", (SmithingMaterial.Hardwood, 2), (SmithingMaterial.Charcoal, 2)),
            Recipe("recipe.crude_iron", "Smelt ore", "", (SmithingMaterial.IronOre, 1), (SmithingMaterial.Charcoal, 1), (SmithingMaterial.CrudeIron, 2)),
            Recipe("recipe.wrought_iron", "Refine wrought iron", "", (SmithingMaterial.CrudeIron, 2), (SmithingMaterial.Charcoal, 1), (SmithingMaterial.WroughtIron, 1)),
            Recipe("recipe.iron", "Refine iron", "", (SmithingMaterial.WroughtIron, 2), (SmithingMaterial.Charcoal, 1), (SmithingMaterial.Iron, 1)),
            Recipe("recipe.steel", "Refine steel", "perk.smith.steel", (SmithingMaterial.Iron, 2), (SmithingMaterial.Charcoal, 1), (SmithingMaterial.Steel, 1)),
            Recipe("recipe.fine_steel", "Refine fine steel", "perk.smith.steel2", (SmithingMaterial.Steel, 2), (SmithingMaterial.Charcoal, 1), (SmithingMaterial.FineSteel, 1)),
            Recipe("recipe.thamaskene", "Refine Thamaskene", "perk.smith.steel3", (SmithingMaterial.FineSteel, 2), (SmithingMaterial.Charcoal, 1), (SmithingMaterial.Thamaskene, 1)),
        };

        /// <summary>The last pair is the output; the rest are inputs.</summary>
        private static RefiningRecipe Recipe(string id, string name, string perk, params (SmithingMaterial M, int N)[] parts)
        {
            var r = new RefiningRecipe { Id = id, Name = name, RequiredPerk = perk };
            for (int i = 0; i < parts.Length; i++) (i == parts.Length - 1 ? r.Outputs : r.Inputs)[parts[i].M] = parts[i].N;
            return r;
        }

        /// <summary>A copy with the perks applied: charcoal burns 3 a batch, ore gives 3 crude iron.</summary>
        public static RefiningRecipe EffectiveRecipe(RefiningRecipe r, Func<string, bool> hasPerk)
        {
            var copy = new RefiningRecipe { Id = r.Id, Name = r.Name, RequiredPerk = r.RequiredPerk,
                Inputs = new SortedDictionary<SmithingMaterial, int>(r.Inputs), Outputs = new SortedDictionary<SmithingMaterial, int>(r.Outputs) };
            if (r.Id == "recipe.charcoal" && hasPerk("perk.smith.charcoal")) copy.Outputs[SmithingMaterial.Charcoal] = 3;
            if (r.Id == "recipe.crude_iron" && hasPerk("perk.smith.iron")) copy.Outputs[SmithingMaterial.CrudeIron] = 3;
            return copy;
        }

        // ---------------- stamina and experience ----------------

        public static double MaximumStamina(int skill) => 100 + Math.Max(0, Math.Min(300, skill)) / 2.0;
        public static double StaminaPerHour(int skill) => 5 + Math.Max(0, Math.Min(300, skill)) / 50.0;
        public static double RefineStamina(bool practical) => practical ? 5 : 10;
        public static double SmeltStamina(bool practical) => practical ? 5 : 10;
        public static double ForgingStamina(int tier, bool practical) => (10 + 5 * tier) * (practical ? 0.5 : 1);
        public static double RefiningXp(RefiningRecipe r) => 4 * r.Outputs.Sum(o => o.Value) + 2 * (int)r.Outputs.Keys.Max();
        public static double SmeltingXp(long value) => Math.Max(1, value / 20.0);
        public static double ForgingXp(long value) => Math.Max(2, value / 8.0);
        /// <summary>An order pays experience on the better of the two values; a failed one half as much.</summary>
        public static double OrderXp(long value, long orderValue, bool success) => ForgingXp(Math.Max(value, orderValue)) * (success ? 1.25 : 0.5);

        // ---------------- research ----------------

        /// <summary>Points for the next part of a class: dearer as more of its parts are known.</summary>
        public static int ResearchForNextPart(int partCount, int unlocked) => 40 + (int)Math.Round(200.0 * unlocked / Math.Max(1, partCount));
        public static int SmeltingResearch(long value, bool curious) => (int)Math.Max(1, value / 10) * (curious ? 2 : 1);
        /// <summary>Free forging teaches from the weapon's value; an order, worked to another's design, teaches half again more.</summary>
        public static int ForgingResearch(long value, bool curious, bool freeBuild) => (int)Math.Max(1, value / (freeBuild ? 12 : 8)) * (curious ? 2 : 1);

        // ---------------- designs ----------------

        /// <summary>The parts of a design that resolve, in slot order.</summary>
        public static IEnumerable<SmithingPartDef> DesignParts(IList<string> parts) => (parts ?? new string[0]).Select(Part).Where(p => p != null);
        public static double AveragePartTier(IList<string> parts) { var ps = DesignParts(parts).ToList(); return ps.Count == 0 ? 0 : ps.Average(p => p.Tier); }
        /// <summary>How hard a design is to forge: 10 for plain tier-1 parts, 210 for the finest.</summary>
        public static int Difficulty(IList<string> parts) => Math.Max(0, (int)Math.Round(AveragePartTier(parts) * 50 - 40));
        /// <summary>The metals and wood the parts cost, and a charcoal for the forge.</summary>
        public static SortedDictionary<SmithingMaterial, int> CraftingCost(IList<string> parts)
        {
            var cost = new SortedDictionary<SmithingMaterial, int> { [SmithingMaterial.Charcoal] = 1 };
            foreach (var p in DesignParts(parts)) foreach (var m in p.Materials) cost[m.Key] = (cost.TryGetValue(m.Key, out var n) ? n : 0) + m.Value;
            return cost;
        }
        /// <summary>Half the metal and wood of the parts, rounded up; the fuel is gone.</summary>
        public static SortedDictionary<SmithingMaterial, int> SmeltingYield(IList<string> parts)
        {
            var got = new SortedDictionary<SmithingMaterial, int>();
            foreach (var p in DesignParts(parts)) foreach (var m in p.Materials) got[m.Key] = (got.TryGetValue(m.Key, out var n) ? n : 0) + m.Value;
            return new SortedDictionary<SmithingMaterial, int>(got.ToDictionary(kv => kv.Key, kv => (kv.Value + 1) / 2));
        }
        /// <summary>An outfitter's kit that carries a weapon smelts into crude iron by its tier, and wood for wooden arms.</summary>
        public static bool KitSmelting(string itemId, out WeaponClass taught, out SortedDictionary<SmithingMaterial, int> yield)
        {
            var def = EquipmentCatalog.Find(itemId);
            taught = def?.Class ?? OneHandedSword; yield = null;
            if (def?.Class == null) return false;
            yield = new SortedDictionary<SmithingMaterial, int> { [SmithingMaterial.CrudeIron] = 1 + def.Tier };
            if (taught == WeaponClass.Bow || taught == WeaponClass.Shield || taught == Javelin) yield[SmithingMaterial.Hardwood] = 1;
            return true;
        }
        public static string DefaultName(WeaponClass c, IList<string> parts)
        {
            var head = DesignParts(parts).FirstOrDefault();
            string name = ClassDef(c)?.Name ?? c.ToString();
            return head == null ? name : head.Name.Split(' ')[0] + " " + name.ToLowerInvariant();
        }
        /// <summary>True for shields, bows, crossbows and ammunition, which battles build as arms rather than melee weapons.</summary>
        public static bool IsArms(WeaponClass c) { var f = ClassDef(c)?.Family; return f == WeaponFamily.Shield || f == WeaponFamily.Bow || f == WeaponFamily.Crossbow || f == WeaponFamily.Ammo; }

        /// <summary>
        /// A design's stats: weight and size add up from the parts; a head's damage grows with the
        /// reach behind it, speed falls with weight and length; a shield's toughness is its hit
        /// points; a launcher's pull (capped by a crossbow's spanner) sets its missile's power.
        /// </summary>
        public static WeaponStats Stats(WeaponClass c, IList<string> parts)
        {
            var def = ClassDef(c);
            var ps = DesignParts(parts).ToList();
            var s = new WeaponStats();
            if (def == null || ps.Count == 0) return s;
            SmithingPartDef At(PartSlot slot) => ps.FirstOrDefault(p => p.Slot == slot);
            var head = At(Blade);
            s.Weight = Math.Round(ps.Sum(p => p.Weight), 3);
            s.Length = Math.Round(ps.Where(p => p.Slot == Blade || p.Slot == Handle).Sum(p => p.Length), 1);
            s.Breadth = Math.Round(ps.Max(p => p.Breadth), 1);
            double accuracy = ps.Sum(p => p.Accuracy);
            s.Handling = Math.Round(Math.Max(10, Math.Min(120, 110 - s.Weight * 12 - s.Length / 8 + accuracy)), 2);
            switch (def.Family)
            {
                case WeaponFamily.Melee:
                    double reach = 0.8 + 0.2 * Math.Min(3, s.Length / 80);
                    double swing = Math.Max(head?.Cut ?? 0, head?.Blunt ?? 0);
                    s.SwingDamage = Math.Round(swing * reach * (1 + 0.05 * s.Weight), 2);
                    s.SwingKind = swing <= 0 ? DamageKind.Undefined : (head.Cut >= head.Blunt ? DamageKind.Cut : DamageKind.Blunt);
                    s.ThrustDamage = Math.Round((head?.Pierce ?? 0) * (1 + 0.03 * s.Weight), 2);
                    s.ThrustKind = s.ThrustDamage > 0 ? DamageKind.Pierce : DamageKind.Undefined;
                    s.SwingSpeed = swing > 0 ? Math.Round(Math.Max(30, 110 - s.Weight * 10 - s.Length / 10), 2) : 0;
                    s.ThrustSpeed = s.ThrustDamage > 0 ? Math.Round(Math.Max(30, 105 - s.Weight * 6 - s.Length / 20), 2) : 0;
                    break;
                case WeaponFamily.Thrown:
                    s.MissileDamage = Math.Round(Math.Max(head?.Pierce ?? 0, head?.Cut ?? 0) * (1 + 0.2 * s.Weight), 2);
                    s.MissileKind = (head?.Pierce ?? 0) >= (head?.Cut ?? 0) ? DamageKind.Pierce : DamageKind.Cut;
                    s.MissileSpeed = Math.Round(Math.Max(12, 30 - s.Weight * 6), 2);
                    s.Accuracy = Math.Round(70 + accuracy, 2);
                    s.Range = Math.Round(s.MissileSpeed * 1.5, 1);
                    break;
                case WeaponFamily.Shield:
                    s.HitPoints = Math.Round(ps.Sum(p => p.Toughness), 1);
                    s.SwingDamage = Math.Round(s.Weight * Math.Max(1, At(Handle)?.Blunt ?? 1), 2);
                    s.SwingKind = DamageKind.Blunt;
                    break;
                case WeaponFamily.Bow:
                case WeaponFamily.Crossbow:
                    double draw = (head?.Draw ?? 0) * (At(Guard)?.Draw ?? 100) / 100;
                    if (def.Family == WeaponFamily.Crossbow) draw = Math.Min(draw, At(Pommel)?.Cap ?? draw);
                    s.MissileDamage = Math.Round(draw / (def.Family == WeaponFamily.Bow ? 3.5 : 7), 2);
                    s.MissileKind = DamageKind.Pierce;
                    s.MissileSpeed = Math.Round(30 + draw / (def.Family == WeaponFamily.Bow ? 3 : 6), 2);
                    s.DrawSpeed = Math.Round(Math.Max(10, 100 - draw / (def.Family == WeaponFamily.Bow ? 2 : 5)), 2);
                    s.Accuracy = Math.Round(70 + accuracy, 2);
                    s.Range = Math.Round(s.MissileSpeed * 2.5, 1);
                    break;
                case WeaponFamily.Ammo:
                    s.MissileDamage = Math.Round(head?.Pierce ?? 0, 2);
                    s.MissileKind = DamageKind.Pierce;
                    s.Accuracy = Math.Round(accuracy, 2);
                    break;
            }
            return s;
        }

        /// <summary>The average part tier, moved by how well the weapon handles: 1 to just under 6.</summary>
        public static double TierScore(WeaponClass c, WeaponStats stats, IList<string> parts)
            => Math.Max(1, Math.Min(5.99, AveragePartTier(parts) + ((stats?.Handling ?? 70) - 70) / 200));
        public static int WeaponTier(double score) => Math.Max(1, Math.Min(5, (int)Math.Floor(score + 1e-9)));
        static readonly double[] QualityValue = { 0.7, 1, 1.3, 1.8, 2.6 };
        static readonly double[] QualityDamage = { 0.92, 1, 1.05, 1.1, 1.15 };
        /// <summary>50 denars a tier-score squared, more for two-handed and launcher classes, times the quality.</summary>
        public static long Value(WeaponClass c, double tierScore, WeaponQuality quality)
        {
            var def = ClassDef(c);
            double kind = def == null ? 1 : def.Family == WeaponFamily.Ammo ? 0.6 : def.BothHands ? 1.4 : 1;
            return Math.Max(1, (long)Math.Round(50 * tierScore * tierScore * kind * QualityValue[Math.Max(0, Math.Min(4, (int)quality))]));
        }
        /// <summary>The stats after the work: damage and a shield's hit points scale with quality; the edge and tip perks add 2% to swing and thrust.</summary>
        public static WeaponStats Finished(WeaponStats stats, WeaponQuality quality, bool edge, bool tip)
        {
            var s = stats.Copy();
            double q = QualityDamage[Math.Max(0, Math.Min(4, (int)quality))];
            s.SwingDamage = Math.Round(s.SwingDamage * q * (edge ? 1.02 : 1), 2);
            s.ThrustDamage = Math.Round(s.ThrustDamage * q * (tip ? 1.02 : 1), 2);
            s.MissileDamage = Math.Round(s.MissileDamage * q, 2);
            s.HitPoints = Math.Round(s.HitPoints * q, 1);
            return s;
        }

        // ---------------- the work at the anvil ----------------

        /// <summary>
        /// How the anvil plays for a smith of this skill on a design this hard: more skill than
        /// difficulty widens the windows and slows the marks. The best quality needs skill over
        /// difficulty, and masterwork and legendary need parts averaging tier 3.5 and 4.5 (4 with
        /// the legendary perk). Working alone never beats Common.
        /// </summary>
        public static ForgingSetup Setup(int skill, int difficulty, double averageTier, Func<string, bool> hasPerk)
        {
            double ease = Math.Max(-1, Math.Min(1, (skill - difficulty) / 100.0));
            var s = new ForgingSetup
            {
                Strikes = 3 + (int)Math.Round(Math.Max(1, averageTier)),
                Window = Math.Round(0.12 + 0.06 * ease + (hasPerk("perk.smith.master") ? 0.03 : 0), 4),
                Speed = Math.Round(1.2 - 0.3 * ease, 4),
                HeatLow = Math.Round(0.55 - 0.05 * ease, 4), HeatHigh = Math.Round(0.75 + 0.05 * ease, 4), HeatSeconds = 3, Cooling = 0.25,
                QuenchSpeed = Math.Round(0.6 - 0.15 * ease, 4), QuenchCentre = 0.7,
                ScoreBonus = hasPerk("perk.smith.experienced") ? 0.05 : 0,
                AutoQuality = ease >= 0 ? WeaponQuality.Common : WeaponQuality.Crude,
            };
            s.Perfect = Math.Round(s.Window / 3, 4);
            var best = ease >= 0.5 ? WeaponQuality.Legendary : ease >= 0 ? WeaponQuality.Masterwork : ease >= -0.25 ? WeaponQuality.Fine : WeaponQuality.Common;
            if (best == WeaponQuality.Legendary && averageTier < (hasPerk("perk.smith.legendary") ? 4 : 4.5)) best = WeaponQuality.Masterwork;
            if (best == WeaponQuality.Masterwork && averageTier < 3.5) best = WeaponQuality.Fine;
            s.Ceiling = best;
            return s;
        }
        /// <summary>1 for a blow within the perfect band, falling to 0.5 at the window's edge, 0 outside it.</summary>
        public static double HitAccuracy(double offset, double window, double perfect)
        {
            offset = Math.Abs(offset);
            if (offset <= perfect) return 1;
            return offset > window ? 0 : 1 - 0.5 * (offset - perfect) / Math.Max(1e-9, window - perfect);
        }
        /// <summary>"" when the work fits the setup: a heat share, one offset a blow, and a quench offset, each within 0..1.</summary>
        public static string WorkReason(ForgingWork work, ForgingSetup setup)
        {
            if (work == null) return "";
            bool Unit(double v) => !double.IsNaN(v) && v >= 0 && v <= 1;
            return setup != null && Unit(work.Heat) && Unit(work.QuenchOffset) && work.StrikeOffsets != null
                && work.StrikeOffsets.Count == setup.Strikes && work.StrikeOffsets.All(Unit) ? "" : "That work does not fit this design.";
        }
        /// <summary>0..1: heat counts 30%, the blows 50%, the quench 20%, plus the experienced perk's 5%. No work at all scores 1 against the steady ceiling.</summary>
        public static double WorkScore(ForgingWork work, ForgingSetup setup)
        {
            if (work == null || setup == null) return 1;
            double blows = work.StrikeOffsets == null || work.StrikeOffsets.Count == 0 ? 0 : work.StrikeOffsets.Average(o => HitAccuracy(o, setup.Window, setup.Perfect));
            double quench = Math.Max(0, 1 - work.QuenchOffset / 0.3);
            return Math.Max(0, Math.Min(1, (0.3 * work.Heat + 0.5 * blows + 0.2 * quench) * (1 + setup.ScoreBonus)));
        }
        /// <summary>The ceiling for a score of 0.9 or more, a grade less from 0.7, two from 0.45, and crude below.</summary>
        public static WeaponQuality QualityFor(double score, WeaponQuality ceiling)
        {
            int drop = score >= 0.9 - 1e-9 ? 0 : score >= 0.7 ? 1 : score >= 0.45 ? 2 : 9;
            return (WeaponQuality)Math.Max(0, (int)ceiling - drop);
        }

        // ---------------- orders ----------------

        /// <summary>The smithing a town order's first slots ask for, before a random spread; later slots follow your best smith.</summary>
        public static readonly int[] OrderBandLow = { 0, 30, 70, 120 };
        /// <summary>The stats an order of the class is judged on, by name.</summary>
        public static string[] OrderStatNames(WeaponClassDef def)
        {
            switch (def?.Family)
            {
                case WeaponFamily.Melee: return new[] { "Swing damage", "Thrust damage", "Swing speed", "Thrust speed", "Handling" };
                case WeaponFamily.Shield: return new[] { "Hit points", "Bash" };
                case WeaponFamily.Ammo: return new[] { "Damage", "Accuracy" };
                case null: return new string[0];
                default: return new[] { "Missile damage", "Missile speed", "Accuracy" };
            }
        }
        public static double[] OrderStatValues(WeaponClassDef def, WeaponStats s)
        {
            s = s ?? new WeaponStats();
            switch (def?.Family)
            {
                case WeaponFamily.Melee: return new[] { s.SwingDamage, s.ThrustDamage, s.SwingSpeed, s.ThrustSpeed, s.Handling };
                case WeaponFamily.Shield: return new[] { s.HitPoints, s.SwingDamage };
                case WeaponFamily.Ammo: return new[] { s.MissileDamage, s.Accuracy };
                case null: return new double[0];
                default: return new[] { s.MissileDamage, s.MissileSpeed, s.Accuracy };
            }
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
