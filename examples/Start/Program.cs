// The start: does BepInEx's part and no more. Points the config folder at a fresh temp folder (or the first
// argument), loads the other mods' replacements and the bundle the way BepInEx does, plays a few frames, then prints
// the log and the bundle's config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Start
{
    public static class Program
    {
        const string BundleGuid = "fentetor.valheim.crafting";

        public static int Main(string[] args)
        {
            var fresh = args.Length == 0;
            var folder = fresh ? Path.Combine(Path.GetTempPath(), "fentetor-start-" + Guid.NewGuid().ToString("N")) : Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);
            Paths.ConfigPath = folder;

            var assemblies = new List<Assembly>();
            // ---- The other mods' replacements (stubs/OtherMods, one assembly), before the bundle:
            assemblies.Add(typeof(LocalCraftFromStoragePrime.Plugin).Assembly);
            // ---- end of the replacements
            assemblies.Add(typeof(ElsaDex.Plugin).Assembly);

            var plugins = Chainloader.Load(assemblies.ToArray());
            for (var frame = 0; frame < 10; frame++) Frames.Play();

            System.Console.WriteLine($"Loaded {plugins.Count} plug-in(s); config folder {folder}");
            foreach (var plugin in plugins)
            {
                var modules = plugin.GetComponents<SolveRa.FentetorModule>();
                if (modules.Length > 0)
                    System.Console.WriteLine($"{plugin.Info.Metadata.Name}: {modules.Length} module(s) running: " + string.Join(", ", modules.Select(m => m.GetType().Namespace)));
            }
            System.Console.WriteLine();
            System.Console.WriteLine("---- Log");
            foreach (var line in BepInEx.Logging.Logger.Lines) System.Console.WriteLine(line);
            System.Console.WriteLine();
            var cfg = Path.Combine(folder, BundleGuid + ".cfg");
            System.Console.WriteLine("---- " + cfg);
            var written = File.Exists(cfg);
            System.Console.WriteLine(written ? File.ReadAllText(cfg) : "(not written)");

            if (fresh) Directory.Delete(folder, true);
            return written ? 0 : 1;
        }
    }
}
