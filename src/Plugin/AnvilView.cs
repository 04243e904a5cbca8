/*
 * Draws the forging minigame overlay from CampaignUi's current _anvil state and reports whether
 * its close button was pressed. Layout must run before Draw, since Draw places everything inside
 * the _panel and Stage that Layout computes. Draw picks one picture per phase on a shared bar
 * whose values are fractions of its width. Forecast turns the work so far into a ForgingWork and
 * scores it with Smithing, feeding the quality line.
 */
using System.Linq;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Draws a forging session (CampaignUi.AnvilWork) for AnvilPanel: the heat bar while heating,
    /// the sweeping marker and its target band while hammering, the quench needle, the flash of
    /// the last blow, and the forecast quality. It only draws; AnvilPanel steps and judges.
    /// </summary>
    internal sealed class AnvilView
    {
        internal static readonly Color Gold = CampaignUi.AnvilGold, Bone = new Color(0.92f, 0.88f, 0.78f), Fail = CampaignUi.AnvilMiss;
        readonly CampaignUi Ui;
        internal AnvilView(CampaignUi host) { Ui = host; }
        Rect _panel;

        /// <summary>Where the forge is drawn and clicks count.</summary>
        internal Rect Stage { get; private set; }

        /// <summary>
        /// The panel is 900 × 560, centred; the stage is inset 40 on each side, starts 140 below
        /// the panel top and is 300 tall.
        /// </summary>
        internal void Layout(Rect r)
        {
            _panel = Ui.Center(r.width, r.height, 900f, 560f);
            Stage = new Rect(_panel.x + 40f, _panel.y + 140f, _panel.width - 80f, 300f);
        }

        /// <summary>The score the work so far earns (heat, blows, quench), 0..1.</summary>
        internal static double Forecast(CampaignUi.AnvilWork a)
        {
            // With no work or no setup the forecast is 0.
            if (a?.Setup == null) return 0;
            // Strike offsets are widened to double; heat and quench offset are copied as they are.
            var work = new ForgingWork { Heat = a.Heat, QuenchOffset = a.QuenchOffset, StrikeOffsets = a.Offsets.Select(o => (double)o).ToList() };
            return Smithing.WorkScore(work, a.Setup);
        }

        /// <summary>True when the close button was pressed.</summary>
        internal bool Draw(Rect r)
        {
            CampaignUi.AnvilWork a = Ui._anvil;
            // With no forging in progress this counts as closed.
            if (a == null) return true;
            Ui.Dim(r.width, r.height);
            Ui.Document(_panel, PaperKind.Ledger, CampaignUi.AnvilDark);
            Ui.PanelHeading(_panel, a.SmithName, a.Title.Length > 0 ? a.Title : a.ClassName, Hint(a));
            Rect s = Stage;
            Ui.Fill(s, CampaignUi.AnvilDark);
            ForgingSetup setup = a.Setup;
            // A 40-tall bar centred in the stage, inset 40 on each side; heat, marker, target and
            // needle are all 0..1 positions along it.
            var bar = new Rect(s.x + 40f, s.center.y - 20f, s.width - 80f, 40f);
            if (a.Phase == CampaignUi.AnvilPhase.Heat)
            {
                // The gold band spans HeatLow to HeatHigh; on a 700-wide bar with 0.6 and 0.8 it
                // starts 420 in and is 140 wide.
                if (setup != null)
                    Ui.Fill(new Rect(bar.x + bar.width * (float)setup.HeatLow, bar.y, bar.width * (float)(setup.HeatHigh - setup.HeatLow), bar.height), new Color(Gold.r, Gold.g, Gold.b, 0.35f));
                // The bar shifts from dark red toward AnvilLight as heat rises.
                Ui.ProgressBar(bar, a.Heat, Color.Lerp(new Color(0.55f, 0.15f, 0.05f), CampaignUi.AnvilLight, a.Heat));
                if (a.HeatWarning.Length > 0) GUI.Label(new Rect(bar.x, bar.yMax + 12f, bar.width, 26f), a.HeatWarning, Ui._label);
            }
            else if (a.Phase == CampaignUi.AnvilPhase.Hammer && setup != null)
            {
                Ui.Fill(bar, new Color(0f, 0f, 0f, 0.4f));
                float window = (float)setup.Window, perfect = (float)setup.Perfect;
                // The pale band is Target ± Window; the gold band, Target ± Perfect, is drawn
                // after it and so sits on top.
                Ui.Fill(new Rect(bar.x + bar.width * (a.Target - window), bar.y, bar.width * window * 2f, bar.height), new Color(Bone.r, Bone.g, Bone.b, 0.35f));
                Ui.Fill(new Rect(bar.x + bar.width * (a.Target - perfect), bar.y, bar.width * perfect * 2f, bar.height), Gold);
                // The marker is 4 wide, centred on its position, and overhangs the bar by 8 above
                // and below.
                Ui.Fill(new Rect(bar.x + bar.width * a.Marker - 2f, bar.y - 8f, 4f, bar.height + 16f), CampaignUi.AnvilLight);
                // The blow shown is the one about to be struck, one more than those already
                // recorded.
                GUI.Label(new Rect(bar.x, bar.yMax + 12f, bar.width, 26f), "Blow " + (a.Offsets.Count + 1) + " of " + setup.Strikes + " · streak " + a.Streak, Ui._label);
            }
            else if (a.Phase == CampaignUi.AnvilPhase.Quench && setup != null)
            {
                Ui.Fill(bar, new Color(0.1f, 0.2f, 0.3f));
                // A 6-wide gold line marks the quench centre.
                Ui.Fill(new Rect(bar.x + bar.width * (float)setup.QuenchCentre - 3f, bar.y, 6f, bar.height), Gold);
                Ui.Fill(new Rect(bar.x + bar.width * a.Needle - 2f, bar.y - 8f, 4f, bar.height + 16f), CampaignUi.AnvilLight);
            }
            else GUI.Label(new Rect(s.x + 20f, s.y + 20f, s.width - 40f, s.height - 40f), a.Result?.Message ?? "", Ui._heading);
            // The flash shows only while its timer is positive and it has text; a new centred
            // style copied from _title is built each frame.
            if (a.FlashTime > 0f && a.Flash.Length > 0)
            {
                GUIStyle big = new GUIStyle(Ui._title) { alignment = TextAnchor.MiddleCenter };
                big.normal.textColor = a.FlashColour;
                GUI.Label(new Rect(s.x, s.y + 20f, s.width, 60f), a.Flash, big);
            }
            double forecast = Forecast(a);
            // Once a quality is set, the final score replaces the forecast; both are judged
            // against the setup's ceiling.
            string quality = setup == null ? "" : Smithing.QualityFor(a.Quality.HasValue ? a.Score : forecast, setup.Ceiling).ToString();
            // The percentage is always the forecast, even after the work is done.
            Ui.IconValue(new Rect(_panel.x + 40f, s.yMax + 16f, 400f, 28f), UiIcon.Anvil,
                (a.Quality.HasValue ? "Made: " + a.Quality.Value : "Heading for: " + quality) + " · " + (forecast * 100).ToString("0") + "%",
                "Perfect " + a.Perfects + " · good " + a.Goods + " · missed " + a.Misses + " · best streak " + a.BestStreak);
            Ui.PanelFooter(_panel);
            // The same button closes after Done and gives up before it; either way a press returns
            // true.
            return Ui.IconButton(new Rect(_panel.x + 24f, _panel.yMax - 64f, 180f, 44f), UiIcon.Close,
                a.Phase == CampaignUi.AnvilPhase.Done ? "Close" : "Give up", a.Phase == CampaignUi.AnvilPhase.Done ? "Back to the smithy." : "Stop forging; the materials are kept.");
        }

        /// <summary>
        /// Done and any unlisted phase get no hint.
        /// </summary>
        static string Hint(CampaignUi.AnvilWork a) => a.Phase switch
        {
            CampaignUi.AnvilPhase.Heat => "Hold Space or the mouse to pump the bellows; let go when the bar sits in the gold.",
            CampaignUi.AnvilPhase.Hammer => "Strike (Space or click) when the marker crosses the gold.",
            CampaignUi.AnvilPhase.Quench => "Press when the needle reaches the gold to quench.",
            _ => "",
        };
    }
}
