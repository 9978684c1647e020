using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HostTests
    {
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
            barrel.RPC_AddItem(0, "MeadBaseTasty".GetStableHashCode(), false);
            var first = bundle.GetComponent<FermenterTimer.Plugin>();
            Assert.Contains("Ready in", barrel.GetHoverText());

            Switch("Fermenter Timer").Value = false;
            Frames.Play();
            Assert.True(first == null);
            Assert.False(bundle.IsRunning(typeof(FermenterTimer.Plugin)));
            Assert.DoesNotContain("Ready in", barrel.GetHoverText());
            Assert.True(World.Logged("Fermenter Timer: switched off."));
            Assert.Contains("Fermenter Timer = false", World.Cfg);

            Switch("Fermenter Timer").Value = true;
            Frames.Play();
            Assert.True(bundle.GetComponent<FermenterTimer.Plugin>() != null);
            Assert.Contains("Ready in", barrel.GetHoverText());
            Assert.Empty(Debug.Exceptions);
        }

        [Fact]
        public void AModuleWhoseRequiredPluginIsMissingStaysOffWithItsSwitchWritten()
        {
            var bundle = World.Start(replacements: false);
            foreach (var (title, type) in new[] { ("Shift Fill From Storage", typeof(ShiftFillFromStorage.Plugin)),
                         ("Craft From Storage Speedup", typeof(CraftStorageSpeedup.Plugin)), ("Craft Storage Count", typeof(CraftStorageCount.Plugin)) })
            {
                Assert.False(bundle.IsRunning(type));
                Assert.True(bundle.GetComponent(type) == null);
                Assert.True(World.Logged(title + ": off, needs LuminairPrime.valheim.localcraftfromstorageprime."));
                Assert.Contains("\n" + title + " = true", World.Cfg.Replace("\r", ""));
            }
            Assert.True(bundle.IsRunning(typeof(AutoFuel.Plugin)));
        }
    }
}
