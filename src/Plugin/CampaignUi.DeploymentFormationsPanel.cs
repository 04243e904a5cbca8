using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>The deployment formation picker, split out of CampaignUi. UnityEngine.GUIStyle is a reference type, so the panel uses the host's own styles.</summary>
internal sealed class DeploymentFormationsPanel
{
    private readonly CampaignUi Ui;

    internal DeploymentFormationsPanel(CampaignUi host) { Ui = host; }

    // The host's static tables resolve through these aliases, so the
    // bodies keep their names without hand-qualification.
    private static string[] DeploymentFormationHints => CampaignUi.DeploymentFormationHints;

    private static UiIcon[] DeploymentFormationIcons => CampaignUi.DeploymentFormationIcons;

    private static string[] DeploymentFormationNames => CampaignUi.DeploymentFormationNames;

    private static DeploymentFormation[] DeploymentFormations => CampaignUi.DeploymentFormations;

    // The shared styles live on CampaignUi; these read through to it
    // rather than copying.
    private GUIStyle _accentButton => Ui._accentButton;
    private GUIStyle _button       => Ui._button;
    private GUIStyle _mapLabel     => Ui._mapLabel;

    /// <summary>
    /// Draws the picker row from x and returns the x just past its last control. count is the
    /// number of selected troops; at zero every button is disabled and the readouts show a dash.
    /// </summary>
    internal float DrawDeploymentFormations(BattleSession battle, float x, float y, int count)
    {
        // The four tables are read at the same index, so they must stay the same length and in the
        // same order. DeploymentFormations sets the length.
        for (var i = 0; i < DeploymentFormations.Length; i++)
        {
            var f = DeploymentFormations[i];
            var nm = DeploymentFormationNames[i];
            var hint = DeploymentFormationHints[i] +
                       "\nSelected troops only. If it won't fit, the whole layout shifts inward.";

            if (Ui.IconButton(new Rect(x + i * 36, y, 34, 30),
                              DeploymentFormationIcons[i], "", nm + "\n" + hint,
                              count > 0, count > 0 && battle.CurrentDeploymentFormation == f))
                battle.ApplyDeploymentFormation(f);
        }

        // Each icon takes 36 px (34 wide plus a 2 px gap), then 8 px separate the groups. With 5
        // formations the width controls start 188 px to the right.
        x += DeploymentFormations.Length * 36 + 8;

        // Frontage can only change with at least two troops, and only for formations that allow
        // it.
        var canWidth = count > 1 && battle.DeploymentFormationCanChangeWidth;
        var columns  = battle.DeploymentFormationColumns;
        var layout = "Frontage: soldiers per rank. " +
            (battle.DeploymentFormationCanChangeWidth
                ? "A narrower frontage creates more ranks."
                : "Use spacing to resize a circle, square or wedge.");
        if (Ui.IconButton(new Rect(x, y, 28, 30), UiIcon.Minus, "", "Narrower frontage. " + layout,
                          canWidth && columns > 1))
            battle.ChangeDeploymentFormationWidth(-1);
        GUI.Label(new Rect(x + 30, y + 3, 60, 24),
                  new GUIContent(count == 0 || !canWidth ? "— wide" : columns + " wide", layout),
                  _mapLabel);
        // Frontage never exceeds the troop count, because a rank can't hold more soldiers than are
        // selected.
        if (Ui.IconButton(new Rect(x + 92, y, 28, 30), UiIcon.Plus, "", "Wider frontage. " + layout,
                          canWidth && columns < count))
            battle.ChangeDeploymentFormationWidth(1);
        x += 130;

        var gap = battle.DeploymentFormationSpacing;
        // Spacing stays between 0.75 and 2.0. The 0.0001 margin keeps a value sitting at a limit
        // from reading as just inside it after repeated 0.15 steps.
        if (Ui.IconButton(new Rect(x, y, 28, 30), UiIcon.Minus, "",
                          "Tighter. Everyone still gets room to stand.", count > 1 && gap > 0.75 + 0.0001))
            battle.AdjustDeploymentFormationSpacing(-0.15);
        GUI.Label(new Rect(x + 30, y + 3, 60, 24),
                  new GUIContent(count == 0 ? "gap —" : "gap " + (gap * 100).ToString("0") + "%",
                                 "Spacing against this formation's default. " +
                                 "Big troops always get the room they need."), _mapLabel);
        if (Ui.IconButton(new Rect(x + 92, y, 28, 30), UiIcon.Plus, "",
                          "Looser spacing. Spacing against this formation's default. " +
                          "Big troops always get the room they need.",
                          count > 1 && gap < 2.0 - 0.0001))
            battle.AdjustDeploymentFormationSpacing(0.15);

        // The spacing group takes 120 px, so callers can place the next control at the returned x.
        return x + 120;
    }

    /// <summary>
    /// Both GUI.enabled and the shared label colour are changed here and put back before returning.
    /// Drawing between those points inherits the temporary state.
    /// </summary>
    internal bool DeploymentFormationButton(Rect r, UiIcon icon, string text, string tooltip,
                                            bool enabled, bool selected)
    {
        var old = GUI.enabled;
        // Called with the caller's enabled state before it is narrowed below.
        Ui.DenyIfPressed(r, old, enabled);
        GUI.enabled = old && enabled;
        var clicked = GUI.Button(r, new GUIContent("", tooltip), selected ? _accentButton : _button);
        if (clicked) Ui.PlayUi(UiSound.Click);

        var color = selected ? Ui.Ink : Ui.Paper;
        Ui.Icon(new Rect(r.center.x - 11, r.y + 4, 22, 22), icon, color);
        // _mapLabel is the host's own style object, so this colour change reaches every other
        // label until it is restored.
        var old2 = _mapLabel.normal.textColor;
        _mapLabel.normal.textColor = color;
        GUI.Label(new Rect(r.x + 2, r.y + 28, r.width - 4, 17), text, _mapLabel);
        _mapLabel.normal.textColor = old2;
        GUI.enabled = old;
        Ui.Hint(r, tooltip);
        return clicked;
    }
}
