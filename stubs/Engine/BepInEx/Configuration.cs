// Stand-in for BepInEx.Configuration: a config file that really reads and writes "<ConfigPath>/<id>.cfg" in BepInEx's
// text format ([Section], "## description", "Key = Value"); entries keep bind order, values on disk are taken when bound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        // characters the text format cannot hold in a section or key name
        static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string name, string what)
        {
            if (name == null) throw new ArgumentNullException(what);
            if (name.Trim() != name) throw new ArgumentException($"Cannot use whitespace at the start or end of a {what}: \"{name}\"", what);
            if (name.IndexOfAny(Invalid) >= 0) throw new ArgumentException($"Cannot use any of the characters in {what} \"{name}\": = \\n \\t \\ \" ' [ ]", what);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be greater than minValue");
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

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException($"{definition}: the acceptable values are of type {Description.AcceptableValues.ValueType.Name}, the setting is {settingType.Name}");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        /// <summary>Parses the text as the file holds it; throws when it does not parse as the setting's type.</summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigText.Read(value, SettingType);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteTo(StringBuilder text)
        {
            if (Description.Description.Length > 0)
                foreach (var line in Description.Description.Replace("\r", "").Split('\n')) text.AppendLine("## " + line);
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigText.Write(DefaultValue, SettingType));
            // BepInEx also writes a line saying that several values may be combined with commas
            // when the enum has [Flags]. This stub writes only the list of names.
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            text.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Field-like, so its backing field is named SettingChanged (OtherMods strips handlers from it).</summary>
        public event EventHandler SettingChanged;

        T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly object _lock = new object();
        // bound entries in bind order
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // values read from disk whose setting is not bound (yet), in file order; kept when saving
        readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        readonly BepInPlugin _owner;

        /// <summary>Field-like, so its backing field is named SettingChanged (OtherMods strips handlers from it).</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_lock) return _entries.Select(e => e.Definition).ToList(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_lock) return _byDefinition[key]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        {
            if (!ConfigText.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            lock (_lock)
            {
                if (_byDefinition.TryGetValue(definition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries.Add(entry);
                _byDefinition[definition] = entry;
                var saved = _orphans.FindIndex(o => o.Key.Equals(definition));
                if (saved >= 0)
                {
                    var raw = _orphans[saved].Value;
                    _orphans.RemoveAt(saved);
                    WithoutSaving(() => TakeText(entry, raw));
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_lock)
            {
                entry = _byDefinition.TryGetValue(configDefinition, out var found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>Reads the file again: bound settings take its values, the others are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                var read = new List<KeyValuePair<ConfigDefinition, string>>();
                var section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    var cut = line.IndexOf('=');
                    if (cut <= 0) continue;
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, line.Substring(0, cut).Trim()); }
                    catch (ArgumentException) { continue; }
                    read.RemoveAll(r => r.Key.Equals(definition));
                    read.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(cut + 1).Trim()));
                }
                _orphans.Clear();
                WithoutSaving(() =>
                {
                    foreach (var pair in read)
                    {
                        if (_byDefinition.TryGetValue(pair.Key, out var entry)) TakeText(entry, pair.Value);
                        else _orphans.Add(pair);
                    }
                });
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                    text.AppendLine();
                }
                var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Select(o => o.Key.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    text.AppendLine("[" + section + "]");
                    text.AppendLine();
                    foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                    {
                        entry.WriteTo(text);
                        text.AppendLine();
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    {
                        text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                        text.AppendLine();
                    }
                }
                var folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<ConfigEntryBase> entries;
            lock (_lock) entries = _entries.ToList();
            return entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        // a value on disk that does not parse leaves the setting as it is, with a warning
        void TakeText(ConfigEntryBase entry, string raw)
        {
            try { entry.SetSerializedValue(raw); }
            catch (Exception e) { Logging.Logger.Loader.LogWarning($"{Path.GetFileName(ConfigFilePath)}: value \"{raw}\" of {entry.Definition} is ignored: {e.Message}"); }
        }

        void WithoutSaving(Action action)
        {
            var save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { action(); }
            finally { SaveOnConfigSet = save; }
        }
    }

    /// <summary>The text form of setting values: invariant numbers, lower-case bools, enum names, escaped strings.</summary>
    internal static class ConfigText
    {
        /// <summary>
        /// Only strings, enums, decimal and primitive types other than IntPtr and UIntPtr can be
        /// bound in this stub. BepInEx's own converter also handles Unity's Color, Vector2,
        /// Vector3, Vector4 and Quaternion, and lets more types be added, so binding those types
        /// throws here but works in BepInEx.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(decimal);

        internal static string Write(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (type == typeof(string)) return Unescape(text);
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var text = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c != '\\' || i + 1 == s.Length) { text.Append(c); continue; }
                var next = s[++i];
                text.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return text.ToString();
        }
    }
}
