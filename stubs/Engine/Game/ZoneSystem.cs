// Stand-in for the game's ZoneSystem: zones of 64 m, the global keys set in the world, and the world's
// spawn and vegetation setup.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public const float c_ZoneSize = 64f;

    public GameObject m_zoneCtrlPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
                            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public class ZoneVegetation
    {
        public bool m_enable = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}
