// Stand-in for BepInEx's config entries: one bound setting of a ConfigFile with its definition,
// description, default and current value. A value set is first held to the acceptable values; a real
// change raises the entry's SettingChanged, then the file's, and saves the file when SaveOnConfigSet.
using System;
using System.IO;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The typed Value of ConfigEntry&lt;T&gt; is the only store; BoxedValue and the serialized
    /// text both reach it through its setter, so each is clamped and each real change is reported
    /// once.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values of " + definition + " are not of its type " + settingType.Name);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        /// <summary>Parses the text as this entry's type and sets it; text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            // Only a parse failure is caught here; BepInEx also catches and logs a throw from
            // setting BoxedValue.
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal abstract void RaiseSettingChanged(object sender, SettingChangedEventArgs args);

        /// <summary>The lines BepInEx writes above "key = value": description, type, default, acceptable values.</summary>
        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For a [Flags] enum BepInEx also writes a line on setting several values at once;
            // this stub writes only the names.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        internal override void RaiseSettingChanged(object sender, SettingChangedEventArgs args)
        {
            SettingChanged?.Invoke(sender, args);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
