/*
 * While a counted check runs, postfixes on Inventory.CountItems and HaveItem add nearby-chest
 * totals to the local player's own inventory results. Each patched check has a prefix that pushes
 * whether it counts and raises Depth if so, and a finalizer that pops and lowers it, so nested and
 * throwing calls stay balanced. Filling raises Depth directly and sets ReadyOnly so only ready
 * chest stock counts during its click. Reset returns all of this state to zero.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZaltaVio;
using UnityEngine;

namespace CraftFromChests;

// adds nearby-chest stocks to the local player's inventory counts while a
// crafting, building or requirement display check runs.
internal static class Linking
{
    // how many counted checks are running; above zero the player's counts include the chests.
    internal static int Depth;

    // while set, only ready chest stock counts.
    internal static bool ReadyOnly;

    /// <summary>
    /// one stack per patched method, so nested checks of different kinds never pop each other's
    /// entries.
    /// </summary>
    private static readonly Stack<bool> RecipeChecks = [];
    private static readonly Stack<bool> PieceChecks = [];
    private static readonly Stack<bool> Displays = [];

    /// <summary>
    /// clears anything left by an unbalanced prefix and finalizer pair; afterwards no count
    /// includes the chests.
    /// </summary>
    internal static void Reset()
    { Depth = 0; ReadyOnly = false; RecipeChecks.Clear(); PieceChecks.Clear(); Displays.Clear(); }

    private static bool Local(Player player) => player != null && player == Player.m_localPlayer;

    // the RecycleTab plugin's recycling state, looked up once by name.
    internal static bool Recycling
    {
        get
        {
            // the lookup runs once even when it fails, so a missing plugin costs one search and
            // then always reads false.
            if (!_recyclingResolved)
            {
                _recyclingResolved = true;
                var type = AccessTools.TypeByName("RecycleTab.Plugin");
                var getter = type != null ? AccessTools.PropertyGetter(type, "Active") : null;
                if (getter != null) _recycling = AccessTools.MethodDelegate<Func<bool>>(getter);
            }
            return _recycling != null && _recycling();
        }
    }
    private static Func<bool> _recycling;
    private static bool _recyclingResolved;

    // craft menu — recipe requirement checks.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    [HarmonyPrefix]
    private static void RecipeCheck(Player __instance, bool discover)
    {
        // discovery checks, other players and recycling pass through uncounted.
        bool counted = !discover && Plugin.Crafting.Value && Local(__instance) && !Recycling;
        RecipeChecks.Push(counted);
        if (counted) ++Depth;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    [HarmonyFinalizer]
    private static void RecipeCheckDone()
    {
        if (RecipeChecks.Count > 0 && RecipeChecks.Pop()) --Depth;
    }

    // build menu — piece requirements, except the is-known check
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    [HarmonyPrefix]
    private static void PieceCheck(Player __instance, Player.RequirementMode mode)
    {
        // every requirement mode except IsKnown counts the chests.
        bool counted = Plugin.Building.Value && Local(__instance) && mode != Player.RequirementMode.IsKnown;
        PieceChecks.Push(counted);
        if (counted) ++Depth;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    [HarmonyFinalizer]
    private static void PieceCheckDone()
    {
        if (PieceChecks.Count > 0 && PieceChecks.Pop()) --Depth;
    }

    // requirement display — the greyed state reads the same counts the checks use
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyPrefix]
    private static void Display(Player player, bool craft)
    {
        // craft entries follow the crafting setting and recycling, build entries the building
        // setting.
        bool counted = Local(player) && (craft ? Plugin.Crafting.Value && !Recycling : Plugin.Building.Value);
        Displays.Push(counted);
        if (counted) ++Depth;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    [HarmonyFinalizer]
    private static void DisplayDone()
    {
        if (Displays.Count > 0 && Displays.Pop()) --Depth;
    }

    // the local player's own inventory, inside a counted check
    private static bool ForBag(Inventory inventory)
    {
        // outside a counted check, or for any inventory but the local player's, results stay
        // unchanged.
        if (Depth <= 0) return false;
        var player = Player.m_localPlayer;
        return player != null && inventory == player.m_inventory;
    }

    internal static int ChestCount(string name, int quality, bool matchWorldLevel)
    {
        var area = Plugin.Here();
        // ReadyOnly switches to CountReady, which is set while Filling lends chest fuel to a
        // click.
        return ReadyOnly ? Chests.CountReady(area, name, quality, matchWorldLevel) : Chests.Count(area, name, quality, matchWorldLevel);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    private static void Counted(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        if (!ForBag(__instance)) return;
        // 3 carried and 10 in chests makes the check see 13.
        __result += ChestCount(name, quality, matchWorldLevel);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), typeof(string), typeof(bool))]
    [HarmonyPostfix]
    private static void Has(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
    {
        // a true result stays; otherwise any chest stock of any quality makes it true.
        if (__result || !ForBag(__instance)) return;
        __result = ChestCount(name, -1, matchWorldLevel) > 0;
    }
}
