// Stand-in for BepInEx 5's configuration: a real .cfg file of [Section] and "Key = value" lines, typed entries bound to it, orphans kept until bound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin _owner;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = owner;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? ConfigDescription.Empty);
        _entries[definition] = entry;
        if (_orphans.TryGetValue(definition, out var text))
        {
            entry.SetSerializedValue(text);
            _orphans.Remove(definition);
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public bool Remove(ConfigDefinition key) => _entries.Remove(key) | _orphans.Remove(key);

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        var text = new StringBuilder();
        if (_owner != null)
            text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
        var all = _entries.Select(x => (x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
            .Concat(_orphans.Select(x => (x.Key, Entry: (ConfigEntryBase)null, x.Value)));
        foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(section.Key).Append("]\n");
            foreach (var (key, entry, value) in section)
            {
                text.Append('\n');
                entry?.WriteDescription(text);
                text.Append(key.Key).Append(" = ").Append(value).Append('\n');
            }
            text.Append('\n');
        }
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    private void Reload()
    {
        var section = string.Empty;
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            var split = line.Split(new[] { '=' }, 2);
            if (split.Length != 2) continue;
            var definition = new ConfigDefinition(section, split[0].Trim());
            if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
            else _orphans[definition] = split[1].Trim();
        }
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet) Save();
    }
}

public sealed class ConfigDefinition
{
    /// <summary>
    /// BepInEx throws on section or key names that contain characters such as '=' or '['. This stub
    /// stores them unchecked.
    /// </summary>
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;
    public override int GetHashCode() => (Section, Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    internal static readonly ConfigDescription Empty = new ConfigDescription("");

    // Tags (e.g. config-manager hints) are accepted and not read by anything here.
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
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// BepInEx's range throws when a bound is null or when minValue is not below maxValue. This
    /// stub accepts any bounds.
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

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {TomlConverter.ToText(MinValue)} to {TomlConverter.ToText(MaxValue)}";
}

public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlConverter.ToText(BoxedValue);

    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlConverter.FromText(value, SettingType);
        }
        catch (Exception e)
        {
            Logger.Write(LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}");
        }
    }

    internal void WriteDescription(StringBuilder text)
    {
        if (!string.IsNullOrEmpty(Description.Description))
            text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
        text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
        text.Append("# Default value: ").Append(TomlConverter.ToText(DefaultValue)).Append('\n');
        if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, defaultValue, description) => _value = Clamp(defaultValue);

    public event EventHandler SettingChanged;

    public override Type SettingType => typeof(T);

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
}

// BepInEx's TomlTypeConverter for the types the plug-in binds, invariant culture, floats round-trip.
internal static class TomlConverter
{
    public static string ToText(object value) => value switch
    {
        bool b => b ? "true" : "false",
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        string s => Escape(s),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Any type other than bool, int or float is read as an unescaped string. An enum or double
    /// setting therefore fails the cast in BoxedValue and keeps its old value, with a logged
    /// warning, whereas BepInEx converts those types.
    /// </summary>
    public static object FromText(string text, Type type) =>
        type == typeof(bool) ? bool.Parse(text)
        : type == typeof(int) ? int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)
        : type == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
        : Regex.Unescape(text);

    private static string Escape(string s) =>
        s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
}
