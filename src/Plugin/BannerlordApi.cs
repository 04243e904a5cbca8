using System;
using System.Collections.Generic;
using TabsBannerlord.Plugin;
using UnityEngine;

namespace TabsBannerlord.Modding
{
    /// <summary>
    /// What a code mod may add to the campaign map: buttons on the map's toolbar, and one window
    /// at a time drawn on paper over the map (Escape closes it).
    /// </summary>
    public static class BannerlordApi
    {
        /// <summary>A mod's window; draw gets the paper's inner rectangle.</summary>
        public sealed class Window
        {
            internal string Title = "";
            internal Action<Rect> Draw;
            public void Close() { if (OpenWindow == this) OpenWindow = null; }
        }

        sealed class MapButton { public string Label = "", Tip = ""; public Action Click; }
        static readonly List<MapButton> Buttons = new List<MapButton>();
        const float ButtonWidth = 132f;

        public static Window OpenWindow { get; private set; }

        public static void AddMapButton(string label, string tip, Action click) => Buttons.Add(new MapButton { Label = label ?? "", Tip = tip ?? "", Click = click });

        public static Window Open(string title, Action<Rect> draw) => OpenWindow = new Window { Title = title ?? "", Draw = draw };

        internal static bool HasMapButtons => Buttons.Count > 0;
        internal static float MapButtonsWidth(CampaignUi ui) => Buttons.Count * (ButtonWidth + 4f);

        internal static void DrawMapButtons(CampaignUi ui, Rect r)
        {
            for (int i = 0; i < Buttons.Count; i++)
                if (ui.IconButton(new Rect(r.x + i * (ButtonWidth + 4f), r.y, ButtonWidth, r.height), UiIcon.Book, Buttons[i].Label, Buttons[i].Tip))
                    Run(ui, Buttons[i].Click);
        }

        internal static void DrawWindow(CampaignUi ui, float w, float h)
        {
            Window win = OpenWindow;
            if (win == null) return;
            ui.Dim(w, h);
            Rect r = ui.Center(w, h, 1100, 720);
            ui.Document(r, PaperKind.Codex);
            ui.PanelHeading(r, "Mod", win.Title);
            Run(ui, () => win.Draw?.Invoke(new Rect(r.x + 32f, r.y + 136f, r.width - 64f, r.height - 220f)));
            if (ui.IconButton(new Rect(r.x + 24f, r.yMax - 64f, 160f, 44f), UiIcon.Close, "Close", "[Escape]")) win.Close();
        }

        // A mod's fault closes its window and shows as a notice rather than breaking the screen.
        static void Run(CampaignUi ui, Action action)
        {
            try { action?.Invoke(); }
            catch (Exception e) { OpenWindow = null; ui._p.Notice = "A mod failed: " + e.Message; ui._p.Log.LogWarning("[mods] " + e); }
        }
    }
}
