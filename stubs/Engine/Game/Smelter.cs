// Stand-in for the game's Smelter (furnaces, kilns, windmills, spinning wheel...): a queue of input
// ("queued" and "item<i>" in the ZDO), fuel ("fuel"), and one product per m_secPerProduct of ZNet time
// while there is input and enough fuel. Only the members the plug-in uses, doing the plain state change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public float m_addOreAnimationDuration;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Transform m_outputPoint;
    public EffectList m_produceEffects = new EffectList();
    public Windmill m_windmill;

    public ZNetView m_nview;
    public float m_addedOreTime;
    public bool m_animating;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = Stations.View(this);
        if (m_windmill == null) m_windmill = GetComponentInParent<Windmill>();
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    private void Update()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateSmelter();
    }

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool IsItemAllowed(string itemName) => Stations.Takes(m_conversion.Select(c => c.m_from), itemName);

    // The first item in the inventory that one of the conversions takes.
    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
        => Stations.FirstCarried(inventory, m_conversion.Select(c => c.m_from));

    public void SetAnimation(bool active) => m_animating = active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindCookableItem(user.GetInventory());
        if (item == null || item.m_dropPrefab == null || !IsItemAllowed(item.m_dropPrefab.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        m_addedOreTime = Time.time;
        if (m_addOreAnimationDuration > 0f) SetAnimation(true);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
        => Stations.FuelSwitch(m_nview, m_fuelItem, m_maxFuel, user, item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre()
    {
        return m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[$KEY_Use] $piece_smelter_add";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
        => Stations.FuelHover(m_name, m_fuelItem, GetFuel(), m_maxFuel);

    // Queues one item.
    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        // This stub queues the item on any peer and takes any name. The game's RPC_AddOre acts
        // only on the ZDO's owner and ignores names that IsItemAllowed rejects.
        var zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued);
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    // Adds one fuel.
    public void RPC_AddFuel(long sender) => Stations.AddFuel(m_nview, 1f);

    // Works for the ZNet time passed since the last update (slower with a windmill in a light wind):
    // each m_secPerProduct of work turns the first queued item into its product, using m_fuelPerProduct fuel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (ZNet.instance == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        float seconds = (float)Stations.Elapsed(zdo, ZDOVars.s_startTime);
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        float work = zdo.GetFloat(ZDOVars.s_accTime) + seconds * power;
        bool usesFuel = m_fuelItem != null && m_maxFuel > 0;
        while (true)
        {
            int queued = zdo.GetInt(ZDOVars.s_queued);
            float fuel = zdo.GetFloat(ZDOVars.s_fuel);
            if (queued <= 0 || (usesFuel && fuel < m_fuelPerProduct)) { work = 0f; break; }
            if (work < m_secPerProduct) break;
            work -= m_secPerProduct;
            string ore = zdo.GetString("item0");
            for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
            zdo.Set("item" + (queued - 1), "");
            zdo.Set(ZDOVars.s_queued, queued - 1);
            if (usesFuel) zdo.Set(ZDOVars.s_fuel, fuel - m_fuelPerProduct);
            Spawn(ore, 1);
        }
        zdo.Set(ZDOVars.s_accTime, work);
    }

    // Makes the product of that input at the output point, and plays the produce effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = null;
        foreach (var c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == ore) { conversion = c; break; }
        if (conversion?.m_to == null) return;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        var made = Instantiate(conversion.m_to.gameObject, at.position, at.rotation);
        made.GetComponent<ItemDrop>().SetStack(stack);
        m_produceEffects.Create(at.position, at.rotation);
    }
}
