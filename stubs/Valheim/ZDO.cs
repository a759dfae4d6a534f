// Stand-in for Valheim's ZDOs: each networked object's shared data, owner and position, kept in step between peers.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // Each name hashed here, so the console's `look` can show a ZDO's keys by name.
    public static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

    // string.GetHashCode differs per process, so peers need a hash of their own.
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        foreach (char c in str) hash = hash * 33 ^ c;
        lock (s_names) s_names[hash] = str;
        return hash;
    }
}

public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    // The value types a ZDO holds; a value travels as its index here and the value.
    static readonly Type[] s_types = { typeof(long), typeof(string), typeof(bool), typeof(int) };

    public ZDOID m_uid;
    public uint DataRevision { get; private set; }
    // Moves on every owner change, so a new owner's copy wins over the old owner's.
    public uint OwnerRevision { get; private set; }
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    public Dictionary<int, object> m_data = new Dictionary<int, object>();
    // What this peer last sent, so ZDOMan sends a ZDO only when something changed.
    bool m_sent;
    uint m_sentData, m_sentOwner;
    Vector3 m_sentPosition;

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public long GetOwner() => m_owner;
    public bool IsOwner() => ZNet.instance == null || m_owner == ZNet.instance.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);

    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);

    T Get<T>(int hash, T defaultValue) => m_data.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    void Put(int hash, object value)
    {
        if (m_data.TryGetValue(hash, out object old) && old.Equals(value)) return;
        m_data[hash] = value;
        DataRevision++;
    }

    internal bool Changed() => !m_sent || DataRevision != m_sentData || OwnerRevision != m_sentOwner
        || !m_position.Equals(m_sentPosition);

    internal void MarkSent()
    {
        m_sent = true;
        m_sentData = DataRevision;
        m_sentOwner = OwnerRevision;
        m_sentPosition = m_position;
    }

    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_owner);
        pkg.Write((int)OwnerRevision);
        pkg.Write((int)DataRevision);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_data.Count);
        foreach (KeyValuePair<int, object> kv in m_data)
        {
            pkg.Write(kv.Key);
            pkg.Write(Array.IndexOf(s_types, kv.Value.GetType()));
            pkg.WriteObject(kv.Value);
        }
    }

    internal static ZDO Read(ZPackage pkg)
    {
        ZDOID uid = pkg.ReadZDOID();
        ZDO zdo = new ZDO(uid, Vector3.zero, 0, pkg.ReadLong())
        {
            OwnerRevision = (uint)pkg.ReadInt(),
            DataRevision = (uint)pkg.ReadInt(),
            m_prefab = pkg.ReadInt(),
            m_position = pkg.ReadVector3()
        };
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int hash = pkg.ReadInt();
            zdo.m_data[hash] = pkg.ReadObject(s_types[pkg.ReadInt()]);
        }
        return zdo;
    }

    // A remote copy replaces this one in place, so views holding this ZDO see the new state.
    internal void CopyFrom(ZDO other)
    {
        m_owner = other.m_owner;
        OwnerRevision = other.OwnerRevision;
        DataRevision = other.DataRevision;
        m_prefab = other.m_prefab;
        m_position = other.m_position;
        m_data = other.m_data;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;

    readonly long m_sessionID;
    uint m_nextUid;
    readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    // Destroyed ids, so an update still on its way does not bring one back.
    readonly HashSet<ZDOID> m_destroyed = new HashSet<ZDOID>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), position, prefabHash, m_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    // A client tells its server, which passes it on; the server tells every client.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objects.Remove(zdo.m_uid)) return;
        m_destroyed.Add(zdo.m_uid);
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) peer.m_rpc.Invoke("DestroyZDO", zdo.m_uid);
    }

    // Each frame: a client sends the changed ZDOs it owns to its server; the server sends every
    // changed ZDO (its own and those it took from clients) to each joined peer but the owner.
    internal void Update()
    {
        List<ZNetPeer> peers = ZNet.instance.GetPeers().FindAll(p => p.m_ready);
        if (peers.Count == 0) return;
        bool server = ZNet.instance.IsServer();
        List<ZDO> changed = new List<ZDO>();
        foreach (ZDO zdo in m_objects.Values)
        {
            if ((server || zdo.IsOwner()) && zdo.Changed())
            {
                changed.Add(zdo);
                zdo.MarkSent();
            }
        }
        if (changed.Count == 0) return;
        foreach (ZNetPeer peer in peers) Send(peer, changed.FindAll(z => z.GetOwner() != peer.m_uid));
    }

    // A joining client gets every ZDO.
    internal void SendAll(ZNetPeer peer) => Send(peer, new List<ZDO>(m_objects.Values));

    void Send(ZNetPeer peer, List<ZDO> zdos)
    {
        if (zdos.Count == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(zdos.Count);
        foreach (ZDO zdo in zdos) zdo.Write(pkg);
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    internal void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        bool server = ZNet.instance.IsServer();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO remote = ZDO.Read(pkg);
            if (m_destroyed.Contains(remote.m_uid)) continue;
            bool created = !m_objects.TryGetValue(remote.m_uid, out ZDO zdo);
            if (created) m_objects[remote.m_uid] = zdo = remote;
            // An owner keeps its own copy unless the remote one comes with a newer owner.
            else if (!zdo.IsOwner() || remote.OwnerRevision > zdo.OwnerRevision) zdo.CopyFrom(remote);
            else continue;
            // The server leaves it unsent, so its Update passes it on to the other peers.
            if (!server) zdo.MarkSent();
            if (ZNetScene.instance == null) continue;
            if (created) ZNetScene.instance.OnZDOCreated(zdo);
            else ZNetScene.instance.OnZDOUpdated(zdo);
        }
    }

    internal void RPC_DestroyZDO(ZRpc rpc, ZDOID id)
    {
        m_destroyed.Add(id);
        if (m_objects.TryGetValue(id, out ZDO zdo))
        {
            m_objects.Remove(id);
            if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
        }
        if (!ZNet.instance.IsServer()) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
            if (peer.m_rpc != rpc) peer.m_rpc.Invoke("DestroyZDO", id);
    }

    // The server takes over what a leaving peer owned, so those objects are simulated again.
    internal void ReleaseOwner(long uid)
    {
        foreach (ZDO zdo in m_objects.Values) if (zdo.GetOwner() == uid) zdo.SetOwner(m_sessionID);
    }
}
