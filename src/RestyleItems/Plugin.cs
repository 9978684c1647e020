using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RestyleItems
{
    /// Hover an item in the inventory and press the restyle key to pick another of its
    /// styles in the variant dialog. This is only offered at a crafting station that can
    /// make the item.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorModule
    {
        public const String Guid = "fentetor.valheim.restyleitems";
        public const String Name = "Fentetor's Restyle Items";
        public const String Version = "1.0.2";

        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

        /// <summary>
        /// Looked up by name because the method is not public; if it is not found, the change is
        /// made but not marked.
        /// </summary>
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");

        private static ConfigEntry<KeyCode> _key;

        /// InventoryGrid.GetHoveredElement, looked up by name.
        private static MethodInfo _hovered;

        /// The item the open dialog is restyling and the inventory it is in, held while the
        /// dialog is open and cleared once a style has been chosen.
        private static ItemDrop.ItemData _pending;
        private static Inventory _pendingInventory;

        private void MigrateConfig()
        {
            // Copies the config from the earlier guid only when none exists yet under the current
            // one, so existing settings are never overwritten.
            String previous = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(previous)) return;
            File.Copy(previous, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _key = Config.Bind("General", "Restyle key", KeyCode.R, "At a station that can craft the item, hover over it in your inventory and press this key to pick another style.");
            // Without this lookup no item can be found under the pointer, so the patches are
            // skipped entirely.
            _hovered = AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
            if (_hovered == null)
            {
                Logger.LogError("Disabled, InventoryGrid.GetHoveredElement was not found.");
                return;
            }
            ModuleHarmony.PatchAll(typeof(Plugin));
            Logger.LogInfo($"Hover an item at its crafting station and press {_key.Value} to restyle it.");
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(InventoryGui __instance)
        {
            // Once the dialog has closed, its item is no longer being restyled.
            if (_pending != null && !__instance.m_variantDialog.gameObject.activeSelf) _pending = null;
            // No new restyle starts while the variant dialog is open.
            if (!InventoryGui.IsVisible() || __instance.m_variantDialog.gameObject.activeSelf) return;
            // Keeps the key from acting while the player is typing in the console, a text field or
            // the chat.
            if (!ZInput.GetKeyDown(_key.Value, true) || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance?.HasFocus() ?? false)) return;
            Player player = Player.m_localPlayer;
            Inventory inventory = __instance.m_playerGrid.GetInventory();
            ItemDrop.ItemData item = Hovered(__instance.m_playerGrid);
            // Otherwise the item hovered in an open container.
            if (item == null && ContainerGrid(__instance) != null)
            {
                inventory = ContainerGrid(__instance).GetInventory();
                item = Hovered(ContainerGrid(__instance));
            }
            // The player grid comes first; the container grid is checked only when nothing there
            // is hovered.
            if (player == null || item?.m_shared == null) return;
            if (item.m_shared.m_variants <= 1)
            {
                player.Message(MessageHud.MessageType.Center, "This item has no other styles");
                return;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            Recipe recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            CraftingStation required = recipe?.m_craftingStation;
            // An item whose recipe requires no station can be restyled at any station; the
            // comparison is by station name.
            if (station == null || recipe == null || (required != null && required.m_name != station.m_name))
            {
                player.Message(MessageHud.MessageType.Center, required != null ? $"Restyle at a {required.m_name}" : "Restyle at a crafting station");
                return;
            }
            _pending = item;
            _pendingInventory = inventory;
            // The game's handler for this dialog is intercepted below, and it sees the pending
            // item there.
            __instance.m_variantDialog.Setup(item);
        }

        /// The item under the pointer in this grid, if any.
        private static ItemDrop.ItemData Hovered(InventoryGrid grid)
        {
            if (grid == null) return null;
            InventoryElement element = _hovered.Invoke(grid, null) as InventoryElement;
            if (element == null) return null;
            return grid.GetInventory()?.GetItemAt(element.Position.x, element.Position.y);
        }

        [HarmonyPatch(typeof(InventoryGui), "OnVariantSelected")]
        [HarmonyPrefix]
        private static Boolean OnVariantSelectedPrefix(Int32 index)
        {
            ItemDrop.ItemData item = _pending;
            Inventory inventory = _pendingInventory;
            // Cleared before the checks so a stale item is never applied to a later dialog.
            _pending = null;
            _pendingInventory = null;
            // The dialog was not opened for restyling: leave it to the game.
            if (item == null) return true;
            Player player = Player.m_localPlayer;
            // Ignore an index outside the item's styles.
            if (player == null || index < 0 || index >= item.m_shared.m_variants) return false;
            // Nothing to do when the style is unchanged.
            if (item.m_variant == index) return false;
            // A worn item is unequipped and equipped again so its new style shows.
            Boolean worn = player.IsItemEquiped(item);
            if (worn) player.UnequipItem(item, false);
            item.m_variant = index;
            if (worn) player.EquipItem(item, false);
            // Mark the inventory as changed so the new style is saved.
            if (inventory != null) InventoryChanged?.Invoke(inventory, null);
            player.Message(MessageHud.MessageType.Center, "Style changed");
            return false;
        }
    }
}
