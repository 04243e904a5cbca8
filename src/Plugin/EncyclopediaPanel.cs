using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The encyclopedia: a reference of the whole campaign, opened with N. A list of pages for each
/// category you can sort, filter and search, a search over everything, and pages with a
/// back-and-forth history and bookmarks.
/// </summary>
internal sealed class EncyclopediaPanel
{
    private readonly CampaignUi Ui;

    internal EncyclopediaPanel(CampaignUi host) => Ui = host;

    private Campaign C => Ui.C;

    private GUIStyle _button => Ui._button;

    private string _encAt => Ui._encAt;

    private List<string> _encBack => Ui._encBack;

    private GUIStyle _encCell => Ui._encCell;

    private GUIStyle _encCellMuted => Ui._encCellMuted;

    private Dictionary<EncyclopediaCategory, int> _encCounts => Ui._encCounts;

    private List<EncyclopediaEntry> _encEntries => Ui._encEntries;

    private Dictionary<string, int> _encFacetCounts => Ui._encFacetCounts;

    private SortedDictionary<string, List<string>> _encFacets => Ui._encFacets;

    private List<string> _encForward => Ui._encForward;

    private GUIStyle _encLink => Ui._encLink;

    private string _encListKey => Ui._encListKey;

    private Dictionary<string, EncyclopediaPage> _encPages => Ui._encPages;

    private HeroPreview _encPreview => Ui._encPreview;

    private string _encPreviewHeroId => Ui._encPreviewHeroId;

    private Dictionary<EncyclopediaCategory, EncyclopediaQuery> _encQueries => Ui._encQueries;

    private long _encRevision => Ui._encRevision;

    private GUIStyle _encRowLabel => Ui._encRowLabel;

    private GUIStyle _encRowTitle => Ui._encRowTitle;

    private string _encSearch => Ui._encSearch;

    private string _encSearchKey => Ui._encSearchKey;

    private List<EncyclopediaEntry> _encSearchResults => Ui._encSearchResults;

    private List<EncyclopediaEntry> _encShown => Ui._encShown;

    private GUIStyle _encValue => Ui._encValue;

    private GUIStyle _encValueLink => Ui._encValueLink;

    private bool _encyclopediaOpen => Ui._encyclopediaOpen;

    private GUIStyle _field => Ui._field;

    private GUIStyle _heading => Ui._heading;

    private GUIStyle _label => Ui._label;

    private GUIStyle _muted => Ui._muted;

    private bool _realmOpen => Ui._realmOpen;

    private float _scale => Ui._scale;

    private GUIStyle _small => Ui._small;

    private bool _stableOpen => Ui._stableOpen;

    internal bool EncyclopediaOpen => _encyclopediaOpen;

    internal void DisposeEncyclopediaPreview()
    {
        _encPreview?.Dispose();
        Ui._encPreview = null;
        // An empty id never matches a hero, so the next preview resets its view.
        Ui._encPreviewHeroId = "";
    }

    internal void ResetEncyclopediaView()
    {
        Ui._encyclopediaOpen = false;
        DisposeEncyclopediaPreview();
        Ui._encSearch = "";
        GUI.FocusControl(null);
    }

    // Back to the front of the encyclopedia: no page, and an empty history either way, so the back
    // and forward buttons start out off.
    internal void ResetEncyclopediaHistory()
    {
        Ui._encAt = "";
        _encBack.Clear();
        _encForward.Clear();
        _encQueries.Clear();
        // Unless the state's revision is itself -1, the next DrawEncyclopedia sees a mismatch and
        // drops its cached list, pages, search results and counts.
        Ui._encRevision = -1; // refresh the pages
        Ui._encBodyScroll = Ui._encFilterScroll = Ui._encHomeScroll = Vector2.zero;
        _encPages.Clear(); // pages are cached per link
    }

    internal void OpenEncyclopedia(string link = null)
    {
        if (C == null)
        {
            return;
        }

        // Opening the encyclopedia closes the other panels first.
        Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._smithyOpen = false;
        if (_realmOpen)
        {
            Ui.ResetRealmView();
        }

        if (_stableOpen)
        {
            Ui.ResetStableView();
        }

        Ui._encyclopediaOpen = true;
        Ui._encyclopediaReturnsToCharacters = Ui._encyclopediaReturnsToRealm = false;
        Ui._encSearch = "";
        if (!string.IsNullOrEmpty(link))
        {
            EncyclopediaGo(link);
        }
    }

    internal void EncyclopediaGo(string target)
    {
        target ??= "";
        if (target == _encAt)
        {
            return; // following your own link does not bloat the history
        }

        // Home ("") is pushed too, so Back can return to the front page. The history keeps the
        // newest 60 entries.
        _encBack.Add(_encAt);
        if (_encBack.Count > 60)
        {
            _encBack.RemoveAt(0);
        }

        // A new destination throws away the forward history, as in a browser.
        _encForward.Clear();
        Ui._encAt = target;
        Ui._encSearch = "";
        Ui._encBodyScroll = Vector2.zero;
        // Only a list resets its filter sidebar. Stepping back to a list keeps the sidebar where
        // it was.
        if (target.StartsWith("list:", StringComparison.Ordinal))
        {
            Ui._encFilterScroll = Vector2.zero;
        }

        // Focus is dropped from the search fields, so EncyclopediaTyping turns false and keys stop
        // going into a field.
        GUI.FocusControl(null);
    }

    internal void EncyclopediaStep(bool back)
    {
        var from = back ? _encBack : _encForward;
        var to = back ? _encForward : _encBack;
        if (from.Count == 0)
        {
            return;
        }

        // The page being left goes onto the opposite stack, so Back followed by Forward returns to
        // it.
        to.Add(_encAt);
        Ui._encAt = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        Ui._encSearch = "";
        Ui._encBodyScroll = Vector2.zero;
        GUI.FocusControl(null);
    }

    /// <summary>
    /// These names must match the ones given with SetNextControlName for the two search fields.
    /// </summary>
    internal bool EncyclopediaTyping
    {
        get
        {
            var focused = GUI.GetNameOfFocusedControl();
            return focused == "EncSearch" || focused == "EncListSearch";
        }
    }

