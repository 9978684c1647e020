/*
 * Exercises the Auto Processing module end to end. Each test starts a session through Yard, places
 * chests and stations built from prefabs, and advances game time with Frames. It then reads the
 * stations' ZDO values, the chests' inventories, any loose ItemDrops and the log. Yard.Place runs
 * its build callback on the prefab before instantiating it, so conversions, fuel items and
 * capacities are already set on the copy when it wakes. Settings go into the bundle's config
 * through Yard.Set, either before the stations are placed or, in one test, by a config file
 * written before the world starts.
 */
using System;
using UnityEngine;
using Xunit;

namespace Tests
{
    // A small world for the station modules: a player, the game session, built chests and stations made from prefabs.
    static class Yard
    {
        /// <summary>
        /// Starts the world and returns a player at the origin; callers that need no player
        /// reference ignore the return value.
        /// </summary>
        public static Player Start()
        {
            World.Start();
            return World.Player(Vector3.zero);
        }

        // A station placed from a prefab of that name, as the game places it (its fields set before it wakes).
        public static GameObject Place(string prefab, Vector3 at, Action<GameObject> build)
        {
            // The callback edits the prefab rather than the copy, so the instance that Instantiate
            // returns starts with every field the callback set.
            var go = Frames.MakePrefab(new GameObject(prefab));
            build(go);
            return UnityEngine.Object.Instantiate(go, at, Quaternion.identity);
        }

        public static ItemDrop AsDrop(this GameObject item) => item.GetComponent<ItemDrop>();

        // A smelter-like station (a windmill when so named) turning each input into its product, burning fuel if given.
        public static Smelter Smelter(string prefab, Vector3 at, GameObject fuel, params (GameObject from, GameObject to)[] conversions) =>
            Place(prefab, at, go =>
            {
                // Only a prefab named exactly "windmill" gets a Windmill component; the capacity
                // test reaches it through the smelter's m_windmill field to set the wind power.
                if (prefab == "windmill") go.AddComponent<Windmill>();
                var s = go.AddComponent<Smelter>();
                s.m_fuelItem = fuel?.AsDrop();
                // A station with no fuel item takes no fuel, and one with no conversions takes no
                // ore; the frost kiln in the first test is built this way, so only its fuel count
                // is checked.
                if (fuel == null) s.m_maxFuel = 0;
                if (conversions.Length == 0) s.m_maxOre = 0;
                // The input side uses ?. so a conversion's source may be null, but the product's
                // AsDrop is called unconditionally, so every conversion needs a non-null product.
                foreach (var (from, to) in conversions)
                    s.m_conversion.Add(new Smelter.ItemConversion { m_from = from?.AsDrop(), m_to = to.AsDrop() });
            }).GetComponent<Smelter>();

        // Sets a setting of the bundle's config file (the entry already bound, or bound now with that value).
        public static void Set<T>(string section, string key, T value) => World.Bundle.Config.Bind(section, key, value).Value = value;

        /// <summary>
        /// The station's networked ZDO is where the asserts read queued ore, fuel and levels.
        /// </summary>
        public static ZDO ZdoOf(this Component station) => station.GetComponent<ZNetView>().GetZDO();
    }

