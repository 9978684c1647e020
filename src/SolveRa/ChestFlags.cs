/*
 * Reads two per-container bools from the container's network data, one that blocks storing into it
 * and one that blocks taking from it. The view comes from the container itself or else from its
 * root override, and a null container or a missing or invalid view reads as not blocked.
 */
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    // Per-container storage flags, carried on the container's own ZDO.
    public static class ChestFlags
    {
        public const string NoStore = "fentetor_nostore";
        public const string NoTake = "fentetor_notake";

        public static bool StoreBlocked(Container chest) { return Get(chest, NoStore); }
        public static bool TakeBlocked(Container chest) { return Get(chest, NoTake); }

        static bool Get(Container chest, string key)
        {
            if (chest == null) return false;
            var view = chest.GetComponent<ZNetView>();
            if (view == null && chest.m_rootObjectOverride != null) view = chest.m_rootObjectOverride;
            return view != null && view.IsValid() && view.GetZDO().GetBool(key);
        }
    }
}
