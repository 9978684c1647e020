/*
 * Lets fermenters run themselves from chests nearby. Harmony postfixes collect fermenters and
 * chests into static sets and, on each fermenter's Awake, scale its fermentation time by the speed
 * setting. Update runs every two seconds and calls Run for each fermenter this client owns. Run
 * either taps finished output into a chest picked by StoreRules and resets the fermenter's network
 * state, or takes one base out of a chest and hands it over through RPC_AddItem. UsableChests
 * supplies the candidate chests, nearest first. The old config is migrated before any setting is
 * bound, so the copied values are the ones read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace AutoFermenter
{
    // Fermenters need a mead base put in them and the finished mead taken out. With this mod they do that themselves
    // using the chests around them: an empty fermenter takes a mead base from a nearby chest, and finished mead goes
    // into a nearby chest that already has that kind of mead, falling back to one with room. On by default.
    public partial class Plugin : FentetorModule
    {
        /// <summary>
        /// MigrateConfig builds the old config file name from this by swapping its prefix for the
        /// older one.
        /// </summary>
        public const string Guid = "fentetor.valheim.autofermenter";
        public const string Name = "Fentetor's Auto Fermenter";
        public const string Version = "1.1.2";

        // Fermenters and chests seen so far (kept up by the Awake patches below).
        private static readonly HashSet<Fermenter> Fermenters = new();
        private static readonly HashSet<Container> Chests = new();
        // Private fields of Fermenter and Container, read through cached delegates.
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
        /// <summary>
        /// Effects played at the fermenter after a tap.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fermenter, EffectList> TapEffects = AccessTools.FieldRefAccess<Fermenter, EffectList>("m_tapEffects");
        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
        private static ConfigEntry<bool> _enabled, _fill, _empty;
        private static ConfigEntry<float> _range, _speed;
        private float _timer;

        // The mod was registered under an older guid; its config is copied over once, so the settings survive.
        private void MigrateConfig()
        {
            var legacy = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // Copies only when no current config file exists and the old one does, so an existing
            // config is never overwritten.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(legacy)) return;
            File.Copy(legacy, Config.ConfigFilePath);
            // Reloading puts the copied values in memory before the Bind calls in Awake read them.
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            StoreRules.BindRules(Config);
            _enabled = Config.Bind("General", "Enabled", true, "Fermenters fill and empty themselves using the chests near them.");
            _range = Config.Bind("General", "Chest range (m)", 10f, new ConfigDescription("Chests up to this many meters from the fermenter are used.", new AcceptableValueRange<float>(1f, 30f)));
            _fill = Config.Bind("General", "Fill from chests", true, "An empty fermenter takes a mead base from a nearby chest.");
            _empty = Config.Bind("General", "Tap into chest", true, "Finished mead goes into a nearby chest: one that already has that mead, otherwise the nearest one with room.");
            // A restart is needed because the duration is changed only once, when each fermenter
            // wakes.
            _speed = Config.Bind("General", "Speed multiplier", 1f, new ConfigDescription("How fast fermenters make mead: 2 = twice as fast (the game's 40 minutes become 20), 1 = normal. Needs a restart.", new AcceptableValueRange<float>(0.25f, 10f)));
            PatchModule(typeof(Plugin));
        }

        [HarmonyPatch(typeof(Fermenter), "Awake"), HarmonyPostfix]
        private static void FermenterAwake(Fermenter __instance)
        {
            Fermenters.Add(__instance);
            // Speeds of 1 or below zero leave the duration alone; e.g. a 2400-second duration with
            // speed 2 becomes 1200, and with speed 0.5 becomes 4800.
            if (_speed.Value is > 0 and not 1)
                __instance.m_fermentationDuration /= _speed.Value;
        }

        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void ChestAwake(Container __instance) => Chests.Add(__instance);

        // One pass every couple of seconds over the fermenters this client owns.
        private void Update()
        {
            // With the mod turned off the timer stops too, so no pass runs at all.
            if (!_enabled.Value || Player.m_localPlayer == null || ZNet.instance == null)
                return;
            _timer -= Time.deltaTime;
            if (_timer > 0)
                return;
            _timer = 2f;
            if (CreativeWorld.Active) return; // every piece is free there
            StoreRules.HoldSaves();

            try
            {
                Fermenters.RemoveWhere(f => f == null);
                Chests.RemoveWhere(c => c == null);
                foreach (var fermenter in Fermenters)
                {
                    ZNetView view = FermenterView(fermenter);
                    if (view == null || !view.IsValid() || !view.IsOwner())
                        continue;
                    // Per-fermenter try: one that throws is logged and the others are still
                    // handled.
                    try { Run(fermenter, view.GetZDO(), view); }
                    catch (Exception exception) { Logger.LogWarning($"Fermenter at {fermenter.transform.position}: {exception.Message}"); }
                }
            }
            finally
            {
                StoreRules.SaveHeld();
            }
        }

        // Taps finished mead into a chest, or fills an empty fermenter with a base taken out of one.
        private static void Run(Fermenter fermenter, ZDO zdo, ZNetView view)
        {
            // The content value is the stable hash of the loaded base's name; 0 means the
            // fermenter is empty.
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            if (content != 0)
            {
                if (!_empty.Value || !IsReady(fermenter, zdo))
                    return;
                // Finds the conversion whose input name hashes to the stored content; if none
                // matches, the fermenter is left untouched.
                var conversion = fermenter.m_conversion.FirstOrDefault(c => c.m_from != null && StoreRules.NameOf(c.m_from).GetStableHashCode() == content);
                if (conversion?.m_to == null)
                    return;
                // Candidates arrive nearest first; a null result means no chest can take the
                // produced amount, and the mead stays in the fermenter until a later pass.
                var chest = StoreRules.PickOutputChest(UsableChests(fermenter.transform.position), conversion.m_to.gameObject, conversion.m_producedItems);
                if (chest == null)
                    return;
                if (!chest.GetInventory().AddItem(conversion.m_to.gameObject, conversion.m_producedItems))
                    return;
                // Clearing content, start time and the queued flag leaves the fermenter empty, so
                // the next pass can fill it again.
                zdo.Set(ZDOVars.s_content, 0);
                zdo.Set(ZDOVars.s_startTime, 0L);
                zdo.Set(ZDOVars.s_cheatedQueued, false);
                TapEffects(fermenter)?.Create(fermenter.transform.position, fermenter.transform.rotation);
            }
            else if (_fill.Value)
            {
                var bases = StoreRules.InputNames(fermenter.m_conversion, c => c.m_from);
                // TakeOne removes one matching base from the nearest chest that has one; the RPC
                // passes that item's prefab name hash and cheated flag.
                if (StoreRules.TakeOne(UsableChests(fermenter.transform.position), i => i.m_dropPrefab != null && bases.Contains(StoreRules.NameOf(i.m_dropPrefab)), out var item))
                    view.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), item.m_cheated);
            }
        }

        // Ready once more seconds than the fermentation takes have passed since the stored start time.
        private static bool IsReady(Fermenter fermenter, ZDO zdo)
        {
            long started = zdo.GetLong(ZDOVars.s_startTime, 0);
            // The start time is stored as DateTime ticks; 0 means not started. Example: with a
            // 1200-second duration, the result turns true once more than 1200 seconds have passed
            // since the start.
            return started != 0 && (ZNet.instance.GetTime() - new DateTime(started)).TotalSeconds > fermenter.m_fermentationDuration;
        }

        // Chests this client may use right now, nearest first: close enough, not someone else's private one, not a
        // group chest, not in use, not on a cart or ship or a grave, and owned by this client (otherwise it takes the
        // ownership so the next pass can use them).
        private static List<Container> UsableChests(Vector3 at)
        {
            long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
            float maxDistance = _range.Value;
            var found = new List<Container>();
            var dists = new Dictionary<Container, float>();
            foreach (var chest in Chests)
            {
                // Real distance in meters, compared against the range setting of 1 to 30.
                float d = Vector3.Distance(at, chest.transform.position);
                if (d > maxDistance)
                    continue;
                if (StoreRules.CartShipOrGrave(chest))
                    continue;
                Piece piece = ChestPiece(chest);
                if (piece == null)
                    continue;
                if (chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != playerID)
                    continue;
                if (chest.m_privacy == Container.PrivacySetting.Group)
                    continue;
                ZNetView view = ChestView(chest);
                if (view == null || !view.IsValid() || chest.GetInventory() == null)
                    continue;
                if (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || chest.IsInUse())
                    continue;
                // A chest owned elsewhere is claimed and skipped; the pass two seconds later can
                // use it once the claim holds.
                if (!view.IsOwner()) { view.ClaimOwnership(); continue; }
                found.Add(chest);
                dists[chest] = d;
            }
            // Nearest first, which decides which chest a base comes from.
            return found.OrderBy(c => dists[c]).ToList();
        }
    }
}
