// Stand-in for BepInEx.Configuration's small value types: ConfigDefinition (section + key),
// ConfigDescription, AcceptableValueBase (no checks are made) and SettingChangedEventArgs. Not the
// real BepInEx.
using System;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    /// <summary>
    /// Section and key are stored as given. BepInEx instead throws for null, for whitespace at
    /// either end, or for characters such as '=' or '[' in them.
    /// </summary>
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }

    public string Key { get; }

    public bool Equals(ConfigDefinition other)
    {
        return !(other is null) && string.Equals(Section, other.Section, StringComparison.Ordinal)
            && string.Equals(Key, other.Key, StringComparison.Ordinal);
    }

    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

    public override int GetHashCode() => (StringComparer.Ordinal.GetHashCode(Section ?? "") * 397) ^ StringComparer.Ordinal.GetHashCode(Key ?? "");

    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);

    public override string ToString() => Section + "." + Key;
}

public abstract class AcceptableValueBase
{
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public static ConfigDescription Empty { get; } = new ConfigDescription("");

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }

    public object[] Tags { get; }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting)
    {
        ChangedSetting = changedSetting;
    }

    public ConfigEntryBase ChangedSetting { get; }
}
