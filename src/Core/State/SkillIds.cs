/*
 * The ids of a hero's skills and attributes, as the skill tables in saves and the systems name
 * them.
 */
namespace TabsBannerlord.Core.State
{
    public static class SkillIds
    {
        /// <summary>The skills the first saves had; heroes missing the others get them seeded.</summary>
        public static readonly string[] Original = { "riding", "leadership", "tactics", "scouting", "trade", "stewardship", "medicine", "engineering", "diplomacy", "smithing" };
        /// <summary>One skill per weapon kind.</summary>
        public static readonly string[] Weapons = { "one_handed", "two_handed", "polearm", "bow", "crossbow", "throwing" };
        /// <summary>Every skill, weapons first.</summary>
        public static readonly string[] All = { "one_handed", "two_handed", "polearm", "bow", "crossbow", "throwing", "riding", "athletics", "smithing",
            "scouting", "tactics", "roguery", "charm", "leadership", "trade", "stewardship", "medicine", "engineering", "diplomacy" };
    }

    public static class AttributeIds
    {
        public static readonly string[] All = { "strength", "agility", "endurance", "cunning", "presence", "intellect" };
    }
}
