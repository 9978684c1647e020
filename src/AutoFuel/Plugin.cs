/*
 * Keeps placed fires that burn a fuel item topped up from storage chests around them. Harmony
 * postfixes on the Awake methods, plus a scan in the plugin's own Awake, gather every fire and
 * chest into two shared static sets. Update wakes every five seconds, prunes destroyed entries and
 * calls Refill on each fire. Refill checks ownership, the fire's config checkbox and its fuel
 * level, then pulls fuel one item at a time from the chests ChestsNear returns, nearest first.
 * Each fire gets a single RPC carrying the total. Kind binds checkboxes through the instance set
 * in Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace AutoFuel
{
    // Keeps fires fueled from chests near them (100 m by default): the fire's fuel item is taken out of a nearby chest
    // and fed in by RPC.
    public class Plugin : FentetorModule
    {
        // One checkbox per kind of fire, by prefab name.
        private static readonly Dictionary<string, ConfigEntry<bool>> Kinds = new();
        // Fires and chests seen so far (kept up by the Awake patches below).
        private static readonly HashSet<Fireplace> Fires = new();
        /// <summary>
        /// Both sets are shared by every sweep and may hold destroyed Unity objects until Update
        /// prunes them; being sets, an object added by both the scan and a postfix is stored once.
        /// </summary>
        private static readonly HashSet<Container> Chests = new();
        // Private fields of Fireplace and Container, read through cached delegates.
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
        /// <summary>
        /// Seconds between sweeps; _timer counts down from this and starts at 0, so the first frame
        /// with a player and network sweeps at once.
        /// </summary>
        private const float Interval = 5f;
        private static ConfigEntry<float> _range;
        private static ConfigEntry<float> _refillBelow;
        private static ConfigEntry<bool> _message;
        /// <summary>
        /// Kind binds new config entries through this instance's Config, so it must be set before
        /// any kind is bound.
        /// </summary>
        private static Plugin _instance;
        private float _timer;

        private void Awake()
        {
            StoreRules.BindRules(Config);
            _instance = this;
            _range = Config.Bind("General", "Chest range (m)", 100f, new ConfigDescription("Chests up to this many metres from a fire or light are used for its fuel.", new AcceptableValueRange<float>(5f, 200f)));
            // At 100 the threshold check in Refill is skipped, so any fire missing at least one
            // whole unit of fuel is filled.
            _refillBelow = Config.Bind("General", "Refill below (%)", 50f, new ConfigDescription("A fire is filled up once its fuel is below this share of what it holds (100 = topped up all the time, one at a time).", new AcceptableValueRange<float>(5f, 100f)));
            _message = Config.Bind("General", "Show message", false, "A line top left when fires near you were refilled (\"Fires refilled: 12 wood\").");
            PatchModule(typeof(Plugin));
            // Pick up whatever already exists (fires and chests placed later are caught by the patches below).
            foreach (Fireplace fire in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
                Fires.Add(fire);
            foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                Chests.Add(chest);
            // If the scene's Awake already ran before this plugin loaded, the postfix below never
            // fired for it, so the kinds are bound here directly.
            if (ZNetScene.instance != null)
                BindKinds(ZNetScene.instance);
        }

        [HarmonyPatch(typeof(Fireplace), "Awake"), HarmonyPostfix]
        private static void FireAwake(Fireplace __instance) => Fires.Add(__instance);

        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void ChestAwake(Container __instance) => Chests.Add(__instance);

        // Binds a checkbox for every buildable fire the game knows, so the config lists them all.
        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
        private static void BindKinds(ZNetScene __instance)
        {
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                // Only buildable prefabs (those with a Piece) whose Fireplace needs fuel get a
                // checkbox.
                if (prefab != null && prefab.GetComponent<Piece>() != null && Burns(prefab.GetComponent<Fireplace>()))
                    Kind(prefab.name, prefab.GetComponent<Piece>());
            }
        }

        // One sweep every few seconds over the fires the patches above have seen: each one this client owns that runs
        // low gets its fuel from the chests near it.
        private void Update()
        {
            if (Player.m_localPlayer == null || ZNet.instance == null)
                return;
            _timer -= Time.deltaTime;
            if (_timer > 0)
                return;
            _timer = Interval;
            if (CreativeWorld.Active) return; // every piece is free there
            // The finally block below always pairs this with SaveHeld, even when the sweep throws.
            StoreRules.HoldSaves();

            try
            {
            // Unity's overloaded == makes destroyed objects compare equal to null, so this drops
            // fires and chests that no longer exist.
            Fires.RemoveWhere(fire => fire == null);
            Chests.RemoveWhere(chest => chest == null);
            // Totals keyed by the fuel's unlocalized name, e.g. two fires taking 3 and 4 wood add
            // up to 7 under one key; names are localized only when the message is built.
            var done = new Dictionary<string, int>();
            foreach (var fire in Fires)
            {
                // Each fire has its own try, so one that throws is logged and the rest of the
                // sweep still runs.
                try
                {
                    int moved = Refill(fire);
                    if (moved <= 0) continue;
                    string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;
                    done[fuel] = done.TryGetValue(fuel, out int had) ? had + moved : moved;
                }
                catch (Exception exception)
                {
                    Logger.LogWarning($"Fire at {fire.transform.position}: {exception.Message}");
                }
            }
            if (_message.Value && done.Count > 0)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Fires refilled: " + string.Join(", ", done.Select(p => $"{p.Value} {Localization.instance.Localize(p.Key).ToLowerInvariant()}")));
            }
            finally
            {
                StoreRules.SaveHeld();
            }
        }

        // Fills a fire that runs low with its own fuel from the nearest chests until full (or until they run out).
        // Returns how much it took.
        private static int Refill(Fireplace fire)
        {
            if (!Burns(fire))
                return 0;
            ZNetView view = FireView(fire);
            // Only the client that owns the fire's network object refills it, so a fire is handled
            // by one client per sweep.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return 0;
            Piece piece = fire.GetComponent<Piece>();
            // Fires spawned by the world rather than built by a player are left alone.
            if (piece == null || !piece.IsPlacedByPlayer())
                return 0;
            // The first time a kind is met here its checkbox is bound with default true.
            if (!Kind(Utils.GetPrefabName(fire.gameObject), piece).Value)
                return 0;
            float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Example: m_maxFuel 10 and refill at 50% means nothing happens while fuel is at 5 or
            // more; at 4.3 the fill goes ahead.
            if (fuel >= fire.m_maxFuel * _refillBelow.Value / 100f && _refillBelow.Value < 100f)
                return 0;
            // Flooring keeps the fire from overfilling: with 10 max and 4.3 held, need is
            // floor(5.7) = 5; at 9.6 held, need is 0 and the next line returns.
            int need = Mathf.FloorToInt(fire.m_maxFuel - fuel);
            if (need < 1)
                return 0;
            var chests = ChestsNear(fire.transform.position);
            if (chests.Count == 0)
                return 0;
            string fuelName = fire.m_fuelItem.m_itemData.m_shared.m_name;
            int moved = 0;
            while (moved < need && StoreRules.TakeOne(chests, item => item.m_shared.m_name == fuelName, out ItemDrop.ItemData _)) moved++;
            if (moved > 0)
                view.InvokeRPC("RPC_AddFuelAmount", (float)moved);
            return moved;
        }

        // One checkbox per kind of fire, bound the first time that kind is seen.
        private static ConfigEntry<bool> Kind(string prefab, Piece piece)
        {
            // A kind is bound at most once; later calls return the cached entry.
            if (Kinds.TryGetValue(prefab, out var kind)) return kind;
            // Falls back to the prefab name when there is no piece or localization is not yet
            // available.
            string name = piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : prefab;
            Fireplace fire = piece != null ? piece.GetComponent<Fireplace>() : null;
            string fuel = fire != null && fire.m_fuelItem != null && Localization.instance != null
                ? Localization.instance.Localize(fire.m_fuelItem.m_itemData.m_shared.m_name).ToLowerInvariant() : "its fuel";
            // The key includes the prefab name, so two pieces with the same display name still get
            // separate entries.
            kind = _instance.Config.Bind("Fires", $"{name} ({prefab})", true, $"{name} takes {fuel} from nearby chests.");
            Kinds[prefab] = kind;
            return kind;
        }

        // A fire that needs fuel: not endless, and with a fuel item.
        private static bool Burns(Fireplace fire) => fire != null && !fire.m_infiniteFuel && fire.m_fuelItem != null;

        // Chests near a fire that this client may use right now, nearest first.
        private static List<Container> ChestsNear(Vector3 at)
        {
            long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
            // Comparing squared distances avoids a square root per chest: a range of 100 becomes
            // 10000.
            float maxDistanceSquared = _range.Value * _range.Value;
            var found = new List<Container>();
            var dists = new Dictionary<Container, float>();
            foreach (var chest in Chests)
            {
                if (chest == null) continue;
                float d2 = (chest.transform.position - at).sqrMagnitude;
                if (d2 > maxDistanceSquared) continue;
                if (StoreRules.CartShipOrGrave(chest)) continue; // a chest that moves, or a grave
                Piece piece = ChestPiece(chest);
                if (piece == null) continue;
                // A private chest is used only by the player who built it; group chests are never
                // used.
                if (chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != playerID) continue;
                if (chest.m_privacy == Container.PrivacySetting.Group) continue;
                ZNetView view = ChestView(chest);
                if (view == null || !view.IsValid() || chest.GetInventory() == null) continue;
                // A chest someone has open, by the shared in-use flag or locally, is skipped.
                if (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || chest.IsInUse()) continue;
                // A chest owned by another client is claimed but skipped this sweep; once the
                // claim holds, the next sweep five seconds later can use it.
                if (!view.IsOwner()) { view.ClaimOwnership(); continue; }
                found.Add(chest);
                dists[chest] = d2;
            }
            // Sorted ascending by squared distance, so Refill empties the closest chests first.
            return found.OrderBy(c => dists[c]).ToList();
        }
    }
}
