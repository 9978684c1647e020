/*
 * Checks the Cooking Mastery module through the player's own eating, crafting and tooltip calls.
 * Stew registers a food with fixed values that each test scales by the Cooking skill. Setting
 * reads an entry from a section named "Cooking Mastery - " plus the given part, failing the test
 * if that entry is missing.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CookingMasteryTests
    {
        static ConfigEntry<T> Setting<T>(string section, string key)
        {
            Assert.True(World.Bundle.Config.TryGetEntry("Cooking Mastery - " + section, key, out ConfigEntry<T> entry));
            return entry;
        }

        // A food of 40 health, 20 stamina, 10 eitr, 4 hp a tick, lasting 10 minutes.
        static ItemDrop.ItemData Stew()
        {
            var s = World.Item("Stew", 10, ItemDrop.ItemData.ItemType.Consumable).GetComponent<ItemDrop>().m_itemData;
            s.m_shared.m_food = 40f; s.m_shared.m_foodStamina = 20f; s.m_shared.m_foodEitr = 10f;
            s.m_shared.m_foodRegen = 4f; s.m_shared.m_foodBurnTime = 600f;
            return s;
        }

        [Fact]
        public void EatingAtCookingFiftyGivesAQuarterMoreForLongerAndNoDecayCountsTheFullValue()
        {
            World.Start();
            var player = World.Player(Vector3.zero);
            player.m_skills.RaiseSkill(Skills.SkillType.Cooking, 50f); // half the way to 1.5: factor 1.25
            var stew = Stew();
            Assert.True(player.EatFood(stew));
            var food = player.GetFoods()[0];
            // Each value is 1.25 times the stew's: 40 to 50, 20 to 25, 10 to 12.5 and 600 s to 750
            // s.
            Assert.Equal((50f, 25f, 12.5f, 750f), (food.m_health, food.m_stamina, food.m_eitr, food.m_time));
            Assert.Equal(40f, stew.m_shared.m_food); // the shared data is the game's again

            player.m_health = 50f;
            Frames.Play(450f); // one tick of healing; half of the base time left
            // One tick of 4 hp times 1.25 raises health from 50 to 55.
            Assert.Equal(55f, player.m_health);
            player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            // With decay at this point each total is half the boosted value; with No stat decay
            // on, the full 50, 25 and 12.5 count.
            Assert.Equal((25f, 12.5f, 6.25f), (hp, stamina, eitr));

            Setting<bool>("1 - General", "No stat decay").Value = true;
            player.GetTotalFoodValue(out hp, out stamina, out eitr);
            Assert.Equal((50f, 25f, 12.5f), (hp, stamina, eitr));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void CookingXpIsMultipliedAndCraftingFoodAtAStationTrainsCookingPerItemMade()
        {
            World.Start();
            var gui = new GameObject("_GameMain").AddComponent<InventoryGui>();
            var player = World.Player(Vector3.zero);
            // One raise gives Cooking 5 levels but Swords only 1, which shows the Cooking
            // multiplier.
            player.RaiseSkill(Skills.SkillType.Cooking, 1f);
            player.RaiseSkill(Skills.SkillType.Swords, 1f);
            Assert.Equal((5f, 1f), (player.GetSkillLevel(Skills.SkillType.Cooking), player.GetSkillLevel(Skills.SkillType.Swords)));

            var meat = World.Item("Meat");
            Stew();
            var cauldron = new GameObject("piece_cauldron").AddComponent<CraftingStation>();
            cauldron.m_name = "$piece_cauldron";
            var recipe = new Recipe { m_item = ObjectDB.instance.GetItemPrefab("Stew").GetComponent<ItemDrop>(), m_craftingStation = cauldron,
                m_resources = new[] { new Piece.Requirement { m_resItem = meat.GetComponent<ItemDrop>(), m_amount = 2 } } };
            ObjectDB.instance.m_recipes.Add(recipe);
            player.AddKnownRecipe(recipe);
            player.SetCraftingStation(cauldron);
            player.GetInventory().AddItem(meat, 10);
            gui.Show(null);
            Input.Hold(KeyCode.LeftShift); // a batch of five
            // At 2 meat each, the 10 meat make exactly 5 stews, and each one trains Cooking by 5:
            // 5 + 25 = 30.
            gui.OnCraftPressed();
            Frames.PlayFor(2.5f);

            Assert.Equal(5, player.GetInventory().Count(recipe.m_item.gameObject));
            Assert.Equal(5f + 5 * 5f, player.GetSkillLevel(Skills.SkillType.Cooking));
            gui.OnCraftPressed(); // the meat is used up: a failed craft trains nothing
            Frames.PlayFor(2.5f);
            Assert.Equal("$msg_missingrequirement", player.LastMessage);
            Assert.Equal(5f + 5 * 5f, player.GetSkillLevel(Skills.SkillType.Cooking));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void FoodTooltipShowsTheBoostedValuesOrTheBaseWithAGreenBonusWhileCrafting()
        {
            World.Start();
            World.Player(Vector3.zero).m_skills.RaiseSkill(Skills.SkillType.Cooking, 50f);
            var stew = Stew();

            // With the third argument false, the tooltip shows boosted values: 750 s as 12m 30s
            // and a regen of 5.
            var tip = ItemDrop.ItemData.GetTooltip(stew, 1, false, 0f);
            Assert.Contains("$item_food_health: <color=#ff8080ff>50</color>", tip);
            Assert.Contains("$item_food_stamina: <color=#ffff80ff>25</color>", tip);
            Assert.Contains("$item_food_eitr: <color=#9090ffff>12.5</color>", tip);
            Assert.Contains("$item_food_regen: <color=orange>5 hp/tick</color>", tip);
            Assert.Contains("$item_food_duration: <color=orange>12m 30s</color>", tip);

            // With the third argument true, the base values show with the bonus in green: +10
            // health, +1 regen, and +150 s as +2m 30s.
            tip = ItemDrop.ItemData.GetTooltip(stew, 1, true, 0f);
            Assert.Contains("$item_food_health: <color=#ff8080ff>40</color> <color=#80ff80ff>+10</color>", tip);
            Assert.Contains("$item_food_regen: <color=orange>4 hp/tick</color> <color=#80ff80ff>+1</color>", tip);
            Assert.Contains("$item_food_duration: <color=orange>10m</color> <color=#80ff80ff>+2m 30s</color>", tip);
        }
    }
}
