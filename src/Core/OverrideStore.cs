using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PeldeBex.Core
{
    // One world's own values for one mod, kept in a plain text file beside the config file,
    // <configdir>/<guid>.worlds/<world>.cfg, a line "Section.Key = value" per override. The
    // file is the record: a change is written there before memory follows.
    internal sealed class OverrideStore
    {
        readonly string _folder;
        /// <summary>(key, text) gives null for a usable line, else the reason to skip it.</summary>
        readonly Func<string, string, string> _check;
        readonly Action<string> _warn;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        string _path;
        DateTime _stamp;        // the file's last write time when it was last read or written
        float _nextLook;        // Poll looks at the file at most once a second

        public OverrideStore(string guid, string configFolder, Func<string, string, string> check, Action<string> warn)
        {
            _folder = Path.Combine(configFolder ?? "", guid + ".worlds");
            _check = check;
            _warn = warn;
        }

        /// <summary>The bound world's name, or null when none is loaded.</summary>
        public string WorldName { get; private set; }
        public bool IsLoaded => WorldName != null;
        public int Count => _values.Count;

        /// <summary>
        /// Binds the world before reading, so a file that cannot be read still leaves the world
        /// bound (with no overrides) instead of being retried every tick.
        /// </summary>
        public void Load(string world)
        {
            Unload();
            WorldName = world ?? "";
            _path = Path.Combine(_folder, WorldName + ".cfg");
            Read();
        }

        public void Unload()
        {
            WorldName = null;
            _path = null;
            _values.Clear();
        }

        public bool TryGet(string key, out string text) => _values.TryGetValue(key, out text);

        public bool Set(string key, string text, out string error) => Write(key, text, out error);

        public bool Remove(string key, out string error) => Write(key, null, out error);

        /// <summary>True once after the bound world's file changed on disk and was read again.</summary>
        public bool Poll(float now)
        {
            if (!IsLoaded || now < _nextLook) return false;
            _nextLook = now + 1f;
            if (Stamp() == _stamp) return false;
            Read();
            return true;
        }

        // Reads the whole file aside first, so a failed read keeps the values in force.
        void Read()
        {
            DateTime stamp = Stamp();
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(_path))
            {
                string[] lines = File.ReadAllLines(_path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    string key = eq > 0 ? line.Substring(0, eq).Trim() : null;
                    string value = eq > 0 ? line.Substring(eq + 1).Trim() : null;
                    string reason = key == null ? "it is not 'Section.Key = value'." : _check(key, value);
                    if (reason != null)
                    {
                        _warn($"{_path}, line {i + 1}: skipped '{line}': {reason}");
                        continue;
                    }
                    values[key] = value;
                }
            }
            _values.Clear();
            foreach (KeyValuePair<string, string> kv in values) _values[kv.Key] = kv.Value;
            _stamp = stamp;
        }

        // Writes the file with the one change (null text removes the key), then takes it in.
        bool Write(string key, string text, out string error)
        {
            error = null;
            var values = new SortedDictionary<string, string>(_values, StringComparer.Ordinal);
            if (text == null) values.Remove(key); else values[key] = text;
            var file = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in values) file.AppendLine(kv.Key + " = " + kv.Value);
            try
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(_path, file.ToString());
            }
            catch (Exception e) { error = e.Message; return false; }
            if (text == null) _values.Remove(key); else _values[key] = text;
            // Our own write is not an edit on disk.
            _stamp = Stamp();
            return true;
        }

        DateTime Stamp() => File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
    }
}
