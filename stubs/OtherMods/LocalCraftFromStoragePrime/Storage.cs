// Replaces Local Craft From Storage Prime's container search: the containers near a point, nearest first,
// and the counting and taking of items in them (markers and protected slots honoured).
using System.Collections.Generic;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    internal static class Storage
    {
        private static bool UseMarkers
        {
            get { return Plugin.Settings == null || Plugin.Settings.UseContainerMarkers; }
        }

        internal static ContainerMarkerPolicy Marker(Inventory inventory)
        {
            return ContainerPolicyApi.ReadMarker(inventory, UseMarkers);
        }

        // Inventories of the containers within radius of origin that may be taken from, nearest first.
        internal static List<Inventory> Withdrawable(Vector3 origin, float radius)
        {
            List<KeyValuePair<float, Inventory>> found = new List<KeyValuePair<float, Inventory>>();
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                Inventory inventory = container != null ? container.GetInventory() : null;
                if (inventory == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(origin, container.transform.position);
                ContainerMarkerPolicy marker = Marker(inventory);
                if (distance <= radius && (marker == null || marker.CanWithdraw))
                {
                    found.Add(new KeyValuePair<float, Inventory>(distance, inventory));
                }
            }
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            List<Inventory> list = new List<Inventory>(found.Count);
            foreach (KeyValuePair<float, Inventory> pair in found)
            {
                list.Add(pair.Value);
            }
            return list;
        }

        // Whether a stack may be counted or taken: the right name and quality, not below the world level
        // when asked, outside the chest's protected slots.
        internal static bool Usable(ItemDrop.ItemData item, ContainerMarkerPolicy marker, string sharedName, int quality, bool matchWorldLevel)
        {
            return item?.m_shared != null && item.m_shared.m_name == sharedName
                && (quality < 1 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)
                && (marker == null || !marker.IsProtectedPosition(item.m_gridPos.x, item.m_gridPos.y));
        }

        internal static int Count(IEnumerable<Inventory> sources, string sharedName, int quality, bool matchWorldLevel, int limit)
        {
            int count = 0;
            foreach (Inventory inventory in sources)
            {
                ContainerMarkerPolicy marker = Marker(inventory);
                if (marker != null && !marker.CanWithdraw)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (Usable(item, marker, sharedName, quality, matchWorldLevel))
                    {
                        count += item.m_stack;
                        if (count >= limit)
                        {
                            return limit;
                        }
                    }
                }
            }
            return count;
        }

        // Moves up to amount items of that name from the sources into the bag. Returns how many moved.
        internal static int MoveTo(Inventory bag, IEnumerable<Inventory> sources, string sharedName, int amount)
        {
            int moved = 0;
            foreach (Inventory inventory in sources)
            {
                ContainerMarkerPolicy marker = Marker(inventory);
                if (marker != null && !marker.CanWithdraw)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (moved >= amount)
                    {
                        return moved;
                    }
                    if (!Usable(item, marker, sharedName, -1, true) || item.m_dropPrefab == null)
                    {
                        continue;
                    }
                    int n = Mathf.Min(item.m_stack, amount - moved);
                    if (!bag.CanAddItem(item.m_dropPrefab, n))
                    {
                        return moved;
                    }
                    GameObject prefab = item.m_dropPrefab;
                    if (inventory.RemoveItem(item, n))
                    {
                        bag.AddItem(prefab, n);
                        moved += n;
                    }
                }
            }
            return moved;
        }
    }
}
