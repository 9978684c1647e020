using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StorageLinkTests
    {
        static TMP_Text Label(GameObject row) => row.transform.Find("zaltavio_count")?.GetComponent<TMP_Text>();

        static string Shown(GameObject row)
        {
            var label = Label(row);
            return label != null && label.gameObject.activeSelf ? label.text : "";
        }

        [Fact]
        public void CraftStorageCountShowsBagPlusChestsInRangeAboveEachRequirementAndNothingWhileRecycling()
        {
            World.Start();
            // Craft From Chests puts its own label of the same name on these rows
            World.Bundle.Config.Bind(SolveRa.FentetorPlugin.ModulesSection, "Craft From Chests", true).Value = false;
            var wood = World.Item("Wood");
            var stone = World.Item("Stone");
            var club = World.Item("Club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            var recipe = new Recipe();
            recipe.m_item = club.GetComponent<ItemDrop>();
            recipe.m_craftingStation = bench;
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 3 },
                new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 2 },
            };
            ObjectDB.instance.m_recipes.Add(recipe);
            var player = World.Player(Vector3.zero);
            player.AddKnownRecipe(recipe);
            player.SetCraftingStation(bench);
            player.GetInventory().AddItem(wood, 2);
            World.Chest(new Vector3(3, 0, 0), (wood, 5), (stone, 4));
            World.Chest(new Vector3(60, 0, 0), (wood, 40), (stone, 40));   // out of range
            var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            var hud = new GameObject("Hud").AddComponent<Hud>();

            gui.Show(null);
            Frames.Play();
            Assert.Equal("+7", Shown(gui.m_recipeRequirementList[0]));
            Assert.Equal("+4", Shown(gui.m_recipeRequirementList[1]));
            Assert.Equal(new Color(0.45f, 0.95f, 0.35f), Label(gui.m_recipeRequirementList[0]).color);

            var piece = new GameObject("piece_wall").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 1 } };
            player.m_inPlaceMode = true;
            player.m_selectedPiece = piece;
            Frames.Play();
            Assert.Equal("+4", Shown(hud.m_requirementItems[0]));

            player.GetInventory().AddItem(club, 1);
            player.GetInventory().GetItem("$item_club").m_gridPos = new Vector2i(0, 1);   // off the hotbar
            gui.UpdateCraftingPanel();
            gui.m_tabUpgrade.transform.parent.Find("RecycleTab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Frames.PlayFor(1f);
            Assert.True(gui.m_recipeRequirementList[0].activeSelf);
            Assert.Equal("", Shown(gui.m_recipeRequirementList[0]));
            Assert.Empty(Debug.Exceptions);
        }
    }
}
