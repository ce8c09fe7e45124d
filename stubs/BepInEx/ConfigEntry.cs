// Stand-in for BepInEx: a bound setting, its (de)serialisation and its description block in the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            // No argument is checked here. BepInEx throws ArgumentNullException for a null file,
            // definition or type.
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // A text that does not parse leaves the current value.
        public void SetSerializedValue(string value) => ApplySerialized(value, true);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                {
                    writer.WriteLine("## " + line);
                }
            }

            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + Serialize(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
        }

        internal void ApplySerialized(string value, bool raise)
        {
            if (TryParse(value, SettingType, out object parsed))
            {
                SetBoxed(parsed, raise);
            }
        }

        internal abstract void SetBoxed(object value, bool raise);

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case bool b:
                    return b ? "true" : "false";
                // Line breaks in a string become spaces here, so they are lost on save. BepInEx
                // escapes them instead, so they survive a save and reload.
                case string s:
                    return s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                // Enum settings fail here, because Convert.ChangeType cannot make an enum from
                // text, so they can never be set from text. BepInEx parses enums by name.
                value = type == typeof(string) ? text
                    : type == typeof(bool) ? bool.Parse(text.Trim())
                    : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return text != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Fix(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set => SetValue(value, true);
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override void SetBoxed(object value, bool raise) => SetValue((T)value, raise);

        private void SetValue(T value, bool raise)
        {
            T fixedValue = Fix(value);
            if (EqualityComparer<T>.Default.Equals(_value, fixedValue))
            {
                return;
            }

            _value = fixedValue;
            if (raise)
            {
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Fix(T value)
        {
            AcceptableValueBase limits = Description.AcceptableValues;
            return limits == null ? value : (T)limits.Fix(value, DefaultValue);
        }
    }
}
