/*
 * Repairs everything a crafting station can fix when the inventory opens at it, and can charge
 * coins for each repair. Awake binds the settings and parses the per-biome price string into
 * Prices, rerunning the parse whenever the price settings change. CostOf turns an item's biome
 * tier, quality and wear into a coin price. The Show postfix repairs and pays in one pass, while
 * the RepairOneItem prefix charges the same price for the station's own button. Both patches use
 * Worn as a shared scratch list, clearing it before and after use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace AutoRepair
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("fentetor.valheim.recipesort")]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.autorepair";
        public const string Name = "Fentetor's Auto Repair";
        public const string Version = "1.0.1";

        private const string Coins = "$item_coins";
        private const string DefaultPrices = "Meadows 1, Black Forest 2, Swamp 4, Ocean 4, Mountains 6, Plains 10, Mistlands 15, Ashlands 20, Deep North 30";
        /// <summary>
        /// Indexed by the tier number from RecipeSort.Tiers; ReadPrices fills each slot by matching
        /// that tier's English name.
        /// </summary>
        private static readonly int[] Prices = new int[9];

        private static ConfigEntry<bool> _enabled, _equipped, _xp, _message, _cost, _toolsFree;
        private static ConfigEntry<string> _prices;
        private static ConfigEntry<int> _perLevel, _unknownPrice;

        /// <summary>
        /// Delegate to InventoryGui's private CanRepair, taking the GUI instance as its first
        /// argument.
        /// </summary>
        private static readonly Func<InventoryGui, ItemDrop.ItemData, bool> CanRepair = AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(InventoryGui), "CanRepair"));
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Copies the config file from the old plugin id only when the new file is missing and the
        /// old one exists, then reloads it. It runs before the Bind calls so they see the copied
        /// values.
        /// </summary>
        private void MigrateConfig()
        {
            var old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
            File.Copy(old, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _enabled = Config.Bind("General", "Enabled", true, "Opening a workbench, forge or other crafting station repairs everything that station can repair.");
            _equipped = Config.Bind("General", "Include equipped items", true, "Also repair what you are wearing and holding, not only the items in your inventory.");
            _xp = Config.Bind("General", "Crafting XP", true, "You get the same Crafting XP as repairing each item by hand.");
            _message = Config.Bind("General", "Show message", true, "Show \"Repaired 5 items\" in the middle of the screen.");
            _cost = Config.Bind("Repair cost", "Repairs cost coins", false, "Repairing costs coins from your bag: the price of the item's biome (Coins per biome), more for each quality level, times how worn it is (half worn = half the price), at least 1 coin. Tools stay free (Tools are free). When the coins run short, equipped items are repaired first. The station's own Repair button costs the same.");
            _prices = Config.Bind("Repair cost", "Coins per biome", DefaultPrices, "What fully repairing a quality 1 item of each biome costs. The biome is where its materials come from, as Recipe Sort and Search works it out (a Bronze Sword is Black Forest, a Blackmetal Axe Plains).");
            _perLevel = Config.Bind("Repair cost", "Extra per quality level (%)", 50, new ConfigDescription("Each quality level above 1 adds this much of the biome price: at 50, a quality 3 item costs twice as much.", new AcceptableValueRange<int>(0, 500)));
            _unknownPrice = Config.Bind("Repair cost", "Coins for other items", 10, new ConfigDescription("The price for items whose biome cannot be told (some items from other mods).", new AcceptableValueRange<int>(0, 1000)));
            _toolsFree = Config.Bind("Repair cost", "Tools are free", true, "Hammer, hoe, cultivator, pickaxes, fishing rods and torches are repaired for free.");
            // Quality percentage is read live in CostOf, so only these two settings need a
            // reparse.
            _prices.SettingChanged += (_, __) => ReadPrices();
            _unknownPrice.SettingChanged += (_, __) => ReadPrices();
            ReadPrices();
            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Every slot first gets the price for other items, so biomes left out of the string fall
        /// back to it.
        /// </summary>
        private static void ReadPrices()
        {
            var names = new string[Prices.Length];
            for (var i = 0; i < Prices.Length; i++)
            {
                // Names are compared without spaces and in lower case, so "black forest" and
                // "BlackForest" both match.
                names[i] = RecipeSort.Tiers.EnglishName(i).Replace(" ", "").ToLowerInvariant();
                Prices[i] = _unknownPrice.Value;
            }
            foreach (var part in (_prices.Value ?? "").Split(','))
            {
                var entry = part.Trim();
                // The last space splits name from number: in "Black Forest 2" the name is "Black
                // Forest" and the price 2. Entries with no space or a bad number are skipped.
                var space = entry.LastIndexOf(' ');
                if (space <= 0 || !int.TryParse(entry.Substring(space + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var price)) continue;
                var i = Array.IndexOf(names, entry.Substring(0, space).Replace(" ", "").ToLowerInvariant());
                // Unknown names are ignored, negative prices become 0, and a later entry for the
                // same biome overwrites an earlier one.
                if (i >= 0) Prices[i] = Math.Max(0, price);
            }
        }

        private static bool IsTool(ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
                || shared.m_skillType == Skills.SkillType.Pickaxes || shared.m_skillType == Skills.SkillType.Fishing;
        }

        /// <summary>
        /// Returns 0 when costs are off, with no player or item, under the no-cost cheat, or for a
        /// free tool. Otherwise it is biome price × quality factor × worn fraction, rounded up, at
        /// least 1.
        /// </summary>
        private static int CostOf(Player player, ItemDrop.ItemData item)
        {
            if (!_cost.Value || player == null || player.NoCostCheat() || item == null) return 0;
            if (_toolsFree.Value && IsTool(item)) return 0;

            var biome = RecipeSort.Tiers.Of(item.m_dropPrefab != null ? item.m_dropPrefab.GetComponent<ItemDrop>() : null);
            // A tier outside the table, such as a negative one, uses the price for other items.
            float price = biome >= 0 && biome < Prices.Length ? Prices[biome] : _unknownPrice.Value;
            // With 50 percent and quality 3 the factor is 1 + 2 × 50 / 100 = 2.
            price *= 1 + Mathf.Max(0, item.m_quality - 1) * _perLevel.Value / 100f;
            var max = item.GetMaxDurability();
            // Durability 30 of 120 gives 0.75 worn, so a price of 20 becomes 15 coins. An item
            // with no max durability counts as unworn and costs nothing.
            var worn = max > 0 ? 1 - item.m_durability / max : 0;
            return price <= 0 || worn <= 0 ? 0 : Mathf.Max(1, Mathf.CeilToInt(price * worn));
        }

        private static int CoinsOf(Player player)
        {
            var coins = 0;
            // Coins are matched by their shared name, so every coin stack in the bag is added.
            foreach (var item in player.GetInventory().GetAllItems()) if (item.m_shared.m_name == Coins) coins += item.m_stack;
            return coins;
        }

        private static void Pay(Player player, int coins)
        {
            if (coins > 0) player.GetInventory().RemoveItem(Coins, coins);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        private static void Show(InventoryGui __instance)
        {
            if (!_enabled.Value) return;
            var player = Player.m_localPlayer;
            var station = player != null ? player.GetCurrentCraftingStation() : null;
            if (station == null || !station.CheckUsable(player, false)) return;

            Worn.Clear();
            player.GetInventory().GetWornItems(Worn);
            // Sorting by m_equipped in descending order puts equipped items first, so they get the
            // coins before bag items.
            if (_cost.Value) Worn.Sort((a, b) => b.m_equipped.CompareTo(a.m_equipped));
            var repaired = 0;
            var spent = 0;
            var skipped = 0;
            var needed = 0;
            // The purse is counted once, and spent is deducted from it as the loop goes. Coins are
            // removed only after the loop.
            var coins = _cost.Value ? CoinsOf(player) : 0;
            foreach (var item in Worn)
            {
                if ((!_equipped.Value && item.m_equipped) || !CanRepair(__instance, item)) continue;
                var cost = CostOf(player, item);
                // An item that costs more than what is left is skipped. The loop goes on, so
                // cheaper items after it can still be repaired.
                if (cost > coins - spent)
                {
                    skipped++;
                    needed += cost;
                    continue;
                }
                spent += cost;
                // XP is the worn fraction, so it has to be read before durability is reset on the
                // next line.
                if (_xp.Value) player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
            Worn.Clear();
            Pay(player, spent);
            if (repaired == 0 && skipped == 0) return;

            if (repaired > 0) station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            // With messages turned off, a note is still shown when items were left unrepaired for
            // lack of coins.
            if (!_message.Value && skipped == 0) return;
            var text = repaired == 1 ? "Repaired 1 item" : repaired == 0 ? "" : $"Repaired {repaired} items";
            if (spent > 0) text += $" for {spent} coin{(spent == 1 ? "" : "s")}";
            // Repairing 3 items for 12 coins, with one skipped at 20 and 15 coins held, gives
            // "Repaired 3 items for 12 coins. 1 more needs 20 coins (you have 3)".
            if (skipped > 0) text = text + (text.Length > 0 ? ". " : "") + $"{skipped} more need{(skipped == 1 ? "s" : "")} {needed} coins (you have {coins - spent})";
            player.Message(MessageHud.MessageType.Center, text);
        }

        // The menu's own Repair button repairs one item at a time; paying for that too is what keeps the
        // two ways from costing different amounts.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
        [HarmonyPrefix]
        private static bool RepairButton(InventoryGui __instance)
        {
            var player = Player.m_localPlayer;
            // With costs off or the no-cost cheat on, the button works as it normally does.
            if (!_cost.Value || player == null || player.NoCostCheat()) return true;
            var station = player.GetCurrentCraftingStation();
            if (station == null || !station.CheckUsable(player, false)) return true;

            Worn.Clear();
            player.GetInventory().GetWornItems(Worn);
            ItemDrop.ItemData item = null;
            foreach (var candidate in Worn) if (CanRepair(__instance, candidate)) { item = candidate; break; }
            Worn.Clear();
            var cost = CostOf(player, item);
            // No repairable item, a free tool or an unworn item costs 0, and the button is left
            // alone.
            if (cost <= 0) return true;
            var coins = CoinsOf(player);
            if (coins < cost)
            {
                player.Message(MessageHud.MessageType.Center, $"Repairing the {Localization.instance.Localize(item.m_shared.m_name)} costs {cost} coins (you have {coins})");
                return false;
            }
            // Payment is taken before the game's repair runs, and only when the purse covers the
            // whole cost.
            Pay(player, cost);
            return true;
        }
    }
}
