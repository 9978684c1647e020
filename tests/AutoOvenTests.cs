/*
 * Checks an auto oven feature: ovens are fuel-burning cooking stations fed from and emptied into
 * chests, and fed through their fuel switch. The tests change settings between frames and check
 * slot names, fuel, chest counts, hover text and player messages. Start must run first because
 * Oven reads the wood, dough and bread prefabs that Start stores in static fields.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AutoOvenTests
    {
        static GameObject _wood, _dough, _bread;

        // The bundle, the game session, the inventory window, the player and the oven's items.
        static Player Start()
        {
            World.Start();
            new GameObject("InventoryGui").AddComponent<InventoryGui>();
            _wood = World.Item("Wood");
            _dough = World.Item("BreadDough");
            _bread = World.Item("Bread");
            return World.Player(new Vector3(0, 0, -3));
        }

        // A fuel-burning station with two slots that bakes dough into bread in 10 s; set up before it wakes.
        static CookingStation Oven(string name)
        {
            // Unity delays Awake on an inactive object, so the slots, conversion and fuel switch
            // assigned below are in place when the component wakes at SetActive(true).
            var go = new GameObject(name);
            go.SetActive(false);
            var oven = go.AddComponent<CookingStation>();
            oven.m_useFuel = true;
            oven.m_fuelItem = _wood.GetComponent<ItemDrop>();
            oven.m_slots = new[] { new GameObject("slot0").transform, new GameObject("slot1").transform };
            oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = _dough.GetComponent<ItemDrop>(), m_to = _bread.GetComponent<ItemDrop>(), m_cookTime = 10f });
            var fuelSwitch = new GameObject("add_fuel");
            fuelSwitch.transform.SetParent(go.transform);
            oven.m_addFuelSwitch = fuelSwitch.AddComponent<Switch>();
            go.SetActive(true);
            return oven;
        }

        /// <summary>
        /// Bind returns the existing entry when the key is already bound and then ignores the
        /// default, so the explicit Value assignment is what makes the setting take effect either
        /// way.
        /// </summary>
        static void Set<T>(string key, T value) => World.Bundle.Config.Bind("Auto Oven - General", key, value).Value = value;

        [Fact]
        public void OvenEmptiesIntoTheChestWithTheFoodFillsFromInputChestsAndKeepsFuelWhileBaking()
        {
            Start();
            Set("Keep the fuel full", false);
            Set("Fuel to keep", 3);
            var oven = Oven("piece_oven");
            var zdo = oven.m_nview.GetZDO();
            // The nearest chest at 2 m is empty, while the one at 6 m already holds bread; the
            // test expects bread to go to the chest that has bread, not to the closer one.
            var nearest = World.Chest(new Vector3(2, 0, 0));
            var breadChest = World.Chest(new Vector3(6, 0, 0), (_bread, 1));
            var pantry = World.Chest(new Vector3(0, 0, 4), (_dough, 3), (_wood, 30));
            var far = World.Chest(new Vector3(15, 0, 0), (_dough, 5));

            // In the first frame, 2 of the pantry's 3 dough fill both slots and the fuel is raised
            // to exactly the 3 to keep. The chest at 15 m is expected to be out of range.
            Frames.Play();
            Assert.Equal("BreadDough", zdo.GetString("slot0"));
            Assert.Equal("BreadDough", zdo.GetString("slot1"));
            Assert.Equal(1, pantry.GetInventory().Count(_dough));
            Assert.Equal(3f, zdo.GetFloat(ZDOVars.s_fuel));

            // Turning keep-full on between frames must take effect at once, with fuel above 9 by
            // the end.
            Set("Keep the fuel full", true);
            Frames.PlayFor(14f, 0.5f);
            // After 14 s, both doughs have baked for the 10 s cook time, so the bread chest holds
            // 1 + 2 = 3. The pantry's last dough then refills slot 0.
            Assert.Equal(3, breadChest.GetInventory().Count(_bread));
            Assert.Equal(0, nearest.GetInventory().Count(_bread));
            Assert.Equal(0, pantry.GetInventory().Count(_dough));
            Assert.Equal(5, far.GetInventory().Count(_dough));
            Assert.Equal("BreadDough", zdo.GetString("slot0"));
            Assert.Equal("", zdo.GetString("slot1"));
            Assert.True(zdo.GetFloat(ZDOVars.s_fuel) > 9f);
            Assert.False(World.Logged("Oven at"));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void ShiftUseOnTheFuelSwitchFillsTheOvenFromTheBagThenChestsNearThePlayer()
        {
            var player = Start();
            // Craft From Chests is turned off, yet the chest still supplies wood below, so the
            // Shift fill does not depend on that sub-mod.
            World.Bundle.Config.Bind("0 - Sub-mods", "Craft From Chests", true).Value = false;
            Frames.Play();
            var oven = Oven("piece_oven");
            // The player stands 30 m from the oven with the chest 2 m away, so the chests used are
            // the ones near the player, not near the oven.
            player.transform.position = new Vector3(0, 0, -30);
            var chest = World.Chest(new Vector3(0, 0, -32), (_wood, 20));
            player.GetInventory().AddItem(_wood, 3);
            var fuelSwitch = oven.m_addFuelSwitch;
            Assert.Contains("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Add max", fuelSwitch.GetHoverText());

            // A plain use adds one wood from the bag, leaving 2 wood in the bag and the oven's
            // fuel at 1.
            Assert.True(fuelSwitch.Interact(player, false, false));
            Assert.Equal(1f, oven.GetFuel());
            Assert.Equal("$msg_added $item_wood", player.LastMessage);

            Input.Hold(KeyCode.LeftShift);
            // Holding Shift fills the oven from 1 to 10, adding 9: first the 2 left in the bag,
            // then 7 from the chest (20 − 7 = 13). The message reports both numbers.
            Assert.True(fuelSwitch.Interact(player, false, false));
            Assert.Equal(10f, oven.GetFuel());
            Assert.Equal(0, player.GetInventory().Count(_wood));
            Assert.Equal(13, chest.GetInventory().Count(_wood));
            Assert.Equal("$msg_added $item_wood x9 (7 from chests)", player.LastMessage);
        }

        [Fact]
        public void SpeedSettingsMakeStoneOvensAndTheFrostFoundryBakeFaster()
        {
            Start();
            Set("Stone oven speed multiplier", 2f);
            Set("Frost foundry speed multiplier", 4f);
            // With a 10 s cook time, 3 s of play gives the frost foundry 3 × 4 = 12 (done) and the
            // stone oven 6. After 6 s the stone oven has 12 (done), while the unnamed oven at 6
            // still holds dough.
            var ovens = new[] { Oven("piece_oven"), Oven("piece_FrostFoundry"), Oven("piece_other_oven") };
            foreach (var oven in ovens)
            {
                oven.m_nview.InvokeRPC("RPC_AddFuel");
                oven.m_nview.InvokeRPC("RPC_AddItem", "BreadDough", false);
            }
            Frames.Play();
            Frames.PlayFor(3f, 0.5f);
            Assert.Equal(new[] { "BreadDough", "Bread", "BreadDough" }, System.Array.ConvertAll(ovens, o => o.m_nview.GetZDO().GetString("slot0")));
            Frames.PlayFor(3f, 0.5f);
            Assert.Equal(new[] { "Bread", "Bread", "BreadDough" }, System.Array.ConvertAll(ovens, o => o.m_nview.GetZDO().GetString("slot0")));
        }
    }
}
