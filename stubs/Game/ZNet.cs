// The game's plain stand-in: ZNet, the network session. This machine is the server of a single-player world: no peers
// unless the code adds them, the net time advances with the engine's Time, the world is the one set with SetServer.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
        public long m_userID;
    }

    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorPassword,
        ErrorAlreadyConnected,
        ErrorBanned,
        ErrorFull
    }

    public static ZNet s_instance;
    public static bool m_isServer = true;
    public static bool m_openServer;
    public static bool m_publicServer;
    public static string m_serverPassword = "";
    public static string m_ServerName = "";
    public static World m_world;
    public static string m_serverHost = "";
    public static int m_serverHostPort;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public double m_netTime = 1524.0;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_referencePosition;
    public bool m_publicReferencePosition;
    public bool m_haveStoped;
    public bool m_saving;
    public float m_saveTimer;
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public SyncedList m_adminList;
    public SyncedList m_bannedList;
    public SyncedList m_permittedList;
    public List<string> m_kicked = new List<string>();

    public static ZNet instance => s_instance;

    public static World World => m_world;

    public static bool IsSinglePlayer => m_isServer && !m_openServer;

    public ZDOID LocalPlayerCharacterID => m_characterID;

    public List<string> Banned => m_bannedList != null ? m_bannedList.GetList() : new List<string>();

    public void Awake()
    {
        s_instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(512);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        string folder = Application.persistentDataPath;
        m_adminList = new SyncedList(Path.Combine(folder, "adminlist.txt"), "List admin players ID  ONE per line");
        m_bannedList = new SyncedList(Path.Combine(folder, "bannedlist.txt"), "List banned players ID  ONE per line");
        m_permittedList = new SyncedList(Path.Combine(folder, "permittedlist.txt"), "List permitted players ID ONE per line");
        if (m_world == null)
        {
            m_world = new World("StandInWorld", "StandIn");
        }
        if (m_isServer)
        {
            OpenServer();
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
        m_serverPassword = password;
        m_ServerName = serverName;
        m_world = world;
    }

    public static void ResetServerHost()
    {
        m_serverHost = "";
        m_serverHostPort = 0;
    }

    public static World GetWorldIfIsHost()
    {
        return m_isServer ? m_world : null;
    }

    /// <summary>
    /// Empty in this stub: Awake calls it on a server, but no connection is opened.
    /// </summary>
    public void OpenServer()
    {
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan?.Update(Time.deltaTime);
        UpdatePlayerList();
    }

    public void UpdatePlayerList()
    {
        m_players.Clear();
        if (m_isServer)
        {
            PlayerInfo self = new PlayerInfo();
            self.m_name = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName()?.ToString() : "";
            self.m_host = "";
            self.m_characterID = m_characterID;
            self.m_publicPosition = m_publicReferencePosition;
            self.m_position = m_referencePosition;
            self.m_userID = GetUID();
            m_players.Add(self);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                PlayerInfo info = new PlayerInfo();
                info.m_name = peer.m_playerName;
                info.m_host = peer.m_socket != null ? peer.m_socket.GetHostName() : "";
                info.m_characterID = peer.m_characterID;
                info.m_publicPosition = peer.m_publicRefPos;
                info.m_position = peer.m_refPos;
                info.m_userID = peer.m_uid;
                m_players.Add(info);
            }
        }
    }

    /// <summary>
    /// In this stub the list is only rebuilt locally and is sent to no peer.
    /// </summary>
    public void SendPlayerList()
    {
        UpdatePlayerList();
    }

    public ZPackage WritePlayerInfo(List<PlayerInfo> playerList)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(playerList.Count);
        foreach (PlayerInfo info in playerList)
        {
            pkg.Write(info.m_name ?? "");
            pkg.Write(info.m_host ?? "");
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_publicPosition);
            if (info.m_publicPosition)
            {
                pkg.Write(info.m_position);
            }
        }
        return pkg;
    }

    public List<PlayerInfo> GetPlayerList()
    {
        return m_players;
    }

    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (PlayerInfo info in m_players)
        {
            if (info.m_publicPosition && info.m_characterID != m_characterID)
            {
                playerList.Add(info);
            }
        }
    }

    public int GetNrOfPlayers()
    {
        return m_players.Count > 0 ? m_players.Count : 1 + m_peers.Count;
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    public long GetWorldUID()
    {
        return m_world != null ? m_world.m_uid : 0L;
    }

    public string GetWorldName()
    {
        return m_world != null ? m_world.m_name : "";
    }

    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }

    public void SetPublicReferencePosition(bool pub)
    {
        m_publicReferencePosition = pub;
    }

    public bool IsReferencePositionPublic()
    {
        return m_publicReferencePosition;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    /// <summary>
    /// Both dedicated checks are fixed at false in this stub.
    /// </summary>
    public bool IsDedicated()
    {
        return false;
    }

    public bool IsCurrentServerDedicated()
    {
        return false;
    }

    public bool IsSaving()
    {
        return m_saving;
    }

    public bool IsAdmin(string hostName)
    {
        return m_adminList != null && m_adminList.Contains(hostName);
    }

    public bool IsAdmin(long uid)
    {
        // In this stub only the local session id counts as admin; the admin list is not consulted
        // for ids.
        return uid == GetUID() || false;
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        return m_isServer;
    }

    public List<string> GetAdminList()
    {
        return m_adminList != null ? m_adminList.GetList() : new List<string>();
    }

    public bool ListContainsId(SyncedList list, string id)
    {
        return list != null && list.Contains(id);
    }

    public void Ban(string user)
    {
        m_bannedList?.Add(user);
    }

    public void Unban(string user)
    {
        m_bannedList?.Remove(user);
    }

    public void Kick(string user)
    {
        m_kicked.Add(user);
        ZNetPeer peer = GetPeerByPlayerName(user) ?? GetPeerByHostName(user);
        if (peer != null)
        {
            Disconnect(peer);
        }
    }

    public void Kick(long uid)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer != null)
        {
            Disconnect(peer);
        }
    }

    public ZNetPeer GetPeerByPlayerName(string name)
    {
        return m_peers.Find(peer => peer.IsReady() && peer.m_playerName == name);
    }

    public ZNetPeer GetPeerByHostName(string endpoint)
    {
        return m_peers.Find(peer => peer.IsReady() && peer.m_socket != null && peer.m_socket.GetHostName() == endpoint);
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(peer => peer.m_uid == uid);
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        return m_peers.Find(peer => peer.m_rpc == rpc);
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
        {
            return null;
        }
        return m_peers.Find(peer => peer.m_server);
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_routedRpc?.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
        {
            return;
        }
        m_routedRpc?.RemovePeer(peer);
        peer.Dispose();
    }

    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
        {
            return;
        }
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
    }

    public void SendAdminList()
    {
        ZPackage pkg = new ZPackage();
        List<string> admins = GetAdminList();
        pkg.Write(admins.Count);
        foreach (string admin in admins)
        {
            pkg.Write(admin);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                peer.m_rpc.Invoke("AdminList", pkg);
            }
        }
    }

    public void RPC_AdminList(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_adminList?.Add(pkg.ReadString());
        }
    }

    public List<ZDO> GetAllCharacterZDOS()
    {
        List<ZDO> characters = new List<ZDO>();
        ZDO own = m_zdoMan != null ? m_zdoMan.GetZDO(m_characterID) : null;
        if (own != null)
        {
            characters.Add(own);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = peer.IsReady() && m_zdoMan != null ? m_zdoMan.GetZDO(peer.m_characterID) : null;
            if (zdo != null)
            {
                characters.Add(zdo);
            }
        }
        return characters;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public void SetNetTime(double time)
    {
        m_netTime = time;
    }

    /// <summary>
    /// Every value is zero in this stub, with no connection to measure.
    /// </summary>
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = 0f;
        remoteQuality = 0f;
        ping = 0;
        outByteSec = 0f;
        inByteSec = 0f;
    }

    /// <summary>
    /// saveOtherPlayerProfiles and waitForNextFrame are ignored in this stub, and SaveWorld writes
    /// the world file in one pass whatever sync says.
    /// </summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        SaveWorld(sync);
        if (Game.instance != null)
        {
            Game.instance.SavePlayerProfile(true);
        }
    }

    public void SaveWorldAndPlayerProfiles()
    {
        Save(true, true);
    }

    public void SaveWorld(bool sync)
    {
        if (!m_isServer || m_world == null || m_zdoMan == null)
        {
            return;
        }
        m_saving = true;
        try
        {
            m_zdoMan.PrepareSave();
            Directory.CreateDirectory(Path.GetDirectoryName(m_world.GetDBPath()));
            using (FileStream stream = File.Create(m_world.GetDBPath()))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(1);
                writer.Write(m_netTime);
                m_zdoMan.SaveAsync(writer);
                ZoneSystem.instance?.SaveGlobalKeys(writer);
            }
            m_world.SaveWorldFWLData(DateTime.Now);
        }
        finally
        {
            m_saving = false;
        }
    }

    public void LoadWorld()
    {
        if (m_world == null || m_zdoMan == null || !File.Exists(m_world.GetDBPath()))
        {
            return;
        }
        using (FileStream stream = File.OpenRead(m_world.GetDBPath()))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            int version = reader.ReadInt32();
            m_netTime = reader.ReadDouble();
            m_zdoMan.Load(reader, version);
            ZoneSystem.instance?.LoadGlobalKeys(reader);
        }
    }

    public void Shutdown(bool save = true)
    {
        if (save && m_isServer)
        {
            SaveWorld(true);
        }
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers))
        {
            Disconnect(peer);
        }
        ZNetScene.instance?.Shutdown();
        m_zdoMan?.ShutDown();
        m_haveStoped = true;
    }
}
