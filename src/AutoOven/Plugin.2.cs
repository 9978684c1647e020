using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace AutoOven {
  /// <summary>
  /// Plugin that drives fuel-using cooking stations from nearby chests on a 2-second tick, plus
  /// Shift+E bulk fuelling and a stone oven speed multiplier.
  /// </summary>
  [BepInPlugin(Guid, Name, Version)]
  [BepInDependency(SolveRa.Plugin.Guid)]
  public class Plugin : FentetorModule {
    public const string Guid = "fentetor.valheim.autooven";
    public const string Name = "Fentetor's Auto Oven";
    public const string Version = "1.2.0";

    private const int NotDone = 0, Done = 1;
    private const string StoneOven = "piece_oven";

    private static ConfigEntry<bool> _enabled, _fill, _fuel, _empty, _xp, _bulkFuel;
    private static ConfigEntry<float> _range, _ovenSpeed;
    private static ConfigEntry<int> _fuelLevel;

    private static readonly HashSet<CookingStation> Ovens = new HashSet<CookingStation>();
    private static readonly HashSet<Container> Chests = new HashSet<Container>();
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> OvenView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, ZNetView> ChestView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Container, Piece> ChestPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");
    private float _timer;

    private void MigrateConfig() {
      // Looks for the older config file name built from the same GUID; with the "welravan." prefix
      // this becomes "welravan.valheim.autooven.cfg".
      string legacy = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
      // Copies only when no current config exists, so an existing current file is never
      // overwritten.
      if (File.Exists(Config.ConfigFilePath) || !File.Exists(legacy)) return;
      File.Copy(legacy, Config.ConfigFilePath);
      Config.Reload();
    }

    private void Awake() {
      MigrateConfig();
      _enabled = Config.Bind("General", "Enabled", true, "Ovens fill, fuel and empty themselves using the chests near them.");
      _range = Config.Bind("General", "Chest range (m)", 10f, new ConfigDescription("Chests up to this many meters from the oven are used.", new AcceptableValueRange<float>(1, 30)));
      _fill = Config.Bind("General", "Fill from chests", true, "Empty oven slots are filled with anything the oven can bake (bread dough, uncooked pies, ...) from nearby chests.");
      _fuel = Config.Bind("General", "Add fuel from chests", true, "While something is baking, the oven takes its fuel from nearby chests (wood; liquid frost for the frost foundry).");
      _fuelLevel = Config.Bind("General", "Fuel to keep", 3, new ConfigDescription("How much fuel the oven keeps in stock while baking.", new AcceptableValueRange<int>(1, 10)));
      _empty = Config.Bind("General", "Empty into chest", true, "Baked food (and the frost foundry's finished gear) goes into a nearby chest: one that already has it, otherwise the nearest one with room.");
      _xp = Config.Bind("General", "Cooking XP", true, "You get Cooking XP and the chance of bonus food, as if you took the food out by hand.");
      _bulkFuel = Config.Bind("General", "Shift+E adds max fuel", true, "Hold Shift while adding fuel (wood to an oven, liquid frost to the frost foundry) to fill it up: from your inventory first, then from the chests in range.");
      _ovenSpeed = Config.Bind("General", "Stone oven speed multiplier", 1f, new ConfigDescription("How fast stone ovens bake: 2 = twice as fast, 1 = normal. Works right away. The wood burns that much faster too, so baking costs the same wood.",
        new AcceptableValueRange<float>(0.25f, 10f)));

      PatchModule(typeof(Plugin));
    }

    [HarmonyPatch(typeof(CookingStation), "Awake"), HarmonyPostfix]
    static void OvenAwake(CookingStation __instance) { if (__instance.m_useFuel) Ovens.Add(__instance); }

    [HarmonyPatch(typeof(CookingStation), "GetDeltaTime"), HarmonyPostfix]
    static void OvenSpeed(CookingStation __instance, ref float __result) {
      // Matched by name prefix because spawned instances carry a suffix after the prefab name. At
      // 2, each frame's delta counts double, so baking and fuel burn both run twice as fast.
      if (_ovenSpeed.Value != 1 && __instance.name.StartsWith(StoneOven, StringComparison.Ordinal))
        __result *= _ovenSpeed.Value;
    }

    [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
    static void ChestAwake(Container __instance) => Chests.Add(__instance);

    private static bool ShiftHeld() => ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);

    [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch"), HarmonyPrefix]
    static bool AddFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result) {
      if (!_bulkFuel.Value || user == null || !ShiftHeld() || !__instance.m_useFuel || __instance.m_fuelItem == null) return true;
      var fuelName = __instance.m_fuelItem.m_itemData.m_shared.m_name;
      // A held item that is not this station's fuel falls through to the normal handler.
      if (item != null && item.m_shared.m_name != fuelName) return true;

      var nview = OvenView.Invoke(__instance);
      if (nview == null || !nview.IsValid()) return true;
      // Fuel is stored as a float; rounding up treats a partly burnt unit as full, so with max 10
      // and 6.3 stored, need is 3.
      var need = __instance.m_maxFuel - Mathf.CeilToInt(nview.GetZDO().GetFloat(ZDOVars.s_fuel));
      if (need <= 0) return true;

      var fromInv = Mathf.Min(need, user.GetInventory().CountItems(fuelName));
      // Chests are searched only for the local player, since UsableChests works on the local
      // profile and claims chest ownership.
      var chests = need > fromInv && user == Player.m_localPlayer ? UsableChests(__instance.transform.position) : new List<Container>();
      // With one unit or none from the inventory and no chests, the normal single add does the
      // same, so it is left to the game.
      if (fromInv <= 1 && chests.Count == 0) return true;

      // Inventory fuel is removed before chest fuel is taken, which makes the inventory the first
      // source.
      if (fromInv > 0) user.GetInventory().RemoveItem(fuelName, fromInv);
      var fromChests = 0;
      while (fromInv + fromChests < need && StoreRules.TakeOne(chests, i => i.m_shared.m_name == fuelName, out _)) fromChests++;

      var added = fromInv + fromChests;
      if (added == 0) return true;

      // One RPC per unit, because RPC_AddFuel adds a single unit each call.
      for (var i = 0; i < added; ++i) nview.InvokeRPC("RPC_AddFuel");
      ((Character) user).Message(MessageHud.MessageType.Center,
        string.Format("$msg_added {0} x{1}", fuelName, added) + (fromChests > 0 ? string.Format(" ({0} from chests)", fromChests) : ""), 0, null);
      __result = true;
      return false;
    }

    [HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch"), HarmonyPostfix]
    static void HoverFuel(CookingStation __instance, ref string __result) {
      if (_bulkFuel.Value && __instance.m_useFuel && !string.IsNullOrEmpty(__result))
        __result += Localization.instance.Localize("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Add max");
    }

    private void Update() {
      if (!_enabled.Value || Player.m_localPlayer == null || ZNet.instance == null) return;

      _timer -= Time.deltaTime;
      if (_timer > 0) return;
      // Work runs at most once every 2 seconds rather than every frame.
      _timer = 2f;

      // Destroyed Unity objects compare equal to null, so this drops stations and chests that were
      // unloaded or removed.
      Ovens.RemoveWhere(o => o == null);
      Chests.RemoveWhere(c => c == null);

      foreach (var oven in Ovens) {
        var nview = OvenView.Invoke(oven);
        // Only the ZDO owner writes slot and fuel state, which keeps two clients from acting on
        // one oven.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;

        try {
          Run(oven, nview.GetZDO(), nview);
        } catch (Exception ex) {
          Logger.LogWarning($"Oven at {oven.transform.position}: {ex.Message}");
        }
      }
    }

    private static void Run(CookingStation oven, ZDO zdo, ZNetView view) {
      var chests = UsableChests(oven.transform.position);
      if (chests.Count == 0) return;

      var slots = oven.m_slots.Length;

      if (_empty.Value) {
        for (var i = 0; i < slots; ++i) {
          var name = zdo.GetString($"slot{i}");
          // A slot is emptied only once its status is no longer NotDone, which covers both cooked
          // and burnt results.
          if (name == "" || zdo.GetInt($"slotstatus{i}", 0) == NotDone) continue;

          var item = ObjectDB.instance.GetItemPrefab(name);
          if (item == null) continue;

          var burnt = oven.m_overCookedItem != null && name == oven.m_overCookedItem.name;
          var player = Player.m_localPlayer;
          var amount = 1;

          // Bonus yield uses the skill factor times the craft bonus chance; burnt items never get
          // a bonus.
          if (_xp.Value && !burnt && oven.m_canGiveBonusYield && UnityEngine.Random.value < player.GetSkillFactor(oven.m_skill) * InventoryGui.instance.m_craftBonusChance)
            amount += InventoryGui.instance.m_craftBonusAmount;

          // Tries to place the whole amount first, then falls back to a chest that fits one item.
          var target = StoreRules.PickOutputChest(chests, item, amount) ?? StoreRules.PickOutputChest(chests, item, 1);
          // Break instead of continue: if one item fits nowhere, the later slots will not fit
          // either.
          if (target == null) break; // nowhere to put anything until a chest empties out

          if (!target.GetInventory().CanAddItem(item, amount))
            amount = 1;

          target.GetInventory().AddItem(item, amount);

          // The slot is cleared only after the item is in the chest, so a full chest leaves the
          // food in the oven.
          ClearSlot(zdo, view, i);

          if (_xp.Value && !burnt && oven.m_skill != Skills.SkillType.None)
            player.RaiseSkill(oven.m_skill, 0.6f);
        }
      }

      if (_fill.Value) {
        for (var i = 0; i < slots; ++i) {
          if (zdo.GetString($"slot{i}") != "") continue;

          // Stops at the first slot that cannot be filled, since no chest holds anything left to
          // bake.
          if (!StoreRules.TakeOne(chests, item => oven.m_conversion.Any(c => c.m_from != null && c.m_from.name == item.m_dropPrefab?.name), out var supply)) break;

          view.InvokeRPC("RPC_AddItem", supply.m_dropPrefab.name, supply.m_cheated);

          if (_xp.Value && oven.m_skill != Skills.SkillType.None)
            Player.m_localPlayer.RaiseSkill(oven.m_skill, 0.4f);
        }
      }

      // Fuel is added only while at least one slot is still cooking, so an idle oven burns
      // nothing.
      if (_fuel.Value && oven.m_fuelItem != null && Baking(zdo, slots)) {
        var fuelName = oven.m_fuelItem.m_itemData.m_shared.m_name;
        var fuel = zdo.GetFloat(ZDOVars.s_fuel);
        // The stock target is capped at the station's maximum, so a setting above m_maxFuel cannot
        // overfill.
        var want = Mathf.Min(_fuelLevel.Value, oven.m_maxFuel);

        // Tops up while at least one whole unit fits under the target: with a target of 3 and 1.4
        // stored, two units are added, giving 3.4.
        while (fuel <= (float) want - 1 && StoreRules.TakeOne(chests, item => item.m_shared.m_name == fuelName, out _)) {
          view.InvokeRPC("RPC_AddFuel");
          fuel++;
        }
      }
    }

    private static bool Baking(ZDO zdo, int slots) {
      for (var i = 0; i < slots; ++i)
        if (zdo.GetString($"slot{i}") != "" && zdo.GetInt($"slotstatus{i}", 0) == NotDone) return true;
      return false;
    }

    /// <summary>
    /// Resets name, progress time, status and the cheat flag for the slot, then tells every client
    /// to clear its visual.
    /// </summary>
    private static void ClearSlot(ZDO zdo, ZNetView view, int i) {
      zdo.Set($"slot{i}", "");
      zdo.Set($"slot{i}", 0f);
      zdo.Set($"slotstatus{i}", 0);
      zdo.Set(ZDOVars.s_cheatedQueued + i, false);
      view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
    }

    private static List<Container> UsableChests(Vector3 at) {
      var playerID = Game.instance.GetPlayerProfile().GetPlayerID();
      var range = _range.Value;
      var chests = new List<Container>();
      var dists = new Dictionary<Container, float>();

      foreach (var chest in Chests) {
        // Wagon, ship and tombstone inventories are skipped, as are chests with no Piece.
        if (chest.m_wagon != null || chest.GetComponentInParent<Ship>() != null || chest.GetComponent<TombStone>() != null) continue;

        var piece = ChestPiece.Invoke(chest);
        if (piece == null) continue;

        var dist = Vector3.Distance(at, chest.transform.position);
        if (dist > range) continue;
        // Private chests are used only by their builder; group chests are never used.
        if (chest.m_privacy == Container.PrivacySetting.Private && piece.GetCreator() != playerID) continue;
        if (chest.m_privacy == Container.PrivacySetting.Group) continue;

        var view = ChestView.Invoke(chest);
        // Chests that are open or marked in use are skipped so their contents are not changed
        // under another player.
        if (view == null || !view.IsValid() || chest.GetInventory() == null || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || chest.IsInUse()) continue;
        if (!view.IsOwner()) {
          // Ownership is requested and the chest is skipped this tick; a later tick can use it
          // once ownership arrives.
          view.ClaimOwnership();
          continue;
        }

        chests.Add(chest);
        dists[chest] = dist;
      }

      // Nearest first, so taking and storing prefer the closest chest.
      return chests.OrderBy(c => dists[c]).ToList();
    }
  }
}
