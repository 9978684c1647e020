/*
 * Automates the game's processing stations (furnaces, kilns, spinning wheels, eitr refineries,
 * windmills), beehives, bird nests and sap extractors using nearby chests. Awake binds the config
 * and applies the Harmony patches in this class. The Awake postfixes register stations, hives,
 * extractors and containers in static sets and raise their capacity and speed. Every two seconds
 * Update rebuilds the list of owned stations, feeds them input one item per step, tops up fuel,
 * and moves hive and extractor output into chests, retrying 30 s later when no chest takes it.
 * Prefix patches send station output to a chest instead of the ground, hold a station back while
 * no chest has room, and add Shift+E bulk adding.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AutoProcessing
{
  /// <summary>
  /// Most of its state is static, because the Harmony patch methods are static and share the same
  /// sets and config entries with the instance methods Update, Start and Awake.
  /// </summary>
  public class Plugin : FentetorModule
  {
    public const string Guid = "fentetor.valheim.autoprocessing";
    public const string Name = "Fentetor's Auto Processing";
    public const string Version = "1.1.1";

    // The stations: each kind has its own switches, below.
    public enum Kind { Furnace, Kiln, SpinningWheel, EitrRefinery, Windmill, FrostKiln };
    /// <summary>
    /// Fill and Fuel stay null for a kind that has no such switch (see the null arguments passed to
    /// Bind in Awake), so every reader checks for null before reading .Value.
    /// </summary>
    private sealed class Settings
    {
      public ConfigEntry<bool> Fill, Fuel, Empty;
      public ConfigEntry<float> Speed;
      public readonly Dictionary<string, ConfigEntry<int>> Shares = new Dictionary<string, ConfigEntry<int>>(); // grain this station uses up, in %
      public readonly Dictionary<string, int> Budget = new Dictionary<string, int>();                            // how much of each it still turns into flour this pass
    }
    private static ConfigEntry<bool> _enabled, _bulkAdd;
    private static ConfigEntry<bool> _spread;
    private static ConfigEntry<bool> _sapToChest, _sapAtOnce, _sapWhileAway;
    private static ConfigEntry<bool> _fullPower;
    private static ConfigEntry<float> _range;
    private static ConfigEntry<int> _furnaceOre, _furnaceFuel;
    private static ConfigEntry<int> _kilnWood, _frostKilnIce, _machineMultiplier, _windmillMultiplier;
    private static ConfigEntry<int> _honey, _feathers;
    /// <summary>
    /// Awake fills it once with one entry per Kind, so looking up the kind of a classified station
    /// never misses.
    /// </summary>
    private static readonly Dictionary<Kind, Settings> PerKind = new Dictionary<Kind, Settings>();
    /// <summary>
    /// Every station that Classify accepts is added here on wake. Update removes destroyed ones,
    /// and Spawn, WaitForChests and AddOre use this as the test for "one of ours".
    /// </summary>
    private static readonly Dictionary<Smelter, Kind> Stations = new Dictionary<Smelter, Kind>();
    private static readonly HashSet<Container> Chests = new HashSet<Container>();
    /// <summary>
    /// A reused buffer, because entries cannot be removed from Stations while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<Smelter> Dead = new List<Smelter>();

    /// <summary>
    /// FieldRefAccess gives read and write access to a private field by name. AddOre writes through
    /// AddedOreTime, so the assignment changes the station itself.
    /// </summary>
    private static readonly AccessTools.FieldRef<Smelter, ZNetView> StationView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Smelter, EffectList> ProduceEffects = AccessTools.FieldRefAccess<Smelter, EffectList>("m_produceEffects");
    private static readonly AccessTools.FieldRef<Smelter, float> AddedOreTime = AccessTools.FieldRefAccess<Smelter, float>("m_addedOreTime");
    /// <summary>
    /// A delegate bound to the station's private SetAnimation method, called directly instead of
    /// through reflection on each use.
    /// </summary>
    private static readonly Action<Smelter, bool> SetAnimation = AccessTools.MethodDelegate<Action<Smelter, bool>>(AccessTools.Method(typeof(Smelter), "SetAnimation"));
    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");

    // Beehives, bird nests and the like: they stop making honey and feathers when they are full, and they only work
    // in the Meadows, Black Forest and Plains. This puts the honey in a chest, leaving the level at zero, and lifts those two limits.
    private static readonly HashSet<Beehive> Hives = new HashSet<Beehive>();
    private sealed class HiveSettings
    {
      /// <summary>
      /// ToChest is read by StoreHoney, Timer by the hover postfix, and the others only in
      /// BeehiveAwake, so changing those needs a restart.
      /// </summary>
      public ConfigEntry<bool> ToChest, AnyBiome, NoRoomNeeded, Timer;
      public ConfigEntry<float> Range, Speed;
      public ConfigEntry<int> Capacity;
    }
    /// <summary>
    /// One settings set per config section. For decides which one a given hive uses.
    /// </summary>
    private static HiveSettings _bees, _nests;
    private static readonly AccessTools.FieldRef<Beehive, ZNetView> HiveView = AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");

    // Sap extractors, over an ancient root: what they make goes into a chest like everything else. A root stops at its
    // max level, so what it would have made while you were away is counted too.
    private static readonly HashSet<SapCollector> SapExtractors = new HashSet<SapCollector>();
    private static readonly AccessTools.FieldRef<SapCollector, ZNetView> ExtractorView = AccessTools.FieldRefAccess<SapCollector, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> ExtractorRoot = AccessTools.FieldRefAccess<SapCollector, ResourceRoot>("m_root");
    private static readonly AccessTools.FieldRef<ResourceRoot, ZNetView> RootView = AccessTools.FieldRefAccess<ResourceRoot, ZNetView>("m_nview");
    /// <summary>
    /// A float kept on the root's synced data: RootCatchUp adds to it, and TakeRootSap draws it
    /// down as that sap goes into a chest.
    /// </summary>
    private const string SapAwayKey = "fentetor_sap_away";
    private const float SapAwayMax = 5000f; // a cap: leaving an extractor unclaimed does not collect forever

    // Station, extractor and hive output waiting for chest space, instead of dropping on the ground.
    private static readonly Dictionary<UnityEngine.Object, float> RetryAt = new Dictionary<UnityEngine.Object, float>();
    /// <summary>
    /// In seconds, added to Time.time to get the time stored in RetryAt.
    /// </summary>
    private const float RetryDelay = 30f;

    // A station this client owns, with the settings of its kind.
    private sealed class Feed
    {
      public Smelter Station;
      public ZNetView View;
      public Settings Settings;
      public List<Container> Chests;                 // the chests this station may use, found here and reused below
      /// <summary>
      /// Read from the synced object on every access instead of cached, so it reflects each item
      /// added to the queue.
      /// </summary>
      public int Queued => View.GetZDO().GetInt(ZDOVars.s_queued, 0);
      /// <summary>
      /// False for every kind that has no fill switch, and also false once the queue reaches the
      /// station's (raised) capacity.
      /// </summary>
      public bool Hungry => Settings.Fill != null && Settings.Fill.Value && Queued < Station.m_maxOre;
    }
    /// <summary>
    /// Rebuilt from scratch in each Update pass; PlanShares, FillStations and the fuel loop all
    /// work from it.
    /// </summary>
    private static readonly List<Feed> Feeds = new List<Feed>();
    /// <summary>
    /// The work list FillStations empties; a feed leaves it once it is full, finds no input, or
    /// throws.
    /// </summary>
    private static readonly List<Feed> Hungry = new List<Feed>();

    /// <summary>
    /// Counts down by frame time; when it reaches zero a pass runs and it is reset to 2 seconds.
    /// </summary>
    private float _timer;

    // With HoneyPlease installed, beehives are left to it, since it would do this as well.
    private const string HoneyPleaseGuid = "ExampleModder.HoneyPlease";
    /// <summary>
    /// A lookup in the table of loaded plugins, done on every use instead of being stored.
    /// </summary>
    private static bool HoneyPleaseInstalled => Chainloader.PluginInfos.ContainsKey(HoneyPleaseGuid);

    private static ManualLogSource _log;
    /// <summary>
    /// The Time.time before which the "it drops" message is not logged again, giving at most one
    /// such message a minute.
    /// </summary>
    private static float _nextDropLog;

    /// <summary>
    /// The order matters. MigrateConfig runs before any Bind, so that values from a copied file are
    /// loaded before the entries read them. TakeWindmillSettings needs the windmill entries to
    /// exist. PatchModule comes last, after every entry the patches read has been bound.
    /// </summary>
    private void Awake()
    {
      _log = Logger;
      // True when no config file for this plugin existed before this start.
      bool fresh = MigrateConfig();
      StoreRules.BindRules(Config);

      _enabled = Config.Bind("1 - General", "Automation enabled", true,
        "Stations fill themselves and store what they make, using the chests near them. Off = only the capacity, speed and Shift+E changes.");
      _range = Config.Bind("1 - General", "Chest range (m)", 10f, new ConfigDescription(
        "Chests up to this many meters from a station are used.",
        new AcceptableValueRange<float>(1f, 30f)));
      _bulkAdd = Config.Bind("1 - General", "Shift+E adds max", true,
        "Hold Shift while adding something (ore, coal, barley, ...) to put in as much as fits from your inventory.");
      _spread = Config.Bind("1 - General", "Spread input evenly", true,
        "Stations near the same chests share what is in them: the station with the shortest queue gets the next item, so they all work at once (many windmills, say) instead of the first one filling up while the others wait. Off = each station fills up in turn.");

      _furnaceOre = Config.Bind("2 - Capacity", "Furnace max ore", 50, new ConfigDescription(
        "How much ore a smelter or blast furnace holds (normal 10). Needs a restart.",
        new AcceptableValueRange<int>(1, 500)));
      _furnaceFuel = Config.Bind("2 - Capacity", "Furnace max fuel", 100, new ConfigDescription(
        "How much coal a smelter or blast furnace holds (normal 20). Needs a restart.",
        new AcceptableValueRange<int>(1, 500)));
      _kilnWood = Config.Bind("2 - Capacity", "Kiln max wood", 100, new ConfigDescription(
        "How much wood a charcoal kiln holds (normal 25). Needs a restart.",
        new AcceptableValueRange<int>(1, 500)));
      _frostKilnIce = Config.Bind("2 - Capacity", "Frigid kiln max ice", 100, new ConfigDescription(
        "How much ice a frigid kiln holds (normal 25). Needs a restart.",
        new AcceptableValueRange<int>(5, 500)));
      _machineMultiplier = Config.Bind("2 - Capacity", "Spinning wheel and refinery multiplier", 2, new ConfigDescription(
        "How much a spinning wheel and eitr refinery hold, times this (1 = normal). Needs a restart.",
        new AcceptableValueRange<int>(1, 10)));
      _windmillMultiplier = Config.Bind("2 - Capacity", "Windmill multiplier", 2, new ConfigDescription(
        "How much grain a windmill holds, times this (1 = normal 50). Needs a restart.",
        new AcceptableValueRange<int>(1, 10)));
      _honey = Config.Bind("2 - Capacity", "Beehive max honey", 50, new ConfigDescription(
        "How much honey a beehive holds before you collect it (normal 4). Needs a restart.",
        new AcceptableValueRange<int>(1, 500)));
      _feathers = Config.Bind("2 - Capacity", "Bird nest max feathers", 50, new ConfigDescription(
        "How many feathers a birds' nest holds before you collect them (normal 4). Needs a restart.",
        new AcceptableValueRange<int>(1, 500)));

      // Arguments: default speed, then the Fill and Fuel defaults (null means the kind gets no
      // such switch), the Output default, and names used only in the descriptions. The kiln has no
      // fuel switch, and the frigid kiln has no fill switch because its ice is counted as fuel.
      PerKind[Kind.Furnace] = Bind("3 - Furnaces", 1f, true, true, true, "Ore and scrap", "Coal", "metal");
      PerKind[Kind.Kiln] = Bind("4 - Charcoal kiln", 2f, false, null, true, "Wood", null, "coal");
      PerKind[Kind.FrostKiln] = Bind("4 - Frigid kiln", 1f, null, true, true, null, "Ice", "liquid frost");
      PerKind[Kind.SpinningWheel] = Bind("5 - Spinning wheel", 1f, true, null, true, "Flax", null, "linen thread");
      PerKind[Kind.EitrRefinery] = Bind("6 - Eitr refinery", 1f, true, true, true, "Soft tissue", "Sap", "eitr");
      PerKind[Kind.Windmill] = Bind("7 - Windmill", 1f, true, null, true, "Grain (barley, oat seeds, oats)", null, "flour");

      // And what share of each of those it uses up. Barley is all used by default; oat seeds are kept for planting
      // and oats for cooking, so only part of them is used.
      BindShare(Kind.Windmill, "7 - Windmill", "Barley into flour (%)", "Barley", "barley", "barley flour", "keep it all to plant", 100);
      BindShare(Kind.Windmill, "7 - Windmill", "Oat seeds into oats (%)", "OatSeeds", "oat seeds", "oats (and the oat flour made from them)", "keep them all to plant", 50);
      BindShare(Kind.Windmill, "7 - Windmill", "Oats into flour (%)", "Oat", "oats", "oat flour", "keep them all, e.g. for oat milk and oatmeal", 10);

      _fullPower = Config.Bind("7 - Windmill", "Ignore wind and cover", false,
        "Windmills make flour at full power, whatever the wind and whatever stands around them. Off = the game's rule: less in a light wind and when they are sheltered. The blades keep following the real wind either way.");
      _sapToChest = Config.Bind("8 - Sap extractor", "Output to chest", true,
        "The sap goes into a nearby chest: one that already has sap, otherwise the nearest one with room. Off = you collect it by hand.");
      _sapAtOnce = Config.Bind("8 - Sap extractor", "Take root sap at once", true,
        "When you get there, the sap an ancient root saved up while you were away goes into the chest right away (a stack per few seconds), instead of the extractor pulling 1 per minute. Needs Output to chest.");
      _sapWhileAway = Config.Bind("8 - Sap extractor", "Count sap while away", true,
        "A root stops at 50 sap (about 5.5 hours). On: what it would have made after that while you were away is counted too and goes into the chest when you get there, as if you had stayed (about 9 sap per hour per root). Only for roots with an extractor.");

      _bees = BindHives("9 - Beehives", "beehive", "beehives", "honey", "honey", _honey);
      _nests = BindHives("9 - Bird nests", "birds' nest", "birds' nests", "feathers", "feather", _feathers);

      // Only on a fresh config, so that later edits to this config are not overwritten by the old
      // windmill file on every start.
      if (fresh) TakeWindmillSettings();
      PatchModule(typeof(Plugin));
    }

    /// <summary>
    /// Both hive kinds get the same keys under their own section. Capacity is not bound here; it is
    /// the entry already bound in "2 - Capacity" and is only stored for BeehiveAwake.
    /// </summary>
    private HiveSettings BindHives(string section, string one, string many, string product, string single, ConfigEntry<int> capacity)
    {
      HiveSettings s = new HiveSettings();
      s.Capacity = capacity;
      s.ToChest = Config.Bind(section, "Output to chest", true,
        "Puts the " + product + " into a nearby chest: one that already has " + product + ", otherwise the nearest one with room. Off = you collect it by hand.");
      s.Range = Config.Bind(section, "Chest range (m)", 20f, new ConfigDescription(
        "Chests up to this many meters from a " + one + " are used (" + many + " often stand a bit away from the house).",
        new AcceptableValueRange<float>(1f, 40f)));
      s.Speed = Config.Bind(section, "Speed multiplier", 2f, new ConfigDescription(
        "How fast " + many + " make " + product + ": 2 = twice as fast (one every 10 minutes instead of 20), 1 = normal. Needs a restart.",
        new AcceptableValueRange<float>(0.25f, 10f)));
      // Capitalizes only the first letter of the plural, so "beehives" reads "Beehives" at the
      // start of the sentence.
      s.AnyBiome = Config.Bind(section, "Works in any biome", true,
        char.ToUpper(many[0]) + many.Substring(1) + " work in every biome (normally only in the Meadows, Black Forest and Plains). Needs a restart.");
      s.NoRoomNeeded = Config.Bind(section, "No room needed", true,
        char.ToUpper(many[0]) + many.Substring(1) + " also work when they are built in or closed in (normally they need open space). Lighter too: the game no longer checks the space around each one every 10 seconds. Needs a restart.");
      s.Timer = Config.Bind(section, "Show time to next", true,
        "Aiming at a " + one + " shows when the next " + single + " is ready.");
      return s;
    }

    /// <summary>
    /// With a null fill or fuel the entry stays null and no key is written for it. The fuel
    /// description changes with input being null, since such a station has nothing queued to
    /// measure fuel against.
    /// </summary>
    private Settings Bind(string section, float speed, bool? fill, bool? fuel, bool empty, string input, string fuelName, string output)
    {
      return new Settings
      {
        Speed = Config.Bind(section, "Speed multiplier", speed, new ConfigDescription(
          "How fast this station works: 2 = twice as fast, 1 = normal. Needs a restart.",
          new AcceptableValueRange<float>(0.25f, 10f))),
        Fill = fill == null ? null : Config.Bind(section, "Fill from chests", fill.Value,
          input + " is topped up from nearby chests." + (section.Contains("Charcoal") ? " Off by default: it would also burn your building wood." : "")),
        Fuel = fuel == null ? null : Config.Bind(section, "Fuel from chests", fuel.Value,
          input == null ? fuelName + " is added from nearby chests, keeping the station full."
                        : fuelName + " is added from nearby chests, as much as the queued " + input.ToLowerInvariant() + " needs."),
        Empty = Config.Bind(section, "Output to chest", empty,
          "The " + output + " goes into a nearby chest: one that already has it, otherwise the nearest one with room. Off = it drops on the ground.")
      };
    }

    // How much of a grain the windmill may turn into flour, in percent (100 = all of it, 0 = none).
    // A default other than 100 is applied once to a config that still holds 100.
    private void BindShare(Kind kind, string section, string key, string prefab, string what, string product, string none, int share)
    {
      // The chained assignment binds the entry and stores it in the kind's Shares under the prefab
      // name in one step.
      ConfigEntry<int> e = PerKind[kind].Shares[prefab] = Config.Bind(section, key, share, new ConfigDescription(
        "How much of the " + what + " in the chests near it the windmill turns into " + product + ". 100 = all of it, 50 = until there is as much " + product + " as " + what + " left, 0 = none (" + none + "). What the windmills already hold counts too. Adding by hand and Shift+E are not affected.",
        new AcceptableValueRange<int>(0, 100)));
      // A default other than 100 overwrites the value only when FirstTime reports this key for the
      // first time and the entry still holds 100. A value the user already changed is kept, and
      // the overwrite does not repeat on later starts.
      if (share != 100 && FirstTime(prefab + " share " + share) && e.Value == 100) e.Value = share;
    }

    // Whether an item may be taken as input: it has no budget, or some of its budget is left.
    private static bool InputAllowed(Settings settings, string prefab)
    {
      // A prefab with no budget entry (not in Shares, or its share at 100) is never limited. One
      // with an entry of 0 or less is refused until the next pass plans again.
      return !settings.Budget.TryGetValue(prefab, out int left) || left > 0;
    }

    // Works out, per grain with a share below 100, how much of it the stations of this kind may still take: the share
    // of all that grain and what was made from it, in the chests near them and in their queues, minus what is already made or queued.
    private static void PlanShares(Settings settings)
    {
      // Example, with a 50% share for oat seeds: the chests hold 30 oat seeds and 10 oats, and the
      // queues hold 4 oat seeds. That gives grain = 30 and flour = 10 + 4 = 14, so the budget is
      // floor(0.5 × 44) − 14 = 8 more seeds this pass.
      settings.Budget.Clear();
      Smelter station = null;
      HashSet<Container> near = new HashSet<Container>();
      foreach (Feed feed in Feeds)
      {
        if (feed.Settings != settings) continue;
        // The conversions of the first matching station stand for the whole kind when MadeFrom is
        // called below.
        station = station ?? feed.Station;
        // The list is stored on the feed, so TakeInput and AddFuel reuse it in the same pass.
        // Feeds are rebuilt each pass, so it is found anew every two seconds.
        feed.Chests = feed.Chests ?? UsableChests(feed.Station.transform.position);
        // A set, so a chest near several stations is counted only once.
        foreach (Container c in feed.Chests) near.Add(c);
      }
      // With no owned station of this kind, Budget stays empty and InputAllowed lets every input
      // through.
      if (station == null) return;

      foreach (KeyValuePair<string, ConfigEntry<int>> e in settings.Shares)
      {
        // Shares at 100 get no budget entry at all, so that grain is taken without limit.
        if (e.Value.Value >= 100) continue;
        string prefab = e.Key;
        HashSet<string> used = MadeFrom(station, prefab);
        int grain = 0, flour = 0;
        foreach (Container c in near)
          foreach (ItemDrop.ItemData i in c.GetInventory().GetAllItems())
          {
            string name = i.m_dropPrefab != null ? i.m_dropPrefab.name : null;
            if (name == prefab) grain += i.m_stack;
            else if (name != null && used.Contains(name)) flour += i.m_stack;
          }
        // What the stations hold queued counts as already used.
        foreach (Feed feed in Feeds)
        {
          if (feed.Settings != settings) continue;
          ZDO z = feed.View.GetZDO();
          int queued = z.GetInt(ZDOVars.s_queued, 0);
          // The queue is stored as strings item0 to item(queued−1) on the station's synced data;
          // each one counts toward flour, whether it is the grain itself or something made from
          // it.
          for (int i = 0; i < queued; i++)
          {
            string item = z.GetString("item" + i, "");
            if (item == prefab) flour++;                      // the grain itself, queued
            else if (used.Contains(item)) flour++;            // something made from it, queued
          }
        }
        // The Max keeps the budget at zero when more has already been made or queued than the
        // share allows, instead of going negative.
        settings.Budget[prefab] = Mathf.Max(0, Mathf.FloorToInt(e.Value.Value / 100f * (grain + flour)) - flour);
      }
    }

    // Everything an input turns into through the station's conversions, the input itself left out.
    private static HashSet<string> MadeFrom(Smelter station, string input)
    {
      // A breadth-first walk over the conversion table, for example from oat seeds to oats and
      // then to oat flour. all.Add returns false for a name already seen, so a conversion loop
      // cannot make the walk run forever.
      HashSet<string> all = new HashSet<string>();
      Queue<string> queue = new Queue<string>();
      queue.Enqueue(input);
      while (queue.Count > 0)
      {
        string name = queue.Dequeue();
        foreach (Smelter.ItemConversion c in station.m_conversion)
          if (c.m_from != null && c.m_to != null && c.m_from.gameObject.name == name && all.Add(c.m_to.gameObject.name))
            queue.Enqueue(c.m_to.gameObject.name);
      }
      // Removed in case a chain of conversions leads back to the input, which must not count as
      // something made from itself.
      all.Remove(input);
      return all;
    }

    // On the first start, the settings of the earlier smelter mod are copied over. Returns whether the config is new.
    private bool MigrateConfig()
    {
      // An existing config means this is not a first start, so nothing is copied and the earlier
      // mod's file is ignored.
      if (File.Exists(Config.ConfigFilePath)) return false;
      string old = Path.Combine(Paths.ConfigPath, "sampleauthor.valheim.autosmelter.cfg");
      // Copied and then reloaded before any Bind runs, so the bound entries pick up the copied
      // values instead of their defaults.
      if (File.Exists(old)) { File.Copy(old, Config.ConfigFilePath); Config.Reload(); }
      return true;
    }
    private void TakeWindmillSettings()
    {
      string old = Path.Combine(Paths.ConfigPath, "sampleauthor.valheim.autowindmill.cfg");
      if (!File.Exists(old)) return;
      // SaveOnConfigSet is off, so binding keys here reads the old file without writing it back.
      ConfigFile windmillConfig = new ConfigFile(old, false) { SaveOnConfigSet = false };
      Settings settings = PerKind[Kind.Windmill];
      // Where the old file lacks a key, the default given to Bind is what gets copied.
      _windmillMultiplier.Value = windmillConfig.Bind("Windmill", "Capacity multiplier", 2).Value;
      settings.Speed.Value = windmillConfig.Bind("Windmill", "Speed multiplier", 1f).Value;
      settings.Fill.Value = windmillConfig.Bind("General", "Fill from chests", true).Value;
      settings.Empty.Value = windmillConfig.Bind("General", "Store flour in chest", true).Value;
    }

    // Which kind of station this is, from its prefab name; null for the ones left alone.
    private static Kind? Classify(Smelter s)
    {
      // The checks run in order. Windmills are detected by component and siege machines are
      // excluded first; then the root object's prefab name, lowercased, is matched.
      // "piece_frostkiln" is matched before the generic "kiln" exclusion below. Any other smelter
      // that has a fuel item and both capacities above zero falls through to the furnace settings.
      if (s.m_windmill != null || s.GetComponentInParent<Windmill>() != null) return Kind.Windmill;
      if (s.GetComponentInParent<SiegeMachine>() != null) return null; // same mechanism, no chest
      string name = Utils.GetPrefabName(s.transform.root.gameObject).ToLowerInvariant();
      if (name == "charcoal_kiln") return Kind.Kiln;
      if (name == "piece_frostkiln") return Kind.FrostKiln;
      if (name == "piece_spinningwheel") return Kind.SpinningWheel;
      if (name == "eitrrefinery") return Kind.EitrRefinery;
      if (name == "smelter" || name == "blastfurnace") return Kind.Furnace;
      if (name.Contains("bathtub") || name.Contains("kiln") || name.StartsWith("dev")) return null; // not ours
      if (s.m_fuelItem == null || s.m_maxFuel <= 0 || s.m_maxOre <= 0) return null;
      return Kind.Furnace;
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    [HarmonyPostfix]
    private static void SmelterAwake(Smelter __instance)
    {
      // Capacities and speed are set once, when the station wakes, which is why these settings
      // need a restart. A station Classify rejects is neither registered nor changed.
      Kind? kind = Classify(__instance);
      if (kind == null) return;
      Stations[__instance] = (Kind)kind;

      switch ((Kind)kind)
      {
        case Kind.Furnace:
          __instance.m_maxOre = _furnaceOre.Value;
          __instance.m_maxFuel = _furnaceFuel.Value;
          break;
        case Kind.Kiln:
          __instance.m_maxOre = _kilnWood.Value;
          break;
        case Kind.FrostKiln:
          // Only a frigid kiln that has fuel capacity is changed; its ice is the fuel here.
          if (__instance.m_maxFuel > 0) __instance.m_maxFuel = _frostKilnIce.Value;
          break;
        case Kind.Windmill:
          // A multiplier, unlike the furnace and kiln values that replace the capacity: for
          // example 50 × 2 = 100 grain.
          __instance.m_maxOre *= _windmillMultiplier.Value;
          break;
        default:
          __instance.m_maxOre *= _machineMultiplier.Value;
          if (__instance.m_fuelItem != null && __instance.m_maxFuel > 0) __instance.m_maxFuel *= _machineMultiplier.Value;
          break;
      }
      float speed = PerKind[(Kind)kind].Speed.Value;
      // Dividing the seconds per product speeds the station up: with speed 2, a 30-second product
      // takes 15 seconds.
      if (speed > 0 && __instance.m_secPerProduct > 0) __instance.m_secPerProduct /= speed;
    }

    // All plugins are loaded by now, so HoneyPlease can be looked up.
    private void Start()
    {
      // Only warns and reports; while the other mod is found, the hive patches and StoreHoney skip
      // their work.
      if (!HoneyPleaseInstalled) return;
      Logger.LogWarning("HoneyPlease is installed, so beehives are left to it. Remove HoneyPlease: Auto Processing does its job now (9 - Beehives).");
      ReportReplacedMod("HoneyPlease (now in Auto Processing)");
    }

    // Capacity, speed, biome and cover of a beehive or nest, set as it wakes.
    [HarmonyPatch(typeof(Beehive), "Awake")]
    [HarmonyPostfix]
    private static void BeehiveAwake(Beehive __instance)
    {
      // With HoneyPlease installed, beehives are left to it.
      if (HoneyPleaseInstalled) return;
      // Registered before the settings apply, so StoreHoney can find the hive later.
      Hives.Add(__instance);
      HiveSettings settings = For(__instance);
      __instance.m_maxHoney = settings.Capacity.Value;
      if (settings.Speed.Value > 0) __instance.m_secPerUnit /= settings.Speed.Value;
      // −1 sets every bit of the biome flags, so whatever biome the hive stands in matches.
      if (settings.AnyBiome.Value) __instance.m_biome = (Heightmap.Biome)(-1);
      if (settings.NoRoomNeeded.Value) __instance.m_maxCover = 0;
    }

    // Extraction done here: the whole level becomes stacks of the item at the spawn point.
    [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
    [HarmonyPrefix]
    private static bool Extract(Beehive __instance)
    {
      // Returning true lets the game's own extraction run, as it does for non-owners and for hives
      // without an item or spawn point.
      if (HoneyPleaseInstalled || __instance.m_honeyItem == null || __instance.m_spawnPoint == null) return true;
      ZNetView nview = HiveView(__instance);
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
      ZDO z = nview.GetZDO();
      int level = z.GetInt(ZDOVars.s_level, 0);
      // An empty hive on the owner skips the game's method and spawns nothing.
      if (level <= 0) return false;

      __instance.m_spawnEffect.Create(__instance.m_spawnPoint.position, Quaternion.identity);
      // The level is scaled through the game's drop scaling for one unit and then multiplied, so
      // each unit of level scales the same way.
      int total = level * Game.instance.ScaleDrops(__instance.m_honeyItem.m_itemData, 1);
      int max = Mathf.Max(1, __instance.m_honeyItem.m_itemData.m_shared.m_maxStackSize);
      // Splits the total into stacks of at most the item's stack size, each raised 0.25 m above
      // the last: for example 120 honey with stacks of 50 gives 50, 50 and 20.
      for (int spawned = 0; total > 0; spawned++)
      {
        int amount = Mathf.Min(total, max);
        Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.3f;
        Vector3 pos = __instance.m_spawnPoint.position + new Vector3(offset.x, 0.25f * spawned, offset.y);
        // The ?. lets a prefab without an ItemDrop still spawn, just without its stack set.
        Instantiate(__instance.m_honeyItem, pos, Quaternion.identity).GetComponent<ItemDrop>()?.SetStack(amount);
        total -= amount;
      }
      // The level is cleared only after all the stacks exist.
      z.Set(ZDOVars.s_level, 0);
      return false;
    }

    /// <summary>
    /// A hive counts as a nest when its name contains "birdnest" or its item is the feathers item;
    /// everything else uses the beehive settings.
    /// </summary>
    private static HiveSettings For(Beehive hive)
    {
      return hive.name.IndexOf("birdnest", StringComparison.OrdinalIgnoreCase) >= 0 ||
             hive.m_honeyItem?.m_itemData?.m_shared?.m_name == "$item_feathers" ? _nests : _bees;
    }

    // Shows when the next unit is ready, or that the hive is full.
    [HarmonyPatch(typeof(Beehive), "GetHoverText")]
    [HarmonyPostfix]
    private static void BeehiveHover(Beehive __instance, ref string __result)
    {
      // Shown only with the timer on, a non-empty game text, and access to the area the hive
      // stands in.
      if (HoneyPleaseInstalled || !For(__instance).Timer.Value || string.IsNullOrEmpty(__result) || ZNet.instance == null) return;
      ZNetView nview = HiveView(__instance);
      if (nview == null || !nview.IsValid() || !PrivateArea.CheckAccess(__instance.transform.position)) return;
      ZDO z = nview.GetZDO();
      string name = __instance.m_honeyItem != null ? Localization.instance.Localize(__instance.m_honeyItem.m_itemData.m_shared.m_name).ToLowerInvariant() : "output";
      if (z.GetInt(ZDOVars.s_level, 0) >= __instance.m_maxHoney)
      {
        __result += "\n<color=orange>Full: empty it to keep making " + name + "</color>";
        return;
      }
      long now = ZNet.instance.GetTime().Ticks;
      // Seconds since the hive last wrote its time, converted from ticks; if no time was stored,
      // the fallback of now gives 0.
      double away = (now - z.GetLong(ZDOVars.s_lastTime, now)) / (double)TimeSpan.TicksPerSecond;
      // Outside 0 to 30 s the stored progress is too old to count down from, so no time is shown.
      if (away < 0 || away > 30) return; // the last update is out of date
      // Example: 600 s per unit, 450 s of progress, last updated 10 s ago gives 140 s, shown as
      // 2:20. A negative result is clamped to 0.
      double left = __instance.m_secPerUnit - z.GetFloat(ZDOVars.s_product, 0) - away;
      __result += "\nNext " + name + " in <color=yellow>" + FormatTime(Math.Max(0, left)) + "</color>";
    }

    private static string FormatTime(double seconds)
    {
      TimeSpan t = TimeSpan.FromSeconds(seconds);
      // Hours are shown only from one hour up: 3725 s becomes "1:02:05", and 140 s becomes "2:20".
      return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    [HarmonyPatch(typeof(SapCollector), "Awake")]
    [HarmonyPostfix]
    private static void ExtractorAwake(SapCollector __instance)
    {
      // Needed by HasExtractor and StoreSap; destroyed entries are dropped in StoreSap.
      SapExtractors.Add(__instance);
    }

    // Before the root's own update: what it would have made above its cap since the last update is saved on it.
    [HarmonyPatch(typeof(ResourceRoot), "UpdateTick")]
    [HarmonyPrefix]
    private static void RootCatchUp(ResourceRoot __instance)
    {
      // As a prefix, it reads the last stored time before the root's own update writes the new
      // one, so the gap since then is still visible.
      if (!_enabled.Value || !_sapWhileAway.Value) return;
      ZNetView nview = RootView(__instance);
      if (nview == null || !nview.IsValid() || !nview.IsOwner() || !HasExtractor(__instance)) return;
      ZDO z = nview.GetZDO();
      long now = ZNet.instance.GetTime().Ticks;
      double away = (now - z.GetLong(ZDOVars.s_lastTime, now)) / (double)TimeSpan.TicksPerSecond;
      if (away <= 0) return;
      // How far the regrowth over the gap would pass the cap: a level of 48, regen of 0.01 per
      // second and 1000 s away give 48 + 10 − 50 = 8 saved. The running total is capped at
      // SapAwayMax.
      float above = __instance.GetLevel() + (float)(__instance.m_regenPerSec * away) - __instance.m_maxLevel;
      if (above > 0) z.Set(SapAwayKey, Mathf.Min(SapAwayMax, z.GetFloat(SapAwayKey, 0) + above));
    }

    /// <summary>
    /// A scan of every known extractor; it matches one attached to this root, or an unattached one
    /// within 30 m that is of a kind that must connect to a root.
    /// </summary>
    private static bool HasExtractor(ResourceRoot root)
    {
      foreach (SapCollector e in SapExtractors)
      {
        if (e == null) continue;
        ResourceRoot r = ExtractorRoot(e);
        if (r == root) return true;
        // Not connected yet: one close enough counts.
        if (r == null && e.m_mustConnectTo != null && (e.transform.position - root.transform.position).sqrMagnitude < 30f * 30f)
          return true;
      }
      return false;
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPostfix]
    private static void ChestAwake(Container __instance)
    {
      // Every container is registered; UsableChests filters them at use, and Update drops
      // destroyed ones.
      Chests.Add(__instance);
    }

    private static bool ShiftHeld()
    {
      return ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
    }

    // With Shift held, add everything that fits instead of one item per use.
    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    [HarmonyPrefix]
    private static bool AddOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
      // Returning true leaves the game's own one-item add in place: Shift not held, the setting
      // off, no user, or a station this plugin does not handle.
      if (!_bulkAdd.Value || user == null || !ShiftHeld() || !Stations.ContainsKey(__instance)) return true;
      ZNetView nview = StationView(__instance);
      Inventory inv = user.GetInventory();
      // When called without an item, takes the first inventory item that matches a conversion
      // input, found by its shared name.
      if (item == null) item = __instance.m_conversion.Where(c => c.m_from != null).Select(c => inv.GetItem(c.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);
      // The item must be an input of one of this station's conversions, matched by prefab name;
      // otherwise the game handles it.
      if (item == null || item.m_dropPrefab == null || !__instance.m_conversion.Any(c => c.m_from != null && c.m_from.gameObject.name == item.m_dropPrefab.name)) return true;

      int space = __instance.m_maxOre - nview.GetZDO().GetInt(ZDOVars.s_queued, 0);
      int have = inv.CountItems(item.m_shared.m_name);
      // Example: capacity 50, 12 queued, 80 copper carried gives 38 added.
      int n = Mathf.Min(space, have);
      if (n <= 0) return true;

      string ore = item.m_dropPrefab.name;
      bool cheated = item.m_cheated;
      // Removed by shared name, so the count may come from several stacks.
      inv.RemoveItem(item.m_shared.m_name, n);
      // One RPC per item, since the game's RPC adds a single item to the queue.
      for (int i = 0; i < n; i++) nview.InvokeRPC("RPC_AddOre", ore, cheated);
      // Mirrors the game's own add feedback: the add time and, where the station has one, the add
      // animation.
      AddedOreTime(__instance) = Time.time;
      if (__instance.m_addOreAnimationDuration > 0) SetAnimation(__instance, true);
      user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name + " x" + n);
      // __result reports success to the caller, and returning false skips the game's method.
      __result = true;
      return false;
    }

    [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
    [HarmonyPrefix]
    private static bool AddFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
      if (!_bulkAdd.Value || user == null || !ShiftHeld() || __instance.m_fuelItem == null || !Stations.ContainsKey(__instance)) return true;
      string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
      // Another item offered as fuel is left to the game's own handling.
      if (item != null && item.m_shared.m_name != fuel) return true;

      ZNetView nview = StationView(__instance);
      // The stored fuel is a float rounded up, so a partly used unit counts as full: capacity 100
      // with 37.4 stored leaves room for 62.
      int space = __instance.m_maxFuel - Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0));
      int n = Mathf.Min(space, user.GetInventory().CountItems(fuel));
      if (n <= 0) return true;

      user.GetInventory().RemoveItem(fuel, n);
      for (int i = 0; i < n; i++) nview.InvokeRPC("RPC_AddFuel");
      user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel + " x" + n);
      __result = true;
      return false;
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    [HarmonyPostfix]
    private static void HoverOre(Smelter __instance, ref string __result)
    {
      // Appends the same Shift hint to both hover texts through Hint.
      __result = Hint(__instance, __result);
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    [HarmonyPostfix]
    private static void HoverFuel(Smelter __instance, ref string __result)
    {
      __result = Hint(__instance, __result);
    }

    private static string Hint(Smelter s, string text)
    {
      // Only when bulk adding is on and the station is one of ours, so other smelters show the
      // game's text unchanged.
      if (!_bulkAdd.Value || string.IsNullOrEmpty(text) || !Stations.ContainsKey(s)) return text;
      return text + Localization.instance.Localize("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Add max");
    }

    // Holds back a station that stores its output while no chest near it has room, so what it makes does not drop.
    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    [HarmonyPrefix]
    private static bool WaitForChests(Smelter __instance)
    {
      // Returning false skips the game's update for this tick, so nothing is made. It applies only
      // to owned stations of ours whose output goes to chests, and only while ChestWait.ShouldWait
      // reports true for the chest range.
      if (!_enabled.Value || !Stations.TryGetValue(__instance, out Kind kind) || !PerKind[kind].Empty.Value) return true;
      ZNetView nview = StationView(__instance);
      if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
      return !ChestWait.ShouldWait(__instance, _range.Value);
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    [HarmonyPrefix]
    private static void SetWindAside(Smelter __instance)
    {
      // The windmill reference is cleared only for the span of the game's update and kept in
      // _setAside.
      if (!_fullPower.Value || __instance.m_windmill == null) return;
      _setAside = __instance.m_windmill;
      __instance.m_windmill = null;
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    [HarmonyFinalizer]
    private static void PutWindBack(Smelter __instance)
    {
      // A finalizer runs even when the update throws, so the reference is put back in every case;
      // it is only cleared if SetWindAside stored one.
      if (_setAside == null) return;
      __instance.m_windmill = _setAside;
      _setAside = null;
    }
    /// <summary>
    /// Holds one windmill at a time, between the prefix and the finalizer of a single update call.
    /// </summary>
    private static Windmill _setAside;

    // Deposit instead of dropping, for every kind of station.
    [HarmonyPatch(typeof(Smelter), "Spawn")]
    [HarmonyPrefix]
    private static bool Spawn(Smelter __instance, string ore, int stack)
    {
      // Anything other than a positive stack from one of our stations with output to chest enabled
      // goes to the game's spawn.
      if (!_enabled.Value || stack <= 0 || !Stations.TryGetValue(__instance, out Kind kind) || !PerKind[kind].Empty.Value) return true;
      try
      {
        // The first conversion whose input is this ore, or that has no input at all, gives the
        // item to store.
        Smelter.ItemConversion conversion = __instance.m_conversion.FirstOrDefault(c => c.m_from == null || c.m_from.gameObject.name == ore);
        if (conversion?.m_to == null) return true;
        GameObject item = conversion.m_to.gameObject;

        Container chest = StoreRules.PickOutputChest(UsableChests(__instance.transform.position), item, stack);
        if (chest == null)
        {
          // Logged at most once a minute, however many stations drop.
          if (Time.time >= _nextDropLog)
          {
            _nextDropLog = Time.time + 60f;
            _log.LogInfo($"No chest with room for {stack} {item.name} within {_range.Value} m of the station at {__instance.transform.position}: it drops.");
          }
          return true; // none free: back to the game's own behaviour
        }
        // If the chest refuses the stack, the game spawns it on the ground instead.
        if (!chest.GetInventory().AddItem(item, stack)) return true; // it did not go in: the game drops it
        ProduceEffects(__instance)?.Create(__instance.transform.position, __instance.transform.rotation);
        // Returning false skips the game's spawn, since the item is already in the chest.
        return false;
      }
      catch (Exception)
      {
        return true; // something unknown here: back to the game's own behaviour
      }
    }

    /// <summary>
    /// Runs only with automation on, a local player and a network present, once per two seconds.
    /// </summary>
    private void Update()
    {
      if (!_enabled.Value || Player.m_localPlayer == null || ZNet.instance == null) return;
      _timer -= Time.deltaTime;
      if (_timer > 0) return;
      _timer = 2f;

      Chests.RemoveWhere(c => c == null); // destroyed and unloaded ones; reloaded ones are added again as they wake
      Dead.Clear();
      Feeds.Clear();
      foreach (KeyValuePair<Smelter, Kind> kv in Stations)
      {
        Smelter s = kv.Key;
        // A destroyed station compares equal to null but stays a key, so it is collected here and
        // removed after the loop.
        if (s == null) { Dead.Add(s); continue; }
        Settings settings = PerKind[kv.Value];
        // Stations with neither switch on are skipped for feeding, but stay in Stations for Spawn
        // and WaitForChests.
        if ((settings.Fill == null || !settings.Fill.Value) && (settings.Fuel == null || !settings.Fuel.Value)) continue;
        ZNetView nview = StationView(s);
        // Only the owner feeds a station, so two clients never take input for the same one.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
        Feeds.Add(new Feed { Station = s, View = nview, Settings = settings });
      }
      foreach (Smelter s in Dead) Stations.Remove(s);

      // Input is fed before fuel, in that order, and each station's fuel runs in its own try so
      // one failure does not stop the rest.
      FillStations();
      foreach (Feed feed in Feeds)
      {
        try { AddFuel(feed); }
        catch (Exception e) { Logger.LogWarning($"Station at {feed.Station.transform.position}: {e.Message}"); }
      }
      if (_sapToChest.Value) StoreSap();
      if ((_bees.ToChest.Value || _nests.ToChest.Value) && !HoneyPleaseInstalled) StoreHoney();

      // Clears destroyed keys; ToList is needed because the dictionary cannot change while its
      // keys are enumerated.
      if (RetryAt.Count > 0)
        foreach (UnityEngine.Object waiting in RetryAt.Keys.Where(k => k == null).ToList()) RetryAt.Remove(waiting);
    }

    private static bool Waiting(UnityEngine.Object source)
    {
      // False when there is no entry or its time has passed; Update removes entries only for
      // destroyed objects.
      return RetryAt.TryGetValue(source, out float at) && Time.time < at;
    }

    // Sap extractors with sap in them: all of it into a chest, or try again later.
    private void StoreSap()
    {
      SapExtractors.RemoveWhere(e => e == null);
      foreach (SapCollector extractor in SapExtractors)
      {
        ZNetView nview = ExtractorView(extractor);
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || extractor.m_spawnItem == null) continue;
        ZDO z = nview.GetZDO();
        // The extractor's whole level is stored at once or not at all.
        int level = z.GetInt(ZDOVars.s_level, 0);
        if (level <= 0) continue;
        try
        {
          GameObject item = extractor.m_spawnItem.gameObject;
          int total = level * Game.instance.ScaleDrops(extractor.m_spawnItem.m_itemData, 1);
          if (Waiting(extractor)) continue;
          Container chest = StoreRules.PickOutputChest(UsableChests(extractor.transform.position), item, total);
          if (chest == null || !chest.GetInventory().AddItem(item, total))
          {
            // A missing or full chest keeps the sap in the extractor and pauses this extractor for
            // RetryDelay.
            RetryAt[extractor] = Time.time + RetryDelay; continue;
          }
          RetryAt.Remove(extractor);
          // Cleared only after the chest took the items, then every client is told to refresh the
          // extractor's effects.
          z.Set(ZDOVars.s_level, 0);
          nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
        }
        catch (Exception e) { Logger.LogWarning($"Sap extractor at {extractor.transform.position}: {e.Message}"); }
      }
      // Runs for every extractor, including ones just emptied above, and after that step.
      if (_sapAtOnce.Value)
        foreach (SapCollector extractor in SapExtractors) TakeRootSap(extractor);
    }

    private void TakeRootSap(SapCollector extractor)
    {
      ZNetView enview = extractor != null ? ExtractorView(extractor) : null;
      // Works only through an extractor this client owns; the root itself may be owned elsewhere.
      ResourceRoot root = enview != null && enview.IsValid() && enview.IsOwner() ? ExtractorRoot(extractor) : null;
      ZNetView nview = root != null ? RootView(root) : null;
      if (nview == null || !nview.IsValid() || extractor.m_spawnItem == null || Waiting(extractor)) return;
      try
      {
        ZDO z = nview.GetZDO();
        // Rounded down, a touch below, so the root is never drained past what it holds.
        int taken = Mathf.Max(0, Mathf.FloorToInt(root.GetLevel() - 0.01f));
        // The saved away amount is used only when this client owns the root, since only then can
        // it be written back below.
        int away = nview.IsOwner() ? Mathf.FloorToInt(z.GetFloat(SapAwayKey, 0)) : 0;
        ItemDrop.ItemData itemData = extractor.m_spawnItem.m_itemData;
        // At most one full stack per pass: with 37.5 in the root, 20.3 saved away and a stack size
        // of 50, taken is 37, away is 20, and the stack is 50.
        int stack = Mathf.Min(taken + away, Mathf.Max(1, itemData.m_shared.m_maxStackSize));
        if (stack <= 0) return;
        int total = stack * Game.instance.ScaleDrops(itemData, 1);
        GameObject item = extractor.m_spawnItem.gameObject;
        Container chest = StoreRules.PickOutputChest(UsableChests(extractor.transform.position), item, total);
        if (chest == null || !chest.GetInventory().AddItem(item, total))
        {
          RetryAt[extractor] = Time.time + RetryDelay; return;
        }
        // The root is drained first; whatever the stack holds beyond that comes out of the saved
        // away amount. In the example above that is 37 from the root and 13 from the saved amount.
        int fromRoot = Mathf.Min(taken, stack);
        if (fromRoot > 0) root.Drain(fromRoot);
        if (stack > fromRoot) z.Set(SapAwayKey, Mathf.Max(0, z.GetFloat(SapAwayKey, 0) - (stack - fromRoot)));
      }
      catch (Exception e) { Logger.LogWarning($"Ancient root at {root.transform.position}: {e.Message}"); }
    }

    private void StoreHoney()
    {
      Hives.RemoveWhere(h => h == null);
      foreach (Beehive hive in Hives)
      {
        // Each hive uses its own settings, including its own chest range, which differs from the
        // station range.
        HiveSettings settings = For(hive);
        if (!settings.ToChest.Value) continue;
        ZNetView nview = HiveView(hive);
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || hive.m_honeyItem == null ||
            nview.GetZDO().GetInt(ZDOVars.s_level, 0) <= 0 || Waiting(hive)) continue;
        ZDO z = nview.GetZDO();
        try
        {
          GameObject item = hive.m_honeyItem.gameObject;
          // The whole level goes into one chest or none; on failure the hive waits RetryDelay.
          int total = z.GetInt(ZDOVars.s_level, 0) * Game.instance.ScaleDrops(hive.m_honeyItem.m_itemData, 1);
          Container chest = StoreRules.PickOutputChest(UsableChests(hive.transform.position, settings.Range.Value), item, total);
          if (chest == null || !chest.GetInventory().AddItem(item, total))
          {
            RetryAt[hive] = Time.time + RetryDelay; continue;
          }
          RetryAt.Remove(hive);
          z.Set(ZDOVars.s_level, 0);
        }
        catch (Exception e) { Logger.LogWarning($"Beehive at {hive.transform.position}: {e.Message}"); }
      }
    }

    // Feeds one item at a time, to the station with the shortest queue when spreading, until none can take more.
    private void FillStations()
    {
      // Budgets are planned before feeding starts, so TakeInput counts down fresh values this
      // pass.
      foreach (Settings settings in PerKind.Values) if (settings.Shares.Count > 0) PlanShares(settings);

      Hungry.Clear();
      foreach (Feed f in Feeds) if (f.Hungry) Hungry.Add(f);

      // The loop ends because each step either adds one item to a queue, which is capped at
      // capacity, or removes the feed from the list.
      while (Hungry.Count > 0)
      {
        Feed feed = Hungry[0];
        if (_spread.Value)
        {
          // Picks the lowest queue; ties go to the feed earliest in the list.
          int least = feed.Queued;
          foreach (Feed f in Hungry) { int q = f.Queued; if (q < least) { feed = f; least = q; } }
        }
        try
        {
          // Hungry is checked again, since the feed's queue may have filled since the list was
          // built.
          if (!feed.Hungry || !TakeInput(feed)) Hungry.Remove(feed);
        }
        catch (Exception e)
        {
          Hungry.Remove(feed);
          Logger.LogWarning($"Station at {feed.Station.transform.position}: {e.Message}");
        }
      }
    }

    private static bool TakeInput(Feed feed)
    {
      Smelter station = feed.Station;
      feed.Chests = feed.Chests ?? UsableChests(station.transform.position);
      // An item qualifies when it has a prefab, its budget allows it, and one of this station's
      // conversions takes it as input.
      if (!StoreRules.TakeOne(feed.Chests, i => i.m_dropPrefab != null && InputAllowed(feed.Settings, i.m_dropPrefab.name) && station.m_conversion.Any(c => c.m_from != null && c.m_from.gameObject.name == i.m_dropPrefab.name), out ItemDrop.ItemData taken))
        return false;

      feed.View.InvokeRPC("RPC_AddOre", taken.m_dropPrefab.name, taken.m_cheated); // the game's own RPC
      // Budget lives on the kind's Settings, so one item taken by any station of that kind lowers
      // the shared amount.
      if (feed.Settings.Budget.TryGetValue(taken.m_dropPrefab.name, out int left)) feed.Settings.Budget[taken.m_dropPrefab.name] = left - 1;
      return true;
    }

    private static void AddFuel(Feed feed)
    {
      Smelter station = feed.Station;
      Settings settings = feed.Settings;
      if (settings.Fuel == null || !settings.Fuel.Value || station.m_fuelItem == null || station.m_maxFuel <= 0) return;
      ZDO zdo = feed.View.GetZDO();
      // Fuel only up to what the queued input needs, or full when the station takes no input.
      int max = station.m_maxOre <= 0 ? station.m_maxFuel
                                      : Mathf.Min(station.m_maxFuel, zdo.GetInt(ZDOVars.s_queued, 0) * Mathf.Max(1, station.m_fuelPerProduct));
      float have = zdo.GetFloat(ZDOVars.s_fuel, 0f);
      // Returns before looking up chests when even one more unit would pass the limit.
      if (have + 1f > max) return;

      feed.Chests = feed.Chests ?? UsableChests(station.transform.position);
      string fuelName = station.m_fuelItem.m_itemData.m_shared.m_name;
      // Adds whole units while one more still fits: with 20.5 stored and a limit of 24, three are
      // added (21.5, 22.5, 23.5) and 24.5 stops the loop.
      while (have + 1f <= max && StoreRules.TakeOne(feed.Chests, i => i.m_shared.m_name == fuelName, out _))
      {
        feed.View.InvokeRPC("RPC_AddFuel"); // the game's own RPC
        have += 1f;
      }
    }

    private static List<Container> UsableChests(Vector3 at)
    {
      return UsableChests(at, _range.Value);
    }
    /// <summary>
    /// Wagons, ships and tombstones are left out, as is any container without a placed piece.
    /// </summary>
    private static List<Container> UsableChests(Vector3 at, float range)
    {
      long player = Game.instance.GetPlayerProfile().GetPlayerID();
      List<Container> chests = new List<Container>();
      Dictionary<Container, float> dists = new Dictionary<Container, float>();
      foreach (Container c in Chests)
      {
        if (c == null || c.m_wagon != null || c.GetComponentInParent<Ship>() != null || c.GetComponent<TombStone>() != null) continue;
        Piece piece = ChestPiece(c);
        if (piece == null) continue;
        float d = Vector3.Distance(at, c.transform.position);
        if (d > range) continue;
        // A private chest is used only by the player who built it; group chests are never used.
        if (c.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != player) continue;
        if (c.m_privacy == Container.PrivacySetting.Group) continue;
        ZNetView nview = ChestView(c);
        if (nview == null || !nview.IsValid() || c.GetInventory() == null) continue; // placements that have not finished syncing
        if (nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || c.IsInUse()) continue; // someone has it open
        // A chest owned elsewhere is claimed here but skipped this pass; it can be used on a later
        // pass once this client owns it.
        if (!nview.IsOwner()) { nview.ClaimOwnership(); continue; } // used from the next pass
        chests.Add(c);
        dists[c] = d;
      }
      // Sorted nearest first, by the distances stored while filtering.
      return chests.OrderBy(c => dists[c]).ToList(); // near to far
    }
  }
}
