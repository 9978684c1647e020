/*
 * Lets clicks on fireplaces, kilns, smelters, cooking stations and fermenters draw on nearby
 * chests. For a plain fuel click with no fuel carried, Begin raises Depth and Linking.Depth and
 * sets Linking.ReadyOnly, so the vanilla method's own inventory checks see ready chest stock; each
 * such prefix pushes onto Fills and its finalizer calls End, which undoes the raise only for a
 * true entry. Modified fuel clicks go through FillUp, which uses the player's stock first, takes
 * the rest from the chests and sends one add RPC per unit, skipping the vanilla method. The
 * smelter, cooking station and fermenter prefixes take from chests directly, and when nothing can
 * be taken they call Chests.Ask and tell the player to try again.
 */
using System.Collections.Generic;
using ZaltaVio;
using HarmonyLib;
using UnityEngine;

namespace CraftFromChests;

// the station clicks that use nearby chests as a fuel or ingredient source:
// alt or shift fills a fireplace to its maximum and shift fills a kiln or smelter,
// pulling the missing fuel or ore from nearby chests; a click with nothing to add
// from the player's inventory takes from the chests instead.
internal static class Filling
{
    // raised while a station adds fuel that only the chests hold.
    internal static int Depth;

    // the station features, for the local player only.
    private static bool On(Humanoid user) =>
        Plugin.Stations.Value && user != null && user == Player.m_localPlayer;

