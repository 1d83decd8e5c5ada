// Stand-in for the BepInEx mod loader (BepInEx.Configuration): setting entries of a plain loader, not the real one.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

/// <summary>One bound setting of a ConfigFile, without its value's type.</summary>
public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = description;
        AcceptableValueBase acceptable = description.AcceptableValues;
        if (acceptable != null)
        {
            if (!settingType.IsAssignableFrom(acceptable.ValueType))
            {
                throw new ArgumentException("Acceptable values of type " + acceptable.ValueType.Name
                    + " do not fit setting " + definition + " of type " + settingType.Name + ".");
            }
            if (!acceptable.IsValid(defaultValue))
            {
                throw new ArgumentException("The default value of " + definition + " is outside its acceptable values.");
            }
        }
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }

    /// <summary>The value as object; setting it works as setting Value.</summary>
    public abstract object BoxedValue { get; set; }

    /// <summary>The value as written in the settings file.</summary>
    public string GetSerializedValue() => ValueConverter.ToText(BoxedValue, SettingType);

    /// <summary>Sets the value from its settings-file text; unreadable text keeps the current value (with a warning).</summary>
    public void SetSerializedValue(string value)
    {
        if (ValueConverter.TryParse(value, SettingType, out object parsed))
        {
            BoxedValue = parsed;
        }
        else
        {
            LoaderLog.Warning("Config value of setting \"" + Definition + "\" could not be read and will be ignored: \"" + value + "\"");
        }
    }

    private protected object ClampValue(object value)
        => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

    /// <summary>Sets the value without raising any event (used when binding).</summary>
    internal abstract void SetInitialValue(object value);
}

/// <summary>One bound setting of a ConfigFile with a value of type T.</summary>
public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        _value = defaultValue;
    }

    /// <summary>Raised (sender: this entry) after Value has changed to a different value.</summary>
    public event EventHandler SettingChanged;

    /// <summary>
    /// The setting's value. A value outside the acceptable values is clamped. Setting a different value
    /// raises SettingChanged, then saves if ConfigFile.SaveOnConfigSet.
    /// </summary>
    public T Value
    {
        get => _value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, clamped)) { return; }
            _value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal override void SetInitialValue(object value) => _value = (T)ClampValue(value);
}
