// Stand-in for the BepInEx mod loader: only the part of its API that the plug-in uses. Settings
// live in memory, and the log writes to the console.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string Name;
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        // Binding the same section and key again gives the same entry, as the loader does.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            object entry;
            if (!m_entries.TryGetValue(section + "." + key, out entry))
                m_entries[section + "." + key] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_name;

        public ManualLogSource(string name) { m_name = name; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + m_name + "] " + data);
        }
    }
}
