// Stand-in for Valheim's ZPackage: the binary buffer an RPC, a routed RPC or a ZDO travels in.
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// One memory stream sits behind both the writer and the reader, so written values are read back in
/// the same order only after SetPos(0). A package built from bytes is ready to read at once. Nested
/// packages and byte arrays go in with their length first.
/// </summary>
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(ZDOID id) { Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(byte[] data) { Write(data.Length); m_writer.Write(data); }

    // BinaryReader throws EndOfStreamException past the end, as the game's package does.
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] ReadByteArray()
    {
        int size = ReadInt();
        byte[] data = m_reader.ReadBytes(size);
        // ReadBytes returns what is left rather than throwing, so a short read is checked here.
        if (data.Length != size) throw new EndOfStreamException("ZPackage: read past the end");
        return data;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    // RPC parameters go in by their runtime type and come out by the handler's parameter type.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case long v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case ZDOID v: Write(v); break;
            case ZPackage v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot carry " + (o?.GetType().Name ?? "null"));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage cannot carry " + t.Name);
    }
}
