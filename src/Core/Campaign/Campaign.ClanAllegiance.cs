/*
 * Decides and applies clan allegiance changes: a ruling player's paid recruitment of another clan,
 * council-voted expulsions and weekly automatic secessions. Reason methods return an empty string
 * when an action is allowed and player-facing text otherwise, and each applying method rechecks
 * its reason before it mutates anything. Recruitment is quoted first, and the player-seen quote
 * can be passed back so the command fails if anything compared has changed since. Every change
 * goes through LeaveNpcKingdom or RecruitClan, which clear the clan's own stances and truces,
 * reset its influence, adjust relations, and upsert a per-clan record whose seven-day cooldown
 * blocks the next switch.
 */
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Campaign
{
/// <summary>
/// Holds no state of its own; every read and write goes through the host campaign's current
/// CampaignState.
/// </summary>
internal sealed class ClanAllegianceSystem
{
    /// <summary>
    /// Host campaign; it supplies State plus the shared relation, ruler and diplomacy helpers used
    /// throughout.
    /// </summary>
    private readonly TabsBannerlord.Core.Campaign.Campaign C;
    internal ClanAllegianceSystem(TabsBannerlord.Core.Campaign.Campaign host)
    {
        C = host;
    }
    private CampaignState State { get { return C.State; } }

    // Versioned state only; derived reasons and quotes never enter save files.
    public void EnsureClanAllegianceFields()
    {
        // Tracks whether anything was created, so State.Touch runs only when the state actually
        // changed.
        bool dirty = false;
        if (State.ClanAllegiance == null)
        {
            State.ClanAllegiance = new ClanAllegianceState();
            dirty = true;
        }
        if (State.ClanAllegiance.Records == null)
        {
            State.ClanAllegiance.Records = new List<ClanAllegianceRecord>();
            dirty = true;
        }
        if (!State.ClanAllegiance.Initialized)
        {
            State.ClanAllegiance.Initialized = true;
            // Seeding LastAiDay with today means the first automatic secession pass runs seven
            // days after initialization, not immediately.
            State.ClanAllegiance.LastAiDay = State.Clock.Day;
            dirty = true;
        }
        if (dirty) State.Touch();
    }

    // 0 when free to switch; otherwise days until the clan's cooldown record ends.
    public long ClanAllegianceCooldown(string clanId)
    {
        long cooldown = 0;
        long? until = State.ClanAllegiance?.Records
            ?.FirstOrDefault(r => r.ClanId == clanId)?.CooldownUntilDay;
        // A clan with no record falls back to today and so gets 0. A record ending on day 37
        // checked on day 33 gives 4; a past end day is clamped to 0 by Math.Max.
        return Math.Max(cooldown, (until ?? State.Clock.Day) - State.Clock.Day);
    }

    // Recalculated on demand and never stored.
    internal IEnumerable<Settlement> ClanAllegianceHoldings(string clanId)
        => State.Settlements
            .Where(s => s.Type != SettlementType.Hideout && s.OwnerClanId == clanId)
            .OrderBy(s => s.Id, StringComparer.Ordinal);

    // Living clan whose leader can fight and is not held captive.
    internal bool FreeClanNegotiator(Clan clan)
    {
        Hero leader = State.Heroes.Get(clan?.LeaderHeroId);
        return C.LivingPoliticalClan(clan) && leader != null && leader.CanFight
            && string.IsNullOrEmpty(leader.CaptorPartyId)
            && string.IsNullOrEmpty(leader.CaptorSettlementId);
    }

    // Ruler identifier check inside each kingdom that is not eliminated.
    internal bool IsRulingClan(Clan clan)
        => clan != null && State.Kingdoms.Any(
            k => !k.IsEliminated && k.RulerClanId == clan.Id);

    /// <summary>
    /// Empty only when the kingdom court allows it, the allegiance, politics and diplomacy states
    /// are all initialized, and the player serves as Ruler of their own kingdom and is that
    /// kingdom's service ruler.
    /// </summary>
    internal string RecruitmentAuthorityReason()
    {
        string kingdomCourt = C.KingdomCourtReason();
        if (kingdomCourt.Length > 0) return kingdomCourt;
        if (State.ClanAllegiance == null || !State.ClanAllegiance.Initialized
            || State.Politics == null || !State.Politics.Initialized
            || State.Diplomacy == null || !State.Diplomacy.Initialized)
            return "Clan allegiance is unavailable.";
        if (State.ClanService.Kind != ClanServiceKind.Ruler
            || State.ClanService.KingdomId != State.PlayerClan.KingdomId
            || C.ServiceRuler(State.PlayerClan.KingdomId)?.Id != State.PlayerClanId)
            return "Only a ruler can offer vassalage.";
        return "";
    }

    /// <summary>
    /// Public quote uses the normal relation check and the computed price.
    /// </summary>
    public ClanRecruitmentQuote QuoteClanRecruitment(string targetClanId)
        => QuoteClanRecruitment(targetClanId, false, null);

    // Ignoring relation skips only the relation check; every other limit still applies.
    internal ClanRecruitmentQuote QuoteClanRecruitment(
        string targetClanId, bool ignoreRelation, long? payment)
    {
        // Influence cost is a flat 20; the fields needed for comparison are filled even when the
        // quote will carry a reason.
        ClanRecruitmentQuote q = new ClanRecruitmentQuote
        {
            ClanId = targetClanId ?? "", SponsorClanId = State.PlayerClanId,
            ToKingdomId = State.PlayerClan?.KingdomId ?? "", InfluenceCost = 20
        };
        Clan target = State.Clans.Get(targetClanId);
        if (target != null)
        {
            q.LeaderHeroId = target.LeaderHeroId;
            q.FromKingdomId = target.KingdomId;
            List<Settlement> holdings = ClanAllegianceHoldings(target.Id).ToList();
            q.HoldingIds = holdings.Select(s => s.Id).ToList();
            // The ?? binds looser than +, so a given payment replaces the whole price. Otherwise
            // it is 1000 plus 100 per town and 500 per other non-hideout holding: one town and one
            // other holding cost 1600.
            q.GoldCost = payment ?? 1000L + holdings.Sum(s => s.Type == SettlementType.Town ? 100L : 500L);
            q.CooldownDays = ClanAllegianceCooldown(target.Id);
            q.Relation = C.ClanRelation(State.PlayerClanId, target.Id);
            Clan targetRuler = C.ServiceRuler(target.KingdomId);
            // The conditional binds loosest: an independent clan needs 10; a clan in a kingdom
            // needs 20 (landless) or 30 (landed) plus half its relation with its current ruler
            // when positive, so a landed clan at 40 with its ruler needs 50.
            q.RequiredRelation = string.IsNullOrEmpty(target.KingdomId) ? 10 : (holdings.Count == 0 ? 20 : 30)
                + Math.Max(0, C.ClanRelation(target.Id, targetRuler?.Id) / 2);
            // War follows only when a landed clan leaves a surviving, different kingdom that is
            // not already at war with the player's kingdom.
            q.StartsWar = holdings.Count > 0 && State.Kingdoms.Get(target.KingdomId)?.IsEliminated == false
                && target.KingdomId != q.ToKingdomId && !State.AtWar(target.KingdomId, q.ToKingdomId);
            // Marks an independent clan already at war with the player's kingdom; that stance is
            // removed when the clan is recruited.
            q.EndsWar = string.IsNullOrEmpty(target.KingdomId) && State.AtWar(target.Id, q.ToKingdomId);
        }
        // Authority failures override every other reason; the numeric fields above stay filled for
        // display either way.
        q.Reason = RecruitmentAuthorityReason();
        if (q.Reason.Length > 0) return q;
        // The checks are ordered; only the first failing one is reported, and the relation check
        // comes after all the structural and diplomatic ones.
        if (target == null || target.Id == State.PlayerClanId || target.IsPlayerClan
            || !FreeClanNegotiator(target))
            q.Reason = "Pick a noble clan whose leader is fit and free.";
        else if (IsRulingClan(target)) q.Reason = "A ruling clan can't be recruited.";
        else if (target.KingdomId == q.ToKingdomId) q.Reason = "Already one of yours.";
        else if (!string.IsNullOrEmpty(target.KingdomId)
            && !State.Kingdoms.Contains(target.KingdomId))
            q.Reason = "Can't tell where this clan stands right now.";
        else if (q.CooldownDays > 0)
            q.Reason = "This clan can't switch sides for another " + q.CooldownDays + " days.";
        else if (C.DiplomacyFactionReserved(State.FactionOf(target))
            || C.DiplomacyFactionReserved(q.ToKingdomId) || C.DiplomacyFactionReserved(target.Id))
            q.Reason = "Wait for the fighting involving these factions to finish.";
        else if (string.IsNullOrEmpty(target.KingdomId)
            && State.Diplomacy.Truces.Any(t => t.EndsDay > State.Clock.Day
                && (t.A == target.Id || t.B == target.Id)))
            q.Reason = "Wait for this clan's truces to run out first.";
        else if (string.IsNullOrEmpty(target.KingdomId)
            && State.Stances.Any(s => s.Stance == Stance.War
                && ((s.A == target.Id && s.B != q.ToKingdomId && C.KnownDiplomacyFaction(s.B))
                    || (s.B == target.Id && s.A != q.ToKingdomId
                        && C.KnownDiplomacyFaction(s.A)))))
            q.Reason = "This clan has wars to settle first.";
        else if (q.HoldingIds.Count > 0 && !string.IsNullOrEmpty(target.KingdomId)
            && C.TruceDaysRemaining(target.KingdomId, q.ToKingdomId) > 0L)
            q.Reason = "Taking this landed clan would break your truce with its kingdom.";
        else if (q.Relation < q.RequiredRelation && !ignoreRelation
            && !C.RecruitPersuaded(target.Id))
            q.Reason = "This clan requires " + q.RequiredRelation + " relation with you (currently "
                + q.Relation + ").";
        // Payment is checked first; influence is independent of target ownership.
        else if (State.PlayerClan.Gold < q.GoldCost)
            q.Reason = "Your clan needs " + q.GoldCost + " denars for the signing payment.";
        else if (target.Gold < 0 || target.Gold > long.MaxValue - q.GoldCost)
            q.Reason = "This clan can't take the signing payment.";
        else if (double.IsNaN(State.PlayerClan.Influence)
            || double.IsInfinity(State.PlayerClan.Influence)
            || State.PlayerClan.Influence < q.InfluenceCost)
            q.Reason = "Recruiting a clan costs " + q.InfluenceCost + " influence.";
        // The quote is built fresh each call and never stored.
        return q;
    }

    // All fields used by the final authoritative recheck must match exactly.
    public bool ClanRecruitmentOfferMatches(
        ClanRecruitmentQuote expected, ClanRecruitmentQuote current)
        => expected != null && current != null
            && expected.ClanId == current.ClanId
            && expected.LeaderHeroId == current.LeaderHeroId
            && expected.SponsorClanId == current.SponsorClanId
            && expected.FromKingdomId == current.FromKingdomId
            && expected.ToKingdomId == current.ToKingdomId
            && expected.GoldCost == current.GoldCost
            && expected.InfluenceCost == current.InfluenceCost
            && expected.StartsWar == current.StartsWar
            && expected.EndsWar == current.EndsWar
            && expected.HoldingIds != null && current.HoldingIds != null
            && expected.HoldingIds.SequenceEqual(current.HoldingIds);

    /// <summary>
    /// Public entry point: always uses the computed price.
    /// </summary>
    public CommandResult RecruitClan(string targetClanId, ClanRecruitmentQuote expectedQuote = null)
        => RecruitClan(targetClanId, expectedQuote, null);

    internal CommandResult RecruitClan(string targetClanId, ClanRecruitmentQuote expectedQuote, long? payment)
    {
        // Requotes with the same payment override so the comparison below sees prices computed the
        // same way as the quote shown to the player.
        ClanRecruitmentQuote q = QuoteClanRecruitment(targetClanId, false, payment);
        if (!q.Ok) return CommandResult.Fail(q.Reason);
        // If any target, kingdom, cost or diplomatic fact changed after the
        // player saw the quote, the command fails instead of drifting into it.
        if (expectedQuote != null && !ClanRecruitmentOfferMatches(expectedQuote, q))
            return CommandResult.Fail("The offer changed. Check it again.");
        // Require is reached only after a passing quote, which already found this clan.
        Clan target = State.Clans.Require(targetClanId);
        // The former ruler is taken from the quote's source kingdom so the relation penalty
        // reaches whoever ruled the clan before the move.
        Clan oldRuler = C.ServiceRuler(q.FromKingdomId);
        // Vassalage never conquers a holding: only the clan's allegiance changes.
        State.Transact(State.PlayerClan, -q.GoldCost, LedgerAccount.Other,
            "Signing payment to " + target.Name, false);
        // The target's side cannot overflow because the quote rejected gold above long.MaxValue
        // minus the cost.
        State.Transact(target, q.GoldCost, LedgerAccount.Other,
            "Vassalage signing payment from " + State.PlayerClan.Name, false);
        State.PlayerClan.Influence -= q.InfluenceCost;
        // Allegiance does not carry over the clan's own wars and truces.
        ClearClanIndependentDiplomacy(target.Id);
        target.KingdomId = q.ToKingdomId;
        target.Influence = 0;
        // The war is between the two kingdoms, set only after the clan is already in its new
        // kingdom.
        if (q.StartsWar)
            State.SetStance(q.FromKingdomId, q.ToKingdomId, Stance.War);
        RecordClanAllegiance(target, q.FromKingdomId, q.SponsorClanId, ClanAllegianceChange.Recruited,
            q.GoldCost);
        // Net relation shift: +10 with the player and, if a former ruler exists, -20 with that
        // ruler.
        C.AdjustClanRelation(target.Id, State.PlayerClanId, 10);
        if (oldRuler != null) C.AdjustClanRelation(target.Id, oldRuler.Id, -20);
        string message = target.Name + " joined " + State.Kingdoms.Require(q.ToKingdomId).Name
            + ", keeping its holdings and warbands. " + q.GoldCost
            + " denars changed hands; its influence in the old kingdom is gone.";
        if (q.StartsWar) message += " Its former kingdom is now at war with yours.";
        if (q.EndsWar) message += " Its rebellion against your kingdom has ended.";
        State.AddLog(LogCategory.Politics, message, target.Id, q.ToKingdomId, q.FromKingdomId);
        // Diplomacy listeners are notified after every stance, membership and relation change has
        // been applied.
        C.OnDiplomacyChanged();
        C.Raise(CampaignEventKind.Info, message, false, target.Id, q.ToKingdomId);
        State.Touch();
        return CommandResult.Success(message);
    }

    internal void ClearClanIndependentDiplomacy(string clanId)
    {
        // Drops every stance and truce naming this clan directly; kingdom-level stances are
        // untouched.
        State.Stances.RemoveAll(s => s.A == clanId || s.B == clanId);
        State.Diplomacy.Truces.RemoveAll(t => t.A == clanId || t.B == clanId);
    }

    internal void RecordClanAllegiance(Clan clan, string former, string sponsor,
        ClanAllegianceChange kind, long payment = 0)
    {
        // Upsert: at most one record per clan, so a later change overwrites the earlier one and
        // restarts the cooldown.
        ClanAllegianceRecord r = State.ClanAllegiance.Records
            .FirstOrDefault(x => x.ClanId == clan.Id);
        if (r == null)
        {
            r = new ClanAllegianceRecord { ClanId = clan.Id };
            State.ClanAllegiance.Records.Add(r);
        }
        r.PreviousKingdomId = former;
        r.KingdomId = clan.KingdomId;
        r.SponsorClanId = sponsor;
        r.Kind = kind;
        r.ChangedDay = State.Clock.Day;
        // A week is enough to stop council-driven ping-pong without locking out
        // ordinary diplomacy.
        r.CooldownUntilDay = State.Clock.Day + 7;
        // Expulsions and secessions leave the payment at its default of 0.
        r.SigningPayment = payment;
    }

    // Council passage is only the political request; the clan and its kingdom
    // are rechecked when it is applied.
    public string ClanExpulsionStaleReason(string targetClanId, string kingdomId)
    {
        // Shared guard for expulsion and secession: the kingdom needs a living ruler, the clan
        // must have a fit, free leader, still belong to that kingdom, not rule anywhere, and be
        // off cooldown.
        if (State.ClanAllegiance == null || !State.ClanAllegiance.Initialized)
            return "Clan allegiance is unavailable.";
        Clan r = C.ServiceRuler(kingdomId);
        if (!C.LivingPoliticalClan(r)) return "The kingdom has nobody in charge right now.";
        Clan target = State.Clans.Get(targetClanId);
        if (target == null || target.Id == State.PlayerClanId || target.IsPlayerClan
            || !FreeClanNegotiator(target))
            return "Pick a noble clan whose leader is fit and free.";
        if (target.KingdomId != kingdomId) return "This clan isn't in that kingdom any more.";
        if (IsRulingClan(target)) return "You can't expel the ruling clan.";
        long cooldown = ClanAllegianceCooldown(target.Id);
        return cooldown <= 0 ? "" : "This clan can't switch sides for another " + cooldown + " days.";
    }

    public string CouncilExpulsionReason(string targetClanId, string kingdomId)
    {
        // Staleness is checked before the reserved-faction check, so a stale decision reports its
        // staleness first.
        string stale = ClanExpulsionStaleReason(targetClanId, kingdomId);
        if (stale.Length > 0) return stale;
        if (C.DiplomacyFactionReserved(kingdomId) || C.DiplomacyFactionReserved(targetClanId))
            return "Wait for the fighting involving these factions to finish.";
        return "";
    }

    public CommandResult ApplyCouncilExpulsion(KingdomDecision decision)
    {
        // Only a passed, resolved expulsion that the state still holds, under the ruler who ran
        // the vote, and not applied before, is accepted.
        if (decision == null || State.Politics?.Decisions.Contains(decision) != true
            || decision.Kind != KingdomDecisionKind.ClanExpulsion
            || decision.Status != KingdomDecisionStatus.Resolved || !decision.Passed
            || C.ServiceRuler(decision.KingdomId)?.Id != decision.RulerClanId
            || State.AppliedEventIds.Contains("politics.expulsion:" + decision.Id))
            return CommandResult.Fail("The council hasn't voted to expel them.");
        string reason = CouncilExpulsionReason(decision.TargetClanId, decision.KingdomId);
        if (reason.Length > 0) return CommandResult.Fail(reason);
        Clan target = State.Clans.Require(decision.TargetClanId);
        // The event id is recorded before the departure so the same decision cannot be applied
        // twice.
        State.AppliedEventIds.Add("politics.expulsion:" + decision.Id);
        // Every other council clan, excluding the target and the ruler, loses 5 relation with the
        // ruler; the list is copied before relations change.
        foreach (Clan member in C.CouncilMembers(decision.KingdomId)
            .Where(c => c.Id != target.Id && c.Id != decision.RulerClanId).ToList())
            C.AdjustClanRelation(member.Id, decision.RulerClanId, -5);
        return LeaveNpcKingdom(target, ClanAllegianceChange.Expelled);
    }

    public string ClanDefectionReason(string clanId)
    {
        Clan c = State.Clans.Get(clanId);
        // Reuse the recruitment negotiator guard; dead, captured and incapacitated
        // leaders then stop every council and personal allegiance change.
        string stale = ClanExpulsionStaleReason(clanId, c?.KingdomId ?? "");
        if (stale.Length > 0) return stale;
        Clan ruler = C.ServiceRuler(c.KingdomId);
        // The threshold is inclusive: -40 allows secession, -39 refuses.
        if (C.ClanRelation(c.Id, ruler.Id) > -40)
            return "Clans consider secession only at " + -40 + " relation or worse with their ruler.";
        return C.DiplomacyFactionReserved(c.KingdomId) || C.DiplomacyFactionReserved(c.Id)
            ? "The clan will see its kingdom's fights through before thinking of leaving." : "";
    }

    /// <summary>
    /// Callers must have passed a reason check first, since the ruler here is dereferenced without
    /// a null check.
    /// </summary>
    internal CommandResult LeaveNpcKingdom(Clan clan, ClanAllegianceChange kind)
    {
        string old = clan.KingdomId;
        Clan ruler = C.ServiceRuler(old);
        // Land is measured before anything changes; it decides both the new stance and the
        // message.
        bool holdings = ClanAllegianceHoldings(clan.Id).Any();
        // Clearing first, then setting the stance, leaves exactly one stance between the clan and
        // its old kingdom.
        ClearClanIndependentDiplomacy(clan.Id);
        clan.KingdomId = "";
        clan.Influence = 0;
        // A landed clan leaves at war with its old kingdom; a landless one in peace.
        State.SetStance(clan.Id, old, holdings ? Stance.War : Stance.Peace);
        RecordClanAllegiance(clan, old, ruler.Id, kind);
        // Expulsion costs 30 relation with the former ruler, secession 10.
        C.AdjustClanRelation(clan.Id, ruler.Id, kind == ClanAllegianceChange.Expelled ? -30 : -10);
        string message = clan.Name + (kind == ClanAllegianceChange.Expelled
            ? " was expelled from " : " seceded from ") + State.Kingdoms.Require(old).Name
            + ", keeping its people and holdings. "
            + (holdings ? "It kept its land, so now it's at war with its old kingdom."
                : "Having no land, the clan left in peace.");
        State.AddLog(LogCategory.Politics, message, clan.Id, old);
        C.OnDiplomacyChanged();
        // The flag passed to Raise is true only when the player belongs to the kingdom the clan
        // left.
        C.Raise(CampaignEventKind.Warning, message,
            State.PlayerClan?.KingdomId == old, clan.Id, old);
        State.Touch();
        return CommandResult.Success(message);
    }

    public void DailyClanAllegiance()
    {
        ClanAllegianceState s = State.ClanAllegiance;
        // Runs once per seven days: with LastAiDay 10, day 16 returns and day 17 proceeds.
        if (s == null || !s.Initialized || State.Clock.Day - s.LastAiDay < 7) return;
        // The day is stamped before the scan, so the next pass waits a week whether or not any
        // clan leaves.
        s.LastAiDay = State.Clock.Day; State.Touch();
        // Ordinal id order makes the choice deterministic; the break lets at most one clan secede
        // per pass.
        foreach (Clan c in State.Clans.OrderBy(c => c.Id, StringComparer.Ordinal))
            if (ClanDefectionReason(c.Id).Length <= 0)
            {
                LeaveNpcKingdom(c, ClanAllegianceChange.Seceded);
                break;
            }
    }
}
}
