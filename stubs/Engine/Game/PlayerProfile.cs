// Stand-in for the game's PlayerProfile (the saved character): only the members the plug-in uses.
public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(string name = "Player", long playerID = 1L)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
}
