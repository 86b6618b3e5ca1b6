// Stand-in of the BepInEx 5 loader: the plug-in attribute, BaseUnityPlugin with its Logger and
// Config, Paths.ConfigPath, a .cfg file of `Key = Value` lines under `[Section]`, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        public Version Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        static string _configPath;

        // BepInEx/config under the working directory, created when missing; tests point it elsewhere.
        public static string ConfigPath
        {
            get { return _configPath ?? (ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config")); }
            set { Directory.CreateDirectory(value); _configPath = value; }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// This is a plain field in this stub, so setting it writes nothing to the .cfg and raises
        /// no event. In BepInEx, Value is a property whose setter raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value;
    }

    public class ConfigFile
    {
        readonly string _path;

        public ConfigFile(string path) { _path = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            string value = null, current = null;
            int end = -1; // the line after the section's last one
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.Split('=')[0].Trim() == key) value = line.Substring(line.IndexOf('=') + 1).Trim();
                if (current == section && line.Length > 0) end = i + 1;
            }
            // As BepInEx does, a setting missing from the file is written to it with its default.
            if (value == null)
            {
                value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture).ToLowerInvariant();
                if (end < 0) { lines.AddRange(new[] { "", "[" + section + "]" }); end = lines.Count; }
                lines.InsertRange(end, new[] { "", "## " + description, key + " = " + value });
                File.WriteAllLines(_path, lines);
            }
            return new ConfigEntry<T> { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// This stub prints straight to the console, while BepInEx passes log events to its
        /// registered listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ": " + _name + "] " + data); }
    }
}
