// A stand-in for BepInEx, the plug-in loader, written for this project so that the plug-in can load
// and run without it. It holds only the members that the plug-in, the example host and the tests
// call, and nothing more.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // Nothing here loads dependencies; the attribute only has to exist so the plug-in compiles.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public static class Paths
    {
        // The host sets this before it makes a plug-in, so that each run can keep its config files
        // in a folder of its own.
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // The plug-in names itself through its attribute, and its log and config file are
            // named after it.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        // Other mods' attributes ride along here; Jotunn's stand-in reads them to find admin-only
        // settings.
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        public AcceptableValueRange(T min, T max)
        {
            m_min = min;
            m_max = max;
        }

        public override object Clamp(object value)
        {
            // A value of another type is handed back as it is; IsValid then fails for it and the
            // entry falls back to its default.
            if (value is not T v)
                return value;
            return v.CompareTo(m_min) < 0 ? m_min : v.CompareTo(m_max) > 0 ? m_max : v;
        }

        public override bool IsValid(object value) => value is T v && v.CompareTo(m_min) >= 0 && v.CompareTo(m_max) <= 0;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", m_min, m_max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] m_values;

        public AcceptableValueList(params T[] values)
        {
            m_values = values;
        }

        // A list has no nearest value to move to, so Clamp leaves the value alone and the entry,
        // which knows its default, replaces a value that is still invalid.
        public override object Clamp(object value) => value;

        public override bool IsValid(object value) => value is T v && m_values.Any(x => x != null && x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", m_values.Select(v => ConfigEntryBase.Serialize(v)));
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
            Description = description ?? new ConfigDescription(string.Empty);
        }

        internal ConfigFile ConfigFile { get; }
        internal ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }

        internal abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        public void SetSerializedValue(string value)
        {
            // A line someone mistyped in the file must not take the setting down with it, so the
            // current value simply stays.
            if (TryParse(value, SettingType, out object parsed))
                BoxedValue = parsed;
        }

        // Brings a value into the acceptable values: a range clamps it, and anything still not
        // acceptable (such as a word missing from a list) becomes the default.
        protected object Constrain(object value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable == null || acceptable.IsValid(value))
                return value;
            object clamped = acceptable.Clamp(value);
            return acceptable.IsValid(clamped) ? clamped : DefaultValue;
        }

        // Numbers are written in the invariant culture so that a file reads back the same on a
        // machine with another language; enums are written by name.
        internal static string Serialize(object value) => value switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
                return false;
            try
            {
                text = text.Trim();
                if (type == typeof(string))
                    value = text;
                else if (type.IsEnum)
                    value = Enum.Parse(type, text, true);
                else if (type == typeof(bool))
                    value = bool.Parse(text);
                else
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException ||
                e is ArgumentException || e is InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)Constrain(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                T constrained = (T)Constrain(value);
                if (EqualityComparer<T>.Default.Equals(constrained, m_value))
                    return;
                m_value = constrained;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        internal override object BoxedValue { get => m_value; set => Value = (T)value; }

        // The value read from the file when the entry is bound: it is kept quietly, since nobody
        // could have subscribed yet and the file already holds it.
        internal void Load(T value) => m_value = (T)Constrain(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> m_order = new List<ConfigEntryBase>();
        private readonly List<string> m_sections = new List<string>();

        public ConfigFile(string configPath)
        {
            ConfigPath = configPath;
            if (File.Exists(configPath))
                Read();
        }

        public string ConfigPath { get; }

        // Lines of the file that no entry has been bound to yet. They are written back on every save
        // so that a setting of another version is not lost; the plug-in reaches this by reflection
        // to drop the ones it has retired.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);

        public ConfigEntryBase this[ConfigDefinition key] => m_entries.TryGetValue(key, out ConfigEntryBase entry)
            ? entry
            : throw new KeyNotFoundException("No setting " + key + " is bound in " + ConfigPath + ".");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.Remove(definition, out string text) && ConfigEntryBase.TryParse(text, typeof(T), out object parsed))
                entry.Load((T)parsed);
            m_entries.Add(definition, entry);
            m_order.Add(entry);
            AddSection(section);
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file " + Path.GetFileName(ConfigPath));
            foreach (string section in m_sections)
            {
                List<ConfigEntryBase> bound = m_order.Where(e => e.Definition.Section == section).ToList();
                List<KeyValuePair<ConfigDefinition, string>> orphans =
                    OrphanedEntries.Where(o => o.Key.Section == section).ToList();
                if (bound.Count == 0 && orphans.Count == 0)
                    continue;

                text.AppendLine();
                text.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in bound)
                    WriteEntry(text, entry);
                if (orphans.Count > 0)
                    text.AppendLine();
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans)
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
            }

            string directory = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigPath, text.ToString());
        }

        private static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
        {
            text.AppendLine();
            if (!string.IsNullOrEmpty(entry.Description.Description))
                text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
            if (entry.Description.AcceptableValues != null)
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
        }

        private void Read()
        {
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    if (section.Length > 0)
                        AddSection(section);
                    continue;
                }

                int split = line.IndexOf('=');
                string key = split > 0 ? line.Substring(0, split).Trim() : string.Empty;
                // A line outside any section, or one without a key, has no setting to belong to.
                if (string.IsNullOrEmpty(section) || key.Length == 0)
                    continue;
                OrphanedEntries[new ConfigDefinition(section, key)] = line.Substring(split + 1).Trim();
            }
        }

        private void AddSection(string section)
        {
            if (!m_sections.Contains(section))
                m_sections.Add(section);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        internal object Data { get; }
        internal LogLevel Level { get; }
        internal ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // The listeners are copied first, so one that adds or removes a listener while it
            // handles the line does not break the loop.
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners.ToArray())
                listener.LogEvent(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public class DiskLogListener : ILogListener
    {
        private StreamWriter m_writer;

        public DiskLogListener(string localPath)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(localPath));
            Directory.CreateDirectory(directory);
            // Others may read the log while it is open, and every line is flushed at once, so a
            // reader sees each line as soon as it is logged.
            var stream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            m_writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Lines that arrive after the file was closed are dropped rather than thrown.
            m_writer?.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            m_writer?.Dispose();
            m_writer = null;
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        // Debug lines are meant for the log file only; the console shows everything else.
        private static readonly LogLevel s_shown = LogLevel.All & ~LogLevel.Debug;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & s_shown) != LogLevel.None)
                Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose()
        {
            // Nothing is held open: the console belongs to the process.
        }
    }
}

namespace HarmonyLib
{
    // BepInEx ships its own variant of Harmony, which has these two members; the Lib.Harmony
    // package used here lacks them, so they are added as extensions over what it does have.
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
