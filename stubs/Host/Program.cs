// Stand-in for the host game and its mod loader at start-up: a console program that does their
// part and no more. It lays out a plug-in folder, loads each [BepInPlugin] class of the plug-in as
// the loader does (on a new GameObject kept across scenes), boots the game to its main menu and
// runs Unity's frame loop at a fixed 1/60 s with input read from a script (a file, or stdin).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;

namespace TabsBannerlord.Host
{
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;

        /// <summary>
        /// Host [--plugin DLL] [--root DIR] [--developer] [SCRIPT|-]. The plug-in defaults to the
        /// built Plugin project's assembly; the game folder to a new temporary one.
        /// </summary>
        public static int Main(string[] args)
        {
            string plugin = null, root = null, script = "-";
            bool developer = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugin" && i + 1 < args.Length) plugin = args[++i];
                else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--developer") developer = true;
                else script = args[i];
            }
            plugin = Path.GetFullPath(plugin ?? DefaultPlugin());
            root = Path.GetFullPath(root ?? Path.Combine(Path.GetTempPath(), "tabs-host-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            if (!File.Exists(plugin)) { Console.Error.WriteLine("No plug-in at " + plugin + "; build it first (dotnet build TabsBannerlord.sln)."); return 2; }
            var reader = script == "-" ? Console.In : new StreamReader(script);
            return Run(plugin, root, developer, reader, Console.Out);
        }

        /// <summary>The Plugin project's build output beside this program's own (Debug or Release).</summary>
        static string DefaultPlugin()
        {
            string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
            return Path.Combine(repo, "src", "Plugin", "bin", config, "net10.0", "TabsBannerlord.Maps.dll");
        }

        public static int Run(string pluginPath, string root, bool developer, TextReader script, TextWriter output)
        {
            var game = new Session(root, output);
            game.Install(pluginPath, developer);
            game.Boot();
            string line;
            while ((line = script.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                output.WriteLine("> " + line);
                if (!game.Command(line)) break;
            }
            return 0;
        }
    }

    /// <summary>One run of the game: its folders, the loaded plug-ins and the frame loop.</summary>
    public sealed class Session
    {
        readonly string _root;
        readonly TextWriter _out;

        public Session(string root, TextWriter output) { _root = root; _out = output; }

        /// <summary>
        /// Copies the plug-in with its data folders into BepInEx/plugins, points the loader's paths
        /// at the game folder and, when asked, turns the developer tools on in the plug-in's config.
        /// </summary>
        public void Install(string pluginPath, bool developer)
        {
            Paths.BepInExRootPath = Path.Combine(_root, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.CachePath);
            Application.dataPath = Path.Combine(_root, "Game_Data");
            Application.persistentDataPath = Path.Combine(_root, "persistent");
            string source = Path.GetDirectoryName(pluginPath);
            string folder = Path.Combine(Paths.PluginPath, Path.GetFileNameWithoutExtension(pluginPath));
            Directory.CreateDirectory(folder);
            // The plug-in and the libraries it ships; the engine, loader and game are the host's own.
            foreach (string dll in Directory.GetFiles(source, "*.dll").Where(f => !File.Exists(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(f)))))
                File.Copy(dll, Path.Combine(folder, Path.GetFileName(dll)), true);
            foreach (string dir in Directory.GetDirectories(source))
            {
                string name = Path.GetFileName(dir);
                if (name == "runtimes" || name == "ref") continue;
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(folder, name, Path.GetRelativePath(dir, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
            if (developer)
                File.WriteAllText(Path.Combine(Paths.CachePath, "TabsBannerlordMaps-unused.cfg"), "[Developer]\nEnableTools = true\nShowInspector = true\n");
            _pluginFile = Path.Combine(folder, Path.GetFileName(pluginPath));
        }

        string _pluginFile;

        /// <summary>Loads every [BepInPlugin] class as the loader does, then shows the game's main menu.</summary>
        public void Boot()
        {
            var assembly = Assembly.LoadFrom(_pluginFile);
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                var instance = (BaseUnityPlugin)loader.AddComponent(type);
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = instance, Location = _pluginFile };
                _out.WriteLine("Loaded plug-in " + meta.Name + " " + meta.Version + ".");
            }
            TABSSceneManager.Boot();
            Frames(2);
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoop.Frame(1f / 60f); }

        /// <summary>Runs one script line; false ends the run.</summary>
        public bool Command(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space), arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "frames": Frames(int.Parse(arg, CultureInfo.InvariantCulture)); return true;
                case "screen": Screen(); return true;
                case "click": Click(arg); return true;
                case "clickn": { string[] p = arg.Split(' ', 2); Click(p[1], int.Parse(p[0], CultureInfo.InvariantCulture)); return true; }
                case "tip": Press(GUI.Drawn.LastOrDefault(d => d.Enabled && Same(d.Tooltip, arg)) ?? GUI.Drawn.LastOrDefault(d => d.Enabled && Has(d.Tooltip, arg)), arg); return true;
                case "clickat": { string[] p = Words(arg); Press(Point(p, 0), p.Length > 2 ? Button(p[2]) : 0); return true; }
                case "drag": { string[] p = Words(arg); Drag(Point(p, 0), Point(p, 2), p.Length > 4 ? Button(p[4]) : 0); return true; }
                case "wheel": { string[] p = Words(arg); Input.FeedMouseMove(Point(p, 0)); Input.FeedScroll(new Vector2(0, Num(p[2]))); Frames(1); return true; }
                case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); return true;
                case "hold": Input.FeedKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true), true); Frames(1); return true;
                case "release": Input.FeedKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true), false); Frames(1); return true;
                case "type": Input.FeedText(arg); Frames(1); return true;
                case "replace": Replace(arg); return true;
                case "damage": Damage(arg); return true;
                case "quit": return false;
                default: _out.WriteLine("Unknown command: " + verb + " (click TEXT, clickn N TEXT, tip TOOLTIP, clickat X Y [left|right|middle], drag X1 Y1 X2 Y2 [BUTTON], wheel X Y NOTCHES, key KEYCODE, hold KEYCODE, release KEYCODE, type TEXT, replace N TEXT, frames N, screen, damage TEAM AMOUNT, quit)"); return true;
            }
        }

        /// <summary>Prints what the last Repaint drew, then the game's own menu buttons.</summary>
        void Screen()
        {
            _out.WriteLine("  Scene \"" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "\"");
            foreach (var d in GUI.Drawn) _out.WriteLine("  " + d);
            foreach (var b in MenuButtons()) _out.WriteLine("  MenuButton \"" + Label(b) + "\"");
            foreach (var g in UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => !u.IsRider && u.unitBlueprint != null).GroupBy(u => u.Team + " " + u.unitBlueprint.name))
                _out.WriteLine("  Unit " + g.Key + " x" + g.Count() + ", " + g.Count(u => u.data != null && !u.data.Dead) + " standing, looking "
                    + g.Where(u => u.api != null).Aggregate(Vector3.zero, (a, u) => a + u.api.LookDirection).normalized);
            if (UnityEngine.Object.FindObjectOfType<Landfall.TABS.GameMode.BaseGameMode>() is { } mode && mode.Winner.HasValue) _out.WriteLine("  " + mode.Winner + " won");
            if (Application.QuitRequested) _out.WriteLine("  (the game was asked to quit)");
        }

        /// <summary>Clicks the drawn control whose text is the given text (else one that contains it), or a menu button;
        /// with nth, the nth (from 1, in drawing order) control whose caption is the text.</summary>
        void Click(string text, int nth = 0)
        {
            // "TextField N" is the Nth text field drawn (from 1); a caption drawn over a button (a label on an
            // empty button) is clicked where it stands, as a person would.
            var field = System.Text.RegularExpressions.Regex.Match(text, @"^TextField\s*(\d*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var hit = field.Success ? TextField(field.Groups[1].Length > 0 ? int.Parse(field.Groups[1].Value) : 1) : null;
            if (nth > 0)
            {
                var controls = GUI.Drawn.Where(d => d.Kind != "Label" && Same(d.Text, text)).ToList();
                hit ??= (controls.Count > 0 ? controls : GUI.Drawn.Where(d => d.Kind == "Label" && Same(d.Text, text)).ToList()).ElementAtOrDefault(nth - 1);
            }
            hit ??= nth > 0 ? null : GUI.Drawn.LastOrDefault(d => d.Enabled && d.Kind != "Label" && Same(d.Text, text))
                ?? GUI.Drawn.LastOrDefault(d => d.Kind == "Label" && Same(d.Text, text))
                ?? GUI.Drawn.LastOrDefault(d => d.Enabled && d.Kind != "Label" && Has(d.Text, text));
            if (hit != null) { Press(hit.Rect.center, 0); return; }
            var button = MenuButtons().FirstOrDefault(b => Same(Label(b), text));
            if (button == null) { _out.WriteLine("Nothing to click called \"" + text + "\"."); return; }
            button.Press();
            Frames(1);
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static bool Has(string a, string b) => a != null && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
        static GUIDrawn TextField(int n) => GUI.Drawn.Where(d => d.Kind == "TextField").ElementAtOrDefault(n - 1);

        void Press(GUIDrawn hit, string what)
        {
            if (hit == null) _out.WriteLine("Nothing to click called \"" + what + "\".");
            else Press(hit.Rect.center, 0);
        }

        /// <summary>Presses and releases a mouse button (0 left, 1 right, 2 middle) at a screen point (origin top left), a frame each.</summary>
        void Press(Vector2 point, int button)
        {
            Input.FeedMouseMove(point);
            Input.FeedMouseButton(button, true);
            Frames(1);
            Input.FeedMouseButton(button, false);
            Frames(1);
        }

        /// <summary>Presses a button at one point, moves to the other over five frames and lets go there.</summary>
        void Drag(Vector2 from, Vector2 to, int button)
        {
            Input.FeedMouseMove(from);
            Input.FeedMouseButton(button, true);
            Frames(1);
            for (int i = 1; i <= 5; i++) { Input.FeedMouseMove(Vector2.Lerp(from, to, i / 5f)); Frames(1); }
            Input.FeedMouseButton(button, false);
            Frames(1);
        }

        /// <summary>"replace N TEXT": selects the Nth text field's text and types TEXT over it.</summary>
        void Replace(string arg)
        {
            string[] p = arg.Split(' ', 2);
            var field = TextField(int.Parse(p[0], CultureInfo.InvariantCulture));
            if (field == null) { _out.WriteLine("No text field " + p[0] + "."); return; }
            Press(field.Rect.center, 0);
            for (int i = 0; i < field.Text.Length; i++) { Input.FeedKey(KeyCode.Backspace, true); Input.FeedKey(KeyCode.Backspace, false); }
            Input.FeedText(p.Length > 1 ? p[1] : "");
            Frames(1);
        }

        static string[] Words(string arg) => arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector2 Point(string[] p, int i) => new Vector2(Num(p[i]), Num(p[i + 1]));
        static int Button(string name) => name.ToLowerInvariant() switch { "right" => 1, "middle" => 2, _ => 0 };

        void Key(KeyCode key)
        {
            Input.FeedKey(key, true);
            Frames(1);
            Input.FeedKey(key, false);
            Frames(1);
        }

        /// <summary>"damage red 50": every standing unit of that team takes the damage, through its health handler.</summary>
        void Damage(string arg)
        {
            string[] parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var team = (Team)Enum.Parse(typeof(Team), parts[0], true);
            float amount = parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 1000f;
            int hit = 0;
            foreach (var unit in UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == team && u.data != null && !u.data.Dead))
            {
                unit.data.healthHandler.TakeDamage(amount, Vector3.zero, null, DamageType.Default);
                hit++;
            }
            _out.WriteLine("Damaged " + hit + " " + team + " units.");
            Frames(1);
        }

        /// <summary>The game's buttons a person can see and press, in their menu order: a canvas group that hides its children hides them.</summary>
        static IEnumerable<UnityEngine.UI.Button> MenuButtons()
        {
            return UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Where(b => b.isActiveAndEnabled && Shown(b.transform)).OrderBy(b => Place(b.transform), StringComparer.Ordinal);
        }

        /// <summary>Where a control stands among its parents' children, from the top: its order on screen.</summary>
        static string Place(Transform t) => t == null ? "" : Place(t.parent) + t.GetSiblingIndex().ToString("D4");

        static bool Shown(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup g && (g.alpha <= 0 || !g.interactable)) return false;
            return true;
        }

        static string Label(UnityEngine.UI.Button b) { return b.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text ?? b.name; }
    }
}
