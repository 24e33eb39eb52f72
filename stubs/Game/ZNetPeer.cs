// The game's plain stand-in: ZNetPeer, another machine connected to this one (none unless the code adds them).
using System;
using UnityEngine;

public partial class ZNetPeer : IDisposable
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_publicRefPos;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public string m_playfabId = "";

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady()
    {
        return m_uid != 0L;
    }

    public Vector3 GetRefPos()
    {
        return m_refPos;
    }

    public void Dispose()
    {
        m_socket?.Close();
        m_rpc?.Dispose();
    }
}
