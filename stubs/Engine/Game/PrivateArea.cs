// Stand-in for the game's PrivateArea (a ward): inside the radius of an active ward only its builder and
// the players it permits have access.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    public Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsPermitted(long playerID)
    {
        return (m_piece != null && m_piece.GetCreator() == playerID) || m_permitted.Contains(playerID);
    }

    // Whether the local player may act at that point (a sphere of that radius around it).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        foreach (var area in s_allAreas)
        {
            if (area == null || !area.m_enabled) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.IsPermitted(me)) return false;
        }
        return true;
    }
}
