// Stand-in for the game's PlayerProfile (the saved character): only the members the plug-in uses.
public class PlayerProfile
{
    private readonly long m_playerID;
    private readonly string m_playerName;

    public PlayerProfile(string name = "Player", long playerID = 1L)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;

    public string GetName() => m_playerName;
}
