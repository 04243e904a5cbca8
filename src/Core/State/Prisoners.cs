/*
 * The saved state of prisoners, crime, bandit camps and scouts: each faction's record of the
 * player's crimes and the town alleys, the hideout records with their gangs, the scouts out and
 * their reports, and the rescue offer a won battle leaves. Plain data; the systems hold the rules.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.State
{
    /// <summary>How a faction sees the player's crimes, from none to hunted on sight; ordered.</summary>
    public enum CrimeTier { None, Suspect, Wanted, Outlaw }

    public sealed class AlleyState
    {
        public string Id = "", SettlementId = "", Name = "", OwnerClanId = "", OverseerHeroId = "";
        public string GangName = "", GangLeaderName = "";
        public int Index, GangSize;
        public long IncomeTotal, TakenDay, ChallengeDay;
    }

    public sealed class CrimeState
    {
        /// <summary>The player's crime rating with each faction (kingdom or clan id), 0..100.</summary>
        public SortedDictionary<string, double> Ratings = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public List<AlleyState> Alleys = new List<AlleyState>();
        public bool AlleysStarted;
        /// <summary>The town the player walks in disguised, and the one whose gate turned them away.</summary>
        public string DisguisedSettlementId = "", GateSettlementId = "";
    }

    public sealed class HideoutRecord
    {
        public string SettlementId = "", GuardPartyId = "", ChiefUnitId = "", ChiefName = "";
        /// <summary>"" for a guarded camp, "chief" while the beaten gang's chief waits for the player.</summary>
        public string Stage = "";
        public bool Found;
        public long FoundMinute, ClearedMinute, ResettleDay = -1;
        public int Generation, TimesCleared;
        public SortedDictionary<string, int> SquadTroops = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public List<string> SquadHeroes = new List<string>();
    }

    public sealed class HideoutsState { public List<HideoutRecord> Records = new List<HideoutRecord>(); public bool Started; }

    /// <summary>The legend units that have joined the player, who are offered no more.</summary>
    public sealed class LegendsState { public SortedSet<string> Joined = new SortedSet<string>(StringComparer.Ordinal); }

    public sealed class ScoutOffer { public int Index, Rating; public string Name = ""; public long Price; }
    public sealed class ScoutedUnitState { public string UnitId = ""; public int Low, High; }

    public sealed class ScoutReportState
    {
        public string SettlementId = "", ScoutName = "";
        public int Rating, FoodLow, FoodHigh, DefendersLow, DefendersHigh, OthersLow, OthersHigh, WallLevel;
        public long ObservedMinute, DeliveredMinute;
        public List<ScoutedUnitState> Units = new List<ScoutedUnitState>();
    }

    public sealed class ScoutMissionState
    {
        public string Id = "", ScoutName = "", TownId = "", TargetId = "";
        public int Rating;
        public long Price, HiredMinute, ObserveMinute, ReturnMinute;
        /// <summary>What the scout saw, carried home until the return minute.</summary>
        public ScoutReportState Report;
    }

    public sealed class ScoutingState
    {
        public List<ScoutMissionState> Missions = new List<ScoutMissionState>();
        public SortedDictionary<string, ScoutReportState> Reports = new SortedDictionary<string, ScoutReportState>(StringComparer.Ordinal);
        /// <summary>Offers hired this week, as "town|week|slot".</summary>
        public SortedSet<string> Hired = new SortedSet<string>(StringComparer.Ordinal);
    }

    public sealed partial class CampaignState
    {
        public CrimeState Crime = new CrimeState();
        public HideoutsState Hideouts = new HideoutsState();
        public LegendsState Legends = new LegendsState();
        public ScoutingState Scouting = new ScoutingState();
    }
}

namespace TabsBannerlord.Core.Battle
{
    public sealed partial class Combatant
    {
        public HeroEquipmentState Loadout;
        public Campaign.EquipmentStats EquipmentStats;
    }

    public sealed partial class Encounter
    {
        /// <summary>A hideout raid: the camp, the stage ("gang" or "chief") and the squad sent in.</summary>
        public string HideoutId = "", HideoutStage = "";
        public SortedDictionary<string, int> SquadTroops = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public List<string> SquadHeroes = new List<string>();
        /// <summary>A crime mission: what its outcome settles, as "prison:hero", "alley:id", "execution:..." or "ceremony:...".</summary>
        public string Mission = "";
    }
}
