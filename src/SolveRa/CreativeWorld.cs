/*
 * Reports whether another plugin, looked up by its GUID in the BepInEx plugin list, is loaded and
 * has its static _active bool set. Reflection finds the field only once, so if the plugin is
 * absent at that first read, Active stays false from then on.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    // Whether the creative world plugin is loaded and currently active, read from its own field.
    internal static class CreativeWorld
    {
        const string Guid = "fentetor.valheim.creativeworld";
        static FieldInfo _active; static bool _looked;
        internal static bool Active
        {
            get
            {
                if (!_looked)
                {
                    _looked = true;
                    PluginInfo other;
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out other) && other.Instance != null)
                        _active = AccessTools.Field(other.Instance.GetType(), "_active");
                }
                return _active != null && (bool)_active.GetValue(null);
            }
        }
    }

}
