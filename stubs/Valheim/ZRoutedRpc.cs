// Stand-in for Valheim's ZRoutedRpc: calls addressed to a peer id (or everybody), relayed by the server.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    readonly long m_id;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(methodName.GetStableHashCode());
        foreach (object p in parameters) pkg.WriteObject(p);
        Route(pkg, null);
    }

    // The carrier RPC, registered on each connection by ZNet.OnNewConnection.
    internal void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg, ZNet.instance?.GetPeer(rpc));

    // Passes a call on toward its target (a client to its server; the server to the target or to
    // everybody but the connection it came from), then runs it here if it is meant for this peer.
    void Route(ZPackage pkg, ZNetPeer from)
    {
        pkg.SetPos(0);
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        ZNet net = ZNet.instance;
        if (net != null && target != m_id && (from == null || net.IsServer()))
        {
            foreach (ZNetPeer peer in net.GetPeers().ToArray())
            {
                if (peer != from && peer.m_ready && (!net.IsServer() || target == Everybody || target == peer.m_uid))
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
        if (target != Everybody && target != m_id) return;
        try
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out Delegate f)) ZRpc.Call(f, sender, pkg);
        }
        catch (Exception e) { Console.WriteLine("Routed RPC error: " + e.Message); }
    }
}
