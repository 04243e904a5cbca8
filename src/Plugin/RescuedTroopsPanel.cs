namespace TabsBannerlord.Plugin;

using System;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

/// <summary>The battle report: a summary of every party that took part, and the troops freed in the
/// fight, who can be recruited for free or released. Any left when you continue go their own way.</summary>
internal sealed class RescuedTroopsPanel
{
  private readonly CampaignUi Ui;

  internal RescuedTroopsPanel(CampaignUi host) => this.Ui = host;

  private Campaign C => this.Ui.C;
  private BattleReport _displayedReport => this.Ui._displayedReport;
  private GUIStyle _heading => this.Ui._heading;
  private GUIStyle _label => this.Ui._label;
  private string _reportEncounterId => this.Ui._reportEncounterId;
  private int _reportTab => this.Ui._reportTab;
  private int _rescuedTroopQuantity => this.Ui._rescuedTroopQuantity;
  private GUIStyle _small => this.Ui._small;

  internal void PrepareReportView(BattleReport report)
  {
    // A repeat call with the same report keeps the player's tab, quantity and scroll. A new
    // report, or a changed encounter id on the same object, resets to Summary, quantity 1,
    // scrolled to the top, with no feedback showing.
    if (ReferenceEquals(this._displayedReport, report) && this._reportEncounterId == report.EncounterId) return;
    this.Ui._displayedReport = report;
    this.Ui._reportEncounterId = report.EncounterId;
    this.Ui._reportTab = 0;
    this.Ui._rescuedTroopQuantity = 1;
    this.Ui._reportScroll = this.Ui._rescuedTroopScroll = Vector2.zero;
    this.Ui._panelFeedbackUntil = 0;
  }
  internal void DrawReportTabs(Rect r, BattleReport report)
  {
    int rescued = report.RescuedTroops?.TotalTroops ?? 0;
    if (this.Ui.TabButton(new Rect(r.x + 24, r.y + 170, 172, 36), UiIcon.Chronicle, "Summary",
      @"Battle participants, casualties, prisoners, loot and experience.", true, this._reportTab == 0)) this.Ui._reportTab = 0;
    if (this.Ui.TabButton(new Rect(r.x + 206, r.y + 170, 204, 36), UiIcon.Recruit, "Rescued " + rescued,
      @"Freed troops join for free. Any left when you continue go their own way.", true, this._reportTab == 1)) this.Ui._reportTab = 1;
    // Room is never negative, even when the party is over its limit, and is 0 with no player
    // party.
    var player = this.C.State.PlayerParty; var room = player == null ? 0 : Math.Max(0, this.C.PartySizeLimit(player) - player.Troops.TotalTroops);
    this.Ui.IconValue(new Rect(r.x + 444, r.y + 175, 230, 26), UiIcon.Party, room.ToString(), "Free places in your warband. Wounded ones need a place too.");
    this.Ui.IconValue(new Rect(r.x + 702, r.y + 175, 230, 26), UiIcon.Recruit, report.RescuedRecruited.ToString(), "Rescued troops recruited from this battle");
    this.Ui.IconValue(new Rect(r.x + 960, r.y + 175, 230, 26), UiIcon.Retreat, report.RescuedReleased.ToString(), "Rescued troops released from this battle");
  }
  internal void DrawReportSummary(Rect body, BattleReport report)
  {
    var text = string.Join("\n", report.Lines);
    // With no lines the text block takes no height and the table starts at the top. The 26 adds a
    // margin below the text, and the label is drawn 14 shorter.
    var textHeight = string.IsNullOrEmpty(text) ? 0 : this._label.CalcHeight(new GUIContent(text), 1136) + 26;
    // The header takes 48 and each party row 64. For example, 3 parties with no text need 48 + 3 ×
    // 64 = 240.
    var tableHeight = textHeight + 48 + report.Parties.Count * 64;
    this.Ui._reportScroll = GUI.BeginScrollView(body, this.Ui._reportScroll, new Rect(0, 0, 1168, Math.Max(body.height, tableHeight)));
    if (textHeight > 0) GUI.Label(new Rect(12, 0, 1136, textHeight - 14), text, this._label);
    // Columns, widths, headers and icons are matched by index. Column 0 holds the party name, so
    // values[i] goes in column i + 1.
    float[] columns = [12, 276, 366, 452, 538, 630, 722, 814, 914, 1044],
            widths = [252, 82, 78, 78, 84, 84, 84, 92, 122, 110];
    string[] headers = ["PARTICIPANT", "Fought", "Reserve", "Killed", "Wounded", "Captured", "Escaped", "Prisoners", "Loot", "XP"];
    var icons = new UiIcon[] { UiIcon.Party, UiIcon.Sword, UiIcon.Clock, UiIcon.Skull, UiIcon.Health, UiIcon.Prisoners, UiIcon.Retreat, UiIcon.Prisoners, UiIcon.Gold, UiIcon.Upgrade };
    GUI.Label(new Rect(columns[0], textHeight, widths[0], 28), headers[0], this._small);
    for (var i = 1; i < headers.Length; i++)
      this.Ui.Icon(new Rect(columns[i] + 8, textHeight, 25, 25), icons[i], this.Ui.Muted, headers[i]);
    var y = textHeight + 38;
    // Sorting by side keeps each side's parties together.
    foreach (var p in report.Parties.OrderBy(p => p.Side))
    {
      this.Ui.Surface(new Rect(0, y, 1168, 56), false);
      GUI.Label(new Rect(columns[0], y + 5, widths[0], 25), new GUIContent(CampaignUi.Trim(p.PartyName, 31), p.PartyName), this._label);
      GUI.Label(new Rect(columns[0], y + 30, widths[0], 22), p.Side + (p.PartyId == this.C.State.PlayerPartyId ? " · Your party" : "") + (p.Destroyed ? " · Destroyed" : ""), this._small);
      string[] values = [p.Fought.ToString(), p.Reserve.ToString(), p.Killed.ToString(), p.Wounded.ToString(), p.Captured.ToString(), p.Escaped.ToString(),
        p.PrisonersTaken.ToString(), p.Loot.ToString("N0"), (p.Xp + p.HeroXp).ToString("N0")];
      for (var i = 0; i < values.Length; i++)
      {
        var tip = i == values.Length - 1 ? $"Troops: {p.Xp:N0} XP\nHeroes: {p.HeroXp:N0} XP from battle participation" : "";
        GUI.Label(new Rect(columns[i + 1], y + 16, widths[i + 1], 28), new GUIContent(values[i], tip), this._label);
      }
      y += 64;
    }
    GUI.EndScrollView();
  }
  internal void DrawRescuedTroops(Rect body, BattleReport report)
  {
    var quantities = new[] { 1, 5, 10 };
    for (var i = 0; i < quantities.Length; i++)
    {
      var r = new Rect(body.x + i * 60, body.y, 50, 32);
      if (this.Ui.Button(r, quantities[i].ToString(), true, this._rescuedTroopQuantity == quantities[i])) this.Ui._rescuedTroopQuantity = quantities[i];
      this.Ui.Hint(r, $"Recruit or release {quantities[i]} troops at a time.");
    }
    this.Ui.Icon(new Rect(body.xMax - 30, body.y + 4, 24, 24), UiIcon.Help, this.Ui.Muted, "Healthy ones join first, then the wounded, wounds and experience and all. Recruit fit takes as many of this type as you have room for. Normal wages after that.");
    // A null roster counts as empty, and stacks with no troops left get no row.
    var stacks = (report.RescuedTroops ?? new TroopRoster()).Stacks.Where(s => s.Total > 0).ToList();
    var list = new Rect(body.x, body.y + 44, body.width, body.height - 44);
    // Rows are 92 high with an 8 gap, so 100 apiece.
    var listHeight = Math.Max(list.height, stacks.Count * 100);
    // Clamp first so that after rows are recruited or released, the view cannot be left scrolled
    // past the end of a shorter list.
    this.Ui._rescuedTroopScroll.y = Mathf.Clamp(this.Ui._rescuedTroopScroll.y, 0, Math.Max(0, listHeight - list.height));
    this.Ui._rescuedTroopScroll = GUI.BeginScrollView(list, this.Ui._rescuedTroopScroll, new Rect(0, 0, 1168, listHeight));
    if (stacks.Count == 0)
    {
      this.Ui.Icon(new Rect(552, 62, 56, 56), UiIcon.Check, this.Ui.Muted, null);
      GUI.Label(new Rect(396, 134, 400, 32), @"No troops awaiting a decision", this._heading);
    }
    var rowY = 0f;
    foreach (var stack in stacks) { this.DrawRescuedTroopRow(new Rect(0, rowY, 1168, 92), report, stack); rowY += 100; }
    GUI.EndScrollView();
  }
  internal void DrawRescuedTroopRow(Rect r, BattleReport report, TroopStack stack)
  {
    this.Ui.Surface(r, false);
    var unit = this.C.UnitDef(stack.UnitId);
    this.Ui.Icon(new Rect(r.x + 16, r.y + 10, 28, 28), this.Ui.UnitIcon(stack.UnitId), this.Ui.Brass);
    GUI.Label(new Rect(r.x + 60, r.y + 10, 366, 28), new GUIContent(CampaignUi.Trim(unit?.Name ?? stack.UnitId, 38), unit?.Name ?? stack.UnitId), this._heading);
    this.Ui.IconValue(new Rect(r.x + 444, r.y + 12, 202, 26), UiIcon.Shield, stack.Healthy.ToString(), "Healthy rescued troops");
    this.Ui.IconValue(new Rect(r.x + 664, r.y + 12, 202, 26), UiIcon.Health, stack.Wounded.ToString(), "Wounded. They join as they are and heal with you.");
    this.Ui.IconValue(new Rect(r.x + 884, r.y + 12, 268, 26), UiIcon.Upgrade, stack.Xp.ToString("N0"), "Shared experience. Recruits bring their share.");
    var buttons = r.y + 48;
    // An empty reason means the action is allowed. Any other text both disables the button and
    // becomes its tooltip.
    var blocker = this.C.RescuedTroopRecruitmentReason(report.EncounterId, stack.UnitId, this._rescuedTroopQuantity);
    if (this.Ui.IconButton(new Rect(r.x + 16, buttons, 202, 34), UiIcon.Recruit, "Recruit " + this._rescuedTroopQuantity, blocker.Length > 0 ? blocker : "Take this many. No fee; normal wages.", blocker.Length == 0))
      this.Ui.CommandFeedback(this.C.RecruitRescuedTroops(report.EncounterId, stack.UnitId, this._rescuedTroopQuantity));
    var player = this.C.State.PlayerParty; var room = player == null ? 0 : Math.Max(0, this.C.PartySizeLimit(player) - player.Troops.TotalTroops);
    // Fit is the smaller of the stack and the free room, so a stack of 12 with room for 5 gives 5.
    // The check uses at least 1 so a reason can still be shown when there is no room, while fits
    // of 0 keeps the button disabled.
    var fits = Math.Min(stack.Total, room); var fitBlocker = this.C.RescuedTroopRecruitmentReason(report.EncounterId, stack.UnitId, Math.Max(1, fits));
    if (this.Ui.IconButton(new Rect(r.x + 230, buttons, 222, 34), UiIcon.Party, "Recruit fit " + fits,
      fitBlocker.Length > 0 ? fitBlocker : $"Take {fits} of this type, as many as there's room for.", fits > 0 && fitBlocker.Length == 0))
      this.Ui.CommandFeedback(this.C.RecruitRescuedTroops(report.EncounterId, stack.UnitId, fits));
    var releaseBlocker = this.C.RescuedTroopReleaseReason(report.EncounterId, stack.UnitId, this._rescuedTroopQuantity);
    if (this.Ui.IconButton(new Rect(r.x + 464, buttons, 202, 34), UiIcon.Retreat, "Release " + this._rescuedTroopQuantity, releaseBlocker.Length > 0 ? releaseBlocker : "Let them go. You won't get another chance.", releaseBlocker.Length == 0))
      this.Ui.CommandFeedback(this.C.ReleaseRescuedTroops(report.EncounterId, stack.UnitId, this._rescuedTroopQuantity));
  }
}
