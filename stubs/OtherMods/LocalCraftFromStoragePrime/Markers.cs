// Replaces Local Craft From Storage Prime's container markers. The marker scheme: a marker is an item in
// the container whose shared name is one of the three constants below (case ignored).
//   "$lcfsp_nodeposit"  the container takes nothing in (CanDeposit false);
//   "$lcfsp_nowithdraw" nothing is taken out of it (CanWithdraw false);
//   "$lcfsp_keeprow"    every slot of the grid row the marker sits in is protected.
// A marker's own slot is always protected (never taken or matched). A container with no marker, or any
// container when markers are off, reads as null: everything allowed, nothing protected.
using System;
using System.Collections.Generic;

namespace LocalCraftFromStoragePrime
{
    public static class ContainerPolicyApi
    {
        public static ContainerMarkerPolicy ReadMarker(Inventory inventory, bool useMarkers)
        {
            if (!useMarkers || inventory == null)
            {
                return null;
            }
            ContainerMarkerPolicy policy = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string name = item?.m_shared?.m_name;
                bool noDeposit = Is(name, ContainerMarkerPolicy.NoDeposit);
                bool noWithdraw = Is(name, ContainerMarkerPolicy.NoWithdraw);
                bool keepRow = Is(name, ContainerMarkerPolicy.KeepRow);
                if (!noDeposit && !noWithdraw && !keepRow)
                {
                    continue;
                }
                policy = policy ?? new ContainerMarkerPolicy();
                policy.Add(item.m_gridPos.x, item.m_gridPos.y, noDeposit, noWithdraw, keepRow);
            }
            return policy;
        }

        private static bool Is(string name, string marker)
        {
            return string.Equals(name, marker, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ContainerMarkerPolicy
    {
        public const string NoDeposit = "$lcfsp_nodeposit";
        public const string NoWithdraw = "$lcfsp_nowithdraw";
        public const string KeepRow = "$lcfsp_keeprow";

        private readonly HashSet<long> _markerSlots = new HashSet<long>();
        private readonly HashSet<int> _keptRows = new HashSet<int>();

        public bool CanDeposit { get; private set; } = true;
        public bool CanWithdraw { get; private set; } = true;

        public bool IsProtectedPosition(int x, int y)
        {
            return _keptRows.Contains(y) || _markerSlots.Contains(Slot(x, y));
        }

        internal void Add(int x, int y, bool noDeposit, bool noWithdraw, bool keepRow)
        {
            _markerSlots.Add(Slot(x, y));
            CanDeposit &= !noDeposit;
            CanWithdraw &= !noWithdraw;
            if (keepRow)
            {
                _keptRows.Add(y);
            }
        }

        private static long Slot(int x, int y)
        {
            return ((long)x << 32) | (uint)y;
        }
    }
}
