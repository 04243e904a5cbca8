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
                File.WriteAllText(Path.Combine(Paths.CachePath, "TabsBannerlordMaps-unused.cfg"), "[Developer]\nEnableTools = true\n");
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
                case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); return true;
                case "type": Input.FeedText(arg); Frames(1); return true;
                case "damage": Damage(arg); return true;
                case "quit": return false;
                default: _out.WriteLine("Unknown command: " + verb + " (click TEXT, key KEYCODE, type TEXT, frames N, screen, damage TEAM AMOUNT, quit)"); return true;
            }
        }

        /// <summary>Prints what the last Repaint drew, then the game's own menu buttons.</summary>
        void Screen()
        {
            _out.WriteLine("  Scene \"" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "\"");
            foreach (var d in GUI.Drawn) _out.WriteLine("  " + d);
            foreach (var b in MenuButtons()) _out.WriteLine("  MenuButton \"" + Label(b) + "\"");
            if (Application.QuitRequested) _out.WriteLine("  (the game was asked to quit)");
        }

        /// <summary>Clicks the drawn control whose text is the given text (else one that contains it), or a menu button.</summary>
        void Click(string text)
        {
            // "TextField N" is the Nth text field drawn (from 1); a caption drawn over a button (a label on an
            // empty button) is clicked where it stands, as a person would.
            var field = System.Text.RegularExpressions.Regex.Match(text, @"^TextField\s*(\d*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var hit = field.Success ? GUI.Drawn.Where(d => d.Kind == "TextField").ElementAtOrDefault((field.Groups[1].Length > 0 ? int.Parse(field.Groups[1].Value) : 1) - 1) : null;
            hit ??= GUI.Drawn.LastOrDefault(d => d.Enabled && d.Kind != "Label" && string.Equals(d.Text, text, StringComparison.OrdinalIgnoreCase))
                ?? GUI.Drawn.LastOrDefault(d => d.Kind == "Label" && string.Equals(d.Text, text, StringComparison.OrdinalIgnoreCase))
                ?? GUI.Drawn.LastOrDefault(d => d.Enabled && d.Kind != "Label" && d.Text != null && d.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null)
            {
                Input.FeedMouseMove(hit.Rect.center);
                Input.FeedMouseButton(0, true);
                Frames(1);
                Input.FeedMouseButton(0, false);
                Frames(1);
                return;
            }
            var button = MenuButtons().FirstOrDefault(b => string.Equals(Label(b), text, StringComparison.OrdinalIgnoreCase));
            if (button == null) { _out.WriteLine("Nothing to click called \"" + text + "\"."); return; }
            button.Press();
            Frames(1);
        }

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
            return UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Where(b => b.isActiveAndEnabled && Shown(b.transform)).OrderBy(b => b.transform.GetSiblingIndex());
        }

        static bool Shown(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<CanvasGroup>() is CanvasGroup g && (g.alpha <= 0 || !g.interactable)) return false;
            return true;
        }

        static string Label(UnityEngine.UI.Button b) { return b.GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text ?? b.name; }
    }
}
