// Stand-in for the BepInEx 5 loader's library (BepInEx.dll), which can't be had here: the plug-in's
// base class, its attribute, its log and its config file, with only the members that are called.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // set by the loader: BepInEx/config beside the game
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogDebug(object data) => Console.WriteLine($"[Debug:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no change event and saves nothing, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
    }

    // the file's "Key = value" lines under their [Section]; each Bind reads one and writes the file
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<string> _written = new List<string>();

        /// <summary>
        /// saveOnInit is ignored here: a missing file is first written by Bind, where BepInEx
        /// writes it at once.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            var section = "";
            foreach (var line in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("["))
                {
                    section = text.Trim('[', ']');
                }
                else if (!text.StartsWith("#") && text.Contains('='))
                {
                    var pair = text.Split('=', 2);
                    _read[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        /// <summary>
        /// Binding a key twice here gives a new entry and a second line in the file; BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>
            {
                Value = _read.TryGetValue(section + "." + key, out var text) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text) : defaultValue
            };
            if (!_written.Contains($"[{section}]"))
            {
                _written.Add($"[{section}]");
            }
            _written.Add($"\n## {description}\n{key} = {Text(entry.Value)}");
            File.WriteAllLines(_path, _written);
            return entry;
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : value.ToString();
    }
}
