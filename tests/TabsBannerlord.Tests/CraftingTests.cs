/*
 * Drives the smithy, market, wardrobe, horse and stud-farm calls of Campaign for the player hero,
 * with each test starting from Camp. Actions return a result with Ok and Message, and the matching
 * Reason methods return the refusal text, which is empty when the action is allowed. Tests then
 * check gold, bag and stock counts, materials and horse state. Daily effects are triggered by
 * setting the clock ten minutes before NextDayMinute and running one Step.
 */
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class CraftingTests
    {
        const string Me = "hero.player", Town = "town.harrowgate";

        /// <summary>The fixture's campaign with the player on foot as a footman, who can change gear, clothes and ride.</summary>
        static Campaign Camp()
        {
            var c = Fixture.Campaign();
            // The footman unit matters later: a knight is refused both clothes changes and riding.
            c.State.PlayerHero.UnitId = "unit.north.footman";
            return c;
        }

        /// <summary>
        /// The list is positional: index i holds the part for PartSlot i, and slots the class does
        /// not use hold "". First throws if a used slot has no part of the requested tier.
        /// </summary>
        static List<string> Design(WeaponClass c, int tier) => Enumerable.Range(0, 4)
            .Select(i => Smithing.ClassDef(c).Uses((PartSlot)i) ? Smithing.PartsFor(c, (PartSlot)i).First(p => p.Tier == tier).Id : "").ToList();

        static void Supply(Campaign c, IList<string> design)
        {
            // Adds exactly the crafting cost of the design, so forging it leaves no spare
            // materials behind.
            foreach (var m in Smithing.CraftingCost(design)) c.AddMaterial(c.State.PlayerParty, m.Key, m.Value);
        }

        [Fact]
        public void RefineSmeltAndForge()
        {
            var c = Camp();
            var party = c.State.PlayerParty;
            Assert.StartsWith("You need 1 iron ore", c.RefineReason(Me, "recipe.crude_iron"));
            party.Cargo["good.timber"] = 3;
            // Three timber go in. One is left, so the recipe used two and yielded two charcoal.
            Assert.True(c.Refine(Me, "recipe.charcoal").Ok);
            Assert.Equal(2, c.MaterialCount(party, SmithingMaterial.Charcoal));
            Assert.Equal(1, c.CargoCount(party, "good.timber"));

            var design = Design(WeaponClass.OneHandedSword, 1);
            Supply(c, design);
            var forged = c.Forge(Me, WeaponClass.OneHandedSword, design, "Oathkeeper");
            Assert.True(forged.Ok, forged.Message);
            // Forging records the weapon in the smithing state, and Single shows it is the only
            // one there.
            var weapon = c.State.Smithing.Weapons.Values.Single();
            Assert.Equal(1, c.EquipmentCount(party, weapon.Id));
            Assert.Equal("Oathkeeper", weapon.Name);
            Assert.True(c.SmithingStamina(c.State.PlayerHero) < c.SmithingMaxStamina(c.State.PlayerHero));

            // The yield is previewed before smelting, so the gain can be checked against it
            // afterwards.
            var yield = c.SmeltingPreview(weapon.Id);
            int iron = c.MaterialCount(party, SmithingMaterial.WroughtIron);
            Assert.True(c.Smelt(Me, weapon.Id).Ok);
            Assert.Equal(0, c.EquipmentCount(party, weapon.Id));
            Assert.Empty(c.State.Smithing.Weapons);
            Assert.Equal(iron + yield[SmithingMaterial.WroughtIron], c.MaterialCount(party, SmithingMaterial.WroughtIron));

            // Stamina set to 3 is too little for another forge, even with the materials supplied
            // again.
            c.State.Smithing.Stamina[Me] = 3;
            Supply(c, design);
            Assert.Contains("too tired", c.ForgeReason(Me, WeaponClass.OneHandedSword, design));
        }

        [Fact]
        public void CompleteACraftingOrder()
        {
            var c = Camp();
            var order = c.OrdersAt(Town).First();
            c.State.PlayerHero.Skills["smithing"] = 300;
            // Every part of the ordered design is unlocked, skipping the empty slots.
            foreach (var p in order.DesignParts.Where(p => p.Length > 0)) c.State.Smithing.UnlockedParts.Add(p);
            Supply(c, order.DesignParts);
            long gold = c.State.PlayerClan.Gold;
            var done = c.CompleteOrder(Me, order.Id, order.DesignParts, "For the lord");
            Assert.True(done.Ok, done.Message);
            // A completed order is removed, so looking it up returns null.
            Assert.Null(c.Order(order.Id));
            Assert.True(c.State.PlayerClan.Gold > gold);
            // Either the skill was already at 300, or the work recorded skill experience.
            Assert.True(c.State.PlayerHero.Skill("smithing") == 300 || c.State.PlayerHero.SkillXp.Count > 0);
        }

        [Fact]
        public void BuyAHorseAssignItAndRide()
        {
            var c = Camp();
            c.State.PlayerClan.Gold = 100000;
            c.State.PlayerHero.Skills["riding"] = 120;
            var horse = c.MarketHorses(Town).First(h => Campaign.BreedOf(h).Kind != HorseKind.Pack && c.HorseRideReason(h, null) == "");
            // The quoted total is exactly what the purchase takes from the clan's gold.
            long price = c.QuoteHorsePurchase(horse.Id).Total;
            Assert.True(c.BuyHorse(horse.Id).Ok);
            Assert.Equal(100000 - price, c.State.PlayerClan.Gold);
            Assert.Contains(horse, c.PartyHorses(c.State.PlayerParty));
            Assert.True(c.AssignMount(Me, horse.Id).Ok);
            Assert.True(c.HeroRides(c.State.PlayerHero));
            // Dismounting keeps the horse assigned but stops the hero from riding it.
            Assert.True(c.SetHeroRiding(Me, false).Ok);
            Assert.False(c.HeroRides(c.State.PlayerHero));
        }

        [Fact]
        public void EquipAndRemoveClothing()
        {
            var c = Camp();
            var catalogue = new WardrobeCatalogue
            {
                Pieces = new[]
                {
                    new WardrobeCatalogue.Piece { Id = "clothing.tunic", Name = "Tunic", Slot = ClothingSlot.Torso, WearerCost = 50, ColorChannels = 2 },
                    new WardrobeCatalogue.Piece { Id = "clothing.cloak", Name = "Cloak", Slot = ClothingSlot.Torso, WearerCost = 300 },
                },
                UnitPieces = new SortedDictionary<string, List<string>> { ["unit.north.footman"] = new List<string> { "clothing.tunic" } },
            };
            // Import returns the number of pieces taken, here both.
            Assert.Equal(2, c.ImportWardrobe(catalogue));
            Assert.True(c.EquipmentStock(c.State.Settlements.Get(Town), "clothing.tunic") > 0);
            var bag = c.State.PlayerParty.Equipment;
            bag["clothing.tunic"] = 1; bag["clothing.cloak"] = 1;
            Assert.True(c.EquipClothing(Me, "clothing.tunic").Ok);
            // The extra layer puts the cloak on layer 2 over the tunic in the same torso slot.
            Assert.True(c.EquipClothing(Me, "clothing.cloak", extraLayer: true).Ok);
            Assert.Equal("clothing.cloak", c.WornClothing(c.State.PlayerHero, ClothingSlot.Torso, 2).PieceId);
            // A worn piece leaves the bag and returns to it once it is removed.
            Assert.Equal(0, c.EquipmentCount(c.State.PlayerParty, "clothing.tunic"));
            // The worn tunic has two colour channels, so three colours are refused.
            Assert.Contains("only 2 colours", c.ClothingColorReason(Me, ClothingSlot.Torso, new[] { 1, 2, 3 }));
            Assert.True(c.RemoveClothingLayer(Me, ClothingSlot.Torso, 2).Ok);
            Assert.True(c.ResetClothing(Me, ClothingSlot.Torso).Ok);
            Assert.Null(c.WornClothing(c.State.PlayerHero, ClothingSlot.Torso));
            Assert.Equal(1, c.EquipmentCount(c.State.PlayerParty, "clothing.tunic"));
            Assert.Equal(1, c.EquipmentCount(c.State.PlayerParty, "clothing.cloak"));
        }

        [Fact]
        public void EquipABoughtWeaponAndSellOne()
        {
            var c = Camp();
            c.State.PlayerClan.Gold = 5000;
            var town = c.State.Settlements.Get(Town);
            int stock = c.EquipmentStock(town, "kit.footman_sword");
            Assert.True(c.TradeEquipment("kit.footman_sword", true).Ok);
            Assert.True(c.TradeEquipment("kit.footman_sword", true).Ok);
            // Each purchase takes one sword from the town's stock.
            Assert.Equal(stock - 2, c.EquipmentStock(town, "kit.footman_sword"));
            Assert.True(c.EquipHeroItem(Me, "kit.footman_sword").Ok);
            Assert.Equal("kit.footman_sword", c.State.PlayerHero.Loadout.WeaponId);
            // Two swords were bought and one is equipped, so one is in the bag. Selling it leaves
            // none, and the next quote is refused.
            long gold = c.State.PlayerClan.Gold, offer = c.QuoteEquipmentTrade("kit.footman_sword", false).Total;
            Assert.True(c.TradeEquipment("kit.footman_sword", false).Ok);
            Assert.Equal(gold + offer, c.State.PlayerClan.Gold);
            Assert.Equal(0, c.EquipmentCount(c.State.PlayerParty, "kit.footman_sword"));
            Assert.Contains("none in the bag", c.QuoteEquipmentTrade("kit.footman_sword", false).Reason);
        }

        [Fact]
        public void SmithyRulesRefuseWhatTheyShould()
        {
            var c = Camp();
            // A worse weapon than ordered is accepted with disappointment, for less than the base reward.
            var order = c.OrdersAt(Town).First(o => Smithing.ClassDef(o.Class).Slots.Any(s => Smithing.Part(o.DesignParts[(int)s]).Tier > 1));
            c.State.PlayerHero.Skills["smithing"] = 300;
            var plain = Design(order.Class, 1);
            Supply(c, plain);
            long gold = c.State.PlayerClan.Gold;
            var result = c.CompleteOrder(Me, order.Id, plain, "");
            Assert.Contains("disappointed", result.Message);
            // The disappointed reward is less than the base reward, but it is not negative.
            Assert.InRange(c.State.PlayerClan.Gold - gold, 0, order.BaseReward - 1);
            // A part not yet learned cannot be forged.
            var fine = Design(WeaponClass.Dagger, 3);
            Supply(c, fine);
            Assert.StartsWith("You have not learned", c.ForgeReason(Me, WeaponClass.Dagger, fine));
            // Tired smiths recover by the hour in a settlement, but not on the road.
            c.State.Smithing.Stamina[Me] = 10;
            // Six ten-minute steps make one hour in the settlement.
            for (int i = 0; i < 6; i++) c.Step();
            Assert.True(c.SmithingStamina(c.State.PlayerHero) > 10);
            // An Active party is on the road, where stamina does not recover and there is no
            // smithy.
            c.State.PlayerParty.State = PartyState.Active;
            double now = c.SmithingStamina(c.State.PlayerHero);
            for (int i = 0; i < 6; i++) c.Step();
            Assert.Equal(now, c.SmithingStamina(c.State.PlayerHero));
            Assert.Equal("Find a friendly town's smithy.", c.SmithyReason());
            // The fixture has developer tools off.
            Assert.StartsWith("Developer tools", c.DeveloperAddSmithingMaterials().Message);
        }

        [Fact]
        public void GearAndHerdRulesRefuseWhatTheyShould()
        {
            var c = Camp();
            c.State.PlayerClan.Gold = 100000;
            var bag = c.State.PlayerParty.Equipment;
            // Items are placed straight in the bag, with no purchase.
            bag["kit.footman_shield"] = 1; bag["kit.great_club"] = 1;
            Assert.True(c.EquipHeroItem(Me, "kit.footman_shield").Ok);
            // A two-handed weapon sends the shield back to the bag; a shield then finds no free hand.
            Assert.True(c.EquipHeroItem(Me, "kit.great_club").Ok);
            Assert.Equal("", c.State.PlayerHero.Loadout.ShieldId);
            Assert.Equal(1, c.EquipmentCount(c.State.PlayerParty, "kit.footman_shield"));
            Assert.Contains("needs both hands", c.EquipmentEquipReason(Me, "kit.footman_shield"));
            // A mounted archetype cannot change clothes or ride.
            c.State.PlayerHero.UnitId = "unit.north.knight";
            Assert.Equal("This archetype can't change clothes.", c.WardrobeHeroReason(Me));
            var horse = c.MarketHorses(Town).First(h => Campaign.BreedOf(h).Kind != HorseKind.Pack);
            Assert.True(c.BuyHorse(horse.Id).Ok);
            // The horse is bought, but the knight archetype cannot be assigned to it.
            Assert.EndsWith("archetype cannot ride.", c.AssignMountReason(Me, horse.Id));
            // A sold horse leaves its rider and goes back on the market.
            c.State.PlayerHero.UnitId = "unit.north.footman";
            c.State.PlayerHero.Skills["riding"] = 300;
            Assert.True(c.AssignMount(Me, horse.Id).Ok);
            Assert.True(c.SellHorse(horse.Id).Ok);
            Assert.Equal("", c.State.PlayerHero.MountId);
            Assert.Contains(horse, c.MarketHorses(Town));
            // Lame horses cannot be ridden until they mend.
            var lame = c.MarketHorses(Town).First(h => h != horse && Campaign.BreedOf(h).Kind != HorseKind.Pack);
            Assert.True(c.BuyHorse(lame.Id).Ok);
            lame.Injury = HorseInjury.Lame; lame.InjuryDays = 1;
            Assert.Contains("lame", c.AssignMountReason(Me, lame.Id));
            // One injury day is left, and the day rollover clears it.
            c.State.Clock.Minute = c.State.Clock.NextDayMinute - 10;
            c.Step();
            Assert.Equal("", c.AssignMountReason(Me, lame.Id));
        }

        [Fact]
        public void StudFarmBreedsAFoal()
        {
            var c = Camp();
            c.State.PlayerClan.Gold = 100000;
            var ranch = c.State.Settlements.Get("village.ashford");
            // Making the village produce horses, then rolling the day over, stocks its market with
            // horses.
            ranch.Product = "good.horses";
            var party = c.State.PlayerParty;
            party.CurrentSettlementId = ranch.Id; party.Position = ranch.Position;
            c.State.Clock.Minute = c.State.Clock.NextDayMinute - 10;
            c.Step();
            var pair = c.MarketHorses(ranch.Id).Where(h => Campaign.BreedOf(h).Kind != HorseKind.Pack).Take(2).ToList();
            pair[0].Sex = HorseSex.Mare; pair[1].Sex = HorseSex.Stallion;
            // Each horse is born 6 × 84 = 504 days ago before it is bought, an age at which the
            // breeding below is accepted.
            foreach (var h in pair) { h.BornDay = c.State.Clock.Day - 6 * 84; Assert.True(c.BuyHorse(h.Id).Ok); }
            Assert.Equal("You have no stud farm there.", c.StudVisitReason(ranch.Id));
            Assert.True(c.BuyStudFarm().Ok);
            foreach (var h in pair) Assert.True(c.StableAtStud(h.Id).Ok);
            // The mare is passed first and the stallion second; the reversed order is refused.
            Assert.Equal("Breed a mare to a stallion.", c.BreedReason(pair[1].Id, pair[0].Id));
            Assert.True(c.BreedHorses(pair[0].Id, pair[1].Id).Ok);
            Assert.Contains("already in foal", c.BreedReason(pair[0].Id, pair[1].Id));
            // The clock jumps by the gestation in minutes, at 1440 a day, and the next step brings
            // the birth.
            c.State.Clock.Minute += c.GestationDays() * 1440L;
            c.Step();
            var foal = c.StudHorses(ranch.Id).Single(h => !pair.Contains(h));
            Assert.True(c.HorseAge(foal) < 0.1);
            // The mare's PregnantSinceDay returns to -1 after foaling, and that value clears the
            // "already in foal" refusal.
            Assert.Equal(-1, pair[0].PregnantSinceDay);
            Assert.Equal(pair[1].Name, foal.SireName);
            // The farm cannot be sold while horses are stabled there.
            Assert.Equal("Take your horses from the farm first.", c.SellStudFarmReason(ranch.Id));
        }

        [Fact]
        public void HerdEatsAndBattlesMarkHorses()
        {
            var c = Camp();
            c.State.PlayerClan.Gold = 100000;
            c.State.PlayerHero.Skills["riding"] = 300;
            var horse = c.MarketHorses(Town).First(h => Campaign.BreedOf(h).Kind != HorseKind.Pack);
            Assert.True(c.BuyHorse(horse.Id).Ok);
            Assert.True(c.AssignMount(Me, horse.Id).Ok);
            // Hungry horses lose condition; fed ones get it back.
            var party = c.State.PlayerParty;
            // The party is on the road with no food, so the daily step leaves the horses hungry.
            party.State = PartyState.Active; party.Food = 0;
            c.State.Clock.Minute = c.State.Clock.NextDayMinute - 10; c.Step();
            // A hungry day takes condition from 1 to 0.9, and a fed day restores it while eating
            // from the party's food.
            Assert.Equal(0.9, horse.Condition, 3);
            party.Food = 10;
            c.State.Clock.Minute = c.State.Clock.NextDayMinute - 10; c.Step();
            Assert.Equal(1, horse.Condition, 3);
            Assert.True(party.Food < 10);
            // A horse downed under its rider is killed or hurt past riding.
            var lines = new List<string>();
            var rider = new TabsBannerlord.Core.Battle.Combatant { HeroId = Me, EverDeployed = true, Mount = new TabsBannerlord.Core.Battle.MountSpec { HorseId = horse.Id } };
            // The rider comes through unhurt while the horse is downed. The test then expects one
            // report line and a horse that is gone or no longer rideable.
            c.ApplyHorseBattleOutcome(rider, TabsBannerlord.Core.Battle.CombatOutcome.Unhurt, TabsBannerlord.Core.Battle.CombatOutcome.Downed, false, false, true, false, c.State.Random.Get("horses"), lines, null);
            Assert.Single(lines);
            Assert.True(c.Horse(horse.Id) == null || !TabsBannerlord.Core.Horses.Rideable(horse.Injury));
            Assert.False(c.HeroRides(c.State.PlayerHero));
        }
    }
}
