using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace CookingMastery;

public class Plugin : FentetorModule
{
	public const string
		Guid = "fentetor.valheim.cookingmastery",
		Name = "Fentetor's Cooking Mastery",
		Version = "1.0.1";

	// config
	static ConfigEntry<bool>
		_enabled, _noDecay, _craftTrainsCooking, _tooltips, _logXp;
	static ConfigEntry<float>
		_health, _stamina, _regen, _eitr, _duration, _xp;

	static ManualLogSource _log;

	static int _depth;
	static bool _craftingFood, _cookingRaised;

	void MigrateConfig() // copies the pre-rename config file so settings survive the new GUID
	{
		string old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
		if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
		File.Copy(old, Config.ConfigFilePath);
		Config.Reload();
	}

	void Awake()
	{
		MigrateConfig();
		_log = Logger;
		_enabled = Config.Bind("1 - General", "Enabled", true,
			"Food gets stronger the higher your Cooking skill is.");
		_noDecay = Config.Bind("1 - General", "No stat decay", false,
			"Food keeps its full health, stamina and eitr until it runs out (normally it weakens over time).");

		_health = Factor("Health", 1.5f);
		_stamina = Factor("Stamina", 1.5f);
		_eitr = Factor("Eitr", 1.5f);
		_regen = Factor("Healing per tick", 1.5f);
		_duration = Config.Bind("2 - Bonus at Cooking 100", "Duration", 1.5f, new ConfigDescription(
			"Food duration multiplier at Cooking 100 (1 = vanilla). Lower skill gives part of it.",
			new AcceptableValueRange<float>(1f, 3f)));
		_xp = Config.Bind("3 - Skill", "Cooking XP multiplier", 5f, new ConfigDescription(
			"All Cooking XP times this (5 = five times as fast).",
			new AcceptableValueRange<float>(0.1f, 100f)));
		_craftTrainsCooking = Config.Bind("3 - Skill", "Crafting food trains Cooking", true,
			"Making food at any station (cauldron, workbench, ...) or in your inventory gives Cooking XP.");
		_tooltips = Config.Bind("4 - Display", "Show bonus in tooltips", true,
			"Food tooltips show the extra you get from your Cooking skill, e.g. \"40 +10\".");
		_logXp = Config.Bind("5 - Debug", "Log Cooking XP", false,
			"Write every Cooking XP gain to the log file (for troubleshooting).");

		PatchModuleNamespace();
	}

	ConfigEntry<float> Factor(string name, float value) => Config.Bind("2 - Bonus at Cooking 100", name, value,
		new ConfigDescription(name + " multiplier at Cooking 100 (1 = vanilla). Lower skill gives part of it.",
			new AcceptableValueRange<float>(1f, 5f)));


	// ---- food boost --------------------------------------------------------------------------
	// the food numbers live on shared item data, so while food is eaten or updated they are
	// swapped for their boosted values and restored afterwards, also when the game code throws

	struct Factors
	{
		public float Health, Stamina, Regen, Eitr, Duration;
		public bool Any => Health != 1f || Stamina != 1f || Regen != 1f || Eitr != 1f || Duration != 1f;
	}

	sealed class Original
	{
		public float Food, Stamina, Eitr, Regen;
	}

	// boosted food and the original numbers it belongs to
	static readonly Dictionary<ItemDrop.ItemData.SharedData, Original> Boosted = new();
	static readonly Stack<Original> Pool = new(); // recycled holders, no allocation per eat
	// nested patches each rent their own list; a stack of lists (not one shared list)
	// so a nested rent can never clear what the outer one owns
	static readonly List<List<ItemDrop.ItemData.SharedData>> Lists = new();

	static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
		AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
	static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting =
		AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");

	// the share of the full bonus scales with the Cooking skill of the local player
	static Factors Current()
	{
		var player = Player.m_localPlayer;
		float skill = !_enabled.Value || player == null
			? 0f
			: Mathf.Clamp01(player.GetSkillLevel(Skills.SkillType.Cooking) / 100f);
		return new Factors
		{
			Health = 1f + skill * (_health.Value - 1f),
			Stamina = 1f + skill * (_stamina.Value - 1f),
			Regen = 1f + skill * (_regen.Value - 1f),
			Eitr = 1f + skill * (_eitr.Value - 1f),
			Duration = 1f + skill * (_duration.Value - 1f)
		};
	}

	// anything with health, stamina or eitr counts as food
	static bool IsFood(ItemDrop.ItemData.SharedData s) =>
		s != null && (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0);

	static float Boost(float value, float factor) => Mathf.Round(value * factor * 10) / 10; // hud round

