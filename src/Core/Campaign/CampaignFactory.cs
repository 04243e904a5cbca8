using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign;

public static partial class CampaignFactory
{
    public const long FirstMinute = 8 * 60;

    public static RealmPlan PlanRealms(ContentDatabase content, NewCampaignOptions o, System.Collections.Generic.List<string> errors)
    {
        if (o?.Realms == null || o.Realms.Count == 0 || o.ScenarioId != "scenario.continent") return null;
        RealmPlan p = new RealmPlan();
        foreach (string id in o.Realms)
        {
            RealmSpec realm = ProceduralWorld.DefaultRealm(id ?? "");
            // An id counts as a built-in realm only if a default spec exists and its culture is
            // loaded. Anything else must match a custom faction by culture id.
            if (realm != null && content.Cultures.Contains(id)) { p.Realms.Add(realm); continue; }
            CustomFactionDef f = (o.CustomFactions ?? new System.Collections.Generic.List<CustomFactionDef>()).FirstOrDefault(x => x != null && CustomFactions.CultureId(x) == id);
            if (f == null) { errors.Add("Unknown faction " + id + "."); continue; }
            string why = CustomFactions.Reason(f);
            if (why.Length > 0) { errors.Add(why); continue; }
            CultureDef c; System.Collections.Generic.List<UnitDef> u; CustomFactions.Build(f, out c, out u);
            p.Custom.Cultures.Add(c); p.Custom.Units.AddRange(u); p.Realms.Add(CustomFactions.Realm(f));
        }
        string realmError = ProceduralWorld.RealmsError(p.Realms); if (realmError.Length > 0) errors.Add(realmError);
        // This also returns null when the caller's list already held errors.
        if (errors.Count > 0) return null;
        // The default realm set returns null so the stock scenario from content is used instead.
        if (ProceduralWorld.IsDefaultSet(p.Realms)) return null;
        // Custom cultures and units must be registered before CreateScenario so the scenario can
        // refer to them.
        CustomFactions.Register(content, p.Custom, false);
        p.Scenario = ProceduralWorld.CreateScenario(content, p.Realms); return p;
    }

