using System;
using System.Collections.Generic;
using UnityEngine;

namespace Graphite.Game
{
    /// <summary>
    /// Two looks over the one set of drawings: pencil (the default) or coloured
    /// pencil. Pastel sets a global shader flag and recolours the listed materials'
    /// base colour to their hue at the original grey's brightness; the greys are
    /// remembered and restored on quit.
    /// </summary>
    public static class ArtStyle
    {
        public enum Look { Graphite, Pastel }
        /// <summary>
        /// Indexed by (int)Look, so Names and Descriptions must stay in the enum's order.
        /// </summary>
        public static readonly string[] Names = { "graphite", "pastel" };
        public static readonly string[] Descriptions =
        {
            "pencil and paper - the world in graphite greys",
            "the same drawings, in coloured pencil",
        };

        /// <summary>The style in effect right now. Separate from the saved VALUE so
        /// the loadout screen can preview a style and leave it un-committed.</summary>
        public static Look Current { get; private set; }

        /// <summary>Raised whenever a look is committed with Set.</summary>
        public static event Action Changed;

        const string Key = "graphite.artstyle";

        /// <summary>Has this install ever chosen? A fresh install shows the first-
        /// run look choice instead of a loadout (ChoosePane).</summary>
        public static bool Chosen { get { return PlayerPrefs.HasKey(Key) || ReadOnly; } }

        public static bool IsPastel { get { return Current == Look.Pastel; } }

        static readonly int PastelId = Shader.PropertyToID("_GraphitePastel");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        static bool _loaded;
        static readonly Dictionary<Material, Color> _grey = new Dictionary<Material, Color>();

        public static void Load()
        {
            // Subscribes to quitting only once, however often Load runs, so RestoreGrey is never
            // queued twice.
            if (!_loaded) { _loaded = true; Application.quitting += RestoreGrey; }
            // A stored 1 means Pastel. Any other value, or no key, gives Graphite.
            Current = PlayerPrefs.GetInt(Key, 0) == 1 ? Look.Pastel : Look.Graphite;
            // Test-mode launch flag: the build can force a look per run.
            var a = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so a[i + 1] always exists; a trailing flag with no value
            // is ignored. Any value but "pastel" gives Graphite, and the last flag wins.
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == "-graphiteArtStyle")
                    Current = a[i + 1] == "pastel" ? Look.Pastel : Look.Graphite;
            Apply();
        }

        /// <summary>Commit a choice (main loadout picker). Test runs never write it.</summary>
        public static void Set(Look look, bool save = true)
        {
            Current = look;
            // ReadOnly blocks the write even when save is true. Current, the materials and Changed
            // still update.
            if (save && !ReadOnly)
            {
                PlayerPrefs.SetInt(Key, (int)look);
                PlayerPrefs.Save();
            }
            Apply();
            // Copied to a local so a handler unsubscribing between the check and the call can't
            // leave it null.
            var h = Changed; if (h != null) h();
        }

        /// <summary>Show a look without committing (the loadout pane's preview).</summary>
        public static void Preview(Look look)
        {
            // No save and no Changed event, so the committed choice stays as it was.
            Current = look;
            Apply();
        }

        /// <summary>Test harnesses are running: never save the choice.</summary>
        static bool ReadOnly
        {
            get
            {
                return Graphite.Testing.MenuPilot.Active
                    || Graphite.Testing.AutoPilot.Active
                    || Graphite.Weapons.Loadout.Volatile;
            }
        }

