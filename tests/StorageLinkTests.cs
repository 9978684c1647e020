/*
 * Tests the storage-link modules. They show counts of materials in nearby chests on requirement
 * rows, reuse a loaded chest list for a short time, fill smelters and fermenters from chests on a
 * Shift use, pay for crafting from chests but not for recycling, and honour container markers
 * during auto processing. Several tests switch off other modules that do overlapping work, so only
 * the module under test acts. The helpers build a known club recipe at a workbench, a smelter
 * wired before it wakes, and marker items.
 */
using TMPro;
using UnityEngine;
using Xunit;
using LocalCraftFromStoragePrime;

namespace Tests
{
    public class StorageLinkTests
    {
        /// <summary>
        /// Gives null when the row has no child of that name.
        /// </summary>
        static TMP_Text Label(GameObject row) => row.transform.Find("zaltavio_count")?.GetComponent<TMP_Text>();

        /// <summary>
        /// An absent or inactive label reads as "", so a test compares one string for both cases.
        /// </summary>
        static string Shown(GameObject row)
        {
            var label = Label(row);
            return label != null && label.gameObject.activeSelf ? label.text : "";
        }

        /// <summary>A workbench with a known club recipe (3 wood, 2 stone), and the player at it.</summary>
        static (Player player, CraftingStation bench, GameObject wood, GameObject stone, GameObject club) ClubAtWorkbench()
        {
            var wood = World.Item("Wood");
            var stone = World.Item("Stone");
            var club = World.Item("Club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            var recipe = new Recipe { m_item = club.GetComponent<ItemDrop>(), m_craftingStation = bench };
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 3 },
                new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 2 },
            };
            ObjectDB.instance.m_recipes.Add(recipe);
            var player = World.Player(Vector3.zero);
            player.AddKnownRecipe(recipe);
            player.SetCraftingStation(bench);
            return (player, bench, wood, stone, club);
        }

        /// <summary>
        /// Moves the item's stack to grid position (0, 1), off the top row.
        /// </summary>
        static void OffTheHotbar(Inventory bag, GameObject item) =>
            bag.GetItem(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).m_gridPos = new Vector2i(0, 1);

        /// <summary>
        /// The recycle tab is found as a sibling named "RecycleTab" beside the upgrade tab, and its
        /// click is run directly.
        /// </summary>
        static void PressRecycleTab(InventoryGui gui) =>
            gui.m_tabUpgrade.transform.parent.Find("RecycleTab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

        /// <summary>
        /// Binding with default true returns the existing switch, which is then turned off.
        /// </summary>
        static void SwitchOff(string module) =>
            World.Bundle.Config.Bind(SolveRa.FentetorPlugin.ModulesSection, module, true).Value = false;

        [Fact]
        public void CraftStorageCountShowsBagPlusChestsInRangeAboveEachRequirementAndNothingWhileRecycling()
        {
            World.Start();
            SwitchOff("Craft From Chests");   // puts its own label of the same name on these rows
            var (player, bench, wood, stone, club) = ClubAtWorkbench();
            player.GetInventory().AddItem(wood, 2);
            // With the bench at x 10, the chest at 25 is 15 m from the bench but 25 m from the
            // player, the chest at -12 is 12 m from the player but 22 m from the bench, and the
            // chest at 60 is far from both.
            bench.transform.position = new Vector3(10, 0, 0);
            World.Chest(new Vector3(25, 0, 0), (wood, 5), (stone, 4));     // in range of the station, not of the player
            World.Chest(new Vector3(-12, 0, 0), (stone, 1));               // in range of the player, not of the station
            World.Chest(new Vector3(60, 0, 0), (wood, 40), (stone, 40));   // out of range
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            var hud = new GameObject("Hud").AddComponent<Hud>();

            gui.Show(null);
            Frames.Play();
            // Counts are taken around the station: wood is 5 from the chest at 25 plus 2 in the
            // bag, giving +7; stone is +4, since the chest at -12 lies outside the station's
            // range.
            Assert.Equal("+7", Shown(gui.m_recipeRequirementList[0]));
            Assert.Equal("+4", Shown(gui.m_recipeRequirementList[1]));
            Assert.Equal(new Color(0.45f, 0.95f, 0.35f), Label(gui.m_recipeRequirementList[0]).color);

            var piece = new GameObject("piece_wall").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 1 } };
            player.m_inPlaceMode = true;
            player.m_selectedPiece = piece;
            Frames.Play();
            // In build mode with the bench still at x 10, the stone count still comes from the
            // station's side: +4.
            Assert.Equal("+4", Shown(hud.m_requirementItems[0]));
            bench.transform.position = new Vector3(-40, 0, 0);             // no station in reach: around the player
            // With the bench 40 m away, counting moves to the player, and the 0.6 s wait goes past
            // the chest-list reuse time, so only the chest at -12 counts: +1.
            Frames.Play(0.6f);
            Assert.Equal("+1", Shown(hud.m_requirementItems[0]));

            player.GetInventory().AddItem(club, 1);
            OffTheHotbar(player.GetInventory(), club);
            gui.UpdateCraftingPanel();
            PressRecycleTab(gui);
            Frames.PlayFor(1f);
            Assert.True(gui.m_recipeRequirementList[0].activeSelf);
            // On the recycle tab the row stays active, but its count label is hidden.
            Assert.Equal("", Shown(gui.m_recipeRequirementList[0]));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void CraftStorageSpeedupReusesTheLoadedChestsForTheSamePlayerStationAndPlaceWithinTheReuseTime()
        {
            World.Start();
            var wood = World.Item("Wood");
            var player = World.Player(Vector3.zero);
            var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            player.SetCraftingStation(bench);
            World.Chest(new Vector3(2, 0, 0), (wood, 5));
            // The count covers the whole chest list the current context loads.
            int Count() => LinkedMaterialCounts.CountAvailable(
                MaterialLinkContextFactory.ForSelectedRecipe(player, LinkMode.RequirementDisplay), "$item_wood", -1, true, int.MaxValue);

            Assert.Equal(5, Count());
            World.Chest(new Vector3(3, 0, 0), (wood, 4));
            Assert.Equal(5, Count());       // within 0.2 s: the chests loaded before
            Frames.Play(0.3f);
            // After 0.3 s the 0.2 s reuse time is over, so the chest added at 3 m is seen: 5 + 4 =
            // 9.
            Assert.Equal(9, Count());       // past it: loaded again
            World.Chest(new Vector3(4, 0, 0), (wood, 1));
            // Moving the bench changes the place, so the list is loaded again at once: 5 + 4 + 1 =
            // 10.
            bench.transform.position = new Vector3(1, 0, 0);
            Assert.Equal(10, Count());      // another place: loaded again
            World.Bundle.Config.Bind("Craft From Storage Speedup - General", "Reuse chest list for (s)", 0.2f).Value = 0f;
            World.Chest(new Vector3(5, 0, 0), (wood, 2));
            // A reuse time of 0 loads the chests on every count: 10 + 2 = 12.
            Assert.Equal(12, Count());      // 0: never reused
        }

        /// <summary>A smelter whose fuel and ore switches are wired to it as it wakes.</summary>
        static Smelter Smelter(Vector3 at, GameObject fuel, GameObject ore, GameObject product)
        {
            var go = new GameObject("smelter");
            go.transform.position = at;
            // Inactive while fields are set, so the fuel item, conversion and both switches exist
            // when the smelter wakes and wires them.
            go.SetActive(false);
            var smelter = go.AddComponent<Smelter>();
            smelter.m_fuelItem = fuel.GetComponent<ItemDrop>();
            // 1000 s per product keeps ore from smelting during a test unless the test lowers it.
            smelter.m_secPerProduct = 1000f;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = product.GetComponent<ItemDrop>() });
            smelter.m_addWoodSwitch = new GameObject("add_wood").AddComponent<Switch>();
            smelter.m_addOreSwitch = new GameObject("add_ore").AddComponent<Switch>();
            go.SetActive(true);
            return smelter;
        }

        [Fact]
        public void ShiftUseOnASmelterSwitchWithNothingCarriedFillsItFromTheChestsInRangeAndBetterSmelterStillServesCarriers()
        {
            World.Start();
            SwitchOff("Auto Processing");     // its own Shift+use and automatic filling
            SwitchOff("Craft From Chests");   // its own Shift fill from chests
            var coal = World.Item("Coal");
            var ore = World.Item("CopperOre");
            var copper = World.Item("Copper");
            var player = World.Player(Vector3.zero);
            var smelter = Smelter(new Vector3(2, 0, 0), coal, ore, copper);
            var chest = World.Chest(new Vector3(4, 0, 0), (coal, 30), (ore, 3)).GetInventory();
            var far = World.Chest(new Vector3(40, 0, 0), (ore, 10)).GetInventory();

            player.GetInventory().AddItem(coal, 4);
            smelter.m_addWoodSwitch.Interact(player, false, false);      // BetterSmelter: all 4 at once
            Assert.Equal(4f, smelter.GetFuel());
            Assert.Equal("$msg_added $item_coal x4", player.LastMessage);

            // Shift held with nothing carried makes the switch fill from chests in range.
            Input.Hold(KeyCode.LeftShift);
            smelter.m_addWoodSwitch.Interact(player, false, false);
            Frames.PlayFor(1f);
            // 4 already loaded plus 5 from the chest gives 9, and the chest goes from 30 to 25
            // coal.
            Assert.Equal(9f, smelter.GetFuel());                        // full but the one slot left free
            Assert.Equal(25, chest.Count(coal));

            Input.Hold(KeyCode.LeftShift);
            smelter.m_addOreSwitch.Interact(player, false, false);
            Frames.PlayFor(1f);
            // The near chest's 3 ore are all queued; the chest 40 m away keeps its 10.
            Assert.Equal(3, smelter.GetQueueSize());                    // until the chests in range are out
            Assert.Equal(0, chest.Count(ore));
            Assert.Equal(10, far.Count(ore));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void UsingAnEmptyRoofedFermenterWithNoMeadBaseCarriedTakesOneFromAChestInRange()
        {
            World.Start();
            SwitchOff("Auto Fermenter");      // fills fermenters from chests by itself
            SwitchOff("Craft From Chests");   // its own mead base from chests
            var meadBase = World.Item("MeadBaseTasty");
            var mead = World.Item("MeadTasty");
            var player = World.Player(Vector3.zero);
            var fermenter = new GameObject("fermenter").AddComponent<Fermenter>();
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase.GetComponent<ItemDrop>(), m_to = mead.GetComponent<ItemDrop>() });
            var chest = World.Chest(new Vector3(3, 0, 0), (meadBase, 2)).GetInventory();

            // Without a roof nothing is taken, so a base is never pulled out for a fermenter that
            // would refuse it.
            fermenter.m_hasRoof = false;
            fermenter.Interact(player, false, false);
            Assert.Equal(Fermenter.Status.Empty, fermenter.GetStatus());
            Assert.Equal(2, chest.Count(meadBase));                     // nothing taken that it would refuse

            fermenter.m_hasRoof = true;
            // With a roof, one base comes from the chest (2 to 1) and fermentation starts.
            Assert.True(fermenter.Interact(player, false, false));
            Assert.Equal(Fermenter.Status.Fermenting, fermenter.GetStatus());
            Assert.Equal("MeadBaseTasty".GetStableHashCode(), fermenter.m_nview.GetZDO().GetInt(ZDOVars.s_content));
            Assert.Equal(1, chest.Count(meadBase));
            Assert.Equal("$msg_added $item_meadbasetasty", player.LastMessage);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void WhileTheRecycleTabIsActiveCraftingDoesNotPayThroughTheStoragePayment()
        {
            World.Start();
            SwitchOff("Craft From Chests");   // pays from chests by itself
            var (player, _, wood, stone, club) = ClubAtWorkbench();
            var bag = player.GetInventory();
            bag.AddItem(wood, 1);
            var chest = World.Chest(new Vector3(3, 0, 0), (wood, 5), (stone, 4)).GetInventory();
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.Show(null);

            // The club costs 3 wood and 2 stone; the bag's 1 wood is used and the chest gives the
            // other 2 wood and 2 stone, leaving it 3 wood and 2 stone.
            gui.m_craftButton.onClick.Invoke();                          // crafting: what the bag lacks comes from the chest
            Frames.PlayFor(2.5f);
            Assert.Equal(1, bag.Count(club));
            Assert.Equal((3, 2), (chest.Count(wood), chest.Count(stone)));

            OffTheHotbar(bag, club);
            PressRecycleTab(gui);
            // Recycling returns 3 wood and 2 stone to the bag, and the chest keeps the same counts
            // as before.
            gui.m_craftButton.onClick.Invoke();                          // recycling: nothing is taken from the chest
            Frames.PlayFor(2.5f);
            Assert.Equal(0, bag.Count(club));
            Assert.Equal((3, 2), (bag.Count(wood), bag.Count(stone)));
            Assert.Equal((3, 2), (chest.Count(wood), chest.Count(stone)));
            Assert.Empty(Debug.Exceptions);
        }

        static GameObject Marker(string sharedName)
        {
            // The prefab is named after the marker without its leading '$', while the shared name
            // carries the marker itself, which is what the policy matches.
            var marker = World.Item(sharedName.TrimStart('$'));
            marker.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = sharedName;
            return marker;
        }

        [Fact]
        public void AutoProcessingHonoursTheContainerMarkers()
        {
            World.Start();
            var coal = World.Item("Coal");
            var ore = World.Item("CopperOre");
            var copper = World.Item("Copper");
            // The player stands 10 m away along z.
            World.Player(new Vector3(0, 0, 10));
            var noDeposit = World.Chest(new Vector3(1, 0, 0), (Marker(ContainerMarkerPolicy.NoDeposit), 1), (copper, 1)).GetInventory();
            var noWithdraw = World.Chest(new Vector3(2, 0, 0), (Marker(ContainerMarkerPolicy.NoWithdraw), 1), (ore, 5)).GetInventory();
            var keptRow = World.Chest(new Vector3(3, 0, 0), (Marker(ContainerMarkerPolicy.KeepRow), 1), (ore, 4)).GetInventory();   // the ore in the marker's row
            var plain = World.Chest(new Vector3(4, 0, 0), (ore, 2), (coal, 10)).GetInventory();
            var smelter = Smelter(Vector3.zero, coal, ore, copper);
            // 10 s per product lets both ore from the plain chest smelt within 25 s.
            smelter.m_secPerProduct = 10f;

            Frames.PlayFor(25f, 0.5f);
            // Ore is taken only from the plain chest; the no-withdraw chest and the ore kept in
            // the marker's row stay.
            Assert.Equal((5, 4, 0), (noWithdraw.Count(ore), keptRow.Count(ore), plain.Count(ore)));
            Assert.Equal(1, noDeposit.Count(copper));                   // holds copper, but may not be stored into
            // The 2 copper from the plain chest's 2 ore land in the no-withdraw chest at 2 m, not
            // in the no-deposit chest at 1 m.
            Assert.Equal(2, noWithdraw.Count(copper));                  // the nearest that may
            Assert.Empty(Debug.Exceptions);
        }
    }
}
