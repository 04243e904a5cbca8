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

        /// <summary>The encounter waiting on the player, or null once it is settled.</summary>
        public Encounter PendingPlayerEncounter
        {
            get
            {
                Encounter e = State.Encounters.Get(State.Player.PendingEncounterId);
                return e != null && e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled ? e : null;
            }
        }

        /// <summary>True while the player's battle is being fought: the campaign holds still for it.</summary>
        public bool IsBattleFrozen { get { return PendingPlayerEncounter?.Phase == EncounterPhase.InBattle; } }

        /// <summary>An ironman campaign keeps one save slot and writes it at every turn that matters.</summary>
        public bool IsIronman { get { return Settings.Ironman; } }


        /// <summary>
        /// Opens a new attempt at the encounter's fight: a prepared manifest is kept, otherwise one is
        /// built from every fit troop and hero. Results carry the attempt id and the revision stamped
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
                    foreach (string hid in p.Troops.Heroes)
                    {
                        Hero h = State.Heroes.Get(hid);
                        if (h == null || !h.CanFight) continue;
                        UnitDef u = UnitDef(h.UnitId);
                        m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1, Side = side, PartyId = pid, UnitId = h.UnitId, HeroId = h.Id, Role = u?.Role ?? TroopRole.Warrior, Tier = (u?.Tier ?? 1) + h.Level / 10, Slots = u?.Slots ?? 1, Workload = u?.Workload ?? 1 });
                    }
                    foreach (TroopStack st in p.Troops.Stacks)
                    {
                        UnitDef u = UnitDef(st.UnitId);
                        for (int i = 0; i < st.Healthy; i++)
                            m.Combatants.Add(new Combatant { Id = m.Combatants.Count + 1, Side = side, PartyId = pid, UnitId = st.UnitId, Role = u?.Role ?? TroopRole.Warrior, Tier = u?.Tier ?? 1, Slots = u?.Slots ?? 1, Workload = u?.Workload ?? 1 });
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

        static string RoleSkillId(PartyRole role)
        {
            return role == PartyRole.Scout ? "scouting" : role == PartyRole.Surgeon ? "medicine" : role == PartyRole.Quartermaster ? "stewardship" : role == PartyRole.Engineer ? "engineering" : "";
        }

        /// <summary>The hero holding a role in a party: assigned, with the party and free.</summary>
        public Hero RoleHolder(Party party, PartyRole role)
        {
            string id;
            if (party?.RoleAssignments == null || !party.RoleAssignments.TryGetValue(role, out id)) return null;
            Hero h = State.Heroes.Get(id);
            return h != null && h.State == HeroState.Active && party.Troops.Heroes.Contains(h.Id) ? h : null;
        }

        public int RoleSkill(Party party, PartyRole role) { return RoleHolder(party, role)?.Skill(RoleSkillId(role)) ?? 0; }

        public bool HasRolePerk(Party party, PartyRole role, string perkId) { return RoleHolder(party, role)?.Perks?.Contains(perkId) == true; }

        /// <summary>The sum of an effect over the perks of the party's free heroes (for one skill when given).</summary>
        public double PartyPerk(Party party, PerkEffect effect, string skill = null)
        {
            if (party == null) return 0;
            double sum = 0;
            foreach (Hero h in party.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null && h.State == HeroState.Active && h.Perks != null))
                foreach (HeroPerkDef perk in HeroPerks.All.Where(p => h.Perks.Contains(p.Id)))
                    sum += perk.Mods.Where(x => x.Effect == effect && (string.IsNullOrEmpty(x.Skill) || skill == null || x.Skill == skill)).Sum(x => x.Value);
            return sum;
        }

        public void ClearHeroRoleAssignments(string heroId)
        {
            foreach (Party p in State.Parties)
                foreach (PartyRole r in p.RoleAssignments?.Where(x => x.Value == heroId).Select(x => x.Key).ToList() ?? new List<PartyRole>())
                    p.RoleAssignments.Remove(r);
        }

        public void GrantHeroExperience(Hero hero, int xp)
        {
            if (hero == null || hero.State == HeroState.Dead || hero.State == HeroState.Inactive || xp <= 0) return;
            hero.Xp = hero.Xp > long.MaxValue - xp ? long.MaxValue : Math.Max(0, hero.Xp) + xp;
            // Level l takes 125 × l × (l − 1) XP, up to 50; XP never lowers a level.
            while (hero.Level < 50 && hero.Xp >= 125L * (hero.Level + 1) * hero.Level) hero.Level++;
        }

        /// <summary>Skill practice: each level costs 50 + 10 × the level, up to 300; what is spent also counts as hero XP.</summary>
        public void GrantSkillExperience(Hero hero, string skill, double xp, bool grantHeroXp = true)
        {
            if (hero == null || hero.State == HeroState.Dead || hero.State == HeroState.Inactive || !SkillIds.All.Contains(skill) || !(xp > 0) || double.IsInfinity(xp)) return;
            // The fraction is carried to the next grant.
            double precise = Math.Min(int.MaxValue / 2, xp) + (hero.SkillXpRemainders.TryGetValue(skill, out double carried) ? carried : 0);
            int amount = (int)Math.Floor(precise);
            hero.SkillXpRemainders[skill] = precise - amount;
            int level = hero.Skill(skill), pool = (hero.SkillXp.TryGetValue(skill, out int c) ? c : 0) + amount;
            while (level < 300 && pool >= 50 + level * 10) { pool -= 50 + level * 10; level++; }
            hero.Skills[skill] = level;
            hero.SkillXp[skill] = level >= 300 ? 0 : pool;
            if (grantHeroXp) GrantHeroExperience(hero, amount);
        }

        /// <summary>A fighter trains athletics (riding when mounted) from the enemy toll, and their weapon from their own kills and blows.</summary>
        public void TrainBattleSkills(Combatant c, Hero hero, double enemyTierDowned, HeroBattleCredit credit, bool fought)
        {
            if (hero == null) return;
            if (fought) GrantSkillExperience(hero, c?.Mount != null ? "riding" : "athletics", enemyTierDowned, false);
            if (credit != null && SkillIds.Weapons.Contains(credit.WeaponSkill))
                GrantSkillExperience(hero, credit.WeaponSkill, credit.KilledTiers * 5 + credit.Damage / 20, false);
        }

        /// <summary>A ridden horse that went down dies on a 35% roll; one whose rider died or was taken is lost with them.</summary>
        internal void ApplyHorseBattleOutcome(Combatant mounted, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool won, bool simulated, RandomStream rng, List<string> lines, Party captor)
        {
            Hero h = State.Heroes.Get(mounted?.HeroId);
            if (h == null || string.IsNullOrEmpty(h.MountId) || mounted.Mount.HorseId != h.MountId) return;
            string name = string.IsNullOrEmpty(mounted.Mount.Name) ? h.Name + "'s horse" : mounted.Mount.Name + ", " + h.Name + "'s horse,";
            if ((mountOutcome == CombatOutcome.Downed || simulated && mountOutcome == CombatOutcome.Survived && rng.Chance(heroOutcome == CombatOutcome.Downed ? 0.35 : 0.05)) && rng.Chance(0.35))
            { lines.Add(name + " was killed."); h.MountId = ""; return; }
            if (heroDied || heroCaptured) { lines.Add(name + " was lost with " + h.Name + (captor != null ? " to " + captor.Name : "") + "."); h.MountId = ""; }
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

        /// <summary>A beaten party's horses go, except those still ridden by the heroes named; returns the report line.</summary>
        internal string SeizeHerd(Party p, List<string> keptRiders = null)
        {
            int n = 0;
            foreach (Hero h in p.Troops.Heroes.Select(State.Heroes.Get).Where(h => h != null && !string.IsNullOrEmpty(h.MountId) && (keptRiders == null || !keptRiders.Contains(h.Id))))
            { h.MountId = ""; n++; }
            return n == 0 ? "" : n + (n == 1 ? " horse was" : " horses were") + " taken from " + p.Name + ".";
        }

        /// <summary>How many ordinary prisoners a party can hold: 10, one per four troops, and its perks.</summary>
        public int PrisonerLimit(Party p) { return p == null ? 0 : 10 + p.Troops.TotalTroops / 4 + (int)Math.Max(0, PartyPerk(p, PerkEffect.PrisonerLimit)); }

        public void ClearOrder(Party p) { if (p != null) p.Order = new PartyOrder(); }

        /// <summary>A companion cut off from their party goes to the nearest town or castle.</summary>
        internal void ShelterCompanion(Hero h, Vec2 pos, string reason)
        {
            if (h == null) return;
            State.Parties.Get(h.PartyId)?.Troops.Heroes.Remove(h.Id);
            Settlement refuge = State.Settlements.Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                .OrderBy(s => Vec2.Distance(s.Position, pos)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            h.PartyId = "";
            h.SettlementId = refuge?.Id ?? "";
            State.AddLog(LogCategory.Info, h.Name + " took shelter" + (refuge != null ? " in " + refuge.Name : "") + " (" + reason + ").", h.Id, refuge?.Id);
        }

        /// <summary>The player's free companions left with no party and no place find shelter.</summary>
        internal void RecoverSeparatedCompanions()
        {
            Vec2 at = State.PlayerParty?.Position ?? Vec2.Zero;
            foreach (Hero h in State.Heroes.Where(h => h.Occupation == HeroOccupation.Companion && h.ClanId == State.PlayerClanId && h.State == HeroState.Active).ToList())
            {
                Party p = State.Parties.Get(h.PartyId);
                if ((p != null && p.IsAlive && p.Troops.Heroes.Contains(h.Id)) || (p == null && State.Settlements.Contains(h.SettlementId))) continue;
                ShelterCompanion(h, p?.Position ?? at, "separated from their party");
            }
        }

        /// <summary>The freed player takes the field again where their captor held them.</summary>
        internal void OnPlayerReleased(string reason)
        {
            PlayerState ps = State.Player;
            Hero hero = State.PlayerHero;
            Party party = State.PlayerParty;
            Vec2 at = State.Parties.Get(ps.CaptorPartyId)?.Position ?? State.Settlements.Get(ps.CaptorSettlementId)?.Position ?? party?.Position ?? Vec2.Zero;
            ps.CaptorPartyId = ps.CaptorSettlementId = "";
            ps.Activity = PlayerActivity.Idle;
            if (party != null)
            {
                party.State = PartyState.Active;
                party.Position = at;
                party.CurrentSettlementId = party.EncounterId = "";
                if (!party.Troops.Heroes.Contains(hero.Id)) party.Troops.Heroes.Insert(0, hero.Id);
                hero.PartyId = party.Id;
            }
            State.AddLog(LogCategory.Captivity, "You are free again (" + reason + ").", hero?.Id);
            Raise(CampaignEventKind.Info, "You are free again (" + reason + ").", true);
        }

        /// <summary>A dead clan leader is followed by the clan's first free member.</summary>
        internal void OnHeroDied(Hero hero)
        {
            Clan clan = State.Clans.Get(hero.ClanId);
            if (clan != null && clan.LeaderHeroId == hero.Id)
            {
                Hero next = State.Heroes.FirstOrDefault(h => h.ClanId == clan.Id && h.Id != hero.Id && h.State == HeroState.Active);
                if (next != null) { clan.LeaderHeroId = next.Id; State.AddLog(LogCategory.Family, next.Name + " now leads " + clan.Name + ".", next.Id, clan.Id); }
            }
            if (hero.ClanId == State.PlayerClanId) Raise(CampaignEventKind.Family, hero.Name + " has died.", false, hero.Id);
        }

        public MilitaryPartyState MilitaryPartyFor(Party party) { return party == null ? null : State.MilitaryParties.FirstOrDefault(r => r.PartyId == party.Id); }

        /// <summary>Records whose party is gone are dropped.</summary>
        internal void ReconcileMilitaryParties()
        {
            State.MilitaryParties.RemoveAll(r => !(State.Parties.Get(r.PartyId)?.IsAlive ?? false));
        }

        // Hooks the commit calls into other areas' systems. None of those systems' state (sieges,
        // sorties, keeps, contracts, hideout raids, quests, caravans, governors, wardrobe, memories,
        // political influence) is in this build, so each has nothing to act on yet.
        internal string SiegeBattleValidation(Encounter enc) { return ""; }
        internal void CompleteSiegeBattle(Encounter enc, BattleResult result, BattleReport report) { }
        internal void CompleteSiegeSortie(Encounter enc, BattleResult result, BattleReport report) { }
        internal void StartPendingKeepBattles() { }
        internal void CompleteHideoutRaid(Encounter enc, BattleResult result, BattleReport report) { }
        internal void RecordQuestBattle(Encounter enc, BattleResult result, BattleReport report) { }
        public void ClearHeroGovernorAssignments(string heroId) { }
        internal string LootClothing(Party player, IEnumerable<string> downedUnitIds) { return ""; }
        internal void RememberBattle(Encounter enc, List<(string, BattleSide, string)> parties, bool playerWon, bool loserLost) { }
        internal void RememberHero(Hero hero, string what) { }
        internal void CompanionsReactToBattle(bool playerWon) { }
    }
}
