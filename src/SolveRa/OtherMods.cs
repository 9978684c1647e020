/*
 * Silences another loaded plugin in place: behaviours from its assembly are disabled, its Harmony
 * patches removed and its setting-change handlers stripped. It is then recorded in a process-wide
 * list shared through AppDomain data, so every copy of this class sees the same entries. The host
 * calls SwitchOff at start, SweepAgain before the popup, and Names to list what was switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// "The same thing twice" — a bundle and separate mods are built from the SAME sources, with the
    /// SAME config keys and section names. When both are installed, an action may run twice, so we
    /// switch the OTHER plugin off, in-game, after it loaded: disable its MonoBehaviours, unsubscribe
    /// its setting handlers, unpatch ONLY its Harmony patches (other mods' patches stay).
    /// The player is told to remove the switched-off plugin: one popup per game start.
    /// </summary>
    internal static class OtherMods
    {
        /// <summary>
        /// AppDomain slot holding "guid|name" lines, shared by every assembly that carries this
        /// class.
        /// </summary>
        const string SwitchedKey = "fentetor.valheim.switchedoff";

        static List<string> Switched
        {
            get
            {
                var switched = AppDomain.CurrentDomain.GetData(SwitchedKey) as List<string>;
                if (switched == null) { switched = new List<string>(); AppDomain.CurrentDomain.SetData(SwitchedKey, switched); }
                return switched;
            }
        }

        /// <summary>
        /// Names only, sorted and without repeats: "a.b|Boats" gives "Boats".
        /// </summary>
        internal static List<string> Names() => Switched.Select(l => l.Substring(l.IndexOf('|') + 1)).Distinct().OrderBy(n => n).ToList();

        /// <summary>false = that plugin is not (any longer) installed.</summary>
        internal static bool SwitchOff(string guid, string name, ManualLogSource log)
        {
            // Returns false when the id is not loaded or has no instance; otherwise it silences
            // the plugin on every call, but logs and records it only the first time per id.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null) return false;
            name = name ?? info.Metadata?.Name ?? guid;
            var patches = Silence(info.Instance);
            // Matching on the id plus "|" keeps one id from matching a longer id that starts with
            // it.
            if (!Switched.Any(l => l.StartsWith(guid + "|", StringComparison.Ordinal)))
            {
                Switched.Add(guid + "|" + name);
                log?.LogWarning($"{name} is installed too: switched it off ({patches} patches removed), ours does its job. You can remove it.");
            }
            return true;
        }

        internal static void SweepAgain()
        {
            // silences every plugin switched off earlier once more: what it set up after the first switch-off goes too
            foreach (var line in Switched.ToList())
            {
                // The id is the text before the first "|".
                var guid = line.Substring(0, line.IndexOf('|'));
                if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null) Silence(info.Instance);
            }
        }

        static int Silence(BaseUnityPlugin plugin)
        {
            var assembly = plugin.GetType().Assembly;
            // A plugin from this same assembly is never silenced, since that would disable the
            // caller.
            if (assembly == typeof(OtherMods).Assembly) return 0;   // that is us
            int removed = 0;
            try
            {
                // Inactive objects are included, so behaviours not yet enabled are caught too;
                // every one from the plugin's assembly is stopped and disabled.
                foreach (var mb in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (mb == null || mb.GetType().Assembly != assembly) continue;
                    mb.StopAllCoroutines();
                    mb.enabled = false;
                }
                if (plugin.enabled) plugin.enabled = false;   // the plugin itself too
                foreach (var original in Harmony.GetAllPatchedMethods().ToList())
                {
                    var info = Harmony.GetPatchInfo(original);
                    if (info == null) continue;
                    // every patch TYPE, not just prefix/postfix — a transpiler or a finalizer of the
                    // other mod would otherwise keep running and double the work
                    foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                                              .Concat(info.Finalizers).Concat(info.ILManipulators).ToList())
                    {
                        var owner = patch.PatchMethod?.DeclaringType;
                        if (owner == null || owner.Assembly != assembly) continue;
                        // Patches from a ServerSync namespace inside that assembly are kept.
                        if (!(owner.Namespace ?? "").StartsWith("ServerSync", StringComparison.Ordinal))   // server sync stays
                        {
                            // Unpatches through the patch's own owner id and removes only that
                            // patch method; a failing unpatch is not counted.
                            try { new Harmony(patch.owner).Unpatch(original, patch.PatchMethod); removed++; } catch (Exception) { }
                        }
                    }
                }
                Unhook(plugin.Config, assembly);   // its config handlers no longer restart its functions on a setting change
            }
            catch (Exception) { }
            // Any failure ends the sweep early, and the count of patches removed up to then is
            // returned.
            return removed;
        }

        /// <summary>The other plugin's SettingChanged handlers stay subscribed after it is switched off
        /// (BepInEx ConfigFile keeps the delegate): a settings change would then restart its functions next
        /// to ours. Its handlers are removed from the events of its config file and of every entry.</summary>
        static void Unhook(ConfigFile config, Assembly assembly)
        {
            if (config == null) return;
            // The file-level event is stripped first, then each entry's own event.
            Strip(config, typeof(ConfigFile), assembly);
            foreach (var pair in config) Strip(pair.Value, pair.Value.GetType(), assembly);
        }

        static void Strip(object owner, Type type, Assembly assembly)
        {
            // Reads the private field behind the SettingChanged event by reflection; a type
            // without such a field, or with no handlers, is left alone.
            var field = type.GetField("SettingChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            if (owner == null || field == null || !(field.GetValue(owner) is Delegate handlers)) return;
            // Drops handlers whose method comes from the silenced assembly; a handler with no
            // declaring type is kept.
            var kept = handlers.GetInvocationList()
                .Where(d => d.Method.DeclaringType == null || d.Method.DeclaringType.Assembly != assembly).ToArray();
            // Written back only when something was dropped; if nothing is left, the field is set
            // to null.
            if (kept.Length < handlers.GetInvocationList().Length) field.SetValue(owner, kept.Length == 0 ? null : Delegate.Combine(kept));
        }
    }
}
