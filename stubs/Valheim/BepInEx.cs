// Stands in for BepInEx 5, the plug-in loader: the plug-in attributes, BaseUnityPlugin, the log
// source and the plain .cfg config file. Only what the plug-in uses; the loader itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        internal PluginInfo(string location)
        {
            Location = location;
        }

        /// <summary>File path of the plug-in's assembly.</summary>
        public string Location { get; }
    }

    public static class Paths
    {
        private static string _configPath;

        /// <summary>Folder of the .cfg files; settable (stand-in), default &lt;current directory&gt;/BepInEx/config.</summary>
        public static string ConfigPath
        {
            get { return _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
            set { _configPath = value; }
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Runs inside AddComponent, before Awake, so Logger, Info and Config are ready in Awake.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(meta.Name);
            Info = new PluginInfo(GetType().Assembly.Location);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Debug,
        Warning,
        Error,
    }

    public class ManualLogSource
    {
        /// <summary>Stand-in hook: raised for every line logged by any source (level, source name, text).</summary>
        public static event Action<LogLevel, string, string> Logged;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        /// <summary>Writes "[Level: Source] text" to the console.</summary>
        public void Log(LogLevel level, object data)
        {
            var text = data?.ToString() ?? "";
            Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + text);
            Logged?.Invoke(level, SourceName, text);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => !ReferenceEquals(other, null) && other.Section == Section && other.Key == Key;
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line written above the entry in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its .cfg text (throws when the text does not parse).</summary>
        internal void SetSerializedValue(string text) => BoxedValue = ConfigFile.FromText(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value,
            ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        /// <summary>The setter keeps to the acceptable range; a change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>A .cfg file: entries bound by the plug-in plus any other entries found in the file.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Entries read from the file and not bound (yet): kept and written back as they were.
        private readonly List<(ConfigDefinition def, string text)> _unbound = new List<(ConfigDefinition, string)>();

        /// <summary>Reads the file when it exists; nothing is written until the first Bind.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                _unbound.RemoveAll(u => u.def.Equals(def));
                _unbound.Add((def, line.Substring(eq + 1).Trim()));
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The bound entries, in the order they were bound.</summary>
        internal IEnumerable<ConfigEntryBase> Entries => _entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value already in the file wins over the default; the file is written afterwards.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            var bound = _entries.Find(e => e.Definition.Equals(def));
            if (bound != null) return (ConfigEntry<T>)bound;

            var value = defaultValue;
            var i = _unbound.FindIndex(u => u.def.Equals(def));
            if (i >= 0)
            {
                // A value that does not parse is dropped, and the default is written in its place.
                try { value = (T)FromText(_unbound[i].text, typeof(T)); }
                catch (Exception) { }
                _unbound.RemoveAt(i);
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, value, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every entry, sections in name order, in BepInEx's plain .cfg shape.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Select(e => e.Definition.Section).Concat(_unbound.Select(u => u.def.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine();
                foreach (var e in _entries.Where(e => e.Definition.Section == section))
                {
                    sb.AppendLine();
                    foreach (var line in e.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) sb.AppendLine("## " + line.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ToText(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(e.Definition.Key + " = " + ToText(e.BoxedValue));
                }
                foreach (var u in _unbound.Where(u => u.def.Section == section))
                {
                    sb.AppendLine();
                    sb.AppendLine(u.def.Key + " = " + u.text);
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>Invariant text of a value: floats with a dot, enums by name, True/False.</summary>
        internal static string ToText(object value)
        {
            if (value == null) return "";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }
}
