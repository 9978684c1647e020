using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Where things may be stored and taken, read from Local Craft From Storage
/// Prime's container markers when it is installed. Without it every chest
/// allows everything and no slot is protected.
///    Prime is reached through reflection so this mod keeps no reference to it.
/// </summary>
internal static class StoreRules
{
    private static bool _resolved;
    private static MethodInfo _readMarker;
    private static PropertyInfo _settings;
    private static PropertyInfo _useMarkers;
    private static PropertyInfo _canDeposit;
    private static PropertyInfo _canWithdraw;
    private static MethodInfo _isProtected;

    // Resolved once, on first use.
    private static void Resolve()
    {
        if (_resolved)
        {
            return;
        }

        // Set before the lookups, so a failed or partial lookup is never retried on later calls.
        _resolved = true;
        try
        {
            Type policy = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerPolicyApi");
            Type marker = AccessTools.TypeByName("LocalCraftFromStoragePrime.ContainerMarkerPolicy");
            Type plugin = AccessTools.TypeByName("LocalCraftFromStoragePrime.Plugin");
            if (policy == null || marker == null || plugin == null)
            {
                return;
            }

            _readMarker = AccessTools.Method(policy, "ReadMarker", new[] { typeof(Inventory), typeof(bool) });
            _settings = AccessTools.Property(plugin, "Settings");
            // Without the settings property there is no UseContainerMarkers to read, and markers
            // count as on.
            _useMarkers = _settings != null ? AccessTools.Property(_settings.PropertyType, "UseContainerMarkers") : null;
            _canDeposit = AccessTools.Property(marker, "CanDeposit");
            _canWithdraw = AccessTools.Property(marker, "CanWithdraw");
            _isProtected = AccessTools.Method(marker, "IsProtectedPosition", new[] { typeof(int), typeof(int) });
        }
        catch (Exception)
        {
            // Prime changed shape. Everything is allowed rather than nothing.
            _readMarker = null;
        }
    }

    private static object Marker(Inventory inv)
    {
        Resolve();
        // Any missing member means no marker at all, which every caller reads as "allowed, not
        // protected".
        if (_readMarker == null || _canDeposit == null || _canWithdraw == null || _isProtected == null)
        {
            return null;
        }

        try
        {
            bool useMarkers = true;
            if (_settings != null && _useMarkers != null)
            {
                // Settings is read as a static property, and the flag is read again on every call,
                // so a toggle made in game is honoured.
                useMarkers = (bool)_useMarkers.GetValue(_settings.GetValue(null));
            }

            return _readMarker.Invoke(null, new object[] { inv, useMarkers });
        }
        catch (Exception)
        {
            // A failed invocation counts the same as Prime being absent.
            return null;
        }
    }

    /// <summary>Whether this chest may be stored into. Asks Prime on every call, so a changed marker is honoured rather than remembered.</summary>
    internal static bool CanDeposit(Inventory inv)
    {
        object marker = Marker(inv);
        // No marker allows depositing; the cast assumes CanDeposit returns a bool.
        return marker == null || (bool)_canDeposit.GetValue(marker);
    }

    /// <summary>Whether this chest may be taken from.</summary>
    internal static bool CanWithdraw(Inventory inv)
    {
        object marker = Marker(inv);
        return marker == null || (bool)_canWithdraw.GetValue(marker);
    }

    /// <summary>Whether this item sits in a slot Prime counts as protected.</summary>
    internal static bool IsProtected(Inventory inv, ItemDrop.ItemData item)
    {
        return IsProtectedSlot(inv, item.m_gridPos.x, item.m_gridPos.y);
    }

    /// <summary>The same check for a grid position.</summary>
    internal static bool IsProtectedSlot(Inventory inv, int x, int y)
    {
        object marker = Marker(inv);
        // The defaults are reversed here: with no marker, no slot is protected.
        return marker != null && (bool)_isProtected.Invoke(marker, new object[] { x, y });
    }

    /// <summary>
    /// The protected-slot test for a chest's inventory, read once so a scan can ask it per item. Null when Prime is absent or changed shape.
    /// </summary>
    internal static Func<int, int, bool> ProtectedSlots(Inventory inv)
    {
        object marker = Marker(inv);
        if (marker == null)
        {
            return null;
        }

        // The marker is captured once. A marker changed after this call is not seen by the
        // returned test.
        return (x, y) => (bool)_isProtected.Invoke(marker, new object[] { x, y });
    }

    /// <summary>
    /// An output chest for a prefab: of the chests that may be stored into
    /// and have room, nearest first, one that already holds an item of that
    /// shared name outside a protected slot, otherwise the first of them.
    /// </summary>
    internal static Container PickOutputChest(List<Container> nearestFirst, GameObject prefab, int amount)
    {
        // A prefab without ItemDrop leaves shared null, so no chest matches as holding and the
        // first open chest is used.
        string shared = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
        // The list keeps the caller's order, so "first" means nearest only if the caller sorted
        // it.
        List<Container> open = nearestFirst.Where(c => CanDeposit(c.GetInventory()) && c.GetInventory().CanAddItem(prefab, amount)).ToList();
        // Marker is read again for every item, so a large chest makes many reflective calls.
        Container holding = open.FirstOrDefault(c => c.GetInventory().GetAllItems().Any(i => i?.m_shared != null && i.m_shared.m_name == shared && !IsProtected(c.GetInventory(), i)));
        return holding ?? open.FirstOrDefault();
    }

    /// <summary>
    /// Takes one of the first item in the chest list that matches, outside
    /// protected slots and never from a chest that may not be taken from,
    /// and hands back a clone of it. Returns false when nothing matches.
    /// </summary>
    internal static bool TakeOne(List<Container> nearestFirst, Func<ItemDrop.ItemData, bool> match, out ItemDrop.ItemData taken)
    {
        foreach (Container container in nearestFirst)
        {
            Inventory inv = container.GetInventory();
            if (!CanWithdraw(inv))
            {
                continue;
            }

            ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(i => match(i) && !IsProtected(inv, i));
            if (item != null)
            {
                // The clone is taken before removal, because RemoveOneItem may remove the last one
                // from the stack and drop the item itself.
                taken = item.Clone();
                inv.RemoveOneItem(item);
                return true;
            }
        }

        taken = null;
        return false;
    }
}
