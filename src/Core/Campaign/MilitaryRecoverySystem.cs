/*
 * Checks each active military-party record against its live party and captain. When a record no
 * longer matches, it either recovers the leaderless party or strips a party that is already gone.
 * It then moves the party's heroes out, marks the record Lost, logs the loss and warns the player
 * if the party belonged to the player's clan. Parties that are engaged or named in an open
 * encounter are skipped. After the pass, inactive records older than the newest 30 are pruned. Any
 * change touches the state, and the clan army is always reconciled last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

// Military-party validation, stranded-party recovery and lifecycle pruning.
// This owns no state: every method queries/mutates through the C host reference.
internal sealed class MilitaryRecoverySystem
{
    private readonly Campaign C;

    internal MilitaryRecoverySystem(Campaign host) { C = host; }

    private CampaignState State => C.State;

    /// <summary>
    /// A party counts as reserved if it is Engaged, or if it is named as initiator or participant
    /// in an encounter that is neither Committed nor Cancelled. An id with no party object can
    /// still be reserved through an open encounter.
    /// </summary>
    internal bool MilitaryPartyReserved(string partyId)
    {
        var party = State.Parties.Get(partyId);
        return party?.State == PartyState.Engaged || State.Encounters.Any(e =>
            e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled &&
            (e.InitiatorPartyId == partyId || e.AllParties.Contains(partyId)));
    }

    public void ReconcileMilitaryParties()
    {
        var mutated = false;
        foreach (var record in State.MilitaryParties.Where(x => x.IsActive).ToList())
        {
            // Reserved parties keep their record untouched, so an ongoing encounter keeps its
            // roster. They are checked again on a later call.
            if (MilitaryPartyReserved(record.PartyId)) continue;
            var party = State.Parties.Get(record.PartyId);
            var leader = State.Heroes.Get(record.LeaderHeroId);
            // Every identity the record holds must still match the live party and hero. A single
            // mismatch makes the record invalid, for example a captain who changed clan or a party
            // now led by someone else.
            var valid = party != null &&
                        party.Kind == PartyKind.Lord &&
                        party.ClanId == record.OwnerClanId &&
                        party.LeaderHeroId == record.LeaderHeroId &&
                        party.State != PartyState.Destroyed &&
                        party.State != PartyState.Disbanded &&
                        leader != null &&
                        leader.State == HeroState.Active &&
                        leader.ClanId == record.OwnerClanId &&
                        Campaign.IsPresentPartyHero(party, leader);
            if (!valid)
            {
                if (party != null)
                {
                    if (party.State != PartyState.Destroyed && party.State != PartyState.Disbanded)
                    {
                        // The party still stands but has lost its captain, so its troops may go
                        // home before it is destroyed.
                        RecoverLeaderlessMilitaryParty(party, record);
                    }
                    else
                    {
                        // The party is already destroyed or disbanded, so whatever it still holds
                        // is stripped here. Active companions still in it are sheltered at its
                        // position, and every prisoner hero is released.
                        party.Troops.Stacks.Clear();
                        foreach (var heroId in party.Troops.Heroes.ToList())
                        {
                            var hero = State.Heroes.Get(heroId);
                            if (hero != null && hero.State == HeroState.Active && hero.PartyId == party.Id &&
                                hero.Occupation == HeroOccupation.Companion)
                                C.ShelterCompanion(hero, party.Position, "their military party was lost");
                        }
                        party.Troops.Heroes.Clear();
                        foreach (var heroId in party.Prisoners.Heroes.ToList())
                            OutcomeCommitter.ReleaseHero(C, State.Heroes.Get(heroId), "their military captors were lost");
                        party.Prisoners.Heroes.Clear();
                        party.Prisoners.Stacks.Clear();
                        party.Cargo?.Clear();
                        party.Equipment?.Clear();
                        party.Food = 0;
                        party.RoleAssignments?.Clear();
                        C.ClearOrder(party);
                    }
                    // Gold is zeroed on both branches. Pruning later removes a party object only
                    // when its gold is 0.
                    party.Gold = 0;
                    // If the captain still points at this party, a companion captain is sheltered
                    // at the party's position. Any other hero, such as a captive, only loses the
                    // party link.
                    if (leader != null && leader.PartyId == party.Id)
                    {
                        if (leader.State == HeroState.Active &&
                            leader.Occupation == HeroOccupation.Companion)
                            C.ShelterCompanion(leader, party.Position, "their military party lost its captain");
                        else
                            leader.PartyId = "";
                    }
                }
                else if (leader != null && leader.State == HeroState.Active && leader.PartyId == record.PartyId)
                {
                    var home = State.Settlements.Get(record.HomeSettlementId);
                    C.ShelterCompanion(leader, home?.Position ?? State.PlayerParty?.Position ?? Vec2.Zero,
                        "their military party was lost");
                }
                record.Status = "Lost";
                // For example, a party "Iron Band" whose captured captain is Rolf gives "Iron Band
                // was lost. Rolf remains captive."
                var text = (party?.Name ?? "Military party") + " was lost." +
                           (leader != null && leader.State == HeroState.Captive ? " " + leader.Name + " remains captive." : "");
                State.AddLog(LogCategory.Battle, text, record.PartyId, record.LeaderHeroId);
                if (record.OwnerClanId == State.PlayerClanId)
                    C.Raise(CampaignEventKind.Warning, text, refs: [record.PartyId, record.LeaderHeroId]);
                mutated = true;
            }
        }

        // Trimming runs on every call, even when nothing was lost, and any removal it makes also
        // counts as a mutation.
        if (TrimMilitaryPartyHistory())
            mutated = true;
        if (mutated) State.Touch();
        C.ReconcileClanArmy();
    }

    // A captain cannot win, release prisoners or command a place. Reception and
    // distinct placement are proven before the party's troops leave it; leader
    // prisoners are re-fiefed by their custody record.
    internal void RecoverLeaderlessMilitaryParty(Party party, MilitaryPartyState record)
    {
        var home = State.Settlements.Get(record.HomeSettlementId);
        // Troops are returned only if the home settlement is still owned by the record's clan and
        // the party still belongs to that clan. Otherwise nothing is returned and every troop
        // scatters.
        var canReturn = home != null && home.OwnerClanId == record.OwnerClanId &&
                        party.ClanId == record.OwnerClanId;
        long returned = 0;
        if (canReturn)
        {
            foreach (var stack in party.Troops.Stacks)
            {
                // A stack that would overflow the garrison is skipped whole, not split, and its
                // troops count as scattered.
                if (!MilitaryRosterCanReceive(home.Garrison, stack)) continue;
                home.Garrison.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                returned += (long)stack.Healthy + stack.Wounded;
            }
            foreach (var stack in party.Prisoners.Stacks)
            {
                if (!MilitaryRosterCanReceive(home.Prisoners, stack)) continue;
                home.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                // Add is not given the recruitment value, so it is added to the merged stack found
                // right after.
                home.Prisoners.Find(stack.UnitId)!.PrisonerRecruitment += stack.PrisonerRecruitment;
            }
            foreach (var heroId in party.Prisoners.Heroes.ToList())
            {
                var prisoner = State.Heroes.Get(heroId);
                // Only heroes still captive and held by this party move to the settlement. Any
                // others stay in the party's list and pass on to DestroyParty.
                if (prisoner == null || prisoner.State != HeroState.Captive ||
                    prisoner.CaptorPartyId != party.Id) continue;
                if (!home.Prisoners.Heroes.Contains(heroId)) home.Prisoners.Heroes.Add(heroId);
                prisoner.CaptorPartyId = "";
                prisoner.CaptorSettlementId = home.Id;
                party.Prisoners.Heroes.Remove(heroId);
            }
        }
        // This is counted before the stacks are cleared. For example, 50 troops with 30 returned
        // gives 20 scattered.
        var scattered = party.Troops.Stacks.Sum(s => (long)s.Healthy + s.Wounded) - returned;
        party.Troops.Stacks.Clear();
        party.Prisoners.Stacks.Clear();
        OutcomeCommitter.DestroyParty(C, party,
            returned > 0 ? "captain lost; " + returned + " troops returned to " + home!.Name : "military captain lost");
        party.Gold = 0;
        if (scattered > 0)
            State.AddLog(LogCategory.Battle, scattered + " troops of " + party.Name + " scattered after losing their captain.", party.Id);
    }

    /// <summary>
    /// Merging is allowed only if the combined head count and XP both fit in an int. Combined
    /// recruitment must also be finite and between 0 and the combined head count. For example,
    /// 2,147,483,600 held plus 100 incoming is refused.
    /// </summary>
    internal static bool MilitaryRosterCanReceive(TroopRoster roster, TroopStack stack)
    {
        var held = roster.Find(stack.UnitId);
        var healthy = (long)(held?.Healthy ?? 0) + (held?.Wounded ?? 0) + stack.Healthy + stack.Wounded;
        var recruitment = (held?.PrisonerRecruitment ?? 0) + stack.PrisonerRecruitment;
        return healthy <= int.MaxValue && (long)(held?.Xp ?? 0) + stack.Xp <= int.MaxValue &&
               !double.IsNaN(recruitment) && !double.IsInfinity(recruitment) && recruitment >= 0 && recruitment <= healthy;
    }

    public bool TrimMilitaryPartyHistory()
    {
        var changed = false;
        // The 30 newest inactive records are always kept, ordered by start minute with ties broken
        // by ordinal Id. Only older records are considered for removal.
        foreach (var record in State.MilitaryParties.Where(x => !x.IsActive)
                     .OrderByDescending(x => x.StartedMinute)
                     .ThenByDescending(x => x.Id, StringComparer.Ordinal)
                     .Skip(30).ToList())
        {
            // Any remaining link keeps the record: clan army membership, any encounter, or a hero
            // whose party or captor is this party.
            if (C.ClanArmyContains(record.PartyId) || MilitaryPartyReserved(record.PartyId) ||
                State.Encounters.Any(e => e.InitiatorPartyId == record.PartyId || e.AllParties.Contains(record.PartyId)) ||
                State.Heroes.Any(h => h.PartyId == record.PartyId || h.CaptorPartyId == record.PartyId))
                continue;
            var party = State.Parties.Get(record.PartyId);
            if (party != null)
            {
                // A party that is not a lord party, is still standing, or still holds anything
                // also keeps its record, so removal is tried again on a later pass.
                if (party.Kind != PartyKind.Lord ||
                    party.State != PartyState.Destroyed && party.State != PartyState.Disbanded ||
                    !party.Troops.IsEmpty || !party.Prisoners.IsEmpty || party.Gold != 0 || party.Food != 0 ||
                    party.Cargo?.Count > 0 || party.Equipment?.Count > 0) continue;
                State.Parties.Remove(party.Id);
            }
            // Sightings and the record are removed even when the party object was already gone.
            State.PlayerSightings.Remove(record.PartyId);
            State.MilitaryParties.Remove(record);
            changed = true;
        }
        return changed;
    }
}
