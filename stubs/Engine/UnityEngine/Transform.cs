// Stand-in for UnityEngine.Transform: parent and children, local position/rotation/scale and the world values they
// make (position, rotation, lossyScale, TransformPoint).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root => m_parent is null ? this : m_parent.root;

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws List's ArgumentOutOfRangeException here, where Unity throws
        /// UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            for (var p = parent; !(p is null); p = p.m_parent)
                if (ReferenceEquals(p, this)) throw new InvalidOperationException("A transform cannot be its own ancestor.");
            var go = gameObject;
            var wasActive = go.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            var worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                var parentScale = parent is null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
                rotation = worldRotation;
                position = worldPosition;
            }
            if (wasActive != go.activeInHierarchy) Frames.ActiveChanged(go, wasActive);
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        /// <summary>
        /// A root always gives 0 here, unlike Unity, which gives its place among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root stays where it is, unlike Unity, which reorders it among the scene's roots.
            if (m_parent is null) return;
            var siblings = m_parent.m_children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        // A path of child names separated by '/', looked up among children (active or not).
        public Transform Find(string n)
        {
            var at = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in at.m_children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                at = next;
            }
            return at;
        }

        public virtual Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation, while Unity derives lossyScale from
        /// the world matrix, so the two differ under rotated, non-uniformly scaled parents.
        /// </summary>
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        // From this transform's local space to world space.
        public Vector3 TransformPoint(Vector3 position)
        {
            var inParent = localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent is null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var inParent = m_parent is null ? position : m_parent.InverseTransformPoint(position);
            var p = Quaternion.Inverse(m_localRotation) * (inParent - localPosition);
            return new Vector3(Divide(p.x, m_localScale.x), Divide(p.y, m_localScale.y), Divide(p.z, m_localScale.z));
        }
    }
}
