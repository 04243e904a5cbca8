/*
 * Sieges: laying a siege, the camp and its works, the assault and keep battles, sorties, capture;
 * raids on villages. Below the area's own members are the ones its files ask of other areas
 * (armies, travel, heroes, equipment), in their plainest form over the state this build has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// Lazily built subsystems that this area hands its work to. Each one is created by its
        /// property below the first time any caller touches it, so no fixed construction order
        /// exists among them.
        /// </summary>
        SiegesSystem _sieges;
        SiegeBattlesSystem _siegeBattles;
        SiegeSortiesSystem _siegeSorties;
        GarrisonsSystem _garrisons;
        SettlementsSystem _settlements;
        TournamentsSystem _tournaments;
        /// <summary>
        /// The ??= builds the system with this campaign on first access and returns that same
        /// instance on every later access.
        /// </summary>
        internal TournamentsSystem TournamentsSystem => _tournaments ??= new TournamentsSystem(this);
        internal SettlementsSystem SettlementsSystem => _settlements ??= new SettlementsSystem(this);
        internal SiegesSystem SiegesSystem => _sieges ??= new SiegesSystem(this);
        internal SiegeBattlesSystem SiegeBattlesSystem => _siegeBattles ??= new SiegeBattlesSystem(this);
        internal SiegeSortiesSystem SiegeSortiesSystem => _siegeSorties ??= new SiegeSortiesSystem(this);
        internal GarrisonsSystem GarrisonsSystem => _garrisons ??= new GarrisonsSystem(this);

        /// <summary>
        /// Fills in any siege, garrison, tournament or ability collections that are null, so that
        /// the stepping, hourly and daily code can iterate over them without null checks.
        /// </summary>
        partial void StartedSieges()
        {
            // The list has to exist before the loop below walks it; a missing list becomes an
            // empty one.
            if (State.Sieges == null) State.Sieges = new List<SiegeState>();
            foreach (SiegeState s in State.Sieges)
            {
                // Each siege needs its keep roster and keep attacker list, because the assault's
                // end moves troops into KeepTroops.
                if (s.KeepTroops == null) s.KeepTroops = new TroopRoster();
                if (s.KeepAttackerIds == null) s.KeepAttackerIds = new List<string>();
            }
            // Garrison party records start empty when absent.
            if (State.GarrisonParties == null) State.GarrisonParties = new List<GarrisonPartyState>();
            if (State.Tournaments == null) State.Tournaments = new TournamentsState();
            if (State.Tournaments.Active == null) State.Tournaments.Active = new List<TournamentState>();
            // Ordinal comparison keeps the win table's key order the same on every machine,
            // whatever the culture settings.
            if (State.Tournaments.Wins == null) State.Tournaments.Wins = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // When either Abilities or its Known set is missing, a fresh AbilitiesState replaces
            // the whole object.
            if (State.Abilities?.Known == null) State.Abilities = new AbilitiesState();
        }
        /// <summary>
        /// Each simulation step runs the sieges system's own Step.
        /// </summary>
        partial void StepSieges() { SiegesSystem.Step(); }
        /// <summary>Camps that no longer hold (a peace, a besieger gone) are lifted now rather than at the next hour.</summary>
        public void UpdateSieges(bool daily) { foreach (var siege in SiegesSystem.Camps()) SiegesSystem.LiftIfBroken(siege); }
        /// <summary>
        /// The hourly order is sieges first, then garrisons.
        /// </summary>
        partial void HourlySieges() { SiegesSystem.Hourly(); GarrisonsSystem.Hourly(); }
        /// <summary>
        /// The daily order is: AI sallies from besieged places, then village recovery, then
        /// settlement upkeep, then garrison wages, and last a check that tournaments are held and
        /// announced.
        /// </summary>
        partial void DailySieges() { SiegeSortiesSystem.DailyAiSallies(); SiegesSystem.DailyVillageRecovery(); SettlementsSystem.Daily(); GarrisonsSystem.DailyWages(); EnsureTournaments(); }

        // ---------------- sieges ----------------

        /// <summary>The siege running at a settlement, or null.</summary>
        public SiegeState SiegeForSettlement(string settlementId) { return SiegesSystem.SiegeFor(settlementId); }
        /// <summary>The siege the player's warband is laying, or null.</summary>
        public SiegeState PlayerSiege => SiegesSystem.SiegeBy(State.PlayerPartyId);
        /// <summary>
        /// A null settlement counts as not besieged.
        /// </summary>
        public bool IsSettlementBesieged(Settlement s) { return s != null && SiegeForSettlement(s.Id) != null; }
        /// <summary>Whether a party is shut out of (or in) a settlement by besiegers hostile to it.</summary>
        public bool BesiegedAgainst(Party p, Settlement s) { return SiegeSortiesSystem.ShutOut(p, s); }

        /// <summary>
        /// The sieges system decides whether a party may be ordered to besiege a place. The
        /// convention here is that an empty reason string means the action is allowed.
        /// </summary>
        public string SiegeOrderReason(Party p, Settlement s) { return SiegesSystem.SiegeOrderReason(p, s); }
        public CommandResult OrderSiege(Party p, Settlement s) { return SiegesSystem.OrderSiege(p, s); }
        public string SiegeReason(string settlementId) { return SiegesSystem.SiegeReason(settlementId); }

        /// <summary>
        /// Takes a settlement id and checks it before looking the place up. Any non-empty reason is
        /// returned as the failure, and nothing is ordered.
        /// </summary>
        public CommandResult BesiegeSettlement(string settlementId)
        {
            string why = SiegeReason(settlementId);
            // The siege order is given to the player's own party.
            return why.Length > 0 ? CommandResult.Fail(why) : OrderSiege(State.PlayerParty, State.Settlements.Get(settlementId));
        }

        /// <summary>
        /// Only the player's siege can be stormed, and only when the camp is Ready. An assault
        /// already in progress and an unfinished camp each get their own message; otherwise the
        /// camp checks run with assault set to true.
        /// </summary>
        public string SiegeAssaultReason()
        {
            SiegeState siege = PlayerSiege;
            if (siege == null) return "You aren't besieging anywhere.";
            if (siege.Stage != SiegeStage.Ready) return siege.Stage == SiegeStage.Assault ? "The assault is under way." : "The camp isn't ready yet.";
            return SiegesSystem.SiegeCampReason(siege, true);
        }

        /// <summary>
        /// Follows the same gate as the assault reason: a player siege must exist at the Ready
        /// stage. The last word goes to the surrender-specific camp checks.
        /// </summary>
        public string SiegeSurrenderReason()
        {
            SiegeState siege = PlayerSiege;
            if (siege == null) return "You aren't besieging anywhere.";
            if (siege.Stage != SiegeStage.Ready) return siege.Stage == SiegeStage.Assault ? "The assault is under way." : "The camp isn't ready yet.";
            return SiegesSystem.SurrenderCampReason(siege);
        }

        /// <summary>Storms the walls; what becomes of the place if it falls is settled now.</summary>
        public CommandResult AssaultSettlement(SiegeCapturePolicy policy)
        {
            // The capture policy is written only after the checks pass, so a refused assault
            // leaves the siege's earlier policy untouched. PlayerSiege cannot be null past this
            // point because the reason check already required it.
            string why = SiegeAssaultReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            PlayerSiege.CapturePolicy = policy;
            return SiegeBattlesSystem.BeginSiegeAssault(PlayerSiege);
        }

        public CommandResult DemandSiegeSurrender(SiegeCapturePolicy policy)
        {
            // Uses the same order as the assault: validate, store the capture policy, then have
            // the defenders surrender.
            string why = SiegeSurrenderReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            PlayerSiege.CapturePolicy = policy;
            return SiegeBattlesSystem.SurrenderSiegeDefenders(PlayerSiege);
        }

        /// <summary>
        /// Lifting a siege is refused only during an assault; in every other stage it ends at once.
        /// </summary>
        public CommandResult AbandonSiege()
        {
            SiegeState siege = PlayerSiege;
            if (siege == null) return CommandResult.Fail("You aren't besieging anywhere.");
            if (siege.Stage == SiegeStage.Assault) return CommandResult.Fail("The assault is under way.");
            // The name is read before the siege ends. A missing settlement yields null, and string
            // concatenation turns that into an empty name in the messages.
            string name = State.Settlements.Get(siege.SettlementId)?.Name;
            // The player's standing order is cleared before the siege record is ended.
            ClearOrder(State.PlayerParty);
            SiegesSystem.EndSiege(siege, "You lifted the siege of " + name + ".");
            return CommandResult.Success("You lifted the siege of " + name + ".");
        }

        internal string SiegeCampReason(SiegeState siege, bool assault) { return SiegesSystem.SiegeCampReason(siege, assault); }
        internal string SurrenderCampReason(SiegeState siege) { return SiegesSystem.SurrenderCampReason(siege); }
        internal void EndSiege(SiegeState siege, string reason) { SiegesSystem.EndSiege(siege, reason); }
        internal void CaptureSiegeSettlement(SiegeState siege, BattleReport report) { SiegesSystem.CaptureSiegeSettlement(siege, report); }
        /// <summary>
        /// A null settlement has zero defender strength; any other settlement is scored by the
        /// sieges system.
        /// </summary>
        public double SiegeDefenderStrength(Settlement s) { return s == null ? 0 : SiegesSystem.SiegeDefenderStrength(s); }

        /// <summary>The player's side at a siege, or null when they took none.</summary>
        public AidSide? AidingSiege(string settlementId) { return SiegeForSettlement(settlementId)?.PlayerAid; }

        /// <summary>A siege at the place, or else a raid on it: who attacks and the two factions.</summary>
        public AidSituation AidSituationAt(string settlementId)
        {
            // A null id is swapped for "" so the lookup never receives null. An unknown id returns
            // null for the whole situation.
            Settlement s = State.Settlements.Get(settlementId ?? "");
            if (s == null) return null;
            SiegeState siege = SiegeForSettlement(s.Id);
            // A siege takes precedence: its besieger is the attacker. Without a siege, the
            // attacker is the active party raiding this place; when several are raiding, the
            // lowest Id in ordinal order wins, so the pick is repeatable.
            Party attacker = siege != null ? State.Parties.Get(siege.BesiegerPartyId) : State.ActiveParties.Where(p => p.ActiveRaid?.SettlementId == s.Id).OrderBy(p => p.Id, StringComparer.Ordinal).FirstOrDefault();
            // No besieger party and no raider means there is no situation to report.
            if (attacker == null) return null;
            Clan attack = State.Clans.Get(attacker.ClanId), owner = State.Clans.Get(s.OwnerClanId);
            // The attacker is named by its party, while the defender is named by the faction that
            // holds the settlement.
            return new AidSituation { Settlement = s, IsSiege = siege != null, Attacker = attacker, AttackerFaction = State.FactionOf(attack), DefenderFaction = State.FactionOf(owner),
                AttackerName = attacker.Name, DefenderName = FactionName(State.FactionOf(owner)) };
        }

        /// <summary>
        /// A faction id is resolved as a kingdom first, then as a clan. If neither matches, the
        /// name is empty.
        /// </summary>
        string FactionName(string faction) { return State.Kingdoms.Get(faction)?.Name ?? State.Clans.Get(faction)?.Name ?? ""; }

        /// <summary>Sides are offered to a player of neither faction.</summary>
        public bool AidOffered(string settlementId)
        {
            // Sides are offered only when there is a situation, the player's faction is neither
            // the attacker's nor the defender's, and the player is not a captive.
            AidSituation a = AidSituationAt(settlementId);
            string mine = State.FactionOf(State.PlayerClan);
            return a != null && mine != a.AttackerFaction && mine != a.DefenderFaction && State.Player.Activity != PlayerActivity.Captive;
        }

        /// <summary>A side can be taken only against a faction the player is already at war with, and never against a friend.</summary>
        public string AidReason(string settlementId, AidSide side)
        {
            // The first check repeats the offer rules, so every later check can rely on a being
            // non-null.
            AidSituation a = AidSituationAt(settlementId);
            if (a == null || !AidOffered(settlementId)) return "There's no fight to join there.";
            Clan me = State.PlayerClan;
            // The side chosen fixes both clans. For example, with Attackers the helped clan is the
            // attacker party's clan and the fought clan is the settlement owner; with Defenders
            // the two are swapped.
            Clan helped = State.Clans.Get(side == AidSide.Attackers ? a.Attacker.ClanId : a.Settlement.OwnerClanId);
            Clan fought = State.Clans.Get(side == AidSide.Attackers ? a.Settlement.OwnerClanId : a.Attacker.ClanId);
            // Refuses when the player is already hostile to the side they would help.
            if (State.AreHostile(me, helped)) return "You're at war with " + (side == AidSide.Attackers ? a.AttackerName : a.DefenderName) + ".";
            // The player must already be at war with the side they would fight; taking a side
            // never starts a war.
            if (!State.AreHostile(me, fought)) return "You aren't at war with " + (side == AidSide.Attackers ? a.DefenderName : a.AttackerName) + ".";
            // A siege stores the player's side, so choosing the same side again is refused.
            if (a.IsSiege && AidingSiege(settlementId) == side) return "You already stand with them.";
            // Joining raiders is subject to the raid rules. The "already being raided" refusal is
            // ignored, because a raid at this place is exactly what is being joined.
            if (!a.IsSiege && side == AidSide.Attackers) { string raid = RaidReason(settlementId); if (raid.Length > 0 && !raid.EndsWith("is already being raided.")) return raid; }
            return "";
        }

        /// <summary>
        /// Builds the line shown for a choice from two questions: siege or raid, and attackers or
        /// defenders.
        /// </summary>
        public string AidDescription(string settlementId, AidSide side)
        {
            AidSituation a = AidSituationAt(settlementId);
            if (a == null) return "";
            string place = a.Settlement.Name;
            return a.IsSiege
                ? side == AidSide.Attackers ? "Fight beside " + a.AttackerName + " when they storm " + place + "." : "Fight for " + place + " when its walls are stormed."
                : side == AidSide.Attackers ? "Join " + a.AttackerName + " in looting " + place + "." : "Ride against " + a.AttackerName + " to drive them off " + place + ".";
        }

        /// <summary>
        /// Reads the situation again after validation; it is non-null because AidReason returned ""
        /// only when a situation existed.
        /// </summary>
        public CommandResult TakeAidSide(string settlementId, AidSide side)
        {
            string why = AidReason(settlementId, side);
            if (why.Length > 0) return CommandResult.Fail(why);
            AidSituation a = AidSituationAt(settlementId);
            Party me = State.PlayerParty;
            // At a siege, only the chosen side is recorded on the siege; the player's party is
            // given no order.
            if (a.IsSiege) SiegeForSettlement(settlementId).PlayerAid = side;
            else if (side == AidSide.Attackers) { if (me.State == PartyState.InSettlement) LeaveSettlementInternal(me); SetMoveOrder(me, OrderKind.Raid, a.Settlement.Position, a.Settlement.Id, "raid"); }
            else { if (me.State == PartyState.InSettlement) LeaveSettlementInternal(me); SetMoveOrder(me, OrderKind.Engage, a.Attacker.Position, a.Attacker.Id, "aid"); }
            // Marks the state changed after any of the three branches.
            State.Touch();
            return CommandResult.Success(AidDescription(settlementId, side));
        }

        /// <summary>Wall level 1 to 3 for towns and castles; none elsewhere.</summary>
        public int WallLevel(Settlement s)
        {
            // Towns and castles are clamped to the range 1 to 3, so a stored 0 reads as 1 and a
            // stored 5 reads as 3. Every other type, and null, gives 0.
            return s != null && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) ? Math.Max(1, Math.Min(3, s.WallLevel)) : 0;
        }

        /// <summary>Parties of the holder's realm inside the walls.</summary>
        public IEnumerable<Party> SiegeResidentDefenders(Settlement s)
        {
            // With no settlement there are no resident defenders.
            if (s == null) return Enumerable.Empty<Party>();
            string faction = State.FactionOf(State.Clans.Get(s.OwnerClanId));
            // Counts a party only when it is alive, inside this settlement, not a siege-defender
            // party, and of the same faction as the owner's clan. ToList takes a snapshot at call
            // time.
            return State.Parties.Where(p => p.IsAlive && p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id && p.Kind != PartyKind.SiegeDefender
                && State.FactionOf(State.Clans.Get(p.ClanId)) == faction).ToList();
        }

        /// <summary>Fit garrison, militia and defending parties inside.</summary>
        public int SiegeDefenders(Settlement s)
        {
            // Sums healthy garrison troops, militia (negative militia counts as 0) and each
            // resident party's combatants. For example, 40 healthy, 25 militia and parties with 30
            // fighters give 95.
            return s == null ? 0 : s.Garrison.TotalHealthy + Math.Max(0, s.Militia) + SiegeResidentDefenders(s).Sum(PartyCombatants);
        }

        /// <summary>Militia fight as the culture's basic troop: unit → (healthy, wounded).</summary>
        public IEnumerable<KeyValuePair<string, KeyValuePair<int, int>>> MilitiaTroops(Settlement s, int healthy, int wounded)
        {
            // The unit comes from the settlement culture's basic troop. A null settlement or
            // unknown culture gives "", which yields nothing.
            string unit = Content.Cultures.Get(s?.CultureId ?? "")?.BasicTroop ?? "";
            // Nothing is yielded when the raw sum of healthy and wounded is zero or below.
            if (string.IsNullOrEmpty(unit) || healthy + wounded <= 0) yield break;
            // Yields at most one entry, with each count clamped at 0. For example, healthy 5 and
            // wounded -2 pass the sum check (3) and yield (5, 0).
            yield return new KeyValuePair<string, KeyValuePair<int, int>>(unit, new KeyValuePair<int, int>(Math.Max(0, healthy), Math.Max(0, wounded)));
        }

        // ---------------- siege works ----------------

        public double SiegeWallMaxHealth(SiegeState siege) { return SiegeWorksRules.WallMaxHealthFor(WallLevel(State.Settlements.Get(siege?.SettlementId ?? ""))); }

        /// <summary>The best engineering among the camp's fit heroes.</summary>
        public int SiegeEngineering(SiegeState siege)
        {
            // A missing besieger party gives 0 engineering.
            Party p = State.Parties.Get(siege?.BesiegerPartyId ?? "");
            // Only heroes who exist and can fight count. DefaultIfEmpty(0) makes a camp with no
            // such hero score 0 instead of throwing from Max.
            return p == null ? 0 : p.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null && h.CanFight).Select(h => h.Skill("engineering")).DefaultIfEmpty(0).Max();
        }

        public double SiegeBuildRate(SiegeState siege)
        {
            Party p = State.Parties.Get(siege?.BesiegerPartyId ?? "");
            // The perk bonus is clamped at 0 before multiplying, so a negative perk value cannot
            // slow building. For example, a base rate of 2.0 with a 0.25 perk gives 2.5.
            return SiegeWorksRules.AttackerConstructionRate(SiegeEngineering(siege)) * (1 + Math.Max(0, PartyPerk(p, PerkEffect.SiegeBuild)));
        }

        public string SiegeBuildReason(int slot, SiegeEngineKind kind)
        {
            SiegeState siege = PlayerSiege;
            if (siege == null) return "You aren't besieging anywhere.";
            // Building is allowed only while the camp is Preparing or Ready.
            if (siege.Stage != SiegeStage.Preparing && siege.Stage != SiegeStage.Ready) return "Nothing can be built now.";
            // Valid slots run from 0 up to the rules' attacker slot count.
            if (slot < 0 || slot >= SiegeWorksRules.AttackerSlots) return "There's no such emplacement.";
            if (kind == SiegeEngineKind.None) return "Choose an engine.";
            // The slot layout this check enforces is: slots 0 to 3 take artillery only, slots 4
            // and 5 take siege towers only, and slot 6 takes a battering ram only.
            if (slot < 4 && !SiegeWorksRules.IsArtillery(kind)) return "Batteries take a ballista, catapult or trebuchet.";
            if ((slot == 4 || slot == 5) && kind != SiegeEngineKind.SiegeTower) return "That emplacement takes a siege tower.";
            if (slot == 6 && kind != SiegeEngineKind.BatteringRam) return "That emplacement takes a battering ram.";
            SiegeEngineState there = siege.Works?.Attackers.FirstOrDefault(e => e.Slot == slot);
            // A slot that already holds the same kind is refused while that engine is working or
            // still unbuilt. A built engine of that kind that is no longer operational can be
            // queued again.
            if (there != null && there.Kind == kind && (there.IsOperational || !there.IsBuilt)) return "There's already a " + SiegeWorksRules.Name(kind).ToLowerInvariant() + " there.";
            return "";
        }

        /// <summary>Queues an engine at an emplacement, replacing whatever stood there.</summary>
        public CommandResult BuildSiegeEngine(int slot, SiegeEngineKind kind)
        {
            string why = SiegeBuildReason(slot, kind);
            if (why.Length > 0) return CommandResult.Fail(why);
            SiegeState siege = PlayerSiege;
            // Removing whatever holds the slot first keeps one engine per slot; the new engine
            // replaces any previous one, including one still under construction.
            siege.Works.Attackers.RemoveAll(e => e.Slot == slot);
            // The new engine is given its kind's full maximum health.
            siege.Works.Attackers.Add(new SiegeEngineState { Slot = slot, Kind = kind, MaxHealth = SiegeWorksRules.MaxHealth(kind) });
            State.Touch();
            return CommandResult.Success(SiegeWorksRules.Name(kind) + " queued.");
        }

        public CommandResult ClearSiegeEngine(int slot)
        {
            SiegeState siege = PlayerSiege;
            if (siege == null) return CommandResult.Fail("You aren't besieging anywhere.");
            // Engines can be cleared in any stage except during an assault.
            if (siege.Stage == SiegeStage.Assault) return CommandResult.Fail("The assault is under way.");
            // A null Works or a removal count of zero both mean the slot held nothing.
            if (siege.Works == null || siege.Works.Attackers.RemoveAll(e => e.Slot == slot) == 0) return CommandResult.Fail("This emplacement is empty.");
            State.Touch();
            return CommandResult.Success("The emplacement is cleared.");
        }

        // ---------------- assault, keep and sorties ----------------

        internal string SiegeBattleValidation(Encounter enc) { return SiegeBattlesSystem.SiegeBattleValidation(enc); }

        /// <summary>
        /// Settles an assault. Troops that came home to the stormed place during the fight (a lord's
        /// party that lost its leader) fall back to the keep with the rest when the walls are lost.
        /// </summary>
        internal void CompleteSiegeBattle(Encounter enc, BattleResult result, BattleReport report)
        {
            // The siege battles system settles the battle first. The follow-up below applies only
            // to a siege with a keep battle pending.
            SiegeBattlesSystem.CompleteSiegeBattle(enc, result, report);
            SiegeState siege = State.Sieges.FirstOrDefault(x => x.Id == enc.SiegeId && x.KeepPending);
            Settlement s = State.Settlements.Get(siege?.SettlementId ?? "");
            // There is nothing to move when the siege, its settlement or any garrison troops are
            // absent.
            if (s == null || s.Garrison.TotalTroops == 0) return;
            // ToList copies the stacks because moving the healthy troops changes the garrison.
            // Every healthy troop falls back into the keep roster.
            foreach (TroopStack st in s.Garrison.Stacks.Where(x => x.Healthy > 0).ToList()) SiegeSortiesSystem.MoveHealthy(s.Garrison, siege.KeepTroops, st.UnitId, st.Healthy);
            // Whatever remains after the healthy troops have moved is reported as wounded left on
            // the walls. For example, 30 healthy and 10 wounded send 30 to the keep and report 10.
            if (s.Garrison.TotalTroops > 0) report?.Lines.Add(s.Garrison.TotalTroops + " wounded defenders were left behind on the walls.");
            // The garrison is then emptied, so the wounded left behind do not carry over.
            s.Garrison.Stacks.Clear();
        }

        /// <summary>
        /// The sorties system settles sallies, breakouts and break-ins.
        /// </summary>
        internal void CompleteSiegeSortie(Encounter enc, BattleResult result, BattleReport report) { SiegeSortiesSystem.Complete(enc, result, report); }
        /// <summary>
        /// Keep battles that are waiting to start are started by the sorties system.
        /// </summary>
        internal void StartPendingKeepBattles() { SiegeSortiesSystem.StartPendingKeepBattles(); }

        /// <summary>The sortie an encounter is ("sally", "breakout", "breakin"), or "" when it is none of a siege still on record.</summary>
        public string SortieOf(Encounter enc) { return SiegeSortiesSystem.SiegeOf(enc) != null ? enc.Sortie ?? "" : ""; }
        /// <summary>
        /// The three sortie kinds come as reason-and-action pairs, all answered by the sorties
        /// system.
        /// </summary>
        public string SallyReason() { return SiegeSortiesSystem.SallyReason(); }
        public CommandResult SallyOut() { return SiegeSortiesSystem.SallyOut(); }
        public string BreakOutReason() { return SiegeSortiesSystem.BreakOutReason(); }
        public CommandResult BreakOutOfSettlement() { return SiegeSortiesSystem.BreakOutOfSettlement(); }
        public string BreakInReason(string settlementId) { return SiegeSortiesSystem.BreakInReason(settlementId); }
        public CommandResult BreakIntoSettlement(string settlementId) { return SiegeSortiesSystem.BreakIntoSettlement(settlementId); }

        // ---------------- raids ----------------

        /// <summary>A village with a raid under way at it.</summary>
        public bool IsVillageBeingRaided(Settlement v) { return v != null && State.ActiveParties.Any(p => p.ActiveRaid?.SettlementId == v.Id); }
        /// <summary>
        /// Raid checks, the raid itself, cancellation, duration and defender counts all belong to
        /// the sieges system.
        /// </summary>
        public string RaidReason(string settlementId) { return SiegesSystem.RaidReason(settlementId); }
        public CommandResult RaidVillage(string settlementId) { return SiegesSystem.RaidVillage(settlementId); }
        public void CancelRaid(Party p, string reason, bool giveUp) { SiegesSystem.CancelRaid(p, reason, giveUp); }
        public long RaidDurationMinutes(Party p, Settlement v) { return SiegesSystem.RaidDurationMinutes(p, v); }
        public int RaidDefenders(Settlement v) { return SiegesSystem.RaidDefenders(v); }
        /// <summary>Days until a looted village produces again.</summary>
        public int VillageRecoveryDays(Settlement v) { return (Math.Max(0, v?.VillageRecovery?.Damage ?? 0) + SiegesSystem.DailyRepair - 1) / SiegesSystem.DailyRepair; }
        /// <summary>
        /// Reason-and-action pair for helping a village recover, answered by the sieges system.
        /// </summary>
        public string VillageRecoveryAidReason() { return SiegesSystem.VillageRecoveryAidReason(); }
        public CommandResult AidVillageRecovery() { return SiegesSystem.AidVillageRecovery(); }

        // ---------------- running a settlement ----------------

        public static readonly int[] GarrisonTargetSteps = { 0, 10, 20, 30, 50, 75, 100, 150, 200 };
        public static readonly long[] GarrisonWageLimitSteps = { 0, 25, 50, 100, 150, 200, 300, 500 };
        /// <summary>
        /// Static, so starting militia is computed from type, id and prosperity without a campaign
        /// instance.
        /// </summary>
        public static int StartingMilitia(SettlementType type, string id, double prosperity) { return SettlementsSystem.StartingMilitia(type, id, prosperity); }
        /// <summary>
        /// The militia target, forecasts, security and loyalty changes and tax below are all
        /// computed by the settlements system.
        /// </summary>
        public double MilitiaTarget(Settlement s) { return SettlementsSystem.MilitiaTarget(s); }
        public StatForecast SettlementMilitiaForecast(Settlement s) { return SettlementsSystem.MilitiaForecast(s); }
        public StatForecast SettlementProsperityForecast(Settlement s) { return SettlementsSystem.ProsperityForecast(s); }
        public double SettlementSecurityChange(Settlement s) { return SettlementsSystem.SecurityChange(s); }
        public double SettlementLoyaltyChange(Settlement s) { return SettlementsSystem.LoyaltyChange(s); }
        public double SettlementDailyTax(Settlement s) { return SettlementsSystem.DailyTax(s); }
        /// <summary>
        /// Passes settlement ownership changes on to the settlements system's management state.
        /// </summary>
        public void SyncSettlementManagementOwner(Settlement s) { SettlementsSystem.SyncOwner(s); }

        /// <summary>
        /// A null settlement gives null orders.
        /// </summary>
        public GarrisonOrderState GarrisonOrders(Settlement s) { return s?.GarrisonOrders; }
        /// <summary>
        /// Garrison orders and the settlement budget are gated by the same management check.
        /// </summary>
        public string GarrisonOrdersReason() { return SettlementsSystem.ManageReason(); }
        public string SettlementBudgetReason() { return SettlementsSystem.ManageReason(); }
        /// <summary>
        /// Target, wage limit and auto-recruit settings are validated and applied by the
        /// settlements system.
        /// </summary>
        public CommandResult SetGarrisonTarget(int target) { return SettlementsSystem.SetTarget(target); }
        public CommandResult SetGarrisonWageLimit(long limit) { return SettlementsSystem.SetWageLimit(limit); }
        public string GarrisonAutoRecruitReason(bool on) { return SettlementsSystem.AutoRecruitReason(on); }
        public CommandResult SetGarrisonAutoRecruit(bool on) { return SettlementsSystem.SetAutoRecruit(on); }
        public double GarrisonDailyWages(Settlement s) { return SettlementsSystem.GarrisonDailyWages(s); }
        /// <summary>
        /// A single Transfer call covers both directions: true moves troops into the garrison, and
        /// false takes them out (line below).
        /// </summary>
        public CommandResult TransferToGarrison(string unitId, int count) { return SettlementsSystem.Transfer(unitId, count, true); }
        public CommandResult TakeFromGarrison(string unitId, int count) { return SettlementsSystem.Transfer(unitId, count, false); }

        /// <summary>
        /// Tax policy uses the usual reason-and-action pair.
        /// </summary>
        public string SettlementPolicyReason(TaxPolicy p) { return SettlementsSystem.PolicyReason(p); }
        public CommandResult SetSettlementPolicy(TaxPolicy p) { return SettlementsSystem.SetPolicy(p); }

        /// <summary>
        /// Project facts (name, days, level cap, cost, timber, tools) come from the settlements
        /// system; the days and level cap are static.
        /// </summary>
        public string ProjectName(string id) { return SettlementsSystem.ProjectName(id); }
        public static int ProjectDays(string id) { return SettlementsSystem.ProjectDays(id); }
        public static int ProjectMaxLevel(string id) { return SettlementsSystem.ProjectMaxLevel(id); }
        public long ProjectCost(string id) { return SettlementsSystem.ProjectCost(id); }
        public int ProjectTimber(string id) { return SettlementsSystem.ProjectTimber(id); }
        public int ProjectTools(string id) { return SettlementsSystem.ProjectTools(id); }
        /// <summary>
        /// The current level and the planned level after queued work are reported separately.
        /// </summary>
        public int ProjectLevel(Settlement s, string id) { return SettlementsSystem.ProjectLevel(s, id); }
        public int PlannedProjectLevel(Settlement s, string id) { return SettlementsSystem.PlannedLevel(s, id); }
        public long QueuedProjectCost(Settlement s, string id) { return SettlementsSystem.QueuedCost(id); }
        /// <summary>
        /// Starting, queuing, removing from the queue and cancelling each come as a reason paired
        /// with an action.
        /// </summary>
        public string ProjectStartReason(string id) { return SettlementsSystem.StartReason(id); }
        public CommandResult StartSettlementProject(string id) { return SettlementsSystem.Start(id); }
        public string QueueProjectReason(string id) { return SettlementsSystem.QueueReason(id); }
        public CommandResult QueueSettlementProject(string id) { return SettlementsSystem.Queue(id); }
        public string RemoveQueuedProjectReason(int index) { return SettlementsSystem.RemoveQueuedReason(index); }
        public CommandResult RemoveQueuedProject(int index) { return SettlementsSystem.RemoveQueued(index); }
        public string CancelSettlementProjectReason() { return SettlementsSystem.CancelReason(); }
        public CommandResult CancelSettlementProject() { return SettlementsSystem.Cancel(); }

        /// <summary>
        /// Drill experience for a settlement's garrison comes from the settlements system.
        /// </summary>
        public int GarrisonDrillXp(Settlement s) { return SettlementsSystem.DrillXp(s); }
        /// <summary>
        /// Each toggle passes the flag setter and the message matching the new value to one shared
        /// order routine.
        /// </summary>
        public CommandResult SetGarrisonTraining(bool on) { return SettlementsSystem.SetOrder(o => o.Training = on, on ? "The garrison drills each day." : "The garrison stops drilling."); }
        public CommandResult SetGarrisonRecruitPrisoners(bool on) { return SettlementsSystem.SetOrder(o => o.RecruitPrisoners = on, on ? "Prisoners may join the garrison." : "Prisoners stay in the dungeon."); }
        /// <summary>The town or castle a village is bound to; a town or castle is its own.</summary>
        public Settlement BoundFief(Settlement s) { return s == null ? null : s.Type == SettlementType.Village ? State.Settlements.Get(s.BoundTo) : s.Type == SettlementType.Hideout ? null : s; }
        /// <summary>
        /// Finds villages by scanning every settlement for a matching BoundTo. ToList snapshots the
        /// result.
        /// </summary>
        public IEnumerable<Settlement> BoundVillages(Settlement s) { return s == null ? Enumerable.Empty<Settlement>() : State.Settlements.Where(v => v.Type == SettlementType.Village && v.BoundTo == s.Id).ToList(); }
        public static readonly int[] GarrisonGuardSizes = { 5, 10, 20 };
        /// <summary>
        /// Incoming troops and valid destinations for sending garrison troops come from the
        /// garrisons system.
        /// </summary>
        public int GarrisonIncoming(Settlement s) { return GarrisonsSystem.Incoming(s); }
        public IEnumerable<Settlement> GarrisonTransferDestinations(Settlement s) { return GarrisonsSystem.Destinations(s); }
        /// <summary>
        /// Sending troops and forming guards each come as a reason paired with an action.
        /// </summary>
        public string SendGarrisonTroopsReason(string destinationId, string unitId, int count) { return GarrisonsSystem.SendReason(destinationId, unitId, count); }
        public CommandResult SendGarrisonTroops(string destinationId, string unitId, int count) { return GarrisonsSystem.Send(destinationId, unitId, count); }
        public string FormGarrisonGuardsReason(int size) { return GarrisonsSystem.FormGuardsReason(size); }
        public CommandResult FormGarrisonGuards(int size) { return GarrisonsSystem.FormGuards(size); }
        /// <summary>
        /// Pairs each garrison party record with its party, filtered by the record's settlement or
        /// by its owning clan (line below).
        /// </summary>
        public IEnumerable<(GarrisonPartyState, Party)> GarrisonPartiesFrom(Settlement s) { return GarrisonsSystem.Of(r => r.SettlementId == s?.Id); }
        public IEnumerable<(GarrisonPartyState, Party)> GarrisonPartiesOf(string clanId) { return GarrisonsSystem.Of(r => r.OwnerClanId == clanId); }
        public GarrisonPartyState GarrisonPartyFor(Party p) { return GarrisonsSystem.RecordFor(p); }
        /// <summary>
        /// True only when a record exists and its owner clan is the player's; with no record the
        /// comparison is null against an id, which is false.
        /// </summary>
        public bool IsPlayerGarrisonParty(Party p) { return GarrisonsSystem.RecordFor(p)?.OwnerClanId == State.PlayerClanId; }
        public string DescribeGarrisonParty(GarrisonPartyState record) { return GarrisonsSystem.Describe(record); }
        /// <summary>
        /// Garrison party orders are checked and set by record id, order kind and target id.
        /// </summary>
        public string GarrisonPartyOrderReason(string recordId, GarrisonPartyOrder order, string targetId) { return GarrisonsSystem.OrderReason(recordId, order, targetId); }
        public CommandResult SetGarrisonPartyOrder(string recordId, GarrisonPartyOrder order, string targetId) { return GarrisonsSystem.SetOrder(recordId, order, targetId); }
        public static readonly long[] GovernorBudgetSteps = { 0, 25, 50, 100, 200, 400 };
        /// <summary>
        /// Hardship pressure, change, tier, effects and tax factor are all computed by the
        /// settlements system; tier and effects work from a bare hardship value.
        /// </summary>
        public StatForecast HardshipPressure(Settlement s) { return SettlementsSystem.HardshipPressure(s); }
        public double HardshipChange(Settlement s) { return SettlementsSystem.HardshipChange(s); }
        public static string HardshipTier(double hardship) { return SettlementsSystem.HardshipTier(hardship); }
        public static string HardshipEffects(double hardship) { return SettlementsSystem.HardshipEffects(hardship); }
        public double HardshipTaxFactor(Settlement s) { return SettlementsSystem.HardshipTaxFactor(s); }
        /// <summary>
        /// Governor lookups go both ways, from settlement to hero and from hero to settlement.
        /// </summary>
        public Hero SettlementGovernor(Settlement s) { return SettlementsSystem.Governor(s); }
        public Settlement GovernorAssignedSettlement(string heroId) { return SettlementsSystem.GovernorOf(heroId); }
        public bool GovernorActive(Settlement s) { return SettlementsSystem.GovernorActive(s); }
        /// <summary>
        /// The wage is that of whichever hero the settlements system reports as governor.
        /// </summary>
        public double GovernorDailyWages(Settlement s) { return SettlementsSystem.GovernorWage(SettlementsSystem.Governor(s)); }
        public IEnumerable<Hero> GovernorCandidates() { return SettlementsSystem.GovernorCandidates(); }
        /// <summary>
        /// Assigning and recalling a governor each pair a reason with an action; the budget setter
        /// has no separate reason.
        /// </summary>
        public string GovernorAssignmentReason(string heroId) { return SettlementsSystem.AssignReason(heroId); }
        public CommandResult AssignGovernor(string heroId) { return SettlementsSystem.Assign(heroId); }
        public string GovernorRecallReason() { return SettlementsSystem.RecallReason(); }
        public CommandResult RecallGovernor() { return SettlementsSystem.Recall(); }
        public CommandResult SetGovernorBudget(long budget) { return SettlementsSystem.SetBudget(budget); }
        /// <summary>
        /// The price of imported food comes from the settlements system.
        /// </summary>
        public long ImportedFoodPrice() { return SettlementsSystem.ImportedFoodPrice(); }
        /// <summary>A governor who leaves their post (taken, dead, gone) leaves the settlement without one.</summary>
        public void ClearHeroGovernorAssignments(string heroId) { Settlement s = GovernorAssignedSettlement(heroId); if (s != null) SettlementsSystem.Release(s); }
        /// <summary>Governors whose post no longer stands (the place changed hands, the governor is gone) leave it.</summary>
        public void CleanupGovernors()
        {
            // Finds settlements that still name a governor id that no longer resolves to a
            // governor, and releases each. ToList snapshots them first because releasing changes
            // their management.
            foreach (Settlement s in State.Settlements.Where(s => !string.IsNullOrEmpty(s.Management?.GovernorHeroId) && SettlementGovernor(s) == null).ToList()) SettlementsSystem.Release(s);
        }
        public void ReleaseSettlementGovernor(Settlement s, string reason)
        {
            // The governor is read before the release so that the hero can still be sheltered
            // afterwards. A settlement without a governor is left alone.
            Hero h = SettlementGovernor(s);
            if (h == null) return;
            SettlementsSystem.Release(s);
            // Only a hero still active is sheltered as a companion, placed at the settlement's
            // position with the given reason.
            if (h.State == HeroState.Active) ShelterCompanion(h, s.Position, reason);
        }

        // ---------------- tournaments ----------------

        /// <summary>Holds tournaments whose day has come and announces new ones.</summary>
        public void EnsureTournaments() { TournamentsSystem.Ensure(); }
        /// <summary>
        /// Looks up the tournament at a town, and the one the player is in.
        /// </summary>
        public TournamentState TournamentAt(string townId) { return TournamentsSystem.At(townId); }
        public TournamentState PlayerTournament => TournamentsSystem.PlayerTournament;
        /// <summary>
        /// Exposes the live list of active tournaments without copying it.
        /// </summary>
        public IEnumerable<TournamentState> ActiveTournaments => State.Tournaments.Active;
        /// <summary>The player has read the last tournament's result.</summary>
        public void MarkTournamentResultSeen() { if (State.Tournaments.LastResult is { Seen: false } r) { r.Seen = true; State.Touch(); } }
        /// <summary>
        /// Orders tournaments by end minute, with ties broken by Id in ordinal order, so the
        /// listing is stable.
        /// </summary>
        public IEnumerable<TournamentState> HeardTournaments => State.Tournaments.Active.OrderBy(t => t.EndMinute).ThenBy(t => t.Id, StringComparer.Ordinal);
        /// <summary>
        /// Fighter and match lookups work inside a single tournament run.
        /// </summary>
        public TournamentFighterState TournamentFighter(TournamentRunState run, int id) { return TournamentsSystem.Fighter(run, id); }
        public TournamentMatchState PlayerMatch(TournamentRunState run) { return TournamentsSystem.PlayerMatch(run); }
        public TournamentMatchState NextSpectatorMatch(TournamentRunState run) { return TournamentsSystem.NextSpectatorMatch(run); }
        /// <summary>
        /// Previews the tournament entrants at a town as a pair of counts.
        /// </summary>
        public (int, int) TournamentEntrantPreview(string townId) { return TournamentsSystem.EntrantPreview(townId); }
        public List<KeyValuePair<Hero, int>> TournamentLeaderboard() { return TournamentsSystem.Leaderboard(); }
        /// <summary>
        /// Busy, join and bet checks come before the matching actions.
        /// </summary>
        public string TournamentBusyReason() { return TournamentsSystem.BusyReason(); }
        public string TournamentJoinReason(string townId) { return TournamentsSystem.JoinReason(townId); }
        public CommandResult JoinTournament(string townId) { return TournamentsSystem.Join(townId); }
        public string TournamentBetReason(long stake) { return TournamentsSystem.BetReason(stake); }
        public CommandResult PlaceTournamentBet(long stake) { return TournamentsSystem.Bet(stake); }
        public string TournamentFightReason() { return TournamentsSystem.FightReason(); }
        public string TournamentWatchReason() { return TournamentsSystem.WatchReason(); }
        /// <summary>
        /// A match is prepared as a battle plan and then begun with that plan; the returned string
        /// comes from the tournaments system.
        /// </summary>
        public BattlePlan PrepareTournamentMatch() { return TournamentsSystem.Prepare(); }
        public string BeginTournamentMatch(BattlePlan plan) { return TournamentsSystem.Begin(plan); }
        public void AbortTournamentMatch(string reason) { TournamentsSystem.Abort(reason); }
        /// <summary>
        /// Results are reported against an attempt id, as played by the player or as spectated.
        /// </summary>
        public CommandResult CompleteTournamentMatch(string attemptId, bool won, bool playerFell) { return TournamentsSystem.CompleteMatch(attemptId, won, playerFell); }
        public CommandResult CompleteSpectatorMatch(string attemptId, bool attackersWon) { return TournamentsSystem.CompleteSpectated(attemptId, attackersWon); }
        public CommandResult SkipSpectatorMatch() { return TournamentsSystem.SkipSpectatorMatch(); }
        /// <summary>
        /// Withdrawing comes as a reason paired with an action.
        /// </summary>
        public string TournamentWithdrawReason() { return TournamentsSystem.WithdrawReason(); }
        public CommandResult WithdrawFromTournament() { return TournamentsSystem.Withdraw(); }

        // ---------------- borrowed: what these files ask of other areas ----------------

        /// <summary>A party out on the map, free of fights, that others can meet.</summary>
        public bool IsInterceptable(Party p) { return p != null && p.State == PartyState.Active && string.IsNullOrEmpty(p.EncounterId) && p.Kind != PartyKind.SiegeDefender; }

    }

}
