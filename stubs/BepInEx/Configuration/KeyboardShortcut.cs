// Stand-in for the BepInEx mod loader (BepInEx.Configuration.KeyboardShortcut): a plain loader's key setting, not the real one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

/// <summary>A main key plus modifier keys that must be held with it. Written "LeftAlt + E" (modifiers first).</summary>
public struct KeyboardShortcut
{
    /// <summary>No key: never down. Written "None".</summary>
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = mainKey == KeyCode.None || modifiers == null
            ? Array.Empty<KeyCode>()
            : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

    /// <summary>True in the frame the main key went down while every modifier is held.</summary>
    public bool IsDown()
        => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

    public override string ToString()
        => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey));

    /// <summary>Reads the ToString form; an empty text or "None" gives Empty. Throws FormatException on an unknown key name.</summary>
    public static KeyboardShortcut Deserialize(string str)
    {
        if (!TryParse(str, out KeyboardShortcut result))
        {
            throw new FormatException("\"" + str + "\" is not a keyboard shortcut.");
        }
        return result;
    }

    internal static bool TryParse(string str, out KeyboardShortcut result)
    {
        result = Empty;
        if (string.IsNullOrWhiteSpace(str)) { return true; }

        var keys = new List<KeyCode>();
        foreach (string part in str.Split('+'))
        {
            string name = part.Trim();
            if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-'
                || !Enum.TryParse(name, true, out KeyCode key))
            {
                return false;
            }
            keys.Add(key);
        }
        result = new KeyboardShortcut(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
        return true;
    }

    public override bool Equals(object obj)
        => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(MainKey);
        foreach (KeyCode modifier in Modifiers) { hash.Add(modifier); }
        return hash.GetHashCode();
    }
}
