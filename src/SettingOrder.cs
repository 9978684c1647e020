using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Gives every setting an Order for the configuration manager, counting down
/// from 1000 in the order the settings were bound, so the menu lists them as
/// they were added. The attributes object is found by its type name, since
/// the configuration manager itself is not referenced.
/// </summary>
internal static class SettingOrder
{
    internal static void Apply(ConfigFile config)
    {
        // The Description property has no public setter, so the compiler-generated backing field
        // is written directly; when that field is not found, no order is applied at all.
        FieldInfo descriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
        if (descriptionField == null)
        {
            return;
        }

        int order = 1000;
        // Keys is copied to a list first, because rewriting a description while the dictionary is
        // being walked could fail the enumeration.
        foreach (ConfigDefinition definition in config.Keys.ToList())
        {
            ConfigEntryBase entry = config[definition];
            ConfigDescription description = entry.Description;
            object[] tags = description?.Tags ?? new object[0];
            // Matched by type name only, so the configuration manager's own attributes class and
            // the nested one here are both recognised.
            object attributes = tags.FirstOrDefault(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes");
            if (attributes != null)
            {
                // Only an Order that is still unset is filled in.
                FieldInfo field = AccessTools.Field(attributes.GetType(), "Order");
                if (field != null && field.GetValue(attributes) == null)
                {
                    field.SetValue(attributes, order);
                }
            }
            else
            {
                // There is no public path for setting Description on an entry already bound.
                descriptionField.SetValue(entry, new ConfigDescription(
                    description?.Description ?? "",
                    description?.AcceptableValues,
                    tags.Concat(new object[] { new ConfigurationManagerAttributes { Order = order } }).ToArray()));
            }

            // The counter drops for every entry, also for one whose Order was already set, so
            // positions stay tied to binding order. With 3 settings the orders are 1000, 999 and
            // 998.
            order--;
        }
    }

    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
