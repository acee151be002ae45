// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in attribute, the base
// plug-in class, the logger and the settings file at BepInEx/config/<guid>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Prints straight to the console, whereas BepInEx hands each entry to its registered log
        /// listeners, which decide where it is written.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            T v = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        internal string Text =>
            BoxedValue is float f ? f.ToString(CultureInfo.InvariantCulture)
            : BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal object Parse(string text)
        {
            if (SettingType.IsEnum) return Enum.Parse(SettingType, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDefinition definition, T value, ConfigDescription description) : base(definition, description)
        {
            this.value = (T)Clamped(value);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)Clamped(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                file?.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        private object Clamped(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    // Values come from the file where it has the key, else the default; the file is written back
    // with every bound entry, and again whenever a value changes.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A second Bind of the same section and key adds a second entry here, whereas BepInEx
            // gives back the entry already bound to that definition.
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = entry.Parse(text); }
                catch (Exception) { }
            }
            entry.file = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only each entry's description lines and its key = value line under its section.
        /// BepInEx also writes a header naming the plug-in, plus the setting type, default value
        /// and acceptable values as comments. It also keeps the values read from the file that no
        /// entry has bound, which this stub drops.
        /// </summary>
        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    foreach (string line in (e.Description.Description ?? "").Split('\n'))
                        sb.Append("## ").Append(line).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
    }
}
