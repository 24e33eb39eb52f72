// The game's plain stand-in: Game, the running world session: the local player's profile, the world's rates and
// settings, portal pairing by tag, resource collection and saving.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game s_instance;

    public static float m_saveInterval = 1800f;
    public static bool m_noMap;
    public static string m_serverOptionsSummary = "";
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_eventRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_foodRate = 1f;
    public static float m_durabilityRate = 1f;

    public GameObject m_playerPrefab;
    public GameObject m_portalPrefab;
    public float m_difficultyScaleRange = 100f;
    public float m_collectResourcesInterval = 7200f;

    [NonSerialized]
    public PlayerProfile m_playerProfile;
    [NonSerialized]
    public List<int> PortalPrefabHash = new List<int>();
    [NonSerialized]
    public float m_saveTimer;
    [NonSerialized]
    public bool m_shuttingDown;
    [NonSerialized]
    public bool m_firstSpawn = true;
    [NonSerialized]
    public bool m_requestRespawn;
    [NonSerialized]
    public bool m_queuedIntro;
    [NonSerialized]
    public float m_respawnWait;
    [NonSerialized]
    public DateTime m_lastCollectResources = DateTime.MinValue;
    [NonSerialized]
    public HashSet<ZDO> m_connectingPortals = new HashSet<ZDO>();

    public static Game instance => s_instance;

    public void Awake()
    {
        s_instance = this;
        if (m_portalPrefab != null)
        {
            PortalPrefabHash.Add(m_portalPrefab.name.GetStableHashCode());
        }
        if (!PortalPrefabHash.Contains("portal_wood".GetStableHashCode()))
        {
            PortalPrefabHash.Add("portal_wood".GetStableHashCode());
        }
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<string, Vector3, string, int, bool>("DiscoverClosestLocation", RPC_DiscoverClosestLocation);
            ZRoutedRpc.instance.Register<string, int, Vector3>("DiscoverLocationResponse", RPC_DiscoverLocationResponse);
        }
    }

    public void Start()
    {
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void OnApplicationQuit()
    {
        Shutdown();
    }

    public void Update()
    {
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer > m_saveInterval)
        {
            m_saveTimer = 0f;
            SavePlayerProfile(false);
            ZNet.instance?.Save(false);
        }
        CollectResourcesCheckPeriodic();
        UpdateRespawn(Time.deltaTime);
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    /// <summary>
    /// Both flags are ignored here; the game stores the logout point when setLogoutPoint is set.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool waitForNextFrame = false)
    {
        if (m_playerProfile == null)
        {
            return;
        }
        if (Player.m_localPlayer != null)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        }
        m_playerProfile.Save();
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool saveImmediately = false)
    {
        if (m_playerProfile == null || m_playerProfile.m_playerStats == null || m_playerProfile.m_playerStats.Length == 0 || m_playerProfile.m_playerStats[0] == null)
        {
            return;
        }
        Dictionary<PlayerStatType, float> stats = m_playerProfile.m_playerStats[0].m_stats;
        stats.TryGetValue(stat, out float value);
        stats[stat] = value + amount;
    }

    public bool IsShuttingDown()
    {
        return m_shuttingDown;
    }

    /// <summary>
    /// changeToStartScene is ignored here; the game returns to the start scene.
    /// </summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown)
        {
            return;
        }
        Shutdown(save);
    }

    public void Shutdown(bool save = true)
    {
        if (m_shuttingDown)
        {
            return;
        }
        m_shuttingDown = true;
        if (save)
        {
            SavePlayerProfile(true);
        }
        if (ZNet.instance != null)
        {
            ZNet.instance.Shutdown(save);
        }
    }

    /// <summary>
    /// Sets the time scale at once, ignoring transitionSec, unlike the game, which fades to it.
    /// </summary>
    public static void FadeTimeScale(float timeScale = 0f, float transitionSec = 0f)
    {
        Time.timeScale = timeScale;
    }

    public void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn)
        {
            return;
        }
        m_respawnWait -= dt;
        if (m_respawnWait > 0f)
        {
            return;
        }
        if (FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt))
        {
            m_requestRespawn = false;
            SpawnPlayer(point, m_firstSpawn && !usedLogoutPoint);
        }
    }

    /// <summary>
    /// Always succeeds at once, at the profile's custom spawn point or the origin, unlike the game,
    /// which tries the logout point, a bed or the start location and waits for the area to load.
    /// </summary>
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        point = Vector3.zero;
        if (m_playerProfile != null && m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
        }
        return true;
    }

    public Player SpawnPlayer(Vector3 spawnPoint, bool spawnValkyrie = false)
    {
        m_firstSpawn = false;
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.transform.position = spawnPoint;
            return Player.m_localPlayer;
        }
        if (m_playerPrefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        // The local player: it becomes Player.m_localPlayer, takes its id, name and saved state from the profile,
        // then the network learns which character is the local one.
        if (player != null)
        {
            Player.m_localPlayer = player;
            if (m_playerProfile != null)
            {
                m_playerProfile.LoadPlayerData(player);
            }
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (ZNet.instance != null && view != null && view.IsValid())
        {
            ZNet.instance.SetCharacterID(view.GetZDO().m_uid);
            ZNet.instance.SetReferencePosition(spawnPoint);
        }
        if (player != null)
        {
            player.OnSpawned(spawnValkyrie);
        }
        return player;
    }

    public void CollectResourcesCheckPeriodic()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        DateTime now = ZNet.instance.GetTime();
        if (m_lastCollectResources == DateTime.MinValue)
        {
            m_lastCollectResources = now;
            return;
        }
        if ((now - m_lastCollectResources).TotalSeconds > m_collectResourcesInterval)
        {
            m_lastCollectResources = now;
            CollectResources(false);
        }
    }

    /// <summary>
    /// Only runs the garbage collector here; the game also unloads unused assets and can show a
    /// message.
    /// </summary>
    public void CollectResources(bool displayMessage = false)
    {
        GC.Collect();
    }

    public bool IsCurrentlyConnectingPortal(ZDO zdo)
    {
        return m_connectingPortals.Contains(zdo);
    }

    public void ConnectPortals()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO zdo in portals)
        {
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            if (!target.IsNone())
            {
                ZDO other = ZDOMan.instance.GetZDO(target);
                if (other == null || other.GetString(ZDOVars.s_tag, "") != tag)
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.UpdateConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                }
            }
        }
        foreach (ZDO zdo in portals)
        {
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
            {
                continue;
            }
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            ZDO other = FindRandomUnconnectedPortal(portals, zdo, tag);
            if (other != null)
            {
                m_connectingPortals.Add(zdo);
                zdo.SetOwner(ZDOMan.GetSessionID());
                other.SetOwner(ZDOMan.GetSessionID());
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
                other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
                m_connectingPortals.Remove(zdo);
            }
        }
    }

    public void ClearCurrentlyConnectingPortals()
    {
        m_connectingPortals.Clear();
    }

    public void AddToCurrentlyConnectingPortals(ZDO portalA, ZDO portalB)
    {
        m_connectingPortals.Add(portalA);
        m_connectingPortals.Add(portalB);
    }

    // Points the portal's connection at the target (ZDOID.None disconnects it), taking ownership first when asked.
    public void SetConnection(ZDO portal, ZDOID target, bool updateOwnership)
    {
        if (updateOwnership)
        {
            portal.SetOwner(ZDOMan.GetSessionID());
        }
        portal.UpdateConnection(ZDOExtraData.ConnectionType.Portal, target);
    }

    /// <summary>
    /// Gives the first match in list order, not a random one as the game does.
    /// </summary>
    public ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        foreach (ZDO zdo in portals)
        {
            if (zdo != skip && zdo.GetString(ZDOVars.s_tag, "") == tag && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
            {
                return zdo;
            }
        }
        return null;
    }

    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverClosestLocation", name, point, pinName, pinType, discoverAll);
        }
        else
        {
            RPC_DiscoverClosestLocation(ZNet.GetUID(), name, point, pinName, pinType, discoverAll);
        }
    }

    /// <summary>The server finds the nearest instance and sends its place back to the asker as a pin.</summary>
    public void RPC_DiscoverClosestLocation(long sender, string name, Vector3 point, string pinName, int pinType, bool discoverAll)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation(name, point, out ZoneSystem.LocationInstance closest))
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "DiscoverLocationResponse", pinName, pinType, closest.m_position);
            }
            else
            {
                RPC_DiscoverLocationResponse(sender, pinName, pinType, closest.m_position);
            }
        }
    }

    public void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 position)
    {
        if (Minimap.instance != null)
        {
            Minimap.instance.AddPin(position, (Minimap.PinType)pinType, pinName, true, false);
        }
    }

    /// <summary>
    /// Gives the amount unchanged here, unlike the game, which scales drops by the world's resource
    /// rate.
    /// </summary>
    public int ScaleDrops(GameObject drop, int amount)
    {
        return amount;
    }

    public int ScaleDrops(ItemDrop.ItemData data, int amount)
    {
        return amount;
    }

    public int ScaleDrops(GameObject drop, int min, int max)
    {
        return UnityEngine.Random.Range(min, max);
    }

    /// <summary>
    /// Always 1 here, unlike the game, which scales damage by the number of players within the
    /// difficulty scale range.
    /// </summary>
    public float GetDifficultyDamageScalePlayer(Vector3 pos)
    {
        return 1f;
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 pos)
    {
        return 1f;
    }
}
