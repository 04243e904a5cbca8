/*
 * Builds a ready-to-play Campaign from the loaded content pack's "scenario.vale" and the world it
 * names, filling a CampaignState directly rather than through any setup routine. Kingdoms and
 * every world location go in first, so that garrisons, stances and clan ownership can then be
 * applied to settlements that already exist. Each clan brings its lords, and lords get a party
 * only when the clan holds a settlement. Last come the player's clan, hero and party, under fixed
 * ids that the tests rely on.
 */
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Tests
{
    /// <summary>
    /// A small campaign over the shipped pack's fixed world, laid out by hand until the new-campaign
    /// factory builds in: its realms, clans, lords with parties, and the player's party in
    /// Harrowgate.
    /// </summary>
    internal static class Fixture
    {
        /// <summary>
        /// The seed goes only into RandomStreams; tests that want a different run pass another
        /// value, such as 11.
        /// </summary>
        public static Campaign Campaign(ulong seed = 7)
        {
            var content = Pack.Load();
            var scenario = content.Scenarios.Get("scenario.vale");
            var world = content.World(scenario.World);
            var s = new CampaignState { CampaignId = "cmp-test", ScenarioId = scenario.Id, WorldId = world.Id, Random = new RandomStreams(seed), DeveloperToolsDecided = true };
            // The next-hour mark sits 60 minutes after the current minute, and the next-day mark
            // is at 1440, which is 24 × 60.
            s.Clock.Minute = 480; s.Clock.NextHourMinute = 540; s.Clock.NextDayMinute = 1440;
            foreach (var k in scenario.Kingdoms) s.Kingdoms.Add(new Kingdom { Id = k.Id, Name = k.Name, CultureId = k.Culture, RulerClanId = k.RulerClan });
            // Every location becomes a settlement, hideouts included, with its position copied
            // into a Vec2.
            foreach (var l in world.Locations)
                s.Settlements.Add(new Settlement { Id = l.Id, Name = l.Name, Type = l.Type, Position = new Vec2(l.X, l.Y), CultureId = l.Culture, BoundTo = l.BoundTo, Prosperity = l.Prosperity, BanditClanId = l.BanditClan, WallLevel = l.WallLevel });
            // Garrisons are filled only after all settlements exist, because each one is looked up
            // by id.
            foreach (var g in scenario.Garrisons) foreach (var t in g.Troops) s.Settlements.Require(g.Settlement).Garrison.Add(t.Unit, t.Count);
            foreach (var st in scenario.Stances) s.SetStance(st.A, st.B, st.War ? Stance.War : Stance.Peace);
            foreach (var c in scenario.Clans)
            {
                var clan = new Clan { Id = c.Id, Name = c.Name, KingdomId = c.Kingdom, CultureId = c.Culture, Gold = c.Gold, Renown = c.Renown, IsBandit = c.IsBandit, BanditTroops = c.BanditTroops.Select(w => new WeightedUnit { Unit = w.Unit, Weight = w.Weight }).ToList() };
                s.Clans.Add(clan);
                // A settlement named in more than one clan's list ends up owned by the clan that
                // comes later.
                foreach (string sid in c.Settlements) s.Settlements.Require(sid).OwnerClanId = c.Id;
                foreach (var lord in c.Lords)
                {
                    // Home is the clan's first listed settlement. When the clan lists none, home
                    // comes out null and its lords are created without a party.
                    var home = s.Settlements.Get(c.Settlements.FirstOrDefault());
                    // Ids come from a shared allocator, so hero ids follow the order of clans and
                    // lords in the scenario.
                    var hero = new Hero { Id = s.Ids.Allocate("hero"), Name = lord.Name, ClanId = c.Id, CultureId = c.Culture, UnitId = content.Culture(c.Culture).HeroUnit, Occupation = HeroOccupation.Lord, Level = 5 };
                    s.Heroes.Add(hero);
                    // The clan's first lord becomes its leader, and later lords leave the leader
                    // unchanged.
                    if (string.IsNullOrEmpty(clan.LeaderHeroId)) clan.LeaderHeroId = hero.Id;
                    // Lords without a home are still added as heroes and can lead the clan, but
                    // they get no party.
                    if (home == null) continue;
                    var party = new Party { Id = s.Ids.Allocate("party"), Name = hero.Name + "'s Party", Kind = PartyKind.Lord, ClanId = c.Id, LeaderHeroId = hero.Id, HomeSettlementId = home.Id, Position = home.Position, State = PartyState.InSettlement, CurrentSettlementId = home.Id, Food = 20, Gold = 500 };
                    party.Troops.Heroes.Add(hero.Id);
                    // Each lord's party gets PartyTroops copies of the culture's basic troop,
                    // alongside the hero.
                    party.Troops.Add(content.Culture(c.Culture).BasicTroop, lord.PartyTroops);
                    hero.PartyId = party.Id;
                    s.Parties.Add(party);
                }
            }
            // Only the first player start is used, for culture, gold, food, troops and the
            // starting town.
            var start = scenario.PlayerStarts[0];
            var town = s.Settlements.Require(start.StartLocation);
            // These fixed ids ("clan.player", "hero.player", "party.player") are the ones the
            // tests refer to directly.
            s.Clans.Add(new Clan { Id = "clan.player", Name = "Player's Clan", CultureId = start.Culture, Gold = start.Gold, IsPlayerClan = true, LeaderHeroId = "hero.player" });
            s.Heroes.Add(new Hero { Id = "hero.player", Name = "Player", ClanId = "clan.player", CultureId = start.Culture, UnitId = content.Culture(start.Culture).HeroUnit, Occupation = HeroOccupation.Player, IsPlayer = true, PartyId = "party.player" });
            var pp = new Party { Id = "party.player", Name = "Player's Warband", Kind = PartyKind.Player, ClanId = "clan.player", LeaderHeroId = "hero.player", HomeSettlementId = town.Id, Position = town.Position, State = PartyState.InSettlement, CurrentSettlementId = town.Id, Food = start.Food, Morale = 60 };
            pp.Troops.Heroes.Add("hero.player");
            foreach (var t in start.Troops) pp.Troops.Add(t.Unit, t.Count);
            s.Parties.Add(pp);
            s.PlayerHeroId = "hero.player"; s.PlayerClanId = "clan.player"; s.PlayerPartyId = "party.player";
            // The player begins inside the start town, with that town's menu open.
            s.Player.Activity = PlayerActivity.InSettlement; s.Player.MenuSettlementId = town.Id;
            return new Campaign(content, s);
        }
    }
}
