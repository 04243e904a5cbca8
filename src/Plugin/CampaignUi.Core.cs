/*
 * Forwards council and wardrobe calls to their panels and creates every panel on first access. It
 * decides whether any blocking window or campaign prompt is open, and switches between the start,
 * map and battle screens. All panels share this controller and the flags that IsModalOpen reads.
 * OpenMap clears per-campaign view state only when the plugin's campaign object has changed since
 * the last call. Notifications go into a short list that expires by unscaled time and holds at
 * most five entries.
 */
using System.Linq;
using UnityEngine;
using TabsBannerlord.MapPresentation;
namespace TabsBannerlord.Plugin {
    internal sealed partial class CampaignUi {
        /// <summary>
        /// Each council forward goes through the CouncilPanel property, so the first call of any of
        /// them creates that panel.
        /// </summary>
        internal void ResetCouncilView() => CouncilPanel.ResetCouncilView();
        internal void ClearCouncilAction() => CouncilPanel.ClearCouncilAction();
        internal bool DismissCouncilConfirmation() => CouncilPanel.DismissCouncilConfirmation();
        internal void DrawCouncil(Rect r) => CouncilPanel.DrawCouncil(r);
        internal string CouncilDecisionSnapshot(Core.State.KingdomDecision decision) => CouncilPanel.CouncilDecisionSnapshot(decision);
        internal string CouncilTimeLeft(Core.State.KingdomDecision decision) => CouncilPanel.CouncilTimeLeft(decision);
        internal void BeginCouncilAction(CouncilAction action, string target) => CouncilPanel.BeginCouncilAction(action, target);
        /// <summary>
        /// The wardrobe forwards work the same way. Even reading WardrobeOpen creates the
        /// WardrobePanel if it does not exist yet.
        /// </summary>
        internal bool WardrobeOpen => WardrobePanel.WardrobeOpen;
        internal void OpenWardrobe(Core.State.Hero hero) => WardrobePanel.OpenWardrobe(hero);
        internal void CloseWardrobe() => WardrobePanel.CloseWardrobe();
        internal void DisposeHeroPreview() => WardrobePanel.DisposeHeroPreview();
        internal void DrawWardrobe(float w, float h, Core.State.Hero hero) => WardrobePanel.DrawWardrobe(w, h, hero);
        internal void PieceIcon(Rect r, string pieceId, Core.Content.ClothingSlot slot) => WardrobePanel.PieceIcon(r, pieceId, slot);
        internal void DrawSwatch(Rect r, Color? color, bool own) => WardrobePanel.DrawSwatch(r, color, own);
        /// <summary>
        /// Because this member is static, the name resolves to the WardrobePanel type rather than
        /// the property, so calling it needs no panel instance and creates none.
        /// </summary>
        internal static double SizeAt(Rect bar, float mouseX) => WardrobePanel.SizeAt(bar, mouseX);
        /// <summary>
        /// Every getter below follows one pattern: the first read builds the panel with this
        /// controller as its owner and stores it in the backing field, and later reads return that
        /// same instance. Panels are never rebuilt here, even when a new campaign loads; OpenMap
        /// resets their views through the Reset methods instead.
        /// </summary>
        internal AnvilPanel AnvilPanel => _anvilPanel ?? (_anvilPanel = new AnvilPanel(this));
        internal BattleDeploymentPanel BattleDeploymentPanel => _battleDeploymentPanel ?? (_battleDeploymentPanel = new BattleDeploymentPanel(this));
        internal BattleOrdersPanel BattleOrdersPanel => _battleOrdersPanel ?? (_battleOrdersPanel = new BattleOrdersPanel(this));
        internal CaravansPanel CaravansPanel => _caravansPanel ?? (_caravansPanel = new CaravansPanel(this));
        internal CharacterBannerPanel CharacterBannerPanel => _characterBannerPanel ?? (_characterBannerPanel = new CharacterBannerPanel(this));
        internal CharacterCreationPanel CharacterCreationPanel => _characterCreationPanel ?? (_characterCreationPanel = new CharacterCreationPanel(this));
        internal CharacterDevelopmentPanel CharacterDevelopmentPanel => _characterDevelopmentPanel ?? (_characterDevelopmentPanel = new CharacterDevelopmentPanel(this));
        internal CharactersPanel CharactersPanel => _charactersPanel ?? (_charactersPanel = new CharactersPanel(this));
        internal ClanAllegiancePanel ClanAllegiancePanel => _clanAllegiancePanel ?? (_clanAllegiancePanel = new ClanAllegiancePanel(this));
        internal ClanArmyPanel ClanArmyPanel => _clanArmyPanel ?? (_clanArmyPanel = new ClanArmyPanel(this));
        internal ConversationPanel ConversationPanel => _conversationPanel ?? (_conversationPanel = new ConversationPanel(this));
        /// <summary>
        /// This is the instance that the council forwards above delegate to.
        /// </summary>
        internal CouncilPanel CouncilPanel => _councilPanel ?? (_councilPanel = new CouncilPanel(this));
        internal CouncilDiplomacyPanel CouncilDiplomacyPanel => _councilDiplomacyPanel ?? (_councilDiplomacyPanel = new CouncilDiplomacyPanel(this));
        internal CreationLifePanel CreationLifePanel => _creationLifePanel ?? (_creationLifePanel = new CreationLifePanel(this));
        internal CreationLooksPanel CreationLooksPanel => _creationLooksPanel ?? (_creationLooksPanel = new CreationLooksPanel(this));
        internal CreationStartPanel CreationStartPanel => _creationStartPanel ?? (_creationStartPanel = new CreationStartPanel(this));
        internal CrimePanel CrimePanel => _crimePanel ?? (_crimePanel = new CrimePanel(this));
        internal DayNightPanel DayNightPanel => _dayNightPanel ?? (_dayNightPanel = new DayNightPanel(this));
        internal DeploymentFormationsPanel DeploymentFormationsPanel => _deploymentFormationsPanel ?? (_deploymentFormationsPanel = new DeploymentFormationsPanel(this));
        internal DeploymentOrdersPanel DeploymentOrdersPanel => _deploymentOrdersPanel ?? (_deploymentOrdersPanel = new DeploymentOrdersPanel(this));
        internal DeveloperPanel DeveloperPanel => _developerPanel ?? (_developerPanel = new DeveloperPanel(this));
        internal DeveloperCampaignPanel DeveloperCampaignPanel => _developerCampaignPanel ?? (_developerCampaignPanel = new DeveloperCampaignPanel(this));
        internal DeveloperDiplomacyPanel DeveloperDiplomacyPanel => _developerDiplomacyPanel ?? (_developerDiplomacyPanel = new DeveloperDiplomacyPanel(this));
        internal DeveloperSiegePanel DeveloperSiegePanel => _developerSiegePanel ?? (_developerSiegePanel = new DeveloperSiegePanel(this));
        internal DiplomacyPanel DiplomacyPanel => _diplomacyPanel ?? (_diplomacyPanel = new DiplomacyPanel(this));
        internal EconomyPanel EconomyPanel => _economyPanel ?? (_economyPanel = new EconomyPanel(this));
        internal EncyclopediaPanel EncyclopediaPanel => _encyclopediaPanel ?? (_encyclopediaPanel = new EncyclopediaPanel(this));
        internal EquipmentPanel EquipmentPanel => _equipmentPanel ?? (_equipmentPanel = new EquipmentPanel(this));
        internal FamilyPanel FamilyPanel => _familyPanel ?? (_familyPanel = new FamilyPanel(this));
        internal GameSettingsPanel GameSettingsPanel => _gameSettingsPanel ?? (_gameSettingsPanel = new GameSettingsPanel(this));
        internal HereMarkerPanel HereMarkerPanel => _hereMarkerPanel ?? (_hereMarkerPanel = new HereMarkerPanel(this));
        internal HideoutsPanel HideoutsPanel => _hideoutsPanel ?? (_hideoutsPanel = new HideoutsPanel(this));
        internal HudCachePanel HudCachePanel => _hudCachePanel ?? (_hudCachePanel = new HudCachePanel(this));
        internal IconsPanel IconsPanel => _iconsPanel ?? (_iconsPanel = new IconsPanel(this));
        internal JournalPanel JournalPanel => _journalPanel ?? (_journalPanel = new JournalPanel(this));
        internal KingdomArmyPanel KingdomArmyPanel => _kingdomArmyPanel ?? (_kingdomArmyPanel = new KingdomArmyPanel(this));
        internal MapEffectsPanel MapEffectsPanel => _mapEffectsPanel ?? (_mapEffectsPanel = new MapEffectsPanel(this));
        internal MilitaryBudgetsPanel MilitaryBudgetsPanel => _militaryBudgetsPanel ?? (_militaryBudgetsPanel = new MilitaryBudgetsPanel(this));
        internal MilitaryPartiesPanel MilitaryPartiesPanel => _militaryPartiesPanel ?? (_militaryPartiesPanel = new MilitaryPartiesPanel(this));
        internal NameLinksPanel NameLinksPanel => _nameLinksPanel ?? (_nameLinksPanel = new NameLinksPanel(this));
        internal NavigationPanel NavigationPanel => _navigationPanel ?? (_navigationPanel = new NavigationPanel(this));
        internal ObjectivesPanel ObjectivesPanel => _objectivesPanel ?? (_objectivesPanel = new ObjectivesPanel(this));
        internal PactsPanel PactsPanel => _pactsPanel ?? (_pactsPanel = new PactsPanel(this));
        internal PanelsPanel PanelsPanel => _panelsPanel ?? (_panelsPanel = new PanelsPanel(this));
        internal PrisonersPanel PrisonersPanel => _prisonersPanel ?? (_prisonersPanel = new PrisonersPanel(this));
        internal RaidsPanel RaidsPanel => _raidsPanel ?? (_raidsPanel = new RaidsPanel(this));
        internal RealmPanel RealmPanel => _realmPanel ?? (_realmPanel = new RealmPanel(this));
        internal RescuedTroopsPanel RescuedTroopsPanel => _rescuedTroopsPanel ?? (_rescuedTroopsPanel = new RescuedTroopsPanel(this));
        internal SelectionPanel SelectionPanel => _selectionPanel ?? (_selectionPanel = new SelectionPanel(this));
        internal SettlementDetailsPanel SettlementDetailsPanel => _settlementDetailsPanel ?? (_settlementDetailsPanel = new SettlementDetailsPanel(this));
        internal SettlementStatsPanel SettlementStatsPanel => _settlementStatsPanel ?? (_settlementStatsPanel = new SettlementStatsPanel(this));
        internal SiegeWorksPanel SiegeWorksPanel => _siegeWorksPanel ?? (_siegeWorksPanel = new SiegeWorksPanel(this));
        internal SiegesPanel SiegesPanel => _siegesPanel ?? (_siegesPanel = new SiegesPanel(this));
        internal SmithingPanel SmithingPanel => _smithingPanel ?? (_smithingPanel = new SmithingPanel(this));
        internal StablePanel StablePanel => _stablePanel ?? (_stablePanel = new StablePanel(this));
        internal StoryPanel StoryPanel => _storyPanel ?? (_storyPanel = new StoryPanel(this));
        internal ThemePanel ThemePanel => _themePanel ?? (_themePanel = new ThemePanel(this));
        internal TournamentsPanel TournamentsPanel => _tournamentsPanel ?? (_tournamentsPanel = new TournamentsPanel(this));
        internal ScoutsPanel ScoutsPanel => _scoutsPanel ?? (_scoutsPanel = new ScoutsPanel(this));
        internal ModsPanel ModsPanel => _modsPanel ?? (_modsPanel = new ModsPanel(this));
        internal TownVisitPanel TownVisitPanel => _townVisitPanel ?? (_townVisitPanel = new TownVisitPanel(this));
        internal VillageProductsPanel VillageProductsPanel => _villageProductsPanel ?? (_villageProductsPanel = new VillageProductsPanel(this));
        internal WarPanel WarPanel => _warPanel ?? (_warPanel = new WarPanel(this));
        /// <summary>
        /// This is the instance that the wardrobe forwards above delegate to, except the static
        /// SizeAt.
        /// </summary>
        internal WardrobePanel WardrobePanel => _wardrobePanel ?? (_wardrobePanel = new WardrobePanel(this));
        // State.
        public UiScreen Screen { get; set; }
        /// <summary>
        /// The plugin's current campaign can be null. Every campaign-dependent check in this class
        /// tests for null before touching it.
        /// </summary>
        internal Core.Campaign.Campaign C => _p.Campaign;
        /// <summary>
        /// The constructor only stores the plugin. No panel or map view exists until something asks
        /// for it.
        /// </summary>
        public CampaignUi(BannerlordPlugin plugin) => _p = plugin;
        /// <summary>
        /// True on any screen other than the map, while any window flag or conversation is active,
        /// or while the campaign needs the player's attention. Because &amp;&amp; binds tighter
        /// than ||, the last report counts only when it is both unseen and non-null. For example,
        /// on the map with every window closed and the player inside a settlement that was not
        /// dismissed, SettlementMenuOpen alone makes this true.
        /// </summary>
        public bool IsModalOpen =>
            Screen != UiScreen.Map
            || _partyOpen || _charactersOpen || _saveOpen || _inspectorOpen
            || _helpOpen || _historyOpen || _economyOpen || _realmOpen
            || _smithyOpen || _stableOpen || _encyclopediaOpen
            || SettlementStatsOpen
            || SiegeConfirmationOpen
            || TournamentPanelOpen
            || _scoutsOpen
            || ModWindowOpen
            || _cultureOpen
            || _familyOpen
            || SuccessionOpen
            || PlayerSexPromptOpen
            || _talk != null
            || CrimeGateOpen
            || _journalOpen
            || StoryOpen
            || MeetingOpen
            || HideoutAssaultOpen
            || (C != null && (C.EventPending
                || C.HideoutChiefPending.Length > 0
                || C.State.Player.Activity == Core.State.PlayerActivity.InEncounter
                || !C.State.Player.LastReportSeen && C.State.Player.LastReport != null))
            || SettlementMenuOpen;
        /// <summary>
        /// True whenever the modding API reports an open window, whatever screen this controller
        /// shows.
        /// </summary>
        internal bool ModWindowOpen => Modding.BannerlordApi.OpenWindow != null;
        /// <summary>
        /// The player's settlement menu counts as open until it is dismissed. The dismissal is
        /// cleared again by a campaign change in OpenMap and by an arrival notification in
        /// PushNotification.
        /// </summary>
        internal bool SettlementMenuOpen => C != null
            && C.State.Player.Activity == Core.State.PlayerActivity.InSettlement
            && !_settlementDismissed;

