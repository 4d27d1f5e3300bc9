// Stand-in for BepInEx, the plugin loader: plugin metadata, the plugin base class with its log and
// config, an in-memory config file with change events, and the chainloader that loads a plugin
// onto a manager object and lists what is loaded.
using System;
using System.Collections.Generic;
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
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            // A class without BepInPlugin still loads here, named after its type. BepInEx itself
            // throws when a plugin lacks that attribute.
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile();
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
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static GameObject manager;

        /// <summary>Loads a plugin as the loader does: its component on the loader's own object.</summary>
        public static BaseUnityPlugin Load(Type plugin)
        {
            if (!manager) { manager = new GameObject("BepInEx_Manager"); }
            var meta = plugin.GetCustomAttribute<BepInPlugin>();
            new ManualLogSource("BepInEx").LogInfo($"Loading [{meta.Name} {meta.Version}]");
            // The component is added at once, with no look at BepInDependency. The real
            // chainloader skips a plugin whose hard dependency is not loaded.
            var instance = (BaseUnityPlugin)manager.AddComponent(plugin);
            PluginInfos[meta.GUID] = instance.Info;
            return instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        internal ConfigEntry(T value) { this.value = value; DefaultValue = value; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(defaultValue) { Section = section, Key = key, Description = description };
            entries[(section, key)] = e;
            return e;
        }
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
    }
}
