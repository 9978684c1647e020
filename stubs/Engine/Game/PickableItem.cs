// Stand-in for the game's PickableItem: an item lying in the world to pick up, fixed or one of several.
using System;
using UnityEngine;

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];

    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
    }
}
