// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Listeners = new List<Delegate>();

        internal void InvokeAll(Action<Delegate> call)
        {
            foreach (var l in m_Listeners.ToArray())
            {
                try { call(l); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        /// <summary>
        /// Only runtime listeners are kept, and nothing removes them: RemoveListener and
        /// RemoveAllListeners, which Unity has, are absent.
        /// </summary>
        public void AddListener(UnityAction call) => m_Listeners.Add(call);
        public void Invoke() => InvokeAll(l => ((UnityAction)l)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);
        internal void Invoke(T0 arg0) => InvokeAll(l => ((UnityAction<T0>)l)(arg0));
    }
}
