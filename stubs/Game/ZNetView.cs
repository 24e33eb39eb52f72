// The game's plain stand-in: ZNetView, the component that ties a GameObject to its ZDO, registers the object's RPCs
// and invokes them (locally: this machine is the server of a single-player world).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;
    public static bool m_ghostInit;
    public static List<ZNetView> m_ghostObjects = new List<ZNetView>();
    public static Dictionary<ZDO, ZNetView> s_viewsByZDO = new Dictionary<ZDO, ZNetView>();

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    [NonSerialized]
    public ZDO m_zdo;
    [NonSerialized]
    public Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    [NonSerialized]
    public bool m_ghost;

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_zdo.Type != m_type && m_zdo.IsOwner())
            {
                m_zdo.SetType(m_type);
            }
            if (m_zdo.Distant != m_distant && m_zdo.IsOwner())
            {
                m_zdo.SetDistant(m_distant);
            }
            if (m_syncInitialScale)
            {
                Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                if (scale != Vector3.zero)
                {
                    transform.localScale = scale;
                }
            }
        }
        else
        {
            string prefabName = GetPrefabName();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefabName.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale)
            {
                SyncScale();
            }
            if (m_ghostInit)
            {
                m_ghost = true;
                m_ghostObjects.Add(this);
            }
        }
        s_viewsByZDO[m_zdo] = this;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    public static ZNetView FindView(ZDO zdo)
    {
        if (zdo == null)
        {
            return null;
        }
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view == null && s_viewsByZDO.TryGetValue(zdo, out ZNetView known) && known != null)
        {
            view = known;
        }
        return view;
    }

    public void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        if (s_viewsByZDO.TryGetValue(m_zdo, out ZNetView known) && known == this)
        {
            s_viewsByZDO.Remove(m_zdo);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo.m_uid);
        }
    }

    public static void StartGhostInit()
    {
        m_ghostInit = true;
    }

    public static void FinishGhostInit()
    {
        if (!m_ghostInit)
        {
            return;
        }
        foreach (ZNetView view in m_ghostObjects)
        {
            if (view != null && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
            }
        }
        m_ghostObjects.Clear();
        m_ghostInit = false;
    }

    public string GetPrefabName()
    {
        return Utils.GetPrefabName(gameObject);
    }

    public void SyncScale()
    {
        if (m_zdo != null)
        {
            m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (m_zdo != null && m_syncInitialScale && IsOwner())
        {
            m_zdo.Set(ZDOVars.s_scaleHash, scale);
        }
    }

    public void ResetZDO()
    {
        if (m_zdo != null && s_viewsByZDO.TryGetValue(m_zdo, out ZNetView known) && known == this)
        {
            s_viewsByZDO.Remove(m_zdo);
        }
        m_zdo = null;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register(string name, Action<long, ZPackage> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    private void Add(string name, Delegate f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
            return;
        }
        // With no ZRoutedRpc this stub runs the handler here for Everybody or this session and
        // drops other targets; the game always routes the call through ZRoutedRpc.
        if (targetID == Everybody || targetID == ZDOMan.GetSessionID())
        {
            Call(ZDOMan.GetSessionID(), method.GetStableHashCode(), parameters);
        }
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out RoutedMethod method))
        {
            method.Invoke(rpcData.m_senderPeerID, ZRoutedRpc.ArgumentsFor(method, rpcData));
        }
    }

    private void Call(long sender, int methodHash, object[] parameters)
    {
        if (m_functions.TryGetValue(methodHash, out RoutedMethod method))
        {
            method.Invoke(sender, parameters);
        }
    }
}
