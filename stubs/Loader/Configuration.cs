// Stands in for BepInEx 5's configuration: a .cfg file of [Section]s, "## description" lines and "Key = Value" pairs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }

        internal override string Describe() { return "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are ignored in this stub, while BepInEx keeps them in the description's
            // Tags property.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal ConfigFile File;
        internal abstract Type SettingType { get; }
        internal abstract object Boxed { get; }
        internal abstract object Default { get; }

        /// <summary>Takes a value read from the file, clamped; text that does not parse leaves the value as it is.</summary>
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(T defaultValue) { DefaultValue = defaultValue; value = defaultValue; }

        public T DefaultValue { get; }

        /// <summary>Setting clamps into the acceptable values, if any, and saves the file when the value changes.</summary>
        public T Value
        {
            get { return value; }
            // Any change saves the file at once and raises no SettingChanged event, unlike
            // BepInEx, which raises that event and saves only while SaveOnConfigSet is on.
            set { if (Take(value)) File.Save(); }
        }

        bool Take(T next)
        {
            if (Description.AcceptableValues != null) next = (T)Description.AcceptableValues.Clamp(next);
            if (Equals(value, next)) return false;
            value = next;
            return true;
        }

        internal override Type SettingType { get { return typeof(T); } }
        internal override object Boxed { get { return value; } }
        internal override object Default { get { return DefaultValue; } }

        internal override void Load(string text)
        {
            object read;
            try { read = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { return; }
            catch (OverflowException) { return; }
            catch (ArgumentException) { return; }
            Take((T)read);
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        readonly object gate = new object();

        /// <summary>A null path keeps the settings in memory only.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // A null path is accepted here, unlike BepInEx, which throws ArgumentNullException for
            // it.
            ConfigFilePath = configPath;
            if (configPath != null && System.IO.File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (gate)
            {
                foreach (var existing in entries)
                {
                    if (existing.Section != section || existing.Key != key) continue;
                    if (existing is ConfigEntry<T> typed) return typed;
                    throw new ArgumentException("[" + section + "] " + key + " is already bound as " + existing.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(defaultValue)
                {
                    Section = section, Key = key, File = this,
                    Description = configDescription ?? new ConfigDescription(null)
                };
                entries.Add(entry);
                string text;
                if (orphans.TryGetValue(section + "\n" + key, out text))
                {
                    orphans.Remove(section + "\n" + key);
                    entry.Load(text);
                }
                Save();
                return entry;
            }
        }

        /// <summary>Reads the file: bound entries take its values, the rest are kept for later binds and saves.</summary>
        void Reload()
        {
            lock (gate)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    orphans[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
                foreach (var entry in entries)
                {
                    string text;
                    if (!orphans.TryGetValue(entry.Section + "\n" + entry.Key, out text)) continue;
                    orphans.Remove(entry.Section + "\n" + entry.Key);
                    entry.Load(text);
                }
            }
        }

        internal void Save()
        {
            lock (gate)
            {
                if (ConfigFilePath == null) return;
                var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
                foreach (var entry in entries)
                {
                    StringBuilder text = SectionText(sections, entry.Section);
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) text.AppendLine("## " + line.Trim());
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Write(entry.Default));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine("# Acceptable value range: " + entry.Description.AcceptableValues.Describe());
                    text.AppendLine(entry.Key + " = " + Write(entry.Boxed)).AppendLine();
                }
                foreach (var orphan in orphans)
                {
                    string[] name = orphan.Key.Split('\n');
                    SectionText(sections, name[0]).AppendLine(name[1] + " = " + orphan.Value).AppendLine();
                }
                var file = new StringBuilder();
                foreach (var section in sections) file.AppendLine("[" + section.Key + "]").AppendLine().Append(section.Value);
                string folder = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
                Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(ConfigFilePath, file.ToString());
            }
        }

        static StringBuilder SectionText(SortedDictionary<string, StringBuilder> sections, string name)
        {
            StringBuilder text;
            if (!sections.TryGetValue(name, out text)) sections[name] = text = new StringBuilder();
            return text;
        }

        internal static string Write(object value)
        {
            if (value is bool flag) return flag ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
