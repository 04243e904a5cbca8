/*
 * Garrison parties: soldiers out of a settlement's garrison on the map. Guards are formed from a
 * share of each kind and patrol, follow, guard a place or escort a party of the clan, and are paid
 * half as much again as in the garrison; transfers march to another of the clan's garrisons. A
 * party that reaches the garrison it returns or marches to joins it. When their home is besieged
 * or a fight breaks out at its walls, guards nearby answer the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class GarrisonsSystem
    {
        /// <summary>
        /// The host campaign. State is read through it on every access, so if the host's State is
        /// replaced, this system sees the new one; the system keeps no lists of its own.
        /// </summary>
        private Campaign C { get; }
        private CampaignState State => C.State;
        internal GarrisonsSystem(Campaign host) => C = host;

        /// <summary>
        /// "defend" when a free garrison party of the place stands within reach of its walls; ""
        /// otherwise (no call).
        /// </summary>
        internal string SiegeCall(Party g, Settlement s)
        {
            // Any failed test means no call: the party must be this settlement's own garrison
            // party, alive, not already in an encounter, not reserved by military orders, and have
            // at least one combatant.
            if (g == null || s == null || g.Kind != PartyKind.Garrison || !g.IsAlive || g.HomeSettlementId != s.Id
                || !string.IsNullOrEmpty(g.EncounterId) || C.MilitaryPartyReserved(g.Id) || C.PartyCombatants(g) == 0) return "";
            // A party inside a settlement is near only if that settlement is this one; a party on
            // the map is near within JoinBattleRadius of the walls, by straight-line distance.
            bool near = g.State == PartyState.InSettlement ? g.CurrentSettlementId == s.Id : Vec2.Distance(g.Position, s.Position) <= C.Rules.JoinBattleRadius;
            return near ? "defend" : "";
        }

        /// <summary>The garrison drops what it was doing and stands at the walls for the fight.</summary>
        internal void BringToSiege(Party g, Settlement s)
        {
            // The current order is cleared before the party is placed on the settlement's
            // position.
            C.ClearOrder(g);
            g.Position = s.Position;
        }

        /// <summary>
        /// Used by DailyWages as the multiplier on the summed daily wages of a guard or transfer
        /// party.
        /// </summary>
        public const double GuardWageFactor = 1.5;

        /// <summary>
        /// Record looks a record up by its own id, RecordFor by its party's id; both return null
        /// when nothing matches.
        /// </summary>
        internal GarrisonPartyState Record(string id) { return State.GarrisonParties.FirstOrDefault(r => r.Id == id); }
        internal GarrisonPartyState RecordFor(Party p) { return p == null ? null : State.GarrisonParties.FirstOrDefault(r => r.PartyId == p.Id); }

        internal IEnumerable<(GarrisonPartyState, Party)> Of(Func<GarrisonPartyState, bool> which)
        {
            // Records whose party is missing or no longer alive are left out. The pairs are
            // gathered into a list at once, so later changes to the state lists do not alter a
            // result already taken.
            return State.GarrisonParties.Where(which).Select(r => (r, State.Parties.Get(r.PartyId))).Where(x => x.Item2 != null && x.Item2.IsAlive).ToList();
        }

        /// <summary>The player's other towns and castles, for transfers.</summary>
        internal IEnumerable<Settlement> Destinations(Settlement s)
        {
            // The settlement itself, villages and hideouts are excluded; ordinal name order keeps
            // the list stable. SendReason checks the destination against this list.
            return State.Settlements.Where(x => x != s && x.OwnerClanId == State.PlayerClanId && (x.Type == SettlementType.Town || x.Type == SettlementType.Castle)).OrderBy(x => x.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>Soldiers marching in to this garrison.</summary>
        internal int Incoming(Settlement s)
        {
            // Only transfers are counted, because guards, even those returning home, keep the
            // Guard role.
            return Of(r => r.Role != GarrisonPartyRole.Guard && r.TargetId == s?.Id).Sum(x => x.Item2.Troops.TotalTroops);
        }

        Party NewParty(Settlement s, string name, TroopRoster roster)
        {
            // The party belongs to the settlement's owner clan, starts at its position and carries
            // one unit of food per soldier.
            var p = new Party { Id = State.Ids.Allocate("party"), Name = s.Name + " " + name, Kind = PartyKind.Garrison, ClanId = s.OwnerClanId, HomeSettlementId = s.Id,
                Position = s.Position, Troops = roster, Food = roster.TotalTroops, CreatedAtMinute = State.Clock.Minute };
            State.Parties.Add(p);
            return p;
        }

        internal string FormGuardsReason(int size)
        {
            // Checks run in order and the first failure is returned: the settlement must be
            // manageable, the size must be one of GarrisonGuardSizes, and the garrison must have
            // that many healthy soldiers.
            string why = C.SettlementsSystem.ManageReason();
            if (why.Length > 0) return why;
            if (!Campaign.GarrisonGuardSizes.Contains(size)) return "Pick one of the offered sizes.";
            var s = C.CurrentSettlement();
            return s.Garrison.TotalHealthy < size ? "The garrison has fewer than " + size + " fit soldiers." : "";
        }

        /// <summary>Guards take a share of each kind of fit soldier, in proportion, and patrol round their garrison.</summary>
        internal CommandResult FormGuards(int size)
        {
            string why = FormGuardsReason(size);
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            var roster = new TroopRoster();
            int total = s.Garrison.TotalHealthy, left = size;
            foreach (var st in s.Garrison.Stacks.Where(x => x.Healthy > 0).OrderByDescending(x => x.Healthy).ThenBy(x => x.UnitId, StringComparer.Ordinal).ToList())
                left -= SiegeSortiesSystem.MoveHealthy(s.Garrison, roster, st.UnitId, Math.Min(left, (int)Math.Ceiling((double)st.Healthy * size / total)));
            var p = NewParty(s, "guards", roster);
            // The record links the new party to its home settlement and owner clan. TargetId is
            // filled by Apply below.
            var r = new GarrisonPartyState { Id = State.Ids.Allocate("garrison-party"), PartyId = p.Id, SettlementId = s.Id, OwnerClanId = s.OwnerClanId, Role = GarrisonPartyRole.Guard };
            State.GarrisonParties.Add(r);
            // New guards start patrolling round their home.
            Apply(r, p, GarrisonPartyOrder.Patrol, s.Id);
            State.Touch();
            return CommandResult.Success(roster.TotalTroops + " guards ride out of " + s.Name + ".");
        }

        internal string SendReason(string destinationId, string unitId, int count)
        {
            string why = C.SettlementsSystem.ManageReason();
            if (why.Length > 0) return why;
            var s = C.CurrentSettlement();
            // A null id becomes an empty one, so the lookup fails and the message below is
            // returned.
            var to = State.Settlements.Get(destinationId ?? "");
            if (to == null || !Destinations(s).Contains(to)) return "Send them to another of your towns or castles.";
            // Zero or negative counts are refused, as is any count above the healthy soldiers of
            // that unit.
            if (count <= 0 || s.Garrison.Healthy(unitId ?? "") < count) return "Not that many fit soldiers of that kind.";
            return "";
        }

        internal CommandResult Send(string destinationId, string unitId, int count)
        {
            string why = SendReason(destinationId, unitId, count);
            if (why.Length > 0) return CommandResult.Fail(why);
            var s = C.CurrentSettlement();
            var to = State.Settlements.Require(destinationId);
            var roster = new TroopRoster();
            // Only healthy soldiers move; wounded stay in the garrison.
            SiegeSortiesSystem.MoveHealthy(s.Garrison, roster, unitId, count);
            var p = NewParty(s, "transfer", roster);
            // TargetId is the destination; Hourly merges the party into that garrison once it
            // arrives.
            State.GarrisonParties.Add(new GarrisonPartyState { Id = State.Ids.Allocate("garrison-party"), PartyId = p.Id, SettlementId = s.Id, OwnerClanId = s.OwnerClanId, Role = GarrisonPartyRole.Transfer, TargetId = to.Id });
            // The party sets off toward the destination at once.
            C.SetMoveOrder(p, OrderKind.GoToSettlement, to.Position, to.Id, "transfer");
            State.Touch();
            return CommandResult.Success(count + " " + (C.UnitDef(unitId)?.Name ?? unitId) + " march from " + s.Name + " to " + to.Name + ".");
        }

        /// <summary>Only the player's guards take orders: guard a place of the realm, escort a party of the clan.</summary>
        internal string OrderReason(string recordId, GarrisonPartyOrder order, string targetId)
        {
            var r = Record(recordId);
            var p = State.Parties.Get(r?.PartyId ?? "");
            // Checks run in order: ownership, then role, then not fighting, then the target rules
            // of the chosen order. Follow and Patrol have no target check.
            if (r == null || p == null || !p.IsAlive || r.OwnerClanId != State.PlayerClanId) return "Those aren't your guards.";
            if (r.Role != GarrisonPartyRole.Guard) return "Only guards take orders.";
            if (!string.IsNullOrEmpty(p.EncounterId)) return "They're fighting.";
            if (order == GarrisonPartyOrder.Guard)
            {
                var s = State.Settlements.Get(targetId ?? "");
                // The target must share the player clan's faction, so a place held by another clan
                // of the realm is allowed.
                if (s == null || s.Type == SettlementType.Hideout || State.FactionOf(State.Clans.Get(s.OwnerClanId)) != State.FactionOf(State.PlayerClan)) return "They guard places of your realm.";
            }
            if (order == GarrisonPartyOrder.Escort)
            {
                var target = State.Parties.Get(targetId ?? "");
                if (target == null || !target.IsAlive || target.ClanId != State.PlayerClanId || target.Id == p.Id) return "They escort parties of your clan.";
            }
            // Return is refused once the home settlement's owner differs from the clan that formed
            // the party.
            if (order == GarrisonPartyOrder.Return && State.Settlements.Get(r.SettlementId)?.OwnerClanId != r.OwnerClanId) return "Their garrison is lost.";
            return "";
        }

        internal CommandResult SetOrder(string recordId, GarrisonPartyOrder order, string targetId)
        {
            string why = OrderReason(recordId, order, targetId);
            if (why.Length > 0) return CommandResult.Fail(why);
            var r = Record(recordId);
            var p = State.Parties.Require(r.PartyId);
            Apply(r, p, order, targetId);
            State.Touch();
            return CommandResult.Success(p.Name + ": " + Describe(r) + ".");
        }

        void Apply(GarrisonPartyState r, Party p, GarrisonPartyOrder order, string targetId)
        {
            r.Order = order;
            // Only Guard and Escort use the given targetId. Follow always targets the player's
            // party, and Patrol and Return always target the home settlement.
            r.TargetId = order == GarrisonPartyOrder.Follow ? State.PlayerPartyId : order == GarrisonPartyOrder.Patrol || order == GarrisonPartyOrder.Return ? r.SettlementId : targetId ?? "";
            // Both lookups are made because the target id may name a settlement or a party. Each
            // move order falls back to the party's own position when its target is missing.
            var place = State.Settlements.Get(r.TargetId);
            var party = State.Parties.Get(r.TargetId);
            // Guard is not its own move order: it falls through to a Patrol move around the
            // guarded place.
            if (order == GarrisonPartyOrder.Follow || order == GarrisonPartyOrder.Escort) C.SetMoveOrder(p, OrderKind.Follow, party?.Position ?? p.Position, r.TargetId, "escort");
            else if (order == GarrisonPartyOrder.Return) C.SetMoveOrder(p, OrderKind.GoToSettlement, place?.Position ?? p.Position, r.TargetId, "return");
            else C.SetMoveOrder(p, OrderKind.Patrol, place?.Position ?? p.Position, r.TargetId, "patrol");
        }

        internal string Describe(GarrisonPartyState r)
        {
            string place = State.Settlements.Get(r.TargetId)?.Name, party = State.Parties.Get(r.TargetId)?.Name;
            // Every transfer reads as marching, whatever its Order field holds.
            if (r.Role != GarrisonPartyRole.Guard) return "marching to " + place;
            switch (r.Order)
            {
                case GarrisonPartyOrder.Follow: return "following you";
                case GarrisonPartyOrder.Return: return "returning to " + place;
                case GarrisonPartyOrder.Guard: return "guarding " + place;
                case GarrisonPartyOrder.Escort: return "escorting " + party;
                default: return "patrolling round " + place;
            }
        }

        /// <summary>
        /// Parties that reach the garrison they return or march to join it; those whose party is gone
        /// are forgotten; an escort whose charge is gone, or guards whose place fell, go home.
        /// </summary>
        internal void Hourly()
        {
            // A copy is iterated because records are removed inside the loop.
            foreach (var r in State.GarrisonParties.ToList())
            {
                var p = State.Parties.Get(r.PartyId);
                // Records whose party is missing or dead are dropped here and nowhere else.
                if (p == null || !p.IsAlive) { State.GarrisonParties.Remove(r); continue; }
                // A party in an encounter or engaged keeps its record and order until the fight
                // ends.
                if (!string.IsNullOrEmpty(p.EncounterId) || p.State == PartyState.Engaged) continue;
                var home = State.Settlements.Get(r.SettlementId);
                bool homeHeld = home != null && home.OwnerClanId == r.OwnerClanId;
                // Transfers and guards ordered home are the ones that merge on arrival.
                bool joining = r.Role != GarrisonPartyRole.Guard || r.Order == GarrisonPartyOrder.Return;
                var to = State.Settlements.Get(r.TargetId);
                // Merging needs the target to be held by the same clan that formed the party and
                // to lie within SettlementEnterRadius.
                if (joining && to != null && to.OwnerClanId == r.OwnerClanId && Vec2.Distance(p.Position, to.Position) <= C.Rules.SettlementEnterRadius)
                {
                    // Healthy, wounded and experience all carry into the garrison before the party
                    // is removed.
                    foreach (var st in p.Troops.Stacks) to.Garrison.Add(st.UnitId, st.Healthy, st.Wounded, st.Xp);
                    p.Troops.Stacks.Clear();
                    p.State = PartyState.Disbanded;
                    State.Parties.Remove(p.Id);
                    State.GarrisonParties.Remove(r);
                    State.Touch();
                    continue;
                }
                // A charge is lost when an escorted or followed party is gone or dead. It is also
                // lost when a guarded or joined settlement is missing, or is held by another clan
                // of a different faction.
                bool lostCharge = (r.Order == GarrisonPartyOrder.Escort || r.Order == GarrisonPartyOrder.Follow) && !(State.Parties.Get(r.TargetId)?.IsAlive ?? false)
                    || (r.Order == GarrisonPartyOrder.Guard || joining) && (to == null || to.OwnerClanId != r.OwnerClanId && State.FactionOf(State.Clans.Get(to.OwnerClanId)) != State.FactionOf(State.Clans.Get(r.OwnerClanId)));
                // Nothing changes unless the home is still held. A transfer turned into a guard
                // with a Return order counts as joining, so a later hour merges it at home.
                if (lostCharge && homeHeld) { r.Role = GarrisonPartyRole.Guard; Apply(r, p, GarrisonPartyOrder.Return, r.SettlementId); }
            }
        }

        /// <summary>Guards and transfers are paid half as much again as in the garrison.</summary>
        internal void DailyWages()
        {
            // Every live record is paid, guards and transfers alike.
            foreach (var (r, p) in Of(_ => true))
            {
                var clan = State.Clans.Get(r.OwnerClanId);
                // The sum covers every soldier in each stack, and unknown units cost nothing.
                // Example: 7 soldiers at wage 3 give 21, times 1.5 is 31.5, rounded up to 32.
                long wages = (long)Math.Ceiling(GuardWageFactor * p.Troops.Stacks.Sum(x => (double)(C.UnitDef(x.UnitId)?.DailyWage ?? 0) * x.Total));
                // No charge is made when the clan is missing or the wages come to zero.
                if (clan != null && wages > 0) State.Transact(clan, -wages, LedgerAccount.Wages, "Garrison guards of " + State.Settlements.Get(r.SettlementId)?.Name);
            }
        }
    }
}
