/*
 * Keeps the settings each module marks server-wide, grouped by the module's old id and named
 * "section/key", so Teardown can drop a module's whole group in one call.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace SolveRa
{
    // Settings that must match on every client of the server, by module old id and then by name.
    internal static class ServerSettings
    {
        static readonly Dictionary<string, Dictionary<string, ConfigEntryBase>> Groups = new Dictionary<string, Dictionary<string, ConfigEntryBase>>();

        /// <summary>Records one entry in its module's group, by name.</summary>
        internal static void Add(string guid, ManualLogSource log, string name, ConfigEntryBase entry)
        {
            if (!Groups.TryGetValue(guid, out var group)) Groups[guid] = group = new Dictionary<string, ConfigEntryBase>();
            group[name] = entry;
        }

        /// <summary>Drops the module's whole group; a null id (no module info) drops nothing.</summary>
        internal static void Remove(string guid)
        {
            if (guid != null) Groups.Remove(guid);
        }
    }
}
