/*
 * Holds the campaign's herd and answers questions about it: lookups, breed names, quality, current
 * stats, market value and rider bonds, all read from the shared CampaignState through the host
 * Campaign. Each player command (assign, unassign, ride or walk, rename, geld) pairs a Reason
 * method that returns an empty string when the action is allowed with an action method that
 * re-checks that reason, changes the state and calls Touch. Many paths read the herd collections
 * without null checks, so EnsureHorseFields should run first. New animals come from CreateHorse,
 * which rolls sex, coat and stats around the breed means using a clamped Gaussian.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The herd: breeds, bonds and riding assignments.</summary>
    internal sealed class HorsesSystem
    {
        /// <summary>
        /// Host campaign; State is re-read from it on every access, so a replaced state object is
        /// picked up.
        /// </summary>
        private readonly Campaign C;

        internal HorsesSystem(Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;

        /// <summary>
        /// Replaces every null herd collection, bond map, foal trait list and hero mount id with an
        /// empty one, so later code can skip null checks; n records whether anything changed, and
        /// Touch is called only in that case.
        /// </summary>
        public void EnsureHorseFields()
        {
            bool n = false;
            if (State.Horses == null)
            {
                State.Horses = new HorsesState();
                n = true;
            }

            HorsesState h = State.Horses;
            if (h.Horses == null)
            {
                h.Horses = new SortedDictionary<string, HorseState>(StringComparer.Ordinal);
                n = true;
            }

            if (h.StudFarms == null)
            {
                h.StudFarms = new List<StudFarmState>();
                n = true;
            }

            if (h.MarketPeriods == null)
            {
                h.MarketPeriods = new SortedDictionary<string, long>(StringComparer.Ordinal);
                n = true;
            }

            if (h.TravelRidingToday == null)
            {
                h.TravelRidingToday = new SortedDictionary<string, double>(StringComparer.Ordinal);
                n = true;
            }

            // Null horse entries are skipped, not removed.
            foreach (HorseState horse in h.Horses.Values)
            {
                if (horse == null)
                {
                    continue;
                }

                if (horse.Bond == null)
                {
                    horse.Bond = new SortedDictionary<string, double>(StringComparer.Ordinal);
                    n = true;
                }

                if (horse.FoalSireTraits == null)
                {
                    horse.FoalSireTraits = new List<double>();
                    n = true;
                }
            }

            // An empty string, never null, means no mount; other methods test it with
            // IsNullOrEmpty or compare ids.
            foreach (Hero hero in State.Heroes)
            {
                if (hero.MountId == null)
                {
                    hero.MountId = "";
                    n = true;
                }
            }

            // Runs once per save: player-clan heroes and companions that have skills but no riding
            // entry get 15, while heroes with null Skills or an existing riding value are left
            // alone; the flag is set even when no hero changed.
            if (!h.RidingInitialized)
            {
                foreach (Hero hero in State.Heroes)
                {
                    if (hero.Skills == null || hero.Skills.ContainsKey("riding"))
                    {
                        continue;
                    }

                    if (hero.ClanId == State.PlayerClanId || hero.Occupation == HeroOccupation.Companion)
                    {
                        hero.Skills["riding"] = 15;
                    }
                }

                h.RidingInitialized = true;
                n = true;
            }

            if (n)
            {
                State.Touch();
            }
        }

        /// <summary>
        /// Returns null for an empty id, a missing herd or an unknown id.
        /// </summary>
        public HorseState Horse(string id)
        {
            HorsesState h = State.Horses;
            return !string.IsNullOrEmpty(id) && h?.Horses != null && h.Horses.TryGetValue(id, out HorseState horse) ? horse : null;
        }

        public static HorseBreedDef BreedOf(HorseState horse)
        {
            return Horses.Breed(horse?.BreedId ?? "");
        }

        /// <summary>
        /// A cross-breed shows both names joined by ×; a cross id equal to the main breed shows one
        /// name.
        /// </summary>
        public string BreedName(HorseState horse)
        {
            HorseBreedDef breed = BreedOf(horse);
            HorseBreedDef cross = Horses.Breed(horse?.CrossBreedId ?? "");
            return breed == null
                ? "Unknown breed"
                : cross != null && cross.Id != breed.Id ? breed.Name + " × " + cross.Name : breed.Name;
        }

        public double HorseAge(HorseState horse)
        {
            return Horses.AgeYears(horse, State.Clock.Day);
        }

        public int HorseLevel(HorseState horse)
        {
            return Horses.TrainingLevel(horse?.Experience ?? 0);
        }

        public double HorseBond(HorseState horse, string heroId)
        {
            // A missing bond entry counts as 0; stored values are clamped to 0..100.
            return horse?.Bond != null && heroId != null && horse.Bond.TryGetValue(heroId, out double bond)
                ? Math.Max(0, Math.Min(100, bond))
                : 0;
        }

        /// <summary>How good a horse is within its breed, as a factor: each base stat against its
        /// breed mean, averaged over five — 1.0 is average.</summary>
        public static double HorseQualityRatio(HorseState horse)
        {
            HorseBreedDef breed = BreedOf(horse);
            // Charge and Stamina divisors are floored at 1. Example: every stat 10% above the
            // breed mean gives 1.1.
            return breed == null
                ? 1d
                : (horse.Speed / breed.Speed + horse.Manoeuvre / breed.Manoeuvre + horse.Charge / Math.Max(1, breed.Charge)
                    + horse.HitPoints / breed.HitPoints + horse.Stamina / Math.Max(1, breed.Stamina)) / 5d;
        }

        public static string HorseQuality(HorseState horse)
        {
            return Horses.QualityName(HorseQualityRatio(horse));
        }

        /// <summary>Base stats through age, training and condition — what the horse is worth today.</summary>
        public HorseStats HorseCurrentStats(HorseState horse)
        {
            if (horse == null)
            {
                return new HorseStats();
            }

            // Age and condition scale every stat; training scales Manoeuvre and Charge fully,
            // Speed at half strength and HitPoints and Stamina not at all. Example: a training
            // bonus of 1.2 gives Speed 1 + 0.2 × 0.5 = 1.1.
            double age = Horses.AgeFactor(HorseAge(horse));
            double condition = Horses.ConditionFactor(horse.Condition, horse.Injury);
            double training = Horses.TrainingBonus(HorseLevel(horse));
            return new HorseStats
            {
                Speed = horse.Speed * age * condition * (1d + (training - 1d) * 0.5),
                Manoeuvre = horse.Manoeuvre * age * condition * training,
                Charge = horse.Charge * age * condition * training,
                HitPoints = horse.HitPoints * age * condition,
                Stamina = horse.Stamina * age * condition
            };
        }

        /// <summary>How hard the horse is to ride for this hero.</summary>
        public int HorseDifficulty(HorseState horse, Hero rider)
        {
            // With no horse, temperament defaults to 50; with no rider, bond is 0 and the steady
            // seat perk is off.
            return Horses.Difficulty(BreedOf(horse), horse?.Temperament ?? 50, HorseLevel(horse), HorseBond(horse, rider?.Id), rider != null && C.HasHeroPerk(rider, "perk.riding.steady_seat"));
        }

        /// <summary>The player's hero riding this horse, if any.</summary>
        public Hero HorseRider(HorseState horse)
        {
            if (horse == null)
            {
                return null;
            }

            // Returns the first living player-clan hero whose MountId matches. Unlike HeroMount,
            // it does not check where the horse is.
            foreach (Hero hero in State.Heroes)
            {
                if (hero.MountId == horse.Id && hero.ClanId == State.PlayerClanId && hero.State != HeroState.Dead)
                {
                    return hero;
                }
            }

            return null;
        }

        public IEnumerable<HorseState> PartyHorses(Party party)
        {
            HorsesState h = State.Horses;
            // Filtered lazily, so enumeration reflects the herd as it is at that moment.
            return party != null && h?.Horses != null ? h.Horses.Values.Where(delegate (HorseState horse) { return horse != null && horse.Place == HorsePlace.Party && horse.PlaceId == party.Id; }) : Enumerable.Empty<HorseState>();
        }

        public IEnumerable<HorseState> ClanHorses()
        {
            HorsesState h = State.Horses;
            // Every horse not for sale counts as the clan's, wherever it stands.
            return h?.Horses != null ? h.Horses.Values.Where(delegate (HorseState horse) { return horse != null && horse.Place != HorsePlace.Market; }) : Enumerable.Empty<HorseState>();
        }

        public HorseState HeroMount(Hero hero)
        {
            HorseState horse = Horse(hero?.MountId);
            // A mount id counts only while the horse travels with the hero's own party; a horse
            // left elsewhere yields null, although MountId stays set.
            return horse != null && horse.Place == HorsePlace.Party && horse.PlaceId == hero.PartyId ? horse : null;
        }

        /// <summary>Why a hero cannot ride this horse right now ("" when they can).</summary>
        public string HorseRideReason(HorseState horse, Hero hero)
        {
            // Checks run in a fixed order and the first failure wins. A null hero skips the
            // archetype and skill checks, which leaves a verdict on the horse alone.
            HorseBreedDef breed = BreedOf(horse);
            if (horse == null || breed == null)
            {
                return "Unknown horse.";
            }

            if (breed.Kind == HorseKind.Pack)
            {
                return horse.Name + " is a pack animal, not a warhorse.";
            }

            double years = HorseAge(horse);
            if (years < Horses.WorkingAge(breed.Kind))
            {
                return horse.Name + " is too young to ride (" + years.ToString("0.#", CultureInfo.InvariantCulture) + " years).";
            }

            if (!Horses.Rideable(horse.Injury))
            {
                return horse.Name + " is " + Horses.InjuryName(horse.Injury).ToLowerInvariant() + " (" + horse.InjuryDays + " days).";
            }

            if (hero != null && !RidingArchetype(hero))
            {
                return hero.Name + "'s archetype cannot ride.";
            }

            int difficulty = HorseDifficulty(horse, hero);
            // The born-in-the-saddle perk waives the skill requirement entirely.
            if (hero != null && !C.HasHeroPerk(hero, "perk.riding.born_in_the_saddle") && hero.Skill("riding") < difficulty)
            {
                return hero.Name + " needs " + difficulty + " Riding for " + horse.Name + " (has " + hero.Skill("riding") + ").";
            }

            return "";
        }

        public bool RidingArchetype(Hero hero)
        {
            UnitDef unit = C.UnitDef(hero?.UnitId ?? "");
            // Needs a known unit definition that passes both the equipment archetype check and the
            // wardrobe check.
            return unit != null && EquipmentCatalog.SupportsArchetype(unit) && Campaign.SupportsWardrobe(unit);
        }

        public bool HeroRides(Hero hero)
        {
            // All must hold: in the saddle, player clan, mount with the hero's own party, and no
            // objection from HorseRideReason.
            return hero != null && !hero.Dismounted && hero.ClanId == State.PlayerClanId
                && HeroMount(hero) is HorseState horse && HorseRideReason(horse, hero).Length == 0;
        }

        /// <summary>A horse someone could ride that nobody does — a spare remount for the hero who lost theirs.</summary>
        internal bool SpareRidingHorse(HorseState horse)
        {
            HorseBreedDef breed = BreedOf(horse);
            // Repeats the horse-only checks of HorseRideReason and adds that nobody actually rides
            // the horse.
            return breed != null && breed.Kind != HorseKind.Pack && HorseAge(horse) >= Horses.WorkingAge(breed.Kind)
                && Horses.Rideable(horse.Injury) && !HeroRidesHorse(horse);
        }

        internal bool HeroRidesHorse(HorseState horse)
        {
            Hero rider = HorseRider(horse);
            // A hero who holds the mount id but walks, or fails a ride check, does not count, so
            // that horse still counts as spare.
            return rider != null && HeroMount(rider) == horse && HeroRides(rider);
        }

        /// <summary>What the horse would fetch today: the breed anchor times
        /// mounted quality, age, training and temperament. Condition marks it down.</summary>
        public long HorseValue(HorseState horse)
        {
            HorseBreedDef breed = BreedOf(horse);
            if (breed == null)
            {
                return 0;
            }

            // Quality is floored at 0.5 and raised to the power 2.5: a ratio of 1.2 gives about
            // 1.58, and 0.8 gives about 0.57.
            double quality = Math.Pow(Math.Max(0.5, HorseQualityRatio(horse)), 2.5);
            double years = HorseAge(horse);
            // The age factor rises from 0.35 under one year to full price from three through
            // twelve years, then falls to 0.3 past twenty.
            double age = years < 1d ? 0.35 : years < 2d ? 0.55 : years < 3d ? 0.8
                : years <= 12d ? 1d : years <= 16d ? 0.75 : years <= 20d ? 0.5 : 0.3;
            double training = 1d + 0.12 * HorseLevel(horse);
            // War breeds ignore temperament. Other breeds lose 1% for every 2 points above the
            // breed's temperament, so 30 over gives 0.85; being calmer than the breed adds
            // nothing.
            double temper = breed.Kind == HorseKind.War ? 1d : 1d - Math.Max(0, horse.Temperament - breed.Temperament) / 200d;
            double sex = horse.Sex == HorseSex.Stallion ? 1.1 : horse.Sex == HorseSex.Mare ? 1.05 : 1d;
            double injury = horse.Injury == HorseInjury.Sound ? 1d : horse.Injury == HorseInjury.Bruised ? 0.9
                : horse.Injury == HorseInjury.Lame ? 0.6 : 0.35;
            // Condition, clamped to 0..1, maps to a factor of 0.8..1.0.
            double condition = 0.8 + 0.2 * Math.Max(0, Math.Min(1, horse.Condition));
            // Example: base price 1000, quality ratio 1, age 5, level 0, a gelding at breed
            // temperament, sound and in full condition gives 1000. The result is never below 10.
            return Math.Max(10, (long)Math.Round(breed.BasePrice * quality * age * training * temper * sex * injury * condition));
        }

        internal IEnumerable<Hero> PresentClanHeroes(Party party)
        {
            // Resolves each hero id in the party's troops and drops unknown ids, inactive heroes,
            // other clans and heroes not counted as present.
            return party != null ? party.Troops.Heroes.Select(delegate (string id) { return State.Heroes.Get(id); }).Where(delegate (Hero h) { return h != null && h.State == HeroState.Active && h.ClanId == State.PlayerClanId && Campaign.IsPresentPartyHero(party, h); }) : Enumerable.Empty<Hero>();
        }

        public bool PartyHasRidingPerk(Party party, string perk)
        {
            return PresentClanHeroes(party).Any(delegate (Hero h) { return C.HasHeroPerk(h, perk); });
        }

        public bool ClanHasRidingPerk(string perk)
        {
            // The player hero counts even when not present in the party.
            return PartyHasRidingPerk(State.PlayerParty, perk) || State.PlayerHero != null && C.HasHeroPerk(State.PlayerHero, perk);
        }

        internal string HorseHeroReason(string heroId)
        {
            // Shared gate for the mount commands: a cargo block comes first, then any open
            // encounter, then the hero must be the player or an owned companion who is active and
            // with the party.
            string cargo = C.CargoCommandReason();
            if (cargo.Length > 0)
            {
                return cargo;
            }

            Party party = State.PlayerParty;
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id))
            {
                return "Deal with the encounter first.";
            }

            Hero hero = State.Heroes.Get(heroId ?? "");
            // && binds tighter than ||, so a clan hero passes when they are the player hero or an
            // owned companion.
            if (hero == null || hero.ClanId != State.PlayerClanId || hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero))
            {
                return "Pick yourself or a companion.";
            }

            return hero.State == HeroState.Active && Campaign.IsPresentPartyHero(party, hero) ? "" : "This hero has to be with your party.";
        }

        public string AssignMountReason(string heroId, string horseId)
        {
            string staff = HorseHeroReason(heroId);
            if (staff.Length > 0)
            {
                return staff;
            }

            // Reached only after HorseHeroReason has found this hero.
            Hero hero = State.Heroes.Require(heroId);
            HorseState horse = Horse(horseId);
            // The horse must be in the player's own party; re-assigning the current mount is
            // refused, and anything else goes through the full ride check.
            return horse == null || horse.Place != HorsePlace.Party || horse.PlaceId != State.PlayerPartyId
                ? "Pick a horse from your herd."
                : hero.MountId == horse.Id ? hero.Name + " already rides " + horse.Name + "." : HorseRideReason(horse, hero);
        }

        public CommandResult AssignMount(string heroId, string horseId)
        {
            string problem = AssignMountReason(heroId, horseId);
            if (problem.Length > 0)
            {
                return CommandResult.Fail(problem);
            }

            Hero hero = State.Heroes.Require(heroId);
            HorseState horse = Horse(horseId);
            // The horse's current player-clan rider loses it, so after assignment only one
            // player-clan hero holds this mount id.
            Hero previous = HorseRider(horse);
            if (previous != null)
            {
                previous.MountId = "";
            }

            hero.MountId = horse.Id;
            // Assigning a mount also puts the hero back in the saddle.
            hero.Dismounted = false;
            string text = hero.Name + " now rides " + horse.Name + (previous != null && previous != hero ? " (taken from " + previous.Name + ")" : "") + ".";
            State.AddLog(LogCategory.Info, text, hero.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string UnassignMountReason(string heroId)
        {
            string staff = HorseHeroReason(heroId);
            return staff.Length > 0 ? staff : string.IsNullOrEmpty(State.Heroes.Require(heroId).MountId) ? "This hero has no horse." : "";
        }

        public CommandResult UnassignMount(string heroId)
        {
            string problem = UnassignMountReason(heroId);
            if (problem.Length > 0)
            {
                return CommandResult.Fail(problem);
            }

            Hero hero = State.Heroes.Require(heroId);
            // The horse is looked up before the id is cleared so its name can be reported; an id
            // that no longer resolves reads as "their horse".
            HorseState horse = Horse(hero.MountId);
            hero.MountId = "";
            string text = hero.Name + " returned " + (horse?.Name ?? "their horse") + " to the herd.";
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>Why riding or walking cannot be changed right now ("" when it can).</summary>
        public string SetRidingReason(string heroId, bool ride)
        {
            string staff = HorseHeroReason(heroId);
            if (staff.Length > 0)
            {
                return staff;
            }

            Hero hero = State.Heroes.Require(heroId);
            // When ride equals !Dismounted, the requested mode is already in effect.
            return string.IsNullOrEmpty(hero.MountId) ? "Give this hero a horse first." : ride == !hero.Dismounted ? hero.Name + (ride ? " already rides." : " already goes on foot.") : "";
        }

        public CommandResult SetHeroRiding(string heroId, bool ride)
        {
            string problem = SetRidingReason(heroId, ride);
            if (problem.Length > 0)
            {
                return CommandResult.Fail(problem);
            }

            Hero hero = State.Heroes.Require(heroId);
            // Only the flag changes; the mount stays assigned, so switching back needs no new
            // assignment.
            hero.Dismounted = !ride;
            State.Touch();
            return CommandResult.Success(ride ? hero.Name + " will ride." : hero.Name + " will go on foot and lead their horse.");
        }

        /// <summary>Strip control characters and surrounding whitespace from a typed horse name.</summary>
        internal static string CleanHorseName(string name, string fallback)
        {
            // Control characters are removed anywhere, then the text is trimmed, cut to 24
            // characters and trimmed again so the cut leaves no trailing space. Example: "
            // Star\tlight  " becomes "Starlight"; all whitespace gives the fallback.
            string clean = new string((name ?? "").Where(delegate (char ch) { return !char.IsControl(ch); }).ToArray()).Trim();
            return clean.Length == 0 ? fallback : clean.Length <= 24 ? clean : clean.Substring(0, 24).Trim();
        }

        public string RenameHorseReason(string horseId, string name)
        {
            HorseState horse = Horse(horseId);
            return horse == null || horse.Place == HorsePlace.Market
                ? "Choose one of your horses."
                : CleanHorseName(name, "").Length == 0 ? "Enter a name." : CleanHorseName(name, "") == horse.Name ? horse.Name + " already has this name." : "";
        }

        public CommandResult RenameHorse(string horseId, string name)
        {
            string problem = RenameHorseReason(horseId, name);
            if (problem.Length > 0)
            {
                return CommandResult.Fail(problem);
            }

            HorseState horse = Horse(horseId);
            string previous = horse.Name;
            // The fallback never applies here, because RenameHorseReason has already rejected
            // names that clean to nothing.
            horse.Name = CleanHorseName(name, horse.Name);
            State.Touch();
            return CommandResult.Success(previous + " is now called " + horse.Name + ".");
        }

        /// <summary>Why one of your stallions cannot be gelded right now ("" when it can).</summary>
        public string GeldReason(string horseId)
        {
            HorseState horse = Horse(horseId);
            // The horse's place picks the check: another party is refused, a stud uses
            // StudVisitReason, and any other place uses the player hero's command gate.
            return horse == null || horse.Place == HorsePlace.Market
                ? "Choose one of your horses."
                : horse.Sex != HorseSex.Stallion
                    ? "Only stallions can be gelded."
                    : horse.Place == HorsePlace.Party && horse.PlaceId != State.PlayerPartyId
                        ? "That horse is with another party."
                        : horse.Place == HorsePlace.Stud ? C.StudVisitReason(horse.PlaceId) : HorseHeroReason(State.PlayerHeroId);
        }

        public CommandResult GeldHorse(string horseId)
        {
            string problem = GeldReason(horseId);
            if (problem.Length > 0)
            {
                return CommandResult.Fail(problem);
            }

            HorseState horse = Horse(horseId);
            horse.Sex = HorseSex.Gelding;
            // Temperament drops 15 points, floored at 0. For non-war breeds this also shrinks the
            // temperament markdown in HorseValue.
            horse.Temperament = Math.Max(0, horse.Temperament - 15);
            State.Touch();
            return CommandResult.Success(horse.Name + " was gelded. He is calmer now.");
        }

        internal string NewHorseId()
        {
            // Post-increment: the id takes the current number and the counter then advances, so
            // ids do not repeat while the counter is saved. State.Horses must already exist.
            return "horse." + State.Horses.NextHorseNumber++.ToString(CultureInfo.InvariantCulture);
        }

        internal static double Gaussian(RandomStream rng)
        {
            // Box–Muller: two uniform draws become one standard normal value; u1 is floored at
            // 1e-12 so Log never receives zero.
            double u1 = Math.Max(1e-12, rng.NextDouble());
            double u2 = rng.NextDouble();
            return Math.Sqrt(-2d * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        internal static double Vary(double mean, double spread, double bias, RandomStream rng)
        {
            // Scales the mean by 1 + bias + spread × z and clamps it to ±30% of the mean. Example:
            // mean 50, bias 0.1, spread 0.05 and z = 2 give 60, inside 35..65.
            return Math.Max(mean * 0.7, Math.Min(mean * 1.3, mean * (1d + bias + spread * Gaussian(rng))));
        }

        internal HorseState CreateHorse(HorseBreedDef breed, RandomStream rng, double ageYears, double qualityBias, string origin, bool assignId = true)
        {
            // One roll decides sex: below 0.3 stallion, below 0.65 gelding, otherwise mare, which
            // is 30/35/35 percent.
            double roll = rng.NextDouble();
            HorseState horse = new HorseState
            {
                Id = assignId ? NewHorseId() : "",
                Name = Horses.RandomName(rng),
                BreedId = breed.Id,
                Sex = roll < 0.3 ? HorseSex.Stallion : roll < 0.65 ? HorseSex.Gelding : HorseSex.Mare,
                Coat = breed.Coats[rng.Range(0, breed.Coats.Length)],
                BornDay = State.Clock.Day - (long)Math.Round(ageYears * 84d),
                Speed = Math.Round(Vary(breed.Speed, breed.Spread, qualityBias, rng), 2),
                Manoeuvre = Math.Round(Vary(breed.Manoeuvre, breed.Spread, qualityBias, rng), 2),
                Charge = Math.Round(Vary(breed.Charge, breed.Spread * 1.3, qualityBias, rng), 2),
                HitPoints = Math.Round(Vary(breed.HitPoints, breed.Spread, qualityBias, rng), 1),
                Stamina = Math.Round(Math.Min(100, Vary(breed.Stamina, breed.Spread, qualityBias, rng)), 2),
                Temperament = Math.Max(0, Math.Min(100, breed.Temperament + (int)Math.Round(Gaussian(rng) * 10))),
                Condition = 1,
                AcquiredDay = State.Clock.Day,
                Origin = origin ?? ""
            };
            if (horse.Sex == HorseSex.Gelding)
            {
                // Horses born geldings start 10 points calmer, floored at 0.
                horse.Temperament = Math.Max(0, horse.Temperament - 10);
            }

            return horse;
        }
    }
}
