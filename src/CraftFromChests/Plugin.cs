/*
 * Main plugin for taking from chests. Awake binds the settings and, once, imports the matching
 * settings of a similar add-on whose config file is present. Start registers with the chest
 * service and patches every module. OnDestroy undoes both on a scene change, but only after Start
 * has run. The modules share a few helpers: Here copies the current settings into the shared rules
 * and refills one reused Area around the player; Own counts what the bag holds. Say and Replaces
 * let a line of ours stand in for the engine's "missing" messages sent in the same frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using ZaltaVio;
using UnityEngine;

namespace CraftFromChests
{
    [BepInPlugin("org.bepinex.plugins.craftfromchests", "Fentetor's Craft from Chests", "1.10.8")]
    public class Plugin : FentetorModule
    {
        /// <summary>Local Craft From Storage Prime's own BepInEx identity.</summary>
        internal const string LcfspGuid = "ExampleModder.valheim.localcraftfromstorageprime";
        /// <summary>
        /// The other add-on's config file name in the config folder; Awake reads it once.
        /// </summary>
        private const string LcfspConfig = "ExampleModder.valheim.localcraftfromstorageprime.cfg";

        /// <summary>
        /// The same flag string TakeCheckbox passes to its box, so the rules use the flag that box
        /// sets.
        /// </summary>
        internal static readonly ChestRules Rules = new ChestRules { BlockFlag = ChestFlags.NoTake };
        /// <summary>
        /// A single Area object, refilled by Here on each call rather than made anew.
        /// </summary>
        internal static readonly ZaltaVio.Chests.Area Area = new ZaltaVio.Chests.Area(Rules);

        internal static ConfigEntry<float> Range; internal static ConfigEntry<bool> Personal, CartsShips,
            Crafting, Building, Stations, ShiftFill, ShowCounts, ShowCheckbox;
        /// <summary>
        /// Set last in Start; OnDestroy does nothing unless it is set, and clears it so teardown
        /// happens once.
        /// </summary>
        internal static bool Running;
        internal static ManualLogSource Log;

        /// <summary>The localplayer's own line and the frame it was said in.</summary>
        private static string _say;
        /// <summary>
        /// -1 matches no frame, so Replaces does nothing before the first Say.
        /// </summary>
        private static int _sayFrame = -1;

        private void Awake()
        {
            StoreRules.BindRules(Config);
            Log = Logger;
            // Accepted only from 5 to 100 metres; the import below clamps to the same range.
            Range = Config.Bind("1 - Chests", "Range (m)", 50f,
                new ConfigDescription("How far from you a chest may be.", new AcceptableValueRange<float>(5f, 100f)));
            Personal = Config.Bind("1 - Chests", "Personal chests", false,
                "Also your own personal (private) chests. Other players' personal chests are never used.");
            CartsShips = Config.Bind("1 - Chests", "Carts and ships", false,
                "Also what lies in carts and in ships' storage.");
            Crafting = Config.Bind("2 - Use chests for", "Crafting", true, "Crafting and upgrading at the stations.");
            Building = Config.Bind("2 - Use chests for", "Building", true,
                "Placing pieces with the hammer, hoe and cultivator.");
            Stations = Config.Bind("2 - Use chests for", "Fires and stations", true,
                "Fuel for fires, torches, braziers and cooking stations; ore, wood, flax, barley, sap and the like " +
                "for smelters, kilns, furnaces, windmills, spinning wheels and eitr refineries; mead base for " +
                "fermenters; what ovens, cooking stations and the frost foundry cook or forge (dough, meat, unforged " +
                "gear). Only when your bag has none.");
            ShiftFill = Config.Bind("2 - Use chests for", "Shift fills up", true,
                "Shift + E on anything that takes fuel (fires, hearths, ovens, the frost foundry, smelters, kilns, ...) " +
                "or ore and the like (smelters, kilns, windmills, spinning wheels, eitr refineries) fills it " +
                "completely: from your bag first, then the chests in range around you.");
            ShowCounts = Config.Bind("3 - Show", "Chest counts", true,
                "The crafting window and the build panel show what your bag and the chests hold together, as a green " +
                "+number above the amount needed.");
            ShowCheckbox = Config.Bind("3 - Show", "Take from it checkbox", true,
                "The \"Crafting\" checkbox in chest windows (where the chest's title was): untick it and nothing " +
                "takes from that chest (crafting, building, filling, the auto stations). Store Nearby still fills it.");

            // Switching over from Local Craft From Storage Prime: pick its settings up once.
            string inherited = Path.Combine(Paths.ConfigPath, LcfspConfig);
            // Imports only when the file exists and FirstTime grants this key, so later starts
            // leave the player's own changes alone.
            if (File.Exists(inherited) && FirstTime("from local craft from storage"))
            {
                FromLocalCraft(inherited);
            }
        }

        private void Start()
        {
            SwitchOffReplaced(LcfspGuid, "Local Craft From Storage Prime");
            // Paired with Release in OnDestroy.
            ZaltaVio.Chests.Use();
            PatchModule(typeof(Linking));
            PatchModule(typeof(Paying));
            PatchModule(typeof(Filling));
            PatchModule(typeof(ChestCounts));
            PatchModule(typeof(TakeCheckbox));
            // Subscribed here and removed in OnDestroy, so only the running plugin reacts to the
            // toggle.
            ShowCheckbox.SettingChanged += TakeCheckbox.SettingChanged;
            Running = true;
        }

        /// <summary>Scene change: the chests are gone, so what was kept about them goes too.</summary>
        private void OnDestroy()
        {
            // Nothing was set up if Start never ran.
            if (!Running)
            {
                return;
            }
            Running = false;
            ShowCheckbox.SettingChanged -= TakeCheckbox.SettingChanged; // a detached plugin's code stays in memory
            ZaltaVio.Chests.Release();
            ChestCounts.Clear();
            TakeCheckbox.Clear();
            Linking.Reset();
            Paying.Reset();
        }

        /// <summary>
        /// Storage near the localplayer, with the current settings.
        /// </summary>
        internal static ZaltaVio.Chests.Area Here()
        {
            // Settings are copied into the shared rules on every call, so a change in the config
            // applies at the next query.
            Rules.Range = Range.Value;
            Rules.Personal = Personal.Value;
            Rules.CartsShips = CartsShips.Value;
            Player player = Player.m_localPlayer;
            // With no local player, the Area comes back as it was last filled.
            if (player != null)
            {
                ZaltaVio.Chests.Near(Area, player.transform.position);
            }
            return Area;
        }

        /// <summary>
        /// What a bag holds of a kind: of one quality when given, and, when asked to match the world level,
        /// only items at the current world level or above.
        /// </summary>
        internal static int Own(Inventory inventory, string name, int quality = -1, bool matchWorldLevel = true)
        {
            int have = 0;
            if (inventory == null)
            {
                return 0;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Example: quality -1 counts every quality and quality 2 only quality-2 stacks;
                // with matchWorldLevel true, items below the current world level are skipped.
                if (item.m_shared.m_name != name || quality >= 0 && item.m_quality != quality
                    || matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
                {
                    continue;
                }
                have += item.m_stack;
            }
            return have;
        }

        /// <summary>A player line; stamped with the frame, so it replaces only that frame's messages.</summary>
        internal static void Say(string text)
        {
            // Stored before the message is sent: the Message prefix runs Replaces on this very
            // line, which leaves it as it is because it equals `_say`.
            _say = text;
            _sayFrame = Time.frameCount;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>Restating: a "missing" message in the same frame as our line becomes that line. Used by the Message patch.</summary>
        internal static bool Replaces(ref string msg)
        {
            // Acts only in the frame of the last Say, and never on our own line or on null.
            if (_sayFrame != Time.frameCount || _say == null || msg == null || msg == _say)
            {
                return false;
            }
            // Lost-a-race lines only.
            if (msg.StartsWith("$msg_missingrequirement") || msg.StartsWith("$msg_outof")
                || msg.StartsWith("$msg_donthaveany") || msg.StartsWith("$msg_noprocessableitems"))
            {
                // Example: in a frame where Say ran, a later message starting with one of these
                // keys shows our line instead; any other message passes unchanged.
                msg = _say;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switching over from Local Craft From Storage Prime once: its switches and its range, where the two
        /// mean the same thing.
        /// </summary>
        private void FromLocalCraft(string path)
        {
            // Keys are stored as "section|key". Example: "Distance = 30" under [02 - Craft from
            // Storage] becomes "02 - Craft from Storage|Distance" → "30".
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Later lines belong to this section until the next bracketed line.
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains(" = "))
                {
                    // Splits at the first " = " and trims both sides; a repeated key keeps its
                    // last value.
                    int cut = line.IndexOf(" = ", StringComparison.Ordinal);
                    values[section + "|" + line.Substring(0, cut).Trim()] = line.Substring(cut + 3).Trim();
                }
            }
            // A present value is on only when it reads "true" in any case; an absent key gives the
            // fallback.
            bool On(string key, bool fallback) =>
                values.TryGetValue(key, out string v) ? v.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;

            // General Enabled off turns crafting, building and stations all off, whatever their
            // own switches say.
            bool enabled = On("01 - General|Enabled", true);
            Crafting.Value = enabled && On("02 - Craft from Storage|Enabled", true);
            Building.Value = enabled && On("03 - Build from Storage|Enabled", true);
            // Stations are on if any of the three refuel switches is on.
            Stations.Value = enabled && (On("04 - Refuel from Storage|Fireplace-class Fuel", true)
                                         || On("04 - Refuel from Storage|Smelter-class Fuel", true)
                                         || On("04 - Refuel from Storage|Smelter-class Ore", true));
            ShowCounts.Value = On("99 - Diagnostics|ShowMaterialQuantities", true);
            // Parsed with the invariant culture, so "30.5" reads the same on any locale; then
            // clamped to 5–100, e.g. 150 becomes 100. An unreadable value leaves Range unchanged.
            if (values.TryGetValue("02 - Craft from Storage|Distance", out string dist)
                && float.TryParse(dist, NumberStyles.Float, CultureInfo.InvariantCulture, out float meters))
            {
                Range.Value = Mathf.Clamp(meters, 5f, 100f);
            }
            if (values.TryGetValue("01 - General|ContainerTypes", out string containers))
            {
                // Matched as lowercase substrings, e.g. "Karve" matches "karve"; both switches are
                // set only when the key exists.
                string set = containers.ToLowerInvariant();
                Personal.Value = set.Contains("personal") || set.Contains("piece_chest_private");
                CartsShips.Value = set.Contains("carts") || set.Contains("ships") || set.Contains("cart")
                                   || set.Contains("karve") || set.Contains("vikingship");
            }
            Logger.LogInfo($"Took over Local Craft From Storage's settings once: range {Range.Value:0} m, " +
                           $"crafting {Crafting.Value}, building {Building.Value}, " +
                           $"fires and stations {Stations.Value}, personal chests {Personal.Value}, carts and ships {CartsShips.Value}.");
        }
    }
}
