/*
 * Encounters and the battle data that passes between the campaign and a fight: who is on which
 * side (the manifest), how a fight's troops arrive (the reinforcement settings) and what came of
 * it (the report).
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Battle
{
    public enum BattleSide { Attacker = 0, Defender = 1, None = 2, Attackers = Attacker }
    public enum WinnerSide { Attacker, Defender, Neither }
    public enum EncounterKind { Engagement, BanditAmbush, HideoutRaid, TownVisit, FieldBattle, Siege, Tournament }
    public enum EncounterPhase { Pending, Preparing, InBattle, Committed, Cancelled, PendingPlayerDecision = Pending }

    public sealed partial class Encounter
    {
        public string Id = "", InitiatorPartyId = "";
        public EncounterKind Kind;
        public EncounterPhase Phase;
        public List<string> AttackerParties = new List<string>(), DefenderParties = new List<string>();
        public BattleSide PlayerSide = BattleSide.None;
        public bool PlayerInvolved, MustFight;
        public Vec2 Position;
        public string Biome = "";
        public long CreatedAtMinute;
        public BattleManifest Manifest;
        public int AttemptCounter;
        public string CurrentAttemptId = "";
        public long ExpectedRevision;
        public string BattleMapId = "";
        public IEnumerable<string> AllParties { get { return AttackerParties.Concat(DefenderParties); } }
        public List<string> PartiesOn(BattleSide side) { return side == BattleSide.Attacker ? AttackerParties : side == BattleSide.Defender ? DefenderParties : new List<string>(); }
        /// <summary>The side a party fights on, or None when it is not in the encounter.</summary>
        public BattleSide SideOf(string partyId) { return AttackerParties.Contains(partyId) ? BattleSide.Attacker : DefenderParties.Contains(partyId) ? BattleSide.Defender : BattleSide.None; }
    }

    public sealed partial class Combatant
    {
        public int Id;
        public BattleSide Side;
        public string PartyId = "", UnitId = "", HeroId = "";
        public TroopRole Role;
        public int Tier, Slots = 1;
        public string Group = "";
        public double Workload = 1;
        /// <summary>Reserve order: lower comes in first; equal keeps the manifest's order.</summary>
        public int Priority;
        public bool IsHero { get { return !string.IsNullOrEmpty(HeroId); } }
    }

    /// <summary>The order a side's reserves come in.</summary>
    public enum ReservePriority { RosterOrder, TrainingFirst, StrongestFirst, Balanced }

    public static class ManifestBuilder
    {
        /// <summary>The formation a field combatant falls in by its unit, named as the battle's order groups are.</summary>
        public static string Group(UnitDef u)
        {
            return u?.Role == TroopRole.Monster ? "Monsters" : u?.Role == TroopRole.Cavalry || u?.Mounted == true ? "Cavalry"
                : u?.Role == TroopRole.Ranged ? "Ranged" : u?.Role == TroopRole.Support ? "Support" : "Infantry";
        }

        /// <summary>Numbers the side's combatants in the chosen order: as listed, lowest tier first, highest first, or the roles taken in turn.</summary>
        public static void ApplyPriority(BattleManifest manifest, BattleSide side, ReservePriority priority)
        {
            var own = manifest?.OnSide(side).ToList() ?? new List<Combatant>();
            IEnumerable<Combatant> order = priority == ReservePriority.TrainingFirst ? own.OrderBy(c => c.Tier)
                : priority == ReservePriority.StrongestFirst ? own.OrderByDescending(c => c.Tier)
                : priority == ReservePriority.Balanced ? own.GroupBy(c => c.Role).SelectMany(g => g.Select((c, i) => (c, i))).OrderBy(t => t.i).Select(t => t.c)
                : own;
            int n = 0;
            foreach (var c in order.ToList()) c.Priority = n++;
        }
    }

    public sealed partial class BattleManifest
    {
        public string EncounterId = "", AttemptId = "";
        public List<Combatant> Combatants = new List<Combatant>();
        public int AttackerAllowance, DefenderAllowance, Budget;
        public IEnumerable<Combatant> OnSide(BattleSide side) { return Combatants.Where(c => c.Side == side); }
        public Combatant Get(int id) { return Combatants.FirstOrDefault(c => c.Id == id); }
    }

    /// <summary>How a fight's troops arrive: how many may stand at once and how fast reserves come.</summary>
    public sealed partial class ReinforcementConfig
    {
        public int Budget = 60;
        public double WaveIntervalSeconds = 8;
        public int WaveSize = 6;
        /// <summary>The rules' reinforcement pace with room for budget units on the field at once.</summary>
        public static ReinforcementConfig FromRules(CampaignRules rules, int budget)
        {
            return new ReinforcementConfig { Budget = System.Math.Max(2, budget), WaveIntervalSeconds = rules?.ReinforcementIntervalSeconds ?? 8, WaveSize = rules?.ReinforcementWaveSize ?? 6 };
        }
    }

    public sealed class PartyBattleReport
    {
        public string PartyId = "", PartyName = "";
        public BattleSide Side;
        public bool Destroyed;
        public int Fought, Reserve, Killed, Wounded, Captured, Escaped, PrisonersTaken, Xp;
        public long HeroXp;
        public long Loot;
        public double Renown;
    }

    public sealed partial class BattleReport
    {
        public string EncounterId = "";
        public bool PlayerWon, PlayerCaptured, Simulated;
        public BattleSide Winner = BattleSide.None;
        public List<string> Lines = new List<string>();
        public List<PartyBattleReport> Parties = new List<PartyBattleReport>();
    }
}