    /// <summary>
    /// Each test builds its own chests and stations and checks the outcome only after Frames has
    /// advanced time.
    /// </summary>
    public class AutoProcessingTests
    {
        [Fact]
        public void StationsFillAndFuelThemselvesFromChestsInRangeEachKindUnderItsOwnSwitches()
        {
            Yard.Start();
            GameObject ore = World.Item("CopperOre"), copper = World.Item("Copper"), coal = World.Item("Coal", 50);
            GameObject wood = World.Item("Wood"), flax = World.Item("Flax"), thread = World.Item("LinenThread");
            GameObject tissue = World.Item("Softtissue"), sap = World.Item("Sap"), eitr = World.Item("Eitr");
            GameObject barley = World.Item("Barley"), flour = World.Item("BarleyFlour"), ice = World.Item("FreezeGland");
            // The first chest supplies the furnace, kiln, spinning wheel and refinery. The second,
            // one unit off diagonally, holds only the windmill's barley and the frost kiln's fuel,
            // so an empty second chest at the end shows that both stations drew from it.
            var chest = World.Chest(new Vector3(0, 0, 0), (ore, 20), (coal, 30), (wood, 10), (flax, 5), (tissue, 4), (sap, 10));
            var second = World.Chest(new Vector3(1, 0, 1), (barley, 7), (ice, 30));
            var furnace = Yard.Smelter("smelter", new Vector3(3, 0, 0), coal, (ore, copper));
            var kiln = Yard.Smelter("charcoal_kiln", new Vector3(-3, 0, 0), null, (wood, coal));
            var wheel = Yard.Smelter("piece_spinningwheel", new Vector3(0, 0, 3), null, (flax, thread));
            var refinery = Yard.Smelter("eitrrefinery", new Vector3(0, 0, -3), sap, (tissue, eitr));
            var windmill = Yard.Smelter("windmill", new Vector3(2, 0, 2), null, (barley, flour));
            var frostKiln = Yard.Smelter("piece_frostkiln", new Vector3(-2, 0, 2), ice);
            // At 30 units this second smelter is out of range of both chests, so its queue stays
            // at 0.
            var far = Yard.Smelter("smelter", new Vector3(30, 0, 0), coal, (ore, copper));

            Frames.Play();

            // The furnace queues all 20 ore and takes 20 of the 30 coal as fuel, which leaves the
            // 10 coal checked below.
            Assert.Equal(20, furnace.ZdoOf().GetInt(ZDOVars.s_queued));
            Assert.Equal(20f, furnace.ZdoOf().GetFloat(ZDOVars.s_fuel));
            // The kiln takes none of its wood, so the chest still holds all 10.
            Assert.Equal(0, kiln.ZdoOf().GetInt(ZDOVars.s_queued));
            Assert.Equal(5, wheel.ZdoOf().GetInt(ZDOVars.s_queued));
            // The refinery queues the 4 soft tissue and burns 4 sap, leaving 10 - 4 = 6 sap in the
            // chest.
            Assert.Equal(4, refinery.ZdoOf().GetInt(ZDOVars.s_queued));
            Assert.Equal(4f, refinery.ZdoOf().GetFloat(ZDOVars.s_fuel));
            // The windmill takes all 7 barley and the frost kiln all 30 glands as fuel, both from
            // the second chest.
            Assert.Equal(7, windmill.ZdoOf().GetInt(ZDOVars.s_queued));
            Assert.Equal(30f, frostKiln.ZdoOf().GetFloat(ZDOVars.s_fuel));
            Assert.Equal(0, far.ZdoOf().GetInt(ZDOVars.s_queued));
            var inv = chest.GetInventory();
            Assert.Equal(0, inv.Count(ore));
            Assert.Equal(10, inv.Count(coal));
            Assert.Equal(10, inv.Count(wood));
            Assert.Equal(6, inv.Count(sap));
            Assert.Empty(second.GetInventory().GetAllItems());
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void OutputGoesToTheChestHoldingItElseTheNearestWithRoomAndWithNoChestItDrops()
        {
            Yard.Start();
            GameObject ore = World.Item("CopperOre"), copper = World.Item("Copper"), coal = World.Item("Coal");
            // near is 2 units from the first smelter and supplies its 3 ore and 3 coal. holder is
            // farther away at 8 units but already holds 1 copper, and the expected outcome sends
            // the product to it rather than to the closer chest.
            var near = World.Chest(new Vector3(2, 0, 0), (ore, 3), (coal, 3));
            var holder = World.Chest(new Vector3(8, 0, 0), (copper, 1));
            Yard.Smelter("smelter", Vector3.zero, coal, (ore, copper));
            // lonely is 100 units from both chests, so its single ore and fuel come by RPC instead
            // of from a chest.
            var lonely = Yard.Smelter("smelter", new Vector3(100, 0, 0), coal, (ore, copper));
            lonely.m_nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
            lonely.m_nview.InvokeRPC("RPC_AddFuel");

            // Forty seconds in 1 s steps gives both smelters time to finish their ore.
            Frames.PlayFor(40f, 1f);

            // 1 copper already there plus the 3 smelted from near's ore gives 4.
            Assert.Equal(4, holder.GetInventory().Count(copper));
            Assert.Equal(0, near.GetInventory().Count(copper));
            // The only ItemDrop in the scene is lonely's copper, lying within 1 unit of it, and
            // the log names the item that found no chest with room.
            var dropped = Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            Assert.Equal("Copper(Clone)", dropped.name);
            Assert.True(Vector3.Distance(dropped.transform.position, lonely.transform.position) < 1f);
            Assert.True(World.Logged("No chest with room for 1 Copper"));
        }

        [Fact]
        public void HivesAndSapExtractorsEmptyIntoChestsWithTheHiveSettingsAndTheSapMadeWhileAway()
        {
            Yard.Start();
            GameObject honey = World.Item("Honey"), feathers = World.Item("Feathers"), sap = World.Item("Sap");
            feathers.AsDrop().m_itemData.m_shared.m_name = "$item_feathers";
            Localization.instance.AddWord("item_honey", "Honey");
            var hive = Yard.Place("piece_beehive", Vector3.zero, go => go.AddComponent<Beehive>().m_honeyItem = honey.AsDrop()).GetComponent<Beehive>();
            var nest = Yard.Place("piece_birdnest", new Vector3(0, 0, 3), go => go.AddComponent<Beehive>().m_honeyItem = feathers.AsDrop()).GetComponent<Beehive>();
            var hiveChest = World.Chest(new Vector3(15, 0, 0));
            // These are the values a placed hive carries under the hive settings: 50 max honey,
            // 600 s a unit, the biome field as -1 (every flag set) and 0 max cover.
            Assert.Equal((50, 600f, (Heightmap.Biome)(-1), 0f), (hive.m_maxHoney, hive.m_secPerUnit, hive.m_biome, hive.m_maxCover));

            Frames.Play();
            // 1300 s makes 2 units at 600 s each; that is 100 s into the third unit, so 500 s
            // remain, which the hover text shows as 8:20.
            Frames.Play(1300f);
            Assert.EndsWith("\nNext honey in <color=yellow>8:20</color>", hive.GetHoverText());
            // Two more seconds let the module empty both hives into hiveChest, 15 units away,
            // after which the hive's level is back to 0.
            Frames.Play(2f);

            Assert.Equal(2, hiveChest.GetInventory().Count(honey));
            Assert.Equal(2, hiveChest.GetInventory().Count(feathers));
            Assert.Equal(0, hive.ZdoOf().GetInt(ZDOVars.s_level));

            // The root is placed 100 units away so the extractor and its chest are out of reach of
            // the hives and hiveChest.
            var root = Yard.Place("Root", new Vector3(100, 0, 0), go => go.AddComponent<ResourceRoot>()).GetComponent<ResourceRoot>();
            root.ZdoOf().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().AddSeconds(-20000).Ticks); // away for 20000 s: 50 sap past its cap
            var extractor = Yard.Place("piece_sapcollector", new Vector3(101, 0, 0), go =>
            {
                var e = go.AddComponent<SapCollector>();
                e.m_spawnItem = sap.AsDrop();
                e.m_mustConnectTo = root.m_nview;
            }).GetComponent<SapCollector>();
            // The extractor starts out holding 3 sap of its own.
            extractor.ZdoOf().Set(ZDOVars.s_level, 3);
            var sapChest = World.Chest(new Vector3(103, 0, 0));

            Frames.PlayFor(130f, 2f);

            Assert.Equal(3 + 50 + 50, sapChest.GetInventory().Count(sap)); // the extractor's, the root's, the root's while away
            Assert.Equal(0, extractor.GetLevel());
            // The root's level ends below 1 once its sap has been moved.
            Assert.True(root.GetLevel() < 1f);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void CapacitySpeedWindAndGrainShareSettingsChangeWhatStationsDo()
        {
            Yard.Start();
            // The settings are written before any frame runs, so the stations placed below start
            // under them.
            Yard.Set("Auto Processing - 2 - Capacity", "Furnace max ore", 5);
            Yard.Set("Auto Processing - 3 - Furnaces", "Speed multiplier", 2f);
            Yard.Set("Auto Processing - 7 - Windmill", "Ignore wind and cover", true);
            GameObject ore = World.Item("CopperOre"), copper = World.Item("Copper"), coal = World.Item("Coal");
            GameObject barley = World.Item("Barley"), barleyFlour = World.Item("BarleyFlour"), oat = World.Item("Oat"), oatFlour = World.Item("OatFlour");
            var chest = World.Chest(new Vector3(2, 0, 0), (ore, 20), (coal, 20), (barley, 3), (oat, 10));
            var furnace = Yard.Smelter("smelter", Vector3.zero, coal, (ore, copper));
            var windmill = Yard.Smelter("windmill", new Vector3(4, 0, 0), null, (barley, barleyFlour), (oat, oatFlour));
            windmill.m_windmill.m_power = 0.1f; // a light wind

            Frames.Play();
            // Max ore 5 caps the queue although the chest holds 20 ore, and with the speed
            // multiplier of 2 the furnace takes 5 s a product.
            Assert.Equal((5, 5f), (furnace.m_maxOre, furnace.m_secPerProduct));
            Assert.Equal(5, furnace.ZdoOf().GetInt(ZDOVars.s_queued));
            // The windmill queues 4 in total, and the oat count confirms that only 1 of the 10
            // oats left the chest.
            Assert.Equal(3 + 1, windmill.ZdoOf().GetInt(ZDOVars.s_queued)); // all the barley, a tenth of the oats
            Assert.Equal(9, chest.GetInventory().Count(oat));

            // 12 s at 5 s a product makes 2 copper; the oats stay at 9, so the windmill drew no
            // more of them in that time.
            Frames.PlayFor(12f, 1f);
            Assert.Equal(2, chest.GetInventory().Count(copper));
            Assert.Equal(1, chest.GetInventory().Count(barleyFlour));
            Assert.Equal(9, chest.GetInventory().Count(oat));
        }

        [Fact]
        public void AStationWithAChestNotLoadedYetWaitsAndOneWithoutWorks()
        {
            Yard.Start();
            GameObject ore = World.Item("CopperOre"), copper = World.Item("Copper"), coal = World.Item("Coal");
            var chestPrefab = Frames.MakePrefab(new GameObject("piece_chest_wood"));
            chestPrefab.AddComponent<Piece>();
            chestPrefab.AddComponent<Container>();
            ZNetScene.instance.m_prefabs.Add(chestPrefab);
            // Destroying the placed chest unloads it, leaving a ZDO at (3,0,0) with no live
            // Container.
            UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(chestPrefab, new Vector3(3, 0, 0), Quaternion.identity));
            Frames.Play(); // the chest is unloaded: its ZDO stays where it was
            // waiting stands 3 units from that ZDO; working, at 200 units, has no chest in range
            // at all.
            var waiting = Yard.Smelter("smelter", Vector3.zero, coal, (ore, copper));
            var working = Yard.Smelter("smelter", new Vector3(200, 0, 0), coal, (ore, copper));
            foreach (var s in new[] { waiting, working })
            {
                s.m_nview.InvokeRPC("RPC_AddOre", "CopperOre", false);
                s.m_nview.InvokeRPC("RPC_AddFuel");
            }

            Frames.PlayFor(12f, 1f);

            // The waiting smelter still has its 1 ore queued, while the working one smelted its
            // ore and dropped the copper beside itself.
            Assert.Equal(1, waiting.ZdoOf().GetInt(ZDOVars.s_queued));
            Assert.Equal(0, working.ZdoOf().GetInt(ZDOVars.s_queued));
            var made = Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            Assert.True(Vector3.Distance(made.transform.position, working.transform.position) < 1f);
        }