    /// <summary>
    /// Each category keeps its own sort, filters and text until ResetEncyclopediaHistory clears
    /// them.
    /// </summary>
    internal EncyclopediaQuery EncQuery(EncyclopediaCategory category)
    {
        if (!_encQueries.TryGetValue(category, out var query))
        {
            query = new EncyclopediaQuery();
            _encQueries[category] = query;
        }

        return query;
    }

    internal static string CategoryName(EncyclopediaCategory c) => c.ToString();

    // A pictogram for each category.
    internal static UiIcon CategoryIcon(EncyclopediaCategory c)
        => c switch
        {
            EncyclopediaCategory.Heroes => UiIcon.Hero,
            EncyclopediaCategory.Clans => UiIcon.Flag,
            EncyclopediaCategory.Kingdoms => UiIcon.Crown,
            EncyclopediaCategory.Settlements => UiIcon.Castle,
            EncyclopediaCategory.Units => UiIcon.Shield,
            _ => UiIcon.Info,
        };

    internal static string CategoryBlurb(EncyclopediaCategory c)
        => c switch
        {
            EncyclopediaCategory.Heroes => "Lords, companions, wanderers and notables.",
            EncyclopediaCategory.Clans => "Noble clans and outlaw bands.",
            EncyclopediaCategory.Kingdoms => "The realms, their clans, fiefs and wars.",
            EncyclopediaCategory.Settlements => "Towns, castles, villages and hideouts.",
            EncyclopediaCategory.Units => "Every troop and its troop tree.",
            _ => "How the campaign works.",
        };

    // Per-entry art. Settlements have one that depends on what they are, and units on what they are
    // for; everything without an art of its own wears its category's symbol instead.
    internal static UiIcon EntryIcon(EncyclopediaEntry e)
    {
        if (e.Category == EncyclopediaCategory.Settlements &&
            e.Facets.TryGetValue("Type", out var type))
        {
            return type switch
            {
                "Town" => UiIcon.Town,
                "Village" => UiIcon.Village,
                "Hideout" => UiIcon.Hideout,
                _ => UiIcon.Castle,
            };
        }

        if (e.Category == EncyclopediaCategory.Units && e.Facets.TryGetValue("Role", out var role))
        {
            return role switch
            {
                "Ranged" => UiIcon.Bow,
                "Cavalry" => UiIcon.Horse,
                "Monster" => UiIcon.Monster,
                "Siege" => UiIcon.Siege,
                "Support" => UiIcon.Health,
                _ => UiIcon.Sword,
            };
        }

        return e.Category == EncyclopediaCategory.Heroes &&
               e.Facets.TryGetValue("Occupation", out var occupation) && occupation == "Notable"
            ? UiIcon.Recruit
            : CategoryIcon(e.Category);
    }

    // Built once, then reused every frame: the panel must not allocate inside OnGUI.
    internal void EnsureEncyclopediaStyles()
    {
        // All the styles are built together in one call, so checking one of them is enough.
        if (_encLink != null)
        {
            return;
        }

        Ui.EnsureIconStyles();
        // The order matters: the link style copies _encCell, and the value, value-link and
        // row-label styles copy the styles built above them.
        Ui._encCell = new GUIStyle(_label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        Ui._encCellMuted = new GUIStyle(_muted) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
        Ui._encLink = new GUIStyle(_encCell)
        {
            normal = { background = null, textColor = UiSkin.Lapis },
            hover = { background = null, textColor = UiSkin.Vermilion },
            active = { background = null, textColor = Ui.Paper },
            focused = { background = null, textColor = UiSkin.Lapis },
        };
        Ui._encRowTitle = new GUIStyle(_heading) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, fontSize = 16 };
        Ui._encValue = new GUIStyle(_encCell) { wordWrap = true, padding = new RectOffset(0, 0, 5, 5) };
        Ui._encValueLink = new GUIStyle(_encLink) { wordWrap = true, padding = new RectOffset(0, 0, 5, 5) };
        Ui._encRowLabel = new GUIStyle(_encCellMuted) { wordWrap = true, padding = new RectOffset(0, 0, 5, 5) };
    }

    // A search field's "search icon and placeholder": an icon at the left edge and greyed-out words
    // after it, both gone once something is typed.
    internal void EncPlaceholder(Rect field, string text)
    {
        // The icon is centred vertically: in a field 38 high it sits 9 below the top.
        Ui.Icon(new Rect(field.x + 10f, field.y + (field.height - 20f) / 2f, 20f, 20f), UiIcon.Search, Ui.Muted);
        GUI.Label(new Rect(field.x + 38f, field.y, field.width - 48f, field.height), text, _encCellMuted);
    }

    // A link to another page: blue text, red when pointed at.
    internal bool EncLinkButton(Rect r, string text, string tooltip = null)
    {
        var clicked = GUI.Button(r, new GUIContent(text, tooltip ?? ""), _encLink);
        if (clicked)
        {
            Ui.PlayUi(UiSound.Click);
        }

        return clicked;
    }

