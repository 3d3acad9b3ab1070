// Stand-in for UnityEngine.PlayerPrefs: int/float/string values kept in a file under the player's data folder.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_Loaded;

        static string FilePath => Path.Combine(Application.DataPath, "PlayerPrefs.json");

        // Each value is stored with its kind: "i:3", "f:0.5", "s:text".
        static Dictionary<string, string> Values
        {
            get
            {
                var path = FilePath;
                if (s_Values != null && s_Loaded == path) return s_Values;
                s_Loaded = path;
                s_Values = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                return s_Values;
            }
        }

        static bool TryGet(string key, char kind, out string value)
        {
            value = null;
            if (!Values.TryGetValue(key, out var raw) || raw.Length < 2 || raw[0] != kind) return false;
            value = raw.Substring(2);
            return true;
        }

        public static void SetInt(string key, int value) => Values[key] = "i:" + value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = "f:" + value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => Values[key] = "s:" + value;

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
            => TryGet(key, 'i', out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static float GetFloat(string key, float defaultValue)
            => TryGet(key, 'f', out var v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => TryGet(key, 's', out var v) ? v : defaultValue;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        /// <summary>
        /// Only this call writes the file, and only once a value has been read or set. Unity also
        /// saves PlayerPrefs when the application quits, but nothing here writes them on quit.
        /// </summary>
        public static void Save()
        {
            if (s_Values == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s_Values));
        }
    }
}
