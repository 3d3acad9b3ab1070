// Stand-in for Unity's Instantiate of a hierarchy: each object and component copied, the serialized fields of
// scripts copied (references into the copied hierarchy pointing at the copies), Awake/OnEnable run on the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Instantiation
    {
        internal static GameObject CloneHierarchy(GameObject src, Transform parent, bool place, Vector3 pos, Quaternion rot,
            out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var behaviours = new List<(MonoBehaviour copy, MonoBehaviour original)>();
            var root = CopyObjects(src, map, behaviours);
            root.name = src.name + "(Clone)";
            if (place) root.transform.SetPositionAndRotation(pos, rot);
            if (parent != null)
            {
                if (place) root.transform.SetParent(parent, true);
                else root.transform.SetParentRaw(parent);
            }
            foreach (var (copy, original) in behaviours) CopyFields(original, copy, map);
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is MonoBehaviour)) ((Component)kv.Value).OnCloned(c);
            // messages last, once every copy is in place; an inactive copy waits for its activation
            foreach (var (copy, _) in behaviours)
                if (!copy.m_Destroyed) copy.OnAttached(copy.gameObject.activeInHierarchy);
            return root;
        }

        static GameObject CopyObjects(GameObject src, Dictionary<Object, Object> map, List<(MonoBehaviour, MonoBehaviour)> behaviours)
        {
            var types = src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var go = new GameObject(src.name, types) { layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            var t = go.transform;
            var st = src.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[st] = t;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy;
                if (c is MonoBehaviour mb)
                {
                    var b = (MonoBehaviour)Activator.CreateInstance(c.GetType());
                    b.enabled = mb.enabled;
                    behaviours.Add((b, mb));
                    copy = b;
                    copy.m_GameObject = go;
                    go.m_Components.Add(copy);
                }
                else
                {
                    copy = (Component)Activator.CreateInstance(c.GetType());
                    CopyAll(c, copy);
                    copy.m_GameObject = go;
                    go.m_Components.Add(copy);
                    copy.OnAdded();
                }
                map[c] = copy;
            }
            foreach (var child in st.m_Children.ToArray())
            {
                var cgo = CopyObjects(child.m_GameObject, map, behaviours);
                cgo.transform.SetParentRaw(t);
            }
            return go;
        }

        // The engine's own components: every field of the types below Component.
        static void CopyAll(Component from, Component to)
        {
            for (var t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        }

        // Scripts: the fields Unity serializes, with references into the copied hierarchy remapped.
        static void CopyFields(MonoBehaviour from, MonoBehaviour to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsStatic) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && t.Assembly != typeof(Object).Assembly) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map));
                }
        }

        static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null stays null on the copy, whereas Unity's serializer gives a cloned script
                // an empty string, array, list or serializable object instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                {
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                    return arr;
                }
                case IList l when v.GetType().IsGenericType:
                {
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Copy(e, map));
                    return list;
                }
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType && type.Namespace == "UnityEngine") return v;
            // A field whose value type is not [Serializable] is set to null on the copy, where
            // Unity leaves it as the new instance's constructor set it.
            if (!type.IsSerializable) return null;
            var copy = Activator.CreateInstance(type, true);
            foreach (var f in JsonUtility.Fields(type)) f.SetValue(copy, Copy(f.GetValue(v), map));
            return copy;
        }
    }
}
