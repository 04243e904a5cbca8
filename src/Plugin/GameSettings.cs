using Landfall.TABS;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// TABS's own settings screen, opened from the campaign. When it closes (its Back button or Close)
    /// the campaign interface is told, through Ui.UpdateGameSettings, to come back.
    /// </summary>
    internal static class GameSettings
    {
        static SettingsMenu _menu;

        /// <summary>Empty when the settings screen can open now; otherwise why it cannot.</summary>
        internal static string AvailabilityReason()
        {
            if (TABSSceneManager.IsLoading) return "TABS is loading; its settings open once it has finished.";
            if (!TABSSceneManager.IsInMainMenuScene()) return "TABS's settings open from its main menu: finish the battle first.";
            return SettingsMenu.Instance == null ? "TABS's settings screen was not found." : "";
        }

        /// <summary>Opens the settings screen; empty when it opened, otherwise why it did not.</summary>
        internal static string Open()
        {
            string why = AvailabilityReason();
            if (why.Length > 0) return why;
            Forget();
            _menu = SettingsMenu.Instance;
            _menu.Closed += Closed;
            _menu.Open();
            return "";
        }

        /// <summary>False once the screen has closed, or has gone with its scene.</summary>
        internal static bool IsOpen => _menu != null && _menu.IsOpen;

        /// <summary>A popup of the screen is up: it owns Escape.</summary>
        internal static bool PopupOpen => IsOpen && _menu.PopupOpen;

        internal static void Close() { if (IsOpen) _menu.Close(); }

        /// <summary>Lets go of the closed screen.</summary>
        internal static void Forget()
        {
            if (!ReferenceEquals(_menu, null)) _menu.Closed -= Closed;
            _menu = null;
        }

        static void Closed() => BannerlordPlugin.Instance?.Ui.UpdateGameSettings();
    }
}
