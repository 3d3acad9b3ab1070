using System.Collections.Generic;
using UnityEngine;
using Unity.Services.Core;

namespace Graphite.Online
{
    /// <summary>
    /// Settings for the online services, read from Resources/OnlineConfig.json: Supabase for accounts,
    /// Unity Gaming Services for multiplayer and Vivox for voice.
    /// The file is read once, when first asked for.
    /// </summary>
    [System.Serializable]
    public class OnlineConfig
    {
        // ---------- the file on disk ----------
        /// <summary>Supabase project address and its public anon key.</summary>
        public string supabaseUrl = "";
        public string supabaseAnonKey = "";
        public bool requireLoginCode = true;

        public string ugsEnvironment = "production";
        public int maxPlayers = 8;

        /// <summary>Optional Vivox credentials; used in place of the defaults when set.</summary>
        public string vivoxServer = "";
        public string vivoxDomain = "";
        public string vivoxIssuer = "";
        public string vivoxKey = "";

        public OnlineConfig() { }
        public static OnlineConfig I { get { if (_i == null) _i = Load(); return _i; } }
        static OnlineConfig _i;
        internal static bool TestForceUgsLinked;

        /// <summary>Swap in a config for this run.</summary>
        public static void Override(OnlineConfig config) => _i = config ?? new OnlineConfig();

        static OnlineConfig Load()
        {
            OnlineConfig c = null;
            var json = Resources.Load<TextAsset>("OnlineConfig");
            if (json != null)
                try { c = JsonUtility.FromJson<OnlineConfig>(json.text); }
                catch (System.Exception e) { Debug.LogWarning("[Graphite] OnlineConfig.json could not be read: " + e.Message); }
            if (c == null) c = new OnlineConfig();
            // Trailing slashes are dropped, so an address ending in "/" is stored without it.
            c.supabaseUrl = (c.supabaseUrl ?? "").Trim().TrimEnd('/');
            c.supabaseAnonKey = (c.supabaseAnonKey ?? "").Trim();
            if (string.IsNullOrWhiteSpace(c.ugsEnvironment)) c.ugsEnvironment = "production";
            // Values outside 2..8 are pulled to the nearest end, so 1 becomes 2 and 12 becomes 8.
            c.maxPlayers = Mathf.Clamp(c.maxPlayers, 2, 8);
            return c;
        }

        /// <summary>
        /// Blank text, or text holding "YOUR", "&lt;" or "...", counts as unset, so template values
        /// left in the file don't pass as real settings.
        /// </summary>
        static bool Placeholder(string s) => string.IsNullOrWhiteSpace(s) || s.IndexOf("YOUR", System.StringComparison.OrdinalIgnoreCase) >= 0
                                      || s.Contains("<") || s.Contains("...");

        /// <summary>
        /// A plain http address counts as not configured, even when both values are filled in.
        /// </summary>
        public bool AccountsConfigured => !Placeholder(supabaseUrl) && !Placeholder(supabaseAnonKey) && supabaseUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase);
        public bool HasVivoxOverride => !Placeholder(vivoxServer) && !Placeholder(vivoxDomain) && !Placeholder(vivoxIssuer);

        /// <summary>Linked means the project has a Unity cloud project id.</summary>
        public static bool UgsLinked => TestForceUgsLinked || !string.IsNullOrEmpty(Application.cloudProjectId);
        /// <summary>
        /// An empty list means accounts and UGS are both set up; Vivox settings are not checked
        /// here.
        /// </summary>
        public List<string> Missing()
        {
            var m = new List<string>();
            if (Placeholder(supabaseUrl)) m.Add("supabaseUrl is empty in OnlineConfig.json");
            else if (!supabaseUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)) m.Add("supabaseUrl should start with https://");
            if (Placeholder(supabaseAnonKey)) m.Add("supabaseAnonKey is empty in OnlineConfig.json");
            if (!UgsLinked) m.Add("the Unity project isn't linked to Unity Gaming Services");
            return m;
        }
    }
}
