// The game's plain stand-in: ZDOExtraData, the tables holding every ZDO's typed values by ZDOID and key hash.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class ZDOExtraData
{
    [Flags]
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
        SyncTransform = 2,
        Spawned = 3,
        Target = 4,
        Associated = 128
    }

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();
    public static HashSet<int> s_usedHashes = new HashSet<int>();

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>();

    public static void Init()
    {
        s_floats.Clear();
        s_vec3.Clear();
        s_quats.Clear();
        s_ints.Clear();
        s_longs.Clear();
        s_strings.Clear();
        s_byteArrays.Clear();
        s_connections.Clear();
        s_connectionsHashData.Clear();
        s_usedHashes.Clear();
    }

    /// <summary>
    /// This stub's Set returns nothing and overwrites silently; the game's version reports whether
    /// the value changed, which its ZDO uses to decide on a revision bump.
    /// </summary>
    public static void Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out BinarySearchDictionary<int, T> values))
        {
            values = new BinarySearchDictionary<int, T>();
            table[id] = values;
        }
        values[hash] = value;
    }

    public static bool Get<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        if (table.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out value))
        {
            return true;
        }
        value = default;
        return false;
    }

    public static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash)
    {
        return table.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.Remove(hash);
    }

    public static bool GetFloat(ZDOID id, int hash, out float value) => Get(s_floats, id, hash, out value);
    public static bool GetVec3(ZDOID id, int hash, out Vector3 value) => Get(s_vec3, id, hash, out value);
    public static bool GetQuaternion(ZDOID id, int hash, out Quaternion value) => Get(s_quats, id, hash, out value);
    public static bool GetInt(ZDOID id, int hash, out int value) => Get(s_ints, id, hash, out value);
    public static bool GetLong(ZDOID id, int hash, out long value) => Get(s_longs, id, hash, out value);
    public static bool GetString(ZDOID id, int hash, out string value) => Get(s_strings, id, hash, out value);
    public static bool GetByteArray(ZDOID id, int hash, out byte[] value) => Get(s_byteArrays, id, hash, out value);

    public static void GetData(ZDOID id, out BinarySearchDictionary<int, float> floats, out BinarySearchDictionary<int, Vector3> vec3s,
        out BinarySearchDictionary<int, Quaternion> quats, out BinarySearchDictionary<int, int> ints, out BinarySearchDictionary<int, long> longs,
        out BinarySearchDictionary<int, string> strings, out BinarySearchDictionary<int, byte[]> byteArrays, out ZDOConnection connection)
    {
        s_floats.TryGetValue(id, out floats);
        s_vec3.TryGetValue(id, out vec3s);
        s_quats.TryGetValue(id, out quats);
        s_ints.TryGetValue(id, out ints);
        s_longs.TryGetValue(id, out longs);
        s_strings.TryGetValue(id, out strings);
        s_byteArrays.TryGetValue(id, out byteArrays);
        s_connections.TryGetValue(id, out connection);
    }

    public static ZDOConnection GetConnection(ZDOID id)
    {
        return s_connections.TryGetValue(id, out ZDOConnection connection) ? connection : null;
    }

    public static ZDOConnectionHashData GetConnectionHashData(ZDOID id, ConnectionType type)
    {
        if (s_connectionsHashData.TryGetValue(id, out ZDOConnectionHashData data) && data.m_type == type)
        {
            return data;
        }
        return null;
    }

    public static void SetConnection(ZDOID id, ConnectionType type, ZDOID target)
    {
        if (type == ConnectionType.None || target.IsNone())
        {
            s_connections.Remove(id);
            return;
        }
        s_connections[id] = new ZDOConnection(type, target);
    }

    public static void Release(ZDOID id)
    {
        s_floats.Remove(id);
        s_vec3.Remove(id);
        s_quats.Remove(id);
        s_ints.Remove(id);
        s_longs.Remove(id);
        s_strings.Remove(id);
        s_byteArrays.Remove(id);
        s_connections.Remove(id);
        s_connectionsHashData.Remove(id);
    }

    public static void PrepareSave()
    {
        s_saveFloats = Copy(s_floats);
        s_saveVec3s = Copy(s_vec3);
        s_saveQuats = Copy(s_quats);
        s_saveInts = Copy(s_ints);
        s_saveLongs = Copy(s_longs);
        s_saveStrings = Copy(s_strings);
        s_saveByteArrays = Copy(s_byteArrays);
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
    }

    public static void RegenerateConnectionHashData()
    {
        s_connectionsHashData.Clear();
        s_usedHashes.Clear();
        foreach (KeyValuePair<ZDOID, ZDOConnection> pair in s_connections)
        {
            int hash = (pair.Key.ToString() + ">" + pair.Value.m_target).GetStableHashCode();
            while (!s_usedHashes.Add(hash))
            {
                hash++;
            }
            s_connectionsHashData[pair.Key] = new ZDOConnectionHashData(pair.Value.m_type, hash);
            if (!pair.Value.m_target.IsNone())
            {
                s_connectionsHashData[pair.Value.m_target] = new ZDOConnectionHashData(pair.Value.m_type | ConnectionType.Associated, hash);
            }
        }
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table)
    {
        Dictionary<ZDOID, BinarySearchDictionary<int, T>> copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>();
        foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, T>> pair in table)
        {
            copy[pair.Key] = new BinarySearchDictionary<int, T>(pair.Value);
        }
        return copy;
    }
}
