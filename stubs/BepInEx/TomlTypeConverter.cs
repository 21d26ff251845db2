// Stand-in for BepInEx 5's TomlTypeConverter (setting values to and from .cfg text; not BepInEx's code).
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>Invariant text: "true"/"false", "0.15", enum names, strings as they are.</summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return string.Empty;
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
