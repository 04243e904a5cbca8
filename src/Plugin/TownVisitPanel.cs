using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The town visit (Tab or gate, or walking nightly crimes): the button to walk a town or castle
    // in person and the HUD in it, plus the keep's own door. Stateless apart from the UI host.
    internal sealed class TownVisitPanel
    {
        private readonly CampaignUi Ui;

        internal TownVisitPanel(CampaignUi host) { Ui = host; }

        private Campaign C => Ui.C;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private BannerlordPlugin _p => Ui._p;
        private Conversation _talk => Ui._talk;

        // Town or castle screen: the button to walk the place in person (the settlement screen's
        // centre has no obvious trigger).
        internal void DrawTownVisitButton(Rect panel, Settlement s)
        {
            bool town = s.Type == SettlementType.Town, castle = s.Type == SettlementType.Castle;
            if (!town && !castle) return;
            // An empty reason means a visit is allowed. Any other text disables both buttons below
            // and becomes their tooltip.
            string why = C.TownVisitReason();
            string what = town ? "town" : "castle";
            // The && short-circuits, so LaunchTownVisit runs only on a click. A failed launch
            // reports the plugin's notice, and only when that notice has text.
            if (Ui.IconButton(new Rect(panel.xMax - 224f, panel.y + 22f, 200f, 44f), UiIcon.Hero,
                    "Walk in " + what,
                    why.Length > 0 ? why
                    : "Walk round the " + what + " in person as your character, just for fun. You can't fight anyone there. Walk out through the gate or press Tab to come back. Time stands still while you walk.",
                    why.Length == 0, false) && !_p.LaunchTownVisit(TownStart.Gate))
            {
                if (!string.IsNullOrEmpty(_p.Notice)) Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
            }
            // Towns and castles have a keep: its own door opens on the hall inside (nobles, the
            // steward, the guards).
            bool keepOpen = C.HasKeepAccess(s);
            // This sits left of the walk button: it ends at xMax-234, leaving a 10px gap before
            // the walk button at xMax-224.
            if (Ui.IconButton(new Rect(panel.xMax - 424f, panel.y + 22f, 190f, 44f), UiIcon.Castle,
                    keepOpen ? "Walk into keep" : "Walk to keep",
                    why.Length > 0 ? why
                    : keepOpen
                        ? "Step into the keep's hall in person: talk to the lords and ladies staying there, the steward and the guards. Walk out of the door to see the rest of the " + what + "."
                        : "Walk up to the keep's door in person. The guards keep it shut to strangers: talk to them (a bribe opens it), or walk round the " + what + ".",
                    why.Length == 0, false))
            {
                // An open keep starts the walk in the hall. Otherwise it starts outside the shut
                // door.
                bool ok = _p.LaunchTownVisit(keepOpen ? TownStart.Hall : TownStart.KeepDoor);
                if (!ok && !string.IsNullOrEmpty(_p.Notice)) Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
            }
        }

        // The in-visit action HUD: name, conversation prompt, leave, and the conversation panel.
        internal void DrawTownVisitHud(BattleSession b, float w, float h)
        {
            // A staged visit shows the execution HUD alone: no name bar, leave button or prompts.
            if (b.IsStaged) { Ui.DrawExecutionHud(b, w, h); return; }
            // Centred 600px bar; at w=1920 it spans x 660 to 1260.
            Rect bar = new Rect(w / 2f - 300f, 8f, 600f, 56f);
            Ui.Board(bar, true);
            GUI.Label(new Rect(bar.x + 16f, bar.y + 4f, 400f, 22f),
                b.InKeep ? "Keep" : b.TownIsCastle ? "Castle" : "Town", _eyebrow);
            GUI.Label(new Rect(bar.x + 16f, bar.y + 24f, 400f, 28f),
                b.InKeep ? "The hall of " + b.TownName : b.TownName, _label);
            // Leave: back to the world in one button (gate-door leaving still works too).
            if (Ui.IconButton(new Rect(bar.xMax - 176f, bar.y + 8f, 164f, 40f), UiIcon.Back,
                    b.IsCrimeMission ? "Give up (Tab)" : "Leave (Tab)",
                    b.IsCrimeMission ? "Slip away and leave it for tonight. If the alarm is up, it still counts against you."
                    : "Walk back to your party. Conversations you had here count; nothing else changes.", true, true))
            { Ui.EndConversation(); _p.ReturnFromBattle(); return; }
            // The crime overlay is drawn before the conversation check, so it stays up while
            // talking.
            if (b.IsCrimeMission) Ui.DrawCrimeMissionHud(b, bar, w, h);
            // The conversation panel takes over the lower screen, so the return keeps the hint and
            // prompt from drawing under it.
            if (_talk != null) { Ui.DrawConversation(w, h, true); return; }
            // Keep door hint: nobody to talk to and the keep's door is shut.
            if (b.TownTalkTargetName.Length == 0 && b.AtShutKeepDoor)
            {
                Rect hint = new Rect(w / 2f - 230f, h * 0.62f, 460f, 44f);
                Ui.Board(hint, false);
                GUI.Label(new Rect(hint.x + 14f, hint.y + 11f, hint.width - 28f, 24f),
                    "The keep's door is barred to you. Talk to the guards.", _label);
            }
            // This shares its y position with the door hint. The name-length checks ensure only
            // one of them shows.
            if (b.TownTalkTargetName.Length > 0)
            {
                // The bound key comes from config, so the prompt follows any rebinding.
                string key = _p.CfgTalk.Value.ToString();
                Rect prompt = new Rect(w / 2f - 170f, h * 0.62f, 340f, 44f);
                Ui.Board(prompt, false);
                GUI.Label(new Rect(prompt.x + 14f, prompt.y + 6f, 44f, 32f), "[" + key + "]", _heading);
                GUI.Label(new Rect(prompt.x + 62f, prompt.y + 11f, prompt.width - 74f, 24f),
                    b.TownTalkPrompt, _label);
            }
        }
    }
}
