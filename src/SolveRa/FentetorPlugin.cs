/*
 * Hosts a set of sub-mod components on one plugin object. In a bundle, Awake binds an on/off
 * switch per module, runs one-time migrations recorded in a `.migrated.txt` file next to the
 * config, and lets Apply start or stop each module, now and on every later switch change. Start
 * then compares every running module with a separately loaded plugin carrying the module's old id:
 * either that copy takes over, or the other plugin is switched off through OtherMods. State shared
 * by all copies of this class in the game process lives in AppDomain data slots, so only one copy
 * shows the duplicates popup once the main menu exists. Standalone plugins have no switches and
 * start every module whose required plugins are loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    /// <summary>
    /// A mod that is a bundle of several smaller mods, each switchable in the config.
    ///
    /// All settings of the sub-mods live in ONE config file; inside a bundle each section is prefixed with the
    /// sub-mod's title. Setting names are cleaned of "=", tab, backslash, quotes and brackets (see ModuleConfig).
    /// </summary>
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        /// <summary>Section in the plugin's config file that holds the on/off switches.</summary>
        public const string ModulesSection = "0 - Sub-mods";

        /// <summary>
        /// Set only while StartModule runs, so a module's Awake, which runs inside AddComponent,
        /// can reach its host and info; both are reset to null in the finally block.
        /// </summary>
        internal static FentetorPlugin StartingHost;
        internal static ModuleInfo StartingModule;

        /// <summary>
        /// AppDomain data slot names: every plugin assembly runs in the same AppDomain, so
        /// separately built copies of this class share the values stored under these keys.
        /// </summary>
        const string DuplicatesKey = "fentetor.valheim.duplicates";
        const string DuplicatesShownKey = "fentetor.valheim.duplicates.shown";
        const string PopupOwnerKey = "fentetor.valheim.duplicates.popup2";

        /// <summary>
        /// Turns required plugin ids into readable names for logs and switch descriptions; an id
        /// missing here is shown as it is.
        /// </summary>
        static readonly Dictionary<string, string> RequirementNames = new Dictionary<string, string>
        {
            ["randyknapp.mods.epicloot"] = "Epic Loot", ["com.jotunn.jotunn"] = "Jotunn",
            ["ValheimLegends"] = "Valheim Legends", ["vapok.mods.adventurebackpacks"] = "Adventure Backpacks",
            ["MidnightsFX.StarLevelSystem"] = "Star Level System", ["sosal.nordicrugs"] = "Nordic Rugs",
            ["LuminairPrime.valheim.localcraftfromstorageprime"] = "Local Craft From Storage Prime",
        };

        /// <summary>
        /// Each module's Type is added as a component of this plugin's GameObject; Requires lists
        /// plugin ids that must be loaded, and OldGuid is both the id looked up in the loaded
        /// plugins and the name of the module's old cfg.
        /// </summary>
        protected abstract ModuleInfo[] Modules { get; }

        /// <summary>Standalone plugins are their own mods and keep their own settings; bundles keep the pre-split layout.</summary>
        protected virtual bool Standalone => false;

        internal bool IsStandalone => Standalone;

        /// <summary>
        /// Package name from the plugin name without "Fentetor's ". Standalone: every run of other characters than
        /// letters and digits becomes "_"; bundles: letters and digits only, words joined by "_".
        /// </summary>
        protected virtual string PackageName
        {
            get
            {
                var name = Info.Metadata.Name.Replace("Fentetor's ", "");
                // Example: "Fentetor's Fast Boats!" becomes "Fast Boats!", which gives "Fast_Boats"
                // standalone (run replaced, trailing "_" trimmed) and also "Fast_Boats" in a
                // bundle ("!" dropped, words joined); "A-B" gives "A_B" standalone but "AB" in a
                // bundle.
                if (Standalone) return Regex.Replace(name, "[^A-Za-z0-9]+", "_").Trim('_');
                return string.Join("_", new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray())
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// A module absent from _running is not running. _switches is filled only on the bundle
        /// path of Awake, and Apply reads it, so Apply belongs to bundles only.
        /// </summary>
        readonly Dictionary<ModuleInfo, FentetorModule> _running = new Dictionary<ModuleInfo, FentetorModule>();
        readonly Dictionary<ModuleInfo, ConfigEntry<bool>> _switches = new Dictionary<ModuleInfo, ConfigEntry<bool>>();
        /// <summary>
        /// Keys of one-time steps already done, mirrored one per line in MigratedFile: old module
        /// ids after their settings were taken over, plus markers starting with "#" for first
        /// start, renames, forced-off and per-module once keys.
        /// </summary>
        HashSet<string> _migrated;
        string MigratedFile => Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".migrated.txt");

        protected virtual void Awake()
        {
            // With SaveOnConfigSet on, every Value assignment below is written to disk at once.
            Config.SaveOnConfigSet = true;
            Config.Save();
            // Blank lines and surrounding spaces are ignored; a missing file means no step was
            // done yet.
            _migrated = File.Exists(MigratedFile)
                ? new HashSet<string>(File.ReadAllLines(MigratedFile).Select(l => l.Trim()).Where(l => l.Length > 0))
                : new HashSet<string>();

            // first start: a sub-mod that is off by default but has an old standalone cfg is switched on
            var firstStart = !_migrated.Contains("#switches");

            // Standalone: every sub-mod starts, unless a plugin it needs is missing
            if (Standalone)
            {
                foreach (var module in Modules)
                {
                    // A module needing a plugin that is not loaded is skipped with a warning; all
                    // others start at once, without any switch.
                    var missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                    if (missing.Count > 0)
                    {
                        Logger.LogWarning($"{module.Title}: not started, needs " + string.Join(" and ", missing.Select(r => RequirementNames.TryGetValue(r, out var n) ? n : r)) + ".");
                        continue;
                    }
                    StartModule(module);
                }
                // Returning here leaves _switches empty, so no SettingChanged handlers exist in
                // standalone mode.
                return;
            }

            foreach (var module in Modules)
            {
                var missing = module.Requires.Where(r => !Chainloader.PluginInfos.ContainsKey(r)).ToList();
                // The description names every requirement, loaded or not; two ids give " Needs X
                // and Y." after the module description.
                var needs = module.Requires.Length == 0 ? "" : " Needs " + string.Join(" and ", module.Requires.Select(r => RequirementNames.TryGetValue(r, out var n) ? n : r)) + ".";
                var switchEntry = Config.Bind(ModulesSection, module.Title, module.DefaultOn, module.Description + needs);
                // On the very first start, a module that is off by default is switched on when its
                // old separate cfg exists, since the player used it before.
                if (firstStart && !module.DefaultOn && File.Exists(OldConfigPath(module))) switchEntry.Value = true;
                if (module.FormerTitle != null && !_migrated.Contains("#renamed:" + module.FormerTitle))
                {
                    // RENAMED afterwards: this submod's switch exists under its OLD title — keep what the user chose
                    var configPath = Config.ConfigFilePath;
                    // ReadCfg keys are section, newline, key, so this finds the switch stored
                    // under the old title in the raw file; a value that does not parse as bool
                    // leaves the current switch as it is.
                    if (File.Exists(configPath) && ReadCfg(configPath).TryGetValue(ModulesSection + "\n" + module.FormerTitle, out var was) && bool.TryParse(was, out var wasOn)) switchEntry.Value = wasOn;
                    Remember("#renamed:" + module.FormerTitle);
                }
                // OffOnce forces the switch off a single time, keyed by the old id; after that the
                // player's choice stands.
                if (module.OffOnce && !_migrated.Contains("#off:" + module.OldGuid)) { switchEntry.Value = false; Remember("#off:" + module.OldGuid); }
                _switches[module] = switchEntry;
                var captured = module;
                // ONE handler per module
                switchEntry.SettingChanged += (_, __) => Apply(captured);
                // The switch stays bound and visible, but Apply will not start the module while
                // the plugin is missing.
                if (missing.Count > 0) Logger.LogInfo($"{module.Title}: off, needs {string.Join(", ", missing)}.");
            }
            // Recorded only after the loop, so every module gets the first-start check in the same
            // run.
            if (firstStart) Remember("#switches");
            // Modules start only after every switch exists, in the order of Modules.
            foreach (var module in Modules) Apply(module);
        }

        /// <summary>
        /// Repeats Apply's duplicate check later than Awake, so a plugin with a module's old id
        /// that was not yet in PluginInfos during Awake is caught here.
        /// </summary>
        void Start()
        {
            // A sub-mod that is also installed on its own: when that copy is one of ours, the bundle copy stands
            // down; any other plugin with that id is switched off.
            foreach (var pair in _running.ToList())
            {
                // Skips empty entries and modules whose old id is this plugin's own id.
                if (pair.Value == null || pair.Key.OldGuid == Info.Metadata.GUID) continue;
                if (!Chainloader.PluginInfos.ContainsKey(pair.Key.OldGuid)) continue;
                if (!IsOurSingle(pair.Key.OldGuid))
                {
                    // A plugin with that id that is not built on this class is silenced, and the
                    // bundle copy keeps running.
                    OtherMods.SwitchOff(pair.Key.OldGuid, null, Logger);
                    continue;
                }
                // The loop walks a ToList copy, which allows removing entries from _running inside
                // it.
                pair.Value.Teardown();
                _running.Remove(pair.Key);
                // Forgetting the old id lets the settings take-over run again if the bundle copy
                // starts on a later run without the separate copy.
                Forget(pair.Key.OldGuid);
                LeaveToSingle(pair.Key);
            }
            SettingOrder.Apply(Config);
            // ONE popup per game for all these plugins: whichever copy gets here first shows it
            if (!Application.isBatchMode && AppDomain.CurrentDomain.GetData(PopupOwnerKey) == null)
            {
                // The owner flag is set before the coroutine starts, so the Start of every other
                // copy in the same process skips the popup.
                AppDomain.CurrentDomain.SetData(PopupOwnerKey, true);
                AppDomain.CurrentDomain.SetData(DuplicatesShownKey, true);
                StartCoroutine(ShowDuplicates());
            }
        }

        /// <summary>Duplicate entries ("guid|name") shared by every plugin in this game run.</summary>
        static List<string> Duplicates
        {
            get
            {
                // The list object itself is stored in the AppDomain and shared by reference by
                // every copy; an earlier copy may already have created it.
                var duplicates = AppDomain.CurrentDomain.GetData(DuplicatesKey) as List<string>;
                if (duplicates == null) { duplicates = new List<string>(); AppDomain.CurrentDomain.SetData(DuplicatesKey, duplicates); }
                return duplicates;
            }
        }

        /// <summary>Lists something that stayed off because another mod provides it, for the duplicates popup.</summary>
        internal void ReportReplaced(string what)
        {
            var entry = Info.Metadata.Name.Replace("Fentetor's ", "") + "|" + what;
            if (!Duplicates.Contains(entry)) Duplicates.Add(entry);
        }

        void LeaveToSingle(ModuleInfo module)
        {
            Logger.LogInfo($"{module.Title}: runs as its own mod ({module.OldGuid}), so the copy in {Info.Metadata.Name} stays off.");
        }

        // true when that plugin derives from this base class; matched by the type's full name,
        // since every plugin assembly carries its own copy of it
        static bool IsOurSingle(string guid)
        {
            // A plugin id that is not loaded, or has no instance, counts as not ours.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null) return false;
            for (var type = info.Instance.GetType(); type != null; type = type.BaseType)
                if (type.FullName == "SolveRa.FentetorPlugin") return true;
            return false;
        }

        IEnumerator ShowDuplicates()
        {
            while (FejdStartup.instance == null || !UnifiedPopup.IsAvailable()) yield return new WaitForSeconds(0.5f);
            // After polling every half second until the main menu and the popup system exist, it
            // waits one more second.
            yield return new WaitForSeconds(1f);
            OtherMods.SweepAgain();   // a mod that loaded after our bundled copy got switched off is still found
            var switchedOff = OtherMods.Names();
            // Entries are "guid|name" and only the name after the first "|" is kept; names already
            // in the switched-off list are left out, and an entry without "|" gives IndexOf -1, so
            // the whole string stays.
            var notRemoved = Duplicates.Select(d => d.Substring(d.IndexOf('|') + 1)).Where(n => !switchedOff.Contains(n)).Distinct().OrderBy(n => n).ToList();
            // Nothing to report means no popup.
            if (switchedOff.Count == 0 && notRemoved.Count == 0) yield break;
            var lines = "";
            if (switchedOff.Count > 0)
                lines = "<b>" + string.Join("\n", switchedOff) + "</b>\n\nFentetor's mods do the same, so these are switched off. You can remove them in your mod manager. (To use one of them instead, switch Fentetor's version off in F1 and restart.)";
            if (notRemoved.Count > 0)
                lines += (lines.Length > 0 ? "\n\n" : "") + "<b>" + string.Join("\n", notRemoved) + "</b>\n\nRemove these in your mod manager: until then, the older Fentetor mod that does the same stays off (or update it).";
            UnifiedPopup.Push(new WarningPopup(switchedOff.Count > 0 ? "Mods switched off" : "Remove these mods", lines, () => UnifiedPopup.Pop(), false));
        }

        /// <summary>
        /// Old separate installs kept their settings in "&lt;OldGuid&gt;.cfg" in the config folder.
        /// </summary>
        static string OldConfigPath(ModuleInfo module) => Path.Combine(Paths.ConfigPath, module.OldGuid + ".cfg");

        /// <summary>
        /// True once per key across runs: the key is recorded at once, so any later call, in this
        /// run or the next, returns false. Before Awake has loaded the record, it returns false and
        /// records nothing.
        /// </summary>
        internal bool FirstTime(string key)
        {
            if (_migrated == null || _migrated.Contains(key)) return false;
            Remember(key);
            return true;
        }

        void Remember(string key)
        {
            // Only new keys are appended, one line each; if the write fails, the key is kept in
            // memory for this run only.
            if (!_migrated.Add(key)) return;
            try { File.AppendAllText(MigratedFile, key + Environment.NewLine); } catch (Exception e) { Logger.LogWarning($"Could not write {MigratedFile}: {e.Message}"); }
        }

        // drops a remembered key, so that step runs again on a later start
        void Forget(string key)
        {
            // A removal needs the whole file rewritten from the in-memory set.
            if (!_migrated.Remove(key)) return;
            try { File.WriteAllLines(MigratedFile, _migrated.ToArray()); } catch (Exception e) { Logger.LogWarning($"Could not write {MigratedFile}: {e.Message}"); }
        }

        /// <summary>
        /// Acts only when the switch and the running state differ, so calling it again without a
        /// change does nothing.
        /// </summary>
        void Apply(ModuleInfo module)
        {
            var enabled = _switches[module].Value;
            _running.TryGetValue(module, out var running);
            if (enabled && running == null)
            {
                // With a requirement missing, the module stays off quietly although its switch
                // reads on.
                if (module.Requires.Any(r => !Chainloader.PluginInfos.ContainsKey(r))) return;
                // When a plugin with the module's old id is loaded, our own separate build wins
                // and the bundle copy does not start; any other plugin with that id is silenced,
                // and ours starts.
                if (module.OldGuid != Info.Metadata.GUID && Chainloader.PluginInfos.ContainsKey(module.OldGuid))
                {
                    // the same module runs as its OWN mod: the bundle copy stands down
                    if (IsOurSingle(module.OldGuid)) { LeaveToSingle(module); return; }
                    OtherMods.SwitchOff(module.OldGuid, null, Logger);
                }
                StartModule(module);
            }
            else if (!enabled && running != null)
            {
                // works in play: patches the module adds disappear until the plugin starts again
                running.Teardown();
                _running.Remove(module);
                Logger.LogInfo($"{module.Title}: switched off.");
            }
        }

        void StartModule(ModuleInfo module)
        {
            // StartingHost/StartingModule let the module reach its host and info while it is
            // being added (its Awake runs before Host and Info are set).
            // SettingOrder then puts the settings back in the shipped order.
            StartingHost = this;
            StartingModule = module;
            try
            {
                // Adding the component runs its Awake immediately, while StartingHost and
                // StartingModule are set; Host and Info are assigned only after it returns.
                var m = (FentetorModule)gameObject.AddComponent(module.Type);
                m.Host = this;
                m.Info = module;
                // Recorded before the settings take-over, so an exception there still leaves the
                // module counted as running.
                _running[module] = m;
                MigrateOldSettings(module, m);
            }
            catch (Exception e) { Logger.LogError($"{module.Title} could not start: {e}"); }
            finally { StartingHost = null; StartingModule = null; }
            SettingOrder.Apply(Config);
        }

        // Switched on for the first time as a sub-mod: the player's values live in its old
        // standalone cfg — take over the entries that exist in both. Once per module, ever.
        void MigrateOldSettings(ModuleInfo module, FentetorModule component)
        {
            // Skipped when already done for this old id, or when the old id is this plugin's own,
            // whose cfg is this very file.
            if (_migrated.Contains(module.OldGuid) || module.OldGuid == Info.Metadata.GUID) return;
            var oldPath = OldConfigPath(module);
            if (File.Exists(oldPath) && component.ConfigOrNull != null)
            {
                var old = ReadCfg(oldPath);
                int copied = 0;
                // Matches by the unprefixed section and key recorded in ModuleConfig.Entries, so a
                // bundle's prefixed section still finds the old cfg's plain section.
                foreach (var b in component.ConfigOrNull.Entries)
                {
                    if (!old.TryGetValue(b.Section + "\n" + b.Key, out var raw)) continue;
                    // A failure on one entry is logged and the rest are still copied.
                    try { b.Entry.SetSerializedValue(raw); copied++; }
                    catch (Exception e) { Logger.LogWarning($"{module.Title}: could not copy '{b.Key}': {e.Message}"); }
                }
                // Only entries bound by the time AddComponent returned, that is in the module's
                // Awake, are copied.
                Logger.LogInfo($"{module.Title}: copied {copied} setting(s) from {Path.GetFileName(oldPath)}.");
            }
            // Recorded even when no old cfg exists, so a cfg that appears later is never taken
            // over.
            Remember(module.OldGuid);
        }

        /// <summary>
        /// Simple cfg reader: "[General]" followed by "Speed = 2" gives key "General" + newline +
        /// "Speed" with value "2". Comment lines and lines without " = " are skipped, a repeated
        /// key keeps its last value, and section names are kept as written.
        /// </summary>
        static Dictionary<string, string> ReadCfg(string path)
        {
            var result = new Dictionary<string, string>();
            var section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2); continue; }
                var cut = l.IndexOf(" = ", StringComparison.Ordinal);
                // cut > 0 skips a line that starts with the separator; the value is everything
                // after " = ".
                if (cut > 0) result[section + "\n" + l.Substring(0, cut).Trim()] = l.Substring(cut + 3);
            }
            return result;
        }

        protected virtual void OnDestroy()
        {
            // Modules never remove themselves from _running, so it is cleared after all are torn
            // down.
            foreach (var module in _running.Values.ToList()) module?.Teardown();
            _running.Clear();
        }

        /// <summary>
        /// False for a module that stood down or was switched off, since both are removed from
        /// _running.
        /// </summary>
        public bool IsRunning(Type moduleType) =>
            _running.Any(p => p.Key.Type == moduleType && p.Value != null);
    }
}
