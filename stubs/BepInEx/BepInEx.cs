// Replacement for the BepInEx mod loader's members that the mod calls: the plugin base class with
// its log, settings file and info, the settings file itself, the log source, the plugin attributes,
// a loader that wakes plugins in dependency order (the host's part), and HarmonyX's PatchAll(Type).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Host: the game's folder; the current folder unless set.</summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            // Without a BepInPlugin attribute, meta is null and this line throws
            // NullReferenceException; BepInEx throws InvalidOperationException naming the missing
            // attribute.
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    namespace Bootstrap
    {
        /// <summary>The loader, the host's part: wakes each plugin on one kept object, dependencies first.</summary>
        public static class Chainloader
        {
            /// <summary>
            /// Maps GUIDs to the plugin components themselves; BepInEx's PluginInfos maps them to
            /// PluginInfo objects.
            /// </summary>
            public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new();

            public static void Load(params Type[] plugins)
            {
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                var byGuid = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
                void Wake(Type t)
                {
                    string guid = t.GetCustomAttribute<BepInPlugin>().GUID;
                    if (PluginInfos.ContainsKey(guid)) return;
                    foreach (var dep in t.GetCustomAttributes<BepInDependency>())
                    {
                        // Every dependency counts as hard, and a missing one throws and ends the
                        // whole load; BepInEx skips that plugin, logs an error and loads the rest.
                        if (!byGuid.TryGetValue(dep.DependencyGUID, out var d) && !PluginInfos.ContainsKey(dep.DependencyGUID))
                            throw new InvalidOperationException($"{guid} needs {dep.DependencyGUID}, which is not loaded.");
                        if (d != null) Wake(d);
                    }
                    PluginInfos[guid] = (BaseUnityPlugin)manager.AddComponent(t);
                }
                foreach (var t in plugins) Wake(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        /// <summary>Host: every line written by any source.</summary>
        public static readonly List<string> Lines = new();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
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
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object Default, Boxed;
        internal ConfigDescription Description;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        public T Value
        {
            get => (T)Boxed;
            set
            {
                // Writes the file on every set, even when the value is unchanged, and raises no
                // SettingChanged event; BepInEx returns early when the clamped value equals the
                // current one.
                Boxed = Description.AcceptableValues?.Clamp(value) ?? value;
                File.Save();
            }
        }
    }

    /// <summary>A plugin's settings file: values already in it are read back (clamped to their range),
    /// and it is written again with every section, description, range, default and value.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> saved = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0)
                    saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again adds a second entry, which is then written
            // twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Default = defaultValue, Description = description, Boxed = defaultValue };
            if (saved.TryGetValue((section, key), out var text))
            {
                try { entry.Boxed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or OverflowException) { }
            }
            entries.Add(entry);
            entry.Value = (T)entry.Boxed;
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            // Sections and keys come out in bind order, and keys read from the file but never
            // bound are dropped; BepInEx sorts both and keeps such orphaned entries.
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (var e in section)
                {
                    text.Append($"\n## {e.Description.Description}\n# Setting type: {e.Default.GetType().Name}\n");
                    text.Append($"# Default value: {Format(e.Default)}\n");
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    text.Append($"{e.Key} = {Format(e.Boxed)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        /// <summary>HarmonyX's PatchAll(Type): applies the patches declared in one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
