/*
 * Panels the campaign interface hands its drawing to, each holding the host CampaignUi and reading
 * its shared fields. StoryPanel keeps the open story in the host's _storyKind and _storyId, asks
 * the campaign for the prompt on every draw, and closes itself once none comes back.
 * NameLinksPanel turns names into encyclopedia links and runs a rename prompt whose state it keeps
 * itself. The other panels work out map light, night shading, the clock glyph and line, party
 * budgets, village glyphs, siege camp positions and the player's marker from the campaign's
 * current state each time they are called.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Story dialogs: a pending random event, a hideout's chief, or a quest's turn, each read from
    /// the campaign as a StoryPrompt and answered with one of its options.
    /// </summary>
    internal sealed class StoryPanel
    {
        readonly CampaignUi Ui;
        internal StoryPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;

        /// <summary>
        /// An empty kind means no story is open. OpenStory and CloseStory store "" in place of
        /// null, so this test holds.
        /// </summary>
        internal bool StoryOpen => Ui._storyKind.Length > 0;

        internal void OpenStory(string kind, string id) { Ui._storyKind = kind ?? ""; Ui._storyId = id ?? ""; }

        internal void CloseStory() { Ui._storyKind = Ui._storyId = ""; }

        internal void ShowPendingEvent()
        {
            // A pending event replaces any other open story, unless the event is already showing.
            // Its id stays empty.
            if (C != null && C.EventPending && Ui._storyKind != "event") OpenStory("event", "");
        }

        /// <summary>
        /// An unknown kind yields null, which makes DrawStory close the dialog.
        /// </summary>
        StoryPrompt Prompt() => Ui._storyKind switch
        {
            "event" => C.PendingEventPrompt(),
            "hideout" => C.HideoutPrompt(Ui._storyId),
            "quest" => C.QuestPrompt(Ui._storyId, ""),
            "site" => C.SitePrompt(Ui._storyId),
            _ => null,
        };

        /// <summary>
        /// Any kind other than event, hideout or site is answered as a quest.
        /// </summary>
        CommandResult Choose(string option) => Ui._storyKind switch
        {
            "event" => C.ChooseEventOption(option),
            "hideout" => C.ChooseHideoutOption(Ui._storyId, option),
            "site" => C.ChooseSiteOption(Ui._storyId, option),
            _ => C.ChooseQuestOption(Ui._storyId, option),
        };

        internal void DrawStory(float w, float h)
        {
            // The prompt is rebuilt on every draw, so the options follow the current state. A null
            // prompt closes the dialog at once.
            StoryPrompt prompt = C == null ? null : Prompt();
            if (prompt == null) { CloseStory(); return; }
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 860, 620);
            Ui.Document(r, PaperKind.Missive, UiSkin.Vermilion);
            Ui.PanelHeading(r, prompt.SpeakerRole.Length > 0 ? prompt.SpeakerRole : "A story", prompt.Title, prompt.Speaker);
            float y = r.y + 136f;
            foreach (string line in prompt.Lines)
            {
                // Each line is measured wrapped to the panel width, and the next line starts 8
                // pixels below it.
                float lh = Ui._label.CalcHeight(new GUIContent(line), r.width - 64f);
                GUI.Label(new Rect(r.x + 32f, y, r.width - 64f, lh), line, Ui._label);
                y += lh + 8f;
            }
            // Options are anchored near the bottom: three options start at yMax - 40 - 150 = yMax
            // - 190. If the text runs lower, they start 8 pixels below the text instead.
            y = Mathf.Max(y + 8f, r.yMax - 40f - prompt.Options.Count * 50f);
            foreach (StoryOption o in prompt.Options)
            {
                // An enabled option's tooltip gives its hint; a disabled one gives the reason it
                // is unavailable.
                string tip = o.Enabled ? o.Hint : o.Reason;
                if (Ui.IconButton(new Rect(r.x + 32f, y, r.width - 64f, 44f), UiIcon.Chat, o.Text, tip, o.Enabled))
                {
                    CommandResult result = Choose(o.Id);
                    // A choice with nothing to say (Not now, Move on, a hideout fight that is told as it starts) adds no toast.
                    Ui.NotifyCommand(result);
                    // A failed choice leaves the dialog open so another option can be picked. The
                    // return stops the loop because the chosen option may have changed the prompt.
                    if (result.Ok) CloseStory();
                    return;
                }
                y += 50f;
            }
        }

        /// <summary>Escape closes a story that is not waiting on an answer; true when it did.</summary>
        internal bool DismissStory()
        {
            // An event cannot be escaped and must be answered; other stories close.
            if (!StoryOpen || Ui._storyKind == "event") return false;
            CloseStory();
            return true;
        }
    }

    /// <summary>
    /// Names that open their encyclopedia page when clicked, and the prompt that renames one of
    /// your own clan's people. Links are the campaign's "Category:id".
    /// </summary>
    internal sealed class NameLinksPanel
    {
        readonly CampaignUi Ui;
        internal NameLinksPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        /// <summary>
        /// The rename prompt's hero id and edit text; an empty id means the prompt is closed.
        /// </summary>
        string _promptId = "", _promptText = "";

        internal static string HeroLink(string id) => EncyclopediaLinks.For(EncyclopediaCategory.Heroes, id);
        internal static string ClanLink(string id) => EncyclopediaLinks.For(EncyclopediaCategory.Clans, id);
        internal static string KingdomLink(string id) => EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, id);
        internal static string SettlementLink(string id) => EncyclopediaLinks.For(EncyclopediaCategory.Settlements, id);

        internal bool NamePromptOpen => _promptId.Length > 0;
        internal void CloseNamePrompt() { _promptId = _promptText = ""; }

        internal void NameLink(Rect hit, string name, string link, float width)
        {
            if (string.IsNullOrEmpty(link)) return;
            // A positive width overrides the hit rect's width; callers pass -1 to keep the rect as
            // it is.
            if (width > 0f) hit.width = width;
            Event e = Event.current;
            // On Repaint, when the pointer is over it, the name gets a 1-pixel underline 3 pixels
            // above the bottom. The underline is as wide as the name in the heading style, capped
            // at the hit width.
            if (e.type == EventType.Repaint && hit.Contains(e.mousePosition))
                Ui.Fill(new Rect(hit.x, hit.yMax - 3f, Mathf.Min(hit.width, Ui._heading.CalcSize(new GUIContent(name)).x), 1f), UiSkin.Vermilion);
            if (Ui.UiButton(hit, new GUIContent("", "Open " + name + " in the encyclopedia."), GUIStyle.none)) Ui.OpenEncyclopedia(link);
        }

        internal void LabelLink(Rect r, GUIContent content, GUIStyle style, string name, string link)
        {
            GUI.Label(r, content, style);
            // The hit area shrinks to the text's measured width, so the blank space after a short
            // name is not clickable.
            NameLink(new Rect(r.x, r.y, Mathf.Min(r.width, style.CalcSize(content).x), r.height), name, link, -1f);
        }

        internal void IconValueLink(Rect r, UiIcon icon, string value, string tooltip, Color? tint, string name, string link)
        {
            Ui.IconValue(r, icon, value, tooltip, tint);
            // The first 28 pixels, where the glyph sits, are left out of the link.
            NameLink(new Rect(r.x + 28f, r.y, r.width - 28f, r.height), name, link, -1f);
        }

        internal void DrawEncyclopediaName(Rect r, string name, GUIStyle style) => GUI.Label(r, name, style);

        internal void EncyclopediaName(Rect r, string name, GUIStyle style, string personId)
            => LabelLink(r, new GUIContent(name), style, name, HeroLink(personId));

        /// <summary>The name as a link, with a pen that opens the rename prompt for your own clan's people.</summary>
        internal void EncyclopediaNameInput(Rect r, string name, GUIStyle style, string personId)
        {
            // The rightmost 36 pixels are kept free for the pen button.
            EncyclopediaName(new Rect(r.x, r.y, r.width - 36f, r.height), name, style, personId);
            Hero hero = C?.State.Heroes.Get(personId);
            // The pen appears only for heroes whose ClanId equals the player clan's id.
            bool mine = hero != null && hero.ClanId == C.State.PlayerClan?.Id;
            if (mine && Ui.IconButton(new Rect(r.xMax - 32f, r.y + (r.height - 28f) / 2f, 32f, 28f), UiIcon.Settings, "", "Rename " + name + "."))
            { _promptId = personId; _promptText = name; }
        }

        internal void HandleNamePromptInput(float w, float h)
        {
            if (!NamePromptOpen) return;
            Event e = Event.current;
            // Only KeyDown is handled. e.Use consumes Escape and Enter so that no other control
            // reacts to the same key.
            if (e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Escape) { e.Use(); CloseNamePrompt(); }
            else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { e.Use(); Rename(); }
        }

        void Rename()
        {
            // The trimmed text goes to the campaign, which accepts or rejects it. A rejection
            // leaves the prompt open beside the feedback.
            CommandResult result = C.RenameHero(_promptId, _promptText.Trim());
            Ui.CommandFeedback(result);
            if (result.Ok) CloseNamePrompt();
        }

        internal void DrawNamePrompt(float w, float h)
        {
            if (!NamePromptOpen) return;
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 560, 260);
            Ui.Document(r, PaperKind.Note);
            Ui.PanelHeading(r, "Rename", C?.State.Heroes.Get(_promptId)?.Name ?? "");
            // The field accepts at most CampaignFactory.MaxNameLength characters.
            _promptText = GUI.TextField(new Rect(r.x + 32f, r.y + 110f, r.width - 64f, 40f), _promptText, CampaignFactory.MaxNameLength, Ui._field);
            if (Ui.IconButton(new Rect(r.x + 32f, r.yMax - 64f, 160f, 44f), UiIcon.Close, "Cancel", "[Escape]")) CloseNamePrompt();
            else if (Ui.IconButton(new Rect(r.xMax - 192f, r.yMax - 64f, 160f, 44f), UiIcon.Check, "Rename", "[Enter]", _promptText.Trim().Length > 0, true)) Rename();
        }

        /// <summary>Closes the encyclopedia and goes back to the window it was opened from.</summary>
        internal void CloseEncyclopedia()
        {
            // Both flags are captured before the view reset and the clearing, so the return target
            // is still known afterwards. If both flags are set, Characters wins.
            bool characters = Ui._encyclopediaReturnsToCharacters, realm = Ui._encyclopediaReturnsToRealm;
            Ui.ResetEncyclopediaView();
            Ui._encyclopediaReturnsToCharacters = Ui._encyclopediaReturnsToRealm = false;
            if (characters) Ui.OpenCharacters();
            else if (realm) Ui.OpenRealm();
        }
    }

    /// <summary>Day and night on the campaign map: the map's light, the dark beyond sight at night, and the clock's glyph and line.</summary>
    internal sealed class DayNightPanel
    {
        readonly CampaignUi Ui;
        internal DayNightPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        /// <summary>
        /// Daylight, taken from the clock's minute, is used below as a weight, with 1 meaning full
        /// day.
        /// </summary>
        double Daylight => DayNight.Daylight(C.State.Clock.Minute);

        internal void UpdateMapLighting()
        {
            if (C == null || Ui._mapView == null) return;
            int hour = C.State.Clock.HourOfDay;
            // Before noon the light is tinted with the dawn glow, from noon on with the dusk glow.
            Color glow = hour < 12 ? CampaignUi.DawnGlow : CampaignUi.DuskGlow;
            float day = (float)Daylight;
            // At daylight 0.5 before noon, the inner colour is halfway from DawnGlow to white. The
            // result is then halfway from NightLight to that colour.
            Color light = Color.Lerp(CampaignUi.NightLight, Color.Lerp(glow, Color.white, day), day);
            Ui._mapView.SetLight(light);
        }

        internal void DrawNightSight()
        {
            if (C == null) return;
            float dark = 1f - (float)Daylight;
            // Darkness of 0.05 or less draws no shade at all.
            if (dark <= 0.05f) return;
            Color shade = CampaignUi.NightShade;
            // The shade's alpha grows with darkness: at darkness 0.8 it is 0.8 × BeyondSightShade.
            shade.a = dark * CampaignUi.BeyondSightShade;
            Ui.Fill(new Rect(0f, 0f, Ui._mapRect.width, Ui._mapRect.height), shade);
        }

        internal UiIcon ClockIcon()
        {
            if (C == null) return UiIcon.Clock;
            double day = Daylight;
            // At 0.75 or more the glyph is the sun, at 0.25 or less the moon, and the clock in
            // between. DayNightLine uses the same thresholds.
            return day >= 0.75 ? UiIcon.Sun : day <= 0.25 ? UiIcon.Moon : UiIcon.Clock;
        }

        internal string DayNightLine()
        {
            if (C == null) return "";
            int hour = C.State.Clock.HourOfDay;
            double day = Daylight;
            // Twilight is called Dawn before noon and Dusk after.
            string part = day >= 0.75 ? "Day" : day <= 0.25 ? "Night" : hour < 12 ? "Dawn" : "Dusk";
            return part + (day <= 0.25 ? ": you see less far, and so does everyone else." : ".");
        }
    }

    /// <summary>A military party's running costs: wages, food and how long the food lasts.</summary>
    internal sealed class MilitaryBudgetsPanel
    {
        readonly CampaignUi Ui;
        internal MilitaryBudgetsPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;

        internal void DrawMilitaryBudget(Rect r, MilitaryPartyState record)
        {
            Party p = C?.State.Parties.Get(record?.PartyId);
            if (p == null) return;
            Ui.Surface(r);
            double wages = C.DailyWages(p), need = C.DailyFoodNeed(p), food = C.FoodSupply(p);
            // The panel has three equal columns with 8-pixel gaps.
            float col = (r.width - 24f) / 3f;
            // Wages are rounded up to whole gold.
            Ui.IconValue(new Rect(r.x + 8f, r.y + 8f, col, 28f), UiIcon.Gold, Math.Ceiling(wages).ToString("0") + " a day", "Wages, paid from your treasury.");
            Ui.IconValue(new Rect(r.x + 16f + col, r.y + 8f, col, 28f), UiIcon.Food, need.ToString("0.#") + " a day", "Food eaten each day.");
            // With no food need, 99 serves as "plenty". Otherwise food 30 against a need of 4
            // gives 7.5 days.
            double days = need > 0 ? food / need : 99;
            Ui.IconValue(new Rect(r.x + 24f + col * 2, r.y + 8f, col, 28f), UiIcon.Clock, days >= 99 ? "plenty" : days.ToString("0.#") + " days", "How long the food lasts.",
                days < 3 ? UiSkin.Vermilion : (Color?)null);
            // The bar is full at 14 days, so 7.5 days fills about 54%. It turns vermilion below 3
            // days, as the day count does.
            Ui.ProgressBar(new Rect(r.x + 8f, r.y + 48f, r.width - 16f, 10f), (float)Math.Min(1.0, days / 14.0), days < 3 ? UiSkin.Vermilion : Ui.Brass);
        }
    }

    /// <summary>A village's product as a small glyph beside its marker.</summary>
    internal sealed class VillageProductsPanel
    {
        readonly CampaignUi Ui;
        internal VillageProductsPanel(CampaignUi host) { Ui = host; }

        internal void DrawVillageProduct(Settlement village, Vector2 pos, float markerSize)
        {
            string good = village?.Product ?? "";
            // No glyph is drawn without a product, or when zoomed out below VillageMarkerZoom.
            if (good.Length == 0 || Ui._zoom < CampaignUi.VillageMarkerZoom) return;
            float size = markerSize * 0.6f;
            // The glyph is 60% of the marker size. It starts 2 pixels inside the marker's right
            // edge and is centred vertically on the marker's top edge.
            var r = new Rect(pos.x + markerSize / 2f - 2f, pos.y - markerSize / 2f - size / 2f, size, size);
            // A dark token 2 pixels larger on each side backs the glyph.
            Ui._skin.Token(new Rect(r.x - 2f, r.y - 2f, size + 4f, size + 4f), new Color(0.2f, 0.14f, 0.08f, 0.85f));
            // No tooltip is given while _mapPointerOverUi is set. The product's name falls back to
            // its raw id.
            Ui.Icon(r, CampaignUi.EconomyGoodIcon(good), UiSkin.GoldLeaf, Ui._mapPointerOverUi ? null : village.Name + " produces " + (TradeGoods.Get(good)?.Name ?? good) + ".");
        }
    }

    /// <summary>Map effects: parties besieging a settlement are drawn at their camp outside its walls.</summary>
    internal sealed class MapEffectsPanel
    {
        readonly CampaignUi Ui;
        internal MapEffectsPanel(CampaignUi host) { Ui = host; }
        Campaign C => Ui.C;
        const double CampDistance = 1.2;

        internal void UpdateMapEffects() { }

        internal bool SiegeCampDisplay(Party p, Vec2 shown, out Vec2 camp)
        {
            // camp starts as shown, so a false result leaves the drawn position unchanged.
            camp = shown;
            // The first siege whose besieger is this party is used.
            SiegeState siege = C?.State.Sieges.FirstOrDefault(s => s.BesiegerPartyId == p.Id);
            Settlement town = siege == null ? null : C.State.Settlements.Get(siege.SettlementId);
            if (town == null) return false;
            // The camp sits CampDistance from the town, on the side the party is shown. For a town
            // at (10, 10) and a party at (13, 14), away is (0.6, 0.8) and the camp lands at
            // (10.72, 10.96).
            Vec2 away = (shown - town.Position).Normalized;
            // When the normalized vector is shorter than 0.5, the camp goes straight along (0, -1)
            // from the town.
            if (away.Length < 0.5) away = new Vec2(0, -1);
            camp = town.Position + new Vec2(away.X * CampDistance, away.Y * CampDistance);
            return true;
        }
    }

    /// <summary>The "you are here" glow and marks on the settlement the player is in.</summary>
    internal sealed class HereMarkerPanel
    {
        readonly CampaignUi Ui;
        internal HereMarkerPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// The settlement counts only when its id equals the player party's CurrentSettlementId.
        /// </summary>
        internal bool PlayerIsIn(Settlement s) => s != null && Ui.C?.State.PlayerParty?.CurrentSettlementId == s.Id;

        internal void DrawHereGlow(Vector2 pos, float size)
        {
            // The glow pulses ±8% at 3 radians per second, a period of about 2.1 seconds.
            float pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 3f);
            float r = size * 0.9f * pulse;
            Ui._skin.Token(new Rect(pos.x - r, pos.y - r, r * 2f, r * 2f), new Color(CampaignUi.HereGold.r, CampaignUi.HereGold.g, CampaignUi.HereGold.b, 0.35f));
        }

        internal void DrawHereMarks(Vector2 pos, float size)
        {
            float r = size * 0.75f;
            // The ring has a radius of 0.75 × size. The 20-pixel arrow ends 2 pixels above the
            // ring's top.
            Ui._skin.Ring(new Rect(pos.x - r, pos.y - r, r * 2f, r * 2f), CampaignUi.HereGold);
            Ui.Icon(new Rect(pos.x - 10f, pos.y - r - 22f, 20f, 20f), UiIcon.ArrowDown, CampaignUi.HereLight);
        }
    }
}
