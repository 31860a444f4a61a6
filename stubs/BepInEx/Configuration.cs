// Stand-in for BepInEx: the config file. Values already in the file are read at Bind, the file is
// written in BepInEx's plain layout, and Reload reads it again into every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    // A value outside the list becomes the list's first value.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        internal override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
        internal override string Describe() => "# Acceptable values: " + string.Join(", ", values);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        internal override object Clamp(object value)
        {
            if (max.CompareTo(value) < 0) return max;
            if (min.CompareTo(value) > 0) return min;
            return value;
        }

        internal override string Describe() => $"# Acceptable value range: From {min} to {max}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;

        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; set; }

        internal string GetSerializedValue()
        {
            string s = Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
            // Booleans are written in lower case, as BepInEx does.
            return BoxedValue is bool ? s.ToLowerInvariant() : s;
        }

        // An unreadable value leaves the entry as it was.
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        // Kept inside the acceptable values; a change is saved to the file.
        public T Value
        {
            get => value;
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, this.value)) return;
                this.value = v;
                File?.Save();
            }
        }

        internal override Type SettingType => typeof(T);

        internal override object BoxedValue
        {
            get => value;
            set => this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : (T)value;
        }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // What the file holds, bound or not, by section and key.
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.BoxedValue = defaultValue;
            if (fileValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            entry.File = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase e in entries)
                if (fileValues.TryGetValue((e.Section, e.Key), out string text)) e.SetSerializedValue(text);
        }

        void Read()
        {
            fileValues.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            foreach (ConfigEntryBase e in entries) fileValues[(e.Section, e.Key)] = e.GetSerializedValue();
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}");
            sb.AppendLine($"## Plugin GUID: {owner?.GUID}");
            foreach (var section in fileValues.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine().AppendLine($"[{section.Key}]");
                foreach (var k in section.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    ConfigEntryBase e = entries.Find(x => x.Section == k.Item1 && x.Key == k.Item2);
                    sb.AppendLine();
                    if (e != null)
                    {
                        sb.AppendLine("## " + e.Description?.Description);
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                        if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.Describe());
                    }
                    sb.AppendLine($"{k.Item2} = {fileValues[k]}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
