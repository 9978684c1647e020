// Stand-in for BepInEx's plug-in surface: the [BepInPlugin]/[BepInDependency] attributes, PluginInfo, Paths,
// BaseUnityPlugin (Info, Config at <ConfigPath>/<GUID>.cfg, Logger named after the plug-in) and UnityInput.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata) { Metadata = metadata; }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the .cfg files; settable (test-facing). Defaults to a folder under the temp path.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Runs when the loader (or a test) adds the plug-in: takes the PluginInfo the loader registered for its GUID,
        /// or makes one, and sets up Config and Logger before Awake.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var registered) && registered.Instance == null
                ? registered : new PluginInfo(metadata);
            Info.Instance = this;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    /// <summary>Reads keys through UnityEngine.Input.</summary>
    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInput();

        sealed class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}
