// Stand-in for BepInEx's loader: finds the [BepInPlugin] plug-ins of the given assemblies, orders them by
// [BepInDependency], registers each in PluginInfos and adds it to a GameObject of its own (its Awake runs there).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every plug-in of the assemblies (test-facing, the one call of the start and the tests). A plug-in comes
        /// after those it depends on, hard or soft; one whose hard dependency is not loaded is skipped with an error, as is
        /// one whose GUID is already loaded. Returns the plug-ins created, in load order.
        /// </summary>
        public static List<BaseUnityPlugin> Load(params Assembly[] assemblies)
        {
            var log = Logging.Logger.Loader;
            var found = new Dictionary<string, Candidate>();
            foreach (var type in assemblies.Distinct().SelectMany(TypesOf).Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var metadata = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                if (metadata == null) continue;
                if (found.ContainsKey(metadata.GUID) || (PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance != null))
                {
                    log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                    continue;
                }
                var dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList();
                found[metadata.GUID] = new Candidate { Type = type, Metadata = metadata, Dependencies = dependencies };
            }

            // depth first in GUID order: everything a plug-in depends on that is among these comes before it
            var ordered = new List<Candidate>();
            var state = new Dictionary<string, int>();   // 0: being visited, 1: placed, 2: left out
            bool Visit(Candidate candidate)
            {
                var guid = candidate.Metadata.GUID;
                if (state.TryGetValue(guid, out var seen))
                {
                    if (seen == 0) { log.LogError($"Skipping [{candidate.Metadata.Name}]: its dependencies form a cycle"); state[guid] = 2; }
                    return seen == 1;
                }
                state[guid] = 0;
                var ok = true;
                foreach (var dependency in candidate.Dependencies)
                    if (found.TryGetValue(dependency.DependencyGUID, out var other) && !Visit(other)) ok = false;
                if (state[guid] == 2) return false;
                if (!ok)
                {
                    log.LogError($"Skipping [{candidate.Metadata.Name}]: a plug-in it depends on is left out");
                    state[guid] = 2;
                    return false;
                }
                state[guid] = 1;
                ordered.Add(candidate);
                return true;
            }
            foreach (var candidate in found.Values.OrderBy(c => c.Metadata.GUID, StringComparer.Ordinal)) Visit(candidate);

            var plugins = new List<BaseUnityPlugin>();
            foreach (var candidate in ordered)
            {
                var metadata = candidate.Metadata;
                var missing = candidate.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                // registered before its Awake, which runs inside AddComponent
                PluginInfos[metadata.GUID] = new PluginInfo(metadata);
                try
                {
                    plugins.Add((BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(candidate.Type));
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    log.LogError($"Error loading [{metadata.Name}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            return plugins;
        }

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Metadata;
            public List<BepInDependency> Dependencies;
        }
    }
}
