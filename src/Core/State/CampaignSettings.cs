/*
 * Holds the player's choices for one campaign as plain fields with defaults. The multiplier-style
 * fields start at 1, PlayerMapSpeedBonus starts at 0, and every world-rule switch on the last line
 * starts on.
 */
namespace TabsBannerlord.Core.State
{
    /// <summary>The player's choices for one campaign: difficulty, budgets, saves and world rules.</summary>
    public sealed class CampaignSettings
    {
        public double Difficulty = 1;
        public int ActiveUnitBudget = 120;
        public double PlayerDamageTaken = 1, TroopDamageTaken = 1, PersuasionEase = 1, PlayerMapSpeedBonus, DisguiseDetection = 1, AiLordStrength = 1;
        public bool FullInformation, HeroesCanDie = true, Ironman;
        public int AutosaveSlots = 3, AutosaveIntervalDays = 1;
        public bool PeopleAge = true, OldAgeDeaths = true, Births = true, LordsMarry = true, Rebellions = true, RandomEvents = true, AiGarrisonsImprove = true, CutScenes = true, FireArrows = true;
    }
}
