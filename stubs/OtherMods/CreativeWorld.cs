// Replaces the creative world plug-in (fentetor.valheim.creativeworld): only its static `_active` flag,
// which the bundle reads by reflection to know whether the creative world is on.
using BepInEx;

namespace CreativeWorldMod
{
    [BepInPlugin("fentetor.valheim.creativeworld", "Creative World", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool _active;
    }
}
