using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace AutoFermenter {
  /// <summary>
  /// Plugin that fills empty fermenters from nearby chests and taps finished mead into them on a
  /// 2-second tick.
  /// </summary>
  [BepInPlugin(Guid, Name, Version)]
  [BepInDependency(SolveRa.Plugin.Guid)]
  public class Plugin : FentetorModule {
    public const string Guid = "fentetor.valheim.autofermenter";
    public const string Name = "Fentetor's Auto Fermenter";
    public const string Version = "1.1.2";

    private static ConfigEntry<bool> _enabled, _fill, _empty;
    private static ConfigEntry<float> _range;

    private static readonly HashSet<Fermenter> Fermenters = new HashSet<Fermenter>();
    private static readonly HashSet<Container> Chests = new HashSet<Container>();
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fermenter, EffectList> TapEffects = AccessTools.FieldRefAccess<Fermenter, EffectList>("m_tapEffects");
    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
    private float _timer;

    private void MigrateConfig() {
      // Looks for the older config file name with the "welravan." prefix; it is copied only if no
      // current config exists.
      string legacy = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
      if (File.Exists(Config.ConfigFilePath) || !File.Exists(legacy)) return;
      File.Copy(legacy, Config.ConfigFilePath);
      Config.Reload();
    }

    private void Awake() {
      MigrateConfig();
      _enabled = Config.Bind("General", "Enabled", true, "Fermenters fill and empty themselves using the chests near them.");
      _range = Config.Bind("General", "Chest range (m)", 10f, new ConfigDescription("Chests up to this many meters from the fermenter are used.", new AcceptableValueRange<float>(1, 30)));
      _fill = Config.Bind("General", "Fill from chests", true, "An empty fermenter takes a mead base from a nearby chest.");
      _empty = Config.Bind("General", "Tap into chest", true, "Finished mead goes into a nearby chest: one that already has that mead, otherwise the nearest one with room.");

      PatchModule(typeof(Plugin));
    }

    [HarmonyPatch(typeof(Fermenter), "Awake"), HarmonyPostfix]
    static void FermenterAwake(Fermenter __instance) => Fermenters.Add(__instance);

    [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
    static void ChestAwake(Container __instance) => Chests.Add(__instance);

    private void Update() {
      if (!_enabled.Value || Player.m_localPlayer == null || ZNet.instance == null) return;

      _timer -= Time.deltaTime;
      if (_timer > 0) return;
      // Work runs at most once every 2 seconds.
      _timer = 2f;

      // Destroyed Unity objects compare equal to null; this drops unloaded fermenters and chests.
      Fermenters.RemoveWhere(f => f == null);
      Chests.RemoveWhere(c => c == null);

      foreach (var fermenter in Fermenters) {
        var nview = FermenterView.Invoke(fermenter);
        // Only the ZDO owner acts, so two clients never tap the same fermenter.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;

        try {
          Run(fermenter, nview.GetZDO(), nview);
        } catch (Exception ex) {
          Logger.LogWarning($"Fermenter at {fermenter.transform.position}: {ex.Message}");
        }
      }
    }

    private static void Run(Fermenter fermenter, ZDO zdo, ZNetView view) {
      // Content holds the stable hash of the base's prefab name; 0 means empty.
      var content = zdo.GetInt(ZDOVars.s_content, 0);

      if (content != 0) {
        if (!_empty.Value || !IsReady(fermenter, zdo)) return;

        // The stored hash is matched back to the conversion whose source prefab name hashes to the
        // same value.
        var conversion = fermenter.m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.name.GetStableHashCode() == content);
        if (conversion?.m_to == null) return;

        var chest = StoreRules.PickOutputChest(UsableChests(fermenter.transform.position), conversion.m_to.gameObject, conversion.m_producedItems);
        // With no chest able to take all produced items, the mead stays in the fermenter and is
        // retried next tick.
        if (chest == null) return;

        chest.GetInventory().AddItem(conversion.m_to.gameObject, conversion.m_producedItems);

        // The fermenter is reset only after the items are stored, so nothing is lost when storing
        // fails.
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        zdo.Set(ZDOVars.s_cheatedQueued, false);
        TapEffects.Invoke(fermenter)?.Create(fermenter.transform.position, fermenter.transform.rotation);

        return;
      }

      if (!_fill.Value) return;

      if (StoreRules.TakeOne(UsableChests(fermenter.transform.position), i => i.m_dropPrefab != null && fermenter.m_conversion.Any(c => c.m_from != null && c.m_from.name == i.m_dropPrefab.name), out var item))
        view.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name.GetStableHashCode(), item.m_cheated);
    }

    private static bool IsReady(Fermenter fermenter, ZDO zdo) {
      var startTime = zdo.GetLong(ZDOVars.s_startTime);
      // A start time of 0 means fermentation has not begun, so it is never ready.
      if (startTime == 0) return false;
      // Start time is stored as DateTime ticks and compared against network time; ready once the
      // elapsed seconds exceed the fermentation duration.
      return (ZNet.instance.GetTime() - new DateTime(startTime)).TotalSeconds > fermenter.m_fermentationDuration;
    }

    private static List<Container> UsableChests(Vector3 at) {
      var playerID = Game.instance.GetPlayerProfile().GetPlayerID();
      var range = _range.Value;
      var chests = new List<Container>();
      var dists = new Dictionary<Container, float>();

      foreach (var chest in Chests) {
        if (chest.m_wagon != null || chest.GetComponentInParent<Ship>() != null || chest.GetComponent<TombStone>() != null) continue;

        var piece = ChestPiece.Invoke(chest);
        if (piece == null) continue;

        var dist = Vector3.Distance(at, chest.transform.position);
        if (dist > range) continue;
        // Private chests are used only by their builder; group chests are never used.
        if (chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != playerID) continue;
        if (chest.m_privacy == Container.PrivacySetting.Group) continue;

        var view = ChestView.Invoke(chest);
        if (view == null || !view.IsValid() || chest.GetInventory() == null || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || chest.IsInUse()) continue;
        // Ownership is requested and the chest is skipped until a later tick.
        if (!view.IsOwner()) {
          view.ClaimOwnership();
          continue;
        }

        chests.Add(chest);
        dists[chest] = dist;
      }

      // Nearest first, so bases are taken from and mead is stored in the closest chest.
      return chests.OrderBy(c => dists[c]).ToList();
    }
  }
}
