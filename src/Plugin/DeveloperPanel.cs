using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The developer screen (F8): battle tests (Siege, Field) when the config allows them, and the
    /// campaign tools (Clan, Party, World, Diplomacy) when the loaded campaign was started with
    /// developer tools. Back leads to the start screen, or to the map when a campaign is loaded.
    /// </summary>
    internal sealed class DeveloperPanel
    {
        readonly CampaignUi Ui;
        internal DeveloperPanel(CampaignUi host) { Ui = host; }
        BannerlordPlugin _p => Ui._p;
        static readonly (CampaignUi.DeveloperTab Tab, UiIcon Icon, string Name, string Tip)[] Tabs =
        {
            (CampaignUi.DeveloperTab.Siege, UiIcon.Siege, "Siege", "A disposable siege battle."),
            (CampaignUi.DeveloperTab.Field, UiIcon.Battle, "Field", "A disposable field battle."),
            (CampaignUi.DeveloperTab.Clan, UiIcon.Clan, "Clan", "Gold, renown, influence and heroes' skills."),
            (CampaignUi.DeveloperTab.Party, UiIcon.Party, "Party", "Troops, food, horses and healing."),
            (CampaignUi.DeveloperTab.World, UiIcon.Map, "World", "Skip time, travel, crime and captives."),
            (CampaignUi.DeveloperTab.Diplomacy, UiIcon.Diplomacy, "Diplomacy", "Wars, alliances and rulers."),
        };

        bool TestsAllowed => _p.CfgDeveloperTools != null && _p.CfgDeveloperTools.Value;

        /// <summary>The campaign tools apply to a real campaign started with developer tools, outside a test.</summary>
        internal bool DeveloperCampaignTools => Ui.CampaignDevTools && !_p.IsDeveloperSiege;

        bool TabAllowed(CampaignUi.DeveloperTab tab) => CampaignUi.IsTestTab(tab) ? TestsAllowed && _p.ActiveBattle == null : DeveloperCampaignTools;

        internal void OpenDeveloperTools()
        {
            if (!TabAllowed(Ui._developerTab)) Ui._developerTab = Tabs.Select(t => t.Tab).FirstOrDefault(TabAllowed);
            Ui.Screen = UiScreen.Developer;
        }

        /// <summary>F8 opens the screen from the start, sandbox or map screens, and closes it again.</summary>
        internal void HandleDeveloperShortcut()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown || e.keyCode != KeyCode.F8) return;
            if (Ui.Screen == UiScreen.Developer) { e.Use(); Close(); return; }
            if (!TestsAllowed && !DeveloperCampaignTools) return;
            if (Ui.Screen != UiScreen.Start && Ui.Screen != UiScreen.Map && Ui.Screen != UiScreen.SandboxMaps) return;
            e.Use();
            OpenDeveloperTools();
        }

        void Close()
        {
            Ui.StopDeveloperSkip("");
            if (_p.Campaign != null && !_p.IsDeveloperSiege) Ui.OpenMap();
            else Ui.OpenStartScreen();
        }

        internal void DrawDeveloperTools(float w, float h)
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { e.Use(); Close(); return; }
            Ui.UpdateDeveloperSkip();
            Ui.TableBackdrop(w, h);
            Rect r = Ui.Center(w, h, 1480, 840);
            Ui.Document(r, PaperKind.Ledger, UiSkin.Lapis);
            Ui.PanelHeading(r, "Developer tools", "Test battles and campaign tools",
                TestsAllowed ? "Tests run in a disposable campaign: yours is set aside and comes back untouched." : "Battle tests need Developer/EnableTools in the config.");
            for (int i = 0; i < Tabs.Length; i++)
                if (Ui.TabButton(new Rect(r.x + 24f + i * 196f, r.y + 130f, 188f, 40f), Tabs[i].Icon, Tabs[i].Name, Tabs[i].Tip, TabAllowed(Tabs[i].Tab), Ui._developerTab == Tabs[i].Tab))
                    Ui._developerTab = Tabs[i].Tab;
            var body = new Rect(r.x + 24f, r.y + 184f, r.width - 48f, r.height - 290f);
            if (TabAllowed(Ui._developerTab))
                switch (Ui._developerTab)
                {
                    case CampaignUi.DeveloperTab.Siege: Ui.DrawDeveloperSiegeTab(body); break;
                    case CampaignUi.DeveloperTab.Field: Ui.DrawDeveloperFieldTab(body); break;
                    case CampaignUi.DeveloperTab.Clan: Ui.DrawDeveloperClanTab(body); break;
                    case CampaignUi.DeveloperTab.Party: Ui.DrawDeveloperPartyTab(body); break;
                    case CampaignUi.DeveloperTab.World: Ui.DrawDeveloperWorldTab(body); break;
                    case CampaignUi.DeveloperTab.Diplomacy: Ui.DrawDeveloperDiplomacyTab(body); break;
                }
            else GUI.Label(new Rect(body.x, body.y, body.width, 60f), "Nothing here is available now.", Ui._muted);
            Ui.PanelFeedback(new Rect(r.x + 32f, r.yMax - 100f, r.width - 64f, 30f), _p.Notice ?? "");
            Ui.PanelFooter(r);
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 220f, 44f), UiIcon.Back, _p.Campaign != null && !_p.IsDeveloperSiege ? "Back to the map" : "Back", "[Escape] or [F8]"))
                Close();
        }
    }

    /// <summary>The field battle test: each side's clan and troops, the hour and the ground.</summary>
    internal sealed class DeveloperFieldPanel
    {
        readonly CampaignUi Ui;
        internal DeveloperFieldPanel(CampaignUi host) { Ui = host; }
        BannerlordPlugin _p => Ui._p;
        DeveloperFieldSetup _setup;
        int _hour = 12;

        /// <summary>True when the test was started.</summary>
        internal bool DrawDeveloperFieldTab(Rect r)
        {
            _setup ??= DeveloperFieldScenario.DefaultSetup(_p.Content, Ui._developerTroops);
            List<ClanStartDef> clans = DeveloperSiegeScenario.Clans(_p.Content);
            float half = (r.width - 24f) / 2f;
            DrawSide(new Rect(r.x, r.y, half, r.height - 60f), "YOU", _setup.Player, clans);
            DrawSide(new Rect(r.x + half + 24f, r.y, half, r.height - 60f), "THE ENEMY", _setup.Enemy, clans);
            float y = r.yMax - 48f;
            int[] sizes = { 20, 50, 100 };
            for (int i = 0; i < sizes.Length; i++)
                if (Ui.Button(new Rect(r.x + i * 66f, y, 60f, 40f), sizes[i].ToString(), true, Ui._developerTroops == sizes[i])) { Ui._developerTroops = sizes[i]; _setup = null; return false; }
            int[] hours = { 6, 12, 19, 23 };
            string[] names = { "Dawn", "Day", "Dusk", "Night" };
            for (int i = 0; i < hours.Length; i++)
                if (Ui.Button(new Rect(r.x + 220f + i * 86f, y, 80f, 40f), names[i], true, _hour == hours[i])) _hour = hours[i];
            if (Ui.TabButton(new Rect(r.x + 580f, y, 160f, 40f), UiIcon.Map, "New ground", "Another layout of hills, trees and rocks.", true)) _setup.Site.Seed = _setup.Site.Seed * 7919 + 13 & 0x7FFF;
            bool ready = _setup.Player.Total > 0 && _setup.Enemy.Total > 0;
            if (!Ui.IconButton(new Rect(r.xMax - 260f, y, 260f, 44f), UiIcon.Play, "Start the battle", ready ? "Fight it now." : "Both sides need troops.", ready, true)) return false;
            return _p.StartDeveloperField(_setup, _hour);
        }

        void DrawSide(Rect r, string title, DeveloperSiegeSide side, List<ClanStartDef> clans)
        {
            Ui.SectionLabel(new Rect(r.x, r.y, r.width, 22f), title + " · " + side.Total + " troops");
            ClanStartDef clan = clans.FirstOrDefault(c => c.Id == side.ClanId);
            int at = Math.Max(0, clans.IndexOf(clan));
            if (clans.Count > 0 && Ui.IconButton(new Rect(r.x, r.y + 30f, r.width, 38f), UiIcon.Clan, clan?.Name ?? "Pick a clan", "Next clan", true))
                side.ClanId = clans[(at + 1) % clans.Count].Id;
            string culture = clan?.Culture ?? "";
            if (Ui.IconButton(new Rect(r.x, r.y + 74f, 140f, 34f), UiIcon.Recruit, "Mix", "The culture's usual mix of " + Ui._developerTroops + " troops.", culture.Length > 0))
                side.Troops = DeveloperSiegeScenario.FactionMix(_p.Content, culture, Ui._developerTroops);
            if (Ui.IconButton(new Rect(r.x + 150f, r.y + 74f, 120f, 34f), UiIcon.Close, "Clear", "No troops.", side.Total > 0))
                side.Troops.Clear();
            float y = r.y + 118f;
            foreach (var kv in side.Troops.ToList())
            {
                if (y > r.yMax - 30f) break;
                UnitDef unit = _p.Content.Units.Get(kv.Key);
                Ui.IconValue(new Rect(r.x, y, r.width - 120f, 28f), CampaignUi.CreationUnitIcon(unit), kv.Value + " × " + (unit?.Name ?? kv.Key));
                if (Ui.Button(new Rect(r.xMax - 110f, y, 50f, 28f), "−5")) { if (kv.Value > 5) side.Troops[kv.Key] = kv.Value - 5; else side.Troops.Remove(kv.Key); }
                if (Ui.Button(new Rect(r.xMax - 54f, y, 50f, 28f), "+5")) side.Troops[kv.Key] = kv.Value + 5;
                y += 32f;
            }
        }
    }

    /// <summary>The diplomacy tools: per realm, war or peace, alliances, trade, tribute and rulers.</summary>
    internal sealed class DeveloperDiplomacyPanel
    {
        readonly CampaignUi Ui;
        internal DeveloperDiplomacyPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        string _kingdomId = "";
        Vector2 _scroll;

        internal void DrawDeveloperDiplomacyTab(Rect body)
        {
            string mine = C.State.FactionOf(C.State.PlayerClan);
            List<Kingdom> kingdoms = C.DeveloperKingdoms();
            var list = new Rect(body.x, body.y, 420f, body.height);
            Ui.DevBox(list, "REALMS");
            Ui.DevList(new Rect(list.x + 8f, list.y + 34f, list.width - 16f, list.height - 42f), ref _scroll, kingdoms.Count, 40f, (row, i) =>
            {
                Kingdom k = kingdoms[i];
                if (Ui.DevRow(row, k.Id == _kingdomId, k.Name, C.State.AtWar(mine, k.Id) ? "at war" : "", "Pick " + k.Name + ".")) _kingdomId = k.Id;
            }, "No other realms.");
            Kingdom pick = kingdoms.FirstOrDefault(k => k.Id == _kingdomId);
            var side = new Rect(list.xMax + 24f, body.y, body.xMax - list.xMax - 24f, body.height);
            Ui.DevBox(side, pick == null ? "PICK A REALM" : pick.Name.ToUpperInvariant());
            bool on = pick != null;
            float x = side.x + 12f, y = side.y + 40f, bw = (side.width - 36f) / 2f;
            Rect Cell(int i) => new Rect(x + i % 2 * (bw + 12f), y + i / 2 * 46f, bw, 40f);
            string id = pick?.Id ?? "";
            Ui.DevAction(Cell(0), "Declare war", "War between your realm and this one.", () => C.DeveloperSetWar(id, true), on);
            Ui.DevAction(Cell(1), "Make peace", "Peace between your realm and this one.", () => C.DeveloperSetWar(id, false), on);
            Ui.DevAction(Cell(2), "Alliance", "Ally with this realm.", () => C.DeveloperAlliance(id, true), on);
            Ui.DevAction(Cell(3), "End alliance", "Break the alliance.", () => C.DeveloperAlliance(id, false), on);
            Ui.DevAction(Cell(4), "Trade agreement", "Open trade with this realm.", () => C.DeveloperTradeAgreement(id, true), on);
            Ui.DevAction(Cell(5), "Tribute peace", "Peace with them paying tribute.", () => C.DeveloperTributePeace(id, true), on);
            Ui.DevAction(Cell(6), "Ally calls you", "Your ally asks you to join its war.", () => C.DeveloperAllyCallsYou(id), on);
            Ui.DevAction(Cell(7), "Weaken", "Strip their armies.", () => C.DeveloperWeakenKingdom(id), on);
            Ui.DevAction(Cell(8), "Ruler dies", "Their ruler dies and the succession runs.", () => C.DeveloperRulerDies(id), on);
            Ui.DevAction(Cell(9), "Rule this realm", "You become its ruler.", () => C.DeveloperRuleKingdom(id), on);
            Ui.DevAction(Cell(10), "Close council votes", "Every open vote ends now.", () => C.DeveloperCloseCouncilVotes());
            Ui.DevAction(Cell(11), "Run AI diplomacy", "The realms decide on war and peace now.", () => C.DeveloperRunAiDiplomacy());
            Ui.DevAction(Cell(12), "Gather armies", "AI realms gather their armies now.", () => C.DeveloperGatherArmies());
            Ui.DevAction(Cell(13), "Go to an army", "Your party stands beside a gathered army, to march with it.", () => C.DeveloperGoToArmy());
        }
    }

    /// <summary>The campaign tools (Clan, Party, World tabs), the list and button helpers the developer tabs share, and time skipping.</summary>
    internal sealed class DeveloperCampaignPanel
    {
        readonly CampaignUi Ui;
        internal DeveloperCampaignPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        string _heroId = "", _unitId = "", _settlementId = "", _clanId = "", _skill = "", _skillLevel = "", _breedId = "", _horseId = "";
        int _skipLeft, _skipDone;
        Vector2 _heroScroll, _unitScroll, _placeScroll, _clanScroll, _eventScroll, _breedScroll, _horseScroll;

        internal void DevAction(Rect r, string label, string tip, Func<CommandResult> run, bool enabled)
        {
            if (Ui.Button(r, label, enabled && C != null)) Ui.CommandFeedback(run());
            Ui.Hint(r, tip);
        }

        internal void DevBox(Rect r, string title)
        {
            Ui.Surface(r);
            Ui.SectionLabel(new Rect(r.x + 10f, r.y + 6f, r.width - 20f, 22f), title);
        }

        internal void DevList(Rect r, ref Vector2 scroll, int count, float rowHeight, Action<Rect, int> drawRow, string empty)
        {
            if (count == 0) { GUI.Label(new Rect(r.x, r.y, r.width, 30f), empty, Ui._muted); return; }
            scroll = GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, r.width - 16f, count * rowHeight));
            int first = Mathf.Max(0, (int)(scroll.y / rowHeight)), last = Mathf.Min(count, first + (int)(r.height / rowHeight) + 2);
            for (int i = first; i < last; i++) drawRow(new Rect(0f, i * rowHeight, r.width - 16f, rowHeight - 4f), i);
            GUI.EndScrollView();
        }

        internal bool DevRow(Rect row, bool selected, string left, string right, string tip)
        {
            if (selected) Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.25f));
            GUI.Label(new Rect(row.x + 8f, row.y, row.width * 0.65f, row.height), left, Ui._label);
            GUI.Label(new Rect(row.x + row.width * 0.65f, row.y, row.width * 0.35f - 8f, row.height), right, Ui._muted);
            return Ui.UiButton(row, new GUIContent("", tip), GUIStyle.none);
        }

        Rect Grid(Rect side, int i) { float bw = (side.width - 36f) / 2f; return new Rect(side.x + 12f + i % 2 * (bw + 12f), side.y + 40f + i / 2 * 46f, bw, 40f); }

        internal void DrawDeveloperClanTab(Rect body)
        {
            List<Hero> heroes = C.DeveloperHeroes();
            var list = new Rect(body.x, body.y, 420f, body.height);
            DevBox(list, "HEROES");
            DevList(new Rect(list.x + 8f, list.y + 34f, list.width - 16f, list.height - 42f), ref _heroScroll, heroes.Count, 40f,
                (row, i) => { if (DevRow(row, heroes[i].Id == _heroId, heroes[i].Name, "", "Pick " + heroes[i].Name + ".")) _heroId = heroes[i].Id; }, "No heroes.");
            var side = new Rect(list.xMax + 24f, body.y, body.xMax - list.xMax - 24f, body.height);
            DevBox(side, "CLAN AND HERO");
            bool hero = heroes.Any(h => h.Id == _heroId);
            string id = _heroId;
            DevAction(Grid(side, 0), "+10,000 gold", "Add gold to your treasury.", () => C.DeveloperAddGold(10000), true);
            DevAction(Grid(side, 1), "+ renown to next tier", "Enough renown for the next clan tier.", () => C.DeveloperAddRenown(C.DeveloperRenownToNextTier()), true);
            DevAction(Grid(side, 2), "+100 influence", "Add influence.", () => C.DeveloperAddInfluence(100), true);
            DevAction(Grid(side, 3), "All skills 150", "Every skill of the picked hero at 150.", () => C.DeveloperSetAllSkills(id, 150), hero);
            DevAction(Grid(side, 4), "Level 10", "The picked hero at level 10.", () => C.DeveloperSetHeroLevel(id, 10), hero);
            DevAction(Grid(side, 5), "+5 focus", "Five focus points for the picked hero.", () => C.DeveloperAddFocus(id, 5), hero);
            DevAction(Grid(side, 6), "Clear focus", "Take the picked hero's focus back.", () => C.DeveloperClearFocus(id), hero);
            DevAction(Grid(side, 7), "Clear perks", "Take the picked hero's perks back.", () => C.DeveloperClearPerks(id), hero);
            DevAction(Grid(side, 8), "+10 years", "The picked hero ages ten years.", () => C.DeveloperAddYears(id, 10), hero);
            int at = Array.IndexOf(SkillIds.All, _skill);
            if (Ui.IconButton(Grid(side, 9), UiIcon.Upgrade, at < 0 ? "Pick a skill" : Skills.Name(_skill), "Next skill", true)) _skill = SkillIds.All[(at + 1) % SkillIds.All.Length];
            _skillLevel = GUI.TextField(Grid(side, 10), _skillLevel, 3, Ui._field);
            Ui.Hint(Grid(side, 10), "The level to set, 0 to 300.");
            string skill = _skill;
            bool typed = int.TryParse(_skillLevel, out int level);
            DevAction(Grid(side, 11), "Set the skill", "The picked hero's picked skill at the typed level.", () => C.DeveloperSetSkill(id, skill, level), hero && at >= 0 && typed);
        }

        internal void DrawDeveloperPartyTab(Rect body)
        {
            List<UnitDef> units = C.DeveloperUnits();
            var list = new Rect(body.x, body.y, 420f, body.height);
            DevBox(list, "TROOPS");
            DevList(new Rect(list.x + 8f, list.y + 34f, list.width - 16f, list.height - 42f), ref _unitScroll, units.Count, 40f,
                (row, i) => { if (DevRow(row, units[i].Id == _unitId, units[i].Name, units[i].Culture + " · tier " + units[i].Tier, "Pick " + units[i].Name + ".")) _unitId = units[i].Id; }, "No troops.");
            IReadOnlyList<HorseBreedDef> breeds = Horses.Breeds;
            var mid = new Rect(list.xMax + 24f, body.y, 360f, body.height);
            DevBox(mid, "BREEDS");
            DevList(new Rect(mid.x + 8f, mid.y + 34f, mid.width - 16f, mid.height - 42f), ref _breedScroll, breeds.Count, 40f,
                (row, i) => { if (DevRow(row, breeds[i].Id == _breedId, breeds[i].Name, breeds[i].Kind.ToString(), "Pick " + breeds[i].Name + ".")) _breedId = breeds[i].Id; }, "No breeds.");
            var side = new Rect(mid.xMax + 24f, body.y, body.xMax - mid.xMax - 24f, body.height);
            DevBox(side, "YOUR PARTY");
            string id = _unitId, breed = _breedId, horse = _horseId;
            DevAction(Grid(side, 0), "+10 of the picked troop", "Add ten to your party.", () => C.DeveloperAddTroops(id, 10), id.Length > 0);
            DevAction(Grid(side, 1), "Clear troops", "Dismiss every troop.", () => C.DeveloperClearTroops(), true);
            DevAction(Grid(side, 2), "Heal the party", "Everyone wounded is healed.", () => C.DeveloperHealParty(), true);
            DevAction(Grid(side, 3), "+50 food", "Add grain to your cargo.", () => C.DeveloperAddFood(50), true);
            DevAction(Grid(side, 4), "Capture a lord", "A hostile lord joins your prisoners.", () => C.DeveloperCaptureLord(), true);
            DevAction(Grid(side, 5), "Add a horse", "A horse of the picked breed joins your herd.", () => C.DeveloperAddHorse(breed), breed.Length > 0);
            DevAction(Grid(side, 6), "Restore the horse", "The picked horse is sound, fed and rested.", () => C.DeveloperRestoreHorse(horse), horse.Length > 0);
            DevAction(Grid(side, 7), "Train the horse", "The picked horse at the top training.", () => C.DeveloperTrainHorse(horse), horse.Length > 0);
            List<HorseState> herd = C.PartyHorses(C.State.PlayerParty).OrderBy(x => x.Name, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
            Ui.SectionLabel(new Rect(side.x + 12f, side.y + 232f, side.width - 24f, 22f), "YOUR HORSES");
            DevList(new Rect(side.x + 12f, side.y + 262f, side.width - 24f, side.height - 270f), ref _horseScroll, herd.Count, 40f,
                (row, i) => { if (DevRow(row, herd[i].Id == _horseId, herd[i].Name, C.BreedName(herd[i]), "Pick " + herd[i].Name + ".")) _horseId = herd[i].Id; }, "No horses in your herd.");
        }

        internal void DrawDeveloperWorldTab(Rect body)
        {
            List<Settlement> places = C.State.Settlements.Where(s => s.Type != SettlementType.Hideout).OrderBy(s => s.Name, StringComparer.Ordinal).ToList();
            var list = new Rect(body.x, body.y, 420f, body.height);
            DevBox(list, "SETTLEMENTS");
            DevList(new Rect(list.x + 8f, list.y + 34f, list.width - 16f, list.height - 42f), ref _placeScroll, places.Count, 40f,
                (row, i) => { if (DevRow(row, places[i].Id == _settlementId, places[i].Name, places[i].Type.ToString(), "Pick " + places[i].Name + ".")) _settlementId = places[i].Id; }, "No settlements.");
            List<Clan> clans = C.DeveloperClans();
            var mid = new Rect(list.xMax + 24f, body.y, 360f, body.height);
            DevBox(mid, "CLANS");
            DevList(new Rect(mid.x + 8f, mid.y + 34f, mid.width - 16f, mid.height - 42f), ref _clanScroll, clans.Count, 40f,
                (row, i) => { if (DevRow(row, clans[i].Id == _clanId, clans[i].Name, "", "Pick " + clans[i].Name + ".")) _clanId = clans[i].Id; }, "No clans.");
            var side = new Rect(mid.xMax + 24f, body.y, body.xMax - mid.xMax - 24f, body.height);
            DevBox(side, "TIME AND PLACE");
            string place = _settlementId, clan = _clanId, why = C.DeveloperTimeReason();
            bool skipping = _skipLeft > 0;
            int[] days = { 1, 7, 30 };
            for (int i = 0; i < days.Length; i++)
                if (Ui.Button(Grid(side, i), skipping ? "Skipping…" : "Skip " + days[i] + (days[i] == 1 ? " day" : " days"), !skipping && why.Length == 0))
                { _skipLeft = days[i] * 1440; _skipDone = 0; }
            if (skipping && Ui.Button(Grid(side, 3), "Stop", true)) StopDeveloperSkip("stopped by hand");
            DevAction(Grid(side, 4), "Go there", "Teleport your party to the picked settlement.", () => C.DeveloperTeleport(place), place.Length > 0);
            DevAction(Grid(side, 5), "+50 crime there", "Crime rating at the picked settlement.", () => C.DeveloperAddCrime(place, 50), place.Length > 0);
            DevAction(Grid(side, 6), "Jail a lord there", "A lord is held in the picked settlement.", () => C.DeveloperJailLord(place), place.Length > 0);
            DevAction(Grid(side, 7), "+20 relation", "Relation with the picked clan.", () => C.DeveloperAdjustRelation(clan, 20), clan.Length > 0);
            DevAction(Grid(side, 8), "−20 relation", "Relation with the picked clan.", () => C.DeveloperAdjustRelation(clan, -20), clan.Length > 0);
            DevAction(Grid(side, 9), "Rebellion there", "The picked town or castle rises against its lord.", () => C.DeveloperStartRebellion(place), place.Length > 0);
            List<KeyValuePair<string, string>> events = Campaign.DeveloperEventList();
            DevList(new Rect(side.x + 12f, side.y + 316f, side.width - 24f, side.height - 356f), ref _eventScroll, events.Count, 40f,
                (row, i) => { if (DevRow(row, false, events[i].Value, "", "Start this event now, if it fits here.")) Ui.CommandFeedback(C.DeveloperStartEvent(events[i].Key)); }, "No events.");
            if (why.Length > 0) GUI.Label(new Rect(side.x + 12f, side.yMax - 36f, side.width - 24f, 30f), why, Ui._muted);
        }

        /// <summary>Runs a pending skip a few steps per frame, so the screen keeps drawing.</summary>
        internal void UpdateDeveloperSkip()
        {
            if (_skipLeft <= 0 || C == null) return;
            DeveloperSkipResult r = C.DeveloperSkipTime(_skipLeft, CampaignUi.DeveloperSkipStepsPerFrame);
            _skipDone += r.Minutes;
            _skipLeft -= r.Minutes;
            if (!string.IsNullOrEmpty(r.Stopped) || r.Minutes == 0) StopDeveloperSkip(r.Stopped ?? "");
            else if (_skipLeft <= 0) StopDeveloperSkip("");
        }

        internal void StopDeveloperSkip(string stopped)
        {
            if (_skipDone > 0 && C != null) C.DeveloperSkipFinished(_skipDone, stopped);
            if (_skipDone > 0) Ui._p.Notice = "Skipped " + _skipDone / 60 + " h" + (string.IsNullOrEmpty(stopped) ? "." : " (" + stopped + ").");
            _skipLeft = _skipDone = 0;
        }
    }
}