    public static System.Collections.Generic.List<string> ValidateOptions(ContentDatabase content, NewCampaignOptions o)
    {
        System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
        if (content == null) { errors.Add("Campaign content is unavailable."); return errors; }
        if (o == null) { errors.Add("Choose your campaign settings."); return errors; }
        // Later checks run only once the realm choices are valid.
        RealmPlan p = PlanRealms(content, o, errors); if (errors.Count > 0) return errors;
        ScenarioDef scenario = p?.Scenario ?? content.Scenarios.Get(o.ScenarioId ?? "");
        if (scenario == null) { errors.Add("Unknown scenario " + o.ScenarioId); return errors; }
        PlayerStartDef start = scenario.PlayerStarts.FirstOrDefault(s => s.Id == o.StartId);
        if (start == null) errors.Add("Unknown start " + o.StartId);
        ValidateName(o.PlayerName, "character", false, errors);
        ValidateName(o.ClanName, "clan", true, errors);
        if (!string.IsNullOrEmpty(o.PlayerCulture) && !content.Cultures.Contains(o.PlayerCulture)) errors.Add("Unknown culture " + o.PlayerCulture);
        if (!string.IsNullOrEmpty(o.PlayerHeroUnit) && !content.Units.Contains(o.PlayerHeroUnit)) errors.Add("Unknown hero archetype " + o.PlayerHeroUnit);
        if (o.Settings == null) errors.Add("Choose your campaign settings.");
        else if (o.Settings.ActiveUnitBudget < 20 || o.Settings.ActiveUnitBudget > 400)
            errors.Add("Active unit budget must be between 20 and 400.");
        if (!string.IsNullOrEmpty(o.BannerColor) && !CharacterCreation.IsBannerColor(o.BannerColor))
            errors.Add("Pick a banner colour.");
        if (!CharacterCreation.IsEmblemColor(o.BannerEmblemColor))
            errors.Add("Pick an emblem colour.");
        if (!string.IsNullOrEmpty(o.BannerSymbol) && !CharacterCreation.BannerSymbols.Contains(o.BannerSymbol))
            errors.Add("Pick a banner emblem.");
        // Life stages and the older background, training and trait choices are mutually exclusive.
        // Age and focus are only allowed with life stages.
        if (HasLifeStages(o))
        {
            if (HasLegacyChoices(o)) errors.Add("Choose a life story, or a background, training and trait.");
            string focusError = CharacterCreation.FocusReason(o.LifeStages, o.StartingAge, o.CreationFocus);
            if (focusError.Length > 0) errors.Add(focusError);
        }
        else if (o.StartingAge != 0 || (o.CreationFocus?.Count ?? 0) > 0)
            errors.Add("Choose your life story.");
        if (o.Looks != null)
        {
            if (!HasCreationChoices(o)) errors.Add("Only a created character can choose their looks.");
            EquipmentValidation.CheckLoadout(o.Looks, "Your character's looks", errors);
            // Looks are appearance only, so any item in a slot is rejected.
            if (o.Looks.SlotItems().Any()) errors.Add("Your character's looks cannot include equipment.");
        }
        if (!string.IsNullOrEmpty(o.StartSettlementId) && start != null)
        {
            // A start that chooses its own settlement must have no kingdom and be independent. In
            // a fixed world, a hideout never counts as a place to begin.
            if (!string.IsNullOrEmpty(start.Kingdom) || start.Kind != StartKind.Independent)
                errors.Add("Only an independent start can choose where to begin.");
            bool known = p != null || scenario.World == ProceduralWorld.WorldId
                ? ProceduralWorld.SettlementIds(p?.Realms ?? ProceduralWorld.DefaultSet()).Contains(o.StartSettlementId)
                : content.Worlds.ContainsKey(scenario.World) && content.World(scenario.World).Locations.Any(
                    l => l.Id == o.StartSettlementId && l.Type != SettlementType.Hideout);
            if (!known) errors.Add("Pick a town, castle or village to start in.");
        }
        if (HasCreationChoices(o) && !HasLifeStages(o))
        {
            if (!CharacterCreation.Backgrounds.Any(choice => choice.Id == o.BackgroundId))
                errors.Add("Choose your family background.");
            if (!CharacterCreation.Trainings.Any(choice => choice.Id == o.TrainingId))
                errors.Add("Choose your training.");
            if (!CharacterCreation.Traits.Any(choice => choice.Id == o.TraitId))
                errors.Add("Choose your starting trait.");
        }
        if (HasCreationChoices(o) && start != null)
        {
            // An empty PlayerCulture falls back to the start's culture.
            string cultureId = string.IsNullOrEmpty(o.PlayerCulture) ? start.Culture : o.PlayerCulture;
            string archetypeId = ResolveHeroUnit(content, o, start, cultureId);
            var archetypes = CharacterCreation.Archetypes(content, cultureId, start);
            if (!archetypes.Any(unit => unit.Id == archetypeId))
                errors.Add("Pick an archetype available for this culture and start.");
        }
        // This runs even without creation choices, because every start needs a hero unit that
        // resolves.
        if (start != null)
        {
            string cultureId = string.IsNullOrEmpty(o.PlayerCulture) ? start.Culture : o.PlayerCulture;
            if (content.Cultures.Contains(cultureId))
            {
                string unitId = ResolveHeroUnit(content, o, start, cultureId);
                if (string.IsNullOrEmpty(unitId) || !content.Units.Contains(unitId))
                    errors.Add("This culture and campaign start need an available hero archetype.");
            }
        }
        return errors;
    }

    static bool HasLegacyChoices(NewCampaignOptions o) => !string.IsNullOrEmpty(o.BackgroundId) || !string.IsNullOrEmpty(o.TrainingId) || !string.IsNullOrEmpty(o.TraitId);

    static bool HasLifeStages(NewCampaignOptions o) => o.LifeStages != null && o.LifeStages.Count > 0;

    static bool HasCreationChoices(NewCampaignOptions o) => HasLegacyChoices(o) || HasLifeStages(o);

