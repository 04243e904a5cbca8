using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class HeroDevelopmentSystem
    {
        private readonly Campaign C;
        internal HeroDevelopmentSystem(Campaign host) { C = host; }
        private TabsBannerlord.Core.State.CampaignState State => C.State;
        /// <summary>
        /// Level is clamped to 1..50, so level 1 gives 2 points, level 10 gives 11, and anything
        /// from 50 up gives 51.
        /// </summary>
        public static int HeroFocusPointsForLevel(int level) => 2 + (Math.Max(1, Math.Min(50, level)) - 1);
        public int HeroFocusBudget(Hero hero)
        {
            return hero == null ? 0 : HeroFocusPointsForLevel(C.HeroLevel(hero)) + ExtraFocus(hero);
        }
        public static int ExtraFocus(Hero hero)
        {
            // Bonus focus is held to 0..100 and origin focus to 0..MaximumOriginFocus, so bad
            // saved values can neither subtract nor inflate the budget.
            return hero == null ? 0 : Math.Max(0, Math.Min(100, hero.BonusFocus))
                + Math.Max(0, Math.Min(CharacterCreation.MaximumOriginFocus, hero.OriginFocus));
        }
        public int HeroFocusAvailable(Hero hero)
        {
            // Invalid or overspent focus records give zero available points, which blocks further
            // spending until they are fixed.
            if (hero == null || HeroFocusRecordsReason(hero).Length > 0) return 0;
            return HeroFocusBudget(hero) - (hero.SkillFocus?.Values.Sum() ?? 0);
        }
        public int HeroSkillFocus(Hero hero, string skill)
        {
            // While the records are invalid, every skill reads as zero focus, so rates and limits
            // fall back to the unfocused values.
            return hero == null || !SkillIds.All.Contains(skill) || HeroFocusRecordsReason(hero).Length > 0
                || hero.SkillFocus == null || !hero.SkillFocus.TryGetValue(skill, out int value) ? 0 : value;
        }
        public double HeroLearningRate(Hero hero, string skill)
        {
            if (hero == null) return 1;
            // Each focus point adds 20% and each attribute point above 2 adds 10%; focus 2 with
            // attribute 5 gives 1.4 × 1.3 = 1.82.
            double result = (1 + 0.2 * HeroSkillFocus(hero, skill)) * (1 + 0.1 * (HeroAttribute(hero, Skills.AttributeOf(skill)) - 2));
            int limit = HeroLearningLimit(hero, skill);
            int value = hero.Skill(skill);
            // At the limit the factor is 1, then it drops by 1/40 per point above; 20 over halves
            // the rate, and from 36 over it stays at the 0.1 floor.
            if (value >= limit) result *= Math.Max(0.1, 1 - (value - limit) / 40.0);
            return result;
        }
        /// <summary>
        /// Attribute 2 with no focus gives 40; attribute 5 with focus 3 gives 40 + 60 + 90 = 190.
        /// </summary>
        public int HeroLearningLimit(Hero hero, string skill) =>
            hero == null ? 0
                : 40 + 20 * (HeroAttribute(hero, Skills.AttributeOf(skill)) - 2) + 30 * HeroSkillFocus(hero, skill);
        public static int HeroAttribute(Hero hero, string attribute)
        {
            // A missing attribute reads as 2 and stored values are clamped to 2..10, so every
            // attribute costs at least the 2-point baseline.
            if (hero?.Attributes == null || string.IsNullOrEmpty(attribute)) return 2;
            return hero.Attributes.TryGetValue(attribute, out int value)
                ? Math.Max(2, Math.Min(10, value))
                : 2;
        }
        /// <summary>
        /// Every attribute starts at 2, then origin points are added plus one point per 4 levels;
        /// level 12 adds 3.
        /// </summary>
        public int HeroAttributeBudget(Hero hero) =>
            hero == null ? 0
                : AttributeIds.All.Length * 2 + Math.Max(0, hero.OriginAttributes)
                    + C.HeroLevel(hero) / 4;
        public int HeroAttributePointsAvailable(Hero hero) =>
            hero == null ? 0 : Math.Max(0, HeroAttributeBudget(hero) - AttributeIds.All.Sum(a => HeroAttribute(hero, a)));
        public string HeroAttributeChoiceReason(string heroId, string attribute)
        {
            string error = HeroDevelopmentReason(heroId);
            if (error.Length > 0) return error;
            if (!AttributeIds.All.Contains(attribute)) return "Unknown attribute.";
            Hero hero = State.Heroes.Require(heroId);
            if (HeroAttribute(hero, attribute) >= 10)
                return 10 + " is the most.";
            if (HeroAttributePointsAvailable(hero) <= 0)
                return "An attribute point comes every " + 4 + " levels.";
            return "";
        }
        public CommandResult InvestHeroAttribute(string heroId, string attribute)
        {
            string reason = HeroAttributeChoiceReason(heroId, attribute);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            hero.Attributes ??= new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The new value is built from the clamped reading, so an out-of-range stored value is
            // normalised on the next rise.
            hero.Attributes[attribute] = HeroAttribute(hero, attribute) + 1;
            string message = $"{hero.Name}'s {Skills.Attribute(attribute).Name} rose to {hero.Attributes[attribute]}.";
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
        public void EnsureHeroAttributes()
        {
            bool any = false;
            foreach (Hero hero in State.Heroes)
            {
                if (hero.Attributes == null) { hero.Attributes = new SortedDictionary<string, int>(StringComparer.Ordinal); any = true; }
                if (hero.Skills != null)
                {
                    // Heroes with skills but no "athletics" get the newer skills seeded; heroes
                    // with an empty skill table are left alone.
                    if (hero.Skills.Count > 0 && !hero.Skills.ContainsKey("athletics")) { SeedNewSkills(hero); any = true; }
                    if (hero.Attributes.Count == 0) { FitAttributes(hero); any = true; }
                    if (hero.OriginAttributes < 0) { hero.OriginAttributes = 0; any = true; }
                }
            }
            if (any) State.Touch();
        }
        internal void InitialiseHero(Hero hero)
        {
            if (hero == null) return;
            hero.Skills ??= new SortedDictionary<string, int>(StringComparer.Ordinal);
            hero.Attributes ??= new SortedDictionary<string, int>(StringComparer.Ordinal);
            if (hero.Skills.Count > 0 && !hero.Skills.ContainsKey("athletics")) SeedNewSkills(hero);
            // All attributes at 2 with trained skills and no origin points looks like unfitted
            // data, so the attributes are fitted to the skills.
            if (hero.Attributes.Count == 0 || (hero.Skills.Count > 0 && hero.OriginAttributes == 0 && AttributeIds.All.All(a => HeroAttribute(hero, a) == 2)))
                FitAttributes(hero);
        }
        internal void SeedNewSkills(Hero hero)
        {
            UnitDef unit = C.UnitDef(hero.UnitId ?? "");
            int tier = Math.Max(1, unit?.Tier ?? 1);
            int level = C.HeroLevel(hero);
            // Tier 3 at level 10 gives 15 + 45 + 20 = 80, capped at 200.
            int primary = Math.Min(200, 15 + 15 * tier + 2 * level);
            string main = this.MainWeaponSkill(hero);
            foreach (string s in TabsBannerlord.Core.State.SkillIds.All)
            {
                // Existing values and the original skill set are never overwritten; only the
                // missing newer skills are filled.
                if (hero.Skills.ContainsKey(s) || TabsBannerlord.Core.State.SkillIds.Original.Contains(s)) continue;
                int v;
                if (s == main) v = primary;
                else if (TabsBannerlord.Core.State.SkillIds.Weapons.Contains(s))
                    v = Math.Min(80, 5 + 3 * tier + level);
                else if (s == "athletics") v = Math.Min(150, 10 + 8 * tier + level);
                else if (s == "charm") v = Math.Max(5,
                    (int)Math.Round(0.6 * Math.Max(hero.Skill("diplomacy"), hero.Skill("leadership"))));
                else if (s == "roguery") v = C.State.Clans.Get(hero.ClanId)?.IsBandit == true
                    ? 40 + 10 * tier : 5;
                else v = 5;
                hero.Skills[s] = v;
            }
        }
        public string MainWeaponSkill(Hero hero)
        {
            var carried = C.ItemInfo(hero?.Loadout?.WeaponId ?? "");
            // A crafted carried weapon wins, then the catalogue entry, then a guess from the unit.
            if (carried?.Crafted != null) return Skills.WeaponSkill(carried.Crafted.Class);
            EquipmentDef catalogue = TabsBannerlord.Core.Content.EquipmentCatalog.Find(hero?.Loadout?.WeaponId ?? "");
            if (catalogue?.Class != null) return Skills.WeaponSkill(catalogue.Class.Value);
            return UnitWeaponSkill(C.UnitDef(hero?.UnitId ?? ""));
        }
        public static string UnitWeaponSkill(UnitDef unit)
        {
            if (unit == null) return "one_handed";
            if (unit.Role == TroopRole.Ranged)
                return (unit.TabsUnitId ?? "").IndexOf("cross", StringComparison.OrdinalIgnoreCase) >= 0 ? "crossbow" : "bow";
            if (unit.Role == TroopRole.Cavalry) return "polearm";
            // Both ids are searched; a null TabsUnitId concatenates as empty.
            string key = unit.TabsUnitId + " " + unit.Id;
            // Polearm words are tested before two-handed ones, so a key matching both yields
            // "polearm".
            if (key.IndexOf("pike", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("spear", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("halberd", StringComparison.OrdinalIgnoreCase) >= 0) return "polearm";
            if (key.IndexOf("great", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("berserker", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("samurai", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("executioner", StringComparison.OrdinalIgnoreCase) >= 0)
                return "two_handed";
            if (key.IndexOf("javelin", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("throw", StringComparison.OrdinalIgnoreCase) >= 0)
                return "throwing";
            return "one_handed";
        }
        internal void FitAttributes(Hero hero)
        {
            hero.Attributes.Clear();
            foreach (string a in AttributeIds.All)
            {
                int needed = 2;
                foreach (SkillDef s in Skills.Of(a))
                {
                    int focus = hero.SkillFocus != null && hero.SkillFocus.TryGetValue(s.Id, out int f) ? f : 0;
                    int above = hero.Skill(s.Id) - 40 - 30 * focus;
                    // Each 20 skill points above 40 + 30 × focus, rounded up, needs one attribute
                    // point; skill 95 with no focus gives 2 + 74 / 20 = 5.
                    if (above > 0) needed = Math.Max(needed, 2 + (above + 19) / 20);
                }
                hero.Attributes[a] = Math.Min(10, needed);
            }
            int invested = AttributeIds.All.Sum(a => hero.Attributes[a]) - AttributeIds.All.Length * 2;
            // Points the level can't explain are booked as origin points, so the fit never leaves
            // a negative balance; 5 invested at level 8 gives origin 3.
            hero.OriginAttributes = Math.Max(0, invested - C.HeroLevel(hero) / 4);
        }
        internal string HeroFocusRecordsReason(Hero hero)
        {
            if (hero.SkillFocus == null) return "";
            // Summed as long so huge saved values can't overflow before the budget check.
            long invested = 0;
            foreach (var entry in hero.SkillFocus)
            {
                // Every entry must name a known skill and hold 0..5.
                if (!SkillIds.All.Contains(entry.Key) || entry.Value < 0 || entry.Value > 5) return "This hero's focus records are invalid.";
                invested += entry.Value;
            }
            return invested <= HeroFocusBudget(hero) ? "" : "This hero has spent more focus than their level allows.";
        }
        internal string HeroDevelopmentReason(string heroId)
        {
            string peace = C.CompanionCommandReason();
            if (peace.Length > 0) return peace;
            Party party = State.PlayerParty;
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || !string.IsNullOrEmpty(party.EncounterId)
                || C.MilitaryPartyReserved(party.Id))
                return "Deal with the encounter first.";
            Hero hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)))
                return "Pick yourself or a companion.";
            if (hero.State != HeroState.PartyLeader || !Campaign.IsPresentPartyHero(party, hero))
                return "They have to be in your party to train.";
            // Ending with the focus check means invalid focus records also block attribute
            // choices.
            return HeroFocusRecordsReason(hero);
        }
        public string HeroFocusChoiceReason(string heroId, string skill)
        {
            string error = HeroDevelopmentReason(heroId);
            if (error.Length > 0) return error;
            if (!SkillIds.All.Contains(skill)) return "Unknown skill.";
            Hero hero = State.Heroes.Require(heroId);
            // Diplomacy focus is limited to the player hero.
            if (skill == "diplomacy" && hero.Id != State.PlayerHeroId)
                return "Only you learn Diplomacy: from council business, war and peace, service and ransoms.";
            if (hero.Skill(skill) >= 300) return "Already mastered.";
            if (HeroSkillFocus(hero, skill) >= 5) return "Five focus points is the most.";
            if (HeroFocusAvailable(hero) <= 0) return "Level up to earn another focus point.";
            return "";
        }
        public CommandResult InvestHeroFocus(string heroId, string skill)
        {
            string reason = HeroFocusChoiceReason(heroId, skill);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            int updated = HeroSkillFocus(hero, skill) + 1;
            hero.SkillFocus ??= new SortedDictionary<string, int>(StringComparer.Ordinal);
            hero.SkillFocus[skill] = updated;
            string message = hero.Name + " invested a focus point in " + Skills.Name(skill) + ".";
            State.AddLog(LogCategory.Info, message, hero.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
        /// <summary>Reads the fee for a complete reassignment of one companion's trained skill focus.</summary>
        public HeroRetrainingQuote QuoteHeroRetraining(string heroId)
        {
            var quote = new HeroRetrainingQuote
            {
                HeroId = heroId ?? "",
                Cost = 500,
                ExpectedRevision = State.Revision,
                Reason = HeroDevelopmentReason(heroId)
            };
            // The first failure reason is kept and returned unchanged.
            if (!quote.Allowed) return quote;
            Settlement town = C.CurrentSettlement();
            if (town == null || town.Type != SettlementType.Town || !C.CanEnter(State.PlayerParty, town)
                || !(Vec2.Distance(State.PlayerParty.Position, town.Position) <= 0.01))
            {
                quote.Reason = "Retrain in a friendly town.";
                return quote;
            }
            Hero hero = State.Heroes.Require(heroId);
            bool hasFocus = hero.SkillFocus?.Any(entry => entry.Value > 0) == true;
            if (!hasFocus && !(hero.Perks?.Count > 0)) { quote.Reason = "Nothing to reset."; return quote; }
            if (State.PlayerClan.Gold < quote.Cost) quote.Reason = $"You need {quote.Cost} denars to retrain.";
            return quote;
        }
        public CommandResult RetrainHero(string heroId, long expectedRevision)
        {
            // The quote carries the revision it was read at; any state change since then rejects
            // the retrain.
            if (expectedRevision != State.Revision) return CommandResult.Fail("Something changed. Check the retraining offer again.");
            // Re-quoting checks the town, the records and the gold again at spend time.
            HeroRetrainingQuote quote = QuoteHeroRetraining(heroId);
            if (!quote.Allowed) return CommandResult.Fail(quote.Reason);
            Hero hero = State.Heroes.Require(heroId);
            Settlement town = C.CurrentSettlement();
            string message = $"{hero.Name} retrained at {town.Name} for {quote.Cost} denars.";
            // Only focus and perks are reset; attributes and skill values stay.
            State.Transact(State.PlayerClan, -quote.Cost, LedgerAccount.HeroTraining, message, false);
            hero.SkillFocus?.Clear();
            hero.Perks?.Clear();
            State.AddLog(LogCategory.Info, message, hero.Id, town.Id);
            State.Touch();
            return CommandResult.Success(message);
        }
    }
}