        [Fact]
        public void ChestRulesLeaveOneSkipBlockedPrivateGroupAndOpenChestsAndStoreOnlyWhereItIs()
        {
            // the other modules that bind the chest rules are off: Auto Processing binds them itself
            var dir = System.IO.Directory.CreateTempSubdirectory("fentetor-test-").FullName;
            // The file is named after the plugin's Guid and written before World.Start reads the
            // config directory, so those sub-mods start switched off.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, ElsaDex.Plugin.Guid + ".cfg"), "[0 - Sub-mods]\n" +
                "Auto Fuel = false\nAuto Oven = false\nAuto Fermenter = false\nAuto Cooking Station = false\nCraft From Chests = false\n");
            World.Start(configDir: dir);
            World.Player(Vector3.zero);
            Yard.Set("Craft From Chests - Chest rules", "Leave 1 in each chest", true);
            Yard.Set("Craft From Chests - Chest rules", "Only store into chests that already have it", true);
            GameObject ore = World.Item("CopperOre"), copper = World.Item("Copper"), coal = World.Item("Coal");
            var kept = World.Chest(new Vector3(2, 0, 0), (ore, 3), (coal, 10));
            var blocked = World.Chest(new Vector3(-2, 0, 0), (ore, 5));
            // Each of the four other chests holds 5 ore but is passed over for its own reason: a
            // NoTake flag, private to creator 2, group privacy, or being in use.
            blocked.m_nview.GetZDO().Set(SolveRa.ChestFlags.NoTake, true);
            var othersPrivate = World.Chest(new Vector3(0, 0, 2), (ore, 5));
            othersPrivate.m_privacy = Container.PrivacySetting.Private;
            othersPrivate.GetComponent<Piece>().SetCreator(2L);
            var group = World.Chest(new Vector3(0, 0, -2), (ore, 5));
            group.m_privacy = Container.PrivacySetting.Group;
            var open = World.Chest(new Vector3(3, 0, 3), (ore, 5));
            open.SetInUse(true);
            var furnace = Yard.Smelter("smelter", Vector3.zero, coal, (ore, copper));

