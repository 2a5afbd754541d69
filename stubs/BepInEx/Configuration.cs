// Stand-in for BepInEx's configuration (ConfigFile reading and writing a .cfg, entries, descriptions, value limits).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// This stub takes section and key unchecked. BepInEx's ConfigDefinition throws for null,
        /// for leading or trailing spaces and for characters such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags are dropped here, while BepInEx's ConfigDescription keeps them in a Tags
            // property.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values outside [MinValue, MaxValue] are moved to the nearest bound.</summary>
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null || maxValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue.CompareTo(minValue) <= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue) + " to " + ConfigFile.Serialize(MaxValue);
    }

    /// <summary>A value not in the list becomes the first listed value.</summary>
    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed.");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T typed && AcceptableValues.Any(x => x.Equals(typed));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigFile.Serialize(x)));
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            // Nothing here checks that AcceptableValues is for SettingType. BepInEx throws
            // ArgumentException at this point, but in this stub a mismatch only shows later, from
            // Clamp or from a cast.
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        /// <summary>Reads text from the .cfg; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception error)
            {
                ConfigFile.Log.LogWarning($"Config value of {Definition} could not be read from \"{value}\": {error.Message}");
            }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after Value changed (clamped, and saved when the file saves on set).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                // In this stub the entry's handlers run before the save and outside any catch, so
                // a handler that throws stops the save. BepInEx saves first and then calls each
                // handler inside a catch that logs the error, passing SettingChangedEventArgs
                // rather than EventArgs.Empty.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// One plug-in's settings file. Values found in the file are kept until an entry is bound under
    /// their section and key; binding registers the entry, takes the stored value (clamped) and,
    /// like the loader does, writes the file.
    /// </summary>
    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T is accepted here, while BepInEx's Bind throws ArgumentException for a type it has
        /// no converter for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{configDefinition} is already bound as {existing.SettingType.Name}.");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string stored))
            {
                entry.SetSerializedValue(stored);
                _orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, others are kept for later binds.</summary>
        public void Reload()
        {
            // Stored values from an earlier read are kept even if the file no longer has them.
            // BepInEx clears its orphaned entries first and raises ConfigReloaded afterwards.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        /// <summary>Writes every bound entry (with its description, type, default and limits) and every unbound stored value.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(x => x.Section).Distinct().OrderBy(x => x, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine($"[{section}]");
                text.AppendLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(x => x.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0)
                    {
                        foreach (string line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
                    }
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    text.AppendLine();
                }
                foreach (var orphan in _orphans.Where(x => x.Key.Section == section))
                {
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Text form in the file: invariant numbers, enum names, true/false, strings as they are (one line).</summary>
        public static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                // Only newlines are escaped here, and carriage returns are dropped. BepInEx's
                // converter escapes carriage returns, tabs, quotes and backslashes as well.
                case string text: return text.Replace("\r", "").Replace("\n", "\\n");
                case bool flag: return flag ? "true" : "false";
                case IFormattable number when !(value is Enum): return number.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text.Replace("\\n", "\n");
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }
}
