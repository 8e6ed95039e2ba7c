// Stand-in for BepInEx 5, the plugin loader: it can't be had here. The chainloader loads plugin DLLs
// from BepInEx/plugins under a game folder and creates each plugin on its manager GameObject; each
// plugin gets a log source that prints to the console and a config file in BepInEx/config.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        internal static void SetGameRoot(string gameRoot) => BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Info is set only for the plugin that Chainloader.Start is creating, so a plugin made
            // any other way fails on a null Info. BepInEx instead reads the BepInPlugin attribute
            // of the plugin's own type.
            Info = Bootstrap.Chainloader.loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), Info.Metadata);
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
        internal static PluginInfo loading;
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<PluginInfo> Plugins = new List<PluginInfo>();

        /// <summary>
        /// Loads every plugin DLL under gameRoot/BepInEx/plugins and creates each BepInPlugin class on
        /// the manager object, whose Awake then runs.
        /// </summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Plugins.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // One process holds one copy of an assembly; a second layout of it reuses the loaded one.
                string assemblyName = AssemblyName.GetAssemblyName(path).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == assemblyName) ?? Assembly.LoadFrom(path);
                // Plugins load in file order and then type order. BepInDependency is not read, and
                // a repeated GUID loads twice. BepInEx orders plugins by dependency, skips any
                // plugin missing a hard dependency and keeps one plugin per GUID.
                foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                        continue;
                    loading = new PluginInfo { Metadata = metadata, Location = path };
                    Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                    loading.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    Plugins.Add(loading);
                    loading = null;
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        /// <summary>Every message of every source, for whoever listens.</summary>
        public static event Action<ManualLogSource, LogLevel, string> Logged;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string message = data?.ToString() ?? "";
            // As BepInEx's console by default, debug messages stay off the console.
            if (level != LogLevel.Debug)
                Console.WriteLine($"[{level,-7}:{SourceName}] {message}");
            Logged?.Invoke(this, level, message);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigFile File;

        public T Value
        {
            get => value;
            set { this.value = value; File?.Save(); }
        }

        public override object BoxedValue { get => value; set => this.value = (T)value; }
    }

    /// <summary>
    /// A plain settings file: "[Section]" headers and "Key = value" lines, with "#" comments. Values
    /// read from the file win over the defaults; the file is written again after every Bind.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (!System.IO.File.Exists(configPath))
                return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, BoxedValue = defaultValue };
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.BoxedValue = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    // A value that does not read as T leaves the default in place.
                }
            }
            // Binding the same section and key again adds a second entry, and Save writes both.
            // BepInEx returns the entry already bound for that key.
            entries.Add(entry);
            entry.File = this;
            Save();
            return entry;
        }

        public void Save()
        {
            // Only bound entries are written, so a file value whose key is not yet bound vanishes
            // from the file at the first Save. A later Bind still reads that value from
            // fileValues. BepInEx writes such unbound values back as well.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new List<string> { $"## Settings file was created by plugin {owner.Name} v{owner.Version}", $"## Plugin GUID: {owner.GUID}" };
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add("");
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + Format(entry.DefaultValue));
                    lines.Add(entry.Key + " = " + Format(entry.BoxedValue));
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        private static string Format(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
