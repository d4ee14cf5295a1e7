// Stand-in for the game: ZPackage, the byte package every network message and saved blob is
// written into and read back from, in the order it was written.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        if (data != null) m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) { m_writer.Write(data); }
    public void Write(sbyte data) { m_writer.Write(data); }
    public void Write(char data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZPackage ReadPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(count));
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte ReadByte() { return m_reader.ReadByte(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public short ReadShort() { return m_reader.ReadInt16(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public string ReadString() { return m_reader.ReadString(); }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int GetPos()
    {
        m_writer.Flush();
        return (int)m_stream.Position;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    /// <summary>Writes one value by its runtime type (as routed RPC parameters are sent).</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case ulong ul: Write(ul); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte by: Write(by); break;
            case short sh: Write(sh); break;
            case byte[] arr: Write(arr); break;
            case ZPackage p: Write(p); break;
            case ZDOID id: Write(id); break;
            case Vector3 v: Write(v); break;
            case Vector2i v2: Write(v2); break;
            case Quaternion q: Write(q); break;
            case string[] ss:
                Write(ss.Length);
                foreach (string s2 in ss) Write(s2);
                break;
            default:
                throw new ArgumentException("ZPackage cannot write a value of type " + (value == null ? "null" : value.GetType().ToString()));
        }
    }

    /// <summary>Reads one value of the given type (the other half of WriteObject).</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(short)) return ReadShort();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Vector2i)) return ReadVector2i();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(string[]))
        {
            string[] ss = new string[ReadInt()];
            for (int i = 0; i < ss.Length; i++) ss[i] = ReadString();
            return ss;
        }
        throw new ArgumentException("ZPackage cannot read a value of type " + type);
    }
}
