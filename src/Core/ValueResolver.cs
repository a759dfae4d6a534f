namespace PeldeBex.Core
{
    // Which value is in force for an entry, and the word the settings screen shows for it.
    internal enum ValueSource
    {
        Local,      // this side is its own authority
        Server,     // the server's shared default (the host's config file)
        World       // the loaded world's override
    }

    internal static class ValueResolver
    {
        /// <summary>
        /// A client of a validated server takes the server's effective value, which is this
        /// world's override when the server reports one; without such a server it is Local.
        /// </summary>
        public static ValueSource ClientSource(bool connectedToValidatedServer, bool hasOverride)
        {
            if (!connectedToValidatedServer) return ValueSource.Local;
            return hasOverride ? ValueSource.World : ValueSource.Server;
        }

        // On the host: the world override wins where there is one, else the file's value.
        public static string Effective(string overrideText, string fileText, out ValueSource source)
        {
            source = overrideText != null ? ValueSource.World : ValueSource.Server;
            return overrideText ?? fileText;
        }

        // World and Server spelled as the request scopes, so the screen and a request agree.
        public static string Name(ValueSource source)
        {
            switch (source)
            {
                case ValueSource.World: return SetScopeText.World;
                case ValueSource.Server: return SetScopeText.Server;
                default: return "Local";
            }
        }
    }
}
