/*
 * Drives a fixture campaign through trading at the home town, a shopping list, player, merchant
 * and clan caravans, a workshop, contracts, party food and wages, and town food stores. Small
 * helpers advance the clock by at least a day, add a companion to the player's party, reset
 * markets to the world's products, read the player's Trade XP, place a party in a settlement and
 * take the one AI option a caravan proposes. Most checks compare gold, stock or status before and
 * after a call or a day of steps.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class EconomyTests
    {
        const string Home = "town.harrowgate";

        /// <summary>
        /// Steps until at least 1440 minutes have passed. If a step does not divide the day evenly,
        /// the clock can run a little past the day's end.
        /// </summary>
        static void Day(Campaign c) { long end = c.State.Clock.Minute + 1440; while (c.State.Clock.Minute < end) c.Step(); }

        /// <summary>A companion of the player's clan riding with the player.</summary>
        static Hero Companion(Campaign c, string id = "hero.comp")
        {
            // The hero goes into the registry and also into the player party's hero list, which is
            // where the caravan checks look for a companion who is with the player.
            var h = new Hero { Id = id, Name = "Edda", ClanId = "clan.player", Occupation = HeroOccupation.Companion, PartyId = "party.player" };
            c.State.Heroes.Add(h);
            c.State.PlayerParty.Troops.Heroes.Add(h.Id);
            return h;
        }

        /// <summary>The world's products on the settlements, and their markets laid down again to match.</summary>
        static void WithProducts(Campaign c)
        {
            // Each market is replaced with an empty one first, so that EnsureMarkets rebuilds it
            // against the settlement's new product.
            foreach (var l in c.World.Locations) { var s = c.State.Settlements.Get(l.Id); s.Product = l.Product; s.Market = new MarketState(); }
            c.EnsureMarkets();
        }

        static double TradeXp(Campaign c)
        {
            var h = c.State.PlayerHero;
            // Whole XP and the fractional remainder are added together so that any gain shows. A
            // skill with no entry counts as 0.
            return (h.SkillXp.TryGetValue("trade", out var xp) ? xp : 0) + (h.SkillXpRemainders.TryGetValue("trade", out var rem) ? rem : 0);
        }

        /// <summary>
        /// Puts the party inside the settlement at once, without travel, so a test can skip the
        /// journey.
        /// </summary>
        static void MoveTo(Party p, Settlement s) { p.Position = s.Position; p.State = PartyState.InSettlement; p.CurrentSettlementId = s.Id; }

        static Campaign.AiOption Option(Campaign c, Party p)
        {
            var options = new List<Campaign.AiOption>();
            // The candidate list is passed in empty. Single throws unless CaravanOptions adds
            // exactly one option for this party.
            c.CaravanOptions(p, 10, new List<(Party, double, double)>(), options);
            return options.Single();
        }

        [Fact]
        public void BuyingAndSellingGoodsMovesStockAndPrice()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            var clan = c.State.PlayerClan;
            // The buying price is read at the current stock, so it can be compared after the
            // purchase takes stock away.
            long gold = clan.Gold, before = c.CommodityPrice(town, "good.grain", true, c.MarketStock(town, "good.grain"));
            var quote = c.QuoteTrade("good.grain", 5, true);
            Assert.True(c.TradeGoods("good.grain", 5, true).Ok);
            // The clan pays exactly the quoted total.
            Assert.Equal(gold - quote.Total, clan.Gold);
            Assert.Equal(5, c.CargoCount(c.State.PlayerParty, "good.grain"));
            Assert.True(c.CommodityPrice(town, "good.grain", true, c.MarketStock(town, "good.grain")) > before);
            // Selling back at a loss teaches nothing; selling where grain is short above cost teaches Trade.
            var sale = c.QuoteTrade("good.grain", 2, false);
            Assert.True(c.TradeGoods("good.grain", 2, false).Ok);
            // This compares prices per unit. Two units sold bring less each than five units bought
            // cost each, which is sale.Total / 2 < quote.Total / 5 multiplied through by 10.
            Assert.True(sale.Total * 5 < quote.Total * 2);
            Assert.Equal(0, TradeXp(c));
            // With the town's grain stock at zero the selling price rises above cost. Selling the
            // remaining 3 then earns Trade XP and empties the cargo (5 bought, 2 sold, 3 sold).
            town.Market.Stock["good.grain"] = 0;
            Assert.True(c.TradeGoods("good.grain", 3, false).Ok);
            Assert.True(TradeXp(c) > 0);
            Assert.Equal(0, c.CargoCount(c.State.PlayerParty, "good.grain"));
            Assert.Equal(LedgerAccount.Trade, c.State.Ledger.Last().Account);

            clan.Gold = 10;
            // With 10 gold the clan cannot pay for even one unit of tools.
            Assert.StartsWith("Not enough gold", c.TradeGoods("good.tools", 1, true).Message);
            clan.Gold = 100000;
            // 36 units are expected to exceed the player party's cargo room.
            Assert.Equal("No room in your cargo.", c.QuoteTrade("good.tools", 36, true).Reason);
            Assert.Equal("You haven't got that many.", c.QuoteTrade("good.tools", 1, false).Reason);
        }

        [Fact]
        public void ShoppingListBuysTheLotOrNothing()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            var list = new SortedDictionary<string, int> { { "good.grain", 3 }, { "good.wool", 500 } };
            // 500 wool is more than the market has, so the whole list is refused and the reason
            // names wool.
            Assert.StartsWith("Wool: Only", c.QuoteShoppingList(list).Reason);
            Assert.False(c.BuyShoppingList(list).Ok);
            // The grain line was affordable, but none of it was bought, so a refused list leaves
            // the cargo unchanged.
            Assert.Equal(0, c.CargoCount(c.State.PlayerParty, "good.grain"));
            list["good.wool"] = 2;
            var q = c.QuoteShoppingList(list);
            long gold = c.State.PlayerClan.Gold;
            Assert.True(c.BuyShoppingList(list).Ok);
            // Once wool is cut to 2 the list goes through, and the clan pays the list's quoted
            // total.
            Assert.Equal(gold - q.Total, c.State.PlayerClan.Gold);
            Assert.Equal(2, c.CargoCount(c.State.PlayerParty, "good.wool"));
        }

        [Fact]
        public void ACaravanLaunchesTradesAndComesHome()
        {
            var c = Fixture.Campaign();
            WithProducts(c);
            var h = Companion(c);
            var clan = c.State.PlayerClan;
            // Launching costs 1000, the escort is 5 troops, and the companion leaves the player's
            // party to lead the caravan.
            long gold = clan.Gold = 2000;
            Assert.True(c.LaunchCaravan(h.Id, "unit.north.recruit").Ok);
            var rec = c.State.Caravans.Single(x => !x.Merchant);
            var p = c.State.Parties.Get(rec.PartyId);
            Assert.Equal(gold - 1000, clan.Gold);
            Assert.Equal(5, p.Troops.TotalTroops);
            Assert.DoesNotContain(h.Id, c.State.PlayerParty.Troops.Heroes);
            // Funding moves 100 more from the clan, for 1100 in all since the launch.
            Assert.True(c.FundCaravan(rec.Id, 100).Ok);
            Assert.Equal(gold - 1100, clan.Gold);

            // Applying the caravan's single option makes it buy cargo at home and pick another
            // town to sell in.
            Option(c, p).Apply();
            var dest = c.State.Settlements.Get(p.DestinationSettlementId);
            Assert.NotEqual(Home, dest.Id);
            Assert.True(p.Cargo.Count > 0 && rec.CargoCosts.Count > 0);
            long purse = p.Gold;
            // It travels to the market it chose and sells there.
            for (int d = 0; d < 10 && p.Cargo.Count > 0; d++) Day(c);
            Assert.Empty(p.Cargo);
            Assert.True(rec.LastTradeProfit > 0);
            // After one completed trade the last profit and the running total are the same.
            Assert.Equal(rec.LastTradeProfit, rec.TotalTradeProfit);
            Assert.True(p.Gold > purse);

            Assert.True(c.RecallCaravan(rec.Id).Ok);
            // Once recalled, a second recall is refused, and withdrawing is refused while the
            // caravan is away from a friendly town.
            Assert.Equal("It's already heading back.", c.CaravanActionReason(rec.Id, "recall"));
            Assert.Equal("Meet the caravan at a friendly town first.", c.CaravanActionReason(rec.Id, "withdraw", 50));
            Option(c, p).Apply();
            // After the recall, the caravan's next option heads for the home town.
            Assert.Equal(Home, p.Order.TargetId);
            MoveTo(p, c.State.Settlements.Get(Home));
            // Arriving home and taking the next option marks the caravan as recalled.
            Option(c, p).Apply();
            Assert.Equal("Recalled", rec.Status);
            gold = clan.Gold; purse = p.Gold;
            Assert.True(c.DisbandCaravan(rec.Id).Ok);
            // Disbanding pays the caravan's whole purse into the clan treasury and returns the
            // companion to the player's party.
            Assert.Equal(gold + purse, clan.Gold);
            Assert.Contains(h.Id, c.State.PlayerParty.Troops.Heroes);
            Assert.Equal("Disbanded", rec.Status);
        }

        [Fact]
        public void ADispatchedCaravanSetsOutTradesAndComesHomeWhenRecalled()
        {
            var c = Fixture.Campaign();
            WithProducts(c);
            c.State.PlayerClan.Gold = 2000;
            Assert.True(c.LaunchCaravan(Companion(c).Id, "unit.north.recruit").Ok);
            var rec = c.State.Caravans.Single(x => !x.Merchant);
            var p = c.State.Parties.Get(rec.PartyId);
            // No option is applied by hand here. Up to 36 steps are expected to be enough for the
            // caravan to buy cargo and leave town by itself.
            for (int i = 0; i < 36 && p.State == PartyState.InSettlement; i++) c.Step();
            Assert.Equal(("Trading", PartyState.Active), (rec.Status, p.State));
            Assert.NotEmpty(p.Cargo);
            // The loop runs for up to 10 days, until the caravan records its first arrival at a
            // market.
            for (int d = 0; d < 10 && rec.LastArrivalSettlementId == ""; d++) Day(c);
            Assert.NotEqual(0, rec.TotalTradeProfit);
            Assert.True(c.RecallCaravan(rec.Id).Ok);
            for (int d = 0; d < 10 && rec.Status != "Recalled"; d++) Day(c);
            // After the recall the caravan is expected to finish inside the home town.
            Assert.Equal(("Recalled", Home), (rec.Status, p.CurrentSettlementId));
        }

        [Fact]
        public void CaravanCommandsAreRefusedWhenTheyCannotHold()
        {
            var c = Fixture.Campaign();
            var h = Companion(c);
            // The player hero is not a companion, so it cannot lead a caravan.
            Assert.Equal("Pick a healthy companion who's with you.", c.LaunchCaravanReason("hero.player", "unit.north.recruit"));
            // Archers are refused as the escort, because the escort must be five healthy soldiers
            // of a single type.
            Assert.Equal("The escort is five healthy soldiers of one type.", c.LaunchCaravanReason(h.Id, "unit.north.archer"));
            c.State.PlayerClan.Gold = 999;
            // 999 is one denar short of the 1000 a launch needs.
            Assert.Equal("A caravan needs 1000 denars to start with.", c.LaunchCaravanReason(h.Id, "unit.north.recruit"));
            c.State.PlayerClan.Gold = 5000;
            Assert.True(c.LaunchCaravan(h.Id, "unit.north.recruit").Ok);
            var rec = c.State.Caravans.Single();
            // After a launch with 5000 the treasury holds 4000, so a funding of 5001 is refused.
            Assert.Equal("Not enough money, or the caravan can't take it.", c.CaravanActionReason(rec.Id, "fund", 5001));
            Assert.Equal("The caravan hasn't got it, or your treasury can't take it.", c.CaravanActionReason(rec.Id, "withdraw", 5000));
            // A caravan whose captain has gone is lost the next day.
            c.State.Heroes.Get(h.Id).PartyId = "";
            Day(c);
            Assert.Equal("Lost", rec.Status);
            Assert.Equal(PartyState.Destroyed, c.State.Parties.Get(rec.PartyId).State);
        }

        [Fact]
        public void AWorkshopProducesFromTheTownMarket()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            c.State.PlayerClan.Gold = 2000;
            // The workshop costs 1500, which leaves 500 of the 2000.
            Assert.True(c.BuyWorkshop("workshop.smithy").Ok);
            Assert.Equal(500, c.State.PlayerClan.Gold);
            // The same workshop type cannot be bought twice in one town.
            Assert.Equal("You already have that workshop here.", c.BuyWorkshopReason("workshop.smithy"));
            var w = c.State.Workshops.Single();
            int ore = c.MarketStock(town, "good.ore"), tools = c.MarketStock(town, "good.tools");
            long harrow = c.State.Clans.Get("clan.harrow").Gold;
            Day(c);
            Assert.Equal("Produced", w.Status);
            // A day's production takes 2 ore from the town market and puts 1 tools into it.
            Assert.Equal(ore - 2, c.MarketStock(town, "good.ore"));
            Assert.Equal(tools + 1, c.MarketStock(town, "good.tools"));
            // Capital is expected to be 200 plus the day's profit.
            Assert.Equal(200 + w.LastProfit, w.Capital);
            Assert.True(w.LastProfit > 0);
            // The test expects clan.harrow's gold, less what SettlementsTests.Upkeep returns for
            // it, to be 10 above where it started.
            Assert.Equal(harrow + 10, c.State.Clans.Get("clan.harrow").Gold - SettlementsTests.Upkeep(c, "clan.harrow"));

            w.Capital = 0;
            Day(c);
            // With no capital the workshop does not produce and reports that it needs capital.
            Assert.Equal("Needs capital", w.Status);
            town.OwnerClanId = "clan.grey";
            // When the town changes owner the workshop shuts. Rechartering it clears the refusal,
            // so the action reason becomes empty.
            Assert.Equal("The town changed hands, so the workshop's shut.", c.WorkshopActionReason(w.Id, "sell"));
            Assert.True(c.RecharterWorkshop(w.Id).Ok);
            Assert.Equal("", c.WorkshopActionReason(w.Id, "sell"));
        }

        [Fact]
        public void ContractsAreAcceptedDeliveredAndAbandoned()
        {
            var c = Fixture.Campaign();
            c.RefreshContractOffers();
            var offers = c.CurrentContractOffers().ToList();
            // Fresh offers all start as Offered. The fixture is expected to give exactly one
            // supply contract and one delivery contract.
            Assert.All(offers, o => Assert.Equal(ContractStatus.Offered, o.Status));
            var supply = offers.Single(o => o.Kind == ContractKind.SettlementSupply);
            var delivery = offers.Single(o => o.Kind == ContractKind.DeliverCargo);
            var harrow = c.State.Clans.Get("clan.harrow");
            long issuer = harrow.Gold, gold = c.State.PlayerClan.Gold;
            var notable = c.State.Notables.Single(n => n.Id == supply.IssuerNotableId);

            Assert.True(c.AcceptContract(supply.Id).Ok);
            // Accepting takes the reward from the issuing clan at once, as escrow.
            Assert.Equal(issuer - supply.Reward, harrow.Gold);
            Assert.Equal("Bring 3 units of the requested cargo.", c.ContractCompleteReason(supply.Id));
            // 3 units of cloth in the cargo satisfy the supply contract.
            c.State.PlayerParty.Cargo["good.cloth"] = 3;
            Assert.True(c.CompleteContract(supply.Id).Ok);
            // On completion the escrowed reward goes to the player's clan, and the issuing
            // notable's relation becomes 5.
            Assert.Equal(gold + supply.Reward, c.State.PlayerClan.Gold);
            Assert.Equal(ContractStatus.Completed, supply.Status);
            Assert.Equal(5, notable.PlayerRelation);

            c.State.PlayerParty.CurrentSettlementId = "village.ashford";
            // A contract can only be accepted at the settlement where it was offered.
            Assert.Equal("Accept it where it was offered.", c.ContractAcceptReason(delivery.Id));
            c.State.PlayerParty.CurrentSettlementId = Home;
            Assert.True(c.AcceptContract(delivery.Id).Ok);
            Assert.StartsWith("Visit ", c.ContractCompleteReason(delivery.Id));
            Assert.True(c.AbandonContract(delivery.Id).Ok);
            Assert.Equal(ContractStatus.Cancelled, delivery.Status);
            // Abandoning the delivery contract leaves clan.harrow's gold where the supply payment
            // left it.
            Assert.Equal(issuer - supply.Reward, harrow.Gold);
            // Abandoning costs 2 relation, so the notable drops from 5 to 3, and the cancelled
            // offer can no longer be accepted.
            Assert.Equal(3, notable.PlayerRelation);
            Assert.Equal("That offer's gone.", c.ContractAcceptReason(delivery.Id));
        }

        [Fact]
        public void AnExpiredContractFailsAndItsEscrowGoesBack()
        {
            var c = Fixture.Campaign();
            c.RefreshContractOffers();
            var job = c.CurrentContractOffers().First();
            var harrow = c.State.Clans.Get("clan.harrow");
            long issuer = harrow.Gold;
            c.AcceptContract(job.Id);
            // Setting clan.harrow's next caravan as far off as possible keeps a caravan purchase
            // out of the gold check below.
            c.State.ClanCaravanDue["clan.harrow"] = long.MaxValue;
            Assert.Equal("That contract isn't active.", c.ContractCompleteReason("contract.none"));
            // After 8 days the accepted contract is expected to have expired.
            for (int i = 0; i < 8; i++) Day(c);
            Assert.Equal(ContractStatus.Failed, job.Status);
            Assert.Equal(0, job.Escrow);
            // Escrow is refunded when the contract fails, so clan.harrow is back where it started
            // apart from upkeep.
            Assert.Equal(issuer, harrow.Gold - SettlementsTests.Upkeep(c, "clan.harrow"));
        }

        [Fact]
        public void PartiesEatProvisionsThenFoodGoodsAndPayWages()
        {
            var c = Fixture.Campaign();
            var p = c.State.PlayerParty;
            long gold = c.State.PlayerClan.Gold;
            p.Food = 0.5;
            p.Cargo["good.grain"] = 2;
            Day(c);
            // Nine mouths eat 0.9: half a unit of provisions, then a unit of grain leaves 0.6 over.
            Assert.Equal(1, c.CargoCount(p, "good.grain"));
            Assert.Equal(0.6, p.Food, 6);
            Assert.Equal(0, p.StarvingDays);
            // A day's wages are 12 and are booked to the Wages account.
            Assert.Equal(gold - 12, c.State.PlayerClan.Gold);
            Assert.Equal(LedgerAccount.Wages, c.State.Ledger.Last(l => l.ClanId == "clan.player").Account);
            // On day 2 the 0.6 left over and the last grain unit cover the 0.9, leaving 0.7. On
            // day 3, 0.7 is short of 0.9, which counts one starving day and sets morale to 50.
            Day(c); Day(c);
            Assert.Equal(1, p.StarvingDays);
            Assert.Equal(50, p.Morale);
        }

        [Fact]
        public void TownFoodStoresFollowTheirForecast()
        {
            var c = Fixture.Campaign();
            var town = c.State.Settlements.Get(Home);
            c.State.MerchantCaravansStarted = true; town.Market.Gold = 0; // no merchants' caravan buys food here
            // Fields 8 and Ashford's 3 against 3000 prosperity's 6 and a 30-man garrison's 3.
            var f = c.SettlementFoodForecast(town);
            Assert.Equal(new[] { "Fields", "Villages", "Townsfolk", "Garrison" }, f.Lines.Select(l => l.Label));
            Assert.Equal(2, f.Change, 6);
            // A village has no food forecast.
            Assert.Null(c.SettlementFoodForecast(c.State.Settlements.Get("village.ashford")));
            // A siege cuts off the fields and the villages.
            c.State.Sieges.Add(new SiegeState { SettlementId = Home });
            f = c.SettlementFoodForecast(town);
            // With the 8 from fields and 3 from villages cut off, only townsfolk (6) and garrison
            // (3) remain, for a change of -9 a day.
            Assert.Equal(-9, f.Change, 6);
            // Days left is the stock divided by the daily loss.
            Assert.Equal(f.Stock / 9, f.DaysLeft, 6);
            double food = c.SettlementFood(town);
            Day(c);
            // A full day of steps removes the forecast 9.
            Assert.Equal(food - 9, c.SettlementFood(town), 6);
        }

        [Fact]
        public void MerchantsAndClansSendOutTheirOwnCaravans()
        {
            var c = Fixture.Campaign();
            // Setting clan.harrow's caravan to be due now makes it launch one during the day.
            c.State.ClanCaravanDue["clan.harrow"] = c.State.Clock.Minute;
            long harrow = c.State.Clans.Get("clan.harrow").Gold;
            Day(c);
            var merchants = c.State.Caravans.Where(x => x.Merchant).ToList();
            // Each town is expected to send out one merchant caravan.
            Assert.Equal(new[] { "town.harrowgate", "town.solmara" }, merchants.Select(x => x.HomeSettlementId).OrderBy(x => x));
            var own = c.State.Parties.Get(merchants.First(x => x.HomeSettlementId == Home).PartyId);
            // Merchant caravans are expected to have 8 troops and to fly the colours of the home
            // town's owner, here clan.harrow.
            Assert.True(c.IsMerchantCaravan(own) && own.Troops.TotalTroops == 8 && own.ClanId == "clan.harrow");
            var clanCaravan = c.State.Caravans.Single(x => x.ClanCaravan);
            Assert.Equal(16, c.State.Parties.Get(clanCaravan.PartyId).Troops.TotalTroops);
            // The clan caravan has 16 troops, and launching it costs clan.harrow more than 1500.
            Assert.True(c.State.Clans.Get("clan.harrow").Gold < harrow - 1500);

            // Back home, a clan caravan banks its purse above the 1500 it keeps.
            var cp = c.State.Parties.Get(clanCaravan.PartyId);
            cp.Gold = 4200; harrow = c.State.Clans.Get("clan.harrow").Gold;
            Option(c, cp).Apply();
            // The caravan keeps 1500 of its 4200 and banks the 2700 above that.
            Assert.Equal(harrow + 2700, c.State.Clans.Get("clan.harrow").Gold);

            // Merchants sail under the colours of whoever holds their town, and replace a lost caravan.
            var town = c.State.Settlements.Get(Home);
            town.OwnerClanId = "clan.grey";
            Day(c);
            Assert.Equal("clan.grey", own.ClanId);
            // With no troops and its AI frozen, the merchant caravan is expected to be replaced
            // the next day by a new party. The old party is removed and the town market pays for
            // the new one.
            own.Troops.Stacks.Clear(); own.AiFrozen = true;
            long marketGold = town.Market.Gold;
            Day(c);
            var replaced = c.State.Caravans.Single(x => x.Merchant && x.HomeSettlementId == Home);
            Assert.NotEqual(own.Id, replaced.PartyId);
            Assert.Null(c.State.Parties.Get(own.Id));
            Assert.True(town.Market.Gold < marketGold);
        }

        [Fact]
        public void AClanCaravanEmptiedAtACastleGoesBackToATownToBuy()
        {
            var c = Fixture.Campaign();
            c.State.ClanCaravanDue["clan.grey"] = c.State.Clock.Minute;
            Day(c);
            var rec = c.State.Caravans.Single(x => x.ClanCaravan);
            var p = c.State.Parties.Get(rec.PartyId);
            // Nothing a castle sells pays elsewhere, so the caravan does not wait there for ever.
            MoveTo(p, c.State.Settlements.Get("castle.greyhold")); p.Cargo.Clear(); c.ClearOrder(p);
            Option(c, p).Apply();
            Assert.Equal(("Trading", "town.harrowgate"), (rec.Status, p.Order.TargetId));
        }
    }
}
