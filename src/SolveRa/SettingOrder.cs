/*
 * Sets a settings-menu Order on every config entry, counting down from 1000 in key order, so the
 * first key sorts highest. An existing attributes tag gets the value filled in; otherwise the
 * description is rebuilt with a new tag.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
namespace SolveRa { internal static class SettingOrder {
    internal static void Apply(ConfigFile config) {
        var descriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
        if (descriptionField == null) return;
        int order = 1000;
        foreach (var def in config.Keys.ToList()) {
            var entry = config[def];
            var desc = entry.Description;
            var tags = desc?.Tags ?? new object[0];
            // The tag is matched by type name, so a tag with that name from any assembly is
            // reused.
            var attributes = tags.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
            if (attributes != null) {
                var orderField = AccessTools.Field(attributes.GetType(), "Order");
                // An Order that is already set is left as is.
                if (orderField != null && orderField.GetValue(attributes) == null) orderField.SetValue(attributes, order);
            } else {
                descriptionField.SetValue(entry, new ConfigDescription(desc?.Description ?? "", desc?.AcceptableValues,
                    tags.Concat(new object[] { new ConfigurationManagerAttributes { Order = order } }).ToArray()));
            }
            order--;
        }
    }
    internal sealed class ConfigurationManagerAttributes { public int? Order; }
} }
