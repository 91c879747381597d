// Stand-in for the host: the parts of the BepInEx loader that BelviNo uses (plug-in base class,
// logging, config file), with the plainest bodies that let the plug-in run outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, unlike BepInEx, whose attribute keeps it as the plug-in's
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The game process the plug-in is meant for; the stand-in host loads it anyway.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
        }
    }

    public static class Paths
    {
        /// <summary>The config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Logger and config are named from the plug-in's [BepInPlugin].</summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>Writes each line to the console with its level and source.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads `[Section]` and `Key = Value` lines from ConfigFilePath; it never writes the file.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            ReadFile();
        }

        public string ConfigFilePath { get; }

        public event EventHandler? SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_fileValues.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            m_entries.Add(entry);
            return entry;
        }

        /// <summary>Reads the file again; each entry it changes raises SettingChanged.</summary>
        public void Reload()
        {
            ReadFile();
            foreach (var entry in m_entries)
                if (m_fileValues.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
        }

        /// <summary>
        /// The real ConfigFile passes SettingChangedEventArgs naming the changed entry. This stub
        /// passes EventArgs.Empty.
        /// </summary>
        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        private void ReadFile()
        {
            m_fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private readonly ConfigDescription m_description;
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key)
        {
            m_file = file;
            m_description = description;
            m_value = Clamp(defaultValue);
        }

        /// <summary>Held to the acceptable values; a change raises the file's SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, m_value)) return;
                m_value = clamped;
                m_file.OnSettingChanged();
            }
        }

        /// <summary>
        /// Text that does not convert throws here, from Convert.ChangeType or Enum.Parse. BepInEx
        /// instead logs the bad value and keeps the entry's current one.
        /// </summary>
        internal override void SetSerializedValue(string text) =>
            Value = typeof(T) == typeof(KeyboardShortcut)
                ? (T)(object)KeyboardShortcut.Deserialize(text)
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private T Clamp(T value) =>
            m_description.AcceptableValues != null ? (T)m_description.AcceptableValues.Clamp(value!) : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) =>
            AcceptableValues = acceptableValues;

        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that minValue is below maxValue, where BepInEx's constructor
        /// throws an ArgumentException.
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
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        /// <summary>
        /// Only the main key counts here. BepInEx also accepts modifier keys after a '+', and
        /// IsDown there requires them to be held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);

        /// <summary>A key name such as `F7`; an empty value is no key.</summary>
        public static KeyboardShortcut Deserialize(string text) =>
            text.Trim().Length == 0 ? Empty : new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true));
    }
}
