// Stand-in for BepInEx, the plug-in loader (outside code that can't be had here): a small working
// replacement written from what src/ calls. The config file is read and written by ini-parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser.Model;
using IniParser.Parser;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName)
        {
            ProcessName = processName;
        }

        public string ProcessName { get; }
    }

    /// <summary>A plug-in: its log source is named after the plug-in, its config file after its Guid.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            Logger = new ManualLogSource(info.Name, Path.Combine(root, "LogOutput.log"));
            Config = new ConfigFile(Path.Combine(root, "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level:Source] message" lines to the console and to the log file.</summary>
    public class ManualLogSource
    {
        private readonly string _logPath;

        public ManualLogSource(string sourceName, string logPath)
        {
            SourceName = sourceName;
            _logPath = logPath;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            System.Console.WriteLine(line);
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
            File.AppendAllText(_logPath, line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private IniData _onDisk;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            _onDisk = File.Exists(configPath) ? Read() : new IniData();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>The value already in the file wins over the default; either is clamped to its range.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A key bound twice gets a second entry here. BepInEx instead returns the entry
            // already bound to that section and key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            Load(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>Re-reads every bound value from disk; throws IOException while the file can't be read.</summary>
        public void Reload()
        {
            _onDisk = Read();
            foreach (var entry in _entries)
                Load(entry);
            if (SaveOnConfigSet)
                Save();
        }

        /// <summary>Writes every bound setting under its [Section], with its description above it.</summary>
        public void Save()
        {
            var data = new IniData();
            foreach (var entry in _entries)
            {
                data.Sections.AddSection(entry.Section);
                data[entry.Section].AddKey(entry.Key, entry.Serialized);
                data[entry.Section].GetKeyData(entry.Key).Comments.Add(entry.Description.Description);
            }
            File.WriteAllText(ConfigFilePath, data.ToString());
        }

        private IniData Read() => new IniDataParser().Parse(File.ReadAllText(ConfigFilePath));

        private void Load(ConfigEntryBase entry)
        {
            if (_onDisk.TryGetKey(entry.Section + "." + entry.Key, out string stored))
                entry.Serialized = stored;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        /// <summary>The value as the file holds it; setting it does not save.</summary>
        internal abstract string Serialized { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Clamped to the acceptable range; setting it saves the file while SaveOnConfigSet is true.</summary>
        public T Value
        {
            get => _value;
            // The file is saved even when the clamped value equals the old one, and no
            // SettingChanged event is raised. BepInEx ignores an unchanged value and raises that
            // event before saving.
            set
            {
                _value = Clamp(value);
                if (ConfigFile.SaveOnConfigSet)
                    ConfigFile.Save();
            }
        }

        internal override string Serialized
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture);
            set => _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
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
        /// Any min and max are accepted here, whereas BepInEx throws ArgumentException unless min
        /// is lower than max.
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
            var given = (T)value;
            return given.CompareTo(MinValue) < 0 ? MinValue : given.CompareTo(MaxValue) > 0 ? MaxValue : given;
        }
    }
}
