namespace TabsBannerlord.Plugin;

using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

/// <summary>Talking to a hero or a townsperson: a portrait, the lines said, and the things to say
/// back. Number keys pick an option and Escape leaves.</summary>
internal sealed class ConversationPanel
{
  private readonly CampaignUi Ui;
  private readonly BarterPanel _barter;

  internal ConversationPanel(CampaignUi host)
  {
    this.Ui = host;
    this._barter = new BarterPanel(host);
  }

  private Campaign C => this.Ui.C;
  private GUIStyle _button => this.Ui._button;
  private GUIStyle _eyebrow => this.Ui._eyebrow;
  private GUIStyle _heading => this.Ui._heading;
  private GUIStyle _label => this.Ui._label;
  private BannerlordPlugin _p => this.Ui._p;
  private float _scale => this.Ui._scale;
  private GUIStyle _small => this.Ui._small;
  private Conversation? _talk => this.Ui._talk;
  private GUIStyle? _talkLine => this.Ui._talkLine;
  private GUIStyle? _talkOption => this.Ui._talkOption;
  private GUIStyle? _talkPlayer => this.Ui._talkPlayer;
  private HeroPreview? _talkPreview => this.Ui._talkPreview;
  private string _talkPreviewHeroId => this.Ui._talkPreviewHeroId;
  private List<(string Text, float Until, string? Action)> _toasts => this.Ui._toasts;

