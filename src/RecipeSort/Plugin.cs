/*
 * Sorts and filters the recipe list at crafting stations and adds a search box under it. Awake
 * binds the settings, hooks Changed to each one, and patches InventoryGui plus the bool key reads
 * of ZInput through Harmony. Each time the game rebuilds the recipe list, SortList drops the rows
 * that fail the search words, reorders the rest with the Compare chain, and lays the rows out
 * again with kind headings between them. The box is built the first time the crafting panel
 * updates, and each keystroke resets _words and asks the panel to refresh. While the box has
 * focus, game key reads return false and chat reports focus, and CloseKeys reads Escape and the
 * Inventory key itself so the station can still be closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RecipeSort
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.recipesort";
        public const string Name = "Fentetor's Recipe Sort and Search";
        public const string Version = "1.1.0";

        internal static ConfigEntry<bool> ByKind;
        internal static ConfigEntry<bool> ByType;
        internal static ConfigEntry<bool> ByBiome;
        internal static ConfigEntry<bool> NewestFirst;
        internal static ConfigEntry<bool> CraftableFirst;
        internal static ConfigEntry<bool> ShowSearch;
        internal static ConfigEntry<bool> TypeToSearch;
        internal static ConfigEntry<bool> SearchIngredients;
        internal static ConfigEntry<bool> Headings;
        internal static ConfigEntry<string> KindOrder;

        private const float BoxHeight = 32f;
        private const float HeadingHeight = 26f;
        private const string HeadingName = "fentetor_kind_heading";
        // the heading gameobjects in the list, so the next repaint can pull them out again
        private static readonly List<GameObject> HeadingRows = new List<GameObject>();
        /// <summary>
        /// Runs for any setting change. The cached search text is dropped because the ingredient
        /// setting changes what goes into it. A hidden box also empties the query, so no filter
        /// stays on with no box to clear it. The list is moved for the box, and an open panel is
        /// repainted.
        /// </summary>
        private static void Changed(object sender, EventArgs e) { SearchText.Clear(); if (_box != null) _box.gameObject.SetActive(ShowSearch.Value); if (!ShowSearch.Value) SetQuery(""); PlaceList(); if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.UpdateCraftingPanel(); }

        private static TMP_InputField _box;        // the search box
        private static RectTransform _list;       // the recipe list the box pushes up
        private static Vector2 _listOffsetMin;     // its offsetMin without the box - the push is added to this
        private static string[] _words = new string[0];        // the current words, lowered, no empty ones
        private static bool _boxFailed;       // building failed or another mod's filter field is there - don't try again
        private static readonly Dictionary<Recipe, string> SearchText = new Dictionary<Recipe, string>();  // name + kind + biome + ingredients, lowered, per recipe - Localize every match, keystroke and repaint would be a lot of asks
        private static readonly List<Entry> Entries = new List<Entry>();
        private static bool _focusPending;  // Type to search is on: put the cursor in the box on its own, when the station opens
        private static PropertyInfo[] _recycleTabs;  // the Recycle Tab's "is its tab being looked at" toggles, from every loaded assembly - empty unless that mod is loaded
        private static bool _ownRead;        // our own read of the close keys, which QuietKeys lets through

        /// <summary>
        /// Names of the ZInput reads that Awake patches with QuietKeys; only the overloads that
        /// return bool are patched.
        /// </summary>
        private static readonly string[] KeyReads = { "GetKeyDown", "GetKey", "GetKeyUp", "GetButtonDown", "GetButton", "GetButtonUp" };

        private void Awake()
        {
            ByKind = Config.Bind("Sorting", "Sort by kind", true,
                "Group the list by kind of item, in the order of Kind order.");
            KindOrder = Config.Bind("Sorting", "Kind order", Kinds.DefaultOrder,
                "The order of the kinds, separated by commas. Kinds left out come after, "
                + "in this default order: " + Kinds.DefaultOrder + ".");
            // A one-time move: if the stored order is still exactly the old default, it becomes
            // the new one; an order the user edited does not match and is kept.
            if (FirstTime("throwables kind") && KindOrder.Value == Kinds.OldDefaultOrder)
                KindOrder.Value = Kinds.DefaultOrder;
            ByBiome = Config.Bind("Sorting", "Sort by biome", true,
                "Within a kind, items of earlier biomes first: Meadows, Black Forest, Swamp, Ocean, Mountains, Plains, Mistlands, "
                + "Ashlands, Deep North. The biome comes from where an item's materials are found; items it cannot tell go last.");
            ByType = Config.Bind("Sorting", "Sort by type", true,
                "Within weapons and armor, by type before the biome: helmets, chest pieces, leggings, gloves, capes; swords, axes, "
                + "maces, knives, spears, atgeirs, fists, bows, crossbows, staffs (one-handed before two-handed).");
            Headings = Config.Bind("Sorting", "Kind headings", true,
                "A heading above each kind in the list (Weapons, Shields, Armor, ...) while it is sorted by kind. "
                + "Not with Craftable first (the kinds come twice there) and not in the Recycle tab.");
            NewestFirst = Config.Bind("Sorting", "Newest biome first", false,
                "Turn the biome order around: the latest biome's items at the top.");
            CraftableFirst = Config.Bind("Sorting", "Craftable first", false,
                "Items you can make right now go to the top, as in vanilla, before kind and biome.");

            ShowSearch = Config.Bind("Search", "Search box", true,
                "A search box under the recipe list at crafting stations.");
            TypeToSearch = Config.Bind("Search", "Type to search", true,
                "Opening a crafting station puts the cursor in the search box: just start typing, no click needed. "
                + "Tab and Esc still close the station; E types an e (click a recipe and E closes as usual). Off: click the box to type.");
            SearchIngredients = Config.Bind("Search", "Search ingredients too", true,
                "The search also finds recipes by their ingredients (\"bronze\" finds everything made with bronze), "
                + "by kind (\"armor\") and by biome (\"plains\").");

            // Removing before adding keeps Changed hooked once per setting, even if Awake runs
            // again.
            foreach (var setting in new ConfigEntry<bool>[] { ByKind, ByType, ByBiome, NewestFirst, CraftableFirst, ShowSearch, TypeToSearch, SearchIngredients, Headings })
            { setting.SettingChanged -= Changed; setting.SettingChanged += Changed; }
            KindOrder.SettingChanged -= Changed; KindOrder.SettingChanged += Changed;

            PatchModule(typeof(Plugin));
            var quiet = new HarmonyMethod(typeof(Plugin), nameof(QuietKeys));
            // Each public ZInput method named in KeyReads that returns bool gets QuietKeys as a
            // prefix; a patch that fails only logs, and the other reads stay quiet.
            foreach (var method in typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                if (method.ReturnType != typeof(bool) || Array.IndexOf(KeyReads, method.Name) < 0) continue;
                try { ModuleHarmony.Patch(method, quiet); }
                catch (Exception e) { Logger.LogWarning("Could not quiet ZInput." + method.Name + " while typing: " + e.Message); }
            }
        }

        /// <summary>
        /// Undoes what Awake and the box added: unhooks the settings, removes headings, gives the
        /// list its old offset back, and empties the query and the cache.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var setting in new ConfigEntry<bool>[] { ByKind, ByType, ByBiome, NewestFirst, CraftableFirst, ShowSearch, TypeToSearch, SearchIngredients, Headings })
                if (setting != null) setting.SettingChanged -= Changed;
            ClearHeadings();
            if (KindOrder != null) KindOrder.SettingChanged -= Changed;
            RemoveBox();
            _words = new string[0];
            SearchText.Clear();
            Tiers.Forget();
        }

        /// <summary>
        /// The first read scans every loaded assembly for a type RecycleTab.Plugin with a static
        /// bool property Active and caches what it finds, so assemblies loaded later are not seen.
        /// True when any found property reads true.
        /// </summary>
        private static bool RecycleTabOpen
        {
            get
            {
                if (_recycleTabs == null)
                {
                    var found = new List<PropertyInfo>();
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type type = null;
                        // GetType can throw on some assemblies; those are skipped.
                        try { type = assembly.GetType("RecycleTab.Plugin"); }
                        catch { }
                        var active = type?.GetProperty("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (active != null && active.PropertyType == typeof(bool)) found.Add(active);
                    }
                    _recycleTabs = found.ToArray();
                }
                foreach (var active in _recycleTabs)
                    if ((bool)active.GetValue(null)) return true;
                return false;
            }
        }

        /// <summary>
        /// Runs after every other postfix on UpdateRecipeList, so it sees the list they leave.
        /// moved tracks whether rows need a new layout: headings were removed, rows were filtered
        /// out, or the list was reordered.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void SortList(InventoryGui __instance)
        {
            var list = __instance.m_availableRecipes;
            bool moved = ClearHeadings();
            if (_words.Length != 0)
            {
                // Going backwards keeps RemoveAt from shifting rows not yet checked; the row's
                // GameObject is destroyed too, or it would stay on screen where it was.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (Matches(list[i].Recipe)) continue;
                    Destroy(list[i].InterfaceElement);
                    list.RemoveAt(i);
                    moved = true;
                }
            }

            // Skipped in the Recycle tab and for a single row. With kind and biome off and
            // Craftable first on, the game's own order is kept; with all three off it still sorts,
            // by name.
            if (!RecycleTabOpen && list.Count > 1 && (ByKind.Value || ByBiome.Value || !CraftableFirst.Value))
            {
                Entries.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    var pair = list[i];
                    ItemDrop item = pair.Recipe != null ? pair.Recipe.m_item : null;
                    int kind = Kinds.Of(item);
                    // Keys whose setting is off are 0, so Compare finds them equal and moves on to
                    // the next key. Index keeps the game's position as the last tie-break, since
                    // List.Sort is not stable.
                    Entries.Add(new Entry
                    {
                        Pair = pair,
                        CanCraft = pair.CanCraft,
                        Kind = ByKind.Value ? Kinds.Rank(kind) : 0,
                        Type = ByKind.Value && ByType.Value ? Kinds.TypeOf(item, kind) : 0,
                        Tier = ByBiome.Value ? Tiers.Of(item) : 0,
                        Quality = pair.ItemData != null ? pair.ItemData.m_quality : 0,
                        Index = i,
                        Name = item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : ""
                    });
                }
                Entries.Sort(Compare);
                list.Clear();
                foreach (var entry in Entries) list.Add(entry.Pair);
                Entries.Clear();
                moved = true;
            }

            // The headings need the kind grouping. Craftable first would split each kind in two,
            // and the Recycle tab gets none.
            bool headings = Headings.Value && ByKind.Value && !CraftableFirst.Value && !RecycleTabOpen && list.Count > 0;
            // With nothing changed and no headings, the game's own layout stays.
            if (!moved && !headings) return;

            // y adds HeadingHeight for each heading and m_recipeListSpace for each row. With
            // spacing s and a new kind at row 2: heading 0 to 26, row 0 at -26, row 1 at -(26+s),
            // heading 26+2s to 52+2s, row 2 at -(52+2s).
            float y = 0f;
            int lastKind = -1;
            for (int i = 0; i < list.Count; i++)
            {
                var row = (RectTransform)list[i].InterfaceElement.transform;
                if (headings)
                {
                    int kind = Kinds.Of(list[i].Recipe != null ? list[i].Recipe.m_item : null);
                    if (i == 0 || kind != lastKind) AddHeading(__instance.m_recipeListRoot, row, Kinds.Name(kind), ref y);
                    lastKind = kind;
                }
                row.anchoredPosition = new Vector2(0f, -y);
                y += __instance.m_recipeListSpace;
            }
            // The content never gets shorter than the base size.
            __instance.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(__instance.m_recipeListBaseSize, y));
        }

        /// <summary>
        /// Adds one heading at y and pushes y down by HeadingHeight. It copies the row's anchors
        /// and pivot so it lines up with the rows, and it registers in HeadingRows so the next sort
        /// can destroy it.
        /// </summary>
        private static void AddHeading(RectTransform root, RectTransform row, string name, ref float y)
        {
            var heading = new GameObject(HeadingName, typeof(RectTransform));
            var rect = (RectTransform)heading.transform;
            rect.SetParent(root, false);
            rect.anchorMin = row.anchorMin;
            rect.anchorMax = row.anchorMax;
            rect.pivot = row.pivot;
            rect.sizeDelta = new Vector2(row.sizeDelta.x, HeadingHeight);
            rect.anchoredPosition = new Vector2(0f, -y);
            HeadingRows.Add(heading);
            y += HeadingHeight;

            var color = new Color(1f, 0.78f, 0.38f);
            var nameRow = row.Find("name");
            // The font is borrowed from the row's "name" text, or else from its first TMP text;
            // with neither, the default TMP font stays.
            TMP_Text model = nameRow != null ? nameRow.GetComponent<TMP_Text>() : row.GetComponentInChildren<TMP_Text>();

            var textObject = new GameObject("text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var textRect = (RectTransform)textObject.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;
            var text = textObject.GetComponent<TextMeshProUGUI>();
            if (model != null) text.font = model.font;
            text.fontSize = 16f;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            text.text = name;

            // A row that has no layout yet has width 0, so 300 is used instead. Each line runs
            // from the text's edge plus 8 to 10 short of the row's edge. Example: width 300, text
            // 100 wide gives half 58, length 150-58-10 = 82, centred at ±99, so 58 to 140 on each
            // side. Text that is too wide gives length 0.
            float width = row.rect.width > 0f ? row.rect.width : 300f;
            float half = text.GetPreferredValues(name).x / 2f + 8f;
            foreach (float side in new[] { -1f, 1f })
            {
                var line = new GameObject("line", typeof(RectTransform), typeof(Image));
                var lineRect = (RectTransform)line.transform;
                lineRect.SetParent(rect, false);
                lineRect.anchorMin = lineRect.anchorMax = new Vector2(0.5f, 0.5f);
                float length = Mathf.Max(0f, width / 2f - half - 10f);
                lineRect.sizeDelta = new Vector2(length, 1.5f);
                lineRect.anchoredPosition = new Vector2(side * (half + length / 2f), 0f);
                var image = line.GetComponent<Image>();
                image.color = new Color(color.r, color.g, color.b, 0.55f);
                image.raycastTarget = false;
            }
        }

        /// <summary>
        /// Returns true when there were headings, so SortList lays the rows out again even if
        /// nothing else moved, since the rows still sit lower to make room for the old headings.
        /// Already destroyed objects are skipped.
        /// </summary>
        private static bool ClearHeadings()
        {
            if (HeadingRows.Count == 0) return false;
            foreach (var row in HeadingRows)
                if (row != null) Destroy(row);
            HeadingRows.Clear();
            return true;
        }

        /// <summary>
        /// Keys in order: craftable (true first, only with Craftable first on), kind rank, type,
        /// biome tier, name ignoring case, higher quality first, then the game's index.
        /// </summary>
        private static int Compare(Entry a, Entry b)
        {
            int c;
            if (CraftableFirst.Value && (c = b.CanCraft.CompareTo(a.CanCraft)) != 0) return c;
            if ((c = a.Kind.CompareTo(b.Kind)) != 0) return c;
            if ((c = a.Type.CompareTo(b.Type)) != 0) return c;
            // Unknown tiers stay last even with Newest first. Example: tiers 2, 5 and Unknown sort
            // as 5, 2, Unknown.
            if (a.Tier != b.Tier)
            {
                if (a.Tier >= Tiers.Unknown || b.Tier >= Tiers.Unknown || !NewestFirst.Value) return a.Tier.CompareTo(b.Tier);
                return b.Tier.CompareTo(a.Tier);
            }
            if ((c = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)) != 0) return c;
            if ((c = b.Quality.CompareTo(a.Quality)) != 0) return c;
            return a.Index.CompareTo(b.Index);
        }

        /// <summary>
        /// Every word must be a substring of the recipe's text, so "bronze axe" needs both "bronze"
        /// and "axe". A recipe with no item never matches, so it is dropped while a search is on.
        /// </summary>
        private static bool Matches(Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null) return false;
            string text;
            // The text is built and localized once per recipe and kept until Changed or OnDestroy
            // clears the cache, so each keystroke only does substring checks.
            if (!SearchText.TryGetValue(recipe, out text))
            {
                var sb = new StringBuilder();
                var item = recipe.m_item;
                sb.Append(Localization.instance.Localize(item.m_itemData.m_shared.m_name)).Append('\n');
                if (SearchIngredients.Value)
                {
                    int kind = Kinds.Of(item);
                    int tier = Tiers.Of(item);
                    sb.Append(Kinds.Name(kind)).Append('\n').Append(Tiers.Name(tier)).Append('\n').Append(Tiers.EnglishName(tier)).Append('\n');
                    if (recipe.m_resources != null)
                    {
                        foreach (var requirement in recipe.m_resources)
                        {
                            if (requirement != null && requirement.m_resItem != null)
                                sb.Append(Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name)).Append('\n');
                        }
                    }
                }
                // Lowered the same way as the words in SetQuery, so the ordinal search below
                // matches regardless of case.
                SearchText[recipe] = text = sb.ToString().ToLowerInvariant();
            }
            foreach (var word in _words)
                if (text.IndexOf(word, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>
        /// The box is built here, once the panel exists; after it is built, or marked as failed,
        /// this returns at once.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        [HarmonyPrefix]
        private static void BeforePanel(InventoryGui __instance)
        {
            EnsureBox(__instance);
        }

        /// <summary>
        /// The text is cleared without notify, so no repaint is asked for from a closing panel.
        /// Focus and selection are dropped so keys go back to the game, and the query is emptied so
        /// the next opening shows the whole list.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        private static void Closed()
        {
            _focusPending = false;
            if (_box != null)
            {
                if (_box.text.Length > 0) _box.SetTextWithoutNotify("");
                if (_box.isFocused) _box.DeactivateInputField(false);
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _box.gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
            _words = new string[0];
        }

        /// <summary>
        /// Focus is only requested at a crafting station with both search settings on. FocusBox
        /// acts on it a few frames later.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        private static void Opened()
        {
            var player = Player.m_localPlayer;
            _focusPending = ShowSearch.Value && TypeToSearch.Value && player != null && player.GetCurrentCraftingStation() != null;
        }

        /// <summary>
        /// While the box has focus, QuietKeys makes the game's key reads false, so Escape and the
        /// Inventory key are read here with _ownRead set. The finally clears the flag even if a
        /// read throws. Nothing happens while a craft is running (m_craftTimer &gt;= 0).
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPrefix]
        private static void CloseKeys(InventoryGui __instance)
        {
            if (_box == null || !_box.isFocused || !InventoryGui.IsVisible() || __instance.m_craftTimer >= 0f) return;
            _ownRead = true;
            bool close;
            try { close = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Inventory"); }
            finally { _ownRead = false; }
            if (!close) return;
            // Reset so the press that closed the panel is not read again by other code after Hide.
            ZInput.ResetButtonStatus("Inventory");
            ZInput.ResetButtonStatus("JoyButtonB");
            ZInput.ResetButtonStatus("JoyButtonY");
            ZInput.ResetButtonStatus("Use");
            __instance.Hide();
        }

        /// <summary>
        /// Waits until the panel has shown for 2 frames and the box is active. The request is
        /// dropped if the panel closed first. Gamepad, open chat or the console also drop it
        /// without focusing, so their input stays where it is.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        private static void FocusBox(InventoryGui __instance)
        {
            if (!_focusPending) return;
            if (!InventoryGui.IsVisible()) { _focusPending = false; return; }
            if (__instance.m_shownFrames < 2 || _box == null || !_box.gameObject.activeInHierarchy) return;
            _focusPending = false;
            if (ZInput.IsGamepadActive() || (Chat.instance != null && Chat.instance.HasFocus()) || global::Console.IsVisible()) return;
            _box.Select();
            _box.ActivateInputField();
        }

        /// <summary>
        /// Reports chat focus while the box has focus, so game code that checks Chat.HasFocus
        /// treats the player as typing.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "HasFocus")]
        [HarmonyPostfix]
        private static void Typing(ref bool __result)
        {
            if (_box != null && _box.isFocused) __result = true;
        }

        /// <summary>
        /// Prefix on the ZInput reads: returning false skips the game's read and leaves the result
        /// false. Reads go through when the box has no focus or when CloseKeys sets _ownRead.
        /// </summary>
        private static bool QuietKeys(ref bool __result)
        {
            if (_ownRead || _box == null || !_box.isFocused) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Example: "  Bronze  Axe" gives ["bronze", "axe"]. Null or blank gives no words, and
        /// SortList then filters nothing.
        /// </summary>
        private static void SetQuery(string text)
        {
            _words = (text ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Clones the game's TextInput field as a template. A field named MLUI_FilterField next to
        /// the list stops it for good. Missing parts only return, so the next panel update tries
        /// again.
        /// </summary>
        private static void EnsureBox(InventoryGui gui)
        {
            if (_box != null || _boxFailed || gui == null || gui.m_recipeListScroll == null) return;
            var list = gui.m_recipeListScroll.transform.parent as RectTransform;
            var model = TextInput.instance != null
                ? AccessTools.Field(typeof(TextInput), "m_inputField")?.GetValue(TextInput.instance) as Component
                : null;
            if (list == null || list.parent == null || model == null) return;
            if (list.parent.Find("MLUI_FilterField") != null) { _boxFailed = true; return; }

            try
            {
                // Placed as the list's next sibling with the list's anchors, BoxHeight tall at its
                // bottom edge; PlaceList then lifts the list above it.
                var box = Instantiate(model.gameObject, list.parent);
                box.name = "FentetorRecipeSearch";
                box.transform.SetSiblingIndex(list.GetSiblingIndex() + 1);
                var rect = (RectTransform)box.transform;
                rect.anchorMin = list.anchorMin;
                rect.anchorMax = list.anchorMax;
                rect.pivot = list.pivot;
                rect.offsetMin = list.offsetMin;
                rect.offsetMax = new Vector2(list.offsetMax.x, list.offsetMin.y + BoxHeight);

                _box = box.GetComponent<TMP_InputField>();
                // New events drop any listeners carried over from the cloned field, so only the
                // search listener below runs.
                _box.onValueChanged = new TMP_InputField.OnChangeEvent();
                _box.onEndEdit = new TMP_InputField.SubmitEvent();
                _box.onSubmit = new TMP_InputField.SubmitEvent();
                _box.restoreOriginalTextOnEscape = false;
                _box.characterLimit = 40;
                _box.SetTextWithoutNotify("");
                var placeholder = box.transform.Find("Text Area/Placeholder")?.GetComponent<TMP_Text>();
                if (placeholder != null) placeholder.text = "Search...";
                // Each change resets the words and asks an open panel to refresh with them.
                _box.onValueChanged.AddListener(text =>
                {
                    SetQuery(text);
                    if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.UpdateCraftingPanel();
                });

                var clear = new GameObject("Clear", typeof(RectTransform));
                clear.transform.SetParent(box.transform, false);
                var clearRect = (RectTransform)clear.transform;
                clearRect.anchorMin = clearRect.anchorMax = new Vector2(1f, 0.5f);
                clearRect.pivot = new Vector2(1f, 0.5f);
                clearRect.sizeDelta = new Vector2(28f, 28f);
                clearRect.anchoredPosition = new Vector2(-4f, 0f);
                var label = clear.AddComponent<TextMeshProUGUI>();
                label.font = gui.m_recipeName.font;
                label.text = "x";
                label.fontSize = 20f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = new Color(0.8f, 0.8f, 0.8f, 1f);
                // Setting text fires onValueChanged, so the query and list follow.
                clear.AddComponent<Button>().onClick.AddListener(() => { _box.text = ""; });

                _list = list;
                // The list's offset is saved before the first push, so PlaceList adds to it and
                // RemoveBox restores it.
                _listOffsetMin = list.offsetMin;
                box.SetActive(ShowSearch.Value);
                PlaceList();
            }
            catch (Exception e)
            {
                // Marked as failed so no retry happens; a half-built box is removed.
                _boxFailed = true;
                RemoveBox();
                BepInEx.Logging.Logger.CreateLogSource(Name).LogWarning("No search box: " + e.Message);
            }
        }

        /// <summary>
        /// Lifts the list's bottom edge by 38 (BoxHeight 32 plus a 6 gap) while the box exists and
        /// is shown; otherwise it puts the edge back.
        /// </summary>
        private static void PlaceList()
        {
            if (_list == null) return;
            _list.offsetMin = _listOffsetMin + new Vector2(0f, _box != null && ShowSearch.Value ? 38f : 0f);
        }

        /// <summary>
        /// Restores the list before dropping the references, so the list does not stay lifted over
        /// a box that is gone.
        /// </summary>
        private static void RemoveBox()
        {
            if (_list != null) _list.offsetMin = _listOffsetMin;
            _list = null;
            if (_box != null) Destroy(_box.gameObject);
            _box = null;
        }

        /// <summary>
        /// One row's sort keys, taken once before sorting so Compare does no lookups; keys that are
        /// off are 0.
        /// </summary>
        private sealed class Entry
        {
            public InventoryGui.RecipeDataPair Pair;
            public bool CanCraft;
            public int Kind;
            public int Type;
            public int Tier;
            public int Quality;
            public int Index;
            public string Name;
        }
    }
}
