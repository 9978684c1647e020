// Stand-in for UnityEngine.GameObject: a named node holding a Transform (or RectTransform) and components; AddComponent
// runs Awake and OnEnable inside the call when the object is active.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's GameObject, this stub has no parameterless constructor and no tag, layer,
    /// CompareTag or Find members.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        [NonSerialized] internal bool m_prefab;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Frames.Objects.Add(this);
            m_components.Add(Components.Create(typeof(Transform), this));
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.m_parent is null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // On a destroyed object this stub returns silently, whereas Unity throws
            // MissingReferenceException when SetActive is called on one.
            if (m_active == value || m_destroyed) return;
            var was = activeInHierarchy;
            m_active = value;
            Frames.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return transform;
                return Components.ReplaceTransform(this, componentType);
            }
            var component = Components.Create(componentType, this);
            m_components.Add(component);
            if (activeInHierarchy && Frames.InScene(this)) Frames.Awaken(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (Alive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            Components.Collect(this, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Components.CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; !(t is null); t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(typeof(T));
                if (!(c is null)) return (T)(object)c;
            }
            return default;
        }
    }
}
