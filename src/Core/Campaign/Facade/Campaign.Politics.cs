/*
 * Politics: war, peace and truces, pacts between factions, the kingdom council with its policies,
 * laws and elections, kingdoms founded and left, the player clan's service to a ruler, clan
 * relations and allegiance, rebellions and the barter table. The systems hold the rules; this part
 * builds them, forwards to them under the names their callers use and holds the missing rules they
 * rest on: service, relations, the council's members and fees, laws, and the council's votes on
 * war and peace. Below those are the members of other areas these files call, in plainest form.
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
        /// <summary>
        /// Each system is built on first use and kept for the rest of the campaign, so every caller
        /// going through these properties shares one instance. Each instance is handed this
        /// campaign and reads and writes the same State. The properties below follow the same
        /// pattern.
        /// </summary>
        DiplomacySystem _diplomacy; internal DiplomacySystem DiplomacySystem => _diplomacy ??= new DiplomacySystem(this);
        DiplomacyConsequencesSystem _consequences; internal DiplomacyConsequencesSystem DiplomacyConsequencesSystem => _consequences ??= new DiplomacyConsequencesSystem(this);
        CouncilSystem _council; internal CouncilSystem CouncilSystem => _council ??= new CouncilSystem(this);
        ElectionsSystem _elections; internal ElectionsSystem ElectionsSystem => _elections ??= new ElectionsSystem(this);
        KingdomsSystem _kingdoms; internal KingdomsSystem KingdomsSystem => _kingdoms ??= new KingdomsSystem(this);
        AllegianceSystem _allegiance; internal AllegianceSystem AllegianceSystem => _allegiance ??= new AllegianceSystem(this);
        ClanAllegianceSystem _clanAllegiance; internal ClanAllegianceSystem ClanAllegianceSystem => _clanAllegiance ??= new ClanAllegianceSystem(this);
        RebellionsSystem _rebellions; internal RebellionsSystem RebellionsSystem => _rebellions ??= new RebellionsSystem(this);
        BarterSystem _barter; internal BarterSystem BarterSystem => _barter ??= new BarterSystem(this);
        DeveloperDiplomacySystem _devDiplomacy; internal DeveloperDiplomacySystem DeveloperDiplomacySystem => _devDiplomacy ??= new DeveloperDiplomacySystem(this);
        PactsSystem _pacts; internal PactsSystem PactsSystem => _pacts ??= new PactsSystem(this);
        PersuasionSystem _persuasion; internal PersuasionSystem PersuasionSystem => _persuasion ??= new PersuasionSystem(this);

        /// <summary>Set while the daily council runs, so it does not run inside itself.</summary>
        internal bool _processingCouncil;

        /// <summary>
        /// MercenaryDays is added to today's day to set the end of a mercenary contract.
        /// MercenaryPay is only quoted in the join message; the actual daily pay comes from
        /// ServiceRetainerForecast. VassalRenown is the least renown a clan needs to swear
        /// vassalage, and ProposalCost is the influence each council proposal takes. Example:
        /// signing on as mercenaries on day 40 gives EndsDay 47.
        /// </summary>
        public const int MercenaryDays = 7, MercenaryPay = 50, VassalRenown = 100, ProposalCost = 50;

        /// <summary>
        /// Fills in any politics, families and service state that is missing, so an older or fresh
        /// save reaches a usable shape. The diplomacy, clan allegiance and rebellion fields are
        /// ensured after the politics state exists.
        /// </summary>
        partial void StartedPolitics()
        {
            // Dirty flag: State.Touch runs once at the end, and only if something was actually
            // created or set here.
            bool d = false;
            if (State.Politics == null) { State.Politics = new PoliticsState(); d = true; }
            if (!State.Politics.Initialized) { State.Politics.Initialized = true; d = true; }
            if (State.Families == null) { State.Families = new FamiliesState(); d = true; }
            // Passed by ref so a service state created here is counted in the same flag.
            EnsureServiceFields(ref d);
            if (d) State.Touch();
            EnsureDiplomacyFields();
            ClanAllegianceSystem.EnsureClanAllegianceFields();
            RebellionsSystem.EnsureRebellionFields();
        }

        /// <summary>
        /// The order matters: service pay and contract ends come first, so a contract that runs out
        /// today is already undone and announced before the day's diplomacy, council, realm
        /// policies, clan allegiance and rebellions run.
        /// </summary>
        partial void DailyPolitics()
        {
            DailyService();
            DailyDiplomacy();
            // Calls the system directly rather than the DailyCouncil forwarder, with the same
            // effect.
            CouncilSystem.DailyCouncil();
            DailyRealmPolicies();
            ClanAllegianceSystem.DailyClanAllegiance();
            RebellionsSystem.DailyRebellions();
        }

        // ---------------- forwarders ----------------

        public void EnsureDiplomacyFields() { DiplomacySystem.EnsureDiplomacyFields(); }
        /// <summary>
        /// Each forwarder below passes its arguments unchanged to its system and returns that
        /// system's result, keeping the names that callers of the campaign use.
        /// </summary>
        public long TruceDaysRemaining(string a, string b) { return DiplomacySystem.TruceDaysRemaining(a, b); }
        internal bool DiplomacyFactionReserved(string factionId) { return DiplomacySystem.DiplomacyFactionReserved(factionId); }
        internal bool KnownDiplomacyFaction(string factionId) { return DiplomacySystem.KnownDiplomacyFaction(factionId); }
        internal Clan LivingDiplomacyRuler(string kingdomId) { return DiplomacySystem.LivingDiplomacyRuler(kingdomId); }
        internal string PlayerDiplomacyReason(string targetId) { return DiplomacySystem.PlayerDiplomacyReason(targetId); }
        public string DeclareKingdomWarReason(string kingdomId) { return DiplomacySystem.DeclareKingdomWarReason(kingdomId); }
        public CommandResult DeclareKingdomWar(string kingdomId) { return DiplomacySystem.DeclareKingdomWar(kingdomId); }
        public TradeQuote QuoteKingdomPeace(string kingdomId) { return DiplomacySystem.QuoteKingdomPeace(kingdomId); }
        public CommandResult MakeKingdomPeace(string kingdomId) { return DiplomacySystem.MakeKingdomPeace(kingdomId); }
        /// <summary>
        /// With the defaults, the truce is recorded with no payer, no recipient and no payment.
        /// </summary>
        internal void AddDiplomacyTruce(string a, string b, string payer = "", string recipient = "", long payment = 0) { DiplomacySystem.AddDiplomacyTruce(a, b, payer, recipient, payment); }
        internal string DiplomacyFactionName(string id) { return DiplomacySystem.DiplomacyFactionName(id); }
        internal void FinishDiplomacyChange(string a, string b, string message) { DiplomacySystem.FinishDiplomacyChange(a, b, message); }
        internal void MigrateIndependentDiplomacy(string oldId, string newId) { DiplomacySystem.MigrateIndependentDiplomacy(oldId, newId); }
        public double KingdomMilitaryStrength(string kingdomId) { return DiplomacySystem.KingdomMilitaryStrength(kingdomId); }
        public void DailyDiplomacy() { DiplomacySystem.DailyDiplomacy(); }
        public void OnDiplomacyChanged() { DiplomacyConsequencesSystem.OnDiplomacyChanged(); }

        /// <summary>
        /// Static, so it binds to a static method of the CouncilSystem type and needs no campaign
        /// instance, for example inside a predicate.
        /// </summary>
        internal static bool CouncilIsLive(KingdomDecision d) { return CouncilSystem.CouncilIsLive(d); }
        internal bool CouncilMember(string kingdomId, string clanId) { return CouncilSystem.CouncilMember(kingdomId, clanId); }
        internal KingdomDecision NewCouncilDecision(string kingdomId, string proposer, KingdomDecisionKind kind) { return CouncilSystem.NewCouncilDecision(kingdomId, proposer, kind); }
        internal void OpenCouncilDecision(KingdomDecision d) { CouncilSystem.OpenCouncilDecision(d); }
        public void ReconcileCouncil() { CouncilSystem.ReconcileCouncil(); }
        public void DailyCouncil() { CouncilSystem.DailyCouncil(); }
        public string ProposePolicyReason(RealmPolicy policy) { return CouncilSystem.ProposePolicyReason(policy); }
        public CommandResult ProposeRealmPolicy(RealmPolicy policy) { return CouncilSystem.ProposeRealmPolicy(policy); }
        public string ProposeFiefGrantReason(string settlementId, string clanId) { return CouncilSystem.ProposeFiefGrantReason(settlementId, clanId); }
        public CommandResult ProposeFiefGrant(string settlementId, string clanId) { return CouncilSystem.ProposeFiefGrant(settlementId, clanId); }
        public string ProposeClanExpulsionReason(string clanId) { return CouncilSystem.ProposeClanExpulsionReason(clanId); }
        public CommandResult ProposeClanExpulsion(string clanId) { return CouncilSystem.ProposeClanExpulsion(clanId); }
        public string CouncilVoteReason(string decisionId, bool support, int influence) { return CouncilSystem.CouncilVoteReason(decisionId, support, influence); }
        public CommandResult VoteCouncil(string decisionId, bool support, int influence) { return CouncilSystem.VoteCouncil(decisionId, support, influence); }
        public int CouncilSupportWeight(KingdomDecision d, bool support) { return CouncilSystem.CouncilSupportWeight(d, support); }
        public bool CouncilPreference(KingdomDecision d, Clan clan) { return CouncilSystem.CouncilPreference(d, clan); }
        public string CouncilPreferenceReason(KingdomDecision d, Clan clan) { return CouncilSystem.CouncilPreferenceReason(d, clan); }
        public void QueueCapturedFiefCouncil(SiegeState siege, Clan captor, Settlement s) { CouncilSystem.QueueCapturedFiefCouncil(siege, captor, s); }

        public void DailyElections() { ElectionsSystem.DailyElections(); }
        internal void NoteRulerDeath(Hero h) { ElectionsSystem.NoteRulerDeath(h); }
        public string AbdicateReason() { return ElectionsSystem.AbdicateReason(); }
        public CommandResult Abdicate() { return ElectionsSystem.Abdicate(); }
        internal string ElectionStaleReason(KingdomDecision d) { return ElectionsSystem.ElectionStaleReason(d); }
        /// <summary>
        /// The reason text comes back through the out parameter alongside the yes or no.
        /// </summary>
        internal bool CouncilElectionPreference(KingdomDecision d, Clan clan, out string reason) { return ElectionsSystem.CouncilElectionPreference(d, clan, out reason); }
        internal void ApplyElection(KingdomDecision d, out string effect) { ElectionsSystem.ApplyElection(d, out effect); }

        internal string KingdomCourtReason() { return KingdomsSystem.KingdomCourtReason(); }
        public string FoundKingdomReason(string name) { return KingdomsSystem.FoundKingdomReason(name); }
        public CommandResult FoundKingdom(string name) { return KingdomsSystem.FoundKingdom(name); }
        public string SecedeKingdomReason() { return KingdomsSystem.SecedeKingdomReason(); }
        public CommandResult SecedeKingdom() { return KingdomsSystem.SecedeKingdom(); }

        public double ServiceRetainerForecast() { return AllegianceSystem.ServiceRetainerForecast(); }
        public void ChangeSettlementOwner(Settlement s, string clanId) { AllegianceSystem.ChangeSettlementOwner(s, clanId); }

        public ClanRecruitmentQuote QuoteClanRecruitment(string clanId) { return ClanAllegianceSystem.QuoteClanRecruitment(clanId); }
        /// <summary>
        /// The expected quote is optional and is handed on as given.
        /// </summary>
        public CommandResult RecruitClan(string clanId, ClanRecruitmentQuote expected = null) { return ClanAllegianceSystem.RecruitClan(clanId, expected); }
        public long ClanAllegianceCooldown(string clanId) { return ClanAllegianceSystem.ClanAllegianceCooldown(clanId); }
        public string ClanDefectionReason(string clanId) { return ClanAllegianceSystem.ClanDefectionReason(clanId); }
        internal CommandResult ApplyCouncilExpulsion(KingdomDecision d) { return ClanAllegianceSystem.ApplyCouncilExpulsion(d); }
        internal string CouncilExpulsionReason(string clanId, string kingdomId) { return ClanAllegianceSystem.CouncilExpulsionReason(clanId, kingdomId); }
        internal string ClanExpulsionStaleReason(string clanId, string kingdomId) { return ClanAllegianceSystem.ClanExpulsionStaleReason(clanId, kingdomId); }
        internal void ClearClanIndependentDiplomacy(string clanId) { ClanAllegianceSystem.ClearClanIndependentDiplomacy(clanId); }
        internal void RecordClanAllegiance(Clan clan, string former, string sponsor, ClanAllegianceChange kind, long payment) { ClanAllegianceSystem.RecordClanAllegiance(clan, former, sponsor, kind, payment); }

        public bool RebellionsEnabled => RebellionsSystem.RebellionsEnabled;
        public CommandResult SetRebellionsEnabled(bool on) { return RebellionsSystem.SetRebellionsEnabled(on); }
        public string RebellionRiskReason(Settlement s) { return RebellionsSystem.RebellionRiskReason(s); }
        public RebellionRecord RebellionOf(string clanId) { return RebellionsSystem.RebellionOf(clanId); }
        public bool IsRebelClan(string clanId) { return RebellionsSystem.IsRebelClan(clanId); }
        public double UnrestRate(Settlement s) { return RebellionsSystem.UnrestRate(s); }
        public CommandResult DeveloperStartRebellion(string settlementId) { return RebellionsSystem.DeveloperStartRebellion(settlementId); }

        public CommandResult DeveloperAlliance(string kingdomId, bool on) { return DeveloperDiplomacySystem.DeveloperAlliance(kingdomId, on); }
        public CommandResult DeveloperTradeAgreement(string kingdomId, bool on) { return DeveloperDiplomacySystem.DeveloperTradeAgreement(kingdomId, on); }
        public CommandResult DeveloperTributePeace(string kingdomId, bool theyPay) { return DeveloperDiplomacySystem.DeveloperTributePeace(kingdomId, theyPay); }
        public CommandResult DeveloperAllyCallsYou(string kingdomId) { return DeveloperDiplomacySystem.DeveloperAllyCallsYou(kingdomId); }
        public CommandResult DeveloperWeakenKingdom(string kingdomId) { return DeveloperDiplomacySystem.DeveloperWeakenKingdom(kingdomId); }
        public CommandResult DeveloperRulerDies(string kingdomId) { return DeveloperDiplomacySystem.DeveloperRulerDies(kingdomId); }
        public CommandResult DeveloperCloseCouncilVotes() { return DeveloperDiplomacySystem.DeveloperCloseCouncilVotes(); }
        public CommandResult DeveloperRunAiDiplomacy() { return DeveloperDiplomacySystem.DeveloperRunAiDiplomacy(); }
        public CommandResult DeveloperGatherArmies() { return DeveloperDiplomacySystem.DeveloperGatherArmies(); }
        public CommandResult DeveloperGoToArmy() { return DeveloperDiplomacySystem.DeveloperGoToArmy(); }

        /// <summary>
        /// On the barter system the names are shorter (Reason, Stock, SetCount, Evaluate, Balance,
        /// Offer); these forwarders put Barter back into them.
        /// </summary>
        public string BarterReason(BarterKind kind, string heroId, string partyId) { return BarterSystem.Reason(kind, heroId, partyId); }
        public Conversation StartRansomTalk() { return BarterSystem.StartRansomTalk(); }
        public List<BarterItem> BarterStock(BarterSession s, bool playerSide) { return BarterSystem.Stock(s, playerSide); }
        public CommandResult SetBarterCount(BarterSession s, BarterItemKind kind, string id, bool fromPlayer, int count) { return BarterSystem.SetCount(s, kind, id, fromPlayer, count); }
        public BarterEvaluation EvaluateBarter(BarterSession s) { return BarterSystem.Evaluate(s); }
        public CommandResult BalanceBarter(BarterSession s) { return BarterSystem.Balance(s); }
        public CommandResult OfferBarter(BarterSession s) { return BarterSystem.Offer(s); }

        /// <summary>Leaves the barter table: the bargain ends and the talk goes on with its outcome said.</summary>
        public void CloseBarter(Conversation talk)
        {
            // A null talk, or a talk with no bargain attached, leaves nothing to close.
            BarterSession s = talk?.Barter;
            if (s == null) return;
            // The session is marked finished before it is detached, so anything still holding the
            // session sees that it ended.
            s.Finished = true;
            // The outcome joins the conversation's lines only when a result was written; an empty
            // result adds nothing.
            if (!string.IsNullOrEmpty(s.Result)) talk.Lines.Add(s.Result);
            // Detaching the session makes the conversation carry no bargain from now on, so a
            // second call returns early.
            talk.Barter = null;
            State.Touch();
        }

        // ---------------- relations ----------------

        ClanRelationRecord RelationRecord(string a, string b, bool create)
        {
            // There is no record for a missing id, for a clan paired with itself, or while no
            // politics state exists. Both reading and adjusting then see null.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b || State.Politics == null) return null;
            // The pair is stored in ordinal order so (x, y) and (y, x) share one record. Example:
            // a = "b", b = "a" is swapped to A = "a", B = "b".
            if (string.CompareOrdinal(a, b) > 0) { var t = a; a = b; b = t; }
            // Linear search over every stored relation pair.
            var r = State.Politics.Relations.FirstOrDefault(x => x.A == a && x.B == b);
            // A record is only added when asked to, so ClanRelation can read a pair without
            // growing the list.
            if (r == null && create) State.Politics.Relations.Add(r = new ClanRelationRecord { A = a, B = b });
            return r;
        }

        /// <summary>How two clans stand with each other, −100..100; 0 with no history or a missing clan.</summary>
        public int ClanRelation(string a, string b) { return RelationRecord(a, b, false)?.Value ?? 0; }

        public void AdjustClanRelation(string a, string b, int delta)
        {
            // Both clans must exist in State.Clans, otherwise no record is made and nothing
            // changes.
            var r = State.Clans.Contains(a) && State.Clans.Contains(b) ? RelationRecord(a, b, true) : null;
            if (r == null || delta == 0) return;
            // Clamped to −100..100. Example: 95 + 10 gives 100, and −98 − 5 gives −100.
            r.Value = Math.Max(-100, Math.Min(100, r.Value + delta));
            State.Touch();
        }

        /// <summary>A clan that takes part in politics: not bandit, not eliminated, led by a living hero.</summary>
        public bool LivingPoliticalClan(Clan clan)
        {
            // The leader is looked up first; the checks that follow reject a missing clan before
            // any of the leader's fields are read.
            Hero leader = State.Heroes.Get(clan?.LeaderHeroId);
            // The last check requires that the leader still belongs to the clan that names them,
            // so a leader who moved clans does not keep the clan in politics.
            return clan != null && !clan.IsBandit && !clan.IsEliminated && leader != null && leader.State != HeroState.Dead && leader.ClanId == clan.Id;
        }

        /// <summary>
        /// The checks run in order and the first one that fails gives the message; an empty string
        /// means the gift may be sent.
        /// </summary>
        public string ClanGiftReason(string clanId, long amount)
        {
            Clan clan = State.Clans.Get(clanId);
            // Only the player's own hero, leading the player clan, may send a gift.
            if (State.PlayerClan == null || State.PlayerHero == null || State.PlayerClan.LeaderHeroId != State.PlayerHeroId) return "Only your clan leader can send gifts.";
            if (clan == null || clan.Id == State.PlayerClanId || !LivingPoliticalClan(clan)) return "Pick a noble clan to send a gift to.";
            if (amount <= 0) return "Choose an amount to give.";
            if (State.PlayerClan.Gold < amount) return "Your clan can't afford that.";
            // Keeps the receiving clan's gold from passing long.MaxValue when the amount is added.
            if (clan.Gold > long.MaxValue - amount) return "They can't take any more gold.";
            // GiftDays holds the day of the last gift to each clan, so each clan accepts one gift
            // a day.
            if (State.Politics.GiftDays.TryGetValue(clan.Id, out long day) && day == State.Clock.Day) return "You've already sent them a gift today.";
            return "";
        }

        /// <summary>A gift raises relation by one for every 50 denars, up to 10.</summary>
        public CommandResult GiveClanGift(string clanId, long amount)
        {
            string reason = ClanGiftReason(clanId, amount);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Clan clan = State.Clans.Require(clanId);
            // Integer division, capped at 10. Examples: 120 gives 2, 49 gives 0 (the gold still
            // changes hands but relation does not move), and 1000 gives 10.
            int gain = (int)Math.Min(10, amount / 50);
            // The same amount is debited from the player clan and then credited to the receiver,
            // each with its own ledger line.
            State.Transact(State.PlayerClan, -amount, LedgerAccount.Other, "Gift to " + clan.Name);
            State.Transact(clan, amount, LedgerAccount.Other, "Gift from " + State.PlayerClan.Name);
            // The day is stored after the payment, so today's later attempts fail the check in
            // ClanGiftReason.
            State.Politics.GiftDays[clan.Id] = State.Clock.Day;
            AdjustClanRelation(State.PlayerClanId, clan.Id, gain);
            State.AddLog(LogCategory.Relations, State.PlayerClan.Name + " sent " + amount + " denars to " + clan.Name + ".", clan.Id);
            // The format puts a sign on the relation: 7 shows as "+7", −3 as "-3" and 0 as "0".
            return CommandResult.Success(clan.Name + " accepts the gift. Relation " + ClanRelation(State.PlayerClanId, clan.Id).ToString("+0;-0;0") + ".");
        }

        /// <summary>Influence, finite and never below zero after the change.</summary>
        public void AddPoliticalInfluence(Clan clan, double amount)
        {
            // A NaN or infinite amount is ignored altogether.
            if (clan == null || double.IsNaN(amount) || double.IsInfinity(amount)) return;
            // A non-finite stored influence counts as 0 before the amount is added, and the result
            // is floored at 0. Example: 30 − 50 gives 0.
            clan.Influence = Math.Max(0, (double.IsNaN(clan.Influence) || double.IsInfinity(clan.Influence) ? 0 : clan.Influence) + amount);
            State.Touch();
        }

        /// <summary>A clan of a realm wins influence with its victories: half the renown its party earned.</summary>
        internal void RecordPoliticalBattleInfluence(Encounter enc, BattleResult result, BattleReport report)
        {
            // Nothing is awarded without a report or without a winning side.
            if (report == null || report.Winner == BattleSide.None) return;
            // Only winning parties that earned renown count.
            foreach (PartyBattleReport pr in report.Parties.Where(p => p.Side == report.Winner && p.Renown > 0))
            {
                // A party no longer in State, or one with no clan, yields a null clan and is
                // skipped.
                Clan clan = State.Clans.Get(State.Parties.Get(pr.PartyId)?.ClanId);
                // Clans outside any kingdom gain no influence from battle.
                if (clan != null && !string.IsNullOrEmpty(clan.KingdomId)) AddPoliticalInfluence(clan, pr.Renown / 2);
            }
        }

        // ---------------- service to a ruler ----------------

        void EnsureServiceFields(ref bool dirty)
        {
            // A missing service state is created and counted as a change.
            if (State.ClanService == null) { State.ClanService = new ClanServiceState(); dirty = true; }
            var s = State.ClanService;
            // Filled in once, and only once a player clan exists; before that, later calls try
            // again.
            if (s.Initialized || State.PlayerClan == null) return;
            Clan clan = State.PlayerClan;
            Kingdom k = State.Kingdoms.Get(clan.KingdomId);
            // EndsDay −1 means the service has no end date. Both the start day and the last-paid
            // day are set to today.
            s.Initialized = true; s.KingdomId = k?.Id ?? ""; s.StartedDay = s.LastPaidDay = State.Clock.Day; s.EndsDay = -1;
            // A clan that starts inside a kingdom counts as its Ruler if it is the ruling clan,
            // and as a Vassal otherwise, never as a Mercenary.
            s.Kind = k == null ? ClanServiceKind.None : k.RulerClanId == clan.Id ? ClanServiceKind.Ruler : ClanServiceKind.Vassal;
            dirty = true;
        }

        /// <summary>The ruling clan of a kingdom still on the map; null for anything else.</summary>
        public Clan ServiceRuler(string kingdomId)
        {
            // An unknown or eliminated kingdom has no ruler here; otherwise the result is whatever
            // clan RulerClanId names.
            Kingdom k = State.Kingdoms.Get(kingdomId);
            return k == null || k.IsEliminated ? null : State.Clans.Get(k.RulerClanId);
        }

        /// <summary>The player clan's towns, castles and villages.</summary>
        public IEnumerable<Settlement> ServiceHoldings()
        {
            // Every settlement the player clan owns except hideouts.
            return State.Settlements.Where(s => s.Type != SettlementType.Hideout && s.OwnerClanId == State.PlayerClanId);
        }

        /// <summary>Why the player clan can't sign on with a kingdom, as a vassal or a mercenary.</summary>
        public string ServiceJoinReason(string kingdomId, bool vassal)
        {
            // The cargo check comes first, and its message wins over every reason below.
            string stop = CargoCommandReason();
            if (stop.Length > 0) return stop;
            Clan clan = State.PlayerClan;
            var svc = State.ClanService;
            // The player's own hero must lead the clan and be able to fight.
            if (clan.LeaderHeroId != State.PlayerHeroId || State.PlayerHero?.CanFight != true) return "Your clan leader has to be fit and free to swear service.";
            if (svc == null || !svc.Initialized || State.Diplomacy == null || !State.Diplomacy.Initialized) return "Diplomacy is unavailable.";
            // Any current service, or any kingdom membership, blocks signing on; a ruler gets its
            // own message.
            if (svc.Kind != ClanServiceKind.None || !string.IsNullOrEmpty(clan.KingdomId)) return svc.Kind == ClanServiceKind.Ruler ? "A ruler can't serve another." : "Leave your current service first.";
            if (LivingDiplomacyRuler(kingdomId) == null) return "This kingdom has no living ruler.";
            if (State.AtWar(clan.Id, kingdomId)) return "You are at war with this kingdom.";
            // An independent clan must first end its own wars and wait out its truces.
            if (HasIndependentDiplomacyObligations()) return "Make peace and let your truces run out first.";
            // The renown threshold applies to vassalage only; mercenaries can sign on with any
            // renown.
            if (vassal && clan.Renown < VassalRenown) return "Earn " + VassalRenown + " renown before swearing vassalage.";
            // Blocked while the player has an encounter pending or the kingdom is reserved by
            // fighting.
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || DiplomacyFactionReserved(kingdomId)) return "Wait for the fighting involving this kingdom to finish.";
            Settlement here = CurrentSettlement();
            // The oath is sworn in person, in a town or castle whose owner belongs to this
            // kingdom's faction.
            if (here == null || State.FactionOf(State.Clans.Get(here.OwnerClanId)) != kingdomId || (here.Type != SettlementType.Town && here.Type != SettlementType.Castle))
                return "Go to a town or castle of this kingdom to swear service.";
            return "";
        }

        internal bool HasIndependentDiplomacyObligations() { return DiplomacySystem.HasIndependentDiplomacyObligations(); }

        public CommandResult JoinKingdomService(string kingdomId, bool vassal)
        {
            string reason = ServiceJoinReason(kingdomId, vassal);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Clan clan = State.PlayerClan;
            Kingdom k = State.Kingdoms.Require(kingdomId);
            // Membership is set on the clan itself as well as in the service record.
            clan.KingdomId = k.Id;
            var svc = State.ClanService;
            svc.Kind = vassal ? ClanServiceKind.Vassal : ClanServiceKind.Mercenary;
            svc.KingdomId = k.Id; svc.StartedDay = svc.LastPaidDay = State.Clock.Day; svc.LastPayment = 0;
            // Mercenaries get a fixed end day; vassals get −1, meaning no end. Example: day 40
            // gives 47.
            svc.EndsDay = vassal ? -1 : State.Clock.Day + MercenaryDays;
            string message = clan.Name + (vassal ? " swore vassalage to " : " signed on as mercenaries of ") + k.Name + ".";
            State.AddLog(LogCategory.Politics, message, k.Id, clan.Id);
            // Only vassalage plays the oath scene.
            if (vassal) CutScenesSystem.OnOath(k);
            // Allegiance effects run after the clan and service fields are set, so they see the
            // new kingdom.
            AllegianceSystem.OnPlayerAllegianceChanged();
            // Vassalage trains more diplomacy skill (100) than a mercenary contract (40).
            TrainDiplomacy(vassal ? 100 : 40);
            State.Touch();
            return CommandResult.Success(message + (vassal ? " Their wars are yours, and you sit on the council." : " " + MercenaryDays + " days at " + MercenaryPay + " denars a day."));
        }

        /// <summary>Leaving needs the holdings handed back; breaking away with them is seceding.</summary>
        public string LeaveServiceReason(bool returnHoldings)
        {
            string stop = CargoCommandReason();
            if (stop.Length > 0) return stop;
            var svc = State.ClanService;
            if (svc == null || !svc.Initialized || svc.Kind == ClanServiceKind.None) return "You serve no realm.";
            if (svc.Kind == ClanServiceKind.Ruler) return "A ruler can't leave their own kingdom. Abdicate first.";
            if (State.PlayerClan.LeaderHeroId != State.PlayerHeroId) return "Only your clan leader can renounce service.";
            // Leaving while keeping holdings is refused here; keeping them is what seceding is
            // for.
            if (!returnHoldings && ServiceHoldings().Any()) return "Hand back your holdings, or break away with them.";
            // Holdings can only be handed back if the kingdom still has a living ruling clan to
            // take them.
            if (returnHoldings && ServiceHoldings().Any() && ServiceRuler(svc.KingdomId) == null) return "There's no ruler to hand your holdings back to.";
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) || DiplomacyFactionReserved(svc.KingdomId)) return "Wait for the fighting involving your warbands to finish.";
            return "";
        }

        public CommandResult LeaveService(bool returnHoldings)
        {
            string reason = LeaveServiceReason(returnHoldings);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // The kingdom id is captured before BecomeIndependent clears it, because the message
            // and the log still need it.
            string kingdomId = State.ClanService.KingdomId;
            // When holdings are returned, LeaveServiceReason has already required that this ruler
            // is not null.
            Clan ruler = ServiceRuler(kingdomId);
            int returned = 0;
            // The holdings are copied to a list before owners change, because
            // ChangeSettlementOwner alters the very owner id that ServiceHoldings filters on.
            if (returnHoldings)
                foreach (Settlement s in ServiceHoldings().ToList()) { ChangeSettlementOwner(s, ruler.Id); returned++; }
            BecomeIndependent();
            string message = State.PlayerClan.Name + " left the service of " + DiplomacyFactionName(kingdomId) + (returned > 0 ? ", handing back " + returned + " holdings." : ".");
            State.AddLog(LogCategory.Politics, message, kingdomId, State.PlayerClanId);
            AllegianceSystem.OnPlayerAllegianceChanged();
            State.Touch();
            return CommandResult.Success(message + " You are a free clan again; your influence is gone.");
        }

        /// <summary>The player clan leaves its kingdom: free, at peace with all, with no influence left.</summary>
        internal void BecomeIndependent()
        {
            Clan clan = State.PlayerClan;
            var svc = State.ClanService;
            // Clearing the clan's kingdom and its influence is what "free" means here; the service
            // record is reset to match.
            clan.KingdomId = "";
            clan.Influence = 0;
            svc.Kind = ClanServiceKind.None; svc.KingdomId = ""; svc.EndsDay = -1; svc.LastPayment = 0;
            // Both days are reset to today, so a later mercenary contract starts counting from
            // here.
            svc.StartedDay = svc.LastPaidDay = State.Clock.Day;
            State.Touch();
        }

        /// <summary>The mercenary's daily retainer from the ruler; the contract ends on its day.</summary>
        void DailyService()
        {
            var svc = State.ClanService;
            // Runs only for a mercenary contract, and at most once per day: a last-paid day of
            // today or later skips it.
            if (svc == null || !svc.Initialized || svc.Kind != ClanServiceKind.Mercenary || svc.LastPaidDay >= State.Clock.Day) return;
            // The forecast is truncated to whole denars.
            long pay = (long)ServiceRetainerForecast();
            Clan ruler = ServiceRuler(svc.KingdomId);
            // Pay moves only when it is positive and the kingdom still has a ruler. The paid day
            // is advanced either way, so an unpaid day is not paid later.
            if (pay > 0 && ruler != null)
            {
                State.Transact(ruler, -pay, LedgerAccount.Other, "Retainer to " + State.PlayerClan.Name);
                State.Transact(State.PlayerClan, pay, LedgerAccount.Other, "Retainer from " + ruler.Name);
            }
            svc.LastPayment = pay; svc.LastPaidDay = State.Clock.Day;
            // The contract ends on the day it reaches EndsDay. Example: joining on day 40 sets
            // EndsDay to 47; days 41 through 47 are paid, and the contract ends on day 47 after
            // that day's pay.
            if (State.Clock.Day >= svc.EndsDay)
            {
                // Captured before BecomeIndependent clears the service's kingdom.
                string kingdomId = svc.KingdomId;
                BecomeIndependent();
                string message = "Your mercenary contract with " + DiplomacyFactionName(kingdomId) + " has ended.";
                State.AddLog(LogCategory.Politics, message, kingdomId);
                // The event is raised and the diplomacy consequences run after the clan is already
                // independent.
                Raise(CampaignEventKind.DiplomacyChanged, message, false, kingdomId);
                OnDiplomacyChanged();
            }
            State.Touch();
        }

        // ---------------- council: members, fees, policies and laws ----------------

        /// <summary>The clans with a seat: every living noble clan of the kingdom, the player's only as vassal or ruler.</summary>
        public IEnumerable<Clan> CouncilMembers(string kingdomId)
        {
            // An unknown or eliminated kingdom has no council.
            Kingdom k = State.Kingdoms.Get(kingdomId);
            if (k == null || k.IsEliminated) return Enumerable.Empty<Clan>();
            var svc = State.ClanService;
            // The player clan sits only while its service record names this kingdom as vassal or
            // ruler, so a mercenary clan in the kingdom is left out. Members are sorted ordinally
            // by id for a fixed order, and the result is materialized.
            return State.Clans.Where(c => c.KingdomId == k.Id && LivingPoliticalClan(c)
                && (c.Id != State.PlayerClanId || svc != null && svc.KingdomId == k.Id && (svc.Kind == ClanServiceKind.Vassal || svc.Kind == ClanServiceKind.Ruler)))
                .OrderBy(c => c.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>"" while the player's clan sits on its kingdom's council and its leader can act.</summary>
        public string PlayerCouncilReason()
        {
            Clan clan = State.PlayerClan;
            if (clan == null || string.IsNullOrEmpty(clan.KingdomId)) return "You serve no realm.";
            // Mercenaries are refused before the leader check.
            if (State.ClanService?.Kind == ClanServiceKind.Mercenary) return "Mercenaries have no seat on the council.";
            // The player's hero must lead the clan and be in the Active state.
            if (clan.LeaderHeroId != State.PlayerHeroId || State.PlayerHero?.State != HeroState.Active) return "Your clan leader has to be free to take part.";
            // The final word rests on CouncilMembers, which also checks that the clan is a living
            // political clan.
            if (!CouncilMembers(clan.KingdomId).Any(c => c.Id == clan.Id)) return "Your clan has no seat on the council.";
            return "";
        }

        /// <summary>Influence a proposal costs.</summary>
        public int PlayerProposalCost() { return ProposalCost; }

        KingdomPolicyState PolicyState(string kingdomId, bool create)
        {
            // With no politics state this gives null instead of searching.
            var p = State.Politics?.KingdomPolicies.FirstOrDefault(x => x.KingdomId == kingdomId);
            // A policy record is added only when asked to, and only if politics state exists.
            if (p == null && create && State.Politics != null) State.Politics.KingdomPolicies.Add(p = new KingdomPolicyState { KingdomId = kingdomId });
            return p;
        }

        /// <summary>
        /// A kingdom with no policy record counts as Balanced.
        /// </summary>
        public RealmPolicy RealmPolicyFor(string kingdomId) { return PolicyState(kingdomId, false)?.Policy ?? RealmPolicy.Balanced; }

        /// <summary>A war levy costs the realm's towns and castles 0.5 loyalty a day; local charters win them as much.</summary>
        void DailyRealmPolicies()
        {
            // Only settlements that RebellionsSystem.Fortified accepts are affected.
            foreach (Settlement s in State.Settlements.Where(RebellionsSystem.Fortified))
            {
                string kingdomId = State.Clans.Get(s.OwnerClanId)?.KingdomId;
                // A settlement whose owner has no kingdom counts as Balanced and is left alone.
                RealmPolicy policy = string.IsNullOrEmpty(kingdomId) ? RealmPolicy.Balanced : RealmPolicyFor(kingdomId);
                // WarLevy takes 0.5 loyalty a day and any other non-balanced policy gives 0.5,
                // clamped to 0..100. Example: 0.3 under a levy gives 0, and 99.8 under a charter
                // gives 100.
                if (policy != RealmPolicy.Balanced) s.Loyalty = Math.Max(0, Math.Min(100, s.Loyalty + (policy == RealmPolicy.WarLevy ? -0.5 : 0.5)));
            }
        }

        /// <summary>
        /// Returns a copy, so callers can't change the stored laws; a kingdom with no record gets
        /// an empty list.
        /// </summary>
        public ICollection<KingdomLaw> LawsInForce(string kingdomId) { return PolicyState(kingdomId, false)?.Laws.ToList() ?? new List<KingdomLaw>(); }

        /// <summary>Whether the law stands in the kingdom of the settlement's holder.</summary>
        public bool LawAt(Settlement s, KingdomLaw law)
        {
            Clan owner = State.Clans.Get(s?.OwnerClanId);
            // A settlement with no owner, or whose owner has no kingdom, is under no law.
            return owner != null && !string.IsNullOrEmpty(owner.KingdomId) && LawsInForce(owner.KingdomId).Contains(law);
        }

        public string ProposeLawReason(KingdomLaw law, bool repeal)
        {
            // The general checks for a new proposal come first, and their message wins.
            string reason = CouncilSystem.NewCouncilProposalReason();
            if (reason.Length > 0) return reason;
            KingdomLawDef def = KingdomLaws.Get(law);
            if (def == null) return "Unknown law.";
            var laws = LawsInForce(State.PlayerClan.KingdomId);
            // A repeal needs the law in force, and an enactment needs it absent.
            if (repeal != laws.Contains(law)) return repeal ? "That law isn't in force." : "That law is already in force.";
            // A law whose Excludes law is in force can't be enacted until that law is repealed.
            if (!repeal && def.Excludes != KingdomLaw.None && laws.Contains(def.Excludes)) return "Repeal " + KingdomLaws.Name(def.Excludes) + " first.";
            return "";
        }

        public CommandResult ProposeLaw(KingdomLaw law, bool repeal)
        {
            string reason = ProposeLawReason(law, repeal);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            // The decision is built with the player clan as proposer and is then given the law and
            // the direction.
            var d = NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId, KingdomDecisionKind.Law);
            d.Law = law; d.Repeal = repeal;
            // The influence is taken as the proposal is made, whatever the vote later decides.
            State.PlayerClan.Influence -= PlayerProposalCost();
            // The decision is stored before it is opened.
            State.Politics.Decisions.Add(d);
            OpenCouncilDecision(d);
            TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success((repeal ? "Repeal" : "Enactment") + " of " + KingdomLaws.Name(law) + " proposed. The council has two days to vote; the influence is spent.");
        }

        internal string LawDecisionStaleReason(KingdomDecision d)
        {
            // Checked again when the vote closes. Example: a repeal whose law was already dropped
            // meanwhile comes back with "no longer in force".
            bool inForce = LawsInForce(d.KingdomId).Contains(d.Law);
            return d.Repeal == inForce ? "" : d.Repeal ? "That law is no longer in force." : "That law is already in force.";
        }

        internal void ApplyLawDecision(KingdomDecision d, out string effect)
        {
            // The policy record is created if the kingdom has none yet.
            var p = PolicyState(d.KingdomId, true);
            // The Contains check keeps a law from being listed twice.
            if (d.Repeal) p.Laws.Remove(d.Law); else if (!p.Laws.Contains(d.Law)) p.Laws.Add(d.Law);
            // The minute of the change is kept on the kingdom's policy record.
            p.ChangedMinute = State.Clock.Minute;
            effect = KingdomLaws.Name(d.Law) + (d.Repeal ? " is repealed." : " is now law.");
        }

        /// <summary>No law in the catalogue changes the weight of a ballot.</summary>
        internal int LawBallotMultiplier(KingdomDecision d, string clanId) { return 1; }

        /// <summary>
        /// A strong tie to the proposer decides; otherwise a clan backs a law that helps its own
        /// holdings: bailiffs are wanted by clans holding a restless town or castle.
        /// </summary>
        internal bool CouncilLawPreference(KingdomDecision d, Clan clan, out string reason)
        {
            // Order of preference: the proposer itself, then a relation of at least +20 or at most
            // −20, and only then the clan's holdings.
            if (clan.Id == d.ProposerClanId) { reason = "For its own proposal."; return true; }
            int relation = ClanRelation(clan.Id, d.ProposerClanId);
            if (relation >= 20) { reason = "On friendly terms with the proposer, so leaning for."; return true; }
            if (relation <= -20) { reason = "At feud with the proposer, so leaning against."; return false; }
            // Restless means the clan holds a fortified settlement with loyalty below 55 or with
            // any unrest.
            bool restless = State.Settlements.Any(s => s.OwnerClanId == clan.Id && RebellionsSystem.Fortified(s) && (s.Loyalty < 55 || s.Unrest > 0));
            // Only Bailiffs can be wanted. For any other law, wants is false, so the clan votes
            // against enacting it and for repealing it.
            bool wants = d.Law == KingdomLaw.Bailiffs && restless;
            // A repeal reverses the vote. Example: a clan with a restless castle backs enacting
            // Bailiffs and opposes repealing it.
            bool support = d.Repeal ? !wants : wants;
            reason = wants ? (d.Repeal ? "Against: its restless holdings need it." : "For: its restless holdings need it.")
                           : (d.Repeal ? "For: its holdings don't need it." : "Against: its holdings don't need it.");
            return support;
        }

        // ---------------- council votes on war and peace ----------------

        internal static bool CouncilDiplomacyDecision(KingdomDecision d) { return d != null && (d.Kind == KingdomDecisionKind.DeclareWar || d.Kind == KingdomDecisionKind.MakePeace); }

        /// <summary>A live council vote on war or peace between the two.</summary>
        internal bool CouncilDiplomacyPending(string a, string b)
        {
            // The kingdoms are matched in either direction; a missing politics state or decision
            // list gives false through the == true.
            return State.Politics?.Decisions?.Any(d => CouncilDiplomacyDecision(d) && CouncilIsLive(d) && (d.KingdomId == a && d.TargetKingdomId == b || d.KingdomId == b && d.TargetKingdomId == a)) == true;
        }

        /// <summary>
        /// A war or peace decision is reserved while its target kingdom is tied up in fighting.
        /// </summary>
        internal bool CouncilDiplomacyReserved(KingdomDecision d) { return CouncilDiplomacyDecision(d) && DiplomacyFactionReserved(d.TargetKingdomId); }

        string CouncilDiplomacyProposalReason(string targetId, bool peace)
        {
            string reason = CouncilSystem.NewCouncilProposalReason();
            if (reason.Length > 0) return reason;
            string own = State.PlayerClan.KingdomId;
            // The player's own kingdom or an unknown id can't be the target.
            if (targetId == own || State.Kingdoms.Get(targetId) == null) return "Pick another kingdom.";
            if (LivingDiplomacyRuler(targetId) == null) return "This kingdom has no living ruler.";
            // Both kingdoms must be free of fighting.
            if (DiplomacyFactionReserved(own) || DiplomacyFactionReserved(targetId)) return "Wait for both kingdoms' fighting to finish.";
            // Peace only needs an existing war; the checks below apply to war only.
            if (peace) return State.AtWar(own, targetId) ? "" : "You are not at war with this kingdom.";
            if (State.AtWar(own, targetId)) return "You are already at war with this kingdom.";
            if (Allied(own, targetId)) return "You're allies. End the alliance before going to war.";
            // Example: 3 days of truce left refuses war with "another 3 days".
            long left = TruceDaysRemaining(own, targetId);
            return left > 0 ? "The truce lasts another " + left + " days." : "";
        }

        public string ProposeKingdomWarReason(string kingdomId) { return CouncilDiplomacyProposalReason(kingdomId, false); }
        public string ProposeKingdomPeaceReason(string kingdomId) { return CouncilDiplomacyProposalReason(kingdomId, true); }
        public CommandResult ProposeKingdomWar(string kingdomId) { return ProposeCouncilDiplomacy(kingdomId, false); }
        public CommandResult ProposeKingdomPeace(string kingdomId) { return ProposeCouncilDiplomacy(kingdomId, true); }

        CommandResult ProposeCouncilDiplomacy(string targetId, bool peace)
        {
            string reason = CouncilDiplomacyProposalReason(targetId, peace);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string own = State.PlayerClan.KingdomId;
            var d = NewCouncilDecision(own, State.PlayerClanId, peace ? KingdomDecisionKind.MakePeace : KingdomDecisionKind.DeclareWar);
            d.TargetKingdomId = targetId;
            // The target's ruling clan and the start minute of the current stance are recorded so
            // CouncilDiplomacyStaleReason can tell, when the vote closes, whether either changed.
            d.TargetRulerClanId = ServiceRuler(targetId).Id;
            // −1 stands for "no stance recorded", the same fallback the stale check uses.
            d.TargetStanceSinceMinute = State.FindStance(own, targetId)?.SinceMinute ?? -1;
            // Peace carries a fixed payment of 1000 denars from the proposing realm's ruler; war
            // carries none.
            d.TreatyPayment = peace ? 1000 : 0;
            // The influence is spent now, whatever the vote later decides.
            State.PlayerClan.Influence -= PlayerProposalCost();
            State.Politics.Decisions.Add(d);
            OpenCouncilDecision(d);
            TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success((peace ? "Peace" : "War") + " with " + DiplomacyFactionName(targetId) + " proposed. The council has two days to vote; the influence is spent.");
        }

        internal string CouncilDiplomacyStaleReason(KingdomDecision d)
        {
            Kingdom target = State.Kingdoms.Get(d.TargetKingdomId);
            // A gone or eliminated target, or a different ruling clan, makes the vote void.
            if (target == null || target.IsEliminated || ServiceRuler(target.Id)?.Id != d.TargetRulerClanId) return "The other kingdom's ruler has changed.";
            // Any stance change since the proposal voids it, even if the kingdoms end up in the
            // same stance as before.
            if ((State.FindStance(d.KingdomId, target.Id)?.SinceMinute ?? -1) != d.TargetStanceSinceMinute) return "War and peace with them have changed since.";
            // Peace is only still valid while the war goes on.
            if (d.Kind == KingdomDecisionKind.MakePeace) return State.AtWar(d.KingdomId, target.Id) ? "" : "The war is already over.";
            if (State.AtWar(d.KingdomId, target.Id)) return "The war has already begun.";
            if (Allied(d.KingdomId, target.Id)) return "The two kingdoms are allied.";
            return TruceDaysRemaining(d.KingdomId, target.Id) > 0 ? "A truce holds between them." : "";
        }

        /// <summary>
        /// War is backed by a clan that trusts the proposer and sees its kingdom clearly stronger;
        /// peace by one whose kingdom is not winning, or that has seen the war drag past a month.
        /// </summary>
        internal bool CouncilDiplomacyPreference(KingdomDecision d, Clan clan, out string reason)
        {
            // Same first steps as law votes: the proposer backs itself, and relations of ±20 or
            // beyond decide.
            if (clan.Id == d.ProposerClanId) { reason = "For its own proposal."; return true; }
            int relation = ClanRelation(clan.Id, d.ProposerClanId);
            if (relation >= 20) { reason = "On friendly terms with the proposer, so leaning for."; return true; }
            if (relation <= -20) { reason = "At feud with the proposer, so leaning against."; return false; }
            // Computed once and used for both kinds of vote.
            double advantage = WarAdvantage(d.KingdomId, d.TargetKingdomId);
            if (d.Kind == KingdomDecisionKind.DeclareWar)
            {
                // Any war the realm already wages counts, including one against the target.
                bool otherWars = State.Stances.Any(s => s.Stance == Stance.War && (s.A == d.KingdomId || s.B == d.KingdomId));
                // Example: an advantage of 0.2 with no other war means for; the same 0.2 with a
                // war elsewhere means against.
                bool stronger = advantage >= 0.15 && !otherWars;
                reason = stronger ? "For: the realm is the stronger." : otherWars ? "Against: the realm has wars enough." : "Against: the realm isn't strong enough.";
                return stronger;
            }
            // Whole days the current stance has lasted, at 1440 minutes a day; with no stance
            // recorded this is 0.
            long days = (State.Clock.Minute - (State.FindStance(d.KingdomId, d.TargetKingdomId)?.SinceMinute ?? State.Clock.Minute)) / 1440;
            // Example: an advantage of 0.3 on day 10 means against, and the same advantage on day
            // 31 means for. Any advantage below 0.25 means for.
            bool tired = advantage < 0.25 || days >= 30;
            // A negative advantage reads as a losing war; anything else that is tired reads as a
            // war that has gone on long enough.
            reason = tired ? (advantage < 0 ? "For: the war is going badly." : "For: the war has gone on long enough.") : "Against: the war is being won.";
            return tired;
        }

        internal CommandResult ApplyCouncilDiplomacy(KingdomDecision d)
        {
            // Rechecked at the moment of applying, so a vote overtaken by events changes nothing.
            string stale = CouncilDiplomacyStaleReason(d);
            if (stale.Length > 0) return CommandResult.Fail(stale);
            Clan ruler = ServiceRuler(d.KingdomId), theirs = ServiceRuler(d.TargetKingdomId);
            string us = DiplomacyFactionName(d.KingdomId), them = DiplomacyFactionName(d.TargetKingdomId);
            if (d.Kind == KingdomDecisionKind.DeclareWar)
            {
                // Expired truces between the pair are removed before the stance turns to war.
                DiplomacySystem.RemoveExpiredPairTruces(d.KingdomId, d.TargetKingdomId);
                State.SetStance(d.KingdomId, d.TargetKingdomId, Stance.War);
                string war = us + " declared war on " + them + " by the council's vote.";
                FinishDiplomacyChange(d.KingdomId, d.TargetKingdomId, war);
                return CommandResult.Success(war);
            }
            // If the ruling clan can't pay, the peace fails and the war stance stays as it was.
            if (ruler == null || ruler.Gold < d.TreatyPayment) return CommandResult.Fail("The ruling clan can't pay the " + d.TreatyPayment + " denars for peace.");
            // The same text is used for both ledger entries and for the diplomacy change.
            string message = us + " paid " + d.TreatyPayment + " denars to " + theirs.Name + " for peace with " + them + "; a 7-day truce was signed.";
            State.Transact(ruler, -d.TreatyPayment, LedgerAccount.Other, message, false);
            State.Transact(theirs, d.TreatyPayment, LedgerAccount.Other, message, false);
            State.SetStance(d.KingdomId, d.TargetKingdomId, Stance.Peace);
            // The truce records who paid whom and how much.
            AddDiplomacyTruce(d.KingdomId, d.TargetKingdomId, ruler.Id, theirs.Id, d.TreatyPayment);
            FinishDiplomacyChange(d.KingdomId, d.TargetKingdomId, message);
            return CommandResult.Success(message);
        }

        // ---------------- pacts ----------------

        internal static bool Pair(Agreement x, string a, string b) { return x != null && (x.A == a && x.B == b || x.A == b && x.B == a); }
        /// <summary>
        /// The pact members below forward unchanged to PactsSystem; the alliance and trade members
        /// pick the agreement kind here.
        /// </summary>
        internal void EnsurePactFields(ref bool dirty) { PactsSystem.EnsurePactFields(ref dirty); }
        public void DailyPacts() { PactsSystem.DailyPacts(); }
        public void AiPacts() { PactsSystem.AiPacts(); }
        public bool Allied(string a, string b) { return PactsSystem.Allied(a, b); }
        public List<Agreement> AgreementsOf(string faction) { return PactsSystem.AgreementsOf(faction); }
        internal void AddAgreement(AgreementKind kind, string a, string b, int days, string payer, string payee, long daily) { PactsSystem.AddAgreement(kind, a, b, days, payer, payee, daily); }
        internal Agreement TributeBetween(string a, string b) { return PactsSystem.TributeBetween(a, b); }
        internal long TributeFor(double advantage) { return PactsSystem.TributeFor(advantage); }
        public double WarAdvantage(string a, string b) { return PactsSystem.WarAdvantage(a, b); }
        public string MakeNegotiatedPeace(string a, string b, string payer, long dailyTribute) { return PactsSystem.MakeNegotiatedPeace(a, b, payer, dailyTribute); }
        public List<PeaceOffer> PeaceOffers(string faction) { return PactsSystem.PeaceOffers(faction); }
        public CommandResult NegotiatePeace(string faction, PeaceTermKind kind) { return PactsSystem.NegotiatePeace(faction, kind); }
        public PactQuote QuoteAlliance(string kingdomId) { return PactsSystem.QuotePact(AgreementKind.Alliance, kingdomId); }
        public PactQuote QuoteTradeAgreement(string kingdomId) { return PactsSystem.QuotePact(AgreementKind.TradeAgreement, kingdomId); }
        public CommandResult ProposeAlliance(string kingdomId) { return PactsSystem.ProposePact(AgreementKind.Alliance, kingdomId); }
        public CommandResult ProposeTradeAgreement(string kingdomId) { return PactsSystem.ProposePact(AgreementKind.TradeAgreement, kingdomId); }
        public PactQuote QuoteCallToWar(string ally, string enemy, long payment) { return PactsSystem.QuoteCallToWar(ally, enemy, payment); }
        public CommandResult CallAllyToWar(string ally, string enemy, long payment) { return PactsSystem.CallAllyToWar(ally, enemy, payment); }
        internal void NewCall(string caller, string ally, string enemy, long offer) { PactsSystem.NewCall(caller, ally, enemy, offer); }
        public List<CallToWarRequest> PendingCallsTo(string faction) { return PactsSystem.PendingCallsTo(faction); }
        public string AnswerCallToWarReason(string callId, bool join) { return PactsSystem.AnswerCallToWarReason(callId, join); }
        public CommandResult AnswerCallToWar(string callId, bool join) { return PactsSystem.AnswerCallToWar(callId, join); }

        /// <summary>Whether the clan's head was talked round to an oath (Campaign.Persuasion).</summary>
        internal bool RecruitPersuaded(string clanId) { return State.PersuadedClanIds?.Contains(clanId) == true; }
    }
}
