/*
 * Loads the shipped content pack, with mods and with damaged files, and checks that a campaign
 * state survives a round trip through the JSON serializer. It also checks how the state's
 * registries answer missing ids and what the character-creation and tournament validators report.
 * Each test builds its own inputs, so no state is shared between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using Xunit;

namespace TabsBannerlord.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void ShippedPackLoadsWithModsAndABrokenModIsLeftOut()
        {
            // The good mod adds a unit to an existing culture. The bad mod adds a culture whose
            // basic troop id matches no unit. The test expects only the bad mod to be refused.
            var good = new ModContent { Id = "mod.good", Files = { ["extra.json"] = "{\"Units\":[{\"Id\":\"unit.mod.guard\",\"Name\":\"Guard\",\"Culture\":\"culture.north\"}]}" } };
            var bad = new ModContent { Id = "mod.bad", Files = { ["extra.json"] = "{\"Cultures\":[{\"Id\":\"culture.x\",\"BasicTroop\":\"unit.none\"}]}" } };
            // The results list is expected in the order the mods were passed, one entry per mod.
            var db = ContentDatabase.LoadWithMods(Pack.Files(), new[] { good, bad }, out List<ModLoadResult> results);
            Assert.Equal("pack.core", db.Pack.Id);
            Assert.True(db.Units.Contains("unit.mod.guard"));
            // A refused mod leaves nothing behind, so its culture is missing as well as its error
            // being reported.
            Assert.False(db.Cultures.Contains("culture.x"));
            Assert.True(results[0].Loaded);
            Assert.False(results[1].Loaded);
            // The load error is expected to name the id that could not be resolved.
            Assert.Contains("unit.none", results[1].Error);
            // Only mods that loaded are listed in the manifest, so the bad mod is absent.
            Assert.Equal(new[] { "mod.good" }, db.Manifest.Mods);
            Assert.NotEqual("", db.Manifest.Hash);
        }

        /// <summary>
        /// The three cases are truncated JSON, a text value where Tier is parsed as another type,
        /// and a section name the loader does not know. The first two are expected to name the
        /// file, the third to say "unknown section".
        /// </summary>
        [Theory]
        [InlineData("{\"Units\": [", "broken.json")]
        [InlineData("{\"Units\": [{\"Id\": \"u\", \"Tier\": \"high\"}]}", "broken.json")]
        [InlineData("{\"Unitz\": []}", "unknown section")]
        public void ABrokenPackFileIsRefusedWithAMessage(string text, string expected)
        {
            var files = Pack.Files();
            files["broken.json"] = text;
            // A bad pack file is expected to make Load throw rather than return a partial
            // database.
            var e = Assert.Throws<InvalidOperationException>(() => ContentDatabase.Load(files));
            Assert.Contains(expected, e.Message);
        }

        [Fact]
        public void ACampaignStateRoundTripsThroughTheSerializer()
        {
            var s = new CampaignState { CampaignId = "cmp-1", Random = new RandomStreams(42) };
            s.Clans.Add(new Clan { Id = "clan.a", Name = "A", Gold = 500, KingdomId = "kingdom.a" });
            s.Clans.Add(new Clan { Id = "clan.b", Name = "B", IsBandit = true });
            s.Heroes.Add(new Hero { Id = "hero.1", Name = "Ada", ClanId = "clan.a", Sex = HeroSex.Woman, Skills = { ["riding"] = 30 } });
            var party = new Party { Id = "party.1", ClanId = "clan.a", Position = new Vec2(3.5, -2) };
            party.Troops.Add("unit.x", 5, 2, 10);
            s.Parties.Add(party);
            s.SetStance("clan.a", "clan.c", Stance.War);
            // Gold starts at 500 and this trade entry takes 100 off it, so 400 is expected after
            // the round trip.
            s.Transact(s.Clans.Get("clan.a"), -100, LedgerAccount.Trade, "goods");
            // One draw is taken from the "names" stream before saving, so the stream's position is
            // saved along with its seed.
            s.Random.Get("names").NextDouble();

            string json = JsonSerializer.Serialize(s);
            var back = JsonSerializer.Deserialize<CampaignState>(json);

            // Serializing the read-back state must give the same text, so every field the
            // serializer writes is read back.
            Assert.Equal(json, JsonSerializer.Serialize(back));
            // After deserialization both lookups are expected to return the same object, so the
            // registry can still find entries by id.
            Assert.Same(back.Heroes.Get("hero.1"), back.Heroes.Require("hero.1"));
            Assert.Equal(HeroSex.Female, back.Heroes.Get("hero.1").Sex);
            Assert.Equal(7, back.Parties.Get("party.1").Troops.TotalTroops);
            Assert.Equal(400, back.Clans.Get("clan.a").Gold);
            // The stance was set from clan.a to clan.c, and the test asks in the other order, so
            // AtWar is expected to work both ways round.
            Assert.True(back.AtWar("clan.c", "clan.a"));
            // The next draw from each copy must match, so the restored stream carries on from
            // where the saved one was.
            Assert.Equal(s.Random.Get("names").NextDouble(), back.Random.Get("names").NextDouble());

            // Decimal, char, Guid and DateTime values come back as written, not as their defaults.
            var when = new DateTime(2026, 12, 19, 5, 45, 13, 250, DateTimeKind.Utc);
            Guid id = Guid.NewGuid();
            Assert.Equal(12.75m, JsonSerializer.Deserialize<decimal>(JsonSerializer.Serialize(12.75m)));
            Assert.Equal('x', JsonSerializer.Deserialize<char>(JsonSerializer.Serialize('x')));
            Assert.Equal(id, JsonSerializer.Deserialize<Guid>(JsonSerializer.Serialize(id)));
            Assert.Equal(when, JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(when)));
        }

        [Fact]
        public void RegistriesGiveNullForMissingIdsAndRequireThrows()
        {
            var s = new CampaignState();
            s.Heroes.Add(new Hero { Id = "hero.1" });
            // Get is expected to return null for a null id, an empty id or an unknown id, and
            // never to throw.
            Assert.Null(s.Heroes.Get(null));
            Assert.Null(s.Heroes.Get(""));
            Assert.Null(s.Heroes.Get("hero.2"));
            Assert.Throws<KeyNotFoundException>(() => s.Heroes.Require("hero.2"));
            // Adding a second hero with an id already in the registry is expected to throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => s.Heroes.Add(new Hero { Id = "hero.1" }));
        }

        [Fact]
        public void CharacterCreationValidationReportsACreationRecordOnAnotherHero()
        {
            var s = new CampaignState { PlayerHeroId = "hero.player" };
            // The lord is not the player hero but carries a creation record with no culture set,
            // so two separate errors are expected.
            s.Heroes.Add(new Hero { Id = "hero.lord", Occupation = HeroOccupation.Lord, Creation = new CharacterCreationState() });
            var errors = CharacterCreationValidation.Check(s);
            Assert.Contains("character origin hero.lord belongs to a non-player hero", errors);
            Assert.Contains("character origin hero.lord has no culture", errors);
        }

        [Fact]
        public void TournamentValidationReportsABadTournament()
        {
            var s = new CampaignState();
            s.Settlements.Add(new Settlement { Id = "castle.1", Type = SettlementType.Castle });
            // The hero lists the same ability twice. The tournament is at a castle, ends at minute
            // 50 after being announced at minute 100, and offers a horse of an unknown breed. One
            // error is expected for each.
            s.Heroes.Add(new Hero { Id = "hero.1", Abilities = { "ability.a", "ability.a" } });
            s.Tournaments.Active.Add(new TournamentState { Id = "t.1", TownId = "castle.1", AnnouncedMinute = 100, EndMinute = 50,
                Prize = new TournamentPrizeState { Kind = TournamentPrizeKind.Horse, Horse = new HorseState { BreedId = "breed.none" } } });
            var errors = TournamentValidation.Check(s);
            Assert.Contains("hero hero.1 learned an ability twice", errors);
            Assert.Contains("tournament t.1 is not held at a town", errors);
            Assert.Contains("tournament t.1 ends before it was announced", errors);
            Assert.Contains("tournament t.1 offers an invalid horse", errors);
        }
    }
}
