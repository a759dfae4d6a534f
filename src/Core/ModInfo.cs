using System;
using System.Collections.Generic;

namespace PeldeBex.Core
{
    // Identity of one mod.
    //
    // Every RPC name, every ZDO key and every Harmony id is derived here: RPC
    // names with RpcName(), ZDO keys with ZdoKey(), Harmony ids with HarmonyId().
    internal sealed class ModInfo
    {
        public string Guid { get; private set; }
        public string Name { get; private set; }        // "PeldeBex Dredge"
        public string Version { get; private set; }     // "1.20.0"

        // The names the handshake itself owns.
        public const string VersionRpc = "Version";
        public const string ConfigRpc = "Config";
        public const string ConfigInfoRpc = "ConfigInfo";
        public const string SetConfigRpc = "SetConfig";
        public const string SetConfigResultRpc = "SetConfigResult";
        public const string VersionHandshakeGroup = "Handshake";

        public ModInfo(string guid, string name, string version)
        {
            // Every derived name starts with the GUID, so it must be present.
            if (string.IsNullOrWhiteSpace(guid))
                throw new ArgumentException("A mod needs a GUID.", "guid");
            if (guid != guid.ToLowerInvariant())
                throw new ArgumentException("Mod GUIDs are lowercase.", "guid");
            Guid = guid;
            // A missing name falls back to the GUID, and a missing version to "0.0.0".
            Name = name ?? guid;
            Version = version ?? "0.0.0";
        }

        // <guid>.<suffix>, the Valheim naming convention for RPCs and ZDO keys.
        public string RpcName(string suffix)
        {
            // RpcName, ZdoKey and HarmonyId build the same string; RpcName("Config") and
            // ZdoKey("Config") are equal.
            return Scoped(suffix);
        }

        public string ZdoKey(string suffix)
        {
            return Scoped(suffix);
        }

        public string HarmonyId(string group)
        {
            return Scoped(group);
        }

        // Every name the handshake registers, so one test can list them all.
        public IEnumerable<string> CoreNames()
        {
            // Lazy: nothing is built until the sequence is enumerated.
            yield return RpcName(VersionRpc);
            yield return RpcName(ConfigRpc);
            yield return RpcName(ConfigInfoRpc);
            yield return RpcName(SetConfigRpc);
            yield return RpcName(SetConfigResultRpc);
            yield return HarmonyId(VersionHandshakeGroup);
        }

        string Scoped(string suffix)
        {
            if (string.IsNullOrWhiteSpace(suffix))
                throw new ArgumentException("A scoped name needs a suffix.", "suffix");
            // Example: GUID "my.mod" and suffix "Version" give "my.mod.Version".
            return Guid + "." + suffix;
        }
    }
}
