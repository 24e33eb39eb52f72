// The game's plain stand-in: ZDOConnectionHashData, a connection saved as its type and a hash shared by both ends.
public partial class ZDOConnectionHashData
{
    public ZDOExtraData.ConnectionType m_type;
    public int m_hash;

    public ZDOConnectionHashData(ZDOExtraData.ConnectionType type, int hash)
    {
        m_type = type;
        m_hash = hash;
    }
}
