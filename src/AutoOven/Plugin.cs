/*
 * Keeps fuel-burning cooking stations supplied from nearby containers on a two-second timer. For
 * each station this client owns, finished items are moved into chests, empty slots are filled with
 * inputs from the station's conversion table, and fuel is topped up while something is still
 * cooking. Harmony postfixes on the station and container Awake methods collect instances into two
 * static sets, which the timer pass and the chest search share. A GetDeltaTime postfix scales
 * cooking speed per station type, and a prefix on the fuel interaction turns Shift+use into a
 * fill-up from the inventory and nearby chests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AutoOven;

/// <summary>Stone ovens (and the frost foundry) keep themselves supplied. Nearby chests are the
/// pantry: dough, uncooked pies and unforged gear go in, baked food (and forged gear) comes
/// out, and ovens add wood (liquid frost for the foundry) while baking. Baked food goes into a
/// chest that already has that food before a fresh one.</summary>
public partial class Plugin : FentetorModule
{
    public const string Guid = "fentetor.valheim.autooven";
    public const string Name = "Fentetor's Auto Oven";
    public const string Version = "1.2.2";

    /// <summary>
    /// Values of the per-slot "slotstatus" int; every status other than NotDone counts as finished,
    /// so burnt items are emptied too.
    /// </summary>
    private const int NotDone = 0;
    private const int Done = 1;

    /// <summary>
    /// Matched with StartsWith because spawned Unity instances carry a suffix such as "(Clone)"
    /// after the prefab name.
    /// </summary>
    private const string StoneOven = "piece_oven";
    private const string FrostFoundry = "piece_FrostFoundry";

    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<bool> _fill = null!;
    private static ConfigEntry<bool> _fuel = null!;
    private static ConfigEntry<bool> _fuelFull = null!;
    private static ConfigEntry<bool> _empty = null!;
    private static ConfigEntry<bool> _xp = null!;
    private static ConfigEntry<bool> _bulkFuel = null!;
    private static ConfigEntry<float> _range = null!;
    private static ConfigEntry<float> _inputRange = null!;
    private static ConfigEntry<float> _fuelRange = null!;
    private static ConfigEntry<float> _ovenSpeed = null!;
    private static ConfigEntry<float> _foundrySpeed = null!;
    private static ConfigEntry<int> _fuelLevel = null!;
    /// <summary>
    /// Every fuel-burning station and every container seen since load; destroyed ones are pruned at
    /// the start of each Update pass.
    /// </summary>
    private static readonly HashSet<CookingStation> Ovens = new();
    private static readonly HashSet<Container> Chests = new();
    /// <summary>
    /// Field accessors for the private network view and piece fields, built once and reused on
    /// every pass.
    /// </summary>
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> OvenView =
        AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece =
        AccessTools.FieldRefAccess<Container, Piece>("m_piece");
    /// <summary>
    /// Seconds until the next pass; Update resets it to 2, so the work runs about every two seconds
    /// rather than every frame.
    /// </summary>
    private float _timer;

    /// <summary>
    /// Fields of a plugin found by type name. Both stay null when that plugin is not loaded, and
    /// _cfcResolved keeps the lookup from repeating.
    /// </summary>
    private static FieldInfo? _cfcRunning;
    private static FieldInfo? _cfcRange;
    private static bool _cfcResolved;

    // Earlier versions shipped as Pieters Valheim Mods' Fentetor's Auto Oven, with the config file
    // Welravan.valheim.autooven.cfg. Carry the settings over instead of starting fresh.
    private void MigrateConfig()
    {
        // The old file name is built from Guid by swapping the prefix, so it is looked for in the
        // same config folder.
        var legacy = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
        // Copies only when no current file exists, so existing settings are never overwritten.
        if (File.Exists(Config.ConfigFilePath) || !File.Exists(legacy))
        {
            return;
        }
        File.Copy(legacy, Config.ConfigFilePath);
        // Reload makes the copied values visible to the Bind calls that follow in Awake.
        Config.Reload();
    }

    private void Awake()
    {
        // Runs before the first Bind, so each entry reads the copied file instead of writing
        // defaults.
        MigrateConfig();
        // must run before the first Config.Bind.
        StoreRules.BindRules(Config);
        _enabled = Config.Bind("General", "Enabled", true, "Ovens fill, fuel and empty themselves using the chests near them.");
        _range = Config.Bind("General", "Chest range (m)", 10f, new ConfigDescription("Output: baked food (and the frost foundry's gear) goes into chests up to this many meters from the oven (edge to edge).", new AcceptableValueRange<float>(1f, 30f)));
        _inputRange = Config.Bind("General", "Input chest range (m)", 10f, new ConfigDescription("What the oven bakes (dough, uncooked pies, unforged gear) is taken from chests up to this many meters away (edge to edge).", new AcceptableValueRange<float>(1f, 30f)));
        _fuelRange = Config.Bind("General", "Fuel chest range (m)", 10f, new ConfigDescription("Fuel (wood; liquid frost for the frost foundry) is taken from chests up to this many meters away (edge to edge).", new AcceptableValueRange<float>(1f, 30f)));
        if (FirstTime("input and fuel chest ranges"))
        {
            // Pre-1.2 one setting put baking food and fuel in the same range; keep that building's setup.
            _inputRange.Value = _range.Value;
            _fuelRange.Value = _range.Value;
        }
        _fill = Config.Bind("General", "Fill from chests", true, "Empty oven slots are filled with anything the oven can bake (bread dough, uncooked pies, ...) from nearby chests.");
        _fuel = Config.Bind("General", "Add fuel from chests", true, "While something is baking, the oven takes its fuel from nearby chests (wood; liquid frost for the frost foundry).");
        _fuelFull = Config.Bind("General", "Keep the fuel full", true, "While something is baking, the oven is kept full of fuel (stone oven 10 wood, frost foundry 20 liquid frost). Fuel only burns while something is baking, so nothing is wasted. Off: only Fuel to keep.");
        _fuelLevel = Config.Bind("General", "Fuel to keep", 3, new ConfigDescription("With Keep the fuel full off: how much fuel the oven keeps in stock while baking.", new AcceptableValueRange<int>(1, 20)));
        _empty = Config.Bind("General", "Empty into chest", true, "Baked food (and the frost foundry's finished gear) goes into a nearby chest: one that already has it, otherwise the nearest one with room.");
        _xp = Config.Bind("General", "Cooking XP", true, "You get Cooking XP and the chance of bonus food, as if you took the food out by hand.");
        _bulkFuel = Config.Bind("General", "Shift+E adds max fuel", true, "Hold Shift while adding fuel (wood to an oven, liquid frost to the frost foundry) to fill it up: from your inventory first, then from the chests around you, as far as Craft From Chests reaches (50 m without it).");
        _ovenSpeed = Config.Bind("General", "Stone oven speed multiplier", 1f, new ConfigDescription("How fast stone ovens bake: 2 = twice as fast, 1 = normal. Works right away. The wood burns that much faster too, so baking costs the same wood.", new AcceptableValueRange<float>(0.25f, 10f)));
        _foundrySpeed = Config.Bind("General", "Frost foundry speed multiplier", 1f, new ConfigDescription("How fast the frost foundry forges: 2 = twice as fast, 1 = normal. Works right away. Its liquid frost burns that much faster too, so forging costs the same.", new AcceptableValueRange<float>(0.25f, 10f)));
        PatchModule(typeof(Plugin));
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    [HarmonyPostfix]
    private static void OvenAwake(CookingStation __instance)
    {
        // Only stations that burn fuel are tracked, so the timer pass never touches ones without a
        // fuel setting.
        if (__instance.m_useFuel)
        {
            // only ovens with fuel.
            Ovens.Add(__instance);
        }
    }

    // Bake speed: the oven's whole cook pass runs through GetDeltaTime.
    [HarmonyPatch(typeof(CookingStation), "GetDeltaTime")]
    [HarmonyPostfix]
    private static void OvenSpeed(CookingStation __instance, ref float __result)
    {
        // Scales the frame time the station cooks with: 0.5 s at multiplier 2 becomes 1 s, so
        // cooking advances twice as far per update. A multiplier of exactly 1 leaves the result
        // untouched.
        if (_ovenSpeed.Value != 1f && __instance.name.StartsWith(StoneOven, StringComparison.Ordinal))
        {
            __result *= _ovenSpeed.Value;
        }
        else if (_foundrySpeed.Value != 1f && __instance.name.StartsWith(FrostFoundry, StringComparison.Ordinal))
        {
            __result *= _foundrySpeed.Value;
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPostfix]
    private static void ChestAwake(Container __instance) => Chests.Add(__instance);

    private static bool ShiftHeld() =>
        ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);

    // Shift+E on an oven or the frost foundry fills the fuel instead of one piece of wood
    // per interaction. Your own inventory first, then the nearby chests (as far as Craft
    // From Chests can reach, 50 m without it). One RPC per unit.
    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
    [HarmonyPrefix]
    private static bool AddFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData? item, ref bool __result)
    {
        // Returning true lets the original method run, so any unmet condition falls back to the
        // normal one-piece add.
        if (!_bulkFuel.Value || user == null || !ShiftHeld() || !__instance.m_useFuel || __instance.m_fuelItem == null)
        {
            return true;
        }
        if (CraftFromChestsRuns())
        {
            // Craft From Chests already does this, with its own hand range.
            return true;
        }
        var fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName)
        {
            // holding something else: let Use() fail with its usual message.
            return true;
        }
        var view = OvenView(__instance);
        if (view == null || !view.IsValid())
        {
            return true;
        }
        // Free room in whole units is the maximum minus stored fuel rounded up; for example, max
        // 10 with 7.5 stored gives 10 - 8 = 2.
        var room = __instance.m_maxFuel - Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
        if (room <= 0)
        {
            return true;
        }
        // your own wood first.
        var wood = Mathf.Min(room, user.GetInventory().CountItems(fuelName, -1, true));
        // Chests are searched only for the local player, and only when the inventory cannot fill
        // the room alone.
        var more = room > wood && user == Player.m_localPlayer ? UsableChests(__instance, user.transform.position, HandRange(), _fuelRange.Value) : [];
        if (wood <= 1 && more.Count == 0)
        {
            // nothing more to gain: the vanilla single piece.
            return true;
        }
        if (wood > 0)
        {
            // Inventory fuel is removed first, so the chest loop only has to cover the remainder.
            user.GetInventory().RemoveItem(fuelName, wood);
        }
        var fromChests = 0;
        // Takes one unit per call until the total reaches the room or no usable chest has fuel
        // left.
        while (wood + fromChests < room && StoreRules.TakeOne(more, i => i.m_shared.m_name == fuelName, out _))
        {
            fromChests++;
        }
        var n = wood + fromChests;
        // Reached when the inventory had none and the chests found held none, so the original
        // method shows its usual result.
        if (n == 0)
        {
            return true;
        }
        for (var i = 0; i < n; i++)
        {
            view.InvokeRPC("RPC_AddFuel");
        }
        // say how much actually went in.
        user.Message(MessageHud.MessageType.Center, $"$msg_added {fuelName} x{n}" + (fromChests > 0 ? $" ({fromChests} from chests)" : ""));
        // Reports success and skips the original method, so no extra piece is added on top.
        __result = true;
        return false;
    }

    [HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
    [HarmonyPostfix]
    private static void HoverFuel(CookingStation __instance, ref string __result)
    {
        // Only extends a non-empty hover text, so the hint appears just where the fuel prompt
        // does.
        if (_bulkFuel.Value && __instance.m_useFuel && !string.IsNullOrEmpty(__result))
        {
            __result += Localization.instance.Localize("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Add max");
        }
    }

    private void Update()
    {
        if (!_enabled.Value || Player.m_localPlayer == null || ZNet.instance == null)
        {
            return;
        }
        _timer -= Time.deltaTime;
        if (_timer > 0f)
        {
            return;
        }
        _timer = 2f;
        // The timer has already been reset, so this check repeats every two seconds without doing
        // any work.
        if (CreativeWorld.Active)
        {
            return;
        }
        // Paired with SaveHeld in finally, so the hold always ends, even when the pass throws.
        StoreRules.HoldSaves();
        try
        {
        // Destroyed Unity objects compare equal to null, so this drops stations and chests that
        // were unloaded.
        Ovens.RemoveWhere(o => o == null);
        Chests.RemoveWhere(c => c == null);
        foreach (var oven in Ovens)
        {
            var view = OvenView(oven);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                // only the owner of the oven runs it.
                continue;
            }
            try
            {
                // Each station has its own try, so one failure is logged and the other stations
                // still run.
                Run(oven, view.GetZDO(), view);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Oven at {oven.transform.position}: {ex.Message}");
            }
        }
        }
        finally
        {
            StoreRules.SaveHeld();
        }
    }

    /// <summary>
    /// Runs in the order empty, fill, fuel. Emptying first frees slots for the fill loop, and
    /// filling before the Baking check lets newly added input count as cooking, so fuel follows in
    /// the same pass.
    /// </summary>
    private static void Run(CookingStation oven, ZDO zdo, ZNetView view)
    {
        var chests = UsableChests(oven, _range.Value);
        // the input and fuel chest lists come from their own ranges, built only when needed.
        List<Container>? inputChests = null;
        List<Container>? fuelChests = null;
        var slots = oven.m_slots.Length;
        if (_empty.Value)
        {
            for (var i = 0; i < slots; i++)
            {
                var item = zdo.GetString("slot" + i, "");
                // Skips empty slots and slots still cooking.
                if (item == "" || zdo.GetInt("slotstatus" + i, NotDone) == NotDone)
                {
                    continue;
                }
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                if (prefab == null)
                {
                    continue;
                }
                // Burnt output is found by comparing names with the overcooked item; it never
                // gives XP or bonus yield.
                var burnt = oven.m_overCookedItem != null && item == StoreRules.NameOf(oven.m_overCookedItem);
                var player = Player.m_localPlayer;
                var amount = 1;
                // The bonus chance is the skill factor times the craft bonus chance; for example,
                // factor 0.5 with chance 0.2 succeeds on random values below 0.1.
                if (_xp.Value && !burnt && oven.m_canGiveBonusYield
                    && UnityEngine.Random.value < player.GetSkillFactor(oven.m_skill) * InventoryGui.instance.m_craftBonusChance)
                {
                    amount += InventoryGui.instance.m_craftBonusAmount;
                }
                // the bonus piece is extra, not a reason to leave food in the oven.
                var target = StoreRules.PickOutputChest(chests, prefab, amount) ?? StoreRules.PickOutputChest(chests, prefab, 1);
                if (target == null)
                {
                    // With no chest taking even one piece, the loop stops, and the remaining
                    // finished slots wait for the next pass.
                    break;
                }
                // When the chosen chest fits only one piece, the bonus pieces are dropped and a
                // single piece goes in.
                if (!target.GetInventory().CanAddItem(prefab, amount))
                {
                    amount = 1;
                }
                if (!target.GetInventory().AddItem(prefab, amount))
                {
                    break;
                }
                // The slot is cleared only after the item is in the chest.
                ClearSlot(zdo, view, i);
                if (_xp.Value && !burnt && oven.m_skill != Skills.SkillType.None)
                {
                    player.RaiseSkill(oven.m_skill, 0.6f);
                }
            }
        }
        if (_fill.Value)
        {
            for (var i = 0; i < slots; i++)
            {
                // Only empty slots are filled; a slot still holding finished food stays occupied
                // if emptying is off or no chest had room.
                if (zdo.GetString("slot" + i, "") != "")
                {
                    continue;
                }
                // The input chest list is built at most once per Run, on the first empty slot.
                inputChests ??= UsableChests(oven, _inputRange.Value);
                // every input of the oven's own conversion table.
                var doughs = StoreRules.InputNames(oven.m_conversion, c => c.m_from);
                // Takes one matching input from the chests; when none remains, the loop stops and
                // the other empty slots wait.
                if (!StoreRules.TakeOne(inputChests, item =>
                        item.m_dropPrefab != null && doughs.Contains(StoreRules.NameOf(item.m_dropPrefab)), out var input))
                {
                    break;
                }
                // Uses the station's own add RPC with the prefab name and cheated flag, as when an
                // item is placed by hand.
                view.InvokeRPC("RPC_AddItem", input.m_dropPrefab.name, input.m_cheated);
                if (_xp.Value && oven.m_skill != Skills.SkillType.None)
                {
                    Player.m_localPlayer.RaiseSkill(oven.m_skill, 0.4f);
                }
            }
        }
        // only feed an oven that is baking. Food done or burnt counts as not baking.
        if (_fuel.Value && oven.m_fuelItem != null && Baking(zdo, slots))
        {
            var fuelName = oven.m_fuelItem.m_itemData.m_shared.m_name;
            var fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // full means m_maxFuel (10 wood, 20 liquid frost).
            var target = _fuelFull.Value ? oven.m_maxFuel : Mathf.Min(_fuelLevel.Value, oven.m_maxFuel);
            fuelChests ??= UsableChests(oven, _fuelRange.Value);
            // Adds whole units while one more fits under the target. With target 10 and 7.5
            // stored, it adds at 7.5 and at 8.5, then stops at 9.5.
            while (fuel <= target - 1 && StoreRules.TakeOne(fuelChests, item => item.m_shared.m_name == fuelName, out _))
            {
                view.InvokeRPC("RPC_AddFuel");
                // A local count tracks the added fuel, because the stored value is not read again
                // inside the loop.
                fuel += 1f;
            }
        }
    }

    // at least one slot still cooking.
    private static bool Baking(ZDO zdo, int slots)
    {
        for (var i = 0; i < slots; i++)
        {
            if (zdo.GetString("slot" + i, "") != "" && zdo.GetInt("slotstatus" + i, NotDone) == NotDone)
            {
                return true;
            }
        }
        return false;
    }

    // the oven's own "empty slot" reset, as when the item is taken out by hand.
    private static void ClearSlot(ZDO zdo, ZNetView view, int i)
    {
        zdo.Set("slot" + i, "");
        zdo.Set("slot" + i, 0f);
        // The status goes back to NotDone, so Run and Baking treat the slot as empty.
        zdo.Set("slotstatus" + i, NotDone);
        zdo.Set(ZDOVars.s_cheatedQueued + i, false);
        // Sent to everybody, so each client stops showing the item in that slot.
        view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
    }

    // Craft From Chests' fields, for Shift add.
    private static void ResolveCraftFromChests()
    {
        if (_cfcResolved)
        {
            return;
        }
        // Set before the lookup, so a missing plugin is searched for only once.
        _cfcResolved = true;
        var type = AccessTools.TypeByName("CraftFromChests.Plugin");
        if (type == null)
        {
            return;
        }
        _cfcRunning = AccessTools.Field(type, "Running");
        _cfcRange = AccessTools.Field(type, "Range");
    }

    private static bool CraftFromChestsRuns()
    {
        ResolveCraftFromChests();
        // The static flag is read on every call, so the result follows that plugin's current
        // state.
        return _cfcRunning != null && (bool)_cfcRunning.GetValue(null);
    }

    private static float HandRange()
    {
        ResolveCraftFromChests();
        // Reads that plugin's static float config entry; falls back to 50 m when the plugin, the
        // field or a float entry is absent.
        return (_cfcRange?.GetValue(null) as ConfigEntry<float>)?.Value ?? 50f;
    }

    // Usable chests: public ones and your own private ones. Carts, ships and graves never are.
    private static List<Container> UsableChests(CookingStation oven, float range) => UsableChests(oven, null, 0f, range);

    // With a player position, chests within the hand range count whatever the oven range;
    // all others are measured edge to edge from the oven.
    private static List<Container> UsableChests(CookingStation oven, Vector3? player, float handRange, float range)
    {
        // The local player's ID decides which private chests count.
        var playerId = Game.instance.GetPlayerProfile().GetPlayerID();
        var pos = oven.transform.position;
        var ownBounds = BoundsOf(oven);
        // A centre-distance prefilter: with range 10, centres within 20 m pass on to the exact
        // edge-to-edge test.
        var limit = range + 10f;
        var chests = new List<Container>();
        var dists = new Dictionary<Container, float>();
        foreach (var c in Chests)
        {
            if (c == null)
            {
                continue;
            }
            // A chest within hand range of the player skips both range tests.
            var inHand = player.HasValue && (c.transform.position - player.Value).sqrMagnitude <= handRange * handRange;
            if (!inHand && (c.transform.position - pos).sqrMagnitude > limit * limit)
            {
                continue;
            }
            if (StoreRules.CartShipOrGrave(c))
            {
                continue;
            }
            var piece = ChestPiece(c);
            if (piece == null)
            {
                continue;
            }
            // hand chests: straight distance from the player; others: edge to edge from the oven.
            var dist = inHand ? Vector3.Distance(player!.Value, c.transform.position) : Gap(ownBounds, BoundsOf(c));
            if (!inHand && dist > range)
            {
                continue;
            }
            // Private chests count only when the local player built them; group chests never
            // count.
            if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != playerId)
            {
                continue;
            }
            if (c.m_privacy == Container.PrivacySetting.Group)
            {
                continue;
            }
            var view = ChestView(c);
            // Chests that are open or flagged in use are left out of this pass.
            if (view == null || !view.IsValid() || c.GetInventory() == null || view.GetZDO().GetInt(ZDOVars.s_inUse) == 1 || c.IsInUse())
            {
                continue;
            }
            if (!view.IsOwner())
            {
                // Ownership is requested, but the chest is skipped now and considered again on a
                // later pass.
                view.ClaimOwnership();
                continue;
            }
            chests.Add(c);
            dists[c] = dist;
        }
        // Sorted nearest first, using whichever distance admitted each chest.
        return chests.OrderBy(c => dists[c]).ToList();
    }

    // The owner's solid bounds, measured from its colliders where needed.
    private static Bounds BoundsOf(Component owner) => StoreRules.SolidBounds(owner, Measure);

    /// <summary>
    /// Starts as a zero-size box at the owner's position, so an owner without enabled solid
    /// colliders measures as a point. The first collider replaces that box, so the position itself
    /// is not included.
    /// </summary>
    private static Bounds Measure(Component owner)
    {
        var b = new Bounds(owner.transform.position, Vector3.zero);
        var first = true;
        foreach (var col in owner.GetComponentsInChildren<Collider>())
        {
            if (col.isTrigger || !col.enabled)
            {
                continue;
            }
            if (first)
            {
                b = col.bounds;
                first = false;
            }
            else
            {
                b.Encapsulate(col.bounds);
            }
        }
        return b;
    }

    // 0 if the boxes overlap, edge to edge otherwise.
    private static float Gap(Bounds a, Bounds b)
    {
        // The gap on an axis is zero when the ranges overlap; x spans 0..2 and 5..6 give max(0 -
        // 6, 5 - 2) = 3.
        var dx = Mathf.Max(0f, Mathf.Max(a.min.x - b.max.x, b.min.x - a.max.x));
        var dy = Mathf.Max(0f, Mathf.Max(a.min.y - b.max.y, b.min.y - a.max.y));
        var dz = Mathf.Max(0f, Mathf.Max(a.min.z - b.max.z, b.min.z - a.max.z));
        // Axis gaps combine as a vector length, so boxes 3 apart on x and 4 apart on z are 5 m
        // apart.
        return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
