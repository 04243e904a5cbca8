/*
 * Gives the player's campaign its developer sandbox: one action per tool, each of which checks a
 * guard first and then changes the campaign state directly. The guards build on each other.
 * DeveloperCampaignReason is the base gate. DeveloperHeroReason and DeveloperHorseReason add a
 * target check on top of it, while DeveloperFreeReason and DeveloperTimeReason add encounter
 * checks. Each guard returns "" when the action may go ahead, so every action reads the same way:
 * fail with the message, or act. Most actions report through the host's DeveloperDone. Time
 * skipping is a two-call protocol: DeveloperSkipTime advances the simulation, and
 * DeveloperSkipFinished logs the total afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.State.Collections;
using static TabsBannerlord.Core.State.LedgerAccount;

namespace TabsBannerlord.Core.Campaign
{
    // The developer sandbox: its campaign and hero guards, and every "Developer: ..." action on a
    // character, skill, level, focus point, perk, renown, influence, party stockpile, horse, troop,
    // the clock, the player's location, a kingdom, a crime rating, a prisoner or a clan relation.
    internal sealed class DeveloperSystem
    {
        /// <summary>
        /// The host campaign, whose state, content and helpers every tool works through.
        /// </summary>
        private readonly Campaign C;

        internal DeveloperSystem(Campaign host)
        {
            // Every tool reads and writes through this reference, so one instance belongs to
            // exactly one campaign.
            C = host;
        }

        // Shorthands for the host's members.
        private static int[] ClanTierRenown => Campaign.ClanTierRenown;
        private ContentDatabase Content => C.Content;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        // A save made before the choice existed gets the developer tools turned on.
        internal void EnsureDeveloperChoice()
        {
            // Once a campaign has decided, the saved choice stands. The flag is therefore only
            // forced on for a save that never recorded one.
            if (State.DeveloperToolsDecided)
                return;
            State.DeveloperTools = true;
            State.DeveloperToolsDecided = true;
            // Touch marks the state as changed, so the switched-on flag is kept with the save.
            State.Touch();
        }

        /// <summary>
        /// Returns the first reason the tools are blocked, or "" when they may be used. The checks
        /// run in order: tools off, then no player party, clan or hero, then a battle in progress.
        /// </summary>
        public string DeveloperCampaignReason()
        {
            if (!State.DeveloperTools)
                return "Developer tools were not enabled when this campaign was created.";
            // The later actions read PlayerParty, PlayerClan and PlayerHero without null checks,
            // so this test is what keeps them from failing.
            if (State.PlayerParty == null || State.PlayerClan == null || State.PlayerHero == null)
                return "This campaign has no player party.";
            if (State.Player.Activity == PlayerActivity.InBattle)
                return "A battle is in progress.";
            return "";
        }

        /// <summary>
        /// A stricter gate for actions that move the party or change its troops or diplomacy. The
        /// campaign reason comes first, then the host's RequireFree message, then any pending or
        /// current encounter, or a reservation on the player's military party.
        /// </summary>
        internal string DeveloperFreeReason()
        {
            string cantak;
            // Each test runs only if the ones before it passed, so the message returned is always
            // the earliest problem.
            return (cantak = DeveloperCampaignReason()).Length != 0 ? cantak :
                C.RequireFree() is CommandResult free && !free.Ok ? free.Message :
                !String.IsNullOrEmpty(State.Player.PendingEncounterId)
                || !String.IsNullOrEmpty(State.PlayerParty.EncounterId)
                || C.MilitaryPartyReserved(State.PlayerPartyId)
                    ? "Resolve the current encounter first."
                    : "";
        }

        // Everyone whose name a developer tool may use: the player and living companions.
        public List<Hero> DeveloperHeroes() =>
            State.Heroes.Where(h => h.State != HeroState.Dead && h.ClanId == State.PlayerClanId &&
                (h.Id == State.PlayerHeroId || C.IsOwnedCompanion(h)))
                .OrderBy(h => h.Id == State.PlayerHeroId ? 0 : 1).ThenBy(h => h.Name, StringComparer.Ordinal)
                .ThenBy(h => h.Id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Accepts the same heroes as DeveloperHeroes: the living player hero or an owned companion
        /// in the player's clan. A null id is turned into "" so the lookup never receives null.
        /// </summary>
        internal string DeveloperHeroReason(string heroId)
        {
            string cantak;
            return (cantak = DeveloperCampaignReason()).Length != 0 ? cantak :
                State.Heroes.Get(heroId ?? "") is Hero hero
                && hero.State != HeroState.Dead && hero.ClanId == State.PlayerClanId
                && (hero.Id == State.PlayerHeroId || C.IsOwnedCompanion(hero))
                    ? "" : "Choose your character or one of your companions.";
        }

        /// <summary>
        /// Ages the hero by moving their birth day back 84 days per year. For example, years = 2
        /// moves BornDay 168 days earlier. A negative count makes the hero younger.
        /// </summary>
        public CommandResult DeveloperAddYears(string heroId, int years)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            Hero hero = State.Heroes.Require(heroId);
            // A hero with no sex set is reported as having no age, so their birth day is left
            // alone.
            if (hero.Sex == HeroSex.None) return CommandResult.Fail(hero.Name + " has no age yet.");
            long newBorn = hero.BornDay - years * 84L;
            // A birth day later than today would give a negative age, so the request is refused
            // and BornDay is left unchanged.
            if (newBorn > State.Clock.Day)
                return CommandResult.Fail("Nobody can be younger than a newborn.");
            hero.BornDay = newBorn;
            State.Touch();
            return CommandResult.Success(hero.Name + " is now " + C.HeroYears(hero) + ".");
        }

        /// <summary>
        /// Adds or removes gold, keeping the treasury between 0 and 1,000,000,000.
        /// </summary>
        public CommandResult DeveloperAddGold(long amount)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            // Gold changes only through State.Transact with the Developer ledger account, so the
            // transfer is recorded like any other.
            Clan clan = State.PlayerClan;
            // Bound the treasury in both directions.
            long delta = Math.Max(0, Math.Min(1_000_000_000L, amount >= 0
                ? (clan.Gold > 1_000_000_000L - amount ? 1_000_000_000L : clan.Gold + amount)
                : clan.Gold + amount)) - clan.Gold;
            // A zero delta means the treasury is already at the bound in the requested direction.
            // The sign of the request picks which message is shown.
            if (delta == 0) return CommandResult.Fail(amount >= 0
                ? "Your treasury is already at the developer limit." : "Your treasury is already empty.");
            State.Transact(clan, delta, Developer, "Developer tools");
            return C.DeveloperDone("Developer: " + (delta > 0 ? "added " : "removed ")
                + Math.Abs(delta).ToString("N0", CultureInfo.InvariantCulture) + " denars. Your clan has "
                + clan.Gold.ToString("N0", CultureInfo.InvariantCulture) + ".", null);
        }

        // Sets one skill by hand and discards any half-earned progress toward it.
        public CommandResult DeveloperSetSkill(string heroId, string skill, int level)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            // The skill id must be one of SkillIds.All, which rejects typos before anything is
            // written.
            if (!SkillIds.All.Contains(skill)) return CommandResult.Fail("Unknown skill.");
            Hero hero = State.Heroes.Require(heroId);
            // The level is clamped to 0..300, so a request for 450 sets 300.
            level = Math.Max(0, Math.Min(300, level));
            if (hero.Skill(skill) == level)
                return CommandResult.Fail(hero.Name + " already has " + level + " " + SkillName(skill) + ".");
            // The level is written directly. Removing the skill's SkillXp and SkillXpRemainders
            // entries makes the new level start with no partial progress; the null-conditional
            // calls allow heroes that never tracked either.
            hero.Skills[skill] = level;
            hero.SkillXp?.Remove(skill);
            hero.SkillXpRemainders?.Remove(skill);
            return C.DeveloperDone("Developer: " + hero.Name + "'s " + SkillName(skill) + " is now " + level + ".", hero.Id);
        }

        /// <summary>
        /// Like DeveloperSetSkill, but for every skill in SkillIds.All. It fails only when every
        /// skill already equals the clamped level.
        /// </summary>
        public CommandResult DeveloperSetAllSkills(string heroId, int level)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            Hero hero = State.Heroes.Require(heroId);
            level = Math.Max(0, Math.Min(300, level));
            if (SkillIds.All.All(s => hero.Skill(s) == level))
                return CommandResult.Fail("Every skill of " + hero.Name + " is already " + level + ".");
            foreach (string skill in SkillIds.All)
            {
                hero.Skills[skill] = level;
                hero.SkillXp?.Remove(skill);
                hero.SkillXpRemainders?.Remove(skill);
            }
            return C.DeveloperDone("Developer: every skill of " + hero.Name + " is now " + level + ".", hero.Id);
        }

        /// <summary>
        /// Display name of a skill id, used in the messages above.
        /// </summary>
        public static string SkillName(string skill) => Skills.Name(skill);

        // A hero's level follows from their total experience; raising it grants the new levels'
        // focus points, lowering it takes the same points back. Focus already spent is never taken
        // away behind the player's back, so a level that would strand spent points says so.
        public CommandResult DeveloperSetHeroLevel(string heroId, int level)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            Hero hero = State.Heroes.Require(heroId);
            // The level is clamped to the campaign's MinHeroLevel..MaxHeroLevel range before any
            // test.
            level = Math.Max(Campaign.MinHeroLevel, Math.Min(Campaign.MaxHeroLevel, level));
            // Both the level and the exact experience are compared. A hero at the right level but
            // with extra experience is therefore still reset to the level's threshold, not
            // refused.
            if (C.HeroLevel(hero) == level && hero.Xp == Campaign.HeroXpForLevel(level))
                return CommandResult.Fail(hero.Name + " is already level " + level + ".");
            // Spent focus is the sum of SkillFocus. A null dictionary counts as zero.
            int spent = hero.SkillFocus?.Values.Sum() ?? 0;
            // The budget is the focus points earned by the new level plus the hero's ExtraFocus.
            // Example: 12 points spent against a budget of 10 is refused, so lowering a level
            // never leaves spent focus uncovered.
            int budget = Campaign.HeroFocusPointsForLevel(level) + Campaign.ExtraFocus(hero);
            if (spent > budget)
                return CommandResult.Fail(hero.Name + " has spent " + spent + " focus points; level "
                    + level + " allows " + budget + ". Clear their focus first.");
            // Experience is set to the level's threshold and Level is stored alongside it, so the
            // two stay in step.
            hero.Xp = Campaign.HeroXpForLevel(level);
            hero.Level = level;
            return C.DeveloperDone("Developer: " + hero.Name + " is now level " + level + ".", hero.Id);
        }

        public CommandResult DeveloperAddFocus(string heroId, int points)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            Hero hero = State.Heroes.Require(heroId);
            // Bonus focus is kept in 0..100. Example: BonusFocus 95 with points 10 gives 100. If
            // the clamped value equals the current one, nothing changes and the request fails.
            int bonus = Math.Max(0, Math.Min(100, hero.BonusFocus + points));
            if (bonus == hero.BonusFocus)
                return CommandResult.Fail(hero.Name + " already has the most extra focus points ("
                    + 100 + ").");
            hero.BonusFocus = bonus;
            // The message shows HeroFocusAvailable, meaning points still unspent, not the bonus
            // itself.
            return C.DeveloperDone("Developer: " + hero.Name + " has " + C.HeroFocusAvailable(hero) + " focus points to spend.", hero.Id);
        }

        public CommandResult DeveloperClearFocus(string heroId)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            Hero hero = State.Heroes.Require(heroId);
            // A hero with a null dictionary, or one whose entries all sum to zero, has nothing to
            // clear.
            if (hero.SkillFocus == null || hero.SkillFocus.Values.Sum() == 0)
                return CommandResult.Fail(hero.Name + " has no focus spent.");
            // Clearing the spent focus returns every point to the pool reported in the message.
            hero.SkillFocus.Clear();
            return C.DeveloperDone("Developer: " + hero.Name + "'s focus was cleared (" + C.HeroFocusAvailable(hero)
                + " points to spend).", hero.Id);
        }

        public CommandResult DeveloperClearPerks(string heroId)
        {
            string cantak;
            if ((cantak = DeveloperHeroReason(heroId)).Length != 0) return CommandResult.Fail(cantak);
            Hero hero = State.Heroes.Require(heroId);
            if (hero.Perks == null || hero.Perks.Count == 0)
                return CommandResult.Fail(hero.Name + " has no perks chosen.");
            // The count is taken before Clear so the message can report how many perks were
            // removed.
            int count = hero.Perks.Count;
            hero.Perks.Clear();
            return C.DeveloperDone("Developer: cleared " + count + " perk" + (count == 1 ? "" : "s") + " of " + hero.Name + ".", hero.Id);
        }

        public CommandResult DeveloperAddRenown(double amount)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Clan clan = State.PlayerClan;
            // A NaN or infinite stored renown is treated as 0, so the clamp below always has a
            // real number to work with.
            double current = Double.IsNaN(clan.Renown) || Double.IsInfinity(clan.Renown) ? 0 : clan.Renown;
            // Renown is kept in 0..100,000. A change smaller than 1e-9 counts as none, which
            // absorbs floating-point noise at either bound.
            double next = Math.Max(0, Math.Min(100_000, current + amount));
            if (Math.Abs(next - current) < 1e-9)
                return CommandResult.Fail(amount >= 0
                    ? "Your renown is already at the developer limit." : "Your clan has no renown.");
            clan.Renown = next;
            // The message reports the clan tier that the new renown produces.
            return C.DeveloperDone("Developer: your clan has " + next.ToString("0", CultureInfo.InvariantCulture)
                + " renown (tier " + Campaign.ClanTier(clan) + ").", null);
        }

        /// <summary>
        /// Renown still needed for the next clan tier, read from the ClanTierRenown thresholds.
        /// Example: at tier 2 with 900 renown and a tier-3 threshold of 1,000, the result is 100.
        /// It returns 0 at the top tier, when there is no clan, or when renown already meets the
        /// threshold.
        /// </summary>
        public double DeveloperRenownToNextTier()
        {
            Clan clan = State.PlayerClan;
            int tier = Campaign.ClanTier(clan);
            return clan != null && tier + 1 < ClanTierRenown.Length
                ? Math.Max(0, ClanTierRenown[tier + 1] - clan.Renown) : 0;
        }

        public CommandResult DeveloperAddInfluence(double amount)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Clan clan = State.PlayerClan;
            // Same pattern as renown: a non-finite value is read as 0, the total is clamped to
            // 0..1,000, and a change under 1e-9 is reported as no change.
            double current = Double.IsNaN(clan.Influence) || Double.IsInfinity(clan.Influence) ? 0 : clan.Influence;
            double next = Math.Max(0, Math.Min(1000d, current + amount));
            if (Math.Abs(next - current) < 1e-9)
                return CommandResult.Fail(amount >= 0
                    ? "Your influence is already at its limit (" + 1000d.ToString("0", CultureInfo.InvariantCulture) + ")."
                    : "Your clan has no influence.");
            clan.Influence = next;
            return C.DeveloperDone("Developer: your clan has " + next.ToString("0", CultureInfo.InvariantCulture) + " influence.", null);
        }

        public CommandResult DeveloperHealParty()
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            // Heals both the party's heroes and its wounded troop stacks. The action fails only
            // when neither count rises.
            Party party = State.PlayerParty;
            int heroes = 0, troops = 0;
            foreach (string heroId in party.Troops.Heroes)
            {
                Hero hero = State.Heroes.Get(heroId);
                // Only living heroes are raised to full health. The negated test also catches a
                // NaN health, which would fail a plain "< 1" comparison.
                if (hero != null && hero.State == HeroState.Alive && !(hero.Health >= 1))
                {
                    hero.Health = 1;
                    heroes++;
                }
            }
            // The loop walks a copy of the stacks, so Heal may change the party's stack list
            // without breaking the enumeration. The troop total is whatever Heal reports as
            // healed.
            foreach (TroopStack stack in party.Troops.Stacks.ToList())
                if (stack.Wounded > 0) troops += party.Troops.Heal(stack.UnitId, stack.Wounded);
            return heroes == 0 && troops == 0
                ? CommandResult.Fail("Nobody in your party is wounded.")
                : C.DeveloperDone("Developer: healed " + heroes + " hero" + (heroes == 1 ? "" : "es") + " and "
                    + troops + " troop" + (troops == 1 ? "" : "s") + ".", null);
        }

        public CommandResult DeveloperAddFood(double amount)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Party party = State.PlayerParty;
            // A non-finite or negative food store is read as 0.
            double current = Double.IsNaN(party.Food) || Double.IsInfinity(party.Food) ? 0 : Math.Max(0, party.Food);
            // Negative amounts are treated as 0, so this tool only adds food. The total is capped
            // at 100,000. Example: 99,950 plus 100 gives 100,000.
            double next = Math.Min(100_000, current + Math.Max(0, amount));
            if (next <= current) return CommandResult.Fail("Your party already carries the developer limit of food.");
            party.Food = next;
            // StarvingDays is reset along with the food.
            party.StarvingDays = 0;
            return C.DeveloperDone("Developer: your party has " + next.ToString("0", CultureInfo.InvariantCulture) + " food.", null);
        }

        public CommandResult DeveloperAddHorse(string breedId)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            // A null breed id is turned into "" before the lookup, and an unknown breed is
            // refused.
            HorseBreedDef breed = Horses.Breed(breedId ?? "");
            if (breed == null) return CommandResult.Fail("Unknown breed.");
            // The host's horse fields are prepared before State.Horses is read.
            C.EnsureHorseFields();
            // A stream of its own: the roll changes neither the world's divergence nor a battle roll.
            RandomStream stream = new RandomStream("developer.horse." + State.Horses.NextHorseNumber.ToString(CultureInfo.InvariantCulture), State.Random.Seed);
            HorseState horse = C.CreateHorse(breed, stream, 6, 0, "Developer tools", true);
            // The new horse is placed with the player's party and then registered under its id in
            // the horse table.
            horse.Place = HorsePlace.Party;
            horse.PlaceId = State.PlayerPartyId;
            State.Horses.Horses[horse.Id] = horse;
            return C.DeveloperDone("Developer: " + horse.Name + ", a " + breed.Name.ToLowerInvariant() + " " + horse.Sex.ToString().ToLowerInvariant()
                + ", joined your herd.", null);
        }

        // Any horse that is not on a market board may be changed.
        internal string DeveloperHorseReason(string horseId)
        {
            string cantak;
            return (cantak = DeveloperCampaignReason()).Length != 0 ? cantak :
                C.Horse(horseId) is HorseState horse && horse.Place != HorsePlace.Market
                    ? "" : "Choose one of your horses.";
        }

        public CommandResult DeveloperRestoreHorse(string horseId)
        {
            string cantak;
            if ((cantak = DeveloperHorseReason(horseId)).Length != 0) return CommandResult.Fail(cantak);
            HorseState horse = C.Horse(horseId);
            // The horse is refused only when it is already fully well: no injury, no injury days
            // left, condition at least 1 and no fatigue.
            if (horse.Injury == HorseInjury.None && horse.InjuryDays == 0 && horse.Condition >= 1 && horse.Fatigue <= 0)
                return CommandResult.Fail(horse.Name + " is already sound, fed and rested.");
            horse.Injury = HorseInjury.None;
            horse.InjuryDays = 0;
            horse.Condition = 1;
            horse.Fatigue = 0;
            return C.DeveloperDone("Developer: " + horse.Name + " is sound, fed and rested.", null);
        }

        public CommandResult DeveloperTrainHorse(string horseId)
        {
            string cantak;
            if ((cantak = DeveloperHorseReason(horseId)).Length != 0) return CommandResult.Fail(cantak);
            HorseState horse = C.Horse(horseId);
            // The last training threshold is the highest. Setting Experience to it gives the last
            // entry of TrainingNames, which is the name shown in the message.
            double top = Horses.TrainingThresholds[Horses.TrainingThresholds.Length - 1];
            if (horse.Experience >= top)
                return CommandResult.Fail(horse.Name + " is already " + Horses.TrainingNames[Horses.TrainingNames.Length - 1] + ".");
            horse.Experience = top;
            return C.DeveloperDone("Developer: " + horse.Name + " is now " + Horses.TrainingNames[Horses.TrainingNames.Length - 1] + ".", null);
        }

        // ---- Troops ----

        public List<UnitDef> DeveloperUnits() =>
            Content.Units.OrderBy(u => u.Culture, StringComparer.Ordinal)
                .ThenBy(u => u.Tier).ThenBy(u => u.Name, StringComparer.Ordinal)
                .ThenBy(u => u.Id, StringComparer.Ordinal).ToList();

        // Adds troops up to a party of 1,000.
        public CommandResult DeveloperAddTroops(string unitId, int count)
        {
            string cantak;
            // Changing troops needs the stricter free gate, so no encounter can be in progress.
            if ((cantak = DeveloperFreeReason()).Length != 0) return CommandResult.Fail(cantak);
            if (C.UnitDef(unitId ?? "") is not UnitDef unit) return CommandResult.Fail("Unknown unit.");
            if (count <= 0) return CommandResult.Fail("Choose how many to add.");
            Party party = State.PlayerParty;
            // Room is 1,000 minus the party's current total, and the request is cut to fit.
            // Example: 950 troops and a request of 100 adds 50.
            int room = 1000 - party.Troops.TotalTroops;
            count = Math.Min(count, room);
            if (count <= 0) return CommandResult.Fail("Your party already has "
                + 1000 + " troops, the developer limit.");
            party.Troops.Add(unit.Id, count);
            // For a single troop the message shows the unit name alone. Otherwise it shows the
            // unit name followed by "troops".
            return C.DeveloperDone("Developer: " + count + " " + unit.Name + (count == 1 ? "" : " troops")
                + " joined your party.", null);
        }

        public CommandResult DeveloperClearTroops()
        {
            string cantak;
            if ((cantak = DeveloperFreeReason()).Length != 0) return CommandResult.Fail(cantak);
            Party party = State.PlayerParty;
            // The total is read before the stacks are cleared, so the message can report it.
            int removed = party.Troops.TotalTroops;
            if (removed == 0) return CommandResult.Fail("Your party has no troops.");
            party.Troops.Stacks.Clear();
            return C.DeveloperDone("Developer: removed all " + removed + " troops from your party.", null);
        }

        // ---- Waiting ----

        // Why the player may not skip time now, or "" when they may.
        public string DeveloperTimeReason()
        {
            string cantak;
            // Extends the campaign gate with the heir choice, an ended line and any current,
            // pending or reserved encounter. Any of these stops a skip before it starts, or
            // between its steps.
            return (cantak = DeveloperCampaignReason()).Length != 0 ? cantak :
                C.AwaitingHeir ? "Choose your heir first."
                : C.LineEnded ? "Your line has ended."
                : State.Player.Activity == PlayerActivity.InEncounter
                    || !String.IsNullOrEmpty(State.Player.PendingEncounterId)
                    || !String.IsNullOrEmpty(State.PlayerParty.EncounterId)
                    || C.MilitaryPartyReserved(State.PlayerPartyId)
                        ? "Resolve the current encounter first." : "";
        }

        // Runs the ordinary simulation step by step and stops the moment a player decision or
        // encounter is due, skipping at most 120,960 minutes and at most "maxSteps" steps.
        public DeveloperSkipResult DeveloperSkipTime(int minutes, int maxSteps)
        {
            DeveloperSkipResult result = new DeveloperSkipResult();
            string cantak;
            if ((cantak = DeveloperTimeReason()).Length != 0) { result.Stopped = cantak; return result; }
            // The request is clamped to 0..120,960 minutes.
            minutes = Math.Max(0, Math.Min(120960, minutes));
            // The step count rounds up, then is capped by maxSteps. Example: if StepMinutes were
            // 15, 100 minutes would give (100 + 14) / 15 = 7 steps. A negative maxSteps runs none.
            int steps = Math.Min(Math.Max(0, maxSteps), (minutes + Rules.StepMinutes - 1) / Rules.StepMinutes);
            for (int i = 0; i < steps; i++)
            {
                C.Step();
                // Minutes are counted in whole steps, so the total can pass the request by up to
                // one step less one minute.
                result.Minutes += Rules.StepMinutes;
                // The time reason is checked again after every step, so a decision or encounter
                // created by that step halts the loop at once and its message is returned.
                if (DeveloperTimeReason() is string stop && stop.Length > 0) { result.Stopped = stop; break; }
            }
            // Pending minutes are cleared after the loop, so no partial step carries over into
            // normal play.
            State.Clock.PendingMinutes = 0;
            State.Touch();
            return result;
        }

        /// <summary>
        /// Logs a completed skip once. It notes the stop reason when there was one, and does
        /// nothing for zero or negative minutes.
        /// </summary>
        public void DeveloperSkipFinished(int minutes, string stopped)
        {
            if (minutes <= 0) return;
            State.AddLog(LogCategory.Info, "Developer: skipped " + FormatDuration(minutes)
                + (String.IsNullOrEmpty(stopped) ? "" : " (stopped early: " + stopped + ")") + ".");
            State.Touch();
        }

        /// <summary>
        /// Formats minutes as days and hours, or as hours and minutes when less than a day.
        /// Examples: 1,500 gives "1 day 1 h", 2,880 gives "2 days", 90 gives "1 h 30 min" and 45
        /// gives "0 h 45 min".
        /// </summary>
        public static string FormatDuration(int minutes) =>
            minutes / 1440 is int days && days >= 1
                ? days + (days == 1 ? " day" : " days") +
                    (minutes % 1440 / 60 is int hours && hours > 0
                        ? " " + hours + " h" : "")
                : Math.Max(0, minutes) / 60 + " h" +
                    (minutes % 60 > 0 ? " " + minutes % 60 + " min" : "");

        // ---- Location ----

        // Moves the player's party to a settlement and enters it when the settlement allows.
        public CommandResult DeveloperTeleport(string settlementId)
        {
            string cantak;
            if ((cantak = DeveloperFreeReason()).Length != 0) return CommandResult.Fail(cantak);
            if (State.Settlements.Get(settlementId ?? "") is not Settlement settlement)
                return CommandResult.Fail("Unknown settlement.");
            Party party = State.PlayerParty;
            // A siege or raid ties the party to its place, so either one blocks the move before
            // anything is changed.
            if (C.PlayerSiege != null) return CommandResult.Fail("Lift your siege first.");
            if (party.ActiveRaid != null) return CommandResult.Fail("Stop your raid first.");
            // Being inside the chosen settlement already is refused. Being only outside it is
            // allowed, and the party then enters.
            if (party.State == PartyState.InSettlement && party.CurrentSettlementId == settlement.Id)
                return CommandResult.Fail("You are already in " + settlement.Name + ".");
            // The party leaves where it is, its order and both wait timers are cleared, and only
            // then does its position jump. Otherwise an old order or wait could act from the new
            // place.
            C.LeaveSettlementInternal(party);
            C.ClearOrder(party);
            party.WaitUntilMinute = 0;
            State.Player.WaitUntilMinute = 0;
            party.Position = settlement.Position;
            // Entry follows the settlement's own CanEnter rule. When that refuses, the party is
            // left standing at the settlement's position.
            bool entered = C.CanEnter(party, settlement);
            if (entered) C.TryEnterSettlement(party, settlement);
            // Time states and visibility are refreshed after the move, so what the player sees
            // matches the new position.
            C.UpdatePlayerTimeStates();
            C.UpdateVisibility();
            return C.DeveloperDone("Developer: your party " + (entered
                ? "is now in " + settlement.Name : "stands outside " + settlement.Name
                    + ", which will not let you in") + ".", settlement.Id);
        }

        // ---- Politics ----

        // Every living kingdom other than the player's own; the stance is set directly.
        public List<Kingdom> DeveloperKingdoms()
        {
            // The player's faction is worked out from the clan, so it is excluded whether it is a
            // kingdom or the clan alone.
            string faction = State.FactionOf(State.PlayerClan);
            return State.Kingdoms.Where(k => !k.IsEliminated && k.Id != faction)
                .OrderBy(k => k.Name, StringComparer.Ordinal).ToList();
        }

        public CommandResult DeveloperSetWar(string kingdomId, bool war)
        {
            string cantak;
            if ((cantak = DeveloperFreeReason()).Length != 0) return CommandResult.Fail(cantak);
            Kingdom kingdom = State.Kingdoms.Get(kingdomId ?? "");
            string faction = State.FactionOf(State.PlayerClan);
            // The target must exist, be alive and differ from the player's faction. Setting the
            // stance it already has is refused.
            if (kingdom == null || kingdom.IsEliminated) return CommandResult.Fail("Choose a living kingdom.");
            if (kingdom.Id == faction) return CommandResult.Fail("That is your own kingdom.");
            if (State.AtWar(faction, kingdom.Id) == war)
                return CommandResult.Fail("You are already at " + (war ? "war with " : "peace with ") + kingdom.Name + ".");
            // The stance is not changed while either faction has a reserved encounter.
            if (C.DiplomacyFactionReserved(faction) || C.DiplomacyFactionReserved(kingdom.Id))
                return CommandResult.Fail("Resolve the involved factions' encounters first.");
            // Truces between the pair are removed in both orders before the stance is set, so no
            // truce outlives the change.
            State.Diplomacy?.Truces?.RemoveAll(t =>
                t.A == faction && t.B == kingdom.Id || t.A == kingdom.Id && t.B == faction);
            State.SetStance(faction, kingdom.Id, war ? Stance.War : Stance.Peace);
            string done = "Developer: " + C.DiplomacyFactionName(faction) + (war ? " is now at war with "
                : " made peace with ") + kingdom.Name + ".";
            // The host finishes the change with the same message that is returned to the caller.
            C.FinishDiplomacyChange(faction, kingdom.Id, done);
            return CommandResult.Success(done);
        }

        // ---- Crime rating ----

        // Adds to the crime rating with the settlement's faction the way an ordinary crime would.
        public CommandResult DeveloperAddCrime(string settlementId, double amount)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Settlement s = State.Settlements.Get(settlementId ?? "");
            // Settlements owned by the player's clan are refused. For any other, the rating goes
            // to whichever faction CrimeFactionOf names.
            if (s == null || s.OwnerClanId == State.PlayerClanId)
                return CommandResult.Fail("Choose a settlement of another realm.");
            string faction = C.CrimeFactionOf(s);
            C.AddCrime(faction, amount, "developer tools", s.Id);
            // The new rating is read back after AddCrime, so the message shows the total and its
            // tier, not the amount added.
            return CommandResult.Success("Developer: criminal rating with " + C.CrimeFactionName(faction) + " is now "
                + C.CrimeRating(faction).ToString("0") + " (" + Campaign.CrimeTierName(Campaign.CrimeTierOf(C.CrimeRating(faction))) + ").");
        }

        // ---- Kingdom rule ----

        // The player's clan joins the kingdom and becomes its ruling clan.
        public CommandResult DeveloperRuleKingdom(string kingdomId)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Kingdom kingdom = State.Kingdoms.Get(kingdomId);
            if (kingdom == null || kingdom.IsEliminated)
                return CommandResult.Fail("Choose a living kingdom.");
            // The player's clan may rule only one kingdom at a time. Taking the throne of the
            // kingdom it already rules is allowed again.
            if (State.Kingdoms.Any(k => k.Id != kingdomId && !k.IsEliminated
                && k.RulerClanId == State.PlayerClanId))
                return CommandResult.Fail("You already rule another kingdom.");
            // Refused while the target kingdom or the player's current faction has a reserved
            // encounter.
            if (C.DiplomacyFactionReserved(kingdomId) || C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan)))
                return CommandResult.Fail("Wait for the battles to finish.");
            Clan clan = State.PlayerClan;
            if (clan.KingdomId != kingdomId)
            {
                // When the clan changes kingdom, every stance naming the clan itself is dropped
                // first. From then on it stands with the kingdom rather than on its own.
                State.Stances.RemoveAll(s => s.A == clan.Id || s.B == clan.Id);
                clan.KingdomId = kingdomId;
            }
            kingdom.RulerClanId = clan.Id;
            // The clan's service is rewritten as rulership from today, with both start and last
            // pay on today and EndsDay -1.
            ClanServiceState service = State.ClanService;
            service.Kind = ClanServiceKind.Ruler;
            service.KingdomId = kingdomId;
            service.StartedDay = State.Clock.Day;
            service.LastPaidDay = State.Clock.Day;
            service.EndsDay = -1;
            // Influence is raised to at least 100 and is never lowered.
            clan.Influence = Math.Max(clan.Influence, 100);
            // The host is told diplomacy changed only after the ruler and service are fully set.
            C.OnDiplomacyChanged();
            State.Touch();
            return CommandResult.Success("Developer: you rule " + kingdom.Name + ".");
        }

        // Takes a free lord or lady of another clan prisoner into the player's party.
        public CommandResult DeveloperCaptureLord()
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Party party = State.PlayerParty;
            // A destroyed or disbanded party cannot hold a prisoner.
            if (party == null
                || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded)
                return CommandResult.Fail("You have no party.");
            // A candidate is a living, grown lord of another non-bandit clan who leads no active
            // party.
            Hero target = State.Heroes
                .Where(h => h.Occupation == HeroOccupation.Lord && h.State == HeroState.Alive
                    && h.ClanId != State.PlayerClanId
                    && C.IsGrown(h) && State.Clans.Get(h.ClanId) is Clan hc && !hc.IsBandit
                    && !State.Parties.Any(p => p.LeaderHeroId == h.Id
                        && p.State is not PartyState.Destroyed and not PartyState.Disbanded))
                .OrderBy(h => party.Prisoners.Heroes.Count + h.Name.Length * 7 % 13)
                .ThenBy(h => h.Name, StringComparer.Ordinal).FirstOrDefault();
            if (target == null) return CommandResult.Fail("No free lord or lady to take.");
            // The hero is removed from every party's hero roster and from role assignments before
            // being marked captive. This leaves no party still counting them.
            foreach (Party other in State.Parties) other.Troops.Heroes.Remove(target.Id);
            C.ClearHeroRoleAssignments(target.Id);
            target.PartyId = "";
            target.SettlementId = "";
            target.State = HeroState.Captive;
            // The captor is the player's party, with no settlement. The capture minute is recorded
            // from the clock.
            target.CaptorPartyId = party.Id;
            target.CaptorSettlementId = "";
            target.CaptiveSinceMinute = State.Clock.Minute;
            // The membership test keeps the prisoner list free of duplicates.
            if (!party.Prisoners.Heroes.Contains(target.Id)) party.Prisoners.Heroes.Add(target.Id);
            State.Touch();
            return CommandResult.Success("Developer: " + target.Name + " of "
                + (State.Clans.Get(target.ClanId)?.Name ?? "no clan") + " is now your prisoner.");
        }

        // Puts a free lord or lady, not of the player's clan nor of the owner's, into the dungeon
        // of a town or castle.
        public CommandResult DeveloperJailLord(string settlementId)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Settlement settlement = State.Settlements.Get(settlementId ?? "");
            // Only towns and castles have a dungeon. Any other settlement type, or an unknown id,
            // is refused.
            if (settlement == null || settlement.Type is not SettlementType.Town and not SettlementType.Castle)
                return CommandResult.Fail("Choose a town or castle.");
            // The candidates follow the same rule as DeveloperCaptureLord but also exclude the
            // settlement owner's clan. The first by name is chosen.
            Hero target = State.Heroes
                .Where(h => h.Occupation == HeroOccupation.Lord && h.State == HeroState.Alive
                    && h.ClanId != State.PlayerClanId && h.ClanId != settlement.OwnerClanId
                    && C.IsGrown(h) && State.Clans.Get(h.ClanId) is Clan hc && !hc.IsBandit
                    && !State.Parties.Any(p => p.LeaderHeroId == h.Id
                        && p.State is not PartyState.Destroyed and not PartyState.Disbanded))
                .OrderBy(h => h.Name, StringComparer.Ordinal).FirstOrDefault();
            if (target == null) return CommandResult.Fail("No free lord or lady to jail.");
            foreach (Party other in State.Parties) other.Troops.Heroes.Remove(target.Id);
            C.ClearHeroRoleAssignments(target.Id);
            target.PartyId = "";
            target.SettlementId = "";
            target.State = HeroState.Captive;
            // The captor is the settlement, not a party, so the captor party id is left empty.
            target.CaptorPartyId = "";
            target.CaptorSettlementId = settlement.Id;
            target.CaptiveSinceMinute = State.Clock.Minute;
            if (!settlement.Prisoners.Heroes.Contains(target.Id)) settlement.Prisoners.Heroes.Add(target.Id);
            State.Touch();
            return CommandResult.Success("Developer: " + target.Name + " is now held in "
                + settlement.Name + "'s dungeon.");
        }

        // Every other living noble clan whose relation with the player's clan may be changed.
        public List<Clan> DeveloperClans() =>
            State.Clans.Where(c => c.Id != State.PlayerClanId && C.LivingPoliticalClan(c))
                .OrderBy(c => c.Name, StringComparer.Ordinal).ToList();

        public CommandResult DeveloperAdjustRelation(string clanId, int delta)
        {
            string cantak;
            if ((cantak = DeveloperCampaignReason()).Length != 0) return CommandResult.Fail(cantak);
            Clan clan = State.Clans.Get(clanId ?? "");
            if (clan == null || clan.Id == State.PlayerClanId || !C.LivingPoliticalClan(clan))
                return CommandResult.Fail("Choose another living noble clan.");
            // Without a relations table there is nothing to change, so the action stops before
            // reading it.
            if (State.Politics?.Relations == null) return CommandResult.Fail("Clan relations are unavailable.");
            // The relation is read before and after AdjustClanRelation. If the adjustment leaves
            // it unchanged, the result is reported as a failure showing the current value.
            int before = C.ClanRelation(State.PlayerClanId, clan.Id);
            C.AdjustClanRelation(State.PlayerClanId, clan.Id, delta);
            int after = C.ClanRelation(State.PlayerClanId, clan.Id);
            return after == before
                ? CommandResult.Fail("Your relation with " + clan.Name + " is already " + after + ".")
                : C.DeveloperDone("Developer: your relation with " + clan.Name + " is now " + after + ".", clan.Id);
        }
    }
}
