/*
 * Saved tournament progress: the tournaments announced in towns, the player's run through one
 * (bracket, matches and bets), the last result shown, and the abilities heroes can learn.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State
{
    public enum TournamentPrizeKind { Weapon, Horse, Ability }
    public enum TournamentFighterKind { Player, Companion, Lord, Local }

    public sealed class TournamentFighterState { public int Id; public TournamentFighterKind Kind; public string Name = "", HeroId = "", UnitId = ""; public bool Eliminated; }
    /// <summary>Winner is 0 for team A, 1 for team B and -1 while undecided.</summary>
    public sealed class TournamentMatchState { public int Round; public List<int> TeamA = new List<int>(), TeamB = new List<int>(); public int Winner = -1; }

    public sealed partial class TournamentRunState
    {
        public int Round;
        public List<TournamentFighterState> Fighters = new List<TournamentFighterState>();
        public List<TournamentMatchState> Matches = new List<TournamentMatchState>();
        public bool Spectating;
        public double Odds = 1;
        public long BetThisRound, BetTotal, BetPayout;
    }

    public sealed class TournamentPrizeState
    {
        public TournamentPrizeKind Kind;
        public string Name = "", AbilityId = "";
        public long Value;
        public CraftedWeaponState Weapon;
        public HorseState Horse;
    }

    public sealed class TournamentState
    {
        public string Id = "", TownId = "";
        public long AnnouncedMinute, EndMinute;
        public TournamentPrizeState Prize;
        public TournamentRunState Run;
    }

    public sealed class TournamentResultState
    {
        public bool Seen, PlayerWon, ClanWon;
        public string TownName = "", WinnerName = "", PrizeName = "";
        public double Renown;
        public long BetTotal, BetPaid;
        public List<string> Lines = new List<string>();
    }

    public sealed partial class TournamentsState { public List<TournamentState> Active = new List<TournamentState>(); public TournamentResultState LastResult; }

    /// <summary>A special ability a hero can learn and carry into battle.</summary>
    public sealed class AbilityDef { public string Id = "", Name = ""; }
    public sealed class AbilitiesState { public SortedDictionary<string, AbilityDef> Known = new SortedDictionary<string, AbilityDef>(StringComparer.Ordinal); }

    /// <summary>A weapon forged at an anvil.</summary>
    public sealed partial class CraftedWeaponState { public string Id = "", Name = ""; public WeaponClass Class; public List<string> Parts = new List<string>(); }

    /// <summary>A horse the campaign keeps track of.</summary>
    public sealed partial class HorseState { public string Id = "", Name = "", BreedId = ""; }

    public sealed partial class CampaignState
    {
        public TournamentsState Tournaments = new TournamentsState();
        public AbilitiesState Abilities = new AbilitiesState();
    }
}
