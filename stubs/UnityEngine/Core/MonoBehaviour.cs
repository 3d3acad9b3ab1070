// Stand-in for UnityEngine.MonoBehaviour: the script messages, in Unity's order, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_EnableSent;
        internal Messages m_Msg;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal Messages Msg => m_Msg ??= Messages.For(GetType());

        internal void OnAttached(bool active)
        {
            EngineLoop.Register(this);
            if (!active) return;
            DoAwake();
            if (enabled && !m_Destroyed) DoEnable();
        }

        internal void OnBecameActive()
        {
            if (!m_Awoken) DoAwake();
            if (enabled && !m_EnableSent && !m_Destroyed) DoEnable();
        }

        internal void OnBecameInactive()
        {
            if (m_EnableSent) DoDisable();
            StopAllCoroutines();
        }

        internal override void OnEnabledChanged(bool value)
        {
            if (m_GameObject == null || !m_GameObject.activeInHierarchy) return;
            if (value)
            {
                if (!m_Awoken) DoAwake();
                if (!m_EnableSent) DoEnable();
            }
            else if (m_EnableSent) DoDisable();
        }

        internal void Teardown(bool wasActive)
        {
            if (m_Destroyed) return;
            if (m_EnableSent) DoDisable();
            if (m_Awoken) Send(Msg.OnDestroy);
            StopAllCoroutines();
            EngineLoop.Unregister(this);
        }

        void DoAwake()
        {
            m_Awoken = true;
            Send(Msg.Awake);
        }

        void DoEnable()
        {
            m_EnableSent = true;
            Send(Msg.OnEnable);
        }

        void DoDisable()
        {
            m_EnableSent = false;
            Send(Msg.OnDisable);
        }

        internal void RunStart()
        {
            m_Started = true;
            var m = Msg.Start;
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        internal void Send(MethodInfo m, params object[] args)
        {
            if (m == null) return;
            try { m.Invoke(this, m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        // Sends a message by name to this behaviour (the engine's own components use it, e.g. collisions).
        internal void SendMessageInternal(string message, object arg)
        {
            var m = Msg.Find(message);
            if (m != null) Send(m, arg);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            m_Coroutines.Add(c);
            EngineLoop.Start(c);
            return c;
        }

        /// <summary>
        /// Only a Coroutine handle is accepted; Unity can also stop a coroutine by its IEnumerator
        /// or by method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var c in m_Coroutines.ToArray()) c.Stop();
            m_Coroutines.Clear();
        }
    }

    // The message methods a behaviour type declares, found once per type.
    sealed class Messages
    {
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        readonly Type m_Type;
        readonly Dictionary<string, MethodInfo> m_Found = new Dictionary<string, MethodInfo>();
        internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
        internal int Order;

        Messages(Type t)
        {
            m_Type = t;
            Awake = Find("Awake"); OnEnable = Find("OnEnable"); Start = Find("Start");
            Update = Find("Update"); FixedUpdate = Find("FixedUpdate"); LateUpdate = Find("LateUpdate");
            OnDisable = Find("OnDisable"); OnDestroy = Find("OnDestroy");
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            Order = order?.order ?? 0;
        }

        internal static Messages For(Type t)
        {
            lock (s_Cache)
            {
                if (!s_Cache.TryGetValue(t, out var m)) s_Cache[t] = m = new Messages(t);
                return m;
            }
        }

        internal MethodInfo Find(string name)
        {
            lock (m_Found)
            {
                if (m_Found.TryGetValue(name, out var found)) return found;
                MethodInfo m = null;
                for (var t = m_Type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsAbstract) { m = mi; break; }
                m_Found[name] = m;
                return m;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float m_Until;
        /// <summary>
        /// The end time is fixed at construction, so yielding the same instance again after it has
        /// elapsed does not wait; Unity starts the wait over when an instance is reused.
        /// </summary>
        public WaitForSecondsRealtime(float time) { m_Until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_Until;
    }

    // A running coroutine: a stack of enumerators and what the top one waits on.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_WaitUntil;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        // Is what the coroutine waits on over? Phase tells which point of the frame this is.
        internal bool Ready(bool endOfFrame)
        {
            switch (m_Wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= m_WaitUntil;
                case Coroutine c: return !endOfFrame && c.m_Done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame;
            }
        }

        // Runs the coroutine until it yields again or ends.
        internal void Step()
        {
            while (!m_Done)
            {
                if (m_Owner.m_Destroyed || m_Owner.m_GameObject == null) { Stop(); return; }
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Stop();
                    return;
                }
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction ci && !ci.keepWaiting))
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = y;
                if (y is WaitForSeconds w) m_WaitUntil = Time.time + w.m_Seconds;
                return;
            }
        }
    }
}
