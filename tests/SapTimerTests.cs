/*
 * Tests the lines the Sap Timer adds to the hover texts of ancient roots and sap extractors, and
 * the two settings that switch each one off on its own. Root and extractor state is written
 * straight into their ZDOs, so the expected texts follow from those values.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SapTimerTests
    {
        /// <summary>
        /// Bind returns the entry already registered under that key, so this sets the live setting.
        /// </summary>
        static void Set(string key, bool value) => World.Bundle.Config.Bind("Sap Timer - General", key, value).Value = value;

        [Fact]
        public void RootAndExtractorHoverTextsShowSapAndWhenFullEachUnderItsOwnSetting()
        {
            World.Start();
            var root = new GameObject("ancient_root").AddComponent<ResourceRoot>();
            // Sap level 20 of 50; with one sap every 400 s (6:40), the 30 missing take 30 × 400 =
            // 12000 s, shown as 3:20:00.
            root.m_nview.GetZDO().Set(ZDOVars.s_level, 20f);
            const string plainRoot = "Ancient root";
            Assert.Equal(plainRoot + "\nSap: <color=yellow>20 / 50</color>, regrows 1 every 6:40\nFull in <color=yellow>3:20:00</color>", root.GetHoverText());

            var go = new GameObject("sap_extractor");
            go.SetActive(false);
            var extractor = go.AddComponent<SapCollector>();
            extractor.m_root = root;
            // Inactive while m_root is set, so the extractor is linked to the root when it wakes.
            go.SetActive(true);
            var zdo = extractor.m_nview.GetZDO();
            // Extractor holds 3 of 10, with its last update stamped at the current time.
            zdo.Set(ZDOVars.s_level, 3);
            zdo.Set(ZDOVars.s_product, 15f);
            zdo.Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
            // Once an extractor taps it, the root's full-in line gives way to a note about the
            // extractor.
            Assert.Equal(plainRoot + "\nSap: <color=yellow>20 / 50</color>, regrows 1 every 6:40\nTapped by 1 extractor: it collects the sap as it regrows", root.GetHoverText());
            const string extractorText = "\nNext sap in <color=yellow>0:45</color>\nFull in <color=yellow>~6:45</color>\nRoot: 20 / 50 sap";
            const string plainExtractor = "Sap extractor ( 3 / 10 )\n[$KEY_Use] $piece_sapcollector_extract";
            // plainExtractor has a single newline, so the timer lines go between the title and the
            // use prompt.
            Assert.Equal(plainExtractor.Replace("\n", extractorText + "\n"), extractor.GetHoverText());

            // Switching off the root text leaves the extractor text unchanged; each has its own
            // setting.
            Set("Show on ancient roots", false);
            Assert.Equal(plainRoot, root.GetHoverText());
            Assert.Equal(plainExtractor.Replace("\n", extractorText + "\n"), extractor.GetHoverText());
            Set("Show on sap extractors", false);
            Assert.Equal(plainExtractor, extractor.GetHoverText());
        }
    }
}
