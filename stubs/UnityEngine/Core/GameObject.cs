// Stand-in for UnityEngine.GameObject: components, activation with its messages, tags, layers, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_Live = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_DontDestroy;
        bool m_ActiveSelf = true;

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, unlike Unity, which rejects a tag that is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            s_Live.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            if (before != activeInHierarchy) Activation.Changed(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_Transform)) return m_Transform;
                var rt = (Transform)Activator.CreateInstance(type);
                rt.TakeOver(m_Transform);
                m_Components[0] = rt;
                m_Transform = rt;
                return rt;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour mb) mb.OnAttached(activeInHierarchy);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        internal T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        internal T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        internal T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, false);
            return l.ToArray();
        }

        internal void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result, false);
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> into, bool first)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_Components)
            {
                if (c.m_Destroyed || !(c is T t)) continue;
                into.Add(t);
                if (first) return;
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
            {
                Collect(child.m_GameObject, includeInactive, into, first);
                if (first && into.Count > 0) return;
            }
        }

        internal T GetComponentInParent<T>()
        {
            for (var t = m_Transform; t != null; t = t.parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Matches the whole name only, so a name containing '/' is never treated as a hierarchy
        /// path as Unity does.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in s_Live)
                if (!go.m_Destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        internal void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            for (int i = m_Components.Count - 1; i >= 0; i--)
            {
                var c = m_Components[i];
                if (c is MonoBehaviour mb) mb.Teardown(wasActive);
            }
            for (int i = m_Components.Count - 1; i >= 0; i--)
            {
                var c = m_Components[i];
                if (!c.m_Destroyed) { c.OnRemoved(); c.m_Destroyed = true; }
            }
            m_Transform.SetParentRaw(null);
            m_Destroyed = true;
            s_Live.Remove(this);
        }
    }

    // What becoming active or inactive sends: Awake/OnEnable down the hierarchy, or OnDisable.
    static class Activation
    {
        internal static void Changed(GameObject go, bool nowActive)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c is MonoBehaviour mb)
                {
                    if (nowActive) mb.OnBecameActive();
                    else mb.OnBecameInactive();
                }
                c.OnActiveChanged(nowActive);
            }
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.m_GameObject.activeSelf) Changed(child.m_GameObject, nowActive);
        }
    }
}
