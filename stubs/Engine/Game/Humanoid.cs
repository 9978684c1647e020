// Stand-in for the game's Humanoid (a character that carries and equips items): only the members the
// plug-in uses, doing the plain state change.
public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null) item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
}
