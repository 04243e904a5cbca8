/*
 * Laying a siege and what happens in its camp: the march, six hours of making camp, engines built
 * over days in slot order at the engineers' pace, volleys every half hour between the two sides'
 * artillery and against the walls, the end of a siege and the capture of the place. Raids on
 * villages are here too: the march, the hours of looting, and calling a raid off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// The entry points are Step for marching sieges, Hourly for camps and then raids, and
    /// DailyVillageRecovery for wrecked villages. A siege moves from Marching to Preparing, then
    /// Ready, then Ended. An ended siege is also removed from State.Sieges. This code never sets
    /// the Assault stage; it only reads it when sweeping cancelled fights. Each Reason method
    /// returns an empty string when an order may go ahead and a message otherwise, and each command
    /// calls its Reason method again before acting.
    /// </summary>
    internal sealed class SiegesSystem
    {
        /// <summary>The defenders give up only to a camp this many times their strength, or when they are out of food.</summary>
        public const double SurrenderStrengthRatio = 2.5;
        /// <summary>A raid takes four hours, and up to ten more against a village's defenders.</summary>
        public const long RaidBaseMinutes = 240, RaidResistanceMinutes = 600;

        /// <summary>
        /// The host Campaign supplies the rules, the state and the shared helpers for strength,
        /// orders and events that every method here goes through.
        /// </summary>
        private Campaign C { get; }
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;
        internal SiegesSystem(Campaign host) => C = host;

        /// <summary>
        /// Both lookups skip Ended sieges and return null when nothing matches; SiegeOrderReason
        /// relies on them to refuse a second siege of a place or a second siege by a party.
        /// </summary>
        internal SiegeState SiegeFor(string settlementId) { return State.Sieges.FirstOrDefault(s => s.SettlementId == settlementId && s.Stage != SiegeStage.Ended); }
        internal SiegeState SiegeBy(string partyId) { return State.Sieges.FirstOrDefault(s => s.BesiegerPartyId == partyId && s.Stage != SiegeStage.Ended); }
        /// <summary>
        /// A null siege becomes a lookup of the empty id instead of a null dereference.
        /// </summary>
        Party Besieger(SiegeState siege) { return State.Parties.Get(siege?.BesiegerPartyId ?? ""); }

        // ----- laying a siege ---------------------------------------------------------

        internal string SiegeOrderReason(Party p, Settlement s)
        {
            // Checks run in a fixed order and the first failure wins: party, kind of place, war
            // with the holders, an existing siege of the place, a siege by this party, a pending
            // encounter, then fit fighters.
            if (p == null || !p.IsAlive) return "There's no warband to lead.";
            if (s == null || (s.Type != SettlementType.Town && s.Type != SettlementType.Castle)) return "Only towns and castles can be besieged.";
            var owner = State.Clans.Get(s.OwnerClanId);
            if (owner == null || !State.AreHostile(State.Clans.Get(p.ClanId), owner)) return "You aren't at war with the holders of " + s.Name + ".";
            var siege = SiegeFor(s.Id);
            if (siege != null) return siege.BesiegerPartyId == p.Id ? "You're already besieging " + s.Name + "." : s.Name + " is already under siege.";
            if (SiegeBy(p.Id) != null) return "Lift your current siege first.";
            if (!string.IsNullOrEmpty(p.EncounterId) || C.MilitaryPartyReserved(p.Id)) return "Deal with the encounter first.";
            if (C.PartyCombatants(p) == 0) return "Nobody in your party is fit to fight.";
            return "";
        }

        /// <summary>
        /// The player's own gate: cargo commands, captivity, a pending encounter and army
        /// membership come first. A party that leads its army, or has no army, falls through to the
        /// general siege checks.
        /// </summary>
        internal string SiegeReason(string settlementId)
        {
            string blocked = C.CargoCommandReason();
            if (blocked.Length > 0) return blocked;
            if (State.Player.Activity == PlayerActivity.Captive) return "You're a prisoner.";
            if (C.PendingPlayerEncounter != null) return "Deal with the encounter first.";
            var head = C.ArmyHead(State.PlayerParty);
            if (head != null && head.Id != State.PlayerPartyId) return "Your army decides where it goes: " + C.MarchingWithArmyReason();
            return SiegeOrderReason(State.PlayerParty, State.Settlements.Get(settlementId ?? ""));
        }

        /// <summary>The party marches on the place and makes camp on arrival; next to it, at once.</summary>
        internal CommandResult OrderSiege(Party p, Settlement s)
        {
            // OrderSiege validates for itself, so a caller need not call SiegeOrderReason first.
            string why = SiegeOrderReason(p, s);
            if (why.Length > 0) return CommandResult.Fail(why);
            if (p.State == PartyState.InSettlement) C.LeaveSettlementInternal(p);
            // The siege records the holder clan at its start, and Step and LiftIfBroken end it if
            // the place changes hands. It is added to State.Sieges before MakeCamp can run.
            var siege = new SiegeState { Id = State.Ids.Allocate("siege"), SettlementId = s.Id, BesiegerPartyId = p.Id, OwnerClanId = s.OwnerClanId, Stage = SiegeStage.Marching, StartedMinute = State.Clock.Minute };
            State.Sieges.Add(siege);
            // A party already within contact range skips the march and camps at once; the result
            // message reads the stage afterwards to tell which happened.
            if (Vec2.Distance(p.Position, s.Position) <= Rules.ContactRadius) MakeCamp(siege, p, s);
            else C.SetMoveOrder(p, OrderKind.GoToSettlement, s.Position, s.Id, "siege");
            State.Touch();
            return CommandResult.Success(siege.Stage == SiegeStage.Marching ? "You march on " + s.Name + "." : "You make camp before " + s.Name + ".");
        }

        /// <summary>The camp goes up: the walls at full strength and a defending catapult for each wall level.</summary>
        void MakeCamp(SiegeState siege, Party p, Settlement s)
        {
            // The march order is cleared on arrival. From then on the camp depends on the party
            // staying within contact range, which LiftIfBroken checks every hour.
            C.ClearOrder(p);
            siege.Stage = SiegeStage.Preparing;
            siege.PreparationMinutes = 0;
            // Both walls start at the same maximum, so the first shot at the walls goes to the
            // left one, because Volley sends ties left.
            double wall = C.SiegeWallMaxHealth(siege);
            siege.Works = new SiegeWorksState { LeftWallHealth = wall, RightWallHealth = wall };
            double hp = SiegeWorksRules.MaxHealth(SiegeEngineKind.Catapult);
            // Defending catapults are created already built, with BuildProgress at their full
            // build minutes. Their count is the wall level capped by the slot count: wall level 2
            // with 3 slots gives catapults in slots 0 and 1, and wall level 0 gives none.
            for (int i = 0; i < Math.Min(SiegeWorksRules.DefenderSlots, C.WallLevel(s)); i++)
                siege.Works.Defenders.Add(new SiegeEngineState { Slot = i, Kind = SiegeEngineKind.Catapult, BuildProgress = SiegeWorksRules.BuildMinutes(SiegeEngineKind.Catapult), Health = hp, MaxHealth = hp });
            if (p.Id == State.PlayerPartyId) State.Player.Activity = PlayerActivity.Besieging;
            State.AddLog(LogCategory.War, p.Name + " laid siege to " + s.Name + ".", p.Id, s.Id);
            // The world event is raised only when the player is the besieger or holds the place;
            // otherwise there is just the log line.
            if (p.Id == State.PlayerPartyId || s.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.WorldEvent, p.Name + " laid siege to " + s.Name + ".", false, s.Id);
        }

        // ----- the clock --------------------------------------------------------------

        /// <summary>
        /// A siege fight whose encounter was called off without a result (an AI fight that could
        /// not commit) hands its reserved troops back.
        /// </summary>
        void SweepCancelledFights()
        {
            // ToList walks a fixed copy of State.Sieges whatever the cancel calls do. An assault
            // is swept only while its siege is in the Assault stage, and a sortie is swept at any
            // stage.
            foreach (var siege in State.Sieges.ToList())
            {
                var assault = State.Encounters.FirstOrDefault(e => e.Id == siege.EncounterId);
                if (siege.Stage == SiegeStage.Assault && assault?.Phase == EncounterPhase.Cancelled) C.SiegeBattlesSystem.CancelSiegeBattle(assault);
                var sortie = State.Encounters.FirstOrDefault(e => e.Id == siege.SortieEncounterId);
                if (sortie?.Phase == EncounterPhase.Cancelled) C.SiegeSortiesSystem.Cancel(sortie);
            }
        }

        /// <summary>Marching besiegers make camp once they reach the place; a march given up ends the siege.</summary>
        internal void Step()
        {
            // Cancelled fights are swept before marches are judged, so troops held by a called-off
            // fight are handed back first.
            SweepCancelledFights();
            foreach (var siege in State.Sieges.Where(x => x.Stage == SiegeStage.Marching).ToList())
            {
                var p = Besieger(siege);
                var s = State.Settlements.Get(siege.SettlementId);
                // A dead or missing besieger, a missing place or a change of holder ends the
                // march. s?.Name is used because the place itself may be gone.
                if (p == null || !p.IsAlive || s == null || s.OwnerClanId != siege.OwnerClanId) { EndSiege(siege, "The march on " + s?.Name + " came to nothing."); continue; }
                // A besieger in an encounter is left alone, and its march is judged again on a
                // later step.
                if (!string.IsNullOrEmpty(p.EncounterId)) continue;
                // Arrival is checked first. Only a party still out of range whose order no longer
                // points at this place has its march ended.
                if (Vec2.Distance(p.Position, s.Position) <= Rules.ContactRadius) MakeCamp(siege, p, s);
                else if (p.Order.Kind != OrderKind.GoToSettlement || p.Order.TargetId != s.Id) EndSiege(siege, "The march on " + s.Name + " was called off.");
            }
        }

        /// <summary>Camps that lost their besieger, their war or their place are struck; the rest make camp, build and bombard.</summary>
        internal void Hourly()
        {
            // Camps() leaves out camps whose besieger is in an encounter, so such a camp neither
            // prepares, builds, bombards nor is lifted that hour.
            foreach (var siege in Camps())
            {
                var p = Besieger(siege);
                var s = State.Settlements.Get(siege.SettlementId);
                // LiftIfBroken runs first, so the code below may use p and s freely: a camp that
                // survives it has a present, active besieger and an existing place.
                if (LiftIfBroken(siege)) continue;
                if (siege.Stage == SiegeStage.Preparing)
                {
                    // Preparation counts whole hours. If PreparationMinutes is 360, the sixth tick
                    // reaches it and the camp turns Ready. Works neither build nor fire during
                    // preparation.
                    siege.PreparationMinutes += 60;
                    if (siege.PreparationMinutes < SiegeWorksRules.PreparationMinutes) continue;
                    siege.Stage = SiegeStage.Ready;
                    if (p.Id == State.PlayerPartyId) C.Raise(CampaignEventKind.Info, "The camp before " + s.Name + " is ready. Build engines, or storm the walls.", false, s.Id);
                    continue;
                }
                // Only Ready camps get here, and each tick they build and fire for a full hour.
                AdvanceWorks(siege, 60);
                // The player's camp never assaults on its own; every other camp may demand
                // surrender or storm.
                if (p.Id != State.PlayerPartyId) AiAssault(siege, s);
            }
            HourlyRaids();
        }

        /// <summary>
        /// An AI camp demands surrender when the defenders would yield, and storms the walls once it
        /// is a fifth stronger than they are (half stronger while the walls stand unbreached).
        /// </summary>
        void AiAssault(SiegeState siege, Settlement s)
        {
            // A surrender that is allowed and succeeds ends the turn. If it is refused or fails,
            // the camp still weighs an assault.
            if (SurrenderCampReason(siege).Length == 0 && C.SiegeBattlesSystem.SurrenderSiegeDefenders(siege).Ok) return;
            var works = siege.Works;
            // Missing works count as breached, so such a camp needs only the lower ratio.
            bool breached = works == null || works.LeftWallHealth <= 0 || works.RightWallHealth <= 0;
            // Against defenders of strength 200, a breached wall needs a camp strength of 240 and
            // whole walls need 300. Passing true also demands fit fighters in the camp.
            if (SiegeCampReason(siege, true).Length == 0 && SiegeBesiegerStrength(siege) >= SiegeDefenderStrength(s) * (breached ? 1.2 : 1.5))
                C.SiegeBattlesSystem.BeginSiegeAssault(siege);
        }

        /// <summary>Engines are built one after another in slot order; both batteries fire every half hour.</summary>
        internal void AdvanceWorks(SiegeState siege, double minutes)
        {
            // MakeCamp is what creates the works; a camp without them does nothing here.
            var works = siege.Works;
            if (works == null) return;
            // Minutes become build work at the camp's rate, shared out in slot order. At a rate of
            // 1.5 an hour gives 90; if the first engine needs 50 more, it takes 50 and the next
            // engine gets 40.
            double budget = minutes * C.SiegeBuildRate(siege);
            // Empty slots of kind None and finished engines are skipped. ToList fixes the list
            // before progress changes IsBuilt.
            foreach (var e in works.Attackers.Where(x => x.Kind != SiegeEngineKind.None && !x.IsBuilt).OrderBy(x => x.Slot).ToList())
            {
                if (budget <= 0) break;
                double take = Math.Min(budget, SiegeWorksRules.BuildMinutes(e.Kind) - e.BuildProgress);
                e.BuildProgress += take;
                budget -= take;
                // An engine gets full health only on the pass that finishes it.
                if (e.IsBuilt) e.Health = e.MaxHealth;
            }
            // Unspent minutes carry over, so firing does not depend on the tick size. With a
            // 30-minute volley, 60 minutes fires twice, and 45 minutes fires once and keeps 15 for
            // next time.
            works.BombardmentMinutes += minutes;
            while (works.BombardmentMinutes >= SiegeWorksRules.VolleyMinutes)
            {
                works.BombardmentMinutes -= SiegeWorksRules.VolleyMinutes;
                Volley(works);
            }
        }

        /// <summary>
        /// Both sides fire at once. The besiegers' artillery goes for working defender engines first,
        /// then the sounder wall; the defenders' catapults for working artillery, then towers and ram.
        /// </summary>
        static void Volley(SiegeWorksState works)
        {
            // Both lists of shooters are taken before anyone fires, so the defenders that fire
            // back are those working at the start of the volley, whatever the besiegers hit.
            var attackers = works.Attackers.Where(x => x.IsOperational && SiegeWorksRules.IsArtillery(x.Kind)).OrderBy(x => x.Slot).ToList();
            var defenders = works.Defenders.Where(x => x.IsOperational).OrderBy(x => x.Slot).ToList();
            foreach (var a in attackers)
            {
                // The target is looked up again for each shot, so once the lowest slot stops being
                // operational the next shot moves to the next slot.
                var target = works.Defenders.Where(x => x.IsOperational).OrderBy(x => x.Slot).FirstOrDefault();
                // Engine damage is scaled by the target's kind and floored at zero. With no
                // working defender, the shot hits the left wall when it is standing and at least
                // as sound as the right, otherwise the right. With walls at 300 and 250 it hits
                // left, at 0 and 250 it hits right, and with both at 0 the shot is lost.
                if (target != null) target.Health = Math.Max(0, target.Health - SiegeWorksRules.EngineDamage(a.Kind) * SiegeWorksRules.IncomingDamageMultiplier(target.Kind));
                else if (works.LeftWallHealth >= works.RightWallHealth && works.LeftWallHealth > 0) works.LeftWallHealth = Math.Max(0, works.LeftWallHealth - SiegeWorksRules.WallDamage(a.Kind));
                else if (works.RightWallHealth > 0) works.RightWallHealth = Math.Max(0, works.RightWallHealth - SiegeWorksRules.WallDamage(a.Kind));
            }
            foreach (var d in defenders)
            {
                // Catapults choose working artillery first and then other engines, lowest slot
                // within each group. Each shot looks again, so fire moves on as targets drop.
                var target = works.Attackers.Where(x => x.IsOperational).OrderBy(x => SiegeWorksRules.IsArtillery(x.Kind) ? 0 : 1).ThenBy(x => x.Slot).FirstOrDefault();
                // Each catapult deals one fixed amount scaled by the target's kind, floored at
                // zero; with no working attacker the shot does nothing.
                if (target != null) target.Health = Math.Max(0, target.Health - SiegeWorksRules.DefenderVolleyDamage * SiegeWorksRules.IncomingDamageMultiplier(target.Kind));
            }
        }

        // ----- the camp's readiness -----------------------------------------------------

        /// <summary>Why the camp can't act now: its besieger must be free before the walls (and, for the player, undistracted).</summary>
        internal string SiegeCampReason(SiegeState siege, bool assault)
        {
            // Passing assault as true adds the test that someone in the camp can fight; a
            // surrender demand passes false and skips it.
            var p = Besieger(siege);
            var s = State.Settlements.Get(siege?.SettlementId ?? "");
            if (p == null || !p.IsAlive || s == null) return "The siege camp is gone.";
            // A besieger that is inside a settlement, in an encounter or reserved for a fight
            // can't act for the camp.
            if (p.State != PartyState.Active || !string.IsNullOrEmpty(p.EncounterId) || C.MilitaryPartyReserved(p.Id)) return "The besiegers are busy elsewhere.";
            if (Vec2.Distance(p.Position, s.Position) > Rules.ContactRadius) return "The besiegers have left the walls of " + s.Name + ".";
            if (p.Id == State.PlayerPartyId && C.PendingPlayerEncounter != null) return "Deal with the encounter first.";
            if (assault && C.PartyCombatants(p) == 0) return "Nobody in the camp is fit to fight.";
            return "";
        }

        /// <summary>
        /// Empty means the camp may demand surrender: the camp must be free to act and the
        /// defenders must be willing to yield.
        /// </summary>
        internal string SurrenderCampReason(SiegeState siege)
        {
            string why = SiegeCampReason(siege, false);
            if (why.Length > 0) return why;
            var s = State.Settlements.Require(siege.SettlementId);
            double attack = SiegeBesiegerStrength(siege), defence = SiegeDefenderStrength(s);
            // The defenders hold out only while all three hold: they have some strength, they have
            // food, and the camp is below 2.5 times them. Against a defence of 400 the camp needs
            // 1000, and a defence of 0 or no food lets any free camp demand surrender.
            if (defence > 0 && attack < defence * SurrenderStrengthRatio && C.SettlementFood(s) > 0)
                return s.Name + " won't yield: its defenders give up only to " + SurrenderStrengthRatio.ToString("0.#") + " times their strength, or when their food runs out.";
            return "";
        }

        /// <summary>
        /// Adds every other active allied party within contact range of the place, not of the
        /// besieger, so friends camped at the walls add to the odds; SiegeDefender parties are left
        /// out.
        /// </summary>
        internal double SiegeBesiegerStrength(SiegeState siege)
        {
            var p = Besieger(siege);
            var s = State.Settlements.Get(siege?.SettlementId ?? "");
            // Returns 0 when the besieger or the place is missing.
            if (p == null || s == null) return 0;
            return C.PartyStrength(p) + State.ActiveParties.Where(x => x.Id != p.Id && x.State == PartyState.Active && x.Kind != PartyKind.SiegeDefender
                && State.AreAllied(x, p) && Vec2.Distance(x.Position, s.Position) <= Rules.ContactRadius).Sum(x => C.PartyStrength(x));
        }

        /// <summary>
        /// Only healthy garrison troops count, at their unit power; militia count as the culture's
        /// basic troop, and parties defending from inside add their party strength.
        /// </summary>
        internal double SiegeDefenderStrength(Settlement s)
        {
            string militia = C.Content.Cultures.Get(s.CultureId)?.BasicTroop ?? "";
            return s.Garrison.Stacks.Sum(x => x.Healthy * C.UnitPower(x.UnitId)) + s.Militia * C.UnitPower(militia)
                + C.SiegeResidentDefenders(s).Sum(p => C.PartyStrength(p));
        }

        // ----- the end of a siege --------------------------------------------------------

        /// <summary>The camps still preparing or ready to storm whose besieger is not in a fight.</summary>
        internal List<SiegeState> Camps() => State.Sieges.Where(x => (x.Stage == SiegeStage.Preparing || x.Stage == SiegeStage.Ready) && string.IsNullOrEmpty(Besieger(x)?.EncounterId)).ToList();

        /// <summary>Lifts a camp whose besieger is gone, has moved off, or no longer fights the holders; true when it did.</summary>
        internal bool LiftIfBroken(SiegeState siege)
        {
            // A camp stands only while all of these hold: the besieger exists and is Active, which
            // rules out being inside a settlement; the place exists and keeps its starting holder;
            // and the besieger is within contact range and still hostile to the holders.
            var p = Besieger(siege);
            var s = State.Settlements.Get(siege.SettlementId);
            if (p != null && p.State == PartyState.Active && s != null && s.OwnerClanId == siege.OwnerClanId
                && Vec2.Distance(p.Position, s.Position) <= Rules.ContactRadius && State.AreHostile(State.Clans.Get(p.ClanId), State.Clans.Get(s.OwnerClanId))) return false;
            // s?.Name guards a place that no longer exists, and the message then has no name in
            // it.
            EndSiege(siege, "The siege of " + s?.Name + " was lifted.");
            return true;
        }

        internal void EndSiege(SiegeState siege, string reason)
        {
            // A null siege or one already Ended returns at once, so repeated calls neither log nor
            // raise twice.
            if (siege == null || siege.Stage == SiegeStage.Ended) return;
            // The stage is set as well as the siege being removed, so code holding a reference
            // sees it as over.
            siege.Stage = SiegeStage.Ended;
            State.Sieges.Remove(siege);
            var s = State.Settlements.Get(siege.SettlementId);
            // The player goes back to Idle only while still marked Besieging, so any other
            // activity set in the meantime is kept.
            if (siege.BesiegerPartyId == State.PlayerPartyId && State.Player.Activity == PlayerActivity.Besieging) State.Player.Activity = PlayerActivity.Idle;
            State.AddLog(LogCategory.War, reason, siege.SettlementId, siege.BesiegerPartyId);
            // The player hears of it as the besieger, as the holder now, or as the holder when the
            // siege began, which covers a player who has just lost the place.
            if (siege.BesiegerPartyId == State.PlayerPartyId || s?.OwnerClanId == State.PlayerClanId || siege.OwnerClanId == State.PlayerClanId)
                C.Raise(CampaignEventKind.WorldEvent, reason, false, siege.SettlementId);
            State.Touch();
        }

        /// <summary>
        /// The besieger's clan takes the place and the villages bound to it. Pillaging fills its
        /// treasury from the market's money; either way the place pays what the capture dialog says; hostile parties
        /// left inside are turned out and captives of the new holders' realm go free.
        /// </summary>
        internal void CaptureSiegeSettlement(SiegeState siege, BattleReport report)
        {
            var s = State.Settlements.Require(siege.SettlementId);
            var besieger = Besieger(siege);
            var clan = State.Clans.Get(besieger?.ClanId ?? "");
            // With no clan for the besieger, the place stays with its holders and the siege ends
            // as held.
            if (clan == null) { EndSiege(siege, "The defenders held " + s.Name + "."); return; }
            // The old holder is read before ownership changes, only for the closing message.
            var old = State.Clans.Get(s.OwnerClanId);
            // The place and every village bound to it change hands together. Raids on them by
            // parties not at war with the new holders are cancelled, and their raid orders are
            // dropped.
            foreach (var place in new[] { s }.Concat(State.Settlements.Where(v => v.Type == SettlementType.Village && v.BoundTo == s.Id)))
            {
                place.OwnerClanId = clan.Id;
                C.SyncSettlementManagementOwner(place);
                foreach (var raider in State.Parties.Where(p => p.ActiveRaid?.SettlementId == place.Id || p.Order.Kind == OrderKind.Raid && p.Order.TargetId == place.Id).ToList())
                    if (!State.AreHostile(State.Clans.Get(raider.ClanId), clan)) CancelRaid(raider, place.Name + " changed hands", true);
            }
            // The old holders' troops still in the place (none, unless some came home during the fight) scatter.
            if (s.Garrison.TotalTroops > 0) report?.Lines.Add(s.Garrison.TotalTroops + " of the old garrison scattered.");
            // Garrison and militia are wiped under either policy; the troop count is reported
            // before the wipe.
            s.Garrison.Stacks.Clear();
            s.Militia = s.WoundedMilitia = 0;
            // What the capture dialog promises: pillage takes up to 300, no more than a quarter of the market's money,
            // for prosperity −15%, loyalty −30 and security −20; occupation costs loyalty −10 and security −5 (not below zero).
            bool pillage = siege.CapturePolicy == SiegeCapturePolicy.Pillage;
            // For example, loyalty 25 falls to 0 under pillage and to 15 under occupation.
            s.Loyalty = Math.Max(0, s.Loyalty - (pillage ? 30 : 10));
            s.Security = Math.Max(0, s.Security - (pillage ? 20 : 5));
            if (pillage)
            {
                // Market gold of 800 yields 200, 2000 yields 300, and gold at or below zero yields
                // nothing because of the outer Max.
                long loot = Math.Max(0, Math.Min(300, s.Market.Gold / 4));
                s.Market.Gold -= loot;
                State.Transact(clan, loot, LedgerAccount.Loot, "Pillage of " + s.Name);
                // Prosperity 1000 falls to 850.
                s.Prosperity *= 0.85;
                report?.Lines.Add(s.Name + " was pillaged for " + loot + " denars.");
            }
            // Only parties hostile to the new holders are turned out; friendly parties stay
            // inside.
            foreach (var p in State.Parties.Where(p => p.State == PartyState.InSettlement && p.CurrentSettlementId == s.Id && State.AreHostile(State.Clans.Get(p.ClanId), clan)).ToList())
                C.LeaveSettlementInternal(p);
            // Prisoner heroes whose clan belongs to the new holders' faction go free; ToList fixes
            // the list before any release changes the prisoners.
            foreach (var h in s.Prisoners.Heroes.Select(State.Heroes.Get).Where(h => h != null && State.FactionOf(State.Clans.Get(h.ClanId)) == State.FactionOf(clan)).ToList())
                OutcomeCommitter.ReleaseHero(C, h, s.Name + " fell to their realm");
            report?.Lines.Add(clan.Name + " took " + s.Name + ".");
            C.CutScenesSystem.OnCapture(s, besieger);
            C.QueueCapturedFiefCouncil(siege, clan, s);
            // EndSiege comes last, after the cut scene and the council have been given the siege,
            // and it also resets the player's besieging activity.
            EndSiege(siege, clan.Name + " took " + s.Name + (old != null ? " from " + old.Name : "") + ".");
        }

        // ----- raids ----------------------------------------------------------------------

        internal int RaidDefenders(Settlement v) { return v == null ? 0 : Math.Max(0, v.Militia) + v.Garrison.TotalHealthy; }

        /// <summary>
        /// Defenders slow a raid by their share of both sides. 20 defenders against 60 fighters
        /// give 240 + 600 × 20 / 80 = 390 minutes, and no defenders give 240. The floor of one
        /// fighter keeps the divisor above zero, and integer division rounds down.
        /// </summary>
        internal long RaidDurationMinutes(Party p, Settlement v)
        {
            int them = RaidDefenders(v), us = Math.Max(1, C.PartyCombatants(p));
            return RaidBaseMinutes + RaidResistanceMinutes * them / (them + us);
        }

        internal string RaidReason(string settlementId)
        {
            var p = State.PlayerParty;
            var v = State.Settlements.Get(settlementId ?? "");
            string blocked = C.CargoCommandReason();
            if (blocked.Length > 0) return blocked;
            if (v == null || v.Type != SettlementType.Village) return "Only villages can be raided.";
            // A missing player party is refused with the same message as captivity.
            if (p == null || State.Player.Activity == PlayerActivity.Captive) return "You're a prisoner.";
            if (C.PendingPlayerEncounter != null || !string.IsNullOrEmpty(p.EncounterId)) return "Deal with the encounter first.";
            if (!State.AreHostile(State.PlayerClan, State.Clans.Get(v.OwnerClanId))) return "You aren't at war with the holders of " + v.Name + ".";
            if (p.ActiveRaid?.SettlementId == v.Id) return "You're already raiding " + v.Name + ".";
            if (C.IsVillageBeingRaided(v)) return v.Name + " is already being raided.";
            // Any leftover damage blocks a raid, so a looted village can't be raided again until
            // daily repair or aid brings the damage to 0.
            if ((v.VillageRecovery?.Damage ?? 0) > 0) return v.Name + " has nothing left to take until it recovers.";
            if (C.PartyCombatants(p) == 0) return "Nobody in your party is fit to fight.";
            var head = C.ArmyHead(p);
            // The army test comes last, after every check on the village.
            if (head != null && head.Id != p.Id) return "Your army decides where it goes: " + C.MarchingWithArmyReason();
            return "";
        }

        internal CommandResult RaidVillage(string settlementId)
        {
            string why = RaidReason(settlementId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var p = State.PlayerParty;
            var v = State.Settlements.Require(settlementId);
            // Any raid under way and any raid order are dropped first, so the new march starts
            // from scratch and the old hours are lost.
            CancelRaid(p, "a new raid was ordered", true);
            if (p.State == PartyState.InSettlement) C.LeaveSettlementInternal(p);
            // Only an order is set here; HourlyRaids starts the raid once the party comes within
            // entering range.
            C.SetMoveOrder(p, OrderKind.Raid, v.Position, v.Id, "raid");
            State.Touch();
            return CommandResult.Success("You march to raid " + v.Name + ".");
        }

        /// <summary>A raid ends: the hours spent are lost. Giving up drops the raid order too.</summary>
        internal void CancelRaid(Party p, string reason, bool giveUp)
        {
            // Nothing happens when there is no raid under way and, when giving up, no raid order
            // to drop either.
            if (p == null) return;
            var raid = p.ActiveRaid;
            bool ordered = p.Order.Kind == OrderKind.Raid;
            if (raid == null && !(giveUp && ordered)) return;
            p.ActiveRaid = null;
            // Without giveUp the raid order stays, so a party still in range starts a new raid
            // from zero on the next hourly pass.
            if (giveUp && ordered) C.ClearOrder(p);
            if (p.Id == State.PlayerPartyId && State.Player.Activity == PlayerActivity.Raiding) State.Player.Activity = PlayerActivity.Idle;
            // The log line is written only when a raid was under way; dropping a bare order writes
            // none.
            if (raid != null) State.AddLog(LogCategory.War, p.Name + " stopped raiding " + State.Settlements.Get(raid.SettlementId)?.Name + " (" + reason + ").", p.Id, raid.SettlementId);
            State.Touch();
        }

        /// <summary>
        /// Raiders at their village loot it by the hour; a done raid hands over the village's gold
        /// and produce, costs a tenth of its prosperity and leaves it wrecked (damage 100).
        /// </summary>
        void HourlyRaids()
        {
            // A party is picked if it has a raid order or a raid under way. The list is copied
            // because CancelRaid and ClearOrder change those inside the loop.
            foreach (var p in State.ActiveParties.Where(p => p.Order.Kind == OrderKind.Raid || p.ActiveRaid != null).ToList())
            {
                // A running raid's village takes precedence over the order's target.
                var v = State.Settlements.Get(p.ActiveRaid?.SettlementId ?? p.Order.TargetId);
                // A missing village or an end of hostility cancels both raid and order, and this
                // check runs even for parties in an encounter.
                if (v == null || !State.AreHostile(State.Clans.Get(p.ClanId), State.Clans.Get(v.OwnerClanId))) { CancelRaid(p, "the war is over", true); continue; }
                // A party in an encounter or not active keeps its raid but gains no progress that
                // hour.
                if (!string.IsNullOrEmpty(p.EncounterId) || p.State != PartyState.Active) continue;
                if (p.ActiveRaid == null)
                {
                    // The raid begins only within entering range, and the starting hour adds no
                    // progress. A 390-minute raid therefore finishes on the seventh hour after it
                    // starts (420 ≥ 390).
                    if (Vec2.Distance(p.Position, v.Position) > Rules.SettlementEnterRadius) continue;
                    p.ActiveRaid = new RaidState { SettlementId = v.Id, StartedMinute = State.Clock.Minute, RequiredMinutes = RaidDurationMinutes(p, v) };
                    // The player loses 10 relation with the village's notable as soon as the raid
                    // starts, whether or not it is finished.
                    if (p.Id == State.PlayerPartyId) { State.Player.Activity = PlayerActivity.Raiding; C.AdjustNotableRelation(C.SettlementNotable(v.Id)?.Id, -10, "raided the village"); }
                    State.AddLog(LogCategory.War, p.Name + " began raiding " + v.Name + ".", p.Id, v.Id);
                    if (v.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.WorldEvent, p.Name + " is raiding " + v.Name + ".", false, v.Id);
                    continue;
                }
                p.ActiveRaid.ProgressMinutes += 60;
                if (p.ActiveRaid.ProgressMinutes < p.ActiveRaid.RequiredMinutes) continue;
                // Loot is 50 plus a quarter of prosperity, rounded: prosperity 600 gives 200, and
                // negative prosperity gives 50.
                long gold = (long)Math.Round(50 + Math.Max(0, v.Prosperity) / 4);
                var clan = State.Clans.Get(p.ClanId);
                // Non-bandit clans book the loot to the clan's ledger; bandits and parties without
                // a clan put it into the party's gold.
                if (clan != null && !clan.IsBandit) State.Transact(clan, gold, LedgerAccount.Loot, "Raid on " + v.Name); else p.Gold += gold;
                // Five units of the village's product are added to whatever the party already
                // carries.
                if (!string.IsNullOrEmpty(v.Product)) p.Cargo[v.Product] = (p.Cargo.TryGetValue(v.Product, out int had) ? had : 0) + 5;
                v.Prosperity *= 0.9;
                if (v.VillageRecovery == null) v.VillageRecovery = new VillageRecoveryState();
                // Damage 100 blocks new raids until it is repaired. For the player, the raid day
                // is kept so that aid given soon after earns no thanks.
                v.VillageRecovery.Damage = 100;
                if (p.Id == State.PlayerPartyId) v.VillageRecovery.PlayerRaidDay = State.Clock.Day;
                p.ActiveRaid = null;
                C.ClearOrder(p);
                if (p.Id == State.PlayerPartyId) { State.Player.Activity = PlayerActivity.Idle; C.Raise(CampaignEventKind.Info, "You looted " + v.Name + " for " + gold + " denars.", false, v.Id); }
                State.AddLog(LogCategory.War, p.Name + " looted " + v.Name + ".", p.Id, v.Id);
                State.Touch();
            }
        }

        /// <summary>Damaged villages nobody is raiding repair this much each dawn.</summary>
        internal const int DailyRepair = 20, AidRepair = 25, AidTimber = 3, AidTools = 1, AidRelation = 3, AidRaidMemoryDays = 7;

        /// <summary>
        /// Each dawn takes 20 off the damage of every village not being raided: 100 needs five
        /// days, and 30 needs two, ending at 0.
        /// </summary>
        internal void DailyVillageRecovery()
        {
            foreach (var v in State.Settlements.Where(v => v.VillageRecovery != null && v.VillageRecovery.Damage > 0 && !C.IsVillageBeingRaided(v)))
                v.VillageRecovery.Damage = Math.Max(0, v.VillageRecovery.Damage - DailyRepair);
        }

        /// <summary>
        /// The player must be at a damaged village that is not being raided and has not been helped
        /// today, carrying at least the required timber and tools.
        /// </summary>
        internal string VillageRecoveryAidReason()
        {
            var v = C.CurrentSettlement();
            if (v == null || v.Type != SettlementType.Village) return "Go to a village to bring rebuilding materials.";
            var r = v.VillageRecovery;
            if (r == null || r.Damage <= 0) return v.Name + " needs no repairs.";
            if (C.IsVillageBeingRaided(v)) return v.Name + " is being raided.";
            if (r.LastAidDay == State.Clock.Day) return "You already helped here today.";
            if (C.CargoCount(State.PlayerParty, "good.timber") < AidTimber || C.CargoCount(State.PlayerParty, "good.tools") < AidTools)
                return "You need " + AidTimber + " timber and " + AidTools + " tools in your cargo.";
            return "";
        }

        /// <summary>Materials from the player's cargo repair the village; folk thank them unless the player raided it lately.</summary>
        internal CommandResult AidVillageRecovery()
        {
            // The reasons are checked again, so the cargo entries exist and hold enough for the
            // subtraction below.
            string why = VillageRecoveryAidReason();
            if (why.Length > 0) return CommandResult.Fail(why);
            var v = C.CurrentSettlement();
            var p = State.PlayerParty;
            foreach (var (good, n) in new[] { ("good.timber", AidTimber), ("good.tools", AidTools) })
                if ((p.Cargo[good] -= n) <= 0) p.Cargo.Remove(good);
            var r = v.VillageRecovery;
            // Repair is capped at the damage left: damage 10 is fully repaired, and damage 60 is
            // repaired by 25, leaving 35.
            int repaired = Math.Min(AidRepair, r.Damage);
            r.Damage -= repaired;
            r.LastAidDay = State.Clock.Day;
            // A negative raid day means the player never raided the village. After a raid on day
            // 3, aid on day 9 (6 days later) earns no thanks, and aid on day 10 (7 days later)
            // does.
            bool raided = r.PlayerRaidDay >= 0 && State.Clock.Day - r.PlayerRaidDay < AidRaidMemoryDays;
            if (!raided) C.AdjustNotableRelation(C.SettlementNotable(v.Id)?.Id, AidRelation, "helped rebuild the village");
            State.Touch();
            return CommandResult.Success("You helped repair " + repaired + " damage at " + v.Name + ".");
        }
    }
}
