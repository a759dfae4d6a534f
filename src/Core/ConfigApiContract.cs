using System;

namespace PeldeBex.Core
{
    // What one PeldeBex mod publishes so another can manage it without sharing
    // a single line of its code. The data travels through the AppDomain, under a
    // key derived from the mod's GUID.
    internal static class ConfigApiContract
    {
        /// <summary>
        /// Readers compare this with their own expected version before calling any other entry in
        /// the published data.
        /// </summary>
        public const int Version = 1;
        public const string DataKeyPrefix = "PeldeBex.ConfigApi/";

        /// <summary>
        /// Example: GUID "my.mod" gives the key "PeldeBex.ConfigApi/my.mod".
        /// </summary>
        public static string DataKey(string modGuid)
        {
            return DataKeyPrefix + modGuid;
        }
    }
}
