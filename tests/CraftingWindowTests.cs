// The crafting window's sub-mods (Recipe Sort and Search, Recycle Tab, Auto Repair, Restyle Items, Craft Batch), played
// through the stand-in InventoryGui at a station.
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Each test starts a fresh world, builds an `InventoryGui` at a crafting station and drives it
    /// by clicks, held keys and played frames. The checks read the recipe list, the bag and the
    /// player's last message.
    /// </summary>
    public class CraftingWindowTests
    {
        /// <summary>
        /// The section is the full config section name. `BoxedValue` takes a typed value: an int, a
        /// bool, a string or a `KeyCode`.
        /// </summary>
        static void Set(string section, string key, object value) =>
            World.Bundle.Config[new ConfigDefinition(section, key)].BoxedValue = value;

        /// <summary>
        /// The station is not placed anywhere; the player is bound to it through
        /// `SetCraftingStation`.
        /// </summary>
        static CraftingStation Station(string name = "workbench", int level = 3)
        {
            var station = new GameObject("piece_" + name).AddComponent<CraftingStation>();
            station.m_name = "$piece_" + name;
            station.m_level = level;
            return station;
        }

        /// <summary>
        /// Each need gives the amount for crafting and `m_amountPerLevel` for each quality upgrade.
        /// The Recycle Tab returns a share of these.
        /// </summary>
        static Recipe Recipe(GameObject item, CraftingStation station, params (GameObject item, int amount, int perLevel)[] needs)
        {
            var recipe = new Recipe { m_item = item.GetComponent<ItemDrop>(), m_craftingStation = station };
            recipe.m_resources = needs.Select(n => new Piece.Requirement { m_resItem = n.item.GetComponent<ItemDrop>(), m_amount = n.amount, m_amountPerLevel = n.perLevel }).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        /// <summary>
        /// Gear uses durability and can reach quality 4, so it can be upgraded, recycled down and
        /// repaired.
        /// </summary>
        static GameObject Gear(string name, ItemType type = ItemType.OneHandedWeapon, int maxQuality = 4)
        {
            var gear = World.Item(name, 1, type);
            var shared = gear.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_maxQuality = maxQuality;
            shared.m_useDurability = true;
            return gear;
        }

        static InventoryGui Gui() => new GameObject("InventoryGui").AddComponent<InventoryGui>();

        static string Name(GameObject row) => row.transform.Find("name").GetComponent<TMP_Text>().text;

        // The recipe list as shown from the top: rows by name (without "$item_") and kind headings.
        static string List(InventoryGui gui) => string.Join(", ", gui.m_recipeListRoot.Cast<Transform>()
            .Where(t => t != null && t.gameObject.activeSelf).OrderBy(t => -((RectTransform)t).anchoredPosition.y)
            .Select(t => (t.Find("name") ?? t.Find("text")).GetComponent<TMP_Text>().text.Replace("$item_", "")));

        /// <summary>
        /// Selects the row, presses Craft and plays 2.1 s of frames so the timed craft or recycle
        /// finishes before the asserts.
        /// </summary>
        static void Craft(InventoryGui gui, GameObject row)
        {
            row.GetComponent<Button>().onClick.Invoke();
            gui.m_craftButton.onClick.Invoke();
            Frames.PlayFor(2.1f, 0.5f);
        }

        [Fact]
        public void RecycleTabListsTheBagAndGivesBackTheReturnShare()
        {
            World.Start();
            // With half of the materials returned, a level step worth 6 wood returns 3, and a full
            // craft of 10 wood returns 5.
            Set("Recycle Tab - General", "Materials returned (%)", 50);
            var wood = World.Item("Wood");
            var sword = Gear("Sword");
            var station = Station();
            var mould = World.Item("MoldSword");
            var recipe = Recipe(sword, station, (wood, 10, 6), (mould, 2, 0));
            var player = World.Player(Vector3.zero);
            player.AddKnownRecipe(recipe);
            player.SetCraftingStation(station);
            var bag = player.GetInventory();
            // The kept sword has quality 2 at grid row 1. The other sword stays in the default
            // slot, and the list names it with "(Hotbar)" once equipped items are included.
            var kept = bag.AddItem("Sword", 1, 2, 0, 1, "Player");
            kept.m_gridPos = new Vector2i(0, 1);
            var onHotbar = bag.AddItem("Sword", 1, 1, 0, 1, "Player");
            var gui = Gui();
            gui.Show(null);

            var tab = gui.m_tabUpgrade.transform.parent.Find("RecycleTab").GetComponent<Button>();
            Assert.True(tab.gameObject.activeSelf);
            tab.onClick.Invoke();
            // Until "Include equipped" is ticked, only the kept sword is listed.
            Assert.Equal(new[] { kept }, gui.m_availableRecipes.Select(p => p.ItemData));
            var toggle = gui.m_craftButton.transform.parent.Find("RecycleShowEquipped").GetComponent<Button>();
            Assert.Equal("[  ] Include equipped", toggle.GetComponentInChildren<TMPro.TMP_Text>().text);
            toggle.onClick.Invoke();
            Assert.Equal(2, gui.m_availableRecipes.Count);
            Assert.Contains("(Hotbar)", Name(gui.m_availableRecipes.Single(p => p.ItemData == onHotbar).InterfaceElement));

            // quality 2 drops to 1 and gives back half of the upgrade's 6 wood
            Craft(gui, gui.m_availableRecipes.Single(p => p.ItemData == kept).InterfaceElement);
            Assert.Equal(1, kept.m_quality);
            Assert.Equal(3, bag.Count(wood));

            // the hotbar sword asks first; yes recycles it away for half of 10 wood and the mould in full
            onHotbar.m_equipped = true;
            // The UnifiedPopup object is created after the row is selected and before Craft is
            // pressed, so Craft's confirmation can show.
            gui.m_availableRecipes.Single(p => p.ItemData == onHotbar).InterfaceElement.GetComponent<Button>().onClick.Invoke();
            var popups = new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>();
            gui.m_craftButton.onClick.Invoke();
            // The recycle has not started; it waits for the yes/no popup.
            Assert.True(gui.m_craftTimer < 0f);
            ((YesNoPopup)UnifiedPopup.Popups.Single()).Yes();
            Frames.PlayFor(2.1f, 0.5f);
            Assert.False(bag.ContainsItem(onHotbar));
            // Wood goes from 3 to 3 + 5 = 8. The mould was needed at 2 with no per-level part and
            // comes back as 2.
            Assert.Equal(8, bag.Count(wood));
            Assert.Equal(2, bag.Count(mould));
            Assert.Equal("Recycled $item_sword", player.LastMessage);

            // Back on the craft tab, the Recycle tab button can be pressed again and the list
            // shows the sword recipe.
            gui.m_tabCraft.onClick.Invoke();
            Assert.True(tab.interactable);
            Assert.Equal(new[] { recipe }, gui.m_availableRecipes.Select(p => p.Recipe));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void AutoRepairRepairsOnOpeningAndChargesCoinsByBiomeQualityAndWear()
        {
            World.Start();
            Set("Auto Repair - Repair cost", "Repairs cost coins", true);
            // Only Black Forest has a price, 10 coins. Amber is the ingredient that ties each
            // repaired item to it.
            Set("Auto Repair - Repair cost", "Coins per biome", "Black Forest 10");
            var amber = World.Item("Amber"); // found in Black Forest places
            var coins = World.Item("Coins", 999);
            var station = Station();
            var player = World.Player(Vector3.zero);
            player.SetCraftingStation(station);
            var bag = player.GetInventory();
            // Each worn item gets a recipe at the station needing amber, then is added to the bag
            // at the given quality and durability.
            ItemDrop.ItemData Worn(GameObject gear, int quality, float durability)
            {
                Recipe(gear, station, (amber, 1, 1));
                var item = bag.AddItem(gear.name, 1, quality, 0, 1, "Player");
                item.m_durability = durability;
                return item;
            }
            // The axe is fully worn at quality 1, so at 10 × 1 × 1 it costs 10.
            var axe = Worn(Gear("Axe"), 1, 0f);
            var sword = Worn(Gear("Sword"), 3, 100f); // half of 200
            sword.m_equipped = true;
            var hammer = Worn(Gear("Hammer", ItemType.Tool), 1, 10f);
            // The bag holds 10 coins, enough only for the sword.
            bag.AddItem(coins, 10);
            var gui = Gui();

            // the equipped sword first: 10 x (1 + 2 x 50%) x half worn = 10; the hammer is free; the axe waits
            gui.Show(null);
            Assert.Equal("Repaired 2 items for 10 coins. 1 more needs 10 coins (you have 0)", player.LastMessage);
            Assert.Equal(200f, sword.m_durability);
            Assert.Equal(hammer.GetMaxDurability(), hammer.m_durability);
            Assert.Equal(0f, axe.m_durability);

            // `RepairOneItem` refuses the axe while the bag holds 0 coins and leaves its
            // durability at 0.
            gui.RepairOneItem();
            Assert.Equal("Repairing the $item_axe costs 10 coins (you have 0)", player.LastMessage);
            Assert.Equal(0f, axe.m_durability);
            bag.AddItem(coins, 12);
            // After adding 12 coins, the axe is repaired for 10, and 2 coins remain.
            gui.RepairOneItem();
            Assert.Equal(axe.GetMaxDurability(), axe.m_durability);
            Assert.Equal(2, bag.Count(coins));
        }

        [Fact]
        public void CraftBatchMakesTheShiftAndBigBatchAmountsFromTheSettings()
        {
            World.Start();
            Set("Craft Batch - Crafting", "Shift amount", 3);
            Set("Craft Batch - Crafting", "Ctrl+Shift amount", 7);
            // Holding LeftAlt together with Shift gives the Ctrl+Shift amount of 7.
            Set("Craft Batch - Crafting", "Big batch key", KeyCode.LeftAlt);
            var wood = World.Item("Wood", 100);
            var plank = World.Item("Plank", 100);
            var station = Station();
            var player = World.Player(Vector3.zero);
            player.AddKnownRecipe(Recipe(plank, station, (wood, 2, 0)));
            player.SetCraftingStation(station);
            player.GetInventory().AddItem(wood, 100);
            var gui = Gui();
            gui.Show(null);
            var row = gui.m_availableRecipes.Single().InterfaceElement;

            Input.Hold(KeyCode.LeftShift);
            Input.Hold(KeyCode.LeftAlt);
            Frames.Play();
            var amount = gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMP_Text>();
            // 7 planks × 2 wood shows 14 as the amount. Auto-sizing with a 10 pt minimum lets the
            // wider number fit.
            Assert.Equal("14", amount.text);
            Assert.True(amount.enableAutoSizing);
            Assert.Equal(10f, amount.fontSizeMin);

            // The keys are held again before each craft. Shift alone makes 3 planks, then Shift
            // with Alt makes 7 more: 10 planks from 20 wood, so 100 − 20 = 80 remain.
            Input.Hold(KeyCode.LeftShift);
            Craft(gui, row);
            Assert.Equal(3, player.GetInventory().Count(plank));
            Input.Hold(KeyCode.LeftShift);
            Input.Hold(KeyCode.LeftAlt);
            Craft(gui, gui.m_availableRecipes.Single().InterfaceElement);
            Assert.Equal(10, player.GetInventory().Count(plank));
            Assert.Equal(80, player.GetInventory().Count(wood));
            Assert.Empty(Debug.Exceptions);
        }

        // A player at a workbench knowing six recipes of Black Forest amber or Plains flax: a material, weapons and armor.
        static Player Armoury(GameObject amber, GameObject flax)
        {
            // Every recipe needs 1 of its material plus 1 per level. Each item is given 10 slash
            // damage and a skill type, which the weapon order below follows.
            var station = Station();
            var player = World.Player(Vector3.zero);
            player.SetCraftingStation(station);
            void Known(string name, ItemType type, Skills.SkillType skill, GameObject from)
            {
                var item = World.Item(name, 1, type);
                item.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = skill;
                item.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 10f;
                player.AddKnownRecipe(Recipe(item, station, (from, 1, 1)));
            }
            Known("Rope", ItemType.Material, Skills.SkillType.None, flax);
            Known("Blade", ItemType.OneHandedWeapon, Skills.SkillType.Swords, flax);
            Known("Sword", ItemType.OneHandedWeapon, Skills.SkillType.Swords, amber);
            Known("Axe", ItemType.OneHandedWeapon, Skills.SkillType.Axes, amber);
            Known("Helmet", ItemType.Helmet, Skills.SkillType.None, flax);
            Known("Cape", ItemType.Shoulder, Skills.SkillType.None, amber);
            return player;
        }

        [Fact]
        public void RecipeSortOrdersByKindTypeBiomeAndNameUnderKindHeadings()
        {
            World.Start();
            Set("Recipe Sort and Search - Sorting", "Kind order", "Armor, Weapons");
            var amber = World.Item("Amber"); // found in Black Forest places
            var player = Armoury(amber, World.Item("Flax")); // flax: found in Plains places
            var gui = Gui();
            gui.Show(null);
            // Armor, then Weapons as the kind order says, then Materials. Inside a kind, type
            // comes first, then the Black Forest amber items before the Plains flax items.
            Assert.Equal("Armor, helmet, cape, Weapons, sword, blade, axe, Materials, rope", List(gui));

            Set("Recipe Sort and Search - Sorting", "Sort by type", false);
            // With type sorting off, items sort by biome and then by name: axe and sword (amber)
            // come before blade (flax).
            Assert.Equal("Armor, cape, helmet, Weapons, axe, sword, blade, Materials, rope", List(gui));
            Set("Recipe Sort and Search - Sorting", "Newest biome first", true);
            // Newest biome first puts the flax items first in each kind.
            Assert.Equal("Armor, helmet, cape, Weapons, blade, axe, sword, Materials, rope", List(gui));
            Set("Recipe Sort and Search - Sorting", "Sort by kind", false);
            // With kind sorting off, there are no headings: all flax items by name, then all amber
            // items.
            Assert.Equal("blade, helmet, rope, axe, cape, sword", List(gui));
            player.GetInventory().AddItem(amber, 1);
            Set("Recipe Sort and Search - Sorting", "Craftable first", true);
            // One amber makes every amber recipe craftable, so axe, cape and sword move to the
            // top.
            Assert.Equal("axe, cape, sword, blade, helmet, rope", List(gui));
        }

        [Fact]
        public void RestyleKeyOverAnItemAtItsStationPicksItsStyle()
        {
            World.Start();
            var station = Station();
            var shield = Gear("Shield", ItemType.Shield);
            // Three variants give the shield other styles to pick from.
            shield.GetComponent<ItemDrop>().m_itemData.m_shared.m_variants = 3;
            Recipe(shield, station);
            var player = World.Player(Vector3.zero);
            player.SetCraftingStation(station);
            var bag = player.GetInventory();
            var item = bag.AddItem("Shield", 1, 1, 0, 1, "Player");
            player.EquipItem(item);
            bag.AddItem(World.Item("Rope"), 1);
            var gui = Gui();
            gui.Show(null);
            // Hovers slot (x, 0) of the player grid, holds R and plays two frames so the restyle
            // key is handled.
            void Press(int x)
            {
                gui.m_playerGrid.Hover(x, 0);
                Input.Hold(KeyCode.R);
                Frames.Play();
                Frames.Play();
            }

            Press(0);
            var saved = false;
            // Subscribes after the dialog opens, so `saved` shows that picking a style changed the
            // bag.
            bag.m_onChanged += () => saved = true;
            Assert.True(gui.m_variantDialog.gameObject.activeSelf);
            gui.m_variantDialog.Select(2);
            Assert.Equal(2, item.m_variant);
            Assert.True(saved);
            // The new style keeps the shield equipped and leaves the window's crafting variant at
            // 0.
            Assert.True(item.m_equipped);
            Assert.Equal(0, gui.m_craftVariant);
            Assert.Equal("Style changed", player.LastMessage);

            Press(1);
            // The rope at slot 1 has no variants, so only a message is shown.
            Assert.Equal("This item has no other styles", player.LastMessage);
            player.SetCraftingStation(null);
            // Away from any station, the message names the shield recipe's station and the dialog
            // is closed.
            Press(0);
            Assert.Equal("Restyle at a $piece_workbench", player.LastMessage);
            Assert.False(gui.m_variantDialog.gameObject.activeSelf);
        }

        [Fact]
        public void RecipeSearchBoxFiltersByEveryWordAndTakesTheKeysWhileTyping()
        {
            World.Start();
            // The TextInput and Chat objects exist so the focus check can be made. After two
            // frames the box has focus and `Chat.instance.HasFocus()` is true.
            new GameObject("TextInput").AddComponent<TextInput>();
            new GameObject("Chat").AddComponent<Chat>();
            Armoury(World.Item("Amber"), World.Item("Flax"));
            var gui = Gui();
            gui.Show(null);
            var box = gui.m_crafting.Find("FentetorRecipeSearch").GetComponent<TMP_InputField>();
            Frames.Play();
            Frames.Play();
            Assert.True(box.isFocused);
            Assert.True(Chat.instance.HasFocus());

            // "sw" matches only the sword.
            box.text = "sw";
            Assert.Equal("Weapons, sword", List(gui));
            // Every word must match: "amber" matches through the ingredient and "armor" through
            // the kind, so only the cape is left.
            box.text = "amber  armor";
            Assert.Equal("Armor, cape", List(gui));
            // "plains" matches the three flax recipes. This holds only while ingredients are
            // searched too, so turning that off leaves the list empty.
            box.text = "plains";
            Assert.Equal("Weapons, blade, Armor, helmet, Materials, rope", List(gui));
            Set("Recipe Sort and Search - Search", "Search ingredients too", false);
            Assert.Equal("", List(gui));
            // Clearing the box brings back all six known recipes.
            box.transform.Find("Clear").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("", box.text);
            Assert.Equal(6, gui.m_availableRecipes.Count);

            // the Use key types into the box instead of closing the window; Escape closes it
            Input.Hold(KeyCode.E);
            // While the box has focus, the E key does not close the window, but Escape does.
            Frames.Play();
            Assert.True(InventoryGui.IsVisible());
            Input.Hold(KeyCode.Escape);
            Frames.Play();
            Assert.False(InventoryGui.IsVisible());
            Assert.Empty(Debug.Exceptions);
        }
    }
}
