// Stand-in for the game's Game (the running session): only the members the plug-in uses.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // The world's difficulty level; items made below it count as older.
    public static int m_worldLevel;

    // How much of every drop the world gives (1 = normal).
    public static float m_resourceRate = 1f;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // The amount of a drop after the world's resource rate, never below 1 for a positive amount.
    public int ScaleDrops(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0) return amount;
        return Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate));
    }
}
