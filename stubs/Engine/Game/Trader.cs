// Stand-in for the game's Trader: the goods a trader sells and the world key each waits for.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public string m_requiredGlobalKey = "";
    }
}
