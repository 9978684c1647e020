// Craft From Chests in the running bundle: crafting, building, the counts, filling stations and the chest checkbox
// with the chests in range as if they were in the bag.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts a fresh world and drives the real game UI and interactions, then checks bag
    /// and chest counts, messages and `Debug.Exceptions`, so a chest counts as carried only where
    /// the mod hooks in.
    /// </summary>
    public class CraftFromChestsTests
    {
        /// <summary>
        /// Builds the world for one test. It creates the `_GUI` and `_Hud` objects so that
        /// `InventoryGui.instance` and `Hud.instance` exist for the tests. It then returns a player
        /// standing at the origin, so a chest's x coordinate is its distance from the player.
        /// </summary>
        static Player Start()
        {
            World.Start(replacements: false);   // Local Craft From Storage Prime's replacement would pay from chests too
            new GameObject("_GUI").AddComponent<InventoryGui>();
            new GameObject("_Hud").AddComponent<Hud>();
            return World.Player(Vector3.zero);
        }

        /// <summary>
        /// Builds one recipe or piece ingredient: the item's `ItemDrop` and a flat amount, with no
        /// per-level part.
        /// </summary>
        static Piece.Requirement Needs(GameObject item, int amount) =>
            new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount };

        /// <summary>
        /// The recipe goes into `ObjectDB` and into the player's known recipes. Without both, it
        /// would not appear in `m_availableRecipes`, and the tests read `m_availableRecipes[0]`.
        /// </summary>
        static Recipe Recipe(Player player, GameObject made, params Piece.Requirement[] needs)
        {
            var recipe = new Recipe { m_item = made.GetComponent<ItemDrop>(), m_resources = needs };
            ObjectDB.instance.m_recipes.Add(recipe);
            player.AddKnownRecipe(recipe);
            return recipe;
        }

        /// <summary>
        /// The name `$piece_woodwall` is what the building tests search the scene for to count
        /// placed walls, so it must stay the same.
        /// </summary>
        static Piece PiecePrefab(params Piece.Requirement[] needs)
        {
            var piece = Frames.MakePrefab(new GameObject("wood_wall")).AddComponent<Piece>();
            piece.m_name = "$piece_woodwall";
            piece.m_resources = needs;
            return piece;
        }

        /// <summary>
        /// Every key in this file is looked up under a section prefixed with "Craft From Chests -
        /// ". `SetSerializedValue` takes the value as config-file text, such as "70" or "true".
        /// </summary>
        static void Set(string section, string key, string value) =>
            World.Bundle.Config[new BepInEx.Configuration.ConfigDefinition("Craft From Chests - " + section, key)].SetSerializedValue(value);

        [Fact]
        public void CraftingPaysTheShortfallFromANearbyChestAndTheRestFromTheBag()
        {
            // Bag 2 plus chest 10 against a need of 5 wood: the bag pays its 2, and the chest pays
            // the missing 3, so 10 − 3 = 7 stays in it.
            var player = Start();
            var wood = World.Item("Wood");
            var club = World.Item("Club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Recipe(player, club, Needs(wood, 5));
            player.GetInventory().AddItem(wood, 2);
            var chest = World.Chest(new Vector3(10, 0, 0), (wood, 10));

            var gui = InventoryGui.instance;
            gui.Show(null);
            gui.m_craftButton.onClick.Invoke();
            // Plays three seconds of frames so the timed craft finishes before the counts are
            // read.
            Frames.PlayFor(3f);

            Assert.Equal(1, player.GetInventory().Count(club));
            Assert.Equal(0, player.GetInventory().Count(wood));
            Assert.Equal(7, chest.GetInventory().Count(wood));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void CraftingHonoursRangePersonalChestsWardsCartsAndShipsAndItsSwitch()
        {
            var player = Start();
            var wood = World.Item("Wood");
            Recipe(player, World.Item("Club", 1), Needs(wood, 5));
            // Plays a second first, because the chests in range are looked up again only after a
            // second. Without it, a chest just added or removed, or a setting just changed, would
            // not be seen yet.
            bool CanCraft() { Frames.Play(1f); InventoryGui.instance.Show(null); return InventoryGui.instance.m_availableRecipes[0].CanCraft; }

            // Sixty metres is outside the default range and inside the 70 m that is set next.
            var far = World.Chest(new Vector3(60, 0, 0), (wood, 10));
            Assert.False(CanCraft());
            Set("1 - Chests", "Range (m)", "70");
            Assert.True(CanCraft());
            // Each case destroys its chest, so the next `CanCraft` check sees only the chest under
            // test.
            Object.Destroy(far.gameObject);

            var mine = World.Chest(new Vector3(5, 0, 0), (wood, 10));
            // A private chest is used only when the "Personal chests" setting is on and the
            // chest's creator is the local player.
            mine.m_privacy = Container.PrivacySetting.Private;
            Assert.False(CanCraft());
            Set("1 - Chests", "Personal chests", "true");
            Assert.True(CanCraft());
            // With a creator other than the player, the chest is refused again even with the
            // setting on.
            mine.GetComponent<Piece>().SetCreator(2L);   // another player's personal chest
            Assert.False(CanCraft());
            Object.Destroy(mine.gameObject);

            // The ward at 40 m has a 10 m radius and another creator. With `m_checkGuardStone`
            // set, its chest is refused until 1L, the local player here, is added to
            // `m_permitted`.
            var ward = new GameObject("guard_stone");
            ward.transform.position = new Vector3(40, 0, 0);
            ward.AddComponent<Piece>().SetCreator(2L);
            ward.AddComponent<PrivateArea>().m_radius = 10f;
            var warded = World.Chest(new Vector3(40, 0, 0), (wood, 10));
            warded.m_checkGuardStone = true;
            Assert.False(CanCraft());
            ward.GetComponent<PrivateArea>().m_permitted.Add(1L);
            Assert.True(CanCraft());
            Object.Destroy(warded.gameObject);

            // The chest's parent has a `Ship` component, so it is counted only once "Carts and
            // ships" is on.
            var ship = new GameObject("Karve");
            ship.AddComponent<Ship>();
            var onShip = new GameObject("piece_chest_wood");
            onShip.transform.SetParent(ship.transform);
            onShip.AddComponent<Piece>().SetCreator(1L);
            onShip.AddComponent<Container>().GetInventory().AddItem(wood, 10);
            Assert.False(CanCraft());
            Set("1 - Chests", "Carts and ships", "true");
            Assert.True(CanCraft());

            // Turning crafting off in "Use chests for" hides even a chest that passes every other
            // check.
            Set("2 - Use chests for", "Crafting", "false");
            Assert.False(CanCraft());
        }

        [Fact]
        public void BuildingPaysThePieceFromANearbyChest()
        {
            var player = Start();
            var wood = World.Item("Wood");
            player.GetInventory().AddItem(wood, 1);
            var chest = World.Chest(new Vector3(10, 0, 0), (wood, 10));
            // Place mode with a selected piece lets the held Attack button place it on the next
            // frame.
            player.m_inPlaceMode = true;
            player.m_selectedPiece = PiecePrefab(Needs(wood, 4));

            ZInput.HoldButton("Attack");
            Frames.Play();

            Assert.Single(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.m_name == "$piece_woodwall");
            Assert.Equal(0, player.GetInventory().Count(wood));
            // The wall needs 4: the bag pays 1 and the chest pays 3, leaving 10 − 3 = 7.
            Assert.Equal(7, chest.GetInventory().Count(wood));
            // The game's own missing-requirement message must not show, since the chest makes up
            // the shortfall.
            Assert.DoesNotContain(player.Messages, m => m.Text == "$msg_missingrequirement");
        }

        [Fact]
        public void RecipeListAndBuildPanelCountTheChestsAsCarried()
        {
            var player = Start();
            var wood = World.Item("Wood");
            // Bag 2 plus chest 3 makes exactly 5 for the club and more than the 4 the wall needs.
            // So each count passes only if the chest is added to the bag.
            player.GetInventory().AddItem(wood, 2);
            World.Chest(new Vector3(10, 0, 0), (wood, 3));
            Recipe(player, World.Item("Club", 1), Needs(wood, 5));
            player.m_inPlaceMode = true;
            player.m_selectedPiece = PiecePrefab(Needs(wood, 4));

            var gui = InventoryGui.instance;
            gui.Show(null);
            Frames.Play();

            Assert.True(gui.m_availableRecipes[0].CanCraft);
            Assert.True(gui.m_craftButton.interactable);
            // A white amount colour is how the recipe panel and the build HUD show a requirement
            // as met.
            Assert.Equal(Color.white, gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().color);
            Assert.Equal(Color.white, Hud.instance.m_requirementItems[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().color);
            Assert.True(player.HaveRequirements(player.m_selectedPiece, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void UntickingTheCraftingCheckboxKeepsEveryoneOutOfThatChest()
        {
            var player = Start();
            var wood = World.Item("Wood");
            Recipe(player, World.Item("Club", 1), Needs(wood, 5));
            var chest = World.Chest(new Vector3(10, 0, 0), (wood, 10));
            var gui = InventoryGui.instance;

            gui.Show(chest);
            // The checkbox is looked up under the parent of the stack-all button, inside the
            // chest's own window.
            var box = gui.m_stackAllButton.transform.parent.Find("FentetorTakeFromCheckbox").GetComponent<Toggle>();
            Assert.True(box.isOn);
            box.isOn = false;
            // Unticking writes `fentetor_notake` to the chest's ZDO, so the block is shared with
            // other clients and not held only in this UI.
            Assert.True(chest.m_nview.GetZDO().GetBool("fentetor_notake"));
            Assert.True(SolveRa.ChestFlags.TakeBlocked(chest));
            gui.Hide();
            Frames.Play(1f);   // the chests in range are looked up again after a second
            gui.Show(null);
            // With the only chest blocked, the 5 wood cannot be found and the club is no longer
            // craftable.
            Assert.False(gui.m_availableRecipes[0].CanCraft);

            gui.Show(chest);
            Frames.Play();
            // Reopening the chest reads the flag back from the ZDO, so the box stays unticked.
            Assert.False(box.isOn);
            Assert.False(gui.m_containerName.enabled);   // the box stands where the chest's title was
            box.isOn = true;
            Assert.False(chest.m_nview.GetZDO().GetBool("fentetor_notake"));
            // Hiding the checkbox brings the chest's title back straight away, without reopening
            // the window.
            Set("3 - Show", "Take from it checkbox", "false");   // switched off with the window open
            Assert.False(box.gameObject.activeSelf);
            Assert.True(gui.m_containerName.enabled);
            Frames.Play(1f);
            gui.Show(null);
            // Ticking the box back cleared the flag, so after the one-second refresh the chest
            // pays for the club again.
            Assert.True(gui.m_availableRecipes[0].CanCraft);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void AFireTakesFuelFromAChestAndShiftFillsItUpBagFirst()
        {
            var player = Start();
            var wood = World.Item("Wood");
            var chest = World.Chest(new Vector3(10, 0, 0), (wood, 20));
            var fire = new GameObject("fire_pit").AddComponent<Fireplace>();
            fire.m_fuelItem = wood.GetComponent<ItemDrop>();
            // Reads the fire's fuel level from its ZDO value.
            float Fuel() => fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

            // With an empty bag, one plain interaction takes one wood from the chest (20 → 19).
            Assert.True(fire.Interact(player, false, false));
            Assert.Equal(4f, Fuel());
            Assert.Equal(19, chest.GetInventory().Count(wood));

            player.GetInventory().AddItem(wood, 2);
            // Holding Shift fills the fire up, taking from the bag first: 2 from the bag, then 4
            // from the chest (19 → 15). Fuel goes from 4 to 10, and the message reports the 6
            // added and the 4 taken from chests.
            Input.Hold(KeyCode.LeftShift);
            Assert.True(fire.Interact(player, false, false));
            Assert.Equal(10f, Fuel());
            Assert.Equal(0, player.GetInventory().Count(wood));
            Assert.Equal(15, chest.GetInventory().Count(wood));
            Assert.Equal("$msg_added $item_wood x6 (4 from chests)", player.LastMessage);
        }

        [Fact]
        public void SmeltersOvensCookingStationsAndFermentersTakeFromChestsWhenTheBagHasNone()
        {
            var player = Start();
            var (coal, ore, wood, meat, mead) = (World.Item("Coal"), World.Item("CopperOre"), World.Item("Wood"),
                World.Item("RawMeat"), World.Item("MeadBaseTasty"));
            // Every station below finds its input only in this chest, since the bag stays empty
            // throughout (checked at the end).
            var chest = World.Chest(new Vector3(10, 0, 0), (coal, 5), (ore, 30), (wood, 5), (meat, 5), (mead, 2));
            ItemDrop Drop(GameObject item) => item.GetComponent<ItemDrop>();

            var smelter = new GameObject("smelter").AddComponent<Smelter>();
            smelter.m_fuelItem = Drop(coal);
            smelter.m_maxOre = 10;   // Auto Processing sized it on waking
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(ore), m_to = Drop(World.Item("Copper")) });
            // Without Shift, one coal goes in as fuel.
            Assert.True(smelter.OnAddFuel(null, player, null));
            Assert.Equal(1f, smelter.GetFuel());
            Assert.Equal("$msg_added $item_coal", player.LastMessage);
            Input.Hold(KeyCode.LeftShift);
            // With Shift held, ore is added up to `m_maxOre`: 10 ore leave the chest (30 → 20) in
            // a single interaction.
            Assert.True(smelter.OnAddOre(null, player, null));
            Assert.Equal(10, smelter.GetQueueSize());
            Assert.Equal(20, chest.GetInventory().Count(ore));
            Assert.Equal("$msg_added $item_copperore x10", player.LastMessage);
            Frames.Play();

            var oven = new GameObject("piece_oven").AddComponent<CookingStation>();
            // The oven takes one wood as fuel and one raw meat into its single slot. Both come
            // from the chest, leaving 4 of each.
            oven.m_useFuel = true;
            oven.m_fuelItem = Drop(wood);
            oven.m_slots = new[] { new GameObject("slot0").transform };
            oven.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop(meat), m_to = Drop(World.Item("CookedMeat")) });
            Assert.True(oven.OnAddFuelSwitch(null, player, null));
            Assert.Equal(1f, oven.GetFuel());
            Assert.True(oven.OnInteract(player));
            Assert.Equal("RawMeat", oven.m_nview.GetZDO().GetString("slot0"));
            Assert.Equal((4, 4), (chest.GetInventory().Count(wood), chest.GetInventory().Count(meat)));

            // The fermenter takes one mead base (2 → 1) and starts fermenting.
            var barrel = new GameObject("fermenter").AddComponent<Fermenter>();
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop(mead), m_to = Drop(World.Item("MeadTasty")) });
            Assert.True(barrel.Interact(player, false, false));
            Assert.Equal(Fermenter.Status.Fermenting, barrel.GetStatus());
            Assert.Equal(1, chest.GetInventory().Count(mead));
            Assert.Equal("$msg_added $item_meadbasetasty", player.LastMessage);
            Assert.Empty(player.GetInventory().GetAllItems());
        }

        [Fact]
        public void ChestCountsShowWhatBagAndChestsHoldAboveEachRequirement()
        {
            var player = Start();
            var (wood, stone, flint) = (World.Item("Wood"), World.Item("Stone"), World.Item("Flint"));
            // Bag 2 wood and chest 7 wood plus 3 stone. Flint is in neither place, so its rows get
            // no label.
            player.GetInventory().AddItem(wood, 2);
            World.Chest(new Vector3(10, 0, 0), (wood, 7), (stone, 3));
            Recipe(player, World.Item("Club", 1), Needs(wood, 5), Needs(flint, 1));
            player.m_inPlaceMode = true;
            player.m_selectedPiece = PiecePrefab(Needs(stone, 4), Needs(flint, 2));
            // Returns the text of the active `zaltavio_count` child, or null when that child is
            // missing or hidden.
            string Label(GameObject row) =>
                row.transform.Find("zaltavio_count") is Transform t && t.gameObject.activeSelf ? t.GetComponent<TMPro.TMP_Text>().text : null;

            InventoryGui.instance.Show(null);
            Frames.Play();

            var craft = InventoryGui.instance.m_recipeRequirementList;
            // The craft row for wood shows +9, the bag's 2 plus the chest's 7. The flint row shows
            // nothing.
            Assert.Equal(("+9", null), (Label(craft[0]), Label(craft[1])));
            var build = Hud.instance.m_requirementItems;
            // The build HUD shows +3 stone from the chest and nothing for flint.
            Assert.Equal(("+3", null), (Label(build[0]), Label(build[1])));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void AChestOwnedElsewhereIsAskedForAndTheNextTryTakesFromIt()
        {
            var player = Start();
            var wood = World.Item("Wood");
            var chest = World.Chest(new Vector3(10, 0, 0), (wood, 10));
            // Another client owns the chest's ZDO, so the player cannot take from it straight
            // away.
            chest.m_nview.GetZDO().SetOwner(2L);   // another client holds it
            player.m_inPlaceMode = true;
            player.m_selectedPiece = PiecePrefab(Needs(wood, 4));
            int Placed() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(p => p.m_name == "$piece_woodwall");

            ZInput.HoldButton("Attack");
            Frames.Play();
            // The first try only asks for ownership: no wall is placed, the chest's window stays
            // closed, and the player is told to try again instead of seeing the
            // missing-requirement message.
            Assert.True(chest.m_nview.IsOwner());   // the owner granted the request
            Assert.False(InventoryGui.IsVisible());   // the answer does not open the chest's window
            Assert.Equal(0, Placed());
            Assert.Equal("Getting the materials from a chest: try again", player.LastMessage);
            Assert.DoesNotContain(player.Messages, m => m.Text == "$msg_missingrequirement");

            // One frame without Attack is played between the two tries before the button is held
            // again.
            Frames.Play();
            ZInput.HoldButton("Attack");
            Frames.Play();
            Assert.Equal(1, Placed());
            // The second try owns the chest and takes all 4 wood from it (10 → 6).
            Assert.Equal(6, chest.GetInventory().Count(wood));
        }

        [Fact]
        public void LocalCraftFromStoragePrimesSettingsAreTakenOverOnceAndThePlugInSwitchedOff()
        {
            // The old plugin's config goes into a fresh temporary directory, named after
            // `OldPrime.Guid`. Its Distance is 30, crafting is on and building is off, and its
            // container list names a private chest and a Karve.
            var dir = System.IO.Directory.CreateTempSubdirectory("fentetor-test-").FullName;
            BepInEx.Paths.ConfigPath = dir;
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, OldPrime.Guid + ".cfg"), string.Join("\n",
                "[01 - General]", "Enabled = true", "ContainerTypes = piece_chest_wood, piece_chest_private, Karve",
                "[02 - Craft from Storage]", "Enabled = true", "Distance = 30", "[03 - Build from Storage]", "Enabled = false"));
            var old = new GameObject("Old").AddComponent<OldPrime>();
            // Registering the plugin's info in the chainloader makes it count as installed when
            // the world starts.
            BepInEx.Bootstrap.Chainloader.PluginInfos[OldPrime.Guid] = old.Info;

            World.Start(configDir: dir);

            // The expected log line carries Distance over as the range and building over as off.
            // It also reports personal chests and carts and ships as on, matching the private
            // chest and the Karve in the old container list.
            Assert.True(World.Logged("Took over Local Craft From Storage's settings once: range 30 m, crafting True, building False, " +
                "fires and stations True, personal chests True, carts and ships True."));
            var cfg = World.Cfg.Replace("\r", "");
            Assert.Contains("Range (m) = 30\n", cfg);
            Assert.Contains("Building = false\n", cfg);
            // The `.migrated.txt` file next to the config records that the takeover is done, so it
            // runs only once.
            Assert.Contains("#once:Craft From Chests:from local craft from storage",
                System.IO.File.ReadAllText(World.CfgPath.Replace(".cfg", ".migrated.txt")));
            // The installed old plugin is disabled and a line is logged about it.
            Assert.False(old.enabled);
            Assert.True(World.Logged("Local Craft From Storage Prime is installed too: switched it off"));
        }

        [Fact]
        public void LeaveOneInEachChestKeepsTheLastOneInItsChest()
        {
            var player = Start();
            var wood = World.Item("Wood");
            var chest = World.Chest(new Vector3(10, 0, 0), (wood, 5));
            // With "Leave 1 in each chest" on, only 4 of the chest's 5 wood can be taken.
            Set("Chest rules", "Leave 1 in each chest", "true");
            var recipe = Recipe(player, World.Item("Club", 1), Needs(wood, 5));
            var gui = InventoryGui.instance;
            Frames.Play(1f);
            gui.Show(null);
            // 5 wood are needed but only 4 can be taken, so the club is not craftable.
            Assert.False(gui.m_availableRecipes[0].CanCraft);

            // Lowering the need to 4 uses up everything that can be taken, and the chest keeps its
            // last wood.
            recipe.m_resources[0].m_amount = 4;
            Frames.Play();
            gui.Show(null);
            gui.m_craftButton.onClick.Invoke();
            Frames.PlayFor(3f);
            Assert.Equal(1, chest.GetInventory().Count(wood));
        }
    }

    /// <summary>Stands in for Local Craft From Storage Prime under the id its config file is named after.</summary>
    [BepInEx.BepInPlugin(Guid, "Local Craft From Storage Prime", "1.0.0")]
    public class OldPrime : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// The config file in the takeover test and the `PluginInfos` key are both named from this
        /// id.
        /// </summary>
        public const string Guid = "ExampleModder.valheim.localcraftfromstorageprime";
    }
}
