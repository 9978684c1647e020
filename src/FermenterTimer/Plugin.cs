/*
 * Appends a fermenter's yield and its remaining fermentation time to its hover text, right after
 * the first line. A Harmony postfix reads the barrel's network data and matches the stored content
 * hash against the fermenter's conversions to build the extra lines. Format turns the remaining
 * seconds into a clock string. Before the options are bound, a config file under a different guid
 * prefix is copied in when the current one is missing.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace FermenterTimer;

/// Adds what a fermenter will give and how long is left until it is done to its hover text.
public class Plugin : FentetorModule
{
    public const string Guid = "fentetor.valheim.fermentertimer";
    public const string Name = "Fentetor's Fermenter Timer";
    public const string Version = "1.0.2";

    private static ConfigEntry<bool> _showYield;

    /// <summary>
    /// Private Fermenter fields read through Harmony field refs; the roof and exposure flags choose
    /// between the timer line and a warning.
    /// </summary>
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> View =
        AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Fermenter, bool> Exposed =
        AccessTools.FieldRefAccess<Fermenter, bool>("m_exposed");
    private static readonly AccessTools.FieldRef<Fermenter, bool> HasRoof =
        AccessTools.FieldRefAccess<Fermenter, bool>("m_hasRoof");

    private void MigrateConfig()
    {
        // Copying happens only when the current config file is missing, and Reload makes the
        // copied values visible to the Bind calls, which is why Awake calls this first.
        string oldFile = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
        if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldFile)) return;
        File.Copy(oldFile, Config.ConfigFilePath);
        Config.Reload();
    }

    private void Awake()
    {
        MigrateConfig();
        _showYield = Config.Bind("General", "Show yield", true,
            "Also show what the barrel will give, e.g. \"6x Minor healing mead\".");
        PatchModule(typeof(Plugin));
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    [HarmonyPostfix]
    private static void GetHoverText(Fermenter __instance, ref string __result)
    {
        ZNetView view = View(__instance);
        if (view == null || !view.IsValid() || ZNet.instance == null) return;

        ZDO zdo = view.GetZDO();
        // 0 means an empty barrel; otherwise the value is compared with the stable hash of each
        // conversion input's name.
        int content = zdo.GetInt(ZDOVars.s_content, 0);
        if (content == 0) return;

        string extra = "";
        Fermenter.ItemConversion conversion = __instance.m_conversion.FirstOrDefault(c =>
            c.m_from != null && c.m_from.name.GetStableHashCode() == content);
        if (_showYield.Value && conversion?.m_to != null)
            extra += "\n" + Localization.instance.Localize($"{conversion.m_producedItems}x {conversion.m_to.m_itemData.m_shared.m_name}");
        long startTime = zdo.GetLong(ZDOVars.s_startTime, 0L);
        if (startTime != 0L)
        {
            // The start time is stored as DateTime ticks: a 2400 s duration with 600 s elapsed
            // leaves 1800 s, shown as 30:00. Zero or less means done, so no timer line is added.
            double remaining = __instance.m_fermentationDuration - (ZNet.instance.GetTime() - new DateTime(startTime)).TotalSeconds;
            if (remaining > 0)
            {
                if (!HasRoof(__instance) || Exposed(__instance))
                    extra += "\n<color=orange>Not fermenting: needs a roof, timer restarts</color>";
                else
                    extra += "\nReady in <color=yellow>" + Format(remaining) + "</color>";
            }
        }
        if (extra == "") return;

        // The extra lines go after the first line of the game's text, or at its end when the text
        // has only one line.
        int cut = __result.IndexOf('\n');
        __result = cut < 0 ? __result + extra : __result.Substring(0, cut) + extra + __result.Substring(cut);
    }

    private static string Format(double seconds)
    {
        // Seconds are rounded up, so 59.1 shows 1:00 and 3725.2 shows 1:02:06; below an hour the
        // hours part is dropped.
        TimeSpan time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
            : $"{time.Minutes}:{time.Seconds:00}";
    }
}
