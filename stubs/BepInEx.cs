// Stand-in for the BepInEx 6 loader (BepInEx.Core and BepInEx.Unity.IL2CPP): the plugin attribute, the plugin base
// class with its log and config file, and Chainloader, which loads a plugin as the real loader does at game start.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here, so this attribute has no Version property. BepInEx
        /// keeps the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Chainloader
    {
        /// <summary>
        /// Finds the plugin class by its BepInPlugin attribute, creates it and calls Load.
        /// </summary>
        public static Unity.IL2CPP.BasePlugin Load(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(Unity.IL2CPP.BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            var plugin = (Unity.IL2CPP.BasePlugin)Activator.CreateInstance(type);
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        /// As in IL2CPP, only a type registered with ClassInjector can be created.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (!ClassInjector.Registered.Contains(typeof(T))) throw new InvalidOperationException(typeof(T) + " is not registered in IL2CPP");
            T component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            Engine.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console. BepInEx instead hands each message to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of "[Section]" and "Key = Value" lines. Bind reads a saved value, and setting a value saves the
    /// file at once.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _saved = new();
        readonly List<(string Section, string Key, string Description, Func<string> Value)> _entries = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Each call adds a new entry, so binding the same section and key twice gives two entries
        /// and two blocks in the saved file. BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            T value = defaultValue;
            try
            {
                if (_saved.TryGetValue(section + "." + key, out string saved)) value = (T)converter.ConvertFromInvariantString(saved);
            }
            catch (Exception)
            {
                // A value that doesn't parse leaves the default.
            }
            var entry = new ConfigEntry<T>(this, value, configDescription.AcceptableValues);
            _entries.Add((section, key, configDescription.Description, () => converter.ConvertToInvariantString(entry.Value)));
            return entry;
        }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var entry in section) lines.AddRange(new[] { "# " + entry.Description, entry.Key + " = " + entry.Value(), "" });
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        readonly AcceptableValueBase _acceptable;
        T _value;

        internal ConfigEntry(ConfigFile file, T value, AcceptableValueBase acceptable)
        {
            _file = file;
            _acceptable = acceptable;
            _value = Clamp(value);
        }

        public T Value
        {
            get => _value;
            // Saves on every set, even when the clamped value is unchanged. BepInEx skips a set
            // that leaves the value as it was.
            set
            {
                _value = Clamp(value);
                _file.Save();
            }
        }

        T Clamp(T value) => _acceptable == null ? value : (T)_acceptable.Clamp(value);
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check here that minValue is below maxValue. BepInEx throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}