    internal void DrawEncyclopedia(float w, float h)
    {
        EnsureEncyclopediaStyles();
        if (_encRevision != C.State.Revision)
        {
            Ui._encRevision = C.State.Revision; // the campaign moved on
            // A null category fails the comparison in DrawEncyclopediaList, so the entries, facets
            // and facet counts are rebuilt from the new state.
            Ui._encListCategory = null; // so the list rebuilds its sorts and facets
            _encPages.Clear();
            // Typed text will not normally equal this key, so the next search is rerun against the
            // new state instead of showing results from the old one.
            Ui._encSearchKey = "\u0001";
            _encCounts.Clear();
        }

        Ui.Dim(w, h);
        // The panel is at most 1340 × 820 and always leaves at least 20 on each side.
        var panel = Ui.Center(w, h, Math.Min(1340, w - 40), Math.Min(820, h - 40));
        Ui.Document(panel, PaperKind.Codex);

        // Back, forward and home; the heading says where you are.
        if (Ui.IconButton(new Rect(panel.x + 20, panel.y + 22, 38, 34), UiIcon.Back, "", "Back", _encBack.Count > 0))
        {
            EncyclopediaStep(true);
        }

        if (Ui.IconButton(new Rect(panel.x + 62, panel.y + 22, 38, 34), UiIcon.Forward, "", "Forward", _encForward.Count > 0))
        {
            EncyclopediaStep(false);
        }

        // Enabled only when you are away from home or a search is typed.
        if (Ui.IconButton(new Rect(panel.x + 104, panel.y + 22, 38, 34), UiIcon.Home, "", "Encyclopedia home", _encAt.Length > 0 || _encSearch.Length > 0))
        {
            // The search is cleared here because EncyclopediaGo("") returns early when you are
            // already home, and so would leave a search running.
            Ui._encSearch = "";
            EncyclopediaGo("");
        }

        EncyclopediaHeading(out var eyebrow, out var heading);
        Ui.SectionLabel(new Rect(panel.x + 158, panel.y + 14, panel.width - 620, 18), eyebrow);
        // The title is trimmed to 40 characters, and the full heading shows on hover.
        Ui.Title(new Rect(panel.x + 158, panel.y + 32, panel.width - 620, 36), CampaignUi.Trim(heading, 40), false);
        Ui.Hint(new Rect(panel.x + 158, panel.y + 32, panel.width - 620, 36), heading);

        var search = new Rect(panel.xMax - 440, panel.y + 20, 360, 38);
        GUI.SetNextControlName("EncSearch");
        Ui._encSearch = GUI.TextField(search, _encSearch ?? "", 60, _field);
        if (string.IsNullOrEmpty(_encSearch) && GUI.GetNameOfFocusedControl() != "EncSearch")
        {
            EncPlaceholder(search, "Search everything");
        }

        if (Ui.IconButton(new Rect(panel.xMax - 64, panel.y + 22, 40, 34), UiIcon.Close, "", "Close the encyclopedia (N / Escape)"))
        {
            Ui.CloseEncyclopedia();
            // Drawing stops at once, so nothing is drawn after the panel has closed.
            return;
        }

        Ui.Divider(panel.x + 20, panel.y + 76, panel.width - 40);

        var body = new Rect(panel.x + 20, panel.y + 88, panel.width - 40, panel.height - 104);

        // A search that is not blank takes the place of any page, list or the home view.
        if (!string.IsNullOrWhiteSpace(_encSearch))
        {
            DrawEncyclopediaSearch(body);
            return;
        }

        if (_encAt.Length == 0)
        {
            DrawEncyclopediaHome(body);
            return;
        }

        if (_encAt.StartsWith("list:", StringComparison.Ordinal))
        {
            // Substring(5) skips "list:", so "list:Heroes" names the Heroes category. A name that
            // does not parse sends you home without adding to the history.
            if (Enum.TryParse(_encAt.Substring(5), out EncyclopediaCategory listed))
            {
                DrawEncyclopediaList(body, listed);
            }
            else
            {
                Ui._encAt = "";
            }

            return;
        }

        DrawEncyclopediaPage(body);
    }

    // What the page you are reading is, for the heading.
    internal void EncyclopediaHeading(out string eyebrow, out string title)
    {
        if (!string.IsNullOrWhiteSpace(_encSearch))
        {
            eyebrow = "Encyclopedia · search";
            title = "“" + _encSearch.Trim() + "”";
            return;
        }

        if (_encAt.Length == 0)
        {
            eyebrow = "Bannerlord";
            title = "Encyclopedia";
            return;
        }

        if (_encAt.StartsWith("list:", StringComparison.Ordinal))
        {
            eyebrow = "Encyclopedia";
            // The title is the raw text after "list:".
            title = _encAt.Substring(5); // the category it names
            return;
        }

        eyebrow = EncyclopediaLinks.TryParse(_encAt, out var category, out _) ? "Encyclopedia · " + CategoryName(category) : "Encyclopedia";
        // A link that no longer builds a page shows "Page not found".
        title = CurrentEncyclopediaPage()?.Title ?? "Page not found";
    }

    internal EncyclopediaPage CurrentEncyclopediaPage() => EncPage(_encAt);

    // A built page, or that the address no longer works, remembered until the campaign moves on:
    // a page is built once per link and reused every frame it is on screen.
    internal EncyclopediaPage EncPage(string link)
    {
        if (!_encPages.TryGetValue(link, out var page))
        {
            _encPages[link] = page = C.EncyclopediaPage(link);
        }

        return page;
    }

    // How many there are, counted once per category and campaign state: every entry is built to
    // count it, which is the same work as drawing the list.
    internal int EncCount(EncyclopediaCategory c)
    {
        if (!_encCounts.TryGetValue(c, out var count))
        {
            _encCounts[c] = count = C.EncyclopediaEntries(c).Count;
        }

        return count;
    }

