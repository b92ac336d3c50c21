// Stand-in for BepInEx.Configuration: the .cfg file, its entries and keyboard shortcuts (not BepInEx's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Empty in this stub, while BepInEx's AcceptableValueBase checks and clamps values, so no
    /// acceptable range given through a ConfigDescription is ever applied to an entry here.
    /// </summary>
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal abstract void Load(object value);

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        // A value that does not parse leaves the entry as it was.
        public void SetSerializedValue(string text)
        {
            try { Load(ConfigFile.Parse(text, SettingType)); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                System.Console.WriteLine($"[Warning:BepInEx] Config {Section}.{Key}: cannot read \"{text}\" as {SettingType.Name}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        // Setting the value writes the file.
        public T Value
        {
            get => value;
            // BepInEx clamps the value to its AcceptableValues, returns early when it is
            // unchanged, raises SettingChanged and saves only when SaveOnConfigSet is on; this
            // stub does none of that and rewrites the file on every set.
            set { this.value = value; ConfigFile.Save(); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(object v) => value = (T)v;
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file for entries not bound yet, kept when the file is rewritten.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit = false, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) { Reload(); }
            else if (saveOnInit) { Save(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase old = Find(section, key);
            if (old != null)
            {
                return old as ConfigEntry<T> ?? throw new ArgumentException(
                    $"{section}.{key} is already bound as {old.SettingType.Name}");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (orphans.TryGetValue((section, key), out string text))
            {
                orphans.Remove((section, key));
                entry.SetSerializedValue(text);
            }
            // The file is always rewritten here, whereas BepInEx saves after a new Bind only when
            // SaveOnConfigSet is on and throws beforehand for a setting type its converter cannot
            // handle.
            Save();
            return entry;
        }

        private ConfigEntryBase Find(string section, string key) =>
            entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        // Reads the file again: bound entries take its values, the rest are kept for later Binds.
        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) { return; }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) { continue; }
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = Find(section, key);
                if (entry != null) { entry.SetSerializedValue(value); }
                else { orphans[(section, key)] = value; }
            }
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            }
            IEnumerable<string> sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                {
                    if (e.Description.Description.Length > 0)
                    {
                        foreach (string line in e.Description.Description.Split('\n'))
                        {
                            sb.AppendLine("## " + line.TrimEnd('\r'));
                        }
                    }
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + Serialize(e.DefaultValue));
                    sb.AppendLine($"{e.Key} = {e.GetSerializedValue()}").AppendLine();
                }
                foreach (var o in orphans.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine($"{o.Key.Item2} = {o.Value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) { return text; }
            if (type == typeof(bool)) { return bool.Parse(text); }
            if (type == typeof(KeyboardShortcut)) { return KeyboardShortcut.Deserialize(text); }
            if (type.IsEnum) { return Enum.Parse(type, text, true); }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] keys; // the main key first, then the modifiers

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame and every modifier is held.
        public bool IsDown() =>
            MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // File form: "Mouse1 + LeftShift"; "Not set" when empty.
        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "Not set") { return Empty; }
            // Only '+' separates key names here, and a bad name throws; BepInEx's parser also
            // splits on spaces and other separators, and on a bad name it logs an error and
            // returns Empty.
            KeyCode[] parsed = text.Split('+')
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
    }
}
