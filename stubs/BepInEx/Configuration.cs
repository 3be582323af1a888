// Small working replacement for the loader's configuration: a ConfigFile that reads and writes a real .cfg
// file, its entries, definitions, descriptions and AcceptableValueRange.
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
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string Describe() { return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Setting a value keeps it inside the entry's AcceptableValueRange.</summary>
        public T Value
        {
            get { return value; }
            // Setting Value here neither raises a change event nor saves the file, unlike BepInEx,
            // which does both when the value changes.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        internal override object Boxed { get { return value; } set { Value = (T)value; } }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads "[Section]" headers and "Key = value" lines from an existing file.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // The saveOnInit argument is ignored in this stub, so a missing file is not created
            // here, unlike BepInEx, which saves at construction when it is true; here the file is
            // first written by a Bind whose key the file lacks.
            path = configPath;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>Returns the value saved in the file for this section and key, else the default; a new key is written to the file.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, so Save writes that
            // key twice, unlike BepInEx, which returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T> { Definition = definition, Description = description, Default = defaultValue };
            entry.Value = defaultValue;
            entries.Add(entry);
            if (saved.TryGetValue((definition.Section, definition.Key), out string text))
            {
                try { entry.Boxed = Read(text, typeof(T)); } catch (Exception) { }
            }
            else Save();
            return entry;
        }

        /// <summary>Writes every entry, grouped by section, with its description and default.</summary>
        public void Save()
        {
            StringBuilder file = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                file.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    file.Append("## ").AppendLine(entry.Description.Description);
                    file.Append("# Default value: ").AppendLine(Write(entry.Default));
                    if (entry.Description.AcceptableValues != null) file.AppendLine(entry.Description.AcceptableValues.Describe());
                    file.Append(entry.Definition.Key).Append(" = ").AppendLine(Write(entry.Boxed)).AppendLine();
                    saved[(entry.Definition.Section, entry.Definition.Key)] = Write(entry.Boxed);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }

        internal static string Write(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Read(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
