using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>Character creation's start page and its procedural-world preview.</summary>
    internal sealed class CreationStartPanel
    {
        readonly CampaignUi Ui;
        internal CreationStartPanel(CampaignUi host) { Ui = host; }

        int _creationAge => Ui._creationAge;
        Texture2D _creationMapTexture => Ui._creationMapTexture;
        WorldDef _creationMapWorld => Ui._creationMapWorld;
        Dictionary<string, string> _creationOwners => Ui._creationOwners;
        string _creationOwnersScenario => Ui._creationOwnersScenario;
        string _creationPlace => Ui._creationPlace;
        int _creationScenario => Ui._creationScenario;
        WorldDef _creationWorld => Ui._creationWorld;
        string _creationWorldError => Ui._creationWorldError;
        string _creationWorldKey => Ui._creationWorldKey;
        object _creationWorldLock => Ui._creationWorldLock;
        WorldDef _creationWorldResult => Ui._creationWorldResult;
        string _creationWorldResultKey => Ui._creationWorldResultKey;
        bool _creationWorldRunning => Ui._creationWorldRunning;
        GUIStyle _field => Ui._field;
        GUIStyle _heading => Ui._heading;
        GUIStyle _label => Ui._label;
        GUIStyle _mapLabel => Ui._mapLabel;
        GUIStyle _mapTag => Ui._mapTag;
        bool _newBirths => Ui._newBirths;
        int _newBudget => Ui._newBudget;
        bool _newDeveloperTools => Ui._newDeveloperTools;
        bool _newIronman => Ui._newIronman;
        bool _newLordsMarry => Ui._newLordsMarry;
        bool _newOldAgeDeaths => Ui._newOldAgeDeaths;
        bool _newPeopleAge => Ui._newPeopleAge;
        bool _newRandomEvents => Ui._newRandomEvents;
        bool _newRebellions => Ui._newRebellions;
        string _newSeed => Ui._newSeed;
        BannerlordPlugin _p => Ui._p;
        UiSkin _skin => Ui._skin;
        GUIStyle _small => Ui._small;

        /// <summary>
        /// A seed that parses as an unsigned 64-bit number is used as it stands, so "42" gives seed
        /// 42. Any other text is hashed with 64-bit FNV-1a, and null hashes as "seed". The same
        /// phrase therefore always gives the same world.
        /// </summary>
        internal ulong CreationSeed()
        {
            if (!ulong.TryParse(_newSeed, out ulong seed)) { seed = StableHash.Fnv1a64(_newSeed ?? "seed"); }
            return seed;
        }

        /// <summary>
        /// Worlds other than the continent come straight from content, or null if the id is
        /// unknown. The continent is built on the thread pool, and this is called every frame until
        /// the build is ready. While that build runs, loading is true.
        /// </summary>
        internal WorldDef CreationWorld(ScenarioDef scenario, out bool loading)
        {
            loading = false;
            if (scenario.World != "world.continent")
            {
                return _p.Content.Worlds.ContainsKey(scenario.World) ? _p.Content.World(scenario.World) : null;
            }
            ulong seed = CreationSeed();
            List<RealmSpec> plan = Ui.CreationRealmPlan()?.Realms;
            // The cache key joins the world id, the seed and the realm cultures in plan order.
            // Seed 42 with two realms gives "world.continent|42|" followed by the two cultures,
            // joined by a comma. Changing any one of them starts a new build.
            string key = scenario.World + "|" + seed + "|" + (plan == null ? "" : string.Join(",", plan.Select(r => (string)r.Culture).ToArray()));
            // This fast path reads without the lock. Only the UI thread writes _creationWorld and
            // _creationWorldKey.
            if (_creationWorldKey == key && _creationWorld != null) { return _creationWorld; }
            lock (_creationWorldLock)
            {
                // A finished build is adopted only if it was made for the current key. A result
                // for an older seed is left alone.
                if (_creationWorldResult != null && _creationWorldResultKey == key) { Ui._creationWorld = _creationWorldResult; Ui._creationWorldKey = key; return _creationWorld; }
                // Only one build runs at a time. If the key changes mid-build, the finished result
                // will not match, and a later call queues a build for the new key.
                if (!_creationWorldRunning)
                {
                    Ui._creationWorldRunning = true;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        WorldDef built = null; string error = "";
                        // The seed and plan are captured as they were when the build was queued,
                        // not as they are when it runs.
                        try { built = plan == null ? ProceduralWorld.Generate(seed) : ProceduralWorld.Generate(seed, plan); }
                        catch (Exception e) { error = e.Message; }
                        // All four results are published together under the lock, so the UI thread
                        // never sees a world paired with another build's key or error.
                        lock (_creationWorldLock) { Ui._creationWorldResult = built; Ui._creationWorldResultKey = key; Ui._creationWorldError = error; Ui._creationWorldRunning = false; }
                    });
                }
            }
            loading = true;
            // While the new seed builds, the last world keeps showing, but only if it has this
            // scenario's world id. Otherwise the page shows no world.
            return _creationWorld != null && _creationWorld.Id == scenario.World ? _creationWorld : null;
        }

        internal static Color32 TerrainColour(TerrainType type)
        {
            switch (type)
            {
                case TerrainType.Forest: return new Color32(52, 92, 50, 255);
                case TerrainType.Hills: return new Color32(118, 124, 76, 255);
                case TerrainType.Mountains: return new Color32(112, 104, 96, 255);
                case TerrainType.Water: return new Color32(38, 66, 92, 255);
                case TerrainType.River: return new Color32(58, 98, 128, 255);
                case TerrainType.Ford: return new Color32(84, 120, 136, 255);
                case TerrainType.Road: return new Color32(156, 136, 96, 255);
                case TerrainType.Bridge: return new Color32(140, 118, 84, 255);
                case TerrainType.Swamp: return new Color32(72, 88, 64, 255);
                case TerrainType.Snow: return new Color32(214, 220, 222, 255);
                case TerrainType.Desert: return new Color32(198, 172, 112, 255);
                case TerrainType.Beach: return new Color32(206, 192, 142, 255);
                default: return new Color32(98, 132, 72, 255);
            }
        }

        internal Texture2D CreationMapTexture(WorldDef world)
        {
            // The texture is cached by world reference, so a new WorldDef instance rebuilds it
            // even when its content is the same.
            if (ReferenceEquals(_creationMapWorld, world) && _creationMapTexture != null) { return _creationMapTexture; }
            // The texture is a native Unity object marked HideAndDontSave, so it is destroyed
            // explicitly before it is replaced.
            if (_creationMapTexture != null) { UnityEngine.Object.Destroy(_creationMapTexture); }
            Ui._creationMapTexture = null;
            Ui._creationMapWorld = world;
            // Worlds with no rows, or with an empty first row, get no texture. The first row's
            // length sets the width for every row.
            if (world?.Rows == null || world.Rows.Count == 0 || world.Rows[0].Length == 0) { return null; }
            int width = world.Rows[0].Length, height = world.Rows.Count;
            Dictionary<char, TerrainType> terrain = new Dictionary<char, TerrainType>();
            // Only a symbol's first character is matched. If two terrains share it, the later one
            // wins.
            foreach (TerrainDef t in world.Terrain ?? new List<TerrainDef>()) { if (!string.IsNullOrEmpty(t.Symbol)) { terrain[t.Symbol[0]] = t.Type; } }
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                string row = world.Rows[y];
                for (int x = 0; x < width; x++)
                {
                    // Cells past the end of a short row, and symbols with no terrain entry, are
                    // drawn as plains.
                    TerrainType type = x < row.Length && terrain.TryGetValue(row[x], out TerrainType found) ? found : TerrainType.Plains;
                    Color32 colour = TerrainColour(type);
                    // A little variation per tile, kept off the water so it stays solid.
                    int vary = type == TerrainType.Water ? 0 : ((x * 73856093 ^ y * 19349663) >>> 27 & 7) - 3;
                    // Texture row 0 is the bottom in Unity, so world rows are flipped to put row 0
                    // at the top. The clamp keeps shaded channels inside a byte.
                    pixels[(height - 1 - y) * width + x] = new Color32((byte)Mathf.Clamp(colour.r + vary * 3, 0, 255), (byte)Mathf.Clamp(colour.g + vary * 3, 0, 255), (byte)Mathf.Clamp(colour.b + vary * 3, 0, 255), 255);
                }
            }
            // Point filtering keeps tiles crisp when the map is stretched to the panel, and
            // clamping stops the edges bleeding.
            Ui._creationMapTexture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Bannerlord creator map", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            _creationMapTexture.SetPixels32(pixels);
            _creationMapTexture.Apply(false);
            return _creationMapTexture;
        }

        internal string CreationOwner(ScenarioDef scenario, LocationDef place, WorldDef world)
        {
            // The owner table is rebuilt only when the scenario id changes. Bandit clans own
            // nothing here.
            if (_creationOwnersScenario != scenario.Id)
            {
                Ui._creationOwnersScenario = scenario.Id;
                _creationOwners.Clear();
                foreach (ClanStartDef clan in scenario.Clans.Where(c => !c.IsBandit))
                {
                    KingdomStartDef kingdom = scenario.Kingdoms.FirstOrDefault(k => k.Id == clan.Kingdom);
                    // Each settlement is named after its clan's kingdom, or after the clan if it
                    // has no matching kingdom. A settlement listed by two clans goes to the last
                    // one.
                    foreach (string settlement in clan.Settlements) { _creationOwners[settlement] = kingdom?.Name ?? clan.Name; }
                }
            }
            if (_creationOwners.TryGetValue(place.Id, out string found)) { return found; }
            // A village answers for its parent town or castle, so a small place reads with its ruler.
            return !string.IsNullOrEmpty(place.BoundTo) && _creationOwners.TryGetValue(place.BoundTo, out found) ? found : "";
        }

        internal static UiIcon PlaceIcon(SettlementType type) { switch (type) { case SettlementType.Castle: return UiIcon.Castle; case SettlementType.Town: return UiIcon.Town; default: return UiIcon.Village; } }
        internal static string PlaceKind(SettlementType type) { switch (type) { case SettlementType.Castle: return "Castle"; case SettlementType.Town: return "Town"; default: return "Village"; } }

        /// <summary>Scenario, start, the generated world map with its places, then seed and difficulty.</summary>
        internal void DrawCreationStartPage(Rect left, Rect side, List<ScenarioDef> scenarios, ScenarioDef scenario, PlayerStartDef start)
        {
            // The generated world drives the map and the list of places you can set out from.
            WorldDef world = CreationWorld(scenario, out bool loading);
            // Hideouts never appear on the map or in the list, so they cannot be chosen as a
            // start.
            List<LocationDef> places = world == null ? new List<LocationDef>() : world.Locations.Where(l => l.Type != SettlementType.Hideout).ToList();
            // A chosen place is cleared only once the finished world lacks it. While a new seed
            // builds, the choice is kept.
            if (_creationPlace.Length > 0 && world != null && !loading && places.All(l => l.Id != _creationPlace)) { Ui._creationPlace = ""; }
            // An empty _creationPlace means the start's own location.
            string chosenId = _creationPlace.Length > 0 ? _creationPlace : start.StartLocation;
            LocationDef chosen = places.FirstOrDefault(l => l.Id == chosenId);

            float mapWidth = 765f, mapHeight = 380f;
            if (world != null && world.Rows != null && world.Rows.Count > 0 && world.Rows[0].Length > 0)
            {
                // Keep the world's own shape.
                float aspect = (float)world.Rows.Count / world.Rows[0].Length;
                mapHeight = Math.Min(mapHeight, mapWidth * aspect);
                mapWidth = Math.Min(765f, mapHeight / aspect);
            }
            Rect map = new Rect(left.x, left.y, mapWidth, mapHeight);
            DrawCreationMap(map, scenario, world, places, chosen, loading);
            Rect places_ = new Rect(map.xMax + 16f, left.y, left.xMax - map.xMax - 16f, mapHeight);
            DrawCreationPlaceList(places_, scenarios, scenario, world, places, chosen);
            // The settings below always sit at least 380 px down, even when a wide world makes the
            // map shorter.
            float y = left.y + Math.Max(mapHeight, 380f) + 14f;

            Ui.SectionLabel(new Rect(left.x, y, 300f, 20f), "World seed");
            Ui.SectionLabel(new Rect(left.x + 320f, y, 320f, 20f), "Battle population");
            Ui.SectionLabel(new Rect(left.x + 650f, y, left.width - 650f, 20f), "Difficulty · change it any time");
            Ui._newSeed = GUI.TextField(new Rect(left.x, y + 30f, 300f, 40f), _newSeed ?? "", 32, _field);
            Ui.Hint(new Rect(left.x, y + 30f, 300f, 40f), "Any number or phrase. Same choices and seed, same world. The map shows it.");
            int[] sizes = { 100, 120, 150 };
            for (int i = 0; i < sizes.Length; i++)
            {
                if (Ui.Button(new Rect(left.x + 320f + i * 104, y + 30f, 96f, 40f), sizes[i].ToString(), true, sizes[i] == _newBudget)) { Ui._newBudget = sizes[i]; }
            }
            Ui.Hint(new Rect(left.x + 320f, y + 30f, 312f, 40f), "Most troops on the field at once, both sides together. The rest come as reinforcements.");
            // The width is split as four buttons with three 8 px gaps.
            float diffWidth = (left.width - 650f - 3 * 8) / 4f;
            for (int i = 0; i < Difficulty.Presets.Length; i++)
            {
                Rect button = new Rect(left.x + 650f + i * (diffWidth + 8f), y + 30f, diffWidth, 40f);
                if (Ui.Button(button, Difficulty.Presets[i], true, Difficulty.Presets[i] == Ui._newDifficulty)) { Ui._newDifficulty = Difficulty.Presets[i]; }
                Ui.Hint(button, Difficulty.Describe(Difficulty.Presets[i]) + "\nEach setting can be changed later from the Escape menu.");
            }
            y = y + 84f;

            // The family's rules are fixed once the campaign begins, so they are chosen here, with the difficulty.
            Ui.SectionLabel(new Rect(left.x, y, left.width, 20f), "Family rules · fixed once the campaign begins");
            // The tuples copy the values at draw time. A click writes the negated value back by
            // index, so this order must match the chain below.
            var familyRules = new[] {
                ("People grow older", _newPeopleAge, "Everyone ages and children grow up. Off: ages stand still."),
                ("Deaths of old age", _newOldAgeDeaths, "From about 50, people may die of old age (you too: then you choose an heir)."),
                ("Children are born", _newBirths, "Married couples have children."),
                ("Lords and ladies marry", _newLordsMarry, "Other clans' lords and ladies marry among themselves. Your own courting works either way.")
            };
            float ruleWidth = (left.width - 3 * 12) / 4f;
            for (int i = 0; i < familyRules.Length; i++)
            {
                var (label, value, blurb) = familyRules[i];
                if (Ui.IconButton(new Rect(left.x + i * (ruleWidth + 12f), y + 28f, ruleWidth, 38f), value ? UiIcon.Check : UiIcon.Settings, label, blurb + (value ? " (On)" : " (Off)") + "\nFixed once you start.", true, value))
                {
                    if (i == 0) { Ui._newPeopleAge = !value; } else if (i == 1) { Ui._newOldAgeDeaths = !value; } else if (i == 2) { Ui._newBirths = !value; } else { Ui._newLordsMarry = !value; }
                }
            }
            y = y + 76f;

            Ui.SectionLabel(new Rect(left.x, y, left.width, 20f), "Campaign rules · fixed once the campaign begins");
            // Six buttons with five 12 px gaps.
            float campaignRuleWidth = (left.width - 5 * 12) / 6f;
            Rect CampaignRule(int i) => new Rect(left.x + i * (campaignRuleWidth + 12f), y + 28f, campaignRuleWidth, 38f);
            if (Ui.IconButton(CampaignRule(0), _newRebellions ? UiIcon.Check : UiIcon.Settings, "Rebellions", "Towns and castles kept disloyal for a week may rise and form a rebel clan (yours included)." + (_newRebellions ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newRebellions)) { Ui._newRebellions = !_newRebellions; }
            if (Ui.IconButton(CampaignRule(1), _newRandomEvents ? UiIcon.Check : UiIcon.Settings, "Random events", "About once a fortnight something happens on the road, in camp, in a settlement or after a battle, and you choose what to do." + (_newRandomEvents ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newRandomEvents)) { Ui._newRandomEvents = !_newRandomEvents; }
            if (Ui.IconButton(CampaignRule(2), Ui._newAiGarrisons ? UiIcon.Check : UiIcon.Settings, "Lords' garrisons", "Other lords' towns and castles drill their garrisons, promote them and take in their prisoners, as yours can. Their garrisons grow stronger and harder to take." + (Ui._newAiGarrisons ? " (On)" : " (Off)") + "\nFixed once you start.", true, Ui._newAiGarrisons)) { Ui._newAiGarrisons = !Ui._newAiGarrisons; }
            if (Ui.IconButton(CampaignRule(3), _newIronman ? UiIcon.Check : UiIcon.Settings, "Ironman", "One save for the whole campaign, written automatically (each day, when an encounter begins, before and after battles, on leaving). No manual saves and no going back to an earlier one; a battle cut short by quitting or a crash must still be settled when you return." + (_newIronman ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newIronman)) { Ui._newIronman = !_newIronman; }
            if (Ui.IconButton(CampaignRule(4), _newDeveloperTools ? UiIcon.Check : UiIcon.Settings, "Developer tools", "Allow the developer tools (F8, the journal's and smithy's developer buttons, the AI inspector) in this campaign: add money, skills or troops, skip time, start events and so on." + (_newDeveloperTools ? " (On)" : " (Off)") + "\nFixed once you start.", true, _newDeveloperTools)) { Ui._newDeveloperTools = !_newDeveloperTools; }
            if (Ui.IconButton(CampaignRule(5), Ui._newFireArrows ? UiIcon.Check : UiIcon.Settings, "Fire arrows", "Archers loose burning arrows in battles fought in the dark. Only a look: every shot hits as it would anyway." + (Ui._newFireArrows ? " (On)" : " (Off)") + "\nThis one can be changed at any time from the Escape menu.", true, Ui._newFireArrows)) { Ui._newFireArrows = !Ui._newFireArrows; }

            // The right column keeps a clear summary of setting out.
            DrawCreationStartSummary(side, scenario, start, world, chosen);
        }

        internal void DrawCreationMap(Rect map, ScenarioDef scenario, WorldDef world, List<LocationDef> places, LocationDef chosen, bool loading)
        {
            Ui.ViewBackdrop(map);
            Texture2D image = world == null ? null : CreationMapTexture(world);
            if (image != null) { GUI.DrawTexture(map, image, ScaleMode.StretchToFill, false); }
            if (world == null) { GUI.Label(new Rect(map.x + 20f, map.center.y - 20f, map.width - 40f, 40f), _creationWorldError.Length > 0 ? "The world could not be generated: " + _creationWorldError : "Generating this seed's world…", _mapLabel); return; }

            // World size in world units is tiles times CellSize. With 200 columns of cell size 2
            // the world is 400 wide, and a place at X = 100 sits a quarter of the way across.
            bool rows = world.Rows != null && world.Rows.Count > 0;
            float worldWidth = rows ? (float)(world.Rows[0].Length * world.CellSize) : (float)world.Width, worldHeight = rows ? (float)(world.Rows.Count * world.CellSize) : (float)world.Height;
            Func<LocationDef, Vector2> spot = l => new Vector2(map.x + (float)(l.X / worldWidth) * map.width, map.y + (float)(l.Y / worldHeight) * map.height);
            Color wash = GUI.color;
            // Region labels are drawn at 70% of the current alpha, which is restored afterwards.
            GUI.color = new Color(wash.r, wash.g, wash.b, wash.a * 0.7f);
            foreach (WorldRegionDef region in world.Regions ?? new List<WorldRegionDef>())
            {
                Vector2 point = new Vector2(map.x + (float)(region.X / worldWidth) * map.width, map.y + (float)(region.Y / worldHeight) * map.height);
                GUI.Label(new Rect(point.x - 70f, point.y - 34f, 140f, 16f), region.Name ?? "", _mapLabel);
            }
            GUI.color = wash;
            Event ev = Event.current;
            LocationDef hovered = null;
            // The hover radius is 12 px, compared as a squared distance. The nearest place inside
            // that radius wins, and only while the mouse is over the map.
            float nearest = 12f * 12f;
            foreach (LocationDef place in places)
            {
                float distance = (spot(place) - ev.mousePosition).sqrMagnitude;
                if (map.Contains(ev.mousePosition) && distance < nearest) { nearest = distance; hovered = place; }
            }
            foreach (LocationDef place in places)
            {
                Vector2 point = spot(place);
                CultureDef culture = _p.Content.Cultures.Get(place.Culture);
                Color mark = culture == null ? CampaignUi.Daylight : Ui.CachedHex(culture.Color);
                if (place.Type == SettlementType.Village)
                {
                    Ui.Fill(new Rect(point.x - 3f, point.y - 3f, 6f, 6f), CampaignUi.Night);
                    Ui.Fill(new Rect(point.x - 2f, point.y - 2f, 4f, 4f), mark);
                }
                else
                {
                    float size = place.Type == SettlementType.Town ? 18f : 15f;
                    _skin.Token(new Rect(point.x - size / 2f - 3f, point.y - size / 2f - 3f, size + 6f, size + 6f), mark);
                    Ui.Icon(new Rect(point.x - size / 2f, point.y - size / 2f, size, size), PlaceIcon(place.Type), mark, null);
                }
            }
            if (chosen != null)
            {
                Vector2 o = spot(chosen);
                _skin.Ring(new Rect(o.x - 15f, o.y - 15f, 30f, 30f), UiSkin.GoldLeaf);
                GUI.Label(new Rect(o.x - 70f, o.y + 14f, 140f, 24f), chosen.Name, _mapTag);
            }
            // The chosen place already has its gold ring, so it gets no hover ring.
            if (hovered != null && !ReferenceEquals(hovered, chosen))
            {
                Vector2 o = spot(hovered);
                _skin.Ring(new Rect(o.x - 13f, o.y - 13f, 26f, 26f), CampaignUi.Daylight);
                string owner = CreationOwner(scenario, hovered, world);
                Ui.Hint(new Rect(o.x - 12f, o.y - 12f, 24f, 24f), hovered.Name + "\n" + PlaceKind(hovered.Type) + (owner.Length > 0 ? " · " + owner : "") + "\nSelect to set out from here.");
            }
            if (loading) { GUI.Label(new Rect(map.x + 10f, map.yMax - 28f, map.width - 20f, 22f), "Generating this seed's world…", _mapLabel); }
            // The click is used up so no other control on the page also reacts to it.
            if (ev.type == EventType.MouseDown && ev.button == 0 && hovered != null)
            {
                ChooseCreationPlace(hovered.Id);
                ev.Use();
            }
        }

        /// <summary>Choosing the start's own place goes back to the default; any other place wins out.</summary>
        internal void ChooseCreationPlace(string id)
        {
            ScenarioDef scenario = Ui.CreationScenarios().ElementAtOrDefault(_creationScenario);
            PlayerStartDef start = scenario == null ? null : Ui.CreationStart(scenario);
            // Choosing the start's own place stores "", so the default start applies. A null id
            // also gives "".
            Ui._creationPlace = start != null && start.StartLocation == id ? "" : id ?? "";
        }

        internal void DrawCreationPlaceList(Rect r, List<ScenarioDef> scenarios, ScenarioDef scenario, WorldDef world, List<LocationDef> places, LocationDef chosen)
        {
            float top = r.y;
            if (scenarios.Count > 1)
            {
                // Adding Count before subtracting keeps the modulo from going negative: index 0 of
                // 3 goes to 2. The chosen place is reset because it belonged to the old scenario's
                // list.
                if (Ui.IconButton(new Rect(r.x, top, 32f, 28f), UiIcon.Back, "", "Previous scenario", true, false)) { Ui._creationScenario = (_creationScenario + scenarios.Count - 1) % scenarios.Count; Ui._creationPlace = ""; }
                GUI.Label(new Rect(r.x + 38f, top + 3f, r.width - 76f, 24f), scenario.Name, _small);
                Ui.Hint(new Rect(r.x + 38f, top, r.width - 76f, 28f), scenario.Name + "\n" + scenario.Description);
                if (Ui.IconButton(new Rect(r.xMax - 32f, top, 32f, 28f), UiIcon.Play, "", "Next scenario", true, false)) { Ui._creationScenario = (_creationScenario + 1) % scenarios.Count; Ui._creationPlace = ""; }
                top += 38f;
            }
            Ui.SectionLabel(new Rect(r.x, top, r.width, 18f), "Places by realm");
            top += 24f;
            // Groups sort by owner name in ordinal order, with the unowned group (empty key) last.
            List<IGrouping<string, LocationDef>> groups = places.GroupBy(place => CreationOwner(scenario, place, world))
                .OrderBy(group => group.Key.Length == 0 ? 1 : 0).ThenBy(group => group.Key, StringComparer.Ordinal).ToList();
            // This counts one row per heading and one per place, at 26 px each, plus 6 px per
            // group. Two groups of three places give 8 × 26 + 12 = 220.
            float height = groups.Sum(group => 1 + group.Count());
            Rect list = new Rect(r.x, top, r.width, r.yMax - top);
            // 18 px is left for the vertical scrollbar.
            float contentWidth = list.width - 18f;
            Ui._creationPlaceScroll = GUI.BeginScrollView(list, Ui._creationPlaceScroll, new Rect(0f, 0f, contentWidth, Math.Max(list.height, height * 26f + groups.Count * 6)));
            float y = 0f;
            foreach (IGrouping<string, LocationDef> group in groups)
            {
                Ui.SectionLabel(new Rect(0f, y + 4f, contentWidth, 18f), group.Key.Length == 0 ? "Unclaimed" : group.Key);
                y += 26f;
                // Towns come first, then castles, then villages, each by name.
                foreach (LocationDef place in group.OrderBy(p => p.Type == SettlementType.Town ? 0 : p.Type == SettlementType.Castle ? 1 : 2).ThenBy(p => p.Name, StringComparer.Ordinal))
                {
                    Rect row = new Rect(0f, y, contentWidth, 24f);
                    bool current = chosen != null && chosen.Id == place.Id;
                    if (current) { Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.18f)); }
                    // The unstyled button over the row is the click area. Clicking the current
                    // place does nothing.
                    if (Ui.UiButton(row, GUIContent.none, GUIStyle.none) && !current) { ChooseCreationPlace(place.Id); }
                    Ui.Icon(new Rect(4f, y + 3f, 18f, 18f), PlaceIcon(place.Type), current ? Ui.Brass : Ui.Muted, null);
                    GUI.Label(new Rect(28f, y + 2f, contentWidth - 32f, 22f), place.Name, current ? _label : _small);
                    Ui.Hint(row, place.Name + "\n" + PlaceKind(place.Type) + (group.Key.Length > 0 ? " · " + group.Key : ""));
                    y += 26f;
                }
                y += 6f;
            }
            GUI.EndScrollView();
        }

        /// <summary>What is currently chosen, and where the adventure will begin.</summary>
        internal void DrawCreationStartSummary(Rect r, ScenarioDef scenario, PlayerStartDef start, WorldDef world, LocationDef chosen)
        {
            Ui.Surface(r, false);
            float left = r.x + 18f, inner = r.width - 36f;
            float y = r.y + 14f;
            Ui.SectionLabel(new Rect(left, y, inner, 18f), "Starting place");
            y += 26f;
            Ui.Icon(new Rect(left, y + 4f, 32f, 32f), chosen == null ? UiIcon.Map : PlaceIcon(chosen.Type), Ui.Brass, null);
            GUI.Label(new Rect(left + 44f, y, inner - 44f, 30f), chosen?.Name ?? "Choose a place", _heading);
            string owner = chosen == null || world == null ? "" : CreationOwner(scenario, chosen, world);
            CultureDef culture = chosen == null ? null : _p.Content.Cultures.Get(chosen.Culture);
            GUI.Label(new Rect(left + 44f, y + 30f, inner - 44f, 22f), chosen == null ? "" : PlaceKind(chosen.Type) + (culture != null ? " · " + culture.Name : "") + (owner.Length > 0 ? " · " + owner : ""), _small);
            y += 60f;
            GUI.Label(new Rect(left, y, inner, 40f), "Pick any town, castle or village on the map. You start there as your own clan, sworn to nobody.", _small);
            y += 46f;
            // The way back to the default is enabled only while another place is chosen.
            bool changed = _creationPlace.Length > 0;
            // The lookup searches every location in the world, hideouts included.
            LocationDef originalPlace = world == null ? null : world.Locations.FirstOrDefault(l => l.Id == start.StartLocation);
            if (Ui.IconButton(new Rect(left, y, inner, 34f), UiIcon.Village, originalPlace == null ? "Default start" : "Back to " + originalPlace.Name, "Set out from your start's own village" + (originalPlace == null ? "." : ", " + originalPlace.Name + "."), changed, false)) { Ui._creationPlace = ""; }
            y += 48f;
            Ui.Divider(left, y, inner);
            y += 12f;
            Ui.SectionLabel(new Rect(left, y, inner, 18f), "Your warband");
            y += 26f;
            StartingAgeDef age = CharacterCreation.StartingAge(_creationAge);
            // Age savings are added to the start's gold, and a missing age adds nothing.
            long denars = start.Gold + (age?.Gold ?? 0);
            float statWidth = (inner - 10f) / 2f;
            Ui.IconStatCard(new Rect(left, y, statWidth, 76f), UiIcon.Gold, denars.ToString("N0"), "Denars", "Your start's " + start.Gold.ToString("N0") + " denars" + (age != null && age.Gold > 0 ? " plus " + age.Gold.ToString("N0") + " saved by age " + age.Age + "." : "."));
            Ui.IconStatCard(new Rect(left + statWidth + 10f, y, statWidth, 76f), UiIcon.Food, start.Food.ToString("0.#"), "Food", null);
            y += 86f;
            Ui.IconStatCard(new Rect(left, y, statWidth, 76f), UiIcon.Party, start.Troops.Sum(troop => troop.Count).ToString(), "Troops", "Your character fights alongside these troops.");
            Ui.IconStatCard(new Rect(left + statWidth + 10f, y, statWidth, 76f), UiIcon.Crown, start.Renown.ToString("0"), "Renown", null);
            y += 88f;
            // Only the first three troop entries are listed, while the Troops card counts every
            // entry.
            foreach (RosterEntryDef troop in start.Troops.Take(3))
            {
                UnitDef def = _p.Content.Units.Get(troop.Unit);
                Ui.IconValue(new Rect(left, y, inner, 24f), CampaignUi.CreationUnitIcon(def), troop.Count + "  " + (def?.Name ?? troop.Unit), def?.Notes, null);
                y += 28f;
            }
            // This line sits 40 px above the panel's bottom, or just below the troop list if that
            // reaches further.
            Ui.IconValue(new Rect(left, Math.Max(y + 4f, r.yMax - 40f), inner, 26f), UiIcon.Flag, "Independent · at peace with every realm", "Your own clan, sworn to no kingdom. Later you can serve a realm, become a vassal or found a kingdom of your own.", null);
        }
    }
}
