// Stand-in for Unity's player loop: FixedUpdate steps, Update, coroutines, LateUpdate, end of frame, destroys,
// scene loads and a main-thread SynchronizationContext. The player program (and tests) drive it frame by frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static bool s_SortDirty;
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_Destroys = new List<(Object, float)>();
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastTick = -1;
        static float s_FixedAccumulator;
        static int s_PendingScene = -1;

        /// <summary>How long the last frame's work took, in milliseconds.</summary>
        internal static double LastFrameMs;

        /// <summary>Runs after MonoBehaviour.FixedUpdate on each physics step.</summary>
        internal static event Action FixedStep;
        /// <summary>Runs after MonoBehaviour.Update each frame.</summary>
        internal static event Action Updated;
        /// <summary>Runs after MonoBehaviour.LateUpdate each frame.</summary>
        internal static event Action LateUpdated;

        /// <summary>Builds the scene for a build index: the player program sets it (Unity held the scene).</summary>
        public static Action<int> SceneBuilder;

        /// <summary>True once Application.Quit went through.</summary>
        internal static bool QuitRequested { get; set; }

        /// <summary>Runs an action on the main thread at the next frame (thread-safe).</summary>
        internal static void Post(Action a) => s_Context.Post(_ => a(), null);

        internal static void Register(MonoBehaviour b)
        {
            s_Behaviours.Add(b);
            s_SortDirty = true;
        }

        internal static void Unregister(MonoBehaviour b) => s_Behaviours.Remove(b);

        internal static void Start(Coroutine c)
        {
            s_Coroutines.Add(c);
            c.Step();
        }

        internal static void ScheduleDestroy(Object o, float delay)
        {
            s_Destroys.Add((o, delay <= 0f ? -1f : Time.time + delay));
        }

        internal static void RequestScene(int index) => s_PendingScene = index;

        /// <summary>Runs one frame. With no step given the frame lasts as long as the wall clock says
        /// (or Time.captureDeltaTime when that is set).</summary>
        internal static void RunFrame(float? step = null)
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Context.OwnerThread = Thread.CurrentThread;
            double now = s_Clock.Elapsed.TotalSeconds;
            float dt = step ?? (Time.captureDeltaTime > 0f ? Time.captureDeltaTime
                : s_LastTick < 0 ? 1f / 60f : (float)(now - s_LastTick));
            s_LastTick = now;
            var work = Stopwatch.StartNew();
            Time.BeginFrame(Math.Min(dt, Time.maximumDeltaTime));

            s_Context.Pump();

            // fixed steps catch up with the game clock
            s_FixedAccumulator += Time.deltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.timeScale > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.Step();
                Time.s_InFixed = true;
                RunStarts();
                foreach (var b in Snapshot()) if (Live(b) && b.m_Started) b.Send(b.Msg.FixedUpdate);
                Guard(FixedStep);
                Time.s_InFixed = false;
            }

            RunStarts();
            foreach (var b in Snapshot()) if (Live(b) && b.m_Started) b.Send(b.Msg.Update);
            Guard(Updated);
            StepCoroutines(false);
            foreach (var b in Snapshot()) if (Live(b) && b.m_Started) b.Send(b.Msg.LateUpdate);
            Guard(LateUpdated);
            StepCoroutines(true);
            RunDestroys();
            if (s_PendingScene >= 0) LoadPendingScene();
            LastFrameMs = work.Elapsed.TotalMilliseconds;
        }

        /// <summary>Runs frames paced to the wall clock until Application.Quit.</summary>
        public static void Run()
        {
            while (!QuitRequested)
            {
                // A targetFrameRate of zero or below paces frames at 60 per second here, whereas
                // Unity's default of -1 on standalone platforms with vSync off runs frames as fast
                // as it can.
                var frame = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                var start = s_Clock.Elapsed.TotalSeconds;
                RunFrame();
                var left = frame - (s_Clock.Elapsed.TotalSeconds - start);
                if (left > 0 && Time.captureDeltaTime <= 0f) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        static bool Live(MonoBehaviour b) => !b.m_Destroyed && b.isActiveAndEnabled;

        static MonoBehaviour[] Snapshot()
        {
            if (s_SortDirty)
            {
                // stable sort by execution order, creation order within one order
                var sorted = new List<MonoBehaviour>(s_Behaviours);
                var index = new Dictionary<MonoBehaviour, int>();
                for (int i = 0; i < sorted.Count; i++) index[sorted[i]] = i;
                // Behaviours with the same execution order run here in the order they registered,
                // but Unity promises no order among scripts that share an execution order.
                sorted.Sort((a, b) => a.Msg.Order != b.Msg.Order ? a.Msg.Order.CompareTo(b.Msg.Order) : index[a].CompareTo(index[b]));
                s_Behaviours.Clear();
                s_Behaviours.AddRange(sorted);
                s_SortDirty = false;
            }
            return s_Behaviours.ToArray();
        }

        static void RunStarts()
        {
            foreach (var b in Snapshot())
                if (!b.m_Started && Live(b)) b.RunStart();
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.Ready(endOfFrame)) c.Step();
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static void RunDestroys()
        {
            var due = new List<Object>();
            for (int i = s_Destroys.Count - 1; i >= 0; i--)
            {
                var (o, at) = s_Destroys[i];
                if (at < 0 || Time.time >= at) { due.Add(o); s_Destroys.RemoveAt(i); }
            }
            for (int i = due.Count - 1; i >= 0; i--) Object.DestroyImmediate(due[i]);
        }

        static void Guard(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static void LoadPendingScene()
        {
            int index = s_PendingScene;
            s_PendingScene = -1;
            foreach (var go in GameObject.s_Live.ToArray())
                if (!go.m_Destroyed && go.transform.parent == null && !go.m_DontDestroy) go.DestroyNow();
            SceneManagement.SceneManager.s_Active = new SceneManagement.Scene(index);
            SceneBuilder?.Invoke(index);
            SceneManagement.SceneManager.RaiseLoaded();
        }

        /// <summary>Destroys every object, the ones kept across loads too, and clears what runs (tests boot afresh).</summary>
        internal static void Reset()
        {
            foreach (var go in GameObject.s_Live.ToArray())
                if (!go.m_Destroyed && go.transform.parent == null) go.DestroyNow();
            s_Coroutines.Clear();
            s_Destroys.Clear();
            s_PendingScene = -1;
            s_Context.Pump();
            QuitRequested = false;
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback cb, object state)> m_Queue = new Queue<(SendOrPostCallback, object)>();
            internal Thread OwnerThread;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_Queue) m_Queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == OwnerThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            internal void Pump()
            {
                int n;
                lock (m_Queue) n = m_Queue.Count;
                while (n-- > 0)
                {
                    (SendOrPostCallback cb, object state) item;
                    lock (m_Queue) item = m_Queue.Dequeue();
                    try { item.cb(item.state); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }
}
