/*
 * Sets up and settles fights outside a besieged settlement's walls: a sally by the defenders, a
 * break-out by a party inside, and a break-in by a party outside. Each player order pairs a Reason
 * check with a command that starts the fight; the check returns an empty string when the order is
 * allowed. The start methods move troops into temporary SiegeDefender proxy parties, build the
 * encounter, reserve every party, and then either hand the fight to the player or resolve it at
 * once. While a sortie runs, the siege records it in Sortie, SortieEncounterId and SortiePartyId,
 * which blocks a second one until Complete or Cancel clears them and returns the proxy's troops. A
 * daily step lets AI garrisons sally, and another turns a pending keep into a last-stand siege
 * battle.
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
    // Siege sorties: a sally by the defenders against the besiegers' camp, a break-out through
    // the besiegers' lines, and a break-in through them. Each is fought as a field battle through
    // the ordinary battle path; the encounter's Sortie string says which one it is.
    internal sealed class SiegeSortiesSystem
    {
        /// <summary>
        /// The three sortie names are stored in both the encounter's Sortie and the siege's Sortie,
        /// and Complete and Cancel choose their branch by plain equality with them.
        /// </summary>
        public const string Sally = "sally";
        public const string BreakOut = "breakout";
        public const string BreakIn = "breakin";
        /// <summary>
        /// Bounds for KeepGuard's target size, which is 15 percent of the defenders, rounded, then
        /// held between 5 and 24 troops.
        /// </summary>
        public const int KeepGuardMinimum = 5;
        public const int KeepGuardMaximum = 24;
        public const int KeepBattleBudget = 60;
        public const double KeepGuardShare = 0.15;
        /// <summary>
        /// DailyAiSallies needs the garrison side's strength to reach 1.4 times the besiegers'
        /// before it rolls the 50 percent chance in AiSallyChance; for example 150 against 100
        /// passes, while 130 does not.
        /// </summary>
        public const double AiSallyStrengthRatio = 1.4;
        public const double AiSallyChance = 0.5;
        /// <summary>
        /// Hours are turned into clock minutes by multiplying by 60, so a party that slips or
        /// breaks out gets DisengagedUntilMinute set 240 minutes ahead.
        /// </summary>
        public const int SortieDisengageHours = 4;

        /// <summary>
        /// Holds the host passed to the constructor; Nav, Rules and State below are read through it
        /// on every use rather than cached.
        /// </summary>
        private Campaign C { get; }
        private NavGrid Nav => C.Nav;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        internal SiegeSortiesSystem(Campaign host) => C = host;

        // The siege this encounter is a sortie of, or null if it is not a siege sortie.
        internal SiegeState SiegeOf(Encounter enc)
            => enc != null && !string.IsNullOrEmpty(enc.SortieSiegeId)
                ? State.Sieges?.FirstOrDefault(s => s.Id == enc.SortieSiegeId)
                : null;

        /// <summary>
        /// Returns the settlement's siege only when a sortie could start from it now: a siege
        /// exists, its stage is not None, Assault or Ended, and no sortie encounter is recorded.
        /// Otherwise it returns null, including for a null settlement.
        /// </summary>
        private SiegeState OpenSiege(Settlement s)
        {
            if (s == null)
                return null;
            var siege = C.SiegeForSettlement(s.Id);
            if (siege == null || siege.Stage == SiegeStage.None || siege.Stage == SiegeStage.Assault
                || siege.Stage == SiegeStage.Ended)
                return null;
            // A non-empty SortieEncounterId means a sortie is already running; only one may run
            // per siege, because the siege keeps a single encounter id and a single proxy id.
            if (!string.IsNullOrEmpty(siege.SortieEncounterId))
                return null;
            return siege;
        }

        /// <summary>
        /// Looks up the besieging party by the siege's id; callers check the result for null,
        /// except where ShutOut has already proved that the besieger exists.
        /// </summary>
        private Party Besieger(SiegeState siege)
            => State.Parties.Get(siege?.BesiegerPartyId ?? "");

        // Is this settlement besieged by a party hostile to this party?
        internal bool ShutOut(Party p, Settlement s)
        {
            // Unlike OpenSiege, an Assault stage still counts as shut out; only a missing siege or
            // one in None or Ended lets the party pass freely. A true result also proves that the
            // siege and its besieger both exist, which BreakOutReason and BreakInReason rely on
            // when they dereference them.
            var siege = s == null ? null : C.SiegeForSettlement(s.Id);
            if (siege == null || siege.Stage == SiegeStage.None || siege.Stage == SiegeStage.Ended)
                return false;
            var besieger = Besieger(siege);
            return besieger != null && State.AreHostile(p, besieger);
        }

        // ----- orders ---------------------------------------------------------------

        // Why the player cannot lead a sally (empty = fine).
        public string SallyReason()
        {
            // The checks run in a fixed order and the first failure wins, so the message names the
            // earliest blocker; the cargo check comes before anything about the siege.
            var blocked = C.CargoCommandReason();
            if (blocked.Length > 0)
                return blocked;
            var pp = State.PlayerParty;
            var s = pp == null || pp.State != PartyState.InSettlement
                ? null : State.Settlements.Get(pp.CurrentSettlementId);
            if (s == null)
                return "You have to be inside a besieged town or castle.";
            var siege = C.SiegeForSettlement(s.Id);
            if (siege == null || siege.Stage == SiegeStage.None || siege.Stage == SiegeStage.Ended)
                return s.Name + " isn't under siege.";
            if (siege.Stage == SiegeStage.Assault)
                return "The assault is under way.";
            if (!string.IsNullOrEmpty(siege.SortieEncounterId))
                return "Someone is already fighting outside the walls.";
            var besieger = Besieger(siege);
            // The besieger must be free on the map, not in an encounter and not reserved, or the
            // sally has no camp to fight.
            if (besieger == null || besieger.State != PartyState.PatrollingMap
                || !string.IsNullOrEmpty(besieger.EncounterId) || C.MilitaryPartyReserved(besieger.Id))
                return "The besiegers are busy elsewhere.";
            // The player's realm must be the same as the owner clan's realm; being allied to it is
            // not enough.
            var owner = State.Clans.Get(s.OwnerClanId);
            if (State.FactionOf(State.PlayerClan) != State.FactionOf(owner))
                return "Only the realm's own warbands lead a sally from " + s.Name + ".";
            if (!State.AreHostile(pp, besieger))
                return "You aren't at war with the besiegers.";
            if (C.PartyCombatants(pp) == 0)
                return "Nobody in your party is fit to fight.";
            // An empty string means allowed; SallyOut tests its Length against zero.
            return "";
        }

        // Lead a sally against the besiegers' camp.
        public CommandResult SallyOut()
        {
            // The checks run again when the command is given, so an earlier result that has gone
            // stale cannot start a sally.
            var why = SallyReason();
            if (why.Length > 0)
                return CommandResult.Fail(why);
            var s = State.Settlements.Require(State.PlayerParty.CurrentSettlementId);
            // SallyReason has already ruled out every case OpenSiege rejects, so both branches of
            // OpenSiegeOrAny give the same siege here. With the player as leader the attacker list
            // is never empty, so StartSally returns null only for a missing settlement or
            // besieger.
            var joined = StartSally(OpenSiegeOrAny(s), State.PlayerParty);
            return joined != null
                ? CommandResult.Success("You lead a sally against the siege camp.")
                : CommandResult.Fail("The sally couldn't be made ready.");
        }

        /// <summary>
        /// Falls back to the settlement's siege in any stage when OpenSiege rejects it.
        /// </summary>
        private SiegeState OpenSiegeOrAny(Settlement s)
            => OpenSiege(s) ?? C.SiegeForSettlement(s.Id);

        public string BreakOutReason()
        {
            var blocked = C.CargoCommandReason();
            if (blocked.Length > 0)
                return blocked;
            var pp = State.PlayerParty;
            var s = pp == null || pp.State != PartyState.InSettlement
                ? null : State.Settlements.Get(pp.CurrentSettlementId);
            if (s == null)
                return "You're not in a settlement.";
            // A true ShutOut means the siege and besieger exist, which is why the lines below use
            // them without null checks.
            if (!ShutOut(pp, s))
                return s.Name + " isn't besieged by your enemies: you can leave as you like.";
            var siege = C.SiegeForSettlement(s.Id);
            if (siege.Stage == SiegeStage.Assault)
                return "The assault is under way.";
            if (!string.IsNullOrEmpty(siege.SortieEncounterId))
                return "Someone is already fighting outside the walls.";
            var besieger = Besieger(siege);
            if (besieger.State != PartyState.PatrollingMap || !string.IsNullOrEmpty(besieger.EncounterId)
                || C.MilitaryPartyReserved(besieger.Id))
                return "The besiegers are busy elsewhere.";
            if (C.PartyCombatants(pp) == 0)
                return "Nobody in your party is fit to fight.";
            // A party that follows another army head cannot leave on its own; the army head
            // itself, or a party in no army, may.
            var armyHead = C.ArmyHead(pp);
            if (armyHead != null && armyHead.Id != pp.Id)
                return "Your army is staying here: " + C.MarchingWithArmyReason();
            return "";
        }

        // Try to break out of the besieged settlement through the besiegers' pickets.
        public CommandResult BreakOutOfSettlement()
        {
            var why = BreakOutReason();
            if (why.Length > 0)
                return CommandResult.Fail(why);
            var s = State.Settlements.Require(State.PlayerParty.CurrentSettlementId);
            var siege = C.SiegeForSettlement(s.Id);
            // StartPicketFight gives null when no picket can be drawn, for instance when the camp
            // has no healthy troops; the party then leaves without a fight.
            var enc = StartPicketFight(siege, State.PlayerParty, BreakOut);
            if (enc != null)
                return CommandResult.Success("You make for the besiegers' lines.");
            // No picket left to fight: simply slip out.
            LeaveFreely(State.PlayerParty, s);
            return CommandResult.Success("You slipped out of " + s.Name + ".");
        }

        public string BreakInReason(string settlementId)
        {
            var blocked = C.CargoCommandReason();
            if (blocked.Length > 0)
                return blocked;
            var pp = State.PlayerParty;
            var s = State.Settlements.Get(settlementId ?? "");
            if (pp == null || s == null
                || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle))
                return "There's nowhere to break into.";
            // The player must be free on the map and not captive, because a break-in starts from
            // outside the walls.
            if (pp.State != PartyState.PatrollingMap || !string.IsNullOrEmpty(pp.EncounterId)
                || C.MilitaryPartyReserved(pp.Id) || State.Player.Activity == PlayerActivity.Captive)
                return "Deal with your own encounter first.";
            if (!ShutOut(pp, s))
                return s.Name + " isn't besieged by your enemies.";
            var siege = C.SiegeForSettlement(s.Id);
            if (siege.Stage == SiegeStage.Assault)
                return "The assault is under way.";
            if (!string.IsNullOrEmpty(siege.SortieEncounterId))
                return "Someone is already fighting outside the walls.";
            // Hostility is checked clan against clan here, not by realm as in SallyReason, so the
            // party of any clan that is not hostile to the owner may try to enter.
            if (State.AreHostile(State.PlayerClan, State.Clans.Get(s.OwnerClanId)))
                return s.Name + " won't open its gates to you.";
            // The player must be within JoinBattleRadius of the settlement, the same radius
            // StartSally uses for the camp's allies.
            if (Vec2.Distance(pp.Position, s.Position) > Rules.JoinBattleRadius)
                return "Get closer to " + s.Name + " first.";
            var besieger = Besieger(siege);
            if (besieger.State != PartyState.PatrollingMap || !string.IsNullOrEmpty(besieger.EncounterId)
                || C.MilitaryPartyReserved(besieger.Id))
                return "The besiegers are busy elsewhere.";
            if (C.PartyCombatants(pp) == 0)
                return "Nobody in your party is fit to fight.";
            var bi = C.ArmyHead(pp);
            if (bi != null && bi.Id != pp.Id)
                return "Your army decides where it goes: " + C.MarchingWithArmyReason();
            return "";
        }

        public CommandResult BreakIntoSettlement(string settlementId)
        {
            var why = BreakInReason(settlementId);
            if (why.Length > 0)
                return CommandResult.Fail(why);
            var s = State.Settlements.Require(settlementId);
            var siege = C.SiegeForSettlement(s.Id);
            // The player's order is cleared before the fight starts, so whatever the outcome the
            // party does not go back to its old order.
            C.ClearOrder(State.PlayerParty);
            var enc = StartPicketFight(siege, State.PlayerParty, BreakIn);
            if (enc != null)
                return CommandResult.Success("You charge the besiegers' lines.");
            // No picket left (lines already open): simply enter.
            EnterFreely(State.PlayerParty, s);
            return CommandResult.Success("You slipped into " + s.Name + ".");
        }

        // ----- encounter construction ------------------------------------------------

        private Encounter NewEncounter(SiegeState siege, Settlement s, string sortie, string initiatorId)
            => new Encounter
            {
                Id = State.Ids.Allocate("enc"),
                CreatedAtMinute = State.Clock.Minute,
                Kind = EncounterKind.FieldBattle,
                Position = s.Position,
                Biome = Nav.TerrainAt(s.Position).Biome,
                InitiatorPartyId = initiatorId,
                SortieSiegeId = siege.Id,
                Sortie = sortie,
            };

        // Move healthy troops out of one roster into another, keeping their share of experience.
        internal static int MoveHealthy(TroopRoster from, TroopRoster to, string unitId, int count)
        {
            // Experience is kept per stack, so the moved share is the drop in the stack's Xp
            // across RemoveHealthy. For example, a stack with 100 xp that keeps 60 after the
            // removal gives 40 to the moved troops; if Find no longer returns the stack, left
            // counts as zero and all 100 move.
            var xp = from.Find(unitId)?.Xp ?? 0;
            var moved = from.RemoveHealthy(unitId, count);
            var left = from.Find(unitId)?.Xp ?? 0;
            // The returned count is what RemoveHealthy actually took, which can be below count;
            // nothing is added when it took none. Moved troops arrive healthy, with no wounded.
            if (moved > 0)
                to.Add(unitId, moved, 0, Math.Max(0, xp - left));
            return moved;
        }

        /// <summary>
        /// Proxies are temporary parties of kind SiegeDefender with their AI frozen. BackInside and
        /// the camp-ally search in StartSally skip parties of that kind, and Drop removes a proxy
        /// once its troops are handed back.
        /// </summary>
        private Party Proxy(Settlement s, string clanId, string name, TroopRoster roster)
            => new Party
            {
                Id = State.Ids.Allocate("siege-defender"),
                Name = name,
                Kind = PartyKind.SiegeDefender,
                ClanId = clanId,
                HomeSettlementId = s.Id,
                Position = s.Position,
                Troops = roster,
                AiFrozen = true,
                CreatedAtMinute = State.Clock.Minute,
            };

        private void Reserve(Encounter enc)
        {
            // CancelRaid is called for each party, and then the party is set Engaged with its
            // EncounterId. A non-empty EncounterId is what the start checks use to keep a party
            // out of a second fight.
            foreach (var id in enc.AllParties)
            {
                var p = State.Parties.Require(id);
                C.CancelRaid(p, "joined a fight at a siege", false);
                p.State = PartyState.Engaged;
                p.EncounterId = enc.Id;
            }
        }

        // Garrison parties answering a siege call join the fight on the side they are called to.
        internal void AddGuards(Encounter enc, Settlement s, BattleSide settlementSide,
            Party settlementLead, Party campLead)
        {
            // Garrisons are visited in ordinal id order over a copied list, so the same state
            // always yields the same joiners; any garrison already in the encounter is skipped.
            foreach (var g in State.Parties
                .Where(p => p.Kind == PartyKind.Garrison)
                .OrderBy(p => p.Id, StringComparer.Ordinal)
                .ToList())
            {
                if (enc.AllParties.Contains(g.Id))
                    continue;
                // SiegeCall gives an empty string for no call, "defend" for the settlement's side,
                // or otherwise a party id; the garrison then joins whichever side lists that id,
                // and an id listed on neither side is ignored.
                var call = C.GarrisonsSystem.SiegeCall(g, s);
                if (call.Length == 0)
                    continue;
                BattleSide side;
                if (call == "defend")
                    side = settlementSide;
                else if (enc.AttackerParties.Contains(call))
                    side = BattleSide.Attacker;
                else if (enc.DefenderParties.Contains(call))
                    side = BattleSide.Defender;
                else
                    continue;
                // friend is the lead of the side joined and enemy the lead of the other side; with
                // settlementSide Attacker, a garrison answering "defend" fights the camp lead.
                var onSettlement = side == settlementSide;
                var friend = onSettlement ? settlementLead : campLead;
                var enemy = onSettlement ? campLead : settlementLead;
                var clan = State.Clans.Get(g.ClanId);
                // A garrison joins only if it is hostile to the other side's lead. On the
                // settlement side it must also share the owner clan's realm, and on the camp side
                // it must be allied to the camp lead.
                if (clan == null || enemy == null || !State.AreHostile(g, enemy))
                    continue;
                if (onSettlement
                    ? State.FactionOf(clan) != State.FactionOf(State.Clans.Get(s.OwnerClanId))
                    : friend == null || !State.AreAllied(g, friend))
                    continue;
                // BringToSiege runs only for garrisons that passed every check, after their id is
                // listed on the side.
                enc.PartiesOn(side).Add(g.Id);
                C.GarrisonsSystem.BringToSiege(g, s);
            }
        }

        private void Involve(Encounter enc, string text, params string[] refs)
        {
            // PlayerInvolved is set for every encounter. When it is true, the player's pending
            // encounter and activity point at this one, any wait is cut off and the start event is
            // raised. Callers resolve the encounter at once only when it stays false.
            enc.PlayerInvolved = enc.AllParties.Contains(State.PlayerPartyId);
            if (!enc.PlayerInvolved)
                return;
            enc.PlayerSide = enc.SideOf(State.PlayerPartyId);
            State.Player.PendingEncounterId = enc.Id;
            State.Player.Activity = PlayerActivity.InEncounter;
            State.Player.WaitUntilMinute = 0;
            C.NoteHeroesMet();
            C.Raise(CampaignEventKind.EncounterStarted, text, true, refs);
        }

        // ----- starting a sally ------------------------------------------------------

        // Start a sally against the besiegers' camp. The garrison rides out as one proxy party,
        // joined by the leader (if any) and the defenders' parties inside the walls.
        internal Encounter StartSally(SiegeState siege, Party leader)
        {
            // A null siege, or a missing settlement or besieger, returns null before any troops
            // move, so that path changes no state.
            var s = State.Settlements.Get(siege?.SettlementId ?? "");
            var besieger = Besieger(siege);
            if (s == null || besieger == null)
                return null;
            var clan = State.Clans.Get(s.OwnerClanId);
            // Only healthy troops leave, so the wounded stay in the garrison. Stacks are taken in
            // ordinal unit order over a copied list, because MoveHealthy changes the garrison
            // while the loop runs.
            var roster = new TroopRoster();
            // The whole garrison rides out on the sally.
            foreach (var stack in s.Garrison.Stacks
                         .OrderBy(x => x.UnitId, StringComparer.Ordinal).ToList())
                MoveHealthy(s.Garrison, roster, stack.UnitId, stack.Healthy);

            // With no healthy garrison troops no proxy is made, and the sally rides out with the
            // leader and the resident parties alone; SortiePartyId then stays empty.
            Party sally = null;
            if (roster.TotalHealthy > 0)
            {
                sally = Proxy(s, s.OwnerClanId, s.Name + " sally", roster);
                State.Parties.Add(sally);
            }

            // The initiator is the leader, or else the proxy; when both are missing, it is filled
            // in from the first attacker after the resident loop.
            var enc = NewEncounter(siege, s, Sally, leader?.Id ?? sally?.Id ?? "");
            if (leader != null)
                enc.AttackerParties.Add(leader.Id);
            if (sally != null)
                enc.AttackerParties.Add(sally.Id);
            // The defenders' parties inside the walls ride out too; the player's only when leading.
            foreach (var resident in C.SiegeResidentDefenders(s).OrderBy(p => p.Id, StringComparer.Ordinal).ToList())
            {
                // A resident joins only when it is free, not reserved, able to fight and hostile
                // to the besieger. The player's party joins only as the leader, so an AI sally
                // never takes the player out.
                if (enc.AllParties.Contains(resident.Id) || C.MilitaryPartyReserved(resident.Id)
                    || !string.IsNullOrEmpty(resident.EncounterId))
                    continue;
                if (C.PartyCombatants(resident) == 0)
                    continue;
                if (!State.AreHostile(resident, besieger))
                    continue;
                if (resident.Id == State.PlayerPartyId && leader?.Id != resident.Id)
                    continue;    // the player's party goes only with their own say-so
                enc.AttackerParties.Add(resident.Id);
            }
            // With nobody to ride out, the proxy's troops go straight back to the garrison and the
            // proxy is dropped; no encounter is recorded and the siege is left as it was.
            if (enc.AttackerParties.Count == 0)
            {
                if (sally != null)
                    ReturnToSettlement(sally, s, null);
                return null;     // nobody fit to tie on a helmet
            }
            if (string.IsNullOrEmpty(enc.InitiatorPartyId))
                enc.InitiatorPartyId = enc.AttackerParties[0];
            enc.DefenderParties.Add(besieger.Id);
            // Parties allied to the besiegers near the walls come to the camp's aid.
            foreach (var p in State.Parties.OrderBy(x => x.Id, StringComparer.Ordinal).ToList())
            {
                // Helpers for the camp must be free, interceptable, past their disengage time,
                // able to fight and within JoinBattleRadius of the settlement. Proxies and
                // garrisons are left to AddGuards.
                if (enc.AllParties.Contains(p.Id) || p.Kind == PartyKind.SiegeDefender
                    || p.Kind == PartyKind.Garrison || !C.IsInterceptable(p) || C.MilitaryPartyReserved(p.Id)
                    || p.DisengagedUntilMinute > State.Clock.Minute || C.PartyCombatants(p) == 0
                    || Vec2.Distance(p.Position, s.Position) > Rules.JoinBattleRadius)
                    continue;
                var clan2 = State.Clans.Get(p.ClanId);
                if (clan2 == null)
                    continue;
                // The player's party joins the camp only if it is allied to the besieger. Any
                // party joins only if it is allied to the besieger and its clan is hostile to the
                // settlement's owner clan.
                if (p.Id == State.PlayerPartyId && !State.AreAllied(p, besieger))
                    continue;
                if (State.AreAllied(p, besieger) && State.AreHostile(clan2, clan))
                    enc.DefenderParties.Add(p.Id);
            }

            // The settlement's side is the attacker here. Its lead for the guard checks is the
            // proxy or, when there is no proxy, the first attacker.
            AddGuards(enc, s, BattleSide.Attacker,
                sally ?? State.Parties.Get(enc.AttackerParties[0]), besieger);

            // Recording the sortie on the siege before resolution blocks further sorties, and it
            // lets Complete or Cancel find the proxy by SortiePartyId.
            siege.Sortie = Sally;
            siege.SortieEncounterId = enc.Id;
            siege.SortiePartyId = sally?.Id ?? "";
            State.Encounters.Add(enc);
            // Reserve runs after the encounter is added and before Involve or AI resolution, so
            // every party is marked engaged before the fight is settled.
            Reserve(enc);
            State.AddLog(LogCategory.Battle, "The defenders of " + s.Name + " sallied out against " + besieger.Name + "'s camp.",
                s.Id, besieger.Id);
            Involve(enc, enc.AttackerParties.Contains(State.PlayerPartyId)
                ? "You lead the sally out of " + s.Name + " against the siege camp."
                : "The garrison of " + s.Name + " sallies out against your camp!", enc.Id, s.Id);
            State.Touch();
            // A sally without the player is resolved at once; one that involves the player waits
            // for the player.
            if (!enc.PlayerInvolved)
                C.ResolveAiEncounter(enc);
            return enc;
        }

        // ----- starting a picket fight -----------------------------------------------

        // The size of a picket against `breaker`: enough to stop it, never more than the camp's
        // healthy troops.
        internal int PicketSize(Party besieger, Party breaker)
            => Math.Min(besieger.Troops.TotalHealthy,
                Math.Max(5, (int)Math.Ceiling(C.PartyCombatants(breaker) * 1.2) + 3));

        // Start a picket fight at the lines between a detachment of the besiegers and `breaker`,
        // breaking out or in. Returns null if no picket can be drawn.
        internal Encounter StartPicketFight(SiegeState siege, Party breaker, string sortie)
        {
            var s = State.Settlements.Get(siege?.SettlementId ?? "");
            var besieger = Besieger(siege);
            if (s == null || besieger == null)
                return null;
            // For example, a breaker with 10 combatants needs ceil(12) + 3 = 15, and one with 1
            // combatant needs max(5, 2 + 3) = 5. A camp with only 3 healthy troops caps either at
            // 3. Zero comes only from a camp without healthy troops.
            var size = PicketSize(besieger, breaker);
            if (size <= 0)
                return null;

            var roster = new TroopRoster();
            // Share the picket out over the camp's stacks in proportion to their healthy troops,
            // then hand the remainder to the stacks that still have spare troops.
            var stacks = besieger.Troops.Stacks.Where(x => x.Healthy > 0)
                .OrderBy(x => x.UnitId, StringComparer.Ordinal).ToList();
            // Each stack's share is floored, so the shares can add up to less than size; take
            // holds the shortfall. For example, stacks of 30 and 10 with size 15 get floor(11.25)
            // = 11 and floor(3.75) = 3, which leaves take = 1.
            var total = stacks.Sum(x => x.Healthy);
            var takes = stacks.Select(x => (unit: x.UnitId,
                    req: (int)Math.Floor((double)x.Healthy * size / total), have: x.Healthy)).ToList();
            int take = size - takes.Sum(x => x.req);
            // The shortfall goes out one troop at a time to stacks that still have spare healthy
            // troops, in unit order and wrapping round. The guard counter stops after two passes
            // over the list. In the example the stack of 30 gets the extra troop, for 12 and 3.
            for (int guard = 0; take > 0 && guard < takes.Count * 2; guard++)
            {
                int i = guard % takes.Count;
                if (takes[i].req < takes[i].have)
                {
                    takes[i] = (takes[i].unit, takes[i].req + 1, takes[i].have);
                    take--;
                }
            }
            // Stacks whose share stays at zero are not touched.
            foreach (var (unit, req, _) in takes.Where(x => x.req > 0))
                MoveHealthy(besieger.Troops, roster, unit, req);
            // If nothing moved, no proxy or encounter is made, and null tells the caller to let
            // the party pass without a fight.
            if (roster.TotalHealthy == 0)
                return null;

            var proxy = Proxy(s, besieger.ClanId, besieger.Name + " pickets", roster);
            State.Parties.Add(proxy);

            var enc = NewEncounter(siege, s, sortie, breaker.Id);
            enc.AttackerParties.Add(breaker.Id);
            enc.DefenderParties.Add(proxy.Id);
            // Only a break-in calls on garrisons. The settlement's side is the breaker's attacking
            // side, so garrisons answering "defend" fight the pickets.
            if (sortie == BreakIn)
                AddGuards(enc, s, BattleSide.Attacker, breaker, besieger);

            // For pickets, SortiePartyId names the picket proxy, which Complete and Cancel send
            // back to the camp.
            siege.Sortie = sortie;
            siege.SortieEncounterId = enc.Id;
            siege.SortiePartyId = proxy.Id;
            State.Encounters.Add(enc);
            Reserve(enc);
            Involve(enc, sortie == BreakOut
                ? "You make for the lines round " + s.Name + ": " + proxy.Name + " stand in the way."
                : "You charge the lines round " + s.Name + ": " + proxy.Name + " stand in the way.",
                enc.Id, s.Id);
            State.Touch();
            if (!enc.PlayerInvolved)
                C.ResolveAiEncounter(enc);
            return enc;
        }

        // ----- completing ---------------------------------------------------------

        // Hand a sally proxy's troops, prisoners and spoils back into the settlement.
        internal void ReturnToSettlement(Party proxy, Settlement s, BattleReport report)
        {
            // Wounded and experience come back with the troops, and the proxy's captured troops
            // join the settlement's prisoners.
            foreach (var stack in proxy.Troops.Stacks)
                s.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            foreach (var stack in proxy.Prisoners.Stacks)
                s.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            // Captured heroes are now held by the settlement rather than by a party, and the
            // player's own captor fields follow when the captive is the player. Heroes that cannot
            // be found are skipped, and a hero already listed is not added twice.
            foreach (var id in proxy.Prisoners.Heroes)
            {
                var hero = State.Heroes.Get(id);
                if (hero == null)
                    continue;
                if (!s.Prisoners.Heroes.Contains(id))
                    s.Prisoners.Heroes.Add(id);
                hero.CaptorPartyId = "";
                hero.CaptorSettlementId = s.Id;
                if (hero.IsPlayer)
                {
                    State.Player.CaptorPartyId = "";
                    State.Player.CaptorSettlementId = s.Id;
                }
            }
            foreach (var g in proxy.Cargo)
            {
                // Each good is added to the market stock and held between 0 and 500; for example,
                // 480 in stock plus 40 carried gives 500.
                s.Market.Stock.TryGetValue(g.Key, out var had);
                s.Market.Stock[g.Key] = (int)Math.Min(500, Math.Max(0, had + g.Value));
            }
            // Food goes back as grain through AddSettlementFood.
            if (proxy.Food > 0)
                C.AddSettlementFood(s, "good.grain", proxy.Food);
            // Plunder goes to the owning clan.
            var lord = State.Clans.Get(s.OwnerClanId);
            if (lord != null && proxy.Gold > 0)
                State.Transact(lord, proxy.Gold, LedgerAccount.Loot, "Siege defenders' spoils", false);
            // Drop must come last: it empties the proxy's rosters and removes the proxy, so
            // everything worth keeping has to be copied out first.
            Drop(proxy, report);
        }

        // Hand a picket proxy's troops, prisoners and spoils back to the besiegers' camp.
        internal void ReturnToCamp(Party proxy, Party besieger, BattleReport report)
        {
            // A destroyed or disbanded camp cannot take anything back. Its hero captives are
            // released, its troops are reported as scattered, and the proxy is dropped.
            if (besieger == null || besieger.State == PartyState.Destroyed
                || besieger.State == PartyState.Disbanded)
            {
                // The camp is gone: captives go free and the picket scatters.
                foreach (var id in proxy.Prisoners.Heroes.ToList())
                    OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(id), "the besiegers' camp was gone");
                if (proxy.Troops.TotalTroops > 0 && report != null)
                    report.Lines.Add(proxy.Troops.TotalTroops + " of " + proxy.Name
                        + " scattered: their camp was gone.");
                Drop(proxy, report);
                return;
            }
            foreach (var stack in proxy.Troops.Stacks)
                besieger.Troops.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            foreach (var stack in proxy.Prisoners.Stacks)
                besieger.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            foreach (var id in proxy.Prisoners.Heroes)
            {
                var hero = State.Heroes.Get(id);
                if (hero == null)
                    continue;
                if (!besieger.Prisoners.Heroes.Contains(id))
                    besieger.Prisoners.Heroes.Add(id);
                // Captured heroes are now held by the besieging party, so their captor settlement
                // is cleared.
                hero.CaptorPartyId = besieger.Id;
                hero.CaptorSettlementId = "";
                if (hero.IsPlayer)
                {
                    State.Player.CaptorPartyId = besieger.Id;
                    State.Player.CaptorSettlementId = "";
                }
            }
            foreach (var g in proxy.Cargo)
                besieger.Cargo[g.Key] = (besieger.Cargo.TryGetValue(g.Key, out var had) ? had : 0) + g.Value;
            besieger.Food += proxy.Food;
            var clan = State.Clans.Get(besieger.ClanId);
            // Gold goes to the clan's ledger as loot when the clan exists and is not a bandit
            // clan; otherwise it goes to the besieging party.
            if (proxy.Gold > 0)
            {
                if (clan != null && !clan.IsBandit)
                    State.Transact(clan, proxy.Gold, LedgerAccount.Loot, "Pickets' spoils", false);
                else
                    besieger.Gold += proxy.Gold;
            }
            Drop(proxy, report);
        }

        /// <summary>
        /// Any equipment left on the proxy is counted in the report and discarded. The rosters and
        /// hero list are cleared, and the proxy is removed from the party list and from the
        /// player's sightings.
        /// </summary>
        private void Drop(Party proxy, BattleReport report)
        {
            if (proxy.Equipment != null && proxy.Equipment.Count > 0)
            {
                var lost = proxy.Equipment.Values.Sum();
                proxy.Equipment.Clear();
                if (lost > 0 && report != null)
                    report.Lines.Add(lost + " loose equipment items were abandoned after the fight.");
            }
            proxy.Troops.Stacks.Clear();
            proxy.Prisoners.Stacks.Clear();
            proxy.Prisoners.Heroes.Clear();
            State.PlayerSightings.Remove(proxy.Id);
            State.Parties.Remove(proxy.Id);
        }

        /// <summary>
        /// Only parties out on the map are moved, never proxies or garrisons. The player's party
        /// moves only when the player is not captive and the player hero is active.
        /// </summary>
        private void BackInside(Party p, Settlement s)
        {
            if (p == null || p.State != PartyState.PatrollingMap || p.Kind == PartyKind.SiegeDefender
                || p.Kind == PartyKind.Garrison)
                return;
            if (p.Id != State.PlayerPartyId
                || (State.Player.Activity != PlayerActivity.Captive
                    && State.PlayerHero?.State == HeroState.Active))
            {
                // Back inside the walls once the fight is over.
                p.State = PartyState.InSettlement;
                p.CurrentSettlementId = s.Id;
                p.Position = s.Position;
                C.ClearOrder(p);
                if (p.Id == State.PlayerPartyId)
                {
                    State.Player.MenuSettlementId = s.Id;
                    // The player's activity changes to InSettlement only from Roaming or
                    // InEncounter; any other activity is left as it is.
                    if (State.Player.Activity == PlayerActivity.Roaming
                        || State.Player.Activity == PlayerActivity.InEncounter)
                        State.Player.Activity = PlayerActivity.InSettlement;
                }
            }
        }

        // Slip out of a settlement past the besiegers with no fight.
        private void LeaveFreely(Party p, Settlement s)
        {
            // After leaving, the party stands at the settlement and is disengaged for four hours;
            // StartSally's search for camp allies skips a party in that state.
            C.LeaveSettlementInternal(p);
            p.Position = s.Position;
            p.DisengagedUntilMinute = State.Clock.Minute + SortieDisengageHours * 60;
            C.UpdatePlayerTimeStates();
            State.Touch();
        }

        // Slip into a settlement past the besiegers the same way.
        private void EnterFreely(Party p, Settlement s)
        {
            // Entering also clears the player's KeepAccessSettlementId and refreshes contract
            // offers, time states and companion visits. An AI party is simply placed inside.
            p.State = PartyState.InSettlement;
            p.CurrentSettlementId = s.Id;
            p.Position = s.Position;
            C.ClearOrder(p);
            if (p.Id == State.PlayerPartyId)
            {
                State.Player.MenuSettlementId = s.Id;
                State.Player.KeepAccessSettlementId = "";
                State.Player.Activity = PlayerActivity.InSettlement;
                C.RefreshContractOffers();
                C.UpdatePlayerTimeStates();
                C.CheckCompanionVisits();
            }
            State.Touch();
        }

        // ----- adjudication --------------------------------------------------------

        internal void Complete(Encounter enc, BattleResult result, BattleReport report)
        {
            // Only the encounter recorded as the siege's current sortie is settled; any other
            // encounter returns with nothing changed.
            var siege = SiegeOf(enc);
            if (siege == null || siege.SortieEncounterId != enc.Id)
                return;
            var s = State.Settlements.Get(siege.SettlementId);
            var besieger = Besieger(siege);
            var proxy = State.Parties.Get(siege.SortiePartyId);
            // For every sortie kind, a win by the attacker short of mutual destruction counts as
            // success, because the sally, the break-out and the break-in all fight on the attacker
            // side.
            var sallied = result.Winner == WinnerSide.Attacker
                && result.EndKind != BattleEndKind.MutualDestruction;

            // The sortie kind is read before the siege fields are cleared. Clearing comes before
            // any hand-back, so the siege no longer points at the proxy that Drop removes.
            var sortie = siege.Sortie;
            siege.Sortie = siege.SortieEncounterId = siege.SortiePartyId = "";

            if (sortie == Sally)
            {
                // The proxy's troops go home before the attackers are moved back inside, whether
                // the sally won or lost.
                if (proxy != null && s != null)
                    ReturnToSettlement(proxy, s, report);
                foreach (var id in enc.AttackerParties)
                    BackInside(State.Parties.Get(id), s);
                // A won sally ends the siege outright through EndSiege.
                if (sallied)
                {
                    if (report != null)
                        report.Lines.Add("The sally broke the siege of " + s?.Name + ".");
                    C.EndSiege(siege, "The defenders sallied out and broke the siege.");
                }
                else
                {
                    // A beaten sally still damages the working siege engines, in proportion to
                    // the share of the camp's fighters it brought down.
                    var manifest = enc.Manifest;
                    // defenders counts the camp side's combatants in the manifest, downed counts
                    // those with a Downed outcome, and the share is capped at 0.6. For example, 3
                    // of 10 downed gives 0.3, so an engine with 200 max health at 100 drops to 40.
                    // With 8 of 10 downed the share is 0.6, and the same engine drops to zero and
                    // counts as wrecked.
                    int defenders = manifest?.OnSide(BattleSide.Defender).Count() ?? 0;
                    int downed = manifest == null ? 0
                        : manifest.OnSide(BattleSide.Defender).Count(c =>
                            result.Outcomes.Any(o => o.Id == c.Id && o.Outcome == CombatOutcome.Downed));
                    double defenderShare = defenders == 0 ? 0 : Math.Min(0.6, (double)downed / defenders);

                    int destroyed = 0;
                    // Only operational attacker engines are hit; a siege without Works changes
                    // nothing.
                    var engines = siege.Works?.Attackers.Where(w => w.IsOperational)
                        ?? Enumerable.Empty<SiegeEngineState>();
                    foreach (var x in engines)
                    {
                        x.Health = Math.Max(0, x.Health - x.MaxHealth * defenderShare);
                        if (x.Health <= 0)
                            destroyed++;
                    }
                    if (destroyed > 0 && report != null)
                        report.Lines.Add(destroyed + " siege engine" + (destroyed == 1 ? " was" : "s were")
                            + " wrecked in the sally.");
                    if (report != null)
                        report.Lines.Add("The sally was beaten back behind the walls of " + s?.Name + ".");
                }
            }
            else
            {
                // breakout / breakin: the picket proxy goes back to the besiegers' camp.
                if (proxy != null)
                    ReturnToCamp(proxy, besieger, report);
                // The breaker is the initiator, which StartPicketFight set to the breaking party.
                var breaker = State.Parties.Get(enc.InitiatorPartyId);
                if (sortie == BreakOut)
                {
                    // A winning breaker must still be out on the map. It is then left outside at
                    // the settlement's position and disengaged for four hours; any other result
                    // sends it back inside through BackInside.
                    if (sallied && breaker != null && breaker.State == PartyState.PatrollingMap && s != null)
                    {
                        breaker.CurrentSettlementId = "";
                        breaker.Position = s.Position;
                        breaker.DisengagedUntilMinute = State.Clock.Minute + SortieDisengageHours * 60;
                        if (breaker.Id == State.PlayerPartyId)
                            State.Player.MenuSettlementId = "";
                        if (report != null)
                            report.Lines.Add("You broke out of " + s.Name + ".");
                    }
                    else
                    {
                        // Beaten: back inside.
                        BackInside(breaker, s);
                        if (report != null)
                            report.Lines.Add("You were driven back into " + s?.Name + ".");
                    }
                }
                else if (sallied && breaker != null && breaker.State == PartyState.PatrollingMap
                    && s != null && !State.AreHostile(State.Clans.Get(breaker.ClanId),
                        State.Clans.Get(s.OwnerClanId)))
                {
                    EnterFreely(breaker, s);
                    foreach (var id in enc.AttackerParties.Where(x => x != breaker.Id))
                    {
                        var g = State.Parties.Get(id);
                        if (g != null)
                            g.Position = s.Position;
                    }
                    if (report != null)
                        report.Lines.Add("You fought your way into " + s.Name + ".");
                }
                else
                {
                    // This branch only writes to the report; no party is moved.
                    if (report != null)
                        report.Lines.Add("The besiegers held you off from " + s?.Name + ".");
                }
            }
            State.Touch();
        }

        // An encounter cancelled out from under a siege sortie: put everyone back where they were.
        internal void Cancel(Encounter enc)
        {
            // Uses the same guard as Complete: only the siege's current sortie encounter is
            // undone.
            var siege = SiegeOf(enc);
            if (siege == null || siege.SortieEncounterId != enc.Id)
                return;
            var s = State.Settlements.Get(siege.SettlementId);
            var proxy = State.Parties.Get(siege.SortiePartyId);
            var sortie = siege.Sortie;
            siege.Sortie = siege.SortieEncounterId = siege.SortiePartyId = "";
            // The proxy goes back to the settlement for a sally and back to the camp for pickets.
            if (proxy != null)
            {
                if (sortie == Sally && s != null)
                    ReturnToSettlement(proxy, s, null);
                else
                    ReturnToCamp(proxy, Besieger(siege), null);
            }
            // Sally and break-out attackers came from inside, so they are put back inside;
            // break-in attackers were outside and stay where they are.
            if (sortie == Sally || sortie == BreakOut)
                foreach (var id in enc.AttackerParties)
                    BackInside(State.Parties.Get(id), s);
            State.Touch();
        }

        // ----- daily: the defenders decide -----------------------------------------

        // Called from the day step: in each running siege the defenders may sally on their own
        // when they are strong enough against the besiegers.
        internal void DailyAiSallies()
        {
            // Only sieges in Ready or Preparing are considered. The list is copied because
            // StartSally changes the siege's state during the loop.
            foreach (var siege in (State.Sieges ?? new List<SiegeState>())
                         .Where(x => x.Stage == SiegeStage.Ready || x.Stage == SiegeStage.Preparing)
                         .ToList())
            {
                var s = State.Settlements.Get(siege.SettlementId);
                // OpenSiege must return this very siege, which rules out a running sortie and a
                // siege that is not the settlement's current one.
                if (s == null || OpenSiege(s) != siege)
                    continue;
                // While the player is in the settlement, the AI never sallies from it.
                if (State.PlayerParty?.State == PartyState.InSettlement
                    && State.PlayerParty.CurrentSettlementId == s.Id)
                    continue;    // the player is there: they decide, and they are asked

                var besieger = Besieger(siege);
                // No sally is made when the besieger is missing, busy or reserved, or when the
                // garrison has fewer than 10 healthy troops.
                if (besieger == null || besieger.State != PartyState.PatrollingMap
                    || !string.IsNullOrEmpty(besieger.EncounterId) || C.MilitaryPartyReserved(besieger.Id)
                    || s.Garrison.TotalHealthy < 10)
                    continue;
                // The garrison's strength plus that of the defenders' parties inside the walls.
                double garrison = s.Garrison.Stacks.Sum(x => x.Healthy * C.UnitPower(x.UnitId))
                    + C.SiegeResidentDefenders(s)
                        .Where(p => p.Id != State.PlayerPartyId && State.AreHostile(p, besieger))
                        .Sum(p => C.PartyStrength(p));
                // The garrison side's power is its healthy troops times UnitPower, plus the
                // PartyStrength of resident parties hostile to the besieger, leaving out the
                // player's party. A besieger strength of zero or less skips the siege.
                double besiegers = C.SiegesSystem.SiegeBesiegerStrength(siege);
                if (besiegers <= 0)
                    continue;
                if (garrison < besiegers * AiSallyStrengthRatio)
                    continue;    // won't sally unless clearly stronger than the besiegers
                // The chance is drawn from State.Random's "siege.sally" stream.
                if (!State.Random.Get("siege.sally").Chance(AiSallyChance))
                    continue;
                // StartSally is called with no leader, so the garrison proxy and the hostile
                // resident parties ride out, and the fight is resolved at once unless the player
                // is in it.
                StartSally(siege, null);
            }
        }

        // The keep guard for the last stand: the best of the garrison, scaled to the number of
        // defenders, taken out of the garrison.
        internal TroopRoster KeepGuard(Settlement s)
        {
            // Returns an empty roster unless the garrison can spare the guard and still keep
            // three. For example, 100 defenders give round(15) = 15, which needs 18 healthy in the
            // garrison; 20 defenders give 3, raised to 5; 300 give 45, capped at 24.
            var roster = new TroopRoster();
            int garrison = s.Garrison.TotalHealthy;
            var total = C.SiegeDefenders(s);
            int target = Math.Min(KeepGuardMaximum,
                Math.Max(KeepGuardMinimum, (int)Math.Round(total * KeepGuardShare)));
            if (garrison < target + 3)
                return roster;
            // Stacks are taken highest tier first, with unknown units counted as tier 1 and ties
            // broken by unit id. Each stack gives up to what is still needed, and target falls by
            // what MoveHealthy actually moved.
            foreach (var stack in s.Garrison.Stacks.Where(x => x.Healthy > 0)
                         .OrderByDescending(x => C.UnitDef(x.UnitId)?.Tier ?? 1)
                         .ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList())
            {
                if (target <= 0)
                    break;
                target -= MoveHealthy(s.Garrison, roster, stack.UnitId, Math.Min(target, stack.Healthy));
            }
            return roster;
        }

        // Start the pending last-stand battles at the keep: the besieger and those of its
        // attackers still at hand against the keep guard.
        internal void StartPendingKeepBattles()
        {
            // KeepPending is cleared first, so each pending keep is handled once, whichever way it
            // goes.
            foreach (var siege in (State.Sieges ?? new List<SiegeState>())
                         .Where(x => x.KeepPending).ToList())
            {
                siege.KeepPending = false;
                var s = State.Settlements.Get(siege.SettlementId);
                var besieger = Besieger(siege);
                var owner = State.Clans.Get(siege.OwnerClanId);
                var lord = besieger == null ? null : State.Heroes.Get(besieger.LeaderHeroId);
                // Without a besieger still fit to press the attack, or without a keep guard, the
                // keep holds and the siege ends.
                if (s == null || owner == null || besieger == null || besieger.State != PartyState.PatrollingMap
                    || C.PartyCombatants(besieger) <= 0 || lord == null
                    || lord.State != HeroState.Active || lord.PartyId != besieger.Id
                    || s.OwnerClanId != siege.OwnerClanId || !State.AreHostile(State.Clans.Get(besieger.ClanId), owner)
                    || siege.KeepTroops.TotalHealthy <= 0)
                {
                    // The keep battle needs a besieger on the map with combatants, its leader hero
                    // active and leading it, the owner unchanged and hostile, and some keep
                    // troops. Otherwise the siege defenders are restored through
                    // RestoreSiegeDefenders before EndSiege is called.
                    C.SiegeBattlesSystem.RestoreSiegeDefenders(siege, false, null);
                    C.EndSiege(siege, "The defenders held the keep.");
                    continue;
                }

                // The keep troops' own roster becomes the proxy's roster, and the siege gets a
                // fresh one so the same troops are not held in two places.
                var proxy = Proxy(s, s.OwnerClanId, s.Name + " keep guard", siege.KeepTroops);
                // The keep guard now lives in the proxy's roster.
                siege.KeepTroops = new TroopRoster();
                State.Parties.Add(proxy);
                // Unlike the sorties, this is a Siege-kind encounter with SiegeStage "keep",
                // linked to the siege through SiegeId.
                var enc = new Encounter
                {
                    Id = State.Ids.Allocate("enc"),
                    CreatedAtMinute = State.Clock.Minute,
                    Kind = EncounterKind.Siege,
                    Position = s.Position,
                    SiegeId = siege.Id,
                    SiegeStage = "keep",
                    InitiatorPartyId = besieger.Id,
                    Biome = Nav.TerrainAt(s.Position).Biome,
                };
                enc.AttackerParties.Add(besieger.Id);
                // The earlier attackers who are still free, fit and close by join in.
                foreach (var pid in siege.KeepAttackerIds)
                {
                    var p = State.Parties.Get(pid);
                    if (p == null || enc.AttackerParties.Contains(pid) || p.State != PartyState.PatrollingMap
                        || !string.IsNullOrEmpty(p.EncounterId) || C.MilitaryPartyReserved(p.Id)
                        || C.PartyCombatants(p) == 0
                        || Vec2.Distance(p.Position, s.Position) > Rules.JoinBattleRadius)
                        continue;
                    var clan = State.Clans.Get(p.ClanId);
                    if (clan != null && State.AreHostile(clan, owner))
                        enc.AttackerParties.Add(pid);
                }
                enc.DefenderParties.Add(proxy.Id);

                siege.KeepAttackerIds.Clear();
                // The siege now records the keep proxy and the encounter and sets KeepStage, so
                // the keep guard and the battle can be found from the siege.
                siege.KeepPartyId = proxy.Id;
                siege.KeepStage = true;
                siege.EncounterId = enc.Id;
                State.Encounters.Add(enc);
                Reserve(enc);
                State.AddLog(LogCategory.Battle, "The walls of " + s.Name + " fell; " + proxy.Troops.TotalHealthy
                    + " of its defenders hold out in the keep.", s.Id, besieger.Id);
                Involve(enc, "The walls of " + s.Name + " are yours, but " + proxy.Troops.TotalHealthy
                    + " defenders hold the keep. Take it, and the place is yours.", enc.Id, s.Id);
                State.Touch();
                // As with the sorties, a keep fight without the player is resolved at once.
                if (!enc.PlayerInvolved)
                    C.ResolveAiEncounter(enc);
            }
        }
    }
}
