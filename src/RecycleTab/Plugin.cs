/*
 * Adds a Recycle tab beside the crafting station's upgrade tab, which turns inventory items back
 * into the materials of the recipe that makes them. Clicking the tab sets a shared static _active
 * flag. Every patch checks that flag first, and the other tabs, Hide and a disallowed station
 * clear it. While it is set, the UpdateRecipeList postfix rebuilds the list from inventory items
 * paired with their recipes, and the UpdateRecipe and SetupRequirement postfixes redraw the detail
 * pane with the materials that come back. Pressing the craft button can first ask for
 * confirmation, then the DoCrafting prefix runs Recycle instead of crafting, lowering the item's
 * quality by one or removing it. Deep-north gear is linked to its mould recipe through
 * CookingStation conversions, cached per ObjectDB instance.
 */
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RecycleTab
{
    /// <summary>
    /// Fields are static so the static Harmony patch methods and the button listeners can share
    /// them.
    /// </summary>
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// MigrateConfig also builds the old config file name from this value by swapping its
        /// prefix.
        /// </summary>
        public const string Guid = "modder.valheim.recycletab";
        public const string Name = "Modder's Recycle Tab";
        public const string Version = "1.0.1";

        /// <summary>
        /// Kept within 0..100 by its AcceptableValueRange and read by Returned as a percentage.
        /// </summary>
        private static ConfigEntry<int> _returnPercent;
        private static ConfigEntry<bool> _keepItem;
        private static ConfigEntry<bool> _showEquipped;
        private static ConfigEntry<bool> _confirm;
        private static ConfigEntry<bool> _moulds;
        private static ConfigEntry<string> _excludedStations;
        /// <summary>
        /// True only while the Recycle tab is the selected tab.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Set only while the craft button is invoked again after the player confirms, so
        /// CraftPressed lets that click through.
        /// </summary>
        private static bool _skipConfirm;

        internal static bool Active => _active;

        /// <summary>
        /// Created once by EnsureTab and destroyed in OnDestroy.
        /// </summary>
        private static GameObject _tabObject;
        private static GameObject _toggleObject;
        private static Button _tab;
        private static Button _toggle;

        // Inventory items assigned to a hotbar key or currently worn, filled per panel build
        private static readonly HashSet<ItemDrop.ItemData> Equipped = new();
        /// <summary>
        /// Filled from BoundItems, which is a reusable buffer that is cleared before each
        /// GetBoundItems call.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Hotbar = new();
        private static readonly List<ItemDrop.ItemData> BoundItems = new();

        // Deep-north gear by name, mapped to the mould recipe behind it: recycling a piece of deep-north gear at quality 1 gives its mould back
        private static readonly Dictionary<string, Recipe> MouldRecipes = new();
        /// <summary>
        /// The ObjectDB instance that MouldRecipes was built from; when the instance differs,
        /// FindMoulds rebuilds the map.
        /// </summary>
        private static ObjectDB _mouldsOf;

        /// <summary>
        /// Copies the old config file over only when no current file exists yet, so existing
        /// settings are never overwritten.
        /// </summary>
        private void MigrateConfig()
        {
            // For example, the Guid "modder.valheim.recycletab" gives the file name
            // "legacyuser.valheim.recycletab.cfg" in the config folder.
            var old = System.IO.Path.Combine(Paths.ConfigPath, Guid.Replace("modder.valheim.", "legacyuser.valheim.") + ".cfg");
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old)) return;
            System.IO.File.Copy(old, Config.ConfigFilePath);
            // The reload makes the Bind calls in Awake read the copied values, which is why
            // MigrateConfig runs before them.
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();

            // With the default of 100 every material comes back, and 0 returns nothing except
            // moulds.
            _returnPercent = Config.Bind("General", "Materials returned (%)", 100, new ConfigDescription("How much of the crafting materials you get back: 100 = all, 50 = half.", new AcceptableValueRange<int>(0, 100)));
            _keepItem = Config.Bind("General", "Keep item data on downgrade", true, "An item that drops one quality level keeps its enchantments and crafter name. Off = you get a plain new item.");
            _showEquipped = Config.Bind("General", "Show equipped and hotbar items", false, "Also list what you are wearing and what is on your hotbar.");
            _confirm = Config.Bind("General", "Confirm equipped and hotbar items", true, "Ask before recycling something you are wearing or have on your hotbar.");
            // Each comma-separated word is matched case-insensitively as a substring of the
            // station's object name.
            _excludedStations = Config.Bind("General", "Stations without the tab", "cauldron", "Stations that get no Recycle tab, as words matched against the station name, comma-separated (the cauldron by default).");
            _moulds = Config.Bind("General", "Deep North gear gives back its mould", true, "Recycling Deep North gear at quality 1 also gives back the mould it was cast in, whatever Materials returned says. It is listed at its own station even if you do not know its recipe yet (gear that dropped). Off: finished gear gives no mould back.");
            // When FirstTime reports true for this key and the option is off, it is switched on.
            if (FirstTime("moulds back on") && !_moulds.Value) _moulds.Value = true;

            // Patching comes after every entry is bound, because the patch methods read these
            // entries.
            PatchModule(typeof(Plugin));
            KeepLocalCraftOut();
        }

        /// <summary>
        /// Clearing _active keeps the patches from staying in recycle mode after the tab is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (_tabObject != null) Destroy(_tabObject);
            if (_toggleObject != null) Destroy(_toggleObject);
            _active = false;
        }

        /// <summary>
        /// Looks up the type and its Craft(InventoryGui, Player) method by name; if either is
        /// missing nothing is patched and recycling works without it.
        /// </summary>
        private void KeepLocalCraftOut()
        {
            var type = AccessTools.TypeByName("LocalCraftFromStoragePrime.PaymentAction");
            var method = type != null ? AccessTools.Method(type, "Craft", new[] { typeof(InventoryGui), typeof(Player) }) : null;
            if (method == null) return;
            ModuleHarmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), nameof(LocalCraftPayment)));
        }

        /// <summary>
        /// While recycling is active, this prefix sets the result to true and returns false, so
        /// Harmony skips the original Craft; otherwise the original runs.
        /// </summary>
        private static bool LocalCraftPayment(ref bool __result)
        {
            if (!_active) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Builds the tab and the checkbox only once, by cloning the upgrade tab so they keep its
        /// look.
        /// </summary>
        private static void EnsureTab(InventoryGui gui)
        {
            if (_tabObject != null) return;

            var upgrade = gui.m_tabUpgrade;
            _tabObject = Instantiate(upgrade.gameObject, upgrade.transform.parent, false);
            _tabObject.name = "RecycleTab";
            _tabObject.GetComponentInChildren<TMP_Text>().text = "RECYCLE";

            // tabs sit in a row: place this one past the rightmost, with a gap
            var width = _tabObject.GetComponent<RectTransform>().rect.width;
            var x = upgrade.transform.localPosition.x;
            // Only active siblings that have a Button count, and the new tab itself is skipped.
            foreach (Transform sibling in upgrade.transform.parent)
            {
                if (sibling.gameObject == _tabObject || !sibling.gameObject.activeSelf || sibling.GetComponent<Button>() == null) continue;
                x = Mathf.Max(x, sibling.localPosition.x);
            }
            // Example: if the rightmost tab sits at x = 200 and the tab is 100 wide, the Recycle
            // tab goes to x = 310.
            _tabObject.transform.localPosition = new Vector3(x + width + 10, upgrade.transform.localPosition.y, upgrade.transform.localPosition.z);

            _tab = _tabObject.GetComponent<Button>();
            // A new event drops any listeners copied over from the upgrade tab's button, so a
            // click only runs the listener below.
            _tab.onClick = new Button.ButtonClickedEvent();
            _tab.onClick.AddListener(() =>
            {
                _active = true;
                // Rebuilding the panel runs the prefix, postfix and recipe list patches again with
                // _active set.
                InventoryGui.instance.UpdateCraftingPanel(false);
            });
            // Stays hidden until PanelPostfix decides the current station may show it.
            _tabObject.SetActive(false);

            // checkbox to include equipped and hotbar items in the Recycle list
            _toggleObject = Instantiate(_tabObject, gui.m_craftButton.transform.parent, false);
            _toggleObject.name = "RecycleShowEquipped";
            _toggle = _toggleObject.GetComponent<Button>();
            _toggle.onClick = new Button.ButtonClickedEvent();
            _toggle.onClick.AddListener(() =>
            {
                // The setting is saved through the config entry and applies at once, because the
                // panel is rebuilt right after.
                _showEquipped.Value = !_showEquipped.Value;
                UpdateToggleText();
                InventoryGui.instance.UpdateCraftingPanel(false);
            });
            _toggleObject.transform.localPosition = new Vector3(140, -45, 0);
            _toggleObject.GetComponent<RectTransform>().sizeDelta = new Vector2(160, 30);
            UpdateToggleText();
            _toggleObject.SetActive(false);
        }

        /// <summary>
        /// Passing true finds the text even while the checkbox is inactive; nothing happens before
        /// EnsureTab has made it.
        /// </summary>
        private static void UpdateToggleText()
        {
            var text = _toggleObject != null ? _toggleObject.GetComponentInChildren<TMP_Text>(true) : null;
            if (text == null) return;
            text.text = _showEquipped.Value ? "[X] Include equipped" : "[  ] Include equipped";
            text.fontSize = 16;
        }

        /// <summary>
        /// Returns false for no station, so the tab never shows without one; an empty setting
        /// allows every station.
        /// </summary>
        private static bool StationAllowed(CraftingStation station)
        {
            if (station == null) return false;
            var name = station.gameObject.name.ToLowerInvariant();
            foreach (var entry in (_excludedStations.Value ?? "").Split(','))
            {
                var word = entry.Trim().ToLowerInvariant();
                // Empty entries are skipped, so a trailing comma or ",," excludes nothing;
                // "cauldron" excludes a station named "my_cauldron".
                if (word.Length > 0 && name.Contains(word)) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before either standard tab is pressed, so their own handling sees recycle mode
        /// already off.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed"), HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed"), HarmonyPrefix]
        private static void OtherTab()
        {
            _active = false;
            if (_tab != null) _tab.interactable = true;
        }

        /// <summary>
        /// Closing the inventory always leaves recycle mode, so it never resumes when the panel
        /// opens again.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide"), HarmonyPostfix]
        private static void Hide()
        {
            _active = false;
        }

        /// <summary>
        /// Makes sure the tab exists before the postfix uses it, and drops recycle mode at a
        /// disallowed station before the list is built.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel"), HarmonyPrefix]
        private static void PanelPrefix(InventoryGui __instance)
        {
            EnsureTab(__instance);

            var player = Player.m_localPlayer;
            if (_active && (player == null || !StationAllowed(player.GetCurrentCraftingStation()))) _active = false;
        }

        /// <summary>
        /// The tab is shown only where the game shows the upgrade tab and the station is allowed;
        /// hiding it also ends recycle mode.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel"), HarmonyPostfix]
        private static void PanelPostfix(InventoryGui __instance)
        {
            var player = Player.m_localPlayer;
            var show = player != null && StationAllowed(player.GetCurrentCraftingStation()) && __instance.m_tabUpgrade.gameObject.activeSelf;
            _tabObject.SetActive(show);
            if (!show) _active = false;
            _toggleObject.SetActive(_active);

            // While recycling, both standard tabs stay clickable and the Recycle tab is disabled,
            // which marks it as selected.
            if (_active)
            {
                __instance.m_tabCraft.interactable = true;
                __instance.m_tabUpgrade.interactable = true;
                _tab.interactable = false;
            }
            else
            {
                _tab.interactable = true;
            }
        }

        /// <summary>
        /// Throws away the entries the game just built from the recipes it passed, and rebuilds the
        /// list from recyclable inventory items.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList"), HarmonyPostfix]
        private static void RecipeList(InventoryGui __instance, List<Recipe> recipes)
        {
            if (!_active) return;

            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();

            foreach (var element in __instance.m_availableRecipes) Destroy(element.InterfaceElement);
            __instance.m_availableRecipes.Clear();

            // Worn and hotbar items are gathered again on every build, so Hidden and the name tags
            // below reflect the current inventory.
            Equipped.Clear();
            foreach (var item in inventory.GetEquippedItems()) Equipped.Add(item);
            Hotbar.Clear();
            BoundItems.Clear();
            inventory.GetBoundItems(BoundItems);
            foreach (var item in BoundItems) Hotbar.Add(item);

            var station = player.GetCurrentCraftingStation();
            var list = new List<KeyValuePair<Recipe, ItemDrop.ItemData>>();

            // Pairs each recipe with inventory items of the same name at quality 1 or above.
            foreach (var recipe in recipes)
            {
                var shared = recipe.m_item?.m_itemData.m_shared;
                if (shared == null || shared.m_maxQuality < 1) continue;
                foreach (var item in inventory.GetAllItems())
                {
                    if (item.m_shared.m_name != shared.m_name || item.m_quality < 1) continue;
                    // A stackable entry needs a full recipe batch; with m_amount 20, a stack of 15
                    // is skipped.
                    if (shared.m_maxStackSize > 1 && item.m_stack < recipe.m_amount) continue;
                    if (Hidden(item)) continue;
                    list.Add(new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, item));
                    // Only the first large enough stack is listed for a stackable item, while each
                    // non-stackable item gets its own entry.
                    if (shared.m_maxStackSize > 1) break;
                }
            }

            if (_moulds.Value)
            {
                // Builds or reuses the gear-to-mould-recipe map before it is used here.
                FindMoulds();
                // gear with a mould recipe takes the mould-back route below instead
                list.RemoveAll(e => MouldRecipes.ContainsKey(e.Value.m_shared.m_name));
                // list each piece of gear at the station its mould recipe belongs to
                foreach (var item in inventory.GetAllItems())
                {
                    // Gear is listed here even when the player has not learned its recipe, since
                    // this scans the inventory and not the recipe list.
                    if (!MouldRecipes.TryGetValue(item.m_shared.m_name, out var mouldRecipe) || Hidden(item)) continue;
                    var requiredStation = mouldRecipe.GetRequiredStation(item.m_quality);
                    // Gear shows only at the station its mould recipe needs, compared by station
                    // name.
                    if (requiredStation != null && station != null && requiredStation.m_name == station.m_name) list.Add(new(mouldRecipe, item));
                }
            }

            // OrderBy is stable and sorts false before true, so worn and hotbar items go last and
            // everything else keeps its order.
            foreach (var pair in list.OrderBy(e => Equipped.Contains(e.Value) || Hotbar.Contains(e.Value)))
            {
                var recipe = pair.Key;
                var item = pair.Value;

                // The no-cost cheat skips the station check but not the free-space check.
                var canCraft = (StationOk(recipe, item, station, player) || player.NoCostCheat()) && HaveSpace(inventory, recipe, item);
                __instance.AddRecipeToList(player, recipe, item, canCraft);

                // AddRecipeToList appends its element, so the last entry is the one just added.
                var element = __instance.m_availableRecipes[__instance.m_availableRecipes.Count - 1].InterfaceElement;
                var icon = element.transform.Find("icon")?.GetComponent<Image>();
                // Uses the icon of the actual item rather than the recipe's default.
                if (icon != null) icon.sprite = item.GetIcon();

                var name = element.transform.Find("name")?.GetComponent<TMP_Text>();
                if (name != null)
                {
                    // a mould-back entry may be the recipe for another piece, so show the gear's own name
                    if (recipe.m_item.m_itemData.m_shared.m_name != item.m_shared.m_name) name.text = Localization.instance.Localize(item.m_shared.m_name);
                    // A worn item is tagged Equipped even if it is also on the hotbar.
                    if (Equipped.Contains(item)) name.text += " <color=yellow>(Equipped)</color>";
                    else if (Hotbar.Contains(item)) name.text += " <color=yellow>(Hotbar)</color>";
                }
            }

            // Sizes the scroll content to at least its base size; for example, 12 entries with a
            // spacing of 32 need a height of 384.
            __instance.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(__instance.m_recipeListBaseSize, __instance.m_availableRecipes.Count * __instance.m_recipeListSpace));
        }

        /// <summary>
        /// Worn and hotbar items are hidden unless the Include equipped checkbox is on.
        /// </summary>
        private static bool Hidden(ItemDrop.ItemData item)
        {
            return !_showEquipped.Value && (Equipped.Contains(item) || Hotbar.Contains(item));
        }

        /// <summary>
        /// A requirement counts as a mould when its item prefab name starts with "Mold", compared
        /// case-sensitively.
        /// </summary>
        private static bool IsMould(Piece.Requirement req)
        {
            return req.m_resItem != null && req.m_resItem.name.StartsWith("Mold", System.StringComparison.Ordinal);
        }

        // CookingStation conversions turn a moulded piece into the gear, so the link from gear to mould recipe is found through the station prefabs
        private static void FindMoulds()
        {
            // Repeated calls with the same ObjectDB instance return at once, so this can be called
            // on every list build and every Returns call.
            if (_mouldsOf == ObjectDB.instance) return;
            _mouldsOf = ObjectDB.instance;
            MouldRecipes.Clear();

            var recipes = ObjectDB.instance.m_recipes;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                if (station == null) continue;
                foreach (var conversion in station.m_conversion)
                {
                    if (conversion.m_from == null || conversion.m_to == null) continue;
                    // Takes the first recipe that makes the conversion input and needs a mould.
                    var mouldRecipe = recipes.FirstOrDefault(r => r.m_item == conversion.m_from && r.m_resources.Any(IsMould));
                    if (mouldRecipe == null) continue;
                    // prefer a mould recipe that makes the gear itself
                    MouldRecipes[conversion.m_to.m_itemData.m_shared.m_name] = recipes.FirstOrDefault(r => r.m_item == conversion.m_to && r.m_resources.Any(IsMould)) ?? mouldRecipe;
                }
            }
        }

        /// <summary>
        /// True when the recipe needs no station at this quality, or when the current station is
        /// usable and at least the required level; a null item counts as quality 1.
        /// </summary>
        private static bool StationOk(Recipe recipe, ItemDrop.ItemData item, CraftingStation station, Player player)
        {
            var quality = item?.m_quality ?? 1;
            return recipe.GetRequiredStation(quality) == null || (station != null && station.CheckUsable(player, false) && station.GetLevel(true) >= recipe.GetRequiredStationLevel(quality));
        }

        /// <summary>
        /// Uses Math.Round, which rounds halves to even: 70% of 5 gives 3.5 and then 4, but 50% of
        /// 5 gives 2.5 and then 2.
        /// </summary>
        private static int Returned(Piece.Requirement req, int quality)
        {
            if (IsMould(req)) return req.GetAmount(quality);                 // the mould is always given back at its full recipe amount
            return (int)System.Math.Round(_returnPercent.Value / 100.0 * req.GetAmount(quality));
        }

        /// <summary>
        /// Lazily yields the recipe's materials that can come back, skipping null items and
        /// upgrade-only resources.
        /// </summary>
        private static IEnumerable<Piece.Requirement> Returns(Recipe recipe)
        {
            FindMoulds();
            // With the mould option off, moulds are dropped from the returns of any gear that has
            // a mould recipe.
            var strip = !_moulds.Value && recipe.m_item != null && MouldRecipes.ContainsKey(recipe.m_item.m_itemData.m_shared.m_name);
            foreach (var req in recipe.m_resources)
            {
                if (req.m_resItem == null || req.m_upgraderResource) continue;
                if (strip && IsMould(req)) continue;
                yield return req;
                // For a recipe that needs only one ingredient, only the first eligible material is
                // returned.
                if (recipe.m_requireOnlyOneIngredient) yield break;
            }
        }

        /// <summary>
        /// Counts the new slots the returned materials need after filling existing stacks, and
        /// compares them with the empty slots.
        /// </summary>
        private static bool HaveSpace(Inventory inv, Recipe recipe, ItemDrop.ItemData item)
        {
            var slotsNeeded = 0;
            foreach (var req in Returns(recipe))
            {
                var amount = Returned(req, item.m_quality);
                if (amount <= 0) continue;
                var shared = req.m_resItem.m_itemData.m_shared;
                var missing = Mathf.Max(0, amount - inv.FindFreeStackSpace(shared.m_name, req.m_resItem.m_itemData.m_worldLevel));
                // Example: 45 wood with 10 free stack space and a stack size of 50 leaves 35
                // missing, which needs 1 slot.
                if (missing > 0) slotsNeeded += Mathf.CeilToInt(missing / (float)shared.m_maxStackSize);
            }

            // a single item at quality 1 is removed, which frees its slot
            var freed = item.m_quality > 1 || item.m_shared.m_maxStackSize != 1 ? 0 : 1;
            return inv.GetEmptySlots() + freed >= slotsNeeded;
        }

        /// <summary>
        /// Redraws the detail pane for a recycle entry and turns the craft button into a Recycle
        /// button.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe"), HarmonyPostfix]
        private static void Recipe(InventoryGui __instance, Player player)
        {
            var status = __instance.m_craftProgressPanel != null ? __instance.m_craftProgressPanel.GetComponentInChildren<TMP_Text>() : null;
            // Outside recycle mode, the status text is put back only if it still shows this mod's
            // text.
            if (!_active || __instance.m_selectedRecipe.Recipe == null)
            {
                if (status != null && status.text == "Recycling...") status.text = Localization.instance.Localize("$inventory_crafting");
                return;
            }

            var recipe = __instance.m_selectedRecipe.Recipe;
            var item = __instance.m_selectedRecipe.ItemData;
            if (item == null) return;

            var station = player.GetCurrentCraftingStation();
            var canCraft = StationOk(recipe, item, station, player);
            var haveSpace = HaveSpace(player.GetInventory(), recipe, item);

            var requiredStation = recipe.GetRequiredStation(item.m_quality);
            __instance.m_minStationLevelIcon.gameObject.SetActive(requiredStation != null);
            if (requiredStation != null)
            {
                var min = recipe.GetRequiredStationLevel(item.m_quality);
                __instance.m_minStationLevelText.text = min.ToString();
                // A station level below the requirement makes the number flash red, as the sine of
                // time × 10 changes sign about every 0.31 seconds.
                __instance.m_minStationLevelText.color = station == null || station.GetLevel(true) < min
                    ? Mathf.Sin(Time.time * 10) > 0 ? Color.red : __instance.m_minStationLevelBasecolor
                    : __instance.m_minStationLevelBasecolor;
            }

            var name = Localization.instance.Localize(item.m_shared.m_name);
            __instance.m_recipeIcon.sprite = item.GetIcon();
            __instance.m_recipeName.text = name + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
            __instance.m_recipeDecription.enabled = false;
            __instance.m_itemCraftType.gameObject.SetActive(true);
            // Example: a quality 3 item shows "Lowers <name> to quality 2".
            __instance.m_itemCraftType.text = item.m_quality <= 1 ? "Item will be recycled" : string.Format("Lowers {0} to quality {1}", name, item.m_quality - 1);

            // SetupRequirementList draws m_resources, so point it at the materials that come back
            var original = recipe.m_resources;
            // The game's list draws m_resources, so the array is swapped for the returned
            // materials only during this call.
            recipe.m_resources = Returns(recipe).ToArray();
            // The finally block restores the real requirements even if drawing throws, so normal
            // crafting never sees the swapped array.
            try { __instance.SetupRequirementList(item.m_quality, player, true, 1); }
            finally { recipe.m_resources = original; }

            // Matches the canCraft rule of the list, so the button and the entry agree.
            __instance.m_craftButton.interactable = (canCraft || player.NoCostCheat()) && haveSpace;
            __instance.m_craftButton.GetComponentInChildren<TMP_Text>().text = "Recycle";
            if (status != null) status.text = "Recycling...";

            var tooltip = __instance.m_craftButton.GetComponent<UITooltip>();
            // A full inventory is reported before a station problem, and the tooltip is empty when
            // recycling is possible.
            if (tooltip != null) tooltip.m_text = !haveSpace ? Localization.instance.Localize("$inventory_full") : !canCraft ? (station != null ? "Workstation level too low" : Localization.instance.Localize("$msg_missingstation")) : "";
        }

        /// <summary>
        /// Replaces each drawn requirement amount with the amount that comes back, shown in green.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement"), HarmonyPostfix]
        private static void Requirement(Transform elementRoot, Piece.Requirement req, int quality)
        {
            if (!_active || req == null) return;
            // Forces each requirement element visible while recycling.
            elementRoot.gameObject.SetActive(true);
            var amount = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
            if (amount == null) return;
            amount.text = Returned(req, quality).ToString();
            amount.color = Color.green;
        }

        /// <summary>
        /// Asks before recycling a worn or hotbar item; returning false stops this click, and Yes
        /// clicks the button again with _skipConfirm set.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed"), HarmonyPrefix]
        private static bool CraftPressed(InventoryGui __instance)
        {
            // The confirmed click, a disabled confirm option or recycle mode being off all go
            // straight to the game's handling.
            if (!_active || _skipConfirm || !_confirm.Value) return true;

            var item = __instance.m_selectedRecipe.ItemData;
            var inventory = Player.m_localPlayer?.GetInventory();
            if (item == null || inventory == null) return true;
            BoundItems.Clear();
            inventory.GetBoundItems(BoundItems);
            // A worn item is known through m_equipped and a hotbar item through the freshly read
            // bound items.
            if (!item.m_equipped && !BoundItems.Contains(item)) return true;

            UnifiedPopup.Push(new YesNoPopup(
                "Recycle item",
                "This item is equipped or on your hotbar.\nRecycle it anyway?",
                () => { UnifiedPopup.Pop(); _skipConfirm = true; try { __instance.m_craftButton.onClick.Invoke(); } finally { _skipConfirm = false; } },
                UnifiedPopup.Pop, false, false));
            return false;
        }

        /// <summary>
        /// Runs the recycle in place of the game's crafting while the tab is active.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)), HarmonyPrefix]
        private static bool DoCrafting(InventoryGui __instance, Player player)
        {
            if (!_active) return true;
            Recycle(__instance, player);
            return false;
        }

        /// <summary>
        /// Works on the recipe and item that the game stored when crafting began.
        /// </summary>
        private static void Recycle(InventoryGui gui, Player player)
        {
            var recipe = gui.m_craftRecipe;
            var item = gui.m_craftUpgradeItem;
            var inventory = player.GetInventory();
            // Does nothing if the item left the inventory in the meantime.
            if (recipe == null || item == null || !inventory.ContainsItem(item)) return;
            // Space is checked again here, because the inventory may have changed since the button
            // was drawn.
            if (!HaveSpace(inventory, recipe, item)) { player.Message(MessageHud.MessageType.Center, "$inventory_full"); return; }

            var quality = item.m_quality;
            // Amounts are fixed at the original quality and made into a list before the item is
            // lowered or removed.
            var materials = Returns(recipe).Select(r => new KeyValuePair<Piece.Requirement, int>(r, Returned(r, quality))).ToList();

            // The item is taken off first so it is not changed or removed while worn.
            if (item.m_equipped) player.UnequipItem(item);

            if (quality > 1)
            {
                if (_keepItem.Value)
                {
                    // The item drops one quality level in place, and its durability is clamped to
                    // the lower maximum.
                    item.m_quality = quality - 1;
                    item.m_durability = Mathf.Min(item.m_durability, item.GetMaxDurability());
                }
                else
                {
                    // Swaps the item for a fresh one a level lower, made from its drop prefab or
                    // the recipe's item, with this player as crafter, so its other data is lost.
                    inventory.RemoveItem(item);
                    inventory.AddItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : recipe.m_item.gameObject.name, recipe.m_amount, quality - 1, item.m_variant, player.GetPlayerID(), player.GetPlayerName());
                }
            }
            else inventory.RemoveItem(item, recipe.m_amount);

            foreach (var material in materials)
            {
                // Materials that round to zero are skipped.
                if (material.Value <= 0) continue;
                var resItem = material.Key.m_resItem;
                // Each material is added with its prefab's quality and variant, and with no
                // crafter.
                inventory.AddItem(resItem.gameObject.name, material.Value, resItem.m_itemData.m_quality, resItem.m_itemData.m_variant, 0, "");
            }

            var station = player.GetCurrentCraftingStation();
            (station != null ? station.m_craftItemDoneEffects : gui.m_craftItemDoneEffects).Create(player.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft, "Recycled " + Localization.instance.Localize(item.m_shared.m_name));
            // Rebuilding the panel shows the lowered or removed item and the new materials.
            gui.UpdateCraftingPanel(true);
        }
    }
}
