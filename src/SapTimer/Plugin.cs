/*
 * Harmony postfixes add sap figures to the hover text of ancient roots and sap extractors. The
 * extractor Awake postfix records each extractor in a static list, and Tapping scans that list to
 * count how many extractors on a root are not yet full. Both hover postfixes use that count. Their
 * estimates are built from the root's level and regrowth rate and from the level, product and
 * last-time values in the extractor's ZDO. Insert places the added lines after the first line of
 * the game's text, and Format renders seconds as a clock string.
 */
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SapTimer
{
    /// Adds to the hover text of an ancient root how much sap it holds and when it is full,
    /// and to a sap extractor when it collects its next sap and when it is full.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorModule
    {
        public const String Guid = "fentetor.valheim.saptimer";
        public const String Name = "Fentetor's Sap Timer";
        public const String Version = "1.0.1";

        private static readonly AccessTools.FieldRef<SapCollector, ZNetView> ExtractorView =
            AccessTools.FieldRefAccess<SapCollector, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> ExtractorRoot =
            AccessTools.FieldRefAccess<SapCollector, ResourceRoot>("m_root");

        /// <summary>
        /// Both switches are read on every hover, so a changed setting applies to the next hover
        /// text.
        /// </summary>
        private static ConfigEntry<bool> _roots, _extractors;

        /// The extractors that have awoken; destroyed ones are dropped whenever a new one appears.
        private static readonly List<SapCollector> Extractors = new List<SapCollector>();

        private void Awake()
        {
            _roots = Config.Bind("General", "Show on ancient roots", true, "Show how much sap an ancient root holds and when it is full again.");
            _extractors = Config.Bind("General", "Show on sap extractors", true, "Show when a sap extractor collects its next sap and when it is full.");
            PatchModule(typeof(Plugin));
        }

        [HarmonyPatch(typeof(SapCollector), "Awake")]
        [HarmonyPostfix]
        private static void ExtractorAwake(SapCollector __instance)
        {
            // Destroyed Unity objects compare equal to null, so this prunes them before adding.
            // Without it the list would only grow.
            Extractors.RemoveAll(e => e == null);
            Extractors.Add(__instance);
        }

        /// How many extractors on this root are not yet full.
        private static Int32 Tapping(ResourceRoot root)
        {
            Int32 n = 0;
            foreach (SapCollector extractor in Extractors)
            {
                // Matches by reference against the root the extractor's own field points to.
                if (extractor == null || ExtractorRoot(extractor) != root) continue;
                ZNetView view = ExtractorView(extractor);
                // The ZDO level is the number of sap units the extractor holds. It counts only
                // while that is below its maximum.
                if (view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_level, 0) < extractor.m_maxLevel) n++;
            }
            return n;
        }

        [HarmonyPatch(typeof(ResourceRoot), "GetHoverText")]
        [HarmonyPostfix]
        private static void RootText(ResourceRoot __instance, ref String __result)
        {
            // Requiring a positive regrowth rate keeps the 1 / m_regenPerSec below from dividing
            // by zero.
            if (!_roots.Value || ZNet.instance == null || __instance.m_regenPerSec <= 0f) return;
            Single sap = __instance.GetLevel();
            Single max = __instance.m_maxLevel;
            // For example, a regrowth rate of 0.01 per second gives 100 seconds, shown as "1:40".
            String text = $"\nSap: <color=yellow>{Mathf.FloorToInt(sap)} / {max:0}</color>, regrows 1 every {Format(1f / __instance.m_regenPerSec)}";
            Int32 tapping = Tapping(__instance);
            // While tapped, the extractors take the regrowth, so no full time is shown for the
            // root.
            if (tapping > 0)
                text += $"\nTapped by {tapping} extractor{(tapping == 1 ? "" : "s")}: {(tapping == 1 ? "it collects" : "they share")} the sap as it regrows";
            else if (sap < max)
                text += $"\nFull in <color=yellow>{Format((max - sap) / __instance.m_regenPerSec)}</color>";
            __result = Insert(__result, text);
        }

        [HarmonyPatch(typeof(SapCollector), "GetHoverText")]
        [HarmonyPostfix]
        private static void ExtractorText(SapCollector __instance, ref String __result)
        {
            if (!_extractors.Value || ZNet.instance == null) return;
            ZNetView view = ExtractorView(__instance);
            ResourceRoot root = ExtractorRoot(__instance);
            if (view == null || !view.IsValid() || root == null) return;
            ZDO zdo = view.GetZDO();
            Int32 level = zdo.GetInt(ZDOVars.s_level, 0);
            Int32 maxLevel = __instance.m_maxLevel;
            Single stock = root.GetLevel();
            String text;
            if (level >= maxLevel)
            {
                text = "\n<color=orange>Full: empty it to keep collecting</color>";
            }
            else
            {
                // Seconds since the extractor last recorded its time.
                Single elapsed = (Single)(ZNet.instance.GetTime() - new DateTime(zdo.GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;
                Single unit = __instance.m_secPerUnit;
                // Clamped so the divisions below never divide by zero.
                Single regrow = Mathf.Max(root.m_regenPerSec, 1e-6f);
                // At least one, so this extractor counts even when it is missing from the list.
                Int32 extractors = Mathf.Max(1, Tapping(root));
                Single toNext;
                if (root.CanDrain(1f))
                {
                    // The time left on the unit in progress.
                    toNext = Mathf.Max(0f, unit - (zdo.GetFloat(ZDOVars.s_product, 0f) + Mathf.Max(0f, elapsed)));
                }
                else
                {
                    // The root first has to regrow enough to be drained, then the unit is finished.
                    toNext = (1.01f - stock) / regrow + Mathf.Max(0f, unit - zdo.GetFloat(ZDOVars.s_product, 0f));
                }
                Boolean waiting = !root.CanDrain(1f);
                text = $"\nNext sap in <color=yellow>{(waiting ? "~" : "")}{Format(toNext)}</color>{(waiting ? " (the root is regrowing)" : "")}";
                Int32 free = maxLevel - level;
                // Units the root's stock covers go at the extractor's own pace; the rest at
                // this extractor's share of the root's regrowth.
                Int32 keeping = Mathf.Max(0, Mathf.FloorToInt(stock) - 1) / extractors;
                Int32 comfortable = Mathf.Min(free, keeping);
                // Seconds per unit once units come only from regrowth, split among the extractors.
                // It is never shorter than the extractor's own pace.
                Single share = Mathf.Max(unit, extractors / regrow);
                // For example, with free 5, comfortable 3, toNext 10, unit 60 and share 200, the
                // result is 10 + 2·60 + 2·200 = 530 seconds.
                Single fillTime = comfortable > 0
                    ? toNext + (comfortable - 1) * unit + (free - comfortable) * share
                    : toNext + (free - 1) * share;
                // With one free slot, the full time equals the next-sap time, so it is not
                // repeated.
                if (free > 1) text += $"\nFull in <color=yellow>~{Format(fillTime)}</color>";
            }
            text += $"\nRoot: {Mathf.FloorToInt(stock)} / {root.m_maxLevel:0} sap";
            __result = Insert(__result, text);
        }

        private static String Insert(String hover, String text)
        {
            // With no game text, the leading newline is dropped.
            if (String.IsNullOrEmpty(hover)) return text.TrimStart('\n');
            Int32 newline = hover.IndexOf('\n');
            // Inserts after the first line, so "Root\n[E] Use" becomes "Root" + text + "\n[E]
            // Use".
            return newline >= 0 ? hover.Substring(0, newline) + text + hover.Substring(newline) : hover + text;
        }

        private static String Format(Double seconds)
        {
            // Rounds up to whole seconds and turns negatives into zero.
            TimeSpan time = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, seconds)));
            // For example, 3725 seconds gives "1:02:05", and 95 seconds gives "1:35".
            return time.TotalHours >= 1 ? $"{(Int32)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes}:{time.Seconds:00}";
        }
    }
}
