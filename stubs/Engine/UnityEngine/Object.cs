// Stand-in for UnityEngine.Object: a destroyed object compares equal to null; Destroy, Instantiate (a deep clone of a
// GameObject hierarchy) and FindObjectsByType over the live GameObjects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public class Object
    {
        [NonSerialized] internal bool m_destroyed;
        private string m_name = "";

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_name;

        internal virtual void SetName(string value) => m_name = value ?? "";

        internal static bool Alive(Object o) => !(o is null) && !o.m_destroyed;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = Alive(x), yAlive = Alive(y);
            if (!xAlive || !yAlive) return xAlive == yAlive;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is null) return !Alive(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Gives the short type name, as in "Cube (GameObject)", whereas Unity prints the full
        /// name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Destroys at the end of the current frame, or at once when called outside a frame.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (Frames.InFrame) Frames.PendingDestroy.Add(obj);
            else Frames.DestroyNow(obj);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Cloning.Instantiate(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Cloning.Instantiate(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Cloning.Instantiate(original, null, true, position, rotation);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        /// <summary>
        /// sortMode is ignored, so results follow the order of Frames.Objects, with each object
        /// before its components, whereas Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Frames.Objects.ToArray())
            {
                if (!Alive(go) || !Frames.InScene(go) || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                foreach (var c in go.m_components) if (c is T t && Alive(c)) found.Add(t);
            }
            return found.ToArray();
        }
    }
}
