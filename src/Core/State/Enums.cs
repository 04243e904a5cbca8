/*
 * The campaign state's enums. Where the code names one state twice, the second name is an alias
 * of the first, so both read and write the same value.
 */
namespace TabsBannerlord.Core.State
{
    public enum LogCategory { Info, Politics, Diplomacy, Relations, Battle, Economy, Travel, Recruitment, Warning, Captivity, Family, War }
    public enum LedgerAccount { Other, Trade, Quest, Loot, HeroTraining, Ransom, Food, Wages, Recruitment, Marriage, Events, Developer, Horses, Scouting, Smithing, Tax, Construction }
    public enum PlayerActivity { Idle, InSettlement, Travelling, Waiting, Captive, InBattle, InEncounter, Raiding, Besieging, OnMap = Idle, Roaming = Idle }
    public enum HeroState { Active, Captive, Dead, Inactive, Alive = Active, PartyLeader = Active }
    public enum HeroSex { None, Male, Female, Man = Male, Woman = Female }
    public enum HeroOccupation { None, Player, Lord, Companion }
    public enum PartyKind { Player, Lord, Caravan, Villager, Bandit, Garrison, Notable, SiegeDefender, Vassal }
    public enum PartyState { Active, InSettlement, Engaged, Destroyed, Disbanded, Idle = Active, Free = Active, Mobile = Active, MobileParty = Active, Moving = Active, PatrollingMap = Active, PlayerControlled = Active, Ready = Active }
    public enum OrderKind { None, GoToSettlement, Flee, Follow, Engage, Patrol, Raid }
    public enum Stance { Peace, War }
    public enum TimeSpeed { Paused, Normal, Fast, Rapid }
    public enum SaveKind { Manual, Autosave, PreBattle, PostBattle }
}
