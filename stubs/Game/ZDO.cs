// The game's plain stand-in: ZDO, a networked object's data: id, prefab, position, rotation, owner and typed values
// under string keys and int hashes (held in ZDOExtraData's tables by the ZDO's id).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO : IEquatable<ZDO>
{
    public enum ObjectType : sbyte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_valid = true;

    public bool Created { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public void Init(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_valid = true;
    }

    public void Reset()
    {
        ZDOExtraData.Release(m_uid);
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        m_owner = 0L;
        m_valid = false;
        DataRevision = 0u;
        OwnerRevision = 0;
        Persistent = false;
        Distant = false;
        Type = ObjectType.Default;
    }

    public bool IsValid()
    {
        return m_valid;
    }

    public void IncreaseDataRevision()
    {
        DataRevision++;
    }

    public void IncreaseOwnerRevision()
    {
        OwnerRevision++;
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    public void Set(string name, ZDOID id)
    {
        Set(GetHashZDOID(name), id);
    }

    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Set(hashes.Key, id.UserID);
        Set(hashes.Value, (long)id.ID);
    }

    public ZDOID GetZDOID(string name)
    {
        return GetZDOID(GetHashZDOID(name));
    }

    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long userId = GetLong(hashes.Key, 0L);
        uint id = (uint)GetLong(hashes.Value, 0L);
        if (userId == 0L || id == 0u)
        {
            return ZDOID.None;
        }
        return new ZDOID(userId, id);
    }

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);

    /// <summary>
    /// Every typed Set in this stub raises DataRevision even when the stored value is unchanged;
    /// the game's ZDO raises it only when the value actually changes.
    /// </summary>
    public void Set(int hash, float value)
    {
        ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, Vector3 value)
    {
        ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, Quaternion value)
    {
        ZDOExtraData.Set(ZDOExtraData.s_quats, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    public void Set(int hash, long value)
    {
        ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, string value)
    {
        ZDOExtraData.Set(ZDOExtraData.s_strings, m_uid, hash, value ?? "");
        IncreaseDataRevision();
    }

    public void Set(int hash, byte[] bytes)
    {
        ZDOExtraData.Set(ZDOExtraData.s_byteArrays, m_uid, hash, bytes);
        IncreaseDataRevision();
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return ZDOExtraData.GetFloat(m_uid, hash, out float value) ? value : defaultValue;
    }

    public bool GetFloat(int hash, out float value)
    {
        return ZDOExtraData.GetFloat(m_uid, hash, out value);
    }

    public bool GetFloat(string name, out float value)
    {
        return GetFloat(name.GetStableHashCode(), out value);
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return ZDOExtraData.GetVec3(m_uid, hash, out Vector3 value) ? value : defaultValue;
    }

    public bool GetVec3(int hash, out Vector3 value)
    {
        return ZDOExtraData.GetVec3(m_uid, hash, out value);
    }

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue)
    {
        return ZDOExtraData.GetQuaternion(m_uid, hash, out Quaternion value) ? value : defaultValue;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return ZDOExtraData.GetInt(m_uid, hash, out int value) ? value : defaultValue;
    }

    public bool GetInt(int hash, out int value)
    {
        return ZDOExtraData.GetInt(m_uid, hash, out value);
    }

    public bool GetInt(string name, out int value)
    {
        return GetInt(name.GetStableHashCode(), out value);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return ZDOExtraData.GetLong(m_uid, hash, out long value) ? value : defaultValue;
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return ZDOExtraData.GetInt(m_uid, hash, out int value) ? value != 0 : defaultValue;
    }

    public bool GetBool(int hash, out bool value)
    {
        bool found = ZDOExtraData.GetInt(m_uid, hash, out int stored);
        value = stored != 0;
        return found;
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return ZDOExtraData.GetString(m_uid, hash, out string value) ? value : defaultValue;
    }

    public bool GetString(int hash, out string value)
    {
        return ZDOExtraData.GetString(m_uid, hash, out value);
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return ZDOExtraData.GetByteArray(m_uid, hash, out byte[] value) ? value : defaultValue;
    }

    public bool RemoveInt(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash));
    public bool RemoveByteArray(int hash) => Removed(ZDOExtraData.Remove(ZDOExtraData.s_byteArrays, m_uid, hash));

    private bool Removed(bool removed)
    {
        if (removed)
        {
            IncreaseDataRevision();
        }
        return removed;
    }

    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        ZDOExtraData.SetConnection(m_uid, connectionType, zid);
        IncreaseDataRevision();
    }

    public void UpdateConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        ZDOConnection current = ZDOExtraData.GetConnection(m_uid);
        if (current != null && current.m_type == connectionType && current.m_target == zid)
        {
            return;
        }
        SetConnection(connectionType, zid);
    }

    public ZDOConnection GetConnection()
    {
        return ZDOExtraData.GetConnection(m_uid);
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOConnection connection = ZDOExtraData.GetConnection(m_uid);
        return connection != null && (connection.m_type & ~ZDOExtraData.ConnectionType.Associated) == type ? connection.m_target : ZDOID.None;
    }

    public void SetPosition(Vector3 pos)
    {
        InternalSetPosition(pos);
    }

    public void InternalSetPosition(Vector3 pos)
    {
        if (m_position == pos)
        {
            return;
        }
        Vector2i before = GetSector();
        m_position = pos;
        IncreaseDataRevision();
        if (ZDOMan.instance != null && GetSector() != before)
        {
            ZDOMan.instance.ZDOSectorInvalidated(this);
        }
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public Vector2i GetSector()
    {
        Vector2s zone = ZoneSystem.GetZone(m_position);
        return new Vector2i(zone.x, zone.y);
    }

    public ZoneSystem.SectorIndex GetSectorIndex()
    {
        return ZoneSystem.GetSectorIndex(m_position);
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetType(ObjectType type)
    {
        Type = type;
    }

    public void SetDistant(bool distant)
    {
        Distant = distant;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
        {
            return;
        }
        SetOwnerInternal(uid);
    }

    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
        IncreaseOwnerRevision();
    }

    /// <summary>
    /// The layout is this stub's own, not the game's packed, flag-led format. Deserialize must read
    /// the same fields in the same order, so change both together.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        WriteTable(pkg, ZDOExtraData.s_floats, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_vec3, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_quats, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_ints, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_longs, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_strings, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_byteArrays, (p, v) => p.Write(v));
        ZDOConnection connection = ZDOExtraData.GetConnection(m_uid);
        pkg.Write(connection != null ? (int)connection.m_type : 0);
        pkg.Write(connection != null ? connection.m_target : ZDOID.None);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        ReadTable(pkg, ZDOExtraData.s_floats, p => p.ReadSingle());
        ReadTable(pkg, ZDOExtraData.s_vec3, p => p.ReadVector3());
        ReadTable(pkg, ZDOExtraData.s_quats, p => p.ReadQuaternion());
        ReadTable(pkg, ZDOExtraData.s_ints, p => p.ReadInt());
        ReadTable(pkg, ZDOExtraData.s_longs, p => p.ReadLong());
        ReadTable(pkg, ZDOExtraData.s_strings, p => p.ReadString());
        ReadTable(pkg, ZDOExtraData.s_byteArrays, p => p.ReadByteArray());
        ZDOExtraData.ConnectionType type = (ZDOExtraData.ConnectionType)pkg.ReadInt();
        ZDOID target = pkg.ReadZDOID();
        ZDOExtraData.SetConnection(m_uid, type, target);
        IncreaseDataRevision();
    }

    private void WriteTable<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, Action<ZPackage, T> write)
    {
        if (!table.TryGetValue(m_uid, out BinarySearchDictionary<int, T> values))
        {
            pkg.Write(0);
            return;
        }
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> pair in values)
        {
            pkg.Write(pair.Key);
            write(pkg, pair.Value);
        }
    }

    private void ReadTable<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, Func<ZPackage, T> read)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int hash = pkg.ReadInt();
            ZDOExtraData.Set(table, m_uid, hash, read(pkg));
        }
    }

    public bool Equals(ZDO other)
    {
        return ReferenceEquals(this, other);
    }

    public override string ToString()
    {
        return m_uid.ToString();
    }
}
