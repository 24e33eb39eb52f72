// The game's plain stand-in: ZDOConnection, a link from one networked object to another (a portal pair, a spawner's creature).
public partial class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target = ZDOID.None;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}
