// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in base class with its Logger and Config, the plug-in attributes, config entries holding
// their defaults in memory, and a log source printing its lines.
using UnityEngine;

namespace BepInEx
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }

        public enum DependencyFlags { HardDependency = 1 }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin?)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = section + "." + key;
            if (!_entries.TryGetValue(id, out var entry))
            {
                _entries[id] = entry = new ConfigEntry<T>(defaultValue);
            }
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.Error.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