  /// <summary>
  /// A conversation counts as open exactly while a talk is held.
  /// </summary>
  internal bool ConversationOpen => this._talk != null;
  internal bool OpenConversation(string heroId)
  {
    if (this.C == null) return false;
    var talk = this.C.StartConversation(heroId);
    // If the talk cannot start, the reason is shown and any current state is left as it is.
    if (talk == null) { this.Ui.CommandFeedback(CommandResult.Fail(this.C.TalkReason(heroId))); return false; }
    this.Ui._talk = talk;
    this.Ui.CloseNamePrompt();
    this.Ui.PlayUi(UiSound.Click);
    return true;
  }
  /// <summary>Open a talk with one of the town's people, chosen by role and person.</summary>
  internal void OpenTownConversation(string role, int person)
  {
    if (this.C == null) return;
    this.Ui._talk = this.C.StartTownConversation(role, person);
    this.Ui.PlayUi(UiSound.Click);
  }
  internal void EndConversation()
  {
    // The guard makes a second call do nothing, so the battle hears the town conversation end only
    // once per open talk.
    if (this._talk == null) return;
    this.Ui._talk = null;
    this._p.ActiveBattle?.TownConversationEnded();
  }
  internal void DisposeTalkPreview()
  {
    this._talkPreview?.Dispose();
    this.Ui._talkPreview = null;
    // Clearing the id makes the next portrait call ResetView on the new preview.
    this.Ui._talkPreviewHeroId = "";
  }
  internal void EnsureTalkStyles()
  {
    // All three styles are built together, so checking one of them shows whether the rest exist.
    if (this._talkOption != null) return;
    this.Ui._talkOption = new(this._button) { alignment = TextAnchor.MiddleLeft, fontSize = 15, padding = new(14, 10, 4, 4) };
    this.Ui._talkLine = new(this._label) { fontSize = 17, wordWrap = true };
    this.Ui._talkPlayer = new(this._small) { fontSize = 14, fontStyle = FontStyle.Italic, wordWrap = true };
  }
  internal void DrawConversation(float w, float h, bool inPerson)
  {
    if (this._talk is not { } talk) return;
    this.EnsureTalkStyles();
    var e = Event.current;
    if (e.type == EventType.KeyDown)
    {
      // While a deal is open and the talk still going, Escape clears the result and closes only
      // the barter. Otherwise it ends the talk. The key is used up either way.
      if (e.keyCode == KeyCode.Escape) { e.Use(); if (talk.Barter is { } aw && !talk.Ended) { aw.Result = ""; this.C.CloseBarter(talk); } else this.EndConversation(); return; }
      // 1 to 9 pick the numbered options.
      var i = (int)e.keyCode is >= (int)KeyCode.Alpha1 and <= (int)KeyCode.Alpha9 ? (int)e.keyCode - (int)KeyCode.Alpha1
            : (int)e.keyCode is >= (int)KeyCode.Keypad1 and <= (int)KeyCode.Keypad9 ? (int)e.keyCode - (int)KeyCode.Keypad1 : -1;
      // Number keys do nothing while a barter is open. Once the talk has ended, any number leaves,
      // matching "Leave [1]". A disabled or missing option still uses up the key.
      if (i >= 0 && talk.Barter == null) { e.Use(); if (talk.Ended) this.EndConversation(); else if (i < talk.Options.Count && talk.Options[i].Enabled) this.Choose(talk, talk.Options[i].Id); return; }
    }
    // The screen is dimmed only when there is no live scene behind.
    if (!inPerson) this.Ui.Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, 0.35f));
    // The panel is at most 360 high, or 42% of the screen. A height of 600 gives 252.
    var panelH = Mathf.Min(360, h * 0.42f);
    var panel = new Rect(0, h - panelH, w, panelH);
    this.Ui.Document(new Rect(14, panel.y + 4, w - 28, panelH - 16), PaperKind.Missive);
    var x = 32f;
    // With a live scene behind this, the speaker is in it: no second portrait to glance across to.
    var speaker = talk.HeroId.Length > 0 ? this.C.State.Heroes.Get(talk.HeroId) : null;
    if (!inPerson)
    {
      var portrait = new Rect(x, panel.y + 18, 230, panelH - 36);
      this.DrawTalkPortrait(portrait, speaker, talk);
      x = portrait.xMax + 24;
    }
    // Text gets at least 320 wide. For example, w = 1920 and x = 286 gives 998.4 − 286 = 712.4.
    var innerW = Mathf.Max(320, w * 0.52f - x);
    var clan = speaker == null ? null : this.C.State.Clans.Get(speaker.ClanId);
    GUI.Label(new Rect(x, panel.y + 16, innerW, 30), talk.Name, this._heading);
    // The relation is shown only for other clans and only while the talk goes on. A clan is found
    // only when there is a speaker.
    GUI.Label(new Rect(x, panel.y + 46, innerW, 22), talk.Title + (clan != null && speaker.ClanId != this.C.State.PlayerClanId && !talk.Ended ? this.RelationWord(speaker) : ""), this._small);
    var y = panel.y + 78;
    if (talk.Persuasion is { Finished: false } persuasion) { this.DrawPersuasion(new Rect(x, y, innerW, 40), persuasion); y += 48; }
    if (talk.PlayerLine.Length > 0)
    {
      var said = "You: “" + talk.PlayerLine + "”";
      var h2 = this._talkPlayer!.CalcHeight(new GUIContent(said), innerW);
      GUI.Label(new Rect(x, y, innerW, h2), said, this._talkPlayer);
      y += h2 + 8;
    }
    foreach (var line in talk.Lines)
    {
      // Narration lines, meaning asides in brackets, songs and guard lines, stay unquoted.
      // Everything else is quoted speech.
      var shown = line.StartsWith("(", StringComparison.Ordinal) || line.StartsWith("♪", StringComparison.Ordinal) || line.StartsWith("A guard", StringComparison.Ordinal) || line.StartsWith("The guard", StringComparison.Ordinal) ? line : "“" + line + "”";
      var lineH = this._talkLine!.CalcHeight(new GUIContent(shown), innerW);
      GUI.Label(new Rect(x, y, innerW, lineH), shown, this._talkLine);
      y += lineH + 6;
    }
    // The note is kept inside the panel even when the lines run long.
    if (talk.Note.Length > 0) GUI.Label(new Rect(x, Mathf.Min(y + 4, panel.yMax - 30), innerW, 24), talk.Note, this._eyebrow);
    // Dealing takes the pane above the talk.
    if (talk.Barter != null && !talk.Ended) this._barter.Draw(new Rect(40, 24, w - 80, panel.y - 36), talk);
    var colX = x + innerW + 24;
    var colW = w - colX - 32;
    if (talk.Ended)
    {
      if (this.Ui.IconButton(new Rect(colX, panel.y + 24, Mathf.Min(260, colW), 42), UiIcon.Back, "Leave  [1]", "End the conversation. [Escape]", true, true)) this.EndConversation();
      return;
    }
    // With many options the rows and gaps shrink so they all fit.
    var gap = talk.Options.Count > 7 ? 4f : 6f;
    // Max(1, …) avoids dividing by zero. With a panel 360 high and 10 options (gap 4), 324 / 10 −
    // 4 = 28.4, just above the 28 floor.
    var rowH = Mathf.Clamp((panelH - 36) / Mathf.Max(1, talk.Options.Count) - gap, 28, 40);
    var total = talk.Options.Count * (rowH + gap);
    // The options are centred vertically, never closer than 18 to the panel top.
    var oy = panel.y + Mathf.Max(18, (panelH - total) / 2);
    for (var i = 0; i < talk.Options.Count; i++)
    {
      var o = talk.Options[i]; var r = new Rect(colX, oy + i * (rowH + gap), colW, rowH);
      // Restoring GUI.enabled keeps one disabled option from disabling every control after it.
      bool saved = GUI.enabled; GUI.enabled = saved && o.Enabled;
      // Only the first nine are numbered, to match the keys 1 to 9.
      var label = (i < 9 ? (i + 1) + ".  " : "") + o.Text;
      if (this.Ui.UiButton(r, new GUIContent(label, o.Enabled ? "" : o.Reason), this._talkOption!)) this.Choose(talk, o.Id);
      GUI.enabled = saved; if (!o.Enabled) this.Ui.Hint(r, o.Reason);
    }
  }
  /// <summary>A persuasion under way: what is asked, the tries left, one box per success needed,
  /// filled as progress is made, and the latest remark.</summary>
  internal void DrawPersuasion(Rect r, PersuasionSession s)
  {
    GUI.Label(new Rect(r.x, r.y, r.width, 20), $"Persuading them to {s.Request} · {s.RoundsLeft} {(s.RoundsLeft == 1 ? "try" : "tries")} left", this._small);
    // Boxes fill the width with 8 gaps, capped at 48. For example, 400 wide with 5 needed gives
    // (400 − 32) / 5 = 73.6, so 48 is used. Max(1, …) guards against a count of zero.
    var size = Mathf.Min(48, (r.width - 8 * (s.Required - 1)) / Mathf.Max(1, s.Required));
    for (var i = 0; i < s.Required; i++)
    {
      var box = new Rect(r.x + i * (size + 8), r.y + 22, size, 14);
      this.Ui.Fill(box, i < s.Progress ? CampaignUi.AnvilGold : new Color(0.2f, 0.16f, 0.12f, 0.6f));
      this.Ui.Outline(box, this.Ui.Edge);
    }
    // The latest remark sits to the right of the last box.
    if (s.History.Count > 0) GUI.Label(new Rect(r.x + s.Required * (size + 8) + 8, r.y + 18, r.width - s.Required * (size + 8) - 8, 22), s.History[^1], this._small);
  }
  internal string RelationWord(Hero hero)
  {
    var relation = this.C.ClanRelation(this.C.State.PlayerClanId, hero.ClanId);
    // Only positive values get a "+". Negatives carry their own sign, and zero is shown bare.
    return " · relation " + (relation > 0 ? "+" : "") + relation;
  }
  internal void Choose(Conversation talk, string optionId)
  {
    this.C.ChooseConversationOption(talk, optionId);
    // The toast lasts 4 seconds of unscaled time, so it still expires while the game is paused.
    if (talk.Note.Length > 0) this._toasts.Add((talk.Note, Time.unscaledTime + 4, null));
  }
  internal void DrawTalkPortrait(Rect r, Hero? hero, Conversation talk)
  {
    this.Ui.Surface(r, false);
    var clan = hero == null ? null : this.C.State.Clans.Get(hero.ClanId);
    if (clan != null) this.Ui.Fill(new Rect(r.x, r.y, r.width, 4), this.Ui.CachedHex(clan.Color));
    var image = new Rect(r.x + 6, r.y + 8, r.width - 12, r.height - 14);
    this.Ui.ViewBackdrop(image);
    if (hero == null)
    { this.Ui.Icon(new(image.center.x - 40, image.center.y - 40, 80, 80), talk.Role == "visit.guard" ? UiIcon.Lock : UiIcon.Hero, this.Ui.Brass); return; }
    this.Ui._talkPreview ??= new();
    // Switching heroes resets the preview's view. The same hero keeps it across frames.
    if (this._talkPreviewHeroId != hero.Id) { this.Ui._talkPreviewHeroId = hero.Id; this._talkPreview.ResetView(); }
    // Rendering only on Repaint avoids drawing once for each GUI event in a frame.
    if (Event.current.type == EventType.Repaint)
    {
      try
      {
        this._talkPreview.Show(this.C, hero, this.C.HeroBodySize(hero));
        // The texture is rendered at physical pixels, so it matches the UI scale.
        this._talkPreview.Render(Mathf.RoundToInt(image.width * this._scale), Mathf.RoundToInt(image.height * this._scale));
        if (this._talkPreview.Ready) GUI.DrawTexture(image, this._talkPreview.Texture, ScaleMode.ScaleAndCrop, false);
      }
      catch (Exception e) { BannerlordPlugin.Instance?.Log.LogWarning("[talk] portrait: " + e.Message); }
    }
    if (!this._talkPreview.Ready) this.Ui.Icon(new(image.center.x - 40, image.center.y - 40, 80, 80), UiIcon.Hero, this.Ui.Brass);
  }
}
