// The game's plain stand-in: ZNetScene, the table of networked prefabs (by name and name hash) and of the live
// objects standing for ZDOs in the scene.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public HashSet<ZDOID> m_hadInstance = new HashSet<ZDOID>();
    public Transform m_netSceneRoot;

    public static ZNetScene instance => s_instance;

    public void Awake()
    {
        s_instance = this;
        if (m_prefabs == null)
        {
            m_prefabs = new List<GameObject>();
        }
        if (m_nonNetViewPrefabs == null)
        {
            m_nonNetViewPrefabs = new List<GameObject>();
        }
        m_namedPrefabs = new Dictionary<int, GameObject>();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        m_netSceneRoot = new GameObject("_NetSceneRoot").transform;
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
        m_instances.Clear();
        enabled = false;
    }

    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
        m_hadInstance.Add(zdo.m_uid);
    }

    public void RemoveInstance(ZDOID uid)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (pair.Key.m_uid == uid || (pair.Value != null && pair.Value.GetZDO() == pair.Key && !pair.Key.IsValid()))
            {
                m_instances.Remove(pair.Key);
                return;
            }
        }
    }

    private void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
    }

    public bool HaveInstance(ZDO zdo)
    {
        return m_instances.ContainsKey(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        if (zdo == null)
        {
            return null;
        }
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null)
        {
            return null;
        }
        return m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject GetPrefab(string name)
    {
        return name == null ? null : GetPrefab(name.GetStableHashCode());
    }

    public bool IsPrefabZDOValid(ZDO zdo)
    {
        return zdo != null && GetPrefab(zdo.GetPrefab()) != null;
    }

    /// <summary>
    /// Always true in this stub; the game's ZNetScene reports whether the zones around the point
    /// have loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point)
    {
        return true;
    }

    /// <summary>
    /// Fixed answers in this stub and in both InActiveArea overloads below; the game compares zone
    /// distance with the active-area size.
    /// </summary>
    public bool OutsideActiveArea(Vector3 point)
    {
        return false;
    }

    public static bool InActiveArea(Vector2i zone, Vector3 refPoint)
    {
        return true;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        return true;
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    /// <summary>
    /// currentDistantObjects is ignored in this stub; the game also creates objects for distant
    /// ZDOs.
    /// </summary>
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects)
        {
            if (!HaveInstance(zdo))
            {
                m_hadInstance.Add(zdo.m_uid);
                CreateObject(zdo);
            }
        }
    }

    /// <summary>
    /// Empty in this stub, so no object is ever taken away when its ZDO leaves the near area; the
    /// game destroys such objects.
    /// </summary>
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
    }

    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    public void RPC_SpawnObject(long spawner, Vector3 pos, Quaternion rot, int prefabHash)
    {
        GameObject prefab = GetPrefab(prefabHash);
        if (prefab != null)
        {
            Object.Instantiate(prefab, pos, rot);
        }
    }

    // ZDOs that never had an object here (loaded from the world, or made with ZDOMan.CreateNewZDO) get one.
    public void Update()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        List<ZDO> missing = null;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (!m_hadInstance.Contains(zdo.m_uid) && GetPrefab(zdo.GetPrefab()) != null)
            {
                missing = missing ?? new List<ZDO>();
                missing.Add(zdo);
            }
        }
        if (missing != null)
        {
            CreateObjects(missing, null);
        }
    }
}
