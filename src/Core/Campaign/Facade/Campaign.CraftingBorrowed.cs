/*
 * Members of other areas that crafting needs before their issues land, in their plainest form:
 * where the party is and may go (Travel), cargo (Economy), companions, ages, perks, skill practice
 * and notables (Heroes), clan relations (Politics) and reserved parties (Armies).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.State
{
    public sealed class NotableState
    {
        public string Id = "", Name = "", SettlementId = "";
        public int Generation, Relation;
        public bool IsAlive = true;
    }
    public sealed class PoliticsState { public SortedDictionary<string, int> Relations = new SortedDictionary<string, int>(StringComparer.Ordinal); }
    public sealed partial class CampaignState
    {
        public List<NotableState> Notables = new List<NotableState>();
        public PoliticsState Politics = new PoliticsState();
    }
}

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        public UnitDef UnitDef(string id) => Content.Units.Get(id) ?? State.CustomContent?.Units?.FirstOrDefault(u => u.Id == id);

        /// <summary>The settlement the player's party is inside, or null.</summary>
        public Settlement CurrentSettlement()
        {
            var party = State.PlayerParty;
            return party != null && party.State == PartyState.InSettlement ? State.Settlements.Get(party.CurrentSettlementId) : null;
        }
        /// <summary>Any settlement but a hideout whose owners are not the party's enemies.</summary>
        public bool CanEnter(Party party, Settlement settlement)
            => party != null && settlement != null && settlement.Type != SettlementType.Hideout && !State.AreHostile(State.Clans.Get(party.ClanId), State.Clans.Get(settlement.OwnerClanId));
        /// <summary>Disguises are kept by the underworld; without one the player is never disguised.</summary>
        public string DisguiseBlockReason() => "";
        internal bool MilitaryPartyReserved(string partyId)
        {
            var party = State.Parties.Get(partyId);
            return party?.State == PartyState.Engaged || State.Encounters.Any(e => e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled && e.AllParties.Contains(partyId));
        }

        // ---------------- cargo ----------------

        public int CargoCount(Party party, string goodId) => party?.Cargo != null && goodId != null && party.Cargo.TryGetValue(goodId, out int n) ? Math.Max(0, n) : 0;
        /// <summary>Goods by their weight plus the equipment bag.</summary>
        public double CargoWeight(Party party)
            => party == null ? 0 : party.Cargo.Sum(kv => Math.Max(0, kv.Value) * (TradeGoods.Get(kv.Key)?.Weight ?? 1)) + EquipmentWeight(party);
        /// <summary>2 a troop and 10 a hero, plus what the pack animals carry.</summary>
        public double CargoCapacity(Party party) => party == null ? 0 : 2 * party.Troops.TotalTroops + 10 * party.Troops.Heroes.Count + HorseLifeSystem.Herd(party).PackCapacity;
        /// <summary>Trading and loading need a free party.</summary>
        public string CargoCommandReason()
        {
            var party = State.PlayerParty;
            if (party == null || !party.IsAlive || State.Player.Activity == PlayerActivity.Captive) return "You are not free to do that now.";
            return string.IsNullOrEmpty(State.Player.PendingEncounterId) ? "" : "Deal with the encounter first.";
        }

        // ---------------- heroes ----------------

        public bool IsOwnedCompanion(Hero hero) => hero != null && hero.Occupation == HeroOccupation.Companion && hero.ClanId == State.PlayerClanId;
        /// <summary>Active, in the party's roster and travelling with it.</summary>
        public static bool IsPresentPartyHero(Party party, Hero hero)
            => party != null && hero != null && hero.State == HeroState.Active && hero.PartyId == party.Id && party.Troops.Heroes.Contains(hero.Id);
        /// <summary>Years of 84 days since birth.</summary>
        public double HeroAge(Hero hero) => hero == null ? 0 : (State.Clock.Day - hero.BornDay) / 84.0;
        public bool IsGrown(Hero hero) => hero != null && HeroAge(hero) >= 18;
        public bool IsChild(Hero hero) => hero != null && !IsGrown(hero);
        /// <summary>The sum of the effect's values over the perks the hero holds in force.</summary>
        public double PersonalPerk(Hero hero, PerkEffect effect, string skill = null)
            => hero?.Perks == null ? 0 : HeroPerks.All.Where(p => p.Effect == effect && (skill == null || p.Skill == skill) && HasHeroPerk(hero, p.Id)).Sum(p => p.Value);
        /// <summary>Practice raises a skill: each level costs 50 plus 10 a level, to 300; fractions carry over.</summary>
        public void GrantSkillExperience(Hero hero, string skill, double xp, bool grantHeroXp = true)
        {
            if (hero == null || hero.State == HeroState.Dead || !SkillIds.All.Contains(skill) || double.IsNaN(xp) || double.IsInfinity(xp) || xp <= 0) return;
            int level = hero.Skill(skill);
            if (level >= 300) return;
            double precise = Math.Min(int.MaxValue, xp) + (hero.SkillXpRemainders.TryGetValue(skill, out double r) && r >= 0 && r < 1 ? r : 0);
            int amount = (int)Math.Floor(precise + 1e-9);
            hero.SkillXpRemainders[skill] = Math.Max(0, Math.Min(0.999999999999, precise - amount));
            long current = Math.Max(0, hero.SkillXp.TryGetValue(skill, out int c) ? c : 0) + (long)amount;
            while (level < 300 && current >= 50 + level * 10) { current -= 50 + level * 10; level++; }
            hero.Skills[skill] = level;
            hero.SkillXp[skill] = level == 300 ? 0 : (int)Math.Min(int.MaxValue, current);
        }

        // ---------------- notables and relations ----------------

        public NotableState SettlementNotable(string settlementId)
            => State.Notables?.Where(n => n.IsAlive && n.SettlementId == settlementId).OrderByDescending(n => n.Generation).ThenBy(n => n.Id, StringComparer.Ordinal).FirstOrDefault();
        public void AdjustNotableRelation(string notableId, int delta, string reason)
        {
            var n = State.Notables?.FirstOrDefault(x => x.Id == notableId);
            if (n != null) n.Relation = Math.Max(-100, Math.Min(100, n.Relation + delta));
        }
        static string RelationKey(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        public int ClanRelation(string a, string b) => a == b || a == null || b == null ? 0 : State.Politics.Relations.TryGetValue(RelationKey(a, b), out int v) ? v : 0;
        public void AdjustClanRelation(string a, string b, int delta)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) return;
            State.Politics.Relations[RelationKey(a, b)] = Math.Max(-100, Math.Min(100, ClanRelation(a, b) + delta));
        }
    }
}
