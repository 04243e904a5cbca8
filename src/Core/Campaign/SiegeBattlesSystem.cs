/*
 * Runs a siege's assault from start to finish. CreateSiegeEncounter moves the garrison and militia
 * into two temporary defender parties, zeroes the settlement's own defender records and gathers
 * nearby warbands into an encounter. SiegeBattleValidation then checks that the siege, the zeroed
 * records and every roster still match that reservation before a result is committed.
 * CompleteSiegeBattle or CancelSiegeBattle settles the outcome. Both hand the reserved troops,
 * prisoners, goods and gold back through RestoreSiegeDefenders, then remove the temporary parties
 * and clear the siege's reservation ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
namespace TabsBannerlord.Core.Campaign {
internal sealed class SiegeBattlesSystem {
    /// <summary>
    /// The host campaign; every state, content and rule lookup here goes through it.
    /// </summary>
    private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
    internal SiegeBattlesSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
    private global::TabsBannerlord.Core.Content.ContentDatabase Content { get { return C.Content; } }
    private global::TabsBannerlord.Core.World.NavGrid Nav { get { return C.Nav; } }
    private global::TabsBannerlord.Core.Content.CampaignRules Rules { get { return C.Rules; } }
    private global::TabsBannerlord.Core.State.CampaignState State { get { return C.State; } }

/// <summary>
/// An assault and a surrender share one path; the flag only changes the camp check, skips the keep
/// guard and decides whether the result is committed at once.
/// </summary>
public CommandResult BeginSiegeAssault(SiegeState siege) { return CreateSiegeEncounter(siege, false); }
public CommandResult SurrenderSiegeDefenders(SiegeState siege) { return CreateSiegeEncounter(siege, true); }

internal CommandResult CreateSiegeEncounter(SiegeState siege, bool surrender) {
    // The siege must still be registered and in the Ready stage; any other stage means an assault
    // is already reserved or the siege has moved on.
    if (siege == null || State.Sieges == null || !State.Sieges.Contains(siege) || siege.Stage != SiegeStage.Ready) return CommandResult.Fail("The siege isn't ready for an assault.");
    // An empty reason means the camp may proceed; any other text is returned as the failure.
    string reason = surrender ? C.SurrenderCampReason(siege) : C.SiegeCampReason(siege, true);
    if (reason.Length > 0) return CommandResult.Fail(reason);
    // Rejects a stored policy value that names no SiegeCapturePolicy member.
    if (!Enum.IsDefined(typeof(SiegeCapturePolicy), siege.CapturePolicy)) return CommandResult.Fail("Unknown occupation policy.");
    var settlement = State.Settlements.Get(siege.SettlementId);
    var besieger = State.Parties.Get(siege.BesiegerPartyId);
    // Only towns and castles can be assaulted, and only if the owner recorded when the siege began
    // still holds the place.
    if (settlement == null || settlement.OwnerClanId != siege.OwnerClanId || (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle)) return CommandResult.Fail("The place has changed hands.");
    var ownerClan = State.Clans.Get(siege.OwnerClanId);
    var attackClan = besieger == null ? null : State.Clans.Get(besieger.ClanId);
    if (besieger == null || besieger.State != PartyState.Ready || C.MilitaryPartyReserved(besieger.Id) || !string.IsNullOrEmpty(besieger.EncounterId)
        || C.PartyCombatants(besieger) == 0 || Vec2.Distance(besieger.Position, settlement.Position) > Rules.ContactRadius || ownerClan == null || attackClan == null || !State.AreHostile(attackClan, ownerClan))
        return CommandResult.Fail("A free hostile warband must hold the siege camp.");
    // The long cast keeps the sum check from overflowing when both militia counts are large.
    if (settlement.Garrison == null || settlement.Garrison.Heroes.Count != 0 || settlement.Militia < 0 || settlement.WoundedMilitia < 0
        || (long)settlement.Militia + settlement.WoundedMilitia > int.MaxValue) return CommandResult.Fail("The settlement's defender records cannot be reserved.");
    // The militia troop is the culture's basic troop, or empty if the culture is unknown; it is
    // only required when some militia exists.
    string militiaUnitId = Content.Cultures.Get(settlement.CultureId)?.BasicTroop ?? "";
    if ((settlement.Militia > 0 || settlement.WoundedMilitia > 0) && C.UnitDef(militiaUnitId) == null) return CommandResult.Fail("The settlement has no valid militia troop definition.");
    var player = State.PlayerParty;
    // If the player's own free warband could defend the place, a surrender is refused so the
    // player makes the choice. This holds when the warband is of the owner's faction, hostile to
    // the besieger, and either inside the settlement or ready within the join radius.
    if (surrender && player != null && player.Id != besieger.Id && !C.MilitaryPartyReserved(player.Id) && string.IsNullOrEmpty(player.EncounterId) && player.DisengagedUntilMinute <= State.Clock.Minute
        && C.PartyCombatants(player) > 0 && State.FactionOf(State.Clans.Get(player.ClanId)) == State.FactionOf(ownerClan) && State.AreHostile(player, besieger)
        && ((player.State == PartyState.InSettlement && player.CurrentSettlementId == settlement.Id)
            || (player.State == PartyState.Ready && Vec2.Distance(player.Position, settlement.Position) <= Rules.JoinBattleRadius)))
        return CommandResult.Fail("The player must decide whether to surrender their defense.");

    var e = new Encounter { Id = State.Ids.Allocate("enc"), CreatedAtMinute = State.Clock.Minute, Kind = EncounterKind.Siege,
        Position = settlement.Position, SiegeId = siege.Id, InitiatorPartyId = besieger.Id, Biome = Nav.TerrainAt(settlement.Position).Biome };
    // A surrender, or a siege flagged with no keep battle, reserves no keep guard, so a later win
    // captures the place at once.
    var keepGuard = surrender || siege.NoKeepBattle ? new TroopRoster() : C.SiegeSortiesSystem.KeepGuard(settlement);
    // The garrison party takes the settlement's own roster object; the next steps give the
    // settlement fresh empty records, so the troops are handed over rather than copied.
    var garrison = SiegeDefender(settlement, "garrison", settlement.Garrison);
    var militia = SiegeDefender(settlement, "militia", new TroopRoster());
    // Militia become real troop stacks with no experience; each entry gives the unit, its healthy
    // count and its wounded count.
    foreach (var kv in C.MilitiaTroops(settlement, settlement.Militia, settlement.WoundedMilitia)) militia.Troops.Add(kv.Key, kv.Value.Key, kv.Value.Value, 0);
    // These zeroed records are what SiegeBattleValidation later expects to find untouched.
    settlement.Garrison = new TroopRoster();
    settlement.Militia = 0;
    settlement.WoundedMilitia = 0;
    State.Parties.Add(garrison);
    State.Parties.Add(militia);
    e.AttackerParties.Add(besieger.Id);
    e.DefenderParties.Add(garrison.Id);
    e.DefenderParties.Add(militia.Id);
    // Ordinal id order makes the join order, and so the side lists, the same on every run.
    foreach (var party in State.Parties.OrderBy(p => p.Id, StringComparer.Ordinal)) {
        // Skips the besieger, other temporary defenders, reserved or busy parties, disengaged
        // parties and parties with no combatants.
        if (party.Id == besieger.Id || party.Kind == PartyKind.SiegeDefender || C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId)
            || party.DisengagedUntilMinute > State.Clock.Minute || C.PartyCombatants(party) == 0) continue;
        bool here = (party.State == PartyState.InSettlement && party.CurrentSettlementId == settlement.Id)
            || (C.IsInterceptable(party) && Vec2.Distance(party.Position, settlement.Position) <= Rules.JoinBattleRadius);
        if (!here) continue;
        var clan = State.Clans.Get(party.ClanId);
        if (clan == null) continue;
        // Only the player party's chosen aid side is consulted; AI parties join by their relations
        // alone.
        var aid = party.Id == State.PlayerPartyId ? C.AidingSiege(settlement.Id) : null;
        // Order matters: the besieger's allies hostile to the owner come first, then the owner's
        // faction hostile to the besieger, and only then the player's aid choice. An aid choice
        // counts only if the player is not hostile to the side being helped. A party that fits
        // none stays out.
        if (State.AreAllied(party, besieger) && State.AreHostile(clan, ownerClan)) e.AttackerParties.Add(party.Id);
        else if (State.FactionOf(clan) == State.FactionOf(ownerClan) && State.AreHostile(party, besieger)) e.DefenderParties.Add(party.Id);
        else if (aid == AidSide.Attackers && State.AreHostile(clan, ownerClan) && !State.AreHostile(party, besieger)) e.AttackerParties.Add(party.Id);
        else if (aid == AidSide.Defenders && State.AreHostile(party, besieger) && !State.AreHostile(clan, ownerClan)) e.DefenderParties.Add(party.Id);
    }
    // Called after both sides are filled, with the garrison party and besieger passed in.
    C.SiegeSortiesSystem.AddGuards(e, settlement, BattleSide.Defender, garrison, besieger);
    siege.Stage = SiegeStage.Assault;
    siege.KeepTroops = keepGuard;
    siege.KeepStage = siege.KeepPending = false;
    // These ids are the reservation that validation and the restore methods look up later.
    siege.KeepPartyId = ""; siege.EncounterId = e.Id; siege.GarrisonPartyId = garrison.Id; siege.MilitiaPartyId = militia.Id;
    State.Encounters.Add(e);
    // Every participant is cancelled out of any raid and bound to this encounter before the result
    // is decided.
    foreach (var id in e.AllParties) { var party = State.Parties.Require(id); C.CancelRaid(party, "joined a settlement assault", false); party.State = PartyState.Engaged; party.EncounterId = e.Id; }
    e.PlayerInvolved = e.AllParties.Contains(State.PlayerPartyId);
    if (e.PlayerInvolved) { e.PlayerSide = e.SideOf(State.PlayerPartyId); State.Player.PendingEncounterId = e.Id; State.Player.Activity = PlayerActivity.InEncounter; C.NoteHeroesMet(); }
    State.Touch();
    // A surrender skips the fight. It opens attempt 0 and commits a simulated attacker win with
    // every combatant unhurt, carrying the encounter's current attempt id and expected revision.
    if (surrender) {
        var battle = C.BeginAttempt(e, 0);
        var result = new BattleResult { CampaignId = State.CampaignId, EncounterId = e.Id, AttemptId = e.CurrentAttemptId, ExpectedRevision = e.ExpectedRevision,
            EndKind = BattleEndKind.Surrender, Winner = WinnerSide.Attacker, LosingSide = BattleSide.Defender, Simulated = true };
        foreach (var c in battle.Combatants) result.Outcomes.Add(new CombatantResult { Id = c.Id, Outcome = CombatOutcome.Unhurt });
        var commit = OutcomeCommitter.Commit(C, result);
        return commit.Success ? CommandResult.Success("The defenders surrendered.") : CommandResult.Fail(commit.Error);
    }
    // Only an encounter with the player waits for input; otherwise it is resolved at once.
    if (e.PlayerInvolved) C.Raise(CampaignEventKind.EncounterStarted, "The assault on " + settlement.Name + " is ready. Use prepared breaches and towers, or batter the central gate.", true, e.Id, settlement.Id);
    else C.ResolveAiEncounter(e);
    return CommandResult.Success("");
}

/// <summary>
/// Builds an AI-frozen party of the SiegeDefender kind, owned by the settlement's clan and placed
/// on it. Gathering skips this kind, and validation checks for it.
/// </summary>
internal Party SiegeDefender(Settlement settlement, string name, TroopRoster roster) {
    return new Party { Id = State.Ids.Allocate("siege-defender"), Name = settlement.Name + " " + name, Kind = PartyKind.SiegeDefender, ClanId = settlement.OwnerClanId,
        HomeSettlementId = settlement.Id, Position = settlement.Position, Troops = roster, AiFrozen = true, CreatedAtMinute = State.Clock.Minute };
}

/// <summary>
/// Returns an empty string when the assault may be committed and a message otherwise. An encounter
/// with no siege id passes unless it claims to be a siege battle.
/// </summary>
public string SiegeBattleValidation(Encounter enc) {
    if (enc == null) return "The assault encounter is missing.";
    if (string.IsNullOrEmpty(enc.SiegeId)) return enc.Kind == EncounterKind.Siege ? "The assault has no siege record." : "";
    var siege = State.Sieges?.FirstOrDefault(s => s.Id == enc.SiegeId);
    if (siege == null || siege.Stage != SiegeStage.Assault || siege.EncounterId != enc.Id || enc.Kind != EncounterKind.Siege) return "The assault is no longer reserved by this siege.";
    var settlement = State.Settlements.Get(siege.SettlementId); var sideParty = State.Parties.Get(siege.BesiegerPartyId);
    var owner = State.Clans.Get(siege.OwnerClanId); var sideClan = sideParty == null ? null : State.Clans.Get(sideParty.ClanId);
    if (settlement == null || settlement.OwnerClanId != siege.OwnerClanId || sideClan == null || owner == null || !State.AreHostile(sideClan, owner) || !enc.AttackerParties.Contains(siege.BesiegerPartyId) || enc.InitiatorPartyId != siege.BesiegerPartyId)
        return "The siege ownership or belligerents changed before the result was committed.";
    // The settlement's records were zeroed when the defenders were reserved; anything in them now
    // means something changed.
    if (!settlement.Garrison.IsEmpty || settlement.Militia != 0 || settlement.WoundedMilitia != 0) return "The settlement defenders changed while the assault was reserved.";
    if (!siege.KeepStage && siege.GarrisonPartyId == siege.MilitiaPartyId) return "The assault has duplicate defender records.";
    if (enc.IsKeepBattle != siege.KeepStage) return "The assault is no longer reserved by this siege.";
    // The keep stage has one reserved defender party; the wall stage has the garrison and militia
    // parties.
    foreach (var id in siege.KeepStage ? new[] { siege.KeepPartyId } : new[] { siege.GarrisonPartyId, siege.MilitiaPartyId }) {
        var party = State.Parties.Get(id); if (party == null || party.Kind != PartyKind.SiegeDefender || party.ClanId != siege.OwnerClanId || party.HomeSettlementId != siege.SettlementId
            || !enc.DefenderParties.Contains(id) || party.Troops.Heroes.Count != 0) return "The reserved settlement defenders are missing or changed.";
    }
    foreach (var id in enc.AllParties) {
        var party = State.Parties.Get(id);
        if (party == null || party.State != PartyState.Engaged || party.EncounterId != enc.Id) return "An assault participant is no longer reserved for this battle.";
        // Without a manifest only the reservation itself is checked; with one, each party's
        // fighters must match its roster exactly.
        if (enc.Manifest == null) continue;
        var fighters = enc.Manifest.Combatants.Where(c => c.PartyId == id).ToList();
        bool sideOk = fighters.All(c => c.Side == enc.SideOf(id));
        // Counts must match both ways: with three healthy spearmen in the roster, the manifest
        // must hold exactly three non-hero spearmen for that party, and no unit type the roster
        // lacks.
        bool troopsOk = fighters.Where(c => !c.IsHero).GroupBy(c => c.UnitId)
            .All(g => party.Troops.Healthy(g.Key) == g.Count())
            && party.Troops.Stacks.All(st => fighters.Count(c => !c.IsHero && c.UnitId == st.UnitId) == st.Healthy);
        // Each manifest hero must belong to the party and be able to fight, and each
        // fighting-capable hero of the party must appear exactly once.
        bool heroesOk = fighters.Where(c => c.IsHero).All(c => party.Troops.Heroes.Contains(c.HeroId) && State.Heroes.Get(c.HeroId)?.CanFight == true)
            && party.Troops.Heroes.All(heroId => State.Heroes.Get(heroId)?.CanFight != true || fighters.Count(c => c.HeroId == heroId) == 1);
        if (!sideOk || !troopsOk || !heroesOk) return "An assault roster changed after battle preparation.";
    }
    return "";
}

/// <summary>
/// Abandoning returns every defender to the settlement as uncaptured, puts residents back inside,
/// then ends the siege.
/// </summary>
public void CancelSiegeBattle(Encounter enc) {
    var siege = State.Sieges?.FirstOrDefault(s => s.Id == enc.SiegeId);
    if (siege == null || siege.Stage != SiegeStage.Assault || siege.EncounterId != enc.Id) return;
    RestoreSiegeDefenders(siege, false, null);
    RestoreSiegeResidents(enc, siege, false);
    C.EndSiege(siege, "The assault was abandoned.");
}

public void CompleteSiegeBattle(Encounter enc, BattleResult result, BattleReport report) {
    if (string.IsNullOrEmpty(enc.SiegeId)) return;
    var siege = State.Sieges?.FirstOrDefault(s => s.Id == enc.SiegeId);
    if (siege == null || siege.Stage != SiegeStage.Assault || siege.EncounterId != enc.Id) return;
    var besieger = State.Parties.Get(siege.BesiegerPartyId);
    var leader = besieger == null ? null : State.Heroes.Get(besieger.LeaderHeroId);
    // A win counts only if it ended normally or by surrender, and only if the besieger is still
    // ready with fighters and led by its active leader. Otherwise the defenders keep the place
    // even when the result names the attackers.
    bool attackersWon = result.Winner == WinnerSide.Attacker
        && (result.EndKind == BattleEndKind.Concluded || result.EndKind == BattleEndKind.Surrender)
        && besieger != null && besieger.State == PartyState.Ready && C.PartyCombatants(besieger) > 0
        && leader != null && leader.State == HeroState.Active && leader.PartyId == besieger.Id;
    // A normal win on the walls with a keep guard waiting opens the keep stage instead of
    // capturing.
    if (attackersWon && !enc.IsKeepBattle && result.EndKind != BattleEndKind.Surrender && siege.KeepTroops != null && siege.KeepTroops.TotalHealthy > 0) {
        var old = State.Parties.Get(siege.GarrisonPartyId);
        // Healthy garrison survivors join the keep guard, so only the wounded remain in the
        // garrison party and are reported as scattered.
        if (old != null) foreach (var stack in old.Troops.Stacks.Where(x => x.Healthy > 0).ToList()) SiegeSortiesSystem.MoveHealthy(old.Troops, siege.KeepTroops, stack.UnitId, stack.Healthy);
        // KeepTroops is emptied around the restore so the captured branch neither reports the keep
        // guard as scattered nor discards it. The restore resets the field, so the saved roster is
        // put back afterwards.
        var fallenBack = siege.KeepTroops; siege.KeepTroops = new TroopRoster();
        RestoreSiegeDefenders(siege, true, report);
        siege.KeepTroops = fallenBack;
        RestoreSiegeResidents(enc, siege, true);
        // The attackers are recorded for the keep fight, and KeepPending marks it as due.
        siege.KeepAttackerIds = enc.AttackerParties.ToList(); siege.KeepPending = true;
        if (report != null) report.Lines.Add("The walls are taken. " + fallenBack.TotalHealthy + " defenders fell back to the keep.");
        return;
    }
    RestoreSiegeDefenders(siege, attackersWon, report);
    RestoreSiegeResidents(enc, siege, attackersWon);
    if (attackersWon) C.CaptureSiegeSettlement(siege, report);
    else C.EndSiege(siege, enc.IsKeepBattle ? "The defenders held the keep." : "The defenders held the settlement.");
}
/// <summary>
/// Parties that were inside the settlement go back in only if they are Ready and the place held.
/// Any other such party loses its settlement link, and the player's settlement menu closes on
/// capture.
/// </summary>
internal void RestoreSiegeResidents(Encounter enc, SiegeState siege, bool captured) {
    foreach (var id in enc.AllParties) {
        var party = State.Parties.Get(id);
        if (party == null || party.CurrentSettlementId != siege.SettlementId) continue;
        if (party.State == PartyState.Ready && !captured) party.State = PartyState.InSettlement; else { party.CurrentSettlementId = ""; }
        if (party.Id == State.PlayerPartyId && captured) State.Player.MenuSettlementId = "";
    }
}
/// <summary>
/// Settles the reserved defenders. If the place held, the keep guard and the garrison or keep party
/// stacks return to the garrison with their wounded and experience. The militia party collapses
/// back into the two militia counts, so its unit types and experience are dropped. On capture the
/// survivors are only reported as scattered.
/// </summary>
internal void RestoreSiegeDefenders(SiegeState siege, bool captured, BattleReport report) {
    var settlement = State.Settlements.Require(siege.SettlementId);
    if (siege.KeepTroops != null && siege.KeepTroops.TotalTroops > 0) {
        if (!captured) foreach (var stack in siege.KeepTroops.Stacks) settlement.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
        else if (report != null) report.Lines.Add(siege.KeepTroops.TotalTroops + " of the keep's guard scattered after the capture.");
    }
    // Resets the keep stage fully.
    siege.KeepTroops = new TroopRoster(); siege.KeepStage = siege.KeepPending = false; siege.KeepAttackerIds.Clear();
    foreach (var id in new[] { siege.GarrisonPartyId, siege.MilitiaPartyId, siege.KeepPartyId }) {
        var party = State.Parties.Get(id); if (party == null) continue;
        if (!captured) {
            if (id == siege.GarrisonPartyId || id == siege.KeepPartyId) foreach (var stack in party.Troops.Stacks) settlement.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            else { settlement.Militia += party.Troops.TotalHealthy; settlement.WoundedMilitia += party.Troops.TotalWounded; }
        } else if (party.Troops.TotalTroops > 0 && report != null) report.Lines.Add(party.Troops.TotalTroops + " surviving " + party.Name + " troops scattered after the capture.");
        // Prisoners, cargo, food, gear and gold move to the settlement or its owner whether or not
        // it was captured.
        foreach (var stack in party.Prisoners.Stacks) settlement.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
        // Hero prisoners are listed once and become held by the settlement rather than by a party,
        // and the player's captor record follows.
        foreach (var heroId in party.Prisoners.Heroes) { var h = State.Heroes.Get(heroId); if (h != null) { if (!settlement.Prisoners.Heroes.Contains(heroId)) settlement.Prisoners.Heroes.Add(heroId); h.CaptorPartyId = ""; h.CaptorSettlementId = settlement.Id; if (h.IsPlayer) { State.Player.CaptorPartyId = ""; State.Player.CaptorSettlementId = settlement.Id; } } }
        // Market stock is clamped to the range 0 to 500; the long sum avoids overflow before the
        // clamp.
        foreach (var kv in party.Cargo) { settlement.Market.Stock.TryGetValue(kv.Key, out var oldStock); settlement.Market.Stock[kv.Key] = (int)Math.Min(500, Math.Max(0, (long)oldStock + kv.Value)); }
        C.AddSettlementFood(settlement, "good.grain", party.Food);
        // Fallen warbands' gear lands in the market; items beyond the cap are abandoned.
        if (party.Equipment != null && party.Equipment.Count > 0) {
            if (settlement.Market.EquipmentStock == null) settlement.Market.EquipmentStock = new SortedDictionary<string, int>(StringComparer.Ordinal);
            settlement.Market.EquipmentInitialized = true;
            int overflow = 0;
            foreach (var kv in party.Equipment) {
                int held = C.EquipmentStock(settlement, kv.Key);
                var eq = C.ItemInfo(kv.Key);
                // Unknown or unshoppable items add nothing, and negative counts add nothing. With
                // a limit of 10, 7 held and 5 carried, 3 are added and 2 count as overflow.
                int added = eq == null || !eq.Shoppable ? 0 : Math.Min(Math.Max(0, kv.Value), Math.Max(0, eq.Limit - held));
                settlement.Market.EquipmentStock[kv.Key] = held + added;
                overflow += kv.Value - added;
            }
            party.Equipment.Clear();
            if (overflow > 0 && report != null) report.Lines.Add(overflow + " loose equipment items were abandoned after the siege.");
        }
        var owner = State.Clans.Get(siege.OwnerClanId);
        // Gold always goes to the owning clan's ledger as loot, even after a capture.
        if (owner != null && party.Gold > 0) State.Transact(owner, party.Gold, LedgerAccount.Loot, "Settlement defenders' spoils", false);
        // The temporary party is removed after its contents are handed over.
        State.PlayerSightings.Remove(id); State.Parties.Remove(id);
    }
    // With the ids cleared, a later validation of this encounter fails.
    siege.GarrisonPartyId = siege.MilitiaPartyId = siege.KeepPartyId = siege.EncounterId = "";
}
}
}