    /// <summary>
    /// The explicit unit comes first. Any creation choice, or a culture other than the start's,
    /// uses the culture's default archetype. Otherwise the start's hero unit is used, then the
    /// culture's.
    /// </summary>
    static string ResolveHeroUnit(ContentDatabase content, NewCampaignOptions options, PlayerStartDef start, string cultureId)
    {
        if (!string.IsNullOrEmpty(options.PlayerHeroUnit)) return options.PlayerHeroUnit;
        if (HasCreationChoices(options) || cultureId != start.Culture)
            return CharacterCreation.DefaultArchetype(content, cultureId, start);
        return string.IsNullOrEmpty(start.HeroUnit) ? content.Culture(cultureId).HeroUnit : start.HeroUnit;
    }

    /// <summary>
    /// The state gets its own settings object, so later edits to the options do not reach it.
    /// </summary>
    static CampaignSettings CopySettings(CampaignSettings settings) => new CampaignSettings
    {
        Difficulty = settings.Difficulty,
        ActiveUnitBudget = settings.ActiveUnitBudget,
        PlayerDamageTaken = settings.PlayerDamageTaken,
        TroopDamageTaken = settings.TroopDamageTaken,
        PersuasionEase = settings.PersuasionEase,
        PlayerMapSpeedBonus = settings.PlayerMapSpeedBonus,
        DisguiseDetection = settings.DisguiseDetection,
        AiLordStrength = settings.AiLordStrength,
        FullInformation = settings.FullInformation,
        HeroesCanDie = settings.HeroesCanDie,
        Ironman = settings.Ironman,
        AutosaveSlots = settings.AutosaveSlots,
        AutosaveIntervalDays = settings.AutosaveIntervalDays,
        PeopleAge = settings.PeopleAge,
        OldAgeDeaths = settings.OldAgeDeaths,
        Births = settings.Births,
        LordsMarry = settings.LordsMarry,
        Rebellions = settings.Rebellions,
        RandomEvents = settings.RandomEvents,
        AiGarrisonsImprove = settings.AiGarrisonsImprove,
        CutScenes = settings.CutScenes,
    };

