// Stand-in for the game's Fermenter: one base at a time ("content" = the base's stable name hash,
// "startTime" = ZNet ticks), ready after m_fermentationDuration under a roof, then tapped for its product.
// There is no world geometry: the roof and exposure are the fields as set; UpdateCover applies them
// (a fermenting barrel without cover starts over).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_tapEffects = new EffectList();

    public ZNetView m_nview;
    public bool m_hasRoof = true;
    public bool m_exposed;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = Stations.View(this);
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateCover(Time.deltaTime, false);
    }

    public Status GetStatus()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_content) == 0) return Status.Empty;
        if (m_exposed || !m_hasRoof) return Status.Exposed;
        long start = zdo.GetLong(ZDOVars.s_startTime);
        if (start != 0 && ZNet.instance != null && (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > m_fermentationDuration)
            return Status.Ready;
        return Status.Fermenting;
    }

    // Applies the cover: a barrel that is fermenting without a roof, or exposed, starts its time over.
    public void UpdateCover(float dt, bool forceUpdate)
    {
        if (ZNet.instance == null || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_content) != 0 && (m_exposed || !m_hasRoof))
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
        => Stations.FirstCarried(inventory, m_conversion.Select(c => c.m_from));

    // Empty: puts in a base the user carries (under a roof); ready: taps it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position)) return false;
        Status status = GetStatus();
        if (status == Status.Ready)
        {
            m_nview.InvokeRPC("RPC_Tap");
            return true;
        }
        if (status != Status.Empty) return false;
        UpdateCover(0f, true);
        if (m_exposed || !m_hasRoof)
        {
            user.Message(MessageHud.MessageType.Center, "$piece_fermenter_exposed");
            return false;
        }
        var item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), item.m_cheated);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state;
        switch (GetStatus())
        {
            case Status.Empty: state = "$piece_fermenter_empty"; break;
            case Status.Exposed: state = "$piece_fermenter_exposed"; break;
            case Status.Ready: state = "$piece_fermenter_ready"; break;
            default: state = "$piece_fermenter_fermenting"; break;
        }
        return m_name + " ( " + state + " )\n[$KEY_Use] $piece_use";
    }

    // Fills an empty fermenter with the base of that name hash.
    public void RPC_AddItem(long sender, int itemHash, bool cheated)
    {
        if (GetStatus() != Status.Empty || Conversion(itemHash) == null) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_content, itemHash);
        zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        zdo.Set(ZDOVars.s_cheatedQueued, cheated);
    }

    // Empties a ready fermenter: its product drops at the output point.
    public void RPC_Tap(long sender)
    {
        if (GetStatus() != Status.Ready) return;
        var zdo = m_nview.GetZDO();
        var conversion = Conversion(zdo.GetInt(ZDOVars.s_content));
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        zdo.Set(ZDOVars.s_cheatedQueued, false);
        if (conversion?.m_to == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        for (int i = 0; i < conversion.m_producedItems; i++) Instantiate(conversion.m_to.gameObject, at.position, at.rotation);
        m_tapEffects.Create(transform.position, transform.rotation);
    }

    private ItemConversion Conversion(int itemHash)
    {
        foreach (var c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == itemHash) return c;
        return null;
    }
}
