// Stand-in for BepInEx's TomlTypeConverter: the text form of each setting type in the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The mod binds only these three types.
        public static bool CanConvert(Type type) => type == typeof(bool) || type == typeof(int) || type == typeof(float);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) { return (bool)value ? "true" : "false"; }
            // "R" gives the shortest text that reads back to the same number, e.g. 1.2f -> "1.2".
            if (valueType == typeof(float)) { return ((float)value).ToString("R", Inv); }
            if (valueType == typeof(int)) { return ((int)value).ToString(Inv); }
            throw new KeyNotFoundException($"No text form for {valueType}.");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool)) { return bool.Parse(value); }
            if (valueType == typeof(int)) { return int.Parse(value, NumberStyles.Integer, Inv); }
            if (valueType == typeof(float)) { return float.Parse(value, NumberStyles.Float, Inv); }
            throw new KeyNotFoundException($"No text form for {valueType}.");
        }
    }
}