	static List<ItemDrop.ItemData.SharedData> Rent()
	{
		if (_depth == Lists.Count) Lists.Add(new());
		return Lists[_depth++];
	}
	static void BoostOne(ItemDrop.ItemData.SharedData s, Factors f, List<ItemDrop.ItemData.SharedData> owned)
	{
		if (!IsFood(s) || Boosted.ContainsKey(s)) return;
		var o = Pool.Count > 0 ? Pool.Pop() : new Original();
		o.Food = s.m_food; o.Stamina = s.m_foodStamina; o.Eitr = s.m_foodEitr; o.Regen = s.m_foodRegen;
		Boosted[s] = o;
		s.m_food = Boost(s.m_food, f.Health);
		s.m_foodStamina = Boost(s.m_foodStamina, f.Stamina);
		s.m_foodEitr = Boost(s.m_foodEitr, f.Eitr);
		s.m_foodRegen = Boost(s.m_foodRegen, f.Regen);
		owned.Add(s); // only the activation that boosted it restores it
	}
	static void RestoreAll(bool rented)
	{
		if (!rented) return;
		var mine = Lists[--_depth];
		foreach (var s in mine)
			if (Boosted.TryGetValue(s, out var o))
			{
				s.m_food = o.Food; s.m_foodStamina = o.Stamina; s.m_foodEitr = o.Eitr; s.m_foodRegen = o.Regen;
				Boosted.Remove(s);
				Pool.Push(o);
			}
		mine.Clear();
	}
	// what a boosted piece originally was (for totals and tooltips)
	static float OriginalFood(ItemDrop.ItemData.SharedData s) => Boosted.TryGetValue(s, out var o) ? o.Food : s.m_food;
	static float OriginalStamina(ItemDrop.ItemData.SharedData s) => Boosted.TryGetValue(s, out var o) ? o.Stamina : s.m_foodStamina;
	static float OriginalEitr(ItemDrop.ItemData.SharedData s) => Boosted.TryGetValue(s, out var o) ? o.Eitr : s.m_foodEitr;
	static float OriginalRegen(ItemDrop.ItemData.SharedData s) => Boosted.TryGetValue(s, out var o) ? o.Regen : s.m_foodRegen;

	// eating: the eaten food is boosted while it is added, and its duration stretched afterwards
	[HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
	static class EatFoodPatch
	{
		static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
		{
			__state = false;
			if (__instance != Player.m_localPlayer || item == null) return;
			var f = Current();
			if (!f.Any) return;
			__state = true;
			BoostOne(item.m_shared, f, Rent());
		}
		static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result,
			List<Player.Food> ___m_foods)
		{
			if (!__result || __instance != Player.m_localPlayer || item?.m_shared == null) return;
			float dur = Current().Duration;
			if (dur == 1f) return;
			foreach (var f in ___m_foods) // duration is read while adding, so stretch it after the add
				if (f.m_item?.m_shared?.m_name == item.m_shared.m_name && f.m_time > 0f)
					f.m_time *= dur;
		}
		static Exception Finalizer(Exception __exception, bool __state) { RestoreAll(__state); return __exception; }
	}

