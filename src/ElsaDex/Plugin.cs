/*
 * Registers one BepInEx plugin that bundles a set of feature modules under a single identity. The
 * attributes give its GUID, name and version and order it after several optional plugins. The
 * overridden Modules property hands its base class a fixed array describing each module. That
 * array pairs the module's plugin type with a display name, its own GUID and a player-facing
 * description. Some entries also list plugin GUIDs they need.
 */
using System;
using System.Linq;
using BepInEx;
using SolveRa;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ElsaDex
{
    /// <summary>
    /// The attribute reads the three constants below. Each SoftDependency makes BepInEx load that
    /// plugin first when it is installed, while this plugin still loads when it is absent. One of
    /// these GUIDs is also the one the module entries below list under requires.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("LuminairPrime.valheim.localcraftfromstorageprime", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its default config file after it.
        /// Changing it makes the plugin look like a new one to saved settings and to plugins that
        /// depend on it.
        /// </summary>
        public const string Guid = "fentetor.valheim.crafting";
        /// <summary>
        /// Human-readable name passed to BepInPlugin; unlike the GUID it can change without
        /// affecting identity.
        /// </summary>
        public const string Name = "Fentetor's Crafting and Automation";
        /// <summary>
        /// Version string reported to BepInEx through the attribute above.
        /// </summary>
        public const string Version = "1.0.20";

        /// <summary>
        /// Each entry is built from the module's Plugin type, a display name, the GUID that module
        /// would use on its own, and a description. Three entries, Shift Fill From Storage, Craft
        /// Storage Speedup and Craft Storage Count, pass requires with the storage plugin GUID.
        /// That GUID is also declared as a soft dependency above, so when installed it is loaded
        /// before this plugin. The last entry keeps a GUID with a different prefix from the others.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } = {
            new ModuleInfo(typeof(AutoProcessing.Plugin), "Auto Processing", "fentetor.valheim.autoprocessing",
                "Smelters, kilns (also the frigid kiln), spinning wheels, eitr refineries and windmills fill themselves from nearby chests and store their output; sap extractors and beehives too."),
            new ModuleInfo(typeof(AutoOven.Plugin), "Auto Oven", "fentetor.valheim.autooven",
                "Ovens and the frost foundry fill, fuel and empty themselves using nearby chests; Shift+E adds max fuel."),
            new ModuleInfo(typeof(AutoCookingStation.Plugin), "Auto Cooking Station", "fentetor.valheim.autocookingstation",
                "Iron and wooden cooking stations fill and empty themselves using nearby chests, with a switch per item and separate input and output ranges."),
            new ModuleInfo(typeof(AutoFermenter.Plugin), "Auto Fermenter", "fentetor.valheim.autofermenter",
                "Fermenters refill with mead base and tap finished mead into a chest by themselves."),
            new ModuleInfo(typeof(FermenterTimer.Plugin), "Fermenter Timer", "fentetor.valheim.fermentertimer",
                "Shows how long a fermenter still needs and what it will give."),
            new ModuleInfo(typeof(SapTimer.Plugin), "Sap Timer", "fentetor.valheim.saptimer",
                "Shows how much sap an ancient root holds and when a sap extractor collects its next sap."),
            new ModuleInfo(typeof(CraftBatch.Plugin), "Craft Batch", "fentetor.valheim.craftbatch",
                "Ctrl+Shift+Craft makes 20 at once."),
            new ModuleInfo(typeof(ShiftFillFromStorage.Plugin), "Shift Fill From Storage", "fentetor.valheim.shiftfillfromstorage",
                "Shift-fill smelters and fermenters straight from nearby chests.",
                requires: new[] { "LuminairPrime.valheim.localcraftfromstorageprime" }),
            new ModuleInfo(typeof(RecycleTab.Plugin), "Recycle Tab", "fentetor.valheim.recycletab",
                "A Recycle tab at crafting stations to get materials back from items you don't need."),
            new ModuleInfo(typeof(AutoRepair.Plugin), "Auto Repair", "fentetor.valheim.autorepair",
                "Opening a crafting station repairs all your gear at once."),
            new ModuleInfo(typeof(RestyleItems.Plugin), "Restyle Items", "fentetor.valheim.restyleitems",
                "Change the style of an item you already own at a station."),
            new ModuleInfo(typeof(CookingMastery.Plugin), "Cooking Mastery", "fentetor.valheim.cookingmastery",
                "Your Cooking skill makes all food stronger and longer lasting."),
            new ModuleInfo(typeof(CraftStorageSpeedup.Plugin), "Craft From Storage Speedup", "fentetor.valheim.craftstoragespeedup",
                "Crafting stations with Local Craft From Storage no longer reload every nearby chest for every count: much less lag.",
                requires: new[] { "LuminairPrime.valheim.localcraftfromstorageprime" }),
            new ModuleInfo(typeof(CraftStorageCount.Plugin), "Craft Storage Count", "fentetor.valheim.craftstoragecount",
                "Crafting stations and the hammer show how much you have of each material, in your bag and nearby chests, as a green +number above the amount.",
                requires: new[] { "LuminairPrime.valheim.localcraftfromstorageprime" }),
            new ModuleInfo(typeof(RecipeSort.Plugin), "Recipe Sort and Search", "fentetor.valheim.recipesort",
                "Crafting stations list their recipes by kind, then biome, then A-Z, with a search box under the list."),
            new ModuleInfo(typeof(Cookbook.Plugin), "Cookbook", "fentetor.valheim.cookbook",
                "Press K for a book of every food you found: stats, where it is made and from what, sortable."),
            new ModuleInfo(typeof(AutoFuel.Plugin), "Auto Fuel", "fentetor.valheim.autofuel",
                "Keeps fires fueled from chests near them (100 m by default)."),
            new ModuleInfo(typeof(CraftFromChests.Plugin), "Craft From Chests", "org.bepinex.plugins.craftfromchests",
                "Crafting, building, fires and stations take what they need from the chests around you (50 m by default)."),
        };
    }
}
