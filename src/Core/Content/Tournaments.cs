namespace TabsBannerlord.Core.Content
{
    /// <summary>The fixed shape of a tournament: sixteen fighters over four rounds.</summary>
    public static class Tournaments
    {
        public const int Rounds = 4;
        public static readonly string[] RoundNames = { "First round", "Second round", "Semi-final", "Final" };

        /// <summary>Ability ids are "ability." followed by the game's entity id or "name:" and an object name.</summary>
        public static bool IsAbilityId(string id) { return id != null && id.StartsWith("ability.", System.StringComparison.Ordinal) && id.Length > "ability.".Length; }
    }
}
