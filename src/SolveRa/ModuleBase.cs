using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// One part inside a combined mod. It gets a component, its settings and
    /// an on/off switch in the mod's configuration, and its patches can be
    /// removed again while the game is running. When the part is installed
    /// as its own mod too, the copy inside the combined mod stays off.
    /// </summary>
    public sealed class ModuleInfo
    {
        public ModuleInfo(Type type, string title, string oldGuid, string description, string[] requires = null, bool defaultOn = true, bool offOnce = false, string formerTitle = null)
        {
            OffOnce = offOnce;
            FormerTitle = formerTitle;
            Type = type;
            Title = title;
            OldGuid = oldGuid;
            Description = description;
            // Null becomes an empty array, so callers can use Requires.Length and Any without a
            // null check.
            Requires = requires ?? new string[0];
            DefaultOn = defaultOn;
        }

        public readonly Type Type;
        public readonly string Title;
        public readonly string OldGuid;
        public readonly string Description;
        public readonly string[] Requires;
        public readonly bool DefaultOn;
        /// <summary>Switches the module off once, on the first start that sees this flag.</summary>
        public readonly bool OffOnce;
        /// <summary>The title this switch went under before a rename, whose saved value is carried over once.</summary>
        public readonly string FormerTitle;
    }

    /// <summary>
    /// The host of a combined mod. It gives each module a switch, starts and
    /// stops the modules as the switches change and copies each module's old
    /// settings across once.
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        public const string ModulesSection = "0 - Sub-mods";

        protected abstract ModuleInfo[] Modules { get; }

        /// <summary>A module loaded as its own plugin rather than one of several inside a mod. It gets no switches, and each module starts when what it needs is installed.</summary>
        protected virtual bool Standalone => false;
        internal bool IsStandalone => Standalone;

        /// <summary>
        /// One key per line: finished old GUIDs, "#switches", "#renamed:", "#off:" and "#once:"
        /// keys.
        /// </summary>
        private string MigratedFile => Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".migrated.txt");

        protected virtual void Awake()
        {
            // Every switch and setting is written as soon as it changes.
            Config.SaveOnConfigSet = true;
            // Saving straight away writes the file even before anything is bound.
            Config.Save();
            _migrated = File.Exists(MigratedFile)
                ? new HashSet<string>(File.ReadAllLines(MigratedFile).Select(l => l.Trim()).Where(l => l.Length > 0))
                : new HashSet<string>();
            // An install with no marker file yet is treated as a first start.
            bool firstStart = !_migrated.Contains(FirstStartMarker);

            if (Standalone)
            {
                foreach (ModuleInfo module in Modules)
                {
                    // Standalone modules get no switch and no duplicate check, and each one starts
                    // only when all its requirements are loaded.
                    List<string> missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                    if (missing.Count > 0)
                    {
                        Logger.LogWarning($"{module.Title}: not started, needs {string.Join(" and ", missing.Select(r => RequirementNames.TryGetValue(r, out string needed) ? needed : r))}.");
                        continue;
                    }

                    StartModule(module);
                }

                return;
            }

            // A switch is bound for every module, also for one whose
            // requirements are missing.
            foreach (ModuleInfo module in Modules)
            {
                List<string> missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                string needs = module.Requires.Length == 0 ? "" : " Needs " + string.Join(" and ", module.Requires.Select(r => RequirementNames.TryGetValue(r, out string needed) ? needed : r)) + ".";
                ConfigEntry<bool> toggle = Config.Bind(ModulesSection, module.Title, module.DefaultOn, module.Description + needs);
                // On the first start, a module that is off by default is switched on when its old config file shows it was installed on its own.
                if (firstStart && !module.DefaultOn && File.Exists(OldConfigPath(module)))
                {
                    toggle.Value = true;
                }
                if (module.FormerTitle != null && !_migrated.Contains("#renamed:" + module.FormerTitle))
                {
                    // The value saved under the former title is carried over once.
                    if (File.Exists(Config.ConfigFilePath) && ReadCfg(Config.ConfigFilePath).TryGetValue($"{ModulesSection}\n{module.FormerTitle}", out string was) && bool.TryParse(was, out bool wasOn))
                    {
                        toggle.Value = wasOn;
                    }
                    // Recorded even when no value was found, so the carry-over is attempted only
                    // once.
                    Remember("#renamed:" + module.FormerTitle);
                }
                // Runs after the rename carry-over, so a one-time off wins over a carried-over on.
                if (module.OffOnce && !_migrated.Contains("#off:" + module.OldGuid))
                {
                    toggle.Value = false;
                    Remember("#off:" + module.OldGuid);
                }
                _switches[module] = toggle;
                // A copy for the closure, so each handler applies its own module.
                ModuleInfo captured = module;
                toggle.SettingChanged += (_, __) => Apply(captured);
                if (missing.Count > 0)
                {
                    Logger.LogInfo($"{module.Title}: off, needs {string.Join(", ", missing)}.");
                }
            }

            if (firstStart)
            {
                Remember(FirstStartMarker);
            }

            foreach (ModuleInfo module in Modules)
            {
                // Applied only after every switch is bound and the first-start marker is written.
                Apply(module);
            }
        }

        private void Start()
        {
            // Once every plugin has loaded, a module whose separate mod is
            // installed too stands down here, so it does not run twice.
            foreach (KeyValuePair<ModuleInfo, FentetorModule> copy in _running.ToList())
            {
                // A module whose OldGuid is this plugin's own GUID is never its own duplicate.
                if (copy.Value != null && copy.Key.OldGuid != Info.Metadata.GUID && Chainloader.PluginInfos.ContainsKey(copy.Key.OldGuid))
                {
                    copy.Value.Teardown();
                    _running.Remove(copy.Key);
                    // The separate mod on disk is the copy that runs now, and it carries its own old settings over, so the copy that lost must carry none.
                    Forget(copy.Key.OldGuid);
                    ReportDuplicate(copy.Key);
                }
            }

            // Orders every setting now, once everything is registered.
            SettingOrder.Apply(Config);

            // The popup waits for the start screen; in batch mode there is none.
            if (!Application.isBatchMode)
            {
                StartCoroutine(ShowDuplicates());
            }
        }

        /// <summary>
        /// Duplicates found across every combined mod, shared on the app
        /// domain. Each combined mod bundles a copy of SolveRa, so a static
        /// here would be a different one per mod.
        /// </summary>
        private static List<string> Duplicates
        {
            get
            {
                // Stored on the AppDomain under a fixed key, so every bundled copy of SolveRa
                // shares one list, provided each stores a List<string> of the same type.
                if (!(AppDomain.CurrentDomain.GetData(DuplicatesKey) is List<string> list))
                {
                    list = new List<string>();
                    AppDomain.CurrentDomain.SetData(DuplicatesKey, list);
                }

                return list;
            }
        }

        private void ReportDuplicate(ModuleInfo module)
        {
            // The separate mod wins. When it is one of ours on its own, that
            // is only logged; otherwise it is listed for the popup.
            if (IsOurSingle(module.OldGuid))
            {
                Logger.LogInfo($"{module.Title}: runs as its own mod ({module.OldGuid}), so the copy in {Info.Metadata.Name} stays off.");
                return;
            }

            Logger.LogWarning($"{module.Title}: not started, because the separate mod ({module.OldGuid}) is installed too. Remove that one.");
            // Format "mod|module", split again on '|' for the popup; a '|' in a title would break
            // the grouping.
            string entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + module.Title;
            if (!Duplicates.Contains(entry))
            {
                Duplicates.Add(entry);
            }
        }

        /// <summary>Whether the loaded mod for this guid is one of ours, told by its plugin deriving from FentetorPlugin.</summary>
        private static bool IsOurSingle(string guid)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
            {
                return false;
            }

            // Checked by full type name up the base chain, since each bundled copy has its own
            // FentetorPlugin type.
            for (Type t = info.Instance.GetType(); t != null; t = t.BaseType)
            {
                if (t.FullName == "SolveRa.FentetorPlugin")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Lists something that stayed off because another mod provides it, for the duplicates popup.</summary>
        internal void ReportReplaced(string what)
        {
            string entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + what;
            if (!Duplicates.Contains(entry))
            {
                Duplicates.Add(entry);
            }
        }

        private IEnumerator ShowDuplicates()
        {
            // Polled every half second until the start screen and popup system exist.
            while (FejdStartup.instance == null || !UnifiedPopup.IsAvailable())
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return new WaitForSeconds(1f);
            // The shown flag is shared on the AppDomain, so only the first combined mod to get
            // here shows the popup, listing every mod's entries.
            if (Duplicates.Count == 0 || AppDomain.CurrentDomain.GetData(DuplicatesShownKey) != null)
            {
                yield break;
            }

            AppDomain.CurrentDomain.SetData(DuplicatesShownKey, true);

            // One line per combined mod.
            IEnumerable<string> lines = Duplicates
                .Select(d => d.Split('|'))
                .GroupBy(d => d[0])
                .Select(g => $"<b>{g.Key}:</b> {string.Join(", ", g.Select(d => d[1]))}");

            UnifiedPopup.Push(new WarningPopup(
                "Mods installed twice",
                "These mods are installed twice: on their own and inside one of our combined mods.\n\n"
                    + string.Join("\n", lines)
                    + "\n\nThe copy in the combined mod stays off until you remove the separate ones in your mod manager (or make a new profile with Fentetor Modpack). Your settings are copied over.",
                () => UnifiedPopup.Pop(), false));
        }

        private static string OldConfigPath(ModuleInfo module) { return Path.Combine(Paths.ConfigPath, module.OldGuid + ".cfg"); }

        /// <summary>Whether this key is being done for the first time on this install; the key is recorded as done.</summary>
        internal bool FirstTime(string key)
        {
            // Null before Awake has read the file, so nothing counts as a first time that early.
            if (_migrated == null || _migrated.Contains(key))
            {
                return false;
            }

            Remember(key);
            return true;
        }

        private void Remember(string key)
        {
            // Only new keys are appended, so the file gets no duplicate lines.
            if (!_migrated.Add(key))
            {
                return;
            }

            try { File.AppendAllText(MigratedFile, key + Environment.NewLine); }
            catch (Exception ex) { Logger.LogWarning($"Could not write {MigratedFile}: {ex.Message}"); }
        }


        /// <summary>Takes a key off the list again.</summary>
        private void Forget(string key)
        {
            if (!_migrated.Remove(key))
            {
                return;
            }

            // Removal rewrites the whole file from the set, which loses the original line order.
            try { File.WriteAllLines(MigratedFile, _migrated.ToArray()); }
            catch (Exception ex) { Logger.LogWarning($"Could not write {MigratedFile}: {ex.Message}"); }
        }
        private void Apply(ModuleInfo module)
        {
            bool wanted = _switches[module].Value;
            _running.TryGetValue(module, out FentetorModule running);
            if (wanted && running == null)
            {
                // A switch that is on waits quietly while requirements are missing; it starts when
                // it is switched again and they are present.
                if (module.Requires.Any(r => !Chainloader.PluginInfos.ContainsKey(r)))
                {
                    return;
                }

                // The separate copy supersedes this one.
                if (Chainloader.PluginInfos.ContainsKey(module.OldGuid))
                {
                    ReportDuplicate(module);
                    return;
                }

                StartModule(module);
                return;
            }

            if (!wanted && running != null)
            {
                running.Teardown();
                _running.Remove(module);
                Logger.LogInfo($"{module.Title}: switched off.");
            }
        }

        /// <summary>The host starting a module right now, for a module that reads it before its own Host is set.</summary>
        internal static FentetorPlugin StartingHost;
        /// <summary>The module being started right now.</summary>
        internal static ModuleInfo StartingModule;

        private void StartModule(ModuleInfo module)
        {
            // Set before AddComponent, because the module's Awake runs inside that call, before
            // Host and Info are assigned.
            StartingHost = this;
            StartingModule = module;
            try
            {
                FentetorModule component = (FentetorModule)gameObject.AddComponent(module.Type);
                component.Host = this;
                component.Info = module;
                // The module is recorded before migration, so a failed migration still leaves it
                // running and tracked.
                _running[module] = component;
                MigrateOldSettings(module, component);
            }
            catch (Exception ex)
            {
                Logger.LogError($"{module.Title} could not start: {ex}");
            }
            finally
            {
                StartingHost = null;
                StartingModule = null;
            }

            // Settings bound by this module get their order now, including after switching on at
            // runtime.
            SettingOrder.Apply(Config);
        }

        /// <summary>
        /// Copies each old setting from the module's old config file into the
        /// new one, once per module. A setting that cannot be copied is logged.
        /// </summary>
        private void MigrateOldSettings(ModuleInfo module, FentetorModule component)
        {
            // Each GUID is migrated once; a plugin whose OldGuid is its own GUID has no separate
            // file to copy from.
            if (_migrated.Contains(module.OldGuid) || module.OldGuid == Info.Metadata.GUID)
            {
                return;
            }

            string oldPath = OldConfigPath(module);
            // Nothing is copied when the module never read its Config, but the GUID is still
            // recorded as done below.
            if (File.Exists(oldPath) && component.ConfigOrNull != null)
            {
                Dictionary<string, string> old = ReadCfg(oldPath);
                int copied = 0;
                foreach (ModuleConfig.Bound setting in component.ConfigOrNull.Entries)
                {
                    if (!old.TryGetValue(setting.Section + "\n" + setting.Key, out string value))
                    {
                        continue;
                    }

                    try
                    {
                        // Each value is parsed by the entry's own type converter; with
                        // SaveOnConfigSet the file is written on each set.
                        setting.Entry.SetSerializedValue(value);
                        copied++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"{module.Title}: could not copy '{setting.Key}': {ex.Message}");
                    }
                }

                Logger.LogInfo($"{module.Title}: copied {copied} setting(s) from {Path.GetFileName(oldPath)}.");
            }

            // Recorded even with no old file, so a file that appears later is not copied.
            Remember(module.OldGuid);
        }

        /// <summary>The values of a config file, keyed by section and key.</summary>
        private static Dictionary<string, string> ReadCfg(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are kept as written. The module prefix is not stripped, so old
                    // standalone files match on bare section names.
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                // Only the first " = " counts, so a value may contain " = ". A key with no space
                // before '=' is skipped.
                int split = line.IndexOf(" = ", StringComparison.Ordinal);
                if (split > 0)
                {
                    values[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 3);
                }
            }

            return values;
        }

        protected virtual void OnDestroy()
        {
            foreach (FentetorModule module in _running.Values.ToList())
            {
                module?.Teardown();
            }

            _running.Clear();
        }

        /// <summary>Whether a module of this type is running.</summary>
        public bool IsRunning(Type moduleType)
        {
            // A ModuleInfo whose value is null does not count as running.
            return _running.Any(p => p.Key.Type == moduleType && p.Value != null);
        }

        private HashSet<string> _migrated;
        private readonly Dictionary<ModuleInfo, FentetorModule> _running = new Dictionary<ModuleInfo, FentetorModule>();
        private readonly Dictionary<ModuleInfo, ConfigEntry<bool>> _switches = new Dictionary<ModuleInfo, ConfigEntry<bool>>();
        private const string FirstStartMarker = "#switches";
        private const string DuplicatesKey = "fentetor.valheim.duplicates";
        private const string DuplicatesShownKey = "fentetor.valheim.duplicates.shown";

        private static readonly Dictionary<string, string> RequirementNames = new Dictionary<string, string>
        {
            { "randyknapp.mods.epicloot", "Epic Loot" },
            { "com.jotunn.jotunn", "Jotunn" },
            { "ValheimLegends", "Valheim Legends" },
            { "vapok.mods.adventurebackpacks", "Adventure Backpacks" },
            { "MidnightsFX.StarLevelSystem", "Star Level System" },
            { "sosal.nordicrugs", "Nordic Rugs" },
            { "LuminairPrime.valheim.localcraftfromstorageprime", "Local Craft From Storage Prime" },
        };
    }

    /// <summary>
    /// One part of a combined mod, run as a component of its host.
    /// </summary>
    public abstract class FentetorModule : MonoBehaviour
    {
        internal FentetorPlugin Host;
        internal ModuleInfo Info;
        private ModuleConfig _config;
        private ManualLogSource _logger;
        private Harmony _harmony;

        /// <summary>Lists something this module left to another mod, for the duplicates popup.</summary>
        protected void ReportReplacedMod(string what)
        {
            // StartingHost covers calls made from the module's Awake, before Host is set.
            FentetorPlugin host = Host ?? FentetorPlugin.StartingHost;
            if (host == null)
            {
                return;
            }

            host.ReportReplaced(what);
        }

        /// <summary>The module's settings once the Config property has been read, otherwise null.</summary>
        internal ModuleConfig ConfigOrNull => _config;

        /// <summary>Whether this key is being done for the first time on this install, so one-time fixes are written as "did this, if not done yet then do it".</summary>
        protected bool FirstTime(string key)
        {
            FentetorPlugin host = Host ?? FentetorPlugin.StartingHost;
            if (host == null)
            {
                return false;
            }

            // A null module title still builds a key, of the form "#once::key".
            return host.FirstTime("#once:" + (Info ?? FentetorPlugin.StartingModule)?.Title + ":" + key);
        }

        /// <summary>
        /// The settings of this module, in the host's configuration file:
        /// under the module's title inside a combined mod, without a prefix
        /// when it is standalone.
        /// </summary>
        protected ModuleConfig Config => _config ?? (_config = new ModuleConfig((Host ?? FentetorPlugin.StartingHost).Config, (Host ?? FentetorPlugin.StartingHost).IsStandalone ? null : (Info ?? FentetorPlugin.StartingModule).Title));

        /// <summary>A log source named "Fentetor's &lt;Module>", since each module sits under a different plugin's name there.</summary>
        protected ManualLogSource Logger => _logger ?? (_logger = BepInEx.Logging.Logger.CreateLogSource("Fentetor's " + (Info ?? FentetorPlugin.StartingModule)?.Title));

        /// <summary>Patches this module can take off again, instead of staying until the game closes.</summary>
        protected Harmony ModuleHarmony => _harmony ?? (_harmony = new Harmony(GetType().Namespace?.ToLowerInvariant() + "." + Guid.NewGuid().ToString("N")));

        /// <summary>Patches every attributed method in a class.</summary>
        protected Harmony PatchModule(Type type)
        {
            ModuleHarmony.PatchAll(type);
            return ModuleHarmony;
        }

        /// <summary>
        /// Patches every class in this module's namespace and the namespaces
        /// below it.
        /// </summary>
        protected Harmony PatchModuleNamespace()
        {
            string ns = GetType().Namespace;
            foreach (Type type in AccessTools.GetTypesFromAssembly(GetType().Assembly))
            {
                // Matches on a namespace prefix plus a dot, so a sibling namespace that only
                // shares its start is left out; the global namespace matches only when the
                // module's is global too.
                if (type.Namespace == ns || (type.Namespace != null && ns != null && type.Namespace.StartsWith(ns + ".")))
                {
                    ModuleHarmony.CreateClassProcessor(type).Patch();
                }
            }

            return ModuleHarmony;
        }

        internal void Teardown()
        {
            // Only a Harmony that was created is unpatched; an unpatch failure is logged and the
            // component is still destroyed.
            try { _harmony?.UnpatchSelf(); }
            catch (Exception ex) { Logger.LogWarning("Unpatch: " + ex.Message); }
            _logger?.Dispose();
            Destroy(this);
        }
    }

    /// <summary>
    /// The settings of one module. Its sections carry the module's title as
    /// a prefix, and every bound entry is remembered so its old value can be
    /// copied across.
    /// </summary>
    public sealed class ModuleConfig
    {
        /// <summary>Characters removed from section and key names before binding.</summary>
        private static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        private readonly ConfigFile _file;
        private readonly string _prefix;

        internal readonly List<Bound> Entries = new List<Bound>();

        internal ModuleConfig(ConfigFile file, string title)
        {
            _file = file;
            _prefix = title == null ? "" : title + " - ";
        }

        public ConfigFile File => _file;
        public string ConfigFilePath => _file.ConfigFilePath;

        /// <summary>Does nothing; the shared file is not re-read per module.</summary>
        public void Reload()
        {
        }

        public void Save() { _file.Save(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            section = Clean(section);
            key = Clean(key);
            ConfigEntry<T> entry = _file.Bind(_prefix + section, key, defaultValue, configDescription);
            // Entries are keyed on the cleaned name without the prefix, which is what
            // MigrateOldSettings looks up in the old file.
            if (!Entries.Any(b => b.Section == section && b.Key == key))
            {
                Entries.Add(new Bound { Section = section, Key = key, Entry = entry });
            }
            return entry;
        }

        private static string Clean(string name)
        {
            if (name.IndexOfAny(Invalid) < 0)
            {
                return name;
            }

            // Removed rather than replaced.
            string[] parts = name.Split(Invalid, StringSplitOptions.None);
            // Removing can leave an empty name, for example "[]", or make two different names
            // equal.
            return string.Join("", parts).Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(definition.Section, definition.Key, defaultValue, configDescription);
        }

        /// <summary>Looks a setting up again once it is bound, for example to change a value at runtime.</summary>
        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            // The definition is not cleaned here, so it must use the cleaned names that Bind
            // stored.
            return _file.TryGetEntry(new ConfigDefinition(_prefix + definition.Section, definition.Key), out entry);
        }

        public sealed class Bound { public string Section; public string Key; public ConfigEntryBase Entry; }
    }
}
