// Stand-in for the game's VariantDialog (the pick-a-style window): Setup opens it for an item; Select
// (test-facing, what clicking a style does) closes it and reports the style picked.
using System;
using UnityEngine;

public class VariantDialog : MonoBehaviour
{
    public Action<int> m_selected;

    private ItemDrop.ItemData m_item;

    public void Setup(ItemDrop.ItemData item)
    {
        m_item = item;
        gameObject.SetActive(true);
    }

    public void Select(int index)
    {
        if (m_item == null || index < 0 || index >= Math.Max(1, m_item.m_shared.m_variants)) return;
        m_item = null;
        gameObject.SetActive(false);
        m_selected?.Invoke(index);
    }
}
