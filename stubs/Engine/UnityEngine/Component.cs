// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: components of a GameObject, enabled switch,
// coroutines. Lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are sent by Frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Component, this stub has no tag, CompareTag or SendMessage members.
    /// </summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        internal override string GetName() => m_gameObject is null ? base.GetName() : m_gameObject.name;

        internal override void SetName(string value)
        {
            if (m_gameObject is null) base.SetName(value);
            else m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    /// <summary>
    /// Unity's Behaviour also has isActiveAndEnabled, which this stub lacks.
    /// </summary>
    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && Alive(this) && m_gameObject.activeInHierarchy && this is MonoBehaviour mb)
                    Frames.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    /// <summary>
    /// This stub offers only StartCoroutine(IEnumerator) and StopAllCoroutines, whereas Unity's
    /// MonoBehaviour also has StopCoroutine, string-named StartCoroutine and Invoke.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!Alive(this) || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Frames.Routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Frames.Routines.ToArray())
                if (c.m_owner == this) c.Stop();
        }
    }

    // Making, finding and replacing components.
    internal static class Components
    {
        // The constructor runs on an object that already knows its GameObject, so field initializers may use it.
        internal static Component Create(Type type, GameObject owner)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Cannot add a component of type " + type);
            var component = (Component)FormatterServices.GetUninitializedObject(type);
            component.m_gameObject = owner;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) throw new MissingMethodException(type + " has no parameterless constructor");
            try
            {
                ctor.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            return component;
        }

        // AddComponent<RectTransform>() on a plain Transform: the new transform takes the old one's place in the tree.
        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.transform;
            var fresh = (Transform)Create(type, go);
            fresh.m_parent = old.m_parent;
            if (!(old.m_parent is null)) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = fresh;
            fresh.m_children = old.m_children;
            foreach (var child in fresh.m_children) child.m_parent = fresh;
            fresh.localPosition = old.localPosition;
            fresh.m_localRotation = old.m_localRotation;
            fresh.m_localScale = old.m_localScale;
            go.m_components[0] = fresh;
            old.m_destroyed = true;
            return fresh;
        }

        internal static void Collect<T>(GameObject go, List<T> into)
        {
            foreach (var c in go.m_components) if (c is T t && Object.Alive(c)) into.Add(t);
        }

        internal static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            Collect(t.gameObject, into);
            foreach (var child in t.m_children.ToArray()) CollectInChildren(child, includeInactive, into);
        }
    }
}
