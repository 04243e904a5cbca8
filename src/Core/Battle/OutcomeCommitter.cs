using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>
    /// Validates and applies a finished battle transactionally, in a single
    /// step, so losses, captures, wounds, loot, injuries, XP and renown are
    /// never applied more than once.
    /// </summary>
    public static class OutcomeCommitter
    {
        public static CommitResult Validate(Campaign.Campaign campaign, BattleResult result)
        {
            var state = campaign.State;
            var cr = new CommitResult();
            if (result == null) { cr.Error = "No result."; return cr; }
            if (result.CampaignId != state.CampaignId)
            { cr.Error = "Result belongs to a different campaign."; return cr; }
            // Checked before the encounter lookup, so a resubmitted result is reported as a
            // duplicate even once the encounter is gone.
            if (state.CommittedEncounters.Contains(result.EncounterId))
            { cr.Error = "Encounter already committed."; cr.Duplicate = true; return cr; }
            Encounter enc = state.Encounters.Get(result.EncounterId);
            if (enc == null) { cr.Error = "Unknown encounter " + result.EncounterId; return cr; }
            if (enc.Phase != EncounterPhase.InBattle)
            { cr.Error = "Encounter is not in battle (phase " + enc.Phase + ")."; return cr; }
            // Only the latest battle attempt may commit. A result from an older attempt is
            // rejected.
            if (enc.CurrentAttemptId != result.AttemptId)
            { cr.Error = "Obsolete battle attempt " + result.AttemptId + " (current " + enc.CurrentAttemptId + ")."; return cr; }
            if (enc.ExpectedRevision != result.ExpectedRevision)
            { cr.Error = "Campaign changed since the battle was prepared."; return cr; }
            if (result.EndKind == BattleEndKind.Interrupted)
            { cr.Error = "Interrupted battles return to the encounter decision instead of committing."; return cr; }
            // Prove the siege war has not moved on while this battle was in
            // progress, so a completion cannot advance a stale breach.
            string siegeProblem = campaign.SiegeBattleValidation(enc);
            if (siegeProblem.Length > 0) { cr.Error = siegeProblem; return cr; }
            BattleManifest m = enc.Manifest;
            if (m == null) { cr.Error = "Encounter has no manifest."; return cr; }
            var seenOutcomes = new HashSet<int>();
            foreach (CombatantResult o in result.Outcomes)
            {
                if (m.Get(o.Id) == null) { cr.Error = "Outcome for unknown combatant " + o.Id; return cr; }
                if (!seenOutcomes.Add(o.Id)) { cr.Error = "Duplicate outcome for combatant " + o.Id; return cr; }
                if (o.Outcome == CombatOutcome.None)
                { cr.Error = "Unresolved outcome for combatant " + o.Id; return cr; }
            }
            // Every outcome Id is known and unique, so an equal count means each combatant has
            // exactly one outcome.
            if (seenOutcomes.Count != m.Combatants.Count)
            { cr.Error = "Outcomes cover " + seenOutcomes.Count + " of " + m.Combatants.Count + " combatants."; return cr; }
            foreach (string pid in enc.AllParties)
                if (state.Parties.Get(pid) == null)
                { cr.Error = "Participant party missing: " + pid; return cr; }
            // Checks, before anything is changed, the prisoner rosters that Commit may hand to the
            // player as rescued troops. These are the rosters of the parties opposite
            // result.Winner, checked when the player's party is on the winning side. Any bad stack
            // fails the whole commit, so the rescue copy in Commit never meets a malformed roster.
            if (enc.PlayerInvolved && result.Winner != WinnerSide.Neither
                && (result.EndKind == BattleEndKind.Victory || result.EndKind == BattleEndKind.Surrender))
            {
                BattleSide loser = result.Winner == WinnerSide.Attacker ? BattleSide.Attacker : BattleSide.Defender;
                if (enc.PlayerSide == loser && enc.PartiesOn(loser).Contains(state.PlayerPartyId))
                {
                    BattleSide captorSide = loser == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
                    var rescue = new Dictionary<string, long[]>(StringComparer.Ordinal);
                    long heldCount = 0;
                    foreach (string pid in enc.PartiesOn(captorSide))
                    {
                        TroopRoster held = state.Parties.Get(pid).Prisoners;
                        var unitsOnThisRoster = new HashSet<string>(StringComparer.Ordinal);
                        if (held?.Stacks == null) { cr.Error = "The defeated party has invalid prisoner records."; return cr; }
                        foreach (TroopStack stack in held.Stacks)
                        {
                            // Each stack must name a known unit that appears only once per roster,
                            // with non-negative counts and XP, at least one troop, and a finite
                            // PrisonerRecruitment between 0 and Healthy + Wounded.
                            if (stack == null || string.IsNullOrEmpty(stack.UnitId)
                                || campaign.UnitDef(stack.UnitId) == null
                                || !unitsOnThisRoster.Add(stack.UnitId)
                                || stack.Healthy < 0 || stack.Wounded < 0 || stack.Xp < 0
                                || (long)stack.Healthy + stack.Wounded <= 0
                                || double.IsNaN(stack.PrisonerRecruitment) || double.IsInfinity(stack.PrisonerRecruitment)
                                || stack.PrisonerRecruitment < 0 || stack.PrisonerRecruitment > (long)stack.Healthy + stack.Wounded)
                            { cr.Error = "The defeated party has invalid prisoner records."; return cr; }
                            long[] totals;
                            if (!rescue.TryGetValue(stack.UnitId, out totals)) rescue[stack.UnitId] = totals = new long[3];
                            totals[0] += stack.Healthy; totals[1] += stack.Wounded; totals[2] += stack.Xp;
                            // Counts are summed as long across every roster on that side, so a
                            // total past int.MaxValue is caught here rather than wrapping once it
                            // is added to a single roster.
                            heldCount += (long)stack.Healthy + stack.Wounded;
                            if (heldCount > int.MaxValue || totals[2] > int.MaxValue)
                            { cr.Error = "The rescued troop records exceed their supported capacity."; return cr; }
                        }
                    }
                }
            }
            // Validate changes no state; Commit runs it first and stops on any error.
            cr.Success = true;
            return cr;
        }

        public static CommitResult Commit(Campaign.Campaign campaign, BattleResult result)
        {
            CommitResult cr = Validate(campaign, result);
            if (!cr.Success) return cr;
            var state = campaign.State;
            CampaignRules rules = campaign.Rules;
            Encounter enc = state.Encounters.Get(result.EncounterId);
            BattleManifest m = enc.Manifest;
            RandomStream rs = state.Random.Get("battle");
            Dictionary<int, CombatOutcome> outcomes =
                result.Outcomes.ToDictionary(o => o.Id, o => o.Outcome);
            // Mutual destruction, or a result with no winner, means no side lost: no captures,
            // loot, renown, clothing or rescue.
            bool loserLost = result.EndKind != BattleEndKind.MutualDestruction &&
                             result.Winner != WinnerSide.Neither;
            // With no loser, Defender stands in as loserSide. Downed tiers are then still split by
            // side, and XP below is still awarded for them, while every loss-only step is skipped
            // through loserLost.
            BattleSide loserSide = loserLost
                ? (result.Winner == WinnerSide.Attacker ? BattleSide.Defender : BattleSide.Attacker)
                : BattleSide.Defender;
            BattleSide winnerSide = loserSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            bool loserSurrendered = result.EndKind == BattleEndKind.Surrender;

            var report = new BattleReport
            {
                EncounterId = enc.Id,
                EndKind = result.EndKind,
                Winner = (BattleSide)result.Winner,
                Simulated = result.Simulated
            };
            // Party, side and leader are captured before any party is changed below, for
            // RememberBattle.
            var playerParties = enc.AllParties
                .Select(pid => (pid, enc.SideOf(pid), state.Parties.Get(pid)?.LeaderHeroId ?? ""))
                .ToList();
            var partyReports = new Dictionary<string, PartyBattleReport>(StringComparer.Ordinal);
            foreach (string pid in enc.AllParties)
            {
                Party p = state.Parties.Get(pid);
                partyReports[pid] = new PartyBattleReport
                {
                    PartyId = pid,
                    PartyName = p.Name,
                    Side = enc.SideOf(pid)
                };
            }
            // the strongest winning party receives the prisoners and the
            // seized goods
            Party prisonerTaker = null;
            // The winner with the most troops takes the prisoners, with ties going to the lowest
            // Id in ordinal order. It stays null when no side lost.
            if (loserLost)
                prisonerTaker = enc.PartiesOn(winnerSide).Select(id => state.Parties.Get(id))
                    .Where(p => p != null).OrderByDescending(p => p.Troops.TotalTroops).ThenBy(p => p.Id,
                        StringComparer.Ordinal).FirstOrDefault();
            var takenPrisoners = new List<(string unitId, int healthy, int wounded)>();
            var capturedHeroes = new List<Hero>();
            var rescuedTroops = new TroopRoster();
            // Rescue needs a real loss, the player's own party on the winning side, and a victory
            // or surrender.
            bool playerRescue = loserLost && enc.PlayerInvolved && enc.PlayerSide == winnerSide
                && enc.PartiesOn(winnerSide).Contains(state.PlayerPartyId)
                && (result.EndKind == BattleEndKind.Victory || loserSurrendered);
            double enemyTierDowned = 0, playerSideTierDowned = 0;
            // Surgeon skill, perk and wound bonus are fixed per party before the loop. A hero
            // killed or captured during the loop therefore does not change the odds for combatants
            // processed after them.
            var surgeon = enc.AllParties.ToDictionary(id => id, id => campaign.RoleSkill(state.Parties.Get(id), PartyRole.Surgeon), StringComparer.Ordinal);
            var woundSurvivor = enc.AllParties.ToDictionary(id => id, id => campaign.HasRolePerk(state.Parties.Get(id), PartyRole.Surgeon, "perk.surgeon.survivor"), StringComparer.Ordinal);
            var woundBonus = enc.AllParties.ToDictionary(id => id, id => campaign.PartyPerk(state.Parties.Get(id), PerkEffect.WoundSurvival, null), StringComparer.Ordinal);

            // Combatants are visited in ascending Id order, so the random draws for death and
            // wound survival happen in a fixed sequence.
            foreach (Combatant c in m.Combatants.OrderBy(c => c.Id))
            {
                CombatOutcome oc = outcomes[c.Id];
                Party party = state.Parties.Get(c.PartyId);
                PartyBattleReport pr = partyReports[c.PartyId];
                bool isLoserSide = loserLost && c.Side == loserSide;
                // A downed combatant counts as having fought even if it was never marked deployed.
                if (c.EverDeployed || oc == CombatOutcome.Downed) pr.Fought++; else pr.Reserve++;
                if (oc == CombatOutcome.Downed)
                {
                    if (c.Side == loserSide) enemyTierDowned += c.Tier;
                    else playerSideTierDowned += c.Tier;
                }

                if (c.IsHero)
                {
                    Hero hero = state.Heroes.Get(c.HeroId);
                    if (hero == null) continue;
                    if (oc == CombatOutcome.Downed)
                    {
                        // A downed hero dies on a 10% roll when either the rules or the settings
                        // allow hero deaths. The player's hero never dies here.
                        if ((rules.HeroesCanDie || state.Settings.HeroesCanDie) && !hero.IsPlayer && rs.Chance(0.10))
                        {
                            KillHero(campaign, hero, party);
                            pr.Killed++;
                        }
                        else
                        {
                            // rescued on the spot, barely able to stand
                            hero.Health = Math.Min(hero.Health, 0.2);
                            if (isLoserSide && loserLost)
                            {
                                capturedHeroes.Add(hero);
                                pr.Captured++;
                            }
                            else pr.Wounded++;
                        }
                    }
                    else if (loserSurrendered && isLoserSide)
                    {
                        capturedHeroes.Add(hero);
                        pr.Captured++;
                    }
                    else if (oc == CombatOutcome.Fled) pr.Escaped++;
                }
                else
                {
                    if (oc == CombatOutcome.Downed)
                    {
                        // Survival chance is capped at 0.95, so a downed troop can always die.
                        // Example: base 0.4, surgeon skill 150 (adding 0.5), survivor perk 0.05
                        // and a bonus of 0.1 sum to 1.05, which is cut to 0.95.
                        double chance = Math.Min(0.95, rules.BaseWoundSurvival +
                            surgeon[party.Id] / 300.0 +
                            (woundSurvivor[party.Id] ? 0.05 : 0.0) +
                            woundBonus[party.Id]);
                        if (rs.Chance(chance))
                        {
                            if (isLoserSide && loserLost)
                            {
                                party.Troops.RemoveHealthy(c.UnitId, 1);
                                takenPrisoners.Add((c.UnitId, 0, 1));
                                pr.Captured++;
                            }
                            else
                            {
                                party.Troops.Wound(c.UnitId, 1);
                                pr.Wounded++;
                            }
                        }
                        else
                        {
                            party.Troops.RemoveHealthy(c.UnitId, 1);
                            pr.Killed++;
                        }
                    }
                    else if (loserSurrendered && isLoserSide)
                    {
                        party.Troops.RemoveHealthy(c.UnitId, 1);
                        takenPrisoners.Add((c.UnitId, 1, 0));
                        pr.Captured++;
                    }
                    else if (oc == CombatOutcome.Fled) pr.Escaped++;
                }
            }

            // On the losing side, a downed troop that survives is taken from the healthy count
            // straight into takenPrisoners and is never marked wounded. The Wounded counts read
            // below are therefore only troops that came into this battle already wounded. After a
            // plain victory the untouched healthy troops stay with the beaten party; after a
            // surrender they are taken too.
            if (loserLost)
                foreach (string pid in enc.PartiesOn(loserSide))
                {
                    Party party = state.Parties.Get(pid);
                    PartyBattleReport pr = partyReports[pid];
                    // a beaten or surrendered host hands over its men
                    if (result.EndKind == BattleEndKind.Victory || loserSurrendered)
                    {
                        // first the wounded, then (if it surrendered) the rest
                        foreach (TroopStack st in party.Troops.Stacks.ToList())
                        {
                            // The stack list is copied first because removing troops changes the
                            // roster.
                            int wounded = st.Wounded, healthy = loserSurrendered ? st.Healthy : 0;
                            if (wounded + healthy == 0) continue;
                            party.Troops.Remove(st.UnitId, wounded + healthy, true);
                            takenPrisoners.Add((st.UnitId, healthy, wounded));
                            pr.Captured += wounded + healthy;
                        }
                        // a hero who did not flee is taken when no longer
                        // able to fight or when the side surrendered
                        foreach (string hid in party.Troops.Heroes.ToList())
                        {
                            Hero h = state.Heroes.Get(hid);
                            // Dead, already captive or already captured heroes are skipped, so no
                            // hero is captured twice.
                            if (h == null || h.State != HeroState.Active || capturedHeroes.Contains(h)) continue;
                            // A hero is taken unless one of their combatant entries fled, and only
                            // when unable to fight or when the side surrendered.
                            if (!m.Combatants.Any(cc => cc.HeroId == hid && outcomes[cc.Id] == CombatOutcome.Fled)
                                && (!h.CanFight || loserSurrendered))
                            {
                                capturedHeroes.Add(h);
                                pr.Captured++;
                            }
                        }
                        // prisoners the losing party was holding are freed
                        int heldPrisoners = party.Prisoners.TotalTroops;
                        if (heldPrisoners > 0)
                        {
                            // a relief that has just destroyed this capturing
                            // army takes over its prisoners before they are
                            // written off
                            if (playerRescue)
                                foreach (TroopStack st in party.Prisoners.Stacks)
                                    rescuedTroops.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
                            party.Prisoners.Stacks.Clear();
                            state.AddLog(LogCategory.Battle,
                                heldPrisoners + " prisoners held by " + party.Name + " were freed.", party.Id);
                        }
                        // ReleaseHero edits this list, so it is iterated over a copy and then
                        // cleared.
                        foreach (string hid in party.Prisoners.Heroes.ToList())
                            ReleaseHero(campaign, state.Heroes.Get(hid), "freed after the battle");
                        party.Prisoners.Heroes.Clear();
                    }
                }

            // horses break under their riders like anything else on the field
            var mountOutcomesByHero = result.Outcomes.ToDictionary(o => o.Id, o => o.MountOutcome);
            var mountRs = state.Random.Get("horses");
            foreach (Combatant mounted in m.Combatants.Where(c => c.IsHero && c.Mount != null).OrderBy(c => c.Id))
            {
                Hero rider = state.Heroes.Get(mounted.HeroId);
                if (rider == null) continue;
                campaign.ApplyHorseBattleOutcome(mounted, outcomes[mounted.Id],
                    mountOutcomesByHero.TryGetValue(mounted.Id, out CombatOutcome mountOutcome)
                        ? mountOutcome : CombatOutcome.None,
                    capturedHeroes.Contains(rider), rider.State == HeroState.Dead,
                    loserLost && mounted.Side == winnerSide, result.Simulated, mountRs,
                    report.Lines, prisonerTaker);
            }

            // the losing host's supplies and herd change hands together
            // with its captives
            if (loserLost && (result.EndKind == BattleEndKind.Victory || loserSurrendered))
                foreach (string id in enc.PartiesOn(loserSide))
                {
                    Party p = state.Parties.Get(id);
                    string cargoLoot = campaign.SeizeCargo(p, prisonerTaker);
                    if (cargoLoot.Length > 0) report.Lines.Add(cargoLoot);
                    string herd = campaign.SeizeHerd(p, p.Troops.Heroes.Where(hid =>
                            !capturedHeroes.Any(h => h.Id == hid)).ToList());
                    if (herd.Length > 0) report.Lines.Add(herd);
                }

            if (prisonerTaker != null)
            {
                // the wounded are secured first, then the healthy, as far as
                // the captor has room; the rest are let go
                int prisonerLimit = campaign.PrisonerLimit(prisonerTaker);
                int taken = 0, released = 0;
                foreach (var (unitId, healthy, wounded) in takenPrisoners)
                {
                    // Room is recomputed for every entry from the captor's current prisoner count,
                    // so earlier entries use up space first. Example: limit 10, already holding 7,
                    // entry of 2 healthy and 2 wounded gives room 3; both wounded and 1 healthy
                    // are kept, and 1 is released.
                    int room = Math.Max(0, prisonerLimit - prisonerTaker.Prisoners.TotalTroops);
                    int keptWounded = Math.Min(wounded, room);
                    room -= keptWounded;
                    int keptHealthy = Math.Min(healthy, room);
                    if (keptWounded + keptHealthy > 0)
                        prisonerTaker.Prisoners.Add(unitId, keptHealthy, keptWounded, 0);
                    taken += keptWounded + keptHealthy;
                    released += healthy + wounded - keptWounded - keptHealthy;
                }
                partyReports[prisonerTaker.Id].PrisonersTaken += taken;
                if (released > 0)
                    report.Lines.Add(released + " captives were released: " + prisonerTaker.Name + " cannot hold more prisoners.");
                // Captures are made with companion recovery deferred. RecoverSeparatedCompanions
                // then runs once, after every capture, instead of once per hero. prisonerTaker is
                // only set when a side lost, so captured heroes are never imprisoned otherwise.
                foreach (Hero h in capturedHeroes)
                    CaptureHero(campaign, h, prisonerTaker, deferCompanionRecovery: true);
            }
            campaign.RecoverSeparatedCompanions();

            var survivingWinners = loserLost
                ? enc.PartiesOn(winnerSide).Select(id => state.Parties.Get(id)).ToList()
                : new List<Party>();
            if (loserLost)
            {
                // Loot grows with the tiers the winners downed, for example 12 tiers at 10 per
                // tier gives 120, before half of each loser's gold is added.
                long loot = (long)Math.Round(enemyTierDowned * rules.LootPerEnemyTier);
                foreach (string pid in enc.PartiesOn(loserSide))
                {
                    Party lp = state.Parties.Get(pid);
                    if (lp.Gold > 0 && (result.EndKind == BattleEndKind.Victory || loserSurrendered))
                    {
                        // Integer halving; with 7 gold, 3 is taken and 4 stays. Gold is only taken
                        // after a victory or surrender, not after a retreat.
                        long taken = lp.Gold / 2;
                        lp.Gold -= taken;
                        loot += taken;
                    }
                }
                // Each winner counts at least 1 fought combatant, so totalFought is only 0 when
                // there are no winners. Example: 100 loot with Fought of 3 and 1 gives shares of
                // 75 and 25.
                int totalFought = survivingWinners.Sum(p => Math.Max(1, partyReports[p.Id].Fought));
                foreach (Party wp in survivingWinners.OrderBy(p => p.Id, StringComparer.Ordinal))
                {
                    long share = totalFought == 0 ? 0 : loot * Math.Max(1, partyReports[wp.Id].Fought) / totalFought;
                    partyReports[wp.Id].Loot = share;
                    Clan clan = state.Clans.Get(wp.ClanId);
                    if (share > 0)
                    {
                        // The player's, lord, vassal and siege-defender parties of non-bandit clans
                        // are paid through the clan ledger. Every other winner keeps its share as
                        // party gold.
                        if (clan != null && !clan.IsBandit &&
                            (wp.Kind == PartyKind.Player || wp.Kind == PartyKind.Lord || wp.Kind == PartyKind.Vassal ||
                             wp.Kind == PartyKind.SiegeDefender))
                            state.Transact(clan, share, LedgerAccount.Loot, "Battle loot " + enc.Id);
                        else wp.Gold += share;
                    }
                    wp.Morale = Math.Min(100, wp.Morale + 6);
                    if (clan != null && !clan.IsBandit && survivingWinners.Count > 0)
                    {
                        // Renown is split evenly across the winning parties, then scaled by the
                        // party's own perk. A negative perk value is treated as 0.
                        double renown = rules.RenownPerEnemyTier * enemyTierDowned / survivingWinners.Count
                            * (1.0 + Math.Max(0.0, campaign.PartyPerk(wp, PerkEffect.BattleRenown)));
                        clan.Renown += renown;
                        partyReports[wp.Id].Renown = renown;
                    }
                }
                foreach (string pid in enc.PartiesOn(loserSide))
                {
                    Party lp = state.Parties.Get(pid);
                    lp.Morale = Math.Max(0, lp.Morale - 10);
                }
            }
            // the player's party strips clothing from the fallen enemy troops
            if (loserLost)
            {
                Party player = survivingWinners.FirstOrDefault(p => p.Id == state.PlayerPartyId);
                if (player != null && player.State != PartyState.Disbanded &&
                    (result.EndKind == BattleEndKind.Victory || loserSurrendered))
                {
                    var downedUnits = m.Combatants
                        .Where(c => c.Side == loserSide && !c.IsHero && outcomes[c.Id] == CombatOutcome.Downed)
                        .OrderBy(c => c.Id).Select(c => c.UnitId);
                    string clothingLoot = campaign.LootClothing(player, downedUnits);
                    if (clothingLoot.Length > 0) report.Lines.Add(clothingLoot);
                }
            }

            // Each side's XP comes from the tiers of the side opposite it that went down. A side
            // with no parties gets 0.
            AwardXp(campaign, enc, m, outcomes, BattleSide.Attacker,
                enc.AttackerParties.Count == 0 ? 0 : loserSide == BattleSide.Attacker ? playerSideTierDowned : enemyTierDowned,
                partyReports, result.Credits);
            AwardXp(campaign, enc, m, outcomes, BattleSide.Defender,
                enc.DefenderParties.Count == 0 ? 0 : BattleSide.Defender == loserSide ? playerSideTierDowned : enemyTierDowned,
                partyReports, result.Credits);

            long disengageUntil = state.Clock.Minute + (long)(rules.DisengageHours * 60.0);
            foreach (string pid in enc.AllParties)
            {
                Party p = state.Parties.Get(pid);
                p.EncounterId = "";
                if (p.State == PartyState.Engaged) p.State = PartyState.Active;
                // Engage orders aimed at any participant are cleared; other orders are kept.
                if (p.Order?.Kind == OrderKind.Engage && enc.AllParties.Contains(p.Order.TargetId))
                    campaign.ClearOrder(p);
                // Losers, or every party when no side lost, cannot be engaged again until the
                // window ends. Example: 1.5 disengage hours gives 90 minutes. Winners get no
                // window.
                if ((loserLost && enc.SideOf(pid) == loserSide) || !loserLost)
                    p.DisengagedUntilMinute = disengageUntil;
                // HandleLeaderLoss may already have destroyed the party and cleared its troops.
                // The emptiness check below can then call DestroyParty a second time, which
                // returns early for a party already Destroyed.
                HandleLeaderLoss(campaign, p, partyReports[pid]);
                // Siege defenders are never destroyed for being empty. The player's party is
                // disbanded instead of destroyed.
                if (p.Kind != PartyKind.SiegeDefender && p.State != PartyState.Disbanded && p.Troops.IsEmpty)
                {
                    // the player's emptied party is disbanded (its herd
                    // seized) rather than destroyed
                    if (pid == state.PlayerPartyId)
                    {
                        string herd = campaign.SeizeHerd(p);
                        if (herd.Length > 0) report.Lines.Add(herd);
                        p.State = PartyState.Disbanded;
                        p.Cargo.Clear();
                        p.Equipment?.Clear();
                        p.Food = 0;
                    }
                    else DestroyParty(campaign, p, "defeated");
                    partyReports[pid].Destroyed = true;
                }
            }
            enc.Phase = EncounterPhase.Committed;
            campaign.ReconcileMilitaryParties();
            // ReconcileMilitaryParties may end parties after the loop above, so each report's
            // Destroyed flag is refreshed from the final state.
            foreach (var pr in partyReports.Values)
            {
                Party ended = state.Parties.Get(pr.PartyId);
                if (ended == null) continue;
                if (ended.State == PartyState.Destroyed || ended.State == PartyState.Disbanded)
                    pr.Destroyed = true;
            }
            // Marking the encounter as committed makes any later Validate of the same encounter
            // fail as a duplicate.
            state.CommittedEncounters.Add(enc.Id);
            report.Parties = partyReports.Values.ToList();
            enc.ResultSummary = Summarize(campaign, enc, result, report);
            report.Lines.Insert(0, enc.ResultSummary);
            state.AddLog(LogCategory.Battle, enc.ResultSummary, enc.AllParties.ToArray());
            if (enc.PlayerInvolved)
            {
                Hero playerHero = state.PlayerHero;
                report.PlayerWon = loserLost && enc.PlayerSide == winnerSide;
                report.PlayerCaptured = playerHero != null && playerHero.State == HeroState.Captive;
                Party playerParty = state.PlayerParty;
                // Rescued troops are offered only when the player is free, leading an active
                // party, and listed in it exactly once.
                if (playerRescue && !report.PlayerCaptured &&
                    state.Player.Activity != PlayerActivity.Captive &&
                    playerParty != null && playerParty.State == PartyState.Active &&
                    playerHero != null && playerHero.State == HeroState.Active && playerHero.PartyId == playerParty.Id &&
                    playerParty.Troops.Heroes.Count(id => id == playerHero.Id) == 1)
                {
                    report.RescuedTroops = rescuedTroops;
                    report.RescueMinute = state.Clock.Minute;
                    report.RescuePosition = playerParty.Position;
                    if (rescuedTroops.TotalTroops > 0) report.Lines.Add(rescuedTroops.TotalTroops + " rescued troops are waiting on you.");
                }
                campaign.AcknowledgeReport();
                state.Player.LastReport = report;
                state.Player.LastReportSeen = false;
                state.Player.PendingEncounterId = "";
                // A captured player keeps the Captive activity set by CaptureHero.
                if (!report.PlayerCaptured && state.Player.Activity != PlayerActivity.Captive)
                    state.Player.Activity = PlayerActivity.Idle;
                campaign.Raise(CampaignEventKind.BattleCommitted, enc.ResultSummary, true, enc.Id);
                campaign.RememberBattle(enc, playerParties, report.PlayerWon, loserLost);
                if (loserLost) campaign.CompanionsReactToBattle(report.PlayerWon);
            }
            campaign.RecordPoliticalBattleInfluence(enc, result, report);
            campaign.CompleteSiegeBattle(enc, result, report);
            campaign.CompleteSiegeSortie(enc, result, report);
            campaign.RecordContractBattle(enc, result, report);
            campaign.CompleteHideoutRaid(enc, result, report);
            campaign.RecordQuestBattle(enc, result, report);
            campaign.ReconcileCaravans();
            campaign.PruneEncounters();
            campaign.StartPendingKeepBattles();
            state.Touch();
            return new CommitResult { Success = true, Report = report };
        }

        private static void AwardXp(Campaign.Campaign campaign, Encounter enc, BattleManifest m,
            Dictionary<int, CombatOutcome> outcomes, BattleSide side,
            double enemyTierDowned, Dictionary<string, PartyBattleReport> reports,
            List<HeroBattleCredit> credits = null)
        {
            CampaignRules rules = campaign.Rules;
            CampaignState state = campaign.State;
            var sideCombatants = m.OnSide(side).ToList();
            // A side with no combatants, or one that downed nothing, gets no XP at all.
            if (sideCombatants.Count == 0 || enemyTierDowned <= 0) return;
            double total = enemyTierDowned * rules.XpPerEnemyTier;
            // Heroes and downed troops count in the weight but take no troop share below, so their
            // part of the total is not handed to others. Example: 3 deployed combatants and 1
            // reserve at factor 0.5 give a weight of 3.5, and each surviving deployed troop gets
            // total / 3.5.
            double deployedWeight = sideCombatants.Sum(c => c.EverDeployed ? 1.0 : rules.ReserveXpFactor);
            var perTroop = new Dictionary<(string, string), double>();
            foreach (Combatant c in sideCombatants)
            {
                if (c.IsHero || outcomes[c.Id] == CombatOutcome.Downed || deployedWeight <= 0 || total <= 0) continue;
                double w = c.EverDeployed ? 1.0 : rules.ReserveXpFactor;
                var key = (c.PartyId, c.UnitId);
                perTroop.TryGetValue(key, out double cur);
                perTroop[key] = cur + total * w / deployedWeight;
            }
            foreach (var e in perTroop.OrderBy(k => k.Key.Item1, StringComparer.Ordinal)
                                     .ThenBy(k => k.Key.Item2, StringComparer.Ordinal))
            {
                Party pp = state.Parties.Get(e.Key.Item1);
                int xp = (int)Math.Round(e.Value * (1.0 + Math.Max(0.0,
                    campaign.PartyPerk(pp, PerkEffect.TroopBattleXp))));
                pp?.Troops.AddXp(e.Key.Item2, xp);
                if (pp != null) reports[pp.Id].Xp += xp;
            }
            // Tactics and leadership go only to the leader of the first listed party on the side.
            Party party = state.Parties.Get(enc.PartiesOn(side).FirstOrDefault() ?? "");
            Hero leader = state.Heroes.Get((party != null ? party.LeaderHeroId : null) ?? "");
            if (leader != null)
            {
                campaign.GrantSkillExperience(leader, "tactics", enemyTierDowned * 2.0, false);
                campaign.GrantSkillExperience(leader, "leadership", enemyTierDowned, false);
            }
            // each hero who fought gains experience from the enemy toll
            const double battleToll = 5.0;
            // Rounds half to even, so 9.3 tiers give 47 but 9.1 give 46. The result is clamped so
            // the int conversion cannot overflow.
            int heroXp = (int)Math.Min(2147483647.0, Math.Round(enemyTierDowned * battleToll));
            var trained = new HashSet<string>(StringComparer.Ordinal);
            // A hero with several combatant entries is rewarded once, by the first entry on this
            // side.
            foreach (Combatant c in sideCombatants.Where(c => c.IsHero && c.EverDeployed)
                                         .GroupBy(c => c.HeroId).Select(g => g.First()))
            {
                Hero hero = state.Heroes.Get(c.HeroId);
                if (hero == null) continue;
                trained.Add(hero.Id);
                long before = hero.Xp;
                campaign.GrantHeroExperience(hero, heroXp);
                campaign.TrainBattleSkills(c, hero, enemyTierDowned,
                    credits?.FirstOrDefault(x => x.HeroId == hero.Id), true);
                // Reports the actual change in hero XP, never less than 0, rather than the amount
                // granted.
                reports[c.PartyId].HeroXp += Math.Max(0, hero.Xp - before);
            }
            // a credited player hero who did not fight as a combatant is
            // still trained from the credit
            if (credits != null && enc.PlayerInvolved && enc.PlayerSide == side)
                foreach (HeroBattleCredit c in credits)
                {
                    // Only a possessed credit for the player hero who was not already trained as a
                    // combatant is used here.
                    if (!c.Possessed || c.HeroId != state.PlayerHeroId || trained.Contains(c.HeroId)) continue;
                    Hero hero = state.PlayerHero;
                    long before = hero?.Xp ?? 0;
                    campaign.TrainBattleSkills(null, hero, enemyTierDowned, c, false);
                    Party player = state.PlayerParty;
                    if (hero != null && player != null && reports.TryGetValue(player.Id, out PartyBattleReport pr))
                        pr.HeroXp += Math.Max(0, hero.Xp - before);
                }
        }

        /// <summary>
        /// A party that lost its leader scatters (or, for a caravan, is lost
        /// whole). Applied at battle commit.
        /// </summary>
        private static void HandleLeaderLoss(Campaign.Campaign campaign, Party p, PartyBattleReport pr)
        {
            // parties backed by a military record are left to their own
            // reconciliation
            if (campaign.MilitaryPartyFor(p) != null) return;
            CampaignState state = campaign.State;
            // Only lord and caravan parties with a recorded leader can lose one.
            if ((p.Kind != PartyKind.Lord && p.Kind != PartyKind.Caravan) || string.IsNullOrEmpty(p.LeaderHeroId)) return;
            Hero leader = state.Heroes.Get(p.LeaderHeroId);
            // A leader who is captive, dead, missing or no longer listed among the party's heroes
            // counts as lost.
            bool stillLeading = leader != null && leader.State == HeroState.Active && p.Troops.Heroes.Contains(leader.Id);
            if (stillLeading) return;
            if (p.Kind == PartyKind.Caravan)
            {
                // if the leader is gone the escort scatters and the caravan
                // is lost
                int lost = p.Troops.TotalTroops;
                p.Troops.Stacks.Clear();
                DestroyParty(campaign, p, "caravan leader lost");
                if (lost > 0)
                    state.AddLog(LogCategory.Battle, lost + " guards of " + p.Name + " scattered after losing their leader.", p.Id);
                pr.Destroyed = true;
                return;
            }
            Settlement home = state.Settlements.Get(p.HomeSettlementId);
            int returned = 0;
            // Troops and prisoners go to the home garrison only when the home is still owned by
            // the party's clan; otherwise all of them scatter.
            if (home != null && home.OwnerClanId == p.ClanId)
            {
                foreach (TroopStack st in p.Troops.Stacks) { home.Garrison.Add(st.UnitId, st.Healthy, st.Wounded); returned += st.Total; }
                foreach (TroopStack st in p.Prisoners.Stacks) home.Prisoners.Add(st.UnitId, st.Healthy, st.Wounded);
            }
            // Computed before the rosters are cleared on the next line.
            int scattered = p.Troops.TotalTroops - returned;
            p.Troops.Stacks.Clear(); p.Prisoners.Stacks.Clear();
            foreach (string hid in p.Troops.Heroes.ToList())
            {
                Hero h = state.Heroes.Get(hid);
                if (h == null || h.PartyId != p.Id) continue;
                if (h.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(h, p.Position, "their party lost its leader");
                else { h.PartyId = ""; h.SettlementId = p.HomeSettlementId; }
            }
            p.Troops.Heroes.Clear();
            // Prisoner heroes are still on the party here; DestroyParty releases them.
            DestroyParty(campaign, p, returned > 0 ? "leader lost; " + returned + " troops returned to " + (home != null ? home.Name : null) : "leader lost");
            if (scattered > 0)
                state.AddLog(LogCategory.Battle, scattered + " troops of " + p.Name + " scattered after losing their leader.", p.Id);
            pr.Destroyed = true;
        }

        /// <summary>Removes a party from the world entirely.</summary>
        public static void DestroyParty(Campaign.Campaign campaign, Party p, string reason)
        {
            CampaignState state = campaign.State;
            // idempotent
            if (p.State == PartyState.Destroyed) return;
            p.State = PartyState.Destroyed;
            p.EncounterId = "";
            p.RoleAssignments?.Clear();
            p.Cargo?.Clear();
            p.Equipment?.Clear();
            p.Food = 0;
            // a merchant's ready gold went somewhere with its caravan
            if (p.Kind == PartyKind.Caravan) p.Gold = 0;
            campaign.ClearOrder(p);
            // Only heroes whose PartyId still points here are moved; the list is copied because
            // sheltering may change it.
            foreach (string hid in p.Troops.Heroes.ToList())
            {
                Hero h = state.Heroes.Get(hid);
                if (h == null || h.PartyId != p.Id) continue;
                if (h.Occupation == HeroOccupation.Companion) campaign.ShelterCompanion(h, p.Position, "their party was destroyed");
                else { h.PartyId = ""; h.SettlementId = p.HomeSettlementId; }
            }
            p.Troops.Heroes.Clear();
            foreach (string hid in p.Prisoners.Heroes.ToList())
                ReleaseHero(campaign, state.Heroes.Get(hid), "freed when their captors were destroyed");
            p.Prisoners.Heroes.Clear();
            p.Prisoners.Stacks.Clear();
            state.PlayerSightings.Remove(p.Id);
            state.AddLog(LogCategory.Battle, p.Name + " was destroyed (" + reason + ").", p.Id);
        }

        /// <summary>
        /// Puts a hero into captivity, held as a prisoner by the capturing
        /// party.
        /// </summary>
        public static void CaptureHero(Campaign.Campaign campaign, Hero hero, Party captor,
                                       bool deferCompanionRecovery = false)
        {
            if (hero == null || captor == null) return;
            if (hero.State == HeroState.Dead) return;
            // Capturing a hero already held by the same captor does nothing.
            if (hero.State == HeroState.Captive && hero.CaptorPartyId == captor.Id) return;
            CampaignState state = campaign.State;
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            // The hero is removed from any previous captor, party or settlement, so they are held
            // in one place only.
            state.Parties.Get(hero.CaptorPartyId)?.Prisoners.Heroes.Remove(hero.Id);
            state.Settlements.Get(hero.CaptorSettlementId)?.Prisoners.Heroes.Remove(hero.Id);
            Party oldParty = state.Parties.Get(hero.PartyId);
            if (oldParty != null) oldParty.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = "";
            hero.SettlementId = "";
            hero.State = HeroState.Captive;
            hero.CaptorPartyId = captor.Id;
            hero.CaptorSettlementId = "";
            hero.CaptiveSinceMinute = state.Clock.Minute;
            if (!captor.Prisoners.Heroes.Contains(hero.Id)) captor.Prisoners.Heroes.Add(hero.Id);
            state.AddLog(LogCategory.Captivity, hero.Name + " was taken prisoner by " + captor.Name + ".", hero.Id, captor.Id);
            if (captor.Id == state.PlayerPartyId) campaign.RememberHero(hero, "captured");
            if (hero.IsPlayer)
            {
                state.Player.Activity = PlayerActivity.Captive;
                state.Player.CaptorPartyId = captor.Id;
                state.Player.CaptorSettlementId = "";
                state.Player.CaptiveSinceMinute = state.Clock.Minute;
                bool banditCaptor = state.Clans.Get(captor.ClanId)?.IsBandit ?? false;
                // A bandit captor uses the bandit limit on captivity days; every other captor uses
                // the lord limit.
                state.Player.CaptivityMaxDays = banditCaptor
                    ? campaign.Rules.BanditMaxCaptivityDays
                    : campaign.Rules.LordMaxCaptivityDays;
                Party playerParty = state.PlayerParty;
                // A captured player loses their troops, prisoners, cargo and food, and the party
                // is disbanded.
                if (playerParty != null && playerParty.State != PartyState.Destroyed)
                {
                    playerParty.Troops.Stacks.Clear();
                    playerParty.Prisoners.Stacks.Clear();
                    campaign.SeizeCargo(playerParty, captor);
                    playerParty.Food = 0;
                    playerParty.State = PartyState.Disbanded;
                    campaign.ClearOrder(playerParty);
                }
                campaign.Raise(CampaignEventKind.Captured, captor.Name + " has taken you prisoner.",
                    true, captor.Id);
                if (!deferCompanionRecovery) campaign.RecoverSeparatedCompanions();
            }
            // With deferral, the caller runs these reconciliations once after all captures.
            if (!deferCompanionRecovery && oldParty != null && oldParty.Kind == PartyKind.Caravan)
                campaign.ReconcileCaravans();
            if (!deferCompanionRecovery) campaign.ReconcileMilitaryParties();
        }

        /// <summary>Releases a held hero back into the world.</summary>
        public static void ReleaseHero(Campaign.Campaign campaign, Hero hero, string reason)
        {
            // Only captives can be released; any other hero is left as is.
            if (hero == null || hero.State != HeroState.Captive) return;
            CampaignState state = campaign.State;
            Party captor = state.Parties.Get(hero.CaptorPartyId);
            if (captor != null) captor.Prisoners.Heroes.Remove(hero.Id);
            Settlement cell = state.Settlements.Get(hero.CaptorSettlementId);
            if (cell != null) cell.Prisoners.Heroes.Remove(hero.Id);
            // Release position falls back from the captor party, to the holding settlement, to the
            // player's party, to Vec2.Zero.
            Vec2 pos = captor != null ? captor.Position
                       : (cell != null ? cell.Position : (state.PlayerParty != null ? state.PlayerParty.Position : Vec2.Zero));
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            hero.State = HeroState.Active;
            hero.PartyId = "";
            hero.CaptorPartyId = "";
            hero.CaptorSettlementId = "";
            if (hero.IsPlayer)
                campaign.OnPlayerReleased(reason);
            else if (hero.Occupation == HeroOccupation.Companion)
                campaign.ShelterCompanion(hero, pos, reason);
            else
            {
                // A released lord goes to the first settlement owned by their clan, or to none.
                Settlement home = state.Settlements.FirstOrDefault(s => s.OwnerClanId == hero.ClanId);
                hero.SettlementId = home != null ? home.Id : "";
                state.AddLog(LogCategory.Captivity, hero.Name + " was released (" + reason + ").", hero.Id);
            }
        }

        private static void KillHero(Campaign.Campaign campaign, Hero hero, Party party)
        {
            CampaignState state = campaign.State;
            hero.State = HeroState.Dead;
            // The loss is logged only when something was actually equipped.
            if (hero.Loadout != null && (hero.Loadout.SlotItems().Any() ||
                                        (hero.Loadout.Clothing != null &&
                                         hero.Loadout.Clothing.Values.Any(w => !string.IsNullOrEmpty(w?.PieceId)))))
                state.AddLog(LogCategory.Economy, hero.Name + "'s equipped items were lost with them.", hero.Id);
            // Crafted weapons carried by the dead hero are removed from the smithing record before
            // the loadout is dropped.
            foreach (string id in hero.Loadout?.SlotItems().ToList() ?? new List<string>())
                if (Smithing.IsCraftedId(id)) state.Smithing?.Weapons?.Remove(id);
            hero.Loadout = null;
            campaign.ClearHeroRoleAssignments(hero.Id);
            campaign.ClearHeroGovernorAssignments(hero.Id);
            if (party != null) party.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = "";
            hero.SettlementId = "";
            state.AddLog(LogCategory.Battle, hero.Name + " has fallen in battle.", hero.Id);
            campaign.OnHeroDied(hero);
        }

        private static string Summarize(Campaign.Campaign campaign, Encounter enc,
                                        BattleResult result, BattleReport report)
        {
            string Names(BattleSide s)
                => string.Join(" & ", enc.PartiesOn(s).Select(
                    id => campaign.State.Parties.Get(id)?.Name ?? id));
            // Losses count killed, wounded and captured, not those who fled.
            int Losses(BattleSide s)
                => report.Parties.Where(p => p.Side == s).Sum(p => p.Killed + p.Wounded + p.Captured);
            string simulated = result.Simulated ? " (simulated)" : "";
            switch (result.EndKind)
            {
                case BattleEndKind.MutualDestruction:
                    return Names(BattleSide.Attacker) + " and " + Names(BattleSide.Defender) +
                           " destroyed each other" + simulated + ".";
                case BattleEndKind.Retreat:
                    return string.Format("{0} retreated from {1}{2}. Losses {3} / {4}.",
                        Names(result.LosingSide), Names(result.LosingSide == BattleSide.Attacker
                            ? BattleSide.Defender : BattleSide.Attacker), simulated,
                        Losses(BattleSide.Attacker), Losses(BattleSide.Defender));
                case BattleEndKind.Surrender:
                    return Names(result.LosingSide) + " surrendered to " +
                           Names(result.LosingSide == BattleSide.Attacker
                               ? BattleSide.Defender : BattleSide.Attacker) + ".";
                // Covers victories and any end kind without its own wording.
                default:
                    string wins = result.Winner == WinnerSide.Attacker
                        ? Names(BattleSide.Attacker) : Names(BattleSide.Defender);
                    string loses = result.Winner == WinnerSide.Attacker
                        ? Names(BattleSide.Defender) : Names(BattleSide.Attacker);
                    return string.Format("{0} defeated {1}{2}. Losses {3} / {4}.",
                        wins, loses, simulated, Losses(BattleSide.Attacker), Losses(BattleSide.Defender));
            }
        }
    }
}
