// Stand-in for Valheim's ZNetPeer: one connection of the session and who is on its other end.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    // Seen from a client: this connection is its server.
    public bool m_server;
    // Joined: its PeerInfo was taken. Routed RPCs and ZDOs go to joined peers only.
    internal bool m_ready;
    internal float m_connectedAt;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}
