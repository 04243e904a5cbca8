/*
 * Members and types of OTHER areas that the politics files call and that did not exist when the
 * politics area was brought in, each in its plainest real form. At merge, where the owning area
 * has its own, that one wins and the twin here goes: Heroes (skill training, personality, kin,
 * deaths, family surnames), Armies (strength, lord parties, raids, military parties, realm
 * armies), Travel (leaving settlements, encounters called off, time states), Sieges (sieges,
 * governors, management, settlement loyalty and security), Prisoners (custody, prisoner
 * transfers), Crafting (horses), Stories (ceremonies).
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
    public sealed class RaidState { public string SettlementId = ""; public long StartedMinute; }
    /// <summary>A realm's army: a marshal's party and the lords who follow it.</summary>
    public sealed class AiArmy
    {
        public string Id = "", KingdomId = "", LeaderPartyId = "", LeaderHeroId = "", TargetSettlementId = "";
        public List<string> MemberPartyIds = new List<string>();
        public long FormedDay;
        public double Cohesion = 100;
        public bool PlayerJoined;
    }

    public sealed class KingdomArmiesState { public List<AiArmy> Armies = new List<AiArmy>(); }
    public sealed class HorsesState { public SortedDictionary<string, HorseState> Horses = new SortedDictionary<string, HorseState>(StringComparer.Ordinal); }

    public sealed class FamiliesState { public SortedDictionary<string, string> ClanSurnames = new SortedDictionary<string, string>(StringComparer.Ordinal); }

    public sealed partial class Party { public RaidState ActiveRaid; }
    public sealed partial class Settlement { public double Loyalty = 60, Security = 50; }
    public sealed partial class CampaignState { public HorsesState Horses = new HorsesState(); public KingdomArmiesState KingdomArmies = new KingdomArmiesState(); public FamiliesState Families; }

    public static class BorrowedRosterExtensions
    {
        /// <summary>A transfer of prisoners that asks no rules of custody: it takes what the roster has.</summary>
        public static int Remove(this TroopRoster roster, string unitId, int n, bool askRules) { return roster.Remove(unitId, n); }
    }

    public static class BorrowedOrderExtensions
    {
        extension(PartyOrder order)
        {
            /// <summary>A flee order's target is the party fled from.</summary>
            public string ThreatId => order.Kind == OrderKind.Flee ? order.TargetId : "";
        }
    }
}

namespace TabsBannerlord.Core.Battle
{
    public sealed partial class Encounter { public string SiegeId = ""; }
}

namespace TabsBannerlord.Core.Content
{
    public sealed partial class CultureDef { public string Symbol = ""; }

    public static class Wanderers
    {
        static readonly string[] Surnames = { "Ashdown", "Brandt", "Corvin", "Dalmar", "Errick", "Fenwold", "Galen", "Hollis", "Ivar", "Jarrow", "Kestrel", "Lorne" };
        /// <summary>A family name from the hash; the culture does not narrow the list yet.</summary>
        public static string Surname(string cultureId, ulong hash) { return Surnames[(int)(hash % (ulong)Surnames.Length)]; }
    }
}

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Ceremonies waiting for the player: a kingdom founded, an oath sworn.</summary>
    internal sealed class CeremonyQueue
    {
        readonly Campaign C;
        internal CeremonyQueue(Campaign host) { C = host; }
        internal readonly List<(string Kind, string SettlementId, string Title, long Minute)> Queued = new List<(string, string, string, long)>();

        Settlement Seat(Clan clan)
        {
            return C.State.Settlements.Where(s => clan != null && s.OwnerClanId == clan.Id && RebellionsSystem.Fortified(s) && !C.IsSettlementBesieged(s))
                .OrderBy(s => s.Type == SettlementType.Town ? 0 : 1).ThenByDescending(s => s.Prosperity).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault() ?? C.CurrentSettlement();
        }

        void Queue(string kind, Settlement place, string title)
        {
            if (!C.Settings.CutScenes || place == null || Queued.Any(q => q.Kind == kind && q.SettlementId == place.Id)) return;
            Queued.Add((kind, place.Id, title, C.State.Clock.Minute));
        }

        internal void OnKingdomFounded(Kingdom k) { if (k != null) Queue("founding", Seat(C.State.PlayerClan), "The founding of " + k.Name); }
        internal void OnOath(Kingdom k) { if (k != null) Queue("oath", Seat(C.ServiceRuler(k.Id)), "An oath to " + k.Name); }
    }

    public sealed partial class Campaign
    {
        CeremonyQueue _ceremonies; internal CeremonyQueue CutScenesSystem => _ceremonies ??= new CeremonyQueue(this);

        public sealed class Personality { public int Valor, Honor, Mercy, Generosity, Calculating; }

        /// <summary>Each trait −1, 0 or 1, fixed by the hero's id.</summary>
        public static Personality PersonalityOf(Hero h)
        {
            ulong x = StableHash.Fnv1a64("personality|" + (h?.Id ?? ""));
            int T(int i) => (int)((x >> (i * 8)) % 3) - 1;
            return new Personality { Valor = T(0), Honor = T(1), Mercy = T(2), Generosity = T(3), Calculating = T(4) };
        }

        public static string First(Hero h) { string n = h?.Name ?? ""; int i = n.IndexOf(' '); return i > 0 ? n.Substring(0, i) : n; }

        /// <summary>Tier 0 to 6 by renown: one tier per 150.</summary>
        public static int ClanTier(Clan c) { return c == null ? 0 : (int)Math.Max(0, Math.Min(6, c.Renown / 150)); }

        public void TrainDiplomacy(double xp) { GrantSkillExperience(State.PlayerHero, "diplomacy", xp); }

        public double UnitPower(string unitId) { return 1 + (UnitDef(unitId)?.Tier ?? 1); }
        public double HeroPower(Hero h) { return h == null || !h.CanFight ? 0 : (3 + (UnitDef(h.UnitId)?.Tier ?? 1) + h.Level / 5.0) * Math.Min(1, h.Health); }
        public double PartyStrength(Party p) { return p == null ? 0 : p.Troops.Stacks.Sum(s => s.Healthy * UnitPower(s.UnitId)) + p.Troops.Heroes.Sum(id => HeroPower(State.Heroes.Get(id))); }
        public int PartyCombatants(Party p) { return p == null ? 0 : p.Troops.TotalHealthy + p.Troops.Heroes.Count(id => State.Heroes.Get(id)?.CanFight == true); }
        /// <summary>How far the realms reach in their plans: the range given, on a map of 100 across.</summary>
        public double StrategicRange(double baseRange) { return baseRange * Math.Max(World?.Width ?? 100, World?.Height ?? 100) / 100; }

        public Party PartyOfHero(string heroId)
        {
            return string.IsNullOrEmpty(heroId) ? null : State.ActiveParties.FirstOrDefault(p => p.LeaderHeroId == heroId || p.Troops.Heroes.Contains(heroId));
        }

        public bool HeroIsEnemy(Hero h) { return h != null && State.AreHostile(State.Clans.Get(h.ClanId), State.PlayerClan); }

        public Clan HeroCaptorClan(Hero h)
        {
            if (h == null || h.State != HeroState.Captive) return null;
            Party p = State.Parties.Get(h.CaptorPartyId);
            return State.Clans.Get(p != null ? p.ClanId : State.Settlements.Get(h.CaptorSettlementId)?.OwnerClanId);
        }

        /// <summary>A captive is spoken for while an encounter is deciding over the party that holds them.</summary>
        public bool NamedCustodyReserved(Hero h) { return !string.IsNullOrEmpty(State.Parties.Get(h?.CaptorPartyId)?.EncounterId); }

        public bool MilitaryPartyReserved(string partyId) { return State.MilitaryParties.Any(r => r.PartyId == partyId) && !string.IsNullOrEmpty(State.Parties.Get(partyId)?.EncounterId); }

        public SiegeState SiegeForSettlement(string settlementId) { return State.Sieges.FirstOrDefault(s => s.SettlementId == settlementId && s.Stage != SiegeStage.Ended); }

        /// <summary>Sieges of settlements the besieger is no longer hostile to end.</summary>
        public void UpdateSieges(bool daily)
        {
            foreach (SiegeState s in State.Sieges.Where(s => s.Stage != SiegeStage.Ended))
            {
                Party besieger = State.Parties.Get(s.BesiegerPartyId);
                Settlement town = State.Settlements.Get(s.SettlementId);
                if (besieger == null || !besieger.IsAlive || town == null || !State.AreHostile(State.Clans.Get(besieger.ClanId), State.Clans.Get(town.OwnerClanId))) s.Stage = SiegeStage.Ended;
            }
        }

        /// <summary>No governors are appointed in this layer, so there is none to release or clean up.</summary>
        public void CleanupGovernors() { }
        public void ReleaseSettlementGovernor(Settlement s, string reason) { }
        public void SyncSettlementManagementOwner(Settlement s) { }

        public void CancelRaid(Party p, string reason, bool giveUp)
        {
            if (p == null) return;
            p.ActiveRaid = null;
            if (p.Order.Kind == OrderKind.Raid) ClearOrder(p);
            if (p.State == PartyState.Engaged && string.IsNullOrEmpty(p.EncounterId)) p.State = PartyState.Active;
        }

        public void LeaveSettlementInternal(Party p)
        {
            if (p == null || p.State != PartyState.InSettlement) return;
            p.State = PartyState.Active; p.CurrentSettlementId = "";
            if (p.Id == State.PlayerPartyId) { State.Player.MenuSettlementId = ""; if (State.Player.Activity == PlayerActivity.InSettlement) State.Player.Activity = PlayerActivity.Idle; }
        }

        /// <summary>The player's activity follows their party: in a settlement or on the map.</summary>
        public void UpdatePlayerTimeStates()
        {
            Party p = State.PlayerParty;
            if (p == null || State.Player.Activity != PlayerActivity.Idle && State.Player.Activity != PlayerActivity.InSettlement) return;
            State.Player.Activity = p.State == PartyState.InSettlement ? PlayerActivity.InSettlement : PlayerActivity.Idle;
        }

        /// <summary>Calls the encounter off: its parties are freed, the player's choice with it.</summary>
        public void CancelEncounter(Encounter e, string reason, string partyId = null)
        {
            if (e == null || e.Phase == EncounterPhase.Committed || e.Phase == EncounterPhase.Cancelled) return;
            e.Phase = EncounterPhase.Cancelled;
            foreach (string id in e.AllParties) { Party p = State.Parties.Get(id); if (p != null && p.EncounterId == e.Id) { p.EncounterId = ""; if (p.State == PartyState.Engaged) p.State = PartyState.Active; } }
            if (State.Player.PendingEncounterId == e.Id) { State.Player.PendingEncounterId = ""; State.Player.Activity = PlayerActivity.Idle; UpdatePlayerTimeStates(); }
            State.AddLog(LogCategory.Battle, reason ?? "The encounter was called off.", e.Id);
            State.Touch();
        }

        /// <summary>A lord's party raised in a settlement, led by the hero.</summary>
        public Party CreateLordParty(Hero hero, Settlement s)
        {
            var p = new Party { Id = State.Ids.Allocate("party"), Name = hero.Name + "'s Party", Kind = PartyKind.Lord, ClanId = hero.ClanId, LeaderHeroId = hero.Id, HomeSettlementId = s.Id, Position = s.Position, State = PartyState.InSettlement, CurrentSettlementId = s.Id, Food = 10, CreatedAtMinute = State.Clock.Minute };
            p.Troops.Heroes.Add(hero.Id);
            hero.PartyId = p.Id; hero.SettlementId = "";
            State.Parties.Add(p);
            return p;
        }

        /// <summary>The party breaks up; its heroes stay where it stood, its troops go home.</summary>
        public void DisbandLordParty(Party p, string reason)
        {
            if (p == null || !p.IsAlive) return;
            foreach (Hero h in p.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null)) { h.PartyId = ""; h.SettlementId = p.CurrentSettlementId ?? ""; }
            p.Troops = new TroopRoster();
            p.State = PartyState.Disbanded;
            State.AddLog(LogCategory.Politics, p.Name + " disbanded: " + reason + ".", p.Id);
        }

        /// <summary>The hero dies: out of their party, their clan's leadership passed on, a ruler's realm to elect.</summary>
        public void HeroDies(Hero h, string how)
        {
            if (h == null || h.State == HeroState.Dead) return;
            NoteRulerDeath(h);
            Party p = State.Parties.Get(h.PartyId);
            p?.Troops.Heroes.Remove(h.Id);
            h.State = HeroState.Dead; h.PartyId = ""; h.SettlementId = "";
            ClearHeroRoleAssignments(h.Id);
            State.AddLog(LogCategory.Family, h.Name + " died " + how + ".", h.Id);
            OnHeroDied(h);
            State.Touch();
        }

        /// <summary>A new member of the clan, born age years ago, with a name of their culture not yet taken.</summary>
        public Hero NewKin(Clan clan, HeroSex sex, int age, Settlement at, RandomStream rng, HashSet<string> usedNames, bool lord, string cultureId)
        {
            CultureDef culture = Content.Cultures.Get(cultureId);
            string surname = State.Families?.ClanSurnames != null && State.Families.ClanSurnames.TryGetValue(clan.Id, out string sn) ? sn : "";
            var names = (culture?.HeroNames ?? new List<string>()).Where(n => !usedNames.Contains(n + (surname.Length > 0 ? " " + surname : ""))).ToList();
            string name = (names.Count > 0 ? names[rng.Next(names.Count)] : "Kin " + (usedNames.Count + 1)) + (surname.Length > 0 ? " " + surname : "");
            usedNames.Add(name);
            var h = new Hero { Id = State.Ids.Allocate("hero"), Name = name, ClanId = clan.Id, CultureId = cultureId, Sex = sex, UnitId = culture?.HeroUnit ?? "", Occupation = lord ? HeroOccupation.Lord : HeroOccupation.None, BornDay = State.Clock.Day - age * 365L, Level = 1, SettlementId = at?.Id ?? "" };
            State.Heroes.Add(h);
            return h;
        }

        /// <summary>"" while developer tools are on and the player's party, clan and hero exist out of battle.</summary>
        public string DeveloperCampaignReason()
        {
            if (!State.DeveloperTools) return "Developer tools are off.";
            if (State.PlayerParty == null || State.PlayerClan == null || State.PlayerHero == null) return "There is no player party.";
            return State.Player.Activity == PlayerActivity.InBattle ? "Not during a battle." : "";
        }

        public string DeveloperFreeReason()
        {
            string reason = DeveloperCampaignReason();
            return reason.Length > 0 ? reason : CargoCommandReason();
        }

        public IEnumerable<AiArmy> AiArmies => State.KingdomArmies.Armies;

        /// <summary>A lord's party of the realm free to march: alive, not fighting, with at least so many fit troops.</summary>
        bool FreeForArmy(Party p, string kingdomId, int troops)
        {
            return p.Kind == PartyKind.Lord && p.IsAlive && string.IsNullOrEmpty(p.EncounterId) && State.FactionOfParty(p) == kingdomId
                && p.Troops.TotalHealthy >= troops && !State.KingdomArmies.Armies.Any(a => a.LeaderPartyId == p.Id || a.MemberPartyIds.Contains(p.Id));
        }

        /// <summary>
        /// Each realm at war without an army gathers one: the ruler's own party first, else the
        /// strongest, whose clan spends 20 influence, with up to five lords within reach. Forced,
        /// it costs nothing and reaches further. Returns the armies formed.
        /// </summary>
        public int FormAiArmies(bool force)
        {
            int formed = 0;
            foreach (Kingdom k in State.Kingdoms.Where(k => !k.IsEliminated && State.Stances.Any(s => s.Stance == Stance.War && (s.A == k.Id || s.B == k.Id))).OrderBy(k => k.Id, StringComparer.Ordinal).ToList())
            {
                if (State.KingdomArmies.Armies.Any(a => a.KingdomId == k.Id)) continue;
                Clan ruler = ServiceRuler(k.Id);
                Party marshal = State.Parties.Where(p => FreeForArmy(p, k.Id, force ? 5 : 20) && (force || (State.Clans.Get(p.ClanId)?.Influence ?? 0) >= 20))
                    .OrderByDescending(p => ruler != null && p.LeaderHeroId == ruler.LeaderHeroId ? 1 : 0).ThenByDescending(PartyStrength).ThenBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault();
                if (marshal == null) continue;
                var members = State.Parties.Where(p => p.Id != marshal.Id && FreeForArmy(p, k.Id, force ? 3 : 10) && Vec2.Distance(p.Position, marshal.Position) <= StrategicRange(force ? 60 : 18))
                    .OrderBy(p => Vec2.Distance(p.Position, marshal.Position)).ThenBy(p => p.Id, StringComparer.Ordinal).Take(5).ToList();
                if (members.Count == 0) continue;
                if (!force) State.Clans.Require(marshal.ClanId).Influence -= 20;
                State.KingdomArmies.Armies.Add(new AiArmy { Id = State.Ids.Allocate("army"), KingdomId = k.Id, LeaderPartyId = marshal.Id, LeaderHeroId = marshal.LeaderHeroId, MemberPartyIds = members.Select(p => p.Id).ToList(), FormedDay = State.Clock.Day });
                State.AddLog(LogCategory.Politics, State.Heroes.Get(marshal.LeaderHeroId)?.Name + " gathers an army of " + k.Name + ".", marshal.Id, k.Id);
                formed++;
            }
            if (formed > 0) State.Touch();
            return formed;
        }

        /// <summary>A vassal or mercenary of the army's realm, free and beside its marshal, may march with it.</summary>
        public string JoinAiArmyReason(string armyId)
        {
            AiArmy army = State.KingdomArmies.Armies.FirstOrDefault(a => a.Id == armyId);
            Party marshal = State.Parties.Get(army?.LeaderPartyId);
            if (army == null || marshal == null || !marshal.IsAlive) return "That army has broken up.";
            string stop = CargoCommandReason();
            if (stop.Length > 0) return stop;
            var svc = State.ClanService;
            if (svc == null || svc.KingdomId != army.KingdomId || svc.Kind != ClanServiceKind.Vassal && svc.Kind != ClanServiceKind.Mercenary) return "Only the realm's vassals and mercenaries march with its armies.";
            if (State.PlayerHero?.CanFight != true) return "You are in no state to march.";
            if (State.KingdomArmies.Armies.Any(a => a.PlayerJoined)) return "You already march with an army.";
            if (Vec2.Distance(State.PlayerParty.Position, marshal.Position) > 2 * Rules.JoinBattleRadius) return "Ride to " + (State.Heroes.Get(marshal.LeaderHeroId)?.Name ?? "the marshal") + " first.";
            return "";
        }

        public HorseState Horse(string id) { return !string.IsNullOrEmpty(id) && State.Horses.Horses.TryGetValue(id, out var h) ? h : null; }
        public string BreedName(HorseState h) { return Horses.Breeds.FirstOrDefault(b => b.Id == h?.BreedId)?.Name ?? "horse"; }
        public long HorseValue(HorseState h) { return Horses.Breeds.FirstOrDefault(b => b.Id == h?.BreedId)?.BasePrice ?? 0; }
        public Hero HorseRider(HorseState h) { return h == null ? null : State.Heroes.FirstOrDefault(x => x.MountId == h.Id && x.State != HeroState.Dead); }
        /// <summary>The horses of a party are those its heroes ride; no herd is kept in this layer.</summary>
        public IEnumerable<HorseState> PartyHorses(Party p) { return p == null ? Enumerable.Empty<HorseState>() : p.Troops.Heroes.Select(id => Horse(State.Heroes.Get(id)?.MountId)).Where(h => h != null); }
    }
}
