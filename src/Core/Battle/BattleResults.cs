/*
 * What a fight sends back to the campaign: each combatant's fate, the heroes' credit, how it ended,
 * and what the campaign made of it (the commit result).
 */
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>A combatant's fate; a mount's too (None when it had none).</summary>
    public enum CombatOutcome { None, Survived, Downed, Fled, Unhurt = Survived, Normal = Survived }
    /// <summary>How a fight ended: one side beaten (Victory), a side withdrawn, given up, or both gone.</summary>
    public enum BattleEndKind { Victory, Retreat, Surrender, MutualDestruction, Interrupted, Normal = Victory, Concluded = Victory }

    public sealed class CombatantResult
    {
        public int Id;
        public CombatOutcome Outcome, MountOutcome;
    }

    /// <summary>What one hero did with their own hand (or the player through a possessed man).</summary>
    public sealed class HeroBattleCredit
    {
        public string HeroId = "", WeaponSkill = "";
        public int Kills, KilledTiers;
        public double Damage;
        public bool Possessed;
    }

    public sealed class BattleResult
    {
        public string CampaignId = "", EncounterId = "", AttemptId = "";
        public long ExpectedRevision;
        public BattleEndKind EndKind;
        public WinnerSide Winner = WinnerSide.Neither;
        public BattleSide LosingSide = BattleSide.None;
        public bool Simulated;
        public double BattleSeconds;
        public List<CombatantResult> Outcomes = new List<CombatantResult>();
        public List<HeroBattleCredit> Credits = new List<HeroBattleCredit>();
    }

    public sealed class CommitResult
    {
        public bool Success, Duplicate;
        public string Error = "";
        public BattleReport Report;
    }

    /// <summary>The horse a hero rides into a fight.</summary>
    public sealed class MountSpec
    {
        public string HorseId = "", Name = "", BreedId = "";
        public int Coat;
        public bool Heavy;
        public double Speed, Manoeuvre, Charge, HitPoints, Size = 1, RiderHealthBonus;
    }

    public sealed partial class Combatant
    {
        /// <summary>Set once the combatant has stood on the field; reserves that never came stay false.</summary>
        public bool EverDeployed;
        public MountSpec Mount;
    }

    public sealed partial class Encounter
    {
        public string ResultSummary = "";
    }

    public sealed partial class BattleReport
    {
        public BattleEndKind EndKind;
        /// <summary>The captives freed from a beaten enemy, offered to the player where the battle ended.</summary>
        public TroopRoster RescuedTroops = new TroopRoster();
        public long RescueMinute;
        public Vec2 RescuePosition;
        public int RescuedRecruited, RescuedReleased;
    }
}
