// The game's plain stand-in: ZRoutedRpc, RPCs routed by peer id (and to a ZDO's view). This machine is the server of
// a single-player world, so a call to everybody or to this machine runs the registered handler here at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRoutedRpc
{
    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO = ZDOID.None;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
        public object[] m_arguments = Array.Empty<object>();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public const long Everybody = 0L;

    public static ZRoutedRpc s_instance;

    public Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_server;
    public long m_id;
    public int m_rpcMsgID = 1;
    public Action<long> m_onNewPeer;

    public static ZRoutedRpc instance => s_instance;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    public void SetUID(long uid)
    {
        m_id = uid;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register(string name, Action<long, ZPackage> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    private void Add(string name, Delegate f)
    {
        m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_msgID = m_id + m_rpcMsgID++;
        data.m_senderPeerID = m_id != 0L ? m_id : ZNet.GetUID();
        data.m_targetPeerID = targetPeerID;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        // This stub keeps the caller's objects, so a local handler receives them directly instead
        // of reading them back from the package as the game does.
        data.m_arguments = parameters ?? Array.Empty<object>();
        data.m_parameters = new ZPackage();
        ZRpc.Serialize(data.m_arguments, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        long self = data.m_senderPeerID;
        // This stub handles the call here and sends it straight to matching peers; in the game a
        // client sends every routed call to the server, which passes it on.
        if (targetPeerID == self || targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
        }
        if (targetPeerID != self)
        {
            RouteRPC(data);
        }
    }

    public void RouteRPC(RoutedRPCData rpcData)
    {
        ZPackage pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady() && (rpcData.m_targetPeerID == Everybody || rpcData.m_targetPeerID == peer.m_uid))
            {
                peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
    }

    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        // A call meant for another peer is dropped in this stub; the game's server forwards it.
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
        }
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethod method))
            {
                method.Invoke(data.m_senderPeerID, ArgumentsFor(method, data));
            }
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
        ZNetView view = ZNetView.FindView(zdo);
        if (view != null)
        {
            view.HandleRoutedRPC(data);
        }
    }

    // A call that came through a package (from a peer) carries its arguments in m_parameters only.
    public static object[] ArgumentsFor(RoutedMethod method, RoutedRPCData data)
    {
        if (data.m_arguments.Length == 0 && method.m_argumentTypes.Length > 0 && data.m_parameters.Size() > 0)
        {
            data.m_parameters.SetPos(0);
            data.m_arguments = method.ReadArguments(data.m_parameters);
        }
        return data.m_arguments;
    }

    private long GetServerPeerID()
    {
        if (m_server)
        {
            return m_id != 0L ? m_id : ZNet.GetUID();
        }
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : Everybody;
    }
}
