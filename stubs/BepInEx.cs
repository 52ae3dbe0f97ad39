// Stand-in for the BepInEx mod loader (BepInEx.dll), which runs only inside the game: its paths, the
// plugin base class and attribute, config files and log sources, with only the members that the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>BepInEx/config under the current folder, as BepInEx has it under the game's folder.</summary>
        public static string ConfigPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); } }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The stub drops the GUID, name and version, whereas BepInEx keeps them on the attribute's
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour { }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        /// <summary>
        /// No check that min is below max, unlike BepInEx, which throws ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }
    }

    public class ConfigDescription
    {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;

        /// <summary>
        /// Tags are discarded here, whereas BepInEx stores them on the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>A value outside the entry's acceptable range is kept within it.</summary>
        public T Value
        {
            get { return value; }
            // Setting Value here neither saves the file nor raises SettingChanged; BepInEx does
            // both by default.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        internal override object BoxedValue { get { return Value; } }
    }

    /// <summary>
    /// A config file of [Section] headers and "key = value" lines. Bind takes the value written in the file,
    /// else the default, and writes the file back with every bound entry and its description, in UTF-8.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                        written[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call adds a new entry, even for a section and key already bound; BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (written.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.Append("[").Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                    text.Append("\n## ").Append(e.Description.Description).Append("\n# Default value: ").Append(Format(e.DefaultValue))
                        .Append("\n").Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n");
                text.Append("\n");
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        private static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }

    /// <summary>Prints each line to the console as "[Level  :Source] text".</summary>
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }

        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}
