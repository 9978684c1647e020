// Stand-in for the game's Container (a chest): its inventory, privacy and in-use state, saved to its ZDO
// on every change, and the open request / answer RPCs.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;

    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse;
    public uint m_lastRevision;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (m_nview == null) m_nview = gameObject.AddComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    // Marks the chest open (or closed) here and in its ZDO.
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // Public chests are open to all; a private or group chest only to its builder.
    public bool CheckAccess(long playerID)
    {
        return m_privacy == PrivacySetting.Public || (m_piece != null && m_piece.GetCreator() == playerID);
    }

    private void OnContainerChanged()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) Save();
    }

    // Writes the inventory into the ZDO: the item count, and the data revision moves on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var zdo = m_nview.GetZDO();
        zdo.Set("items", m_inventory.GetAllItems().Count);
        m_lastRevision = zdo.DataRevision;
    }

    // Reads the ZDO's data: the inventory object is shared in this one process, so reading is
    // taking note of the revision read.
    public void Load()
    {
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    // The owner's answer: grants the chest (and its ownership) to the asker unless it is open or not theirs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !m_inUse && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
    }

    // On the asker: a granted request opens the chest in the inventory window.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null || InventoryGui.instance == null) return;
        InventoryGui.instance.Show(this);
    }
}
