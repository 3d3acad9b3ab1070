// Stand-in for UnityEngine.JsonUtility: public and [SerializeField] fields, [Serializable] nested types, arrays, lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// Compact output only; the prettyPrint overload Unity offers is absent.
        /// </summary>
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
                WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        internal static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                var obj = Activator.CreateInstance(type, true);
                ReadInto(obj, doc.RootElement, 0);
                return obj;
            }
        }

        internal static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            // A parse error here escapes as a System.Text.Json JsonException rather than the
            // ArgumentException that FromJson above throws.
            using var doc = JsonDocument.Parse(json);
            ReadInto(objectToOverwrite, doc.RootElement, 0);
        }

        internal static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && (b.IsValueType || b.Assembly != typeof(JsonUtility).Assembly); b = b.BaseType) chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(f.FieldType)) continue;
                    yield return f;
                }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            // Fields that reference a UnityEngine.Object are left out entirely, whereas Unity
            // writes them as an instance ID.
            if (typeof(Object).IsAssignableFrom(t)) return false;
            // Element types are checked recursively, so an array or list whose elements are arrays
            // or lists counts as serializable here, though Unity's serializer does not support
            // such nesting.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsGenericType) return false;
            return t.Namespace == "UnityEngine" && t.IsValueType || t.IsSerializable && !t.IsAbstract;
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth < 10)
                foreach (var f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.FieldType, f.GetValue(obj), depth);
                }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(v));
            else if (typeof(IList).IsAssignableFrom(t))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var e in (IList)v) WriteValue(w, et, e, depth + 1);
                w.WriteEndArray();
            }
            else WriteObject(w, v ?? Activator.CreateInstance(t, true), depth + 1);
        }

        static void ReadInto(object obj, JsonElement e, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                if (e.TryGetProperty(f.Name, out var v) && v.ValueKind != JsonValueKind.Null)
                    f.SetValue(obj, ReadValue(f.FieldType, v, depth));
                else if (depth < 7 && f.GetValue(obj) == null && f.FieldType != typeof(string))
                    f.SetValue(obj, Empty(f.FieldType));
            }
        }

        // Unity never leaves a serialized array, list or nested object null.
        static object Empty(Type t)
        {
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            return Activator.CreateInstance(t, true);
        }

        static object ReadValue(Type t, JsonElement v, int depth)
        {
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0;
            if (t.IsEnum) return Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive)
            {
                if (v.ValueKind == JsonValueKind.String) return Convert.ChangeType(v.GetString(), t, System.Globalization.CultureInfo.InvariantCulture);
                if (t == typeof(float)) return (float)v.GetDouble();
                if (t == typeof(double)) return v.GetDouble();
                if (t == typeof(ulong)) return v.GetUInt64();
                return Convert.ChangeType(v.TryGetInt64(out var l) ? l : (long)v.GetDouble(), t);
            }
            if (typeof(IList).IsAssignableFrom(t))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                    foreach (var item in v.EnumerateArray()) items.Add(ReadValue(et, item, depth + 1));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var i in items) list.Add(i);
                return list;
            }
            var obj = Activator.CreateInstance(t, true);
            if (v.ValueKind == JsonValueKind.Object) ReadInto(obj, v, depth + 1);
            return obj;
        }
    }
}
