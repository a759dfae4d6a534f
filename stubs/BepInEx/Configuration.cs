// Stand-in for BepInEx's configuration: a plain-text .cfg file of sections, commented entries and Key = value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Lines from the file that no entry is bound to yet; kept so a save does not lose them.
        readonly Dictionary<(string Section, string Key), string> _orphans = new Dictionary<(string, string), string>();
        // Set while values come from the file, so they are not written straight back.
        bool _loading;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) { Reload(); }
            else { Save(); }
        }

        public string ConfigFilePath { get; }
        // Read by the mod; the stand-in always saves on a set.
        public bool SaveOnConfigSet => true;

        /// <summary>
        /// Raised with EventArgs.Empty, so a handler cannot tell which setting changed; BepInEx's
        /// SettingChanged passes SettingChangedEventArgs naming the entry.
        /// </summary>
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a section and key that is already bound adds a second entry here, and both
            // are saved; BepInEx hands back the entry bound first.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphans.TryGetValue((section, key), out string text))
            {
                _orphans.Remove((section, key));
                Load(entry, text);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            // A file that cannot be read throws here, before any value changes; a bad value is skipped in Load.
            string[] lines = File.ReadAllLines(ConfigFilePath);
            _orphans.Clear();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) { continue; }
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = Find(section, key);
                if (entry == null) { _orphans[(section, key)] = value; }
                else { Load(entry, value); }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            // Sections in the order first bound or read; orphans go under their own section.
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    entry.WriteDescription(text);
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (!_loading) { Save(); }
        }

        ConfigEntryBase Find(string section, string key)
            => _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);

        void Load(ConfigEntryBase entry, string text)
        {
            _loading = true;
            try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
            catch (Exception e) { Log.LogWarning($"Config value of {entry.Definition.Section}.{entry.Definition.Key} could not be read and is ignored: {e.Message}"); }
            finally { _loading = false; }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        protected object ClampValue(object value)
            => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0)
            {
                foreach (string line in Description.Description.Split('\n')) { text.AppendLine("## " + line.TrimEnd('\r')); }
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) { text.AppendLine(Description.AcceptableValues.ToDescriptionString()); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public new T DefaultValue => (T)base.DefaultValue;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(clamped, _value)) { return; }
                _value = clamped;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken as given here; BepInEx's ConfigDefinition throws an
        /// ArgumentException on characters that would break the file, such as = in a key.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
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
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Minimum and maximum are stored unchecked here; BepInEx's constructor throws an
        /// ArgumentException when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        // NaN compares below every number, so it clamps to the minimum and is never valid.
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) { return MinValue; }
            if (MaxValue.CompareTo(value) < 0) { return MaxValue; }
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }
}
