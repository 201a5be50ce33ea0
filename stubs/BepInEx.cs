// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging), the mod loader that hosts the plug-in.
// The config is a small working replacement: Bind reads a value already in the .cfg file, Save writes every entry
// with its description and default, SaveOnConfigSet and SettingChanged work, and enums and shortcuts round-trip
// as text. The rest is plain state the host sets: Paths, the plug-in's logger and its config file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetRoot(string root) => BepInExRootPath = root;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static event Action<string, string> Logged;
        public ManualLogSource(string name) => SourceName = name;
        public string SourceName { get; }
        /// <summary>
        /// Messages go only to the static Logged event, as a level name and "source: message" text,
        /// unlike BepInEx, which passes each log event to its registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Logged?.Invoke("Info", SourceName + ": " + data);
        public void LogWarning(object data) => Logged?.Invoke("Warning", SourceName + ": " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are stored as given, while BepInEx throws an ArgumentException for names
        /// with characters such as '=', brackets, quotes or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase { }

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

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// A value that cannot be parsed throws here, unlike BepInEx, which logs a warning and
        /// keeps the setting's current value.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = TomlTypeConverter.ConvertToValue(text, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            // The value is stored without being checked against AcceptableValues, while BepInEx
            // clamps it first, and this entry raises no SettingChanged of its own.
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
            => _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys != null ? _keys.Skip(1) : Enumerable.Empty<KeyCode>();

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", _keys);

        /// <summary>
        /// An unknown key name makes Enum.Parse throw here, while BepInEx catches the error, logs
        /// it and returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object o) => o is KeyboardShortcut k && k.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    internal static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(float)) return ((float)value).ToString(Inv);
            if (type == typeof(double)) return ((double)value).ToString(Inv);
            if (value is IFormattable f) return f.ToString(null, Inv);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string text, Type type)
        {
            text = text.Trim();
            // Strings are read and written as plain text, without the escaping and unescaping
            // BepInEx applies to string settings.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, Inv);
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out string text))
            {
                try { entry.SetSerializedValue(text); } catch (Exception) { }
                _orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (_owner != null)
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            var sections = _entries.Values.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase e in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                    if (e.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    sb.AppendLine($"{e.Definition.Key} = {e.GetSerializedValue()}").AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == section))
                    sb.AppendLine($"{o.Key.Key} = {o.Value}").AppendLine();
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            // Handlers get EventArgs.Empty, while BepInEx passes SettingChangedEventArgs naming
            // the entry that changed.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
