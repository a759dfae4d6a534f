using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace PeldeBex.Core
{
    /// <summary>
    /// One ServerSync-style config entry: it reads and writes the real BepInEx config entry, but
    /// when locked (a client connected to a server that has PeldeBex with the same version) returns the
    /// server's value instead.
    /// </summary>
    internal sealed class SyncedEntry<T> : ISyncedEntry
    {
        public ConfigEntry<T> Entry { get; }
        public bool Locked { get; private set; }
        /// <summary>
        /// Meaningful only while Locked; Unlock resets it.
        /// </summary>
        private T _serverValue;
        private T _override;
        private bool _hasOverride;

        public SyncedEntry(ConfigEntry<T> entry, string description)
        {
            Entry = entry;
            Description = description ?? "";
        }

        /// <summary>
        /// The value to use right now: the server's value while locked, otherwise this world's own
        /// override, otherwise the config file's value.
        /// </summary>
        public T Value => Locked ? _serverValue : (_hasOverride ? _override : Entry.Value);

        /// <summary>
        /// The same "Section.Key" form is used for the wire, the world file and the request lookup.
        /// </summary>
        public string Key => $"{Entry.Definition.Section}.{Entry.Definition.Key}";
        public Type ValueType => typeof(T);
        public string Description { get; }
        public bool HasOverride => _hasOverride;
        /// <summary>
        /// Canonical text through the same codec as the file, so it can be compared with Serialize
        /// and DefaultText.
        /// </summary>
        public string OverrideText =>
            _hasOverride ? TomlTypeConverter.ConvertToString(_override, typeof(T)) : null;

        // ---- ISyncedEntry ----
        // Serialize is the config file value's canonical text.
        public string Serialize() => TomlTypeConverter.ConvertToString(Entry.Value, typeof(T));
        public string DefaultText
        {
            get
            {
                // A type the codec cannot write out gives an empty default text.
                try { return TomlTypeConverter.ConvertToString(Entry.DefaultValue, typeof(T)); }
                catch (Exception) { return ""; }
            }
        }
        /// <summary>
        /// Follows Value's precedence, so on a locked client this is the server's text.
        /// </summary>
        public string EffectiveText() => TomlTypeConverter.ConvertToString(Value, typeof(T));
        public void SetServerValue(string text)
        {
            // Conversion comes before locking. A bad text throws and leaves the previous lock
            // state and value untouched.
            _serverValue = (T) TomlTypeConverter.ConvertToValue(text, typeof(T));
            Locked = true;
        }
        public void Unlock()
        {
            Locked = false;
            // Reset so a stale server value cannot resurface through a later lock.
            _serverValue = default;
        }
        /// <summary>A world's own value, or null to clear it. Never written to the config file.</summary>
        public void SetOverride(string textOrNull)
        {
            // A parse failure below throws before either field changes, keeping any previous
            // override.
            if (textOrNull == null) { _hasOverride = false; _override = default; return; }
            _override = (T) TomlTypeConverter.ConvertToValue(textOrNull, typeof(T));
            _hasOverride = true;
        }
        /// <summary>Writes the shared default text into the BepInEx config entry (no save).</summary>
        public void SetFileValue(string text) { Entry.Value = (T) TomlTypeConverter.ConvertToValue(text, typeof(T)); }

        /// <summary>
        /// Validates user-typed text: the right type, and inside the entry's own AcceptableValueRange
        /// or AcceptableValueList. The text a valid value becomes is this codec's own canonical
        /// spelling, so a request is stored and logged the same way the file is written. The
        /// acceptable check uses the entry's in-memory description.
        /// </summary>
        public string Validate(string text, out string canonical)
        {
            canonical = null;
            Type t = typeof(T);
            // Null is refused before the codec sees it.
            if (text == null) { return "no value was given."; }
            if (!TomlTypeConverter.CanConvert(t)) { return $"this setting's type ({t.Name}) cannot be changed from text."; }
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(text, t); }
            catch (Exception) { return $"'{Clip(text)}' is not a valid {t.Name}."; }
            if (parsed == null) { return $"'{Clip(text)}' is not a valid {t.Name}."; }
            // NaN or infinity is refused even when the entry has no acceptable range.
            if ((parsed is float || parsed is double)
                && (double.IsNaN(Convert.ToDouble(parsed)) || double.IsInfinity(Convert.ToDouble(parsed))))
            { return "the number must be finite."; }
            // An enum must be one of its defined values; any acceptable list or range is checked below.
            if (t.IsEnum && !t.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(t, parsed))
            { return $"'{Clip(text)}' is not one of: {string.Join(", ", Enum.GetNames(t))}."; }
            AcceptableValueBase acceptable = Entry.Description.AcceptableValues;
            if (acceptable != null)
            {
                bool inside;
                // An acceptable check that throws counts as outside the allowed values.
                try { inside = acceptable.IsValid(parsed); }
                catch (Exception) { inside = false; }
                if (!inside) { return $"'{Clip(text)}' is outside what this setting allows ({AcceptableText(acceptable)})."; }
            }
            // Written back from the parsed value, so two spellings of the same value store the
            // same text.
            try { canonical = TomlTypeConverter.ConvertToString(parsed, t); }
            catch (Exception) { return $"'{Clip(text)}' cannot be written for this setting."; }
            return null;
        }

        /// <summary>
        /// The attributes the settings UI needs, from the entry's own description: the type, the
        /// shared default, the comment, the acceptable text, and the range's bounds when it is an
        /// AcceptableValueRange (read by name, as its type argument is not known here).
        /// </summary>
        public string[] Describe()
        {
            // Index layout: 0 type name, 1 default, 2 description, 3 acceptable text, 4 minimum, 5
            // maximum. Fields that do not apply stay empty.
            string[] d = { typeof(T).Name, DefaultText, Description, "", "", "" };
            AcceptableValueBase acceptable = Entry.Description.AcceptableValues;
            if (acceptable == null) { return d; }
            d[3] = AcceptableText(acceptable);
            Type at = acceptable.GetType();
            // Matched by generic type name, because the range's type argument is not known here.
            if (at.IsGenericType && at.GetGenericTypeDefinition().Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
            { d[4] = PropertyText(acceptable, "MinValue"); d[5] = PropertyText(acceptable, "MaxValue"); }
            return d;
        }

        /// <summary>The choices this entry allows, canonical text, in binding order; an enum without a
        /// list gives its names; empty when it is a plain range or has no acceptable list at all.</summary>
        public string[] Options()
        {
            try
            {
                AcceptableValueBase acceptable = Entry.Description.AcceptableValues;
                if (acceptable != null)
                {
                    Type at = acceptable.GetType();
                    // Items are converted with this entry's own codec, so the options match the
                    // canonical text Validate produces.
                    if (at.IsGenericType && at.GetGenericTypeDefinition().Name.StartsWith("AcceptableValueList", StringComparison.Ordinal))
                    {
                        PropertyInfo pi = at.GetProperty("AcceptableValues", BindingFlags.Public | BindingFlags.Instance);
                        object value = pi == null ? null : pi.GetValue(acceptable, null);
                        if (value is Array items)
                        {
                            List<string> options = new List<string>();
                            foreach (object item in items) { options.Add(TomlTypeConverter.ConvertToString(item, typeof(T))); }
                            return options.ToArray();
                        }
                    }
                }
                // Reached only when no acceptable list was found.
                if (typeof(T).IsEnum && !typeof(T).IsDefined(typeof(FlagsAttribute), false))
                { return Enum.GetNames(typeof(T)); }
            }
            catch (Exception) { }
            // Any failure reads as "no fixed choices", so the screen falls back to free text.
            return new string[0];
        }

        private static string AcceptableText(AcceptableValueBase acceptable)
        {
            string text = acceptable.ToDescriptionString() ?? "";
            // BepInEx prefixes its own wording ("# valid values:") and may break it over lines; the screen
            // wants the words, on one line.
            text = text.Trim();
            // Strips every leading '#', however many there are.
            while (text.StartsWith("#")) { text = text.Substring(1).TrimStart(); }
            return text.Replace('\n', ' ').Replace('\r', ' ');
        }

        private static string PropertyText(object target, string name)
        {
            try
            {
                PropertyInfo pi = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                object value = pi == null ? null : pi.GetValue(target, null);
                return value == null ? "" : TomlTypeConverter.ConvertToString(value, typeof(T));
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Example: a 100-character text shows as its first 60 characters followed by "...".
        /// </summary>
        private static string Clip(string text) { return text.Length <= 60 ? text : text.Substring(0, 60) + "..."; }
    }
}