    // The front page: what there is to look up and how many pages it becomes, what you have been
    // reading lately, and — on the right — what is yours: your hero, your clan, your realm, and the
    // pages you pinned.
    internal void DrawEncyclopediaHome(Rect body)
    {
        var preview = body.width - 400;
        // There are three tiles per row with two gaps of 14. With body 1300 wide, preview is 900
        // and each tile is about 290.7 wide.
        var columns = (preview - 28) / 3;
        const float tileHeight = 150;

        for (var i = 0; i < Campaign.EncyclopediaCategories.Count; i++)
        {
            var category = Campaign.EncyclopediaCategories[i];
            var tile = new Rect(body.x + (i % 3) * (columns + 14), body.y + (i / 3) * (tileHeight + 14), columns, tileHeight);
            if (GUI.Button(tile, new GUIContent("", "Open " + CategoryName(category)), _button))
            {
                Ui.PlayUi(UiSound.Click);
                EncyclopediaGo("list:" + category);
            }

            Ui.Icon(new Rect(tile.x + 18, tile.y + 18, 40, 40), CategoryIcon(category), Ui.Brass);
            GUI.Label(new Rect(tile.x + 72, tile.y + 20, tile.width - 90, 30), CategoryName(category), _heading);
            GUI.Label(new Rect(tile.x + 72, tile.y + 50, tile.width - 90, 22), EncCount(category).ToString("N0", CultureInfo.InvariantCulture) + " entries", _small);
            GUI.Label(new Rect(tile.x + 18, tile.y + 86, tile.width - 36, 52), CategoryBlurb(category), _muted);
        }

        // The text goes below exactly two rows of tiles (2 × 164 + 6 = 334), so more than six
        // categories would overlap it.
        var rows = 2 * (tileHeight + 14) + 6;
        GUI.Label(new Rect(body.x, body.y + rows, preview, 64), "Pages only show what you know: where lords are and how strong their parties are come from your sightings, as on the map. Click a name to open it. N opens and closes this.", _muted);

        // Where you have been, newest first, each listed once.
        var recent = new List<string>();
        // The back history is walked newest first, keeping at most 8 links. Home, lists, repeats
        // and links whose page no longer builds are skipped.
        for (var i = _encBack.Count - 1; i >= 0 && recent.Count < 8; i--)
        {
            var link = _encBack[i];
            if (link.Length > 0 && !link.StartsWith("list:", StringComparison.Ordinal) && !recent.Contains(link) && EncPage(link) != null)
            {
                recent.Add(link);
            }
        }

        if (recent.Count > 0)
        {
            var recentY = body.y + rows + 78;
            var recentWidth = (preview - 14) / 2;
            Ui.SectionLabel(new Rect(body.x, recentY, preview, 18), "Recently viewed");
            for (var i = 0; i < recent.Count; i++)
            {
                // This is not null: the same link passed the EncPage check above on this frame,
                // and its result is cached.
                var page = EncPage(recent[i]);
                // Two columns of four rows: i / 4 picks the column and i % 4 the row.
                var recentRow = new Rect(body.x + (i / 4) * (recentWidth + 14), recentY + 28 + (i % 4) * 34, recentWidth, 30);
                Ui.Icon(new Rect(recentRow.x, recentRow.y + 4, 22, 22), CategoryIcon(page.Category), Ui.Brass);
                if (EncLinkButton(new Rect(recentRow.x + 32, recentRow.y, recentRow.width - 32, recentRow.height), CampaignUi.Trim(page.Title, 40), CategoryName(page.Category) + ": " + page.Title))
                {
                    EncyclopediaGo(recent[i]);
                }
            }
        }

        // What is yours on the right: your hero, your clan, your realm, and the pages you pinned,
        // each one click from where it lives.
        var side = new Rect(body.xMax - 380, body.y, 380, body.height);
        Ui.Surface(side, false);
        var y = side.y + 16;
        Ui.SectionLabel(new Rect(side.x + 18, y, side.width - 36, 18), "Your pages");
        y += 26;
        var hero = C.State.PlayerHero;
        var clan = C.State.PlayerClan;
        var realm = clan == null ? null : C.State.Kingdoms.Get(clan.KingdomId);
        if (hero != null)
        {
            y = EncSideLink(side, y, UiIcon.Hero, hero.Name, EncyclopediaLinks.For(EncyclopediaCategory.Heroes, hero.Id));
        }

        if (clan != null)
        {
            y = EncSideLink(side, y, UiIcon.Flag, clan.Name, EncyclopediaLinks.For(EncyclopediaCategory.Clans, clan.Id));
        }

        if (realm != null)
        {
            y = EncSideLink(side, y, UiIcon.Crown, realm.Name, EncyclopediaLinks.For(EncyclopediaCategory.Kingdoms, realm.Id));
        }

        y += 12;
        Ui.Divider(side.x + 18, y, side.width - 36);
        y += 14;
        Ui.SectionLabel(new Rect(side.x + 18, y, side.width - 36, 18), "Bookmarks");
        y += 26;
        // The loop works on a copy, so removing a bookmark inside it does not change the list
        // being indexed.
        var bookmarks = C.EncyclopediaBookmarks.ToList();
        if (bookmarks.Count == 0)
        {
            GUI.Label(new Rect(side.x + 18, y, side.width - 36, 60), "None yet. Open a page and press Bookmark to keep it here.", _muted);
            return;
        }

        var rowHeight = 34f;
        var listRect = new Rect(side.x + 8, y, side.width - 16, side.yMax - y - 10);
        // The content is at least as tall as the view, and 18 narrower for the scroll bar.
        var listContent = new Rect(0, 0, listRect.width - 18, Math.Max(listRect.height, bookmarks.Count * rowHeight));
        Ui._encHomeScroll = GUI.BeginScrollView(listRect, Ui._encHomeScroll, listContent);
        for (var i = 0; i < bookmarks.Count; i++)
        {
            var page = EncPage(bookmarks[i]);
            // If the link does not parse, the category stays at its default value and only picks
            // the icon.
            _ = EncyclopediaLinks.TryParse(bookmarks[i], out var category, out _);
            Ui.Icon(new Rect(10, i * rowHeight + 6, 22, 22), CategoryIcon(category), page == null ? Ui.Muted : Ui.Brass);
            if (page == null)
            {
                GUI.Label(new Rect(42, i * rowHeight + 4, listRect.width - 110, 26), "Missing page", _encCellMuted);
            }
            else if (EncLinkButton(new Rect(42, i * rowHeight + 4, listRect.width - 110, 26), CampaignUi.Trim(page.Title, 34), CategoryName(category) + ": " + page.Title))
            {
                EncyclopediaGo(bookmarks[i]);
            }

            if (Ui.IconButton(new Rect(listRect.width - 60, i * rowHeight + 3, 30, 28), UiIcon.Close, "", "Remove this bookmark"))
            {
                Ui.NotifyCommand(C.ToggleEncyclopediaBookmark(bookmarks[i]));
            }
        }

        GUI.EndScrollView();
    }

    // One of the reader's own pages: the symbol of the category, its name, and a click away from it.
    internal float EncSideLink(Rect side, float y, UiIcon icon, string text, string link)
    {
        Ui.Icon(new Rect(side.x + 18, y + 4, 22, 22), icon, Ui.Brass);
        if (EncLinkButton(new Rect(side.x + 50, y + 2, side.width - 68, 26), CampaignUi.Trim(text, 36), text))
        {
            EncyclopediaGo(link);
        }

        return y + 32;
    }

