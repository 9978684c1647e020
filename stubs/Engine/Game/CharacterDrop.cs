// Stand-in for the game's CharacterDrop: what a creature drops.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }
}
