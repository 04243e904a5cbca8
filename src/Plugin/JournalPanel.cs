/*
 * Draws the campaign journal as a modal panel and its traces on the map: lists of open and
 * finished tasks, found places and past events, each with a detail pane and action buttons. All
 * persistent view state (open flag, tab, selection, abandon confirmation, scroll positions,
 * developer template index) lives on the host CampaignUi, so this class reads it through
 * forwarding getters and writes it back through Ui directly. Every call happens once per IMGUI
 * pass: DrawJournal fetches the lists afresh, picks the drawer for the current tab and lets that
 * drawer repair a stale selection before drawing. OpenJournal must run before DrawJournal can show
 * anything, and CloseJournal or an action button ends the modal. DrawQuestTracker,
 * DrawSitesAndQuestMarker and DrawExploreButton are called from the map view and work even while
 * the journal is closed.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Quests;
using TabsBannerlord.Core.State;
using UnityEngine;
using Vec2 = TabsBannerlord.Core.Common.Vec2;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Keeps no state of its own besides the host reference, so several instances over one host
    /// would share the same tab, selection and scroll positions.
    /// </summary>
    internal sealed class JournalPanel
    {
        readonly CampaignUi Ui;
        internal JournalPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// These forwarding members are read-only, which is why every assignment in this class goes
        /// through Ui rather than through them.
        /// </summary>
        TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
        bool _encyclopediaOpen => Ui._encyclopediaOpen;
        GUIStyle _eyebrow => Ui._eyebrow;
        GUIStyle _heading => Ui._heading;
        GUIStyle _italic => Ui._italic;
        string _journalAbandon => Ui._journalAbandon;
        int _journalDevTemplate => Ui._journalDevTemplate;
        GUIStyle _journalEmptyStyle => Ui._journalEmptyStyle;
        string _journalSelected => Ui._journalSelected;
        int _journalTab => Ui._journalTab;
        GUIStyle _label => Ui._label;
        bool _mapPointerOverUi => Ui._mapPointerOverUi;
        GUIStyle _mapTag => Ui._mapTag;
        GUIStyle _muted => Ui._muted;
        bool _realmOpen => Ui._realmOpen;
        UiSkin _skin => Ui._skin;
        GUIStyle _small => Ui._small;
        bool _stableOpen => Ui._stableOpen;
        float _zoom => Ui._zoom;

        // --------------------
        // The journal
        // --------------------

        internal void OpenJournal(int tab = 0, string select = "")
        {
            // Without a running campaign there is nothing to list, so the panel stays closed.
            if (C == null) return;
            // Closes every other panel first so that only one modal owns input; the realm, stable
            // and encyclopedia views have their own reset or close routines because they hold more
            // than a flag.
            Ui._partyOpen = Ui._charactersOpen = Ui._economyOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._smithyOpen = false;
            if (_realmOpen) Ui.ResetRealmView();
            if (_stableOpen) Ui.ResetStableView();
            if (_encyclopediaOpen) Ui.CloseEncyclopedia();
            Ui._journalOpen = true;
            // Out-of-range tabs are clamped rather than rejected, e.g. tab 7 opens Events (3) and
            // tab -1 opens Under way (0).
            Ui._journalTab = Mathf.Clamp(tab, 0, 3);
            // A null selection becomes "" so the Id comparisons below never see null; "" means the
            // tab drawer will select its first row.
            Ui._journalSelected = select ?? "";
            // Clears any half-finished "Give up" confirmation so it cannot carry over to another
            // entry.
            Ui._journalAbandon = "";
            Ui._journalListScroll = Ui._journalDetailScroll = Vector2.zero;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f;
        }

        internal void CloseJournal()
        {
            Ui._journalOpen = false;
            // Clearing the pending abandon here means a reopened journal always shows "Give up"
            // again instead of "Really give up?".
            Ui._journalAbandon = "";
        }

        internal void DrawJournal(float w, float h)
        {
            // Dims the map behind, then centres a fixed 1180×740 sheet; every rect below is laid
            // out from this panel's corner.
            Ui.Dim(w, h);
            Rect panel = Ui.Center(w, h, 1180f, 740f);
            Ui.Document(panel, PaperKind.Codex);
            Ui.DocTitle(new Rect(panel.x + 74, panel.y + 18, 720f, 40f), "Journal", UiIcon.Quest, null, 52f);

            // Lists are queried every frame, so tab counts and rows follow the campaign live
            // without any caching.
            List<JournalEntry> active = C.JournalEntries(true);
            List<JournalEntry> done = C.JournalEntries(false);
            List<DiscoverySite> sites = C.KnownSites();
            string[] tabs = new[]
            {
                "Under way · " + active.Count,
                "Finished · " + done.Count,
                "Places · " + sites.Count,
                "Events"
            };
            UiIcon[] tabIcons = { UiIcon.Quest, UiIcon.Check, UiIcon.Ruins, UiIcon.Warning };
            string[] tabHelp =
            {
                "Quests and contracts you are working on.",
                "Quests and contracts done, failed or closed.",
                "Hidden places your party has found. Pass near one to find it; Scouting helps.",
                "Random events that befell you, and the Random events rule."
            };
            // Tabs are 194 wide at a 206 stride, leaving 12 px gaps; the fourth tab ends 836 px
            // from the panel's left edge.
            for (int i = 0; i < tabs.Length; i++)
            {
                if (Ui.TabButton(new Rect(panel.x + 24 + i * 206, panel.y + 76, 194f, 34f), tabIcons[i], tabs[i], tabHelp[i], true, _journalTab == i))
                {
                    // Switching tab drops the selection and the abandon confirmation, so the new
                    // tab's drawer falls back to its first row and both scroll views restart at
                    // the top.
                    Ui._journalTab = i;
                    Ui._journalSelected = "";
                    Ui._journalAbandon = "";
                    Ui._journalListScroll = Ui._journalDetailScroll = Vector2.zero;
                }
            }
            Rect content = new Rect(panel.x + 24f, panel.y + 126f, 1132f, 478f);
            // Tabs 2 and 3 have their own drawers; tabs 0 and 1 share the quest drawer, and the
            // open flag is true only for Under way, which changes the time column and the empty
            // message.
            if (_journalTab == 2) DrawJournalPlaces(content, sites);
            else if (_journalTab == 3) DrawJournalEvents(content);
            else DrawJournalQuests(content, _journalTab == 0 ? active : done, _journalTab == 0);

            Ui.PanelFeedback(new Rect(panel.x + 24f, panel.y + 610f, 1132f, 26f), "");
            Ui.PanelFooter(panel);
            if (Ui.IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 190f, 44f), UiIcon.Back, "Campaign", "Return to the campaign map. [L / Escape]"))
                CloseJournal();
            // The developer strip fills the footer to the right of the Campaign button and is only
            // drawn when campaign developer tools are on.
            if (Ui.CampaignDevTools)
                DrawJournalDeveloper(new Rect(panel.x + 232f, panel.yMax - 64f, panel.width - 256f, 44f));
        }

        internal void DrawJournalQuests(Rect r, List<JournalEntry> entries, bool open)
        {
            Rect list = new Rect(r.x, r.y, 420f, r.height);
            // If the stored selection is not in this list (including when it is ""), the first
            // entry is selected, or "" when the list is empty; All returns true on an empty list,
            // so that case lands here too.
            if (entries.All(e => e.Id != _journalSelected)) Ui._journalSelected = entries.FirstOrDefault()?.Id ?? "";
            const float rowH = 76f;
            // Content height is at least the viewport height so short lists do not scroll; e.g. 10
            // entries × 76 = 760 exceeds 478 and scrolls.
            Ui._journalListScroll = GUI.BeginScrollView(list, Ui._journalListScroll, new Rect(0f, 0f, 396f, Math.Max(list.height, entries.Count * rowH)));
            if (entries.Count == 0) JournalEmpty(396f, UiIcon.Quest, open
                ? "No quests under way. Ask notables, lords and ladies for work, or listen in the taverns."
                : "Nothing finished yet.");
            for (int i = 0; i < entries.Count; i++)
            {
                JournalEntry e = entries[i];
                // Each row is 68 high inside a 76 stride, leaving an 8 px gap between cards.
                Rect row = new Rect(0f, i * rowH, 396f, rowH - 8f);
                Ui.Surface(row);
                if (e.Id == _journalSelected) Ui.Outline(row, Ui.Brass);
                // An invisible button spans the whole row and is drawn before the icon and labels;
                // selecting a row also cancels any pending abandon and resets the detail scroll.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) { Ui.PlayUi(UiSound.Click); Ui._journalSelected = e.Id; Ui._journalAbandon = ""; Ui._journalDetailScroll = Vector2.zero; }
                // Contracts always show a cart; finished quests show a check or a cross by
                // outcome; open quests show a flag when tracked. Only failed entries are drawn in
                // the muted colour.
                Ui.Icon(new Rect(14, row.y + 18, 28f, 28f), e.Kind == "contract" ? UiIcon.Cart : !e.Open ? (e.Succeeded ? UiIcon.Check : UiIcon.Close) : e.Tracked ? UiIcon.Flag : UiIcon.Quest, e.Open || e.Succeeded ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(54, row.y + 8f, 330f, 26f), new GUIContent(CampaignUi.Trim(e.Title, 34), e.Title), _heading);
                string from = e.SourceLabel + (e.GiverName.Length > 0 ? " · " + e.GiverName : "");
                GUI.Label(new Rect(54, row.y + 36f, 250f, 22f), CampaignUi.Trim(from, 34), _small);
                // Open entries show remaining time, finished ones their status text.
                GUI.Label(new Rect(300, row.y + 36f, 90f, 22f), open ? JournalTimeLeft(e.DeadlineMinute) : e.StatusText, _small);
                if (e.HasDecisionHere) Ui.Icon(new Rect(366, row.y + 8f, 20f, 20f), UiIcon.Warning, Ui.Brass, "Something to decide here, now.");
            }
            GUI.EndScrollView();

            JournalEntry selected = entries.FirstOrDefault(e => e.Id == _journalSelected);
            Rect detail = new Rect(r.x + 440, r.y, r.width - 440, r.height);
            // Null only when the list is empty, because the selection was repaired above; the
            // detail pane is then left blank.
            if (selected == null) return;
            DrawJournalEntry(detail, selected);
        }

        internal void JournalEmpty(float width, UiIcon icon, string text)
        {
            Ui.Icon(new Rect(width / 2 - 28, 110f, 56f, 56f), icon, Ui.Muted);
            // The centred, wrapping style is built from the heading style once, on first use, and
            // cached on the host for every later empty list.
            if (_journalEmptyStyle == null) Ui._journalEmptyStyle = new GUIStyle(_heading) { wordWrap = true, alignment = TextAnchor.UpperCenter };
            GUI.Label(new Rect(12, 192f, width - 24f, 120f), text, _journalEmptyStyle);
        }

        internal string JournalTimeLeft(long deadline)
        {
            // A negative deadline means the task has none, shown as an empty string.
            if (deadline < 0) return "";
            // Remaining minutes against the campaign clock, truncated to whole days or hours: 1500
            // minutes gives "1d left", 1439 gives "23h left", 30 gives "1h left" because of the
            // Math.Max floor, and 0 or less gives "Due now".
            long m = deadline - C.State.Clock.Minute;
            if (m <= 0) return "Due now";
            long days = m / 1440L;
            if (days < 1) return Math.Max(1L, m / 60L) + "h left";
            return days + "d left";
        }

        internal void DrawJournalEntry(Rect r, JournalEntry e)
        {
            Ui.Surface(r);
            float w = r.width - 40f;
            GUI.Label(new Rect(r.x + 20, r.y + 14, w, 30f), new GUIContent(CampaignUi.Trim(e.Title, 52), e.Title), _heading);
            float x = r.x + 20, y = r.y + 50f;
            Ui.IconValue(new Rect(x, y, 230f, 26f), e.Kind == "contract" ? UiIcon.Cart : UiIcon.Quest, e.SourceLabel + " · " + e.StatusText, null, Ui.Muted);
            if (e.GiverName.Length > 0)
            {
                Ui.Icon(new Rect(x + 240, y + 1, 24f, 24f), UiIcon.Hero, Ui.Brass);
                // A giver link of the form "hero:<id>" becomes a clickable encyclopedia name using
                // the id after the five-character prefix; any other giver is plain text.
                if (e.GiverLink.StartsWith("hero:", StringComparison.Ordinal)) Ui.EncyclopediaName(new Rect(x + 272, y, 260f, 26f), e.GiverName, _label, e.GiverLink.Substring(5));
                else GUI.Label(new Rect(x + 272, y, 260f, 26f), e.GiverName, _label);
            }
            y += 34f;
            // Open tasks show their deadline both as time left and as a formatted date; closed
            // ones show when they ended, or nothing when EndedMinute is negative.
            if (e.Open) Ui.IconValue(new Rect(x, y, 230f, 26f), UiIcon.Clock, e.DeadlineMinute < 0 ? "No deadline" : JournalTimeLeft(e.DeadlineMinute) + " · by " + C.FormatTime(e.DeadlineMinute), "The task fails if it is not done by then (and the giver thinks less of you).");
            else Ui.IconValue(new Rect(x, y, 230f, 26f), UiIcon.Clock, e.EndedMinute >= 0 ? C.FormatTime(e.EndedMinute) : "", "When it ended.", Ui.Muted);
            Ui.IconValue(new Rect(x + 240, y, 260f, 26f), UiIcon.Gold, e.Reward > 0 ? e.Reward.ToString("N0") + " denars" : "No money promised", e.Reward > 0 ? "Held by whoever's paying until the job's done." : "The reward is gratitude, relations, renown or what you find.");
            y += 40f;

            float top = y;
            Rect scroll = new Rect(r.x + 16, top, r.width - 24f, r.yMax - top - 64f);
            float cw = scroll.width - 22f;
            // The summary is measured in the label style at the scroll content width, plus 12 px
            // of padding, so wrapped text gets its true height; an empty summary takes no space
            // and is not drawn.
            float summaryH = e.Summary.Length == 0 ? 0f : _label.CalcHeight(new GUIContent(e.Summary), cw) + 12f;
            // Sums the same layout steps drawn below (summary, objectives header and 32 px rows,
            // gap and log header, 44 px log rows) so the scroll view's extent covers everything.
            float contentH = summaryH + 30f + e.Objectives.Count * 32 + 34f + e.Log.Count * 44;
            Ui._journalDetailScroll = GUI.BeginScrollView(scroll, Ui._journalDetailScroll, new Rect(0f, 0f, cw, Math.Max(scroll.height, contentH)));
            float cy = 0f;
            if (summaryH > 0f) { GUI.Label(new Rect(4, cy, cw - 8f, summaryH), e.Summary, _label); cy += summaryH; }
            Ui.SectionLabel(new Rect(4, cy, cw, 20f), "Objectives"); cy += 26f;
            foreach (QuestObjective o in e.Objectives)
            {
                Ui.Icon(new Rect(4, cy + 3, 20f, 20f), o.Done ? UiIcon.Check : UiIcon.Circle, o.Done ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(32, cy, cw - 36f, 30f), new GUIContent(CampaignUi.Trim(o.Text, 92), o.Text), o.Done ? _small : _label);
                cy += 32f;
            }
            cy += 8f;
            Ui.SectionLabel(new Rect(4, cy, cw, 20f), "Log"); cy += 26f;
            // AsEnumerable makes this the LINQ Reverse, which yields a reversed sequence for
            // display; List.Reverse would flip the stored log in place and return nothing. Newest
            // lines come first.
            foreach (QuestLogLine line in e.Log.AsEnumerable().Reverse())
            {
                GUI.Label(new Rect(4, cy, 150f, 40f), C.FormatTime(line.Minute), _small);
                GUI.Label(new Rect(158, cy, cw - 162, 40f), new GUIContent(CampaignUi.Trim(line.Text, 110), line.Text), _muted);
                cy += 44f;
            }
            GUI.EndScrollView();

            // Buttons sit in a row 54 px above the bottom; bx advances by each button's width plus
            // 8 so later buttons shift left when earlier ones are absent.
            float by = r.yMax - 54f;
            float bx = r.x + 16f;
            // Only open quests offer Decide and Track; contracts skip straight to Show on map.
            if (e.Kind == "quest" && e.Open)
            {
                // A non-null prompt means a decision is available at the party's current location;
                // the button is enabled and highlighted only then.
                StoryPrompt p = C.QuestPrompt(e.Id, "");
                if (Ui.IconButton(new Rect(bx, by, 170f, 40f), UiIcon.Warning, "Decide here", p == null ? "Nothing to decide where you are now. Go where the objectives say." : "Something to decide here, now.", p != null, p != null))
                {
                    // The journal closes before the story opens, and the return stops drawing the
                    // rest of a panel that is no longer open.
                    CloseJournal();
                    Ui.OpenStory("quest", e.Id);
                    return;
                }
                bx += 178f;
                if (Ui.IconButton(new Rect(bx, by, 130f, 40f), UiIcon.Flag, e.Tracked ? "Untrack" : "Track", e.Tracked ? "Stop showing it on the map." : "Show this quest on the map and in the corner tracker."))
                    Ui.CommandFeedback(C.TrackQuest(e.Tracked ? "" : e.Id));
                bx += 138f;
            }
            // Only the first listed place is used; with none, the button is disabled.
            string place = e.Places.FirstOrDefault() ?? "";
            if (Ui.IconButton(new Rect(bx, by, 170f, 40f), UiIcon.Center, "Show on map", place.Length == 0 ? "Nowhere to show yet." : "Centre the map where the next step lies.", place.Length > 0))
            {
                FocusJournalPlace(place);
                CloseJournal();
                return;
            }
            bx += 178f;
            // Abandoning takes two clicks: the first only records this entry's id and returns,
            // turning the label into "Really give up?"; the second clears the flag and sends the
            // abandon command for a contract or a quest. Selecting another row, changing tab or
            // closing cancels it.
            if (e.Open && e.CanAbandon)
            {
                bool confirm = _journalAbandon == e.Id;
                if (Ui.IconButton(new Rect(r.xMax - 196f, by, 180f, 40f), UiIcon.Close, confirm ? "Really give up?" : "Give up", "Abandon this task. The reward goes back to whoever put it up, and the giver thinks less of you.", true, confirm))
                {
                    if (!confirm) { Ui._journalAbandon = e.Id; return; }
                    Ui._journalAbandon = "";
                    Ui.CommandFeedback(e.Kind == "contract" ? C.AbandonContract(e.Id) : C.AbandonQuest(e.Id));
                }
            }
        }

        internal void FocusJournalPlace(string place)
        {
            // Site references ("site:<id>") pan the map straight to the site's position and clear
            // the map selection; an unknown site id does nothing. Any other string is handed to
            // the host's Focus.
            if (place.StartsWith("site:", StringComparison.Ordinal))
            {
                DiscoverySite s = C.Site(place.Substring(5));
                if (s != null) { Ui._pan = new Vector2((float)s.Position.X, (float)s.Position.Y); Ui._selected = ""; }
                return;
            }
            Ui.Focus(place);
        }

        internal void DrawJournalPlaces(Rect r, List<DiscoverySite> sites)
        {
            Rect list = new Rect(r.x, r.y, 420f, r.height);
            // Same selection repair as the quest list: a missing selection falls back to the first
            // site, or "" when none are known.
            if (sites.All(s => s.Id != _journalSelected)) Ui._journalSelected = sites.FirstOrDefault()?.Id ?? "";
            const float rowH = 76f;
            Ui._journalListScroll = GUI.BeginScrollView(list, Ui._journalListScroll, new Rect(0f, 0f, 396f, Math.Max(list.height, sites.Count * rowH)));
            if (sites.Count == 0) JournalEmpty(396f, UiIcon.Ruins, "No hidden places found yet. Travel the land; your scouts will spot them.");
            for (int i = 0; i < sites.Count; i++)
            {
                DiscoverySite s = sites[i];
                Rect row = new Rect(0f, i * rowH, 396f, rowH - 8f);
                Ui.Surface(row);
                if (s.Id == _journalSelected) Ui.Outline(row, Ui.Brass);
                if (GUI.Button(row, GUIContent.none, GUIStyle.none)) { Ui.PlayUi(UiSound.Click); Ui._journalSelected = s.Id; }
                Ui.Icon(new Rect(14, row.y + 18, 28f, 28f), UiIcon.Ruins, s.Explored ? Ui.Muted : Ui.Brass);
                GUI.Label(new Rect(54, row.y + 8f, 330f, 26f), new GUIContent(CampaignUi.Trim(s.Name, 34), s.Name), _heading);
                // The status phrase is chosen in priority order: inhabited (legend place) first,
                // then explored, then tied to a quest, else not yet explored.
                GUI.Label(new Rect(54, row.y + 36f, 330f, 22f), Campaign.SiteKindName(s.Kind) + " · " + (s.LegendPlace.Length > 0 ? "someone lives here" : s.Explored ? "explored" : s.QuestId.Length > 0 ? "for a quest" : "not yet explored"), _small);
            }
            GUI.EndScrollView();

            DiscoverySite selected = sites.FirstOrDefault(s => s.Id == _journalSelected);
            if (selected == null) return;
            Rect detail = new Rect(r.x + 440, r.y, r.width - 440, r.height);
            Ui.Surface(detail);
            GUI.Label(new Rect(detail.x + 20, detail.y + 14, detail.width - 40f, 30f), selected.Name, _heading);
            // A region that cannot be found simply drops the " near …" suffix; a negative
            // FoundMinute leaves the found line empty.
            Settlement region = C.State.Settlements.Get(selected.RegionSettlementId);
            Ui.IconValue(new Rect(detail.x + 20, detail.y + 52, 320f, 26f), UiIcon.Ruins, Campaign.SiteKindName(selected.Kind) + (region != null ? " near " + region.Name : ""), null, Ui.Muted);
            Ui.IconValue(new Rect(detail.x + 20, detail.y + 86, 320f, 26f), UiIcon.Clock, selected.FoundMinute >= 0 ? "Found " + C.FormatTime(selected.FoundMinute) : "", null, Ui.Muted);
            string legend = C.LegendSiteSummary(selected.Id);
            // A legend summary takes precedence and gets the exploration outcome appended on a new
            // line only when the site is explored and has one; otherwise the text is the outcome,
            // a quest hint or the generic exploring advice.
            string blurb = legend.Length > 0
                ? legend + (selected.Explored && selected.Outcome.Length > 0 ? "\n" + selected.Outcome : "")
                : (selected.Explored ? selected.Outcome
                : selected.QuestId.Length > 0 ? "A place your quest leads to. Go there to see what it holds."
                : "Nobody has explored it yet. Go there, then explore it: searching takes hours, and what you find depends on luck and Scouting. Some places are not empty.");
            GUI.Label(new Rect(detail.x + 20, detail.y + 128f, detail.width - 40f, 120f), blurb, _label);
            float by = detail.yMax - 54f;
            if (Ui.IconButton(new Rect(detail.x + 16, by, 170f, 40f), UiIcon.Center, "Show on map", "Centre the map on " + selected.Name + "."))
            {
                FocusJournalPlace("site:" + selected.Id);
                CloseJournal();
                return;
            }
            // Travel is disabled while the party is already at this site; the move command's
            // result is reported and the journal closes so the map shows the journey.
            if (Ui.IconButton(new Rect(detail.x + 194, by, 170f, 40f), UiIcon.Map, "Travel there", "Set out for " + selected.Name + ".", C.SiteHereId != selected.Id))
            {
                Ui.NotifyCommand(C.MoveTo(selected.Position));
                CloseJournal();
                return;
            }
            bool at = C.SiteHereId == selected.Id;
            // Exploring is enabled and highlighted only when standing at the site; the label reads
            // "Visit" for inhabited places and "Explore" otherwise, and both open the site story.
            if (Ui.IconButton(new Rect(detail.x + 372, by, 170f, 40f), UiIcon.Search, legend.Length > 0 ? "Visit" : "Explore", at ? "Explore " + selected.Name + "." : "Travel there first.", at, at))
            {
                CloseJournal();
                Ui.OpenStory("site", selected.Id);
            }
        }

        internal void DrawJournalEvents(Rect r)
        {
            bool on = C.RandomEventsEnabled;
            // The rule's state is shown whether on or off; the countdown next to it appears only
            // when events are on and the story-event state exists.
            Ui.IconValue(new Rect(r.x, r.y + 7f, 300f, 26f), on ? UiIcon.Check : UiIcon.Close, "Random events: " + (on ? "on" : "off"), "Campaign rule, chosen when the campaign began. When on, about once a fortnight something happens on the road, in camp, in a settlement or after a battle, and you choose what to do.", on ? Ui.Brass : Ui.Muted);
            StoryEventsState events = C.State.StoryEvents;
            if (on && events != null)
            {
                // Days until the next possible event, clamped at zero, so an overdue NextDay reads
                // "any time" rather than a negative count.
                long days = Math.Max(0L, events.NextDay - C.State.Clock.Day);
                Ui.IconValue(new Rect(r.x + 320, r.y + 7f, 420f, 26f), UiIcon.Clock, days == 0 ? "The next could come any time" : "Nothing for at least " + days + " more days", "Events come 10 to 18 days apart, at the first moment that fits; each then rests for " + 120 + " days.", Ui.Muted);
            }
            // A missing event state is treated as an empty history; the copy is reversed so the
            // newest event is listed first without touching the stored list.
            List<EventRecord> history = (events?.History ?? new List<EventRecord>()).AsEnumerable().Reverse().ToList();
            Rect list = new Rect(r.x, r.y + 56f, r.width, r.height - 56f);
            float w = list.width - 24f;
            const float rowH = 92f;
            Ui._journalListScroll = GUI.BeginScrollView(list, Ui._journalListScroll, new Rect(0f, 0f, w, Math.Max(list.height, history.Count * rowH)));
            if (history.Count == 0) JournalEmpty(w, UiIcon.Warning, "Nothing has happened yet.");
            for (int i = 0; i < history.Count; i++)
            {
                EventRecord e = history[i];
                float y = i * rowH;
                Ui.Surface(new Rect(0f, y, w, rowH - 8f));
                Ui.Icon(new Rect(14, y + 14, 26f, 26f), UiIcon.Warning, Ui.Brass);
                GUI.Label(new Rect(52, y + 8f, 420f, 26f), e.Title, _heading);
                // The timestamp and lower-cased context sit right-aligned, 330 px in from the
                // row's right edge.
                GUI.Label(new Rect(w - 330, y + 10f, 316f, 22f), C.FormatTime(e.Minute) + " · " + e.Context.ToLowerInvariant(), _small);
                // The choice is quoted and followed by its result, trimmed to 170 characters; the
                // tooltip keeps both in full on separate lines.
                GUI.Label(new Rect(52, y + 36f, w - 66f, 44f), new GUIContent(CampaignUi.Trim("“" + e.Choice + "” " + e.Result, 170), e.Choice + "\n" + e.Result), _muted);
            }
            GUI.EndScrollView();
        }

        internal void DrawJournalDeveloper(Rect r)
        {
            GUI.Label(new Rect(r.x, r.y + 12f, 46f, 22f), "Dev", _eyebrow);
            float x = r.x + 46f;
            // Developer actions depend on the tab: Events can force an event, Places can reveal
            // all sites or hideouts, and the two quest tabs offer a template picker.
            if (_journalTab == 3)
            {
                if (Ui.Button(new Rect(x, r.y + 4f, 220f, 36f), "Start an event here", true))
                    Ui.CommandFeedback(C.DeveloperStartEvent());
                return;
            }
            if (_journalTab == 2)
            {
                if (Ui.Button(new Rect(x, r.y + 4f, 220f, 36f), "Reveal every place", true))
                    Ui.CommandFeedback(C.DeveloperRevealSites());
                if (Ui.Button(new Rect(x + 230f, r.y + 4f, 220f, 36f), "Reveal every hideout", true))
                    Ui.CommandFeedback(C.DeveloperRevealHideouts());
                return;
            }
            List<string> ids = Campaign.QuestTemplateIds.ToList();
            // Wraps the stored template index into range, including negatives: with 5
            // templates, -1 becomes ((-1 % 5) + 5) % 5 = 4 and 5 becomes 0.
            Ui._journalDevTemplate = ((_journalDevTemplate % ids.Count) + ids.Count) % ids.Count;
            if (Ui.Button(new Rect(x, r.y + 4f, 36f, 36f), "<", true)) Ui._journalDevTemplate = (_journalDevTemplate + ids.Count - 1) % ids.Count;
            GUI.Label(new Rect(x + 42, r.y + 10f, 170f, 24f), ids[_journalDevTemplate], _small);
            if (Ui.Button(new Rect(x + 212, r.y + 4f, 36f, 36f), ">", true)) Ui._journalDevTemplate = (_journalDevTemplate + 1) % ids.Count;
            if (Ui.Button(new Rect(x + 256, r.y + 4f, 200f, 36f), "Offer it here", true))
                DeveloperOfferHere(ids[_journalDevTemplate]);
        }

        internal void DeveloperOfferHere(string templateId)
        {
            // A party with no current settlement looks up "", so here is null and the command
            // fails with "Enter a settlement first."
            Settlement here = C.State.Settlements.Get(C.State.PlayerParty?.CurrentSettlementId ?? "");
            List<string> choices = new List<string>();
            // Candidate givers are gathered only while the party is inside the settlement, in
            // order: its notable, the tavern (towns only, as "tavern:<id>"), then every noble
            // present.
            if (here != null && C.State.PlayerParty.State == PartyState.InSettlement)
            {
                NotableState leader = C.SettlementNotable(here.Id);
                if (leader != null) choices.Add(leader.Id);
                if (here.Type == SettlementType.Town) choices.Add("tavern:" + here.Id);
                choices.AddRange(C.NoblesHere().Select(x => x.Id));
            }
            if (choices.Count == 0) { Ui.CommandFeedback(CommandResult.Fail("Enter a settlement first.")); return; }
            CommandResult last = CommandResult.Fail("Nobody here gives that kind of task.");
            // Tries each giver in turn; the first that accepts the template reports success,
            // closes the journal and opens the new quest's story. If all refuse, the last refusal
            // is shown.
            foreach (string giver in choices)
            {
                CommandResult r = C.DeveloperOfferQuest(templateId, giver, out string questId);
                if (!r.Ok) { last = r; continue; }
                Ui.CommandFeedback(r);
                CloseJournal();
                Ui.OpenStory("quest", questId);
                return;
            }
            Ui.CommandFeedback(last);
        }

        /// <summary>
        /// Screen-space area of the tracker card, placed relative to the map rect.
        /// </summary>
        internal Rect MapTrackerRect => new Rect(Ui._mapRect.x + 14, Ui._mapRect.y + 80f, 340f, 58f);

        internal void DrawQuestTracker()
        {
            QuestState q = C.TrackedQuest;
            // Nothing is drawn without a tracked quest or while a modal holds input; a tracked
            // quest that is no longer among the open entries is skipped as well.
            if (q == null || Ui.IsModalOpenForInput()) return;
            JournalEntry entry = C.JournalEntries(true).FirstOrDefault(e => e.Id == q.Id);
            if (entry == null) return;
            Rect card = new Rect(14, 80f, 340f, 62f);
            // The second line shows the first objective not yet done, or nothing when all are
            // done.
            QuestObjective next = entry.Objectives.FirstOrDefault(o => !o.Done);
            bool decision = entry.HasDecisionHere;
            Ui.Document(card, PaperKind.Note);
            // The whole card is one invisible button: with a decision pending it opens the quest
            // story, otherwise it opens the journal on Under way with this quest selected.
            if (GUI.Button(card, new GUIContent("", decision ? "Something to decide here. Click." : "Open the journal. [L]"), GUIStyle.none))
            {
                Ui.PlayUi(UiSound.Click);
                if (decision) Ui.OpenStory("quest", q.Id);
                else OpenJournal(0, q.Id);
            }
            Ui.Icon(new Rect(card.x + 12, card.y + 12f, 20f, 20f), decision ? UiIcon.Warning : UiIcon.Quest, decision ? Ui.Rubric : Ui.Brass);
            GUI.Label(new Rect(card.x + 38f, card.y + 9f, 226f, 24f), CampaignUi.Trim(q.Title, 30), _label);
            GUI.Label(new Rect(card.x + 266f, card.y + 11f, 66f, 22f), JournalTimeLeft(q.DeadlineMinute), _small);
            GUI.Label(new Rect(card.x + 38f, card.y + 34f, 296f, 22f), decision ? "Decide here (click)" : CampaignUi.Trim(next?.Text ?? "", 46), _italic);
        }

        internal void DrawSitesAndQuestMarker()
        {
            foreach (DiscoverySite s in C.KnownSites())
            {
                Vector2 p = Ui.WorldToScreen(s.Position);
                // Sites whose screen point falls outside the visible map are skipped before any
                // drawing.
                if (!Ui.MapPointVisible(p)) continue;
                Rect gr = new Rect(p.x - 11, p.y - 11, 22f, 22f);
                // The token is 8 px larger than the 22 px icon, centred on it: dull brown when
                // explored, gold leaf otherwise.
                _skin.Token(new Rect(gr.x - 4f, gr.y - 4f, 30f, 30f), s.Explored ? new Color(.45f, .40f, .34f) : UiSkin.GoldLeaf);
                // Tooltips appear only when the pointer is over the icon and not over a UI panel
                // covering the map.
                bool inside = !_mapPointerOverUi && gr.Contains(Event.current.mousePosition);
                Ui.Icon(gr, UiIcon.Ruins, s.Explored ? Ui.Muted : Ui.Brass, inside ? s.Name + " · " + Campaign.SiteKindName(s.Kind) + (s.Explored ? "\n" + s.Outcome : s.QuestId.Length > 0 ? "\nWhere your quest leads" : "\nNot yet explored. Right-click to travel there.") : null);
                // Names are drawn under the icons only at zoom 10 or more, centred on the measured
                // label width.
                if (_zoom >= 10f)
                {
                    float width = Ui.MapLabelWidth(s.Name);
                    GUI.Label(new Rect(p.x - width / 2f, p.y + 16f, width, 22f), s.Name, _mapTag);
                }
            }
            QuestState q = C.TrackedQuest;
            if (q == null) return;
            // The tracked quest's first place is resolved in order as a site reference, a
            // settlement id, or a party id; a party gets a marker only while known to the player,
            // at its displayed position.
            string place = C.QuestPlacesFor(q.Id).FirstOrDefault() ?? "";
            Vec2? at = null;
            if (place.StartsWith("site:", StringComparison.Ordinal)) { DiscoverySite ds = C.Site(place.Substring(5)); if (ds != null) at = ds.Position; }
            else if (C.State.Settlements.Contains(place)) at = C.State.Settlements.Get(place).Position;
            else { Party party = C.State.Parties.Get(place); if (party != null && C.IsKnownToPlayer(party)) at = Ui.PartyDisplayPosition(party); }
            if (!at.HasValue) return;
            Vector2 sp = Ui.WorldToScreen(at.Value);
            if (!Ui.MapPointVisible(sp)) return;
            // The ring's radius pulses between 20 and 28 px at 3 radians per second; unscaled time
            // keeps it moving while game time is paused or scaled.
            float pulse = 24f + 4f * Mathf.Sin(Time.unscaledTime * 3f);
            _skin.Ring(new Rect(sp.x - pulse, sp.y - pulse, pulse * 2, pulse * 2), Ui.Brass);
            // An inner ring 2 px inside at half opacity thickens the outline.
            _skin.Ring(new Rect(sp.x - pulse + 2, sp.y - pulse + 2, pulse * 2 - 4, pulse * 2 - 4), new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, .5f));
        }

        /// <summary>
        /// Centred horizontally on the map, 112 px above its bottom edge.
        /// </summary>
        internal Rect MapExploreRect => new Rect(Ui._mapRect.center.x - 170f, Ui._mapRect.yMax - 112f, 340f, 44f);

        /// <summary>
        /// The Explore button needs a campaign, a site at the party's location, a player who is not
        /// captive and no event awaiting a choice.
        /// </summary>
        internal bool ExploreVisible => C != null && C.SiteHereId.Length > 0 && C.State.Player.Activity != PlayerActivity.Captive && !C.EventPending;

        internal void DrawExploreButton()
        {
            if (!ExploreVisible) return;
            DiscoverySite s = C.Site(C.SiteHereId);
            if (s == null) return;
            bool hasQuest = s.QuestId.Length > 0;
            // A site with a quest attached never counts as explored here, so it stays highlighted
            // and offers "Explore"; an explored site still opens its story but shows its outcome
            // as the tooltip.
            bool explored = s.Explored && !hasQuest;
            if (Ui.IconButton(MapExploreRect, UiIcon.Search, explored ? s.Name + " (explored)" : "Explore " + CampaignUi.Trim(s.Name, 26), explored ? s.Outcome : "See what " + s.Name + " holds.", true, !explored))
                Ui.OpenStory("site", s.Id);
        }
    }
}