        // Lifecycle.
        public void OpenStartScreen() {
            // The map is suspended before the screen changes. An existing notice is kept, and only
            // a null notice becomes empty.
            SuspendMap(); ClearHeroRetrainingReview(); Screen = UiScreen.Start; _p.Notice = _p.Notice ?? "";
            // Clearing the tutorial queue and prompt means a prompt from an earlier session cannot
            // appear over the start screen.
            PendingTutorialChapters = null; AskTutorialAfterIntro = false; _tutorialPromptOpen = false;
        }
        /// <summary>
        /// The screen always switches to the map. The reset below runs only when the campaign is a
        /// different object, so returning to the same campaign keeps its windows, scroll positions,
        /// zoom and pan.
        /// </summary>
        public void OpenMap() {
            Screen = UiScreen.Map;
            if (C != null && !ReferenceEquals(C, _viewCampaign)) {
                // The old map view is disposed and its error text dropped, so nothing built for
                // the previous world is drawn.
                _mapView?.Dispose(); _mapView = null; _mapError = "";
                // Recording the campaign here makes the next OpenMap for the same campaign skip
                // this whole block.
                _viewCampaign = C; _selected = "";
                // The chained assignment closes these windows and also clears the settlement
                // dismissal, so a settlement the new campaign starts in shows its menu.
                _partyOpen = _charactersOpen = _saveOpen = _inspectorOpen = _helpOpen = _historyOpen
                    = _settlementDismissed = _smithyOpen = _tournamentOpen = false;
                _journalOpen = _scoutsOpen = _cultureOpen = false;
                CloseHideoutAssault();
                CloseStory();
                _statsSettlementId = ""; ResetCharacterView(); ResetSmithyView(); ResetStableView();
                ResetPrisonerView(); ResetEconomyView(); ResetRealmView(); ResetSiegeView(); ResetEncyclopediaView();
                ResetEncyclopediaHistory(); ResetFamilyView();
                // Fresh world: saved views belong to the previous campaign.
                _toasts.Clear(); _rosterFilter = _panelFeedback = "";
                _partyScroll = _settlementScroll = _reportScroll = _logScroll = Vector2.zero;
                // The save name defaults to the plugin's active slot, and the save list is set to
                // null. Zoom depends on the world's generation version: 28 when it is above zero,
                // otherwise 18, so a version 0 world opens at 18.
                _saveName = _p.ActiveSlot; _saveList = null; _zoom = C.World.GenerationVersion > 0 ? 28f : 18f;
                // Rotation is reset so the new campaign opens with the map unrotated.
                _mapYaw = 0f;
                var p = C.State.PlayerParty;
                // Pan centres on the player party. Without a party, pan keeps its previous value.
                if (p != null) _pan = new Vector2((float)p.Position.X, (float)p.Position.Y);
            }
        }
        /// <summary>
        /// Like the start screen, the battle HUD suspends the map and clears the hero retraining
        /// review before it takes over.
        /// </summary>
        public void OpenBattleHud() { SuspendMap(); ClearHeroRetrainingReview(); Screen = UiScreen.BattleHud; }
        /// Hides every floating window before a fullscreen scene takes over; the
        /// campaign state stays untouched and the windows may be reopened later.
        internal void CloseWindowsForCutScene() {
            // Only visibility flags change here. The screen, the settlement dismissal and the
            // selection are left as they are, so the same windows can be reopened after the scene.
            _partyOpen = _charactersOpen = _saveOpen = _inspectorOpen = _helpOpen = _historyOpen
                = _economyOpen = _smithyOpen = false;
            _realmOpen = _realmLeaveConfirmation = _realmFoundingOpen = _stableOpen = _encyclopediaOpen = _familyOpen = _journalOpen = false;
            _scoutsOpen = _tournamentOpen = _tournamentWithdrawConfirm = _cultureOpen = false;
            // A conversation is ended through EndConversation rather than by clearing the field,
            // and only when one is active.
            if (_talk != null) EndConversation();
        }
        /// <summary>
        /// Stopping the drag keeps a mouse drag that began before the suspension from continuing
        /// when the map resumes. If no map view exists yet, nothing else happens.
        /// </summary>
        public void SuspendMap() { _dragging = false; _mapView?.Suspend(); }

        /// A timed strip that never touches the game clock.
        public void PushNotification(Core.Campaign.CampaignEvent e) {
            // Expiry uses unscaled time, so a paused or slowed game clock does not freeze the
            // countdown. Events that force a pause stay longer: an event at unscaled time 100
            // expires at 108, or at 105 if it does not pause. The first link, or the default value
            // when there is none, is stored with the text.
            _toasts.Add((e.Text, UnityEngine.Time.unscaledTime + (e.ForcesPause ? 8f : 5f),
                e.Links.FirstOrDefault()));
            // Only the five newest toasts are kept. A sixth push removes the oldest entry at index
            // 0.
            if (_toasts.Count > 5) _toasts.RemoveAt(0);
            // Arriving at a settlement clears an earlier dismissal, so SettlementMenuOpen and
            // IsModalOpen become true for the new visit.
            if (e.Kind == Core.Campaign.CampaignEventKind.ArrivedAtSettlement)
                _settlementDismissed = false;
        }
    }
}