    // the shift modifier, the left or right shift both work.
    private static bool Shift => Plugin.ShiftFill.Value
        && (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift));

    // the display name of an item token.
    private static string Named(string token) =>
        Localization.instance != null ? Localization.instance.Localize(token) : token;

    // with no fuel carried, ready chest stock counts as the player's own for the click.
    private static bool Begin(Humanoid user, ItemDrop fuel)
    {
        // returns true only when it raised the depths; the caller pushes that result so End undoes
        // exactly this raise.
        if (!On(user) || fuel == null) return false;
        string name = fuel.m_itemData.m_shared.m_name;
        // the player's own stocks go first
        if (Plugin.Own(user.GetInventory(), name, -1, matchWorldLevel: true) > 0) return false;
        var area = Plugin.Here();
        // ready stock lets this very click go through vanilla; stock that is counted but not ready
        // can only be asked for.
        if (Chests.CountReady(area, name, -1, true) > 0)
        {
            ++Depth;
            ++Linking.Depth;
            Linking.ReadyOnly = true;
            return true;
        }
        // the Ask runs only when some chest holds the fuel; either way Begin returns false, so
        // vanilla runs with no chest counts added.
        if (Chests.Count(area, name, -1, true) > 0 && Chests.Ask(area, name, 1, -1, true))
            Plugin.Say($"Getting {Named(name)} from a chest: try again");
        return false;
    }

    private static void End()
    {
        // one pop per finalizer; the Count guard keeps an empty stack from throwing, and ReadyOnly
        // is cleared together with both depths.
        if (Fills.Count > 0 && Fills.Pop()) { --Depth; --Linking.Depth; Linking.ReadyOnly = false; }
    }

    // fills the room: the personal supply first, then the chests fill the gap.
    private static bool FillUp(Humanoid user, ItemDrop fuel, int room, System.Action<int> add, ref bool result)
    {
        // returns whether the click was handled. True means the caller skips vanilla with result
        // already set; false means nothing changed and vanilla runs. A room of 0 or less means the
        // station is full.
        if (fuel == null || room <= 0) return false;
        string name = fuel.m_itemData.m_shared.m_name;
        var inventory = user.GetInventory();
        // the bag's share is capped at the room: with room 7 and 3 carried, 3 leave the bag and
        // Chests.Take is asked for 4; if it returns 2, 5 units are added and the message notes 2
        // from chests.
        int own = Mathf.Min(Plugin.Own(inventory, name, -1, matchWorldLevel: true), room);
        if (own > 0) inventory.RemoveItem(name, own);
        var area = Plugin.Here();
        int taken = room > own ? Chests.Take(area, name, room - own, -1, true) : 0;
        int units = own + taken;
        // nothing moved: with chest stock and a successful Ask the click is handled and reported
        // as failed with a retry hint; otherwise vanilla runs.
        if (units == 0)
        {
            if (Chests.Count(area, name, -1, true) == 0 || !Chests.Ask(area, name, 1, -1, true)) return false;
            Plugin.Say($"Getting {Named(name)} from a chest: try again");
            result = false;
        }
        else
        {
            // the callback sends one RPC per unit, so the station gets each unit as a separate
            // add.
            add(units);
            user.Message(MessageHud.MessageType.Center, $"$msg_added {name} x{units}" + (taken > 0 ? $" ({taken} from chests)" : ""));
            result = true;
        }
        return true;
    }

    // per call, whether its prefix raised the depth — popped by the matching finalizer.
    private static readonly Stack<bool> Fills = new();

    // fireplace: alt or shift fills to the maximum; any other click lets ready chest fuel stand in.
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    [HarmonyPrefix]
    private static bool FireStart(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // a station counts only when refillable, not infinite and with a fuel item; anything else
        // pushes false and falls through to vanilla.
        bool station = __instance.m_canRefill && !__instance.m_infiniteFuel && __instance.m_fuelItem != null;
        // held interactions are excluded, and the network view must be valid because the room
        // reads its ZDO.
        if (station && !hold && On(user) && Plugin.ShiftFill.Value && (alt || Shift) && __instance.m_nview != null && __instance.m_nview.IsValid())
        {
            Fills.Push(false); // no depth raised for this call
            // room is in whole units: max fuel rounded down minus stored fuel rounded up, so max
            // 10 with 6.3 stored gives 10 - 7 = 3 and a partial unit never overfills.
            int room = Mathf.FloorToInt(__instance.m_maxFuel) - Mathf.CeilToInt(__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
            var view = __instance.m_nview;
            // returning false skips vanilla Interact; the finalizer still runs and pops the false
            // entry pushed above.
            if (FillUp(user, __instance.m_fuelItem, room, n => { for (int i = 0; i < n; ++i) view.InvokeRPC("RPC_AddFuel"); }, ref __result)) return false;
            // FillUp did nothing, so vanilla handles the click as usual.
            return true;
        }
        // a false push for non-stations keeps every finalizer pop paired with a prefix push.
        Fills.Push(station && Begin(user, __instance.m_fuelItem));
        return true;
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    [HarmonyFinalizer]
    private static void FireDone() => End();

    // kiln fuel — shift fills to the fuel cap; any other click lets ready chest fuel stand in.
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
    [HarmonyPrefix]
    private static bool CookFuelStart(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // a null item marks the fuel switch itself rather than an item being used; shift filling
        // needs a kiln that uses fuel.
        if (item == null && On(user) && Shift && __instance.m_useFuel && __instance.m_fuelItem != null)
        {
            Fills.Push(false);
            // max 5 with 2.4 fuel stored gives 5 - 3 = 2 units of room.
            int room = __instance.m_maxFuel - Mathf.CeilToInt(__instance.GetFuel());
            var view = __instance.m_nview;
            if (FillUp(user, __instance.m_fuelItem, room, n => { for (int i = 0; i < n; ++i) view.InvokeRPC("RPC_AddFuel"); }, ref __result)) return false;
            return true;
        }
        // using an item pushes false, so only empty-handed clicks borrow chest fuel.
        Fills.Push(item == null && Begin(user, __instance.m_fuelItem));
        return true;
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
    [HarmonyFinalizer]
    private static void CookFuelDone() => End();

    // smelter fuel — vanilla adds from the personal inventory only
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    [HarmonyPrefix]
    private static bool SmelterFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // an item being used, another player, or no fuel item leaves the click to vanilla.
        if (!On(user) || item != null || __instance.m_fuelItem == null) return true;
        string name = __instance.m_fuelItem.m_itemData.m_shared.m_name;
        var inventory = user.GetInventory();
        int own = Plugin.Own(inventory, name, -1, matchWorldLevel: true);
        bool shift = Shift;
        // carrying fuel without shift: vanilla's own path
        if (own > 0 && !shift) return true;
        // a full smelter is left to vanilla.
        int space = __instance.m_maxFuel - Mathf.CeilToInt(__instance.GetFuel());
        if (space <= 0) return true;
        // a plain click adds one unit and shift fills all the space: space 8 with 3 carried takes
        // 3 from the bag and asks the chests for 5.
        int want = shift ? space : 1;
        int taken = Mathf.Min(own, want);
        if (taken > 0) inventory.RemoveItem(name, taken);
        var area = Plugin.Here();
        int added = taken + (want > taken ? Chests.Take(area, name, want - taken, -1, true) : 0);
        // nothing came from anywhere: ask the chests for one unit when some chest has it,
        // otherwise let vanilla run.
        if (added == 0)
        {
            if (Chests.Count(area, name, -1, true) == 0 || !Chests.Ask(area, name, 1, -1, true)) return true;
            Plugin.Say($"Getting {Named(name)} from a chest: try again");
            __result = false;
            return false;
        }
        // one RPC per unit; the message shows the count only when more than one was added.
        for (int i = 0; i < added; ++i) __instance.m_nview.InvokeRPC("RPC_AddFuel");
        user.Message(MessageHud.MessageType.Center, $"$msg_added {name}" + (added > 1 ? $" x{added}" : ""));
        __result = true;
        return false;
    }

    // smelter ore — same, fetching from the chests when the carried ore runs out
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    [HarmonyPrefix]
    private static bool SmelterInput(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (!On(user) || item != null) return true;
        var inventory = user.GetInventory();
        bool shift = Shift;
        // carrying ore without shift: vanilla's own path
        if (!shift && __instance.FindCookableItem(inventory) != null) return true;
        // space is the ore cap minus the queue: cap 10 with 7 queued lets shift add 3.
        int space = __instance.m_maxOre - __instance.GetQueueSize();
        if (space <= 0) return true;
        int want = shift ? space : 1;
        int added = 0;
        string last = null;
        // own ores first
        while (added < want)
        {
            var ore = __instance.FindCookableItem(inventory);
            // the loop stops at the first ore that is missing, has no prefab, is not allowed or
            // cannot be removed, so it cannot spin on an item it fails to take.
            if (ore == null || ore.m_dropPrefab == null || !__instance.IsItemAllowed(ore.m_dropPrefab.name) || !inventory.RemoveItem(ore, 1)) break;
            __instance.m_nview.InvokeRPC("RPC_AddOre", ore.m_dropPrefab.name, ore.m_cheated);
            ++added; last = ore.m_shared.m_name;
        }
        var area = Plugin.Here();
        // after the carried ore, conversions are tried in list order, each taking as much of its
        // input as still fits; last keeps the most recent ore for the message.
        foreach (var c in __instance.m_conversion)
        {
            if (added >= want) break;
            var ore = c?.m_from; if (ore == null || !__instance.IsItemAllowed(ore.gameObject.name)) continue;
            int took = Chests.Take(area, ore.m_itemData.m_shared.m_name, want - added, -1, true);
            // chest ore is always sent as not cheated, while carried ore passes on its own flag.
            for (int i = 0; i < took; ++i) __instance.m_nview.InvokeRPC("RPC_AddOre", ore.gameObject.name, false);
            if (took > 0) { added += took; last = ore.m_itemData.m_shared.m_name; }
        }
        if (added == 0)
        {
            // ask for the first ore the chests hold
            foreach (var c in __instance.m_conversion)
            {
                var ore = c?.m_from; if (ore == null) continue;
                if (Chests.Count(area, ore.m_itemData.m_shared.m_name, -1, true) == 0) continue;
                // a failed Ask ends the search, and the click goes to vanilla.
                if (!Chests.Ask(area, ore.m_itemData.m_shared.m_name, 1, -1, true)) break;
                Plugin.Say($"Getting {Named(ore.m_itemData.m_shared.m_name)} from a chest: try again");
                __result = false;
                return false;
            }
            return true;
        }
        // the message and animation of vanilla OnAddOre
        user.Message(MessageHud.MessageType.Center, $"$msg_added {last}" + (added > 1 ? $" x{added}" : ""));
        // returning false below means vanilla OnAddOre never runs, so its timestamp and animation
        // are set here.
        __instance.m_addedOreTime = Time.time;
        if (__instance.m_addOreAnimationDuration > 0.0f) __instance.SetAnimation(true);
        __result = true;
        return false;
    }

    // a cooking station click with nothing cookable carried takes one item from the chests
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
    [HarmonyPrefix]
    private static bool CookFromChest(CookingStation __instance, Humanoid user, ref bool __result)
    {
        // a finished item to collect, or cookable food carried, leaves the click to vanilla.
        if (!On(user) || __instance.HaveDoneItem() || __instance.FindCookableItem(user.GetInventory()) != null) return true;
        // the fire, if required, must be lit and a slot must be free before anything leaves a
        // chest.
        if ((__instance.m_requireFire && !__instance.IsFireLit()) || __instance.GetFreeSlot() == -1) return true;
        var area = Plugin.Here();
        foreach (var c in __instance.m_conversion)
        {
            var ing = c?.m_from; if (ing == null || !__instance.IsItemAllowed(ing.gameObject.name)) continue;
            // Take must return exactly 1; any other result moves on to the next conversion.
            if (Chests.Take(area, ing.m_itemData.m_shared.m_name, 1, -1, true) != 1) continue;
            // the item goes by prefab name, flagged as not cheated.
            __instance.m_nview.InvokeRPC("RPC_AddItem", ing.gameObject.name, false);
            __result = true;
            return false;
        }
        // else ask for the first ingredient the chests hold
        foreach (var c in __instance.m_conversion)
        {
            var ing = c?.m_from; if (ing == null) continue;
            if (Chests.Count(area, ing.m_itemData.m_shared.m_name, -1, true) == 0) continue;
            if (!Chests.Ask(area, ing.m_itemData.m_shared.m_name, 1, -1, true)) break;
            Plugin.Say($"Getting {Named(ing.m_itemData.m_shared.m_name)} from a chest: try again");
            __result = false;
            return false;
        }
        return true;
    }

    // fermenter ingredient from a chest — same treatment
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
    [HarmonyPrefix]
    private static bool Ferment(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
    {
        // only a single, non-held click on an empty fermenter qualifies.
        if (hold || !On(user) || __instance.GetStatus() != Fermenter.Status.Empty) return true;
        if (!PrivateArea.CheckAccess(__instance.transform.position, 0.0f, false, false)) return true; // no access inside a foreign ward
        __instance.UpdateCover(0.0f, true); // refresh the cover state the roof check reads
        // a roof and no exposure are required before a chest item is spent; carried ingredients go
        // to vanilla.
        if (!__instance.m_hasRoof || __instance.m_exposed || __instance.FindCookableItem(user.GetInventory()) != null) return true;
        var area = Plugin.Here();
        foreach (var c in __instance.m_conversion)
        {
            var ing = c?.m_from; if (ing == null) continue;
            string name = ing.m_itemData.m_shared.m_name;
            if (Chests.Take(area, name, 1, -1, true) != 1) continue;
            // this RPC takes the stable hash of the prefab name, where the cooking station's takes
            // the name string.
            __instance.m_nview.InvokeRPC("RPC_AddItem", StringExtensionMethods.GetStableHashCode(ing.gameObject.name), false);
            user.Message(MessageHud.MessageType.Center, $"$msg_added {name}");
            __result = true;
            return false;
        }
        // else ask for the first ingredient the chests hold
        foreach (var c in __instance.m_conversion)
        {
            var ing = c?.m_from; if (ing == null) continue;
            if (Chests.Count(area, ing.m_itemData.m_shared.m_name, -1, true) == 0) continue;
            if (!Chests.Ask(area, ing.m_itemData.m_shared.m_name, 1, -1, true)) break;
            Plugin.Say($"Getting {Named(ing.m_itemData.m_shared.m_name)} from a chest: try again");
            __result = false;
            return false;
        }
        return true;
    }
}
