namespace PeldeBex.Core
{
    // What SyncedConfig and the settings table need of an entry whatever its value type;
    // SyncedEntry<T> is the one implementation. Values cross as the config file's own text.
    internal interface ISyncedEntry
    {
        /// <summary>"Section.Key", the name on the wire, in the world file and in requests.</summary>
        string Key { get; }
        bool HasOverride { get; }
        /// <summary>The world override's canonical text, or null when there is none.</summary>
        string OverrideText { get; }
        /// <summary>The config file's value as text.</summary>
        string Serialize();
        /// <summary>The value in force as text: server's, else the world's, else the file's.</summary>
        string EffectiveText();
        void SetServerValue(string text);
        void Unlock();
        void SetOverride(string textOrNull);
        void SetFileValue(string text);
        /// <summary>Null when the text is a good value (canonical then holds its spelling), else the reason.</summary>
        string Validate(string text, out string canonical);
        string[] Describe();
        string[] Options();
    }
}
