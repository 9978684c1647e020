/*
 * Decides which chests the storage features may take from and store into: a per-chest withdraw
 * check, the optional keep-the-last-one rule and a nearest-first output pick. HoldSaves and
 * SaveHeld bracket work during which a Harmony prefix queues Container.Save calls, then each
 * queued chest is saved once at the end. Static caches keyed by Unity objects hold prefab names,
 * whether a chest moves, measured bounds and conversion input names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace SolveRa {
internal static class StoreRules {
    static ConfigEntry<bool> _leaveOne;
    static ConfigEntry<bool> _onlyMatching;
    // Local Craft From Storage Prime's container markers, when it is installed. Without it every
    // chest allows everything and no slot is protected.
    // Prime is reached through reflection so this mod keeps no reference to it.
    static bool _resolved;
    static MethodInfo _readMarker;
    static PropertyInfo _settings;
    static PropertyInfo _useMarkers;
    static PropertyInfo _canDeposit;
    static PropertyInfo _canWithdraw;
    static MethodInfo _isProtected;
    // Resolved once, on first use.
    static void Resolve() {
        if (_resolved) return;
        // Set before the lookups, so a failed or partial lookup is never retried on later calls.
        _resolved = true;
        try {
            Type policy = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerPolicyApi");
            Type marker = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerMarkerPolicy");
            Type plugin = AccessTools.TypeByName("LocalCraftFromStoragePrime.Plugin");
            if (policy == null || marker == null || plugin == null) return;
            _readMarker = AccessTools.Method(policy, "ReadMarker", new[] { typeof(Inventory), typeof(bool) });
            _settings = AccessTools.Property(plugin, "Settings");
            // Without the settings property there is no UseContainerMarkers to read, and markers
            // count as on.
            _useMarkers = _settings != null ? AccessTools.Property(_settings.PropertyType, "UseContainerMarkers") : null;
            _canDeposit = AccessTools.Property(marker, "CanDeposit");
            _canWithdraw = AccessTools.Property(marker, "CanWithdraw");
            _isProtected = AccessTools.Method(marker, "IsProtectedPosition", new[] { typeof(int), typeof(int) });
        } catch (Exception) {
            // Prime changed shape. Everything is allowed rather than nothing.
            _readMarker = null;
        }
    }
    static object Marker(Inventory inv) {
        Resolve();
        // Any missing member means no marker at all, which every caller reads as "allowed, not
        // protected".
        if (_readMarker == null || _canDeposit == null || _canWithdraw == null || _isProtected == null) return null;
        try {
            bool useMarkers = true;
            // Settings is read as a static property, and the flag is read again on every call,
            // so a toggle made in game is honoured.
            if (_settings != null && _useMarkers != null) useMarkers = (bool)_useMarkers.GetValue(_settings.GetValue(null));
            return _readMarker.Invoke(null, new object[] { inv, useMarkers });
        } catch (Exception) {
            // A failed invocation counts the same as Prime being absent.
            return null;
        }
    }
    /// <summary>Whether this chest may be stored into. Asks Prime on every call, so a changed marker is honoured rather than remembered.</summary>
    internal static bool CanDeposit(Inventory inv) {
        object marker = Marker(inv);
        // No marker allows depositing; the cast assumes CanDeposit returns a bool.
        return marker == null || (bool)_canDeposit.GetValue(marker);
    }
    /// <summary>Whether this chest may be taken from.</summary>
    internal static bool CanWithdraw(Inventory inv) {
        object marker = Marker(inv);
        return marker == null || (bool)_canWithdraw.GetValue(marker);
    }
    internal static bool CanWithdraw(Container chest) { return !ChestFlags.TakeBlocked(chest); }
    /// <summary>Whether this item sits in a slot Prime counts as protected.</summary>
    internal static bool IsProtected(Inventory inv, ItemDrop.ItemData item) {
        return IsProtectedSlot(inv, item.m_gridPos.x, item.m_gridPos.y);
    }
    /// <summary>The same check for a grid position.</summary>
    internal static bool IsProtectedSlot(Inventory inv, int x, int y) {
        object marker = Marker(inv);
        // The defaults are reversed here: with no marker, no slot is protected.
        return marker != null && (bool)_isProtected.Invoke(marker, new object[] { x, y });
    }
    /// <summary>
    /// The protected-slot test for a chest's inventory, read once so a scan can ask it per item. Null when Prime is absent or changed shape.
    /// </summary>
    internal static Func<int, int, bool> ProtectedSlots(Inventory inv) {
        object marker = Marker(inv);
        if (marker == null) return null;
        // The marker is captured once. A marker changed after this call is not seen by the
        // returned test.
        return (x, y) => (bool)_isProtected.Invoke(marker, new object[] { x, y });
    }
    /// <summary>
    /// Both read false until BindRules has created the entries.
    /// </summary>
    internal static bool LeaveOne { get { return _leaveOne != null && _leaveOne.Value; } }
    internal static bool OnlyMatching { get { return _onlyMatching != null && _onlyMatching.Value; } }
    internal static void BindRules(ModuleConfig config) {
        ConfigFile cfg = config.File;
        string section = config.Standalone ? "Chest rules" : "Craft From Chests - Chest rules";
        _leaveOne = cfg.Bind(section, "Leave 1 in each chest", false,
            "Crafting, building, filling by hand and the automated stations never take the last one of an item from a chest: a chest kept for one item (wood, iron, a mead) keeps one, so it stays that item's chest. Off: all of it can be used.");
        _onlyMatching = cfg.Bind(section, "Only store into chests that already have it", false,
            "The automated stations put what they make only into a chest that already holds that item. Off: when no chest has it, it goes into the nearest chest with room. With no chest for it, fermenters, ovens, cooking stations, beehives and sap extractors keep it (food only drops just before it burns); smelters, kilns and the like drop it as in the game.");
    }
    /// <summary>
    /// Counts by shared name across all stacks in the chest. With 3 wood this is false and with 1
    /// it is true. With LeaveOne off it is always false.
    /// </summary>
    internal static bool KeepsLast(Inventory inv, ItemDrop.ItemData item) {
        return LeaveOne && item?.m_shared != null && inv.CountItems(item.m_shared.m_name) <= 1;
    }
    internal static Container PickOutputChest(List<Container> nearestFirst, GameObject prefab, int amount) {
        string name = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
        var fits = nearestFirst.Where(c => CanDeposit(c.GetInventory()) && c.GetInventory().CanAddItem(prefab, amount)).ToList();
        var match = fits.FirstOrDefault(c => c.GetInventory().GetAllItems().Any(i => i?.m_shared != null && i.m_shared.m_name == name && !IsProtected(c.GetInventory(), i)));
        // A chest that already holds the item wins even when it is farther away: if the nearer
        // chest A is empty and B holds the item, B is chosen. With no match, the nearest chest
        // with room is used, or null when OnlyMatching is on.
        return match != null ? match : (OnlyMatching ? null : fits.FirstOrDefault());
    }
    static readonly HashSet<Container> HeldSaves = new HashSet<Container>();
    static int _holdSaves;
    static MethodInfo _save;
    static bool _savePatched;
    /// <summary>
    /// Calls nest, and each must be paired with a SaveHeld. The flag is set before the lookup, so a
    /// missing Save method is looked up only once.
    /// </summary>
    internal static void HoldSaves() {
        if (!_savePatched) {
            _savePatched = true;
            _save = AccessTools.Method(typeof(Container), "Save");
            if (_save != null)
                new Harmony("fentetor.storerules.saves." + typeof(StoreRules).Assembly.GetName().Name).Patch(_save,
                    prefix: new HarmonyMethod(typeof(StoreRules), "SaveLater"));
        }
        _holdSaves++;
    }
    internal static void SaveHeld() {
        // Only the outermost SaveHeld flushes. The reset stops an extra unpaired call from leaving
        // the count negative.
        if (--_holdSaves > 0) return;
        _holdSaves = 0;
        if (HeldSaves.Count == 0) return;
        // The set is copied and emptied before any Save runs. Each chest is saved once, however
        // many times it was queued.
        var held = HeldSaves.ToList();
        HeldSaves.Clear();
        foreach (var c in held) {
            if (c == null || _save == null) continue;
            // MethodInfo.Invoke wraps errors, so the inner message is logged. One failure does not
            // stop the other saves.
            try { _save.Invoke(c, null); } catch (Exception e) { Debug.LogWarning("[Fentetor] chest save failed: " + (e.InnerException ?? e).Message); }
        }
    }
    /// <summary>
    /// This is a Harmony prefix. Returning false skips the game's Save and queues the chest, but
    /// only while a hold is open.
    /// </summary>
    static bool SaveLater(Container __instance) {
        if (_holdSaves <= 0 || __instance == null) return true;
        HeldSaves.Add(__instance);
        return false;
    }
    static readonly Dictionary<GameObject, string> Names = new Dictionary<GameObject, string>();
    internal static string NameOf(GameObject prefab) {
        if (prefab == null) return null;
        string n;
        // The cache is cleared all at once after it passes 20000 prefabs.
        if (!Names.TryGetValue(prefab, out n)) { if (Names.Count > 20000) Names.Clear(); Names[prefab] = n = prefab.name; }
        return n;
    }
    internal static string NameOf(Component prefab) { return prefab != null ? NameOf(prefab.gameObject) : null; }
    static readonly Dictionary<Container, bool> Mobile = new Dictionary<Container, bool>();
    static int _mobilePruneAt = 512;
    /// <summary>
    /// The answer is worked out once per chest and never refreshed.
    /// </summary>
    internal static bool CartShipOrGrave(Container chest) {
        bool m;
        if (Mobile.TryGetValue(chest, out m)) return m;
        // Destroyed chests compare equal to null in Unity and are pruned only at the threshold.
        // The threshold then becomes twice the live count, at least 512: with 600 left, the next
        // prune comes at 1200.
        if (Mobile.Count >= _mobilePruneAt) {
            foreach (var c in Mobile.Keys.Where(c => c == null).ToList()) Mobile.Remove(c);
            _mobilePruneAt = Math.Max(512, Mobile.Count * 2);
        }
        m = chest.m_wagon != null || chest.GetComponentInParent<Ship>() != null || chest.GetComponent<TombStone>() != null;
        Mobile[chest] = m;
        return m;
    }
    class Box { public Vector3 At; public Bounds Bounds; }
    static readonly Dictionary<Component, Box> Boxes = new Dictionary<Component, Box>();
    static int _boxPruneAt = 512;
    /// <summary>
    /// The cached bounds stay valid while the owner's position is unchanged. Any move measures it
    /// again through measure.
    /// </summary>
    internal static Bounds SolidBounds(Component owner, Func<Component, Bounds> measure) {
        Vector3 at = owner.transform.position;
        Box b;
        if (Boxes.TryGetValue(owner, out b) && b.At == at) return b.Bounds;
        if (b == null && Boxes.Count >= _boxPruneAt) {
            foreach (var c in Boxes.Keys.Where(c => c == null).ToList()) Boxes.Remove(c);
            _boxPruneAt = Math.Max(512, Boxes.Count * 2);
        }
        Bounds r = measure(owner);
        Boxes[owner] = new Box { At = at, Bounds = r };
        return r;
    }
    class InputSet { public int Count; public HashSet<string> Names; }
    static readonly Dictionary<System.Collections.IList, InputSet> InputSets = new Dictionary<System.Collections.IList, InputSet>();
    internal static HashSet<string> InputNames<T>(List<T> conversions, Func<T, Component> from) {
        if (conversions == null) return new HashSet<string>();
        InputSet s;
        // The set is cached per list instance and rebuilt when the list's Count changes. The whole
        // cache is dropped past 2000 lists.
        if (!InputSets.TryGetValue(conversions, out s) || s.Count != conversions.Count) {
            if (InputSets.Count > 2000) InputSets.Clear();
            var set = new HashSet<string>();
            foreach (var c in conversions) { var p = c != null ? from(c) : null; if (p != null) set.Add(NameOf(p)); }
            InputSets[conversions] = s = new InputSet { Count = conversions.Count, Names = set };
        }
        return s.Names;
    }
    internal static bool TakeOne(List<Container> nearestFirst, Func<ItemDrop.ItemData, bool> match, out ItemDrop.ItemData taken) {
        foreach (var c in nearestFirst) {
            if (!CanWithdraw(c)) continue;
            var inv = c.GetInventory();
            if (!CanWithdraw(inv)) continue;
            // Chests that block withdrawal are skipped, as is any item that KeepsLast protects;
            // the search then moves on to the next item or chest.
            var item = inv.GetAllItems().FirstOrDefault(i => match(i) && !KeepsLast(inv, i) && !IsProtected(inv, i));
            // The clone is made before RemoveOneItem changes or removes the stack.
            if (item != null) { taken = item.Clone(); inv.RemoveOneItem(item); return true; }
        }
        taken = null;
        return false;
    }
}
}
