/*
 * Armies: the player's clan army and the kingdom warbands it calls, the realms' field armies, the
 * companion warbands and the sizes of parties. The systems are built on first use and the facade
 * forwards to them; below them are the rules they rest on (strength, range, limits, cohesion, the
 * AI options of army parties) and the kingdom-call and warband-supply commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Goods = TabsBannerlord.Core.Content.TradeGoods;

namespace TabsBannerlord.Core.Campaign
{
    public enum CutSceneKind { None, Capture, Founding, Oath, Tournament }

    public sealed partial class Campaign
    {
        ClanArmySystem _clanArmy; internal ClanArmySystem ClanArmySystem => _clanArmy ??= new ClanArmySystem(this);
        AiArmiesSystem _aiArmies; internal AiArmiesSystem AiArmiesSystem => _aiArmies ??= new AiArmiesSystem(this);
        KingdomArmyAiSystem _kingdomArmyAi; internal KingdomArmyAiSystem KingdomArmyAiSystem => _kingdomArmyAi ??= new KingdomArmyAiSystem(this);
        MilitaryPartiesSystem _military; internal MilitaryPartiesSystem MilitaryPartiesSystem => _military ??= new MilitaryPartiesSystem(this);
        MilitaryRecoverySystem _recovery; internal MilitaryRecoverySystem MilitaryRecoverySystem => _recovery ??= new MilitaryRecoverySystem(this);
        PartySizesSystem _sizes; internal PartySizesSystem PartySizesSystem => _sizes ??= new PartySizesSystem(this);

        /// <summary>An AI party's possible task: the planner takes the best score and applies it.</summary>
        public sealed class AiOption { public string Task = "", Detail = ""; public double Score; public Action Apply; }

        /// <summary>Renown a clan needs for each tier, from tier 0.</summary>
        internal static readonly int[] ClanTierRenown = { 0, 100, 400, 1000, 2000, 3500, 5500 };

        partial void StartedArmies()
        {
            MilitaryPartiesSystem.EnsureMilitaryPartyFields();
            ClanArmySystem.EnsureClanArmyFields();
            AiArmiesSystem.EnsureKingdomArmyFields();
        }

        /// <summary>Each hour the player keeps up with a joined realm army and army parties due to think pick their army task.</summary>
        partial void HourlyArmies()
        {
            AiArmiesSystem.MaintainPlayerArmyFollow();
            foreach (Party p in State.Parties.Where(p => LiveArmyThinker(p)).ToList())
            {
                var options = new List<AiOption>();
                if (!ArmyOptions(p, options) || options.Count == 0) continue;
                Decide(p, options);
                p.NextThinkMinute = State.Clock.Minute + 60;
            }
        }

        partial void DailyArmies()
        {
            ReconcileMilitaryParties();
            DailyClanArmy();
            AiArmiesSystem.DailyKingdomArmies();
        }

        bool LiveArmyThinker(Party p)
        {
            return p.IsAlive && p.Id != State.PlayerPartyId && !p.AiFrozen && string.IsNullOrEmpty(p.EncounterId) && p.NextThinkMinute <= State.Clock.Minute && !ShutIn(p) && ArmyDriven(p);
        }

        /// <summary>Inside a place its enemies besiege: it holds there until a sally or break-out.</summary>
        internal bool ShutIn(Party p) { return p.State == PartyState.InSettlement && SiegeSortiesSystem.ShutOut(p, State.Settlements.Get(p.CurrentSettlementId)); }

        /// <summary>Parties whose course the armies plan: realm armies, kingdom calls and warbands.</summary>
        internal bool ArmyDriven(Party p)
        {
            return AiArmyOf(p) != null || IsKingdomArmyParty(p) || KingdomArmyAiSystem.KingdomArmyAwaitingRelease(p) || IsPlayerMilitaryParty(p);
        }

        // ---------------- forwarders ----------------

        /// <summary>Queues a warning or notice that links the given ids, without pausing.</summary>
        internal void Raise(CampaignEventKind kind, string text, string[] refs) { Raise(kind, text, false, refs); }

        public static int ClanTier(Clan clan) { return PartySizesSystem.ClanTier(clan); }
        /// <summary>The clan's renown and tier, and what the next tier needs.</summary>
        public static string RenownStanding(Clan clan)
        {
            if (clan == null) return "none";
            int tier = ClanTier(clan);
            return clan.Renown.ToString("0") + " (tier " + tier + (tier + 1 < ClanTierRenown.Length ? "; tier " + (tier + 1) + " at " + ClanTierRenown[tier + 1] : "") + ")";
        }

        internal static bool MilitaryFinite(double value) { return MilitaryPartiesSystem.MilitaryFinite(value); }
        public MilitaryPartyState MilitaryPartyFor(Party party) { return MilitaryPartiesSystem.MilitaryPartyFor(party); }
        public bool IsPlayerMilitaryParty(Party party) { return MilitaryPartiesSystem.IsPlayerMilitaryParty(party); }
        public string LaunchMilitaryPartyReason(string heroId, string unitId) { return MilitaryPartiesSystem.LaunchMilitaryPartyReason(heroId, unitId); }
        public CommandResult LaunchMilitaryParty(string heroId, string unitId) { return MilitaryPartiesSystem.LaunchMilitaryParty(heroId, unitId); }
        public string MilitaryPartyActionReason(string id, string action) { return MilitaryPartiesSystem.MilitaryPartyActionReason(id, action); }
        public CommandResult SetMilitaryPartyDirective(string id, MilitaryPartyDirective directive) { return MilitaryPartiesSystem.SetMilitaryPartyDirective(id, directive); }
        public CommandResult DisbandMilitaryParty(string id) { return MilitaryPartiesSystem.DisbandMilitaryParty(id); }
        internal bool MilitaryPartyReserved(string partyId) { return MilitaryRecoverySystem.MilitaryPartyReserved(partyId); }
        public void ReconcileMilitaryParties() { MilitaryRecoverySystem.ReconcileMilitaryParties(); }
        public bool TrimMilitaryPartyHistory() { return MilitaryRecoverySystem.TrimMilitaryPartyHistory(); }

        public bool ClanArmyContains(string partyId) { return ClanArmySystem.ClanArmyContains(partyId); }
        public IEnumerable<Party> ClanArmyParties() { return ClanArmySystem.ClanArmyParties(); }
        internal bool ClanArmyPartyReserved(string partyId) { return ClanArmySystem.ClanArmyPartyReserved(partyId); }
        internal bool ClanArmyPlayerAvailable() { return ClanArmySystem.ClanArmyPlayerAvailable(); }
        public string ClanArmyActionReason(string militaryId, string action) { return ClanArmySystem.ClanArmyActionReason(militaryId, action); }
        public CommandResult FormClanArmy(string militaryId) { return ClanArmySystem.FormClanArmy(militaryId); }
        public CommandResult AddClanArmyParty(string militaryId) { return ClanArmySystem.AddClanArmyParty(militaryId); }
        public CommandResult ReleaseClanArmyParty(string militaryId) { return ClanArmySystem.ReleaseClanArmyParty(militaryId); }
        public CommandResult DisbandClanArmy() { return ClanArmySystem.DisbandClanArmy(); }
        internal void EndClanArmy(string reason, bool notify = true) { ClanArmySystem.EndClanArmy(reason, notify); }
        public void ReconcileClanArmy() { ClanArmySystem.ReconcileClanArmy(); }

        public List<AiArmy> AiArmies => AiArmiesSystem.AiArmies;
        internal AiArmy AiArmyOf(Party p) { return AiArmiesSystem.AiArmyOf(p); }
        internal AiArmy PlayerAiArmy => AiArmiesSystem.PlayerAiArmy;
        public double AiArmyStrength(AiArmy army) { return AiArmiesSystem.AiArmyStrength(army); }
        internal int FormAiArmies(bool force) { return AiArmiesSystem.FormAiArmies(force); }
        public string JoinAiArmyReason(string armyId) { return AiArmiesSystem.JoinAiArmyReason(armyId); }
        public CommandResult JoinAiArmy(string armyId) { return AiArmiesSystem.JoinAiArmy(armyId); }
        public CommandResult LeaveAiArmy() { return AiArmiesSystem.LeaveAiArmy(); }
        internal string MarchingWithArmyReason() { return AiArmiesSystem.MarchingWithArmyReason(); }
        internal bool KingdomAtWar(string kingdomId) { return AiArmiesSystem.KingdomAtWar(kingdomId); }

        // ---------------- strength, range and limits ----------------

        /// <summary>A troop role as the cards name it.</summary>
        public static string RoleName(TroopRole role) { return role.ToString().ToLowerInvariant(); }
        /// <summary>A trooper's weight in a fight: one more than its tier.</summary>
        public double UnitPower(string unitId) { return UnitDef(unitId)?.Health ?? 2; }

        /// <summary>A fit hero's weight: three more than the unit's tier, a fifth of the level, by health; an unfit one counts nothing.</summary>
        public double HeroPower(Hero h)
        {
            return h == null || !h.CanFight ? 0 : (3 + (UnitDef(h.UnitId)?.Tier ?? 1) + h.Level / 5.0) * Math.Min(1, h.Health);
        }

        /// <summary>The party's fighting strength: healthy troops and fit heroes, as the auto-resolve weighs them.</summary>
        public double PartyStrength(Party p)
        {
            return p == null ? 0 : p.Troops.Stacks.Sum(s => Math.Max(0, s.Healthy) * UnitPower(s.UnitId)) + p.Troops.Heroes.Sum(id => HeroPower(State.Heroes.Get(id)));
        }

        /// <summary>Those in the party who can fight now: healthy troops and fit heroes.</summary>
        public int PartyCombatants(Party p)
        {
            return p == null ? 0 : p.Troops.TotalHealthy + p.Troops.Heroes.Count(id => State.Heroes.Get(id)?.CanFight == true);
        }

        /// <summary>A distance of the original 100 by 100 map, scaled to this world's size.</summary>
        public double StrategicRange(double distance)
        {
            var w = World;
            return w == null ? distance : distance * Math.Sqrt(Math.Max(1, w.Width) * Math.Max(1, w.Height)) / 100.0;
        }

        /// <summary>
        /// How many troops a party may hold. Computer-run lords follow their own cap; any other party
        /// starts at 20, with 15 a clan tier, a quarter of its leader's leadership, 10 when he leads
        /// the clan and 25 more when the clan rules, 5 a town or castle up to four, and its perks.
        /// </summary>
        public int PartySizeLimit(Party p)
        {
            if (p == null) return 0;
            if (PartySizesSystem.IsAiLordParty(p)) return PartySizesSystem.AiLordPartySizeLimit(p);
            Clan clan = State.Clans.Get(p.ClanId);
            Hero leader = State.Heroes.Get(p.LeaderHeroId);
            int limit = 20 + ClanTier(clan) * 15 + (leader?.Skill("leadership") ?? 0) / 4;
            if (leader != null && clan != null && clan.LeaderHeroId == leader.Id)
            {
                limit += 10;
                Kingdom kingdom = State.Kingdoms.Get(clan.KingdomId);
                if (kingdom != null && !kingdom.IsEliminated && kingdom.RulerClanId == clan.Id) limit += 25;
            }
            if (clan != null) limit += 5 * Math.Min(4, State.Settlements.Count(s => s.OwnerClanId == clan.Id && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)));
            return limit + (int)Math.Max(0, PartyPerk(p, PerkEffect.PartySize));
        }

        /// <summary>How many ordinary prisoners a party can hold: 10, one per four troops, and its perks.</summary>
        public int PrisonerLimit(Party p) { return p == null ? 0 : 10 + p.Troops.TotalTroops / 4 + (int)Math.Max(0, PartyPerk(p, PerkEffect.PrisonerLimit)); }

        /// <summary>
        /// An AI lord in a settlement of its realm hires the place's basic troop up to its recruit
        /// target, at the recruiting price, while its clan can pay for them and bear their wages.
        /// </summary>
        void RecruitLordTroops(Party p, Settlement s)
        {
            UnitDef unit = UnitDef(Content.Cultures.Get(s.CultureId)?.BasicTroop ?? "");
            Clan clan = State.Clans.Get(p.ClanId);
            if (unit == null || !PartySizesSystem.IsAiLordParty(p)) return;
            long price = RecruitPrice(p, unit);
            int n = 0, room = PartySizesSystem.AiLordRecruitTarget(p) - p.Troops.TotalTroops;
            while (n < room && clan.Gold >= price * (n + 1) && PartySizesSystem.LordCanGrowParty(p, (unit.DailyWage + Rules.FoodPrice / 10) * (n + 1))) n++;
            if (n == 0) return;
            p.Troops.Add(unit.Id, n);
            State.Transact(clan, -price * n, LedgerAccount.Recruitment, "Recruited " + n + " " + unit.Name + " for " + p.Name + " at " + s.Name);
            State.AddLog(LogCategory.Recruitment, p.Name + " recruited " + n + " troops at " + s.Name + ".", p.Id, s.Id);
        }

        // ---------------- AI options ----------------

        /// <summary>
        /// The hostile parties a party can see, as (party, strength, distance), nearest first: the one
        /// order every reader of the list takes.
        /// </summary>
        internal List<(Party H, double S, double D)> Hostiles(Party p)
        {
            double sight = Rules.JoinBattleRadius * 3;
            return State.ActiveParties.Where(q => q.Id != p.Id && q.State != PartyState.InSettlement && State.AreHostile(p, q) && Vec2.Distance(p.Position, q.Position) <= sight)
                .Select(q => (q, PartyStrength(q), Vec2.Distance(p.Position, q.Position))).OrderBy(h => h.Item3).ThenBy(h => h.q.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Against the nearest hostile it can't ignore (its strength is under FleeStrengthRatio times
        /// the hostile's), a party stands and fights when it is at least as strong and may fight,
        /// else it flees. A clearly weaker hostile may be attacked.
        /// </summary>
        internal void AddFleeOrFight(Party p, double strength, List<(Party, double, double)> hostiles, List<AiOption> options, bool mayFight = true)
        {
            if (hostiles == null) return;
            var near = hostiles.Where(h => h.Item1 != null).ToList();
            var danger = near.FirstOrDefault(h => strength / Math.Max(0.01, h.Item2) < Rules.FleeStrengthRatio);
            if (danger.Item1 != null)
            {
                Party threat = danger.Item1;
                if (mayFight && strength >= danger.Item2)
                    options.Add(new AiOption { Task = "Fight " + threat.Name, Score = 4, Detail = "strength " + strength.ToString("0") + " against " + danger.Item2.ToString("0"), Apply = () => SetMoveOrder(p, OrderKind.Engage, threat.Position, threat.Id, "fight") });
                else
                    options.Add(new AiOption { Task = "Flee " + threat.Name, Score = 5, Detail = "strength " + strength.ToString("0") + " against " + danger.Item2.ToString("0"), Apply = () => SetMoveOrder(p, OrderKind.Flee, FleePoint(p, threat), threat.Id, "flee") });
                return;
            }
            var prey = near.FirstOrDefault();
            if (mayFight && prey.Item1 != null)
            {
                Party target = prey.Item1;
                options.Add(new AiOption { Task = "Attack " + target.Name, Score = 3.5, Detail = "strength " + strength.ToString("0") + " against " + prey.Item2.ToString("0"), Apply = () => SetMoveOrder(p, OrderKind.Engage, target.Position, target.Id, "attack") });
            }
        }

        /// <summary>A point a flight's length straight away from the threat, kept on the map.</summary>
        Vec2 FleePoint(Party p, Party threat)
        {
            Vec2 away = (p.Position - threat.Position).Normalized;
            if (away == Vec2.Zero) away = new Vec2(1, 0);
            Vec2 to = p.Position + away * (Rules.JoinBattleRadius * 3);
            return new Vec2(Math.Max(0, Math.Min(World?.Width ?? 100, to.X)), Math.Max(0, Math.Min(World?.Height ?? 100, to.Y)));
        }

        /// <summary>The tasks of a party in a realm army, on a kingdom call or in a companion warband; false when it has none.</summary>
        internal bool ArmyOptions(Party p, List<AiOption> options)
        {
            double strength = PartyStrength(p);
            if (IsKingdomArmyParty(p) || KingdomArmyAiSystem.KingdomArmyAwaitingRelease(p))
            {
                KingdomArmyAiSystem.KingdomArmyOptions(p, State.Clans.Get(p.ClanId), strength, Hostiles(p), options);
                return true;
            }
            var record = MilitaryPartyFor(p);
            if (record != null && IsPlayerMilitaryParty(p))
            {
                AddFleeOrFight(p, strength, Hostiles(p), options);
                MilitaryPartyOptions(p, record, options);
                return true;
            }
            if (AiArmyOf(p) == null) return false;
            AddFleeOrFight(p, strength, Hostiles(p), options);
            return AiArmiesSystem.AiArmyOptions(p, strength, options);
        }

        /// <summary>
        /// A companion warband's standing order: follow the player's warband, patrol around its home,
        /// or go to its recall town and wait there to be met.
        /// </summary>
        void MilitaryPartyOptions(Party p, MilitaryPartyState record, List<AiOption> options)
        {
            Party player = State.PlayerParty;
            Action<Settlement> goOrWait = town =>
            {
                if (town == null || p.State == PartyState.InSettlement && p.CurrentSettlementId == town.Id) ClearOrder(p);
                else if (p.Order.Kind != OrderKind.GoToSettlement || p.Order.TargetId != town.Id) SetMoveOrder(p, OrderKind.GoToSettlement, town.Position, town.Id, record.Directive == MilitaryPartyDirective.Follow ? "warband" : "recall");
            };
            // With the player inside a place the warband may enter, it joins him there to rest, as a called warband does.
            Settlement stay = player?.State == PartyState.InSettlement ? State.Settlements.Get(player.CurrentSettlementId) : null;
            if (record.Directive == MilitaryPartyDirective.Follow && stay != null && CanEnter(p, stay))
                options.Add(new AiOption { Task = "Join your warband at " + stay.Name, Score = 1, Detail = player.Name, Apply = () => goOrWait(stay) });
            else if (record.Directive == MilitaryPartyDirective.Follow && player != null)
                options.Add(new AiOption { Task = "Follow your warband", Score = 1, Detail = player.Name, Apply = () => { if (p.Order.Kind != OrderKind.Follow || p.Order.TargetId != player.Id) SetMoveOrder(p, OrderKind.Follow, player.Position, player.Id, "warband"); } });
            else if (record.Directive == MilitaryPartyDirective.Recall)
            {
                Settlement town = MilitaryRecallSettlement(p, record);
                options.Add(new AiOption { Task = "Wait to be met", Score = 1, Detail = town?.Name ?? "No friendly town", Apply = () => goOrWait(town) });
            }
            else
            {
                Settlement home = State.Settlements.Get(record.HomeSettlementId);
                if (home != null) options.Add(new AiOption { Task = "Patrol", Score = 1, Detail = "around " + home.Name, Apply = () => { if (p.Order.Kind != OrderKind.Patrol) SetMoveOrder(p, OrderKind.Patrol, home.Position, home.Id, "patrol"); } });
            }
        }

        // ---------------- the clan army on the march ----------------

        /// <summary>The party an army party marches under: the player for the clan army, the marshal for a realm army; null for the heads themselves and for parties in no army.</summary>
        public Party ArmyHead(Party p)
        {
            if (p == null) return null;
            var army = State.ClanArmy;
            if (ClanArmyContains(p.Id) && army.LeaderPartyId != p.Id) return State.Parties.Get(army.LeaderPartyId);
            AiArmy ai = AiArmyOf(p);
            return ai != null && ai.LeaderPartyId != p.Id ? State.Parties.Get(ai.LeaderPartyId) : null;
        }

        /// <summary>A clan army party close enough to its leader (twice the battle-joining radius) to march with him and share food.</summary>
        public bool ArmyPartyGathered(Party p)
        {
            Party leader = State.Parties.Get(State.ClanArmy?.LeaderPartyId);
            return p != null && leader != null && ClanArmyContains(p.Id) && Vec2.Distance(p.Position, leader.Position) <= Rules.JoinBattleRadius * 2;
        }

        public IEnumerable<Party> AssembledArmyParties() { return ClanArmyParties().Where(ArmyPartyGathered); }

        /// <summary>
        /// Marches as one with its army's head: gathered with him, its captain fit, out of battle,
        /// and following him (a companion warband on Follow, a called or realm-army lord in good standing).
        /// </summary>
        public bool IsMergedIntoArmy(Party p)
        {
            Party head = ArmyHead(p);
            if (head == null || !head.IsAlive || !string.IsNullOrEmpty(p.EncounterId) || State.Heroes.Get(p.LeaderHeroId)?.CanFight != true
                || Vec2.Distance(p.Position, head.Position) > Rules.JoinBattleRadius * 2) return false;
            if (head.Id == State.PlayerPartyId && State.ClanArmy.LeaderPartyId == head.Id)
                return MilitaryPartyFor(p)?.Directive == MilitaryPartyDirective.Follow || IsKingdomArmyParty(p);
            return true;
        }

        /// <summary>The parties marching as one with this army head, in id order.</summary>
        public IEnumerable<Party> MergedMembers(Party head)
        {
            if (head == null) return Enumerable.Empty<Party>();
            return State.ActiveParties.Where(p => p.Id != head.Id && ArmyHead(p)?.Id == head.Id && IsMergedIntoArmy(p)).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>A map marker stands for an army: a head with parties merged into it, or the player merged into a realm army.</summary>
        public bool ShownAsArmy(Party p) { return p != null && (MergedMembers(p).Any() || p.Id == State.PlayerPartyId && IsMergedIntoArmy(p)); }

        /// <summary>Towns, castles and villages a party may enter and that no one besieges: its places to resupply and recover.</summary>
        internal IEnumerable<Settlement> MilitaryFriendlySettlements(Party p)
        {
            return State.Settlements.Where(s => s.Type != SettlementType.Hideout && CanEnter(p, s) && !IsSettlementBesieged(s));
        }

        /// <summary>Where a recalled warband goes: its home if its clan may still enter it, else the nearest friendly town or castle.</summary>
        public Settlement MilitaryRecallSettlement(Party party, MilitaryPartyState record)
        {
            if (party == null) return null;
            Settlement home = State.Settlements.Get(record?.HomeSettlementId);
            if (home != null && (home.Type == SettlementType.Town || home.Type == SettlementType.Castle) && CanEnter(party, home) && !IsSettlementBesieged(home)) return home;
            return MilitaryFriendlySettlements(party).Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                .OrderBy(s => Vec2.Distance(s.Position, party.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Once a dawn: an army resting together in a friendly town or castle, fed and paid, gains 15
        /// cohesion; else it loses 10 and 5 more for each straggler and each party short of food or
        /// pay, and at zero it breaks up. With no army out, resting in such a place restores 15. Then
        /// the called lords are paid for, all or none.
        /// </summary>
        internal void DailyClanArmy()
        {
            var army = State.ClanArmy;
            if (army == null || army.LastDailyDay >= State.Clock.Day) return;
            army.LastDailyDay = State.Clock.Day;
            Party player = State.PlayerParty;
            Settlement rest = player != null && player.State == PartyState.InSettlement ? State.Settlements.Get(player.CurrentSettlementId) : null;
            bool restPlace = rest != null && (rest.Type == SettlementType.Town || rest.Type == SettlementType.Castle) && CanEnter(player, rest);
            if (!army.Active || army.Members == null)
            {
                if (restPlace) army.Cohesion = Math.Min(100, army.Cohesion + 15);
                State.Touch();
                return;
            }
            if (ClanArmySystem.ClanArmyBattleReserved()) return;
            var parties = ClanArmyParties().ToList();
            int stragglers = parties.Count(p => !ArmyPartyGathered(p)), short_ = parties.Count(p => p.StarvingDays > 0 || ShortOfPay(p));
            bool together = restPlace && parties.All(p => p.State == PartyState.InSettlement && p.CurrentSettlementId == rest.Id);
            army.Cohesion = together && short_ == 0 ? Math.Min(100, army.Cohesion + 15) : Math.Max(0, army.Cohesion - 10 - 5 * (stragglers + short_));
            SharePartyFood(parties.Where(ArmyPartyGathered).ToList());
            State.Touch();
            if (army.Cohesion <= 0) { EndClanArmy("Its cohesion ran out.", true); return; }
            var guests = army.Members.Where(m => m.KingdomCall).ToList();
            if (guests.Count == 0) return;
            Clan clan = State.PlayerClan;
            double due = guests.Sum(m => KingdomArmyGuestInfluence(State.Parties.Get(m.PartyId)));
            if (clan != null && clan.Influence >= due) { clan.Influence -= due; return; }
            foreach (var m in guests) { ClanArmySystem.RestoreClanArmyMember(m); army.Members.Remove(m); }
            string text = "You couldn't pay the influence the called warbands cost, so they all went home.";
            State.AddLog(LogCategory.Politics, text, army.Id);
            Raise(CampaignEventKind.Warning, text, false, army.Id);
            if (army.Members.Count == 0) EndClanArmy("No supporting warbands remain.", true);
        }

        /// <summary>A party its treasury (the clan's for the player's clan, its own purse for others) can't pay a day's wages for.</summary>
        bool ShortOfPay(Party p)
        {
            long wages = (long)Math.Ceiling(DailyWages(p));
            long purse = p.ClanId == State.PlayerClanId || p.Kind == PartyKind.Lord ? State.Clans.Get(p.ClanId)?.Gold ?? 0 : p.Gold;
            return wages > 0 && purse < wages;
        }

        /// <summary>Gathered parties share provisions, hungriest first; a giver keeps a day's ration.</summary>
        void SharePartyFood(List<Party> parties)
        {
            foreach (Party needy in parties.OrderBy(p => FoodSupply(p) / Math.Max(0.01, DailyFoodNeed(p))).ThenBy(p => p.Id, StringComparer.Ordinal))
                foreach (Party giver in parties.Where(g => g != needy).OrderByDescending(g => Provisions(g) - DailyFoodNeed(g)).ThenBy(g => g.Id, StringComparer.Ordinal))
                {
                    double want = DailyFoodNeed(needy) - FoodSupply(needy), spare = Provisions(giver) - DailyFoodNeed(giver);
                    if (want <= 1e-9) break;
                    if (spare <= 1e-9) continue;
                    double n = Math.Min(want, spare);
                    giver.Food -= n; needy.Food += n;
                }
        }

        public string RallyArmyReason()
        {
            var army = State.ClanArmy;
            if (!ClanArmyPlayerAvailable()) return "Your commander has to be here to rally an army.";
            if (army == null) return "Clan armies are unavailable.";
            if (army.LastRallyDay == State.Clock.Day) return "You've rallied the army today already.";
            if (army.Cohesion >= 100) return "Cohesion is already full.";
            if ((State.PlayerClan?.Influence ?? 0) < 10) return "Rallying costs 10 influence.";
            return "";
        }

        /// <summary>Spends 10 influence to restore up to 20 cohesion, once a day.</summary>
        public CommandResult RallyArmy()
        {
            string why = RallyArmyReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var army = State.ClanArmy;
            State.PlayerClan.Influence -= 10;
            army.Cohesion = Math.Min(100, army.Cohesion + 20);
            army.LastRallyDay = State.Clock.Day;
            State.Touch();
            return CommandResult.Success("Your captains rally their men. Cohesion is " + army.Cohesion.ToString("0") + ".");
        }

        // ---------------- kingdom calls ----------------

        ClanArmyMember KingdomCallMember(string partyId)
        {
            var army = State.ClanArmy;
            return army != null && army.Active && army.Members != null ? army.Members.FirstOrDefault(m => m.KingdomCall && m.PartyId == partyId) : null;
        }

        /// <summary>Why a called lord's party can no longer serve, or "" while it can.</summary>
        public string KingdomArmyDepartureReason(Party party, ClanArmyMember member)
        {
            if (party == null || member == null || !party.IsAlive || party.Kind != PartyKind.Lord) return "its party is gone.";
            Hero lord = State.Heroes.Get(party.LeaderHeroId);
            if (party.ClanId != member.OwnerClanId || party.LeaderHeroId != member.LeaderHeroId || lord == null || lord.State != HeroState.Active || lord.ClanId != member.OwnerClanId) return "its captain is no longer with it.";
            Clan clan = State.Clans.Get(party.ClanId);
            if (clan == null || clan.IsEliminated || clan.KingdomId != member.KingdomId || State.PlayerClan?.KingdomId != member.KingdomId) return "its allegiance has changed.";
            if (!KingdomAtWar(member.KingdomId)) return "the wars are over.";
            if (AiArmyOf(party) != null || MilitaryPartyFor(party) != null) return "it was called to other duties.";
            return "";
        }

        public bool KingdomArmyMemberAvailable(Party party, ClanArmyMember member) { return KingdomArmyDepartureReason(party, member).Length == 0; }

        /// <summary>A lord's party serving the player's clan army on a kingdom call that still holds.</summary>
        public bool IsKingdomArmyParty(Party party)
        {
            var member = party == null ? null : KingdomCallMember(party.Id);
            return member != null && KingdomArmyMemberAvailable(party, member);
        }

        /// <summary>Influence a called warband costs each dawn: 2, or 1 per 25 fit men if that is more.</summary>
        public int KingdomArmyGuestInfluence(Party party) { return party == null ? 0 : Math.Max(2, PartyCombatants(party) / 25); }

        public int KingdomArmyDaysServed(string partyId)
        {
            var member = KingdomCallMember(partyId);
            return member == null ? 0 : (int)((State.Clock.Minute - member.JoinedMinute) / 1440);
        }

        /// <summary>
        /// The terms of calling a lord's party of the player's realm into the clan army, with the first
        /// reason it can't be called (empty when it can): a war, a commander free to lead, slots (3
        /// kingdom warbands, 5 parties), a willing, fit and free captain of a friendly clan, and influence.
        /// </summary>
        public KingdomArmyCallQuote QuoteKingdomArmyCall(string partyId)
        {
            Party party = State.Parties.Get(partyId);
            Clan mine = State.PlayerClan;
            var q = new KingdomArmyCallQuote { PartyId = partyId ?? "", OwnerClanId = party?.ClanId ?? "", LeaderHeroId = party?.LeaderHeroId ?? "", KingdomId = mine?.KingdomId ?? "", LeaderPartyId = State.PlayerPartyId };
            q.DailyInfluence = KingdomArmyGuestInfluence(party);
            var army = State.ClanArmy;
            Clan clan = State.Clans.Get(party?.ClanId);
            Hero lord = State.Heroes.Get(party?.LeaderHeroId);
            string cargo = CargoCommandReason();
            q.Reason = cargo.Length > 0 ? cargo
                : string.IsNullOrEmpty(q.KingdomId) || State.ClanService == null || (State.ClanService.Kind != ClanServiceKind.Vassal && State.ClanService.Kind != ClanServiceKind.Ruler) ? "Become a vassal or ruler to call allied warbands."
                : !KingdomAtWar(q.KingdomId) ? "Your kingdom has to be at war to call its warbands."
                : !ClanArmyPlayerAvailable() ? "Your commander has to be here to lead an army."
                : !string.IsNullOrEmpty(State.Player.PendingEncounterId) || ClanArmyPartyReserved(State.PlayerPartyId) ? "Resolve your current encounter first."
                : PlayerAiArmy != null ? "You're marching with a realm army."
                : army == null || army.Members == null ? "Clan armies are unavailable."
                : army.Active && (army.OwnerClanId != State.PlayerClanId || army.LeaderPartyId != State.PlayerPartyId) ? "You have no clan army out."
                : !army.Active && (!MilitaryFinite(army.Cohesion) || army.Cohesion < 20.0) ? "Clan cohesion has to be back to 20 before you form another army."
                : !army.Active && army.Members.Count != 0 ? "Sort out the last army's orders first."
                : party == null || !party.IsAlive || party.Kind != PartyKind.Lord || clan == null || clan.IsEliminated || clan.Id == State.PlayerClanId || clan.KingdomId != q.KingdomId ? "Only lords of your kingdom can answer a call."
                : KingdomCallMember(party.Id) != null ? "This warband is already in your army."
                : lord == null || !lord.CanFight || lord.ClanId != clan.Id ? "Its captain isn't fit to march."
                : AiArmyOf(party) != null ? "It marches with a realm army."
                : MilitaryPartyFor(party) != null || !string.IsNullOrEmpty(party.EncounterId) || MilitaryPartyReserved(party.Id) || party.ActiveRaid != null || State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == party.Id) ? "It's busy with its own fight."
                : ClanRelation(State.PlayerClanId, clan.Id) < 0 ? clan.Name + " won't answer your call."
                : army.Members.Count(m => m.KingdomCall) >= 3 || army.Members.Count >= 5 ? "No kingdom slots left."
                : !Nav.SameComponent(State.PlayerParty.Position, party.Position) ? "This warband can't reach your army."
                : mine.Influence < q.InfluenceCost ? "Calling it costs " + q.InfluenceCost + " influence."
                : "";
            return q;
        }

        /// <summary>Calls the warband on the terms the player reviewed, forming the clan army when none is out.</summary>
        public CommandResult CallKingdomArmyParty(string partyId, KingdomArmyCallQuote expected)
        {
            var q = QuoteKingdomArmyCall(partyId);
            if (expected == null || expected.PartyId != q.PartyId || expected.OwnerClanId != q.OwnerClanId || expected.LeaderHeroId != q.LeaderHeroId || expected.KingdomId != q.KingdomId
                || expected.LeaderPartyId != q.LeaderPartyId || expected.InfluenceCost != q.InfluenceCost || expected.DailyInfluence != q.DailyInfluence || expected.ServiceDays != q.ServiceDays)
                return CommandResult.Fail("The party or terms changed. Go back and check again.");
            if (!q.Ok) return CommandResult.Fail(q.Reason);
            var army = State.ClanArmy;
            Party party = State.Parties.Require(partyId);
            if (!army.Active)
            {
                army.Active = true; army.Id = State.Ids.Allocate("army"); army.OwnerClanId = State.PlayerClanId;
                army.LeaderPartyId = State.PlayerPartyId; army.StartedMinute = State.Clock.Minute;
            }
            State.PlayerClan.Influence -= q.InfluenceCost;
            army.Members.Add(new ClanArmyMember { PartyId = party.Id, OwnerClanId = q.OwnerClanId, LeaderHeroId = q.LeaderHeroId, KingdomId = q.KingdomId, KingdomCall = true, JoinedMinute = State.Clock.Minute, DailyInfluence = q.DailyInfluence });
            army.Members.Sort((a, b) => StringComparer.Ordinal.Compare(a.PartyId, b.PartyId));
            ClanArmySystem.WakeClanArmyParty(party);
            string text = party.Name + " answers your call and rides to join your army.";
            State.AddLog(LogCategory.Politics, text, army.Id, party.Id);
            State.Touch();
            return CommandResult.Success(text);
        }

        public string KingdomArmyReleaseReason(string partyId)
        {
            var member = KingdomCallMember(partyId);
            if (member == null) return "This warband is not in your army.";
            if (ClanArmySystem.ClanArmyBattleReserved()) return "Wait until every party in the army has finished its battle.";
            return "";
        }

        /// <summary>Sends a called warband back to its own business; releasing the last party ends the army.</summary>
        public CommandResult ReleaseKingdomArmyParty(string partyId)
        {
            string why = KingdomArmyReleaseReason(partyId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var army = State.ClanArmy;
            if (army.Members.Count == 1)
            {
                EndClanArmy("The last warband was released.", false);
                return CommandResult.Success("Your army has broken up. The warbands go back to their own orders.");
            }
            var member = KingdomCallMember(partyId);
            ClanArmySystem.RestoreClanArmyMember(member);
            army.Members.Remove(member);
            string text = (State.Parties.Get(partyId)?.Name ?? "The warband") + " left your army and went back to its own business.";
            State.AddLog(LogCategory.Politics, text, army.Id, partyId);
            State.Touch();
            return CommandResult.Success(text);
        }

        // ---------------- supplying a warband ----------------

        /// <summary>Moving healthy troops between the player's party and a warband met in the same town or castle.</summary>
        public string MilitaryTroopTransferReason(string id, string unitId, int count, bool give)
        {
            string why = MilitaryPartyActionReason(id, "transfer");
            if (why.Length > 0) return why;
            if (count <= 0) return "Pick at least one.";
            Party warband = State.Parties.Get(State.MilitaryParties.First(r => r.Id == id).PartyId), player = State.PlayerParty;
            Party from = give ? player : warband, to = give ? warband : player;
            if (UnitDef(unitId) == null || from.Troops.Healthy(unitId) < count) return "Not enough healthy soldiers of that type.";
            if ((long)to.Troops.TotalTroops + count > PartySizeLimit(to)) return give ? "The warband has no room for them." : "Not enough room in your party.";
            if (!give && warband.Troops.TotalTroops - count <= 0) return "Leave the warband at least one soldier.";
            if (give && MilitaryPartiesSystem.MilitaryTroopCount(player.Prisoners) > PrisonerLimit(player) + (player.Troops.TotalTroops - count) / 4 - player.Troops.TotalTroops / 4)
                return "Keep enough men back to guard your prisoners.";
            return MilitaryPartiesSystem.MilitaryRosterMergeReason(new TroopRoster { Stacks = { new TroopStack { UnitId = unitId, Healthy = count } } }, to.Troops, false);
        }

        public CommandResult TransferMilitaryTroops(string id, string unitId, int count, bool give)
        {
            string why = MilitaryTroopTransferReason(id, unitId, count, give);
            if (why.Length > 0) return CommandResult.Fail(why);
            Party warband = State.Parties.Require(State.MilitaryParties.First(r => r.Id == id).PartyId), player = State.PlayerParty;
            Party from = give ? player : warband, to = give ? warband : player;
            int before = from.Troops.Find(unitId).Xp;
            from.Troops.RemoveHealthy(unitId, count);
            to.Troops.Add(unitId, count, 0, before - (from.Troops.Find(unitId)?.Xp ?? 0));
            State.Touch();
            return CommandResult.Success(count + " " + UnitDef(unitId).Name + (give ? " joined " + warband.Name + "." : " rejoined your party."));
        }

        public string MilitaryFoodTransferReason(string id, int amount, bool give)
        {
            string why = MilitaryPartyActionReason(id, "transfer");
            if (why.Length > 0) return why;
            if (amount <= 0) return "Pick at least one.";
            Party warband = State.Parties.Get(State.MilitaryParties.First(r => r.Id == id).PartyId);
            Party from = give ? State.PlayerParty : warband;
            return MilitaryFinite(from.Food) && from.Food >= amount ? "" : give ? "You don't have that much food." : "The warband doesn't have that much food.";
        }

        public CommandResult TransferMilitaryFood(string id, int amount, bool give)
        {
            string why = MilitaryFoodTransferReason(id, amount, give);
            if (why.Length > 0) return CommandResult.Fail(why);
            Party warband = State.Parties.Require(State.MilitaryParties.First(r => r.Id == id).PartyId), player = State.PlayerParty;
            Party from = give ? player : warband, to = give ? warband : player;
            from.Food -= amount; to.Food += amount;
            State.Touch();
            return CommandResult.Success(amount + " food " + (give ? "handed to " + warband.Name + "." : "taken from " + warband.Name + "."));
        }

        // ---------------- borrowed: members of other areas these files call ----------------

        /// <summary>Takes food from provisions, then food goods cheapest first; returns what was taken.</summary>
        public double TakeFood(Party p, double amount)
        {
            double fromStores = Math.Min(Math.Max(0, amount), Provisions(p));
            p.Food -= fromStores;
            double need = amount - fromStores;
            foreach (var g in Goods.All.Where(x => x.Category == GoodCategory.Food).OrderBy(x => x.BasePrice).ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                int n = Math.Min(CargoCount(p, g.Id), (int)Math.Ceiling(need - 1e-9));
                if (n <= 0) continue;
                p.Cargo[g.Id] = CargoCount(p, g.Id) - n;
                p.Food += Math.Max(0, n - need);
                need = Math.Max(0, need - n);
            }
            return amount - need;
        }

        /// <summary>A clan's expected daily taxes: a twentieth of the prosperity of each place it holds.</summary>
        public double DailyIncome(string clanId)
        {
            return State.Settlements.Where(s => !string.IsNullOrEmpty(clanId) && s.OwnerClanId == clanId && s.Type != SettlementType.Hideout).Sum(s => Math.Max(0, s.Prosperity) / 20.0);
        }

        /// <summary>A clan's expected daily spending: its parties' wages and food, its garrisons and governors.</summary>
        public double DailyExpenses(string clanId)
        {
            return State.ActiveParties.Where(p => p.ClanId == clanId && p.Kind != PartyKind.Caravan).Sum(p => Math.Ceiling(DailyWages(p)) + DailyFoodNeed(p) * Rules.FoodPrice)
                + State.Settlements.Where(s => s.OwnerClanId == clanId).Sum(s => GarrisonDailyWages(s) + GovernorDailyWages(s));
        }

        internal static string ClanPairKey(string a, string b) { return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a; }

        AiPlanner _ai; internal AiPlanner AiSystem => _ai ??= new AiPlanner(this);

        /// <summary>The AI's moves for a single party.</summary>
        internal sealed class AiPlanner
        {
            readonly Campaign C;
            internal AiPlanner(Campaign host) { C = host; }
            /// <summary>A realm army's marshal goes to the market; once inside he buys four days' food beyond the five he resupplies below.</summary>
            internal void GoToSettlementAi(Party p, Settlement s)
            {
                if (p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id) C.KingdomArmyAiSystem.KingdomArmySettlementArrival(p, s, 5 + 4);
                else if (p.Order.Kind != OrderKind.GoToSettlement || p.Order.TargetId != s.Id) C.SetMoveOrder(p, OrderKind.GoToSettlement, s.Position, s.Id, "ai");
            }
        }
    }
}
