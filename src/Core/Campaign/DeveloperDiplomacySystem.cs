/*
 * Developer commands that change a shared CampaignState through the host Campaign. Each public
 * command first asks for a refusal reason, where an empty string means ready, and returns
 * CommandResult.Fail if there is one. Otherwise it changes stances, truces, agreements, troops,
 * heroes or council decisions, usually calls State.Touch, and reports with CommandResult.Success.
 * The diplomacy commands share DevDiplomacyReason, which also resolves the target kingdom through
 * its out parameter, and DevMakePeace. The ruler and council commands adjust state first and then
 * run the host's daily election or council pass to settle the outcome.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// The developer's tools for diplomacy, the ruler, and war. Every one is a
    /// callable command, simply named for what it changes.
    ///
    /// The diplomacy tools refuse to act while a realm involved is reserved by battles.
    /// </summary>
    internal sealed class DeveloperDiplomacySystem
    {
        /// <summary>
        /// Host campaign; every read and write goes through it, and State is fetched from it on
        /// each access rather than cached.
        /// </summary>
        private readonly Campaign C;
        internal DeveloperDiplomacySystem(Campaign host) { C = host; }

        private CampaignState State => C.State;

        // ----------------------------------------------------------------- Diplomacy

        /// <summary>Why a developer diplomacy request cannot run now, or "" when ready.</summary>
        internal string DevDiplomacyReason(string kingdomId, out Kingdom kingdom)
        {
            // A null id becomes "" before lookup, and kingdom is assigned before any early return,
            // though callers only use it when the reason is empty.
            kingdom = State.Kingdoms.Get(kingdomId ?? "");
            // The general developer check runs first, so its message takes precedence over the
            // kingdom-specific ones.
            string reason = C.DeveloperCampaignReason();
            if (reason.Length > 0) return reason;
            if (kingdom == null || kingdom.IsEliminated) return "Choose a living kingdom.";
            if (State.FactionOf(State.PlayerClan) == kingdom.Id) return "That is your own realm.";
            // Both the target realm and the player's own faction must be free of battle
            // reservations.
            if (C.DiplomacyFactionReserved(kingdom.Id) || C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan)))
                return "Wait for the battles to finish.";
            return "";
        }

        /// <summary>Sets a state of peace between two realms and removes any truce between them.</summary>
        internal void DevMakePeace(string a, string b)
        {
            // The stance is set to peace whatever it was before, including an existing
            // alliance-era peace.
            State.SetStance(a, b, Stance.Peace);
            // Truces may be stored in either order, so both A/B orders are removed.
            State.Diplomacy.Truces.RemoveAll(t => (t.A == a && t.B == b) || (t.A == b && t.B == a));
        }

        /// <summary>Put an alliance between you and the kingdom in place, or take it back out.</summary>
        public CommandResult DeveloperAlliance(string kingdomId, bool on)
        {
            string reason = DevDiplomacyReason(kingdomId, out Kingdom k);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string me = State.FactionOf(State.PlayerClan);
            // Any alliance for this pair is removed first, so turning it on never leaves two, and
            // turning it off consists of this removal alone.
            State.Diplomacy.Agreements.RemoveAll(x => x.Kind == AgreementKind.Alliance && Campaign.Pair(x, me, k.Id));
            // Peace is forced before the alliance is added, so the two realms are never left at
            // war while allied.
            if (on) { DevMakePeace(me, k.Id); C.AddAgreement(AgreementKind.Alliance, me, k.Id, 84, "", "", 0L); }
            // Only the alliance command notifies the host of a diplomacy change; the trade
            // agreement command below does not.
            C.OnDiplomacyChanged();
            State.Touch();
            return CommandResult.Success("Developer: " + (on ? "allied with " : "no longer allied with ") + k.Name + ".");
        }

        /// <summary>Put a trade agreement between you and the kingdom in place, or take it back out.</summary>
        public CommandResult DeveloperTradeAgreement(string kingdomId, bool on)
        {
            string reason = DevDiplomacyReason(kingdomId, out Kingdom k);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string me = State.FactionOf(State.PlayerClan);
            // Same replace-then-add pattern as the alliance, limited to trade agreements for this
            // pair.
            State.Diplomacy.Agreements.RemoveAll(x => x.Kind == AgreementKind.TradeAgreement && Campaign.Pair(x, me, k.Id));
            if (on) { DevMakePeace(me, k.Id); C.AddAgreement(AgreementKind.TradeAgreement, me, k.Id, 84, "", "", 0L); }
            State.Touch();
            return CommandResult.Success("Developer: " + (on ? "trade agreement with " : "no trade agreement with ") + k.Name + ".");
        }

        /// <summary>End a war (starting one first if needed) with a negotiated peace on the spot, with tribute from either side.</summary>
        public CommandResult DeveloperTributePeace(string kingdomId, bool theyPay)
        {
            string reason = DevDiplomacyReason(kingdomId, out Kingdom k);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string me = State.FactionOf(State.PlayerClan);
            // A war is started if absent, so the negotiated peace always has a war to end.
            if (!State.AtWar(me, k.Id)) State.SetStance(me, k.Id, Stance.War);
            // Truces between the pair are dropped before the host negotiates the peace.
            State.Diplomacy.Truces.RemoveAll(t => (t.A == me && t.B == k.Id) || (t.A == k.Id && t.B == me));
            // theyPay picks the payer: true makes the chosen kingdom pay, false makes the player's
            // faction pay. The text returned by MakeNegotiatedPeace is passed through as a
            // success.
            return CommandResult.Success("Developer: " + C.MakeNegotiatedPeace(me, k.Id, theyPay ? k.Id : me, 50L));
        }

        /// <summary>You ally the kingdom, and it calls you to war on one of its rivals.</summary>
        public CommandResult DeveloperAllyCallsYou(string kingdomId)
        {
            string reason = DevDiplomacyReason(kingdomId, out Kingdom k);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string me = State.FactionOf(State.PlayerClan);
            // Unlike DeveloperAlliance, an existing alliance is kept, and a new one is added only
            // when the two are not yet allied.
            if (!C.Allied(me, k.Id)) { DevMakePeace(me, k.Id); C.AddAgreement(AgreementKind.Alliance, me, k.Id, 84, "", "", 0L); }
            // The enemy is first sought among living third realms the ally is already fighting
            // that the player neither fights nor allies. Failing that, any living third realm
            // qualifies that neither the player fights nor allies and the ally does not ally.
            // Ordinal Id order makes the pick repeatable: if the ally fights "b" and "d" and the
            // player allies "b", "d" is chosen.
            Kingdom enemy = State.Kingdoms.Where(x => !x.IsEliminated && x.Id != k.Id && x.Id != me
                                                      && State.AtWar(k.Id, x.Id) && !State.AtWar(me, x.Id) && !C.Allied(me, x.Id))
                                          .OrderBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault()
                            ?? State.Kingdoms.Where(x => !x.IsEliminated && x.Id != k.Id && x.Id != me
                                                         && !State.AtWar(me, x.Id) && !C.Allied(me, x.Id) && !C.Allied(k.Id, x.Id))
                                          .OrderBy(x => x.Id, StringComparer.Ordinal).FirstOrDefault();
            if (enemy == null) return CommandResult.Fail("No third realm for them to be at war with.");
            // Only the fallback choice needs this, since its enemy may not yet be at war with the
            // ally.
            if (!State.AtWar(k.Id, enemy.Id)) State.SetStance(k.Id, enemy.Id, Stance.War);
            // Clears any truce between the player and the chosen enemy.
            State.Diplomacy.Truces.RemoveAll(t => (t.A == me && t.B == enemy.Id) || (t.A == enemy.Id && t.B == me));
            // Every pending call addressed to the player's faction is dropped, so the new one is
            // the only pending call for it.
            State.Diplomacy.Calls.RemoveAll(c => c.Status == CallStatus.Pending && c.AllyFactionId == me);
            // Caller, called ally, enemy, and the 1,000 offer named in the success message.
            C.NewCall(k.Id, me, enemy.Id, 1000L);
            C.OnDiplomacyChanged();
            State.Touch();
            return CommandResult.Success("Developer: " + k.Name + " calls you to war against " + enemy.Name + " (offering 1,000). Answer in Realm → Diplomacy.");
        }

        // --------------------------------------------------------------------- War

        /// <summary>Softens the enemy realm: half the healthy troops from every lord party of theirs not in an encounter, and from every unbesieged garrison.</summary>
        public CommandResult DeveloperWeakenKingdom(string kingdomId)
        {
            string reason = DevDiplomacyReason(kingdomId, out Kingdom k);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // Sums what RemoveHealthy reports as taken, not the requested halves.
            int removed = 0;
            foreach (Party p in State.Parties.Where(p => p.Kind == PartyKind.Lord
                                                         && State.FactionOfParty(p) == k.Id
                                                         && string.IsNullOrEmpty(p.EncounterId)))
            {
                // Stacks are copied with ToList because removal may change the collection. Halving
                // uses integer division, so 7 healthy lose 3 and a stack of 1 loses none.
                foreach (TroopStack s in p.Troops.Stacks.ToList()) removed += p.Troops.RemoveHealthy(s.UnitId, s.Healthy / 2);
            }
            // Garrisons count as the realm's by the faction of the owning clan; any settlement
            // with a siege is skipped.
            foreach (Settlement s in State.Settlements.Where(s => State.FactionOf(State.Clans.Get(s.OwnerClanId)) == k.Id && C.SiegeForSettlement(s.Id) == null))
            {
                foreach (TroopStack t in s.Garrison.Stacks.ToList()) removed += s.Garrison.RemoveHealthy(t.UnitId, t.Healthy / 2);
            }
            // Troop losses are marked as a state change before the war advantage is read for the
            // report.
            State.Touch();
            return CommandResult.Success("Developer: " + k.Name + " lost " + removed + " soldiers. The war now stands at "
                                         + C.WarAdvantage(State.FactionOf(State.PlayerClan), k.Id).ToString("+0.00;-0.00;0") + " for you.");
        }

        // -------------------------------------------------------------- The ruler

        /// <summary>Kills the kingdom's sovereign at once, and calls the council to choose a new one.</summary>
        public CommandResult DeveloperRulerDies(string kingdomId)
        {
            // This skips DevDiplomacyReason, so it also works on the player's own realm and
            // ignores battle reservations and elimination.
            string reason = C.DeveloperCampaignReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Kingdom k = State.Kingdoms.Get(kingdomId ?? "");
            // The sovereign is the leader hero of the clan ServiceRuler returns; a missing
            // kingdom, clan or hero ends as a null hero and fails below.
            Clan ruler = k == null ? null : C.ServiceRuler(k.Id);
            Hero sovereign = State.Heroes.Get((ruler != null ? ruler.LeaderHeroId : null) ?? "");
            if (sovereign == null || sovereign.State == HeroState.Dead) return CommandResult.Fail("That kingdom has no living ruler.");
            // The player is refused here, whether ruler of their own or another realm.
            if (sovereign.IsPlayer) return CommandResult.Fail("That is you. Abdicate from Realm → Council instead.");
            C.HeroDies(sovereign, "suddenly");
            // Every live decision of the realm except ruler elections is cancelled, stamped with
            // the current minute and marked not passed, clearing the council for the election.
            State.Politics.Decisions.Where(d => d.KingdomId == k.Id && Campaign.CouncilIsLive(d)
                                                && d.Kind != KingdomDecisionKind.RulerElection)
                                    .ToList().ForEach(d =>
                                    {
                                        d.Status = KingdomDecisionStatus.Cancelled;
                                        d.ResolvedMinute = State.Clock.Minute;
                                        d.Passed = false;
                                        d.Result = "Cancelled for the ruler's election.";
                                    });
            // The daily election pass runs immediately; whether it opened an election is found by
            // looking for a live ruler election afterward.
            C.DailyElections();
            KingdomDecision election = State.Politics.Decisions.FirstOrDefault(d => d.KingdomId == k.Id
                                                                                     && d.Kind == KingdomDecisionKind.RulerElection
                                                                                     && Campaign.CouncilIsLive(d));
            State.Touch();
            return CommandResult.Success("Developer: " + sovereign.Name + " is dead. " + (election != null
                       ? "The council of " + k.Name + " votes for two days."
                       : "No election (the council is too small, or the clan has no grown heir yet)."));
        }

        /// <summary>Brings every council vote still in progress to its close now.</summary>
        public CommandResult DeveloperCloseCouncilVotes()
        {
            string reason = C.DeveloperCampaignReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            int closed = 0;
            // Only decisions whose status is Voting are touched; other live states are left alone.
            foreach (KingdomDecision d in State.Politics.Decisions.Where(d => d.Status == KingdomDecisionStatus.Voting))
            {
                // The voting window is backdated so it ends at the current minute and spans up to
                // 2880 minutes. At minute 10000 it opens at 7120 and closes at 10000; at minute
                // 1000 the open time clamps to 0 and the close stays at 1000.
                d.ClosesMinute = State.Clock.Minute;
                d.OpenedMinute = Math.Max(0L, d.ClosesMinute - 2880L);
                // Keeps the creation time no later than the new opening time.
                d.CreatedMinute = Math.Min(d.CreatedMinute, d.OpenedMinute);
                closed++;
            }
            // The daily council pass then resolves the decisions; closed counts the adjusted
            // decisions, not confirmed results.
            C.DailyCouncil();
            State.Touch();
            return CommandResult.Success("Developer: " + closed + " council vote"
                                         + (closed == 1 ? "" : "s") + " decided.");
        }

        // -------------------------------------------------------------- AI power

        /// <summary>Runs a round of the AI realms' pact-making now.</summary>
        public CommandResult DeveloperRunAiDiplomacy()
        {
            string reason = C.DeveloperCampaignReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // The report uses the net change in list sizes before and after the AI round; this
            // command does not call State.Touch itself.
            int pactsBefore = State.Diplomacy.Agreements.Count;
            int callsBefore = State.Diplomacy.Calls.Count;
            C.AiPacts();
            return CommandResult.Success("Developer: the AI realms met. "
                                         + (State.Diplomacy.Agreements.Count - pactsBefore) + " new agreement(s), "
                                         + (State.Diplomacy.Calls.Count - callsBefore) + " call(s) to war.");
        }

        /// <summary>Forms the AI realms' armies now.</summary>
        public CommandResult DeveloperGatherArmies()
        {
            string reason = C.DeveloperCampaignReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // The true argument is passed unchanged to the host; the return value is the count of
            // armies formed, and zero or less is reported as failure.
            int gathered = C.FormAiArmies(true);
            if (gathered <= 0) return CommandResult.Fail("No realm at war has free lords for an army (or each already has one).");
            return CommandResult.Success("Developer: " + gathered + (gathered == 1 ? " army" : " armies") + " gathered (see Realm → Army → Realm armies).");
        }

        /// <summary>Moves you beside a gathered army, so you can march with it.</summary>
        public CommandResult DeveloperGoToArmy()
        {
            // Uses the free-player check, not the campaign check used by the other commands.
            string reason = C.DeveloperFreeReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // An army of the player's own kingdom is preferred; otherwise the first army of any
            // realm is used.
            AiArmy army = C.AiArmies.FirstOrDefault(a => a.KingdomId == State.PlayerClan.KingdomId) ?? C.AiArmies.FirstOrDefault();
            Party lord = army == null ? null : State.Parties.Get(army.LeaderPartyId);
            if (lord == null) return CommandResult.Fail("No army is gathered. Gather one first.");
            Party p = State.PlayerParty;
            // A player inside a settlement is first taken out of it, and its activity and menu are
            // reset so the party can move.
            if (p.State == PartyState.InSettlement) { p.State = PartyState.Active; p.CurrentSettlementId = ""; State.Player.Activity = PlayerActivity.Idle; State.Player.MenuSettlementId = ""; }
            // The player party's current order is cleared before it is placed on the army leader's
            // position.
            C.ClearOrder(p);
            p.Position = lord.Position;
            State.Touch();
            // Joining is only checked after the move, so the new position counts; the player is
            // not joined automatically, and the reason is shown in brackets.
            string reasonJoin = C.JoinAiArmyReason(army.Id);
            return CommandResult.Success("Developer: you are beside " + (State.Heroes.Get(army.LeaderHeroId)?.Name ?? "the marshal") + "'s army."
                                         + (reasonJoin.Length == 0 ? " March with it from Realm → Army." : " (" + reasonJoin + ")"));
        }
    }
}
