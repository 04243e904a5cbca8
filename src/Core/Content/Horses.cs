/*
 * The horse breeds the campaign knows. A horse is born from its breed: its stats vary around
 * the breed's means by the breed's spread, and its coat is one of the breed's. Horses sits in
 * TabsBannerlord.Core rather than Content, because a file with `using static LedgerAccount`
 * would otherwise find two things called Horses (LedgerAccount.Horses); the enclosing namespace
 * is searched before imported ones, so every Core file reaches this class without a using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Content
{
    public enum HorseKind { Riding, War, Pack }

    public sealed class HorseBreedDef
    {
        public string Id = "", Name = "", Description = "";
        public HorseKind Kind;
        /// <summary>Culture ids whose lords ride the breed.</summary>
        public string[] Cultures = new string[0];
        /// <summary>Heavy-built; passed on to battle mounts (MountSpec.Heavy).</summary>
        public bool Heavy;
        /// <summary>Body size against an ordinary horse (1).</summary>
        public double Size = 1;
        /// <summary>Means a foal's stats are drawn around; Spread is the relative deviation.</summary>
        public double Speed, Manoeuvre, Charge, HitPoints, Stamina, Spread;
        public int Temperament;
        /// <summary>An average sound five-year-old gelding's price.</summary>
        public long BasePrice;
        /// <summary>Indexes into the coat palette: 0 bay, 1 chestnut, 2 black, 3 grey, 4 dun, 5 palomino, 6 white, 7 piebald.</summary>
        public int[] Coats = new int[0];
    }
}

namespace TabsBannerlord.Core
{
    public static class Horses
    {
        public static readonly IReadOnlyList<HorseBreedDef> Breeds = new[]
        {
            new HorseBreedDef { Id = "breed.rouncey", Name = "Rouncey", Kind = HorseKind.Riding, Cultures = new[] { "culture.north", "culture.raiders" },
                Speed = 44, Manoeuvre = 46, Charge = 14, HitPoints = 190, Stamina = 75, Spread = 0.08, Temperament = 40, BasePrice = 700, Coats = new[] { 0, 1, 2, 4, 7 },
                Description = "A sturdy all-purpose mount: steady on the march and forgiving in a fight." },
            new HorseBreedDef { Id = "breed.courser", Name = "Courser", Kind = HorseKind.Riding, Cultures = new[] { "culture.north" }, Size = 1.02,
                Speed = 52, Manoeuvre = 50, Charge = 16, HitPoints = 180, Stamina = 70, Spread = 0.07, Temperament = 55, BasePrice = 1400, Coats = new[] { 0, 1, 2, 3 },
                Description = "Long-legged and quick, bred for riders who must outrun trouble." },
            new HorseBreedDef { Id = "breed.destrier", Name = "Destrier", Kind = HorseKind.War, Cultures = new[] { "culture.north" }, Heavy = true, Size = 1.12,
                Speed = 40, Manoeuvre = 38, Charge = 30, HitPoints = 280, Stamina = 65, Spread = 0.06, Temperament = 70, BasePrice = 3200, Coats = new[] { 2, 3, 0, 6 },
                Description = "A massive warhorse, trained to charge into a line of spears without flinching." },
            new HorseBreedDef { Id = "breed.sand_runner", Name = "Sand Runner", Kind = HorseKind.Riding, Cultures = new[] { "culture.south" }, Size = 0.96,
                Speed = 54, Manoeuvre = 56, Charge = 12, HitPoints = 165, Stamina = 85, Spread = 0.07, Temperament = 60, BasePrice = 1600, Coats = new[] { 3, 1, 5, 6 },
                Description = "A light, hot-blooded southern horse that covers long distances on little water." },
            new HorseBreedDef { Id = "breed.sun_charger", Name = "Sun Charger", Kind = HorseKind.War, Cultures = new[] { "culture.south" }, Heavy = true, Size = 1.06,
                Speed = 46, Manoeuvre = 44, Charge = 26, HitPoints = 250, Stamina = 70, Spread = 0.06, Temperament = 65, BasePrice = 2800, Coats = new[] { 0, 3, 5, 2 },
                Description = "A deep-chested southern warhorse, quicker than a destrier though less massive." },
            new HorseBreedDef { Id = "breed.hill_pony", Name = "Hill Pony", Kind = HorseKind.Riding, Cultures = new[] { "culture.raiders", "culture.north" }, Size = 0.9,
                Speed = 40, Manoeuvre = 54, Charge = 9, HitPoints = 160, Stamina = 90, Spread = 0.09, Temperament = 35, BasePrice = 450, Coats = new[] { 4, 0, 2, 7 },
                Description = "Small, hardy and sure-footed on ground where bigger horses stumble." },
            new HorseBreedDef { Id = "breed.sumpter", Name = "Sumpter", Kind = HorseKind.Pack, Cultures = new[] { "culture.north", "culture.south", "culture.raiders" }, Size = 0.98,
                Speed = 34, Manoeuvre = 30, Charge = 8, HitPoints = 200, Stamina = 80, Spread = 0.08, Temperament = 30, BasePrice = 350, Coats = new[] { 0, 4, 2, 7 },
                Description = "A patient pack horse that carries baggage and feed, not riders." },
            new HorseBreedDef { Id = "breed.mule", Name = "Mule", Kind = HorseKind.Pack, Cultures = new[] { "culture.south" }, Size = 0.92,
                Speed = 32, Manoeuvre = 34, Charge = 7, HitPoints = 210, Stamina = 95, Spread = 0.07, Temperament = 45, BasePrice = 400, Coats = new[] { 4, 0, 2 },
                Description = "Stubborn and tireless: it carries more than its size suggests and shrugs off poor feed." },
        };

        public sealed class Coat { public string Name = "", Color = ""; }
        /// <summary>The coat palette in the order HorseBreedDef.Coats indexes it: bay, chestnut, black, grey, dun, palomino, white, piebald.</summary>
        public static readonly Coat[] Coats =
        {
            new Coat { Name = "Bay", Color = "#6b3a1f" }, new Coat { Name = "Chestnut", Color = "#8e4a22" }, new Coat { Name = "Black", Color = "#1d1a18" },
            new Coat { Name = "Grey", Color = "#9c9a96" }, new Coat { Name = "Dun", Color = "#b48f5a" }, new Coat { Name = "Palomino", Color = "#d9b45f" },
            new Coat { Name = "White", Color = "#e8e4dc" }, new Coat { Name = "Piebald", Color = "#4a4440" },
        };
        public static string CoatName(int coat) => coat >= 0 && coat < Coats.Length ? Coats[coat].Name : "Odd-coloured";

        /// <summary>A horse year is 84 days.</summary>
        public const double DaysPerYear = 84;
        public static double AgeYears(State.HorseState horse, long day) => horse == null ? 0 : Math.Max(0, (day - horse.BornDay) / DaysPerYear);
        public static string AgeStage(double years) => years < 1 ? "foal" : years < 4 ? "young" : years <= 12 ? "prime" : years <= 18 ? "ageing" : "old";
        /// <summary>Young horses grow into their stats by four, keep them until twelve and lose 4% a year after, to half.</summary>
        public static double AgeFactor(double years) => years < 4 ? 0.6 + 0.1 * Math.Max(0, years) : years <= 12 ? 1 : Math.Max(0.5, 1 - 0.04 * (years - 12));
        public static double ConditionFactor(double condition, State.HorseInjury injury)
            => (0.7 + 0.3 * Math.Max(0, Math.Min(1, condition))) * (injury == State.HorseInjury.Sound ? 1 : injury == State.HorseInjury.Bruised ? 0.9 : injury == State.HorseInjury.Lame ? 0.6 : 0.3);
        public static readonly string[] TrainingNames = { "Green", "Broken", "Schooled", "Trained", "Seasoned", "Veteran" };
        /// <summary>Experience each training level starts at.</summary>
        public static readonly double[] TrainingThresholds = { 0, 100, 250, 500, 900, 1500 };
        public static int TrainingLevel(double experience) { int l = 0; while (l + 1 < TrainingThresholds.Length && experience >= TrainingThresholds[l + 1]) l++; return l; }
        /// <summary>+3% a training level.</summary>
        public static double TrainingBonus(int level) => 1 + 0.03 * level;
        /// <summary>The riding skill a horse asks: its temper over 30, 30 more for a war horse, 6 less a training level, less a fifth of the bond and 15 with a steady seat.</summary>
        public static int Difficulty(HorseBreedDef breed, int temperament, int level, double bond, bool steadySeat)
            => Math.Max(0, (int)Math.Round(temperament - 30 + (breed?.Kind == HorseKind.War ? 30 : 0) - 6 * level - bond / 5 - (steadySeat ? 15 : 0)));
        public static double WorkingAge(HorseKind kind) => kind == HorseKind.War ? 4 : 3;
        public static bool Rideable(State.HorseInjury injury) => injury == State.HorseInjury.Sound || injury == State.HorseInjury.Bruised;
        public static string InjuryName(State.HorseInjury injury)
            => injury == State.HorseInjury.Sound ? "Sound" : injury == State.HorseInjury.Bruised ? "Bruised" : injury == State.HorseInjury.Lame ? "Lame" : "Gravely hurt";
        /// <summary>A horse's quality against its breed: 1 is average.</summary>
        public static string QualityName(double ratio) => ratio < 0.9 ? "Poor" : ratio < 0.97 ? "Plain" : ratio < 1.04 ? "Good" : ratio < 1.1 ? "Fine" : "Exceptional";
        static readonly string[] Names = { "Ash", "Bramble", "Cinder", "Dusk", "Ember", "Fable", "Gale", "Hazel", "Ivy", "Juniper", "Kestrel", "Lark", "Marigold",
            "Nettle", "Oakheart", "Pepper", "Quill", "Rowan", "Sable", "Thistle", "Umber", "Vesper", "Willow", "Yarrow", "Zephyr", "Storm", "Clover", "Flint" };
        public static string RandomName(Common.RandomStream rng) => Names[rng.Range(0, Names.Length)];

        /// <summary>Null for an unknown, null or empty id.</summary>
        public static HorseBreedDef Breed(string id) => string.IsNullOrEmpty(id) ? null : Breeds.FirstOrDefault(b => b.Id == id);
    }
}
