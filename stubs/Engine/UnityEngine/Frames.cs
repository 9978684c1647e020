// The frame loop that stands in for Unity's player loop (test-facing, not Unity API): Frames.Play plays one frame,
// Frames.Reset clears the world. Also sends the lifecycle messages, found by reflection as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static bool InFrame;

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: the clock moves on by seconds, Start runs once, Update, coroutines, LateUpdate, then the
        // Destroy calls made during the frame are carried out and held keys are released.
        public static void Play(float seconds = 0.02f)
        {
            Time.Advance(seconds);
            var routines = Routines.ToArray();
            InFrame = true;
            try
            {
                foreach (var b in Live()) if (!b.m_started && Runs(b)) { b.m_started = true; Send(b, "Start"); }
                foreach (var b in Live()) if (b.m_started && Runs(b)) Send(b, "Update");
                foreach (var c in routines) c.Step();
                foreach (var b in Live()) if (b.m_started && Runs(b)) Send(b, "LateUpdate");
            }
            finally
            {
                InFrame = false;
                while (PendingDestroy.Count > 0)
                {
                    var obj = PendingDestroy[0];
                    PendingDestroy.RemoveAt(0);
                    if (Object.Alive(obj)) DestroyNow(obj);
                }
                Input.EndFrame();
            }
        }

        // Plays frames until the clock has moved on by seconds.
        public static void PlayFor(float seconds, float step = 0.02f)
        {
            var until = Time.timeAsDouble + seconds - step * 0.001;
            while (Time.timeAsDouble < until) Play(step);
        }

        // Test-facing: makes go (and what is under it) a prefab, an asset outside the scene as Unity keeps them: its
        // components get no messages (no Awake when added afterwards, no Start/Update), FindObjectsByType does not see
        // it, and Instantiate makes a scene object of it. Mark it before adding the components.
        public static GameObject MakePrefab(GameObject go)
        {
            go.m_prefab = true;
            return go;
        }

        internal static bool InScene(GameObject go)
        {
            var t = go.transform;
            while (!(t.m_parent is null)) t = t.m_parent;
            return !t.gameObject.m_prefab;
        }

        // A fresh world: every object is destroyed (OnDisable/OnDestroy run), the clock goes back to 0, keys are released.
        public static void Reset()
        {
            InFrame = false;
            PendingDestroy.Clear();
            foreach (var go in Objects.ToArray())
                if (Object.Alive(go) && go.transform.m_parent is null) DestroyNow(go);
            foreach (var go in Objects.ToArray()) if (Object.Alive(go)) DestroyNow(go);
            Objects.Clear();
            Routines.Clear();
            Time.Reset();
            Input.Reset();
        }

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Objects.ToArray())
                if (InScene(go))
                    foreach (var c in go.m_components.ToArray())
                        if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        private static bool Runs(MonoBehaviour b) => Object.Alive(b) && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(MonoBehaviour target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                var result = method.Invoke(target, null);
                if (result is IEnumerator routine && Object.Alive(target)) target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }

        // Awake, then OnEnable when enabled; for components of an object active in the hierarchy.
        internal static void Awaken(Component component)
        {
            if (component.m_awoken || !(component is MonoBehaviour b)) return;
            b.m_awoken = true;
            Send(b, "Awake");
            if (Object.Alive(b) && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        // After go's own active flag or parent changed: the objects below it that came alive get Awake/OnEnable, those
        // that went dark get OnDisable and lose their coroutines.
        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            var now = go.activeInHierarchy;
            if (now == wasActive || !InScene(go)) return;
            foreach (var t in Tree(go.transform))
            {
                foreach (var c in t.gameObject.m_components.ToArray())
                {
                    if (!Object.Alive(c) || !(c is MonoBehaviour b)) continue;
                    if (now)
                    {
                        if (!b.m_awoken) Awaken(b);
                        else if (b.enabled) Send(b, "OnEnable");
                    }
                    else
                    {
                        if (b.m_awoken && b.enabled) Send(b, "OnDisable");
                        b.StopAllCoroutines();
                    }
                }
            }
        }

        // The transforms under root that share its active state (an inactive child keeps its own subtree dark).
        private static IEnumerable<Transform> Tree(Transform root)
        {
            yield return root;
            foreach (var child in root.m_children.ToArray())
            {
                if (!child.gameObject.m_active) continue;
                foreach (var t in Tree(child)) yield return t;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var active = go.activeInHierarchy;
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    DestroyTree(go, active);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    c.gameObject.m_components.RemoveAll(x => ReferenceEquals(x, c));   // by reference: destroyed objects all compare equal
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void DestroyTree(GameObject go, bool active)
        {
            foreach (var child in go.transform.m_children.ToArray()) DestroyTree(child.gameObject, active && child.gameObject.m_active);
            foreach (var c in go.m_components.ToArray()) DestroyComponent(c, active);
            go.m_destroyed = true;
            Objects.Remove(go);
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.m_awoken && active && b.enabled) Send(b, "OnDisable");
                if (b.m_awoken) Send(b, "OnDestroy");
                b.StopAllCoroutines();
            }
            c.m_destroyed = true;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    // A running coroutine: a stack of enumerators (a nested IEnumerator runs inside its parent) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_waitFor;
        private double m_resumeAt;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            Frames.Routines.Remove(this);
        }

        // Once per frame: resumes when what it waits for is over.
        internal void Step()
        {
            if (m_done) return;
            if (!Object.Alive(m_owner) || !m_owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (m_waitFor is WaitForSeconds && Time.timeAsDouble + 1e-6 < m_resumeAt) return;
            if (m_waitFor is Coroutine other && !other.m_done) return;
            Advance();
        }

        // Runs until the next yield that has to wait.
        internal void Advance()
        {
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_done) return;
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_waitFor = current;
                if (current is WaitForSeconds wait) m_resumeAt = Time.timeAsDouble + wait.m_Seconds;
                return;
            }
            Stop();
        }
    }
}
