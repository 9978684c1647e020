using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace SolveRa
{
    /// <summary>
    /// A flag kept on a container's ZDO that keeps automatic storing out of
    /// that container.
    /// </summary>
    public static class ChestFlags
    {
        /// <summary>
        /// The ZDO key of the flag.
        /// </summary>
        public const string NoStore = "fentetor_nostore";
        /// <summary>Whether the container is flagged NoStore.</summary>
        public static bool StoreBlocked(Container chest)
        {
            if (chest == null)
            {
                return false;
            }

            ZNetView zn = chest.GetComponent<ZNetView>();
            // A missing or invalid ZNetView, or a ZDO without the key, counts as not blocked.
            return zn != null && zn.IsValid() && zn.GetZDO().GetBool(NoStore, false);
        }
    }
}
