/*
 * Tests the host plug-in that carries several modules. It covers module switches in the modules
 * config section, modules whose required plug-in is absent, one-time carry-over of old per-module
 * config files, clashes with copies installed separately, the once-per-game popup, the order given
 * to settings, and Auto Fuel pausing in the creative world. The classes after HostTests are extra
 * BepInEx plug-ins. They load only when World.Start gets the test assembly through `also`, which
 * lets a test put another mod with a module's id beside the bundle.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// Reads a module's on/off switch by its title; the TryGetEntry result is not checked, so a
        /// title with no switch gives null.
        /// </summary>
        static ConfigEntry<bool> Switch(string title)
        {
            World.Bundle.Config.TryGetEntry<bool>(SolveRa.FentetorPlugin.ModulesSection, title, out var entry);
            return entry;
        }

        [Fact]
        public void SwitchingAModuleOffAndOnInPlayTearsItDownAndStartsItAfresh()
        {
            var bundle = World.Start();
            var barrel = new GameObject("fermenter").AddComponent<Fermenter>();
            barrel.m_conversion.Add(new Fermenter.ItemConversion { m_from = World.Item("MeadBaseTasty").GetComponent<ItemDrop>(), m_to = World.Item("MeadTasty").GetComponent<ItemDrop>() });
            // Called directly with a sender of 0 instead of through the RPC, so the fermenter
            // holds a base and its hover text has a "Ready in" line to check.
            barrel.RPC_AddItem(0, "MeadBaseTasty".GetStableHashCode(), false);
            // Kept from before the switch so the test can show the old component is destroyed, not
            // just disabled.
            var first = bundle.GetComponent<FermenterTimer.Plugin>();
            Assert.Contains("Ready in", barrel.GetHoverText());

            Switch("Fermenter Timer").Value = false;
            Frames.Play();
            // Unity's overloaded == makes a destroyed component compare equal to null, so this
            // checks destruction.
            Assert.True(first == null);
            Assert.False(bundle.IsRunning(typeof(FermenterTimer.Plugin)));
            Assert.DoesNotContain("Ready in", barrel.GetHoverText());
            Assert.True(World.Logged("Fermenter Timer: switched off."));
            // The new switch value is also written to the config file text.
            Assert.Contains("Fermenter Timer = false", World.Cfg);

            Switch("Fermenter Timer").Value = true;
            Frames.Play();
            // Switching back on adds a fresh component, which puts the timer line back into the
            // hover text.
            Assert.True(bundle.GetComponent<FermenterTimer.Plugin>() != null);
            Assert.Contains("Ready in", barrel.GetHoverText());
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void AModuleWhoseRequiredPluginIsMissingStaysOffWithItsSwitchWritten()
        {
            // With replacements false, the three storage modules report that the plug-in they need
            // is absent.
            var bundle = World.Start(replacements: false);
            foreach (var (title, type) in new[] { ("Shift Fill From Storage", typeof(ShiftFillFromStorage.Plugin)),
                         ("Craft From Storage Speedup", typeof(CraftStorageSpeedup.Plugin)), ("Craft Storage Count", typeof(CraftStorageCount.Plugin)) })
            {
                Assert.False(bundle.IsRunning(type));
                Assert.True(bundle.GetComponent(type) == null);
                Assert.True(World.Logged(title + ": off, needs " + LocalCraftFromStoragePrime.Plugin.Guid + "."));
                // The switch is still written as true, so the module stays off because of the
                // missing plug-in and not because of its switch; the leading "\n" anchors the key
                // at a line start, and removing "\r" lets Windows line endings match too.
                Assert.Contains("\n" + title + " = true", World.Cfg.Replace("\r", ""));
            }
            Assert.True(bundle.IsRunning(typeof(AutoFuel.Plugin)));
        }

        [Fact]
        public void OldSettingsAreCarriedOverOnceAndFirstTimeStepsRunOnceAcrossStarts()
        {
            const string oldKinds = "Weapons, Shields, Ammo, Armor, Utility, Tools, Food, Meads, Materials, Other";
            // A fresh temporary folder holds old-style config files named after module ids, which
            // the bundle reads at start.
            var dir = Directory.CreateTempSubdirectory("fentetor-test-").FullName;
            // Three of the four keys exist in the bundle's section; "Gone setting" has no
            // counterpart, which is why the log below reports 3 copied.
            File.WriteAllText(Path.Combine(dir, AutoFermenter.Plugin.Guid + ".cfg"),
                "[General]\nChest range (m) = 20\nFill from chests = false\nSpeed multiplier = 3\nGone setting = 5\n");
            // The old kind order has no "Throwables" and the mould setting is false; after start
            // the order begins "Weapons, Throwables," and the mould setting is true, so both
            // written values are replaced on this first start.
            File.WriteAllText(Path.Combine(dir, ElsaDex.Plugin.Guid + ".cfg"), "[Recipe Sort and Search - Sorting]\nKind order = " + oldKinds
                + "\n[Recycle Tab - General]\nDeep North gear gives back its mould = false\n");
            var bundle = World.Start(configDir: dir);
            var range = Entry<float>("Auto Fermenter - General", "Chest range (m)");
            var kinds = Entry<string>("Recipe Sort and Search - Sorting", "Kind order");
            var moulds = Entry<bool>("Recycle Tab - General", "Deep North gear gives back its mould");
            Assert.Equal(20f, range.Value);
            Assert.False(Entry<bool>("Auto Fermenter - General", "Fill from chests").Value);
            Assert.Equal(3f, Entry<float>("Auto Fermenter - General", "Speed multiplier").Value);
            Assert.True(World.Logged($"Auto Fermenter: copied 3 setting(s) from {AutoFermenter.Plugin.Guid}.cfg."));
            // The migrated list file records the id, which is what stops the copy from running
            // again.
            Assert.Contains(AutoFermenter.Plugin.Guid, File.ReadAllLines(Path.Combine(dir, ElsaDex.Plugin.Guid + ".migrated.txt")));
            Assert.StartsWith("Weapons, Throwables,", kinds.Value);
            Assert.True(moulds.Value);

            // the player's later choices stand on the next start: nothing is copied or forced again
            range.Value = 12f;
            kinds.Value = oldKinds;
            moulds.Value = false;
            // Frames.Reset, then a second World.Start on the same folder, gives a new bundle that
            // reads the saved choices.
            Frames.Reset();
            // Lines logged so far are skipped, so only the second start's lines are searched for
            // "copied".
            var logged = BepInEx.Logging.Logger.Lines.Count;
            World.Start(configDir: dir);
            Assert.NotSame(bundle, World.Bundle);
            Assert.Equal(12f, Entry<float>("Auto Fermenter - General", "Chest range (m)").Value);
            Assert.Equal(oldKinds, Entry<string>("Recipe Sort and Search - Sorting", "Kind order").Value);
            Assert.False(Entry<bool>("Recycle Tab - General", "Deep North gear gives back its mould").Value);
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines.Skip(logged), l => l.Contains("copied"));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void AModuleInstalledOnItsOwnTooEitherRunsThereOrTheOtherCopyIsSwitchedOff()
        {
            var bundle = World.Start(also: typeof(HostTests).Assembly);
            var ours = (OwnSapTimer)Chainloader.PluginInfos[SapTimer.Plugin.Guid].Instance;
            var other = (OtherAutoFermenter)Chainloader.PluginInfos[AutoFermenter.Plugin.Guid].Instance;
            // our own separate build (loaded after the bundle's Awake) runs the module, the bundle's copy stands down
            Assert.False(bundle.IsRunning(typeof(SapTimer.Plugin)));
            Assert.True(ours.IsRunning(typeof(SapTimer.Plugin)));
            Assert.True(World.Logged($"Sap Timer: runs as its own mod ({SapTimer.Plugin.Guid}), so the copy in Fentetor's Crafting and Automation stays off."));
            // another plug-in with a module's old id (loaded before the bundle) is silenced, the bundle's copy runs
            Assert.True(bundle.IsRunning(typeof(AutoFermenter.Plugin)));
            // Both the plug-in and the helper component it added are disabled.
            Assert.False(other.enabled);
            Assert.False(other.GetComponent<OtherHelper>().enabled);
            // The single Harmony postfix it registered is removed, so no " [other copy]" marker
            // reaches the hover text.
            Assert.True(World.Logged("Auto Fermenter is installed too: switched it off (1 patches removed), ours does its job."));
            Assert.DoesNotContain("[other copy]", new GameObject("fermenter").AddComponent<Fermenter>().GetHoverText());
            // Its setting-changed handler no longer runs, so the counter stays 0.
            other.Setting.Value = 2;
            Assert.Equal(0, OtherAutoFermenter.Changes);
            // with HoneyPlease loaded, Auto Processing leaves beehives alone and says so
            Assert.Equal(4, new GameObject("beehive").AddComponent<Beehive>().m_maxHoney);
            Assert.True(World.Logged("HoneyPlease is installed, so beehives are left to it."));
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void OncePerGameOnePopupListsWhatWasSwitchedOffAndWhatToRemove()
        {
            World.Start(also: typeof(HostTests).Assembly);
            // the test plug-ins share one assembly, so silencing the other one stopped our Sap Timer too: let it start
            Chainloader.PluginInfos[SapTimer.Plugin.Guid].Instance.enabled = true;
            Frames.PlayFor(3);
            Assert.Empty(UnifiedPopup.Popups);   // no main menu yet
            // The popup waits for a FejdStartup and a UnifiedPopup to exist.
            new GameObject("_GameMain").AddComponent<FejdStartup>();
            new GameObject("_Popups").AddComponent<UnifiedPopup>();
            Frames.PlayFor(2);
            // Exactly one popup, and it must be a WarningPopup.
            var popup = (WarningPopup)Assert.Single(UnifiedPopup.Popups);
            Assert.Equal("Mods switched off", popup.header);
            // (the test assembly's other plug-ins, such as Craft From Chests' old-id one, may be listed beside it)
            Assert.Matches(@"^<b>(.+\n)*Auto Fermenter(\n.+)*</b>\n\nFentetor's mods do the same, so these are switched off\.", popup.text);
            Assert.Contains("<b>HoneyPlease (now in Auto Processing)</b>\n\nRemove these", popup.text);
            // After OK, three more seconds raise no second popup.
            popup.Ok();
            Frames.PlayFor(3);
            Assert.Empty(UnifiedPopup.Popups);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void NoPopupInBatchMode()
        {
            // Batch mode alone suppresses the popup even though the test assembly brings clashing
            // plug-ins.
            Application.isBatchMode = true;
            World.Start(also: typeof(HostTests).Assembly);
            new GameObject("_GameMain").AddComponent<FejdStartup>();
            new GameObject("_Popups").AddComponent<UnifiedPopup>();
            Frames.PlayFor(3);
            Assert.Empty(UnifiedPopup.Popups);
        }

        [Fact]
        public void NoPopupWithNothingToSay()
        {
            // A plain start has nothing switched off or to remove, so no popup appears.
            World.Start();
            new GameObject("_GameMain").AddComponent<FejdStartup>();
            new GameObject("_Popups").AddComponent<UnifiedPopup>();
            Frames.PlayFor(3);
            Assert.Empty(UnifiedPopup.Popups);
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void EverySettingGetsAnOrderCountingDownInBindOrderAndAnOrderAlreadySetStays()
        {
            var bundle = World.Start();
            // One attribute already carries Order 5 and keeps it; the other has no Order, so the
            // bundle gives it one.
            bundle.Config.Bind("Z - Test", "Own order", 1, new ConfigDescription("", null, new ConfigurationManagerAttributes { Order = 5 }));
            bundle.Config.Bind("Z - Test", "Blank order", 1, new ConfigDescription("", null, new ConfigurationManagerAttributes()));
            Switch("Cookbook").Value = false;
            Switch("Cookbook").Value = true;   // a module's start puts the settings in order again
            var keys = bundle.Config.Keys.ToList();
            Assert.True(keys.Count > 100);
            // The expected order is 1000 minus the key's place in bind order: the first key gets
            // 1000, the second 999, and so on, except "Own order", which keeps 5.
            for (var i = 0; i < keys.Count; i++)
                Assert.Equal(keys[i].Key == "Own order" ? 5 : 1000 - i, Order(bundle.Config[keys[i]]));
        }

        [Fact]
        public void WhileTheCreativeWorldIsActiveAutoFuelLeavesFiresAlone()
        {
            World.Start();
            World.Player(Vector3.zero);
            var wood = World.Item("Wood").GetComponent<ItemDrop>();
            var chest = World.Chest(Vector3.zero, (wood.gameObject, 10));
            var fireObject = new GameObject("fire_pit");
            fireObject.transform.position = new Vector3(3, 0, 0);
            var piece = fireObject.AddComponent<Piece>();
            piece.m_name = "Campfire";
            piece.SetCreator(1);
            // Inactive while the Fireplace is added, so its fuel item is set before it wakes.
            fireObject.SetActive(false);
            fireObject.AddComponent<Fireplace>().m_fuelItem = wood;
            fireObject.SetActive(true);

            // While the flag is set, six seconds leave all 10 wood in the chest.
            CreativeWorldMod.Plugin._active = true;
            Frames.PlayFor(6);
            Assert.Equal(10, chest.GetInventory().Count(wood.gameObject));
            CreativeWorldMod.Plugin._active = false;
            // Once the flag is cleared, six seconds draw the chest down from 10 to 3 wood.
            Frames.PlayFor(6);
            Assert.Equal(3, chest.GetInventory().Count(wood.gameObject));
        }

        /// <summary>
        /// Matches the tag by type name rather than by type, so any class called
        /// ConfigurationManagerAttributes counts, then reads its public Order field by reflection.
        /// </summary>
        static int? Order(ConfigEntryBase entry)
        {
            var tag = Assert.Single(entry.Description.Tags, t => t.GetType().Name == "ConfigurationManagerAttributes");
            return (int?)tag.GetType().GetField("Order").GetValue(tag);
        }

        static ConfigEntry<T> Entry<T>(string section, string key)
        {
            // The section and key form the failure message, which names the missing entry.
            Assert.True(World.Bundle.Config.TryGetEntry<T>(section, key, out var entry), section + "/" + key);
            return entry;
        }
    }

    // Plug-ins loaded only with the test assembly (World.Start(also: ...)): our own separate build of a module, another
    // mod carrying a module's old id, and HoneyPlease (only its id).
    [BepInPlugin(SapTimer.Plugin.Guid, "Fentetor's Sap Timer", "1.0.1")]
    public class OwnSapTimer : SolveRa.FentetorPlugin
    {
        /// <summary>
        /// A standalone build carrying only the Sap Timer module under the module's own id, so the
        /// bundle finds it as a separate install.
        /// </summary>
        protected override bool Standalone => true;
        protected override SolveRa.ModuleInfo[] Modules { get; } =
            { new SolveRa.ModuleInfo(typeof(SapTimer.Plugin), "Sap Timer", SapTimer.Plugin.Guid, "") };
    }

    /// <summary>
    /// Uses Auto Fermenter's id, so the bundle treats it as a clashing install; its setting, helper
    /// component and Harmony patch give the test three things to check after silencing.
    /// </summary>
    [BepInPlugin(AutoFermenter.Plugin.Guid, "Auto Fermenter", "0.9.0")]
    public class OtherAutoFermenter : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the test can read how many times the setting-changed handler ran.
        /// </summary>
        public static int Changes;
        public ConfigEntry<int> Setting;

        void Awake()
        {
            Setting = Config.Bind("General", "Anything", 1, "");
            Setting.SettingChanged += (_, __) => Changes++;
            gameObject.AddComponent<OtherHelper>();
            // Postfix on Fermenter.GetHoverText that appends " [other copy]" to every result while
            // the patch is in place.
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(Fermenter), nameof(Fermenter.GetHoverText)),
                postfix: new HarmonyMethod(typeof(OtherAutoFermenter), nameof(Marked)));
        }

        static void Marked(ref string __result) => __result += " [other copy]";
    }

    /// <summary>
    /// Found by Order() through its type name; a null Order is the case the bundle fills in.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public int? Order;
    }

    public class OtherHelper : MonoBehaviour
    {
    }

    /// <summary>
    /// A plug-in with no code; its id alone being loaded makes Auto Processing leave beehives
    /// alone.
    /// </summary>
    [BepInPlugin("ExampleModder.HoneyPlease", "HoneyPlease", "1.0.0")]
    public class HoneyPlease : BaseUnityPlugin
    {
    }
}