            Frames.Play();
            // Only kept supplies the furnace: leaving 1 of its 3 ore queues 2, and 2 of its 10
            // coal go to fuel.
            Assert.Equal(2, furnace.ZdoOf().GetInt(ZDOVars.s_queued));
            Assert.Equal((1, 8), (kept.GetInventory().Count(ore), kept.GetInventory().Count(coal)));
            Assert.All(new[] { blocked, othersPrivate, group, open }, c => Assert.Equal(5, c.GetInventory().Count(ore)));

            // No chest already holds copper, so under the store rule the product is dropped
            // instead of stored.
            Frames.PlayFor(12f, 1f);
            Assert.Equal("Copper(Clone)", Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)).name);
        }

        [Fact]
        public void HoneyWithNoRoomStaysInTheHiveUntilTheRetryAndHandExtractionGivesStacks()
        {
            Yard.Start();
            GameObject honey = World.Item("Honey");
            var stacks = new (GameObject, int)[6];
            // Six stacks of 50, which the asserts below expect to leave the chest no room for
            // honey.
            for (int i = 0; i < 6; i++) stacks[i] = (World.Item("Stone" + i), 50);
            var chest = World.Chest(new Vector3(5, 0, 0), stacks);
            Beehive Hive(Vector3 at) => Yard.Place("piece_beehive", at, go =>
            {
                var h = go.AddComponent<Beehive>();
                h.m_honeyItem = honey.AsDrop();
                h.m_spawnPoint = new GameObject("spawn").transform;
                h.m_spawnPoint.SetParent(go.transform, false);
            }).GetComponent<Beehive>();
            Beehive waiting = Hive(Vector3.zero), byHand = Hive(new Vector3(0, 0, 3));

            Frames.Play();
            Frames.Play(1300f);
            Frames.Play(2f);
            // After 1302 s each hive holds 2 honey that the full chest cannot take, so the waiting
            // hive keeps them.
            Assert.Equal(2, waiting.GetHoneyLevel());
            byHand.m_nview.InvokeRPC("RPC_Extract");
            // Extracting by hand drops the 2 honey as one stack of 2 rather than as single items.
            Assert.Equal(2, Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)).m_itemData.m_stack);

            // Freeing a stack does not move the honey at once: 2 s later the chest has none. Only
            // within the next 30 s does the retry store both units and empty the hive.
            chest.GetInventory().RemoveItem(chest.GetInventory().GetAllItems()[0]);
            Frames.Play(2f);
            Assert.Equal(0, chest.GetInventory().Count(honey));
            Frames.Play(30f);
            Assert.Equal(2, chest.GetInventory().Count(honey));
            Assert.Equal(0, waiting.GetHoneyLevel());
        }
    }
}
