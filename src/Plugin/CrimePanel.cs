/*
 * Draws the crime screens of the campaign UI: the refused gate over the map, the underworld
 * section of a settlement, the two-click execute button and the overlays on crime fights. Each
 * draw method reads live values from the Campaign on every frame and holds no data of its own.
 * Styles, feedback fields and the execute-arming fields belong to the CampaignUi host, so all of
 * them are reached through it. A button that starts a fight hands a preparation closure to the
 * plugin's LaunchCrimeMission. If that launch fails, the plugin's Notice is shown as a failed
 * command result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The lawbreaking half of <see cref="CampaignUi"/>: the toll gate confrontation, the underworld and
/// the battle chrome over the fights it commands (the cinematic letterbox, the title and the
/// objective caption). Reads the game's theme through the host re-exports.
/// </summary>
internal sealed class CrimePanel
{
    /// <summary>
    /// The host owns all shared UI state. The forwarding properties below are read-only, so any
    /// write has to go through Ui directly, as DrawExecuteButton does.
    /// </summary>
    private readonly CampaignUi Ui;
    internal CrimePanel(CampaignUi host) => Ui = host;

    private Core.Campaign.Campaign C => Ui.C;
    private UiScreen Screen => Ui.Screen;
    private string _executeArmed => Ui._executeArmed;
    private float _executeArmedUntil => Ui._executeArmedUntil;
    private GUIStyle _eyebrow => Ui._eyebrow;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _label => Ui._label;
    private GUIStyle _mapLabel => Ui._mapLabel;
    private GUIStyle _muted => Ui._muted;
    private BannerlordPlugin _p => Ui._p;
    private GUIStyle _small => Ui._small;
    private List<(string Text, float Until, string Audio)> _toasts => Ui._toasts;

    /// <summary>
    /// Empty or null text is ignored. Otherwise the text sits in the panel feedback for 10 seconds
    /// of unscaled time and is queued as a toast with no audio for 8 seconds, so the toast clears
    /// first.
    /// </summary>
    internal void Announce(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Ui._panelFeedback = text;
        Ui._panelFeedbackUntil = Time.unscaledTime + 10f;
        _toasts.Add((text, Time.unscaledTime + 8f, null));
    }

    // ===== Crime: the toll gate, the underworld and the battle chrome =====

    /// <summary>
    /// The toll gate: a settlement's gate that refuses the player over their crimes or a war with its
    /// holder. Shown over the map while the player is not inside a settlement.
    /// </summary>
    internal bool CrimeGateOpen => C != null && Screen == UiScreen.Map && C.State.Player.Activity != PlayerActivity.InSettlement && C.CrimeGate() != null;

    /// <summary>
    /// The gate settlement is fetched again here and the method returns if there is none, so a
    /// stale CrimeGateOpen check cannot draw a blank missive.
    /// </summary>
    internal void DrawCrimeGate(float w, float h)
    {
        var s = C.CrimeGate();
        if (s is null) return;
        var r = Ui.Center(w, h, 640, 330);
        Ui.Document(r, PaperKind.Missive);
        Ui.DocTitle(new Rect(r.x + 70, r.y + 18, 540, 36), "The gate of " + s.Name, icon: s.Type == SettlementType.Town ? UiIcon.Town : UiIcon.Castle);
        var faction = C.CrimeFactionOf(s);
        var tier = C.CrimeTierWith(s);
        var warHere = C.State.AtWar(faction, C.State.FactionOf(C.State.PlayerClan));
        // The message is chosen in a set order: war with the holder first, then a tier of Outlaw
        // or above (gates shut), and otherwise the fine demand. This is why a player at war never
        // sees a fine quoted here.
        GUI.Label(new Rect(r.x + 24, r.y + 70, r.width - 48, 64), warHere
            ? s.Name + " is held by " + C.CrimeFactionName(faction) + ", your enemy. Its gates are shut to you."
            : tier >= CrimeTier.Outlaw
                ? C.CrimeFactionName(faction) + " holds you " + Campaign.CrimeTierName(tier).ToLowerInvariant() + ": the gates are shut to you."
                : "The guards know your face. " + C.CrimeFactionName(faction) + " wants " + C.CrimeFine(faction, false).ToString("N0") + " denars for your crimes before you may come in.", _label);
        GUI.Label(new Rect(r.x + 24, r.y + 132, r.width - 48, 22), "Criminal rating with " + C.CrimeFactionName(faction) + ": " + C.CrimeRating(faction).ToString("0") + " (" + Campaign.CrimeTierName(tier) + ")", _small);
        var by = r.y + 170;
        // At the gate the fine is always asked for with the disguise flag false, because the
        // player is outside and not disguised.
        var fine = C.CrimeFine(faction, false);
        var payReason = C.PayCrimeFineReason(s);
        // The button is drawn only when the fine is above zero. A non-empty reason string replaces
        // the description, and the flag after it is true only when that string is empty. The
        // campaign's PayCrimeFine result goes straight to command feedback.
        if (fine > 0 && Ui.IconButton(new Rect(r.x + 24, by, 286, 44), UiIcon.Gold, "Pay the fine · " + fine.ToString("N0"), payReason.Length > 0 ? payReason : "Wipe your record with " + C.CrimeFactionName(faction) + " clean and go in.", payReason.Length == 0, true))
            Ui.CommandFeedback(C.PayCrimeFine(s));
        var sneakReason = C.SneakInReason();
        // The sneak button is always drawn and shows SneakChance as a whole percentage, so 0.375
        // reads as 38%. Its availability follows the same empty-reason rule as the fine.
        if (Ui.IconButton(new Rect(r.x + 330, by, 286, 44), UiIcon.Scout, "Sneak in disguised · " + C.SneakChance(s).ToString("P0"), sneakReason.Length > 0 ? sneakReason : "Slip in with the farmers going to market. Inside, you can walk the streets, break prisoners out and fight for alleys, but not trade, recruit or visit the keep. Caught at the gate, you are beaten and driven off; inside, you may be recognised any day. Scouting helps; a large following does not.", sneakReason.Length == 0, false))
        {
            var result = C.SneakIn();
            Ui.CommandFeedback(result);
            // Only a successful sneak clears the host's _settlementDismissed flag. A failed
            // attempt leaves it as it was.
            if (result.Ok) Ui._settlementDismissed = false;
        }
        // Feedback is drawn under the buttons, so results of this panel's commands show right
        // here.
        Ui.PanelFeedback(new Rect(r.x + 24, by + 54, r.width - 48, 40));
        if (Ui.IconButton(new Rect(r.xMax - 184, r.yMax - 60, 160, 40), UiIcon.Back, "Leave", "Turn away from the gate. [Esc]"))
            C.LeaveGate();
    }

    /// <summary>The settlement body for a dungeon: your crimes there, the cells and this alley's gang.</summary>
    internal void DrawSettlementUnderworld(Rect body, Settlement s)
    {
        float y = 0;
        var area = new Rect(body.x, body.y, body.width, body.height);
        var alleys = C.AlleysOf(s);
        var prisoners = C.DungeonPrisonersHere();
        // This is an estimate of the scroll content height. It counts at least one prisoner row
        // even when the list is empty, and alley space only if alleys exist. Example: with 2
        // prisoners and 3 alleys, 184 + 132 + 40 + 276 + 120 = 752.
        var height = 184 + Mathf.Max(1, prisoners.Count) * 66 + (alleys.Count > 0 ? 40 + alleys.Count * 92 : 0) + 120;
        // Every path from here reaches EndScrollView at the end. An early return added between the
        // two calls would leave the scroll view open.
        Ui._underworldScroll = GUI.BeginScrollView(area, Ui._underworldScroll, new Rect(0, 0, body.width - 20, height));
        var width = body.width - 24;
        var faction = C.CrimeFactionOf(s);
        var tier = C.CrimeTierWith(s);

        // Your record with this realm, and with the others.
        var line = new Rect(0, y, width, 128);
        Ui.Surface(line);
        Ui.Icon(new Rect(line.x + 16, line.y + 16, 28, 28), tier >= CrimeTier.Outlaw ? UiIcon.Exile : UiIcon.Alert, color: tier == CrimeTier.None ? Ui.Muted : Ui.Brass);
        GUI.Label(new Rect(line.x + 56, line.y + 12, 640, 28), "Your record with " + C.CrimeFactionName(faction) + ": " + Campaign.CrimeTierName(tier) + " (" + C.CrimeRating(faction).ToString("0") + ")", _heading);
        GUI.Label(new Rect(line.x + 56, line.y + 40, width - 80, 22), Campaign.CrimeTierEffect(tier) + (C.InDisguise ? " You are here in disguise." : ""), _small);
        var records = C.CrimeRecords();
        GUI.Label(new Rect(line.x + 56, line.y + 62, width - 360, 40), records.Count == 0 ? "No realm holds anything against you." : "Elsewhere: " + string.Join(", ", records.Take(5).Select(x => C.CrimeFactionName(x.Key) + " " + x.Value.ToString("0") + " (" + Campaign.CrimeTierName(Campaign.CrimeTierOf(x.Value)) + ")")), _small);
        // Unlike the gate, the fine here is asked for with the current disguise flag, so the
        // amount can differ while disguised.
        var fine = C.CrimeFine(faction, C.InDisguise);
        var finePayReason = C.PayCrimeFineReason(s);
        if (fine > 0 && Ui.IconButton(new Rect(line.xMax - 290, line.y + 70, 274, 42), UiIcon.Gold, "Pay the fine · " + fine.ToString("N0"), finePayReason.Length > 0 ? finePayReason : "Settle with " + C.CrimeFactionName(faction) + ": your record is wiped clean" + (C.InDisguise ? " (half as much again, paid in disguise; you may then go about openly)." : "."), finePayReason.Length == 0, true))
            Ui.CommandFeedback(C.PayCrimeFine(s));
        // This moves past the 128-pixel record block plus a 12-pixel gap.
        y += 140;

        // The cells.
        Ui.SectionLabel(new Rect(0, y, 400, 22), "The dungeon");
        y += 26;
        if (prisoners.Count == 0)
        {
            // An empty list in a settlement the player's clan owns points to the Prisoners screen
            // instead.
            GUI.Label(new Rect(0, y + 4, width, 40), s.OwnerClanId == C.State.PlayerClanId ? "These are your own cells: see Prisoners." : "No lords, ladies or people of yours are held here.", _muted);
            y += 50;
        }

        foreach (var p in prisoners)
        {
            var row = new Rect(0, y, width, 58);
            Ui.Surface(row);
            var clan = C.State.Clans.Get(p.ClanId);
            Ui.Icon(new Rect(row.x + 14, row.y + 15, 26, 26), UiIcon.Prisoners, color: p.ClanId == C.State.PlayerClanId ? Ui.Brass : Ui.Muted);
            Ui.EncyclopediaName(new Rect(row.x + 52, row.y + 6, 420, 26), p.Name, _heading, p.Id);
            // Days held is the minutes since capture divided by 1440, the minutes in a day. For
            // example, 4320 minutes reads as 3 days.
            GUI.Label(new Rect(row.x + 52, row.y + 32, 560, 22), (p.ClanId == C.State.PlayerClanId ? "One of your own" : clan != null ? "Of " + clan.Name : "") + " · held " + ((C.State.Clock.Minute - p.CaptiveSinceMinute) / 1440) + " days", _small);
            var breakReason = C.PrisonBreakReason(p.Id);
            // Short-circuiting means the mission is launched only on a click. A failure message is
            // shown only when the launch returns false and the plugin has left a non-empty Notice.
            if (Ui.IconButton(new Rect(row.xMax - 246, row.y + 9, 232, 40), UiIcon.Dungeon, "Break them out", breakReason.Length > 0 ? breakReason : "Tonight, alone, in person: get into the gaol, pick the lock of the cell and lead " + p.Name + " out through the gate. Unseen is best; the gaolers and the night watch fight once they notice you. If you fall, you take their place in the cells and your party scatters. Crime against " + C.CrimeFactionName(faction) + (p.ClanId == C.State.PlayerClanId ? "." : "; " + (clan != null ? clan.Name : "their clan") + " will be grateful."), breakReason.Length == 0, true) && !_p.LaunchCrimeMission(() => C.PreparePrisonBreak(p.Id)) && !string.IsNullOrEmpty(_p.Notice))
                Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
            y += 66;
        }

        // This place's alleys.
        if (alleys.Count > 0)
        {
            y += 6;
            Ui.SectionLabel(new Rect(0, y, 400, 22), "The alleys");
            y += 28;
            // Your active companions in the party, who could fight for an alley or run one.
            var candidates = C.State.PlayerParty.Troops.Heroes.Select(id => C.State.Heroes.Get(id))
                .Where(x => x != null && x.Occupation == HeroOccupation.Companion && x.ClanId == C.State.PlayerClanId && x.State == HeroState.Active).ToList();
            // Each alley row is 84 pixels tall and the cursor advances by 92 pixels. The button
            // area on the right depends on ownership: a fight button if the alley is not the
            // player's, a recall button if the player's alley has an overseer, and companion picks
            // if it has none.
            foreach (var a in alleys)
            {
                var row = new Rect(0, y, width, 84);
                Ui.Surface(row);
                var yours = C.OwnsAlley(a);
                Ui.Icon(new Rect(row.x + 14, row.y + 14, 26, 26), yours ? UiIcon.Alley : UiIcon.Exile, color: yours ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(row.x + 52, row.y + 8, 520, 26), a.Name, _heading);
                var overseer = C.State.Heroes.Get(a.OverseerHeroId);
                GUI.Label(new Rect(row.x + 52, row.y + 36, width - 340, 40), yours
                    ? "Yours" + (overseer != null ? " · run by " + overseer.Name + " · about " + C.AlleyIncome(a) + " denars a day" : " · nobody runs it: no takings, and a gang will soon try for it") + (a.IncomeTotal > 0 ? " · " + a.IncomeTotal.ToString("N0") + " taken so far" : "")
                    : "Held by " + a.GangName + " under " + a.GangLeaderName + " · " + (a.GangSize + 1) + " of them", _small);
                if (!yours)
                {
                    var fightReason = C.AlleyFightReason(a.Id);
                    // At most two companions are promised, counting only those who CanFight. Three
                    // fit companions read as "Your 2 best companions come"; one reads as "comes".
                    var helpers = Mathf.Min(2, candidates.Count(x => x.CanFight));
                    if (Ui.IconButton(new Rect(row.xMax - 246, row.y + 20, 232, 44), UiIcon.Sword, "Fight for it", fightReason.Length > 0 ? fightReason : "Tonight, in person: walk into " + a.Name + " and beat " + a.GangName + " and " + a.GangLeaderName + "." + (helpers > 0 ? " Your " + helpers + " best companion" + (helpers > 1 ? "s come" : " comes") + " with you." : " You go alone.") + " If you fall, they empty your purse. Win, and the alley is yours.", fightReason.Length == 0, true) && !_p.LaunchCrimeMission(() => C.PrepareAlleyFight(a.Id)) && !string.IsNullOrEmpty(_p.Notice))
                        Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
                }
                else if (overseer != null)
                {
                    var recallReason = C.RecallOverseerReason(a.Id);
                    // Only the first space-separated word of the overseer's name goes on the
                    // button label.
                    if (Ui.IconButton(new Rect(row.xMax - 246, row.y + 20, 232, 44), UiIcon.Party, "Take " + overseer.Name.Split(' ')[0] + " back", recallReason.Length > 0 ? recallReason : overseer.Name + " rejoins your party; the alley is left to itself.", recallReason.Length == 0, false))
                        Ui.CommandFeedback(C.RecallOverseer(a.Id));
                }
                else
                {
                    // Pick one of up to three companions to leave here in charge of the alley.
                    float x2 = row.xMax - 246;
                    if (candidates.Count == 0) GUI.Label(new Rect(x2, row.y + 30, 232, 24), "No companion with you to run it.", _small);
                    // The candidate list is built once per draw and shared by the fight and
                    // assignment branches.
                    foreach (var h in candidates.Take(3))
                    {
                        var assignReason = C.AssignOverseerReason(a.Id, h.Id);
                        if (Ui.IconButton(new Rect(x2, row.y + 20, 150, 44), UiIcon.Hero, h.Name.Split(' ')[0], assignReason.Length > 0 ? assignReason : "Leave " + h.Name + " here to run " + a.Name + " (level " + h.Level + "): about " + C.AlleyIncome(a) + " denars a day once they start, and the stronger they are, the better they hold it.", assignReason.Length == 0, false))
                            Ui.CommandFeedback(C.AssignOverseer(a.Id, h.Id));
                        // Buttons are 150 pixels wide with an 8-pixel gap and are laid out right
                        // to left from xMax − 246. Three buttons therefore reach 316 pixels
                        // further left.
                        x2 -= 158;
                    }
                }
                y += 92;
            }
        }

        GUI.EndScrollView();
    }

    /// <summary>The two-click execute button, shown only where an execution is allowed.</summary>
    internal void DrawExecuteButton(Rect r, string heroId, bool inDungeon)
    {
        // The button is not drawn at all while ExecuteReason gives any text, so a disabled execute
        // button is never shown.
        if (C.ExecuteReason(heroId, inDungeon).Length > 0) return;
        // An arm counts only for the same hero and only within the 4-second window. Unscaled time
        // keeps the window running while the game is paused or slowed.
        var armed = _executeArmed == heroId && Time.unscaledTime < _executeArmedUntil;
        var clan = C.State.Clans.Get(C.State.Heroes.Get(heroId)?.ClanId ?? "");
        if (Ui.IconButton(r, UiIcon.Exile, armed ? "Confirm execution" : "Execute", "Put " + C.State.Heroes.Get(heroId)?.Name + " to death. " + (clan?.Name ?? "Their clan") + " will hate you, their realm counts it a grave crime, and every honourable or merciful lord will think less of you. " + (armed ? "Click again to confirm." : "Click twice to confirm."), active: armed))
        {
            if (armed)
            {
                // The arm is cleared before anything else so the next frame cannot fire the
                // execution again.
                Ui._executeArmed = "";
                // Stage the execution as a scene; without one, it happens at once.
                if (!_p.LaunchCrimeMission(() => C.PrepareExecutionScene(heroId, inDungeon)))
                    Ui.CommandFeedback(C.ExecutePrisoner(heroId, inDungeon));
            }
            else
            {
                // The first click only arms the button. A second click on this hero within 4
                // seconds confirms. Clicking another hero's button re-arms for that hero instead.
                Ui._executeArmed = heroId;
                Ui._executeArmedUntil = Time.unscaledTime + 4f;
            }
        }
    }

    // ===== The cinematic battle presentation: letterbox, title, skip =====

    internal void DrawExecutionHud(BattleSession b, float w, float h)
    {
        // Cinematic letterbox bands over the painted battle, sized by how far they have slid in.
        var bar = Mathf.Round(h * 0.12f * Mathf.SmoothStep(0f, 1f, b.LetterboxAmount));
        // The band height is 12% of the screen scaled by a smoothed slide-in, then rounded. At h =
        // 1080 a full slide gives 129.6, which rounds to 130; a half slide gives 65. Under one
        // pixel nothing is drawn.
        if (bar < 1f) return;
        Ui.Fill(new Rect(0, 0, w, bar), Color.black);
        Ui.Fill(new Rect(0, h - bar, w, bar), Color.black);
        // Titles and the skip button wait until the bands are nearly fully in (0.95), so text
        // never appears over half-open bars.
        if (b.LetterboxAmount < 0.95f) return;

        // The place line and the mission title are centred in the top band. The caption and skip
        // button are centred in the bottom band.
        var where = new Rect(0, bar * 0.5f - 26, w, 22);
        var type = new GUIStyle(_eyebrow) { alignment = TextAnchor.MiddleCenter };
        GUI.Label(where, (b.TownIsCastle ? "Castle of " : "") + b.TownName, type);
        GUI.Label(new Rect(0, where.yMax + 2, w, 30), b.MissionTitle, new GUIStyle(_heading) { alignment = TextAnchor.MiddleCenter });
        if (b.ExecutionCaption.Length > 0)
            GUI.Label(new Rect(w * 0.15f, h - bar * 0.5f - 14, w * 0.7f, 28), b.ExecutionCaption, new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic });

        var skip = new Rect(w - 150, h - bar * 0.5f - 17, 130, 34);
        // Skipping ends any open conversation before returning from battle, so the conversation is
        // closed first.
        if (Ui.Button(skip, "Skip (Tab)"))
        {
            Ui.EndConversation();
            _p.ReturnFromBattle();
        }
    }

    /// <summary>The chrome over a crime fight: the objective caption, the lockpicking bar and the objective marker.</summary>
    internal void DrawCrimeMissionHud(BattleSession b, Rect bar, float w, float h)
    {
        // The objective is picked in priority order: the player down, then the prison-break stages
        // (freed and fallen, freed, alarm, unseen), and otherwise the alley stages (beaten, alarm,
        // searching).
        var objective = b.MissionHeroDown ? "You are down."
            : b.IsPrisonBreak ? (b.PrisonerFreed ? (b.PrisonerDown ? b.PrisonerName + " has fallen. Get out!" : "Lead " + b.PrisonerName + " out through the gate.")
                : (b.AlarmRaised ? "The alarm is up!" : "Unseen. Find " + b.PrisonerName + "'s cell in the gaol."))
            : (b.GangBeaten ? "The gang is beaten. The alley is yours."
                : (b.AlarmRaised ? "Fight!" : "Find the gang in the alley."));
        var caption = new Rect(bar.x, bar.yMax + 6, bar.width, 34);
        Ui.Board(caption, wash: false);
        // The heading style marks an active alarm until the gang is beaten.
        GUI.Label(new Rect(caption.x + 16, caption.y + 7, caption.width - 32, 22), b.MissionTitle + " — " + objective, b.AlarmRaised && !b.GangBeaten ? _heading : _label);

        // The lockpicking bar while you pick the cell's lock.
        if (b.LockpickProgress >= 0f)
        {
            // A negative LockpickProgress hides the bar. The fill is clamped to 0–1 inside a
            // 2-pixel border, so 0.5 fills 168 of 336 pixels.
            var bar2 = new Rect(w / 2 - 170, h * 0.62f + 54, 340, 18);
            Ui.Fill(bar2, new Color(0f, 0f, 0f, 0.6f));
            Ui.Fill(new Rect(bar2.x + 2, bar2.y + 2, (bar2.width - 4) * Mathf.Clamp01(b.LockpickProgress), bar2.height - 4), Ui.Brass);
        }

        // The objective's marker and distance, over the painted battle.
        var cam = Camera.main;
        // The marker needs a main camera and an objective from the session, which supplies the
        // world position and its label.
        if (cam != null && b.MissionObjective(out var target, out var tag))
        {
            var p = cam.WorldToScreenPoint(target);
            // Points behind the camera have a z of zero or less and are skipped, since their
            // projected positions would be mirrored.
            if (p.z > 0)
            {
                var sx = Mathf.Clamp(p.x, 40f, w - 40f);
                // Screen-space y grows upward while IMGUI y grows downward, hence h − p.y. Both
                // axes are clamped so the marker stays inside the screen margins.
                var sy = Mathf.Clamp(h - p.y, 90f, h - 60f);
                // With no TournamentHeroUnit the distance is 0, and since only distances over 3
                // metres are printed, the label then shows the tag alone.
                float dist = b.TournamentHeroUnit != null ? Vector3.Distance(TabsAdapter.Position(b.TournamentHeroUnit), target) : 0f;
                Ui.Fill(new Rect(sx - 6, sy - 6, 12, 12), Ui.Brass);
                GUI.Label(new Rect(sx - 120, sy + 8, 240, 22), tag + (dist > 3f ? " · " + dist.ToString("0") + " m" : ""), _mapLabel);
            }
        }
    }
}
