// Stand-in for the game's SimulationDistance: how many zone rings around a zone a search covers.
public struct SimulationDistance
{
    public int m_near;
    public int m_distant;
    public bool m_distantToo;

    public SimulationDistance(int near, int distant, bool distantToo)
    {
        m_near = near;
        m_distant = distant;
        m_distantToo = distantToo;
    }
}
