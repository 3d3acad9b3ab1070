// Stand-in for UnityEngine.Resources, TextAsset, ScriptableObject: assets read from the Resources folder copied
// beside the build (<name>.json, .txt or .bytes), and a search of the objects alive.
using System;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly string m_Text;
        internal TextAsset(string text) { m_Text = text ?? ""; }
        public string text => m_Text;
        public override string ToString() => m_Text;
    }

    public class ScriptableObject : Object
    {
        internal static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        internal static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        static Resources() => Placeholders.Install();

        /// <summary>The folder the assets are read from: "Resources" beside the program, or GRAPHITE_RESOURCES.</summary>
        internal static string Folder => Environment.GetEnvironmentVariable("GRAPHITE_RESOURCES")
            ?? Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Fills the fields of a loaded asset that refer to other assets (art), given the asset's file (which
        /// names them): the engine's placeholders.</summary>
        internal static Action<Object, string> ResolveReferences;

        public static T Load<T>(string path) where T : Object
        {
            string file = null;
            foreach (var ext in new[] { ".json", ".txt", ".bytes", "" })
                if (File.Exists(Path.Combine(Folder, path + ext))) { file = Path.Combine(Folder, path + ext); break; }
            if (file == null) return null;
            var text = File.ReadAllText(file);
            Object asset;
            if (typeof(T) == typeof(TextAsset) || typeof(T) == typeof(Object)) asset = new TextAsset(text);
            else if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                asset = ScriptableObject.CreateInstance(typeof(T));
                JsonUtility.FromJsonOverwrite(text, asset);
                ResolveReferences?.Invoke(asset, text);
            }
            else return null;
            asset.name = Path.GetFileName(path);
            return asset as T;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true).ToArray();
    }
}