	// food update (healing, stat decay): all eaten food is boosted while it runs
	[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
	static class UpdateFoodPatch
	{
		static void Prefix(Player __instance, List<Player.Food> ___m_foods, out bool __state)
		{
			__state = false;
			if (__instance != Player.m_localPlayer || ___m_foods == null || ___m_foods.Count == 0) return;
			var f = Current();
			if (!f.Any) return;
			__state = true;
			var owned = Rent();
			foreach (var food in ___m_foods) BoostOne(food?.m_item?.m_shared, f, owned);
		}
		static Exception Finalizer(Exception __exception, bool __state) { RestoreAll(__state); return __exception; }
	}

	// with no stat decay every eaten food counts with its full boosted values instead of the decayed ones
	[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
	static class TotalFoodPatch
	{
		static void Postfix(Player __instance, List<Player.Food> ___m_foods, ref float hp, ref float stamina, ref float eitr)
		{
			if (!_noDecay.Value || __instance != Player.m_localPlayer || ___m_foods == null || ___m_foods.Count == 0) return;
			var f = Current();
			foreach (var food in ___m_foods)
				if (food?.m_item?.m_shared is { } s)
				{
					hp += Boost(OriginalFood(s), f.Health) - food.m_health;
					stamina += Boost(OriginalStamina(s), f.Stamina) - food.m_stamina;
					eitr += Boost(OriginalEitr(s), f.Eitr) - food.m_eitr;
				}
		}
	}

	// crafting food (anywhere) gives Cooking XP - see RaiseSkill below
	[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
	static class DoCraftingPatch
	{
		static void Prefix(InventoryGui __instance, Player player, out int __state)
		{
			_craftingFood = _cookingRaised = false;
			__state = -1;
			if (!_craftTrainsCooking.Value) return;
			var crafted = CraftRecipe(__instance)?.m_item?.m_itemData;
			if (player == null || player != Player.m_localPlayer || !IsFood(crafted?.m_shared)) return;
			_craftingFood = true;
			__state = player.GetInventory().CountItems(crafted.m_shared.m_name); // count before, so a failed craft gives nothing
		}
		static void Postfix(InventoryGui __instance, Player player, int __state)
		{
			if (!_craftingFood || _cookingRaised || __state < 0 || player == null) return;
			var crafted = CraftRecipe(__instance)?.m_item?.m_itemData;
			if (crafted == null || player.GetInventory().CountItems(crafted.m_shared.m_name) <= __state) return;
			// the craft raised no skill on its own, so train Cooking directly
			player.RaiseSkill(Skills.SkillType.Cooking, MultiCrafting(__instance) ? __instance.m_multiCraftAmount : 1);
		}
		static Exception Finalizer(Exception __exception) { _craftingFood = _cookingRaised = false; return __exception; }
	}

	// every Cooking XP gain is multiplied, whatever the reason (eating, cooking, crafting food ...)
	[HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
	static class RaiseSkillPatch
	{
		static void Prefix(Player __instance, ref Skills.SkillType skill, ref float value)
		{
			if (__instance != Player.m_localPlayer) return;
			if (_craftingFood) { skill = Skills.SkillType.Cooking; _cookingRaised = true; }
			if (skill != Skills.SkillType.Cooking) return;
			value *= _xp.Value;
			if (_logXp.Value) _log.LogInfo($"[XP] Cooking +{value:0.##} (crafting food: {_craftingFood})");
		}
	}

	// ---- tooltips ------------------------------------------------------------------------------
	static readonly Regex
		HealthLine = new(@"(\$item_food_health: <color=#ff8080ff>)([^<]*)(</color>)", RegexOptions.Compiled),
		StaminaLine = new(@"(\$item_food_stamina: <color=#ffff80ff>)([^<]*)(</color>)", RegexOptions.Compiled),
		EitrLine = new(@"(\$item_food_eitr: <color=#9090ffff>)([^<]*)(</color>)", RegexOptions.Compiled),
		RegenLine = new(@"(\$item_food_regen: <color=orange>)([^<]*)( hp/tick</color>)", RegexOptions.Compiled),
		DurationLine = new(@"(\$item_food_duration: <color=orange>)([^<]*)(</color>)", RegexOptions.Compiled);

	[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
	static class TooltipPatch
	{
		static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
		{
			if (!_tooltips.Value | appending || string.IsNullOrEmpty(__result) || Player.m_localPlayer == null) return;

			var s = PrintedFood(item?.m_shared);
			if (!IsFood(s)) return;

			var f = Current();
			if (!f.Any) return;

			// while crafting the base value is shown with the bonus after it, otherwise the boosted value
			__result = Line(__result, HealthLine, OriginalFood(s), f.Health, crafting);
			__result = Line(__result, StaminaLine, OriginalStamina(s), f.Stamina, crafting);
			__result = Line(__result, EitrLine, OriginalEitr(s), f.Eitr, crafting);
			__result = Line(__result, RegenLine, OriginalRegen(s), f.Regen, crafting, unit: " hp/tick");

			// the duration line only exists for items with a burn time
			if (s.m_foodBurnTime > 0 && f.Duration != 1f)
			{
				float dur = s.m_foodBurnTime;
				string text = crafting
					? ItemDrop.ItemData.GetDurationString(dur) + "</color>"
						+ Bonus(ItemDrop.ItemData.GetDurationString(dur * f.Duration - dur))
					: ItemDrop.ItemData.GetDurationString(dur * f.Duration) + "</color>";
				__result = DurationLine.Replace(__result, m => m.Groups[1].Value + text, 1);
			}
		}

		// which food entry holds the numbers this tooltip prints: a consumable prints itself,
		// anything else the item its tooltip appends, if any
		static ItemDrop.ItemData.SharedData PrintedFood(ItemDrop.ItemData.SharedData s)
		{
			if (s == null || s.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return s;
			return s.m_appendToolTip != null ? s.m_appendToolTip.m_itemData?.m_shared : null;
		}
		static string Number(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
		static string Bonus(string text) => " <color=#80ff80ff>+" + text + "</color>";
		// replaced through an evaluator so the text is taken literally
		static string Line(string tooltip, Regex line, float value, float factor, bool crafting, string unit = "")
		{
			if (value <= 0 || factor == 1f) return tooltip;
			float v = Boost(value, factor);
			string text = crafting
				? Number(value) + unit + "</color>" + Bonus(Number(v - value))
				: Number(v) + unit + "</color>";
			return line.Replace(tooltip, m => m.Groups[1].Value + text, 1);
		}
	}
}
