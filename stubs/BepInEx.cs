// Stand-in for BepInEx: the plug-in attribute and base class, config binding read from the user's
// .cfg file, and console logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set up in the constructor, as BepInEx does, so both are ready before Awake.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub only reads the file. BepInEx also writes entries that are missing back to it, with
    /// their defaults and descriptions, which this stub never does.
    /// </summary>
    public class ConfigFile
    {
        // Raw values from the user's file, keyed by "Section\nKey".
        readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            // The setter clamps, so an out-of-range file value is brought inside its range.
            if (fileValues.TryGetValue(section + "\n" + key, out var text) && TryParse(text, out T parsed)) entry.Value = parsed;
            return entry;
        }

        /// <summary>
        /// Only string, bool, int and float are read here, where BepInEx's converters also handle
        /// types such as enums and double; an entry of any other type keeps its default.
        /// </summary>
        static bool TryParse<T>(string text, out T value)
        {
            object v = null;
            var t = typeof(T);
            if (t == typeof(string)) v = text;
            else if (t == typeof(bool) && bool.TryParse(text, out var b)) v = b;
            else if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) v = i;
            else if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) v = f;
            value = v is T x ? x : default;
            return v != null;
        }
    }

    public class ConfigEntry<T>
    {
        readonly AcceptableValueBase range;
        T value;

        public ConfigEntry(T defaultValue, ConfigDescription description)
        {
            range = description?.AcceptableValues;
            Value = defaultValue;
        }

        /// <summary>
        /// Setting a value raises no SettingChanged event and saves nothing, unlike BepInEx's
        /// ConfigEntry.
        /// </summary>
        public T Value
        {
            get => value;
            set => this.value = range != null ? (T)range.Clamp(value) : value;
        }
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
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("max is below min");
            min = minValue;
            max = maxValue;
        }

        // NaN compares below everything, so it ends up at min.
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (min.CompareTo(v) > 0) return min;
            if (max.CompareTo(v) < 0) return max;
            return v;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        public void LogDebug(object data) => Write("Debug  ", data);

        void Write(string level, object data) => Console.Out.WriteLine("[" + level + ":" + sourceName + "] " + data);
    }
}
