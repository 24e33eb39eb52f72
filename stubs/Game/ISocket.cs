// The game's plain stand-in: ISocket, a peer's connection, and ZLoopbackSocket, the one this single-machine world uses.
public partial interface ISocket
{
    bool IsConnected();
    string GetHostName();
    string GetEndPointString();
    int GetSendQueueSize();
    void Close();
}

public partial class ZLoopbackSocket : ISocket
{
    public string m_hostName;
    public bool m_connected = true;

    public ZLoopbackSocket(string hostName)
    {
        m_hostName = hostName;
    }

    public bool IsConnected() => m_connected;

    public string GetHostName() => m_hostName;

    public string GetEndPointString() => m_hostName;

    public int GetSendQueueSize() => 0;

    public void Close()
    {
        m_connected = false;
    }
}
