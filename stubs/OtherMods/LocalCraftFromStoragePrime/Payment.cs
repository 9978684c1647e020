// Replaces Local Craft From Storage Prime's payment of a craft: its own prefix on InventoryGui.DoCrafting
// calls PaymentAction.Craft, which moves what the player's bag lacks of the recipe from the containers in
// range into the bag, so the game's own crafting then pays from the bag as usual.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace LocalCraftFromStoragePrime
{
    public static class PaymentAction
    {
        // True when paid or nothing was needed (or the containers cannot cover it either: the game's
        // own check then refuses); false stops the craft when the bag has no room for the materials.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Craft(InventoryGui gui, Player player)
        {
            RuntimeSettings settings = Plugin.Settings;
            Recipe recipe = gui != null ? gui.m_craftRecipe : null;
            if (settings == null || !settings.Enabled || player == null || recipe == null || recipe.m_resources == null || player.NoCostCheat())
            {
                return true;
            }
            int quality = gui.m_craftUpgradeItem != null ? gui.m_craftUpgradeItem.m_quality + 1 : 1;
            int multiplier = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
            Inventory bag = player.GetInventory();
            CraftingStation station = player.GetCurrentCraftingStation();
            MaterialLinkContext context = new MaterialLinkContext(LinkMode.Payment, player, station, recipe, null, null, station != null);
            List<Inventory> sources = LinkedMaterialCounts.LoadCountingInventories(context);

            Dictionary<string, int> missing = new Dictionary<string, int>();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null)
                {
                    continue;
                }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                missing.TryGetValue(name, out int need);
                missing[name] = need + req.GetAmount(quality) * multiplier;
            }
            List<KeyValuePair<string, int>> plan = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<string, int> need in missing)
            {
                int lack = need.Value - bag.CountItems(need.Key);
                if (lack <= 0)
                {
                    continue;
                }
                if (Storage.Count(sources, need.Key, -1, true, lack) < lack)
                {
                    return true;
                }
                plan.Add(new KeyValuePair<string, int>(need.Key, lack));
            }
            foreach (KeyValuePair<string, int> take in plan)
            {
                if (Storage.MoveTo(bag, sources, take.Key, take.Value) < take.Value)
                {
                    player.Message(MessageHud.MessageType.Center, "$inventory_full");
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftingHook
    {
        [HarmonyPrefix]
        private static bool Pay(InventoryGui __instance, Player player)
        {
            return PaymentAction.Craft(__instance, player);
        }
    }
}
