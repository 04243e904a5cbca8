using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Pathfinding;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hero = TabsBannerlord.Core.State.Hero;
using PartyState = TabsBannerlord.Core.State.PartyState;
#if BANNERLORD_FIELD_TEST
using TabsBannerlord.Plugin.FieldTest;
#endif
namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
            internal void Board(Rect r, bool brackets = true, bool wash = true) => ThemePanel.Board(r, brackets, wash);
            internal void Surface(Rect r, bool elevated = false) => ThemePanel.Surface(r, elevated);
            internal void Divider(float x, float y, float width) => ThemePanel.Divider(x, y, width);
            internal void Outline(Rect r, Color color, float weight = 1f) => ThemePanel.Outline(r, color, weight);
            internal void SectionLabel(Rect r, string text) => ThemePanel.SectionLabel(r, text);
            internal void DocTitle(Rect r, string title, UiIcon? icon = null, string tooltip = null, float lead = 48f)
                => ThemePanel.DocTitle(r, title, icon, tooltip, lead);
            internal void Title(Rect r, string text, bool tight = false) => ThemePanel.Title(r, text, tight);
            internal void TextExtent(Rect r, string text, GUIStyle style, out float x, out float width, out float top, out float baseline)
                => ThemePanel.TextExtent(r, text, style, out x, out width, out top, out baseline);
            internal void PanelHeading(Rect r, string eyebrow, string title, string subtitle = null)
                => ThemePanel.PanelHeading(r, eyebrow, title, subtitle);
            internal void PanelFooter(Rect r) => ThemePanel.PanelFooter(r);
            internal void StatCard(Rect r, string label, string value, string detail = null)
                => ThemePanel.StatCard(r, label, value, detail);
            internal void ViewBackdrop(Rect view) => ThemePanel.ViewBackdrop(view);
            internal void DrawTooltip(float w, float h) => ThemePanel.DrawTooltip(w, h);
            public void Dispose() => ThemePanel.Dispose();
        internal void ResetCreationLooks()
            => CreationLooksPanel.ResetCreationLooks();

        internal double CreationSize()
            => CreationLooksPanel.CreationSize();

        internal Core.State.HeroEquipmentState CreationLooksForOptions()
            => CreationLooksPanel.CreationLooksForOptions();

        internal void DrawCreationLooks(Rect r)
            => CreationLooksPanel.DrawCreationLooks(r);
        internal void ClearHeroRetrainingReview() => CharacterDevelopmentPanel.ClearHeroRetrainingReview();

        internal bool DismissHeroRetrainingReview() => CharacterDevelopmentPanel.DismissHeroRetrainingReview();
        internal void DrawCharacterSkills(Hero hero, float contentWidth, bool recruitment) => CharacterDevelopmentPanel.DrawCharacterSkills(hero, contentWidth, recruitment);
        internal float CharacterSkillsHeight() => CharacterDevelopmentPanel.CharacterSkillsHeight();
        internal void DrawHeroRetraining(Hero hero, float contentWidth, float y, bool recruitment) => CharacterDevelopmentPanel.DrawHeroRetraining(hero, contentWidth, y, recruitment);
        internal Rect Center(float w, float h, float pw, float ph) => PanelsPanel.Center(w, h, pw, ph);
        internal void Dim(float w, float h) => PanelsPanel.Dim(w, h);
        internal void TableBackdrop(float w, float h) => PanelsPanel.TableBackdrop(w, h);
        internal bool CampaignDevTools => PanelsPanel.CampaignDevTools;
        internal bool CampaignInspector => PanelsPanel.CampaignInspector;
        internal void CommandFeedback(CommandResult result) => PanelsPanel.CommandFeedback(result);
        internal void PanelFeedback(Rect r, string fallback = "") => PanelsPanel.PanelFeedback(r, fallback);
        internal void DrawStart(float w, float h) => PanelsPanel.DrawStart(w, h);
        internal void DrawLoad(float w, float h) => PanelsPanel.DrawLoad(w, h);
        internal void DrawSettlement(float w, float h) => PanelsPanel.DrawSettlement(w, h);
        internal void DrawEncounter(float w, float h) => PanelsPanel.DrawEncounter(w, h);
        internal void DrawDeployment(float w, float h) => PanelsPanel.DrawDeployment(w, h);
        internal void DrawBattleHud(float w, float h) => PanelsPanel.DrawBattleHud(w, h);
        internal void DrawBattleFeed(BattleSession battle, float w, float h) => PanelsPanel.DrawBattleFeed(battle, w, h);
        internal void DrawReport(float w, float h) => PanelsPanel.DrawReport(w, h);

        internal static string Trim(string s, int n) => PanelsPanel.Trim(s, n);
        internal void DrawPartyScreen(float w, float h) => PanelsPanel.DrawPartyScreen(w, h);
        internal void DrawSaveDialog(float w, float h) => PanelsPanel.DrawSaveDialog(w, h);
        internal void OpenDiscord()
        {
            try
            {
                Application.OpenURL(DiscordInvite);
            }
            catch (Exception ex)
            {
                _p.Log.LogWarning("[ui] could not open the Discord link: " + ex.Message);
                _p.Notice = "Couldn't open your browser. The Discord invite is https://community.example/invite";
            }
        }

        internal void DrawInspector(float w, float h) => PanelsPanel.DrawInspector(w, h);
        internal bool CanFocusEconomyTarget(string id) => ObjectivesPanel.CanFocusEconomyTarget(id);
        internal void FocusEconomyTarget(string id) => ObjectivesPanel.FocusEconomyTarget(id);
        internal static Rect BattleOrdersRect(BattleSession b, float h) => BattleOrdersPanel.BattleOrdersRect(b, h);
        internal bool BattlePointerOverUi() => BattleOrdersPanel.BattlePointerOverUi();
        internal float FeedLineHeight(string line) => BattleOrdersPanel.FeedLineHeight(line);
        internal Rect BattleFeedRect(BattleSession battle, float w, float h) => BattleOrdersPanel.BattleFeedRect(battle, w, h);
        internal void DrawBattleOrders(BattleSession b, float w, float h) => BattleOrdersPanel.DrawBattleOrders(b, w, h);
        internal void DrawBattleOrderFeedback(BattleSession b, float h) => BattleOrdersPanel.DrawBattleOrderFeedback(b, h);
        internal string PerfOverlayText() => BattleOrdersPanel.PerfOverlayText();
        internal Rect PerfOverlayRect(float w, string text) => BattleOrdersPanel.PerfOverlayRect(w, text);
        internal void DrawPerfOverlay(float w, string text) => BattleOrdersPanel.DrawPerfOverlay(w, text);
        internal bool RaidHudVisible => RaidsPanel.RaidHudVisible;
        internal Rect RaidHudRect => RaidsPanel.RaidHudRect;
        internal static string RaidTime(long minutes) => RaidsPanel.RaidTime(minutes);
        internal string RaidStakes(Core.State.Settlement settlement) => RaidsPanel.RaidStakes(settlement);
        internal void DrawRaidHud() => RaidsPanel.DrawRaidHud();
        internal void DrawVillageRecoverySummary(Rect r, Core.State.Settlement settlement, bool hostile)
            => RaidsPanel.DrawVillageRecoverySummary(r, settlement, hostile);
        internal void DrawVillageRecovery(Rect r, Core.State.Settlement settlement) => RaidsPanel.DrawVillageRecovery(r, settlement);

        internal void ResetPrisonerView() => PrisonersPanel.ResetPrisonerView();
        internal void OpenPrisoners() => PrisonersPanel.OpenPrisoners();
        internal void DrawPrisonerSummary(Rect r, Core.State.Party party) => PrisonersPanel.DrawPrisonerSummary(r, party);
        internal void DrawPrisonerRoster(Rect r, Core.State.Party party) => PrisonersPanel.DrawPrisonerRoster(r, party);
        internal bool DeploymentPointerOverUi() => BattleDeploymentPanel.DeploymentPointerOverUi();

        internal void DrawBattleDeployment(BattleSession battle, float w, float h)
            => BattleDeploymentPanel.DrawBattleDeployment(battle, w, h);

        internal void ResetEquipmentView()
            => EquipmentPanel.ResetEquipmentView();

        internal void OpenEquipmentShop()
            => EquipmentPanel.OpenEquipmentShop();

        internal bool DrawCharacterTabs(Rect r, Hero hero)
            => EquipmentPanel.DrawCharacterTabs(r, hero);

        internal void DrawCharacterGearProfile(Rect r, Hero hero, bool recruitment)
            => EquipmentPanel.DrawCharacterGearProfile(r, hero, recruitment);

        internal void ResetEconomyView()
            => EconomyPanel.ResetEconomyView();

        internal void OpenEconomy(int tab = (int)CampaignUi.EconomyTab.Overview)
            => EconomyPanel.OpenEconomy(tab);

        internal void DrawEconomy(float w, float h)
            => EconomyPanel.DrawEconomy(w, h);

        internal static UiIcon EconomyGoodIcon(string goodId)
            => EconomyPanel.EconomyGoodIcon(goodId);

        internal static string EconomyDate(long minute)
            => EconomyPanel.EconomyDate(minute);

        internal static string EconomySigned(long value)
            => EconomyPanel.EconomySigned(value);

        internal void EconomyEmpty(float width, UiIcon icon, string text)
            => EconomyPanel.EconomyEmpty(width, icon, text);

        internal bool DeveloperCampaignTools => DeveloperPanel.DeveloperCampaignTools;
        internal void OpenDeveloperTools() => DeveloperPanel.OpenDeveloperTools();
        internal void HandleDeveloperShortcut() => DeveloperPanel.HandleDeveloperShortcut();
        internal void DrawDeveloperTools(float w, float h) => DeveloperPanel.DrawDeveloperTools(w, h);
        internal static bool IsTestTab(DeveloperTab tab) => tab is DeveloperTab.Siege or DeveloperTab.Field;
        internal DeveloperFieldPanel DeveloperFieldPanel => _developerFieldPanel ??= new DeveloperFieldPanel(this);

        internal bool DrawDeveloperFieldTab(Rect r) => DeveloperFieldPanel.DrawDeveloperFieldTab(r);
        internal void ResetCharacterView()
            => CharactersPanel.ResetCharacterView();
        
        internal void OpenCharacters(bool recruitment = false) => CharactersPanel.OpenCharacters(recruitment);
        internal void DrawCharacters(float w, float h) => CharactersPanel.DrawCharacters(w, h);
        internal void PerkWaitingMark(Rect r, string tooltip)
            => CharactersPanel.PerkWaitingMark(r, tooltip);

        internal static string PerkWaitingTip(Hero hero)
            => CharactersPanel.PerkWaitingTip(hero);

        internal static UiIcon CharacterSkillIcon(string skill)
            => CharactersPanel.CharacterSkillIcon(skill);

        internal static string CharacterSkillName(string skill)
            => CharactersPanel.CharacterSkillName(skill);

        internal static string CharacterSkillEffect(string skill)
            => CharactersPanel.CharacterSkillEffect(skill);
        internal bool TournamentPanelOpen => TournamentsPanel.TournamentPanelOpen;
        internal void OpenTournament() => TournamentsPanel.OpenTournament();
        internal void CloseTournament() => TournamentsPanel.CloseTournament();
        internal static string Days(long minutes) => TournamentsPanel.Days(minutes);
        internal void DrawTournamentPanel(float w, float h) => TournamentsPanel.DrawTournamentPanel(w, h);
        internal void DrawTournamentHud(BattleSession b, float w, float h) => TournamentsPanel.DrawTournamentHud(b, w, h);
        internal bool PlayerIsIn(Core.State.Settlement s) => HereMarkerPanel.PlayerIsIn(s);
        internal void DrawHereGlow(Vector2 pos, float size) => HereMarkerPanel.DrawHereGlow(pos, size);
        internal void DrawHereMarks(Vector2 pos, float size) => HereMarkerPanel.DrawHereMarks(pos, size);

        internal List<ScenarioDef> CreationScenarios()
            => CharacterCreationPanel.CreationScenarios();

        internal PlayerStartDef CreationStart(ScenarioDef scenario)
            => CharacterCreationPanel.CreationStart(scenario);

        internal void OpenNewCharacterCreator()
            => CharacterCreationPanel.OpenNewCharacterCreator();
        internal void DisposeCreationPreview() => CharacterCreationPanel.DisposeCreationPreview();
        internal void DrawNewGame(float w, float h) => CharacterCreationPanel.DrawNewGame(w, h);
        internal void DrawCreationFigure(Rect view, bool buttons) => CharacterCreationPanel.DrawCreationFigure(view, buttons);
        internal void DrawFocusPips(Rect r, int fromStages, int fromHand) => CharacterCreationPanel.DrawFocusPips(r, fromStages, fromHand);

        internal static UiIcon CreationUnitIcon(UnitDef unit)
            => CharacterCreationPanel.CreationUnitIcon(unit);
        internal void EnsureIconStyles() => IconsPanel.EnsureIconStyles();
        internal void Hint(Rect r, string tooltip) => IconsPanel.Hint(r, tooltip);
        internal void Icon(Rect r, UiIcon icon, Color? tint = null, string tooltip = null, Color? color = null) => IconsPanel.Icon(r, icon, tint ?? color, tooltip);
        internal bool IconButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool accent = false, bool active = false, bool primary = false, bool danger = false) => IconsPanel.IconButton(r, icon, text, tooltip, enabled, accent || active || primary, danger);
        internal bool BlueButton(Rect r, UiIcon icon, string text, string tooltip) => IconsPanel.BlueButton(r, icon, text, tooltip);
        internal bool TabButton(Rect r, UiIcon icon, string text, string tooltip, bool enabled = true, bool selected = false, bool active = false) => IconsPanel.TabButton(r, icon, text, tooltip, enabled, selected || active);
        internal void IconValue(Rect r, UiIcon icon, string value, string tooltip = null, Color? tint = null, Color? color = null, Color? detailColor = null) => IconsPanel.IconValue(r, icon, value, tooltip, tint ?? color ?? detailColor);
        internal void IconStatCard(Rect r, UiIcon icon, string value, string label, string tooltip = null) => IconsPanel.IconStatCard(r, icon, value, label, tooltip);
        internal void ProgressBar(Rect r, float fraction, Color? tint = null) => IconsPanel.ProgressBar(r, fraction, tint);
        internal UiIcon UnitIcon(string unitId) => IconsPanel.UnitIcon(unitId);
        internal void OpenStable(string heroId = "") => StablePanel.OpenStable(heroId);
        internal void ResetStableView() => StablePanel.ResetStableView();
        internal void DrawStablePanel(float w, float h) => StablePanel.DrawStablePanel(w, h);
        internal void DisposeWeaponPreview() => SmithingPanel.DisposeWeaponPreview();
        internal void ReleaseIdleWeaponPreview() => SmithingPanel.ReleaseIdleWeaponPreview();
        internal void ResetSmithyView() => SmithingPanel.ResetSmithyView();
        internal void DrawSmithyPanel(float w, float h) => SmithingPanel.DrawSmithyPanel(w, h);
        internal void DrawSmithWeaponModel(Rect view) => SmithingPanel.DrawSmithWeaponModel(view);
        internal void ResetRealmView() => RealmPanel.ResetRealmView();
        internal void OpenRealm() => RealmPanel.OpenRealm();
        internal void DrawRealm(float w, float h) => RealmPanel.DrawRealm(w, h);
        internal void DrawDeveloperDiplomacyTab(Rect body) => DeveloperDiplomacyPanel.DrawDeveloperDiplomacyTab(body);
        internal bool DismissKingdomArmyConfirmation() => KingdomArmyPanel.DismissKingdomArmyConfirmation();
        internal void DrawKingdomArmy(Rect r) => KingdomArmyPanel.DrawKingdomArmy(r);
        internal void DrawKingdomArmyCallConfirmation(Rect r) => KingdomArmyPanel.DrawKingdomArmyCallConfirmation(r);

        internal void PrepareReportView(BattleReport report)
            => RescuedTroopsPanel.PrepareReportView(report);

        internal void DrawReportTabs(Rect r, BattleReport report)
            => RescuedTroopsPanel.DrawReportTabs(r, report);

        internal void DrawReportSummary(Rect body, BattleReport report)
            => RescuedTroopsPanel.DrawReportSummary(body, report);

        internal void DrawRescuedTroops(Rect body, BattleReport report)
            => RescuedTroopsPanel.DrawRescuedTroops(body, report);
        internal void OpenSandboxMaps()
        {
            SuspendMap();
            Screen = UiScreen.SandboxMaps;
        }
        internal void DisposeSandboxPreview()
        {
            _sandboxPreview?.Dispose();
            _sandboxPreview = null;
        }

        internal void DrawSandboxMaps(float w, float h)
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                DisposeSandboxPreview();
                _p.ExitMode();
                return;
            }

            TableBackdrop(w, h);
            SandboxMapOptions options = _sandboxOptions;
            Rect r = Center(w, h, 1240, 780);
            Document(r, PaperKind.Charter, UiSkin.Lapis);
            PanelHeading(r, "Bannerlord maps", "Play the mod's battlefields in TABS's sandbox",
                "Pick a map and how it looks. It opens in TABS's own sandbox: place units, set gold and start the battle as usual.");

            float x = r.x + 32f;
            int n;
            float col;
            float sandboxPreviewY = r.y + 136f;
            SectionLabel(new Rect(x, sandboxPreviewY, 260, 22), "MAP");
            for (int i = 0; i < SandboxKinds.Length; i++)
            {
                (SandboxMapKind kind, UiIcon icon, string hint) = SandboxKinds[i];
                if (TabButton(new Rect(x, sandboxPreviewY + 30f + i * 52, 260, 44), icon,
                    SandboxMapOptions.Name(kind), hint, true, options.Kind == kind))
                {
                    options.Kind = kind;
                }
            }

            float sandboxPreviewX = r.x + 316f;
            float sandboxPreviewWidth = r.xMax - 32f - sandboxPreviewX;
            Rect sandboxPreview = new(sandboxPreviewX, sandboxPreviewY, sandboxPreviewWidth, 270f);
            _sandboxPreview ??= new SandboxMapPreview();
            _sandboxPreview.Want(options);
            if (e.type == EventType.Repaint)
            {
                _sandboxPreview.Render(Mathf.RoundToInt(sandboxPreview.width * _scale), Mathf.RoundToInt(sandboxPreview.height * _scale));
                Fill(new Rect(sandboxPreview.x - 2f, sandboxPreview.y - 2f, sandboxPreview.width + 4f, sandboxPreview.height + 4f),
                    new Color(0.25f, 0.18f, 0.1f, 0.8f));
                if (_sandboxPreview.Texture != null)
                {
                    GUI.DrawTexture(sandboxPreview, _sandboxPreview.Texture, ScaleMode.StretchToFill, false);
                }
                else
                {
                    Fill(sandboxPreview, new Color(0.62f, 0.76f, 0.88f));
                }
            }
            if (_sandboxPreview.Error.Length > 0)
            {
                GUI.Label(new Rect(sandboxPreview.x + 12f, sandboxPreview.yMax - 30, sandboxPreview.width - 24, 24), _sandboxPreview.Error, _small);
            }
            else if (_sandboxPreview.Pending || _sandboxPreview.Texture == null)
            {
                GUI.Label(new Rect(sandboxPreview.x + 12f, sandboxPreview.yMax - 30, sandboxPreview.width - 24, 24), "Drawing the map…", _small);
            }

            float optionsY = sandboxPreview.yMax + 14f;
            SectionLabel(new Rect(sandboxPreviewX, optionsY, sandboxPreviewWidth, 22), "HOW IT LOOKS");
            col = (sandboxPreviewWidth - 32) / 5f;
            n = 0;
            if (options.Kind != SandboxMapKind.Field)
            {
                Choice(UiIcon.Castle, "Stone", "Stone walls and houses, as in most realms.", false,
                    ref options.Timber, ref optionsY, ref col, ref n);
                Choice(UiIcon.Village, "Log fort", "Timber palisades and log houses, as in the northern realms.", true,
                    ref options.Timber, ref optionsY, ref col, ref n);
                options.Snow = Toggle(UiIcon.Moon, "Winter", "Snow on the ground and roofs.", options.Snow, ref optionsY, ref col, ref n);
                if (options.Kind == SandboxMapKind.Siege)
                {
                    Choice(UiIcon.Siege, "Working siege", "Troops climb the ladders and towers, and the ram batters the gate down. Blue attacks.", true,
                        ref options.WorkingSiege, ref optionsY, ref col, ref n);
                    Choice(UiIcon.Castle, "Scenery only", "The walls, ladders, towers and ram are just scenery: troops find their way through breaches (and the gate is shut).", false,
                        ref options.WorkingSiege, ref optionsY, ref col, ref n);
                }
                else if (TabButton(Slot(ref optionsY, ref col, ref n), UiIcon.Play, "New layout", "Lay the streets and houses out afresh.", true))
                {
                    options.Seed = options.Seed * 7919 + 13 & 0x7FFF;
                }
            }
            if (options.Kind == SandboxMapKind.Siege)
            {
                RowBreak(ref optionsY);
                options.LeftBreach = Toggle(UiIcon.Warning, "West breach", "The western wall is broken through.", options.LeftBreach,
                    ref optionsY, ref col, ref n);
                options.RightBreach = Toggle(UiIcon.Warning, "East breach", "The eastern wall is broken through.", options.RightBreach,
                    ref optionsY, ref col, ref n);
                options.LeftTower = Toggle(UiIcon.SiegeTower, "West tower", "A siege tower against the western wall (not where it's breached).", options.LeftTower,
                    ref optionsY, ref col, ref n);
                options.RightTower = Toggle(UiIcon.SiegeTower, "East tower", "A siege tower against the eastern wall (not where it's breached).", options.RightTower,
                    ref optionsY, ref col, ref n);
                options.Ram = Toggle(UiIcon.BatteringRam, "Ram", "A battering ram at the gate.", options.Ram, ref optionsY, ref col, ref n);
                options.Artillery = Toggle(UiIcon.Trebuchet, "Artillery", "A catapult, two ballistas and a trebuchet in the siege camp (scenery).", options.Artillery,
                    ref optionsY, ref col, ref n);
            }
            if (options.Kind == SandboxMapKind.Field)
            {
                Choice(UiIcon.Village, "Grass", "Green country.", FieldGround.Grass, ref options.Ground, ref optionsY, ref col, ref n);
                Choice(UiIcon.Moon, "Snow", "Snowfields.", FieldGround.Snow, ref options.Ground, ref optionsY, ref col, ref n);
                Choice(UiIcon.Sun, "Sand", "Dry, sandy country.", FieldGround.Sand, ref options.Ground, ref optionsY, ref col, ref n);
                Choice(UiIcon.GoodFish, "Swamp", "Wet marshland.", FieldGround.Swamp, ref options.Ground, ref optionsY, ref col, ref n);
                Choice(UiIcon.Skull, "Ash", "Burnt, ashen ground.", FieldGround.Ash, ref options.Ground, ref optionsY, ref col, ref n);
                options.Hill = Toggle(UiIcon.Map, "Hill", "A hill on one flank.", options.Hill, ref optionsY, ref col, ref n);
                options.River = Toggle(UiIcon.GoodFish, "River", "A river across the field, with a bridge.", options.River, ref optionsY, ref col, ref n);
                options.Village = Toggle(UiIcon.Village, "Village", "A village on the field.", options.Village, ref optionsY, ref col, ref n);
                options.Ruins = Toggle(UiIcon.Ruins, "Ruins", "Old ruins on the field.", options.Ruins, ref optionsY, ref col, ref n);
                options.Camp = Toggle(UiIcon.Flag, "Camp", "An army's camp of tents.", options.Camp, ref optionsY, ref col, ref n);
                bool woods = options.Flavor == FieldFlavor.Autumn;
                options.Flavor = Toggle(UiIcon.GoodGrapes, "Autumn", "Autumn woods.", woods,
                    ref optionsY, ref col, ref n) ? FieldFlavor.Autumn : FieldFlavor.Summer;
                if (TabButton(Slot(ref optionsY, ref col, ref n), UiIcon.Play, "New layout", "Lay the woods, rocks and features out afresh.", true))
                {
                    options.Seed = options.Seed * 7919 + 13 & 0x7FFF;
                }
            }
            if (options.Kind == SandboxMapKind.Siege || options.Kind == SandboxMapKind.Town || options.Kind == SandboxMapKind.Field)
            {
                RowBreak(ref optionsY);
                Choice(UiIcon.Sun, "Day", "Noon light.", 12, ref options.Hour, ref optionsY, ref col, ref n);
                Choice(UiIcon.Clock, "Dusk", "Evening light, torches lit.", 19, ref options.Hour, ref optionsY, ref col, ref n);
                Choice(UiIcon.Moon, "Night", "Night, torches lit.", 23, ref options.Hour, ref optionsY, ref col, ref n);
            }
            string note = "Blue places at the south, red at the north. Troops find their way round walls and houses";
            note += options.Kind == SandboxMapKind.Siege
                ? options.WorkingSiege ? "; blue climbs the ladders and towers and the ram breaks the gate." : ", through breaches only."
                : ".";
            GUI.Label(new Rect(sandboxPreviewX, r.yMax - 128f, sandboxPreviewWidth, 26), note, _small);
            PanelFeedback(new Rect(r.x + 32f, r.yMax - 100f, r.width - 64f, 30f), _p.Notice ?? "");
            PanelFooter(r);

            if (IconButton(new Rect(r.x + 24f, r.yMax - 64, 200, 44), UiIcon.Back, "Back to TABS",
                "Back to TABS's main menu. [Escape]"))
            {
                DisposeSandboxPreview();
                _p.ExitMode();
                return;
            }
            if (IconButton(new Rect(r.xMax - 24f - 280, r.yMax - 64, 280, 44), UiIcon.Play,
                "Play in sandbox", "Open " + options.Label + " in TABS's sandbox.", true, true))
            {
                _p.LaunchSandbox(options);
            }
        }
        internal void OpenGameSettings() => GameSettingsPanel.OpenGameSettings();
        internal void UpdateGameSettings() => GameSettingsPanel.UpdateGameSettings();
        internal void DrawGameSettingsScreen(float w, float h) => GameSettingsPanel.DrawGameSettingsScreen(w, h);
        internal void HandleOverlayKeys() => NavigationPanel.HandleOverlayKeys();
        internal Rect MapResourcesRect => NavigationPanel.MapResourcesRect;
        internal Rect MapSelectionRect => NavigationPanel.MapSelectionRect;
        internal Rect MapClockRect => NavigationPanel.MapClockRect;
        internal bool IsPointerOverMapUi(Vector2 pointer) => NavigationPanel.IsPointerOverMapUi(pointer);
        internal void DrawMapTools(float w, float h) => NavigationPanel.DrawMapTools(w, h);
        internal void DrawHelp(float w, float h) => NavigationPanel.DrawHelp(w, h);

        internal void DrawMilitaryBudget(Rect r, Core.State.MilitaryPartyState record)
            => MilitaryBudgetsPanel.DrawMilitaryBudget(r, record);
        internal void OpenWhatsNew()
        {
            _whatsNew = WhatsNew.Notes.OrderByDescending(r =>
            {
                try { return new Version(r.Version); }
                catch (Exception) { return new Version(0, 0); }
            }).ToList();
            _whatsNewAsked = true;
            _whatsNewScroll = Vector2.zero;
        }
    }
}
