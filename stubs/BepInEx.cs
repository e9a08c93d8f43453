// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in base class with its Logger and Config, the plug-in attributes, config entries read from
// BepInEx/config/<GUID>.cfg (or their defaults), and a log source printing its lines.
using System.Globalization;
using UnityEngine;

namespace BepInEx
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, unlike BepInEx, which keeps them to order and require
        /// plug-ins.
        /// </summary>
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
            Config = new ConfigFile(Path.Combine("BepInEx", "config", (info?.GUID ?? GetType().Name) + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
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
        private readonly Dictionary<string, string> _saved = new();

        // Reads the file's "[Section]" and "Key = value" lines; "#" lines are comments.
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                {
                    _saved[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
        }

        /// <summary>
        /// The description is ignored and nothing is saved here, unlike BepInEx, which writes bound
        /// entries to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = section + "." + key;
            if (!_entries.TryGetValue(id, out var entry))
            {
                var value = _saved.TryGetValue(id, out var text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue;
                _entries[id] = entry = new ConfigEntry<T>(value);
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
