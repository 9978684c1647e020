// Replaces Local Craft From Storage Prime's material links: the context of a craft or a build (who, where,
// what), the factory making it for the crafting window and the build panel, and the counting of
// materials in the containers in range of the context (never the player's own bag).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    public enum LinkMode
    {
        Payment = 0,
        RequirementCheck = 1,
        RequirementDisplay = 2,
        BuildDisplay = 3
    }

    public class MaterialLinkContext
    {
        // origin null: the station's position, else the player's. stationBound: made for a station in reach.
        public MaterialLinkContext(LinkMode mode, Player player, CraftingStation station, Recipe recipe, Piece piece, Vector3? origin, bool stationBound)
        {
            Mode = mode;
            Player = player;
            Station = station;
            Recipe = recipe;
            Piece = piece;
            StationBound = stationBound;
            Origin = origin ?? (station != null ? station.transform.position
                : player != null ? player.transform.position : Vector3.zero);
        }

        public LinkMode Mode { get; }
        public Player Player { get; }
        public CraftingStation Station { get; }
        public Recipe Recipe { get; }
        public Piece Piece { get; }
        public Vector3 Origin { get; }
        public bool StationBound { get; }
    }

    public static class MaterialLinkContextFactory
    {
        private static bool On
        {
            get { return Plugin.Settings != null && Plugin.Settings.Enabled; }
        }

        // The crafting window: the station the player uses (or none), and the selected recipe.
        public static MaterialLinkContext ForSelectedRecipe(Player player, LinkMode mode)
        {
            if (!On || player == null)
            {
                return null;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            InventoryGui gui = InventoryGui.instance;
            Recipe recipe = gui != null ? gui.m_selectedRecipe.Recipe : null;
            return new MaterialLinkContext(mode, player, station, recipe, null, null, station != null);
        }

        // The build panel: the nearest crafting station within CraftRange of the player; null when there is
        // none (or building from storage is off). (The game's stand-in Piece names no station of its own.)
        public static MaterialLinkContext ForPiece(Player player, Piece piece, LinkMode mode, Vector3? origin)
        {
            if (!On || !Plugin.Settings.BuildingFromStorage || player == null || piece == null)
            {
                return null;
            }
            CraftingStation best = null;
            float bestDistance = Plugin.Settings.CraftRange;
            foreach (CraftingStation station in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                float distance = station != null ? Vector3.Distance(player.transform.position, station.transform.position) : float.MaxValue;
                if (distance <= bestDistance)
                {
                    best = station;
                    bestDistance = distance;
                }
            }
            return best != null ? new MaterialLinkContext(mode, player, best, null, piece, origin, true) : null;
        }
    }

    public static class LinkedMaterialCounts
    {
        // Items named sharedName in the containers of the context; quality < 1 is any quality, limit caps it.
        public static int CountAvailable(MaterialLinkContext context, string sharedName, int quality, bool matchWorldLevel, int limit)
        {
            if (context == null || sharedName == null || limit <= 0)
            {
                return 0;
            }
            IEnumerable<Inventory> sources = LoadCountingInventories(context);
            return sources == null ? 0 : Storage.Count(sources, sharedName, quality, matchWorldLevel, limit);
        }

        // The live inventories of the containers within range of the context's origin that may be taken
        // from, nearest first. Callers may hand the same list out again, so it is never changed after this.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Inventory> LoadCountingInventories(MaterialLinkContext context)
        {
            if (context == null)
            {
                return new List<Inventory>();
            }
            float range = Plugin.Settings != null ? Plugin.Settings.CraftRange : 20f;
            return Storage.Withdrawable(context.Origin, range);
        }
    }
}
