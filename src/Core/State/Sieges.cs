/*
 * Saved siege and raid state: each siege's stage, camp and works (engines built over days and the
 * walls they batter), its reservations while defenders fight, and a party's raid on a village.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;

namespace TabsBannerlord.Core.State
{
    /// <summary>Marching to the place, making camp (six hours), ready to storm, storming, over.</summary>
    public enum SiegeStage { None, Marching, Preparing, Ready, Assault, Ended }
    public enum SiegeCapturePolicy { Occupy, Pillage }
    public enum SiegeEngineKind { None, Ballista, Catapult, Trebuchet, SiegeTower, BatteringRam }
    public enum AidSide { Defenders, Attackers }

    /// <summary>An engine at an emplacement: built when its progress reaches its build time, working while it has health.</summary>
    public sealed class SiegeEngineState
    {
        public int Slot;
        public SiegeEngineKind Kind;
        public double BuildProgress, Health, MaxHealth;
        public bool IsBuilt { get { return Kind != SiegeEngineKind.None && BuildProgress >= SiegeWorksRules.BuildMinutes(Kind); } }
        public bool IsOperational { get { return IsBuilt && Health > 0; } }
    }

    public sealed class SiegeWorksState
    {
        public List<SiegeEngineState> Attackers = new List<SiegeEngineState>(), Defenders = new List<SiegeEngineState>();
        public double LeftWallHealth, RightWallHealth;
        /// <summary>Minutes since the last volley; both sides fire every 30.</summary>
        public double BombardmentMinutes;
    }

    public sealed class SiegeState
    {
        public string Id = "", SettlementId = "", BesiegerPartyId = "", OwnerClanId = "";
        public SiegeStage Stage;
        public long StartedMinute;
        public double PreparationMinutes;
        public SiegeCapturePolicy CapturePolicy;
        public SiegeWorksState Works;
        /// <summary>The side the player took, when they did.</summary>
        public AidSide? PlayerAid;
        // The assault's reservation, and the keep guard that falls back once the walls are lost.
        public string EncounterId = "", GarrisonPartyId = "", MilitiaPartyId = "", KeepPartyId = "";
        public bool NoKeepBattle, KeepStage, KeepPending;
        public TroopRoster KeepTroops = new TroopRoster();
        public List<string> KeepAttackerIds = new List<string>();
        // A running sortie: its kind, encounter and the proxy party fighting it.
        public string Sortie = "", SortieEncounterId = "", SortiePartyId = "";
    }

    /// <summary>A raid under way at a village: it is looted when the progress reaches the time needed.</summary>
    public sealed class RaidState { public string SettlementId = ""; public long StartedMinute, RequiredMinutes, ProgressMinutes; }

    /// <summary>A looted village's damage (0 to 100), the day it was last given aid, and the day the player last raided it.</summary>
    public sealed class VillageRecoveryState { public int Damage; public long LastAidDay = -1, PlayerRaidDay = -1; }

    public sealed partial class Party { public RaidState ActiveRaid; }

    public sealed partial class Settlement { public VillageRecoveryState VillageRecovery; }

    public sealed partial class CampaignState { public List<SiegeState> Sieges = new List<SiegeState>(); }
}

namespace TabsBannerlord.Core.Battle
{
    public sealed partial class Encounter
    {
        /// <summary>A siege assault's siege, and "keep" for the last stand in the keep.</summary>
        public string SiegeId = "", SiegeStage = "";
        /// <summary>A sortie's siege and kind (sally, breakout, breakin).</summary>
        public string SortieSiegeId = "", Sortie = "";
        public bool IsKeepBattle { get { return SiegeStage == "keep"; } }
    }
}
