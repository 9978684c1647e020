/*
 * Binds the settings other classes read, owns the one cookbook window, and each frame decides
 * whether to open, close or scroll it. A set of Harmony patches keeps the rest of the game out
 * while the book is open: the player takes no input, the cursor stays free, the mouse wheel
 * reaches only the book, and Escape closes the book or leaves its search box instead of opening
 * the game menu. The window is held in a static field so these static patches can ask whether it
 * is open or searching.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace Cookbook
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.cookbook";
        public const string Name = "Fentetor's Cookbook";
        public const string Version = "1.0.0";

        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<bool> ShowUndiscovered;
        internal static ConfigEntry<bool> SortDescending;
        internal static ConfigEntry<bool> ShowFood, ShowMeads;       // the two lists, in the checkbox column
        internal static ConfigEntry<GroupBy> Grouping;
        internal static ConfigEntry<Column> SortColumn;
        internal static ConfigEntry<int> WindowWidth, WindowHeight;
        internal static ConfigEntry<int> ScrollRows;
        /// <summary>
        /// Read by CookingBonus, which gives no bonus while this is off.
        /// </summary>
        internal static ConfigEntry<bool> CookingBonusShown;

        internal static BepInEx.Logging.ManualLogSource Log;

        private static CookbookWindow _window;
        private Harmony _harmony;
        private void Awake()
        {
            Key = Config.Bind("1 - General", "Key", KeyCode.K, "Key that opens and closes the cookbook.");
            ShowUndiscovered = Config.Bind("1 - General", "Show undiscovered", false, "Also list foods you have not found yet (the checkbox in the book).");
            Grouping = Config.Bind("1 - General", "Group by", GroupBy.Type, "Type: health, stamina, eitr and balanced food. Station: where it is made. None: one list.");
            SortColumn = Config.Bind("1 - General", "Sort by", Column.Total, "Column the list is sorted by (click a column title in the book to change it).");
            SortDescending = Config.Bind("1 - General", "Highest first", true, "Sort from high to low (click the same column title again to flip it).");
            CookingBonusShown = Config.Bind("1 - General", "Show Cooking skill bonus", true, "With Cooking Mastery installed: show what your Cooking skill adds to each food, e.g. \"40 +10\".");
            ShowFood = Config.Bind("1 - General", "Show food", true, "The food list is open (the arrow next to Food in the book).");
            ShowMeads = Config.Bind("1 - General", "Show meads", true, "The meads list is open (the arrow next to Meads in the book).");

            // BepInEx keeps these values inside the given range.
            ScrollRows = Config.Bind("2 - Window", "Scroll speed (rows)", 2, new ConfigDescription("How many rows one mouse wheel step scrolls.", new AcceptableValueRange<int>(1, 10)));
            WindowWidth = Config.Bind("2 - Window", "Width", 1240, new ConfigDescription("Width of the book, in the game's UI units (1920 = full width). Applies the next time you start the game.", new AcceptableValueRange<int>(1000, 1900)));
            WindowHeight = Config.Bind("2 - Window", "Height", 780, new ConfigDescription("Height of the book (1080 = full height). Applies the next time you start the game.", new AcceptableValueRange<int>(500, 1050)));

            Log = Logger;

            _window = new CookbookWindow();
            // The returned Harmony instance is kept so OnDestroy can remove these patches again.
            _harmony = PatchModule(typeof(Plugin));
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            _window?.Destroy();
            _window = null;
        }

        internal static bool IsOpen => _window != null && _window.IsOpen;
        internal static bool Searching => _window != null && _window.Searching;

        internal static void CloseWindow()
        {
            _window?.Close();
        }

        private void Update()
        {
            if (_window == null) return;

            // Runs every frame before any early return below, whether or not the book is open.
            _window.Prewarm();

            Player local = Player.m_localPlayer;

            // An open book closes by itself once the player is gone or dead, or the inventory, map
            // or store comes up.
            if (IsOpen && (local == null || local.IsDead() || InventoryGui.IsVisible() ||
                Minimap.IsOpen() || StoreGui.IsVisible()))
            {
                _window.Close();
                return;
            }

            if (IsOpen)
            {
                // The flag lets this one read through BookGetsWheel, which zeroes the wheel for
                // every other reader while the book is open.
                _readingWheel = true;
                float wheel = ZInput.GetMouseScrollWheel();
                _readingWheel = false;
                _window.Scroll(wheel, Time.unscaledDeltaTime);
            }

            // The key is ignored with no local player or while the player types, which includes
            // the book's own search box through SearchTyping.
            if (local == null || !UnityInput.Current.GetKeyDown(Key.Value) || Typing()) return;

            // The same key closes the book again.
            if (IsOpen) { _window.Close(); return; }

            // Opens only when no game menu, map, store, inventory or build selection is showing.
            if (!InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() &&
                !Hud.IsPieceSelectionVisible())
            {
                try { _window.Open(); }
                catch (Exception ex)
                {
                    Log.LogError($"Could not open the cookbook: {ex}");
                    // A failed open is logged and the window closed, so the game is not left with
                    // its input blocked.
                    _window.Close();
                }
            }
        }

        private static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() ||
                   TextInput.IsVisible() || Minimap.InTextInput();
        }

        // ── Keep the player from walking while the book is open ─────────────────

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        private static void NoInput(ref bool __result)
        {
            // PlayerController then treats the frame as having no input, so the player neither
            // moves nor acts.
            if (IsOpen) __result = false;
        }

        // ── Show and use the mouse in third person ──────────────────────────────

        // GameCamera captures the cursor, so free and show it here afterwards.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        [HarmonyPostfix]
        private static void FreeMouse()
        {
            if (!IsOpen) return;

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        // While the book is open, only its own read of the wheel gets a value.
        private static bool _readingWheel;

        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        [HarmonyPostfix]
        private static void BookGetsWheel(ref float __result)
        {
            if (IsOpen && !_readingWheel) __result = 0f;
        }

        // ── One Escape closes the book, not the whole game menu ─────────────────

        // Typing in the search box: Escape leaves the box, not the book.
        [HarmonyPatch(typeof(TextInput), "IsVisible")]
        [HarmonyPostfix]
        private static void SearchTyping(ref bool __result)
        {
            // Game code that checks for an open text field, Typing above included, then takes the
            // search box for one.
            if (Searching) __result = true;
        }

        // While the book is open, Escape closes only the book and never the game menu.
        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPrefix]
        private static bool EscapeCloses()
        {
            if (!IsOpen) return true;
            // While searching, the menu update is skipped whole, so Escape is left to the search
            // box.
            if (Searching) return false;
            // The menu update is still skipped after this, so the same press that closes the book
            // does not open the menu.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Menu")) CloseWindow();
            return false;
        }
    }
}
