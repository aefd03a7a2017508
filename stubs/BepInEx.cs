// Stand-in for the BepInEx loader: the plugin attribute, the plugin's base class with its logger,
// printed to the console, and its config file BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The loader adds the plugin to a GameObject; its logger and config come from its attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    /// <summary>A file of [Section] headers, `## description` comments and `Key = Value` lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
        }

        /// <summary>The file's value where it sets one; else the default, which is written into the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                if (current != section) continue;

                sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                if (!line.StartsWith("#") && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
            }

            List<string> setting = new List<string> { "## " + description, key + " = " + defaultValue, "" };
            if (sectionEnd < 0)
            {
                setting.InsertRange(0, new[] { "[" + section + "]", "" });
                sectionEnd = lines.Count;
            }
            lines.InsertRange(sectionEnd, setting);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
