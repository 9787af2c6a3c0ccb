/*
 * STAND-IN for BepInEx 5, the plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging).
 * BepInEx cannot be had here, so this is a plain replacement with only the members the plug-in
 * calls: the plug-in attributes, a base plug-in with its logger and config, a config file kept
 * under BepInEx/config in the folder that Paths.GameRootPath names, and a log source that prints
 * each line with its level and source as BepInEx's console does.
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
    /// BaseUnityPlugin's constructor reads the class's BepInPlugin attribute to name the logger and
    /// the .cfg file, and every Bind and every changed Value rewrites that whole file from the
    /// bound entries.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>Stand-in only: the game folder, chosen by the host; the config lives under it.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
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
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section = "", Key = "", Description = "";
        internal object? Default;
        internal abstract object? BoxedValue { get; }
        public ConfigDefinition Definition => new(Section, Key);

        /// <summary>What a config manager calls with the text a player typed; text that does not convert throws.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public event EventHandler? SettingChanged;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object? BoxedValue => value;

        /// <summary>
        /// Text that does not convert throws out of this stub; BepInEx instead logs a warning and
        /// keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string text) => Value = ConfigFile.Convert<T>(text);
    }

    /// <summary>A .cfg file of [Section] headers and "Key = Value" lines, each with its description.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, and the indexer finds
        /// the first one; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out string? text))
            {
                try { value = Convert<T>(text); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, Default = defaultValue };
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>The definitions of the bound settings, as a config manager lists them.</summary>
        public IEnumerable<ConfigDefinition> Keys => entries.Select(e => e.Definition);
        /// <summary>
        /// A definition that is not bound throws InvalidOperationException here, where BepInEx's
        /// dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[ConfigDefinition key] => entries.First(e => e.Section == key.Section && e.Key == key.Key);

        internal static T Convert<T>(string text) => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)!;

        internal void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.BoxedValue?.GetType().Name);
                    lines.Add("# Default value: " + Format(e.Default));
                    lines.Add(e.Key + " = " + Format(e.BoxedValue));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
        }

        private static string Format(object? v) => v is bool b ? (b ? "true" : "false") : System.Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        private void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
