/*
 * Base for each sub-mod component. Its config, log source and Harmony instance are created on
 * first use and work inside the module's Awake already, because they fall back to the host's
 * StartingHost and StartingModule while Host and Info are still unset. ModuleConfig wraps the
 * host's ConfigFile: it prefixes sections in a bundle and records each bound entry, so the host
 * can take over old values and ServerWide can name entries. Teardown undoes only what this module
 * set up.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// One sub-mod. <see cref="Config"/> is the module's own part of the shared settings file,
    /// <see cref="Logger"/> is its own log source, and <see cref="ModuleHarmony"/> holds its own patches.
    ///
    /// Teardown removes the module's server-wide settings and its Harmony patches, then destroys the component;
    /// its config bindings stay in the settings file.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        /// <summary>
        /// Set by the host right after AddComponent returns, so both are null during the module's
        /// own Awake.
        /// </summary>
        internal FentetorPlugin Host;
        internal ModuleInfo Info;

        /// <summary>"The same thing twice": switches the other plugin off, ours does the job.
        /// Returns false when that plugin is not installed (or has no instance).</summary>
        protected bool SwitchOffReplaced(string guid, string name) => OtherMods.SwitchOff(guid, name, Logger);

        /// <summary>Lists something this module left to another mod, for the duplicates popup.</summary>
        protected void ReportReplacedMod(string what) => (Host ?? FentetorPlugin.StartingHost)?.ReportReplaced(what);

        ModuleConfig _config;
        // the module's config, or null while it has not been created yet
        internal ModuleConfig ConfigOrNull => _config;

        /// <summary>True once per key, ever — for one-time upgrade defaults that must not fire again when the player switches off and on.</summary>
        protected bool FirstTime(string key)
        {
            // Keys are scoped by module title: key "v2" in module "Boats" is stored as
            // "#once:Boats:v2". Without a host or a starting host it returns false and records
            // nothing.
            var host = Host ?? FentetorPlugin.StartingHost;
            if (host is null) return false;
            return host.FirstTime($"#once:{(Info ?? FentetorPlugin.StartingModule)?.Title}:{key}");
        }
        /// <summary>
        /// Created on first use with the module title as section prefix in a bundle and none
        /// standalone; first use must come while Host or StartingHost is set.
        /// </summary>
        protected ModuleConfig Config => _config ?? (_config = new ModuleConfig((Host ?? FentetorPlugin.StartingHost).Config, (Host ?? FentetorPlugin.StartingHost).IsStandalone ? null : (Info ?? FentetorPlugin.StartingModule).Title));
        /// <summary>
        /// Cached after first use; each sub-mod logs under a source named after its title.
        /// </summary>
        protected ManualLogSource Logger => _logger ?? (_logger = BepInEx.Logging.Logger.CreateLogSource("Fentetor's " + (Info ?? FentetorPlugin.StartingModule)?.Title));

        ManualLogSource _logger;
        Harmony _harmony;

        /// <summary>
        /// Patches that belong to this module (and only to it).
        ///
        /// Each module uses its OWN Harmony id and unpatches in Teardown.
        /// </summary>
        protected Harmony ModuleHarmony
        {
            get
            {
                if (_harmony != null) return _harmony;
                var ns = GetType().Namespace?.ToLowerInvariant();
                // A fresh random id per instance means UnpatchSelf in Teardown removes only this
                // instance's patches, even when two modules share a namespace.
                return _harmony = new Harmony(ns + "." + Guid.NewGuid().ToString("N"));
            }
        }

        /// <summary>Applies the class's own HarmonyPatch attributes.</summary>
        protected Harmony PatchModule(Type type)
        {
            // Only the given class's own attributes are applied.
            ModuleHarmony.PatchAll(type);
            return ModuleHarmony;
        }

        /// <summary>Patches EVERY class in the module's namespace (and the namespaces below it) that carries an
        /// HarmonyPatch attribute — also patch classes that sit in a separate file of the SAME module.</summary>
        protected Harmony PatchModuleNamespace()
        {
            var ns = GetType().Namespace;
            foreach (var t in AccessTools.GetTypesFromAssembly(GetType().Assembly))
                if (t.Namespace == ns || (t.Namespace != null && ns != null && t.Namespace.StartsWith(ns + "."))) ModuleHarmony.CreateClassProcessor(t).Patch();
            return ModuleHarmony;
        }

        /// <summary>Settings that must match on every client of the server. Called from the sub-mod's Awake.</summary>
        protected void ServerWide(params ConfigEntryBase[] entries)
        {
            // The old id groups these settings, so Teardown removes them all by it.
            var guid = (Info ?? FentetorPlugin.StartingModule)?.OldGuid;
            foreach (var entry in entries)
            {
                if (entry == null) continue;
                // An entry bound through Config is named "section/key" with the unprefixed
                // section; any other entry goes by its own key.
                var bound = Config.Entries.FirstOrDefault(b => b.Entry == entry);
                ServerSettings.Add(guid, Logger, bound != null ? bound.Section + "/" + bound.Key : entry.Definition.Key, entry);
            }
        }

        internal void Teardown()
        {
            // Server settings go first, then the patches, then the log source and the component; a
            // failing unpatch is logged and the component is still destroyed.
            ServerSettings.Remove(Info?.OldGuid);
            try { _harmony?.UnpatchSelf(); } catch (Exception e) { Logger.LogWarning($"Unpatch: {e.Message}"); }
            _logger?.Dispose();
            Destroy(this);
        }
    }

    /// <summary>
    /// Config of one sub-mod in the shared settings file: Bind/Save/File/ConfigFilePath/Reload like a ConfigFile.
    /// Inside a bundle every section gets the sub-mod's title as prefix; standalone it has none.
    /// </summary>
    public sealed class ModuleConfig
    {
        private readonly ConfigFile _file;
        /// <summary>
        /// "Title - " in a bundle and empty standalone, so section "General" in module "Boats" is
        /// stored as "Boats - General".
        /// </summary>
        private readonly string _prefix;
        /// <summary>
        /// Holds the cleaned, unprefixed section and key; binding the same pair again adds no
        /// second record.
        /// </summary>
        internal readonly System.Collections.Generic.List<Bound> Entries = new System.Collections.Generic.List<Bound>();

        internal ModuleConfig(ConfigFile file, string title) { _file = file; _prefix = title == null ? "" : title + " - "; }

        public ConfigFile File => _file;
        internal bool Standalone => _prefix.Length == 0;
        public string ConfigFilePath => _file.ConfigFilePath;
        public void Reload() { }
        public void Save() => _file.Save();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            section = Clean(section);
            key = Clean(key);
            // Binding the same section and key again returns the entry already bound in the file.
            var entry = _file.Bind($"{_prefix}{section}", key, defaultValue, configDescription);
            if (!Entries.Any(b => b.Section == section && b.Key == key))
                Entries.Add(new Bound { Section = section, Key = key, Entry = entry });
            return entry;
        }

        // characters that the config file cannot hold in a section or key name
        static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        /// <summary>
        /// Names without these characters pass unchanged; otherwise the characters are removed and
        /// the result trimmed, so "Speed [x]" becomes "Speed x".
        /// </summary>
        static string Clean(string name) => name.IndexOfAny(Invalid) < 0 ? name : string.Join("", name.Split(Invalid)).Trim();

        public sealed class Bound
        {
            public string Section;
            public string Key;
            public ConfigEntryBase Entry;
        }
        /// <summary>Old-style call: Bind(section, key, value, "description").</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Goes through the same cleaning and recording as the main Bind.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(definition.Section, definition.Key, defaultValue, configDescription);

        /// <summary>Reads an entry of THIS module (the module's prefix is put before the section).</summary>
        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry) =>
            _file.TryGetEntry(new ConfigDefinition(_prefix + definition.Section, definition.Key), out entry);
    }
}
