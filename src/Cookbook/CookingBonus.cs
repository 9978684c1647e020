using UnityEngine;

namespace Cookbook
{
    internal sealed class CookingBonus
    {
        private const string CraftingPack = "fentetor.valheim.crafting";  // the crafting pack that can host Cooking Mastery
        private const string Standalone = "fentetor.valheim.cookingmastery";
        private const string Prefix = "Cooking Mastery - ";     // Mastery's section prefix, only when it hosts

        // The player's Cooking skill and the factor it gives each value.
        public float Skill, Health = 1f, Stamina = 1f, Eitr = 1f, Healing = 1f, Duration = 1f;

        /// <summary>
        /// A factor of exactly 1 everywhere means no bonus, so the window can skip the extra "+n"
        /// text.
        /// </summary>
        public bool Active => Health != 1f || Stamina != 1f || Eitr != 1f || Healing != 1f || Duration != 1f;

        internal static readonly CookingBonus None = new CookingBonus();

        // Raw Cooking factor, every frame, for the local player.
        internal static CookingBonus Current(Player player)
        {
            // The shared None is returned, never a new object, so every factor stays at 1 when the
            // option is off or there is no player.
            if (player == null || !Plugin.CookingBonusShown.Value) return None;

            BepInEx.Configuration.ConfigFile config;
            string prefix;
            // The standalone Cooking mod is checked first. The crafting pack is only asked when
            // that one is absent or not loaded.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Standalone, out BepInEx.PluginInfo standalone) &&
                standalone.Instance != null)
            {
                config = standalone.Instance.Config;    // standalone
                prefix = "";
            }
            else if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(CraftingPack, out BepInEx.PluginInfo pack) &&
                     pack.Instance != null && MasteryRunning(pack.Instance))
            {
                config = pack.Instance.Config;      // same settings, other section names
                prefix = Prefix;
            }
            else
            {
                return None;    // neither Cooking mod is hosting
            }

            // Feature switched off: the game's own numbers are the truth.
            if (config.TryGetEntry(prefix + "1 - General", "Enabled", out BepInEx.Configuration.ConfigEntry<bool> on) && !on.Value)
                return None;

            float skill = player.GetSkillLevel(Skills.SkillType.Cooking);
            // Skill is clamped to 0..1 of the way to 100. At Cooking 40 with a configured 1.25,
            // the factor is 1 + 0.4 × 0.25 = 1.1.
            float t = Mathf.Clamp01(skill / 100f);

            // The configured factor at Cooking 100, scaled by the player's skill.
            float Factor(string name)
            {
                // A setting that is missing under that name gives 1, so that value is left
                // unchanged.
                return config.TryGetEntry(prefix + "2 - Bonus at Cooking 100", name, out BepInEx.Configuration.ConfigEntry<float> v)
                    ? 1f + t * (v.Value - 1f) : 1f;
            }

            return new CookingBonus
            {
                Skill = skill,
                Health = Factor("Health"),
                Stamina = Factor("Stamina"),
                Eitr = Factor("Eitr"),
                Healing = Factor("Healing per tick"),
                Duration = Factor("Duration")
            };
        }

        // Whether the pack's Cooking Mastery module is running.
        private static bool MasteryRunning(BepInEx.BaseUnityPlugin host)
        {
            // Both the type and the method are looked up by name through reflection. If either is
            // absent, the module counts as not running.
            var masteryType = host.GetType().Assembly.GetType("CookingMastery.Plugin");
            var isRunning = host.GetType().GetMethod("IsRunning", new[] { typeof(System.Type) });
            return masteryType != null && isRunning != null && (bool)isRunning.Invoke(host, new object[] { masteryType });
        }
    }
}
