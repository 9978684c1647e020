/*
 * Drives the cookbook window through key presses and UI events. Start builds the session, the
 * inventory and menu windows and a player, optionally a kitchen of recipes and extra fish. It then
 * plays six seconds so the book built in the background exists. Tests find the book canvas by
 * name, open it with K, and read its rows back from the list content, top first by on-screen
 * height. Settings the book writes, such as grouping, sorting, folding and the undiscovered
 * filter, are checked in the config text through World.Cfg.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class CookbookTests
    {
        // The bundle, the game's windows and a player; the book is built in the background five seconds later.
        static Player Start(bool kitchen = false, int fish = 0)
        {
            World.Start();
            new GameObject("_GameMain").AddComponent<InventoryGui>();
            new GameObject("Menu").AddComponent<Menu>();
            var player = World.Player(Vector3.zero);
            if (kitchen) Kitchen(player);
            // Each fish becomes a known food, making the list longer than the window can show.
            for (int i = 0; i < fish; i++) player.AddKnownItem(Drop(Food("Fish" + i, 10f, 10f, 600f, 1f)).m_itemData);
            Frames.PlayFor(6f);
            return player;
        }

        /// <summary>
        /// Returns null when no canvas has that name, and throws if more than one does.
        /// </summary>
        static Canvas Book => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).SingleOrDefault(c => c.name == "FentetorCookbook");

        // Held for a frame, then let go for one.
        static void Press(KeyCode key)
        {
            Input.Hold(key);
            Frames.Play();
            Frames.Play();
        }


        static GameObject Food(string name, float health, float stamina, float seconds, float regen)
        {
            var go = World.Item(name, 10, ItemDrop.ItemData.ItemType.Consumable);
            var s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Each food gets one sprite as its icon; the tuple then sets health, stamina, burn
            // time in seconds and hp a tick, in that order.
            s.m_icons = new[] { new Sprite() };
            (s.m_food, s.m_foodStamina, s.m_foodBurnTime, s.m_foodRegen) = (health, stamina, seconds, regen);
            return go;
        }

        static ItemDrop Drop(GameObject go) => go.GetComponent<ItemDrop>();

        static T Station<T>(string name) where T : Component
        {
            var go = Frames.MakePrefab(new GameObject(name));
            // The piece name is "$" plus the prefab name, which is how the station column shows
            // it, as in "$piece_cookingstation".
            go.AddComponent<Piece>().m_name = "$" + name;
            // The prefab goes into ZNetScene's prefab list so it is registered like a game piece.
            ZNetScene.instance.m_prefabs.Add(go);
            return go.AddComponent<T>();
        }

        static Recipe Recipe(GameObject item, CraftingStation at, params (GameObject item, int amount)[] parts)
        {
            var recipe = new Recipe { m_item = Drop(item), m_craftingStation = at,
                m_resources = parts.Select(p => new Piece.Requirement { m_resItem = Drop(p.item), m_amount = p.amount }).ToArray() };
            // Only the item, station and resources are set here; the kitchen sets the minimum
            // level and the amount afterwards.
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        // Meat cooked on a cooking station; a stew of it with a carrot at a level 2 cauldron, making 2; a mead
        // base made of honey, fermented into 6 meads; a cake the player has not found.
        static void Kitchen(Player player)
        {
            var raw = World.Item("RawMeat");
            var cooked = Food("CookedMeat", 30f, 10f, 1200f, 2f);
            Station<CookingStation>("piece_cookingstation").m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop(raw), m_to = Drop(cooked) });
            // The cauldron is a plain CraftingStation object, not a registered prefab, named only
            // through m_name.
            var cauldron = new GameObject("piece_cauldron").AddComponent<CraftingStation>();
            cauldron.m_name = "$piece_cauldron";
            var stew = Food("Stew", 40f, 40f, 1800f, 3f);
            var recipe = Recipe(stew, cauldron, (cooked, 2), (World.Item("Carrot"), 1));
            (recipe.m_minStationLevel, recipe.m_amount) = (2, 2);
            var mead = Food("MeadTasty", 0f, 0f, 0f, 0f);
            // The mead has no food values; its row shows this tooltip without the $se_ttl line,
            // and its 600 s as 10m.
            Drop(mead).m_itemData.m_shared.m_consumeStatusEffect = new StatusEffect { m_tooltip = "Stamina regen <color=orange>+50%</color>\n$se_ttl", m_ttl = 600f };
            var meadBase = World.Item("MeadBaseTasty");
            Recipe(meadBase, cauldron, (World.Item("Honey"), 10));
            Station<Fermenter>("piece_fermenter").m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop(meadBase), m_to = Drop(mead), m_producedItems = 6 });
            // The cake is created but not made known, so it appears only with Show undiscovered
            // on.
            Food("Cake", 20f, 60f, 3000f, 0f);
            foreach (var known in new[] { cooked, stew, mead }) player.AddKnownItem(Drop(known).m_itemData);
        }

        // The rows shown, top first: the row's own texts (name, values, made at...) and its ingredients' tooltips.
        static List<(string[] Texts, string[] Ingredients)> Rows(Canvas book) =>
            book.transform.Find("Window/List/Content").Cast<Transform>()
                .Where(t => t.name == "Row" && ((RectTransform)t).anchoredPosition.y > -100000f)
                .OrderByDescending(t => ((RectTransform)t).anchoredPosition.y)
                .Select(t => (t.Cast<Transform>().Select(c => c.GetComponent<TextMeshProUGUI>()).Where(c => c != null).Select(c => c.text).ToArray(),
                    t.Find("Ingredients/Strip").GetComponentsInChildren<UITooltip>(true).Select(u => u.m_text).ToArray()))
                .ToList();

        [Fact]
        public void OpenKeyOpensTheBookBuiltInTheBackgroundAndKeyXEscapeDeathOrAnotherWindowCloseIt()
        {
            var player = Start();
            var book = Book;
            Assert.False(book.enabled);
            Press(KeyCode.K);
            Assert.True(book.enabled);
            Press(KeyCode.K);
            Assert.False(book.enabled);

            Press(KeyCode.K);
            book.GetComponentsInChildren<Button>().Single(b => b.GetComponent<TextMeshProUGUI>()?.text == "X").onClick.Invoke();
            Assert.False(book.enabled);

            Press(KeyCode.K);
            Press(KeyCode.Escape);
            Assert.False(book.enabled);
            Assert.False(Menu.IsVisible()); // the Escape closed only the book

            Press(KeyCode.K);
            // Zero health closes the book; health goes back to 100 for the next steps.
            player.m_health = 0f;
            Frames.Play();
            Assert.False(book.enabled);
            player.m_health = 100f;

            Press(KeyCode.K);
            // Showing the inventory closes the book, and K then does not reopen it while the
            // inventory is up.
            InventoryGui.instance.Show(null);
            Frames.Play();
            Assert.False(book.enabled);
            Press(KeyCode.K); // no book over the inventory
            Assert.False(book.enabled);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void BookListsFoundFoodsAndMeadsWithValuesStationYieldAndIngredientsDownTheChain()
        {
            Start(kitchen: true);
            Press(KeyCode.K);
            var rows = Rows(Book);
            Assert.Equal(3, rows.Count);
            // Cooked meat: 30 health, 10 stamina, no eitr, 40 in total, 1200 s shown as 20m, 2
            // regen, and the station it is cooked on.
            Assert.Equal(new[] { "$item_cookedmeat", "30", "10", "-", "40", "20m", "2", "$piece_cookingstation" }, rows[0].Texts);
            Assert.Equal(new[] { "1x $item_rawmeat" }, rows[0].Ingredients);
            // The stew's station cell adds the minimum level 2 and the yield x2; its ingredients
            // go down the chain, listing the raw meat behind the cooked meat.
            Assert.Equal(new[] { "$item_stew", "40", "40", "-", "80", "30m", "3", "$piece_cauldron 2 <color=#9a948a>x2</color>" }, rows[1].Texts);
            Assert.Equal(new[] { "1x $item_carrot", "2x $item_cookedmeat\nCooked on: $piece_cookingstation", "1x $item_rawmeat" }, rows[1].Ingredients);
            // A mead row has only its duration, the fermenter with 6 per batch, and the effect's
            // tooltip in place of food values.
            Assert.Equal(new[] { "$item_meadtasty", "10m", "$piece_fermenter <color=#9a948a>x6</color>", "Stamina regen <color=orange>+50%</color>" }, rows[2].Texts);
            Assert.Equal(new[] { "1x $item_meadbasetasty\nMade at: $piece_cauldron\nThen: $piece_fermenter", "10x $item_honey" }, rows[2].Ingredients);

            // Turning the toggle on adds the cake as the second row, marked not found and
            // gathered, and saves the setting.
            Book.GetComponentsInChildren<Toggle>().Single().isOn = true; // "Show undiscovered"
            rows = Rows(Book);
            Assert.Equal(4, rows.Count);
            Assert.Equal(new[] { "$item_cake <size=75%><color=#9a948a>(not found yet)</color></size>", "20", "60", "-", "80", "50m", "-", "Gathered", "found in the world" }, rows[1].Texts);
            Assert.Contains("Show undiscovered = true", World.Cfg);
            Assert.Empty(Debug.Exceptions);
        }

        static void Click(Canvas book, string path) => book.transform.Find(path).GetComponent<Button>().onClick.Invoke();

        static string[] Names(Canvas book) => Rows(book).Select(r => r.Texts[0]).ToArray();

        [Fact]
        public void ColumnTitlesSortTabsGroupArrowsFoldAndSearchFiltersEachWritingItsSetting()
        {
            Start(kitchen: true);
            Press(KeyCode.K);
            var book = Book;
            // Grouping is switched off first so the sort order alone decides the rows.
            Click(book, "Window/GroupNone");
            // The first click sorts by health highest first (stew 40, meat 30) and the second
            // reverses it; the mead, with no health value, stays last both times.
            Click(book, "Window/Header/ColHealth");
            Assert.Equal(new[] { "$item_stew", "$item_cookedmeat", "$item_meadtasty" }, Names(book));
            Click(book, "Window/Header/ColHealth");
            Assert.Equal(new[] { "$item_cookedmeat", "$item_stew", "$item_meadtasty" }, Names(book));
            Assert.Contains("Group by = None", World.Cfg);
            Assert.Contains("Sort by = Health", World.Cfg);
            Assert.Contains("Highest first = false", World.Cfg);

            Click(book, "Window/GroupStation");
            // Each group header's text starts with the station name; splitting on spaces keeps
            // only that first word.
            var groups = book.transform.Find("Window/List/Content").Cast<Transform>().Where(t => t.name == "Group" && ((RectTransform)t).anchoredPosition.y > -100000f)
                .OrderByDescending(t => ((RectTransform)t).anchoredPosition.y).Select(t => t.GetComponentInChildren<TextMeshProUGUI>().text.Split(' ')[0]);
            Assert.Equal(new[] { "$piece_cauldron", "$piece_cookingstation" }, groups);
            Assert.Contains("Group by = Station", World.Cfg);

            // Folding food leaves only the mead, folding meads next leaves nothing, and both folds
            // are saved.
            Click(book, "Window/Header/FoodArrow");
            Assert.Equal(new[] { "$item_meadtasty" }, Names(book));
            Click(book, "Window/List/Content/Meads");
            Assert.Empty(Names(book));
            Assert.Contains("Show food = false", World.Cfg);
            Assert.Contains("Show meads = false", World.Cfg);

            var search = book.GetComponentInChildren<TMPro.TMP_InputField>();
            search.text = "cookedmeat"; // the cooked meat by name, the stew by ingredient; folded lists open
            Assert.Equal(new[] { "$item_stew", "$item_cookedmeat" }, Names(book));
            // honey matches the mead only through its base's ingredient.
            search.text = "honey";
            Assert.Equal(new[] { "$item_meadtasty" }, Names(book));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void WithCookingMasteryRunningEachValueShowsTheSkillBonusAndSwitchedOffNone()
        {
            var player = Start(kitchen: true);
            player.m_skills.RaiseSkill(Skills.SkillType.Cooking, 40f); // the 1.5 of Cooking 100 makes 1.2 at 40
            Press(KeyCode.K);
            // Plus builds the green bonus suffix. At factor 1.2 each bonus is a fifth of the base:
            // 30 gives 6, 10 gives 2, 40 gives 8, 20m gives 4 and 2 gives 0.4.
            string Plus(string n) => " <size=70%><color=#8fd17a>+" + n + "</color></size>";
            Assert.Equal(new[] { "$item_cookedmeat", "30" + Plus("6"), "10" + Plus("2"), "-", "40" + Plus("8"), "20m" + Plus("4"), "2" + Plus("0.4") },
                Rows(Book)[0].Texts.Take(7));

            Press(KeyCode.K);
            // The sub-mod switch is turned off while the book is closed, and reopening shows bare
            // values.
            Assert.True(World.Bundle.Config.TryGetEntry("0 - Sub-mods", "Cooking Mastery", out BepInEx.Configuration.ConfigEntry<bool> on));
            on.Value = false;
            Press(KeyCode.K);
            Assert.Equal(new[] { "$item_cookedmeat", "30", "10", "-", "40", "20m", "2" }, Rows(Book)[0].Texts.Take(7));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void OpenBookTakesTheGamesInputAndWheelAndHoveringAFoodShowsItsItemTooltip()
        {
            var player = Start(kitchen: true, fish: 20); // more than the list shows
            player.gameObject.AddComponent<PlayerController>();
            var stake = Frames.MakePrefab(new GameObject("piece_stake")).AddComponent<Piece>();
            (player.m_inPlaceMode, player.m_selectedPiece, player.m_noPlacementCost) = (true, stake, true);
            int Placed() => UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length;
            Press(KeyCode.K);

            ZInput.HoldButton("Attack");
            Frames.Play();
            Assert.Equal(0, Placed()); // no action while the book is open
            Input.mouseScrollDelta = new Vector2(0f, -1f);
            Assert.Equal(0f, ZInput.GetMouseScrollWheel()); // the game reads no wheel
            Frames.PlayFor(1f);
            Assert.Equal(2 * 44f, ((RectTransform)Book.transform.Find("Window/List/Content")).anchoredPosition.y); // the book glides two rows

            var icon = Book.transform.Find("Window/List/Content/Row/Icon").gameObject;
            // Every pointer-enter handler on the first row's icon is invoked, as a hover would.
            foreach (var handler in icon.GetComponents<UnityEngine.EventSystems.IPointerEnterHandler>()) handler.OnPointerEnter(null);
            Assert.Equal("$item_cookedmeat", UITooltip.Shown.m_topic);
            Assert.Contains("$item_food_health: <color=#ff8080ff>30</color>", UITooltip.Shown.m_text);

            // Closing hides the tooltip and hands input back, so the same Attack now places one
            // stake.
            Press(KeyCode.K);
            Assert.Null(UITooltip.Shown);
            ZInput.HoldButton("Attack");
            Frames.Play();
            Assert.Equal(1, Placed());
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void WhileTypingInTheSearchBoxTheOpenKeyAndEscapeAreLeftToTheBox()
        {
            Start();
            Press(KeyCode.K);
            var search = Book.GetComponentInChildren<TMPro.TMP_InputField>();
            // While the field is active, K and Escape count as typing: the book stays open and the
            // menu stays hidden. Once the field is left, Escape closes the book.
            search.ActivateInputField();
            Assert.True(TextInput.IsVisible()); // the game takes the keys as typing
            Press(KeyCode.K);
            Press(KeyCode.Escape);
            Assert.True(Book.enabled);
            Assert.False(Menu.IsVisible());
            search.DeactivateInputField();
            Press(KeyCode.Escape);
            Assert.False(Book.enabled);
            Assert.Empty(Debug.Exceptions);
        }
    }
}
