// Stand-in for the game's DropTable: the items something can drop.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }
}
