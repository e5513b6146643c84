// Stand-in for BepInEx's configuration: only what the plugin calls, written from its use. A ConfigFile reads its
// .cfg file ("[Section]" then "Key = value") when created and on Reload, keeps the values it holds for settings bound
// later, and writes every bound setting back with its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// No check is made on the section or key here. BepInEx throws an ArgumentException when
        /// either has leading or trailing spaces or holds characters such as '=', '[', ']' or a
        /// line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be at least minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType) =>
            value is bool flag ? (flag ? "true" : "false") :
            value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) :
            value?.ToString() ?? string.Empty;

        /// <summary>
        /// Strings pass through as written here, while BepInEx escapes special characters in
        /// strings when saving and unescapes them when reading.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType) =>
            valueType == typeof(string) ? value :
            valueType.IsEnum ? Enum.Parse(valueType, value, true) :
            Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// Text that does not convert throws here, which is why ConfigFile wraps this call.
        /// BepInEx's SetSerializedValue catches the failure itself and logs a warning that the
        /// value is ignored.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal abstract void RaiseSettingChanged(object sender);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void RaiseSettingChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// A type with no registered converter is not refused here. BepInEx's Bind throws an
        /// ArgumentException for such a type, while this stub accepts anything that
        /// Convert.ChangeType or Enum.Parse can handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_fileValues.TryGetValue(configDefinition, out string text))
            {
                TrySetSerialized(entry, text);
            }

            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// No ConfigReloaded event exists or is raised here, unlike BepInEx's ConfigFile.
        /// </summary>
        public void Reload()
        {
            _fileValues.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int split = line.IndexOf('=');
                    _fileValues[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }

            _reloading = true;
            try
            {
                foreach (ConfigEntryBase entry in _entries.Values)
                {
                    if (_fileValues.TryGetValue(entry.Definition, out string text)) TrySetSerialized(entry, text);
                }
            }
            finally
            {
                _reloading = false;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            if (_owner != null)
            {
                lines.Add($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                lines.Add("## Plugin GUID: " + _owner.GUID);
                lines.Add(string.Empty);
            }

            // Values the file holds for settings not bound (yet) are written back as they were.
            var unbound = _fileValues.Where(pair => !_entries.ContainsKey(pair.Key)).ToList();
            foreach (string section in _entries.Keys.Select(d => d.Section).Concat(unbound.Select(p => p.Key.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add($"[{section}]");
                lines.Add(string.Empty);
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0)
                    {
                        lines.AddRange(entry.Description.Description.Split('\n').Select(text => "## " + text.TrimEnd('\r')));
                    }

                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    // Enum settings get no list of accepted names here, which BepInEx writes as an
                    // "# Acceptable values:" line.
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    lines.Add(string.Empty);
                }

                foreach (var pair in unbound.Where(p => p.Key.Section == section))
                {
                    lines.Add($"{pair.Key.Key} = {pair.Value}");
                    lines.Add(string.Empty);
                }
            }

            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            changedEntry.RaiseSettingChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading) Save();
        }

        private static void TrySetSerialized(ConfigEntryBase entry, string text)
        {
            try
            {
                entry.SetSerializedValue(text);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException || exception is InvalidCastException)
            {
                // A value that does not parse keeps the current one, as BepInEx does.
            }
        }
    }
}
