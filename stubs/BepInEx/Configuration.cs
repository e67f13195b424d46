// Stand-in for BepInEx's settings: the plain-text .cfg file a player edits, and its typed entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigDefinition
{
    public string Section { get; }
    public string Key { get; }

    /// <summary>
    /// Any section and key are taken here, while BepInEx throws an ArgumentException for ones that
    /// contain characters such as '=', a newline or a square bracket.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    /// <summary>
    /// A minimum above the maximum is accepted here, where BepInEx throws an ArgumentException.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }
    public abstract Type SettingType { get; }
    public abstract object BoxedValue { get; set; }

    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        DefaultValue = defaultValue;
        Description = description;
    }

    protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, defaultValue, description) => _value = (T)Clamp(defaultValue);

    public override Type SettingType => typeof(T);

    public T Value
    {
        get => _value;
        set
        {
            value = (T)Clamp(value);
            if (Equals(_value, value)) return;
            _value = value;
            // This stub saves on every real change and raises no SettingChanged event, unlike
            // BepInEx, whose setter raises SettingChanged and saves only while SaveOnConfigSet is
            // on.
            ConfigFile.Save();
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }

    // Sets the value read from the file without saving or telling anyone: nothing listens yet.
    internal void Load(T value) => _value = (T)Clamp(value);
}

/// <summary>One plug-in's .cfg file: entries in the order bound, grouped by section.</summary>
public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly string _path;
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    // Saved values no Bind has claimed (yet), in file order, written back so no player's line is lost.
    private readonly List<(string Section, string Key, string Value)> _unclaimed = new List<(string, string, string)>();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        string section = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
            else if (section != null && !line.StartsWith("#") && line.IndexOf('=') > 0)
            {
                var equals = line.IndexOf('=');
                _unclaimed.Add((section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
            }
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        var bound = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
        if (bound != null) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description ?? new ConfigDescription(""));
        var saved = _unclaimed.FindIndex(u => u.Section == section && u.Key == key);
        if (saved >= 0)
        {
            // A value that does not parse as T leaves the default, and the save below replaces it.
            try { entry.Load((T)Parse(_unclaimed[saved].Value, typeof(T))); }
            catch (FormatException) { }
            catch (OverflowException) { }
            _unclaimed.RemoveAt(saved);
        }
        _entries.Add(entry);
        Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        // Sections are written in the order first bound, followed by any that appear only in
        // unclaimed lines, whereas BepInEx writes its sections sorted by name.
        var sections = _entries.Select(e => e.Definition.Section).Concat(_unclaimed.Select(u => u.Section)).Distinct();
        foreach (var section in sections)
        {
            text.AppendLine($"[{section}]");
            foreach (var entry in _entries.Where(e => e.Definition.Section == section))
            {
                text.AppendLine();
                if (entry.Description.Description != "") text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + Format(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                text.AppendLine($"{entry.Definition.Key} = {Format(entry.BoxedValue)}");
            }
            foreach (var (_, key, value) in _unclaimed.Where(u => u.Section == section)) text.AppendLine().AppendLine($"{key} = {value}");
            text.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        File.WriteAllText(_path, text.ToString());
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
        _entries.GroupBy(e => e.Definition.Section).SelectMany(g => g)
            .Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // The file is read and written invariantly, so a cfg means the same on every machine.
    internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    private static object Parse(string text, Type type) =>
        type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}
