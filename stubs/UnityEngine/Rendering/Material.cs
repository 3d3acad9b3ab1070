// Stand-in for UnityEngine.Material and Shader: named shaders, property ids, a material's colours, floats and
// textures by property, and the shader globals.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Named = new Dictionary<string, Shader>();
        static readonly Dictionary<int, float> s_GlobalFloats = new Dictionary<int, float>();

        Shader(string name) { this.name = name; }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(int nameID, float value)
        {
            lock (s_GlobalFloats) s_GlobalFloats[nameID] = value;
        }

        // One shader object per name (the placeholders of the game's authored shaders).
        internal static Shader Find(string name)
        {
            lock (s_Named)
            {
                // An unknown name makes a new shader here. Unity's Shader.Find gives null for a
                // shader it does not have.
                if (!s_Named.TryGetValue(name, out var s) || s == null) s_Named[name] = s = new Shader(name);
                return s;
            }
        }
    }

    public class Material : Object
    {
        // Ids of the built-in names Unity maps its shorthand members to.
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        readonly Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();

        internal Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            enableInstancing = source.enableInstancing;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
        }

        internal Shader shader { get; }
        public bool enableInstancing { get; set; }

        public Texture mainTexture
        {
            get => m_Textures.TryGetValue(s_MainTex, out var t) ? t : null;
            set => m_Textures[s_MainTex] = value;
        }

        // The properties a material has are the ones it holds a value for (there is no shader source to read).
        public bool HasProperty(int nameID) => m_Colors.ContainsKey(nameID) || m_Floats.ContainsKey(nameID) || m_Textures.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Colors.TryGetValue(nameID, out var c) ? c : default;

        public void SetFloat(string name, float value) => m_Floats[Shader.PropertyToID(name)] = value;
    }
}
