// Replaces Local Craft From Storage Prime's plug-in and settings: a live settings object bound in its own
// config, and the Harmony patches it applies (its crafting hook on InventoryGui.DoCrafting, and the
// prefix/finalizer on Switch.Interact that raise SupplyAction.InSwitch).
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace LocalCraftFromStoragePrime
{
    [BepInPlugin(Guid, "Local Craft From Storage Prime", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "LuminairPrime.valheim.localcraftfromstorageprime";

        // Read again by every caller on every call, so a changed switch takes effect at once.
        public static RuntimeSettings Settings { get; internal set; }

        private void Awake()
        {
            Settings = new RuntimeSettings(Config);
            Harmony harmony = new Harmony(Guid);
            foreach (Type patches in new[] { typeof(CraftingHook), typeof(SwitchHook) })
            {
                try
                {
                    harmony.CreateClassProcessor(patches).Patch();
                }
                catch (Exception e)
                {
                    Logger.LogError("Could not apply " + patches.Name + ": " + e.Message);
                }
            }
        }
    }

    // The switches, each read from its config entry, so setting the entry or the property is the same.
    public class RuntimeSettings
    {
        private readonly ConfigEntry<bool> _enabled, _building, _markers, _fuel, _ore;
        private readonly ConfigEntry<float> _refuelDistance, _craftRange;

        public RuntimeSettings(ConfigFile config)
        {
            _enabled = config.Bind("General", "Enabled", true, "Crafting, building and smelters use the containers in range.");
            _craftRange = config.Bind("General", "CraftRange", 20f,
                new ConfigDescription("Containers within this many metres of the station (or of you, with no station) count for crafting and building.",
                    new AcceptableValueRange<float>(1f, 100f)));
            _building = config.Bind("General", "BuildingFromStorage", true, "The build panel counts the containers near a crafting station in range.");
            _markers = config.Bind("Containers", "UseContainerMarkers", true,
                "Marker items in a container (" + ContainerMarkerPolicy.NoDeposit + ", " + ContainerMarkerPolicy.NoWithdraw + ", "
                + ContainerMarkerPolicy.KeepRow + ") limit what may be stored into or taken from it.");
            _fuel = config.Bind("Smelters", "SmelterFuelFromStorage", true, "Smelters can be fuelled from the containers in range.");
            _ore = config.Bind("Smelters", "SmelterOreFromStorage", true, "Smelters can be filled with ore from the containers in range.");
            _refuelDistance = config.Bind("Smelters", "RefuelDistance", 20f,
                new ConfigDescription("Containers within this many metres of a smelter supply it.", new AcceptableValueRange<float>(1f, 100f)));
        }

        public bool Enabled { get { return _enabled.Value; } set { _enabled.Value = value; } }
        public bool BuildingFromStorage { get { return _building.Value; } set { _building.Value = value; } }
        public bool UseContainerMarkers { get { return _markers.Value; } set { _markers.Value = value; } }
        public bool SmelterFuelFromStorage { get { return _fuel.Value; } set { _fuel.Value = value; } }
        public bool SmelterOreFromStorage { get { return _ore.Value; } set { _ore.Value = value; } }
        public float RefuelDistance { get { return _refuelDistance.Value; } set { _refuelDistance.Value = value; } }
        public float CraftRange { get { return _craftRange.Value; } set { _craftRange.Value = value; } }
    }
}
