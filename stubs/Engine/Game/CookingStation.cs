// Stand-in for the game's CookingStation (cooking station, oven, foundry): slots in the ZDO ("slot<i>" the
// item name as a string and its cook time as a float, "slotstatus<i>" 0 cooking / 1 done / 2 burnt),
// cooked by the time GetDeltaTime reports while the fire is lit; fuel ("fuel") when m_useFuel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    private const int NotDone = 0;
    private const int Done = 1;
    private const int Burnt = 2;

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 1f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public Switch m_addFuelSwitch;
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public bool m_canGiveBonusYield = true;

    public ZNetView m_nview;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = Stations.View(this);
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = OnHoverFuelSwitch;
        }
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateCooking();
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    // With fuel: while there is fuel; otherwise a burning fire within m_fireCheckRadius, when one is needed.
    public bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        if (!m_requireFire) return true;
        foreach (var fire in FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= m_fireCheckRadius) return true;
        return false;
    }

    public int GetFreeSlot()
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
            if (zdo.GetString("slot" + i) == "") return i;
        return -1;
    }

    public bool HaveDoneItem()
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
            if (zdo.GetString("slot" + i) != "" && zdo.GetInt("slotstatus" + i) != NotDone) return true;
        return false;
    }

    public bool IsItemAllowed(string itemName) => Stations.Takes(m_conversion.Select(c => c.m_from), itemName);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
        => Stations.FirstCarried(inventory, m_conversion.Select(c => c.m_from));

    // Takes a finished item off (it drops at its slot), or puts a cookable item of the user's on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem())
        {
            RemoveDoneItem();
            return true;
        }
        var item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        if (m_requireFire && !IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        if (GetFreeSlot() == -1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }

    private void RemoveDoneItem()
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string name = zdo.GetString("slot" + i);
            if (name == "" || zdo.GetInt("slotstatus" + i) == NotDone) continue;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab != null) Instantiate(prefab, m_slots[i].position + Vector3.up * 0.2f, Quaternion.identity);
            zdo.Set("slot" + i, "");
            zdo.Set("slot" + i, 0f);
            zdo.Set("slotstatus" + i, NotDone);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
        => Stations.FuelSwitch(m_nview, m_fuelItem, m_maxFuel, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverFuelSwitch()
        => Stations.FuelHover(m_name, m_fuelItem, GetFuel(), m_maxFuel);

    // Puts the item in the first free slot.
    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, 0f);
        zdo.Set("slotstatus" + slot, NotDone);
        zdo.Set(ZDOVars.s_cheatedQueued + slot, cheated);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
    }

    // Adds one fuel.
    public void RPC_AddFuel(long sender) => Stations.AddFuel(m_nview, 1f);

    // Shows the item on the slot: a child object named after it (none for "").
    public void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        Transform at = m_slots[slot];
        for (int i = at.childCount - 1; i >= 0; i--) Destroy(at.GetChild(i).gameObject);
        if (item != "") new GameObject(item).transform.SetParent(at, false);
    }

    // Seconds of ZNet time since the last call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDeltaTime()
    {
        return (float)Stations.Elapsed(m_nview.GetZDO(), ZDOVars.s_startTime);
    }

    // While the fire is lit each slot cooks on: past its cook time it turns into the product (done),
    // past twice that into the overcooked item (burnt); fuel burns while anything is on.
    private void UpdateCooking()
    {
        if (ZNet.instance == null) return;
        var zdo = m_nview.GetZDO();
        float dt = GetDeltaTime();
        if (!IsFireLit()) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string name = zdo.GetString("slot" + i);
            if (name == "") continue;
            var conversion = Conversion(name);
            float time = zdo.GetFloat("slot" + i) + dt;
            zdo.Set("slot" + i, time);
            int status = zdo.GetInt("slotstatus" + i);
            if (status == NotDone) cooking = true;
            if (conversion == null) continue;
            if (status == NotDone && conversion.m_from != null && name == conversion.m_from.gameObject.name && time > conversion.m_cookTime)
                Finish(zdo, i, conversion.m_to.gameObject.name, Done);
            else if (status == Done && m_canOvercookItems && m_overCookedItem != null && time > conversion.m_cookTime * 2f)
                Finish(zdo, i, m_overCookedItem.gameObject.name, Burnt);
        }
        if (m_useFuel && cooking) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    private void Finish(ZDO zdo, int slot, string item, int status)
    {
        zdo.Set("slot" + slot, item);
        zdo.Set("slotstatus" + slot, status);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, item);
    }

    // The conversion an item on a slot belongs to, as its input or its product.
    private ItemConversion Conversion(string item)
    {
        foreach (var c in m_conversion)
            if ((c.m_from != null && c.m_from.gameObject.name == item) || (c.m_to != null && c.m_to.gameObject.name == item)) return c;
        return null;
    }
}
