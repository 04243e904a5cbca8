/*
 * Battles: an encounter's fight begins as an attempt over a manifest of combatants, ends in a
 * result the OutcomeCommitter applies once, or is called off back to the decision. AI encounters
 * and the player's auto-resolve are fought by the AutoResolver. Below the battle's own members are
 * the ones the commit asks of other areas, in their plainest form over the state this build has.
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
    public sealed partial class Campaign
    {
        partial void StartedBattles()
        {
            if (State.Encounters == null) State.Encounters = new List<Encounter>();
            if (State.CommittedEncounters == null) State.CommittedEncounters = new List<string>();
            if (State.PlayerSightings == null) State.PlayerSightings = new SortedDictionary<string, Sighting>(StringComparer.Ordinal);
            if (State.Notables == null) State.Notables = new List<NotableState>();
            if (State.Smithing == null) State.Smithing = new SmithingState();
            if (State.MilitaryParties == null) State.MilitaryParties = new List<MilitaryPartyState>();
            foreach (Party p in State.Parties) if (p.RoleAssignments == null) p.RoleAssignments = new SortedDictionary<PartyRole, string>();
        }

        /// <summary>Encounters between AI parties alone are fought out on the step they wait in.</summary>
        partial void StepBattles()
        {
            foreach (Encounter e in State.Encounters.Where(e => e.Phase == EncounterPhase.Pending && !e.PlayerInvolved).ToList())
                ResolveAiEncounter(e);
        }

        partial void DailyBattles() { PruneEncounters(); }

        /// <summary>True while the player's battle is being fought: the campaign holds still for it.</summary>
        public bool IsBattleFrozen { get { return PendingPlayerEncounter?.Phase == EncounterPhase.InBattle; } }

        /// <summary>An ironman campaign keeps one save slot and writes it at every turn that matters.</summary>
        public bool IsIronman { get { return Settings.Ironman; } }


        /// <summary>
        /// Opens a new attempt at the encounter's fight: a prepared manifest is kept, otherwise one is
        /// built from every fit troop and hero (a hideout raid's squad on the player's part). Results carry the attempt id and the revision stamped
        /// here; a budget of 0 or less takes the campaign's unit budget.
        /// </summary>
        internal BattleManifest BeginAttempt(Encounter e, int budget)
        {
            if (e.Manifest == null || e.Phase != EncounterPhase.Preparing) e.Manifest = BuildManifest(e, budget);
            e.AttemptCounter++;
            e.CurrentAttemptId = e.Id + "#" + e.AttemptCounter;
            e.Manifest.EncounterId = e.Id;
            e.Manifest.AttemptId = e.CurrentAttemptId;
            e.Phase = EncounterPhase.InBattle;
            foreach (string pid in e.AllParties) { Party p = State.Parties.Get(pid); if (p != null) p.EncounterId = e.Id; }
            if (e.PlayerInvolved) State.Player.Activity = PlayerActivity.InBattle;
            State.Touch();
            e.ExpectedRevision = State.Revision;
            return e.Manifest;
        }

        BattleManifest BuildManifest(Encounter e, int budget)
        {
            var m = new BattleManifest { EncounterId = e.Id, Budget = budget > 0 ? budget : Math.Max(2, Settings.ActiveUnitBudget) };
            m.AttackerAllowance = m.DefenderAllowance = m.Budget / 2;
            foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
                foreach (string pid in e.PartiesOn(side))
                {
                    Party p = State.Parties.Get(pid);
                    if (p == null) continue;
                    // A hideout raid fields the squad the player sent in (for the chief's duel, the player alone).
                    bool squad = e.Kind == EncounterKind.HideoutRaid && pid == State.PlayerPartyId;
                    foreach (string hid in p.Troops.Heroes)
                    {
                        Hero h = State.Heroes.Get(hid);
                        if (h == null || !h.CanFight || squad && !e.SquadHeroes.Contains(hid)) continue;
                        UnitDef u = UnitDef(h.UnitId);
                        m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1, Side = side, PartyId = pid, UnitId = h.UnitId, HeroId = h.Id, Role = u?.Role ?? TroopRole.Warrior, Tier = (u?.Tier ?? 1) + h.Level / 10, Slots = u?.Slots ?? 1, Workload = u?.Workload ?? 1, Group = ManifestBuilder.Group(u),
                            Loadout = CopyHeroLoadout(h.Loadout), EquipmentStats = h.Loadout != null ? HeroEquipmentStats(h, null) : null,
                            // A lord of an AI clan rides his own horse; a riding hero of the player's clan, his horse from the herd.
                            Mount = LordMountForBattle(h) ?? (HeroRides(h) ? LordHorsesSystem.MountForBattle(HeroMount(h), h) : null) });
                    }
                    foreach (TroopStack st in p.Troops.Stacks)
                    {
                        UnitDef u = UnitDef(st.UnitId);
                        int fielded = squad ? Math.Min(st.Healthy, e.SquadTroops.TryGetValue(st.UnitId, out int sent) ? sent : 0) : st.Healthy;
                        for (int i = 0; i < fielded; i++)
                            m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1, Side = side, PartyId = pid, UnitId = st.UnitId, Role = u?.Role ?? TroopRole.Warrior, Tier = u?.Tier ?? 1, Slots = u?.Slots ?? 1, Workload = u?.Workload ?? 1, Group = ManifestBuilder.Group(u) });
                    }
                }
            return m;
        }

        /// <summary>The player goes into the pending encounter's battle; returns the attempt id the result must carry.</summary>
        public string BeginBattle()
        {
            Encounter e = PendingPlayerEncounter ?? throw new InvalidOperationException("No encounter is waiting on a battle.");
            if (e.Phase == EncounterPhase.InBattle) throw new InvalidOperationException("This battle is already under way.");
            return BeginAttempt(e, e.Manifest?.Budget ?? 0).AttemptId;
        }

        public CommitResult SubmitBattleResult(BattleResult result) { return OutcomeCommitter.Commit(this, result); }

        /// <summary>
        /// Puts a player encounter left in preparation or mid-battle back to the decision (a result of
        /// the dropped attempt can no longer commit), or clears a pending id whose encounter is gone.
        /// Returns whether there was anything to recover.
        /// </summary>
        public bool RecoverPlayerEncounter(string reason)
        {
            string id = State.Player.PendingEncounterId;
            if (string.IsNullOrEmpty(id)) return false;
            Encounter e = PendingPlayerEncounter;
            if (e == null)
            {
                State.Player.PendingEncounterId = "";
                if (State.Player.Activity == PlayerActivity.InEncounter || State.Player.Activity == PlayerActivity.InBattle) State.Player.Activity = PlayerActivity.Idle;
                State.Touch();
                return true;
            }
            if (e.Phase != EncounterPhase.Preparing && e.Phase != EncounterPhase.InBattle) return false;
            e.Phase = EncounterPhase.Pending;
            e.Manifest = null;
            State.Player.Activity = PlayerActivity.InEncounter;
            State.AddLog(LogCategory.Battle, "The battle was called off (" + reason + "). The encounter awaits your decision.", e.Id);
            State.Touch();
            return true;
        }

        public void AbortBattle(string reason) { RecoverPlayerEncounter(reason); }

        /// <summary>Fights an encounter out at once by simulation and commits the result.</summary>
        internal CommitResult AutoResolve(Encounter e)
        {
            if (e == null) return new CommitResult { Error = "There is no encounter to resolve." };
            if (e.Phase == EncounterPhase.Committed || e.Phase == EncounterPhase.Cancelled) return new CommitResult { Error = "This encounter is already over." };
            BeginAttempt(e, 0);
            CommitResult cr = OutcomeCommitter.Commit(this, AutoResolver.Simulate(this, e, State.Random.Get("autoresolve")));
            if (cr.Success) return cr;
            // A fight that cannot be committed goes back to the player's decision, or ends without
            // a result between AI parties, so no party is left bound to it.
            if (e.PlayerInvolved) RecoverPlayerEncounter(cr.Error);
            else
            {
                e.Phase = EncounterPhase.Cancelled;
                foreach (Party p in e.AllParties.Select(State.Parties.Get).Where(p => p != null && p.EncounterId == e.Id))
                { p.EncounterId = ""; if (p.State == PartyState.Engaged) p.State = PartyState.Active; }
                State.AddLog(LogCategory.Battle, "A battle was called off: " + cr.Error, e.Id);
                State.Touch();
            }
            return cr;
        }

        /// <summary>An encounter without the player is settled by simulation; the player's waits on their choice.</summary>
        public CommitResult ResolveAiEncounter(Encounter e)
        {
            if (e != null && e.PlayerInvolved) return new CommitResult { Error = "The player decides this encounter." };
            return AutoResolve(e);
        }

        /// <summary>The player settles the pending encounter by simulation, with the losses that brings.</summary>
        public CommitResult ChooseAutoResolve()
        {
            Encounter e = PendingPlayerEncounter;
            if (e == null) return new CommitResult { Error = "There's no encounter to resolve." };
            if (e.Phase != EncounterPhase.Pending) return new CommitResult { Error = "The battle is already being prepared." };
            return AutoResolve(e);
        }

        /// <summary>Closes the last battle report; rescued troops not taken on by then leave.</summary>
        public void AcknowledgeReport()
        {
            BattleReport r = State.Player.LastReport;
            int left = r?.RescuedTroops?.TotalTroops ?? 0;
            if (left > 0)
            {
                r.RescuedReleased += left;
                r.RescuedTroops = new TroopRoster();
                State.AddLog(LogCategory.Battle, left + " rescued troops went their own way.", r.EncounterId);
            }
            State.Player.LastReportSeen = true;
            State.Touch();
        }

        /// <summary>Settled encounters are kept a day (their ids stay in CommittedEncounters), then dropped.</summary>
        internal void PruneEncounters()
        {
            State.Encounters.RemoveAll(e => (e.Phase == EncounterPhase.Committed || e.Phase == EncounterPhase.Cancelled)
                && e.CreatedAtMinute + 1440 <= State.Clock.Minute && e.Id != State.Player.PendingEncounterId);
        }

        // ---------------- what the commit asks of parties, heroes and horses ----------------

        /// <summary>A fighter trains athletics (riding when mounted) from the enemy toll, and their weapon from their own kills and blows.</summary>
        public void TrainBattleSkills(Combatant c, Hero hero, double enemyTierDowned, HeroBattleCredit credit, bool fought)
        {
            if (hero == null) return;
            if (fought) GrantSkillExperience(hero, c?.Mount != null ? "riding" : "athletics", enemyTierDowned, false);
            if (credit != null && SkillIds.Weapons.Contains(credit.WeaponSkill))
                GrantSkillExperience(hero, credit.WeaponSkill, credit.KilledTiers * 5 + credit.Damage / 20, false);
        }

        /// <summary>Hands a beaten party's cargo to its captor (or loses it when there is none); returns the report line.</summary>
        internal string SeizeCargo(Party from, Party to)
        {
            if (from?.Cargo == null || from.Cargo.Values.Sum() <= 0) return "";
            int n = 0;
            foreach (var kv in from.Cargo.Where(kv => kv.Value > 0).ToList())
            {
                n += kv.Value;
                if (to != null) to.Cargo[kv.Key] = (to.Cargo.TryGetValue(kv.Key, out int had) ? had : 0) + kv.Value;
            }
            from.Cargo.Clear();
            return to != null ? to.Name + " seized " + n + " goods from " + from.Name + "." : n + " goods of " + from.Name + " were lost.";
        }

        // The commit's hook into quests: no quest in this build is won by battle, so it has nothing to act on.
        internal void RecordQuestBattle(Encounter enc, BattleResult result, BattleReport report) { }
    }
}
