// Stand-in for Valheim's ZNet: the game session, a world hosted on 127.0.0.1 and the clients that join it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class World
{
    public string m_name;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    // Host names that IsAdmin accepts, from the game's settings.
    public static List<string> m_adminList = new List<string>();
    public static bool IsSinglePlayer { get; private set; }
    public static World World { get; private set; }

    // The session the next ZNet starts, set by the game before it adds the component.
    static bool s_server, s_openServer, s_dedicated;
    static string s_worldName, s_host, s_hostName;
    static int s_port;

    public bool HaveStopped { get; private set; }
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Accepted connections whose first frame (the client's host name) has not come yet.
    readonly List<ZSocket> m_pending = new List<ZSocket>();
    TcpListener m_listener;
    ConnectionStatus m_status;
    long m_uid;
    // A client's network time is the server's: its clock plus this offset.
    double m_timeOffset;
    bool m_admin;

    public static void SetServer(bool server, bool openServer, bool dedicated, bool solo, string worldName, int port)
    {
        s_server = server;
        s_openServer = openServer;
        s_dedicated = dedicated;
        IsSinglePlayer = solo;
        s_worldName = worldName;
        s_port = port;
    }

    public static void SetServerHost(string host, int port, string hostName)
    {
        SetServer(false, false, false, false, null, port);
        s_host = host;
        s_hostName = hostName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        System.Random random = new System.Random();
        while (m_uid <= 0) m_uid = ((long)random.Next() << 31) | (long)random.Next();
        new ZRoutedRpc(m_uid);
        new ZDOMan(m_uid);
        if (!s_server)
        {
            m_status = ConnectionStatus.Connecting;
            return;
        }
        World = new World { m_name = s_worldName };
        m_status = ConnectionStatus.Connected;
        if (!s_openServer || s_port <= 0) return;
        try
        {
            m_listener = new TcpListener(IPAddress.Loopback, s_port);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "ZNet accept" }.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + s_port);
        }
        catch (Exception e) { Console.WriteLine("Cannot listen on port " + s_port + ": " + e.Message); }
    }

    // A client connects once the session's other components are there.
    void Start()
    {
        if (s_server) return;
        ZNetPeer server;
        try
        {
            TcpClient client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(s_host, s_port);
            server = Connect(new ZSocket(client, s_hostName), true);
        }
        catch (Exception e)
        {
            m_status = ConnectionStatus.ErrorConnectFailed;
            Console.WriteLine("Cannot connect to " + s_host + ":" + s_port + ": " + e.Message);
            return;
        }
        // Sent after OnNewConnection, so whatever its hooks send reaches the server first.
        ZPackage info = new ZPackage();
        info.Write(s_hostName);
        info.Write(s_hostName);
        info.Write(m_uid);
        server.m_rpc.Invoke("PeerInfo", info);
    }

    // Accept thread: new connections wait in m_pending for the game thread.
    void Accept()
    {
        try
        {
            while (true)
            {
                ZSocket socket = new ZSocket(m_listener.AcceptTcpClient(), null);
                lock (m_pending) { m_pending.Add(socket); }
            }
        }
        catch (Exception) { }   // the listener stopped
    }

    ZNetPeer Connect(ISocket socket, bool server)
    {
        ZNetPeer peer = new ZNetPeer(socket, server) { m_connectedAt = Time.time };
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        peer.m_rpc.Register<ZPackage>("ZDOData", ZDOMan.instance.RPC_ZDOData);
        peer.m_rpc.Register<ZDOID>("DestroyZDO", ZDOMan.instance.RPC_DestroyZDO);
    }

    // Server: a client's host name, player name and id; it joins and gets the server's answer.
    // Client: the server's id, world, network time and whether this host name is an admin.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        if (IsServer())
        {
            string hostName = pkg.ReadString();
            peer.m_playerName = pkg.ReadString();
            peer.m_uid = pkg.ReadLong();
            peer.m_ready = true;
            ZPackage answer = new ZPackage();
            answer.Write(m_uid);
            answer.Write(World.m_name);
            answer.Write(NetTime());
            answer.Write(IsAdmin(hostName));
            rpc.Invoke("PeerInfo", answer);
            ZDOMan.instance.SendAll(peer);
            Console.WriteLine(peer.m_playerName + " joined");
            return;
        }
        peer.m_uid = pkg.ReadLong();
        World = new World { m_name = pkg.ReadString() };
        m_timeOffset = pkg.ReadDouble() - Time.time;
        m_admin = pkg.ReadBool();
        peer.m_ready = true;
        m_status = ConnectionStatus.Connected;
        Console.WriteLine("Joined world " + World.m_name);
    }

    // Client: the server refused it.
    void RPC_Error(ZRpc rpc, int error)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (IsServer() || peer == null) return;
        m_status = (ConnectionStatus)error;
        Console.WriteLine("Connection refused: " + m_status);
        Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_socket.Close();
        if (IsServer())
        {
            if (HaveStopped) return;
            ZDOMan.instance.ReleaseOwner(peer.m_uid);
            if (peer.m_ready) Console.WriteLine(peer.m_playerName + " left");
        }
        else if (!HaveStopped && m_status <= ConnectionStatus.Connected)
        {
            m_status = ConnectionStatus.ErrorDisconnected;
            Console.WriteLine("Disconnected from the server");
        }
    }

    void Update()
    {
        List<ZSocket> named;
        lock (m_pending)
        {
            m_pending.RemoveAll(s => !s.IsConnected() && s.GetHostName() == null);
            named = m_pending.FindAll(s => s.GetHostName() != null);
            m_pending.RemoveAll(named.Contains);
        }
        foreach (ZSocket socket in named) Connect(socket, false);
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            // A connection that has not joined after 10 s (e.g. refused) is closed by the server.
            bool stale = IsServer() && !peer.m_ready && Time.time - peer.m_connectedAt > 10f;
            if (m_peers.Contains(peer) && (!peer.m_socket.IsConnected() || stale)) Disconnect(peer);
        }
        ZDOMan.instance.Update();
    }

    // Ends the session: every connection closes through Disconnect, then the statics are cleared.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        HaveStopped = true;
        m_listener?.Stop();
        lock (m_pending)
        {
            foreach (ZSocket socket in m_pending) socket.Close();
            m_pending.Clear();
        }
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        if (instance != this) return;
        instance = null;
        World = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public ConnectionStatus GetConnectionStatus() => m_status;
    public long GetUID() => m_uid;
    public bool IsServer() => s_server;
    public bool IsDedicated() => s_dedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => s_server ? null : m_peers.Find(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;
    internal ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => s_server || m_admin;

    // Seconds of the server's game time; a client adds the offset it took at join.
    double NetTime() => Time.time + m_timeOffset;
    public DateTime GetTime() => new DateTime((long)(NetTime() * TimeSpan.TicksPerSecond));
}
