/*
 * Caches the list of nearby storage containers that LinkedMaterialCounts.LoadCountingInventories
 * returns, so the crafting window's repeated requirement counts reuse one loaded list for a
 * fraction of a second. The Reuse prefix hands back the cached list and skips the load when the
 * same player, station and origin ask again before the deadline. The Remember postfix stores each
 * freshly loaded list with the context it was loaded for. Crafting, opening or closing the
 * inventory window clears the shared static cache, so the player's own changes show at once.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace CraftStorageSpeedup;

/// Speeds up Local Craft From Storage Prime's crafting window by reusing its loaded list of
/// nearby chests for a short while instead of loading it again for every count.
public class Plugin : FentetorModule
{
    /// <summary>
    /// Mode values that mark a requirement count for the crafting window; ForWindow rejects every
    /// other mode.
    /// </summary>
    private const int RequirementCheck = 1;
    private const int RequirementDisplay = 2;

    private static ConfigEntry<float> _reuseFor;

    /// <summary>
    /// Getters of MaterialLinkContext found by reflection, called on the context argument because
    /// that type is only known at run time.
    /// </summary>
    private static MethodInfo _mode, _player, _station, _origin;
    /// <summary>
    /// The cached list and the player and station it was loaded for; a null _chests means nothing
    /// is cached.
    /// </summary>
    private static object _chests, _forPlayer, _forStation;
    private static Vector3 _forOrigin;
    private static float _until;

    private void Awake()
    {
        _reuseFor = Config.Bind("General", "Reuse chest list for (s)", 0.2f,
            new ConfigDescription(
                "How long the loaded nearby chests are reused for the crafting window's counts. " +
                "Longer = lighter, but a change in a chest made by another player shows up that much " +
                "later in the window (your own crafting and taking items are always up to date). 0 = off.",
                new AcceptableValueRange<float>(0f, 1f)));
        Type counts = AccessTools.TypeByName("LocalCraftFromStoragePrime.LinkedMaterialCounts");
        Type context = AccessTools.TypeByName("LocalCraftFromStoragePrime.MaterialLinkContext");
        MethodInfo load = counts != null ? AccessTools.Method(counts, "LoadCountingInventories") : null;
        _mode = context != null ? AccessTools.PropertyGetter(context, "Mode") : null;
        _player = context != null ? AccessTools.PropertyGetter(context, "Player") : null;
        _station = context != null ? AccessTools.PropertyGetter(context, "Station") : null;
        _origin = context != null ? AccessTools.PropertyGetter(context, "Origin") : null;
        // The prefix returns the cached object as the method's result, so the return type must be
        // a reference type implementing IEnumerable; otherwise nothing is patched, not even the
        // InventoryGui patches.
        if (load == null || _mode == null || _player == null || _station == null || _origin == null ||
            load.ReturnType.IsValueType || !typeof(IEnumerable).IsAssignableFrom(load.ReturnType))
        {
            Logger.LogWarning("Local Craft From Storage Prime's chest loading was not found (other version?);" +
                              " nothing is sped up.");
            return;
        }

        ModuleHarmony.Patch(load,
            new HarmonyMethod(typeof(Plugin), nameof(Reuse)), new HarmonyMethod(typeof(Plugin), nameof(Remember)));
        PatchModule(typeof(Plugin));
    }

    private void OnDestroy()
    {
        Forget();
    }

    /// <summary>
    /// After this, Reuse falls through to a real load until Remember stores a new list; _until and
    /// _forOrigin matter only while _chests is set.
    /// </summary>
    private static void Forget()
    {
        _chests = null;
        _forStation = null;
        _forPlayer = null;
    }

    /// Whether the context is a crafting window's requirement count for a player.
    private static bool ForWindow(object context, out object player, out object station, out Vector3 origin)
    {
        player = station = null;
        origin = default;
        // Convert.ChangeType lets an enum-typed or other integral Mode compare as a plain int.
        int mode = (int)System.Convert.ChangeType(_mode.Invoke(context, null), typeof(int));
        if (mode != RequirementCheck && mode != RequirementDisplay) return false;
        player = _player.Invoke(context, null);
        station = _station.Invoke(context, null);
        origin = (Vector3)_origin.Invoke(context, null);
        return player != null;
    }

    private static bool Reuse(object context, ref object __result)
    {
        // Returning true lets the original load run; unscaled time keeps a slowed or paused game
        // clock from stretching the reuse window.
        if (_chests == null || _reuseFor.Value <= 0f || Time.unscaledTime > _until) return true;
        if (!ForWindow(context, out object player, out object station, out Vector3 origin)) return true;
        // Origins match within 0.5 units, since 0.25 is a squared distance: a move of 0.3 on x and
        // 0.4 on z gives 0.09 + 0.16 = 0.25 and still reuses.
        if (player != _forPlayer || station != _forStation || (origin - _forOrigin).sqrMagnitude > 0.25f) return true;
        __result = _chests;
        return false;
    }

    private static void Remember(object context, object __result)
    {
        // Harmony runs this postfix even after Reuse skipped the load; the equality check stops a
        // reused list from extending its own deadline.
        if (_reuseFor.Value <= 0f || __result == null || __result == _chests) return;
        if (!ForWindow(context, out object player, out object station, out Vector3 origin)) return;
        _chests = __result;
        _forPlayer = player;
        _forStation = station;
        _forOrigin = origin;
        // Each fresh load restarts the window: loaded at 10.0 with 0.2 s reuse, the list serves
        // matching counts until 10.2.
        _until = Time.unscaledTime + _reuseFor.Value;
    }

    /// <summary>
    /// This postfix and the two window patches below clear the cache, so the next count reloads and
    /// shows items just used.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyPostfix]
    private static void Crafted() => Forget();

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    [HarmonyPrefix]
    private static void Opened() => Forget();

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    [HarmonyPostfix]
    private static void Closed() => Forget();
}
