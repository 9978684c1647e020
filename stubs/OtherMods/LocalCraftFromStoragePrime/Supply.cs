// Replaces Local Craft From Storage Prime's supply of smelters from storage: the smelter checks
// (SupplyAction), the operation that takes one item from a container in range and sends it to a station
// through the target's seven virtual members (SupplyPaymentOperation, run by ContainerAccessService), the
// fuel and ore targets, and the prefix/finalizer on Switch.Interact that keep SupplyAction.InSwitch true
// while a press through a switch is handled.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LocalCraftFromStoragePrime
{
    public static class SupplyAction
    {
        public static bool InSwitch;

        public static string FuelName(ItemDrop fuelItem)
        {
            return fuelItem != null ? fuelItem.m_itemData.m_shared.m_name : null;
        }

        public static bool SmelterFuelRoom(Smelter smelter)
        {
            ZNetView view = smelter != null ? smelter.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= smelter.m_maxFuel - 1;
        }

        public static bool SmelterOreRoom(Smelter smelter)
        {
            ZNetView view = smelter != null ? smelter.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_queued, 0) < smelter.m_maxOre;
        }

        public static bool CarriesOre(Smelter smelter, Inventory inventory)
        {
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion?.m_from != null && inventory.HaveItem(conversion.m_from.m_itemData.m_shared.m_name))
                {
                    return true;
                }
            }
            return false;
        }

        // Some container within RefuelDistance of the smelter holds something it converts.
        public static bool SuppliesAny(Smelter smelter, RuntimeSettings settings)
        {
            List<Inventory> sources = Storage.Withdrawable(smelter.transform.position, settings.RefuelDistance);
            foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
            {
                if (conversion?.m_from != null && SupplyTarget.Spare(sources, conversion.m_from.m_itemData.m_shared.m_name, null) != null)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class ContainerAccessService
    {
        public static bool Busy { get; private set; }

        // Runs the operation within the call; Busy is true while it runs.
        public static void Start(SupplyPaymentOperation operation)
        {
            if (Busy || operation == null)
            {
                return;
            }
            Busy = true;
            try
            {
                operation.Run();
            }
            finally
            {
                Busy = false;
            }
        }
    }

    public class SupplyPaymentOperation
    {
        private readonly Player _player;
        private readonly SupplyTarget _target;
        private readonly Vector3 _origin;
        private readonly float _radius;

        public SupplyPaymentOperation(Player player, SupplyTarget target, Vector3 origin, float radius)
        {
            _player = player;
            _target = target;
            _origin = origin;
            _radius = radius;
        }

        // True once one item was taken from a container and sent to the station.
        public bool DispatchReturned { get; private set; }

        // Uses the target only through its virtual members.
        internal void Run()
        {
            DispatchReturned = false;
            if (_player == null || _target == null || !_target.CanReceive() || _target.Carried(_player.GetInventory()))
            {
                return;
            }
            List<Inventory> sources = Storage.Withdrawable(_origin, _radius);
            ItemDrop.ItemData item = _target.Pick(sources, _player);
            if (item == null)
            {
                _player.Message(MessageHud.MessageType.Center, _target.MissingMessage);
                return;
            }
            Inventory from = sources.Find(inventory => inventory.ContainsItem(item));
            if (from == null)
            {
                return;
            }
            GameObject prefab = item.m_dropPrefab;
            string prefabName = prefab != null ? prefab.name : null;
            string sharedName = item.m_shared.m_name;
            bool cheated = item.m_cheated;
            if (!from.RemoveItem(item, 1))
            {
                return;
            }
            Component station = _target.Station;
            ZNetView view = station != null ? station.GetComponent<ZNetView>() : null;
            if (view == null || !_target.CanReceive())
            {
                PutBack(from, item, prefab);
                return;
            }
            _target.Send(view, prefabName, cheated);
            _target.ShowFeedback(_player, sharedName);
            DispatchReturned = true;
        }

        private static void PutBack(Inventory from, ItemDrop.ItemData item, GameObject prefab)
        {
            if (from.ContainsItem(item))
            {
                item.m_stack++;
            }
            else if (prefab != null)
            {
                from.AddItem(prefab, 1);
            }
        }
    }

    public abstract class SupplyTarget
    {
        public abstract Component Station { get; }
        public abstract string MissingMessage { get; }
        public abstract bool CanReceive();
        public abstract bool Carried(Inventory inventory);
        public abstract ItemDrop.ItemData Pick(List<Inventory> sources, Player player);
        public abstract void Send(ZNetView view, string prefab, bool cheated);
        public abstract void ShowFeedback(Player player, string name);

        // A live stack of that name in a source that may be taken from, outside protected slots (the
        // player's own bag is never a source).
        public static ItemDrop.ItemData Spare(List<Inventory> sources, string sharedName, Player player)
        {
            Inventory own = player != null ? player.GetInventory() : null;
            foreach (Inventory inventory in sources)
            {
                if (inventory == null || inventory == own)
                {
                    continue;
                }
                ContainerMarkerPolicy marker = Storage.Marker(inventory);
                if (marker != null && !marker.CanWithdraw)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (Storage.Usable(item, marker, sharedName, -1, false) && item.m_stack > 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }

    public class SmelterFuelSupply : SupplyTarget
    {
        private readonly Smelter _smelter;
        private readonly string _fuelName;

        public SmelterFuelSupply(Smelter smelter, string fuelName)
        {
            _smelter = smelter;
            _fuelName = fuelName;
        }

        public override Component Station => _smelter;
        public override string MissingMessage => "$msg_donthaveany " + _fuelName;
        public override bool CanReceive() => SupplyAction.SmelterFuelRoom(_smelter);
        public override bool Carried(Inventory inventory) => _fuelName != null && inventory.HaveItem(_fuelName);
        public override ItemDrop.ItemData Pick(List<Inventory> sources, Player player) => Spare(sources, _fuelName, player);
        public override void Send(ZNetView view, string prefab, bool cheated) => view.InvokeRPC("RPC_AddFuel");
        public override void ShowFeedback(Player player, string name) => player.Message(MessageHud.MessageType.Center, "$msg_added " + name);
    }

    // The smelter may be null (another station's supply redirects these members): the constructor does
    // not touch it.
    public class SmelterOreSupply : SupplyTarget
    {
        private readonly Smelter _smelter;

        public SmelterOreSupply(Smelter smelter)
        {
            _smelter = smelter;
        }

        public override Component Station
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _smelter; }
        }

        public override string MissingMessage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return "$msg_noprocessableitems"; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool CanReceive() => SupplyAction.SmelterOreRoom(_smelter);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Carried(Inventory inventory) => SupplyAction.CarriesOre(_smelter, inventory);

        // The first ore the smelter converts that a container holds, with a drop prefab to send.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ItemDrop.ItemData Pick(List<Inventory> sources, Player player)
        {
            foreach (Smelter.ItemConversion conversion in _smelter.m_conversion)
            {
                if (conversion?.m_from == null)
                {
                    continue;
                }
                ItemDrop.ItemData item = Spare(sources, conversion.m_from.m_itemData.m_shared.m_name, player);
                if (item != null && item.m_dropPrefab != null)
                {
                    return item;
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Send(ZNetView view, string prefab, bool cheated) => view.InvokeRPC("RPC_AddOre", prefab, cheated);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ShowFeedback(Player player, string name) => player.Message(MessageHud.MessageType.Center, "$msg_added " + name);
    }

    // InSwitch is true from the start of a switch press to its end, restored (not cleared) for nested presses.
    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class SwitchHook
    {
        [HarmonyPrefix]
        private static void Begin(out bool __state)
        {
            __state = SupplyAction.InSwitch;
            SupplyAction.InSwitch = true;
        }

        [HarmonyFinalizer]
        private static Exception End(bool __state, Exception __exception)
        {
            SupplyAction.InSwitch = __state;
            return __exception;
        }
    }
}
