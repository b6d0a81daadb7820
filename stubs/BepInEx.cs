/*
 * Stand-in for the mod loader: the plugin attributes, the plugin base class with its Config and
 * Logger, the settings file BepInEx/config/<guid>.cfg under the working folder (INI sections of
 * "Key = Value", read when the plugin is created and written again with every bound entry), and
 * log sources that write "[Level:Source] message" lines to the console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Each plugin instance reads its own BepInPlugin attribute when it is constructed, which sets
    /// the name of its settings file and log source. ConfigFile keeps the file's values as text
    /// until Bind converts them, and a Bind call is the only thing that rewrites the file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = Logging.Logger.CreateLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes memory and raises no event; the file is written again
        /// only at the next Bind. In BepInEx, setting a value raises SettingChanged and, by
        /// default, saves the file.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }

    /// <summary>
    /// Keeps every setting as text, section by section, so values read from the file that are not
    /// bound yet are written back unchanged.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();
        private readonly Dictionary<(string, string), Func<string>> bound = new Dictionary<(string, string), Func<string>>();
        private readonly Dictionary<(string, string), string> descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path; string section = "";
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0) Section(section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        private Dictionary<string, string> Section(string name) => values.TryGetValue(name, out var s) ? s : values[name] = new Dictionary<string, string>();

        /// <summary>Binding a setting again gives the entry bound first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out object existing)) return (ConfigEntry<T>)existing;
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T)); T value = defaultValue;
            if (Section(section).TryGetValue(key, out string text))
                try { value = (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, text); }
                catch (Exception) { Logging.Logger.CreateLogSource("Config").LogWarning($"{section}.{key}: '{text}' is not a {typeof(T).Name}; using {defaultValue}"); }
            var entry = new ConfigEntry<T>(value); entries[(section, key)] = entry;
            bound[(section, key)] = () => converter.ConvertToString(null, CultureInfo.InvariantCulture, entry.Value);
            if (description != null) descriptions[(section, key)] = description;
            Section(section)[key] = bound[(section, key)]();
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var section in values.Where((s) => s.Value.Count > 0))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var setting in section.Value)
                {
                    if (descriptions.TryGetValue((section.Key, setting.Key), out string d)) lines.Add("# " + d);
                    lines.Add(setting.Key + " = " + (bound.TryGetValue((section.Key, setting.Key), out var text) ? text() : setting.Value));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        internal ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// This stub has only the Info and Warning levels, and it writes them straight to the
        /// console. BepInEx's ManualLogSource has more levels and sends each message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object message) => Console.WriteLine($"[Info:{SourceName}] {message}");
        public void LogWarning(object message) => Console.WriteLine($"[Warning:{SourceName}] {message}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
