// Stand-in for BepInEx.Configuration's ConfigEntryBase and ConfigEntry<T>: one bound setting with
// change events and invariant-culture text for string, bool, int, float and enum values. Not the real
// BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? ConfigDescription.Empty;
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDefinition Definition { get; }

    public ConfigDescription Description { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue()
    {
        var value = BoxedValue;
        return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public void SetSerializedValue(string value) => BoxedValue = Parse(value);

    internal static bool Supports(Type type) => type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

    // Text that does not parse as the setting's type gives the default value.
    internal object Parse(string text)
    {
        text = text?.Trim() ?? "";
        if (SettingType == typeof(string))
        {
            return text;
        }
        if (SettingType == typeof(bool) && bool.TryParse(text, out var flag))
        {
            return flag;
        }
        if (SettingType == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }
        if (SettingType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
        {
            return real;
        }
        if (SettingType.IsEnum && text.Length > 0)
        {
            try
            {
                return Enum.Parse(SettingType, text, true);
            }
            catch (ArgumentException)
            {
            }
        }
        return DefaultValue;
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        _value = defaultValue;
    }

    public event EventHandler SettingChanged;

    public new T DefaultValue => (T)base.DefaultValue;

    // A different value raises the entry's event, then the file's, then saves when the file says so.
    public T Value
    {
        get { return _value; }
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    // Sets the value read from the file while binding, before anyone can listen.
    internal void Load(string text) => _value = (T)Parse(text);
}