        // The pastel hue for each material, by name. Unlisted materials stay grey.
        static readonly Dictionary<string, Color> Hues = new Dictionary<string, Color>
        {
            { "Level_Paper",    new Color(1.00f, 0.93f, 0.80f) },
            { "Level_Light",    new Color(0.86f, 0.90f, 0.98f) },
            { "Level_Concrete", new Color(0.82f, 0.76f, 0.68f) },
            { "Level_Mid",      new Color(0.55f, 0.66f, 0.86f) },
            { "Level_Dark",     new Color(0.36f, 0.30f, 0.46f) },
            { "Level_Ground",   new Color(0.70f, 0.66f, 0.42f) },
            { "Level_Wood",     new Color(0.78f, 0.50f, 0.28f) },
            { "Level_Metal",    new Color(0.52f, 0.66f, 0.80f) },
            { "Level_Foliage",  new Color(0.36f, 0.68f, 0.32f) },
            { "Level_Ink",      new Color(0.22f, 0.20f, 0.38f) },
            { "Enemy_Ink",      new Color(0.30f, 0.22f, 0.40f) },
            { "Enemy_Paper",    new Color(0.98f, 0.90f, 0.78f) },
            { "Weapon_Metal",   new Color(0.55f, 0.64f, 0.76f) },
            { "Weapon_Polymer", new Color(0.46f, 0.50f, 0.34f) },
            { "Weapon_Dark",    new Color(0.30f, 0.30f, 0.36f) },
            { "Weapon_Wood",    new Color(0.80f, 0.52f, 0.30f) },
            { "Weapon_Brass",   new Color(0.95f, 0.76f, 0.30f) },
            { "Weapon_Lens",    new Color(0.48f, 0.72f, 0.92f) },
            { "Arms_Glove",     new Color(0.55f, 0.38f, 0.24f) },
            { "Arms_Sleeve",    new Color(0.50f, 0.58f, 0.34f) },
            { "Pickup_Can",     new Color(0.92f, 0.38f, 0.30f) },
        };

        static void Apply()
        {
            bool pastel = Current == Look.Pastel;
            Shader.SetGlobalFloat(PastelId, pastel ? 1f : 0f);
            // Make sure the game's assets are loaded before searching the materials.
            var _gm = GraphiteAssets.I;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                // Matched by material name, so every material with a listed name is recoloured.
                if (!Hues.TryGetValue(m.name, out Color hue)) continue;
                if (!m.HasProperty(BaseColorId)) continue;
                // The grey is captured the first time a material is seen and never overwritten.
                // Switching back and forth therefore always starts from the original grey, never
                // from a previous pastel.
                if (!_grey.TryGetValue(m, out Color grey))
                {
                    grey = m.GetColor(BaseColorId);
                    _grey[m] = grey;
                }
                m.SetColor(BaseColorId, pastel ? MatchBrightness(hue, grey) : grey);
            }
        }

        /// <summary>
        /// Puts every remembered grey back so the materials end as they were found. Destroyed
        /// materials are skipped.
        /// </summary>
        static void RestoreGrey()
        {
            foreach (var kv in _grey)
                if (kv.Key != null) kv.Key.SetColor(BaseColorId, kv.Value);
        }

        /// <summary>
        /// Scale the hue to the grey's relative luminance. Where that pushes a channel
        /// past 1, the colour is scaled back to keep its channel ratios and then
        /// lifted toward white to make up the lost luminance.
        /// </summary>
        public static Color MatchBrightness(Color hue, Color grey)
        {
            // Luminance is weighed in linear space with the Rec. 709 weights.
            Color h = hue.linear, g = grey.linear;
            float lh = 0.2126f * h.r + 0.7152f * h.g + 0.0722f * h.b;
            float lg = 0.2126f * g.r + 0.7152f * g.g + 0.0722f * g.b;
            // A black hue has no luminance to scale, so the grey is returned unchanged.
            if (lh < 1e-5f) return grey;
            // Scales every channel by the same factor. With lg 0.2 and lh 0.8, each channel is
            // multiplied by 0.25.
            var c = new Color(h.r, h.g, h.b) * (lg / lh);
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (m > 1f)
            {
                // For example, (1.5, 0.9, 0.3) becomes (1, 0.6, 0.2): the ratios are kept, but
                // luminance drops to about 0.656.
                c /= m;
                float lc = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
                // Lerping toward white raises luminance linearly from lc to 1, so this t lands
                // exactly on lg. With lg 0.8 and lc 0.656, t is about 0.42.
                float t = Mathf.Clamp01((lg - lc) / Mathf.Max(1e-5f, 1f - lc));
                c = Color.Lerp(c, Color.white, t);
            }
            // Alpha comes from the grey, not the hue.
            c.a = grey.a;
            // Back to gamma, because both inputs were taken to linear above.
            return c.gamma;
        }
    }
}
