/*
 * Separate plugin that sets how many items Shift+Craft and the big-batch key plus Shift+Craft
 * make. It writes the window's multi-craft amount just before the game reads it, in UpdateRecipe
 * and in OnCraftPressed. Requirement amount texts are allowed to shrink instead of wrapping, and a
 * config under an older file name is copied over once.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using System;
using System.IO;
using TMPro;
using UnityEngine;

namespace CraftBatch
{
    [BepInPlugin(Guid, Name, Version)]
    public partial class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.craftbatch";
        public const string Name = "Fentetor's Craft Batch";
        public const string Version = "1.0.3";

        static ConfigEntry<int> _shiftAmount;
        static ConfigEntry<int> _bigAmount;
        static ConfigEntry<KeyCode> _bigKey;

        void MigrateConfig()
        {
            // The old name is the Guid with its prefix swapped; it is copied only when no current
            // config exists, so an existing one is never overwritten.
            string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (!File.Exists(Config.ConfigFilePath) && File.Exists(old))
            {
                File.Copy(old, Config.ConfigFilePath);
                Config.Reload();
            }
        }

        void Awake()
        {
            // Runs before the binds, so they read the copied values.
            MigrateConfig();
            _shiftAmount = Config.Bind("Crafting", "Shift amount", 5,
                new ConfigDescription("How many Shift+Craft makes at once (normal 5).", new AcceptableValueRange<int>(1, 100)));
            _bigAmount = Config.Bind("Crafting", "Ctrl+Shift amount", 20,
                new ConfigDescription("How many Ctrl+Shift+Craft makes at once.", new AcceptableValueRange<int>(1, 100)));
            _bigKey = Config.Bind("Crafting", "Big batch key", KeyCode.LeftControl,
                "Hold this key together with Shift when you press Craft to make the big batch (Right Ctrl works too when this is Left Ctrl).");
            PatchModule(typeof(Plugin));
        }

        static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

        // With Left Ctrl as the key, Right Ctrl makes the big batch too.
        static bool BigHeld()
        {
            var input = BepInEx.UnityInput.Current;
            return input.GetKey(_bigKey.Value) || (_bigKey.Value == KeyCode.LeftControl && input.GetKey(KeyCode.RightControl));
        }

        // The game reads the amount in UpdateRecipe and when Craft is pressed, so it is set before both.
        static void SetAmount(InventoryGui gui)
        {
            // Example with the defaults: Shift gives 5; with Left or Right Ctrl also held, 20.
            gui.m_multiCraftAmount = BigHeld() ? _bigAmount.Value : _shiftAmount.Value;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        [HarmonyPrefix]
        static void UpdateRecipe(InventoryGui __instance)
        {
            // Changed only while the timer is below zero; at zero or above, the amount stays as it
            // was set.
            if (CraftTimer(__instance) < 0f) SetAmount(__instance);
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        static void OnCraftPressed(InventoryGui __instance)
        {
            SetAmount(__instance);
        }

        /// <summary>
        /// A batch makes the needed amount longer than its column holds. Let the amount text shrink to fit
        /// on one line, down to half its size, instead of wrapping.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPostfix]
        static void FitAmount(Transform elementRoot)
        {
            var text = elementRoot != null ? elementRoot.Find("res_amount")?.GetComponent<TMP_Text>() : null;
            // Returns when auto-sizing is already on, so a second setup does not take an already
            // shrunk size as its new maximum.
            if (text == null || text.enableAutoSizing) return;
            text.fontSizeMax = text.fontSize;
            // Example: a 20-point text may shrink to 10 points and no further.
            text.fontSizeMin = text.fontSize * 0.5f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
        }
    }
}
