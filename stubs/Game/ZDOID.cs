// The game's plain stand-in: ZDOID, the id of a networked object (the creating session's id and a serial number).
using System;

public partial struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    private long m_userID;
    private uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public ZDOID(long userID, int id)
        : this(userID, (uint)id)
    {
    }

    public long UserID => m_userID;

    public uint ID => m_id;

    public bool IsNone()
    {
        return m_userID == 0L && m_id == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return m_userID == other.m_userID && m_id == other.m_id;
    }

    public override bool Equals(object other)
    {
        return other is ZDOID id && Equals(id);
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ m_id.GetHashCode();
    }

    public int CompareTo(ZDOID other)
    {
        int byUser = m_userID.CompareTo(other.m_userID);
        return byUser != 0 ? byUser : m_id.CompareTo(other.m_id);
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return m_userID + ":" + m_id;
    }
}
