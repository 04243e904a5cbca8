/*
 * CampaignUi's state: the fields the partial files and the panels read through Ui._name, the
 * layout constants, and the small helpers the garrison orders and the sandbox maps screen lay
 * their buttons out with. Strings start empty because callers read .Length on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.MapView;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        // Layout: 1920 px at scale 1.2 gives w = 1600.
        internal const float RefW = 1600f, RefH = 900f;
        internal const int MaxPartyFigures = 16, DeveloperSkipStepsPerFrame = 12;
        internal const float PartyFigureForget = 10f, VillageMarkerZoom = 14f, DoubleClickSeconds = 0.35f,
            BeyondSightShade = 0.45f, SmithModelHeight = 150f, ApproachStep = 12f;
        internal const string DiscordInvite = "https://community.example/invite";
        /// <summary>
        /// GarrisonColumn comes to (1052 - 48) / 4 = 251 px. Cell takes 10 px off it as a gap.
        /// SlotRow is the pitch between rows on the sandbox grid, so Slot's 44 px buttons leave 8
        /// px between rows, the same as SlotGap between columns.
        /// </summary>
        const float GarrisonColumn = (1052f - 48f) / 4f, SlotGap = 8f, SlotRow = 52f;

        /// <summary>The economy window's tabs, in the order EconomyPanel draws them.</summary>
        internal enum EconomyTab { Overview = 0, Workshops = 1, Contracts = 2, Ledger = 3, Caravans = 4 }

        /// <summary>Set when a new campaign starts: the tutorial is offered once the intro ends.</summary>
        internal bool AskTutorialAfterIntro;
        /// <summary>Tutorial parts picked before a campaign exists; they start once it reaches the map.</summary>
        internal List<string> PendingTutorialChapters;

        /// <summary>
        /// The plug-in host. The panels reach it through Ui._p; CharacterCreationPanel, for one,
        /// re-reads it through a property on every use.
        /// </summary>
        internal readonly BannerlordPlugin _p;
        internal GUIStyle _accentButton, _battleFeedLabel, _box, _button, _centeredHeading, _centeredSmall, _encCell,
            _encCellMuted, _encLink, _encRowLabel, _encRowTitle, _encValue, _encValueLink, _eyebrow, _field,
            _heading, _iconCaption, _iconText, _italic, _journalEmptyStyle, _label, _mapCompass, _mapEnemyTag,
            _mapLabel, _mapTag, _muted, _siegeCount, _small, _startSub, _startTitle, _statRight, _statRightSource,
            _stripLabel, _stripLabelBase, _talkLine, _talkOption, _talkPlayer, _title, _toastText,
            _tutorialHeadingLine, _tutorialLine, _tutorialSmallLine, _value;
        internal Rect _captivityArea, _mapRect, _toastArea, _tutorialCardRect;
        internal Vector2 _abilityScroll, _bagScroll, _caravanScroll, _characterListScroll, _characterProfileScroll,
            _clanArmyScroll, _companionProfileScroll, _companionRecruitScroll, _contractScroll,
            _councilRecipientScroll, _councilScroll, _creationLooksScroll, _creationPaletteScroll,
            _creationPlaceScroll, _cultureScroll, _deployScroll, _encBodyScroll, _encFilterScroll, _encHomeScroll,
            _enemyScroll, _equipmentBagScroll, _equipmentShopScroll, _familyListScroll, _familySideScroll,
            _garrisonScroll, _heirScroll, _hideoutScroll, _inspectorScroll, _journalDetailScroll, _journalListScroll,
            _kingdomArmyScroll, _lastRightClickAt, _ledgerScroll, _loadScroll, _logScroll, _militaryPartyScroll,
            _noblesScroll, _pan, _partyScroll, _prisonerDungeonScroll, _prisonerPartyScroll, _realmDiplomacyScroll,
            _realmHoldingsScroll, _realmScroll, _reportScroll, _rescuedTroopScroll, _roleScroll,
            _settlementLocalScroll, _settlementManageScroll, _settlementScroll, _shopScroll, _shoppingScroll,
            _siegeUnitScroll, _smithBodyScroll, _smithOrderScroll, _smithPartScroll, _smithRecipeScroll,
            _smithSmeltScroll, _stableDetailScroll, _stableListScroll, _statsPanelScroll, _statsScroll,
            _tournamentScroll, _underworldScroll, _wardrobeListScroll, _wardrobePaletteScroll, _whatsNewScroll,
            _workshopScroll;
        /// <summary>
        /// The _new* flags hold the rules for the next campaign. OpenNewCharacterCreator sets all
        /// of them again each time the wizard opens: _newIronman and _newDeveloperTools to false,
        /// the rest to true. The initial values here only matter before the wizard has first been
        /// opened.
        /// </summary>
        internal bool _characterGear, _characterOrigin, _characterPerks, _characterRecruitment, _charactersOpen,
            _councilReviewRepeal, _councilReviewSupport, _creationWorldRunning, _cultureOpen, _difficultyOpen,
            _dragging, _economyOpen, _encyclopediaOpen, _encyclopediaReturnsToCharacters,
            _encyclopediaReturnsToRealm, _equipmentShop, _familyOpen, _gearAbilities, _gearRole, _helpOpen,
            _heroOnMap, _historyOpen, _hudBroken, _hudCalibrated, _hudFlip, _inspectorOpen, _journalOpen,
            _mapPointerOverUi, _newAiGarrisons, _newBirths = true, _newDeveloperTools, _newFireArrows = true,
            _newIronman, _newLordsMarry = true, _newOldAgeDeaths = true, _newPeopleAge = true,
            _newRandomEvents = true, _newRebellions = true, _partyOpen, _partyPrisoners, _practiceHintsHidden,
            _prisonerDungeon, _realmArmiesView, _realmFoundingOpen, _realmLeaveConfirmation, _realmOpen, _saveOpen,
            _scoutsOpen, _settlementDismissed, _shoppingReview, _siegeWorksExpanded, _smithChooseClass,
            _smithShowLocked, _smithyOpen, _stableOpen, _tournamentOpen, _tournamentWithdrawConfirm,
            _tutorialChooserOpen, _tutorialPromptOpen, _wardrobeBase, _wardrobeShop, _whatsNewAsked;
        internal double _creationSizeDrag = -1, _wardrobeSizeDrag = -1;
        /// <summary>
        /// Slot divides the screen size by _scale, so it has to stay non-zero. At 1 the layout is
        /// unscaled; at 1.2 a 1920 px screen lays out as 1600.
        /// </summary>
        internal float _abdicateArmedUntil, _deleteAsked, _executeArmedUntil, _hudScale, _lastRightClickTime,
            _mapYaw, _panelFeedbackUntil, _resourceTime, _saveListRefreshAt, _scale = 1f, _smithForgeHeight,
            _smithVisibleHeight, _tutorialDoneSeen = -1f, _tutorialNextCheck, _zoom = 28f;
        /// <summary>
        /// _creationScenario indexes the list from CreationScenarios, and it is read with
        /// ElementAtOrDefault, so an index past the end gives a null scenario rather than an
        /// exception. OpenNewCharacterCreator replaces _creationAge with 20 and _newBudget with
        /// 120.
        /// </summary>
        internal int _clanArmyTab, _contractView, _councilReviewInfluence, _councilTab, _councilVoteInfluence,
            _creationAge, _creationLooksChannel, _creationScenario, _developerTroops = 50, _economyTab,
            _garrisonSendIndex, _hudInputFrame, _journalDevTemplate, _journalTab, _lastLogCount, _lastPanelMask = -1,
            _militaryFoodAmount = 1, _militaryTroopAmount = 1, _newBudget = 100, _prisonerRansomQuantity = 1,
            _realmTab, _reportTab, _rescuedTroopQuantity = 1, _settlementTab, _siegeBuildSlot = -1, _siegeHour = 12,
            _tradeQuantity = 1, _wardrobeChannel, _wardrobeLayer = 1, _weaponPreviewFrame;
        internal long _callPayment, _councilReviewGold, _encRevision, _realmActionCost, _resourceRevision;
        /// <summary>
        /// An empty _creationCulture or _creationArchetype means no pick yet, and
        /// KeepCreationChoices fills it in from the start. An empty _newSeed makes Begin seed from
        /// the tick count.
        /// </summary>
        internal string _callAlly = "", _callEnemy = "", _caravanCompanionId = "", _caravanGuardId = "",
            _characterPerkSkill = "", _clanAllegianceReview = "", _councilDiplomacyReview = "", _councilFiefId = "",
            _councilReviewDecision = "", _councilReviewKingdom = "", _councilReviewOwner = "",
            _councilReviewPlayer = "", _councilReviewRecipient = "", _councilReviewTarget = "",
            _creationArchetype = "", _creationCulture = "", _creationLooksCulture = "", _creationOwnersScenario = "",
            _creationPlace = "", _creationWorldError = "", _creationWorldKey = "", _creationWorldResultKey = "",
            _cultureConfirm = "", _cultureFactionProblem = "", _deleteSlot = "", _encAt = "", _encListKey = "",
            _encPreviewHeroId = "", _encSearch = "", _encSearchKey = "", _equipmentPreviewId = "",
            _executeArmed = "", _familyEducationChildId = "", _familyEducationStageId = "", _hideoutAssaultId = "",
            _journalAbandon = "", _journalSelected = "", _lastUiError = "", _mapError = "", _matchFor = "",
            _meetPartyId = "", _meetingPartyId = "", _militaryBudgetPartyId = "", _militaryGuardId = "",
            _militaryLeaderId = "", _militaryTransferPartyId = "", _militaryTransferUnitId = "", _newDifficulty = "",
            _newSeed = "", _panelFeedback = "", _peaceTarget = "", _realmActionFaction = "", _realmActionRuler = "",
            _realmActionTarget = "", _realmKingdomName = "", _reportEncounterId = "", _rosterFilter = "",
            _saveName = "", _selected = "", _selectedCharacterId = "", _selectedRecruitId = "",
            _settlementDetailsId = "", _shoppingSettlementId = "", _siegeBrowserCulture = "", _siegeReviewId = "",
            _siegeReviewOwner = "", _siegeReviewSettlement = "", _siegeWorksId = "", _smithHeroId = "",
            _smithName = "", _smithOrderId = "", _smithRename = "", _smithRenameFor = "", _smithSmeltId = "", _stableHeroId = "", _stableHorseId = "",
            _stableRename = "", _stableRenameFor = "", _statsSettlementId = "", _storyId = "", _storyKind = "",
            _talkPreviewHeroId = "", _wardrobeHeroId = "", _weaponSheetHeroId = "", _weaponSheetId = "";
        internal AnvilPanel _anvilPanel;
        internal AnvilWork _anvil;
        internal BattleDeploymentPanel _battleDeploymentPanel;
        internal BattleOrdersPanel _battleOrdersPanel;
        internal BattlePlan _plan;
        internal BattleReport _displayedReport;
        internal Campaign _settlementDetailsCampaign, _viewCampaign;
        internal CampaignMapView _mapView;
        internal CaravansPanel _caravansPanel;
        internal CharacterBannerPanel _characterBannerPanel;
        internal CharacterCreationPanel _characterCreationPanel;
        internal CharacterDevelopmentPanel _characterDevelopmentPanel;
        internal CharactersPanel _charactersPanel;
        internal ClanAllegiancePanel _clanAllegiancePanel;
        internal ClanArmyPanel _clanArmyPanel;
        internal ClanRecruitmentQuote _clanRecruitmentReview;
        internal ClothingSlot _creationLooksSlot, _wardrobeSlot;
        internal Conversation _talk;
        internal ConversationPanel _conversationPanel;
        internal CouncilAction _councilAction;
        internal CouncilDiplomacyPanel _councilDiplomacyPanel;
        internal CouncilPanel _councilPanel;
        internal CreationLifePanel _creationLifePanel;
        internal CreationLooksPanel _creationLooksPanel;
        internal CreationRealmsPanel _creationRealmsPanel;
        internal CreationStartPanel _creationStartPanel;
        internal CrimePanel _crimePanel;
        internal DayNightPanel _dayNightPanel;
        internal DeploymentFormationsPanel _deploymentFormationsPanel;
        internal DeploymentOrdersPanel _deploymentOrdersPanel;
        internal DeveloperCampaignPanel _developerCampaignPanel;
        internal DeveloperDiplomacyPanel _developerDiplomacyPanel;
        internal DeveloperFieldPanel _developerFieldPanel;
        internal DeveloperPanel _developerPanel;
        internal DeveloperSiegePanel _developerSiegePanel;
        internal DeveloperSiegeSetup _siegeSetup;
        internal DeveloperTab _developerTab;
        internal Dictionary<EncyclopediaCategory, EncyclopediaQuery> _encQueries = new();
        internal Dictionary<EncyclopediaCategory, int> _encCounts = new();
        internal Dictionary<string, Color> _hexColors = new();
        internal Dictionary<string, EncyclopediaPage> _encPages = new();
        internal Dictionary<string, HudPanel> _hudPanels = new();
        internal Dictionary<string, List<WardrobeCatalogue.Piece>> _creationPieces = new();
        internal Dictionary<string, MapHeroFigure> _partyFigures = new();
        internal Dictionary<string, float> _mapLabelWidths = new(), _partyFigureSeen = new();
        internal Dictionary<string, int> _deployCounts = new(), _encFacetCounts = new();
        internal Dictionary<string, string> _creationOwners = new(), _fitLines = new();
        internal DiplomacyPanel _diplomacyPanel;
        internal EconomyPanel _economyPanel;
        internal EncyclopediaCategory? _encListCategory;
        internal EncyclopediaPanel _encyclopediaPanel;
        internal EquipmentPanel _equipmentPanel;
        internal EquipmentSlot _equipmentSlot;
        internal FamilyOrigin _familyOrigin;
        internal FamilyPanel _familyPanel;
        internal GUISkin _guiSkin;
        internal GameSettingsPanel _gameSettingsPanel;
        internal HashSet<string> _partyFiguresShown = new(), _tutorialPicks = new();
        internal HereMarkerPanel _hereMarkerPanel;
        internal HeroEquipmentState _creationLooks;
        internal HeroPreview _creationPreview, _encPreview, _heroPreview, _talkPreview;
        internal HeroRetrainingQuote _heroRetrainingReview;
        internal HideoutsPanel _hideoutsPanel;
        internal HudCachePanel _hudCachePanel;
        internal IconsPanel _iconsPanel;
        internal JournalPanel _journalPanel;
        internal KingdomArmyCallQuote _kingdomArmyReview;
        internal KingdomArmyPanel _kingdomArmyPanel;
        internal KingdomLaw _councilReviewLaw;
        internal List<(string Text, float Until, string MapId)> _toasts = new();
        internal List<CustomFactionDef> _cultureFactions;
        internal List<EncyclopediaEntry> _encEntries, _encSearchResults, _encShown;
        internal List<SaveInfo> _saveList;
        internal List<Texture2D> _uiTextures = new();
        internal List<WhatsNew.Release> _whatsNew;
        internal List<string> _encBack = new(), _encForward = new(), _hideoutHeroes = new();
        internal MapEffectsPanel _mapEffectsPanel;
        internal MapHeroFigure _mapHero;
        internal MeetingPanel _meetingPanel;
        internal MenuBackdrop _menuBackdrop;
        internal MilitaryBudgetsPanel _militaryBudgetsPanel;
        internal MilitaryPartiesPanel _militaryPartiesPanel;
        internal ModsPanel _modsPanel;
        internal NameLinksPanel _nameLinksPanel;
        internal NavigationPanel _navigationPanel;
        internal ObjectivesPanel _objectivesPanel;
        internal PactsPanel _pactsPanel;
        internal PanelsPanel _panelsPanel;
        internal PaperKind _docKind;
        internal PartSlot _smithPartSlot;
        internal PrisonersPanel _prisonersPanel;
        internal RaidsPanel _raidsPanel;
        internal RealmAction _realmAction;
        internal RealmPanel _realmPanel;
        internal RealmPolicy _councilReviewPolicy;
        internal RenderTexture _hudTexture;
        internal RescuedTroopsPanel _rescuedTroopsPanel;
        internal ReservePriority _priority;
        internal SandboxMapOptions _sandboxOptions = new SandboxMapOptions();
        internal SandboxMapPreview _sandboxPreview;
        internal ScoutsPanel _scoutsPanel;
        internal SelectionPanel _selectionPanel;
        internal SettlementDetailsPanel _settlementDetailsPanel;
        internal SettlementStatsPanel _settlementStatsPanel;
        internal SiegeCapturePolicy _siegeReviewPolicy;
        internal SiegeReviewAction _siegeReviewAction;
        internal SiegeTestMode _siegeMode;
        internal SiegeWorksPanel _siegeWorksPanel;
        internal SiegesPanel _siegesPanel;
        internal SmithingPanel _smithingPanel;
        internal SmithyTab _smithyTab;
        internal SortedDictionary<string, List<string>> _encFacets = new();
        /// <summary>
        /// The shopping list is sorted with an ordinal comparer, so its key order does not depend
        /// on the machine's culture settings.
        /// </summary>
        internal SortedDictionary<string, int> _hideoutSquad = new(), _shoppingList = new(StringComparer.Ordinal);
        internal StablePanel _stablePanel;
        internal StableTab _stableTab;
        internal StoryPanel _storyPanel;
        /// <summary>
        /// The name is qualified because UnityEngine also has a Random. It is created without a
        /// seed, so its sequence differs from one run to the next.
        /// </summary>
        internal System.Random _anvilRandom = new System.Random();
        internal Texture2D _creationMapTexture, _white;
        internal ThemePanel _themePanel;
        internal TournamentsPanel _tournamentsPanel;
        internal TownVisitPanel _townVisitPanel;
        internal UiScreen _settingsReturn;
        internal UiSkin _skin;
        internal Vector2[] _siegeClanScroll = new Vector2[2], _siegeRosterScroll = new Vector2[2];
        internal VillageProductsPanel _villageProductsPanel;
        internal WarPanel _warPanel;
        internal WardrobePanel _wardrobePanel;
        internal WeaponClass _smithClass;
        internal WeaponPreview _weaponPreview;
        internal WorldDef _creationMapWorld, _creationWorld, _creationWorldResult;
        /// <summary>
        /// The three resource arrays (these warnings plus the details and values below) are all
        /// seven entries long, so one index fits all three.
        /// </summary>
        internal bool[] _resourceWarnings = new bool[7];
        internal object _creationWorldLock = new object();
        internal string[] _resourceDetails = new string[7], _resourceValues = new string[7],
            _smithParts = new string[4];
        /// <summary>
        /// NaN never compares equal, so the first Slot call always sees a new y and restarts the
        /// column count.
        /// </summary>
        float _slotY = float.NaN;

        // The garrison orders panel: four columns over two rows of 64 px, 12 px in.
        Rect Cell(int col, int row) => new Rect(12f + col * GarrisonColumn, 12f + row * 64f, GarrisonColumn - 10f, 52f);

        /// <summary>
        /// Returns null when there is no campaign C. Otherwise it returns whatever Settlements.Get
        /// gives for the id of the player party's current settlement.
        /// </summary>
        Settlement GarrisonHere() => C?.State.Settlements.Get(C.State.PlayerParty.CurrentSettlementId);

        // Tiers run 1..6 with 0 ("any tier") above them.
        void StepTier(int dir)
        {
            // Example: a cap of 6 with dir +1 becomes 7 and is stored as 0 ("any"). A cap of 0
            // with +1 becomes 8, clamps to 7 and stays 0. A cap of 1 with -1 clamps to 1, so the
            // ends do not wrap.
            GarrisonOrderState wishes = C.GarrisonOrders(GarrisonHere());
            // With no garrison orders here, for instance when the party is not in a settlement,
            // nothing is changed and no feedback is shown.
            if (wishes == null) return;
            int step = Mathf.Clamp((wishes.TierCap == 0 ? 7 : wishes.TierCap) + dir, 1, 7);
            CommandFeedback(C.SetGarrisonTierCap(step == 7 ? 0 : step));
        }

        void StepTarget(int dir)
        {
            // This uses the same guard as StepTier. The new target comes from StepInt applied to
            // Campaign.GarrisonTargetSteps, the current target and dir, and SetGarrisonTarget's
            // result goes to CommandFeedback.
            GarrisonOrderState wishes = C.GarrisonOrders(GarrisonHere());
            if (wishes == null) return;
            CommandFeedback(C.SetGarrisonTarget(StepInt(Campaign.GarrisonTargetSteps, wishes.Target, dir)));
        }

        // The sandbox maps screen's option grid: five columns right of the map list, a new row when
        // the row is full or y has moved on (RowBreak).
        Rect Slot(ref float y, ref float col, ref int n)
        {
            // The column count lives in the caller's n, and _slotY remembers the last row. A
            // caller that moves y, whether by RowBreak or any other way, starts again at column 0.
            if (y != _slotY) { n = 0; _slotY = y; }
            // A sixth item wraps to the next row. Example: five choices at y = 100 fill columns 0
            // to 4, and the sixth lands at y = 152 in column 0. Setting _slotY as well stops the
            // next call from taking the new y as a manual break.
            if (n == 5) { y += SlotRow; _slotY = y; n = 0; }
            // x0 sits 316 px to the right of the left edge of the 1240 × 780 rect that Center
            // returns for the screen in scaled units, which leaves room for the map list.
            float x0 = Center(UnityEngine.Screen.width / _scale, UnityEngine.Screen.height / _scale, 1240, 780).x + 316f;
            // The post-increment places this slot at the current n and then counts it. Example:
            // with col = 200, the five columns start at x0, x0 + 208, x0 + 416, x0 + 624 and x0 +
            // 832.
            return new Rect(x0 + n++ * (col + SlotGap), y + 30f, col, 44f);
        }

        /// <summary>
        /// After this, y no longer matches _slotY, so the next Slot call starts a fresh row at
        /// column 0, even when the row above was not full.
        /// </summary>
        void RowBreak(ref float y) => y += SlotRow;

        void Choice<T>(UiIcon icon, string label, string tip, T value, ref T field, ref float y, ref float col, ref int n)
        {
            // The button shows as selected when field equals value under the type's default
            // equality. A click writes value into field through the ref, and clicking the choice
            // that is already selected just writes the same value again.
            if (TabButton(Slot(ref y, ref col, ref n), icon, label, tip, true, EqualityComparer<T>.Default.Equals(field, value))) field = value;
        }

        /// <summary>
        /// Returns the flipped value on a click and the unchanged value otherwise, so the caller
        /// has to assign the result back to its own flag.
        /// </summary>
        bool Toggle(UiIcon icon, string label, string tip, bool value, ref float y, ref float col, ref int n)
            => TabButton(Slot(ref y, ref col, ref n), icon, label, tip, true, value) ? !value : value;
    }
}
