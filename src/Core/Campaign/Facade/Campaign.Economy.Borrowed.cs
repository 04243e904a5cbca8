/*
 * Members and types of OTHER areas that the economy's files call and that did not exist when the
 * economy area was brought in, each in its plainest real form. At merge, where the owning area
 * has its own, that one wins and the twin here goes: Travel (navigation, entry, orders, AI
 * options, sightings), Heroes (companions, notables, perks, skill experience, roles), Crafting
 * (equipment and horses), Prisoners (disguise), Sieges (sieges),
 * Armies/Politics (raids).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.World
{
    public sealed class NavPath { public bool Success; public List<Vec2> Points = new List<Vec2>(); }

    /// <summary>The map as open ground within the world's bounds: straight paths, one component.</summary>
    public sealed class NavGrid
    {
        readonly double _width, _height;
        public NavGrid(double width, double height) { _width = width; _height = height; }
        public bool IsPassable(Vec2 p) { return p.X >= 0 && p.Y >= 0 && p.X <= _width && p.Y <= _height; }
        public bool SameComponent(Vec2 a, Vec2 b) { return IsPassable(a) && IsPassable(b); }
        public NavPath FindPath(Vec2 a, Vec2 b)
        {
            var path = new NavPath { Success = SameComponent(a, b) };
            if (path.Success) { path.Points.Add(a); path.Points.Add(b); }
            return path;
        }
    }
}

namespace TabsBannerlord.Core.State
{
    public enum SiegeStage { None, Preparing, Assault, Ended }

    public sealed class SiegeState { public string Id = "", SettlementId = "", BesiegerPartyId = ""; public SiegeStage Stage; }
    public sealed class CrimeState { public string DisguisedSettlementId = ""; }

    public sealed partial class CampaignState
    {
        public List<SiegeState> Sieges = new List<SiegeState>();
        public CrimeState Crime = new CrimeState();
    }
}

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        NavGrid _nav;
        public WorldDef World => Content.Worlds.TryGetValue(State.WorldId ?? "", out var w) ? w : null;
        internal NavGrid Nav => _nav ??= new NavGrid(World?.Width ?? 100, World?.Height ?? 100);

        public UnitDef UnitDef(string id)
        {
            return Content.Units.Get(id) ?? State.CustomContent?.Units?.FirstOrDefault(u => !string.IsNullOrEmpty(id) && u.Id == id);
        }

        /// <summary>The settlement the player's party is inside, else null.</summary>
        public Settlement CurrentSettlement()
        {
            var p = State.PlayerParty;
            return p != null && p.State == PartyState.InSettlement ? State.Settlements.Get(p.CurrentSettlementId) : null;
        }

        /// <summary>A party may enter a settlement that is not a hideout and whose holder is not hostile to it.</summary>
        public bool CanEnter(Party p, Settlement s)
        {
            if (p == null || s == null || s.Type == SettlementType.Hideout || !p.IsAlive) return false;
            var owner = State.Clans.Get(s.OwnerClanId);
            return owner == null || !State.AreHostile(State.Clans.Get(p.ClanId), owner);
        }

        /// <summary>A party with a raid order on the village stands at it.</summary>
        public bool IsVillageBeingRaided(Settlement v)
        {
            return v != null && State.ActiveParties.Any(p => p.Order.Kind == OrderKind.Raid && p.Order.TargetId == v.Id && Vec2.Distance(p.Position, v.Position) <= Rules.SettlementEnterRadius);
        }

        public bool IsSettlementBesieged(Settlement s) { return s != null && State.Sieges.Any(x => x.SettlementId == s.Id && x.Stage != SiegeStage.Ended); }

        /// <summary>The settlement where the player can meet people: inside and welcome; towns only when asked.</summary>
        public Settlement CompanionMeetingSettlement(bool townsOnly)
        {
            var s = CurrentSettlement();
            return s != null && CanEnter(State.PlayerParty, s) && (!townsOnly || s.Type == SettlementType.Town) ? s : null;
        }


        public void SetMoveOrder(Party p, OrderKind kind, Vec2 target, string targetId, string reason)
        {
            p.Order.Kind = kind; p.Order.TargetId = targetId ?? "";
        }

        public static bool IsPresentPartyHero(Party p, Hero h) { return p != null && h != null && h.PartyId == p.Id && p.Troops.Heroes.Contains(h.Id); }
        public bool IsOwnedCompanion(Hero h) { return h != null && h.Occupation == HeroOccupation.Companion && h.ClanId == State.PlayerClanId; }

        public void JoinCompanionToPlayerParty(Hero h)
        {
            var player = State.PlayerParty;
            h.PartyId = player.Id; h.SettlementId = "";
            if (!player.Troops.Heroes.Contains(h.Id)) player.Troops.Heroes.Add(h.Id);
        }

        /// <summary>No perk catalogue is loaded in this layer, so no clan has a perk's effect yet.</summary>
        public double ClanPerk(Clan clan, PerkEffect effect) { return 0; }

        public void GrantDailySkillExperience(Hero hero, string skill, double xp, double limit) { GrantSkillExperience(hero, skill, Math.Min(xp, limit)); }

        public NotableState SettlementNotable(string settlementId)
        {
            return State.Notables.FirstOrDefault(n => n.IsAlive && !string.IsNullOrEmpty(settlementId) && n.SettlementId == settlementId);
        }

        public void AdjustNotableRelation(string notableId, int delta, string reason)
        {
            var n = State.Notables.FirstOrDefault(x => !string.IsNullOrEmpty(notableId) && x.Id == notableId);
            if (n != null) n.PlayerRelation = Math.Max(-100, Math.Min(100, n.PlayerRelation + delta));
        }

        /// <summary>No herd is kept in this layer, so a hero's mount simply stays with the hero.</summary>
        public void HorseFollows(Hero h, Party from, Party to) { }
        public void ReuniteHorses(Party from, Party to) { }

        public string EquipmentReunionReason(Party from, Party to)
        {
            foreach (var kv in from.Equipment)
            {
                int have; to.Equipment.TryGetValue(kv.Key, out have);
                if ((long)have + kv.Value > int.MaxValue) return "Your bag can't hold that much.";
            }
            return "";
        }

        public void ReuniteEquipment(Party from, Party to)
        {
            foreach (var kv in from.Equipment.Where(kv => kv.Value > 0)) { int have; to.Equipment.TryGetValue(kv.Key, out have); to.Equipment[kv.Key] = have + kv.Value; }
            from.Equipment.Clear();
        }

        public string DisguiseBlockReason() { return string.IsNullOrEmpty(State.Crime?.DisguisedSettlementId) ? "" : "Not while you're in disguise."; }
    }
}
