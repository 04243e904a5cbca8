/*
 * Runs two campaign-map panels that draw through a shared CampaignUi host and keep their state
 * there. AnvilPanel drives a smithing session held in the host's _anvil field. OpenAnvil creates
 * the session, and DrawAnvil turns each frame's IMGUI events into StepAnvil ticks and PressAnvil
 * strikes. The session moves from Heat to Hammer to Quench to Done, and FinishQuench scores the
 * work and either forges it or completes the order through the campaign. RaidsPanel reads the
 * player party and settlement state to draw a raid HUD and village damage, recovery and aid
 * controls, and sends stop and aid commands back to the campaign.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Self-contained panel controllers pulled out of the monolithic <see cref="CampaignUi"/>. Each one still draws through
/// the host's shared widgets and keeps using the host's styles, but its own state and logic no longer have to thread
/// through the one giant class.
/// </summary>
internal sealed class AnvilPanel
{
    /// <summary>
    /// The host owns every piece of session state. This panel keeps only the host reference and its
    /// view.
    /// </summary>
    private readonly CampaignUi Ui;
    private readonly AnvilView _view;

    internal AnvilPanel(CampaignUi host) { Ui = host; _view = new AnvilView(host); }

    // State lives in the host.
    private Campaign C => Ui.C;
    /// <summary>
    /// These are read-only forwards. Replacing the session goes through Ui._anvil, so the host and
    /// this panel always see the same object.
    /// </summary>
    private CampaignUi.AnvilWork _anvil => Ui._anvil;
    private System.Random _anvilRandom => Ui._anvilRandom;
    private Core.Content.WeaponClass _smithClass => Ui._smithClass;
    private string _smithName => Ui._smithName;
    private string[] _smithParts => Ui._smithParts;

    /// <summary>
    /// Stays true after the session reaches Done, until CancelAnvil clears it. DrawAnvil and
    /// FinishQuench use the session without a null check, so they expect this to be true.
    /// </summary>
    internal bool AnvilOpen => _anvil != null;

    internal void CancelAnvil() => Ui._anvil = null;

    internal void OpenAnvil(Core.State.Hero smith, Core.State.CraftingOrderState order, string title, Core.Content.ForgingSetup setup)
    {
        // Without an order, OrderId is empty and the class comes from the host's current
        // selection. Parts is cloned so later edits to the host's part list do not change a
        // session already under way.
        Ui._anvil = new CampaignUi.AnvilWork
        {
            SmithId = smith.Id,
            OrderId = order?.Id ?? "",
            Name = _smithName,
            Title = title,
            Class = order?.Class ?? _smithClass,
            Parts = (string[])_smithParts.Clone(),
            Setup = setup,
            // Snapshot, because the hero is looked up later and may be gone or healthier; the forecast has to say what
            // the work was starting with, not gamble on the state at the end.
            SmithName = smith.Name ?? "",
            SmithSkill = smith.Skill("smithing"),
        };
        // Falls back to the enum name when Smithing has no definition for the class.
        Ui._anvil.ClassName = Core.Content.Smithing.ClassDef(Ui._anvil.Class)?.Name ?? Ui._anvil.Class.ToString();
        // Sets a first target before anything is drawn, so the first strike has something to aim
        // at.
        NextAnvilTarget();
    }

    internal void NextAnvilTarget()
    {
        // Keep the whole window on the stage so a strike near an edge can count.
        float margin = (float)_anvil.Setup.Window / 2f;
        // Example: a Window of 0.2 gives a margin of 0.1, so the target falls between 0.18 and
        // 0.82 and the whole window stays within 0.08 to 0.92.
        _anvil.Target = Mathf.Lerp(0.08f + margin, 0.92f - margin, (float)_anvilRandom.NextDouble());
    }

    internal void DrawAnvil(Rect r)
    {
        // If the close button runs CancelAnvil partway through, the host field becomes null but
        // this local stays valid for the rest of the call.
        var a = _anvil; // draw from a stable reference
        var e = Event.current;
        _view.Layout(r);
        var stage = _view.Stage;
        bool press = false;

        if (a.Phase != CampaignUi.AnvilPhase.Done)
        {
            // Only the first KeyDown of a Space hold counts as a strike. Repeated KeyDown events
            // while the key is held are consumed without pressing again.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Space) { if (!a.KeyHeld) press = true; a.KeyHeld = true; e.Use(); }
            if (e.type == EventType.KeyUp && e.keyCode == KeyCode.Space) { a.KeyHeld = false; e.Use(); }
            // A click counts only inside the stage rect.
            if (e.type == EventType.MouseDown && e.button == 0 && stage.Contains(e.mousePosition)) { press = true; e.Use(); }
        }
        // Polling Input alongside the KeyHeld flag keeps the hold true on event passes that carry
        // no key event.
        bool holding = a.KeyHeld || Input.GetKey(KeyCode.Space) || (Input.GetMouseButton(0) && stage.Contains(e.mousePosition));
        // The view shows holding only while heating.
        a.Holding = holding && a.Phase == CampaignUi.AnvilPhase.Heat;

        // Stepping only on Repaint advances the clock once per frame, not once per IMGUI event. dt
        // is capped, so a 0.5 s stall counts as 0.1 s and cannot jump the heat or the sweep.
        if (e.type == EventType.Repaint)
            StepAnvil(Mathf.Min(0.1f, Time.unscaledDeltaTime), holding);
        // The press runs after the step, so the strike is judged against the marker position just
        // updated.
        if (press)
            PressAnvil();
        if (_view.Draw(r))
            CancelAnvil();
    }

    /// <summary>Advance the forge by real seconds. The clock is caller-supplied so tests can drive a session deterministically.</summary>
    internal void StepAnvil(float dt, bool holding)
    {
        var a = _anvil;
        // A missing session or a non-positive dt leaves everything unchanged.
        if (a == null || dt <= 0f) return;
        a.Clock += dt;
        a.PhaseClock += dt;
        // These effect timers only count down and may end slightly negative; they are only ever
        // tested with > 0.
        if (a.FlashTime > 0f) a.FlashTime -= dt;
        if (a.BurstTime > 0f) a.BurstTime -= dt;
        if (a.PlungeTime > 0f) a.PlungeTime -= dt;

        var setup = a.Setup;
        switch (a.Phase)
        {
            case CampaignUi.AnvilPhase.Heat:
                if (holding) a.Started = true;
                // Started latches on the first pump. Until then PhaseClock stays at zero, so
                // HeatSeconds counts from that pump.
                if (!a.Started) { a.PhaseClock = 0f; break; }
                // The start is whenever the player is ready; the seconds that count begin with the first pump.
                a.Heat = Mathf.Clamp01(a.Heat + (holding ? 0.55f : -(float)setup.Cooling) * dt);
                // InBand collects the seconds with heat inside HeatLow to HeatHigh, both ends
                // included. Heat rises at 0.55 per second while held, so going from 0 to 0.5 takes
                // about 0.91 s.
                if (a.Heat >= setup.HeatLow && a.Heat <= setup.HeatHigh) a.InBand += dt;
                a.HeatWarning = a.Heat > setup.HeatHigh ? (holding ? "Too hot! Let go of the bellows." : "Too hot, cooling…")
                    : a.Heat < setup.HeatLow ? (holding ? "Heating…" : "Too cold! Pump the bellows.")
                    : "Working heat. Hold it there.";
                // The phase ends after HeatSeconds of counted time, however well the heat was
                // held.
                if (a.PhaseClock >= setup.HeatSeconds)
                {
                    a.Phase = CampaignUi.AnvilPhase.Hammer;
                    a.PhaseClock = 0f;
                    a.Pause = 0.5f; // a moment before the first strike
                }
                break;

            case CampaignUi.AnvilPhase.Hammer:
                // The tick that finishes a pause is spent entirely on the pause; none of it moves
                // the marker.
                if (a.Pause > 0f) { a.Pause -= dt; break; }
                a.Sweep += dt * (float)setup.Speed;
                // Repeat followed by the fold makes a triangle wave from 0 to 1 and back. Example:
                // Sweep 1.3 gives cycle 1.3 and Marker 0.7, moving back toward 0.
                float cycle = Mathf.Repeat(a.Sweep, 2f);
                a.Marker = cycle < 1f ? cycle : 2f - cycle; // out and back across the bar
                break;

            case CampaignUi.AnvilPhase.Quench:
                if (a.Pause > 0f) { a.Pause -= dt; break; }
                a.Needle += dt * (float)setup.QuenchSpeed;
                // When the needle reaches the end with no press, the quench finishes on its own
                // with the needle at 1.
                if (a.Needle >= 1f) { a.Needle = 1f; FinishQuench(); }
                break;
        }
    }

    internal void PressAnvil()
    {
        var a = _anvil;
        if (a == null) return;
        // Presses during Heat, Done or any pause are ignored.
        if (a.Phase == CampaignUi.AnvilPhase.Hammer && a.Pause <= 0f)
        {
            float offset = Mathf.Abs(a.Marker - a.Target);
            a.Offsets.Add(offset);
            double accuracy = Core.Content.Smithing.HitAccuracy(offset, a.Setup.Window, a.Setup.Perfect);
            // Only perfect hits extend the streak. Good and glancing hits both count as Goods, and
            // a miss or a good hit resets the streak.
            if (accuracy >= 1) { a.Perfects++; a.Streak++; }
            else if (accuracy > 0) { a.Goods++; a.Streak = 0; }
            else { a.Misses++; a.Streak = 0; }
            a.BestStreak = Math.Max(a.BestStreak, a.Streak);
            // Accuracy 0.65 splits Good from Glancing. Example: a third perfect in a row shows
            // "Perfect ×3!".
            a.Flash = accuracy >= 1 ? (a.Streak >= 2 ? "Perfect ×" + a.Streak + "!" : "Perfect!") : accuracy >= 0.65 ? "Good" : accuracy > 0 ? "Glancing" : "Miss";
            a.FlashColour = accuracy >= 1 ? AnvilView.Gold : accuracy > 0 ? AnvilView.Bone : AnvilView.Fail;
            a.FlashTime = 0.7f;
            a.BurstTime = 0.55f;
            a.BurstPower = accuracy >= 1 ? 1f : accuracy > 0 ? 0.5f : 0f;
            Ui.PlayUi(accuracy >= 1 ? Core.Audio.UiSound.Accept : accuracy > 0 ? Core.Audio.UiSound.Hint : Core.Audio.UiSound.Close);
            // This pause blocks the next press and freezes the marker for 0.35 s.
            a.Pause = 0.35f;
            // Misses count toward Strikes too. After the last strike the session moves to Quench;
            // otherwise a fresh target is picked.
            if (a.Offsets.Count >= a.Setup.Strikes)
            {
                a.Phase = CampaignUi.AnvilPhase.Quench;
                a.PhaseClock = 0f;
                a.Pause = 0.6f; // a breath before the needle moves
                a.Needle = 0f;
            }
            else NextAnvilTarget();
        }
        else if (a.Phase == CampaignUi.AnvilPhase.Quench && a.Pause <= 0f) FinishQuench();
    }

    internal void FinishQuench()
    {
        // Reached either from a press during Quench or from StepAnvil when the needle hits 1.
        var a = _anvil;
        a.QuenchOffset = Mathf.Abs(a.Needle - (float)a.Setup.QuenchCentre);
        a.PlungeTime = 1.2f;

        // Example: 3 s in band out of a HeatSeconds of 4 gives Heat 0.75. The values are rounded
        // to 4 places, and the same values are scored here and sent to the campaign.
        var strikes = new Core.Content.ForgingWork
        {
            Heat = Math.Round(Mathf.Clamp01(a.InBand / (float)a.Setup.HeatSeconds), 4),
            StrikeOffsets = a.Offsets.Select(o => Math.Round((double)o, 4)).ToList(),
            QuenchOffset = Math.Round(a.QuenchOffset, 4),
        };
        // Score is always computed, but Quality is set only when the campaign accepts the work.
        a.Score = Core.Content.Smithing.WorkScore(strikes, a.Setup);
        // An empty OrderId means free forging; otherwise the order is completed.
        a.Result = a.OrderId.Length == 0
            ? C.Forge(a.SmithId, a.Class, a.Parts, a.Name, strikes)
            : C.CompleteOrder(a.SmithId, a.OrderId, a.Parts, a.Name, strikes);
        if (a.Result.Ok) a.Quality = Core.Content.Smithing.QualityFor(a.Score, a.Setup.Ceiling);
        Ui.CommandFeedback(a.Result);
        // If the order no longer exists after completion, the host's order selection and scroll
        // position are cleared.
        if (a.OrderId.Length > 0 && C.Order(a.OrderId) == null)
        {
            // The order is done; nothing here can be selected any more.
            Ui._smithOrderId = "";
            Ui._smithBodyScroll = Vector2.zero;
        }
        // Done stops input and stepping, but the session stays open until it is closed.
        a.Phase = CampaignUi.AnvilPhase.Done;
    }

    internal double Forecast() => AnvilView.Forecast(_anvil);
}

/// <summary>
/// The raid surface: the on-map HUD that stays up while a raid runs, and the village recovery panels that show what a
/// raid did to a settlement and what it would take to help it back.
/// </summary>
internal sealed class RaidsPanel
{
    private readonly CampaignUi Ui;
    internal RaidsPanel(CampaignUi host) { Ui = host; }

    private Core.Campaign.Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;

    internal Core.State.Settlement RaidHudTarget
    {
        get
        {
            // Returns null with no campaign or party, or when the party is destroyed or disbanded.
            var p = C?.State.PlayerParty;
            if (p == null || p.State == Core.State.PartyState.Destroyed || p.State == Core.State.PartyState.Disbanded) return null;
            // An active raid's settlement comes first. Otherwise a Raid order's target is used, so
            // the HUD also shows while marching.
            string id = p.ActiveRaid?.SettlementId;
            if (string.IsNullOrEmpty(id))
            {
                if (p.Order.Kind != Core.State.OrderKind.Raid) return null;
                id = p.Order.TargetId;
            }
            return string.IsNullOrEmpty(id) ? null : C.State.Settlements.Get(id);
        }
    }
    internal bool RaidHudVisible => RaidHudTarget != null;
    /// <summary>
    /// Sits 94 px above the map clock and is 86 px tall, which leaves an 8 px gap.
    /// </summary>
    internal Rect RaidHudRect => new(Ui.MapClockRect.x, Ui.MapClockRect.y - 94, 330, 86);
    internal static string RaidTime(long minutes)
    {
        // Negative input shows as "0m". Example: 125 gives "2h 5m", 120 gives "2h", and 45 gives
        // "45m".
        minutes = Math.Max(0, minutes);
        return minutes >= 60
            ? minutes % 60L == 0 ? (minutes / 60L) + "h" : (minutes / 60L) + "h " + (minutes % 60L) + "m"
            : minutes + "m";
    }
    internal string RaidStakes(Core.State.Settlement settlement)
    {
        // Reads the player party without a null check, so callers go through RaidHudTarget first.
        var p = C.State.PlayerParty;
        return "Raid " + settlement.Name + ": " + RaidTime(C.RaidDurationMinutes(p, settlement)) + " after arrival. Resistance: "
            + C.RaidDefenders(settlement) + ". Starting costs 10 relation here. You still eat while you raid, and can be caught. Loot is limited by what the village has and what you can carry; pull out and you lose the progress.";
    }

    internal void DrawRaidHud()
    {
        var target = RaidHudTarget;
        if (target == null) return;
        var p = C.State.PlayerParty;
        var raid = p.ActiveRaid;
        // Acting is true only when the active raid is on this target. Otherwise the HUD is in its
        // marching state.
        bool acting = raid != null && raid.SettlementId == target.Id;
        var r = RaidHudRect;
        Ui.Board(r, true);
        Ui.Icon(new Rect(r.x + 12, r.y + 12, 24, 24), acting ? UiIcon.Raid : UiIcon.Marker, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y + 10, 230, 26), CampaignUi.Trim(target.Name, 24), _heading);
        // The hint rect covers the icon and title, so hovering the header shows the full stakes
        // text.
        Ui.Hint(new Rect(r.x + 10, r.y + 6, 266, 32), (acting ? "Raiding " : "Marching to raid ") + target.Name + "\n" + RaidStakes(target));
        // The same Stop command pulls out of a raid or cancels the march order.
        if (Ui.IconButton(new Rect(r.xMax - 44, r.y + 8, 34, 30), UiIcon.Stop, "", acting ? "Pull out. You lose the progress, and the relation stays lost." : "Cancel this raid order.")) Ui.NotifyCommand(C.Stop());
        // Progress stays 0 while marching or when RequiredMinutes is 0, which avoids dividing by
        // zero. Example: 90 of 120 minutes shows "75%".
        float progress = acting && raid.RequiredMinutes > 0 ? Mathf.Clamp01((float)raid.ProgressMinutes / raid.RequiredMinutes) : 0;
        Ui.IconValue(new Rect(r.x + 12, r.y + 42, 150, 24), acting ? UiIcon.Raid : UiIcon.Time, acting ? progress.ToString("P0") : "Marching", acting ? "Raid progress. Time has to be moving." : "On the way to the village.");
        Ui.IconValue(new Rect(r.x + 174, r.y + 42, 144, 24), acting ? UiIcon.Clock : UiIcon.Marker, acting ? RaidTime(raid.RequiredMinutes - raid.ProgressMinutes) : Core.Common.Vec2.Distance(p.Position, target.Position).ToString("0.0") + " km", acting ? "Time left, if nobody interrupts." : "As the crow flies. The road may be longer.");
        Ui.ProgressBar(new Rect(r.x + 12, r.y + 73, r.width - 24, 4), progress);
    }

    // Why Aid can't be pressed right now, if it can't. Empty means it can be.
    internal string VillageAidReason(Core.State.Settlement settlement)
    {
        // The party has to be inside this settlement. Otherwise the campaign's own reason is used,
        // which may be empty.
        if (C.State.PlayerParty?.CurrentSettlementId != settlement.Id) return "Go there to bring rebuilding materials.";
        return C.VillageRecoveryAidReason();
    }

    internal string VillageRecoveryHint(Core.State.Settlement settlement)
    {
        // A settlement with no recovery record counts as 0 damage.
        int damage = settlement.VillageRecovery?.Damage ?? 0;
        return "Village damage: " + damage + "/100"
            + ". Production and tax: " + C.VillageOutputFactor(settlement).ToString("P0")
            + ". No recruiting at 50 damage or more. It repairs "
            + 20 + " damage each dawn when nobody's raiding it.";
    }

    /// <summary>
    /// The figures are fixed text and are not read from the campaign.
    /// </summary>
    internal string VillageAidHint => "Contribute " + 3 + " hardwood and " + 1
        + " tools from party cargo to repair up to " + 25 + " damage. Once per day. Grants "
        + 3 + " local relation unless your warband raided this village within the last "
        + 7 + " days.";

    internal void DrawVillageRecoverySummary(Rect r, Core.State.Settlement settlement, bool hostile)
    {
        bool raided = C.IsVillageBeingRaided(settlement);
        // While a raid is on, "Raiding" replaces the output percentage.
        string status = raided ? "Raiding" : C.VillageOutputFactor(settlement).ToString("P0");
        Ui.Surface(r);
        Ui.IconValue(new Rect(r.x + 8, r.y + 6, 96, 28), raided ? UiIcon.Raid : UiIcon.Growth, status, VillageRecoveryHint(settlement));
        // A hostile settlement gets no Aid button, so this field widens to fill the row.
        Ui.IconValue(new Rect(r.x + 104, r.y + 6, hostile ? r.width - 114 : 84, 28), UiIcon.Clock, raided ? "—" : C.VillageRecoveryDays(settlement) + "d", raided ? "No recovery during a raid." : "Dawns until it's fully back, if nobody raids or helps.");
        if (!hostile)
        {
            string reason = VillageAidReason(settlement);
            // The button is enabled only when the reason is empty. The tooltip shows the aid terms
            // when enabled, and the blocking reason otherwise.
            if (Ui.IconButton(new Rect(r.xMax - 80, r.y + 5, 72, 30), UiIcon.Engineering, "Aid", reason.Length == 0 ? VillageAidHint : reason, reason.Length == 0)) Ui.NotifyCommand(C.AidVillageRecovery());
        }
        Ui.ProgressBar(new Rect(r.x + 8, r.yMax - 7, r.width - 16, 3), (float)C.VillageOutputFactor(settlement));
    }

    // Only settlements that can actually be damaged or repaired get this panel: villages.
    internal void DrawVillageRecovery(Rect r, Core.State.Settlement settlement)
    {
        // Non-villages draw nothing.
        if (settlement.Type != Core.Content.SettlementType.Village) return;
        bool raided = C.IsVillageBeingRaided(settlement);
        int damage = settlement.VillageRecovery?.Damage ?? 0;
        Ui.Surface(r);
        float partWidth = 176;
        // The row width leaves a 176 px column for the button plus 40 px of padding. The fields
        // then take 38%, 25% and 30% of the row.
        float rowWidth = r.width - partWidth - 40;
        Ui.IconValue(new Rect(r.x + 16, r.y + 12, rowWidth * .38f, 28), raided ? UiIcon.Raid : UiIcon.Granary, raided ? "Under raid" : damage > 0 ? "Recovering" : "Intact", VillageRecoveryHint(settlement));
        Ui.IconValue(new Rect(r.x + 16 + rowWidth * .39f, r.y + 12, rowWidth * .25f, 28), UiIcon.Health, C.VillageOutputFactor(settlement).ToString("P0"), "What the village makes and pays in tax now. " + VillageRecoveryHint(settlement));
        Ui.IconValue(new Rect(r.x + 16 + rowWidth * .68f, r.y + 12, rowWidth * .30f, 28), UiIcon.Clock, raided ? "—" : C.VillageRecoveryDays(settlement) + " days", raided ? "No recovery during a raid." : "Dawns until it's fully back, if nobody raids or helps.");
        var hero = C.State.PlayerParty;
        // Counts come from the player party's cargo and are shown against the same fixed
        // requirements of 3 and 1.
        int timberHave = C.CargoCount(hero, "good.timber"), toolsHave = C.CargoCount(hero, "good.tools");
        Ui.IconValue(new Rect(r.x + 16, r.y + 48, rowWidth * .38f, 26), CampaignUi.EconomyGoodIcon("good.timber"), timberHave + " / " + 3, "Hardwood carried / required for recovery aid");
        Ui.IconValue(new Rect(r.x + 16 + rowWidth * .39f, r.y + 48, rowWidth * .25f, 26), UiIcon.Engineering, toolsHave + " / " + 1, "Tools carried / required for recovery aid");
        Ui.ProgressBar(new Rect(r.x + 16 + rowWidth * .68f, r.y + 58, rowWidth * .29f, 5), (float)C.VillageOutputFactor(settlement));
        string aidReason = VillageAidReason(settlement);
        // This panel reports the result through CommandFeedback, while the summary uses
        // NotifyCommand.
        if (Ui.IconButton(new Rect(r.xMax - partWidth - 16, r.y + 24, partWidth, 42), UiIcon.Engineering, "Send aid", aidReason.Length == 0 ? VillageAidHint : aidReason, aidReason.Length == 0)) Ui.CommandFeedback(C.AidVillageRecovery());
    }
}
