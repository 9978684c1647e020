// Replaces BetterSmelter (com.alan.bettersmelter): its two bulk prefixes on Smelter.OnAddFuel and
// Smelter.OnAddOre. When the user holds or carries the item, as many as fit are added at once through the
// smelter's own RPCs, and the game's single add is skipped; otherwise the game's own code runs.
// The prefix types sit in the global namespace: callers look them up by bare name.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterSmelter
{
    [BepInPlugin(Guid, "BetterSmelter", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.alan.bettersmelter";

        private void Awake()
        {
            Harmony harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.Method(typeof(Smelter), "OnAddFuel"),
                prefix: new HarmonyMethod(typeof(Smelter_OnAddFuel_BulkPatch), nameof(Smelter_OnAddFuel_BulkPatch.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Smelter), "OnAddOre"),
                prefix: new HarmonyMethod(typeof(Smelter_OnAddOre_BulkPatch), nameof(Smelter_OnAddOre_BulkPatch.Prefix)));
        }

        // The smelter's network view when it is live, else null.
        internal static ZNetView View(Smelter smelter)
        {
            ZNetView view = smelter.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view : null;
        }
    }
}

public static class Smelter_OnAddFuel_BulkPatch
{
    public static bool Prefix(Switch sw, Humanoid user, ItemDrop.ItemData item, Smelter __instance, ref bool __result)
    {
        if (user == null || __instance.m_fuelItem == null)
        {
            return true;
        }
        string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            return true;
        }
        ZNetView view = BetterSmelter.Plugin.View(__instance);
        Inventory inventory = user.GetInventory();
        if (view == null || inventory == null)
        {
            return true;
        }
        // Fuel is kept as a float; a partly burnt unit still takes its place.
        int room = __instance.m_maxFuel - Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        int n = Mathf.Min(room, inventory.CountItems(fuel));
        if (n <= 0)
        {
            return true;
        }
        inventory.RemoveItem(fuel, n);
        for (int i = 0; i < n; i++)
        {
            view.InvokeRPC("RPC_AddFuel");
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel + " x" + n);
        __result = true;
        return false;
    }
}

public static class Smelter_OnAddOre_BulkPatch
{
    public static bool Prefix(Switch sw, Humanoid user, ItemDrop.ItemData item, Smelter __instance, ref bool __result)
    {
        if (user == null)
        {
            return true;
        }
        Inventory inventory = user.GetInventory();
        ZNetView view = BetterSmelter.Plugin.View(__instance);
        if (view == null || inventory == null)
        {
            return true;
        }
        // The held item, else the first carried item the smelter converts.
        ItemDrop.ItemData ore = item ?? __instance.FindCookableItem(inventory);
        if (ore == null || ore.m_dropPrefab == null || !__instance.IsItemAllowed(ore.m_dropPrefab.name))
        {
            return true;
        }
        int room = __instance.m_maxOre - view.GetZDO().GetInt(ZDOVars.s_queued, 0);
        int n = Mathf.Min(room, inventory.CountItems(ore.m_shared.m_name));
        if (n <= 0)
        {
            return true;
        }
        string prefab = ore.m_dropPrefab.name;
        string name = ore.m_shared.m_name;
        bool cheated = ore.m_cheated;
        inventory.RemoveItem(name, n);
        for (int i = 0; i < n; i++)
        {
            view.InvokeRPC("RPC_AddOre", prefab, cheated);
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + name + " x" + n);
        __result = true;
        return false;
    }
}
