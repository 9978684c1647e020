// Stand-in for UnityEngine.UI's RectMask2D and ClipperRegistry: a mask registers itself while enabled; the
// registry is a plain set. Nothing is clipped.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IClipper
    {
    }

    public static class ClipperRegistry
    {
        private static readonly HashSet<IClipper> Registered = new HashSet<IClipper>();

        public static void Register(IClipper c)
        {
            if (c != null) Registered.Add(c);
        }

        public static void Unregister(IClipper c)
        {
            Registered.Remove(c);
        }
    }

    public class RectMask2D : UIBehaviour, IClipper
    {
        private void OnEnable()
        {
            ClipperRegistry.Register(this);
        }

        private void OnDisable()
        {
            ClipperRegistry.Unregister(this);
        }

        private void OnDestroy()
        {
            ClipperRegistry.Unregister(this);
        }
    }
}
