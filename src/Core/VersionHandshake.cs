using System.Collections.Generic;
using HarmonyLib;

namespace PeldeBex.Core
{
    // The join handshake, wired to the game's join steps: both sides say their version as a
    // connection opens, and HandshakeRules decides what follows. The state lives in this copy
    // of PeldeBex.Core, so it belongs to the mod that called Init.
    internal static class VersionHandshake
    {
        static ModInfo _mod;
        static SyncedConfig _config;
        static bool _optional;
        /// <summary>
        /// The version each connection said, by its RPC object: a server's peers, or a client's
        /// server. A connection missing here has said nothing (yet).
        /// </summary>
        static readonly Dictionary<ZRpc, string> _versions = new Dictionary<ZRpc, string>();

        /// <summary>True on a client whose server runs this mod at this version.</summary>
        public static bool ConnectedToValidatedServer { get; private set; }

        public static bool IsValidated(ZRpc rpc)
        {
            return _versions.TryGetValue(rpc, out string theirs) && HandshakeRules.Validates(theirs, _mod.Version);
        }

        public static void Init(ModInfo mod, SyncedConfig config, bool optional)
        {
            _mod = mod;
            _config = config;
            _optional = optional;
            PatchGroup.Apply(mod, ModInfo.VersionHandshakeGroup,
                typeof(NewConnectionPatch), typeof(PeerInfoPatch), typeof(DisconnectPatch), typeof(DestroyPatch));
        }

        static void RPC_Version(ZRpc rpc, string theirs)
        {
            _versions[rpc] = theirs;
            if (!IsServer()) { ClientDecides(theirs); return; }
            JoinOutcome outcome = HandshakeRules.Decide(_optional, HandshakeRules.Validates(theirs, _mod.Version));
            Log.Info($"{Who(rpc)} runs {_mod.Name} {theirs}, this server {_mod.Version}: {outcome}.");
            if (HandshakeRules.SendsConfig(outcome)) _config.SendTo(rpc);
        }

        static void ClientDecides(string theirs)
        {
            ConnectedToValidatedServer = HandshakeRules.Validates(theirs, _mod.Version);
            // A server that said nothing has no version to name.
            string line = HandshakeRules.ClientMismatchLine(_optional, _mod.Name, theirs ?? "none", _mod.Version);
            if (line == null) return;
            Log.Warning(line);
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, line);
        }

        // Only from the server this client validated; anyone else's values are not in force here.
        static void RPC_Config(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServer() && IsValidated(rpc)) _config.Read(pkg);
        }

        static void RPC_ConfigInfo(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServer() && IsValidated(rpc)) _config.ReadInfo(pkg);
        }

        static void RPC_SetConfig(ZRpc rpc, ZPackage pkg)
        {
            if (HandshakeRules.AcceptsSetRequest(_optional, IsValidated(rpc))) _config.HandleSetRequest(rpc, pkg);
        }

        static void RPC_SetConfigResult(ZRpc rpc, ZPackage pkg)
        {
            _config.HandleSetResult(pkg);
        }

        static void LeftServer()
        {
            ConnectedToValidatedServer = false;
            _config.UnlockAll();
        }

        static bool IsServer() => ZNet.instance.IsServer();

        static string Who(ZRpc rpc) => rpc.GetSocket().GetHostName();

        // Both sides: ours beside the game's RPCs on the new connection, then our version.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection", typeof(ZNetPeer))]
        static class NewConnectionPatch
        {
            static void Postfix(ZNetPeer peer)
            {
                ZRpc rpc = peer.m_rpc;
                rpc.Register<string>(_mod.RpcName(ModInfo.VersionRpc), RPC_Version);
                rpc.Register<ZPackage>(_mod.RpcName(ModInfo.ConfigRpc), RPC_Config);
                rpc.Register<ZPackage>(_mod.RpcName(ModInfo.ConfigInfoRpc), RPC_ConfigInfo);
                rpc.Register<ZPackage>(_mod.RpcName(ModInfo.SetConfigRpc), RPC_SetConfig);
                rpc.Register<ZPackage>(_mod.RpcName(ModInfo.SetConfigResultRpc), RPC_SetConfigResult);
                rpc.Invoke(_mod.RpcName(ModInfo.VersionRpc), _mod.Version);
            }
        }

        // The peer's version came before its PeerInfo, as it was sent first.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        static class PeerInfoPatch
        {
            static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                if (!__instance.IsServer())
                {
                    // The server answered without a version: it does not have this mod.
                    if (!_versions.ContainsKey(rpc)) ClientDecides(null);
                    return true;
                }
                if (HandshakeRules.Decide(_optional, IsValidated(rpc)) != JoinOutcome.Refused) return true;
                string why = _versions.TryGetValue(rpc, out string theirs)
                    ? "it runs " + _mod.Name + " " + theirs : "it does not have " + _mod.Name;
                Log.Warning($"Refused {Who(rpc)}: {why}, and this server needs {_mod.Version}.");
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect", typeof(ZNetPeer))]
        static class DisconnectPatch
        {
            static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                _versions.Remove(peer.m_rpc);
                // A client's only connection is its server.
                if (__instance.IsServer()) _config.ForgetPeer(peer.m_rpc);
                else LeftServer();
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        static class DestroyPatch
        {
            static void Prefix(ZNet __instance)
            {
                _versions.Clear();
                if (!__instance.IsServer()) LeftServer();
            }
        }
    }
}
