// Stand-in for the BepInEx plug-in loader's public API as the plug-in uses it: BaseUnityPlugin (Config,
// Logger), the plug-in attributes, Paths, Chainloader.PluginInfos, ConfigFile/ConfigEntry writing and
// reading a plain .cfg text file, and ManualLogSource writing to the console and a log file.
// Also HarmonyX's Harmony.UnpatchSelf(), which the real Lib.Harmony lacks. Written from the callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>The loader's folders. Each can be set by the start program; unset ones lie under BepInExRootPath.</summary>
    public static class Paths
    {
        static string _plugins, _config, _cache;
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string PluginPath { get => _plugins ?? Path.Combine(BepInExRootPath, "plugins"); set => _plugins = value; }
        public static string ConfigPath { get => _config ?? Path.Combine(BepInExRootPath, "config"); set => _config = value; }
        public static string CachePath { get => _cache ?? Path.Combine(BepInExRootPath, "cache"); set => _cache = value; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    /// <summary>A plug-in: a MonoBehaviour whose [BepInPlugin] attribute names its config file and log source.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the start program adds each one it loads.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>A named log source: every line goes to the console and is appended to LogFilePath.</summary>
    public class ManualLogSource
    {
        static readonly object Gate = new object();
        /// <summary>The shared log file; by default LogOutput.log under the BepInEx folder.</summary>
        public static string LogFilePath { get; set; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Lines go straight to the console and the file at every level. BepInEx instead raises
            // the source's LogEvent, and its listeners format the line and filter it by the
            // configured levels.
            string line = "[" + level + " : " + SourceName + "] " + data;
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    string path = LogFilePath ?? Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// A null section or key becomes an empty string here, and any characters are accepted.
        /// BepInEx throws ArgumentNullException on null, and ArgumentException on names with
        /// surrounding spaces or with characters such as =, [, ] or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here. BepInEx also rejects a minValue equal to maxValue.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // A text that fails to parse is dropped silently and the current value is kept.
            // BepInEx drops it too, but it logs a warning that names the setting.
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Handlers receive EventArgs.Empty here. In BepInEx the arguments are a
                // SettingChangedEventArgs that carries the changed entry.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public event EventHandler SettingChanged;
        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>A settings file in the loader's text format: [Section] headers, "## description" comments and
    /// "Key = value" lines. Values read from the file are applied when their entry is bound.</summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        readonly object _gate = new object();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            Reload();
            // This saves even when the file already exists. BepInEx writes on init only when no
            // file is there yet, and otherwise just reloads it.
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// Any T is accepted here, and types not handled directly are later written and read
        /// through TypeDescriptor converters. BepInEx's Bind throws ArgumentException for types its
        /// TOML converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(definition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out string text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        /// <summary>Reads the file again; lines of unbound settings are kept to be written back.</summary>
        public void Reload()
        {
            lock (_gate)
            {
                if (!File.Exists(ConfigFilePath)) return;
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                List<string> Lines(string s) => sections.TryGetValue(s, out var l) ? l : sections[s] = new List<string>();
                foreach (var entry in _entries.Values)
                {
                    var l = Lines(entry.Definition.Section);
                    foreach (string d in entry.Description.Description.Split('\n'))
                        if (d.Trim().Length > 0) l.Add("## " + d.Trim());
                    l.Add("# Setting type: " + entry.SettingType.Name);
                    l.Add("# Default value: " + Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) l.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum) l.Add("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    l.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    l.Add("");
                }
                foreach (var orphan in _orphans) { Lines(orphan.Key.Section).Add(orphan.Key.Key + " = " + orphan.Value); Lines(orphan.Key.Section).Add(""); }
                var text = new StringBuilder();
                // BepInEx puts a v before the version number in this header line.
                if (_owner != null) text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(' ').Append(_owner.Version).Append('\n')
                                        .Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
                foreach (var s in sections)
                {
                    text.Append('[').Append(s.Key).Append("]\n\n");
                    foreach (string l in s.Value) text.Append(l).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                // Only backslashes and newlines are escaped here. BepInEx's converter also escapes
                // tabs, carriage returns, quotes and other control characters.
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n");
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, missing from Lib.Harmony: removes every patch made under this instance's id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            // UnpatchAll(null) would remove every owner's patches, so an empty id removes nothing.
            if (!string.IsNullOrEmpty(harmony.Id)) harmony.UnpatchAll(harmony.Id);
        }
    }
}
