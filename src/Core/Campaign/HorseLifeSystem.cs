/*
 * The horse trade and the days of a horse: town markets that draw a fresh string of horses each
 * week, buying and selling, stud farms at horse-ranch villages where horses rest, heal, train and
 * breed, and the daily care of every horse: injuries mend, tired horses rest, foals are born.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>The horses travelling with a party: how many, how many carry riders, spare remounts, and what the pack animals carry.</summary>
    public sealed class HerdSummary
    {
        public int Horses, Riders, Remounted, Pack;
        public double PackCapacity;
        /// <summary>Map speed from riders and remounts, and the slowing of a herd with more loose animals than people.</summary>
        public double SpeedFactor = 1, HerdingFactor = 1;
        /// <summary>Feed a day, the share grazing covers where the party is, and what comes out of its food.</summary>
        public double FeedNeed, Grazing, FeedFromFood;
    }

    internal sealed class HorseLifeSystem
    {
        public const int MarketDays = 7, StudPrice = 4000, BaseStudCapacity = 6, BreedingFee = 400;
        private readonly Campaign C;
        internal HorseLifeSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;
        private SortedDictionary<string, HorseState> Herd_ => State.Horses.Horses;

        public static bool IsHorseRanch(Settlement place) => place != null && place.Type == SettlementType.Village && place.Product == "good.horses";
        public static bool HasHorseMarket(Settlement place) => place != null && (place.Type == SettlementType.Town || IsHorseRanch(place));

        /// <summary>A horse is hurt: the worse injury stands and the longer wait, and it loses a fifth of its condition.</summary>
        internal static void Injure(HorseState horse, HorseInjury injury, int days, RandomStream rng)
        {
            if (horse == null) return;
            if (injury > horse.Injury) horse.Injury = injury;
            horse.InjuryDays = Math.Max(horse.InjuryDays, days);
            horse.Condition = Math.Max(0, Math.Round(horse.Condition - 0.2, 3));
        }

        // ---------------- the market ----------------

        /// <summary>The player's gate for the market: the mount commands' gate, in a friendly town or ranch with a market.</summary>
        public string HorseMarketReason()
        {
            string staff = C.HorsesSystem.HorseHeroReason(State.PlayerHeroId);
            if (staff.Length > 0) return staff;
            var place = C.CurrentSettlement();
            return HasHorseMarket(place) && C.CanEnter(State.PlayerParty, place) ? "" : "Buy and sell horses in a friendly town or horse-ranch village.";
        }

        public IEnumerable<HorseState> MarketHorses(string settlementId)
            => Herd_.Values.Where(h => h != null && h.Place == HorsePlace.Market && h.PlaceId == settlementId).OrderBy(h => h.Id, StringComparer.Ordinal);

        /// <summary>
        /// Each market draws a new string once a week: five to seven horses of the breeds its
        /// culture keeps (any riding breed where it keeps none), 3 to 12 years old; what was left
        /// unsold goes.
        /// </summary>
        internal void RestockMarkets()
        {
            long period = State.Clock.Day / MarketDays;
            foreach (var place in State.Settlements.Where(HasHorseMarket).OrderBy(s => s.Id, StringComparer.Ordinal))
            {
                if (State.Horses.MarketPeriods.TryGetValue(place.Id, out long last) && last == period) continue;
                State.Horses.MarketPeriods[place.Id] = period;
                foreach (var old in MarketHorses(place.Id).ToList()) Herd_.Remove(old.Id);
                var rng = new RandomStream("horsemarket|" + place.Id + "|" + period, State.Random.Seed);
                var breeds = Horses.Breeds.Where(b => b.Cultures.Contains(place.CultureId)).ToList();
                if (breeds.Count == 0) breeds = Horses.Breeds.Where(b => b.Kind == HorseKind.Riding).ToList();
                int count = rng.Range(5, 8);
                for (int i = 0; i < count; i++)
                {
                    var horse = C.CreateHorse(breeds[rng.Range(0, breeds.Count)], rng, rng.Range(3.0, 12.0), rng.Range(-0.05, 0.05), "Bought at " + place.Name);
                    horse.Place = HorsePlace.Market; horse.PlaceId = place.Id;
                    horse.Experience = rng.Range(0, 300);
                    Herd_[horse.Id] = horse;
                }
                State.Touch();
            }
        }

        /// <summary>The horse's value, 10% less for a clan with a horse trader.</summary>
        public long HorseBuyPrice(HorseState horse)
            => Math.Max(1, (long)Math.Round(C.HorseValue(horse) * (C.ClanHasRidingPerk("perk.riding.horse_trader") ? 0.9 : 1)));
        /// <summary>A market pays 60% of value, 70% to a horse trader.</summary>
        public long HorseSellPrice(HorseState horse)
            => Math.Max(1, (long)Math.Round(C.HorseValue(horse) * (C.ClanHasRidingPerk("perk.riding.horse_trader") ? 0.7 : 0.6)));

        public EquipmentTradeQuote QuoteHorsePurchase(string horseId)
        {
            var horse = C.Horse(horseId);
            var quote = new EquipmentTradeQuote { Total = horse != null ? HorseBuyPrice(horse) : 0 };
            string why = HorseMarketReason();
            if (why.Length > 0) quote.Reason = why;
            else if (horse == null || horse.Place != HorsePlace.Market || horse.PlaceId != C.CurrentSettlement()?.Id) quote.Reason = "That horse isn't for sale here.";
            else if (State.PlayerClan.Gold < quote.Total) quote.Reason = "You need " + quote.Total.ToString("N0") + " denars.";
            return quote;
        }

        public CommandResult BuyHorse(string horseId)
        {
            var quote = QuoteHorsePurchase(horseId);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            var horse = C.Horse(horseId);
            var place = C.CurrentSettlement();
            State.Transact(State.PlayerClan, -quote.Total, LedgerAccount.Horses, "Bought " + horse.Name);
            horse.Place = HorsePlace.Party; horse.PlaceId = State.PlayerPartyId;
            horse.AcquiredDay = State.Clock.Day; horse.Origin = "Bought at " + place.Name;
            string text = "You bought " + horse.Name + ", a " + C.BreedName(horse).ToLowerInvariant() + ", for " + quote.Total.ToString("N0") + " denars.";
            State.AddLog(LogCategory.Economy, text, place.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public EquipmentTradeQuote QuoteHorseSale(string horseId)
        {
            var horse = C.Horse(horseId);
            var quote = new EquipmentTradeQuote { Total = horse != null ? HorseSellPrice(horse) : 0 };
            string why = HorseMarketReason();
            if (why.Length > 0) quote.Reason = why;
            else if (horse == null || horse.Place != HorsePlace.Party || horse.PlaceId != State.PlayerPartyId) quote.Reason = "Choose a horse from your herd.";
            else if (horse.PregnantSinceDay >= 0) quote.Reason = horse.Name + " is in foal.";
            else if (State.PlayerClan.Gold > long.MaxValue - quote.Total) quote.Reason = "Your treasury's full.";
            return quote;
        }

        /// <summary>The horse goes on sale in this market at its price; its rider goes without.</summary>
        public CommandResult SellHorse(string horseId)
        {
            var quote = QuoteHorseSale(horseId);
            if (!quote.Ok) return CommandResult.Fail(quote.Reason);
            var horse = C.Horse(horseId);
            var place = C.CurrentSettlement();
            foreach (var hero in State.Heroes.Where(h => h.MountId == horse.Id)) hero.MountId = "";
            State.Transact(State.PlayerClan, quote.Total, LedgerAccount.Horses, "Sold " + horse.Name);
            horse.Place = HorsePlace.Market; horse.PlaceId = place.Id;
            horse.Bond = new SortedDictionary<string, double>(StringComparer.Ordinal);
            string text = "You sold " + horse.Name + " for " + quote.Total.ToString("N0") + " denars.";
            State.AddLog(LogCategory.Economy, text, place.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        /// <summary>
        /// Riders are heroes on their own horses; spare riding horses carry footmen (fastest
        /// first), up to the troops on foot. Mounted people speed the party by up to a quarter;
        /// loose animals beyond the people slow it by up to a fifth. Sound pack animals carry 50
        /// each (a fifth more with a packmaster) and a spare riding horse 10. Each horse eats 0.1
        /// a day, half of it grazed outside settlements, 30% less with a forager.
        /// </summary>
        public HerdSummary Herd(Party party)
        {
            var horses = C.PartyHorses(party).ToList();
            if (party == null || horses.Count == 0) return new HerdSummary();
            var packs = horses.Where(h => HorsesSystem.BreedOf(h)?.Kind == HorseKind.Pack).ToList();
            int riders = horses.Count(C.HorsesSystem.HeroRidesHorse);
            int spare = horses.Count(C.HorsesSystem.SpareRidingHorse);
            int people = party.Troops.TotalHealthy + party.Troops.Heroes.Count;
            int remounted = Math.Min(spare, party.Troops.TotalHealthy);
            int loose = horses.Count - riders - remounted;
            var herd = new HerdSummary
            {
                Horses = horses.Count, Riders = riders, Pack = packs.Count, Remounted = remounted,
                PackCapacity = packs.Count(h => Horses.Rideable(h.Injury)) * 50 * (C.HorsesSystem.PartyHasRidingPerk(party, "perk.riding.packmaster") ? 1.2 : 1) + (spare - remounted) * 10,
                SpeedFactor = Math.Round(1 + 0.25 * (riders + remounted) / Math.Max(1, people), 3),
                HerdingFactor = loose > people ? Math.Round(Math.Max(0.8, 1 - 0.2 * (loose - people) / Math.Max(1.0, people)), 3) : 1,
                FeedNeed = Math.Round(0.1 * horses.Count, 3),
                Grazing = party.State == PartyState.InSettlement ? 0 : 0.5,
            };
            herd.FeedFromFood = Math.Round(herd.FeedNeed * (1 - herd.Grazing) * (C.HorsesSystem.PartyHasRidingPerk(party, "perk.riding.forager") ? 0.7 : 1), 3);
            return herd;
        }

        /// <summary>
        /// A beaten party's horses go to the victors, except those of the heroes who got away; a
        /// line for the report when any of the clan's were taken.
        /// </summary>
        internal string SeizeHerd(Party party, IList<string> escapedHeroIds = null)
        {
            var kept = new HashSet<string>((escapedHeroIds ?? new List<string>()).Select(id => State.Heroes.Get(id)?.MountId).Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
            var taken = C.PartyHorses(party).Where(h => !kept.Contains(h.Id)).ToList();
            foreach (var horse in taken)
            {
                Herd_.Remove(horse.Id);
                foreach (var hero in State.Heroes.Where(h => h.MountId == horse.Id)) hero.MountId = "";
            }
            return taken.Count == 0 ? "" : taken.Count + " horse" + (taken.Count == 1 ? " was" : "s were") + " taken from " + party.Name + ".";
        }

        /// <summary>
        /// A battle's mark on a ridden horse: a lord's stored mount goes to its own rules; a horse
        /// of the herd that took the field learns, tires and bonds with its rider. A downed horse,
        /// or in a simulated battle one whose rider went down (35%) or not (5%), is hit: killed
        /// 35% of the time, else gravely hurt (40%) or lamed. A captured rider's horse goes with
        /// the captor unless the captor is you.
        /// </summary>
        internal void ApplyHorseBattleOutcome(Combatant c, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied,
            bool won, bool simulated, RandomStream rng, List<string> lines, Party captor)
        {
            if (C.LordHorsesSystem.ApplyLordHorseOutcome(c, heroOutcome, mountOutcome, heroCaptured, heroDied, simulated, captor, rng, lines)) return;
            var horse = C.Horse(c?.Mount?.HorseId);
            var rider = State.Heroes.Get(c?.HeroId ?? "");
            if (horse == null || rider == null || !c.EverDeployed && heroOutcome != CombatOutcome.Downed) return;
            horse.Battles++;
            horse.Experience += 25 * (C.ClanHasRidingPerk("perk.riding.trainer") ? 1.5 : 1) * (won ? 1.2 : 1);
            horse.Fatigue = Math.Min(1, Math.Round(horse.Fatigue + 0.3, 3));
            horse.Bond[rider.Id] = Math.Min(100, Math.Round(C.HorseBond(horse, rider.Id) + 2 * (C.HasHeroPerk(rider, "perk.riding.horse_whisperer") ? 1.5 : 1), 3));
            if (mountOutcome == CombatOutcome.Downed || simulated && mountOutcome == CombatOutcome.Normal && rng.Chance(heroOutcome == CombatOutcome.Downed ? 0.35 : 0.05))
            {
                if (rng.Chance(0.35))
                {
                    Herd_.Remove(horse.Id); rider.MountId = "";
                    lines.Add(horse.Name + ", " + rider.Name + "'s horse, was killed.");
                    return;
                }
                bool grave = rng.Chance(0.4);
                Injure(horse, grave ? HorseInjury.Grave : HorseInjury.Lame, grave ? rng.Range(20, 41) : rng.Range(8, 21), rng);
                lines.Add(horse.Name + ", " + rider.Name + "'s horse, was " + (grave ? "gravely hurt" : "lamed") + ".");
            }
            if (heroCaptured && captor?.Id != State.PlayerPartyId)
            {
                Herd_.Remove(horse.Id); rider.MountId = "";
                lines.Add(horse.Name + " was taken with " + rider.Name + ".");
            }
        }

        // ---------------- stud farms ----------------

        public StudFarmState StudFarm(string settlementId) => State.Horses.StudFarms.FirstOrDefault(f => f.SettlementId == settlementId);
        public IEnumerable<HorseState> StudHorses(string settlementId)
            => Herd_.Values.Where(h => h != null && h.Place == HorsePlace.Stud && h.PlaceId == settlementId);
        /// <summary>Six horses a farm, four more with a stud master in the clan.</summary>
        public int StudCapacity() => BaseStudCapacity + (C.ClanHasRidingPerk("perk.riding.stud_master") ? 4 : 0);
        public int GestationDays() => 2 * 84 / 3;

        /// <summary>The party stands at the farm's village, free to act.</summary>
        public string StudVisitReason(string settlementId)
        {
            string staff = C.HorsesSystem.HorseHeroReason(State.PlayerHeroId);
            if (staff.Length > 0) return staff;
            if (StudFarm(settlementId) == null) return "You have no stud farm there.";
            return C.CurrentSettlement()?.Id == settlementId ? "" : "Go to the stud farm first.";
        }

        public string BuyStudFarmReason()
        {
            string why = HorseMarketReason();
            if (why.Length > 0) return why;
            var place = C.CurrentSettlement();
            if (!IsHorseRanch(place)) return "Stud farms are kept at horse-ranch villages.";
            if (StudFarm(place.Id) != null) return "You already have a stud farm here.";
            return State.PlayerClan.Gold >= StudPrice ? "" : "You need " + StudPrice.ToString("N0") + " denars.";
        }

        public CommandResult BuyStudFarm()
        {
            string why = BuyStudFarmReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var place = C.CurrentSettlement();
            State.Transact(State.PlayerClan, -StudPrice, LedgerAccount.Horses, "Stud farm at " + place.Name);
            State.Horses.StudFarms.Add(new StudFarmState { Id = "stud." + place.Id, SettlementId = place.Id, BoughtDay = State.Clock.Day, Price = StudPrice });
            string text = "You bought a stud farm at " + place.Name + ".";
            State.AddLog(LogCategory.Economy, text, place.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string SellStudFarmReason(string settlementId)
        {
            string why = StudVisitReason(settlementId);
            if (why.Length > 0) return why;
            return StudHorses(settlementId).Any() ? "Take your horses from the farm first." : "";
        }

        /// <summary>Sold back for half its price.</summary>
        public CommandResult SellStudFarm(string settlementId)
        {
            string why = SellStudFarmReason(settlementId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var farm = StudFarm(settlementId);
            State.Horses.StudFarms.Remove(farm);
            State.Transact(State.PlayerClan, farm.Price / 2, LedgerAccount.Horses, "Sold the stud farm");
            string text = "You sold the stud farm for " + (farm.Price / 2).ToString("N0") + " denars.";
            State.Touch();
            return CommandResult.Success(text);
        }

        public string StableAtStudReason(string horseId)
        {
            var horse = C.Horse(horseId);
            if (horse == null || horse.Place != HorsePlace.Party || horse.PlaceId != State.PlayerPartyId) return "Choose a horse from your herd.";
            string place = C.CurrentSettlement()?.Id ?? "";
            string why = StudVisitReason(place);
            if (why.Length > 0) return why;
            return StudHorses(place).Count() < StudCapacity() ? "" : "The stud farm is full.";
        }

        /// <summary>The horse stays at the farm; whoever rode it goes without.</summary>
        public CommandResult StableAtStud(string horseId)
        {
            string why = StableAtStudReason(horseId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var horse = C.Horse(horseId);
            foreach (var hero in State.Heroes.Where(h => h.MountId == horse.Id)) hero.MountId = "";
            horse.Place = HorsePlace.Stud; horse.PlaceId = C.CurrentSettlement().Id;
            State.Touch();
            return CommandResult.Success(horse.Name + " stays at the stud farm.");
        }

        public string TakeFromStudReason(string horseId)
        {
            var horse = C.Horse(horseId);
            if (horse == null || horse.Place != HorsePlace.Stud) return "Choose a horse at your stud farm.";
            return StudVisitReason(horse.PlaceId);
        }

        public CommandResult TakeFromStud(string horseId)
        {
            string why = TakeFromStudReason(horseId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var horse = C.Horse(horseId);
            horse.Place = HorsePlace.Party; horse.PlaceId = State.PlayerPartyId;
            State.Touch();
            return CommandResult.Success(horse.Name + " joins your herd.");
        }

        /// <summary>A grown, sound mare not in foal and a grown stallion of a riding or war breed, at the same farm, and the fee.</summary>
        public string BreedReason(string mareId, string stallionId)
        {
            HorseState mare = C.Horse(mareId), stallion = C.Horse(stallionId);
            if (mare == null || stallion == null || mare.Place != HorsePlace.Stud || stallion.Place != HorsePlace.Stud || mare.PlaceId != stallion.PlaceId)
                return "Both horses must be at the same stud farm.";
            string why = StudVisitReason(mare.PlaceId);
            if (why.Length > 0) return why;
            if (mare.Sex != HorseSex.Mare || stallion.Sex != HorseSex.Stallion) return "Breed a mare to a stallion.";
            if (mare.PregnantSinceDay >= 0) return mare.Name + " is already in foal.";
            foreach (var h in new[] { mare, stallion })
            {
                var breed = HorsesSystem.BreedOf(h);
                if (breed == null) return "Unknown breed.";
                if (C.HorseAge(h) < Horses.WorkingAge(breed.Kind)) return h.Name + " is too young to breed.";
                if (!Horses.Rideable(h.Injury)) return h.Name + " is " + Horses.InjuryName(h.Injury).ToLowerInvariant() + ".";
            }
            if (StudHorses(mare.PlaceId).Count() >= StudCapacity()) return "The stud farm has no room for a foal.";
            return State.PlayerClan.Gold >= BreedingFee ? "" : "You need " + BreedingFee + " denars.";
        }

        public CommandResult BreedHorses(string mareId, string stallionId)
        {
            string why = BreedReason(mareId, stallionId);
            if (why.Length > 0) return CommandResult.Fail(why);
            HorseState mare = C.Horse(mareId), stallion = C.Horse(stallionId);
            State.Transact(State.PlayerClan, -BreedingFee, LedgerAccount.Horses, "Breeding " + mare.Name);
            mare.PregnantSinceDay = State.Clock.Day;
            mare.FoalSireName = stallion.Name; mare.FoalSireBreedId = stallion.BreedId;
            mare.FoalSireTraits = new List<double> { stallion.Speed, stallion.Manoeuvre, stallion.Charge, stallion.HitPoints, stallion.Stamina };
            State.Touch();
            return CommandResult.Success(mare.Name + " is in foal to " + stallion.Name + ".");
        }

        /// <summary>
        /// A foal takes the mean of its parents' stats around the dam's breed, a little better
        /// with a breeder in the clan, and is born at the farm.
        /// </summary>
        internal void Foal(HorseState mare)
        {
            var breed = HorsesSystem.BreedOf(mare);
            var rng = State.Random.Get("horses.foals");
            double breeder = C.ClanHasRidingPerk("perk.riding.breeder") ? 0.04 : 0;
            var foal = C.CreateHorse(breed, rng, 0, breeder, "Foaled at your stud farm");
            var sire = mare.FoalSireTraits ?? new List<double>();
            // Each stat is the parents' mean, raised by the breeder's share, plus half the foal's own draw from its breed's mean.
            double Inherit(int i, double dam, double drawn, double mean) => sire.Count > i ? Math.Round((dam + sire[i]) / 2 * (1 + breeder) + (drawn - mean) / 2, 2) : drawn;
            foal.Speed = Inherit(0, mare.Speed, foal.Speed, breed.Speed);
            foal.Manoeuvre = Inherit(1, mare.Manoeuvre, foal.Manoeuvre, breed.Manoeuvre);
            foal.Charge = Inherit(2, mare.Charge, foal.Charge, breed.Charge);
            foal.HitPoints = Inherit(3, mare.HitPoints, foal.HitPoints, breed.HitPoints);
            foal.Stamina = Math.Min(100, Inherit(4, mare.Stamina, foal.Stamina, breed.Stamina));
            if (mare.FoalSireBreedId.Length > 0 && mare.FoalSireBreedId != mare.BreedId) foal.CrossBreedId = mare.FoalSireBreedId;
            foal.Place = HorsePlace.Stud; foal.PlaceId = mare.PlaceId;
            foal.DamName = mare.Name; foal.SireName = mare.FoalSireName;
            Herd_[foal.Id] = foal;
            mare.PregnantSinceDay = -1; mare.FoalSireName = ""; mare.FoalSireBreedId = ""; mare.FoalSireTraits = new List<double>();
            State.AddLog(LogCategory.Info, mare.Name + " foaled: " + foal.Name + ", a " + (foal.Sex == HorseSex.Mare ? "filly" : "colt") + ".", mare.PlaceId);
        }

        // ---------------- the day ----------------

        /// <summary>
        /// Every day injuries mend a day (two at a stud farm or with a veterinarian), horses at
        /// stud rest fully and train, horses with a party recover a third of their fatigue and
        /// gain a tenth of condition when fed or lose a tenth when hungry, mares due foal, and
        /// markets draw their weekly string.
        /// </summary>
        public void DailyHorses()
        {
            bool vet = C.ClanHasRidingPerk("perk.riding.veterinarian");
            // Each party's herd eats first; a party short of food leaves its horses hungry.
            var fed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var party in Herd_.Values.Where(h => h != null && h.Place == HorsePlace.Party).Select(h => h.PlaceId).Distinct().Select(State.Parties.Get).Where(p => p != null))
            {
                double feed = Herd(party).FeedFromFood;
                if (party.Food + 1e-9 < feed) continue;
                party.Food = Math.Round(party.Food - feed, 3);
                fed.Add(party.Id);
            }
            foreach (var horse in Herd_.Values.Where(h => h != null && h.Place != HorsePlace.Market).ToList())
            {
                bool stud = horse.Place == HorsePlace.Stud;
                if (horse.Injury != HorseInjury.Sound)
                {
                    horse.InjuryDays = Math.Max(0, horse.InjuryDays - (stud || vet ? 2 : 1));
                    if (horse.InjuryDays == 0) horse.Injury = HorseInjury.Sound;
                }
                if (stud) { horse.Fatigue = 0; horse.Condition = 1; horse.Experience += 10 * (C.ClanHasRidingPerk("perk.riding.trainer") ? 1.5 : 1); }
                else
                {
                    horse.Fatigue = Math.Round(horse.Fatigue * 2 / 3, 3);
                    horse.Condition = Math.Max(0, Math.Min(1, Math.Round(horse.Condition + (fed.Contains(horse.PlaceId) ? 0.1 : -0.1), 3)));
                }
                if (horse.PregnantSinceDay >= 0 && State.Clock.Day - horse.PregnantSinceDay >= GestationDays() && stud) Foal(horse);
            }
            RestockMarkets();
        }
    }
}