    // Search, from home or from any page: the entries in every category the text occurs in, up to 60.
    internal void DrawEncyclopediaSearch(Rect body)
    {
        var query = _encSearch.Trim();
        // The query is rerun only when the trimmed text changes. Reaching 60 results shows "(the
        // first 60)", even when exactly 60 exist.
        if (_encSearchKey != query)
        {
            Ui._encSearchKey = query;
            Ui._encSearchResults = C.EncyclopediaSearch(query, 60);
            // A new query starts its results at the top.
            Ui._encBodyScroll = Vector2.zero;
        }

        var found = _encSearchResults;
        GUI.Label(
            new Rect(body.x, body.y, body.width, 24),
            found.Count == 0
                ? "Nothing matches."
                : found.Count + (found.Count == 1 ? " match" : " matches") + (found.Count >= 60 ? " (the first 60)" : ""),
            _muted);
        var list = new Rect(body.x, body.y + 32, body.width, body.height - 32);
        DrawEncyclopediaEntries(list, found, null, showCategory: true);
    }

    // A category's own list: a sort line and the facet lines it has, each with its count, filtered
    // with the box above the entries.
    internal void DrawEncyclopediaList(Rect body, EncyclopediaCategory category)
    {
        var query = EncQuery(category);
        if (Ui._encListCategory != category)
        {
            Ui._encListCategory = category;
            Ui._encEntries = C.EncyclopediaEntries(category);
            Ui._encFacets = Campaign.EncyclopediaFacets(_encEntries);
            _encFacetCounts.Clear();
            foreach (var entry in _encEntries)
            {
                foreach (var facet in entry.Facets)
                {
                    var key = facet.Key + "\u0001" + facet.Value;
                    _encFacetCounts.TryGetValue(key, out var count);
                    _encFacetCounts[key] = count + 1;
                }
            }

            // The list key built below always contains "|", so an empty key can never match it,
            // and the new category's entries are filtered on this same frame.
            Ui._encListKey = ""; // the filtered list is that of a different category now
        }

        // For example "ab|Name|False|Type=Town,Castle". Any change to the text, sort, direction or
        // ticks refilters and resorts the list.
        var listKey = query.Search + "|" + query.Sort + "|" + query.Descending + "|" +
                      string.Join(";", query.Filters.Select(f => f.Key + "=" + string.Join(",", f.Value)));
        if (listKey != _encListKey)
        {
            Ui._encListKey = listKey;
            Ui._encShown = Campaign.EncyclopediaFilter(_encEntries, query);
        }

        var sidebar = new Rect(body.x, body.y, 280, body.height);
        Ui.Surface(sidebar, false);
        var sorts = Campaign.EncyclopediaSorts(category);
        // This must follow the y steps of the loops below: a header, 28 per line and 16 after each
        // group. If it comes out too small, the last filter lines fall outside the scroll range.
        var content = 30 +
                      sorts.Count * 28 + 16 +
                      _encFacets.Sum(f => 30 + f.Value.Count * 28 + 16);
        var sidebarScroll = new Rect(sidebar.x + 6, sidebar.y + 8, sidebar.width - 12, sidebar.height - 16);
        Ui._encFilterScroll = GUI.BeginScrollView(
            sidebarScroll,
            Ui._encFilterScroll,
            new Rect(0, 0, sidebarScroll.width - 18, Math.Max(sidebarScroll.height, content)));
        var y = 6f;
        var lineWidth = sidebarScroll.width - 26;

        Ui.SectionLabel(new Rect(10, y, lineWidth, 18), "Sort by");
        y += 26;
        foreach (var sort in sorts)
        {
            var active = query.Sort == sort;
            // Only the active sort shows a note: A–Z or Z–A for Name, High or Low for numbers.
            var note = !active ? null : sort == "Name" ? (query.Descending ? "Z–A" : "A–Z") : (query.Descending ? "High" : "Low");
            if (EncToggleRow(new Rect(4, y, lineWidth, 26), active, sort, note))
            {
                if (active)
                {
                    // The same click again turns it around, rather than doing nothing at all.
                    query.Descending = !query.Descending;
                }
                else
                {
                    query.Sort = sort;
                    // A new sort starts A to Z for Name, and highest first for any number.
                    query.Descending = sort != "Name";
                }
            }

            y += 28;
        }

        y += 16;
        foreach (var facet in _encFacets)
        {
            Ui.SectionLabel(new Rect(10, y, lineWidth, 18), facet.Key);
            y += 26;
            foreach (var value in facet.Value)
            {
                _encFacetCounts.TryGetValue(facet.Key + "\u0001" + value, out var count);
                if (EncToggleRow(new Rect(4, y, lineWidth, 26), query.IsTicked(facet.Key, value), value, count.ToString(CultureInfo.InvariantCulture)))
                {
                    query.Toggle(facet.Key, value);
                }

                y += 28;
            }

            y += 16;
        }

        GUI.EndScrollView();

        var main = new Rect(sidebar.xMax + 16, body.y, body.xMax - sidebar.xMax - 16, body.height);
        var searchBox = new Rect(main.x, main.y, 300, 36);
        GUI.SetNextControlName("EncListSearch");
        query.Search = GUI.TextField(searchBox, query.Search ?? "", 40, _field);
        if (string.IsNullOrEmpty(query.Search) && GUI.GetNameOfFocusedControl() != "EncListSearch")
        {
            EncPlaceholder(searchBox, "Filter by name");
        }

        var name = CategoryName(category).ToLowerInvariant();
        // Shows "N heroes" when nothing is filtered out, otherwise "M of N heroes".
        GUI.Label(new Rect(searchBox.xMax + 16, main.y + 8, 300, 24), _encShown.Count == _encEntries.Count ? _encEntries.Count + " " + name : _encShown.Count + " of " + _encEntries.Count + " " + name, _muted);
        var byName = query.Sort == "Name";
        var direction = byName ? (query.Descending ? "Z to A" : "A to Z") : (query.Descending ? "Highest first" : "Lowest first");
        if (Ui.IconButton(new Rect(main.xMax - 360, main.y, 180, 36), query.Descending ? UiIcon.ArrowDown : UiIcon.ArrowUp, direction, "Reverse the order"))
        {
            query.Descending = !query.Descending;
        }

        var anyFilter = query.Filters.Count > 0 || !string.IsNullOrEmpty(query.Search);
        if (Ui.IconButton(new Rect(main.xMax - 170, main.y, 170, 36), UiIcon.Close, "Clear filters", "Show everything again", anyFilter))
        {
            query.Filters.Clear();
            query.Search = "";
            // Focus is dropped so the search field is not left showing its old text while focused.
            GUI.FocusControl(null);
        }

        var list = new Rect(main.x, main.y + 48, main.width, main.height - 48);
        // Sorting by name gets no number column; any other sort shows its value on the right.
        DrawEncyclopediaEntries(list, _encShown, byName ? null : query.Sort, false);
    }

