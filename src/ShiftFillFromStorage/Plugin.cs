/*
 * Lets shift-filling a smelter and using an empty fermenter pull items from nearby chests, driving
 * the storage plugin's own supply and payment classes through reflection. Awake resolves all of
 * that plugin's members once and installs no patches if any is missing. Postfixes on the smelter's
 * add-fuel and add-ore handlers start a coroutine. Each round it builds a supply, wraps it in a
 * payment operation, starts it and waits until the access service is no longer busy. For
 * fermenters, an Interact prefix starts one operation on a borrowed ore supply. Prefixes on that
 * supply's members look it up in a weak table and answer for the fermenter instead.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace ShiftFillFromStorage
{
    // Shift-filling smelters takes from nearby chests, and an empty fermenter takes mead base from them.
    //
    // The supply and payment machinery is Local Craft From Storage Prime's: the same radius,
    // the same containers, the same held stock first.
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// MigrateConfig also derives the alternate config file name from this GUID by swapping its
        /// prefix.
        /// </summary>
        public const string Guid = "fentetor.valheim.shiftfillfromstorage";
        public const string Name = "Fentetor's Shift Fill From Storage";
        public const string Version = "1.0.2";

        /// <summary>
        /// Passed to nothing here; the fermenter and smelter code reach this plugin only through
        /// the reflected members below.
        /// </summary>
        private const string LcfspGuid = "LuminairPrime.valheim.localcraftfromstorageprime";
        /// <summary>
        /// Checked against the loaded plugins in Awake; only then are the bulk smelter prefixes
        /// looked up.
        /// </summary>
        private const string BetterSmelterGuid = "com.alan.bettersmelter";

        // Upper bound on the items one shift-fill moves.
        private const int MaxItemsPerFill = 200;

        /// <summary>
        /// Set in Awake; the static postfixes need this MonoBehaviour to start the Fill coroutine.
        /// </summary>
        private static Plugin _instance;
        /// <summary>
        /// True while a Fill coroutine runs. TryFill returns early meanwhile, so a second
        /// shift-press cannot start a parallel fill, and Fill's finally clears it.
        /// </summary>
        private static bool _filling;

        /// <summary>
        /// Every handle on these lines is filled by Resolve, which throws on the first missing one.
        /// The rest of the code can therefore invoke them without null checks once Awake got past
        /// Resolve.
        /// </summary>
        private static FieldInfo _inSwitch;
        private static PropertyInfo _busy, _settings, _dispatchReturned;
        private static PropertyInfo _enabled, _fuelFromStorage, _oreFromStorage, _refuelDistance;
        private static MethodInfo _start, _fuelName, _fuelRoom, _oreRoom, _carriesOre, _suppliesAny;
        private static ConstructorInfo _operation, _fuelSupply, _oreSupply;

        // BetterSmelter's own prefixes, run from our wrappers only while the player carries the item.
        private static MethodInfo _betterFuelPrefix, _betterOrePrefix;

        // Fermenters: using an empty one while carrying no mead base takes it from a nearby chest.
        private static BepInEx.Configuration.ConfigEntry<bool> _fermenterFromStorage;
        /// <summary>
        /// Filled by PatchFermenter, which throws if any of these four is missing before it
        /// installs a single patch.
        /// </summary>
        private static MethodInfo _spare, _updateCover;
        private static FieldInfo _hasRoof, _exposed;

        /// <summary>
        /// Copies the file with the alternate prefix into place only when this module's own config
        /// file does not exist yet, so an existing file is never overwritten. Reload then makes
        /// later Config.Bind calls read the copied values.
        /// </summary>
        private void MigrateConfig()
        {
            string legacy = System.IO.Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(legacy)) return;
            System.IO.File.Copy(legacy, Config.ConfigFilePath);
            Config.Reload();
        }

        /// <summary>
        /// Order matters here. The config migrates before any Bind, Resolve must succeed before any
        /// patch goes in, and each bulk prefix is unpatched before its wrapper replaces it.
        /// </summary>
        private void Awake()
        {
            MigrateConfig();
            _instance = this;
            try { Resolve(); }
            catch (Exception e)
            {
                Logger.LogError("Disabled, Local Craft From Storage Prime internals not found: " + e.Message);
                // Returning here leaves every smelter and fermenter method unpatched, so the game
                // and other plugins behave as without this module.
                return;
            }
            // With BetterSmelter loaded, its prefixes are swapped for wrappers that only call them
            // while the player carries the item.
            Harmony harmony = ModuleHarmony;
            // Looked up once and used both to remove the bulk smelter prefixes and to add this
            // module's own patches.
            MethodInfo addFuel = AccessTools.Method(typeof(Smelter), "OnAddFuel");
            MethodInfo addOre = AccessTools.Method(typeof(Smelter), "OnAddOre");
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(BetterSmelterGuid))
            {
                _betterFuelPrefix = AccessTools.Method(AccessTools.TypeByName("Smelter_OnAddFuel_BulkPatch"), "Prefix");
                _betterOrePrefix = AccessTools.Method(AccessTools.TypeByName("Smelter_OnAddOre_BulkPatch"), "Prefix");
            }
            // Unpatch removes only that one prefix from OnAddFuel. The wrapper installed in its
            // place decides per press whether the removed prefix still runs.
            if (_betterFuelPrefix != null)
            {
                harmony.Unpatch(addFuel, _betterFuelPrefix);
                harmony.Patch(addFuel, Hook(nameof(BetterFuelWrapper)));
            }
            if (_betterOrePrefix != null)
            {
                harmony.Unpatch(addOre, _betterOrePrefix);
                harmony.Patch(addOre, Hook(nameof(BetterOreWrapper)));
            }
            // Harmony runs postfixes even when a prefix skipped the original, so TryFill repeats
            // its own checks for an empty hand and carried items.
            harmony.Patch(addFuel, postfix: Hook(nameof(AddFuelPostfix)));
            harmony.Patch(addOre, postfix: Hook(nameof(AddOrePostfix)));
            // Bound after MigrateConfig so a copied file supplies its value.
            _fermenterFromStorage = Config.Bind("Fermenter", "Fill from storage", true,
                "Using an empty fermenter while you carry no mead base takes one from a nearby chest.");
            // A failure here disables only the fermenter part; the smelter patches above stay in
            // place.
            try { PatchFermenter(harmony); }
            catch (Exception e) { Logger.LogError("Fermenter from storage disabled: " + e.Message); }
            Logger.LogInfo("Shift-filling smelters now also pulls from nearby chests; fermenters fill from chests.");
        }

        /// <summary>
        /// Lookup is Static | NonPublic by name, so every hook method must stay private static.
        /// </summary>
        private static HarmonyMethod Hook(string name)
            => new HarmonyMethod(typeof(Plugin).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        /// <summary>
        /// Turns a null lookup into an exception naming the member, which Awake then writes to the
        /// log.
        /// </summary>
        internal static T Check<T>(T member, string what) where T : class
        {
            if (member == null) throw new MissingMemberException(what);
            return member;
        }

        /// <summary>
        /// All-or-nothing lookup of the storage plugin's types and members; L prefixes each short
        /// name with that plugin's namespace. The operation constructor must match exactly (Player,
        /// SupplyTarget, Vector3, float) or Resolve fails.
        /// </summary>
        private static void Resolve()
        {
            Type L(string name) => Check(AccessTools.TypeByName("LocalCraftFromStoragePrime." + name), name);
            Type supply = L("SupplyAction");
            _inSwitch = Check(AccessTools.Field(supply, "InSwitch"), "InSwitch");
            _fuelName = Check(AccessTools.Method(supply, "FuelName"), "FuelName");
            _fuelRoom = Check(AccessTools.Method(supply, "SmelterFuelRoom"), "SmelterFuelRoom");
            _oreRoom = Check(AccessTools.Method(supply, "SmelterOreRoom"), "SmelterOreRoom");
            _carriesOre = Check(AccessTools.Method(supply, "CarriesOre"), "CarriesOre");
            _suppliesAny = Check(AccessTools.Method(supply, "SuppliesAny"), "SuppliesAny");
            Type accessService = L("ContainerAccessService");
            _busy = Check(AccessTools.Property(accessService, "Busy"), "Busy");
            _start = Check(AccessTools.Method(accessService, "Start"), "Start");
            Type operation = L("SupplyPaymentOperation");
            _operation = Check(AccessTools.Constructor(operation,
                new[] { typeof(Player), L("SupplyTarget"), typeof(Vector3), typeof(float) }), "SupplyPaymentOperation()");
            _dispatchReturned = Check(AccessTools.Property(operation, "DispatchReturned"), "DispatchReturned");
            _fuelSupply = Check(AccessTools.Constructor(L("SmelterFuelSupply"), new[] { typeof(Smelter), typeof(string) }), "SmelterFuelSupply()");
            _oreSupply = Check(AccessTools.Constructor(L("SmelterOreSupply"), new[] { typeof(Smelter) }), "SmelterOreSupply()");
            _settings = Check(AccessTools.Property(L("Plugin"), "Settings"), "Settings");
            Type settings = L("RuntimeSettings");
            _enabled = Check(AccessTools.Property(settings, "Enabled"), "Enabled");
            _fuelFromStorage = Check(AccessTools.Property(settings, "SmelterFuelFromStorage"), "SmelterFuelFromStorage");
            _oreFromStorage = Check(AccessTools.Property(settings, "SmelterOreFromStorage"), "SmelterOreFromStorage");
            _refuelDistance = Check(AccessTools.Property(settings, "RefuelDistance"), "RefuelDistance");
        }

        private static bool ShiftHeld() => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
        /// <summary>
        /// Static property, read with a null target.
        /// </summary>
        private static bool Busy { get { return (bool)_busy.GetValue(null); } }
        private static object Settings { get { return _settings.GetValue(null); } }
        /// <summary>
        /// Reads false while the storage plugin has no settings object yet, so every feature gated
        /// on a setting stays off until then.
        /// </summary>
        private static bool Setting(PropertyInfo p)
        {
            object s = Settings;
            return s != null && (bool)p.GetValue(s);
        }

        /// <summary>
        /// A null name means no fuel item could be named; TryFill then starts nothing and
        /// CarriesFuel reads false.
        /// </summary>
        private static string FuelName(Smelter s) => _fuelName.Invoke(null, new object[] { s.m_fuelItem }) as string;
        private static bool FuelRoom(Smelter s) => (bool)_fuelRoom.Invoke(null, new object[] { s });
        private static bool OreRoom(Smelter s) => (bool)_oreRoom.Invoke(null, new object[] { s });

        // Held items come first: the chests are only used while the player carries none.
        private static bool CarriesFuel(Player p, Smelter s)
        {
            string name = FuelName(s);
            // Matches the inventory by the fuel's item name, so any stack of that item counts as
            // carried.
            return name != null && p.GetInventory().HaveItem(name);
        }
        private static bool CarriesOre(Player p, Smelter s) => (bool)_carriesOre.Invoke(null, new object[] { s, p.GetInventory() });

        // Items the smelter can still take, read from its ZDO.
        private static int FuelSpace(Smelter s)
        {
            // An invalid network view gives 0 space, which TryFill treats as nothing to fill.
            ZNetView nv = s.GetComponent<ZNetView>();
            // Fractional stored fuel rounds up: with m_maxFuel 20 and 3.4 stored, 20 - 4 = 16
            // spaces.
            return nv == null || !nv.IsValid() ? 0
                : Mathf.Max(0, s.m_maxFuel - Mathf.CeilToInt(nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)));
        }
        private static int OreSpace(Smelter s)
        {
            ZNetView nv = s.GetComponent<ZNetView>();
            // Max keeps the result at 0 when more is queued than m_maxOre allows; 10 max with 10
            // queued gives 0.
            return nv == null || !nv.IsValid() ? 0
                : Mathf.Max(0, s.m_maxOre - nv.GetZDO().GetInt(ZDOVars.s_queued, 0));
        }

        // Held reagent keeps going to BetterSmelter's own handling.
        private static bool BetterFuelWrapper(Switch sw, Humanoid user, ItemDrop.ItemData item, Smelter __instance, ref bool __result)
        {
            // Returning true lets the original handler run and skips the bulk prefix. That happens
            // only when a player presses empty-handed without the fuel, which leaves the chest
            // fill to the postfix. Non-player users always reach the bulk prefix.
            Player player = user as Player;
            if (player != null && item == null && !CarriesFuel(player, __instance)) return true;
            return CallBetter(_betterFuelPrefix, sw, user, item, __instance, ref __result);
        }

        private static bool BetterOreWrapper(Switch sw, Humanoid user, ItemDrop.ItemData item, Smelter __instance, ref bool __result)
        {
            Player player = user as Player;
            if (player != null && item == null && !CarriesOre(player, __instance)) return true;
            return CallBetter(_betterOrePrefix, sw, user, item, __instance, ref __result);
        }

        // Runs a BetterSmelter prefix and hands back its result.
        private static bool CallBetter(MethodInfo prefix, Switch sw, Humanoid user, ItemDrop.ItemData item,
            Smelter smelter, ref bool result)
        {
            // Invoke writes ref arguments back into this array. Slot 4 carries the prefix's
            // __result out, so the slot order must match the bulk prefix's parameters.
            object[] args = { sw, user, item, smelter, result };
            bool run = (bool)prefix.Invoke(null, args);
            result = (bool)args[4];
            return run;
        }

        // After an empty-handed press with shift held, a fill from nearby chests starts.
        private static void AddFuelPostfix(Humanoid user, ItemDrop.ItemData item, Smelter __instance) => TryFill(user, item, __instance, true);
        /// <summary>
        /// Both postfixes share TryFill; the flag picks the fuel or the ore path.
        /// </summary>
        private static void AddOrePostfix(Humanoid user, ItemDrop.ItemData item, Smelter __instance) => TryFill(user, item, __instance, false);

        private static void TryFill(Humanoid user, ItemDrop.ItemData item, Smelter smelter, bool fuel)
        {
            // A non-null item means the player used an item directly, and outside the storage
            // plugin's switch handling no fill starts.
            if (_filling || item != null || !ShiftHeld() || !(bool)_inSwitch.GetValue(null)) return;
            Player player = user as Player;
            // Only the local player's presses start a fill, and only while the storage plugin is
            // enabled.
            if (player == null || player != Player.m_localPlayer || !Setting(_enabled)) return;
            if (fuel)
            {
                if (!Setting(_fuelFromStorage) || FuelName(smelter) == null || CarriesFuel(player, smelter)) return;
            }
            else
            {
                if (!Setting(_oreFromStorage) || CarriesOre(player, smelter)) return;
                // The ore path starts only when the storage plugin reports, for this smelter and
                // settings, that it supplies something.
                if (!(bool)_suppliesAny.Invoke(null, new object[] { smelter, Settings })) return;
            }
            int space = fuel ? FuelSpace(smelter) : OreSpace(smelter);
            // The coroutine gets space - 1 rounds, capped at MaxItemsPerFill. Space 16 gives 15
            // rounds, 500 gives 200, and 1 or less starts nothing.
            if (space <= 1) return;
            _instance.StartCoroutine(Fill(player, smelter, fuel, Mathf.Min(space - 1, MaxItemsPerFill)));
        }

        // --- Fermenters ---

        // LCFSP's ore supply is reused for fermenters, its members redirected to serve mead base.
        private static readonly ConditionalWeakTable<object, Fermenter> FermenterTargets = new ConditionalWeakTable<object, Fermenter>();

        /// <summary>
        /// The patches hit every SmelterOreSupply instance, so each prefix falls through to the
        /// original for instances not in FermenterTargets and smelter fills are unaffected.
        /// Interact is patched last: if a Redirect throws, nothing ever enters the table and the
        /// patches already installed stay inert.
        /// </summary>
        private static void PatchFermenter(Harmony harmony)
        {
            Type supply = AccessTools.TypeByName("LocalCraftFromStoragePrime.SmelterOreSupply");
            void Redirect(MethodInfo method, string hook)
            {
                if (method == null) throw new MissingMemberException("SmelterOreSupply member for " + hook);
                harmony.Patch(method, Hook(hook));
            }
            _spare = AccessTools.Method(AccessTools.TypeByName("LocalCraftFromStoragePrime.SupplyTarget"), "Spare")
                ?? throw new MissingMemberException("SupplyTarget.Spare");
            _updateCover = AccessTools.Method(typeof(Fermenter), "UpdateCover", new[] { typeof(float), typeof(bool) })
                ?? throw new MissingMemberException("Fermenter.UpdateCover");
            _hasRoof = AccessTools.Field(typeof(Fermenter), "m_hasRoof") ?? throw new MissingMemberException("Fermenter.m_hasRoof");
            _exposed = AccessTools.Field(typeof(Fermenter), "m_exposed") ?? throw new MissingMemberException("Fermenter.m_exposed");
            Redirect(AccessTools.PropertyGetter(supply, "Station"), nameof(StationPrefix));
            Redirect(AccessTools.PropertyGetter(supply, "MissingMessage"), nameof(MissingPrefix));
            Redirect(AccessTools.Method(supply, "CanReceive"), nameof(CanReceivePrefix));
            Redirect(AccessTools.Method(supply, "Carried"), nameof(CarriedPrefix));
            Redirect(AccessTools.Method(supply, "Pick"), nameof(PickPrefix));
            Redirect(AccessTools.Method(supply, "Send"), nameof(SendPrefix));
            Redirect(AccessTools.Method(supply, "ShowFeedback"), nameof(FeedbackPrefix));
            harmony.Patch(AccessTools.Method(typeof(Fermenter), nameof(Fermenter.Interact)), Hook(nameof(FermenterInteractPrefix)));
        }

        /// <summary>
        /// Empty means the ZDO's content counter is 0; a null fermenter or invalid view reads as
        /// not empty.
        /// </summary>
        private static bool FermenterEmpty(Fermenter f)
        {
            ZNetView nv = f == null ? null : f.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_content, 0) == 0;
        }

        // The first mead base in the inventory that the fermenter accepts.
        private static ItemDrop.ItemData CarriedMeadBase(Fermenter f, Inventory inventory)
        {
            // Conversions are checked in list order and the first one matched by shared item name
            // in the inventory wins.
            foreach (Fermenter.ItemConversion c in f.m_conversion)
            {
                ItemDrop.ItemData item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
                if (item != null) return item;
            }
            return null;
        }

        /// <summary>
        /// Returning true hands every case it does not take over back to the original Interact,
        /// including hold presses, other users, a busy service and a fermenter that is not empty.
        /// </summary>
        private static bool FermenterInteractPrefix(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || !_fermenterFromStorage.Value || !(user is Player player) || player != Player.m_localPlayer) return true;
            if (!Setting(_enabled) || Busy || !FermenterEmpty(__instance)) return true;
            // Passing the fermenter's position keeps chest filling to places where the player has
            // access.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false)) return true;
            // Refresh the cover state before reading it.
            _updateCover.Invoke(__instance, new object[] { 0f, true });
            // Proceeds only when the refreshed cover state reports a roof and no exposure.
            if (!(bool)_hasRoof.GetValue(__instance) || (bool)_exposed.GetValue(__instance)) return true;
            if (CarriedMeadBase(__instance, player.GetInventory()) != null) return true;
            // The ore supply is built with a null smelter. The table entry then ties this object
            // to the fermenter so the redirected members answer for it. The weak table drops the
            // entry once the supply is unreachable, and a new object each time keeps Add from
            // meeting a duplicate key.
            object supply = _oreSupply.Invoke(new object[] { null });
            FermenterTargets.Add(supply, __instance);
            float radius = (float)_refuelDistance.GetValue(Settings);
            // Setting __result and returning false reports the interaction as handled and skips
            // the original Interact.
            _start.Invoke(null, new[] { _operation.Invoke(new object[] { player, supply, __instance.transform.position, radius }) });
            __result = true;
            return false;
        }

        private static bool StationPrefix(object __instance, ref Component __result)
        {
            // Returns the fermenter as the station component in place of the smelter the supply
            // would otherwise report.
            if (!FermenterTargets.TryGetValue(__instance, out Fermenter f)) return true;
            __result = f;
            return false;
        }

        private static bool MissingPrefix(object __instance, ref string __result)
        {
            // For a fermenter target the missing message is the game's no-processable-items text.
            if (!FermenterTargets.TryGetValue(__instance, out _)) return true;
            __result = "$msg_noprocessableitems";
            return false;
        }

        private static bool CanReceivePrefix(object __instance, ref bool __result)
        {
            if (!FermenterTargets.TryGetValue(__instance, out Fermenter f)) return true;
            // A fermenter receives only while empty, so one operation adds at most what an empty
            // fermenter takes.
            __result = FermenterEmpty(f);
            return false;
        }

        private static bool CarriedPrefix(object __instance, Inventory inventory, ref bool __result)
        {
            if (!FermenterTargets.TryGetValue(__instance, out Fermenter f)) return true;
            // Counts carried mead base with the same first-match lookup the Interact prefix uses.
            __result = CarriedMeadBase(f, inventory) != null;
            return false;
        }

        private static bool PickPrefix(object __instance, object[] __args, ref ItemDrop.ItemData __result)
        {
            if (!FermenterTargets.TryGetValue(__instance, out Fermenter f)) return true;
            __result = null;
            // Any mead base the fermenter accepts, not only the first one in its list.
            foreach (Fermenter.ItemConversion c in f.m_conversion)
            {
                // Both original arguments pass through to Spare, with the conversion's item name
                // between them. Results without a drop prefab are skipped, and __result stays null
                // when no conversion yields one.
                ItemDrop.ItemData item = _spare.Invoke(null, new object[] { __args[0], c.m_from.m_itemData.m_shared.m_name, __args[1] }) as ItemDrop.ItemData;
                if (item?.m_dropPrefab != null)
                {
                    __result = item;
                    break;
                }
            }
            return false;
        }

        // Sends the fermenter's add-item RPC with the prefab's hash.
        private static bool SendPrefix(object __instance, ZNetView view, string prefab, bool cheated)
        {
            if (!FermenterTargets.TryGetValue(__instance, out _)) return true;
            // The prefab name goes out as its stable hash, and the cheated flag passes through
            // unchanged.
            view.InvokeRPC("RPC_AddItem", prefab.GetStableHashCode(), cheated);
            return false;
        }

        private static bool FeedbackPrefix(object __instance, Player player, string name)
        {
            if (!FermenterTargets.TryGetValue(__instance, out _)) return true;
            // Shows the added item's name in the center of the screen in place of the supply's own
            // feedback.
            player.Message(MessageHud.MessageType.Center, "$msg_added " + name, 0, null, false);
            return false;
        }

        /// <summary>
        /// Runs the rounds TryFill counted. Each round checks room and carried items, starts one
        /// payment operation, then waits a frame and until the access service is no longer busy.
        /// The loop ends on the first round whose operation reports DispatchReturned false.
        /// </summary>
        private static IEnumerator Fill(Player player, Smelter smelter, bool fuel, int remaining)
        {
            _filling = true;
            try
            {
                while (Busy) yield return null;
                // Origin and radius are read once, so every round searches around the smelter's
                // starting position.
                Vector3 origin = smelter.transform.position;
                float radius = (float)_refuelDistance.GetValue(Settings);
                // Stops when the smelter is destroyed, the local player changes or the player
                // dies.
                while (remaining > 0 && smelter != null && player == Player.m_localPlayer && !player.IsDead())
                {
                    // FuelRoom and OreRoom come from the storage plugin and are checked again each
                    // round, since earlier rounds fill the smelter.
                    bool room = fuel ? FuelRoom(smelter) : OreRoom(smelter);
                    if (!room) break;
                    // The fill stops once the player carries the item.
                    if (fuel ? CarriesFuel(player, smelter) : CarriesOre(player, smelter)) break;
                    // A fresh supply and operation are built every round; the fuel supply gets the
                    // current fuel name.
                    object supply = fuel ? _fuelSupply.Invoke(new object[] { smelter, FuelName(smelter) }) : _oreSupply.Invoke(new object[] { smelter });
                    object operation = _operation.Invoke(new object[] { player, supply, origin, radius });
                    _start.Invoke(null, new[] { operation });
                    // Waits one frame after Start before polling Busy.
                    yield return null;
                    while (Busy) yield return null;
                    if (!(bool)_dispatchReturned.GetValue(operation)) break;
                    // Counts one completed round against the limit from TryFill.
                    remaining--;
                }
            }
            finally
            {
                // Runs on every exit from the loop, so a later shift-press can start a new fill.
                _filling = false;
            }
        }
    }
}
