// Not a game type: the plain behaviour the stand-ins of the game's stations share (CookingStation, Smelter,
// Fermenter, Fireplace, Beehive, SapCollector, ResourceRoot), written once.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class Stations
{
    // The station's ZNetView, added when it has none.
    internal static ZNetView View(Component station)
    {
        var view = station.GetComponent<ZNetView>();
        return view != null ? view : station.gameObject.AddComponent<ZNetView>();
    }

    // Seconds of ZNet time since the ticks kept under key, which move on to now.
    internal static double Elapsed(ZDO zdo, string key)
    {
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(key, now);
        zdo.Set(key, now);
        return TimeSpan.FromTicks(now - last).TotalSeconds;
    }

    // The first item in the inventory that one of the inputs is.
    internal static ItemDrop.ItemData FirstCarried(Inventory inventory, IEnumerable<ItemDrop> inputs)
    {
        foreach (var from in inputs)
        {
            if (from == null) continue;
            var item = inventory.GetItem(from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    internal static bool Takes(IEnumerable<ItemDrop> inputs, string itemName)
    {
        foreach (var from in inputs)
            if (from != null && from.gameObject.name == itemName) return true;
        return false;
    }

    // A fuel switch pressed: one fuel from the user's inventory, while the station has room for it.
    internal static bool FuelSwitch(ZNetView view, ItemDrop fuelItem, int maxFuel, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (view.GetZDO().GetFloat(ZDOVars.s_fuel) > maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        view.InvokeRPC("RPC_AddFuel");
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        return true;
    }

    internal static string FuelHover(string name, ItemDrop fuelItem, float fuel, int maxFuel)
    {
        return name + " (" + fuelItem.m_itemData.m_shared.m_name + " " + Mathf.CeilToInt(fuel) + "/" + maxFuel + ")\n[$KEY_Use] $piece_smelter_add";
    }

    // Adds that much fuel.
    internal static void AddFuel(ZNetView view, float amount)
    {
        var zdo = view.GetZDO();
        zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) + amount);
    }

    // Drops count of the item at the point and empties the level.
    internal static void Extract(ZNetView view, ItemDrop item, int count, Transform at)
    {
        for (int i = 0; i < count; i++) UnityEngine.Object.Instantiate(item.gameObject, at.position, Quaternion.identity);
        view.GetZDO().Set(ZDOVars.s_level, 0);
    }
}
