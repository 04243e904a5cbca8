/*
 * Builds campaigns from the loaded pack through CampaignFactory and checks what comes out. The
 * tests cover the starting place and parties, the messages ValidateOptions gives for bad options,
 * and continents generated from chosen and custom realms that a saved state rebuilds. They also
 * cover the pack's castellan start and the developer tools. Every test starts from Options with a
 * fixed seed, so creation can be repeated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class CampaignFactoryTests
    {
        /// <summary>
        /// The fixed seed of 11 makes two creations from the same pack share a campaign id, which
        /// the first test checks.
        /// </summary>
        static NewCampaignOptions Options() { return new NewCampaignOptions { Seed = 11, ScenarioId = "scenario.vale", StartId = "start.wanderer", PlayerName = "Ada" }; }

        [Fact]
        public void CampaignFromTheShippedPackIsLaidOut()
        {
            var c = CampaignFactory.Create(Pack.Load(), Options());
            var s = c.State;
            Assert.Equal("town.harrowgate", c.CurrentSettlement()?.Id);
            Assert.Equal("Ada's Warband", s.PlayerParty.Name);
            // Every clan that is neither bandit nor the player's and that owns a settlement gets
            // at least one lord party.
            Assert.All(s.Clans.Where(k => !k.IsBandit && !k.IsPlayerClan && s.Settlements.Any(x => x.OwnerClanId == k.Id)), k => Assert.Contains(s.Parties, p => p.Kind == PartyKind.Lord && p.ClanId == k.Id));
            Assert.Equal(s.Settlements.Count(x => x.Type == SettlementType.Village), s.Parties.Count(p => p.Kind == PartyKind.Villager));
            // Bandit parties that guard a hideout have a non-empty HideoutGuardOf and are not
            // counted here.
            Assert.Equal(2, s.Parties.Count(p => p.Kind == PartyKind.Bandit && p.Troops.TotalTroops > 0 && p.HideoutGuardOf == ""));
            Assert.Equal(1, s.Revision);
            Assert.Equal(s.CampaignId, CampaignFactory.Create(Pack.Load(), Options()).State.CampaignId);
            Assert.True(c.GoToSettlement("castle.greyhold").Ok);
        }

        [Fact]
        public void InvalidOptionsAreRefusedWithTheirMessages()
        {
            var content = Pack.Load();
            var o = Options();
            // Four fields are broken at once. The expected array fixes the order in which
            // ValidateOptions reports them.
            o.PlayerName = " "; o.ClanName = new string('x', 40); o.Settings.ActiveUnitBudget = 10; o.StartSettlementId = "hideout.blackfen";
            Assert.Equal(new[] { "Enter a character name.", "The clan name is too long (32 characters at most).", "Active unit budget must be between 20 and 400.", "Pick a town, castle or village to start in." },
                CampaignFactory.ValidateOptions(content, o));
            o = Options(); o.PlayerName = "<b>Ada</b>"; o.StartId = "start.none";
            Assert.Equal(new[] { "Unknown start start.none", "The character name cannot hold control characters or < >." }, CampaignFactory.ValidateOptions(content, o));
            var e = Assert.Throws<ArgumentException>(() => CampaignFactory.Create(content, o));
            // Create throws with the same messages that ValidateOptions returns, joined by single
            // spaces.
            Assert.Equal("Unknown start start.none The character name cannot hold control characters or < >.", e.Message);
            o = Options(); o.ScenarioId = "scenario.continent"; o.Realms = new List<string> { "culture.north", "culture.custom.nobody" };
            // The unknown faction is not counted as a realm, so two listed realms still fall short
            // of the minimum of two.
            Assert.Equal(new[] { "Unknown faction culture.custom.nobody.", "Choose between 2 and 6 realms." }, CampaignFactory.ValidateOptions(content, o));
        }

        [Fact]
        public void ChosenRealmsMakeAGeneratedWorldThatASaveRebuilds()
        {
            var content = Pack.Load();
            var guild = new CustomFactionDef { Name = "Iron Guild", Color = "#445566", Units = { new CustomFactionUnitDef { Name = "Guard", TabsUnitId = "a", Tier = 1 }, new CustomFactionUnitDef { Name = "Master", TabsUnitId = "b", Tier = 4 } } };
            var o = Options(); o.ScenarioId = "scenario.continent"; o.StartId = "start.wanderer";
            // The custom faction is added both as a realm, through its culture id, and to the
            // options' custom factions.
            o.Realms = new List<string> { "culture.north", CustomFactions.CultureId(guild) }; o.CustomFactions.Add(guild);
            var c = CampaignFactory.Create(content, o);
            Assert.Equal(1, c.State.WorldGeneration.Version);
            // With no start settlement chosen, the player starts in "town.r0.capital".
            Assert.Equal("town.r0.capital", c.CurrentSettlement().Id);
            Assert.Contains(c.State.Parties, p => p.Kind == PartyKind.Lord && p.ClanId == "clan.r1.ruler");
            Assert.Single(c.State.CustomContent.Cultures);
            // A campaign built from the pack and the saved state yields the same world rows, so
            // the generated map is rebuilt from state.
            var again = new Campaign(content, c.State);
            Assert.Equal(c.World.Rows, again.World.Rows);
            o = Options(); o.ScenarioId = "scenario.continent"; o.StartSettlementId = "castle.r1.1";
            // A chosen start settlement overrides the default start in the generated world.
            Assert.Equal("castle.r1.1", CampaignFactory.Create(content, o).CurrentSettlement().Id);
            Assert.True(c.GoToSettlement("town.r1.capital").Ok);
        }

        [Fact]
        public void ThePackHoldsACommanderStartAndTheContinentOfTheBuiltInRealms()
        {
            var content = Pack.Load();
            var o = Options(); o.StartId = "start.castellan";
            var castle = CampaignFactory.Create(content, o).CurrentSettlement();
            // The castellan start gives the player clan Greyhold with a garrison of 16.
            Assert.Equal(("castle.greyhold", "clan.player", 16), (castle.Id, castle.OwnerClanId, castle.Garrison.TotalTroops));
            o = Options(); o.ScenarioId = "scenario.continent"; o.Realms = new List<string> { "culture.south", "culture.north" };
            var c = CampaignFactory.Create(content, o);
            Assert.Equal(("world.continent", "Harrowgate"), (c.World.Id, c.CurrentSettlement().Name));
            Assert.Contains(c.State.Parties, p => p.Kind == PartyKind.Lord && p.ClanId == "clan.calder");
        }

        [Fact]
        public void ThePacksHeroWalksRidesAndSwearsAndItsRanchAndLordAtHomeServeTheTools()
        {
            // Developer tools are switched on, which lets the capture, teleport and material
            // commands run.
            var o = Options(); o.DeveloperTools = true;
            var c = CampaignFactory.Create(Pack.Load(), o);
            Assert.True(Campaign.SupportsWardrobe(c.UnitDef(c.State.PlayerHero.UnitId)) && c.RidingArchetype(c.State.PlayerHero));
            // Renown of 100 is set before joining the kingdom's service, and the join is then
            // accepted.
            c.State.PlayerClan.Renown = 100;
            Assert.True(c.JoinKingdomService("kingdom.north", true).Ok);
            // An empty reason means nothing blocks the pending ceremony.
            Assert.Equal("", c.CeremonyReason(c.PendingCutScene));
            Assert.StartsWith("Developer: Edwin Ashby", c.DeveloperCaptureLord().Message);
            Assert.True(c.DeveloperTeleport("village.ashford").Ok);
            c.State.PlayerClan.Gold = 5000;
            Assert.True(c.BuyStudFarm().Ok);
        }
    }
}
