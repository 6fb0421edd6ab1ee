/*
 * Stand-in for BepInEx, the plugin loader, which cannot be had here: plugin attributes, the base
 * plugin with its config file and log, ranged config entries, and a Chainloader that loads a
 * plugin type the way BepInEx does. Values in an existing <guid>.cfg in Paths.ConfigPath take the
 * place of the defaults; the log goes to the console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Lists the plugin under its id, then adds it to the manager object, which runs Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            return info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which passes each entry to its
        /// registered log listeners.
        /// </summary>
        public void LogError(object data) => System.Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_values = new();

        /// <summary>
        /// Reads "key = value" lines under "[section]" headers; lines starting with # are comments.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // This stub only reads the file and ignores saveOnInit, so it never writes one, unlike
            // BepInEx, which creates or saves the .cfg file when asked and after binding entries.
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(configPath))
            {
                var text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']')) section = text[1..^1];
                else if (!text.StartsWith('#') && text.IndexOf('=') is > 0 and var equals)
                    m_values[(section, text[..equals].Trim())] = text[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call builds a new entry, unlike BepInEx, which hands back the entry already
            // bound for the same section and key.
            var entry = new ConfigEntry<T>(configDescription ?? new ConfigDescription(""), defaultValue);
            if (m_values.TryGetValue((section, key), out var text))
                entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigEntry<T>
    {
        private T m_value;

        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        /// <summary>
        /// A value outside the entry's acceptable values is clamped into them.
        /// </summary>
        public T Value
        {
            get => m_value;
            set => m_value = Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
