/*
 * Holds a crafting station back while chest pieces near it exist in the world data but have no
 * live object yet, and lets it run once those chests are loaded. ShouldWait is the entry point: a
 * station that passes once is remembered and never checked again. ChestsLoaded does the scan,
 * keyed by zone and kept for about a second, so many stations in one zone share one pass over its
 * objects. Chest prefab hashes are read once, the first time a scan needs them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AutoProcessing
{
    internal static class ChestWait
    {
        /// <summary>
        /// Stations that have seen their chests loaded; they skip the check for the rest of the
        /// session.
        /// </summary>
        private static readonly HashSet<Smelter> Ready = new HashSet<Smelter>();

        // Every container piece prefab, so the neighbourhood scan skips everything else.
        private static readonly HashSet<int> ChestPrefabs = new HashSet<int>();
        /// <summary>
        /// Per zone, positions of chest objects that have no instance in the scene; cleared every
        /// second by ChestsLoaded.
        /// </summary>
        private static readonly Dictionary<Vector2s, List<Vector3>> Missing = new Dictionary<Vector2s, List<Vector3>>();
        /// <summary>
        /// Scratch list refilled for each zone scan.
        /// </summary>
        private static readonly List<ZDO> Nearby = new List<ZDO>();
        /// <summary>
        /// Starts at float.MinValue so the first call clears and stamps the cache.
        /// </summary>
        private static float _readAt = float.MinValue;

        // Waits while the chest or chests within `range` of the station are not simulated.
        internal static bool ShouldWait(Smelter station, float range)
        {
            // Only stations not yet in Ready are checked; once added, the result is false from
            // then on.
            if (!Ready.Contains(station))
            {
                if (!ChestsLoaded(station.transform.position, range)) return true;
                // The null test uses Unity's check, so destroyed stations are dropped here.
                Ready.RemoveWhere(s => s == null); // dead instances live for the whole session
                Ready.Add(station);
            }
            return false;
        }

        private static bool ChestsLoaded(Vector3 at, float range)
        {
            if (ZNetScene.instance == null || ZDOMan.instance == null) return true; // editor, main menu

            if (ChestPrefabs.Count == 0) ReadChestPrefabs();
            // Chests that load during the second stay counted as missing until the next refresh.
            if (Time.time - _readAt >= 1) { Missing.Clear(); _readAt = Time.time; }

            var zone = ZoneSystem.GetZone(at);
            // Only the station's own zone is scanned; chests across a zone border are not seen.
            if (!Missing.TryGetValue(zone, out var missing))
            {
                Missing[zone] = missing = new List<Vector3>();
                Nearby.Clear();
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), Nearby, null);
                foreach (var zdo in Nearby)
                {
                    if (!ChestPrefabs.Contains(zdo.GetPrefab())) continue;
                    // A chest counts as missing when its world data has no instance in the scene.
                    if (ZNetScene.instance.FindInstance(zdo) == null) missing.Add(zdo.GetPosition());
                }
            }

            foreach (var position in missing)
            {
                // Squared distances avoid a square root; with range 10 a chest at offset (6, 8)
                // gives 100 and counts.
                if ((position - at).sqrMagnitude <= range * range) return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the stable name hash of each prefab that has both a Container and a Piece,
        /// matching what zdo.GetPrefab returns.
        /// </summary>
        private static void ReadChestPrefabs()
        {
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<Container>() != null && prefab.GetComponent<Piece>() != null)
                    ChestPrefabs.Add(prefab.name.GetStableHashCode());
            }
        }
    }
}
