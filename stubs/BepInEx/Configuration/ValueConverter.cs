// Stand-in for the BepInEx mod loader (BepInEx.Configuration): settings-file value text of a plain loader, not the real one.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

/// <summary>
/// Turns setting values into settings-file text and back (invariant culture). Types: bool, int, long,
/// float, double, string, enums, KeyboardShortcut.
/// </summary>
internal static class ValueConverter
{
    internal static bool Supports(Type type)
        => type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(float)
           || type == typeof(double) || type == typeof(string) || type == typeof(KeyboardShortcut) || type.IsEnum;

    internal static string ToText(object value, Type type)
    {
        if (type == typeof(string)) { return (string)value ?? string.Empty; }
        if (type == typeof(bool)) { return (bool)value ? "true" : "false"; }
        if (type == typeof(float)) { return ((float)value).ToString("R", CultureInfo.InvariantCulture); }
        if (type == typeof(double)) { return ((double)value).ToString("R", CultureInfo.InvariantCulture); }
        if (type == typeof(int)) { return ((int)value).ToString(CultureInfo.InvariantCulture); }
        if (type == typeof(long)) { return ((long)value).ToString(CultureInfo.InvariantCulture); }
        if (type == typeof(KeyboardShortcut) || type.IsEnum) { return value.ToString(); }
        throw new ArgumentException("Type " + type.Name + " cannot be stored in a settings file.");
    }

    /// <summary>Text for any value, e.g. range limits: settings-file form where there is one.</summary>
    internal static string Format(object value)
        => value != null && Supports(value.GetType())
            ? ToText(value, value.GetType())
            : Convert.ToString(value, CultureInfo.InvariantCulture);

    internal static bool TryParse(string text, Type type, out object value)
    {
        value = null;
        text ??= string.Empty;
        CultureInfo inv = CultureInfo.InvariantCulture;
        bool ok;
        if (type == typeof(string)) { value = text; return true; }
        if (type == typeof(bool)) { ok = bool.TryParse(text.Trim(), out bool b); value = b; return ok; }
        if (type == typeof(int)) { ok = int.TryParse(text, NumberStyles.Integer, inv, out int i); value = i; return ok; }
        if (type == typeof(long)) { ok = long.TryParse(text, NumberStyles.Integer, inv, out long l); value = l; return ok; }
        if (type == typeof(float)) { ok = float.TryParse(text, NumberStyles.Float, inv, out float f); value = f; return ok; }
        if (type == typeof(double)) { ok = double.TryParse(text, NumberStyles.Float, inv, out double d); value = d; return ok; }
        if (type.IsEnum)
        {
            // Names only: a bare number is not taken as an enum value.
            string name = text.Trim();
            ok = name.Length > 0 && !char.IsDigit(name[0]) && name[0] != '-'
                 && Enum.TryParse(type, name, true, out value);
            return ok;
        }
        if (type == typeof(KeyboardShortcut))
        {
            ok = KeyboardShortcut.TryParse(text, out KeyboardShortcut k);
            value = k;
            return ok;
        }
        return false;
    }
}
