/*
 * Runs the new-campaign wizard one page at a time, keeping the page index and identity fields
 * itself and the wider choices (culture, archetype, seed, rule flags) on CampaignUi, which
 * OpenNewCharacterCreator resets before the screen opens. On each frame DrawNewGame derives the
 * scenario and start from those fields again, repairs a culture or archetype that no longer fits,
 * draws the current page, and uses PageReason to gate Next, Begin and the page tabs. The smaller
 * classes below hold the life story picks, the realm choice with a cached realm plan, and the
 * banner and colour-bar drawing; CampaignUi exposes calls of the same names. Begin gathers
 * everything into NewCampaignOptions, derives a seed and settings, and passes them to
 * StartNewCampaign.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The new-campaign wizard: realms, identity, life story, looks, banner and start, one page at
    /// a time (CampaignUi.CreationPages). Its last page gathers every page's choices into
    /// NewCampaignOptions and hands them to the plug-in's StartNewCampaign.
    /// </summary>
    internal sealed class CharacterCreationPanel
    {
        /// <summary>
        /// The host. All shared wizard state is read and written through it.
        /// </summary>
        readonly CampaignUi Ui;
        internal CharacterCreationPanel(CampaignUi host) { Ui = host; }
        BannerlordPlugin _p => Ui._p;
        /// <summary>
        /// Indexes CampaignUi.CreationPages. The default branch in DrawNewGame draws the start page
        /// for the last index.
        /// </summary>
        int _page;
        /// <summary>
        /// An empty _start makes CreationStart fall back to the scenario's first start.
        /// </summary>
        string _name = "", _clanName = "", _start = "";
        /// <summary>
        /// An empty EmblemColor means no colour has been picked: DrawClanBanner then uses
        /// UiSkin.GoldLeaf, and the banner page's bars show its default string.
        /// </summary>
        internal string BannerColor = "#7A1F1F", BannerSymbol = "", EmblemColor = "";
        HeroSex _sex = HeroSex.Male;

        /// <summary>Every scenario; with realms picked, only the continent's, which they apply to.</summary>
        internal List<ScenarioDef> CreationScenarios() => _p.Content == null ? new List<ScenarioDef>()
            : _p.Content.Scenarios.Where(s => Ui.CreationRealmIds().Count == 0 || s.World == ProceduralWorld.WorldId).ToList();

        /// <summary>
        /// Prefers the start whose id matches _start, then the scenario's first start. A null
        /// scenario, or one with no starts, gives null, and Begin then refuses with a notice.
        /// </summary>
        internal PlayerStartDef CreationStart(ScenarioDef scenario)
            => scenario?.PlayerStarts.FirstOrDefault(s => s.Id == _start) ?? scenario?.PlayerStarts.FirstOrDefault();

        /// <summary>The culture falls back to the start's where the realms leave it out, and the archetype to the culture's default.</summary>
        void KeepCreationChoices(PlayerStartDef start)
        {
            // DrawNewGame calls this on every frame before any page draws, so a culture removed by
            // a realm change, or an archetype not offered for the new culture, is replaced at
            // once. The culture is fixed first because the archetype list depends on it.
            if (start == null) return;
            if (!_p.Content.Cultures.Contains(Ui._creationCulture) || !Ui.CreationCultureAllowed(Ui._creationCulture)) Ui._creationCulture = start.Culture;
            if (CharacterCreation.Archetypes(_p.Content, Ui._creationCulture, start).All(u => u.Id != Ui._creationArchetype))
                Ui._creationArchetype = CharacterCreation.DefaultArchetype(_p.Content, Ui._creationCulture, start);
        }

        /// <summary>
        /// Mounted units or cavalry show a horse before the role switch is reached. A null unit
        /// gets a person, and any role not listed, such as infantry, gets a sword.
        /// </summary>
        internal static UiIcon CreationUnitIcon(UnitDef unit)
        {
            if (unit == null) return UiIcon.Person;
            if (unit.Mounted || unit.Role == TroopRole.Cavalry) return UiIcon.Horse;
            return unit.Role switch { TroopRole.Ranged => UiIcon.Bow, TroopRole.Support => UiIcon.Surgeon, TroopRole.Monster => UiIcon.Monster, _ => UiIcon.Sword };
        }

        internal void OpenNewCharacterCreator()
        {
            // Resets the page and identity first, then CampaignUi's creation fields, the looks and
            // the life story. It then reads the faction catalogue again and clears the notice, so
            // a message left from an earlier attempt does not show on the new screen.
            _page = 0; _name = _clanName = _start = ""; _sex = HeroSex.Male;
            BannerColor = "#7A1F1F"; BannerSymbol = CharacterCreation.BannerSymbols[0]; EmblemColor = "";
            Ui._creationScenario = 0; Ui._creationArchetype = Ui._creationCulture = Ui._creationPlace = "";
            Ui._creationAge = 20; Ui._newSeed = ""; Ui._newBudget = 120; Ui._newDifficulty = "";
            Ui._newIronman = Ui._newDeveloperTools = false;
            Ui._newPeopleAge = Ui._newOldAgeDeaths = Ui._newBirths = Ui._newLordsMarry = Ui._newRebellions = Ui._newRandomEvents = Ui._newAiGarrisons = Ui._newFireArrows = true;
            Ui.ResetCreationLooks();
            Ui.ResetCreationLife();
            Ui.RefreshCreationFactions();
            _p.Notice = "";
            Ui.Screen = UiScreen.NewGame;
        }

        internal void DisposeCreationPreview()
        {
            // Nulling the field after Dispose makes later ?. calls on the preview do nothing.
            Ui._creationPreview?.Dispose();
            Ui._creationPreview = null;
        }

        internal void DrawNewGame(float w, float h)
        {
            Event e = Event.current;
            // The Escape key is consumed so no other handler acts on it, and it does the same as
            // the Back button.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); Back(); return; }
            Ui.TableBackdrop(w, h);
            Rect r = Ui.Center(w, h, 1480, 840);
            Ui.Document(r, PaperKind.Charter, UiSkin.Vermilion);
            Ui.PanelHeading(r, "New campaign", CampaignUi.CreationPages[_page], PageHint());
            // A tab is enabled when it is at or before the current page, or when PageReason
            // reports nothing for the page just before it. PageReason(-1) is empty, so the first
            // tab is always enabled.
            for (int i = 0; i < CampaignUi.CreationPages.Length; i++)
                if (Ui.TabButton(new Rect(r.x + 24f + i * 238f, r.y + 130f, 230f, 40f), CampaignUi.CreationPageIcons[i],
                    CampaignUi.CreationPages[i], "Go to " + CampaignUi.CreationPages[i] + ".", i <= _page || PageReason(i - 1).Length == 0, i == _page))
                    _page = i;
            // The side column takes what is left. Example: with r.width = 1480, it gets 1480 - 48
            // - 900 - 24 = 508 px.
            var left = new Rect(r.x + 24f, r.y + 186f, 900f, r.height - 290f);
            var side = new Rect(left.xMax + 24f, left.y, r.xMax - 24f - left.xMax - 24f, left.height);
            List<ScenarioDef> scenarios = CreationScenarios();
            // ElementAtOrDefault returns null for an index past the end, which can happen after
            // the realm choice shrinks the scenario list, instead of throwing.
            ScenarioDef scenario = scenarios.ElementAtOrDefault(Ui._creationScenario);
            PlayerStartDef start = CreationStart(scenario);
            KeepCreationChoices(start);
            switch (_page)
            {
                case 0: Ui.DrawCreationRealms(left, side); break;
                case 1: DrawIdentity(left, side, scenario, start); break;
                case 2: Ui.DrawCreationLife(new Rect(left.x, left.y, r.width - 48f, left.height)); break;
                case 3: Ui.DrawCreationLooks(new Rect(left.x, left.y, r.width - 48f, left.height)); break;
                case 4: DrawBannerPage(left, side); break;
                default: Ui.DrawCreationStartPage(left, side, scenarios, scenario, start); break;
            }
            Ui.PanelFeedback(new Rect(r.x + 32f, r.yMax - 100f, r.width - 64f, 30f), _p.Notice ?? "");
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 200f, 44f), UiIcon.Back, _page == 0 ? "Start screen" : "Back", "[Escape]")) { Back(); return; }
            // A non-empty reason for the current page disables Next or Begin and becomes their
            // tooltip.
            string why = PageReason(_page);
            if (_page < CampaignUi.CreationPages.Length - 1)
            {
                if (Ui.IconButton(new Rect(r.xMax - 224f, r.yMax - 64f, 200f, 44f), UiIcon.Forward, "Next", why.Length > 0 ? why : "On to " + CampaignUi.CreationPages[_page + 1] + ".", why.Length == 0, true)) _page++;
            }
            else if (Ui.IconButton(new Rect(r.xMax - 304f, r.yMax - 64f, 280f, 44f), UiIcon.Play, "Begin the campaign", why.Length > 0 ? why : "Make the world and set out.", why.Length == 0, true))
                Begin(scenario, start);
        }

        void Back()
        {
            // Stepping back keeps every choice. Only leaving from the first page disposes the
            // preview and returns to the start screen.
            if (_page > 0) { _page--; return; }
            DisposeCreationPreview();
            Ui.OpenStartScreen();
        }

        /// <summary>
        /// Pages 0 to 4 each have a hint, and the last page falls through to the default.
        /// </summary>
        string PageHint() => _page switch
        {
            0 => "Choose the realms of the continent you will be born into.",
            1 => "Your name, your clan's name and who you are.",
            2 => "Where you grew up shapes your skills. Pick one answer for each stage of your life.",
            3 => "How you look and what you wear.",
            4 => "The colours and emblem your clan carries.",
            _ => "Where you set out from, and the campaign's rules.",
        };

        /// <summary>
        /// An empty string means the page is complete. Only pages 1 and 2 can block. The name is
        /// trimmed, so a name of only spaces is rejected. On page 2 a missing life stage is
        /// reported before any focus problem.
        /// </summary>
        string PageReason(int page)
        {
            if (page < 0) return "";
            if (page == 1 && _name.Trim().Length == 0) return "Give your character a name.";
            if (page == 2)
            {
                string why = CharacterCreation.LifeStagesReason(Ui.CreationLifePanel.Picks);
                if (why.Length > 0) return why;
                return CharacterCreation.FocusReason(Ui.CreationLifePanel.Picks, Ui._creationAge, Ui.CreationPlacedFocus());
            }
            return "";
        }

        void DrawIdentity(Rect left, Rect side, ScenarioDef scenario, PlayerStartDef start)
        {
            Ui.SectionLabel(new Rect(left.x, left.y, 420f, 22f), "NAME");
            // The text is capped at CampaignFactory.MaxNameLength and stored untrimmed; Begin
            // trims it.
            _name = GUI.TextField(new Rect(left.x, left.y + 30f, 420f, 40f), _name, CampaignFactory.MaxNameLength, Ui._field);
            Ui.SectionLabel(new Rect(left.x, left.y + 90f, 420f, 22f), "CLAN");
            _clanName = GUI.TextField(new Rect(left.x, left.y + 120f, 420f, 40f), _clanName, CampaignFactory.MaxNameLength, Ui._field);
            // The start's clan name is shown only when the start has one.
            GUI.Label(new Rect(left.x, left.y + 164f, 420f, 22f), "Left empty, the clan takes your start's name" + (start != null && start.ClanName.Length > 0 ? " (" + start.ClanName + ")." : "."), Ui._muted);
            Ui.SectionLabel(new Rect(left.x, left.y + 210f, 420f, 22f), "YOU ARE");
            if (Ui.TabButton(new Rect(left.x, left.y + 240f, 200f, 40f), UiIcon.Person, "A man", "", true, _sex == HeroSex.Male)) _sex = HeroSex.Male;
            if (Ui.TabButton(new Rect(left.x + 220f, left.y + 240f, 200f, 40f), UiIcon.Person, "A woman", "", true, _sex == HeroSex.Female)) _sex = HeroSex.Female;
            DrawStartChoices(new Rect(left.x + 480f, left.y, 420f, left.height), scenario, start);
            DrawCreationFigure(side, true);
        }

        /// <summary>The scenario's start, the culture (of the realms picked) and the archetype the character fights as.</summary>
        void DrawStartChoices(Rect r, ScenarioDef scenario, PlayerStartDef start)
        {
            // Starts are laid out in three columns 142 px apart, with rows 48 px apart.
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 22f), "START");
            List<PlayerStartDef> starts = scenario?.PlayerStarts ?? new List<PlayerStartDef>();
            for (int i = 0; i < starts.Count; i++)
                if (Ui.TabButton(new Rect(r.x + i % 3 * 142f, r.y + 30f + i / 3 * 48f, 136f, 40f), UiIcon.Flag, starts[i].Name, starts[i].Description, true, starts[i] == start))
                { _start = starts[i].Id; Ui._creationCulture = starts[i].Culture; Ui._creationPlace = ""; }
            // y moves past the rows the starts used. Example: 4 starts take two rows, so y = r.y +
            // 90 + 48. With no starts, integer division gives (-1) / 3 = 0, so the layout is the
            // same as for one row.
            float y = r.y + 90f + (starts.Count - 1) / 3 * 48f;
            Ui.SectionLabel(new Rect(r.x, y, r.width, 22f), "CULTURE");
            // Only cultures allowed by the realm choice are offered; with no realms picked, that
            // is every culture.
            List<CultureDef> cultures = _p.Content.Cultures.Where(c => Ui.CreationCultureAllowed(c.Id)).ToList();
            for (int i = 0; i < cultures.Count; i++)
                if (Ui.TabButton(new Rect(r.x + i % 3 * 142f, y + 30f + i / 3 * 48f, 136f, 40f), UiIcon.Kingdom, cultures[i].Name, "Be born of " + cultures[i].Name + ".", true, cultures[i].Id == Ui._creationCulture))
                    Ui._creationCulture = cultures[i].Id;
            y += 90f + (cultures.Count - 1) / 3 * 48f;
            Ui.SectionLabel(new Rect(r.x, y, r.width, 22f), "ARCHETYPE");
            // The archetypes depend on both the culture and the start, and they are shown in two
            // columns 213 px apart.
            List<UnitDef> archetypes = CharacterCreation.Archetypes(_p.Content, Ui._creationCulture, start);
            for (int i = 0; i < archetypes.Count; i++)
                if (Ui.TabButton(new Rect(r.x + i % 2 * 213f, y + 30f + i / 2 * 48f, 207f, 40f), CreationUnitIcon(archetypes[i]), archetypes[i].Name, "Fight as " + archetypes[i].Name + ".", true, archetypes[i].Id == Ui._creationArchetype))
                    Ui._creationArchetype = archetypes[i].Id;
        }

        void DrawBannerPage(Rect left, Rect side)
        {
            Ui.SectionLabel(new Rect(left.x, left.y, 400f, 22f), "COLOURS");
            // The bars return a colour string on every frame, so BannerColor follows each click
            // straight away.
            BannerColor = Ui.DrawColourBars(new Rect(left.x, left.y + 30f, 400f, 90f), 0, BannerColor, CampaignUi.Hex(BannerColor));
            // While no emblem colour has been picked, the bars show the default string.
            string emblem = Ui.DrawColourBars(new Rect(left.x, left.y + 130f, 400f, 90f), 1, EmblemColor.Length > 0 ? EmblemColor : "#E6C66E", CampaignUi.Hex(EmblemColor.Length > 0 ? EmblemColor : "#E6C66E"));
            // EmblemColor stays empty until the bars return something other than the default, so
            // an untouched emblem still draws in gold leaf. Once set, it follows the bars, even if
            // they are moved back to the default.
            if (emblem != "#E6C66E" || EmblemColor.Length > 0) EmblemColor = emblem;
            Ui.SectionLabel(new Rect(left.x, left.y + 240f, 400f, 22f), "EMBLEM");
            string[] symbols = CharacterCreation.BannerSymbols;
            for (int i = 0; i < symbols.Length; i++)
            {
                // Six cells per row, 60 px square on a 66 px pitch.
                var cell = new Rect(left.x + i % 6 * 66f, left.y + 270f + i / 6 * 66f, 60f, 60f);
                if (Ui.TabButton(cell, UiIcon.Heraldry, "", CampaignUi.CreationEmblemName(symbols[i]), true, symbols[i] == BannerSymbol)) BannerSymbol = symbols[i];
                // The glyph is inset 14 px, so a 32 px mark sits in the centre of the 60 px cell.
                Ui.DrawCreationEmblem(new Rect(cell.x + 14f, cell.y + 14f, 32f, 32f), symbols[i], Ui.Paper);
            }
            Ui.DrawCreationBanner(new Rect(side.center.x - 110f, side.y + 20f, 220f, 330f), BannerColor, BannerSymbol, EmblemColor);
        }

        /// <summary>The character as the wizard has made them so far. No 3D figure is built here: the hero's unit glyph stands in.</summary>
        internal void DrawCreationFigure(Rect view, bool buttons)
        {
            Ui.ViewBackdrop(view);
            // An unknown or empty archetype gives a null unit, which draws the person icon
            // captioned "Your character".
            UnitDef unit = _p.Content?.Units.Get(Ui._creationArchetype);
            // The icon takes 40% of the view's shorter side.
            float size = Mathf.Min(view.width, view.height) * 0.4f;
            Ui.Icon(new Rect(view.center.x - size / 2, view.center.y - size / 2, size, size), CreationUnitIcon(unit), Ui.Brass,
                unit?.Name ?? "Your character");
            string line = (_name.Length > 0 ? _name : "Unnamed") + (_clanName.Length > 0 ? " of " + _clanName : "");
            GUI.Label(new Rect(view.x + 12f, view.yMax - 40f, view.width - 24f, 30f), line, Ui._heading);
            // The turn buttons appear only when asked for and when a preview exists. Each click
            // turns the preview 30 degrees.
            if (buttons && Ui._creationPreview != null)
            {
                if (Ui.IconButton(new Rect(view.x + 8f, view.y + 8f, 40f, 36f), UiIcon.Back, "", "Turn left")) Ui._creationPreview.Rotate(-30f);
                if (Ui.IconButton(new Rect(view.xMax - 48f, view.y + 8f, 40f, 36f), UiIcon.Forward, "", "Turn right")) Ui._creationPreview.Rotate(30f);
            }
        }

        /// <summary>One pip per focus point: brass for those the life story gives, vermilion for those placed by hand.</summary>
        internal void DrawFocusPips(Rect r, int fromStages, int fromHand)
        {
            // Each pip is a square r.height on a side with a 3 px gap. Example: fromStages 2 and
            // fromHand 1 at a height of 20 give pips at x offsets 0, 23 and 46, with the third one
            // vermilion.
            for (int i = 0; i < fromStages + fromHand; i++)
                Ui._skin.Token(new Rect(r.x + i * (r.height + 3f), r.y, r.height, r.height), i < fromStages ? Ui.Brass : UiSkin.Vermilion);
            Ui.Hint(r, fromStages + " focus from your life story, " + fromHand + " placed by hand.");
        }

        void Begin(ScenarioDef scenario, PlayerStartDef start)
        {
            // A null scenario or start stops the launch with a notice and leaves the wizard open.
            if (scenario == null || start == null) { _p.Notice = "No scenario to start in."; return; }
            // Names are trimmed, the culture falls back to the start's, and the life stage picks
            // are copied, so later edits in the wizard do not reach these options.
            var options = new NewCampaignOptions
            {
                ScenarioId = scenario.Id, StartId = start.Id, PlayerName = _name.Trim(), ClanName = _clanName.Trim(), PlayerSex = _sex,
                PlayerCulture = Ui._creationCulture.Length > 0 ? Ui._creationCulture : start.Culture, PlayerHeroUnit = Ui._creationArchetype,
                BannerColor = BannerColor, BannerSymbol = BannerSymbol, BannerEmblemColor = EmblemColor,
                LifeStages = new SortedDictionary<string, string>(Ui.CreationLifePanel.Picks, StringComparer.Ordinal),
                StartingAge = Ui._creationAge, CreationFocus = Ui.CreationPlacedFocus(), StartSettlementId = Ui._creationPlace,
                DeveloperTools = Ui._newDeveloperTools, Looks = Ui.CreationLooksForOptions(),
            };
            // A numeric seed such as "42" is used as it is. Any other non-empty text, including
            // "-5", which ulong rejects, uses its hash masked to 31 bits. An empty seed masks the
            // tick count the same way.
            options.Seed = ulong.TryParse(Ui._newSeed, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong seed) ? seed
                : (ulong)(Ui._newSeed.Length > 0 ? Ui._newSeed.GetHashCode() & 0x7FFFFFFF : Environment.TickCount & 0x7FFFFFFF);
            CampaignSettings s = options.Settings;
            // The difficulty is applied first, so the wizard's own budget, ironman and rule flags
            // below overwrite whatever Difficulty.Apply set for those same fields.
            if (Ui._newDifficulty.Length > 0) Difficulty.Apply(Ui._newDifficulty, s);
            s.ActiveUnitBudget = Ui._newBudget; s.Ironman = Ui._newIronman;
            s.PeopleAge = Ui._newPeopleAge; s.OldAgeDeaths = Ui._newOldAgeDeaths; s.Births = Ui._newBirths; s.LordsMarry = Ui._newLordsMarry;
            s.Rebellions = Ui._newRebellions; s.RandomEvents = Ui._newRandomEvents; s.AiGarrisonsImprove = Ui._newAiGarrisons; s.FireArrows = Ui._newFireArrows;
            Ui.AddCreationRealms(options);
            // The slot name proposed is the trimmed player name plus the local time to the minute,
            // formatted with the invariant culture.
            string slot = _p.NewCampaignSlot(options.PlayerName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture));
            _p.StartNewCampaign(options, slot);
            // The preview is disposed only when a campaign exists and the screen has moved to the
            // map. If the start fails, the wizard keeps its preview.
            if (_p.Campaign != null && Ui.Screen == UiScreen.Map) DisposeCreationPreview();
        }
    }

    /// <summary>The life story page: one answer per stage, the starting age, and focus placed by hand.</summary>
    internal sealed class CreationLifePanel
    {
        readonly CampaignUi Ui;
        internal CreationLifePanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// Maps a stage id to the chosen choice id, sorted by ordinal order. Begin copies it into
        /// the options.
        /// </summary>
        internal readonly SortedDictionary<string, string> Picks = new SortedDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a skill to the focus points placed by hand. A skill is removed when it drops to
        /// zero.
        /// </summary>
        readonly SortedDictionary<string, int> _placed = new SortedDictionary<string, int>(StringComparer.Ordinal);
        int _stage;
        /// <summary>
        /// The ages offered. Any age for which CharacterCreation.StartingAge returns null gets no
        /// button.
        /// </summary>
        static readonly int[] Ages = { 20, 30, 40, 50 };

        internal static int CreationStageCount => CharacterCreation.LifeStages.Count;
        /// <summary>
        /// An out-of-range index gives an empty name rather than throwing.
        /// </summary>
        internal static string CreationStageName(int index) => index >= 0 && index < CreationStageCount ? CharacterCreation.LifeStages[index].Name : "";
        internal void ResetCreationLife() { Picks.Clear(); _placed.Clear(); _stage = 0; }
        /// <summary>
        /// Returns a copy, so the options built from it cannot change the panel's own counts.
        /// </summary>
        internal SortedDictionary<string, int> CreationPlacedFocus() => new SortedDictionary<string, int>(_placed, StringComparer.Ordinal);
        internal SortedDictionary<string, int> CreationStageFocus() => CharacterCreation.LifeStageFocus(Picks);
        internal SortedDictionary<string, int> CreationSkills() => CharacterCreation.LifeStageSkills(Picks);

        internal static string CreationBonuses(CharacterChoiceDef choice)
        {
            if (choice == null) return "";
            // Skills are listed from the largest bonus down. Example: bonuses of 2 and 1 with
            // attribute "vigor" give "+2 <skill>, +1 <skill> · +1 Vigor".
            string skills = string.Join(", ", choice.SkillBonuses.OrderByDescending(kv => kv.Value).Select(kv => "+" + kv.Value + " " + CampaignUi.CharacterSkillName(kv.Key)));
            return choice.Attribute.Length > 0 ? skills + " · +1 " + CampaignUi.CapitalFirst(choice.Attribute) : skills;
        }

        internal void DrawCreationLife(Rect r)
        {
            // The gaps come off first, and Max(1) avoids dividing by zero when there are no
            // stages. Example: a width of 1432 with 4 stages gives tabs (1432 - 24) / 4 = 352 px
            // wide.
            float tab = (r.width - 8f * (CreationStageCount - 1)) / Mathf.Max(1, CreationStageCount);
            for (int i = 0; i < CreationStageCount; i++)
                if (Ui.TabButton(new Rect(r.x + i * (tab + 8f), r.y, tab, 36f), Picks.ContainsKey(CharacterCreation.LifeStages[i].Id) ? UiIcon.Check : UiIcon.Chronicle,
                    CreationStageName(i), CharacterCreation.LifeStages[i].Prompt, true, i == _stage)) _stage = i;
            // A stage index outside the list leaves only the tabs drawn.
            LifeStageDef stage = CharacterCreation.LifeStages.ElementAtOrDefault(_stage);
            if (stage == null) return;
            GUI.Label(new Rect(r.x, r.y + 48f, r.width, 28f), stage.Prompt, Ui._label);
            for (int i = 0; i < stage.Choices.Count; i++)
            {
                CharacterChoiceDef c = stage.Choices[i];
                var row = new Rect(r.x, r.y + 86f + i * 62f, 560f, 56f);
                bool picked = Picks.TryGetValue(stage.Id, out string id) && id == c.Id;
                if (Ui.TabButton(row, CampaignUi.CharacterSkillIcon(CharacterCreation.PrimarySkill(c)), c.Name, c.Description + "\n" + CreationBonuses(c), true, picked))
                {
                    // Picking an answer moves on to the next stage, except on the last stage,
                    // where the panel stays put.
                    Picks[stage.Id] = c.Id;
                    if (_stage < CreationStageCount - 1) _stage++;
                }
                GUI.Label(new Rect(row.xMax + 12f, row.y, r.width - row.width - 12f, 56f), CreationBonuses(c), Ui._small);
            }
            float y = r.yMax - 120f;
            Ui.SectionLabel(new Rect(r.x, y, 560f, 22f), "STARTING AGE");
            for (int i = 0; i < Ages.Length; i++)
            {
                StartingAgeDef def = CharacterCreation.StartingAge(Ages[i]);
                // Changing the age clears the points placed by hand, because the focus allowance
                // depends on the age.
                if (def != null && Ui.TabButton(new Rect(r.x + i * 140f, y + 30f, 132f, 40f), UiIcon.Clock, def.Age + " · " + def.Name, def.Description, true, Ui._creationAge == def.Age))
                { Ui._creationAge = def.Age; _placed.Clear(); }
            }
            int fromStages = CreationStageFocus().Values.Sum(), fromHand = _placed.Values.Sum();
            Ui.DrawFocusPips(new Rect(r.x + 600f, y + 38f, 300f, 20f), fromStages, fromHand);
            // This can go negative when the life story alone gives more focus than the age allows;
            // the buttons then only allow Shift-removal.
            int spare = CharacterCreation.OriginFocus(Ui._creationAge) - fromStages - fromHand;
            float x = r.x + 600f;
            // The keys come in the sorted order of the life story skills, and only the first six
            // get buttons.
            foreach (string skill in CreationSkills().Keys.Take(6))
            {
                int have = _placed.TryGetValue(skill, out int n) ? n : 0;
                // && binds tighter than ||, so a button is enabled when points are spare, or when
                // Shift is held and this skill has points to take back.
                if (Ui.IconButton(new Rect(x, y + 70f, 96f, 34f), CampaignUi.CharacterSkillIcon(skill), "+" + have, "Place a focus point in " + CampaignUi.CharacterSkillName(skill) + ". Shift takes one back.", spare > 0 || have > 0 && Event.current.shift))
                {
                    // Taking back the last point removes the key, so _placed never keeps zero
                    // entries.
                    if (Event.current.shift) { if (have > 1) _placed[skill] = have - 1; else _placed.Remove(skill); }
                    else _placed[skill] = have + 1;
                }
                x += 100f;
            }
        }
    }

    /// <summary>The realms page: which cultures rule the generated continent.</summary>
    internal sealed class CreationRealmsPanel
    {
        readonly CampaignUi Ui;
        internal CreationRealmsPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// The picks, in the order they were made. That order is part of the plan key and of the
        /// Realms list passed on.
        /// </summary>
        readonly List<string> _realms = new List<string>();
        List<CustomFactionDef> _custom = new List<CustomFactionDef>();
        string _problem = "";
        RealmPlan _plan;
        string _planKey = "";

        internal void RefreshCreationFactions()
        {
            // A null result becomes an empty list, and an exception's message is kept as the
            // problem shown under the realm buttons.
            try { _custom = FactionCatalogue.Read(out _problem) ?? new List<CustomFactionDef>(); }
            catch (Exception e) { _custom = new List<CustomFactionDef>(); _problem = e.Message; }
            // Dropping the cached plan makes the next Plan call rebuild it with the refreshed
            // factions.
            _plan = null; _planKey = "";
        }

        internal List<string> RealmIds() => new List<string>(_realms);

        /// <summary>
        /// With no realms picked, every culture is allowed.
        /// </summary>
        internal bool CultureAllowed(string cultureId) => _realms.Count == 0 || _realms.Contains(cultureId);

        internal RealmPlan Plan()
        {
            // Example key: realms "a" and "b" with seed 42 give "a,b|42". The plan is rebuilt only
            // when that key changes or _plan has been cleared.
            string key = string.Join(",", _realms) + "|" + Ui._newSeed;
            if (_plan != null && key == _planKey) return _plan;
            var options = new NewCampaignOptions { ScenarioId = ProceduralWorld.ScenarioId };
            AddToOptions(options);
            // The planning options carry only the procedural scenario id, the realms and the
            // matching custom factions, and an empty list goes as the third argument.
            _plan = CampaignFactory.PlanRealms(Ui._p.Content, options, new List<string>());
            _planKey = key;
            return _plan;
        }

        internal void AddToOptions(NewCampaignOptions options)
        {
            options.Realms = new List<string>(_realms);
            // Only custom factions whose culture id is among the picks are passed on.
            options.CustomFactions = _custom.Where(f => _realms.Contains(CustomFactions.CultureId(f))).ToList();
        }

        internal void DrawCreationRealms(Rect left, Rect side)
        {
            Ui.SectionLabel(new Rect(left.x, left.y, left.width, 22f), "REALMS · none picked means the usual realms");
            // Built-in cultures come first, followed by the catalogue's custom factions, each
            // marked with a suffix. With no content loaded the list is empty.
            var all = Ui._p.Content == null ? new List<(string Id, string Name)>()
                : Ui._p.Content.Cultures.Select(c => (c.Id, c.Name)).Concat(_custom.Select(f => (CustomFactions.CultureId(f), f.Name + " (TABS)"))).ToList();
            for (int i = 0; i < all.Count; i++)
            {
                (string id, string name) = all[i];
                bool on = _realms.Contains(id);
                // Three columns 300 px apart, with rows 48 px apart.
                if (Ui.TabButton(new Rect(left.x + i % 3 * 300f, left.y + 30f + i / 3 * 48f, 290f, 42f), on ? UiIcon.Check : UiIcon.Kingdom, name,
                    on ? "Leave this realm out." : "Put this realm on the continent.", true, on))
                {
                    if (on) _realms.Remove(id); else _realms.Add(id);
                    // Realms or none change the scenarios offered, so the choice starts over.
                    _plan = null; Ui._creationScenario = 0; Ui._creationPlace = "";
                }
            }
            if (_problem.Length > 0) GUI.Label(new Rect(left.x, left.yMax - 30f, left.width, 26f), "TABS factions: " + _problem, Ui._muted);
            Ui.SectionLabel(new Rect(side.x, side.y, side.width, 22f), "THE CONTINENT");
            // The plan is built only when realms are picked; with none picked, the scenario's own
            // realms are described instead.
            List<RealmSpec> plan = _realms.Count == 0 ? null : Plan()?.Realms;
            if (plan == null) { GUI.Label(new Rect(side.x, side.y + 30f, side.width, 60f), "The scenario's own realms.", Ui._small); return; }
            for (int i = 0; i < plan.Count; i++)
                Ui.IconValue(new Rect(side.x, side.y + 30f + i * 30f, side.width, 28f), UiIcon.Crown, plan[i].Name + " · " + plan[i].Capital, plan[i].Biome);
        }
    }

    /// <summary>Banners: a coloured field with an emblem, and the colour bars that pick the colours.</summary>
    internal sealed class CharacterBannerPanel
    {
        readonly CampaignUi Ui;
        internal CharacterBannerPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// Indexed by each symbol's position in CharacterCreation.BannerSymbols.
        /// </summary>
        static readonly string[] EmblemNames = { "Star", "Cross", "Sun", "Moon", "Tower", "Horse", "Swords", "Lily", "Cross pattée", "Crown", "Lozenge", "Shamrock" };

        internal static string CreationEmblemName(string symbol)
        {
            // A symbol that is not found, or that sits past the end of EmblemNames, reads as "No
            // emblem".
            int i = Array.IndexOf(CharacterCreation.BannerSymbols, symbol);
            return i >= 0 && i < EmblemNames.Length ? EmblemNames[i] : "No emblem";
        }

        internal void DrawCreationEmblem(Rect r, string symbol, Color color)
        {
            // No symbol means no mark, so a banner with an empty symbol shows only its field.
            if (string.IsNullOrEmpty(symbol)) return;
            // The lettering face draws the mark fitted to the box when it has it; otherwise the heading font does.
            if (symbol.Length == 1 && Ui._skin.Gothic?.Has(symbol[0]) == true) { Ui._skin.Gothic.DrawFitted(r, symbol[0], color); return; }
            // A new style is made on each call, with the font at 80% of the box height. Example: a
            // 32 px box gives a font size of 26.
            GUIStyle style = new GUIStyle(Ui._heading) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(r.height * 0.8f) };
            style.normal.textColor = color;
            GUI.Label(r, symbol, style);
        }

        internal void DrawCreationBanner(Rect r, string color, string symbol, string emblemColor) => DrawClanBanner(r, color, symbol, emblemColor, 1f);

        internal void DrawClanBanner(Rect r, string color, string symbol, string emblemColor, float alpha)
        {
            Color field = CampaignUi.Hex(color);
            // An empty emblem colour falls back to gold leaf. Alpha scales both the field and the
            // mark.
            Color mark = string.IsNullOrEmpty(emblemColor) ? UiSkin.GoldLeaf : CampaignUi.Hex(emblemColor);
            field.a *= alpha; mark.a *= alpha;
            Rect inner = Ui._skin.Pennant(r, field);
            // The mark is drawn in the inner rect that Pennant returns, shifted down by a quarter
            // of its height.
            DrawCreationEmblem(new Rect(inner.x, inner.y + inner.height * 0.25f, inner.width, inner.height), symbol, mark);
        }

        /// <summary>Three bars (red, green, blue); a click on a bar sets that channel. Returns the colour as #RRGGBB.</summary>
        internal string DrawColourBars(Rect r, int slot, string hex, Color shown)
        {
            // The channels start from the colour passed in as shown, and each click replaces one
            // of them.
            float[] ch = { shown.r, shown.g, shown.b };
            Color[] tints = { new Color(0.8f, 0.2f, 0.2f), new Color(0.2f, 0.65f, 0.25f), new Color(0.2f, 0.35f, 0.8f) };
            // Three bars with 4 px gaps between them. Example: a 90 px rect gives bars (90 - 8) /
            // 3 ≈ 27.3 px tall.
            float bar = (r.height - 8f) / 3f;
            Event e = Event.current;
            for (int i = 0; i < 3; i++)
            {
                var b = new Rect(r.x + 36f, r.y + i * (bar + 4f), r.width - 36f, bar);
                Ui.ProgressBar(b, ch[i], tints[i]);
                // A left click sets the channel to how far across the bar it lands, clamped to
                // 0..1. Example: 91 px into a 364 px bar gives 0.25. Use() stops the click from
                // reaching anything else.
                if (e.type == EventType.MouseDown && e.button == 0 && b.Contains(e.mousePosition)) { ch[i] = Mathf.Clamp01((e.mousePosition.x - b.x) / b.width); e.Use(); }
            }
            Ui._skin.Token(new Rect(r.x, r.y + r.height / 2 - 14f, 28f, 28f), new Color(ch[0], ch[1], ch[2]));
            // Each channel is rounded to 0..255 and written as two upper-case hex digits. Example:
            // 0.25 becomes 64, written "40".
            return "#" + string.Concat(ch.Select(c => Mathf.RoundToInt(c * 255f).ToString("X2")));
        }
    }
}
