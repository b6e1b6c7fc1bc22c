// Plain stand-in for the BepInEx loader's settings file, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => $"[{Section}] {Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx throws
            // ArgumentNullException for it.
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted and null bounds are not checked here, whereas BepInEx
            // throws unless minValue is strictly below maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            if (description?.AcceptableValues != null && description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException($"{definition}: acceptable values are {description.AcceptableValues.ValueType.Name}, the setting is {settingType.Name}");
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigText.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            if (ConfigText.TryRead(value, SettingType, out var parsed)) BoxedValue = parsed;
            else Chainloader.Log.LogWarning($"Config value of {Definition} could not be read from \"{value}\"; kept {GetSerializedValue()}");
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>
    /// Only the file-wide SettingChanged event is raised in this stub, whereas BepInEx entries also
    /// carry a SettingChanged event of their own.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { typedValue = ClampValue(value); }
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values found in the file for keys nobody has bound (yet): used on bind, kept on save.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any setting type is accepted here and later goes through Convert.ChangeType, whereas
            // BepInEx throws ArgumentException in Bind for a type its converter does not support.
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound))
                return bound as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound as {bound.SettingType.Name}");
            var value = defaultValue;
            if (orphans.Remove(definition, out var text))
            {
                if (ConfigText.TryRead(text, typeof(T), out var parsed)) value = (T)parsed;
                else Chainloader.Log.LogWarning($"Config value of {definition} could not be read from \"{text}\"; using the default");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, value, configDescription);
            entries.Add(definition, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out var bound) ? bound as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key) | orphans.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        // Reads the file again: bound entries take its values (clamped), other keys are kept as orphans.
        public void Reload()
        {
            // No ConfigReloaded event is raised after reading, whereas BepInEx raises one at the
            // end of Reload.
            orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line[..split].Trim());
                var text = line[(split + 1)..].Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(text);
                else orphans[definition] = text;
            }
        }

        public void Save()
        {
            var rows = entries.Values.Select(e => (definition: e.Definition, entry: e, text: e.GetSerializedValue()))
                .Concat(orphans.Select(o => (definition: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            // No header naming the owning plug-in is written, whereas BepInEx puts one at the top
            // of the file when it knows the plug-in.
            var file = new StringBuilder();
            foreach (var section in rows.GroupBy(r => r.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                file.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (definition, entry, text) in section.OrderBy(r => r.definition.Key, StringComparer.Ordinal))
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            foreach (var line in entry.Description.Description.Split('\n')) file.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        file.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        file.Append("# Default value: ").Append(ConfigText.Write(entry.DefaultValue)).Append('\n');
                        if (entry.Description.AcceptableValues != null) file.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (entry.SettingType.IsEnum) file.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    }
                    file.Append(definition.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, file.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    // Values as text in the file: invariant culture, enums by name, Vector2 as {"x":..,"y":..}.
    internal static class ConfigText
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        internal static string Write(object value) => value switch
        {
            Vector2 v => $"{{\"x\":{v.x.ToString(Invariant)},\"y\":{v.y.ToString(Invariant)}}}",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, Invariant),
            _ => value?.ToString() ?? ""
        };

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum)
                {
                    // An undefined number for a non-flags enum is rejected here, whereas BepInEx
                    // parses enums with Enum.Parse, which accepts it.
                    if (!Enum.TryParse(type, text, true, out value) || !Enum.IsDefined(type, value) && !type.IsDefined(typeof(FlagsAttribute), false)) return false;
                }
                else if (type == typeof(Vector2))
                {
                    var parts = text.Trim('{', '}', ' ').Split(',');
                    float Part(int i) => float.Parse(parts[i][(parts[i].IndexOf(':') + 1)..], NumberStyles.Float, Invariant);
                    value = new Vector2(Part(0), Part(1));
                }
                else value = Convert.ChangeType(text, type, Invariant);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is IndexOutOfRangeException || e is ArgumentException) { return false; }
        }
    }
}
