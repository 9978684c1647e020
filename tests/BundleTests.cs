/*
 * Loads the whole bundle through the loader and checks that it holds 18 modules, each reported
 * running. It also checks that the config has the sub-mod switch section, the listed switches set
 * to true and two module sections, with no exceptions and no error or warning lines logged.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class BundleTests
    {
        [Fact]
        public void LoadedThroughTheLoaderEveryModuleRunsWithItsSwitchAndSettings()
        {
            var bundle = World.Start();
            var modules = bundle.GetComponents<SolveRa.FentetorModule>();
            Assert.Equal(18, modules.Length);
            Assert.All(modules, m => Assert.True(bundle.IsRunning(m.GetType())));
            var cfg = World.Cfg;
            Assert.Contains("[0 - Sub-mods]", cfg);
            foreach (var title in new[] { "Auto Processing", "Auto Fuel", "Craft From Chests", "Cookbook", "Craft Storage Count" })
                Assert.Contains("\n" + title + " = true", cfg.Replace("\r", ""));
            Assert.Contains("[Auto Fermenter - ", cfg);
            Assert.Contains("[Craft From Chests - Chest rules]", cfg);
            Assert.Empty(UnityEngine.Debug.Exceptions);
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.StartsWith("[Error") || l.StartsWith("[Warning"));
        }
    }
}
