// Stand-in for BepInEx's TomlTypeConverter: the text form of each setting type in the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
               || type == typeof(float) || type == typeof(double) || (type != null && type.IsEnum);

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) { throw new KeyNotFoundException($"No text form for {valueType}."); }
            if (valueType == typeof(string)) { return Escape((string)value ?? ""); }
            if (valueType == typeof(bool)) { return (bool)value ? "true" : "false"; }
            // "R" gives the shortest text that reads back to the same number, e.g. 1.2f -> "1.2".
            if (valueType == typeof(float)) { return ((float)value).ToString("R", Inv); }
            if (valueType == typeof(double)) { return ((double)value).ToString("R", Inv); }
            if (valueType.IsEnum) { return value.ToString(); }
            return ((IFormattable)value).ToString(null, Inv);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) { throw new KeyNotFoundException($"No text form for {valueType}."); }
            if (value == null) { throw new FormatException($"No text for a {valueType.Name}."); }
            try
            {
                if (valueType == typeof(string)) { return Unescape(value); }
                if (valueType == typeof(bool)) { return bool.Parse(value); }
                if (valueType == typeof(int)) { return int.Parse(value, NumberStyles.Integer, Inv); }
                if (valueType == typeof(long)) { return long.Parse(value, NumberStyles.Integer, Inv); }
                if (valueType == typeof(float)) { return float.Parse(value, NumberStyles.Float, Inv); }
                if (valueType == typeof(double)) { return double.Parse(value, NumberStyles.Float, Inv); }
                return Enum.Parse(valueType, value, true);
            }
            catch (Exception e) when (e is ArgumentException || e is OverflowException)
            {
                // Every unreadable text fails the same way, whatever the parser threw.
                throw new FormatException($"'{value}' is not a valid {valueType.Name}.", e);
            }
        }

        // A string is one line in the file, so line breaks and backslashes are written as escapes.
        static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            var text = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { text.Append(s[i]); continue; }
                char c = s[++i];
                text.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return text.ToString();
        }
    }
}
