// The game's plain stand-in: SimulationDistance, how many zones around a zone count as near (and as distant).
public partial struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea = 0, bool includeDistant = false)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}
