// Stand-in for the BepInEx plug-in loader (BepInEx.dll): the plug-in attributes, the
// plug-in base class with its logger and its .cfg (ConfigFile.Bind reads and writes
// <config folder>/<GUID>.cfg), and the Chainloader's table of loaded plug-ins that the
// host fills when it loads them.
using System;
using System.Collections;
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version is kept as the given string, while the real BepInEx attribute parses it into
        /// a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The path comes from the working directory when the class loads, while the real loader
        /// sets it from the game's root folder during startup.
        /// </summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        ManualLogSource logger;
        ConfigFile config;
        protected ManualLogSource Logger => logger ?? (logger = new ManualLogSource(Info.Name));
        public ConfigFile Config => config ?? (config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true));
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }

        // Where log lines go; the console unless the host points it elsewhere.
        public static Action<string> Listener = Console.WriteLine;

        void Log(string level, object data) => Listener($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigDefinition definition, string description) { Definition = definition; Description = description; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description) : base(definition, description)
        {
            this.file = file;
            value = defaultValue;
            Default = defaultValue;
        }
        T Default { get; }
        public override object DefaultValue => Default;
        public T Value
        {
            get => value;
            set { this.value = value; file.Changed(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // Entries bound by the plug-in, kept in a BepInEx-style .cfg: "[Section]" headers,
    // "## description" comments and "Key = value" lines; values read back on Bind.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> stored = new Dictionary<ConfigDefinition, string>();
        readonly string path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int i = line.IndexOf('=');
                        stored[new ConfigDefinition(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Each call makes a new entry and replaces any earlier one under the same section and key,
        /// so a ConfigEntry bound earlier is no longer written on save. Real BepInEx returns the
        /// entry that already exists.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            if (stored.TryGetValue(def, out var text))
                try { entry.BoxedValue = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries[def] = entry;
            Save();
            return entry;
        }

        internal void Changed() => Save();

        /// <summary>
        /// Only bound entries are written, so a key read from the file but not yet bound disappears
        /// from disk at the next save, including the constructor's. Real BepInEx keeps such
        /// orphaned entries.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
                foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine($"[{group.Key}]");
                    w.WriteLine();
                    foreach (var e in group)
                    {
                        w.WriteLine("## " + e.Description);
                        w.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                        w.WriteLine($"{e.Definition.Key} = {Text(e.BoxedValue)}");
                        w.WriteLine();
                    }
                }
        }

        static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
