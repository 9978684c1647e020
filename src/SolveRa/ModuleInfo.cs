/*
 * Holds one module's fixed description: its type, title, an older GUID, a description, the names
 * it requires, whether it starts on, and its OffOnce and FormerTitle values.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SolveRa
{
    public sealed class ModuleInfo
    {
        public readonly Type Type;
        public readonly string Title, OldGuid, Description;
        public readonly string[] Requires;
        public readonly bool DefaultOn, OffOnce;
        public readonly string FormerTitle;
        /// <summary>
        /// A null requires list is stored as an empty array, so Requires can be looped over without
        /// a null check.
        /// </summary>
        public ModuleInfo(Type type, string title, string oldGuid, string description, string[] requires = null, bool defaultOn = true, bool offOnce = false, string formerTitle = null)
        { OffOnce = offOnce; FormerTitle = formerTitle; Type = type; Title = title; OldGuid = oldGuid; Description = description; Requires = requires ?? new string[0]; DefaultOn = defaultOn; }
    }

}