    // A tick box and its label, for filters and sorts, with a number (or an arrow) at the right.
    internal bool EncToggleRow(Rect r, bool on, string text, string note)
    {
        // The button is invisible and covers the whole row; everything after it only paints over
        // it.
        var clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
        if (r.Contains(Event.current.mousePosition))
        {
            Ui.Fill(r, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.10f));
        }

        var tick = new Rect(r.x + 6, r.y + 5, 16, 16);
        Ui.Outline(tick, on ? Ui.Brass : Ui.Edge, 1f);
        if (on)
        {
            Ui.Fill(new Rect(tick.x + 4, tick.y + 4, 8, 8), Ui.Brass);
        }

        GUI.Label(new Rect(r.x + 32, r.y, r.width - 80, r.height), text, on ? _encCell : _encCellMuted);
        if (note != null)
        {
            GUI.Label(new Rect(r.xMax - 46, r.y, 44, r.height), note, _encCellMuted);
        }

        if (clicked)
        {
            Ui.PlayUi(UiSound.Click);
        }

        return clicked;
    }

    internal void DrawEncyclopediaEntries(Rect list, List<EncyclopediaEntry> entries, string sortKey, bool showCategory)
    {
        if (entries.Count == 0)
        {
            GUI.Label(new Rect(list.x, list.y + 10, list.width, 40), "No entries match.", _muted);
            return;
        }

        const float rowHeight = 48;
        const float barWidth = 18;
        var lineWidth = list.width - barWidth;
        Ui._encBodyScroll = GUI.BeginScrollView(
            list,
            Ui._encBodyScroll,
            new Rect(0, 0, lineWidth, Math.Max(list.height, entries.Count * rowHeight)));
        // Only the visible rows, plus one on each side, are drawn. With scroll 480, row 48 and
        // height 400, that is rows 9 to 19, and never past the last entry.
        var from = Math.Max(0, (int)(Ui._encBodyScroll.y / rowHeight) - 1);
        var until = Math.Min(entries.Count - 1, (int)((Ui._encBodyScroll.y + list.height) / rowHeight) + 1);
        for (var i = from; i <= until; i++)
        {
            var entry = entries[i];
            var r = new Rect(0, i * rowHeight, lineWidth, rowHeight - 4);
            if (GUI.Button(r, new GUIContent("", "Open " + entry.Title), _button))
            {
                Ui.PlayUi(UiSound.Click);
                EncyclopediaGo(entry.Link);
            }

            // An entry's own colour is lightened 35% toward paper; with no colour, brass is used.
            var tint = string.IsNullOrEmpty(entry.Color) ? Ui.Brass : Color.Lerp(Ui.CachedHex(entry.Color), Ui.Paper, 0.35f);
            // A clan is its banner in the thumbnail, as in its own page.
            if (entry.Category == EncyclopediaCategory.Clans)
            {
                Ui.DrawClanBanner(new Rect(r.x + 14, r.y + 7, 22, 28), entry.Color, entry.Symbol, entry.EmblemColor, 1f);
            }
            else
            {
                Ui.Icon(new Rect(r.x + 12, r.y + 9, 26, 26), EntryIcon(entry), tint);
            }

            if (entry.Yours)
            {
                // Yours: a small check at the corner of the thumbnail.
                Ui.Icon(new Rect(r.x + 30, r.y + 25, 14, 14), UiIcon.Check, Ui.Brass);
            }

            // 230 is kept free for the right-hand column when one is shown, 70 otherwise. The
            // title takes 45% of the rest and the subtitle starts at 46%.
            var fields = r.width - (sortKey != null || showCategory ? 230 : 70);
            GUI.Label(new Rect(r.x + 54, r.y + 2, fields * 0.45f, r.height - 4), entry.Title, _encRowTitle);
            GUI.Label(new Rect(r.x + 54 + fields * 0.46f, r.y + 2, fields * 0.54f, r.height - 4), entry.Subtitle, _encCellMuted);
            if (showCategory)
            {
                GUI.Label(new Rect(r.xMax - 170, r.y + 2, 160, r.height - 4), CategoryName(entry.Category), _encCellMuted);
            }
            else if (sortKey != null)
            {
                // Infinity shows as "–", whole numbers as "N0" (1234 → "1,234"), others with up to
                // two decimals (2.5 → "2.5"). An entry without the number shows "N/A".
                var number = entry.Numbers.TryGetValue(sortKey, out var value)
                    ? (double.IsInfinity(value) ? "–" : value.ToString(value == Math.Floor(value) ? "N0" : "0.##", CultureInfo.InvariantCulture))
                    : "N/A";
                GUI.Label(new Rect(r.xMax - 170, r.y + 2, 160, r.height - 4), sortKey + ": " + number, _encCell);
            }
        }

        GUI.EndScrollView();
    }

    internal void DrawEncyclopediaPage(Rect body)
    {
        var page = CurrentEncyclopediaPage();
        if (page == null)
        {
            GUI.Label(new Rect(body.x, body.y + 10, body.width, 60), "This page is gone, and so, perhaps, is what it described.", _muted);
            if (Ui.IconButton(new Rect(body.x, body.y + 80, 220, 40), UiIcon.Home, "Encyclopedia home", "Back to the categories"))
            {
                EncyclopediaGo("");
            }

            return;
        }

        var badge = new Rect(body.x, body.y, 58, 58);
        Ui.Surface(badge, false);
        var clanBanner = page.Category == EncyclopediaCategory.Clans;
        var tint = string.IsNullOrEmpty(page.Color) ? Ui.Brass : Ui.CachedHex(page.Color);
        if (clanBanner)
        {
            // A clan has no symbol, it is its banner: its own colours and emblem.
            Ui.DrawClanBanner(new Rect(badge.x + 12, badge.y + 7, 34, 44), page.Color, page.Symbol, page.EmblemColor, 1f);
        }
        else
        {
            Ui.Fill(new Rect(badge.x + 4, badge.y + 4, 50, 6), tint);
            Ui.Icon(new Rect(badge.x + 13, badge.y + 16, 32, 32), CategoryIcon(page.Category), Color.Lerp(tint, Ui.Paper, 0.35f));
        }

        GUI.Label(new Rect(body.x + 74, body.y + 4, body.width - 560, 24), page.Subtitle, _muted);

        if (!string.IsNullOrEmpty(page.MapTarget))
        {
            // The map button works for any settlement, but for a party only when the player knows
            // of it.
            var openable = C.State.Settlements.Contains(page.MapTarget) ||
                           (C.State.Parties.Get(page.MapTarget) is { } party && C.IsKnownToPlayer(party));
            if (Ui.IconButton(new Rect(body.xMax - 420, body.y + 6, 196, 40), UiIcon.Map, "Show on map", openable ? "Close the encyclopedia and find this on the map." : "Its position is not known.", openable))
            {
                // Close the encyclopedia and centre the map on it.
                var map = page.MapTarget;
                // The encyclopedia is closed before the map is focused, and drawing stops, so
                // nothing more of the page is drawn this frame.
                ResetEncyclopediaView();
                Ui.Focus(map);
                return;
            }
        }

        var pinned = C.IsEncyclopediaBookmark(page.Link);
        if (Ui.IconButton(new Rect(body.xMax - 212, body.y + 6, 212, 40), UiIcon.Bookmark, pinned ? "Bookmarked" : "Bookmark", pinned ? "Remove this page from your bookmarks." : "Pin this page to the encyclopedia's front page.", true, pinned))
        {
            var result = C.ToggleEncyclopediaBookmark(page.Link);
            // A successful toggle is shown by the button's own label, so only failures are
            // reported.
            if (!result.Ok)
            {
                Ui.NotifyCommand(result);
            }
        }

        var top = body.y + 70;
        // Only a hero page whose hero is still in the campaign state gets the 3D preview.
        var hero = EncyclopediaLinks.TryParse(page.Link, out var entryCategory, out var entryId) &&
                   entryCategory == EncyclopediaCategory.Heroes
            ? C.State.Heroes.Get(entryId)
            : null;
        var text = body;
        if (hero != null)
        {
            var previewRect = new Rect(body.x, top, 300, body.yMax - top);
            DrawEncyclopediaHeroPreview(previewRect, hero);
            text = new Rect(previewRect.xMax + 20, body.y, body.xMax - previewRect.xMax - 20, body.height);
        }

        var summaryHeight = 0f;
        if (!string.IsNullOrEmpty(page.Summary))
        {
            summaryHeight = _label.CalcHeight(new GUIContent(page.Summary), text.width - 20) + 14;
            GUI.Label(new Rect(text.x, top, text.width - 20, summaryHeight), page.Summary, _label);
        }

        var viewport = new Rect(text.x, top + summaryHeight, text.width, text.yMax - top - summaryHeight);
        var sectionsWidth = viewport.width - 18;
        // One column for a single section or a Concepts page, two otherwise.
        var columnCount = page.Sections.Count == 1 || page.Category == EncyclopediaCategory.Concepts ? 1 : 2;
        // With sections 900 wide and two columns, each column is (900 - 24) / 2 = 438.
        var columnWidth = (sectionsWidth - (columnCount - 1) * 24) / columnCount;
        var columns = new float[columnCount];
        var placed = new List<(EncyclopediaSection Section, float X, float Y, float Height)>();
        foreach (var section in page.Sections)
        {
            var height = EncSectionHeight(section, columnWidth);
            // Each section goes into the column that is currently shortest. Because the test is
            // strictly less, ties go to the leftmost column, so the first section always starts at
            // the top left.
            var shortest = 0;
            for (var i = 1; i < columnCount; i++)
            {
                if (columns[i] < columns[shortest])
                {
                    shortest = i;
                }
            }

            placed.Add((section, shortest * (columnWidth + 24), columns[shortest], height));
            columns[shortest] += height + 18;
        }

        // There is always at least one column, so Max has something to read.
        var contentHeight = columns.Max();
        Ui._encBodyScroll = GUI.BeginScrollView(viewport, Ui._encBodyScroll, new Rect(0, 0, sectionsWidth, Math.Max(viewport.height, contentHeight)));
        foreach (var item in placed)
        {
            DrawEncSection(item.Section, new Rect(item.X, item.Y, columnWidth, item.Height));
        }

        GUI.EndScrollView();
    }

    // A hero page's model: the character they are, drawn with their armour and body size, turned
    // by dragging or with the buttons below it, and back facing the front.
    internal void DrawEncyclopediaHeroPreview(Rect r, Hero hero)
    {
        Ui.Surface(r, false);
        var view = new Rect(r.x + 8, r.y + 8, r.width - 16, r.height - 16 - 46);
        Ui.ViewBackdrop(view);
        // Created on first use and kept until DisposeEncyclopediaPreview.
        if (_encPreview == null)
        {
            Ui._encPreview = new HeroPreview();
        }

        // A different hero starts from the front view rather than keeping the last hero's turn.
        if (_encPreviewHeroId != hero.Id)
        {
            Ui._encPreviewHeroId = hero.Id; // a different hero is a different person stood there
            _encPreview.ResetView();
        }

        var e = Event.current;
        // OnGUI runs several events each frame; the model is rendered only on Repaint, at physical
        // pixel size. A view 284 wide at scale 1.5 renders 426 pixels.
        if (e.type == EventType.Repaint)
        {
            _encPreview.Show(C, hero, C.HeroBodySize(hero));
            _encPreview.Render(Mathf.RoundToInt(view.width * _scale), Mathf.RoundToInt(view.height * _scale));
            if (_encPreview.Ready)
            {
                GUI.DrawTexture(view, _encPreview.Texture, ScaleMode.StretchToFill, false);
            }
        }

        // Until the model is ready, say so (or why it failed) in its place.
        if (!_encPreview.Ready)
        {
            GUI.Label(new Rect(view.x + 16, view.center.y - 30, view.width - 32, 60), _encPreview.Error.Length > 0 ? _encPreview.Error : "Preparing the preview…", _small);
        }

        // Taking the hot control keeps the drag on the model even when the pointer leaves the
        // view, until the button is released.
        var previewKey = GUIUtility.GetControlID(FocusType.Passive);
        switch (e.GetTypeForControl(previewKey))
        {
            // Only a left press inside the view starts a turn. Presses elsewhere go on to the
            // other controls.
            case EventType.MouseDown when e.button == 0 && view.Contains(e.mousePosition):
                GUIUtility.hotControl = previewKey;
                e.Use();
                break;
            case EventType.MouseDrag when GUIUtility.hotControl == previewKey:
                // Dragging right gives a negative angle, the same direction as "Turn right".
                _encPreview.Rotate(-e.delta.x * 0.6f);
                e.Use();
                break;
            case EventType.MouseUp when GUIUtility.hotControl == previewKey:
                GUIUtility.hotControl = 0;
                e.Use();
                break;
        }

        Ui.Hint(view, "Drag to turn " + hero.Name + ". " + (C.UnitDef(hero.UnitId)?.Name ?? "Their unit") + ", dressed and sized as they are. No weapons shown.");
        // Three buttons with two 6-pixel gaps. At width 300 each is about 90.7.
        var buttonWidth = (r.width - 16 - 12) / 3;
        var turnY = r.yMax - 46;
        if (Ui.Button(new Rect(r.x + 8, turnY, buttonWidth, 38), "Turn left"))
        {
            _encPreview.Rotate(45f);
        }

        if (Ui.Button(new Rect(r.x + 14 + buttonWidth, turnY, buttonWidth, 38), "Front"))
        {
            _encPreview.ResetView();
        }

        if (Ui.Button(new Rect(r.x + 20 + buttonWidth * 2, turnY, buttonWidth, 38), "Turn right"))
        {
            _encPreview.Rotate(-45f);
        }
    }

    // The height of a section as it will be drawn at this width: its title, its lead text, and each
    // row, which takes as many lines as its value takes.
    internal float EncSectionHeight(EncyclopediaSection section, float width)
    {
        // These amounts must match DrawEncSection: 30 for a title, the text plus 12, each row plus
        // 2, and 16 for the 8 of padding above and below. Otherwise the sections overlap or leave
        // gaps in the columns.
        float height = string.IsNullOrEmpty(section.Title) ? 0 : 30;
        if (!string.IsNullOrEmpty(section.Text))
        {
            height += _label.CalcHeight(new GUIContent(section.Text), width - 24) + 12;
        }

        foreach (var row in section.Rows)
        {
            height += EncRowHeight(row, width - 24) + 2;
        }

        return height + 16;
    }

    // The label and value columns of a row at this line width, and where they start: indented by
    // its depth, with no label column when it has no label.
    internal static void EncRowColumns(EncyclopediaRow row, float lineWidth, out float labelWidth, out float valueX)
    {
        // Each indent level is 22. The label takes 42% of the remaining width, up to 190: at width
        // 400 and indent 1, that is 158.76.
        var indent = row.Indent * 22;
        labelWidth = string.IsNullOrEmpty(row.Label) ? 0f : Math.Min(190, (lineWidth - indent) * 0.42f);
        valueX = indent + labelWidth;
    }

    internal float EncRowHeight(EncyclopediaRow row, float lineWidth)
    {
        EncRowColumns(row, lineWidth, out var labelWidth, out var valueX);
        // Rows with a link are measured with the link style, since the link style is what draws
        // them.
        var height = (row.Link.Length > 0 ? _encValueLink : _encValue).CalcHeight(new GUIContent(row.Value), lineWidth - valueX);
        if (labelWidth > 0)
        {
            // The label is measured at labelWidth - 8, the width it is drawn at, so a wrapped
            // label makes the row taller.
            height = Math.Max(height, _encRowLabel.CalcHeight(new GUIContent(row.Label), labelWidth - 8));
        }

        // A row is at least 28 high, even when its text is shorter.
        return Math.Max(28, height);
    }

    internal void DrawEncSection(EncyclopediaSection section, Rect r)
    {
        Ui.Surface(r, false);
        var y = r.y + 8;
        if (!string.IsNullOrEmpty(section.Title))
        {
            Ui.SectionLabel(new Rect(r.x + 12, y + 2, r.width - 24, 18), section.Title);
            y += 30;
        }

        if (!string.IsNullOrEmpty(section.Text))
        {
            var height = _label.CalcHeight(new GUIContent(section.Text), r.width - 24);
            GUI.Label(new Rect(r.x + 12, y, r.width - 24, height), section.Text, _label);
            y += height + 12;
        }

        var lineWidth = r.width - 24;
        foreach (var row in section.Rows)
        {
            // This is measured at the same width EncSectionHeight used (section width less 24), so
            // the rows fill exactly the rect that was reserved.
            var height = EncRowHeight(row, lineWidth);
            EncRowColumns(row, lineWidth, out var labelWidth, out var valueX);
            if (labelWidth > 0)
            {
                GUI.Label(
                    new Rect(r.x + 12 + row.Indent * 22, y, labelWidth - 8, height),
                    new GUIContent(row.Label, row.Tip),
                    _encRowLabel);
            }

            var value = new Rect(r.x + 12 + valueX, y, lineWidth - valueX, height);
            if (row.Link.Length > 0)
            {
                if (GUI.Button(value, new GUIContent(row.Value, row.Tip), _encValueLink))
                {
                    Ui.PlayUi(UiSound.Click);
                    EncyclopediaGo(row.Link);
                }
            }
            else
            {
                GUI.Label(value, new GUIContent(row.Value, row.Tip), _encValue);
            }

            y += height + 2;
        }
    }
}
