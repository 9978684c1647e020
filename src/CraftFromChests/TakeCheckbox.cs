/*
 * Adds a checkbox to chest windows; ticking it off sets the flag the chest rules block on, so
 * taking skips that chest. One box is built lazily and refreshed when the inventory opens or the
 * setting changes, updated every frame while visible, and destroyed with the scene.
 */
using System;
using ZaltaVio;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFromChests
{
    /// <summary>
    /// "Crafting takes from it": the switch on the chest's own title, since the player decides whether a chest
    /// has stuff to spare. Crafting, building, filling fires and the auto stations leave an unticked chest
    /// alone. Store Nearby still fills it; the box only decides about taking.
    /// </summary>
    internal static class TakeCheckbox
    {
        private const string Tooltip = "<color=yellow>Ticked</color> (normal): crafting, building, filling fires and stations, the auto stations and replanting may take materials from this chest.\n" +
                                       "<color=yellow>Unticked</color>: they leave it alone.\n\n" +
                                       "Store Nearby can still put things into it (that is the other box).";

        private static ChestCheckbox _box;
        /// <summary>
        /// Built on first use; Clear nulls it, so the next use builds a fresh one for the new
        /// scene.
        /// </summary>
        private static ChestCheckbox Box => _box ?? (_box = new ChestCheckbox(
            ChestCheckbox.TakeName, SolveRa.ChestFlags.NoTake, "Crafting", "Crafting takes from it", Tooltip));

        /// <summary>The scene is gone; the box goes with it.</summary>
        internal static void Clear()
        {
            _box?.Destroy();
            _box = null;
        }

        /// <summary>Hot-toggle: the window that is open now, not the next one.</summary>
        internal static void SettingChanged(object sender, EventArgs e)
        {
            // With no inventory window there is nothing to refresh; Shown handles the next
            // opening.
            if (InventoryGui.instance != null)
            {
                Box.Refresh(InventoryGui.instance, Plugin.ShowCheckbox.Value);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        private static void Shown(InventoryGui __instance)
        {
            Box.Refresh(__instance, Plugin.ShowCheckbox.Value);
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void Updated(InventoryGui __instance)
        {
            // Per-frame work happens only while the inventory is visible.
            if (InventoryGui.IsVisible())
            {
                Box.Update(__instance, Plugin.ShowCheckbox.Value);
            }
        }
    }
}
