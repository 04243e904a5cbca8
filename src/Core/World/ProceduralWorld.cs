/*
 * The generated continent: a seeded terrain of land ringed by sea, one region a realm, each realm
 * with its capital, market town, castles and villages joined by roads, and bandit hideouts
 * between the realms; and the scenario of kingdoms and clans that goes with a set of realms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.World
{
    /// <summary>
    /// Derived values here (ids such as "town.r0.capital", the grid size, the 240 × 180 extent) are
    /// shared by Generate, CreateScenario and SettlementIds, so they must stay in step with one
    /// another.
    /// </summary>
    public static class ProceduralWorld
    {
        /// <summary>
        /// WorldId is both the generated world's Id and the scenario's World field; BanditClanId
        /// tags every hideout and names the bandit clan in CreateScenario.
        /// </summary>
        public const string WorldId = "world.continent", ScenarioId = "scenario.continent", BanditClanId = "clan.bandits";
        /// <summary>
        /// MinRealms and MaxRealms bound RealmsError; the terrain grid is Columns × RowCount cells
        /// of CellSize units, so the world measures 240 × 180.
        /// </summary>
        public const int GenerationVersion = 1, MinRealms = 2, MaxRealms = 6, Columns = 120, RowCount = 90;
        public const double CellSize = 2;

        /// <summary>
        /// The built-in realms; DefaultRealm and DefaultSet hand out new RealmSpec objects, so
        /// edits by callers never reach this array.
        /// </summary>
        static readonly RealmSpec[] Defaults =
        {
            new RealmSpec { Culture = "culture.north", Name = "Kingdom of Northmarch", Capital = "Harrowgate", MarketTown = "Eastmere", Biome = "forest" },
            new RealmSpec { Culture = "culture.south", Name = "Sunreach", Capital = "Solmara", MarketTown = "Vessara", Biome = "desert" },
        };
        /// <summary>
        /// Each town and village gets one of these goods as its product; castles get "".
        /// </summary>
        static readonly string[] Goods = { "good.grain", "good.wool", "good.hides", "good.tools", "good.cloth" };

        /// <summary>The built-in realm of a culture, as a copy; null when there is none.</summary>
        public static RealmSpec DefaultRealm(string cultureId)
        {
            // Exact, case-sensitive match on culture; the first match wins.
            var d = Defaults.FirstOrDefault(r => r.Culture == cultureId);
            return d == null ? null : new RealmSpec { Culture = d.Culture, Name = d.Name, Capital = d.Capital, MarketTown = d.MarketTown, Biome = d.Biome };
        }

        /// <summary>Why a set of realms cannot make a world, or "".</summary>
        public static string RealmsError(List<RealmSpec> realms)
        {
            // Rejects null and any count outside 2..6 before the culture check can run.
            if (realms == null || realms.Count < MinRealms || realms.Count > MaxRealms) return "Choose between " + MinRealms + " and " + MaxRealms + " realms.";
            // Two realms sharing a culture collapse to one distinct value, e.g. 3 realms with 2
            // cultures gives 2 != 3.
            if (realms.Select(r => r.Culture).Distinct(StringComparer.Ordinal).Count() != realms.Count) return "Each realm needs its own culture.";
            return "";
        }

        /// <summary>Exactly the built-in realms, in any order.</summary>
        public static bool IsDefaultSet(List<RealmSpec> realms)
        {
            // Counts must match and every default needs a field-for-field twin somewhere in the
            // list, so order does not matter but any renamed field does.
            return realms != null && realms.Count == Defaults.Length && Defaults.All(d => realms.Any(r => r.Culture == d.Culture && r.Name == d.Name && r.Capital == d.Capital && r.MarketTown == d.MarketTown && r.Biome == d.Biome));
        }

        /// <summary>
        /// Fresh copies in the order of Defaults.
        /// </summary>
        internal static List<RealmSpec> DefaultSet() { return Defaults.Select(d => DefaultRealm(d.Culture)).ToList(); }

        /// <summary>Each realm's capital, market town, two castles and four villages.</summary>
        static IEnumerable<(string Id, SettlementType Type)> RealmPlaces(int i)
        {
            // The order is fixed and Generate and CreateScenario rely on positions: 0 capital, 1
            // market town, 2–3 castles, 4–7 villages.
            yield return ("town.r" + i + ".capital", SettlementType.Town);
            yield return ("town.r" + i + ".market", SettlementType.Town);
            for (int k = 1; k <= 2; k++) yield return ("castle.r" + i + "." + k, SettlementType.Castle);
            for (int k = 1; k <= 4; k++) yield return ("village.r" + i + "." + k, SettlementType.Village);
        }

        /// <summary>The towns, castles and villages a world of these realms holds.</summary>
        public static List<string> SettlementIds(List<RealmSpec> realms)
        {
            // Ids depend only on realm index, not culture; a null list gives an empty result.
            return Enumerable.Range(0, realms?.Count ?? 0).SelectMany(RealmPlaces).Select(p => p.Id).ToList();
        }

        public static WorldDef Generate(ulong seed) { return Generate(seed, DefaultSet()); }

        /// <summary>
        /// Every random draw comes from one stream in a fixed order, so the same seed and realms
        /// rebuild the same world, and reordering or adding a draw changes every later result.
        /// </summary>
        public static WorldDef Generate(ulong seed, List<RealmSpec> realms)
        {
            string error = RealmsError(realms);
            // Invalid realm sets throw with the RealmsError message.
            if (error.Length > 0) throw new ArgumentException(error);
            var rng = new RandomStream("world.continent", seed);
            var grid = new TerrainType[Columns, RowCount];
            // With the constants, w = 240 and h = 180.
            double w = Columns * CellSize, h = RowCount * CellSize;
            var centre = new Vec2(w / 2, h / 2);
            // A random rotation of the ring of realm cores.
            double turn = rng.NextDouble() * Math.PI * 2;
            var cores = realms.Select((r, i) =>
            {
                // Cores sit evenly spaced on an ellipse 0.28 of the width and height from the
                // centre; with 3 realms they are 120° apart, up to 67.2 across and 50.4 up or down
                // from the centre.
                double a = turn + i * Math.PI * 2 / realms.Count;
                return centre + new Vec2(Math.Cos(a) * w * 0.28, Math.Sin(a) * h * 0.28);
            }).ToList();
            // Noise from a few random waves; land is what lies inside the coast.
            var waves = Enumerable.Range(0, 6).Select(_ => (fx: rng.Range(0.02, 0.12), fy: rng.Range(0.02, 0.12), p: rng.Range(0.0, 6.3))).ToList();
            // Averaging six sin·cos products keeps the value in -1..1; it is sampled at cell
            // indices, not world coordinates.
            double Noise(double x, double y) { return waves.Sum(v => Math.Sin(x * v.fx + v.p) * Math.Cos(y * v.fy - v.p)) / waves.Count; }
            for (int y = 0; y < RowCount; y++)
                for (int x = 0; x < Columns; x++)
                {
                    // The cell's centre in world units.
                    var at = new Vec2((x + 0.5) * CellSize, (y + 0.5) * CellSize);
                    // edge is the distance to the nearest border as a fraction of that axis's
                    // size, about 0.004 at the outer cells and near 0.5 at the middle.
                    double edge = Math.Min(Math.Min(at.X, w - at.X) / w, Math.Min(at.Y, h - at.Y) / h), n = Noise(x, y);
                    // The cell belongs to the nearest core; a tie goes to the lower index because
                    // OrderBy keeps order.
                    int realm = Enumerable.Range(0, cores.Count).OrderBy(k => Vec2.Distance(at, cores[k])).First();
                    TerrainType biome;
                    // The realm's biome is parsed case-insensitively; a null, unknown or
                    // impassable name falls back to Plains.
                    if (!Enum.TryParse(realms[realm].Biome ?? "", true, out biome) || !NavGrid.Passable(biome)) biome = TerrainType.Plains;
                    // Tests run in order: coast water below 0.04 + 0.03n, beach below 0.06 +
                    // 0.03n, then mountains above 0.34, hills above 0.22, inland water below
                    // -0.42, swamp below -0.32, the realm's biome where |n| < 0.12, otherwise
                    // plains; e.g. edge 0.05 with n = 0.2 misses water (0.046) and becomes beach
                    // (0.066).
                    grid[x, y] = edge < 0.04 + 0.03 * n ? TerrainType.Water : edge < 0.06 + 0.03 * n ? TerrainType.Beach
                        : n > 0.34 ? TerrainType.Mountains : n > 0.22 ? TerrainType.Hills : n < -0.42 ? TerrainType.Water : n < -0.32 ? TerrainType.Swamp : Math.Abs(n) < 0.12 ? biome : TerrainType.Plains;
                }
            var world = new WorldDef { Id = WorldId, Name = "The Continent", GenerationVersion = GenerationVersion, Width = w, Height = h, CellSize = CellSize };
            // One TerrainDef per enum value, its symbol picked from the string by the value's
            // integer; world.Terrain's index therefore equals (int)t, which the row encoding
            // relies on.
            foreach (TerrainType t in Enum.GetValues(typeof(TerrainType))) world.Terrain.Add(new TerrainDef { Symbol = "" + ".fhmwrFRBsSdb"[(int)t], Type = t });
            // Paints a straight road over the grid between two world points.
            void Road(Vec2 a, Vec2 b)
            {
                // Samples are at most half a cell apart so no cell along the line is skipped; a
                // distance of 10 gives ceil(10 / 1) + 1 = 11 steps, 12 samples.
                int steps = (int)Math.Ceiling(Vec2.Distance(a, b) / (CellSize * 0.5)) + 1;
                for (int s = 0; s <= steps; s++)
                {
                    var q = Vec2.Lerp(a, b, (double)s / steps);
                    // Points off the grid paint the nearest edge cell.
                    int x = Math.Clamp((int)(q.X / CellSize), 0, Columns - 1), y = Math.Clamp((int)(q.Y / CellSize), 0, RowCount - 1);
                    // Water and river cells become bridges, every other terrain, mountains
                    // included, becomes road.
                    grid[x, y] = grid[x, y] == TerrainType.Water || grid[x, y] == TerrainType.River ? TerrainType.Bridge : TerrainType.Road;
                }
            }
            for (int i = 0; i < realms.Count; i++)
            {
                var r = realms[i];
                var core = cores[i];
                var places = RealmPlaces(i).ToList();
                var towns = new List<LocationDef>();
                // The angle is always drawn, but the distance draw is skipped for the capital and
                // the product draw for castles, so the number of draws per place varies by type.
                for (int k = 0; k < places.Count; k++)
                {
                    var (id, type) = places[k];
                    // The capital sits on the core; villages land 6–10 units from their bound
                    // place, the market town and castles 12–20 from the core.
                    double a = rng.Range(0.0, Math.PI * 2), d = k == 0 ? 0 : type == SettlementType.Village ? rng.Range(6.0, 10.0) : rng.Range(12.0, 20.0);
                    // towns holds the capital, market town and both castles (every non-village is
                    // added below), so villages 4–7 map to indices 0–3 and each of those four
                    // places gets one village.
                    Vec2 from = type == SettlementType.Village ? new Vec2(towns[(k - 4) % towns.Count].X, towns[(k - 4) % towns.Count].Y) : core;
                    var at = from + new Vec2(Math.Cos(a) * d, Math.Sin(a) * d);
                    // Castles become "<realm> Keep 1" and "2" (k - 1), villages "<capital> Hamlet
                    // 1" to "4" (k - 3).
                    string name = k == 0 ? r.Capital : k == 1 ? r.MarketTown : (type == SettlementType.Castle ? r.Name + " Keep " : r.Capital + " Hamlet ") + (type == SettlementType.Castle ? k - 1 : k - 3);
                    // Positions are rounded to 0.1; towns get prosperity 3000 and walls 2, castles
                    // 800 and 1, villages 400 and none.
                    var l = new LocationDef { Id = id, Name = name, Type = type, Culture = r.Culture, X = Math.Round(at.X, 1), Y = Math.Round(at.Y, 1),
                        Prosperity = type == SettlementType.Town ? 3000 : type == SettlementType.Castle ? 800 : 400, WallLevel = type == SettlementType.Town ? 2 : type == SettlementType.Castle ? 1 : 0,
                        RecruitSlots = type == SettlementType.Village ? 2 : 3, Product = type == SettlementType.Castle ? "" : Goods[rng.Range(0, Goods.Length)] };
                    // Villages record the place they belong to instead of joining the list.
                    if (type == SettlementType.Village) l.BoundTo = towns[(k - 4) % towns.Count].Id; else towns.Add(l);
                    world.Locations.Add(l);
                    // Each place is joined to where it was placed from, using its rounded
                    // position; the capital's road starts and ends near the core.
                    Road(k == 0 ? core : new Vec2(from.X, from.Y), new Vec2(l.X, l.Y));
                }
                // Roads link each core to the next, closing a ring; with two realms both roads
                // join the same pair.
                Road(core, cores[(i + 1) % cores.Count]);
                world.Regions.Add(new WorldRegionDef { Name = r.Name, X = core.X, Y = core.Y });
                // The hideout lies at the midpoint between this core and the next, jittered up to
                // 6 units on each axis.
                var between = Vec2.Lerp(core, cores[(i + 1) % cores.Count], 0.5) + new Vec2(rng.Range(-6.0, 6.0), rng.Range(-6.0, 6.0));
                // Hideout ids count from 1, unlike the zero-based realm ids, and take this realm's
                // culture.
                world.Locations.Add(new LocationDef { Id = "hideout." + (i + 1), Name = "Hideout " + (i + 1), Type = SettlementType.Hideout, Culture = r.Culture, BanditClan = BanditClanId, X = Math.Round(between.X, 1), Y = Math.Round(between.Y, 1) });
                // A spur from the ring road's midpoint reaches the hideout.
                Road(Vec2.Lerp(core, cores[(i + 1) % cores.Count], 0.5), between);
            }
            // Rows run top to bottom; roads were painted after terrain, so they override it in the
            // encoding.
            for (int y = 0; y < RowCount; y++) world.Rows.Add(new string(Enumerable.Range(0, Columns).Select(x => world.Terrain[(int)grid[x, y]].Symbol[0]).ToArray()));
            return world;
        }

        /// <summary>A kingdom a realm with a ruling and a vassal clan, the realms at war in a ring, and the bandits.</summary>
        public static ScenarioDef CreateScenario(ContentDatabase content, List<RealmSpec> realms)
        {
            // One kingdom per realm, in realm order, with ids matching the settlements from
            // Generate.
            var sc = new ScenarioDef { Id = ScenarioId, Name = "The Continent", Description = "Realms of your choosing on a new continent.", World = WorldId, VillagerPartiesPerVillage = 1 };
            for (int i = 0; i < realms.Count; i++)
            {
                var r = realms[i];
                // The realm's culture must be in content; its colour, basic troop and hero unit
                // feed the clans and garrisons.
                var culture = content.Culture(r.Culture);
                string kid = "kingdom.r" + i, ruler = "clan.r" + i + ".ruler", vassal = "clan.r" + i + ".vassal";
                sc.Kingdoms.Add(new KingdomStartDef { Id = kid, Name = r.Name, Culture = r.Culture, RulerClan = ruler, Color = culture.Color, Symbol = "♜" });
                var places = RealmPlaces(i).ToList();
                // The ruling clan holds positions 0, 1, 2, 4 and 5: capital, market town, first
                // castle and the first two villages.
                sc.Clans.Add(new ClanStartDef { Id = ruler, Name = "House of " + r.Capital, Kingdom = kid, Culture = r.Culture, Gold = 20000, Renown = 600, Color = culture.Color, Symbol = "♜",
                    Settlements = places.Where((p, k) => k == 0 || k == 1 || k == 4 || k == 5 || k == 2).Select(p => p.Id).ToList(), Lords = { new LordDef { PartyTroops = 20 }, new LordDef { PartyTroops = 14 } } });
                // The vassal clan holds position 3 and 6–7: the second castle and the last two
                // villages.
                sc.Clans.Add(new ClanStartDef { Id = vassal, Name = "House of " + r.MarketTown, Kingdom = kid, Culture = r.Culture, Gold = 8000, Renown = 300, Color = culture.Color, Symbol = "♞",
                    Settlements = places.Where((p, k) => k == 3 || k >= 6).Select(p => p.Id).ToList(), Lords = { new LordDef { PartyTroops = 16 } } });
                // Villages get no garrison; towns get 20 basic troops and castles 12.
                foreach (var p in places.Where(p => p.Type != SettlementType.Village))
                    sc.Garrisons.Add(new GarrisonDef { Settlement = p.Id, Troops = { new RosterEntryDef { Unit = culture.BasicTroop, Count = p.Type == SettlementType.Town ? 20 : 12 } } });
                // Each kingdom gets a stance with the next, at war only for even i; with 3 realms,
                // 0–1 and 2–0 are at war and 1–2 at peace.
                sc.Stances.Add(new StanceDef { A = kid, B = "kingdom.r" + (i + 1) % realms.Count, War = i % 2 == 0 });
            }
            // The bandit culture is the first one with no town recruits, or else the first realm's
            // culture.
            var bandits = content.Cultures.FirstOrDefault(c => c.TownRecruits.Count == 0) ?? content.Culture(realms[0].Culture);
            sc.Clans.Add(new ClanStartDef { Id = BanditClanId, Name = bandits.Name + " Bandits", Culture = bandits.Id, IsBandit = true, Color = bandits.Color,
                BanditTroops = { new UnitWeight { Unit = bandits.BasicTroop, Weight = 4 }, new UnitWeight { Unit = bandits.HeroUnit, Weight = 1 } } });
            // The player starts as a wanderer of the first realm's culture in realm 0's capital.
            var home = content.Culture(realms[0].Culture);
            sc.PlayerStarts.Add(new PlayerStartDef { Id = "start.wanderer", Name = "Wanderer", Description = "A sellsword with a few followers and no lord.", Kind = StartKind.Independent,
                Culture = home.Id, StartLocation = "town.r0.capital", Gold = 1000, Food = 20, Troops = { new RosterEntryDef { Unit = home.BasicTroop, Count = 8 } } });
            return sc;
        }
    }
}
