// Stand-in for UnityEngine.Object: Unity's "destroyed == null", Destroy at end of frame, Instantiate, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        static readonly List<WeakReference<Object>> s_All = new List<WeakReference<Object>>();

        readonly int m_InstanceId;
        string m_Name = "";
        internal bool m_Destroyed;

        internal Object()
        {
            lock (s_All)
            {
                m_InstanceId = ++s_NextId;
                if (!(this is Component) && !(this is GameObject)) s_All.Add(new WeakReference<Object>(this));
            }
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceId;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        /// <summary>
        /// Internal here, so game code cannot call it, while Unity's Object.DestroyImmediate is
        /// public.
        /// </summary>
        internal static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroy = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, default, default, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, position, rotation, true);

        static T Clone<T>(T original, Transform parent, Vector3 pos, Quaternion rot, bool place) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Unity copies serialized fields into a new object with its own instance ID. This
                // stub makes a shallow MemberwiseClone instead: reference fields stay shared with
                // the original, and the clone keeps the original's m_InstanceId and hash code. No
                // constructor runs, so the clone is never added to s_All and FindAll does not
                // return it.
                var o = (Object)((Object)original).MemberwiseClone();
                o.m_Destroyed = false;
                o.name = original.name + "(Clone)";
                return (T)o;
            }
            var go = Instantiation.CloneHierarchy(srcGo, parent, place, pos, rot, out var map);
            if (original is GameObject) return (T)(Object)go;
            return (T)map[original];
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var o in FindAll<T>(false)) return o;
            return null;
        }

        public static T[] FindObjectsByType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object
            => FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(inactive == FindObjectsInactive.Include).ToArray();

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject))
            {
                foreach (var go in GameObject.s_Live.ToArray())
                {
                    if (go.m_Destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                    if (go is T t) { list.Add(t); continue; }
                    foreach (var c in go.m_Components) if (c is T ct && !c.m_Destroyed) list.Add(ct);
                }
                return list;
            }
            lock (s_All)
            {
                s_All.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
                foreach (var w in s_All) if (w.TryGetTarget(out var o) && o is T t) list.Add(t);
            }
            return list;
        }
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
}
