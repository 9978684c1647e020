/*
 * Runs cooking stations from the local client on a two-second tick. Awake postfixes register every
 * iron or wooden station and every container in static collections, and Update visits each
 * registered station this client owns. For each station, Run first moves finished or burnt items
 * out of the slots into output chests, or drops them shortly before they would burn, and then
 * refills empty slots from input chests while the fire is lit. A GetDeltaTime postfix caps long
 * gaps and scales cooking by the speed setting. Chests are chosen by the gap between the collider
 * boxes of station and chest, not by the distance between their centres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace AutoCookingStation
{
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Prefab names are compared against Utils.GetPrefabName, so only these two station kinds
        /// are ever registered.
        /// </summary>
        private const string IronPrefab = "piece_cookingstation_iron";
        private const string WoodenPrefab = "piece_cookingstation";

        // slotstatus values; only the ones that are checked
        private const int NotDone = 0;
        private const int Burnt = 2;

        /// <summary>
        /// Seconds of unscaled delta above which a gap counts as time away.
        /// </summary>
        private const float PauseAfter = 5f;
        /// <summary>
        /// Seconds before twice the cook time at which an unstored cooked item is dropped.
        /// </summary>
        private const float LastMoment = 6f;
        /// <summary>
        /// Added to the range for a cheap centre-distance prefilter, so a chest whose centre lies
        /// up to this far beyond the range can still reach by its edge.
        /// </summary>
        private const float MaximumChestSize = 10f;

        private static ConfigEntry<bool> _iron;
        private static ConfigEntry<bool> _wooden;
        private static ConfigEntry<bool> _fill;
        private static ConfigEntry<bool> _empty;
        private static ConfigEntry<bool> _xp;
        private static ConfigEntry<bool> _pauseAway;
        private static ConfigEntry<float> _inputRange;
        private static ConfigEntry<float> _outputRange;
        private static ConfigEntry<float> _speed;

        // items of the normal game: prefab name, name in the config
        private static readonly string[][] KnownItems = new string[][]
        {
            new string[]{"RawMeat", "Boar Meat"}, new string[]{"NeckTail", "Neck Tail"},
            new string[]{"DeerMeat", "Deer Meat"}, new string[]{"FishRaw", "Raw Fish"},
            new string[]{"Honey", "Honey"}, new string[]{"ChickenMeat", "Chicken Meat"},
            new string[]{"BjornMeat", "Bear Meat"}, new string[]{"WolfMeat", "Wolf Meat"},
            new string[]{"HareMeat", "Hare Meat"}, new string[]{"LoxMeat", "Lox Meat"},
            new string[]{"SerpentMeat", "Serpent Meat"}, new string[]{"BugMeat", "Seeker Meat"},
            new string[]{"BoneMawSerpentMeat", "Bonemaw Meat"}, new string[]{"VoltureMeat", "Volture Meat"},
            new string[]{"AsksvinMeat", "Asksvin Tail"}, new string[]{"MooseMeat", "Moose Meat"}
        };

        /// <summary>
        /// Keyed by prefab name and read by CanCook; filled from KnownItems in Awake and extended
        /// at run time for items not listed there.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _items = new Dictionary<string, ConfigEntry<bool>>();

        private void Awake()
        {
            StoreRules.BindRules(Config);

            _iron = Config.Bind("General", "Iron cooking station", true,
                "Iron cooking stations run themselves. Off = they work as in the normal game.");
            _wooden = Config.Bind("General", "Wooden cooking station", true,
                "Wooden cooking stations run themselves. Off = they work as in the normal game.");
            _fill = Config.Bind("General", "Fill from chests", true,
                "Empty slots are filled from the chests within the input range, with the items switched on "
                + "below, while a fire burns under the station.");
            _inputRange = Config.Bind("General", "Input chest range (m)", 1.0f,
                new ConfigDescription(
                    "Chests up to this far from the station are used for what goes on it, from the station's edge "
                    + "to the chest's edge. Small by default, so it only takes from a chest you put right next to "
                    + "it, not from all your stored meat.",
                    new AcceptableValueRange<float>(0f, 30f)));
            _empty = Config.Bind("General", "Empty into chest", true,
                "Cooked food goes into a chest within the output range: one that already has it, otherwise the "
                + "nearest one with room. With no room anywhere it drops beside the station just before it "
                + "would burn. Off = you take it off by hand.");
            _outputRange = Config.Bind("General", "Output chest range (m)", 10.0f,
                new ConfigDescription(
                    "Chests up to this far from the station can receive the cooked food, from the station's "
                    + "edge to the chest's edge.",
                    new AcceptableValueRange<float>(0f, 30f)));
            _xp = Config.Bind("General", "Cooking XP", true,
                "You get Cooking XP and the chance of bonus food, as if you did it by hand.");
            _pauseAway = Config.Bind("General", "No burning while away", true,
                "When you come back, the game adds up all the time since you left, which burns whatever was "
                + "on the station. On = cooking pauses while you are away.");
            foreach (var item in KnownItems)
            {
                _items[item[0]] = BindItem(item[1]);
            }
            _speed = Config.Bind("General", "Speed multiplier", 1.0f,
                new ConfigDescription(
                    "How fast the cooking stations switched on above cook: 2 = twice as fast, 1 = normal. "
                    + "Food burns that much sooner too once it is done. Works right away.",
                    new AcceptableValueRange<float>(0.25f, 10f)));

            // Postfixes registered here only fire for objects that wake afterwards, so the objects
            // that already exist are registered by hand below.
            PatchModule(typeof(Plugin));

            // Stations and chests that are already there when the module loads; the Awake patches
            // catch the rest.
            Stations.Clear();
            Chests.Clear();
            foreach (CookingStation station in UnityEngine.Object.FindObjectsByType<CookingStation>(
                FindObjectsSortMode.None))
            {
                StationAwake(station);
            }
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                ChestAwake(chest);
            }
        }

        private ConfigEntry<bool> BindItem(string name)
        {
            return Config.Bind("Items", name, true,
                "The station takes " + name + " from the input chests. "
                + "Off = it stays in the chest (you can still put it on by hand).");
        }

        /// <summary>
        /// The station maps to its kind's toggle rather than a copy of the value, so switching a
        /// kind off in the config takes effect on the next tick.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "Awake"), HarmonyPostfix]
        private static void StationAwake(CookingStation __instance)
        {
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (prefab == IronPrefab)
            {
                Stations[__instance] = _iron;
            }
            else if (prefab == WoodenPrefab)
            {
                Stations[__instance] = _wooden;
            }
        }

        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void ChestAwake(Container __instance)
        {
            Chests.Add(__instance);
        }

        // The station asks how much time has passed since it was last looked at and cooks by that;
        // when you come back, that is how long you were away, which burns everything. With the
        // pause on, a long gap counts as one second instead. The result is then scaled by the
        // speed multiplier.
        [HarmonyPatch(typeof(CookingStation), "GetDeltaTime"), HarmonyPostfix]
        private static void PauseWhileAway(CookingStation __instance, ref float __result)
        {
            ConfigEntry<bool> on;
            // Unregistered stations, and stations whose kind is switched off, keep the unchanged
            // game delta.
            if (!Stations.TryGetValue(__instance, out on) || !on.Value) { return; }
            // The threshold is checked before scaling: with the pause on and speed 2, a 3600 s gap
            // becomes 1 and then 2, while a 4 s delta is not capped and becomes 8.
            if (__result > PauseAfter && _pauseAway.Value)
            {
                __result = 1f;
            }
            if (_speed.Value != 1f)
            {
                __result *= _speed.Value;
            }
        }

        /// <summary>
        /// Counts down in real seconds; work is done only when it reaches zero, at most once every
        /// two seconds.
        /// </summary>
        private float _timer;

        private void Update()
        {
            if (Player.m_localPlayer == null || ZNet.instance == null) { return; }

            _timer -= Time.deltaTime;
            if (_timer > 0f) { return; }
            _timer = 2f;
            // The timer is reset before this check, so a creative world is polled every two
            // seconds without doing any work.
            if (CreativeWorld.Active) { return; }

            // Paired with SaveHeld in the finally block, so the hold is released even when the
            // loop throws.
            StoreRules.HoldSaves();
            try
            {
            // Destroyed Unity objects compare equal to null, so dead chests are pruned here once
            // per pass.
            Chests.RemoveWhere(c => c == null);
            Dead.Clear();
            foreach (var pair in Stations)
            {
                var station = pair.Key;
                // Dead stations are collected and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                if (station == null) { Dead.Add(station); continue; }
                if (!pair.Value.Value) { continue; }

                ZNetView view = StationView(station);
                // Only the ZDO owner edits the slots, so a station is run by one client even when
                // several players stand nearby.
                if (view == null || !view.IsValid() || !view.IsOwner()) { continue; }

                // One failing station is logged and skipped, so it does not stop the others in
                // this pass.
                try { Run(station, view); }
                catch (Exception e)
                {
                    Logger.LogWarning("Cooking station at " + station.transform.position
                        + ": " + e.Message);
                }
            }
            foreach (var station in Dead) { Stations.Remove(station); }
            }
            finally { StoreRules.SaveHeld(); }
        }

        private readonly static List<CookingStation> Dead = new List<CookingStation>();

        /// <summary>
        /// Slot state is read straight from the ZDO: "slot"+i holds the item prefab name as a
        /// string and the cook time as a float, and "slotstatus"+i holds the status.
        /// </summary>
        private void Run(CookingStation station, ZNetView view)
        {
            ZDO zdo = view.GetZDO();
            int n = station.m_slots.Length;

            // result out first, so the slots are free to be filled afterwards
            if (_empty.Value)
            {
                List<Container> chests = null;
                for (int i = 0; i < n; i++)
                {
                    string prefab = zdo.GetString("slot" + i, "");
                    int status = zdo.GetInt("slotstatus" + i, NotDone);
                    // Empty slots and slots still cooking are skipped; every other status counts
                    // as finished, whether it is done or burnt.
                    if (prefab == "" || status == NotDone) { continue; }

                    GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                    if (item == null) { continue; }

                    // Looked up lazily, at most once per call, so stations with nothing finished
                    // never scan the chests.
                    chests = chests ?? UsableChests(station, _outputRange.Value);
                    bool burnt = status == Burnt;
                    Player player = Player.m_localPlayer;

                    // the same chance the game gives when you take it off by hand
                    int count = 1;
                    // Example: a skill factor of 0.5 and a bonus chance of 0.2 give a 10% chance
                    // of count = 1 + m_craftBonusAmount. Burnt items never get a bonus.
                    if (_xp.Value && !burnt && station.m_canGiveBonusYield
                        && UnityEngine.Random.value
                            < player.GetSkillFactor(station.m_skill) * InventoryGui.instance.m_craftBonusChance)
                    {
                        count += InventoryGui.instance.m_craftBonusAmount;
                    }

                    // with more than one there often is not room for the whole lot
                    Container destination = StoreRules.PickOutputChest(chests, item, count)
                                            ?? StoreRules.PickOutputChest(chests, item, 1);
                    if (destination != null)
                    {
                        // When only one fits, the bonus copies are discarded rather than split
                        // across chests.
                        if (!destination.GetInventory().CanAddItem(item, count)) { count = 1; }
                        if (!destination.GetInventory().AddItem(item, count)) { continue; }
                    }
                    else
                    {
                        // Nowhere to put it. Drop it before it would burn, or leave it on the
                        // station: burning takes it away in the end either way.
                        if (burnt || !AboutToBurn(station, zdo, i, prefab)) { continue; }
                        for (int copy = 0; copy < count; copy++) { Drop(station, item); }
                    }

                    // Reached only after the item was stored or dropped; a slot the continue left
                    // alone keeps its item.
                    ClearSlot(zdo, view, i);
                    if (_xp.Value && !burnt && station.m_skill != Skills.SkillType.None)
                    {
                        // Taking food off earns 0.6 skill, but only for food that is not burnt.
                        player.RaiseSkill(station.m_skill, 0.6f);
                    }
                }
            }

            // Refilling is skipped unless at least one slot is empty and the fire is lit, so a
            // full or cold station never triggers a chest scan.
            if (_fill.Value && System.Linq.Enumerable.Range(0, n)
                    .Any(i => zdo.GetString("slot" + i, "") == "") && FireLit(station))
            {
                List<Container> chests = UsableChests(station, _inputRange.Value);
                // Holds the prefab names of all raw inputs the station's conversions accept.
                HashSet<string> raw = StoreRules.InputNames(station.m_conversion,
                    c => c.m_from);
                for (int i = 0; i < n; i++)
                {
                    if (zdo.GetString("slot" + i, "") != "") { continue; }

                    ItemDrop.ItemData item;
                    // Any chest item whose prefab is a raw input of this station and is switched
                    // on in the config qualifies.
                    if (!StoreRules.TakeOne(chests, data =>
                            data.m_dropPrefab != null
                            && raw.Contains(StoreRules.NameOf(data.m_dropPrefab))
                            && CanCook(station, StoreRules.NameOf(data.m_dropPrefab)), out item))
                    {
                        // When nothing qualifies for one slot, nothing qualifies for the rest
                        // either, so the loop stops.
                        break;
                    }
                    // Items go in through the station's own RPC, which carries the cheated flag
                    // along with the item.
                    view.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
                    if (_xp.Value && station.m_skill != Skills.SkillType.None)
                    {
                        // Putting food on earns 0.4 skill, regardless of which item was added.
                        Player.m_localPlayer.RaiseSkill(station.m_skill, 0.4f);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when no conversion of the station starts from this prefab. Otherwise it
        /// returns that item's config toggle.
        /// </summary>
        private bool CanCook(CookingStation station, string prefab)
        {
            foreach (var c in station.m_conversion)
            {
                if (c?.m_from == null || StoreRules.NameOf(c.m_from) != prefab) { continue; }
                // An item missing from KnownItems gets its own toggle the first time it is seen,
                // named by its localized display name and switched on by default.
                return _items.TryGetValue(prefab, out var on)
                    ? on.Value
                    : (_items[prefab] = BindItem(
                        Localization.instance.Localize(c.m_from.m_itemData.m_shared.m_name))).Value;
            }
            return false;
        }

        /// <summary>
        /// Stations that cannot overcook never count as about to burn, so their cooked items wait
        /// on the slot.
        /// </summary>
        private static bool AboutToBurn(CookingStation station, ZDO zdo, int slot, string cooked)
        {
            if (!station.m_canOvercookItems) { return false; }
            var conversion = station.m_conversion.FirstOrDefault(c =>
                c?.m_to != null && StoreRules.NameOf(c.m_to) == cooked);
            // True once the slot's cook time passes twice the cook time minus LastMoment: a 25 s
            // recipe returns true after 44 s. An item with no matching conversion counts as about
            // to burn right away.
            return conversion == null
                || zdo.GetFloat("slot" + slot, 0f) > conversion.m_cookTime * 2f - LastMoment;
        }

        private static void Drop(CookingStation station, GameObject prefab)
        {
            // Placed one metre above the station's pivot, scattered within 0.3 m and given a
            // random yaw, so several copies do not spawn inside one another.
            Vector3 at = station.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)), false);
        }

        private static void ClearSlot(ZDO zdo, ZNetView view, int i)
        {
            // The same key is reset both as a string (item name) and as a float (cook time).
            zdo.Set("slot" + i, "");
            zdo.Set("slot" + i, 0f);
            zdo.Set("slotstatus" + i, NotDone);
            zdo.Set(ZDOVars.s_cheatedQueued + i, false);
            // Sent to everybody so that all clients clear the item model from the slot.
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
        }

        // Chests the player may use (their own private ones and public ones), nearest first, with the
        // distance taken from the station's edge to the chest's edge rather than from their middles.
        private static List<Container> UsableChests(CookingStation station, float range)
        {
            long player = Game.instance.GetPlayerProfile().GetPlayerID();
            Vector3 here = station.transform.position;
            Bounds stationBounds = BoundsOf(station);
            // With a 1 m range, only chests whose centre is within 11 m of the station's centre
            // are measured at all.
            float reach = range + MaximumChestSize;
            var usable = new List<Container>();
            var gaps = new Dictionary<Container, float>();
            foreach (Container chest in Chests)
            {
                if ((chest.transform.position - here).sqrMagnitude > reach * reach) { continue; }
                if (StoreRules.CartShipOrGrave(chest)) { continue; }

                Piece piece = ChestPiece(chest);
                if (piece == null) { continue; }

                float apart = Gap(stationBounds, BoundsOf(chest));
                if (apart > range) { continue; }

                if (chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != player) { continue; }
                // Group chests are always skipped.
                if (chest.m_privacy == Container.PrivacySetting.Group) { continue; }

                ZNetView view = ChestView(chest);
                if (view == null || !view.IsValid()) { continue; }
                if (chest.GetInventory() == null) { continue; }
                // Chests open by a player are skipped, whether that shows in the ZDO flag or on
                // the local container.
                if (view.GetZDO().GetInt(ZDOVars.s_inUse) == 1 || chest.IsInUse()) { continue; }
                // A chest this client does not own only gets an ownership request and is left out
                // of this pass; it can be used on a later pass once the ownership has arrived.
                if (!view.IsOwner()) { view.ClaimOwnership(); continue; }

                usable.Add(chest);
                gaps[chest] = apart;
            }
            // Sorted by edge gap, so chests that touch the station (gap 0) come first.
            return usable.OrderBy(c => gaps[c]).ToList();
        }

        private static Bounds BoundsOf(Component owner)
        {
            return StoreRules.SolidBounds(owner, Measure);
        }

        private static Bounds Measure(Component owner)
        {
            // With no solid colliders the result is a zero-size box at the pivot, and distances
            // are then measured from that point.
            var bounds = new Bounds(owner.transform.position, Vector3.zero);
            bool first = true;
            foreach (Collider c in owner.GetComponentsInChildren<Collider>())
            {
                // only solid, enabled colliders
                if (c.isTrigger || !c.enabled) { continue; }
                // The first collider replaces the starting box, so the pivot is only part of the
                // result when there is no collider at all.
                if (first) { bounds = c.bounds; first = false; }
                else { bounds.Encapsulate(c.bounds); }
            }
            return bounds;
        }

        // Zero when the boxes touch or overlap.
        private static float Gap(Bounds a, Bounds b)
        {
            // Each axis gives the distance between the intervals, or 0 when they overlap. Example:
            // x spans of 0–2 and 3–4 with overlapping y and z give 1.
            float dx = Mathf.Max(0f, Mathf.Max(a.min.x - b.max.x, b.min.x - a.max.x));
            float dy = Mathf.Max(0f, Mathf.Max(a.min.y - b.max.y, b.min.y - a.max.y));
            float dz = Mathf.Max(0f, Mathf.Max(a.min.z - b.max.z, b.min.z - a.max.z));
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Only stations that passed StationAwake's prefab check are stored here, each mapped to
        /// its kind's toggle.
        /// </summary>
        private readonly static Dictionary<CookingStation, ConfigEntry<bool>> Stations
            = new Dictionary<CookingStation, ConfigEntry<bool>>();
        /// <summary>
        /// Every container that has woken, including carts, ships and graves; UsableChests filters
        /// those out.
        /// </summary>
        private readonly static HashSet<Container> Chests = new HashSet<Container>();
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> StationView
            = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView
            = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece
            = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
        /// <summary>
        /// Bound once to the station's IsFireLit, and used to gate refilling.
        /// </summary>
        private static readonly Func<CookingStation, bool> FireLit
            = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
                AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    }
}
