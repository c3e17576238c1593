// Stand-in for BepInEx 5: the plug-in base, its attributes, the config file, logging and the chainloader.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// This stub drops the flags argument. BepInEx keeps it, and its chainloader uses
        /// dependencies to order plug-ins and to skip those that lack a hard dependency, which this
        /// stub never does.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub takes the path from the current directory, while BepInEx builds it from the
        /// game's root folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos[meta.GUID];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Every plug-in class in the folder's assemblies gets a component on one kept manager object.
        public static void Start(string pluginFolder)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plug-ins load in file-name order with no dependency sorting. A repeated GUID
            // replaces its info here and still loads, whereas BepInEx loads one plug-in per GUID.
            foreach (var file in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { continue; }
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = file };
                    Debug.Log("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    manager.AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        private void Log(string level, object data) => Debug.Log("[" + level.PadRight(7) + ":" + SourceName.PadLeft(9) + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object Default;
        internal ConfigDescription Description;
        internal ConfigFile File;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File?.Save();
            }
        }

        public override object BoxedValue => value;
    }

    // The .cfg layout that BepInEx writes: [Section], a comment block, then Key = Value. What is
    // in the file wins over the default, and is clamped to the entry's range.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// This stub ignores saveOnInit, and the file is first written by Bind; BepInEx writes a
        /// new file at once when saveOnInit is set. BepInEx also keeps and rewrites keys it read
        /// that no Bind claims, which Save here drops.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same key twice adds a second entry here, whereas BepInEx hands back the
        /// existing one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Default = defaultValue, Description = description };
            entry.Value = defaultValue;
            if (read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entry.File = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine("[" + group.Key + "]");
                w.WriteLine();
                foreach (var e in group)
                {
                    foreach (var line in e.Description.Description.Split('\n')) w.WriteLine("## " + line);
                    w.WriteLine("# Setting type: " + e.BoxedValue.GetType().Name);
                    w.WriteLine("# Default value: " + Write(e.Default));
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine(e.Key + " = " + Write(e.BoxedValue));
                    w.WriteLine();
                }
            }
        }
    }
}
