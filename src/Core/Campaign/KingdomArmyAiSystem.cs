/*
 * Plans what an AI lord's party does while it belongs to a kingdom army the player has called.
 * KingdomArmyOptions adds scored AiOption entries for the AI planner in priority order: flee or
 * fight, buy food, recover a wounded captain, then join or follow the player commander. Leaving
 * early cuts off the later choices. The chosen option calls KingdomArmyGoOrWait, which either
 * moves the party or, on arrival, buys food through KingdomArmySettlementArrival.
 * KingdomArmyFoodBudget limits spending to clan gold above 50.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using static TabsBannerlord.Core.Campaign.Campaign;

namespace TabsBannerlord.Core.Campaign;

/// <summary>Kingdom-army membership effects shared by the AI planners.</summary>
internal sealed class KingdomArmyAiSystem
{
    private readonly Campaign C;
    internal KingdomArmyAiSystem(Campaign host) => C = host;
    private World.NavGrid Nav => C.Nav;
    private CampaignRules Rules => C.Rules;
    private CampaignState State => C.State;

    /// <summary>
    /// True when the party is a kingdom-call member of the clan army but can no longer serve,
    /// because it is not a kingdom army party or the player commander is unavailable.
    /// </summary>
    internal bool KingdomArmyAwaitingRelease(Party? party) => party != null &&
        C.ClanArmyContains(party.Id) &&
        State.ClanArmy.Members.Any(member => member.KingdomCall && member.PartyId == party.Id) &&
        (!C.IsKingdomArmyParty(party) || !C.ClanArmyPlayerAvailable());

    internal void KingdomArmyOptions(Party party, Clan? clan, double strength, List<(Party H, double S, double D)> hostiles, List<Campaign.AiOption> options)
    {
        Party? player = State.PlayerParty;
        if (!C.IsKingdomArmyParty(party) || player == null || State.Player.Activity == PlayerActivity.Captive ||
            State.PlayerHero is not { State: HeroState.Active })
        {
            // Without a usable commander, the only option is to clear the order and wait.
            options.Add(new Campaign.AiOption { Task = "Await army release", Score = 1, Detail = "army battle cleanup pending", Apply = () => C.ClearOrder(party) });
            return;
        }
        C.AddFleeOrFight(party, strength, hostiles, options);
        // Math.Max guards against dividing by zero. If any hostile makes the strength ratio fall
        // below FleeStrengthRatio, only the flee-or-fight options remain.
        if (hostiles.Any(h => strength / Math.Max(0.01, h.S) < Rules.FleeStrengthRatio)) return;

        List<Settlement> supplyPlaces = C.MilitaryFriendlySettlements(party).OrderBy(s => Vec2.Distance(party.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();
        bool merged = C.IsMergedIntoArmy(party);
        // A merged party restocks below half a day of food and a separate one below a day and a
        // half. With a need of 10, those thresholds are 5 and 15.
        if (C.FoodSupply(party) < C.DailyFoodNeed(party) * (merged ? 0.5 : 1.5) && clan is { Gold: > 50 })
        {
            Settlement? market = supplyPlaces.FirstOrDefault(s => C.SettlementFood(s) > 0 && KingdomArmyFoodBudget(clan, s) > 0);
            if (market != null)
                options.Add(new Campaign.AiOption { Task = "Supply army party", Score = 3, Detail = market.Name + "; paid by " + clan.Name, Apply = () => KingdomArmyGoOrWait(party, market) });
        }
        // A captain who cannot fight heads for the nearest friendly town or castle. Returning here
        // drops the rendezvous options, and with no refuge KingdomArmyGoOrWait just clears the
        // order.
        if (State.Heroes.Get(party.LeaderHeroId)?.CanFight != true && !merged)
        {
            Settlement? refuge = supplyPlaces.FirstOrDefault(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle);
            options.Add(new Campaign.AiOption { Task = "Recover army captain", Score = 2, Detail = refuge?.Name ?? "No friendly refuge", Apply = () => KingdomArmyGoOrWait(party, refuge) });
            return;
        }
        if (player.State == PartyState.InSettlement)
        {
            Settlement? place = State.Settlements.Get(player.CurrentSettlementId);
            bool accessible = place != null && C.CanEnter(party, place) && Nav.SameComponent(party.Position, place.Position);
            options.Add(new Campaign.AiOption { Task = accessible ? "Join army at " + place!.Name : "Wait for army", Score = 1, Detail = accessible ? "physical rendezvous" : "commander's destination is inaccessible", Apply = () => KingdomArmyGoOrWait(party, accessible ? place : null) });
        }
        else
        {
            options.Add(new Campaign.AiOption { Task = "Follow army commander", Score = 1, Detail = "known position of the army commander", Apply = () =>
            {
                // The follow order is issued only when the party is not already following the
                // player, so an existing order is not reset.
                if (party.Order.Kind != OrderKind.Follow || party.Order.TargetId != player.Id)
                    C.SetMoveOrder(party, OrderKind.Follow, player.Position, player.Id, "kingdom army rendezvous");
            } });
        }
    }

    internal void KingdomArmyGoOrWait(Party party, Settlement? destination)
    {
        // A null destination clears the order. A party already inside the destination buys
        // supplies and stops. Otherwise a go-to order is set unless the same one is already
        // active.
        if (destination == null) C.ClearOrder(party);
        else if (party.State == PartyState.InSettlement && party.CurrentSettlementId == destination.Id) { KingdomArmySettlementArrival(party, destination); C.ClearOrder(party); }
        else if (party.Order.Kind != OrderKind.GoToSettlement || party.Order.TargetId != destination.Id) C.SetMoveOrder(party, OrderKind.GoToSettlement, destination.Position, destination.Id, "kingdom army rendezvous");
    }

    /// <summary>
    /// Keeps a 50-gold reserve and caps the budget so the market's gold cannot overflow long. A
    /// clan with 200 gold gets a budget of 150, and a clan with 50 or less gets 0.
    /// </summary>
    internal long KingdomArmyFoodBudget(Clan? clan, Settlement? settlement) => clan is { Gold: > 50 } && settlement?.Market is { Initialized: true, Gold: >= 0 } market ? Math.Min(clan.Gold - 50, long.MaxValue - market.Gold) : 0;

    internal void KingdomArmySettlementArrival(Party party, Settlement settlement, double days = 4)
    {
        // Parties the clan army has reserved skip buying but also skip the wait below.
        if (C.IsKingdomArmyParty(party) && C.ClanArmyPartyReserved(party.Id)) return;
        if (!C.IsKingdomArmyParty(party) && C.AiArmyOf(party) == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != settlement?.Id || Vec2.Distance(party.Position, settlement.Position) > .01 || !C.CanEnter(party, settlement)) return;
        Clan? clan = State.Clans.Get(party.ClanId); long budget = KingdomArmyFoodBudget(clan, settlement);
        // The party aims to hold four days of food, a realm army's marshal the days he asks. The
        // price is floored at 1 so the division below cannot be by zero.
        double want = C.DailyFoodNeed(party) * days - party.Food; double price = Math.Max(1, C.FoodPrice(settlement)); double stock = C.SettlementFood(settlement);
        // The price limit is decimal.MaxValue, so converting the price to decimal cannot throw.
        if (budget > 0 && MilitaryFinite(party.Food) && party.Food >= 0 && stock > 0 && MilitaryFinite(want) && want > 0 && MilitaryFinite(price) && price <= 7.9228162514264337593543950335e28)
        {
            // Affordability is floored to six decimal places. For example, a budget of 150 at
            // price 4 gives 37.5 units; with want 20 and stock 100, the purchase is 20 and the
            // cost is ceil(80) = 80.
            double affordability = (double)(Math.Floor((decimal)budget / (decimal)price * 1_000_000) / 1_000_000);
            double purchase = Math.Min(want, Math.Min(stock, affordability));
            if (purchase > 1e-9)
            {
                decimal rawCost = Math.Ceiling((decimal)purchase * (decimal)price);
                // These values measure how much of the purchase remains after adding to and
                // subtracting from the current totals in double arithmetic. The purchase only goes
                // ahead when those amounts agree within 1e-9.
                double delivered = party.Food + purchase - party.Food, stockSpent = stock - (stock - delivered);
                if (rawCost > 0 && rawCost <= budget && delivered > 0 && delivered <= purchase + 1e-9 && stockSpent > 0 && Math.Abs(stockSpent - delivered) <= 1e-9)
                {
                    long cost = (long)rawCost;
                    State.Transact(clan!, -cost, LedgerAccount.Food, "Army supplies for " + party.Name + " at " + settlement.Name);
                    settlement.Market!.Gold += cost; party.Food += C.TakeSettlementFood(settlement, delivered); State.Touch();
                }
            }
        }
        // Every kingdom army party that passes the reservation check waits an hour after arriving,
        // whether or not it bought food.
        party.WaitUntilMinute = State.Clock.Minute + 60;
    }
}
