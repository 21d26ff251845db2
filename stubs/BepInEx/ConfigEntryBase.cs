// Stand-in for BepInEx 5's ConfigEntryBase and ConfigEntry<T> (one bound setting; not BepInEx's code).
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Parses .cfg text; text that does not parse leaves the value unchanged.</summary>
        public void SetSerializedValue(string value)
        {
            // BepInEx catches every exception here and logs a warning naming the setting; this
            // stub logs nothing and lets other exception types escape.
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value.Trim(), SettingType);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException ||
                                              exception is OverflowException || exception is InvalidCastException)
            {
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>Writes the description, type, default and value lines of this entry.</summary>
        public void WriteDescription(System.IO.TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For an enum setting with no acceptable values, BepInEx also writes a line listing
            // the enum's names; this stub writes nothing there.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting a new value clamps it, raises SettingChanged and, when the file says so, saves.</summary>
        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
