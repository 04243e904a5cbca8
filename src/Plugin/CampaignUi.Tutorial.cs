/*
 * Shows the update notice and runs the optional tutorial's screens, and passes settlement
 * statistics, diplomacy, deployment orders and encyclopedia calls on to their own panel classes.
 * The notice's list is built lazily by WhatsNewOpen and emptied by CloseWhatsNew. TutorialTick
 * runs each frame and feeds pane-open signals and step checks to C. The prompt and chooser fill
 * _tutorialPicks or PendingTutorialChapters, which TutorialTick turns into a running tutorial once
 * a campaign exists. DrawTutorialCard records _tutorialCardRect on every draw, and
 * TutorialCardOver reads it, so the map knows which clicks the card has used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.Terrain;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The paper view of the campaign. This part holds the what's-new notice, the tutorial
    /// (its offer, its chooser and the card on the map) and the hand-offs to the settlement
    /// statistics, diplomacy, deployment orders and encyclopedia panels.
    /// </summary>
    internal sealed partial class CampaignUi
    {
    /// <summary>
    /// The pending list is worked out once and cached in _whatsNew. A save list that throws counts
    /// as having no saves, and a missing version entry falls back to "0.3.0". The notice counts as
    /// open only while that list has entries and the plugin is enabled.
    /// </summary>
    internal bool WhatsNewOpen { get { if (_whatsNew == null) { bool hadSaves; try { hadSaves = _p.Saves != null && _p.Saves.List().Count > 0; } catch (Exception) { hadSaves = false; } _whatsNew = TabsBannerlord.Core.WhatsNew.Pending(_p.CfgLastSeenVersion?.Value ?? "0.3.0", hadSaves); } return _whatsNew.Count > 0 && _p.Enabled; } }

    /// <summary>Closes the dialog and records the release as one the player has seen, so the next start menu looks ordinary again.</summary>
    void CloseWhatsNew()
    {
        // An empty list rather than null, so WhatsNewOpen reads false from now on instead of
        // working the list out again.
        _whatsNew = new List<TabsBannerlord.Core.WhatsNew.Release>();
        _whatsNewAsked = false;
        // Without the config entry the notice still closes for this session, but nothing is
        // recorded.
        if (_p.CfgLastSeenVersion == null) return;
        // Records the same literal that WhatsNewOpen falls back to when the entry is missing.
        _p.CfgLastSeenVersion.Value = "0.3.0";
        // A failed save is only logged, so the notice still closes and the game goes on.
        try { _p.Config.Save(); } catch (Exception ex) { _p.Log.LogWarning("[ui] could not save the version seen: " + ex.Message); }
    }

    /// <summary>
    /// Whole-screen notice: what is new since the player last ticked it off. Dark dim, one
    /// parchment, nothing else clickable. Enter or Escape also closes it.
    /// </summary>
    internal void DrawWhatsNew(float w, float h)
    {
        var e = Event.current;
        // Keys are handled before drawing, and the event is used so that no other control sees the
        // same Enter or Escape.
        if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
        {
            e.Use(); CloseWhatsNew(); return;
        }
        Dim(w, h);
        // The list height first, so the card is sized to what it actually says rather than to a guess.
        const float textW = 636f; float listH = 0f;
        // This loop must add exactly what the drawing loop below adds: 36 per version heading, 24
        // plus the body height plus 10 per item, and 8 per version. For one version
        // with bodies of 20 and 40 that gives 36 + 64 + 104 + 8 = 152, plus two 10s.
        foreach (var rel in _whatsNew)
        {
            listH += 36f; // the version heading
            // Measured at textW - 20, the same width the body label is drawn at, so the measured
            // and drawn heights agree.
            foreach (var item in rel.Items) listH += 24f + _small.CalcHeight(new GUIContent(item.Item2), textW - 20f) + 10f;
            listH += 8f;
        }
        // The visible list is capped at h - 300, and anything taller scrolls inside the card.
        float listBox = Mathf.Min(listH, h - 300f);
        // The card height is 140 for the heading, plus the list box, plus 92 for the footer and
        // button.
        var r = Center(w, h, 720f, 140f + listBox + 92f);
        Document(r, PaperKind.Codex);
        string ver = "0.3.0";
        // _whatsNewAsked picks the wording: opened on request it describes each update, opened on
        // its own it says what is new since the player last played.
        PanelHeading(r, "What's new", "Bannerlord " + ver, _whatsNewAsked ? (_whatsNew.Count > 1 ? "What each update added, newest first." : "What this version added.") : (_whatsNew.Count > 1 ? "Everything new since the version you last played." : "New in this update."));
        var list = new Rect(r.x + 32, r.y + 136, textW + 18, listBox);
        // The vertical scroll bar appears only when the content is more than a pixel taller than
        // the box, so rounding alone never adds one.
        _whatsNewScroll = GUI.BeginScrollView(list, _whatsNewScroll, new Rect(0, 0, textW, listH), false, listH > listBox + 1f);
        float ly = 0f;
        foreach (var rel in _whatsNew)
        {
            SectionLabel(new Rect(0, ly + 8, textW, 20), "Version " + rel.Version);
            ly += 36;
            foreach (var item in rel.Items)
            {
                Fill(new Rect(2, ly + 9, 6, 6), Brass);
                GUI.Label(new Rect(18, ly, textW - 20f, 24f), item.Item1, _label);
                float bodyH = _small.CalcHeight(new GUIContent(item.Item2), textW - 20f);
                GUI.Label(new Rect(18, ly + 24, textW - 20f, bodyH), item.Item2, _small);
                // Moves down by the same amount the measuring loop used for this item, which keeps
                // the content rect and the drawn rows matched.
                ly += 24f + bodyH + 10f;
            }
            ly += 8f;
        }
        GUI.EndScrollView();
        PanelFooter(r);
        if (IconButton(new Rect(r.xMax - 24 - 200, r.yMax - 64, 200, 44), UiIcon.Check, _whatsNewAsked ? "Close" : "Got it",
            _whatsNewAsked ? "Back to the start screen. (Enter)" : "Close. This won't show again until the next update; the start screen's What's new button brings it back. (Enter)", true, true))
            CloseWhatsNew();
    }

    /// <summary>
    /// These members only forward to the panel classes, so callers of CampaignUi keep the same
    /// entry points.
    /// </summary>
    internal bool SettlementStatsOpen { get { return SettlementStatsPanel.SettlementStatsOpen; } }
    internal void DrawSettlementStatsPanel(float w, float h) { SettlementStatsPanel.DrawSettlementStatsPanel(w, h); }
    internal void DrawSettlementStats(Rect r, Settlement s) { SettlementStatsPanel.DrawSettlementStats(r, s); }
    internal float DrawSelectionStats(Settlement s, float x, float y, float bw) { return SettlementStatsPanel.DrawSelectionStats(s, x, y, bw); }

    internal void ResetRealmDiplomacyView() { DiplomacyPanel.ResetRealmDiplomacyView(); }
    internal void SelectRealmTab(int tab) { DiplomacyPanel.SelectRealmTab(tab); }
    internal bool DismissRealmConfirmation() { return DiplomacyPanel.DismissRealmConfirmation(); }
    internal void BeginRealmAction(RealmAction action, string target) { DiplomacyPanel.BeginRealmAction(action, target); }
    internal void DrawRealmFounding(Rect r) { DiplomacyPanel.DrawRealmFounding(r); }
    internal void DrawRealmDiplomacy(Rect r) { DiplomacyPanel.DrawRealmDiplomacy(r); }
    internal void DrawRealmActionConfirmation(Rect r) { DiplomacyPanel.DrawRealmActionConfirmation(r); }
    internal void RealmConfirmationFact(Rect r, float y, UiIcon icon, string text, string tooltip) { DiplomacyPanel.RealmConfirmationFact(r, y, icon, text, tooltip); }
    internal float DrawDeploymentQueue(BattleSession battle, float x, float y, int selectedCount) { return DeploymentOrdersPanel.DrawDeploymentQueue(battle, x, y, selectedCount); }
    internal float DrawFireButtons(BattleSession battle, float x, float y, List<string> groups, string applies) { return DeploymentOrdersPanel.DrawFireButtons(battle, x, y, groups, applies); }
    internal float DrawSiegeToggles(BattleSession battle, float x, float y, List<string> groups, string applies) { return DeploymentOrdersPanel.DrawSiegeToggles(battle, x, y, groups, applies); }
    internal static string AppliesTo(List<string> groups) { return DeploymentOrdersPanel.AppliesTo(groups); }

    internal void DisposeEncyclopediaPreview() { EncyclopediaPanel.DisposeEncyclopediaPreview(); }
    internal void ResetEncyclopediaView() { EncyclopediaPanel.ResetEncyclopediaView(); }
    internal void ResetEncyclopediaHistory() { EncyclopediaPanel.ResetEncyclopediaHistory(); }

    internal void OpenEncyclopedia(string link = null) { EncyclopediaPanel.OpenEncyclopedia(link); }

    internal bool EncyclopediaTyping { get { return EncyclopediaPanel.EncyclopediaTyping; } }

    internal void DrawEncyclopedia(float w, float h) { EncyclopediaPanel.DrawEncyclopedia(w, h); }
    /// <summary>Whether one of the tutorial's own screens (the offer or the chooser) is up.</summary>
    internal bool TutorialDialogOpen { get { return _tutorialPromptOpen || _tutorialChooserOpen; } }

    /// <summary>Whether the floating tutorial card owns the pointer, so the map underneath does not also see a click it spent.</summary>
    internal bool TutorialCardOver(Vector2 pointer)
    {
        // A zero width means this frame drew no clickable card, because DrawTutorialCard clears
        // the rect every time before it draws.
        return _tutorialCardRect.width > 0f && _tutorialCardRect.Contains(pointer);
    }

    /// <summary>Opens the chooser, keeping the parts of a tutorial already running ticked.</summary>
    internal void OpenTutorialChooser()
    {
        _tutorialPromptOpen = false;
        _tutorialChooserOpen = true;
        // A running tutorial's chapters replace the ticks, so the chooser opens showing what is
        // active. With no tutorial running, earlier picks are kept.
        if (C != null && C.State.Tutorial != null && C.State.Tutorial.Active && C.State.Tutorial.Chapters.Count > 0)
        {
            _tutorialPicks.Clear();
            foreach (string id in C.State.Tutorial.Chapters) _tutorialPicks.Add(id);
        }
    }

    /// <summary>The icon a chapter is given in its list.</summary>
    static UiIcon ChapterIcon(TutorialChapterDef chapter)
    {
        UiIcon icon;
        // A null chapter, or an icon name that is not a UiIcon member, falls back to the Help
        // icon.
        return chapter != null && Enum.TryParse(chapter.Icon, out icon) ? icon : UiIcon.Help;
    }

    /// <summary>Per-frame follow-up to the screens: reports the panes that are open to the model's tutorial and advances its steps.</summary>
    void TutorialTick()
    {
        // Nothing is tracked while C is null, an intro is playing, or a developer siege is up.
        if (C == null || _p.Intro != null || _p.IsDeveloperSiege) return;
        if (AskTutorialAfterIntro)
        {
            // The flag is cleared whether or not the prompt opens, so the offer is considered only
            // once for each time it is set.
            AskTutorialAfterIntro = false;
            if (PendingTutorialChapters == null && !_p.CfgTutorialNeverAsk.Value && !C.TutorialActive) _tutorialPromptOpen = true;
        }
        // Parts chosen before a campaign was reachable start now.
        if (PendingTutorialChapters != null)
        {
            // The pending list is cleared before StartTutorial, so a refused start is announced
            // once and not tried again every frame.
            var wanted = PendingTutorialChapters; PendingTutorialChapters = null;
            CommandResult started = C.StartTutorial(wanted);
            if (!started.Ok) Announce(started.Message);
        }
        // Signals for the player's own doings: any screen may have opened the pane.
        if (!C.TutorialActive) { _tutorialDoneSeen = -1f; return; }
        // Pane signals go out every frame, ahead of the throttle below, so a pane that is open for
        // only a moment still counts.
        if (_partyOpen) C.TutorialSignal("party");
        if (_charactersOpen) C.TutorialSignal("characters");
        if (_journalOpen) C.TutorialSignal("journal");
        if (_encyclopediaOpen) C.TutorialSignal("encyclopedia");
        if (_saveOpen) C.TutorialSignal("save");
        if (_realmOpen) C.TutorialSignal("realm");
        if (_stableOpen) C.TutorialSignal("stable");
        if (_smithyOpen) C.TutorialSignal("smithy");
        if (_economyOpen) C.TutorialSignal("economy");
        if (_familyOpen) C.TutorialSignal("family");
        if (TournamentPanelOpen) C.TutorialSignal("arena");
        if (SettlementMenuOpen && _settlementTab == 1) C.TutorialSignal("locals");
        float now = Time.unscaledTime;
        // Step checks run at most every 0.25 seconds of unscaled time, so they keep going while
        // game time is paused.
        if (now < _tutorialNextCheck) return;
        _tutorialNextCheck = now + 0.25f;
        TutorialView view = C.TutorialView();
        // A true result from UpdateTutorial is taken as the step completing: the confirm sound
        // plays and the stamp starts the pause before moving on.
        if (!view.Done) { _tutorialDoneSeen = -1f; if (C.UpdateTutorial()) { PlayUi(UiSound.Confirm); _tutorialDoneSeen = now; } return; }
        // A done step seen without a stamp gets one now, so the pause is measured from the first
        // time it is noticed.
        if (_tutorialDoneSeen < 0f) _tutorialDoneSeen = now;
        // With checks every 0.25 seconds, the move onward lands between 1.8 and about 2.05 seconds
        // after the stamp. For a stamp at 10.0 it comes at the 11.9 check.
        if (now - _tutorialDoneSeen > 1.8f)
        {
            // The card has shown its "Done!" a moment; then it moves on.
            _tutorialDoneSeen = -1f;
            C.UpdateTutorial();
            if (!C.TutorialActive) Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu.");
        }
    }

    /// <summary>The offer, asked once, just after a campaign newly begins.</summary>
    internal void DrawTutorialPrompt(float w, float h)
    {
        Dim(w, h);
        const float line = 600f;
        // The same text and the same 600 width are measured here and drawn below, so the label
        // fits exactly.
        float extra = _label.CalcHeight(new GUIContent("The tutorial runs alongside your campaign. A card on the map says what to try next and moves on when you have done it; skip anything you already know. Its parts: the basics, battles, sieges, joining a kingdom, the arena, horses, smithing, trade, your clan, quests and family. You can start it later from the Escape menu or the start screen."), line);
        // The card height is 132 for the heading, plus the text, plus 150 for the
        // button row.
        var r = Center(w, h, 680f, 132f + extra + 150f);
        Document(r, PaperKind.Missive);
        PanelHeading(r, "Optional", "Would you like a tutorial?", "Short guided parts: choose only the ones you want.");
        GUI.Label(new Rect(r.x + 40, r.y + 132, line, extra), "The tutorial runs alongside your campaign. A card on the map says what to try next and moves on when you have done it; skip anything you already know. Its parts: the basics, battles, sieges, joining a kingdom, the arena, horses, smithing, trade, your clan, quests and family. You can start it later from the Escape menu or the start screen.", _label);
        float bby = r.y + 132 + extra + 26;
        // Buttons start at 40, 236 and 432, which leaves a 16-pixel gap after each 180-wide
        // button.
        if (IconButton(new Rect(r.x + 40, bby, 180, 46), UiIcon.Check, "Yes", "Choose the parts you want.", true, true)) OpenTutorialChooser();
        if (IconButton(new Rect(r.x + 236, bby, 180, 46), UiIcon.Close, "No", "Not now. The Escape menu has it whenever you want it.", true, false))
        { _tutorialPromptOpen = false; Announce("No tutorial. You can start it any time from the Escape menu."); }
        // Sets the NeverAsk entry that TutorialTick reads before it opens the offer again.
        if (IconButton(new Rect(r.x + 432, bby, 208, 46), UiIcon.Stop, "No, never ask", "Don't ask again for new campaigns (Tutorial → NeverAsk in the plugin settings). It stays in the Escape menu.", true, false))
        { _tutorialPromptOpen = false; _p.CfgTutorialNeverAsk.Value = true; Announce("You won't be asked again. The tutorial stays in the Escape menu and on the start screen."); }
        PanelFooter(r);
    }

    /// <summary>The chooser: every part numbered in the order it runs, ticked independently, each with what it does.</summary>
    internal void DrawTutorialChooser(float w, float h)
    {
        var chapters = Campaign.TutorialChapters;
        bool inCampaign = Screen == UiScreen.Map && C != null;
        Dim(w, h);
        // Two columns of 70-pixel rows. Eleven chapters take ceil(5.5) = 6 rows, so 128 + 420 +
        // 112 = 660, capped at h - 40.
        var r = Center(w, h, 860f, Mathf.Min(h - 40f, 128f + Mathf.Ceil((float)chapters.Count / 2) * 70f + 112f));
        Document(r, PaperKind.Missive);
        PanelHeading(r, "Tutorial", "Choose the parts", inCampaign ? "They run in this campaign, in this order. Skip any step you know already." : "Start a new campaign with them, or carry on your latest one.");
        const float gap = 12f;
        float x = r.x + 32f, y = r.y + 128f;
        // For the 860-wide card this is (860 - 64 - 12) / 2 = 392 per column.
        float colW = (r.width - 64f - gap) / 2f;
        for (int i = 0; i < chapters.Count; i++)
        {
            var chapter = chapters[i];
            // Even indices go in the left column and odd ones in the right, one row per pair.
            // Index 5 goes right, two rows down, at y + 140.
            var box = new Rect(x + (i % 2) * (colW + gap), y + (i / 2) * 70f, colW, 62f);
            bool picked = _tutorialPicks.Contains(chapter.Id);
            // Done may be null, and the == true comparison treats that as not done.
            bool was = inCampaign && C.State.Tutorial != null && C.State.Tutorial.Done?.Contains(chapter.Id) == true;
            Surface(box, picked);
            if (picked) Fill(new Rect(box.x + 2, box.y + 6, 4, box.height - 12), UiSkin.Vermilion);
            bool over = GUI.enabled && box.Contains(Event.current.mousePosition);
            // An invisible button covers the whole box, so a click anywhere toggles the chapter,
            // and its tooltip carries the summary.
            if (GUI.Button(box, new GUIContent("", chapter.Summary + (was ? "\nYou have done this part." : "") + (picked ? "\nClick to leave it out." : "\nClick to choose it.")), GUIStyle.none)) { PlayUi(UiSound.Click); if (picked) _tutorialPicks.Remove(chapter.Id); else _tutorialPicks.Add(chapter.Id); }
            Icon(new Rect(box.x + 16, box.y + 19, 24, 24), picked ? UiIcon.Check : ChapterIcon(chapter), picked || over ? UiSkin.Vermilion : Muted);
            float tx = box.x + 54f, tw = box.width - 66f;
            // The numbering follows list order, which is the order the chapters run in. The
            // no-wrap styles are made once and kept.
            GUI.Label(new Rect(tx, box.y + 8, tw, 24), FitLine(((i + 1) + ". " + chapter.Name + (was ? " (done)" : "")), _tutorialLine ?? (_tutorialLine = NoWrap(_label)), tw), _tutorialLine);
            GUI.Label(new Rect(tx, box.y + 34, tw, 22), FitLine(chapter.Summary, _tutorialSmallLine ?? (_tutorialSmallLine = NoWrap(_small)), tw), _tutorialSmallLine);
        }
        float by = r.yMax - 78;
        if (IconButton(new Rect(r.x + 32, by, 104, 44), UiIcon.Plus, "All", "Choose every part.", true, false)) foreach (var c in chapters) _tutorialPicks.Add(c.Id);
        if (IconButton(new Rect(r.x + 144, by, 104, 44), UiIcon.Minus, "None", "Clear the choice.", true, false)) _tutorialPicks.Clear();
        // Picks are collected in chapter order, not click order, so the tutorial runs in the
        // listed sequence whatever order they were ticked.
        var picks = chapters.Where(c => _tutorialPicks.Contains(c.Id)).Select(c => c.Id).ToList();
        bool any = picks.Count > 0;
        if (inCampaign)
        {
            // The tooltip reads picks[0] only when any is true, so it never indexes an empty list.
            if (IconButton(new Rect(r.xMax - 420, by, 200, 44), UiIcon.Play, "Begin", any ? "Start with " + Campaign.TutorialChapters.First(c => c.Id == picks[0]).Name.ToLowerInvariant() + "." : "Choose at least one part.", any, true))
            {
                // Leaving out only the part under way skips it, as the card's Parts button offers;
                // any other choice starts the chosen parts afresh.
                var running = C.State.Tutorial;
                CommandResult r2 = CommandResult.Success("");
                if (C.TutorialActive && picks.SequenceEqual(running.Chapters.Where(id => id != running.Chapter))) C.SkipTutorialChapter();
                else r2 = C.StartTutorial(picks);
                // Clearing the stamp keeps a pause left over from an earlier tutorial from moving
                // the new one on.
                _tutorialChooserOpen = false; _tutorialDoneSeen = -1f;
                if (!r2.Ok) Announce(r2.Message);
            }
        }
        else
        {
            // From the start screen nothing exists yet: the chosen parts wait for whatever the
            // player does next, and run once the campaign is reachable.
            var latest = PanelsPanel.SaveList().FirstOrDefault(s => s.Readable);
            // Only readable saves count, and the button stays disabled without one or without any
            // pick.
            if (IconButton(new Rect(r.x + 260, by, 172, 44), UiIcon.Load, "Latest save", latest == null ? "No saved campaign yet." : "Carry on " + latest.Header.PlayerName + "'s campaign with the tutorial.", any && latest != null, false))
            {
                // The picks are set before the load, so a campaign that loads straight away finds
                // them waiting for TutorialTick.
                PendingTutorialChapters = picks; _tutorialChooserOpen = false;
                // A refused load should not leave the choice waiting for a campaign it is not heading into.
                if (!_p.LoadCampaign(latest.Slot)) PendingTutorialChapters = null;
            }
            // The picks wait in PendingTutorialChapters until the new campaign reaches the map.
            if (IconButton(new Rect(r.xMax - 420, by, 200, 44), UiIcon.Plus, "New campaign", "Make a character and begin; the tutorial starts once you reach the map.", any, true))
            { _tutorialChooserOpen = false; OpenNewCharacterCreator(); PendingTutorialChapters = picks; }
        }
        if (IconButton(new Rect(r.xMax - 212, by, 180, 44), UiIcon.Close, "Cancel", "Back. [Esc]", true, false)) _tutorialChooserOpen = false;
        var e = Event.current;
        // Escape is checked after the buttons, and the event is used so it does not also reach
        // screens underneath.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { _tutorialChooserOpen = false; e.Use(); }
    }

    /// <summary>A copy of a label style that does not wrap and is clipped at its width.</summary>
    internal static GUIStyle NoWrap(GUIStyle style) { return new GUIStyle(style) { wordWrap = false, clipping = TextClipping.Clip }; }

    /// <summary>The longest prefix of `text` that still fits `width` in `style`, ending in an ellipsis when it had to shorten. The cut is cached per font size, width and line, since these labels are redrawn every frame.</summary>
    internal string FitLine(string text, GUIStyle style, float width)
    {
        text = text ?? "";
        // The width is cut to an integer in the key, so sizes that differ only in fractions share
        // one entry.
        string key = style.fontSize + "|" + (int)width + "|" + text;
        string cut;
        if (_fitLines.TryGetValue(key, out cut)) return cut;
        return _fitLines[key] = FitLineNow(text, style, width);
    }

    static string FitLineNow(string text, GUIStyle style, float width)
    {
        // Text that already fits comes back whole, without an ellipsis.
        if (style.CalcSize(new GUIContent(text)).x <= width) return text;
        // Binary search on the prefix length: lo is always a length known to fit with its
        // ellipsis, and hi is the longest length still possible.
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps the loop moving when hi = lo + 1. For ten characters where six
            // fit, mid goes 5, 8, 6, 7 and ends at lo = 6.
            int mid = (lo + hi + 1) / 2;
            if (style.CalcSize(new GUIContent(text.Substring(0, mid).TrimEnd(' ', ',') + "…")).x <= width) lo = mid; else hi = mid - 1;
        }
        // Trailing spaces and commas are trimmed before the ellipsis. If not even one character
        // fits, the result is the ellipsis alone.
        return text.Substring(0, lo).TrimEnd(' ', ',') + "…";
    }

    /// <summary>The floating card: what to do now, progress, and Back/Next/Skip.</summary>
    internal void DrawTutorialCard(float w, float h)
    {
        // Cleared first, so any early return leaves TutorialCardOver false and the map gets the
        // click.
        _tutorialCardRect = default;
        if (C == null || !C.TutorialActive || TutorialDialogOpen) return;
        TutorialView view = C.TutorialView();
        if (!view.Active || view.Title.Length == 0) return;
        var chapter = Campaign.TutorialChapters.FirstOrDefault(c => c.Id == view.ChapterId);
        // A settlement menu pushes the card aside when the margin beside its 1100 width is under
        // 400. At w = 1600 the margin is 250, so it is pushed; at 1900 the margin is 400, so it is
        // not.
        bool pushMenuOver = ModalOpenBesidesSettlement() || (SettlementMenuOpen && (w - 1100f) / 2f < 400f);
        // The card sits 150 below the map top while a quest is tracked, to clear its notice, and
        // 80 below otherwise.
        float clanTop = _mapRect.y + (C.TrackedQuest != null ? 150f : 80f);
        if (view.Minimised || pushMenuOver)
        {
            // A single line: at the bottom when a menu covers the map, otherwise where the card sits.
            var r = pushMenuOver ? new Rect(14f, h - 58f, 440f, 44f) : new Rect(_mapRect.x + 14f, clanTop, 380f, 44f);
            Document(r, PaperKind.Note);
            Icon(new Rect(r.x + 12, r.y + 11, 22, 22), view.Done ? UiIcon.Check : ChapterIcon(chapter), view.Done ? Brass : Muted);
            string line = (view.Done ? "Done: " : "") + view.Title + (view.Hint.Length > 0 && !view.Done ? " · " + view.Hint : "");
            GUIStyle small = _tutorialSmallLine ?? (_tutorialSmallLine = NoWrap(_small));
            // The narrower line on the map leaves room for the expand button.
            float lineW = r.width - (pushMenuOver ? 52 : 88);
            // The full step text goes in the tooltip, since the line itself is shortened.
            GUI.Label(new Rect(r.x + 40, r.y + 11, lineW, 24), new GUIContent(FitLine(line, small, lineW), view.Text), small);
            if (!pushMenuOver)
            {
                _tutorialCardRect = r;
                if (IconButton(new Rect(r.xMax - 42, r.y + 7, 32, 30), UiIcon.Plus, "", "Show the tutorial card.", true, false)) C.SetTutorialMinimised(false);
            }
            return;
        }
        float bodyH = _small.CalcHeight(new GUIContent(view.Text), 388f);
        string hint = view.Done ? "Done!" : view.Hint;
        // A hint is at least 24 high, plus 6 spacing. With no hint and the step not done, this
        // area takes no space.
        float hintH = hint.Length > 0 ? Mathf.Max(24f, _italic.CalcHeight(new GUIContent(hint), 362f)) + 6f : 0f;
        // It sits on the left of the map, below the quest notice.
        var box = new Rect(_mapRect.x + 14f, clanTop, 420f, 116f + bodyH + hintH + 44f);
        // Kept clear of the bottom of the map.
        if (box.yMax > _mapRect.yMax - 120f) box.y = Mathf.Max(_mapRect.y + 60f, _mapRect.yMax - 120f - box.height);
        _tutorialCardRect = box;
        Document(box, PaperKind.Note);
        Icon(new Rect(box.x + 14f, box.y + 14f, 22, 22), ChapterIcon(chapter), Brass);
        GUIStyle smallLine = _tutorialSmallLine ?? (_tutorialSmallLine = NoWrap(_small));
        GUI.Label(new Rect(box.x + 42, box.y + 12, box.width - 130, 24), FitLine(view.ChapterName + " · step " + view.StepNumber + " of " + view.StepCount + (view.ChapterCount > 1 ? " · part " + view.ChapterNumber + " of " + view.ChapterCount : ""), smallLine, box.width - 130), smallLine);
        // Minimise and close return at once, so the rest of the card is not drawn from a view that
        // is no longer current.
        if (IconButton(new Rect(box.xMax - 36 - 44, box.y + 8, 32, 30), UiIcon.Minus, "", "Make the card small.", true, false)) { C.SetTutorialMinimised(true); return; }
        if (IconButton(new Rect(box.xMax - 44, box.y + 8, 32, 30), UiIcon.Close, "", "Close the tutorial. Start it again from the Escape menu.", true, false))
        { C.StopTutorial(); Announce("Tutorial closed. The Escape menu can start it again."); return; }
        float ty = box.y + 44f;
        GUI.Label(new Rect(box.x + 16, ty, box.width - 32, 30), FitLine(view.Title, _tutorialHeadingLine ?? (_tutorialHeadingLine = NoWrap(_heading)), box.width - 32), _tutorialHeadingLine);
        ty += 34f;
        GUI.Label(new Rect(box.x + 16, ty, box.width - 32, bodyH), view.Text, _small); ty += bodyH + 6f;
        if (hintH > 0)
        {
            Icon(new Rect(box.x + 16, ty + 3, 20, 20), view.Done ? UiIcon.Check : UiIcon.Spark, view.Done ? Brass : Rubric);
            GUI.Label(new Rect(box.x + 42, ty, box.width - 58, hintH - 6f), hint, _italic); ty += hintH;
        }
        // Moving on: Back steps back, Skip or Next moves on, and a practice step has its own button.
        ty = box.yMax - 52;
        float bx = box.x + 14f;
        // Back is disabled only at the first step of the first chapter.
        bool atFirst = view.ChapterNumber <= 1 && view.StepNumber <= 1;
        if (IconButton(new Rect(bx, ty, 40, 36), UiIcon.Back, "", "The step before.", !atFirst, false)) { C.TutorialBack(); _tutorialDoneSeen = -1f; }
        bx += 46;
        bool last = view.StepNumber >= view.StepCount;
        // The button says Next on manual or done steps and Skip otherwise. Either way TutorialNext
        // moves on, and the stamp is cleared so the pause in TutorialTick does not carry over.
        if (IconButton(new Rect(bx, ty, 88, 36), UiIcon.Forward, view.Manual || view.Done ? "Next" : "Skip", view.Manual ? "On to the next step." + (last ? " (The end of this part.)" : "") : "Skip this step; you can come back to it.", true, view.Manual || view.Done))
        { C.TutorialNext(); _tutorialDoneSeen = -1f;
            if (!C.TutorialActive) Announce("Tutorial finished. Start it again, or choose other parts, from the Escape menu."); return; }
        bx += 94;
        if (view.Practice.Length > 0)
        {
            // A practice fight is allowed only when the database and developer scene are ready and
            // no battle is running.
            bool fightReady = TabsAdapter.DatabaseReady && _p.DeveloperSceneReady && _p.ActiveBattle == null;
            string label = view.Practice == "siege" ? "Practice siege" : "Practice fight";
            if (IconButton(new Rect(bx, ty, 144, 36), view.Practice == "siege" ? UiIcon.Siege : UiIcon.Swords, label, fightReady ? "A throwaway fight; your campaign is set aside, unchanged, until it's over." : "TABS is still loading; try again in a moment.", fightReady, true))
            { if (!_p.StartPractice(view.Practice) && !string.IsNullOrEmpty(_p.Notice)) Announce(_p.Notice); return; }
            bx += 176;
        }
        else if (view.TargetId.Length > 0)
        {
            if (IconButton(new Rect(bx, ty, 140, 36), UiIcon.Map, "Show me", "Centre the map on " + (C.State.Settlements.Get(view.TargetId)?.Name ?? "it") + ". Right-click it to go there.", true, false)) Focus(view.TargetId); bx += 146;
        }
        if (IconButton(new Rect(box.xMax - 106, ty, 92, 36), UiIcon.Book, "Parts", "Choose other parts, or skip this one.", true, false)) OpenTutorialChooser();
        // The marker is drawn only on repaint, so layout and input passes do not draw it again.
        if (view.TargetId.Length > 0 && Event.current.type == EventType.Repaint) DrawTutorialTargetMarker(view.TargetId);
    }

    /// <summary>The pointing arrow over the tutorial's target on the map, bobbing just above it.</summary>
    void DrawTutorialTargetMarker(string id)
    {
        Settlement s = C.State.Settlements.Get(id);
        if (s == null || _mapView == null) return;
        // WorldToScreen gives a point relative to the map. The map origin is added for drawing and
        // taken off again for the visibility test.
        Vector2 at = WorldToScreen(s.Position) + _mapRect.position;
        if (!MapPointVisible(at - _mapRect.position)) return;
        // The arrow bobs between 28 and 40 pixels above the settlement, one cycle about every 1.57
        // seconds.
        float bob = 34f + 6f * Mathf.Sin(Time.unscaledTime * 4.0f);
        Vector2 tip = new Vector2(at.x, at.y - bob);
        Matrix4x4 restore = GUI.matrix;
        // Turning the GUI matrix 90 degrees around the tip makes the Forward icon point down at
        // the settlement.
        GUIUtility.RotateAroundPivot(90f, tip);
        Icon(new Rect(tip.x - 14f, tip.y - 14f, 28, 28), UiIcon.Forward, Brass);
        // The saved matrix is put back so that everything drawn afterwards is not rotated.
        GUI.matrix = restore;
    }
}
}
