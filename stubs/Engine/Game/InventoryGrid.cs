// Stand-in for the game's InventoryGrid (one inventory's slots in the window): only the members the
// plug-in uses. Hover(x, y) is test-facing: it puts the pointer over a slot.
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;

    private Inventory m_inventory;
    private InventoryElement m_hovered;

    private void Awake()
    {
        if (m_elementPrefab != null) return;
        m_elementPrefab = InventoryGui.Part(transform, "Element", typeof(Image), typeof(UITooltip));
        m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab = InventoryGui.Part(transform, "Tooltip");
        m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab.SetActive(false);
        m_elementPrefab.SetActive(false);
    }

    public Inventory GetInventory() => m_inventory;

    internal void Set(Inventory inventory)
    {
        m_inventory = inventory;
        m_hovered = null;
    }

    // Test-facing: the pointer is over the slot at (x, y).
    public void Hover(int x, int y)
    {
        m_hovered = new InventoryElement { Position = new Vector2i(x, y) };
    }

    private InventoryElement GetHoveredElement() => m_hovered;
}
