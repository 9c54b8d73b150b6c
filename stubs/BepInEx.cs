// Stand-in for the BepInEx mod loader's plugin API (BaseUnityPlugin, logging, configuration),
// written from what the plugin and the host example call. The log goes to StandIn.Engine's output
// and the configuration is a real file, BepInEx/config/GUID.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub. BepInEx parses it into the attribute's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        /// <summary>The plugin's dll.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => StandIn.Engine.Print("[" + level + ": " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here, whereas BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        internal override string Describe() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue) + " to " + ConfigFile.Serialize(MaxValue) + "\n";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;

        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Parse(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Kept within the entry's acceptable values; a new value is saved to the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var range = Description?.AcceptableValues;
                // Every set saves the file here, even when the value is unchanged, and no
                // SettingChanged event is raised. BepInEx ignores an unchanged value, and
                // otherwise raises SettingChanged and saves when SaveOnConfigSet is on.
                _value = range != null ? (T)range.Clamp(value) : value;
                File.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values from the file, or set before their entry is bound.
        private readonly Dictionary<(string Section, string Key), string> _stored = new Dictionary<(string Section, string Key), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (System.IO.File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in System.IO.File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.IndexOf('=') > 0)
                        _stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>A value already in the file is used; binding the same key again gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var bound = Find(section, key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            _entries.Add(entry);
            entry.Value = defaultValue;
            try
            {
                if (_stored.TryGetValue((section, key), out var raw)) entry.SetSerializedValue(raw);
            }
            catch (Exception) { entry.Value = defaultValue; }
            return entry;
        }

        /// <summary>Sets a setting from its text, whether or not it is bound yet.</summary>
        public void Set(string section, string key, string value)
        {
            var entry = Find(section, key);
            if (entry != null) entry.SetSerializedValue(value);
            else
            {
                _stored[(section, key)] = value;
                Save();
            }
        }

        private ConfigEntryBase Find(string section, string key) =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public void Save()
        {
            var blocks = _entries.Select(e => new KeyValuePair<string, string>(e.Section,
                    "## " + e.Description?.Description + "\n# Setting type: " + e.SettingType.Name
                    + "\n# Default value: " + Serialize(e.DefaultValue) + "\n" + e.Description?.AcceptableValues?.Describe()
                    + e.Key + " = " + e.GetSerializedValue() + "\n"))
                .Concat(_stored.Where(kv => Find(kv.Key.Section, kv.Key.Key) == null)
                    .Select(kv => new KeyValuePair<string, string>(kv.Key.Section, kv.Key.Key + " = " + kv.Value + "\n")));
            var sb = new StringBuilder();
            foreach (var section in blocks.GroupBy(b => b.Key))
            {
                sb.Append("[").Append(section.Key).Append("]\n\n");
                foreach (var block in section) sb.Append(block.Value).Append("\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, sb.ToString());
        }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>The main key pressed this frame with every modifier held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>Reads "P" or "P + LeftShift".</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that does not parse throws here. BepInEx logs an error and returns an empty
            // shortcut instead.
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }
}
