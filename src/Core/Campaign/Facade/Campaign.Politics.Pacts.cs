/*
 * Pacts between factions: alliances and trade agreements of 84 days, tribute paid daily after a
 * negotiated peace, and calls to war between allies. How a war stands (WarAdvantage) and how ready
 * a side is to end it (PeaceWillingness) price the peace terms the player may offer, and the AI
 * realms make their own pacts once a week. Persuasion finds who speaks for the other side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Holds the pact rules for the campaign it is built with and reads and writes that campaign's
    /// diplomacy state; it keeps no state of its own besides the host reference.
    /// </summary>
    internal sealed class PactsSystem
    {
        /// <summary>
        /// PactDays is how long alliances and trade agreements last, TributeDays how long
        /// negotiated tribute runs, and CallDays how long a call to war waits for an answer before
        /// it lapses.
        /// </summary>
        public const int PactDays = 84, TributeDays = 30, CallDays = 3;
        /// <summary>
        /// Prosperity added to each qualifying town on every day a trade agreement is live, so a
        /// full 84-day pact adds about 16.8 to each town.
        /// </summary>
        public const double TradeProsperity = 0.2;
        readonly Campaign C;
        internal PactsSystem(Campaign host) { C = host; }
        CampaignState State => C.State;
        DiplomacyState D => State.Diplomacy;
        long Today => State.Clock.Day;

        /// <summary>
        /// Fills in missing pact lists and sets dirty so the caller knows the state changed. If
        /// diplomacy is not yet initialized, LastPactDay starts at today, so the first AI meeting
        /// comes a week later rather than at once.
        /// </summary>
        internal void EnsurePactFields(ref bool dirty)
        {
            if (D.Agreements == null) { D.Agreements = new List<Agreement>(); dirty = true; }
            if (D.Calls == null) { D.Calls = new List<CallToWarRequest>(); dirty = true; }
            if (D.PendingElections == null) { D.PendingElections = new List<string>(); dirty = true; }
            if (!D.Initialized) { D.LastPactDay = Today; dirty = true; }
        }

        /// <summary>
        /// Agreements still running: those whose end day is after today. Ended ones stay in the
        /// list until DailyPacts removes them, so every query goes through this filter. A null
        /// diplomacy state or list yields an empty sequence.
        /// </summary>
        IEnumerable<Agreement> Live => D?.Agreements?.Where(x => x.EndsDay > Today) ?? Enumerable.Empty<Agreement>();
        public bool Allied(string a, string b) { return Live.Any(x => x.Kind == AgreementKind.Alliance && Campaign.Pair(x, a, b)); }
        bool Trading(string a, string b) { return Live.Any(x => x.Kind == AgreementKind.TradeAgreement && Campaign.Pair(x, a, b)); }
        public List<Agreement> AgreementsOf(string faction) { return Live.Where(x => x.A == faction || x.B == faction).ToList(); }
        public Agreement TributeBetween(string a, string b) { return Live.FirstOrDefault(x => x.Kind == AgreementKind.Tribute && Campaign.Pair(x, a, b)); }

        /// <summary>
        /// A null payer or payee is stored as empty. The end day is today plus days, and the pact
        /// stops counting as live on that day; for example, made on day 10 for 84 days, it is live
        /// through day 93.
        /// </summary>
        public void AddAgreement(AgreementKind kind, string a, string b, int days, string payer, string payee, long daily)
        {
            D.Agreements.Add(new Agreement { Id = State.Ids.Allocate("pact"), Kind = kind, A = a, B = b, PayerFactionId = payer ?? "", PayeeFactionId = payee ?? "", DailyAmount = daily, StartDay = Today, EndsDay = Today + days });
            State.Touch();
        }

        /// <summary>Daily tribute for a war this lopsided: 200 a day at a full advantage, in tens.</summary>
        public long TributeFor(double advantage) { return Math.Max(10, (long)Math.Round(Math.Min(1, Math.Abs(advantage)) * 20) * 10); }

        /// <summary>The warbands and garrisons of a kingdom, or of a free clan standing alone.</summary>
        double Strength(string faction)
        {
            // A kingdom's strength comes from the campaign's kingdom-wide measure; anything else
            // is treated as a clan id. That clan's active lord and player parties are summed, then
            // the healthy troops and heroes in each fortified settlement it owns are added.
            if (State.Kingdoms.Get(faction) != null) return C.KingdomMilitaryStrength(faction);
            double total = State.ActiveParties.Where(p => p.ClanId == faction && (p.Kind == PartyKind.Lord || p.Kind == PartyKind.Player)).Sum(C.PartyStrength);
            foreach (Settlement s in State.Settlements.Where(s => s.OwnerClanId == faction && RebellionsSystem.Fortified(s)))
                total += s.Garrison.Stacks.Sum(t => t.Healthy * C.UnitPower(t.UnitId)) + s.Garrison.Heroes.Sum(id => C.HeroPower(State.Heroes.Get(id)));
            return total;
        }

        /// <summary>−1 (a losing badly) to +1 (a winning): the share of the two sides' strength a holds beyond b.</summary>
        public double WarAdvantage(string a, string b)
        {
            // Example: 300 against 100 gives 200 / 400 = 0.5. When both sides are empty, the
            // result is 0 rather than a division by zero.
            double sa = Strength(a), sb = Strength(b);
            return sa + sb <= 0 ? 0 : (sa - sb) / (sa + sb);
        }

        /// <summary>
        /// How ready a faction is to end its war with another: its disadvantage, plus up to 0.5 as
        /// the war drags on over 60 days, plus 0.15 for each other war it fights.
        /// </summary>
        public double PeaceWillingness(string faction, string other)
        {
            // With no stance on record, the start is taken as now, so the time term is 0.
            long since = State.FindStance(faction, other)?.SinceMinute ?? State.Clock.Minute;
            double days = Math.Max(0, State.Clock.Minute - since) / 1440.0;
            // Counts this faction's other wars, leaving out the one with other.
            int fronts = State.Stances.Count(s => s.Stance == Stance.War && (s.A == faction || s.B == faction) && s.A != other && s.B != other);
            // Example: advantage −0.3 gives 0.3, 90 days of war gives 0.75 capped at 0.5, and one
            // other front adds 0.15, for 0.95. The time term reaches its 0.5 cap at 60 days.
            return -WarAdvantage(faction, other) + Math.Min(0.5, days / 120.0) + 0.15 * fronts;
        }

        /// <summary>
        /// Ends the war with a 7-day truce; with a payer and a daily sum, the payer owes tribute to
        /// the other side for 30 days. Returns what was agreed.
        /// </summary>
        public string MakeNegotiatedPeace(string a, string b, string payer, long dailyTribute)
        {
            State.SetStance(a, b, Stance.Peace);
            C.AddDiplomacyTruce(a, b);
            string message;
            if (!string.IsNullOrEmpty(payer) && dailyTribute > 0)
            {
                string payee = payer == a ? b : a;
                // Any live or lapsed tribute between the pair is dropped first, so the new terms
                // replace old ones rather than stacking. A and B keep the order given, whoever
                // pays.
                D.Agreements.RemoveAll(x => x.Kind == AgreementKind.Tribute && Campaign.Pair(x, a, b));
                AddAgreement(AgreementKind.Tribute, a, b, TributeDays, payer, payee, dailyTribute);
                message = C.DiplomacyFactionName(a) + " and " + C.DiplomacyFactionName(b) + " made peace: " + C.DiplomacyFactionName(payer) + " pays " + dailyTribute + " denars a day to " + C.DiplomacyFactionName(payee) + " for " + TributeDays + " days.";
            }
            else message = C.DiplomacyFactionName(a) + " and " + C.DiplomacyFactionName(b) + " made peace; a 7-day truce was signed.";
            C.FinishDiplomacyChange(a, b, message);
            return message;
        }

        /// <summary>The clan that pays and receives for a faction: a kingdom's ruling clan, or the free clan itself.</summary>
        Clan Purse(string faction) { return C.ServiceRuler(faction) ?? (State.Kingdoms.Get(faction) == null ? State.Clans.Get(faction) : null); }

        /// <summary>
        /// The player's three peace terms with a faction at war with theirs, in the order white
        /// peace, pay, demand: a month of tribute moves the willingness they need by a whole swing
        /// of the war to pay it, and by 0.4 to be paid.
        /// </summary>
        public List<PeaceOffer> PeaceOffers(string faction)
        {
            string own = State.FactionOf(State.PlayerClan);
            string reason = C.PlayerDiplomacyReason(faction);
            if (reason.Length == 0 && !State.AtWar(own, faction)) reason = "You are not at war with them.";
            // Willingness is taken from the enemy's side against the player's faction, while
            // advantage is the player's own.
            double w = PeaceWillingness(faction, own), advantage = WarAdvantage(own, faction);
            // Both sums are priced as if the war were at least a quarter lopsided, so neither is
            // below 50 a day. Example: player advantage −0.6 gives pay TributeFor(0.6) = 120 and
            // demand TributeFor(0.25) = 50.
            long pay = TributeFor(Math.Max(0.25, -advantage)), demand = TributeFor(Math.Max(0.25, advantage));
            var offers = new List<PeaceOffer>
            {
                new PeaceOffer { Kind = PeaceTermKind.WhitePeace, Accepted = w >= 0.10, Why = w >= 0.10 ? "They are ready to end the war." : "They think the war still favours them." },
                new PeaceOffer { Kind = PeaceTermKind.PayTribute, DailyTribute = pay, Days = TributeDays, Accepted = w >= -0.90, Why = w >= -0.90 ? "The tribute makes it worth their while." : "They expect to crush you." },
                new PeaceOffer { Kind = PeaceTermKind.DemandTribute, DailyTribute = demand, Days = TributeDays, Accepted = w >= 0.50, Why = w >= 0.50 ? "They are beaten and know it." : "They are not beaten enough to pay." }
            };
            // Every term shares the general reason. Only paying tribute gets the treasury check,
            // and only when no other reason applies; at 120 a day, the purse needs 3,600.
            foreach (var o in offers) o.Reason = reason;
            if (reason.Length == 0 && (Purse(own)?.Gold ?? 0) < pay * TributeDays) offers[1].Reason = "Your treasury can't cover " + (pay * TributeDays).ToString("N0") + " denars of tribute.";
            return offers;
        }

        public CommandResult NegotiatePeace(string faction, PeaceTermKind kind)
        {
            // The offers are rebuilt, not cached, so acceptance reflects the war's standing at the
            // moment of asking.
            PeaceOffer o = PeaceOffers(faction).FirstOrDefault(x => x.Kind == kind);
            if (o == null) return CommandResult.Fail("Those terms aren't on the table.");
            if (!o.Ok) return CommandResult.Fail(o.Reason);
            if (!o.Accepted) return CommandResult.Fail("They refuse: " + o.Why);
            string own = State.FactionOf(State.PlayerClan);
            // White peace leaves the payer empty, and its offer carries no tribute, so
            // MakeNegotiatedPeace signs only the truce.
            string payer = kind == PeaceTermKind.PayTribute ? own : kind == PeaceTermKind.DemandTribute ? faction : "";
            string message = MakeNegotiatedPeace(own, faction, payer, o.DailyTribute);
            C.TrainDiplomacy(80);
            return CommandResult.Success(message);
        }

        /// <summary>An alliance or trade agreement the player's faction may ask of a kingdom, and whether its ruler agrees.</summary>
        public PactQuote QuotePact(AgreementKind kind, string kingdomId)
        {
            // A non-empty diplomacy reason from the campaign ends the quote before any war or pact
            // checks.
            var q = new PactQuote { Reason = C.PlayerDiplomacyReason(kingdomId) };
            if (!q.Ok) return q;
            string own = State.FactionOf(State.PlayerClan);
            if (State.AtWar(own, kingdomId)) { q.Reason = "Make peace first."; return q; }
            if (kind == AgreementKind.Alliance ? Allied(own, kingdomId) : Trading(own, kingdomId)) { q.Reason = kind == AgreementKind.Alliance ? "You're already allies." : "You already trade with them."; return q; }
            // The relation used is between the kingdom's living ruler and the player's purse clan.
            int relation = C.ClanRelation(C.LivingDiplomacyRuler(kingdomId).Id, Purse(own)?.Id);
            if (kind == AgreementKind.TradeAgreement)
            {
                // Trade needs only that relation be no worse than −10; strength and enemies are
                // not weighed.
                q.Accepted = relation >= -10;
                q.Why = q.Accepted ? "Trade suits both treasuries." : "They don't trust you enough to trade.";
                return q;
            }
            // There is a shared enemy when the kingdom is at war with some side that the player's
            // faction is also fighting.
            bool sharedEnemy = State.Stances.Any(s => s.Stance == Stance.War && (s.A == kingdomId || s.B == kingdomId) && State.AtWar(own, s.A == kingdomId ? s.B : s.A));
            // Example: own strength 400 against their 1,000 falls short of the 500 needed, so only
            // a shared enemy could win the alliance.
            bool worthy = Strength(own) >= 0.5 * Strength(kingdomId);
            q.Accepted = relation >= 0 && (sharedEnemy || worthy);
            q.Why = relation < 0 ? "Their ruler doesn't like you." : sharedEnemy ? "You fight the same enemy." : worthy ? "Your strength would serve them." : "You are too weak to be worth it.";
            return q;
        }

        public CommandResult ProposePact(AgreementKind kind, string kingdomId)
        {
            PactQuote q = QuotePact(kind, kingdomId);
            if (!q.Ok) return CommandResult.Fail(q.Reason);
            if (!q.Accepted) return CommandResult.Fail("They refuse: " + q.Why);
            string own = State.FactionOf(State.PlayerClan);
            // Player pacts carry no payer or payment, and both sides' names go through
            // FinishDiplomacyChange for the log and events.
            AddAgreement(kind, own, kingdomId, PactDays, "", "", 0);
            string message = C.DiplomacyFactionName(own) + (kind == AgreementKind.Alliance ? " allied with " : " signed a trade agreement with ") + C.DiplomacyFactionName(kingdomId) + " for " + PactDays + " days.";
            C.FinishDiplomacyChange(own, kingdomId, message);
            C.TrainDiplomacy(60);
            return CommandResult.Success(message);
        }

        /// <summary>Whether an ally would join the war: its friendship, the payment and the odds against the enemy.</summary>
        public PactQuote QuoteCallToWar(string ally, string enemy, long payment)
        {
            // Checks run in order, and the first failure sets the reason, so an ally that is also
            // at war with the enemy is reported as such before the payment is weighed.
            var q = new PactQuote { Reason = C.PlayerDiplomacyReason(ally), Cost = payment };
            if (!q.Ok) return q;
            string own = State.FactionOf(State.PlayerClan);
            if (!Allied(own, ally)) q.Reason = "Only allies can be called to war.";
            else if (!State.AtWar(own, enemy)) q.Reason = "You are not at war with them.";
            else if (State.AtWar(ally, enemy)) q.Reason = "They are already at war with them.";
            else if (Allied(ally, enemy) || C.TruceDaysRemaining(ally, enemy) > 0) q.Reason = "They are bound to keep the peace with them.";
            else if (payment < 0 || (Purse(own)?.Gold ?? 0) < payment) q.Reason = "Your treasury can't cover the payment.";
            if (!q.Ok) return q;
            Answer(ally, enemy, own, payment, out bool yes, out string why);
            q.Accepted = yes; q.Why = why;
            return q;
        }

        /// <summary>Relation with the caller over 100, the payment over 3000 and the odds against the enemy must come to 0.2.</summary>
        void Answer(string ally, string enemy, string caller, long payment, out bool yes, out string why)
        {
            // Relation between the two purse clans, scaled so 100 relation counts as 1.
            double relation = C.ClanRelation(Purse(ally)?.Id, Purse(caller)?.Id) / 100.0;
            // Example: relation 20 gives 0.2, payment 1,500 gives 0.5 and odds −0.4 bring the
            // score to 0.3, which agrees. The reason is then the payment, since the odds are below
            // 0.2 and the sum is at least 1,500.
            double odds = WarAdvantage(ally, enemy), score = relation + payment / 3000.0 + odds;
            yes = score >= 0.2;
            why = yes ? (odds >= 0.2 ? "They fancy their chances." : payment >= 1500 ? "The payment persuades them." : "They stand by their friends.")
                      : (odds < 0 ? "The enemy is too strong for them." : "It isn't worth their while.");
        }

        public CommandResult CallAllyToWar(string ally, string enemy, long payment)
        {
            PactQuote q = QuoteCallToWar(ally, enemy, payment);
            if (!q.Ok) return CommandResult.Fail(q.Reason);
            if (!q.Accepted) return CommandResult.Fail("They refuse: " + q.Why);
            string own = State.FactionOf(State.PlayerClan);
            // The promised sum moves in full before the war is joined; QuoteCallToWar has already
            // checked that the purse covers it.
            if (payment > 0) { State.Transact(Purse(own), -payment, LedgerAccount.Other, "Paid " + C.DiplomacyFactionName(ally) + " to join the war"); State.Transact(Purse(ally), payment, LedgerAccount.Other, "Payment to join a war"); }
            JoinWar(ally, enemy, C.DiplomacyFactionName(ally) + " answered the call of " + C.DiplomacyFactionName(own) + " and declared war on " + C.DiplomacyFactionName(enemy) + ".");
            C.TrainDiplomacy(40);
            return CommandResult.Success(C.DiplomacyFactionName(ally) + " joins your war against " + C.DiplomacyFactionName(enemy) + ".");
        }

        void JoinWar(string faction, string enemy, string message)
        {
            // Only truces already past their end day are cleared for this pair. A running truce is
            // not touched here, so callers check TruceDaysRemaining before calling.
            D.Truces.RemoveAll(t => t.EndsDay <= Today && (t.A == faction && t.B == enemy || t.A == enemy && t.B == faction));
            State.SetStance(faction, enemy, Stance.War);
            C.FinishDiplomacyChange(faction, enemy, message);
        }

        public void NewCall(string caller, string ally, string enemy, long offer)
        {
            // Each call gets a fresh id and expires CallDays after today. Calls are stored only
            // through here, and AI-to-AI calls are settled at once without a record.
            D.Calls.Add(new CallToWarRequest { Id = State.Ids.Allocate("call"), CallerFactionId = caller, AllyFactionId = ally, EnemyFactionId = enemy, Payment = offer, MadeDay = Today, ExpiresDay = Today + CallDays, Status = CallStatus.Pending });
            // Only the player's faction is told, and the event points them to where calls are
            // answered.
            if (ally == State.FactionOf(State.PlayerClan))
                C.Raise(CampaignEventKind.DiplomacyChanged, C.DiplomacyFactionName(caller) + " calls you to war against " + C.DiplomacyFactionName(enemy) + ". Answer in Realm → Diplomacy.", true, caller, enemy);
            State.Touch();
        }

        /// <summary>
        /// A call counts as waiting only while it is pending, addressed to this faction, not yet
        /// expired, and while its caller is still at war with the enemy.
        /// </summary>
        public List<CallToWarRequest> PendingCallsTo(string faction) { return D?.Calls?.Where(c => c.Status == CallStatus.Pending && c.AllyFactionId == faction && c.ExpiresDay > Today && State.AtWar(c.CallerFactionId, c.EnemyFactionId)).ToList() ?? new List<CallToWarRequest>(); }

        public string AnswerCallToWarReason(string callId, bool join)
        {
            string own = State.FactionOf(State.PlayerClan);
            CallToWarRequest call = PendingCallsTo(own).FirstOrDefault(c => c.Id == callId);
            if (call == null) return "That call is no longer waiting on you.";
            string reason = C.PlayerDiplomacyReason(call.CallerFactionId);
            // Refusing needs only that the call still be waiting and that diplomacy with the
            // caller be open. Joining also has to pass the war, alliance and truce checks below.
            if (reason.Length > 0 || !join) return reason;
            if (State.AtWar(own, call.EnemyFactionId)) return "You are already at war with them.";
            if (Allied(own, call.EnemyFactionId)) return "You're allied with them too.";
            long left = C.TruceDaysRemaining(own, call.EnemyFactionId);
            return left > 0 ? "The truce lasts another " + left + " days." : "";
        }

        /// <summary>Joining declares war and takes what the caller can pay; refusing costs 10 relation with the caller.</summary>
        public CommandResult AnswerCallToWar(string callId, bool join)
        {
            string reason = AnswerCallToWarReason(callId, join);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string own = State.FactionOf(State.PlayerClan);
            // First cannot fail here, because an empty reason means the call was found among the
            // pending calls.
            CallToWarRequest call = D.Calls.First(c => c.Id == callId);
            Clan caller = Purse(call.CallerFactionId), mine = Purse(own);
            call.Status = join ? CallStatus.Accepted : CallStatus.Refused;
            if (!join)
            {
                C.AdjustClanRelation(caller?.Id, mine?.Id, -10);
                State.AddLog(LogCategory.Diplomacy, "You refused the call of " + C.DiplomacyFactionName(call.CallerFactionId) + ".", call.CallerFactionId);
                State.Touch();
                return CommandResult.Success("You stay out of it. " + C.DiplomacyFactionName(call.CallerFactionId) + " will remember.");
            }
            // The caller pays what it promised or all it holds, whichever is less. Example: 800
            // promised against 500 in the purse pays 500; a caller with no purse pays nothing.
            long paid = caller == null ? 0 : Math.Min(call.Payment, Math.Max(0, caller.Gold));
            if (paid > 0) { State.Transact(caller, -paid, LedgerAccount.Other, "Payment to join a war"); State.Transact(mine, paid, LedgerAccount.Other, "Paid to join a war"); }
            // Joining gains 5 relation with the caller, while refusing costs 10.
            C.AdjustClanRelation(caller?.Id, mine?.Id, 5);
            JoinWar(own, call.EnemyFactionId, C.DiplomacyFactionName(own) + " answered the call of " + C.DiplomacyFactionName(call.CallerFactionId) + " and declared war on " + C.DiplomacyFactionName(call.EnemyFactionId) + ".");
            C.TrainDiplomacy(40);
            return CommandResult.Success("You join the war against " + C.DiplomacyFactionName(call.EnemyFactionId) + (paid > 0 ? " and take " + paid + " denars." : "."));
        }

        /// <summary>
        /// Pacts run out, tribute is paid, trade raises the towns of both realms, calls to a war that
        /// has ended are dropped, unanswered calls lapse (one to the player cools the caller's
        /// friendship), and once a week the AI realms meet.
        /// </summary>
        public void DailyPacts()
        {
            if (D == null || !D.Initialized) return;
            // Works on a copy because ended agreements are removed from the list inside the loop.
            foreach (Agreement x in D.Agreements.ToList())
            {
                // An agreement whose faction is no longer known ends at once, even with days left.
                bool gone = !C.KnownDiplomacyFaction(x.A) || !C.KnownDiplomacyFaction(x.B);
                // A running agreement pays out; otherwise it falls through, is removed and logged.
                // An agreement made on day 10 for 84 days pays through day 93 and ends on day 94.
                if (x.EndsDay > Today && !gone) { PayOut(x); continue; }
                D.Agreements.Remove(x);
                State.AddLog(LogCategory.Diplomacy, (x.Kind == AgreementKind.Alliance ? "The alliance" : x.Kind == AgreementKind.TradeAgreement ? "The trade agreement" : "The tribute") + " between " + C.DiplomacyFactionName(x.A) + " and " + C.DiplomacyFactionName(x.B) + " ended.", x.A, x.B);
                State.Touch();
            }
            string own = State.FactionOf(State.PlayerClan);
            // Calls to a war that has ended are dropped outright, and no relation is lost.
            D.Calls.RemoveAll(c => c.Status == CallStatus.Pending && !State.AtWar(c.CallerFactionId, c.EnemyFactionId));
            foreach (CallToWarRequest call in D.Calls.Where(c => c.Status == CallStatus.Pending && c.ExpiresDay <= Today).ToList())
            {
                call.Status = CallStatus.Expired;
                // An unanswered call to the player costs 10 relation with the caller, the same as
                // refusing it.
                if (call.AllyFactionId == own) C.AdjustClanRelation(Purse(call.CallerFactionId)?.Id, Purse(own)?.Id, -10);
                State.Touch();
            }
            // Answered, refused and expired calls are kept for 30 days past their expiry day, then
            // purged.
            D.Calls.RemoveAll(c => c.Status != CallStatus.Pending && c.ExpiresDay + 30 < Today);
            // The AI meeting runs when at least 7 days have passed since the last one, and the day
            // is recorded before it runs.
            if (Today - D.LastPactDay >= 7) { D.LastPactDay = Today; AiPacts(); }
        }

        void PayOut(Agreement x)
        {
            // Trade raises every town whose owner clan belongs to either faction. Towns whose
            // owner has no faction are skipped by the pattern match.
            if (x.Kind == AgreementKind.TradeAgreement)
                foreach (Settlement s in State.Settlements.Where(s => s.Type == SettlementType.Town && (State.FactionOf(State.Clans.Get(s.OwnerClanId)) is string f && (f == x.A || f == x.B))))
                    s.Prosperity += TradeProsperity;
            if (x.Kind != AgreementKind.Tribute) return;
            Clan payer = Purse(x.PayerFactionId), payee = Purse(x.PayeeFactionId);
            // Tribute pays the daily sum or all the payer holds, never less than 0. Nothing moves
            // when either purse is missing or the payer is out of gold.
            long paid = payer == null || payee == null ? 0 : Math.Min(x.DailyAmount, Math.Max(0, payer.Gold));
            if (paid <= 0) return;
            State.Transact(payer, -paid, LedgerAccount.Other, "Tribute to " + C.DiplomacyFactionName(x.PayeeFactionId));
            State.Transact(payee, paid, LedgerAccount.Other, "Tribute from " + C.DiplomacyFactionName(x.PayerFactionId));
        }

        /// <summary>
        /// The AI realms' meeting: realms at peace that fight a common enemy ally, realms at peace
        /// and on speaking terms trade, and a realm at war calls each ally not yet in it.
        /// </summary>
        public void AiPacts()
        {
            if (D == null || !D.Initialized) return;
            // Only realms with a living ruler take part, sorted by id so the pairs are visited in
            // the same order every time.
            var realms = State.Kingdoms.Where(k => C.LivingDiplomacyRuler(k.Id) != null).OrderBy(k => k.Id, StringComparer.Ordinal).Select(k => k.Id).ToList();
            // The player speaks for a free clan or a realm they rule; a realm they serve decides for itself.
            bool Ai(string f) => f != State.PlayerClanId && C.ServiceRuler(f)?.Id != State.PlayerClanId;
            // Each unordered pair of realms is visited once. Pairs at war, pairs with a reserved
            // faction, and pairs involving the player's own free clan or a realm the player rules
            // are skipped.
            for (int i = 0; i < realms.Count; i++)
                for (int j = i + 1; j < realms.Count; j++)
                {
                    string a = realms[i], b = realms[j];
                    if (!Ai(a) || !Ai(b) || State.AtWar(a, b) || C.DiplomacyFactionReserved(a) || C.DiplomacyFactionReserved(b)) continue;
                    int relation = C.ClanRelation(Purse(a)?.Id, Purse(b)?.Id);
                    bool common = realms.Any(e => State.AtWar(a, e) && State.AtWar(b, e));
                    // Alliance comes first: it needs a common enemy among the listed realms and
                    // relation of at least 0. Failing that, trade is signed at relation of −10 or
                    // better, and this includes realms already allied.
                    if (!Allied(a, b) && common && relation >= 0) { AddAgreement(AgreementKind.Alliance, a, b, PactDays, "", "", 0); C.FinishDiplomacyChange(a, b, C.DiplomacyFactionName(a) + " and " + C.DiplomacyFactionName(b) + " formed an alliance."); }
                    else if (!Trading(a, b) && relation >= -10) { AddAgreement(AgreementKind.TradeAgreement, a, b, PactDays, "", "", 0); State.AddLog(LogCategory.Diplomacy, C.DiplomacyFactionName(a) + " and " + C.DiplomacyFactionName(b) + " signed a trade agreement.", a, b); }
                }
            // Each live alliance is tried in both directions, so either partner may call the
            // other.
            foreach (Agreement x in Live.Where(x => x.Kind == AgreementKind.Alliance).ToList())
                foreach (var (caller, ally) in new[] { (x.A, x.B), (x.B, x.A) })
                {
                    if (!Ai(caller) || C.DiplomacyFactionReserved(caller) || C.DiplomacyFactionReserved(ally)) continue;
                    // The enemy is the first, by id, of the caller's foes that the ally could
                    // still fight: known, not already at war with the ally, not allied with it,
                    // and under no truce with it.
                    string enemy = State.Stances.Where(s => s.Stance == Stance.War && (s.A == caller || s.B == caller)).Select(s => s.A == caller ? s.B : s.A)
                        .Where(e => C.KnownDiplomacyFaction(e) && !State.AtWar(ally, e) && !Allied(ally, e) && C.TruceDaysRemaining(ally, e) == 0).OrderBy(e => e, StringComparer.Ordinal).FirstOrDefault();
                    // This guard blocks a second waiting call from the same caller to the same
                    // ally; only calls to the player are ever stored.
                    if (enemy == null || D.Calls.Any(c => c.Status == CallStatus.Pending && c.CallerFactionId == caller && c.AllyFactionId == ally)) continue;
                    // Example: a purse of 4,000 offers 400, and one of 25,000 reaches the 1,000
                    // cap.
                    long offer = Math.Min(1000, Math.Max(0, Purse(caller)?.Gold ?? 0) / 10);
                    // A call to the player's faction becomes a stored call that waits for an
                    // answer. An AI ally is answered at once by the same rule the player's calls
                    // use.
                    if (!Ai(ally)) { NewCall(caller, ally, enemy, offer); continue; }
                    Answer(ally, enemy, caller, offer, out bool yes, out _);
                    if (yes) JoinWar(ally, enemy, C.DiplomacyFactionName(ally) + " answered the call of " + C.DiplomacyFactionName(caller) + " and declared war on " + C.DiplomacyFactionName(enemy) + ".");
                }
        }
    }

    /// <summary>
    /// Serves persuasion in talk by finding who speaks for the other side of an encounter.
    /// </summary>
    internal sealed class PersuasionSystem
    {
        readonly Campaign C;
        internal PersuasionSystem(Campaign host) { C = host; }

        /// <summary>The leading party on the side facing the player: the first listed there that still stands.</summary>
        public Party EnemyLeaderParty(Encounter enc)
        {
            // With no encounter, or with the player on neither side, there is no one to face.
            if (enc == null || enc.PlayerSide == BattleSide.None) return null;
            BattleSide them = enc.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            // Party ids that no longer resolve, and parties no longer alive, are passed over in
            // listing order.
            return enc.PartiesOn(them).Select(C.State.Parties.Get).FirstOrDefault(p => p != null && p.IsAlive);
        }
    }
}
