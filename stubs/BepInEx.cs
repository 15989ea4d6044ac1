// Plain stand-in for the BepInEx loader: the plugin attribute, its base class, the config file
// (<ConfigPath>/<guid>.cfg, read on load, missing entries written with their defaults) and the console log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths { public static string ConfigPath { get; set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value here only stores it, while BepInEx's entry raises SettingChanged and, by
    /// default, saves the config file.
    /// </summary>
    public sealed class ConfigEntry<T> { public T Value { get; set; } }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string section, string key), string> values = new Dictionary<(string, string), string>(), notes = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
        }

        /// <summary>A value that does not parse falls back to the default; a missing entry is written to the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            string initial = converter.ConvertToInvariantString(defaultValue);
            notes[(section, key)] = "## " + description + Environment.NewLine + "# Default value: " + initial;
            if (!values.TryGetValue((section, key), out string text))
            {
                values[(section, key)] = initial;
                File.WriteAllLines(path, values.GroupBy(v => v.Key.section).SelectMany(g => new[] { "[" + g.Key + "]", "" }
                    .Concat(g.SelectMany(v => new[] { (notes.TryGetValue(v.Key, out string note) ? note + Environment.NewLine : "") + v.Key.key + " = " + v.Value, "" }))));
            }
            else try { entry.Value = (T)converter.ConvertFromInvariantString(text); } catch (Exception) { }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Prints directly to the console, whereas BepInEx passes each message to its registered
        /// log listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
