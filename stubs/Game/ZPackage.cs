// The game's plain stand-in: ZPackage, a binary buffer that reads back every value written into it
// (little-endian, strings and arrays length-prefixed, a nested package as a byte array).
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(string data)
        : this()
    {
        Load(Convert.FromBase64String(data ?? ""));
    }

    public ZPackage(byte[] data)
        : this()
    {
        Load(data);
    }

    public ZPackage(byte[] data, int dataSize)
        : this()
    {
        m_writer.Write(data, 0, dataSize);
        m_stream.Position = 0;
    }

    /// <summary>
    /// A null array loads as an empty package here; the game's Load reads data.Length and so throws
    /// NullReferenceException on null.
    /// </summary>
    public void Load(byte[] data)
    {
        Clear();
        if (data != null)
        {
            m_writer.Write(data);
        }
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

    /// <summary>
    /// A null array is written as length zero here; the game's version reads array.Length and so
    /// throws NullReferenceException on null.
    /// </summary>
    public void Write(byte[] array)
    {
        array = array ?? Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array, int dataSize)
    {
        m_writer.Write(dataSize);
        m_writer.Write(array, 0, dataSize);
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);

    /// <summary>
    /// A null string is written as an empty one here; the game's version passes it straight to
    /// BinaryWriter.Write, which throws ArgumentNullException on null.
    /// </summary>
    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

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

    public void Write(Vector2s v2)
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

    public int ReadNumItems()
    {
        return m_reader.Read7BitEncodedInt();
    }

    public ZDOID ReadZDOID()
    {
        long userId = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(userId, id);
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public char ReadChar() => m_reader.ReadChar();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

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

    public Vector2s ReadVector2s()
    {
        short x = m_reader.ReadInt16();
        short y = m_reader.ReadInt16();
        return new Vector2s(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZPackage ReadPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(count));
    }

    public ZPackage ReadCompressedPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(Utils.Decompress(m_reader.ReadBytes(count)));
    }

    public void ReadPackage(ref ZPackage pkg)
    {
        int count = m_reader.ReadInt32();
        pkg.Load(m_reader.ReadBytes(count));
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte[] ReadByteArray(int num)
    {
        return m_reader.ReadBytes(num);
    }

    public string GetBase64()
    {
        return Convert.ToBase64String(GetArray());
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    public int GetPos()
    {
        return (int)m_stream.Position;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public byte[] GenerateHash()
    {
        using (SHA512 sha = SHA512.Create())
        {
            return sha.ComputeHash(GetArray());
        }
    }

    public byte[] Compress()
    {
        return Utils.Compress(GetArray());
    }

    public void Decompress(byte[] data)
    {
        Load(Utils.Decompress(data));
    }

    public void Decompress()
    {
        Load(Utils.Decompress(GetArray()));
    }
}
