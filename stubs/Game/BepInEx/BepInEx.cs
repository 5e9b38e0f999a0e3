// Stand-in for the BepInEx loader: plug-in attributes, the IL2CPP plug-in base class and its config file (kept in memory).
using System;
using System.Collections.Generic;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string VersionRange) { }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's settings; entries live for the process and a second Bind returns the first entry.</summary>
    public partial class ConfigFile
    {
        readonly Dictionary<(string, string), object> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var found))
                return found as ConfigEntry<T> ?? throw new InvalidOperationException($"[{section}] {key} is bound with another type");
            var entry = new ConfigEntry<T>(defaultValue);
            _entries[(section, key)] = entry;
            return entry;
        }
    }

    public partial class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue) => Value = defaultValue;
        public T Value { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract partial class BasePlugin
    {
        public BepInEx.Configuration.ConfigFile Config { get; } = new();
        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

// Imported by the plug-in only; a namespace exists in an assembly only through a type, hence this empty one.
namespace BepInEx.Unity.IL2CPP.Utils { internal static class NamespaceAnchor { } }
