// Stand-in of the mod loader (BepInEx): the plug-in attributes, BaseUnityPlugin, a Chainloader that loads the
// plug-in DLLs of a folder in dependency order and adds each plug-in to a game object (which runs its Awake),
// a ConfigFile reading and writing "<config folder>/<guid>.cfg", and log sources writing each line to the
// console and a log file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// saveOnInit is ignored here: when the file does not exist nothing is written until a Bind or
    /// Save, whereas BepInEx writes the file at once when saveOnInit is true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
        internal BepInDependency[] Dependencies;
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "config";
        public static string PluginPath { get; internal set; } = "plugins";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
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
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every plug-in of pluginFolder, the config files living in configFolder. A plug-in loads after
        /// the plug-ins it depends on; one whose hard dependency is missing is skipped.</summary>
        public static void Load(string pluginFolder, string configFolder)
        {
            Paths.PluginPath = Path.GetFullPath(pluginFolder);
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            var found = new List<PluginInfo>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm;
                try
                {
                    var name = AssemblyName.GetAssemblyName(dll);
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(dll);
                }
                catch (BadImageFormatException) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    found.Add(new PluginInfo { Metadata = meta, Location = Path.GetFullPath(dll), Type = t, Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray() });
                }
            }
            var loaded = new HashSet<string>();
            var pending = found.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal).ToList();
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(p => p.Dependencies.All(d => loaded.Contains(d.DependencyGUID) || pending.All(q => q.Metadata.GUID != d.DependencyGUID)));
                ready ??= pending[0];
                pending.Remove(ready);
                var missing = ready.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !loaded.Contains(d.DependencyGUID));
                if (missing != null) { log.LogError($"{ready.Metadata.Name} needs {missing.DependencyGUID}; it is not loaded."); continue; }
                log.LogInfo($"Loading [{ready.Metadata.Name} {ready.Metadata.Version}]");
                PluginInfos[ready.Metadata.GUID] = ready;
                // In this stub each plug-in gets its own game object named after it, whereas
                // BepInEx 5 adds every plug-in component to one shared manager object.
                var host = new GameObject(ready.Metadata.Name);
                try { ready.Instance = (BaseUnityPlugin)host.AddComponent(ready.Type); }
                catch (Exception e) { log.LogError($"Error loading [{ready.Metadata.Name}]: {e}"); }
                loaded.Add(ready.Metadata.GUID);
            }
            log.LogMessage($"Chainloader startup complete ({loaded.Count} plug-ins).");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal string Description;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T value;

        public T Value
        {
            get => value;
            // Every assignment here rewrites the whole file, even with an equal value, and raises
            // no SettingChanged event; BepInEx returns early on an equal value and raises
            // SettingChanged on a change.
            set { this.value = value; File.Save(); }
        }

        internal void Load(T v) => value = v;
        public override object BoxedValue => value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The setting's value from the file, or its default; the file is written with every setting bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry, and so a second line in
            // the file, in this stub; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Definition = new ConfigDefinition(section, key), Description = description };
            T v = defaultValue;
            if (read.TryGetValue((section, key), out var text))
            {
                try { v = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entry.Load(v);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description);
                    // Every value is lowercased on save, strings included, so a string setting
                    // comes back lowercased after a reload; BepInEx writes values through its TOML
                    // converters, which keep a string's case.
                    lines.Add($"{e.Definition.Key} = {Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant()}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>The log file every source appends to (none until set).</summary>
        public static string LogPath;
        private static readonly object gate = new object();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                if (LogPath != null) File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
