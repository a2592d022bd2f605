// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin, config files and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// The GUID and flags are dropped here, so no dependency is checked; BepInEx skips a
        /// plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The path is relative to the working directory here, while BepInEx uses its absolute
            // config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        /// <summary>
        /// Writes to the console only; BepInEx passes each message to its registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // reads "[Section]" and "Key = Value" lines; entries that are absent or unreadable keep their defaults
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> values = new();

        /// <summary>
        /// Only reads the file and never creates or saves it, unlike BepInEx, which writes bound
        /// entries back to the file.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    values[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A new entry is made on every call; BepInEx returns the entry already bound to that
            // section and key.
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (values.TryGetValue((section, key), out string text))
                try { entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) { new ManualLogSource("BepInEx").LogWarning($"[{section}] {key} = {text} kept its default: {e.Message}"); }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) { this.description = description; Value = defaultValue; }

        public T Value
        {
            get => value;
            set => this.value = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        public override object Clamp(object value) => Array.IndexOf(values, (T)value) >= 0 ? value : values[0];
    }
}
