/*
 * Shows the mods registry as a scrollable list of rows, and lets the player reorder mods or switch
 * them on or off through ModRegistry. The screen is a state of the host CampaignUi: Open records
 * the screen to return to and switches to Mods, Draw runs every GUI pass while that screen is
 * active, and Close goes back. Each row reads ModInfo flags to pick an icon and a status line.
 * Changes take effect only at the next start, so after a change the footer shows a restart notice.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // "Mods" screen: the installed mods and their order. Turning a mod off or
    // moving it changes what the next game start loads, so the screen says a
    // restart is needed instead of pretending the change has taken effect.
    // The list is read from the mods registry (ModRegistry).
    internal sealed class ModsPanel
    {
        readonly CampaignUi Ui;
        /// <summary>
        /// Scroll offset of the list; Open resets it so the list always starts at the top.
        /// </summary>
        Vector2 _scroll;
        UiScreen _back;                 // where Back returns; defaults to the main menu

        internal ModsPanel(CampaignUi host) => Ui = host;

        GUIStyle _heading => Ui._heading;
        GUIStyle _small => Ui._small;
        GUIStyle _label => Ui._label;

        internal void Open()
        {
            // Reopening while already on Mods keeps the earlier return target; otherwise Back
            // would lead to the Mods screen itself.
            _back = Ui.Screen == UiScreen.Mods ? _back : Ui.Screen;
            _scroll = Vector2.zero;
            Ui.Screen = UiScreen.Mods;
        }

        /// <summary>
        /// If the return target is somehow Mods, Back goes to the start screen instead, so Close
        /// never leaves the player on this screen.
        /// </summary>
        internal void Close() => Ui.Screen = _back == UiScreen.Mods ? UiScreen.Start : _back;

        internal void Draw(float w, float h)
        {
            Ui.TableBackdrop(w, h);
            Rect panel = Ui.Center(w, h, 1060f, 740f);
            Ui.Document(panel, PaperKind.Codex);
            Ui.PanelHeading(panel, "Mods", "Mods for the campaign",
                "Turn mods on or off and set their order. Where two mods change the same thing, the lower one wins.");

            var mods = ModRegistry.Mods;
            Rect listArea = new Rect(panel.x + 24f, panel.y + 132f, 1012f, 490f);
            float rowHeight = 104f;
            // The content is at least as tall as the view so short lists don't scroll: 3 mods need
            // 312 px and get 490, while 6 mods need 624 px and scroll.
            _scroll = GUI.BeginScrollView(listArea, _scroll, new Rect(0f, 0f, 988f,
                Math.Max(listArea.height, mods.Count * rowHeight)));

            if (mods.Count == 0)
                GUI.Label(new Rect(24f, 24f, 940f, 120f),
                    "No mods installed.\n" +
                    "Put a mod's folder, with its mod.json, in " + ModRegistry.ModsDir + ". " +
                    "C# mods are BepInEx plugins and show here once they have registered.",
                    _label);
            // Each row takes 104 px of the scroll content, but only 94 px are drawn, which leaves
            // a 10 px gap between cards.
            for (int i = 0; i < mods.Count; i++)
                DrawMod(new Rect(0f, i * rowHeight, 988f, rowHeight - 10f), mods[i], i, mods.Count);

            GUI.EndScrollView();

            Ui.PanelFooter(panel);
            if (Ui.IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 180f, 44f), UiIcon.Back,
                    "Back", "Back. [Escape]", true, false))
            { Close(); return; }
            if (Ui.IconButton(new Rect(panel.x + 216f, panel.yMax - 64f, 220f, 44f), UiIcon.Load,
                    "Open mods folder", ModRegistry.ModsDir, true, false))
                OpenFolder();
            // The notice is styled as a heading once something has changed, and it is blank when
            // there are no mods.
            string note = ModRegistry.Changed
                ? "Restart TABS for the changes to apply."
                : (mods.Count > 0 ? "Changes apply when TABS is next started." : "");
            GUI.Label(new Rect(panel.x + 456f, panel.yMax - 62f, 580f, 44f), note,
                ModRegistry.Changed ? _heading : _small);

            Event e = Event.current;
            // Escape is checked after drawing and is consumed, so no other handler also acts on
            // the same key press.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { Close(); e.Use(); }
        }

        void DrawMod(Rect row, ModInfo mod, int index, int count)
        {
            Ui.Surface(row);
            // Only a running mod can be flagged: it gets the warning icon if it reported an error
            // or didn't load. A mod that isn't running shows the pause icon.
            bool missing = mod.Running && (mod.Error.Length > 0 || !mod.Loaded);
            Ui.Icon(new Rect(row.x + 16f, row.y + 20f, 30f, 30f),
                missing ? UiIcon.Warning : mod.Running ? UiIcon.Study : UiIcon.Pause,
                missing ? Ui.Rubric : mod.Running ? Ui.Brass : Ui.Muted);

            // Name, version + author on one line, kind + id, then what is happening.
            // The tooltip carries the folder too, so two copies of one mod stay apart.
            string title = mod.Name + (mod.Pack.Version > 0 ? " v" + mod.Pack.Version : "") +
                           (mod.Pack.Author.Length > 0 ? " by " + mod.Pack.Author : "");
            GUI.Label(new Rect(row.x + 60f, row.y + 10f, 620f, 28f), new GUIContent(title, mod.Id), _heading);
            GUI.Label(new Rect(row.x + 60f, row.y + 38f, 620f, 24f),
                new GUIContent(Kinds(mod) + " · " + mod.Id, mod.Folder), _small);
            GUI.Label(new Rect(row.x + 60f, row.y + 62f, 620f, 30f), new GUIContent(Status(mod), mod.Error), _small);

            // Load order only means something once there are two mods to order.
            float buttons = row.xMax - 316f;
            // Up is passed false on the first row and Down is passed false on the last row.
            if (Ui.Button(new Rect(buttons, row.y + 24f, 70f, 40f), "Up", index > 0))
                ModRegistry.Move(mod, -1);
            if (Ui.Button(new Rect(buttons + 78f, row.y + 24f, 70f, 40f), "Down", index < count - 1))
                ModRegistry.Move(mod, 1);
            if (Ui.IconButton(new Rect(buttons + 160f, row.y + 24f, 140f, 40f), mod.Enabled ? UiIcon.Study : UiIcon.Pause,
                    mod.Enabled ? "On" : "Off", mod.Enabled ? "Turn this mod off from the next start." : "Turn this mod on from the next start.",
                    true, mod.Enabled))
                ModRegistry.SetEnabled(mod, !mod.Enabled);
        }

        static string Kinds(ModInfo mod)
        {
            // The labels of absent kinds become empty strings and are filtered out. A mod with
            // content and code reads "Content, C#", and one with none of the three reads "Nothing
            // to load".
            string[] kinds = new[] { mod.HasContent ? "Content" : "", mod.HasAssets ? "Assets" : "", mod.HasCode ? "C#" : "" }
                .Where(k => k.Length > 0).ToArray();
            return kinds.Length > 0 ? string.Join(", ", kinds) : "Nothing to load";
        }

        static string Status(ModInfo mod)
        {
            // The checks run in order: not running, then error, then not loaded. An error outranks
            // the loaded flag, and Enabled only chooses between the wording for "this session" and
            // "next start".
            if (!mod.Running)
                return mod.Enabled ? "Off this session; on from the next start." : "Off.";
            if (mod.Error.Length > 0) return "Not loaded: " + FirstLine(mod.Error);
            if (!mod.Loaded) return "Not loaded.";
            return mod.Enabled ? "Loaded." : "Loaded this session; off from the next start.";
        }

        static string FirstLine(string text)
        {
            int cut = text.IndexOf('\n');
            // If there is more than one line, the first line gets a trailing ellipsis. The result
            // is then capped: a 200-character line becomes 147 characters plus "…".
            string line = cut < 0 ? text : text.Substring(0, cut) + " …";
            return line.Length > 150 ? line.Substring(0, 147) + "…" : line;
        }

        // Opens the mods folder in the system's file manager.
        static void OpenFolder()
        {
            try
            {
                // The folder is created first, so the file manager always has a folder to open,
                // even before any mod is installed. Backslashes become forward slashes for the
                // file URL.
                Directory.CreateDirectory(ModRegistry.ModsDir);
                Application.OpenURL("file:///" + ModRegistry.ModsDir.Replace('\\', '/'));
            }
            catch (Exception ex)
            {
                BannerlordPlugin.Instance?.Log.LogWarning($"[mods] could not open the mods folder: {ex.Message}");
            }
        }
    }
}