    public static Campaign Create(ContentDatabase content, NewCampaignOptions o)
    {
        System.Collections.Generic.List<string> errors = ValidateOptions(content, o);
        // All messages are joined by spaces into one exception.
        if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors));
        // Validation has already passed at this point, so a throwaway error list is enough. This
        // second call registers the custom content again and rebuilds the scenario.
        RealmPlan plan = PlanRealms(content, o, new System.Collections.Generic.List<string>());
        var scenario = plan?.Scenario ?? content.Scenarios.Get(o.ScenarioId);
        var start = scenario.PlayerStarts.First(s => s.Id == o.StartId);
        // A realm plan generates the world from the seed and the chosen realms, and
        // "world.continent" generates it from the seed alone. Any other world comes from content.
        var wd = plan != null ? ProceduralWorld.Generate(o.Seed, plan.Realms) : scenario.World == "world.continent" ? ProceduralWorld.Generate(o.Seed) : content.World(scenario.World);
        _ = content.Rules;
        // The generated id depends only on the seed, scenario, start and player name, so the same
        // inputs always give the same "cmp-" id with 16 hex digits. WorldGeneration stays null for
        // fixed worlds, whose GenerationVersion is 0. Realm specs are copied field by field into
        // new objects.
        var g = new CampaignState { CampaignId = string.IsNullOrEmpty(o.CampaignId) ? "cmp-" + TabsBannerlord.Core.Common.StableHash.Combine(o.Seed, TabsBannerlord.Core.Common.StableHash.Fnv1a64(o.ScenarioId + "|" + o.StartId + "|" + o.PlayerName)).ToString("x16") : o.CampaignId, ScenarioId = scenario.Id, WorldId = wd.Id,
            WorldGeneration = wd.GenerationVersion == 0 ? null : new WorldGenerationState { Version = wd.GenerationVersion, Seed = o.Seed, Realms = plan == null ? null : plan.Realms.Select(r => new RealmSpec { Culture = r.Culture, Name = r.Name, Capital = r.Capital, MarketTown = r.MarketTown, Biome = r.Biome }).ToList() },
            CustomContent = plan == null || plan.Custom.Cultures.Count == 0 ? null : plan.Custom, PlayerStartId = start.Id, DeveloperTools = o.DeveloperTools, DeveloperToolsDecided = true,
            Content = content.Manifest, Settings = CopySettings(o.Settings), Random = new RandomStreams(o.Seed) };
        // The clock starts at 08:00 on day 0 (minute 480). The next hourly tick falls at 09:00
        // (540) and the next daily tick at 1440, the start of day 1.
        g.Clock.Minute = FirstMinute; g.Clock.NextHourMinute = 540; g.Clock.NextDayMinute = 1440;
        var rng = g.Random.Get("names");
        foreach (var k in scenario.Kingdoms) g.Kingdoms.Add(new Kingdom { Id = k.Id, Name = k.Name, CultureId = k.Culture, RulerClanId = k.RulerClan, Color = k.Color, Symbol = k.Symbol });
        foreach (var l in wd.Locations)
        {
            var s = new Settlement { Id = l.Id, Name = l.Name, Type = l.Type, Position = new Vec2(l.X, l.Y), CultureId = l.Culture, BoundTo = l.BoundTo, Prosperity = l.Prosperity, BanditClanId = l.BanditClan, Product = l.Product, WallLevel = l.WallLevel, Militia = Campaign.StartingMilitia(l.Type, l.Id, l.Prosperity) };
            // Hideouts never get recruit slots.
            for (int i = 0; i < l.RecruitSlots && l.Type != SettlementType.Hideout; i++) s.Recruits.Add(new RecruitSlot());
            g.Settlements.Add(s);
        }
        // One ordinal set covers every clan, so generated lord names stay unique across the whole
        // campaign.
        var used = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var c in scenario.Clans)
        {
            var clan = new Clan { Id = c.Id, Name = c.Name, KingdomId = c.Kingdom, CultureId = c.Culture, Gold = c.Gold, Renown = c.Renown,
                IsBandit = c.IsBandit, Color = c.Color, Symbol = c.Symbol, BanditTroops = c.BanditTroops.Select(w => new WeightedUnit { Unit = w.Unit, Weight = w.Weight }).ToList() };
            g.Clans.Add(clan);
            foreach (string sid in c.Settlements) g.Settlements.Require(sid).OwnerClanId = clan.Id;
        }
        foreach (var gr in scenario.Garrisons) foreach (var r in gr.Troops) g.Settlements.Require(gr.Settlement).Garrison.Add(r.Unit, r.Count);
        // Villages without an owner belong to the same clan as the settlement they're bound to.
        foreach (var s in g.Settlements.Where(x => x.Type == SettlementType.Village && string.IsNullOrEmpty(x.OwnerClanId)))
            s.OwnerClanId = g.Settlements.Get(s.BoundTo ?? "")?.OwnerClanId ?? "";
        foreach (var st in new System.Collections.Generic.List<StanceDef>(scenario.Stances)) g.SetStance(st.A, st.B, st.War ? Stance.War : Stance.Peace);

        var culture = content.Culture(string.IsNullOrEmpty(o.PlayerCulture) ? start.Culture : o.PlayerCulture);
        string playerName = o.PlayerName.Trim();
        // The clan name falls back to the start's clan name, then to "<player>'s Clan".
        var playerClan = new Clan { Id = "clan.player", Name = string.IsNullOrWhiteSpace(o.ClanName) ? (string.IsNullOrEmpty(start.ClanName) ? playerName + "'s Clan" : start.ClanName) : o.ClanName.Trim(), KingdomId = start.Kingdom,
            CultureId = culture.Id, Gold = start.Gold, Renown = start.Renown, IsPlayerClan = true, Color = string.IsNullOrEmpty(o.BannerColor) ? "#d9a441" : o.BannerColor, Symbol = string.IsNullOrEmpty(o.BannerSymbol) ? "★" : o.BannerSymbol, EmblemColor = o.BannerEmblemColor ?? "" };
        // A life-story start adds gold for the chosen age bracket.
        if (HasLifeStages(o)) playerClan.Gold += CharacterCreation.StartingAge(o.StartingAge).Gold;
        g.Clans.Add(playerClan); g.PlayerClanId = playerClan.Id;
        string playerUnit = ResolveHeroUnit(content, o, start, culture.Id);
        var player = new Hero { Id = "hero.player", Name = playerName, ClanId = playerClan.Id, CultureId = culture.Id, UnitId = playerUnit,
            Occupation = HeroOccupation.Player, IsPlayer = true, Level = 1, Sex = o.PlayerSex == HeroSex.Female ? HeroSex.Female : HeroSex.Male, IsFamily = true,
            BornDay = -((HasLifeStages(o) && o.StartingAge > 0 ? o.StartingAge : 30) * 84L) };
        // Baseline skills are riding 15 and everything else 5. Both creation branches below
        // replace the whole dictionary, so the baseline only survives a plain start.
        foreach (string id in SkillIds.All) player.Skills[id] = id == "riding" ? 15 : 5;
        if (HasLifeStages(o))
        {
            player.Skills = CharacterCreation.LifeStageSkills(o.LifeStages);
            player.OriginFocus = CharacterCreation.OriginFocus(o.StartingAge);
            player.Attributes = CharacterCreation.LifeStageAttributes(o.LifeStages);
            // OriginAttributes records the number of life stages.
            player.OriginAttributes = CharacterCreation.LifeStages.Count;
            var creationFocus = new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var item in o.CreationFocus ?? new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal))
                if (item.Value > 0) creationFocus[item.Key] = item.Value;
            foreach (var item in CharacterCreation.LifeStageFocus(o.LifeStages)) player.SkillFocus[item.Key] = item.Value;
            foreach (var item in creationFocus)
            {
                int current;
                // Creation focus adds to the life-stage focus. For example, 1 from a stage plus 2
                // chosen gives 3.
                player.SkillFocus[item.Key] = (player.SkillFocus.TryGetValue(item.Key, out current) ? current : 0) + item.Value;
            }
            player.Creation = new CharacterCreationState { CultureId = culture.Id, ArchetypeId = playerUnit, BannerColor = playerClan.Color, BannerSymbol = playerClan.Symbol, BannerEmblemColor = playerClan.EmblemColor, LifeStages = new System.Collections.Generic.SortedDictionary<string, string>(o.LifeStages, System.StringComparer.Ordinal), Age = o.StartingAge, Focus = creationFocus, StartSettlementId = o.StartSettlementId ?? "" };
            // Every stage in CharacterCreation.LifeStages needs a choice in o.LifeStages, because
            // the indexer does not handle a missing key.
            player.Description = string.Join(" ", CharacterCreation.LifeStages.Select(stage => CharacterCreation.LifeStageChoice(stage.Id, o.LifeStages[stage.Id]).Description));
        }
        else if (HasCreationChoices(o))
        {
            player.Skills = CharacterCreation.StartingSkills(o.BackgroundId, o.TrainingId, o.TraitId);
            player.Creation = new CharacterCreationState { BackgroundId = o.BackgroundId, TrainingId = o.TrainingId, TraitId = o.TraitId,
                CultureId = culture.Id, ArchetypeId = playerUnit, BannerColor = playerClan.Color, BannerSymbol = playerClan.Symbol, BannerEmblemColor = playerClan.EmblemColor };
            // Validation already required each id to match a choice, so First finds one.
            var background = CharacterCreation.Backgrounds.First(choice => choice.Id == o.BackgroundId);
            var training = CharacterCreation.Trainings.First(choice => choice.Id == o.TrainingId);
            var trait = CharacterCreation.Traits.First(choice => choice.Id == o.TraitId);
            player.Description = background.Description + " " + training.Description + " " + trait.Description;
        }
        g.Heroes.Add(player); g.PlayerHeroId = player.Id; playerClan.LeaderHeroId = player.Id;

        if (start.Kind == StartKind.Commander)
        {
            foreach (string sid in start.OwnedSettlements)
            {
                // A commander start empties the owned settlement's garrison before the start's own
                // garrisons are added. Its bound villages are reassigned here because the
                // inheritance above has already run.
                var s = g.Settlements.Require(sid); s.OwnerClanId = playerClan.Id; s.Garrison = new TroopRoster();
                foreach (var v in g.Settlements.Where(x => x.Type == SettlementType.Village && x.BoundTo == sid)) v.OwnerClanId = playerClan.Id;
            }
            foreach (var gr in start.Garrisons) foreach (var r in gr.Troops) g.Settlements.Require(gr.Settlement).Garrison.Add(r.Unit, r.Count);
        }

        // The chosen settlement overrides the start's location.
        var home = g.Settlements.Require(string.IsNullOrEmpty(o.StartSettlementId) ? start.StartLocation : o.StartSettlementId);
        var pp = new Party { Id = "party.player", Name = player.Name + "'s Warband", Kind = PartyKind.Player, ClanId = playerClan.Id, LeaderHeroId = player.Id,
            HomeSettlementId = home.Id, Position = home.Position, Food = start.Food, Morale = 60, State = PartyState.InSettlement, CurrentSettlementId = home.Id };
        pp.Troops.Heroes.Add(player.Id);
        foreach (var r in start.Troops) pp.Troops.Add(r.Unit, r.Count);
        player.PartyId = pp.Id; g.Parties.Add(pp); g.PlayerPartyId = pp.Id;
        g.Player.Activity = PlayerActivity.InSettlement; g.Player.MenuSettlementId = home.Id; g.MerchantCaravansStarted = true;
        // The Campaign must exist before lords and bandits are created, because their parties and
        // navigation come from it.
        var campaign = new Campaign(content, g);

        // NPC lords: every non-bandit clan gets its heroes and parties, at towns and castles before villages.
        foreach (var c in scenario.Clans.Where(c => !c.IsBandit))
        {
            var clan = g.Clans.Require(c.Id);
            // Towns and castles sort ahead of villages, with ties broken by ordinal id. Every lord
            // of a clan starts at the same first candidate. A clan that owns nothing gets heroes
            // without parties.
            var candidates = g.Settlements.Where(s => s.OwnerClanId == clan.Id).OrderBy(s => s.Type == SettlementType.Village ? 1 : 0).ThenBy(s => s.Id, System.StringComparer.Ordinal).ToList();
            // The first lord becomes clan leader, even when the clan has no settlement.
            int c2 = 0;
            foreach (var lord in c.Lords)
            {
                var culture2 = content.Culture(c.Culture);
                // Heroes are handled in scenario clan and lord order, and that order fixes both
                // the allocated ids and the "names" draws. Reordering it changes names and skills
                // for the same seed.
                string hid = g.Ids.Allocate("hero");
                var h = new Hero { Id = hid, Name = string.IsNullOrEmpty(lord.Name) ? PickName(culture2, rng, used) : lord.Name, ClanId = clan.Id, CultureId = c.Culture,
                    UnitId = string.IsNullOrEmpty(lord.Unit) ? Campaign.LordUnitFor(content, c.Culture, hid) : lord.Unit, Occupation = HeroOccupation.Lord, Level = 5 };
                foreach (string id in SkillIds.Original)
                    h.Skills[id] = id is "smithing" or "riding" ? 10 : 10 + rng.Range(0, 30);
                g.Heroes.Add(h);
                if (c2 == 0) clan.LeaderHeroId = h.Id;
                c2++;
                if (candidates.Count == 0) { h.SettlementId = ""; continue; }
                var party = campaign.CreateLordParty(h, candidates[0]);
                // An explicit troop list replaces the default of PartyTroops basic troops.
                if (lord.Troops.Count > 0) { foreach (var r in lord.Troops) party.Troops.Add(r.Unit, r.Count); }
                else party.Troops.Add(culture2.BasicTroop, lord.PartyTroops);
            }
        }
        // Villager parties wander every village from day one.
        foreach (var v in g.Settlements.Where(s => s.Type == SettlementType.Village).ToList())
            for (int i = 0; i < scenario.VillagerPartiesPerVillage; i++)
            {
                // An unowned village gives its villagers ClanId "".
                var clan = g.Clans.Get(v.OwnerClanId);
                string unit = content.Culture(v.CultureId).BasicTroop;
                var p = new Party { Id = g.Ids.Allocate("party"), Name = "Villagers of " + v.Name, Kind = PartyKind.Villager, ClanId = clan?.Id ?? "",
                    HomeSettlementId = v.Id, Position = v.Position, State = PartyState.InSettlement, CurrentSettlementId = v.Id, Morale = 50,
                    WaitUntilMinute = g.Clock.Minute + 60 * rng.Range(1, 12) };
                // Each villager party gets 4 plus rng.Range(0, 5) basic troops.
                p.Troops.Add(unit, 4 + rng.Range(0, 5));
                g.Parties.Add(p);
            }

        // Bandits in their hideouts.
        var wrng = g.Random.Get("world");
        foreach (var h in g.Settlements.Where(s => s.Type == SettlementType.Hideout).ToList())
        {
            var clan = g.Clans.Get(h.BanditClanId);
            // Each hideout gets two bandit parties, and none if its bandit clan is unknown.
            for (int i = 0; i < 2 && clan != null; i++)
            {
                var p = campaign.SpawnBanditParty(h, clan, wrng);
                // Start a little off centre so a fresh save isn't full of parties already inside their hideout.
                for (int t = 0; t < 10; t++)
                {
                    var off = new Vec2(wrng.Range(-4.0, 4.0), wrng.Range(-4.0, 4.0));
                    if (campaign.Nav.IsPassable(h.Position + off) && campaign.Nav.SameComponent(h.Position, h.Position + off)) { p.Position = h.Position + off; break; }
                }
            }
        }

        // Recruit availability.
        var rrng = g.Random.Get("recruitment");
        foreach (var s in g.Settlements.Where(x => x.Type != SettlementType.Hideout)) FillRecruits(content, s, rrng);

        // These run only after every hero, party and settlement exists.
        campaign.EnsureNotableFields();
        campaign.HeroDevelopmentSystem.EnsureHeroAttributes();
        campaign.StartFamilies();
        // The creator asked who the character is, so the families prompt does not ask again.
        g.Families.PlayerSexChosen = o.PlayerSex != HeroSex.None;
        campaign.EnsureLordHorses();
        campaign.StartMerchantCaravans();
        campaign.RefreshContractOffers();
        g.AddLog(LogCategory.Info, player.Name + " begins their journey at " + home.Name + ".", new[] { home.Id });
        // Revision starts at 1 once setup is complete.
        g.Revision = 1;
        return campaign;
    }

    /// <summary>Fills each empty volunteer slot, three in four, from the culture's village or town recruits.</summary>
    internal static void FillRecruits(ContentDatabase content, Settlement s, RandomStream rrng)
    {
        var cul = content.Culture(s.CultureId);
        var table = s.Type == SettlementType.Village ? cul.VillageRecruits : cul.TownRecruits;
        foreach (var slot in s.Recruits.Where(x => !x.Available))
            if (table.Count > 0 && rrng.Chance(0.75))
            {
                int idx = rrng.PickWeighted(new System.Collections.Generic.List<double>(table.Select(w => w.Weight)));
                // A negative index from PickWeighted leaves the slot unavailable.
                if (idx >= 0) { slot.UnitId = table[idx].Unit; slot.Available = true; }
            }
    }

    static string PickName(CultureDef c, RandomStream rng, System.Collections.Generic.HashSet<string> used)
    {
        for (int i = 0; i < 20 && c.HeroNames.Count > 0; i++)
        {
            string n = c.HeroNames[rng.Range(0, c.HeroNames.Count)];
            if (used.Add(n)) return n;
        }
        // After 20 misses, or with no names at all, the fallback counts used names. With 7 used it
        // gives "<culture> Lord 8".
        string fallback = c.Name + " Lord " + (used.Count + 1);
        used.Add(fallback); return fallback;
    }
}
