// Stand-in for BepInEx (not BepInEx): the plugin base, its attribute, paths under a root the host sets,
// config entries read from and saved to a .cfg file, and a log source writing "[Level  :Source] text" lines to stdout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host may set it before plugins load.</summary>
        public static string BepInExRootPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => System.IO.Path.Combine(BepInExRootPath, "plugins");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Real BepInEx passes log events to its registered listeners, such as the console and the
        /// log file; here every line only goes to standard output.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogMessage(object data) => Log("Message", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override string Text
        {
            get => Convert.ToString(value, CultureInfo.InvariantCulture);
            set => this.value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A .cfg file: "[Section]" lines, then "Key = Value" lines; "#" starts a comment.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath;
        readonly bool saveOnInit;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path; this.saveOnInit = saveOnInit;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description };
            e.Text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (read.TryGetValue((section, key), out string text)) e.Text = text;
            // Binding the same section and key twice adds a second entry here, so Save writes it
            // twice; real BepInEx returns the entry already bound.
            entries.Add(e);
            if (saveOnInit) Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var g in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + g.Key + "]");
                // Real BepInEx also writes the setting type and default value as comment lines
                // under each description; only the description is written here.
                foreach (var e in g) { lines.Add("# " + e.Description); lines.Add(e.Key + " = " + e.Text); lines.Add(""); }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
