/*
 * The facade's crafting side: the smithy (SmithingSystem and its developer cheats), the herd,
 * the lords' mounts, the horse market and stud farms (HorseLifeSystem), the wardrobe, and heroes'
 * equipment: the four slots, the party's bag and the outfitter's stock. Forwarders keep the names
 * the panels call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// Each subsystem is built on first use through ??= and then reused for the rest of the
        /// campaign's life. Every one is given this campaign, so they all read and write the same
        /// State that the facade's other parts work on.
        /// </summary>
        SmithingSystem _smithing; internal SmithingSystem SmithingSystem => _smithing ??= new SmithingSystem(this);
        SmithingDeveloperSystem _smithingDeveloper; internal SmithingDeveloperSystem SmithingDeveloperSystem => _smithingDeveloper ??= new SmithingDeveloperSystem(this);
        /// <summary>
        /// HorsesSystem covers the herd: the horses the player's clan owns and which hero rides
        /// which. BuildManifest reads it through HeroRides and HeroMount when it mounts a hero of
        /// the player's clan.
        /// </summary>
        HorsesSystem _horses; internal HorsesSystem HorsesSystem => _horses ??= new HorsesSystem(this);
        /// <summary>
        /// LordHorsesSystem keeps the horses of AI clan lords. BuildManifest asks it first through
        /// LordMountForBattle, and only falls back to a herd horse when that returns null.
        /// </summary>
        LordHorsesSystem _lordHorses; internal LordHorsesSystem LordHorsesSystem => _lordHorses ??= new LordHorsesSystem(this);
        HorseLifeSystem _horseLife; internal HorseLifeSystem HorseLifeSystem => _horseLife ??= new HorseLifeSystem(this);
        WardrobeSystem _wardrobe; internal WardrobeSystem WardrobeSystem => _wardrobe ??= new WardrobeSystem(this);
        /// <summary>
        /// EquipmentSystem serves both the panels and battle. BuildManifest calls
        /// HeroEquipmentStats through the forwarder below to give each hero combatant its equipment
        /// stats.
        /// </summary>
        EquipmentSystem _equipment; internal EquipmentSystem EquipmentSystem => _equipment ??= new EquipmentSystem(this);

        /// <summary>
        /// This is the crafting hook that runs when the campaign starts, alongside StartedBattles.
        /// The Ensure calls run first, and only then are the outfitters stocked and the horse
        /// markets restocked.
        /// </summary>
        partial void StartedCrafting()
        {
            SmithingSystem.EnsureSmithingFields();
            HorsesSystem.EnsureHorseFields();
            WardrobeSystem.EnsureWardrobeFields();
            // Lord horses are set up at start because LordMountForBattle is consulted for every
            // hero that BuildManifest fields. A lord without one falls back to a herd horse, and
            // only if HeroRides says he rides.
            LordHorsesSystem.EnsureLordHorses();
            EquipmentSystem.StockOutfitters();
            HorseLifeSystem.RestockMarkets();
        }
        /// <summary>
        /// Smithing is the only crafting work done each hour. The horses and the lords' mounts
        /// advance only once a day, in DailyCrafting.
        /// </summary>
        partial void HourlyCrafting() { SmithingSystem.HourlySmithing(); }
        /// <summary>
        /// The daily order is: smithing orders first, then the market and stud horses, then the
        /// lords' mounts.
        /// </summary>
        partial void DailyCrafting()
        {
            SmithingSystem.DailySmithingOrders();
            HorseLifeSystem.DailyHorses();
            LordHorsesSystem.DailyLordHorses();
        }

        // ---------------- smithing ----------------

        public IEnumerable<Hero> PartySmiths() => SmithingSystem.PartySmiths();
        /// <summary>
        /// The smithing forwarders pass their arguments through unchanged. Every check and state
        /// change happens inside SmithingSystem.
        /// </summary>
        public double SmithingMaxStamina(Hero hero) => SmithingSystem.SmithingMaxStamina(hero);
        public double SmithingStamina(Hero hero) => SmithingSystem.SmithingStamina(hero);
        public string SmithyReason() => SmithingSystem.SmithyReason();
        public string SmithReason(string heroId) => SmithingSystem.SmithReason(heroId);
        public int MaterialCount(Party party, SmithingMaterial m) => SmithingSystem.MaterialCount(party, m);
        internal void AddMaterial(Party party, SmithingMaterial m, int delta) => SmithingSystem.AddMaterial(party, m, delta);
        public IEnumerable<RefiningRecipe> KnownRecipes(Hero smith) => SmithingSystem.KnownRecipes(smith);
        public string RefineReason(string heroId, string recipeId) => SmithingSystem.RefineReason(heroId, recipeId);
        /// <summary>
        /// Most actions come as a pair: a ...Reason method that returns a string, and a command
        /// that returns a CommandResult. The same pattern repeats below for horses, the stud, the
        /// wardrobe and equipment.
        /// </summary>
        public CommandResult Refine(string heroId, string recipeId) => SmithingSystem.Refine(heroId, recipeId);
        public SortedDictionary<SmithingMaterial, int> SmeltingPreview(string itemId) => SmithingSystem.SmeltingPreview(itemId);
        public bool CanSmelt(string itemId) => SmithingSystem.CanSmelt(itemId);
        public string SmeltReason(string heroId, string itemId) => SmithingSystem.SmeltReason(heroId, itemId);
        public CommandResult Smelt(string heroId, string itemId) => SmithingSystem.Smelt(heroId, itemId);
        public bool PartUnlocked(string partId) => SmithingSystem.PartUnlocked(partId);
        public int ResearchPoints(WeaponClass c) => SmithingSystem.ResearchPoints(c);
        public int ResearchNeeded(WeaponClass c) => SmithingSystem.ResearchNeeded(c);
        /// <summary>
        /// With forOrder left at false, this previews a free design, not one made against a
        /// crafting order.
        /// </summary>
        public WeaponDesignPreview PreviewWeapon(string heroId, WeaponClass c, IList<string> partIds, bool forOrder = false) => SmithingSystem.PreviewWeapon(heroId, c, partIds, forOrder);
        public string ForgeReason(string heroId, WeaponClass c, IList<string> partIds) => SmithingSystem.ForgeReason(heroId, c, partIds);
        /// <summary>
        /// Forge and CompleteOrder both accept an optional ForgingWork and pass it on as given,
        /// null included.
        /// </summary>
        public CommandResult Forge(string heroId, WeaponClass c, IList<string> partIds, string name, ForgingWork work = null) => SmithingSystem.Forge(heroId, c, partIds, name, work);
        public string RenameReason(string itemId, string name) => SmithingSystem.RenameReason(itemId, name);
        public CommandResult RenameCraftedWeapon(string itemId, string name) => SmithingSystem.RenameCraftedWeapon(itemId, name);
        public IEnumerable<CraftingOrderState> OrdersAt(string settlementId) => SmithingSystem.OrdersAt(settlementId);
        public CraftingOrderState Order(string orderId) => SmithingSystem.Order(orderId);
        /// <summary>
        /// This is internal and takes the caller's RandomStream, so order generation draws from
        /// whichever stream it is handed.
        /// </summary>
        internal CraftingOrderState CreateOrder(Settlement town, int slot, RandomStream rng) => SmithingSystem.CreateOrder(town, slot, rng);
        public string OrderReason(string heroId, string orderId, IList<string> partIds) => SmithingSystem.OrderReason(heroId, orderId, partIds);
        /// <summary>
        /// This is a static forwarder. In a static member the name SmithingSystem can only mean the
        /// type, not the instance property of the same name, so EvaluateOrder must itself be static
        /// on SmithingSystem. The same holds for BreedOf, HorseQuality, IsHorseRanch and
        /// SetEquipmentCount.
        /// </summary>
        public static OrderEvaluation EvaluateOrder(CraftingOrderState order, WeaponStats delivered, long deliveredValue) => SmithingSystem.EvaluateOrder(order, delivered, deliveredValue);
        public CommandResult CompleteOrder(string heroId, string orderId, IList<string> partIds, string name, ForgingWork work = null) => SmithingSystem.CompleteOrder(heroId, orderId, partIds, name, work);

        /// <summary>
        /// The developer cheats live in a system of their own. DeveloperSmithingReason takes an
        /// optional hero id, which defaults to null.
        /// </summary>
        public string DeveloperSmithingReason(string heroId = null) => SmithingDeveloperSystem.DeveloperSmithingReason(heroId);
        public CommandResult DeveloperAddSmithingMaterials() => SmithingDeveloperSystem.DeveloperAddSmithingMaterials();
        public CommandResult DeveloperClearSmithingMaterials() => SmithingDeveloperSystem.DeveloperClearSmithingMaterials();
        public CommandResult DeveloperSetSmithingSkill(string heroId, int level) => SmithingDeveloperSystem.DeveloperSetSmithingSkill(heroId, level);
        public CommandResult DeveloperRestoreSmithingStamina(string heroId) => SmithingDeveloperSystem.DeveloperRestoreSmithingStamina(heroId);
        public CommandResult DeveloperLearnAllSmithingParts() => SmithingDeveloperSystem.DeveloperLearnAllSmithingParts();
        public CommandResult DeveloperNewSmithingOrders() => SmithingDeveloperSystem.DeveloperNewSmithingOrders();
        /// <summary>
        /// DeveloperDone is internal and forwards a message plus an optional link to the developer
        /// system's own DeveloperDone.
        /// </summary>
        internal CommandResult DeveloperDone(string message, string link = null) => SmithingDeveloperSystem.DeveloperDone(message, link);

        // ---------------- the herd ----------------

        public void EnsureHorseFields() => HorsesSystem.EnsureHorseFields();
        /// <summary>
        /// HorseFollows at the end of this file looks up the hero's MountId through this method and
        /// does nothing when no horse comes back.
        /// </summary>
        public HorseState Horse(string id) => HorsesSystem.Horse(id);
        public static HorseBreedDef BreedOf(HorseState horse) => HorsesSystem.BreedOf(horse);
        public string BreedName(HorseState horse) => HorsesSystem.BreedName(horse);
        public double HorseAge(HorseState horse) => HorsesSystem.HorseAge(horse);
        public int HorseLevel(HorseState horse) => HorsesSystem.HorseLevel(horse);
        public double HorseBond(HorseState horse, string heroId) => HorsesSystem.HorseBond(horse, heroId);
        public static string HorseQuality(HorseState horse) => HorsesSystem.HorseQuality(horse);
        public HorseStats HorseCurrentStats(HorseState horse) => HorsesSystem.HorseCurrentStats(horse);
        public int HorseDifficulty(HorseState horse, Hero rider) => HorsesSystem.HorseDifficulty(horse, rider);
        public Hero HorseRider(HorseState horse) => HorsesSystem.HorseRider(horse);
        public IEnumerable<HorseState> PartyHorses(Party party) => HorsesSystem.PartyHorses(party);
        public IEnumerable<HorseState> ClanHorses() => HorsesSystem.ClanHorses();
        /// <summary>
        /// BuildManifest takes the herd horse from here and hands it to
        /// LordHorsesSystem.MountForBattle. That happens only when LordMountForBattle gave nothing
        /// and HeroRides is true.
        /// </summary>
        public HorseState HeroMount(Hero hero) => HorsesSystem.HeroMount(hero);
        public string HorseRideReason(HorseState horse, Hero hero) => HorsesSystem.HorseRideReason(horse, hero);
        public bool RidingArchetype(Hero hero) => HorsesSystem.RidingArchetype(hero);
        /// <summary>
        /// HeroRides decides whether a player-clan hero is fielded mounted at all. A false here
        /// leaves Mount null, even when HeroMount would return a horse.
        /// </summary>
        public bool HeroRides(Hero hero) => HorsesSystem.HeroRides(hero);
        public long HorseValue(HorseState horse) => HorsesSystem.HorseValue(horse);
        public bool ClanHasRidingPerk(string perk) => HorsesSystem.ClanHasRidingPerk(perk);
        public string AssignMountReason(string heroId, string horseId) => HorsesSystem.AssignMountReason(heroId, horseId);
        public CommandResult AssignMount(string heroId, string horseId) => HorsesSystem.AssignMount(heroId, horseId);
        public string UnassignMountReason(string heroId) => HorsesSystem.UnassignMountReason(heroId);
        public CommandResult UnassignMount(string heroId) => HorsesSystem.UnassignMount(heroId);
        public string SetRidingReason(string heroId, bool ride) => HorsesSystem.SetRidingReason(heroId, ride);
        public CommandResult SetHeroRiding(string heroId, bool ride) => HorsesSystem.SetHeroRiding(heroId, ride);
        public string RenameHorseReason(string horseId, string name) => HorsesSystem.RenameHorseReason(horseId, name);
        public CommandResult RenameHorse(string horseId, string name) => HorsesSystem.RenameHorse(horseId, name);
        public string GeldReason(string horseId) => HorsesSystem.GeldReason(horseId);
        public CommandResult GeldHorse(string horseId) => HorsesSystem.GeldHorse(horseId);
        internal string NewHorseId() => HorsesSystem.NewHorseId();
        /// <summary>
        /// assignId defaults to true. A caller that passes false gets a horse without a new id and
        /// has to give it one itself, for example through NewHorseId.
        /// </summary>
        internal HorseState CreateHorse(HorseBreedDef breed, RandomStream rng, double ageYears, double qualityBias, string origin, bool assignId = true)
            => HorsesSystem.CreateHorse(breed, rng, ageYears, qualityBias, origin, assignId);

        public void EnsureLordHorses() => LordHorsesSystem.EnsureLordHorses();
        public HorseState LordHorse(Hero hero) => LordHorsesSystem.LordHorse(hero);
        public MountSpec LordMountForBattle(Hero hero) => LordHorsesSystem.LordMountForBattle(hero);
        /// <summary>
        /// This takes the outcomes of both the hero and the mount, plus a RandomStream. It also
        /// takes a List&lt;string&gt; named lines, all passed through to LordHorsesSystem
        /// unchanged.
        /// </summary>
        internal bool ApplyLordHorseOutcome(Combatant c, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool simulated, Party captor, RandomStream rng, List<string> lines)
            => LordHorsesSystem.ApplyLordHorseOutcome(c, heroOutcome, mountOutcome, heroCaptured, heroDied, simulated, captor, rng, lines);
        internal void BringLordHorseIntoClan(Hero hero) => LordHorsesSystem.BringLordHorseIntoClan(hero);
        internal void ForgetLordHorse(Hero hero) => LordHorsesSystem.ForgetLordHorse(hero);

        // ---------------- the horse market and stud farms ----------------

        public static bool HasHorseMarket(Settlement place) => HorseLifeSystem.HasHorseMarket(place);
        /// <summary>
        /// IsHorseRanch is static, as is HasHorseMarket above, so a settlement can be checked
        /// without reaching any horse system instance.
        /// </summary>
        public static bool IsHorseRanch(Settlement place) => HorseLifeSystem.IsHorseRanch(place);
        public string HorseMarketReason() => HorseLifeSystem.HorseMarketReason();
        /// <summary>
        /// This is the only forwarder here that copies its result: ToList gives the caller a new
        /// list rather than the system's own sequence.
        /// </summary>
        public List<HorseState> MarketHorses(string settlementId) => HorseLifeSystem.MarketHorses(settlementId).ToList();
        public long HorseBuyPrice(HorseState horse) => HorseLifeSystem.HorseBuyPrice(horse);
        public EquipmentTradeQuote QuoteHorsePurchase(string horseId) => HorseLifeSystem.QuoteHorsePurchase(horseId);
        public CommandResult BuyHorse(string horseId) => HorseLifeSystem.BuyHorse(horseId);
        public EquipmentTradeQuote QuoteHorseSale(string horseId) => HorseLifeSystem.QuoteHorseSale(horseId);
        public CommandResult SellHorse(string horseId) => HorseLifeSystem.SellHorse(horseId);
        public HerdSummary Herd(Party party) => HorseLifeSystem.Herd(party);
        /// <summary>
        /// escapedHeroIds defaults to null and is passed on as given. The returned string comes
        /// from HorseLifeSystem, just as SeizeCargo returns its own report line.
        /// </summary>
        internal string SeizeHerd(Party party, IList<string> escapedHeroIds = null) => HorseLifeSystem.SeizeHerd(party, escapedHeroIds);
        /// <summary>
        /// This forwards to HorseLifeSystem. Unlike the lord-horse hook it also takes whether the
        /// side won, and it puts the captor last in its parameter list.
        /// </summary>
        internal void ApplyHorseBattleOutcome(Combatant c, CombatOutcome heroOutcome, CombatOutcome mountOutcome, bool heroCaptured, bool heroDied, bool won, bool simulated, RandomStream rng, List<string> lines, Party captor)
            => HorseLifeSystem.ApplyHorseBattleOutcome(c, heroOutcome, mountOutcome, heroCaptured, heroDied, won, simulated, rng, lines, captor);
        public StudFarmState StudFarm(string settlementId) => HorseLifeSystem.StudFarm(settlementId);
        public IEnumerable<HorseState> StudHorses(string settlementId) => HorseLifeSystem.StudHorses(settlementId);
        /// <summary>
        /// The stud's capacity and the gestation length come from HorseLifeSystem without any
        /// argument.
        /// </summary>
        public int StudCapacity() => HorseLifeSystem.StudCapacity();
        public int GestationDays() => HorseLifeSystem.GestationDays();
        public string StudVisitReason(string settlementId) => HorseLifeSystem.StudVisitReason(settlementId);
        public string BuyStudFarmReason() => HorseLifeSystem.BuyStudFarmReason();
        public CommandResult BuyStudFarm() => HorseLifeSystem.BuyStudFarm();
        public string SellStudFarmReason(string settlementId) => HorseLifeSystem.SellStudFarmReason(settlementId);
        public CommandResult SellStudFarm(string settlementId) => HorseLifeSystem.SellStudFarm(settlementId);
        public string StableAtStudReason(string horseId) => HorseLifeSystem.StableAtStudReason(horseId);
        public CommandResult StableAtStud(string horseId) => HorseLifeSystem.StableAtStud(horseId);
        public string TakeFromStudReason(string horseId) => HorseLifeSystem.TakeFromStudReason(horseId);
        public CommandResult TakeFromStud(string horseId) => HorseLifeSystem.TakeFromStud(horseId);
        public string BreedReason(string mareId, string stallionId) => HorseLifeSystem.BreedReason(mareId, stallionId);
        public CommandResult BreedHorses(string mareId, string stallionId) => HorseLifeSystem.BreedHorses(mareId, stallionId);

        // ---------------- the wardrobe ----------------

        public static bool SupportsWardrobe(UnitDef unit) => WardrobeSystem.SupportsWardrobe(unit);
        public ClothingPieceDef ClothingPiece(string id) => WardrobeSystem.ClothingPiece(id);
        public IEnumerable<ClothingPieceDef> ClothingPieces => WardrobeSystem.ClothingPieces;
        /// <summary>
        /// The returned int is HorseLifeSystem-independent: it is whatever ImportWardrobe in
        /// WardrobeSystem returns for the given catalogue.
        /// </summary>
        public int ImportWardrobe(WardrobeCatalogue catalogue) => WardrobeSystem.ImportWardrobe(catalogue);
        public Dictionary<string, SortedSet<string>> ClothingCultures() => WardrobeSystem.ClothingCultures();
        public WornClothingState WornClothing(Hero hero, ClothingSlot slot, int layer = 1) => WardrobeSystem.WornClothing(hero, slot, layer);
        /// <summary>
        /// ExtraClothingLayers just below is a second name for this same call. Both forward to
        /// WardrobeSystem.ExtraLayers with the same arguments.
        /// </summary>
        public List<int> ExtraLayers(Hero hero, ClothingSlot slot) => WardrobeSystem.ExtraLayers(hero, slot);
        public List<int> ExtraClothingLayers(Hero hero, ClothingSlot slot) => WardrobeSystem.ExtraLayers(hero, slot);
        public string WardrobeHeroReason(string heroId) => WardrobeSystem.WardrobeHeroReason(heroId);
        public string ClothingEquipReason(string heroId, string pieceId, bool extraLayer = false) => WardrobeSystem.ClothingEquipReason(heroId, pieceId, extraLayer);
        public CommandResult EquipClothing(string heroId, string pieceId, bool extraLayer = false) => WardrobeSystem.EquipClothing(heroId, pieceId, extraLayer);
        public string ClothingResetReason(string heroId, ClothingSlot slot) => WardrobeSystem.ClothingResetReason(heroId, slot);
        public CommandResult ResetClothing(string heroId, ClothingSlot slot) => WardrobeSystem.ResetClothing(heroId, slot);
        public string ClothingLayerRemoveReason(string heroId, ClothingSlot slot, int layer) => WardrobeSystem.ClothingLayerRemoveReason(heroId, slot, layer);
        public CommandResult RemoveClothingLayer(string heroId, ClothingSlot slot, int layer) => WardrobeSystem.RemoveClothingLayer(heroId, slot, layer);
        public string ClothingBareReason(string heroId, ClothingSlot slot) => WardrobeSystem.ClothingBareReason(heroId, slot);
        public CommandResult SetClothingBare(string heroId, ClothingSlot slot) => WardrobeSystem.SetClothingBare(heroId, slot);
        /// <summary>
        /// The layer parameter defaults to 1 here, as it does for WornClothing and
        /// SetClothingColors.
        /// </summary>
        public string ClothingColorReason(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) => WardrobeSystem.ClothingColorReason(heroId, slot, colors, layer);
        public CommandResult SetClothingColors(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) => WardrobeSystem.SetClothingColors(heroId, slot, colors, layer);
        public double HeroSize(Hero hero) => WardrobeSystem.HeroSize(hero);
        public double HeroNaturalSize(Hero hero) => WardrobeSystem.HeroNaturalSize(hero);
        public double HeroGrowth(Hero hero) => WardrobeSystem.HeroGrowth(hero);
        public double HeroBodySize(Hero hero) => WardrobeSystem.HeroBodySize(hero);
        public string HeroSizeReason(string heroId, double size) => WardrobeSystem.HeroSizeReason(heroId, size);
        public CommandResult SetHeroSize(string heroId, double size) => WardrobeSystem.SetHeroSize(heroId, size);
        /// <summary>
        /// This is internal and takes the player's party along with the unit ids of the downed
        /// combatants, forwarding both to WardrobeSystem.
        /// </summary>
        internal string LootClothing(Party player, IEnumerable<string> downedUnitIds) => WardrobeSystem.LootClothing(player, downedUnitIds);

        // ---------------- equipment ----------------

        public int EquipmentCount(Party party, string id) => EquipmentSystem.EquipmentCount(party, id);
        public int EquipmentStock(Settlement town, string id) => EquipmentSystem.EquipmentStock(town, id);
        /// <summary>
        /// SetEquipmentCount is static and works on any bag passed in as a sorted dictionary of id
        /// to count, not only on a party's own bag.
        /// </summary>
        public static void SetEquipmentCount(SortedDictionary<string, int> bag, string id, int count) => EquipmentSystem.SetEquipmentCount(bag, id, count);
        public OwnedItemInfo ItemInfo(string id) => EquipmentSystem.ItemInfo(id);
        public double EquipmentWeight(Party party) => EquipmentSystem.EquipmentWeight(party);
        public EquipmentSlot? EquipmentSlotOf(string id) => EquipmentSystem.EquipmentSlotOf(id);
        public bool IsOffHandWeapon(string id) => EquipmentSystem.IsOffHandWeapon(id);
        public bool DualWields(Hero hero) => EquipmentSystem.DualWields(hero);
        public string EquipmentCommandReason() => EquipmentSystem.EquipmentCommandReason();
        public string EquipmentHeroReason(string heroId) => EquipmentSystem.EquipmentHeroReason(heroId);
        public string EquipmentEquipReason(string heroId, string itemId, bool swapIntoOffHand = false) => EquipmentSystem.EquipmentEquipReason(heroId, itemId, swapIntoOffHand);
        public CommandResult EquipHeroItem(string heroId, string itemId, bool swapIntoOffHand = false) => EquipmentSystem.EquipHeroItem(heroId, itemId, swapIntoOffHand);
        public string EquipmentUnequipReason(string heroId, EquipmentSlot slot) => EquipmentSystem.EquipmentUnequipReason(heroId, slot);
        public CommandResult UnequipHeroItem(string heroId, EquipmentSlot slot) => EquipmentSystem.UnequipHeroItem(heroId, slot);
        public EquipmentTradeQuote QuoteEquipmentTrade(string itemId, bool buying) => EquipmentSystem.QuoteEquipmentTrade(itemId, buying);
        public CommandResult TradeEquipment(string itemId, bool buying) => EquipmentSystem.TradeEquipment(itemId, buying);
        /// <summary>Dresses the new player hero in the creator's looks: the clothing the wardrobe knows, and the size; unknown pieces are left off.</summary>
        public CommandResult ApplyCreationLooks(HeroEquipmentState looks)
        {
            // The player hero is read before looks is checked. A null looks still succeeds at once
            // with an empty message and without touching State.
            var hero = State.PlayerHero;
            if (looks == null) return CommandResult.Success("");
            // This check comes after the null looks case, so looks of null succeed even when there
            // is no player hero.
            if (hero == null) return CommandResult.Fail("There is no player hero.");
            // wear is the hero's slot-to-clothing map from the wardrobe. Entries are written into
            // it slot by slot, and any slot that looks does not name is left as it was.
            var wear = WardrobeSystem.Wear(hero);
            var skipped = new List<string>();
            // A piece is put on only when it is bare or its id is in State.Wardrobe.Pieces. If the
            // wardrobe or its Pieces map is null, ?. yields null, the == true test fails, and the
            // piece is skipped. Example: looks with a bare slot, a known piece and an unknown
            // piece "x" puts on two and skips one.
            foreach (var kv in looks.Clothing.Where(kv => kv.Value != null))
                if (kv.Value.Bare || State.Wardrobe?.Pieces?.ContainsKey(kv.Value.PieceId) == true)
                    wear[kv.Key] = new WornClothingState { PieceId = kv.Value.PieceId ?? "", Bare = kv.Value.Bare, Colors = new List<int>(kv.Value.Colors ?? new List<int>()) };
                else skipped.Add(kv.Value.PieceId);
            // The size is written only when the creator actually chose one. Otherwise the hero's
            // loadout keeps its current Size and SizeChosen.
            if (looks.SizeChosen) { hero.Loadout.Size = looks.Size; hero.Loadout.SizeChosen = true; }
            // State is touched whenever a hero and looks are both present, even if every piece was
            // skipped and no size was chosen.
            State.Touch();
            // Skipped pieces never cause a failure. With the example above, the result is a
            // success whose message is "Left off pieces the game does not have: x."
            return CommandResult.Success(skipped.Count == 0 ? "" : "Left off pieces the game does not have: " + string.Join(", ", skipped) + ".");
        }
        public string EquipmentDropReason(string itemId, int count) => EquipmentSystem.EquipmentDropReason(itemId, count);
        public CommandResult DropEquipment(string itemId, int count) => EquipmentSystem.DropEquipment(itemId, count);
        public string EquipmentReunionReason(Party from, Party to) => EquipmentSystem.EquipmentReunionReason(from, to);
        public void ReuniteEquipment(Party from, Party to) => EquipmentSystem.ReuniteEquipment(from, to);
        public TroopRole? WeaponRole(string id) => EquipmentSystem.WeaponRole(id);
        public EquipmentStats HeroEquipmentStats(Hero hero, HeroEquipmentState loadout = null) => EquipmentSystem.HeroEquipmentStats(hero, loadout);
        public WeaponSheet WeaponSheet(string itemId, Hero hero = null) => EquipmentSystem.WeaponSheet(itemId, hero);
        /// <summary>
        /// This is null-propagating: a hero with no loadout gives null. Otherwise it returns
        /// whatever HeroEquipmentState.Copy returns, and BuildManifest stores that on the
        /// combatant.
        /// </summary>
        public static HeroEquipmentState CopyHeroLoadout(HeroEquipmentState loadout) => loadout?.Copy();

        /// <summary>The horses with one party join the other's herd.</summary>
        public void ReuniteHorses(Party from, Party to)
        {
            // There is nothing to do without both parties, or when the two are the same party.
            if (from == null || to == null || from == to) return;
            // ToList fixes which horses belong to the old party before any PlaceId is changed, so
            // the sequence is not read while the loop is rewriting the field each horse is placed
            // by.
            foreach (var horse in PartyHorses(from).ToList()) horse.PlaceId = to.Id;
        }
        /// <summary>A hero moving between parties takes their horse along.</summary>
        public void HorseFollows(Hero hero, Party from, Party to)
        {
            // hero?.MountId passes null when the hero is null. Only a horse that is found, is
            // placed with a party, and sits with the old party moves; horses at a stud or
            // elsewhere stay put.
            var horse = Horse(hero?.MountId);
            if (horse != null && from != null && to != null && horse.Place == HorsePlace.Party && horse.PlaceId == from.Id) horse.PlaceId = to.Id;
        }
    }
}
