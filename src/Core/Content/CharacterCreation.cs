/*
 * Character creation's content and rules: the life story (one choice per stage, each giving skill
 * bonuses, an attribute point and a focus point in its primary skill), starting ages (savings and
 * focus to place), the older background/training/trait form, banners, archetypes and clothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    // One answer in character creation; a stage choice also names the attribute it raises.
    public sealed class CharacterChoiceDef
    {
        public string Id = "", Name = "", Description = "", Attribute = "";
        public SortedDictionary<string, int> SkillBonuses = new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    public sealed class LifeStageDef { public string Id = "", Name = "", Prompt = ""; public List<CharacterChoiceDef> Choices = new List<CharacterChoiceDef>(); }

    public sealed class StartingAgeDef { public int Age, Focus; public long Gold; public string Name = "", Description = ""; }

    public static class CharacterCreation
    {
        const int BaseSkill = 5, MaximumSkillFocus = 5;

        static CharacterChoiceDef Choice(string id, string name, string description, string attribute, string skill, string second) =>
            new CharacterChoiceDef { Id = id, Name = name, Description = description, Attribute = attribute,
                SkillBonuses = new SortedDictionary<string, int>(StringComparer.Ordinal) { [skill] = 10, [second] = 5 } };

        static LifeStageDef Stage(string id, string name, string prompt, params CharacterChoiceDef[] choices) =>
            new LifeStageDef { Id = id, Name = name, Prompt = prompt, Choices = choices.ToList() };

        // Prompts are also read about children, with "Your" and "you" swapped for "Their" and
        // "they", so they avoid "your", "young" and "youth".
        public static readonly IReadOnlyList<LifeStageDef> LifeStages = new[]
        {
            Stage("family", "Family", "Your family earned its bread as…",
                Choice("landholders", "Landholders", "You were born to minor landholders, used to giving orders.", "presence", "leadership", "riding"),
                Choice("merchants", "Merchants", "Your parents kept a trading house and counted every coin.", "presence", "trade", "charm"),
                Choice("smiths", "Smiths", "You grew up beside a forge, fetching charcoal.", "endurance", "smithing", "athletics"),
                Choice("herders", "Herders", "Your kin drove herds and lived in the saddle.", "agility", "riding", "bow"),
                Choice("healers", "Healers", "Your mother was a healer the sick came to at every hour.", "intellect", "medicine", "charm")),
            Stage("childhood", "Childhood", "As a child, you were happiest…",
                Choice("stables", "In the stables", "You rode before you could read.", "agility", "riding", "scouting"),
                Choice("streets", "In the streets", "You ran errands, cut purses and learned which alleys to avoid.", "cunning", "roguery", "throwing"),
                Choice("woods", "In the woods", "You tracked deer and snared rabbits in the forest.", "cunning", "scouting", "bow"),
                Choice("books", "With books", "A priest taught you letters, sums and how engines are built.", "intellect", "engineering", "stewardship")),
            Stage("adolescence", "Adolescence", "At fifteen, you…",
                Choice("militia", "Drilled with the militia", "At fifteen you drilled with spear and shield in the militia.", "strength", "polearm", "athletics"),
                Choice("caravans", "Guarded caravans", "You hired on to guard merchant caravans on the long roads.", "agility", "crossbow", "trade"),
                Choice("household", "Served a lord's household", "You carried messages between rivals as a page in a lord's hall.", "presence", "diplomacy", "stewardship"),
                Choice("apprentice", "Apprenticed to a smith", "A weaponsmith taught you the hammer's rhythm.", "endurance", "smithing", "one_handed")),
            Stage("adulthood", "Adulthood", "Before setting out alone, you…",
                Choice("mercenary", "Fought for pay", "You fought as a mercenary and learned what wins a battle.", "strength", "one_handed", "tactics"),
                Choice("outrider", "Rode as an outrider", "You scouted ahead of a lord's army, reading the land.", "cunning", "scouting", "riding"),
                Choice("champion", "Fought in the lists", "You won prizes with a great sword at fairs.", "strength", "two_handed", "athletics"),
                Choice("sergeant", "Led the watch", "You led the town watch and kept it in line.", "presence", "leadership", "tactics")),
        };

        static readonly StartingAgeDef[] Ages =
        {
            new StartingAgeDef { Age = 20, Focus = 1, Name = "Eager", Description = "Little but a name, and a long life ahead." },
            new StartingAgeDef { Age = 30, Focus = 2, Gold = 1000, Name = "Seasoned", Description = "Some savings and a steadier hand." },
            new StartingAgeDef { Age = 40, Focus = 3, Gold = 2500, Name = "Veteran", Description = "A full purse and sharp habits, with fewer years left." },
            new StartingAgeDef { Age = 50, Focus = 4, Gold = 4000, Name = "Elder", Description = "A lifetime of savings, with old age close behind." },
        };

        // The older creation form: one background, one training and one trait.
        public static readonly IReadOnlyList<CharacterChoiceDef> Backgrounds = new[]
        {
            Choice("background.noble", "Minor nobility", "You were raised in a small keep, expected to lead.", "", "leadership", "riding"),
            Choice("background.merchant", "Merchant family", "Your family traded along the river towns.", "", "trade", "charm"),
            Choice("background.smith", "Smith's child", "You grew up at the anvil.", "", "smithing", "athletics"),
            Choice("background.farmer", "Farmstead", "You worked the fields from dawn to dusk.", "", "athletics", "polearm"),
        };

        public static readonly IReadOnlyList<CharacterChoiceDef> Trainings = new[]
        {
            Choice("training.soldier", "Soldier", "You served in a lord's levy.", "", "one_handed", "tactics"),
            Choice("training.archer", "Archer", "You trained at the butts every feast day.", "", "bow", "scouting"),
            Choice("training.rider", "Rider", "You rode as a messenger and a lancer.", "", "riding", "polearm"),
            Choice("training.scholar", "Scholar", "You studied under a learned master.", "", "engineering", "medicine"),
        };

        public static readonly IReadOnlyList<CharacterChoiceDef> Traits = new[]
        {
            Choice("trait.charming", "Charming", "People warm to you quickly.", "", "charm", "diplomacy"),
            Choice("trait.cunning", "Cunning", "You see the angle others miss.", "", "roguery", "scouting"),
            Choice("trait.steady", "Steady", "You keep accounts and promises alike.", "", "stewardship", "athletics"),
            Choice("trait.bold", "Bold", "You are first into any fight.", "", "two_handed", "leadership"),
        };

        public static readonly string[] BannerSymbols = { "★", "✚", "☀", "☾", "♜", "♞", "⚔", "⚜", "✠", "♛", "❖", "☘" };

        /// <summary>A colour is "#rrggbb", as the banner's colour bars give it.</summary>
        public static bool IsBannerColor(string color) => color != null && color.Length == 7 && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit);

        /// <summary>No emblem colour ("" or null) means the default one.</summary>
        public static bool IsEmblemColor(string color) => string.IsNullOrEmpty(color) || IsBannerColor(color);

        /// <summary>Null for an unknown stage or choice.</summary>
        public static CharacterChoiceDef LifeStageChoice(string stageId, string choiceId) =>
            LifeStages.FirstOrDefault(stage => stage.Id == stageId)?.Choices.FirstOrDefault(choice => choice.Id == choiceId);

        /// <summary>The skill with the largest bonus; its stage gives one focus point in it.</summary>
        public static string PrimarySkill(CharacterChoiceDef choice) =>
            choice.SkillBonuses.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).First().Key;

        /// <summary>"" when every stage has a known choice and no unknown stage is named.</summary>
        public static string LifeStagesReason(IDictionary<string, string> lifeStages)
        {
            if (lifeStages == null || lifeStages.Count == 0) return "Choose your life story.";
            foreach (string id in lifeStages.Keys)
                if (LifeStages.All(stage => stage.Id != id)) return "Unknown life stage " + id + ".";
            foreach (var stage in LifeStages)
            {
                if (!lifeStages.TryGetValue(stage.Id, out string pick) || string.IsNullOrEmpty(pick)) return "Choose your " + stage.Name.ToLowerInvariant() + ".";
                if (LifeStageChoice(stage.Id, pick) == null) return "Unknown choice for " + stage.Name + ".";
            }
            return "";
        }

        /// <summary>Null for an age that isn't offered.</summary>
        public static StartingAgeDef StartingAge(int age) => Ages.FirstOrDefault(def => def.Age == age);

        /// <summary>The focus a life story at this age brings: one per stage plus the age's points; 0 for an unknown age.</summary>
        public static int OriginFocus(int age) { var def = StartingAge(age); return def == null ? 0 : LifeStages.Count + def.Focus; }

        public static int MaximumOriginFocus => LifeStages.Count + Ages.Max(def => def.Focus);

        /// <summary>
        /// Checks the life story, the age, and the focus placed in the creator: known skills, at most
        /// five in a skill with the stages' own, no more in all than the age gives. "" when valid.
        /// </summary>
        public static string FocusReason(IDictionary<string, string> lifeStages, int age, IDictionary<string, int> focus)
        {
            string why = LifeStagesReason(lifeStages);
            if (why.Length > 0) return why;
            var def = StartingAge(age);
            if (def == null) return "Choose your starting age.";
            var fromStages = LifeStageFocus(lifeStages);
            int placed = 0;
            foreach (var item in focus ?? new Dictionary<string, int>())
            {
                if (!SkillIds.All.Contains(item.Key)) return "Unknown skill " + item.Key + ".";
                if (item.Value < 0) return "Focus points can't be negative.";
                if (item.Value + fromStages.GetValueOrDefault(item.Key) > MaximumSkillFocus) return "Five focus points in one skill is the most.";
                placed += item.Value;
            }
            return placed > def.Focus ? "At " + def.Age + " you have " + def.Focus + " focus point" + (def.Focus == 1 ? "" : "s") + " to place." : "";
        }

        // The chosen stage answers in life order; unknown ones are skipped.
        static IEnumerable<CharacterChoiceDef> Picks(IDictionary<string, string> lifeStages) =>
            LifeStages.Select(stage => lifeStages != null && lifeStages.TryGetValue(stage.Id, out string id) ? LifeStageChoice(stage.Id, id) : null).Where(choice => choice != null);

        // Every skill at the base value plus the choices' bonuses.
        static SortedDictionary<string, int> SkillsFrom(IEnumerable<CharacterChoiceDef> choices)
        {
            var skills = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string id in SkillIds.All) skills[id] = BaseSkill;
            foreach (var choice in choices)
                foreach (var bonus in choice.SkillBonuses) skills[bonus.Key] = skills.GetValueOrDefault(bonus.Key) + bonus.Value;
            return skills;
        }

        public static SortedDictionary<string, int> LifeStageSkills(IDictionary<string, string> lifeStages) => SkillsFrom(Picks(lifeStages));

        /// <summary>Every attribute at 2, plus one for each stage choice's attribute.</summary>
        public static SortedDictionary<string, int> LifeStageAttributes(IDictionary<string, string> lifeStages)
        {
            var attributes = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string id in AttributeIds.All) attributes[id] = 2;
            foreach (var choice in Picks(lifeStages)) attributes[choice.Attribute] = attributes.GetValueOrDefault(choice.Attribute, 2) + 1;
            return attributes;
        }

        /// <summary>One focus point in each chosen answer's primary skill.</summary>
        public static SortedDictionary<string, int> LifeStageFocus(IDictionary<string, string> lifeStages)
        {
            var focus = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var choice in Picks(lifeStages)) { string skill = PrimarySkill(choice); focus[skill] = focus.GetValueOrDefault(skill) + 1; }
            return focus;
        }

        /// <summary>The older form's skills; unknown ids add nothing.</summary>
        public static SortedDictionary<string, int> StartingSkills(string backgroundId, string trainingId, string traitId) =>
            SkillsFrom(new[] { Backgrounds.FirstOrDefault(c => c.Id == backgroundId), Trainings.FirstOrDefault(c => c.Id == trainingId), Traits.FirstOrDefault(c => c.Id == traitId) }.Where(c => c != null));

        /// <summary>The culture's units from tier 2 up, its hero unit and the start's; empty for an unknown culture.</summary>
        public static List<UnitDef> Archetypes(ContentDatabase content, string cultureId, PlayerStartDef start)
        {
            var culture = content?.Cultures.Get(cultureId);
            if (culture == null) return new List<UnitDef>();
            return content.Units.Where(unit => unit.Culture == culture.Id && (unit.Tier >= 2 || unit.Id == culture.HeroUnit || unit.Id == start?.HeroUnit)).ToList();
        }

        /// <summary>The start's hero unit, else the culture's, else the first archetype; "" when there is none.</summary>
        public static string DefaultArchetype(ContentDatabase content, string cultureId, PlayerStartDef start)
        {
            var archetypes = Archetypes(content, cultureId, start);
            string culture = content?.Cultures.Get(cultureId)?.HeroUnit;
            return archetypes.FirstOrDefault(unit => unit.Id == start?.HeroUnit)?.Id ?? archetypes.FirstOrDefault(unit => unit.Id == culture)?.Id ?? archetypes.FirstOrDefault()?.Id ?? "";
        }

        /// <summary>Piece ids worn by the culture's units, from lists keyed by unit Id or TabsUnitId.</summary>
        public static HashSet<string> CultureClothing(ContentDatabase content, IEnumerable<KeyValuePair<string, List<string>>> unitPieces, string cultureId)
        {
            var pieces = new HashSet<string>(StringComparer.Ordinal);
            if (content == null || unitPieces == null || string.IsNullOrEmpty(cultureId)) return pieces;
            var units = new HashSet<string>(content.Units.Where(unit => unit.Culture == cultureId).SelectMany(unit => new[] { unit.Id, unit.TabsUnitId }), StringComparer.Ordinal);
            foreach (var pair in unitPieces)
                if (pair.Key != null && pair.Value != null && units.Contains(pair.Key)) pieces.UnionWith(pair.Value.Where(id => id != null));
            return pieces;
        }
    }
}
