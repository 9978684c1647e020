// Stand-in for the game's SpawnSystem: the world's creature spawn lists.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_devDisabled;
        public Heightmap.Biome m_biome;
        public float m_spawnChance = 100f;
        public string m_requiredGlobalKey = "";
    }
}
