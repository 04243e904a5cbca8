/*
 * Saved state of heroes and families: experience and role training, kin and marriage, births and
 * deaths, companions' terms, party roles, courtships, the clan succession flags and the local
 * notables of settlements.
 */
using System;
using System.Collections.Generic;

namespace TabsBannerlord.Core.State
{
    public sealed partial class Hero
    {
        public long RoleTrainingDay = -1;
        public SortedDictionary<string, double> RoleTrainingEarned = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public string FatherId = "", MotherId = "", SpouseId = "", BirthClanId = "", DeathCause = "";
        public List<string> FormerSpouseIds = new List<string>();
        public List<string> DivorcedIds = new List<string>();
        public long DeathDay = -1;
        /// <summary>The day a child is due; -1 when none is expected.</summary>
        public long ChildDueDay = -1;
        /// <summary>A companion's terms: what hiring costs and what they draw each day in your party.</summary>
        public long HireCost;
        public int DailyWage;
        /// <summary>A companion waiting for you in this settlement's tavern after being separated or dismissed.</summary>
        public string ShelterSettlementId = "";
        /// <summary>A companion's approval of you, -100..100, and their standing request.</summary>
        public int Approval;
        public bool ApprovalWarned;
        public long LastHeardDay = -7, LastGiftDay = -7;
        public CompanionRequestState Request;
        /// <summary>What the hero remembers of the player, oldest first (the last ten).</summary>
        public List<HeroMemory> Memories = new List<HeroMemory>();
        /// <summary>Upbringing: life stage id to the choice made for it.</summary>
        public SortedDictionary<string, string> Education = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>What a companion asked of you: coin ("coin", Amount) or a visit to a town ("visit"), by a day.</summary>
    public sealed class CompanionRequestState { public string Kind = "", SettlementId = ""; public long Amount, UntilDay; }

    /// <summary>Something the player did to a hero: "captured", "released", "ransomed", with a detail.</summary>
    public sealed class HeroMemory { public long Minute; public string What = "", Detail = ""; }

    public sealed class CourtshipState
    {
        public string HeroId = "", SuitorId = "";
        public long StartedDay, LastTalkDay = -1, RefusedUntilDay;
        public int Progress, Failures;
        /// <summary>Three good conversations win the courted hero's favour.</summary>
        public bool Won { get { return Progress >= 3; } }
        /// <summary>Set once they lost interest; RefusedUntilDay says until when.</summary>
        public bool Refused { get { return RefusedUntilDay > 0; } }
    }

    public sealed class FamiliesState
    {
        public bool Started, PlayerSexChosen, AwaitingHeir, LineEnded;
        public string DeceasedPlayerId = "";
        public long LastDay = -1;
        public List<CourtshipState> Courtships = new List<CourtshipState>();
        public SortedDictionary<string, string> ClanSurnames = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>A settlement's local notable, who provides its recruits.</summary>
    public sealed class NotableState
    {
        public string Id = "", SettlementId = "", Name = "", Occupation = "", CultureId = "", OwnerClanId = "", PredecessorId = "";
        public int Generation, PlayerRelation;
        public long LastRecruitRefillDay;
        public bool IsAlive = true;
    }

    public sealed partial class CampaignState
    {
        public FamiliesState Families = new FamiliesState();
        public List<NotableState> Notables = new List<NotableState>();
        /// <summary>Encyclopedia pages the player pinned, by link.</summary>
        public List<string> EncyclopediaBookmarks = new List<string>();
        /// <summary>Cultures brought into the campaign after it began, built-in or custom.</summary>
        public List<string> AddedCultureIds = new List<string>();
    }

    public sealed partial class Settlement
    {
        /// <summary>The holder's culture a town or castle has taken on, and its share (up to a quarter).</summary>
        public string TakenCultureId = "";
        public double TakenCultureShare;
    }
}
