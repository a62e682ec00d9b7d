// BepInEx stand-in: ConfigFile, ConfigEntry<T>, ConfigDescription and AcceptableValueRange<T>, saved as sections of "key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that minValue is below maxValue, unlike BepInEx, which throws ArgumentException
        /// for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in
        /// ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Convert.ToString writes a bool as "True", where BepInEx's converter writes "true".
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        /// <summary>
        /// Text that does not parse throws out of this call in this stub, whereas BepInEx catches
        /// the error, logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Parse(value, SettingType);

        internal static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text.Trim(), true) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // No SettingChanged event is raised here, unlike BepInEx, whose entries and
                // ConfigFile raise one on every change.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(string text)
        {
            try { value = Clamp((T)Parse(text, typeof(T))); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        private T Clamp(T candidate) =>
            Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(candidate) : candidate;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
        public IEnumerable<ConfigDefinition> Keys => entries.Values.Select(e => e.Definition);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (orphans.Remove((section, key), out string saved)) entry.Load(saved);
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split < 0) continue;
                string key = line.Substring(0, split).Trim(), text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue((section, key), out ConfigEntryBase entry)) entry.SetSerializedValue(text);
                else orphans[(section, key)] = text;
            }
        }

        // Writes every section, key and value, with the entry's description, type and default as comments.
        public void Save()
        {
            var text = new StringBuilder();
            var keys = entries.Keys.Concat(orphans.Keys).OrderBy(k => k.Item1, StringComparer.Ordinal).ToList();
            foreach (var group in keys.GroupBy(k => k.Item1))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var key in group)
                {
                    if (entries.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        text.Append("## ").AppendLine(entry.Description?.Description);
                        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                        text.Append(key.Item2).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                    }
                    else text.Append(key.Item2).Append(" = ").AppendLine(orphans[key]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
