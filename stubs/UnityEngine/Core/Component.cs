// Stand-in for UnityEngine.Component and Behaviour: what every component shares.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public override string name { get => m_GameObject?.name ?? ""; set { if (m_GameObject != null) m_GameObject.name = value; } }
        internal bool CompareTag(string t) => m_GameObject.tag == t;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        internal T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        internal T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        // Hooks for the engine's own components: attached, destroyed, hierarchy (de)activated.
        internal virtual void OnAdded() { }
        internal virtual void OnRemoved() { }
        internal virtual void OnActiveChanged(bool nowActive) { }
        // After Instantiate copied this component: fix what must not be shared with the original.
        internal virtual void OnCloned(Component original) { }

        internal void DestroyNow()
        {
            if (m_Destroyed) return;
            // Destroying the Transform takes the whole GameObject with it here, whereas Unity
            // refuses to destroy a Transform and logs an error instead.
            if (this is Transform) { m_GameObject.DestroyNow(); return; }
            if (this is MonoBehaviour mb) mb.Teardown(m_GameObject.activeInHierarchy);
            OnRemoved();
            m_Destroyed = true;
            m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                OnEnabledChanged(value);
            }
        }

        internal bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal virtual void OnEnabledChanged(bool value) { }
    }
}
