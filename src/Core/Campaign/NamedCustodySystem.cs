/*
 * Enforces and manages custody of captive heroes. Each captive must sit in exactly one prisoner
 * roster, held either by a live party or by a town or castle whose owning clan exists, and the
 * hero's own captor fields must match that roster. NamedCustodyIntegrityReason checks this, and
 * the other methods use it: captor lookups, the action-blocking reasons, and the transfer and
 * release commands. Each command first calls its reason method and runs only when that returns an
 * empty string. It then changes rosters and hero fields together so that the rule still holds
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Core.Campaign {
    // Named-hero custody: prisoners of note are recorded once, in their captor's roster.
    // This system owns the invariant and the player's moves on a held hero.
    internal sealed class NamedCustodySystem {
        /// <summary>
        /// The host campaign passed in at construction. All state reads and campaign helper calls
        /// go through it.
        /// </summary>
        private readonly global::TabsBannerlord.Core.Campaign.Campaign C;
        internal NamedCustodySystem(global::TabsBannerlord.Core.Campaign.Campaign host) { C = host; }

        /// <summary>
        /// Read from the host on every access, so checks always see the campaign's current state.
        /// </summary>
        private CampaignState State => C.State;

// Verifies the hero-prisoner invariant: the World Hero's State, Captive* metadata, location IDs,
        // and exactly one prisoner-roster entry agree. No serialized side can silently overrule the other.
        public string NamedCustodyIntegrityReason(string heroId) {
            // Returns an empty string when custody is consistent, and otherwise the first failing
            // reason. Callers test Length > 0 to block an action.
            Hero heroEntity = State.Heroes.Get(heroId);
            if (heroEntity == null || heroEntity.State != HeroState.Captive) return "That hero isn't a prisoner.";
            // The capture minute must lie between zero and the current clock. For example, with
            // the clock at 500, a capture minute of 600 fails.
            if (heroEntity.CaptiveSinceMinute < 0L || heroEntity.CaptiveSinceMinute > State.Clock.Minute) return "The prisoner's capture time is invalid.";
            // A captive must not also be placed in a party or settlement as a free hero.
            if (!string.IsNullOrEmpty(heroEntity.PartyId) || !string.IsNullOrEmpty(heroEntity.SettlementId)) return "The prisoner's location conflicts with their custody record.";
            bool fieldCustody = !string.IsNullOrEmpty(heroEntity.CaptorPartyId), settlementCustody = !string.IsNullOrEmpty(heroEntity.CaptorSettlementId);
            // This fails when both captor IDs are set or both are empty, so exactly one kind of
            // custodian is allowed.
            if (fieldCustody == settlementCustody) return "The prisoner must have exactly one custodian.";
            // The custodian must still exist: not merely a loaded ID, but a live living-roster party
            // or a real named settlement. Otherwise the hero is held by nobody.
            TroopRoster custodianRoster;
            if (fieldCustody) {
                Party custodian = State.Parties.Get(heroEntity.CaptorPartyId);
                // The party's clan must still exist, and the party must be Mobile, InSettlement or
                // Engaged. Any other state counts as unavailable.
                if (custodian == null || !State.Clans.Contains(custodian.ClanId) || custodian.State != PartyState.Mobile && custodian.State != PartyState.InSettlement && custodian.State != PartyState.Engaged) return "The prisoner's captor party is no longer available.";
                custodianRoster = custodian.Prisoners;
            } else {
                Settlement settlement = State.Settlements.Get(heroEntity.CaptorSettlementId);
                // Hideouts never count as holding settlements, and the owner clan must still
                // exist.
                if (settlement == null || settlement.Type == SettlementType.Hideout || !State.Clans.Contains(settlement.OwnerClanId)) return "The prisoner's holding settlement is not available.";
                custodianRoster = settlement.Prisoners;
            }
            // A null roster or hero list fails, as do zero or duplicate entries in the custodian's
            // own roster.
            if (custodianRoster?.Heroes == null || custodianRoster.Heroes.Count(id => id == heroEntity.Id) != 1) return "The prisoner is missing from their custodian's roster or recorded more than once.";
            // The total across every party and settlement prisoner roster must be exactly 1. Since
            // the custodian already holds one, any copy elsewhere (a total of 2) fails. The hero
            // must also be absent from every troop and garrison roster.
            if (State.Parties.Sum(party => party.Prisoners?.Heroes?.Count(id => id == heroEntity.Id) ?? 0) + State.Settlements.Sum(s => s.Prisoners?.Heroes?.Count(id => id == heroEntity.Id) ?? 0) != 1
                || State.Parties.Any(p => p.Troops?.Heroes?.Contains(heroEntity.Id) == true) || State.Settlements.Any(s => s.Garrison?.Heroes?.Contains(heroEntity.Id) == true)) return "The prisoner has conflicting roster records.";
            return "";
        }

        // Resolves the captor clan through the hero's custody record; null if absent or integrity-invalid.
        public Clan HeroCaptorClan(Hero hero) {
            // Passing the integrity check guarantees exactly one custodian, which resolves to an
            // existing clan.
            if (hero == null || NamedCustodyIntegrityReason(hero.Id).Length > 0) return null;
            // Uses the stored hero for this ID rather than the instance passed in.
            hero = State.Heroes.Get(hero.Id);
            return State.Clans.Get(!string.IsNullOrEmpty(hero.CaptorPartyId) ? State.Parties.Get(hero.CaptorPartyId)?.ClanId : State.Settlements.Get(hero.CaptorSettlementId)?.OwnerClanId);
        }

// Truly engaged or referenced by an unresolved fight — actual encounter membership or a
        // back-reference, not mere hostility.
        internal bool NamedCustodyPartyReserved(string partyId) {
            Party party = State.Parties.Get(partyId);
            // A party is reserved if it is Engaged, has an EncounterId, or is the initiator or a
            // member of any encounter that is neither Committed nor Cancelled.
            return party != null && (party.State == PartyState.Engaged || !string.IsNullOrEmpty(party.EncounterId)
                || State.Encounters.Any(e => e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled
                    && (e.InitiatorPartyId == partyId || e.AllParties.Contains(partyId))));
        }

        /// <summary>
        /// Only a captor party can be reserved. Heroes held in a settlement never are.
        /// </summary>
        public bool NamedCustodyReserved(Hero hero) {
            hero = hero == null ? null : State.Heroes.Get(hero.Id);
            return hero != null && !string.IsNullOrEmpty(hero.CaptorPartyId) && NamedCustodyPartyReserved(hero.CaptorPartyId);
        }

        /// <summary>
        /// Returns the current settlement only if it is a player-owned town or castle, the player
        /// party can enter it, and the party is within 0.01 of its position. Otherwise it returns
        /// null.
        /// </summary>
        internal Settlement NamedPrisonerDungeon()
            => C.CurrentSettlement() is Settlement s && s.OwnerClanId == State.PlayerClanId && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && C.CanEnter(State.PlayerParty, s) && Vec2.Distance(State.PlayerParty.Position, s.Position) <= 0.01 ? s : null;

        /// <summary>
        /// The checks run in this order: general prisoner commands, the player's own encounter,
        /// integrity, self-captivity, the captor's fight, then location. inDungeon chooses whether
        /// the hero must be in the player party or in the dungeon here.
        /// </summary>
        public string NamedPrisonerActionReason(string heroId, bool inDungeon) {
            string prisoners = C.PrisonerCommandReason();
            if (prisoners.Length > 0) return prisoners;
            if (NamedCustodyPartyReserved(State.PlayerPartyId)) return "Deal with the encounter first.";
            // Every management action re-validates custody + integrity first (see above).
            string integrity = NamedCustodyIntegrityReason(heroId);
            if (integrity.Length > 0) return integrity;
            Hero hero = State.Heroes.Get(heroId);
            // The integrity check above ensures the hero exists, so this access cannot hit a null
            // hero.
            if (hero.IsPlayer || hero.Id == State.PlayerHeroId) return "You cannot manage your own captivity here.";
            if (NamedCustodyReserved(hero)) return "Wait for the captor's fight to finish.";
            if (!inDungeon) {
                if (hero.CaptorPartyId != State.PlayerPartyId) return "You're not holding that hero.";
                return "";
            }
            Settlement dungeon = NamedPrisonerDungeon();
            return dungeon == null || hero.CaptorSettlementId != dungeon.Id ? "Go to the dungeon where they're held, in a town or castle of yours." : "";
        }

        public string PrisonerHeroTransferReason(string heroId, bool toDungeon) {
            // Moving a hero to the dungeon means they are currently in the party, so the location
            // check is inverted.
            string reason = NamedPrisonerActionReason(heroId, !toDungeon); if (reason.Length > 0) return reason;
            // Both directions require the player to be standing at one of their own dungeons.
            Settlement dungeon = NamedPrisonerDungeon(); if (dungeon == null) return "Go to a town or castle of yours to move named prisoners.";
            TroopRoster receiving = toDungeon ? dungeon.Prisoners : State.PlayerParty.Prisoners;
            // Blocks a move that would create a second roster entry for the hero.
            return receiving.Heroes.Contains(heroId) ? "The receiving roster already records this prisoner." : "";
        }
        public CommandResult TransferPrisonerHero(string heroId, bool toDungeon) {
            string reason = PrisonerHeroTransferReason(heroId, toDungeon); if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Get(heroId); Settlement dungeon = NamedPrisonerDungeon();
            // The source and receiving rosters swap according to the direction of the move.
            TroopRoster source = toDungeon ? State.PlayerParty.Prisoners : dungeon.Prisoners;
            TroopRoster receiver = toDungeon ? dungeon.Prisoners : State.PlayerParty.Prisoners;
            // The roster entry and both captor fields change together, so exactly one record and
            // exactly one custodian remain.
            source.Heroes.Remove(hero.Id); receiver.Heroes.Add(hero.Id);
            hero.CaptorPartyId = toDungeon ? "" : State.PlayerPartyId; hero.CaptorSettlementId = toDungeon ? dungeon.Id : "";
            string text = hero.Name + " transferred to " + (toDungeon ? dungeon.Name + "'s dungeon" : "your party") + ".";
            // The log entry links both the hero and the dungeon. Touch then records that the state
            // has changed.
            State.AddLog(LogCategory.Captivity, text, new[] { hero.Id, dungeon.Id }); State.Touch(); return CommandResult.Success(text);
        }
        public CommandResult ReleasePrisonerHero(string heroId, bool inDungeon) {
            string reason = NamedPrisonerActionReason(heroId, inDungeon); if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Get(heroId);
            // The reason text differs depending on whether the hero leaves the dungeon or the
            // warband.
            OutcomeCommitter.ReleaseHero(C, hero, inDungeon ? "released from your dungeon" : "released by your warband");
            string relation = "";
            // Relation is gained only if the hero has a clan that is not the player's, that clan
            // exists, and it is not a bandit clan.
            if (!string.IsNullOrEmpty(hero.ClanId) && hero.ClanId != State.PlayerClanId && State.Clans.Get(hero.ClanId) is Clan captorClan && !captorClan.IsBandit) {
                global::TabsBannerlord.Core.Campaign.Campaign.Personality p = global::TabsBannerlord.Core.Campaign.Campaign.PersonalityOf(hero);
                // The base gain is 4, plus 2 for positive Honor and 2 for positive Mercy. For
                // example, Honor 3 and Mercy 0 gives 6, and both positive gives 8.
                int delta = 4 + (p.Honor > 0 ? 2 : 0) + (p.Mercy > 0 ? 2 : 0);
                C.AdjustClanRelation(State.PlayerClanId, hero.ClanId, delta); C.RememberHero(hero, "released", "");
                relation = $" Relation with {captorClan.Name} +{delta}."; C.CompanionsReactToRelease(hero);
            }
            // The result message includes the relation note only when a relation change was
            // applied.
            State.Touch(); return CommandResult.Success($"Released {hero.Name}." + relation);
        }
    }
}
