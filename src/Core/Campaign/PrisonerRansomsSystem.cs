/*
 * Lets the player ransom ordinary prisoners for gold paid by a town's market, and ransom named
 * heroes between clans for a flat 300 denars. Every command first builds a TradeQuote through a
 * chain of checks, and a non-empty Reason stops the chain. The checks cover the town, the roster
 * or custody records, the price and the funds of both sides. Only then are prisoners removed and
 * gold moved. The quote methods change no state, so the same checks can be shown before
 * committing.
 */
namespace TabsBannerlord.Core.Campaign;
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using StateClan = TabsBannerlord.Core.State.Clan;
internal sealed class PrisonerRansomsSystem
{
    private readonly Campaign C;
    internal PrisonerRansomsSystem(Campaign host) { C = host; }
    private CampaignRules Rules => C.Rules;
    private State.CampaignState State => C.State;
        /// <summary>
        /// Checks run in order: the command-level block, then a pending encounter, then the town
        /// test. The player must be in a town it can enter and standing within 0.01 of its
        /// position.
        /// </summary>
        internal string RansomTownReason()
    {
        string command = C.PrisonerCommandReason();
        if (command.Length > 0) return command;
        if (C.NamedCustodyPartyReserved(State.PlayerPartyId)) return "Deal with the encounter first.";
        Settlement? inTown = C.CurrentSettlement();
        return inTown?.Type != SettlementType.Town || !C.CanEnter(State.PlayerParty, inTown) || !(Vec2.Distance(State.PlayerParty.Position, inTown.Position) <= 0.01)
            ? "Ransoms are arranged in friendly towns." : "";
    }
    /// <summary>
    /// A stack is rejected if it is null, names an unknown unit, has a negative count, has healthy
    /// plus wounded beyond int.MaxValue, or shares its unit id with another stack. Every held hero
    /// must also pass the custody check and name the player party as captor.
    /// </summary>
    internal string OrdinaryRansomRosterReason()
    {
        List<TroopStack> stacks = State.PlayerParty.Prisoners.Stacks;
        if (stacks.Any(s => s is null || C.UnitDef(s.UnitId) is null || s.Healthy < 0 || s.Wounded < 0 || (long)s.Healthy + s.Wounded > int.MaxValue)
            || stacks.GroupBy(s => s.UnitId).Any(g => g.Count() > 1))
            return "Your prisoners' troop records must be valid before ransom.";
        return State.PlayerParty.Prisoners.Heroes.Any(id => C.NamedCustodyIntegrityReason(id).Length > 0
            || State.Heroes.Get(id)?.CaptorPartyId != State.PlayerPartyId)
            ? "Your prisoners' custody records must be valid before ransom." : "";
    }
    /// <summary>
    /// Price = round(count × tier × RansomPerTier × (1 + ransom perk, floored at 0)). For example,
    /// 5 tier-3 prisoners at 10 per tier with a 0.2 perk give 180. A bad unit or rule value, or a
    /// result that is non-finite or does not fit a long, sets a Reason instead.
    /// </summary>
    internal TradeQuote OrdinaryRansomPrice(string unitId, int count)
    {
        TradeQuote quote = new();
        UnitDef? unit = C.UnitDef(unitId);
        double perTier = Rules.RansomPerTier;
        if (unit is null || unit.Tier < 0 || double.IsNaN(perTier) || double.IsInfinity(perTier) || perTier < 0)
        { quote.Reason = "The ransom price is unavailable."; return quote; }
        double price = Math.Round(count * unit.Tier * perTier
            * (1d + Math.Max(0, C.PartyPerk(State.PlayerParty, PerkEffect.Ransom))));
        if (double.IsNaN(price) || double.IsInfinity(price) || price < 0 || price >= long.MaxValue)
        { quote.Reason = "That ransom amount is too large."; return quote; }
        quote.Total = (long)price;
        return quote;
    }
    /// <summary>
    /// The town's market pays the ransom, so it must hold at least the total, and the player's gold
    /// must not overflow. The `!` relies on RansomTownReason having found a current settlement.
    /// </summary>
    internal TradeQuote FundOrdinaryRansom(TradeQuote quote)
    {
        if (!quote.Ok) return quote;
        MarketState? market = C.CurrentSettlement()!.Market;
        if (market is null || !market.Initialized || market.Stock is null || market.Gold < 0) quote.Reason = "There's no ransom broker here.";
        else if (market.Gold < quote.Total) quote.Reason = "The town can't afford that. Offer fewer.";
        else if (State.PlayerClan.Gold < 0 || State.PlayerClan.Gold > long.MaxValue - quote.Total) quote.Reason = "Your treasury can't take that much.";
        return quote;
    }
    public TradeQuote QuotePrisonerRansom(string unitId, int count)
    {
        TradeQuote quote = new() { Reason = RansomTownReason() }; if (!quote.Ok) return quote;
        quote.Reason = OrdinaryRansomRosterReason(); if (!quote.Ok) return quote;
        quote.Reason = C.PrisonerStackReason(State.PlayerParty.Prisoners, unitId, count);
        return quote.Ok ? FundOrdinaryRansom(OrdinaryRansomPrice(unitId, count)) : quote;
    }
    /// <summary>
    /// Any stack that fails fails the whole quote, and the running total is checked for long
    /// overflow before each addition.
    /// </summary>
    public TradeQuote QuoteAllPrisonerRansom()
    {
        TradeQuote quote = new() { Reason = RansomTownReason() }; if (!quote.Ok) return quote;
        quote.Reason = OrdinaryRansomRosterReason(); if (!quote.Ok) return quote;
        // Stacks with zero prisoners are allowed in the loop and add nothing.
        if (!State.PlayerParty.Prisoners.Stacks.Any(s => s.Total > 0)) { quote.Reason = "You're not holding any ordinary prisoners."; return quote; }
        foreach (TroopStack stack in State.PlayerParty.Prisoners.Stacks)
        {
            TradeQuote stackQuote = OrdinaryRansomPrice(stack.UnitId, stack.Total);
            if (!stackQuote.Ok) { quote.Reason = stackQuote.Reason; return quote; }
            if (quote.Total > long.MaxValue - stackQuote.Total) { quote.Reason = "That ransom amount is too large."; return quote; }
            quote.Total += stackQuote.Total;
        }
        return FundOrdinaryRansom(quote);
    }
    /// <summary>
    /// The quote is rebuilt at commit time so that no payment is made on a stale price or a stale
    /// check.
    /// </summary>
    public CommandResult RansomPrisoners(string unitId, int count)
    {
        TradeQuote quote = QuotePrisonerRansom(unitId, count);
        if (!quote.Ok) return CommandResult.Fail(quote.Reason);
        State.PlayerParty.Prisoners.Remove(unitId, count);
        return CommitOrdinaryRansom(quote.Total, count);
    }
    public CommandResult RansomAllOrdinaryPrisoners()
    {
        TradeQuote quote = QuoteAllPrisonerRansom();
        if (!quote.Ok) return CommandResult.Fail(quote.Reason);
        long count = 0;
        // Iterates a snapshot because Remove changes the prisoner roster. The count is kept as a
        // long to total every stack.
        foreach (TroopStack stack in State.PlayerParty.Prisoners.Stacks.ToList())
        {
            count += stack.Total;
            State.PlayerParty.Prisoners.Remove(stack.UnitId, stack.Total);
        }
        return CommitOrdinaryRansom(quote.Total, count);
    }
    /// <summary>
    /// Takes the total from the town market, credits the player clan, and trains skills by prisoner
    /// count. Roguery is capped at 60, so 12 prisoners give 24 and 30 or more give 60.
    /// </summary>
    internal CommandResult CommitOrdinaryRansom(long total, long count)
    {
        Settlement here = C.CurrentSettlement()!;
        here.Market!.Gold -= total;
        string line = string.Format("Ransomed {0} prisoners for {1} denars at {2}.", count, total, here.Name);
        State.Transact(State.PlayerClan, total, LedgerAccount.Ransom, line);
        State.AddLog(LogCategory.Captivity, line, State.PlayerPartyId, here.Id);
        C.TrainDiplomacyForRansom(count);
        C.TrainRoguery(Math.Min(60, count * 2));
        State.Touch();
        return CommandResult.Success(line);
    }
    /// <summary>
    /// Covers two directions. With buyback, the player clan pays the captor clan for one of its own
    /// heroes. Otherwise, the hero's clan pays the player clan for a hero the player holds. The
    /// price is a flat 300, preset before any check.
    /// </summary>
    public TradeQuote HeroRansomQuote(string heroId, bool buyback, bool inDungeon = false)
    {
        TradeQuote quote = new() { Total = 300, Reason = RansomTownReason() }; if (!quote.Ok) return quote;
        Hero? hero = State.Heroes.Get(heroId);
        quote.Reason = buyback ? C.NamedCustodyIntegrityReason(heroId) : C.NamedPrisonerActionReason(heroId, inDungeon);
        if (!quote.Ok) return quote;
        if (hero!.IsPlayer) { quote.Reason = "Your own captivity uses the release and escape controls."; return quote; }
        if (C.NamedCustodyReserved(hero)) { quote.Reason = "Wait for the captor's fight to finish."; return quote; }
        StateClan? captorClan = C.HeroCaptorClan(hero);
        StateClan? ownClan = State.Clans.Get(hero.ClanId);
        if (buyback && hero.ClanId != State.PlayerClanId) { quote.Reason = "You can only arrange the return of your own clan's people."; return quote; }
        if (captorClan is null || (buyback && captorClan.Id == State.PlayerClanId)) { quote.Reason = "Your clan doesn't ransom from itself. Just release them."; return quote; }
        if (!buyback && (captorClan.Id != State.PlayerClanId || ownClan is null || ownClan.Id == State.PlayerClanId)) { quote.Reason = "A ransom needs another clan to pay."; return quote; }
        StateClan? payer = buyback ? State.PlayerClan : ownClan;
        StateClan? receiver = buyback ? captorClan : State.PlayerClan;
        if (payer is null || payer.IsEliminated || receiver is null || receiver.IsEliminated || payer.Gold < 0 || receiver.Gold < 0) quote.Reason = "Both clans must have an available treasury.";
        else if (payer.Gold < quote.Total) quote.Reason = buyback ? "You can't afford it." : "Their clan can't afford it.";
        else if (receiver.Gold > long.MaxValue - quote.Total) quote.Reason = "They can't take that much.";
        return quote;
    }
    public CommandResult RansomPrisonerHero(string heroId, bool inDungeon = false) => CommitHeroRansom(heroId, false, inDungeon);
    public CommandResult RansomClanHero(string heroId) => CommitHeroRansom(heroId, true, false);
    /// <summary>
    /// The quote is checked again here, and it backs the `!` lookups that follow. The hero is
    /// remembered only when the player was the captor.
    /// </summary>
    internal CommandResult CommitHeroRansom(string heroId, bool buyback, bool inDungeon)
    {
        TradeQuote quote = HeroRansomQuote(heroId, buyback, inDungeon);
        if (!quote.Ok) return CommandResult.Fail(quote.Reason);
        Hero hero = State.Heroes.Get(heroId)!;
        StateClan captorClan = C.HeroCaptorClan(hero)!;
        StateClan payer = buyback ? State.PlayerClan : State.Clans.Get(hero.ClanId)!;
        StateClan receiver = buyback ? captorClan : State.PlayerClan;
        string line = string.Format("{0} paid {1} denars to {2} for {3}'s release.", payer.Name, quote.Total, receiver.Name, hero.Name);
        State.Transact(payer, -quote.Total, LedgerAccount.Ransom, line);
        State.Transact(receiver, quote.Total, LedgerAccount.Ransom, line);
        OutcomeCommitter.ReleaseHero(C, hero, "ransomed by " + payer.Name);
        if (!buyback) C.RememberHero(hero, "ransomed");
        State.AddLog(LogCategory.Captivity, line, hero.Id, payer.Id, receiver.Id);
        C.TrainDiplomacy(40);
        State.Touch();
        return CommandResult.Success(line);
    }
}
