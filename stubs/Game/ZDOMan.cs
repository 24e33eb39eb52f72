// The game's plain stand-in: ZDOMan, the table of every networked object's data (ZDO) in the world, by id.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZDOMan
{
    public partial class SaveData
    {
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        public long m_sessionID;
        public uint m_nextUid;
    }

    public static ZDOMan s_instance;
    private static long s_sessionID;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO> m_portalObjects = new List<ZDO>();
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public List<ZDOID> m_forceSendList = new List<ZDOID>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public HashSet<ZoneSystem.ChunkIndex>[] m_dirtyChunks = new HashSet<ZoneSystem.ChunkIndex>[] { new HashSet<ZoneSystem.ChunkIndex>(), new HashSet<ZoneSystem.ChunkIndex>() };
    public int m_currentSaveState;
    public SaveData m_saveData;
    public int m_width;
    public int m_halfWidth;
    public List<ZDO>[] m_objectsBySector;
    public Dictionary<ZDO, int> m_sectorOfObject = new Dictionary<ZDO, int>();
    public uint m_nextUid = 1u;
    public Action<ZDO> m_onZDODestroyed;
    public bool m_portalsDirty;

    public static ZDOMan instance => s_instance;

    public ZDOMan(int width)
    {
        m_width = width;
        m_halfWidth = width / 2;
        m_objectsBySector = new List<ZDO>[width * width];
        s_instance = this;
        ZDOExtraData.Init();
    }

    public static long GetSessionID()
    {
        if (s_sessionID == 0L)
        {
            s_sessionID = 1L + (long)(new System.Random().NextDouble() * long.MaxValue / 2);
        }
        return s_sessionID;
    }

    public void ShutDown()
    {
        m_objectsByID.Clear();
        m_portalObjects.Clear();
        ZDOExtraData.Init();
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(GetSessionID(), m_nextUid++);
        while (m_objectsByID.ContainsKey(id))
        {
            id = new ZDOID(GetSessionID(), m_nextUid++);
        }
        return CreateNewZDO(id, position, prefabHash);
    }

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        ZDO zdo = new ZDO(uid, position);
        zdo.m_prefab = prefabHashIn;
        zdo.m_owner = GetSessionID();
        zdo.Created = true;
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public int SectorToIndex(Vector2i sector)
    {
        int x = sector.x + m_halfWidth;
        int y = sector.y + m_halfWidth;
        if (x < 0 || y < 0 || x >= m_width || y >= m_width)
        {
            return -1;
        }
        return y * m_width + x;
    }

    public void AddToSector(ZDO zdo, Vector2i sector)
    {
        int index = SectorToIndex(sector);
        if (index < 0)
        {
            return;
        }
        if (m_objectsBySector[index] == null)
        {
            m_objectsBySector[index] = new List<ZDO>();
        }
        if (!m_objectsBySector[index].Contains(zdo))
        {
            m_objectsBySector[index].Add(zdo);
        }
        m_sectorOfObject[zdo] = index;
    }

    public void RemoveFromSector(ZDO zdo)
    {
        if (m_sectorOfObject.TryGetValue(zdo, out int index))
        {
            m_objectsBySector[index]?.Remove(zdo);
            m_sectorOfObject.Remove(zdo);
        }
    }

    public void ZDOSectorInvalidated(ZDO zdo)
    {
        RemoveFromSector(zdo);
        AddToSector(zdo, zdo.GetSector());
    }

    public void SetDirtySector(ZDO zdo)
    {
        m_dirtyChunks[m_currentSaveState].Add(ZoneSystem.GetZonesChunk(zdo.GetSectorIndex()));
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return;
        }
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo))
        {
            return;
        }
        m_onZDODestroyed?.Invoke(zdo);
        m_objectsByID.Remove(uid);
        m_portalObjects.Remove(zdo);
        RemoveFromSector(zdo);
        m_deadZDOs[uid] = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        zdo.Reset();
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(uid);
        }
    }

    public int NrOfObjects()
    {
        return m_objectsByID.Count;
    }

    public void GetAverageStats(out float sentBytesPerSecond, out float receivedBytesPerSecond)
    {
        // Both rates are fixed at zero in this stub, as no traffic is counted; the game's class
        // reports measured send and receive rates.
        sentBytesPerSecond = 0f;
        receivedBytesPerSecond = 0f;
    }

    public void ForceSendZDO(ZDOID id)
    {
        m_forceSendList.Add(id);
    }

    /// <summary>
    /// The peer id is ignored in this stub, so the id joins the same list as with the one-argument
    /// overload, where the game's class queues it for that peer alone.
    /// </summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        m_forceSendList.Add(id);
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            int distance = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (distance <= simulationDistance.m_area)
            {
                sectorObjects.Add(zdo);
            }
            else if (distantSectorObjects != null && zdo.Distant && distance <= simulationDistance.m_area + simulationDistance.m_distantArea)
            {
                distantSectorObjects.Add(zdo);
            }
        }
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (ZoneSystem.GetZone(zdo.GetPosition()) == sector)
            {
                objects.Add(zdo);
            }
        }
        visited?.Add(new ZoneSystem.SectorIndex(sector.x, sector.y));
    }

    public void GetAllZDOsWithPrefab(string prefab, List<ZDO> zdos)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
    }

    /// <summary>
    /// This stub does the whole scan on the first call and sets index to 1, so any later call with
    /// index above zero returns true at once and adds nothing; the game's class spreads the scan
    /// over several calls.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        if (index > 0)
        {
            return true;
        }
        GetAllZDOsWithPrefab(prefab, zdos);
        index = 1;
        return true;
    }

    public List<ZDO> GetPortalList()
    {
        List<ZDO> portals = new List<ZDO>();
        if (Game.instance != null)
        {
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                {
                    portals.Add(zdo);
                }
            }
        }
        m_portalObjects = portals;
        return portals;
    }

    public Dictionary<string, List<ZDO>> GetPortals()
    {
        Dictionary<string, List<ZDO>> portals = new Dictionary<string, List<ZDO>>();
        foreach (ZDO zdo in GetPortalList())
        {
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            if (!portals.TryGetValue(tag, out List<ZDO> list))
            {
                list = new List<ZDO>();
                portals[tag] = list;
            }
            list.Add(zdo);
        }
        return portals;
    }

    public void SetDirtyPortals()
    {
        m_portalsDirty = true;
    }

    public void RemoveOrphanNonPersistentZDOS()
    {
        List<ZDO> orphans = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent && !zdo.HasOwner())
            {
                orphans.Add(zdo);
            }
        }
        foreach (ZDO zdo in orphans)
        {
            DestroyZDO(zdo);
        }
    }

    /// <summary>
    /// In this stub an update only empties the force-send and destroy-send lists, since nothing is
    /// sent to peers.
    /// </summary>
    public void Update(float dt)
    {
        m_forceSendList.Clear();
        m_destroySendList.Clear();
    }

    /// <summary>
    /// Empty in this stub, so no ZDO data goes out to peers.
    /// </summary>
    public void SendZDOToPeers2(float dt)
    {
    }

    /// <summary>
    /// Always false in this stub, which sends nothing to the peer.
    /// </summary>
    public bool SendZDOs(ZNetPeer peer, bool flush)
    {
        return false;
    }

    public void LoadChunks()
    {
    }

    public void PrepareSave()
    {
        SaveData data = new SaveData();
        data.m_sessionID = GetSessionID();
        data.m_nextUid = m_nextUid;
        Dictionary<ZoneSystem.ChunkIndex, List<ZDO>> byChunk = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent)
            {
                continue;
            }
            ZoneSystem.ChunkIndex chunk = ZoneSystem.GetZonesChunk(zdo.GetSectorIndex());
            if (!byChunk.TryGetValue(chunk, out List<ZDO> list))
            {
                list = new List<ZDO>();
                byChunk[chunk] = list;
            }
            list.Add(zdo);
        }
        foreach (KeyValuePair<ZoneSystem.ChunkIndex, List<ZDO>> pair in byChunk)
        {
            data.m_objectsByChunk.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(pair.Key, pair.Value));
        }
        m_saveData = data;
        ZDOExtraData.PrepareSave();
        m_dirtyChunks[m_currentSaveState].Clear();
        m_currentSaveState = 1 - m_currentSaveState;
    }

    public void SaveAsync(BinaryWriter writer)
    {
        List<ZDO> persistent = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent)
            {
                persistent.Add(zdo);
            }
        }
        writer.Write(persistent.Count);
        foreach (ZDO zdo in persistent)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            zdo.Serialize(pkg);
            byte[] data = pkg.GetArray();
            writer.Write(data.Length);
            writer.Write(data);
        }
    }

    public void Load(BinaryReader reader, int version)
    {
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int length = reader.ReadInt32();
            ZPackage pkg = new ZPackage(reader.ReadBytes(length));
            ZDOID id = pkg.ReadZDOID();
            ZDO zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(pkg);
            zdo.m_owner = GetSessionID();
            m_objectsByID[id] = zdo;
            AddToSector(zdo, zdo.GetSector());
            if (id.UserID == GetSessionID() && id.ID >= m_nextUid)
            {
                m_nextUid = id.ID + 1u;
            }
        }
    }
}
