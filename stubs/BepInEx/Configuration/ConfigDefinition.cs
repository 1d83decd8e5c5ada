// Stand-in for the BepInEx mod loader (BepInEx.Configuration): setting names and descriptions of a plain loader, not the real one.
using System;

namespace BepInEx.Configuration;

/// <summary>Names one setting: the [Section] it sits in and its key.</summary>
public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    private static readonly char[] BadKeyChars = { '=', '\n', '\r', '[', ']' };
    private static readonly char[] BadSectionChars = { '\n', '\r', '[', ']' };

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section), BadSectionChars);
        Check(key, nameof(key), BadKeyChars);
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    // The .cfg format cannot hold these characters or surrounding blanks in a name.
    private static void Check(string value, string name, char[] badChars)
    {
        if (value == null) { throw new ArgumentNullException(name); }
        if (value.Trim() != value || value.IndexOfAny(badChars) >= 0 || value.Length == 0)
        {
            throw new ArgumentException("\"" + value + "\" cannot be written to a settings file as a " + name + ".", name);
        }
    }

    public bool Equals(ConfigDefinition other)
        => other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                         && string.Equals(Key, other.Key, StringComparison.Ordinal);

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => HashCode.Combine(Section, Key);

    public override string ToString() => Section + "." + Key;
}

/// <summary>Text written above a setting, the values it accepts, and free tags for other mods.</summary>
public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}
