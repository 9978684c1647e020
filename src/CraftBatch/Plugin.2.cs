using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftBatch
{
    // Crafting many at once: Shift makes one amount, Ctrl+Shift a bigger one, both configurable.
    // The amount is set every frame while the craft timer is not running (UpdateRecipe) and when
    // Craft is pressed (OnCraftPressed).
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.craftbatch";
        public const string Name = "Fentetor's Craft Batch";
        public const string Version = "1.0.3";

        private void MigrateConfig()
        {
            // Older versions used another prefix for the config file
            string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copies only when no new file exists, so current settings are never overwritten; the
            // old file is kept.
            if (!File.Exists(Config.ConfigFilePath) && File.Exists(old))
            {
                File.Copy(old, Config.ConfigFilePath);
                // Config was already loaded from the missing file at startup, so it must reload to
                // read the copied values.
                Config.Reload();
            }
        }

        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
            AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

        private static ConfigEntry<int> _shiftAmount;
        private static ConfigEntry<int> _bigAmount;
        private static ConfigEntry<KeyCode> _bigKey;

        private void Awake()
        {
            MigrateConfig();
            _shiftAmount = Config.Bind("Crafting", "Shift amount", 5,
                new ConfigDescription("How many Shift+Craft makes at once (normal 5).", new AcceptableValueRange<int>(1, 100)));
            _bigAmount = Config.Bind("Crafting", "Ctrl+Shift amount", 20,
                new ConfigDescription("How many Ctrl+Shift+Craft makes at once.", new AcceptableValueRange<int>(1, 100)));
            _bigKey = Config.Bind("Crafting", "Big batch key", KeyCode.LeftControl,
                "Hold this key together with Shift when you press Craft to make the big batch (Right Ctrl works too when this is Left Ctrl).");
            PatchModule(typeof(Plugin));
        }

        // Unity input through BepInEx; Right Ctrl also counts when the key is Left Ctrl
        private static bool BigHeld()
        {
            IInputSystem input = UnityInput.Current;
            return input.GetKey(_bigKey.Value) || (_bigKey.Value == KeyCode.LeftControl && input.GetKey(KeyCode.RightControl));
        }

        private static void SetAmount(InventoryGui gui)
        {
            // The game's multi-craft amount is the value it already uses when Shift is held; only
            // the number is replaced here.
            gui.m_multiCraftAmount = BigHeld() ? _bigAmount.Value : _shiftAmount.Value;
        }

        // Every frame while the craft timer is not running
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        [HarmonyPrefix]
        private static void UpdateRecipe(InventoryGui __instance)
        {
            // A negative timer means no craft is in progress, so the amount can't change halfway
            // through a craft.
            if (CraftTimer(__instance) < 0f)
            {
                SetAmount(__instance);
            }
        }

        // Before the game handles the pressed button
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        [HarmonyPrefix]
        private static void OnCraftPressed(InventoryGui __instance)
        {
            // The key may be pressed or released between the last frame and the click, so the
            // amount is read again here.
            SetAmount(__instance);
        }

        // The requirement rows' own number auto-sizes down to half its size instead of growing past its
        // frame; wrapping is off. Numbers already auto-sized keep theirs.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPostfix]
        private static void FitAmount(Transform elementRoot)
        {
            TMP_Text text = elementRoot != null ? elementRoot.Find("res_amount")?.GetComponent<TMP_Text>() : null;
            if (text == null || text.enableAutoSizing)
            {
                return;
            }
            // The current size becomes the maximum, so short numbers look as before and only long
            // ones shrink.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = text.fontSize * 0.5f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
        }
    }
}
