// Stand-in for BepInEx's config system (BepInEx.Configuration): a .cfg file of sections and `Key = value` lines,
// typed entries bound to it, change events, value ranges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Values read from the file that no entry is bound to yet.
    private readonly Dictionary<ConfigDefinition, string> orphans = new();
    private readonly string path;

    public ConfigFile(string configPath)
    {
        path = configPath;
        if (!File.Exists(configPath)) return;
        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq > 0) orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }

    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is bound with type {existing.SettingType.Name}");
        // This stub accepts only bool, int, float, string, Vector2 and enums. BepInEx's converter
        // also takes other numeric types and Unity types such as Color.
        ValueText.Check(typeof(T));
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        if (orphans.TryGetValue(configDefinition, out string text))
        {
            orphans.Remove(configDefinition);
            try { entry.SetQuietly((T)ValueText.Parse(text, typeof(T))); }
            catch (Exception) { } // unreadable text: keep the default
        }
        entries[configDefinition] = entry;
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public bool Remove(ConfigDefinition key) => entries.Remove(key);

    public void Save()
    {
        var sb = new StringBuilder();
        var items = entries.Select(e => (def: e.Key, entry: e.Value, text: ValueText.Write(e.Value.BoxedValue)))
            .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
        foreach (var section in items.GroupBy(i => i.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            sb.Append('[').Append(section.Key).Append("]\n\n");
            foreach (var (def, entry, text) in section)
            {
                if (entry != null)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        foreach (string line in entry.Description.Description.Split('\n'))
                            sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    // This stub writes only the description and the default. BepInEx also writes
                    // the setting type and, when a range is set, the acceptable values.
                    sb.Append("# Default value: ").Append(ValueText.Write(entry.DefaultValue)).Append('\n');
                }
                sb.Append(def.Key).Append(" = ").Append(text).Append("\n\n");
            }
        }
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, sb.ToString());
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        Owner = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    internal ConfigFile Owner { get; }
    public ConfigDefinition Definition { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public ConfigDescription Description { get; }
    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        SetQuietly(defaultValue);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            T clamped = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
            this.value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (Owner.SaveOnConfigSet) Owner.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal void SetQuietly(T newValue) => value = Clamp(newValue);

    private T Clamp(T v) => Description?.AcceptableValues is { } range ? (T)range.Clamp(v) : v;
}

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        // Only null is rejected here. BepInEx also throws on sections or keys containing
        // characters such as =, brackets, quotes or backslashes, or starting or ending with
        // whitespace.
        Section = section ?? throw new ArgumentNullException(nameof(section));
        Key = key ?? throw new ArgumentNullException(nameof(key));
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
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    /// <summary>
    /// The bounds are private in this stub; BepInEx exposes MinValue and MaxValue publicly.
    /// </summary>
    private T MinValue { get; }
    private T MaxValue { get; }

    public override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }
}

// Text form of config values: bool, int, float (invariant culture), string, enums by member name, Vector2 as `x, y`.
internal static class ValueText
{
    public static void Check(Type t)
    {
        if (!(t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string) || t == typeof(Vector2) || t.IsEnum))
            throw new ArgumentException($"Type {t} is not supported by the config system");
    }

    public static string Write(object value) => value switch
    {
        null => string.Empty,
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        Vector2 v => Write(v.x) + ", " + Write(v.y),
        _ => value.ToString()
    };

    public static object Parse(string text, Type t)
    {
        if (t == typeof(string)) return text;
        if (t == typeof(bool)) return bool.Parse(text);
        if (t == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
        if (t == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
        if (t.IsEnum) return Enum.Parse(t, text, true);
        string[] parts = text.Split(',');
        if (parts.Length != 2) throw new FormatException($"'{text}' is not `x, y`");
        return new Vector2((float)Parse(parts[0].Trim(), typeof(float)), (float)Parse(parts[1].Trim(), typeof(float)));
    }
}
