// Stand-in for the art of assets authored in the editor: a loaded asset's empty Shader, Material, Texture2D and
// Sprite fields get blank placeholders (white material and 4x4 white texture) under the name the asset's file gives
// the field, else the field's own name.
using System;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    static class Placeholders
    {
        internal static void Install() => Resources.ResolveReferences = Fill;

        static void Fill(Object asset, string json)
        {
            using var doc = JsonDocument.Parse(json);
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = asset.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(all))
                {
                    if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    if (f.GetValue(asset) is Object o && o != null) continue;
                    var named = doc.RootElement.TryGetProperty(f.Name, out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : f.Name;
                    var made = Make(f.FieldType, named);
                    if (made != null) f.SetValue(asset, made);
                }
        }

        static Object Make(Type type, string name)
        {
            if (type == typeof(Shader)) return Shader.Find(name);
            if (type == typeof(Texture2D)) return Texture(name);
            if (type == typeof(Sprite)) return Sprite.Create(Texture(name), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            if (type != typeof(Material)) return null;
            var m = new Material(Shader.Find("Placeholder")) { name = name, mainTexture = Texture(name) };
            m.SetColor("_BaseColor", Color.white);
            return m;
        }

        static Texture2D Texture(string name) => new Texture2D(4, 4, new Color32(255, 255, 255, 255)) { name = name };
    }
}
