// Stand-in for the game's ZDOMan: the local session id and every ZDO made so far, loaded or not,
// found by zone.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly long s_sessionID = 1L;
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(prefab, position, s_sessionID);
        m_objects.Add(zdo);
        return zdo;
    }

    // The ZDOs in the zones within area.m_near of the given zone (with m_distantToo, the next m_distant rings go to the second list).
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objects)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            int d = Mathf.Max(Mathf.Abs(zone.x - sector.x), Mathf.Abs(zone.y - sector.y));
            if (d <= area.m_near) sectorObjects.Add(zdo);
            else if (area.m_distantToo && distantSectorObjects != null && d <= area.m_near + area.m_distant) distantSectorObjects.Add(zdo);
        }
    }
}
