// Stand-in for the BepInEx mod loader: the plug-in base class, its attribute, the log and the settings file.
// The settings file does the real work: BepInEx/config/<GUID>.cfg in the working folder is read on start and
// written with every bound entry.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console, as the loader's console log does.</summary>
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        /// <summary>
        /// An entry here raises no SettingChanged event when its value is set, unlike BepInEx's
        /// ConfigEntry.
        /// </summary>
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        internal override object Boxed => value;
        /// <summary>Setting the value saves the file.</summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()))
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is int equals and > 0) stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }
        /// <summary>A readable value from the file wins over the default; the file is then written anew.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = stored.TryGetValue((section, key), out string text) && Parse(text, typeof(T)) is T read ? read : defaultValue;
            ConfigEntry<T> entry = new(this, value) { Section = section, Key = key, Description = description };
            // Binding the same section and key twice adds a second entry and a second line here,
            // whereas BepInEx returns the entry already bound.
            entries.Add(entry); Save();
            return entry;
        }
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter writer = new(path);
            // Only the section, the ## description lines and key = value are written; BepInEx also
            // writes a file header and a setting type and default value comment for each entry.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    foreach (string line in entry.Description.Split('\n')) writer.WriteLine("## " + line);
                    writer.WriteLine($"{entry.Key} = {Format(entry.Boxed)}");
                }
                writer.WriteLine();
            }
        }
        private static string Format(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            float number => number.ToString(CultureInfo.InvariantCulture),
            Color color => string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(part => ((int)Math.Round(Math.Clamp(part, 0, 1) * 255)).ToString("X2"))),
            _ => value.ToString(),
        };
        private static object Parse(string text, Type type)
        {
            if (type == typeof(bool)) return bool.TryParse(text, out bool flag) ? flag : null;
            if (type == typeof(float)) return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : null;
            if (type.IsEnum) return Enum.TryParse(type, text, true, out object member) && Enum.IsDefined(type, member) ? member : null;
            if (type == typeof(Color) && text.Length == 8 && uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                return new Color(Channel(text, 0), Channel(text, 2), Channel(text, 4), Channel(text, 6));
            return null;
        }
        private static float Channel(string hex, int start) => int.Parse(hex.Substring(start, 2), NumberStyles.HexNumber) / 255f;
    }
}
