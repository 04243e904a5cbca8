/*
 * Moves the UI into and out of the game's own settings screen. OpenGameSettings asks GameSettings
 * to open, records the screen to come back to and switches to the settings screen. Each frame,
 * UpdateGameSettings checks whether that screen has closed and, once it has, returns to the
 * campaign map or the start screen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Entry and exit for the game's own settings screen.
    /// </summary>
    internal sealed class GameSettingsPanel
    {
        private readonly CampaignUi Ui;
        internal GameSettingsPanel(CampaignUi host) => Ui = host;

        private Core.Campaign.Campaign C => Ui.C;
        private UiScreen Screen => Ui.Screen;
        private BannerlordPlugin _p => Ui._p;
        private UiScreen _settingsReturn => Ui._settingsReturn;
        private GUIStyle _small => Ui._small;
        private List<(string Msg, float Until, string Icon)> _toasts => Ui._toasts;
        internal void OpenGameSettings()
        {
            // Calling this again while already on the settings screen does nothing, so the
            // recorded return screen is not overwritten.
            if (Screen == UiScreen.GameSettings) return;
            // An empty string means the screen opened. Any other text is the reason it failed,
            // which is shown as a notice and a five-second toast.
            var why = GameSettings.Open();
            if (why.Length > 0)
            {
                _p.Notice = why;
                _toasts.Add((why, Time.unscaledTime + 5, null));
                return;
            }
            // Only the campaign map with a live campaign returns to the map. Every other screen
            // returns to the start screen.
            Ui._settingsReturn = Screen == UiScreen.Map && C != null ? UiScreen.Map : UiScreen.Start;
            Ui._saveOpen = false;
            Ui.SuspendMap();
            Ui.ClearHeroRetrainingReview();
            Ui.Screen = UiScreen.GameSettings;
        }

        internal void UpdateGameSettings()
        {
            // Waits until GameSettings reports that it has closed, whether through its own Back
            // button or the Escape handling below.
            if (Screen != UiScreen.GameSettings || GameSettings.IsOpen) return;
            GameSettings.Forget();
            if (_settingsReturn == UiScreen.Map && C != null) Ui.OpenMap();
            else Ui.OpenStartScreen();
        }

        internal void DrawGameSettingsScreen(float w, float h)
        {
            var e = Event.current;
            // While a popup is open, Escape is left to the popup. Otherwise Escape closes
            // settings, and UpdateGameSettings handles the way back.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && !GameSettings.PopupOpen)
            {
                GameSettings.Close();
                e.Use();
            }
            GUI.Label(new Rect(16, h - 30, 640, 24), "Game settings · Back or Escape returns to your campaign", _small);
        }
    }
}
