// Stand-in for Valheim's ZRpc and its sockets: named calls as framed ZPackages over one TCP connection.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    void Close();
}

// One TCP connection. Frames are a 4-byte length and the package's bytes; a reader thread queues
// them and the game thread takes them with Recv, so handlers never run off the game thread.
public class ZSocket : ISocket
{
    const int MaxFrame = 64 << 20;
    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly Queue<ZPackage> m_received = new Queue<ZPackage>();
    volatile bool m_connected = true;
    volatile string m_hostName;

    // The connecting side names itself in a first frame (the socket's identity, as a platform id
    // would be), so the server knows the host name before any RPC; the server side passes null.
    public ZSocket(TcpClient client, string ownName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        if (ownName != null)
        {
            m_hostName = client.Client.RemoteEndPoint.ToString();
            ZPackage hello = new ZPackage();
            hello.Write(ownName);
            Send(hello);
        }
        new Thread(Read) { IsBackground = true, Name = "ZSocket" }.Start();
    }

    // Null on the server until the other side's first frame named it.
    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_connected;

    void Read()
    {
        try
        {
            BinaryReader reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int size = reader.ReadInt32();
                if (size < 0 || size > MaxFrame) break;
                byte[] data = reader.ReadBytes(size);
                if (data.Length != size) break;
                ZPackage pkg = new ZPackage(data);
                if (m_hostName == null) { m_hostName = pkg.ReadString(); continue; }
                lock (m_received) { m_received.Enqueue(pkg); }
            }
        }
        catch (Exception) { }   // a closed or broken connection ends the loop
        m_connected = false;
    }

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[data.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        Buffer.BlockCopy(data, 0, frame, 4, data.Length);
        try { m_stream.Write(frame, 0, frame.Length); }
        catch (Exception) { m_connected = false; }   // the peer is closed by ZNet.Update, not here
    }

    public ZPackage Recv()
    {
        lock (m_received) { return m_received.Count > 0 ? m_received.Dequeue() : null; }
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}

public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters) pkg.WriteObject(p);
        m_socket.Send(pkg);
    }

    // Game thread: handles every frame that arrived since the last call. Calls nobody registered are dropped.
    internal void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            try
            {
                if (m_functions.TryGetValue(pkg.ReadInt(), out Delegate f)) Call(f, this, pkg);
            }
            catch (Exception e) { Console.WriteLine("RPC error: " + e.Message); }
        }
    }

    // Reads the handler's parameters after the first (the caller or the sender) by their types.
    internal static void Call(Delegate f, object first, ZPackage pkg)
    {
        Type[] types = f.GetType().GetGenericArguments();
        object[] args = new object[types.Length];
        args[0] = first;
        for (int i = 1; i < types.Length; i++) args[i] = pkg.ReadObject(types[i]);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) { Console.WriteLine("RPC handler failed: " + e.InnerException); }
    }
}
