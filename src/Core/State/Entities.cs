/*
 * The campaign's entities: heroes, clans, kingdoms, parties and settlements, with the troop
 * rosters parties and settlements hold. Plain saved data; the campaign systems hold the rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State
{
    /// <summary>Anything a registry keeps by id.</summary>
    public abstract class Entity { public string Id = ""; }

    public sealed partial class Hero : Entity
    {
        /// <summary>
        /// These ids name entries in the registries or content. Each defaults to "".
        /// </summary>
        public string Name = "", ClanId = "", CultureId = "", UnitId = "", Description = "";
        public bool IsPlayer, IsFamily;
        public HeroOccupation Occupation;
        public HeroState State;
        public HeroSex Sex;
        /// <summary>
        /// CanFight requires Health strictly above 0.25. A hero at exactly 0.25 can't fight.
        /// </summary>
        public double Health = 1;
        public int Level = 1;
        public long BornDay;
        public string PartyId = "", SettlementId = "", MountId = "";
        public string CaptorPartyId = "", CaptorSettlementId = "";
        public long CaptiveSinceMinute;
        /// <summary>
        /// Read through Skill below, which gives 0 for a null id or a missing key. The null check
        /// matters because SortedDictionary throws on a null key.
        /// </summary>
        public SortedDictionary<string, int> Skills = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> SkillXp = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, double> SkillXpRemainders = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public SortedDictionary<string, int> Attributes = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> SkillFocus = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// These three counters have no initializer and so start at 0.
        /// </summary>
        public int BonusFocus, OriginFocus, OriginAttributes;
        public List<string> Perks = new List<string>();
        public List<string> Abilities = new List<string>();
        /// <summary>
        /// Not initialized here, so a hero starts with a null Loadout. The SlotItems extension
        /// accepts a null receiver.
        /// </summary>
        public HeroEquipmentState Loadout;
        /// <summary>
        /// Also starts null.
        /// </summary>
        public CharacterCreationState Creation;
        /// <summary>0 when the hero has no points in the skill.</summary>
        public int Skill(string id) { int v; return id != null && Skills.TryGetValue(id, out v) ? v : 0; }
        /// <summary>Alive, free and well enough to fight.</summary>
        public bool CanFight { get { return State == HeroState.Active && Health > 0.25; } }
    }

    /// <summary>Origin focus a hero may carry from character creation; none is zero.</summary>
    public static class OriginFocus { public const int None = 0; }

    /// <summary>The answers the player gave in character creation.</summary>
    public sealed class CharacterCreationState
    {
        public string BackgroundId = "", TrainingId = "", TraitId = "";
        public string CultureId = "", ArchetypeId = "", BannerColor = "", BannerSymbol = "", BannerEmblemColor = "";
        public SortedDictionary<string, string> LifeStages = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public int Age;
        public SortedDictionary<string, int> Focus = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public string StartSettlementId = "";
        /// <summary>
        /// Safe when LifeStages has been set to null.
        /// </summary>
        public bool HasLifeStages { get { return LifeStages != null && LifeStages.Count > 0; } }
    }

    /// <summary>What a hero carries into battle and wears.</summary>
    public sealed partial class HeroEquipmentState
    {
        /// <summary>
        /// The part of the equipment state that sits beside the hero. The other slot fields and
        /// Copy live in the other part of this partial class.
        /// </summary>
        public string WeaponId = "";
        public List<string> Abilities = new List<string>();
        public SortedDictionary<string, WornClothingState> Clothing = new SortedDictionary<string, WornClothingState>(StringComparer.Ordinal);
        /// <summary>
        /// HasOverrides treats any Size more than 1e-9 away from 1 as an override, as it does
        /// SizeChosen.
        /// </summary>
        public double Size = 1;
        public bool SizeChosen;
    }

    /// <summary>
    /// Copy builds a new Colors list for each worn piece, so a copied loadout doesn't share colour
    /// lists.
    /// </summary>
    public sealed class WornClothingState { public string PieceId = ""; public bool Bare; public List<int> Colors = new List<int>(); }

    /// <summary>
    /// Weight defaults to 1 when none is given.
    /// </summary>
    public sealed class WeightedUnit { public string Unit = ""; public double Weight = 1; }

    public sealed partial class Clan : Entity
    {
        public string Name = "", KingdomId = "", LeaderHeroId = "", CultureId = "";
        public string Color = "", Symbol = "", EmblemColor = "";
        /// <summary>
        /// Transact changes this and can write a ledger line.
        /// </summary>
        public long Gold;
        public double Influence, Renown;
        /// <summary>
        /// IsBandit decides hostility and alliance before any kingdom is considered.
        /// </summary>
        public bool IsBandit, IsEliminated, IsPlayerClan;
        public List<WeightedUnit> BanditTroops = new List<WeightedUnit>();
    }

    public sealed partial class Kingdom : Entity
    {
        public string Name = "", CultureId = "", RulerClanId = "", Color = "", Symbol = "";
        /// <summary>
        /// An eliminated kingdom stops counting as its clans' faction in FactionOf.
        /// </summary>
        public bool IsEliminated;
    }

    public sealed partial class MovementOrder { public OrderKind Kind; public string TargetId = ""; }

    public sealed partial class Party : Entity
    {
        public string Name = "", ClanId = "", LeaderHeroId = "", HomeSettlementId = "", CurrentSettlementId = "";
        public PartyKind Kind;
        /// <summary>
        /// IsAlive below treats Destroyed and Disbanded as gone, and ActiveParties filters on it.
        /// </summary>
        public PartyState State;
        public Vec2 Position;
        public double Food;
        public long Gold;
        /// <summary>
        /// Starts at 50.
        /// </summary>
        public int Morale = 50;
        public bool AiFrozen;
        public string HideoutGuardOf = "", EncounterId = "";
        public long CreatedAtMinute, NextThinkMinute, WaitUntilMinute, DisengagedUntilMinute;
        public MovementOrder Order = new MovementOrder();
        public TroopRoster Troops = new TroopRoster();
        public TroopRoster Prisoners = new TroopRoster();
        /// <summary>
        /// Unlike the sorted collections here, this is a plain Dictionary with ordinal keys.
        /// </summary>
        public Dictionary<string, int> Cargo = new Dictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>On the map or in a settlement, not destroyed or disbanded.</summary>
        public bool IsAlive { get { return State != PartyState.Destroyed && State != PartyState.Disbanded; } }
    }

    public sealed class RecruitSlot { public string ProviderId = "", UnitId = ""; public int RequiredRelation; public bool Available; }

    public sealed partial class MarketState
    {
        public Dictionary<string, int> Stock = new Dictionary<string, int>(StringComparer.Ordinal);
        public SortedDictionary<string, int> EquipmentStock = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public bool EquipmentInitialized, ClothingInitialized;
    }

    public sealed partial class Settlement : Entity
    {
        public string Name = "", OwnerClanId = "", CultureId = "", BoundTo = "", BanditClanId = "", Product = "";
        public SettlementType Type;
        public Vec2 Position;
        public double Prosperity;
        public int WallLevel, Militia, WoundedMilitia;
        /// <summary>
        /// Starts true.
        /// </summary>
        public bool HideoutActive = true;
        public MarketState Market = new MarketState();
        public List<RecruitSlot> Recruits = new List<RecruitSlot>();
        public TroopRoster Garrison = new TroopRoster();
        public TroopRoster Prisoners = new TroopRoster();
    }

    public sealed class TroopStack
    {
        public string UnitId = "";
        /// <summary>
        /// Xp is pooled for the whole stack. Total counts healthy and wounded together.
        /// </summary>
        public int Healthy, Wounded, Xp;
        public double PrisonerRecruitment;
        public int Total { get { return Healthy + Wounded; } }
    }

    /// <summary>Troops by unit, healthy and wounded, and the heroes travelling with them.</summary>
    public sealed class TroopRoster
    {
        public List<TroopStack> Stacks = new List<TroopStack>();
        public List<string> Heroes = new List<string>();
        /// <summary>
        /// Each total sums every stack on each read.
        /// </summary>
        public int TotalTroops { get { return Stacks.Sum(s => s.Total); } }
        public int TotalHealthy { get { return Stacks.Sum(s => s.Healthy); } }
        public int TotalWounded { get { return Stacks.Sum(s => s.Wounded); } }
        /// <summary>
        /// A roster holding only heroes is not empty.
        /// </summary>
        public bool IsEmpty { get { return TotalTroops == 0 && Heroes.Count == 0; } }
        /// <summary>
        /// Returns the first stack for the unit. Add merges into that stack, so rosters built
        /// through Add keep one stack per unit.
        /// </summary>
        public TroopStack Find(string unitId) { return Stacks.FirstOrDefault(s => s.UnitId == unitId); }
        public int Healthy(string unitId) { return Find(unitId)?.Healthy ?? 0; }

        public void Add(string unitId, int healthy, int wounded = 0, int xp = 0)
        {
            // Because && binds tighter than ||, this returns when the unit id is empty, or when
            // there are no troops and no positive xp. Negative counts are clamped per field. For
            // example, Add("u", 5, -2) adds 5 healthy and 0 wounded.
            if (string.IsNullOrEmpty(unitId) || healthy + wounded <= 0 && xp <= 0) return;
            var s = Find(unitId);
            if (s == null) Stacks.Add(s = new TroopStack { UnitId = unitId });
            s.Healthy += Math.Max(0, healthy); s.Wounded += Math.Max(0, wounded); s.Xp += Math.Max(0, xp);
        }

        /// <summary>
        /// Takes up to n, the wounded first when askRules (as the battle rules take the fallen), else
        /// the healthy first; the stack's experience goes in proportion. Returns how many went.
        /// </summary>
        public int Remove(string unitId, int n, bool askRules = true)
        {
            // Worked example: Healthy 6, Wounded 4, Xp 100, n 5 with askRules takes 4 wounded and
            // 1 healthy. Xp then drops by 100*5/10 = 50, and 5 is returned. A stack smaller than n
            // yields fewer than n.
            var s = Find(unitId);
            if (s == null || n <= 0) return 0;
            int total = s.Total, taken = 0;
            if (askRules) { int w = Math.Min(n, s.Wounded); s.Wounded -= w; taken += w; }
            int h = Math.Min(n - taken, s.Healthy); s.Healthy -= h; taken += h;
            if (!askRules) { int w = Math.Min(n - taken, s.Wounded); s.Wounded -= w; taken += w; }
            // The product is computed in long so that Xp times taken can't overflow int.
            if (total > 0) s.Xp -= (int)((long)s.Xp * taken / total);
            // An emptied stack is dropped along with its remaining Xp.
            Prune();
            return taken;
        }

        public int RemoveHealthy(string unitId, int n)
        {
            var s = Find(unitId);
            if (s == null || n <= 0) return 0;
            // Removes healthy troops only, leaves Xp unchanged and drops the stack if it is
            // emptied.
            int h = Math.Min(n, s.Healthy); s.Healthy -= h; Prune();
            return h;
        }

        /// <summary>Moves up to n healthy troops to wounded; returns how many.</summary>
        public int Wound(string unitId, int n)
        {
            var s = Find(unitId);
            if (s == null || n <= 0) return 0;
            // The Total is unchanged, so no Prune is needed.
            int w = Math.Min(n, s.Healthy); s.Healthy -= w; s.Wounded += w;
            return w;
        }

        /// <summary>Moves up to n wounded troops back to healthy; returns how many.</summary>
        public int Heal(string unitId, int n)
        {
            var s = Find(unitId);
            if (s == null || n <= 0) return 0;
            int h = Math.Min(n, s.Wounded); s.Wounded -= h; s.Healthy += h;
            return h;
        }

        /// <summary>
        /// Gives xp only to an existing stack, and only when the xp is positive.
        /// </summary>
        public void AddXp(string unitId, int xp) { var s = Find(unitId); if (s != null && xp > 0) s.Xp += xp; }

        /// <summary>Drops empty stacks.</summary>
        public void Prune() { Stacks.RemoveAll(s => s.Total <= 0); }
    }
}
