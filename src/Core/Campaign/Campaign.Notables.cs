/*
 * Keeps one acting local notable per non-hideout settlement and uses it to gate recruitment there.
 * EnsureNotableFields fills missing lists, notables and slot providers. ReplaceUnavailableNotables
 * then swaps in a successor for any settlement without a living notable and prunes dead ones.
 * Recruit slots point at a notable by ProviderId, and RecruitSlotRelationReason checks the
 * player's relation with that notable against the slot's threshold. RecruitmentReason runs a fixed
 * chain of checks and returns the first failure message, or an empty string when hiring is
 * allowed. Every method that mutates state calls State.Touch only when something actually changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Named people who own settlements and recruiting relationships.</summary>
    internal sealed class NotablesSystem
    {
        /// <summary>
        /// The host campaign, which supplies state and the shared rule helpers used below.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal NotablesSystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        private CampaignState State { get { return C.State; } }

        /// <summary>
        /// Repairs state in place and touches it once at the end only if any repair happened, so
        /// calling it on a complete state changes nothing.
        /// </summary>
        public void EnsureNotableFields()
        {
            var changed = false;
            if (State.Notables == null) { State.Notables = new List<NotableState>(); changed = true; }
            foreach (var settlement in State.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                // Picks the highest generation (ties broken by ordinal id) without checking
                // IsAlive, so a settlement whose notables are all dead still counts as having one
                // here.
                var current = State.Notables.Where(x => x.SettlementId == settlement.Id)
                    .OrderByDescending(x => x.Generation).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                if (current == null)
                {
                    current = CreateNotable(settlement, null);
                    State.Notables.Add(current);
                    changed = true;
                }
                if (settlement.Recruits == null) { settlement.Recruits = new List<RecruitSlot>(); changed = true; }
                for (var i = 0; i < settlement.Recruits.Count; i++)
                {
                    var slot = settlement.Recruits[i];
                    if (slot == null)
                    {
                        slot = new RecruitSlot();
                        settlement.Recruits[i] = slot;
                        changed = true;
                    }
                    // Only unassigned slots get a provider and threshold, so existing assignments
                    // and thresholds survive repeated calls.
                    if (string.IsNullOrEmpty(slot.ProviderId))
                    {
                        slot.ProviderId = current.Id;
                        // Thresholds rise with slot position: indexes 0–1 need 0, 2–3 need 10, and
                        // 4 or higher need 20, so slot 3 needs 10.
                        slot.RequiredRelation = i < 2 ? 0 : i < 4 ? 10 : 20;
                        changed = true;
                    }
                }
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Builds a notable without adding it to state; callers add it. A predecessor at generation
        /// 2 yields generation 3 and id "notable.&lt;settlementId&gt;.3", so ids stay unique per
        /// settlement.
        /// </summary>
        internal NotableState CreateNotable(Settlement settlement, NotableState predecessor)
        {
            var generation = predecessor == null ? 0 : predecessor.Generation + 1;
            var template = Notables.Get(settlement.Id);
            var id = "notable." + settlement.Id + "." + generation.ToString(CultureInfo.InvariantCulture);
            return new NotableState
            {
                Id = id,
                SettlementId = settlement.Id,
                Name = Notables.NameFor(settlement.Id, settlement.Name, generation),
                Occupation = (template != null ? template.Occupation : null) ??
                    (settlement.Type == SettlementType.Castle ? "Castellan" :
                    settlement.Type == SettlementType.Town ? "Guild steward" : "Village elder"),
                CultureId = C.NewNotableCulture(settlement, predecessor != null ? predecessor.CultureId : null, id),
                OwnerClanId = settlement.OwnerClanId,
                Generation = generation,
                PredecessorId = (predecessor != null ? predecessor.Id : null) ?? "",
                LastRecruitRefillDay = predecessor != null ? predecessor.LastRecruitRefillDay : State.Clock.Day,
            };
        }

        /// <summary>
        /// Returns null when the notables list is missing or no living notable is present. Among
        /// several living ones, the newest generation wins.
        /// </summary>
        public NotableState SettlementNotable(string settlementId)
        {
            var notables = State.Notables;
            return notables == null ? null : notables.Where(x => x.IsAlive && x.SettlementId == settlementId)
                .OrderByDescending(x => x.Generation).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
        }
        /// <summary>
        /// Only the player clan carries a stored relation; any other clan, or a null notable, reads
        /// as 0.
        /// </summary>
        public int NotableRelationFor(string clanId, NotableState notable) { return notable != null && clanId == State.PlayerClanId ? notable.PlayerRelation : 0; }

        public void AdjustNotableRelation(string notableId, int delta, string reason)
        {
            var notable = State.Notables == null ? null : State.Notables.FirstOrDefault(x => x.Id == notableId && x.IsAlive);
            if (notable == null || delta == 0) return;
            // The perk bonus applies only to gains, never to losses.
            if (delta > 0) delta += C.RelationPerkBonus();
            var previous = notable.PlayerRelation;
            // The sum is widened to long before clamping, so extreme deltas cannot overflow. From
            // 95 with +10 the result is 100 and the recorded change is 5.
            notable.PlayerRelation = (int)Math.Max(-100, Math.Min(100, (long)previous + delta));
            var change = notable.PlayerRelation - previous;
            if (change == 0) return;
            // Charm training and the log use the change that actually applied after clamping, not
            // the requested delta.
            if (change > 0) C.TrainCharm(change);
            State.AddLog(LogCategory.Info, notable.Name + ": relation " + (change > 0 ? "+" : "") + change + " (" + reason + ").", notable.SettlementId);
            State.Touch();
        }

        /// <summary>
        /// Expects State.Notables to be non-null, as EnsureNotableFields leaves it.
        /// </summary>
        public void ReplaceUnavailableNotables()
        {
            var changed = false;
            foreach (var settlement in State.Settlements.Where(x => x.Type != SettlementType.Hideout))
            {
                var living = SettlementNotable(settlement.Id);
                if (living == null)
                {
                    // The predecessor may be dead; the successor takes that predecessor's
                    // generation plus one, its culture and its last refill day.
                    var predecessor = State.Notables.Where(x => x.SettlementId == settlement.Id)
                        .OrderByDescending(x => x.Generation).ThenBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
                    living = CreateNotable(settlement, predecessor);
                    State.Notables.Add(living);
                    // Every slot in the settlement is reassigned to the successor, replacing the
                    // old provider ids.
                    foreach (var slot in settlement.Recruits) slot.ProviderId = living.Id;
                    State.AddLog(LogCategory.Info, living.Name + " now handles recruitment at " + settlement.Name + ".", settlement.Id);
                    changed = true;
                }
                // Keeps the notable's owner clan in step with the settlement after it changes
                // hands.
                if (living.OwnerClanId != settlement.OwnerClanId) { living.OwnerClanId = settlement.OwnerClanId; changed = true; }
            }
            // Dead notables are kept while an active or offered contract names them as issuer, so
            // those contracts can still find them.
            var referenced = new HashSet<string>(
                (State.Contracts ?? new List<ContractState>())
                .Where(x => x.Status == ContractStatus.Active || x.Status == ContractStatus.Offered)
                .Select(x => x.IssuerNotableId), StringComparer.Ordinal);
            if (State.Notables.RemoveAll(x => !x.IsAlive && !referenced.Contains(x.Id)) > 0) changed = true;
            if (changed) State.Touch();
        }

        /// <summary>
        /// Allows at most one recovery per notable per day. The day is stamped before the village
        /// check, so a blocked village still uses up that day and returns false.
        /// </summary>
        public bool TryBeginRecruitPoolRecovery(Settlement settlement)
        {
            if (settlement == null || settlement.Type == SettlementType.Hideout) return false;
            var notable = SettlementNotable(settlement.Id);
            if (notable == null || notable.LastRecruitRefillDay >= State.Clock.Day) return false;
            notable.LastRecruitRefillDay = State.Clock.Day;
            State.Touch();
            return C.VillageRecruitmentReason(settlement).Length == 0;
        }

        public string RecruitSlotRelationReason(Settlement settlement, RecruitSlot slot, string clanId)
        {
            if (settlement == null || slot == null) return "No recruitment provider is available.";
            var village = C.VillageRecruitmentReason(settlement);
            if (village.Length > 0) return village;
            var notable = State.Notables == null ? null : State.Notables.FirstOrDefault(x => x.Id == slot.ProviderId && x.SettlementId == settlement.Id && x.IsAlive);
            if (notable == null) return "The local recruitment provider is unavailable.";
            // The settlement's owner clan skips the relation threshold entirely.
            if (settlement.OwnerClanId == clanId) return "";
            return NotableRelationFor(clanId, notable) >= slot.RequiredRelation ? "" :
                notable.Name + " requires " + slot.RequiredRelation + " relation (" + NotableRelationFor(clanId, notable) + " now).";
        }

        /// <summary>
        /// The order of the checks decides which message the player sees, with disguise and freedom
        /// checked first and gold checked last.
        /// </summary>
        public string RecruitmentReason(int slotIndex)
        {
            var disguise = C.DisguiseBlockReason();
            if (disguise.Length > 0) return disguise;
            var free = C.RequireFree();
            if (!free.Ok) return free.Message;
            var party = State.PlayerParty;
            var hero = State.PlayerHero;
            if (party.ClanId != State.PlayerClanId || !string.IsNullOrEmpty(party.EncounterId)) return "Can't recruit right now.";
            if (hero == null || hero.State != HeroState.Alive || !Campaign.IsPresentPartyHero(party, hero)) return "You have to be with the party to recruit.";
            var settlement = C.CurrentSettlement();
            // The party must be marked in the settlement and within 0.01 of the settlement's
            // position.
            if (settlement == null || party.State != PartyState.InSettlement || Vec2.Distance(party.Position, settlement.Position) > 0.01) return "Recruits are found in settlements.";
            var owner = State.Clans.Get(settlement.OwnerClanId);
            if (settlement.Type == SettlementType.Hideout || owner == null || owner.IsBandit || owner.IsEliminated || !C.CanEnter(party, settlement)) return "You cannot recruit in a hostile settlement.";
            if (slotIndex < 0 || slotIndex >= settlement.Recruits.Count || settlement.Recruits[slotIndex] == null || !settlement.Recruits[slotIndex].Available) return "Nobody in that slot.";
            var slot = settlement.Recruits[slotIndex];
            var relation = RecruitSlotRelationReason(settlement, slot, party.ClanId);
            if (relation.Length > 0) return relation;
            var unit = C.UnitDef(slot.UnitId);
            if (unit == null || unit.RecruitCost < 0) return "This recruit has invalid content.";
            // A full party is refused before price, so the gold message appears only when there is
            // room.
            if (party.Troops.TotalTroops >= C.PartySizeLimit(party)) return "Your party is full (" + C.PartySizeLimit(party) + ").";
            var price = C.RecruitPrice(party, unit);
            if (State.PlayerClan == null || State.PlayerClan.Gold < price) return "You need " + price + " denars to recruit a " + unit.Name + ".";
            return "";
        }
    }
}
