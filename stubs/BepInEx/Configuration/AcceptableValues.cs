// Stand-in for the BepInEx mod loader (BepInEx.Configuration): accepted-value limits of a plain loader, not the real one.
using System;

namespace BepInEx.Configuration;

/// <summary>Limits the values a setting accepts; values outside are clamped.</summary>
public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType ?? throw new ArgumentNullException(nameof(valueType));
    }

    public Type ValueType { get; }

    public abstract object Clamp(object value);

    public abstract bool IsValid(object value);

    /// <summary>The comment line written above the setting in the settings file.</summary>
    public abstract string ToDescriptionString();
}

/// <summary>Accepts values from MinValue to MaxValue, both included.</summary>
public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue == null) { throw new ArgumentNullException(nameof(minValue)); }
        if (maxValue == null) { throw new ArgumentNullException(nameof(maxValue)); }
        if (minValue.CompareTo(maxValue) > 0)
        {
            throw new ArgumentException("minValue has to be at most maxValue.", nameof(minValue));
        }
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public virtual T MinValue { get; }
    public virtual T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) { return MinValue; }
        if (MaxValue.CompareTo(value) < 0) { return MaxValue; }
        return value;
    }

    public override bool IsValid(object value)
        => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString()
        => "# Acceptable value range: From " + ValueConverter.Format(MinValue) + " to " + ValueConverter.Format(MaxValue);
}
