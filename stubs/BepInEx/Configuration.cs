// Stand-in for BepInEx's configuration (BepInEx.Configuration: ConfigFile, ConfigEntry<T>, ConfigDefinition, ConfigDescription, AcceptableValueRange<T>); BepInEx is not available here.
// ConfigFile binds, saves and reloads the .cfg text in BepInEx's format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        static readonly char[] Invalid = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value || value.IndexOfAny(Invalid) >= 0)
                throw new ArgumentException($"Cannot use whitespace at the ends or any of {string.Join(" ", Invalid.Select(c => c.ToString()))} in '{value}'", name);
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition? other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition? a, ConfigDefinition? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition? a, ConfigDefinition? b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new(string.Empty);
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigEntryBase.Serialize(MinValue, typeof(T))} to {ConfigEntryBase.Serialize(MaxValue, typeof(T))}";
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription? configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue, SettingType);

        // A value that does not parse leaves the setting as it is.
        public void SetSerializedValue(string value)
        {
            // An unparsable value is ignored silently here; BepInEx also ignores it, but logs a
            // warning naming the setting and the value.
            if (TryDeserialize(value, SettingType, out object? parsed)) BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value!) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(TextWriter writer)
        {
            if (Description.Description.Length > 0) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + Serialize(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }

        internal static string Serialize(object? value, Type type) => value switch
        {
            null => string.Empty,
            string s => Escape(s),
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            KeyboardShortcut k => k.Serialize(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };

        internal static bool TryDeserialize(string text, Type type, out object? value)
        {
            value = null;
            try
            {
                text = text.Trim();
                if (type == typeof(string)) value = Unescape(text);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return sb.ToString();
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
            => value = ClampValue(defaultValue);

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object? BoxedValue { get => Value; set => Value = (T)value!; }
    }

    public partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public partial class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        readonly BepInPlugin? owner;
        bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file that no Bind has claimed yet (non-public, as in BepInEx).
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        // The value in the file wins over the default; a value that does not parse keeps the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // This stub binds any T. BepInEx's Bind throws ArgumentException for a type its
            // TomlTypeConverter cannot convert. Here such a type is written with ToString and read
            // back only if Convert.ChangeType accepts the text.
            var definition = new ConfigDefinition(section, key);
            lock (entries)
            {
                if (entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                if (OrphanedEntries.Remove(definition, out string? serialized))
                {
                    reloading = true;
                    try { entry.SetSerializedValue(serialized); } finally { reloading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                var writer = new StringWriter { NewLine = "\n" };
                if (owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                    writer.WriteLine();
                }
                var lines = entries.Select(e => (Definition: e.Key, Entry: (ConfigEntryBase?)e.Value, Text: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase?)null, Text: o.Value)));
                foreach (var section in lines.GroupBy(l => l.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var line in section)
                    {
                        writer.WriteLine();
                        line.Entry?.WriteDescription(writer);
                        writer.WriteLine($"{line.Definition.Key} = {line.Text}");
                    }
                    writer.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(true));
            }
        }

        // Rereads the file: bound entries take its values (raising SettingChanged on those that change), the rest are kept as orphans.
        public void Reload()
        {
            lock (entries)
            {
                OrphanedEntries.Clear();
                if (!File.Exists(ConfigFilePath)) return;
                string section = string.Empty;
                reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith('#')) continue;
                        if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                        int split = line.IndexOf('=');
                        if (split <= 0) continue;
                        string key = line[..split].Trim(), value = line[(split + 1)..].Trim();
                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                        if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally { reloading = false; }
            }
        }

        public void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (entries) return entries[key]; } set => throw new NotSupportedException("Bind entries instead of setting them"); }
        public ICollection<ConfigDefinition> Keys { get { lock (entries) return entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (entries) return entries.Values.ToList(); } }
        public int Count { get { lock (entries) return entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (entries) return entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (entries) return entries.TryGetValue(key, out value!); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (entries) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Contains(item); }
        public bool Remove(ConfigDefinition key) { lock (entries) return entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (entries) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Remove(item); }
        public void Clear() { lock (entries) entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new NotSupportedException("Bind entries instead of adding them");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (entries) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (entries) return entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
