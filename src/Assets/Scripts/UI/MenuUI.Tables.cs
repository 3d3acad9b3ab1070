/*
 * Holds MenuUI's nested record types and fixed lookup tables: menu pages and their layers, weapon
 * stat bars, the character editor's tabs and swatch rows, and menu text. Stats turns a WeaponStats
 * into a bar fill between 0 and 1, a display string, and a signed difference against a second
 * WeaponStats. Rows where a smaller number is wanted (spread, recoil, aim time, reload) use 1
 * minus the InverseLerp, so a smaller value gives a fuller bar. CharTabs pairs each editor tab
 * with an optional part and one or two tints, each with a label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Graphite.Game;
using Graphite.Online;
using Graphite.Weapons;

namespace Graphite.UI
{
    public partial class MenuUI : SketchUIBehaviour
    {
        /// <summary>
        /// A RectTransform held together with a resting Vector2 and a depth value; each Page keeps
        /// a list of these.
        /// </summary>
        private class Layer
        {
            public RectTransform rt;
            public Vector2       rest;
            public float         depth;
        }

        /// <summary>
        /// State for one menu page: its rect and CanvasGroup, a starting Vector2, a visibility flag
        /// with the floats t and wash, its layers, and the Selectable stored as first.
        /// </summary>
        private class Page
        {
            public RectTransform rt;
            public CanvasGroup   group;
            public Vector2       from;
            public bool          visible;
            public float         t;
            public float         wash;
            /// <summary>
            /// Created along with the Page and never reassigned, so callers add to it rather than
            /// replacing it.
            /// </summary>
            public readonly List<Layer> layers = new();
            public Selectable first;
        }

        // The status bars in the viewing panel. "damage" is the whole burst — pellets times
        // per-pellet damage — so a shotgun and a rifle are directly comparable.
        private static readonly (string name, Func<WeaponStats, float> value, Func<WeaponStats, string> text, Func<WeaponStats, WeaponStats, string> delta)[] Stats =
        {
            ("damage",      s => Mathf.Clamp01(s.damage * s.pellets / 140f),
                            s => s.pellets > 1 ? $"{s.pellets} x {s.damage:0}" : $"{s.damage:0}",
                            (s, b) => Signed(s.damage * s.pellets - b.damage * b.pellets, "0")),
            ("fire rate",   s => Mathf.Pow(Mathf.InverseLerp(40f, 1150f, s.rpm), 0.6f),
                            s => $"{s.rpm:0} rpm",
                            (s, b) => Signed(s.rpm - b.rpm, "0")),
            ("range",       s => Mathf.InverseLerp(15f, 260f, s.falloffEnd),
                            s => $"{s.falloffEnd:0} m",
                            (s, b) => Signed(s.falloffEnd - b.falloffEnd, "0", " m")),
            ("hip accuracy", s => 1f - Mathf.InverseLerp(0.7f, 6.5f, s.hipSpread),
                            s => $"±{s.hipSpread:0.0}°",
                            (s, b) => Signed(s.hipSpread - b.hipSpread, "0.0", "°")),
            ("recoil control", s => 1f - Mathf.InverseLerp(0.3f, 5.5f, s.recoilUp),
                            s => $"kick {s.recoilUp:0.0}",
                            (s, b) => Signed(s.recoilUp - b.recoilUp, "0.00")),
            ("mobility",    s => Mathf.InverseLerp(0.78f, 1.08f, s.mobility),
                            s => $"{Mathf.RoundToInt(s.mobility * 100f)}%",
                            (s, b) => Signed((s.mobility - b.mobility) * 100f, "0", "%")),
            ("aim speed",   s => 1f - Mathf.InverseLerp(0.10f, 0.50f, s.adsTime),
                            s => $"{s.adsTime:0.00} s",
                            (s, b) => Signed(s.adsTime - b.adsTime, "0.00", " s")),
            ("reload",      s => 1f - Mathf.InverseLerp(1.3f, 3.8f, s.reloadTime),
                            s => $"{s.reloadTime:0.0} s",
                            (s, b) => Signed(s.reloadTime - b.reloadTime, "0.0", " s")),
            ("magazine",    s => Mathf.Sqrt(Mathf.InverseLerp(1f, 64f, s.magSize)),
                            s => $"{s.magSize} rds",
                            (s, b) => Signed(s.magSize - b.magSize, "0")),
        };

        /// <summary>
        /// Widgets for one Stats row. As an example of the fill, fire rate at 595 rpm gives
        /// InverseLerp(40, 1150) = 0.5, then 0.5^0.6 ≈ 0.66. Magazine takes a square root, so 16
        /// rounds gives sqrt(15/63) ≈ 0.49. InverseLerp clamps, so values outside each range pin at
        /// 0 or 1.
        /// </summary>
        private struct StatBar { public Image fill, ghost; public Text value, delta; }

        /// <summary>
        /// A tab whose part is null (the "colour" tab) selects no part. A tab whose tintB is null
        /// (face, head) offers a single tint, and its labelB is also left null.
        /// </summary>
        private struct CharTab
        {
            public string      name;
            public CharacterLook.Part? part;
            public CharacterLook.Tint?  tintA, tintB;
            public string      labelA, labelB;
        }

        // What the character editor offers. The face is drawn to stand out on the body, so it
        // works from that; everything else is coloured straight, with "accent" for stripes,
        // bands, soles and trims where there is one to paint.
        private static readonly CharTab[] CharTabs =
        {
            new CharTab { name = "colour", tintA = CharacterLook.Tint.Body,
                                           labelA = "body",   tintB = CharacterLook.Tint.Accent,  labelB = "accent  ·  stripes, bands, soles, trims" },
            new CharTab { name = "face",   part = CharacterLook.Part.Face,   tintA = CharacterLook.Tint.Body,   labelA = "body  ·  the face is drawn to stand out on it" },
            new CharTab { name = "head",   part = CharacterLook.Part.Head,   tintA = CharacterLook.Tint.Body,   labelA = "body" },
            new CharTab { name = "hat",    part = CharacterLook.Part.Hat,    tintA = CharacterLook.Tint.Hat,    labelA = "hat",   tintB = CharacterLook.Tint.Accent, labelB = "accent" },
            new CharTab { name = "mask",   part = CharacterLook.Part.Mask,   tintA = CharacterLook.Tint.Mask,   labelA = "mask",  tintB = CharacterLook.Tint.Accent, labelB = "accent" },
            new CharTab { name = "jacket", part = CharacterLook.Part.Jacket, tintA = CharacterLook.Tint.Jacket, labelA = "jacket",tintB = CharacterLook.Tint.Accent, labelB = "accent" },
            new CharTab { name = "shirt",  part = CharacterLook.Part.Shirt,  tintA = CharacterLook.Tint.Shirt,  labelA = "shirt", tintB = CharacterLook.Tint.Accent, labelB = "accent" },
            new CharTab { name = "pants",  part = CharacterLook.Part.Pants,  tintA = CharacterLook.Tint.Pants,  labelA = "pants", tintB = CharacterLook.Tint.Accent, labelB = "accent" },
            new CharTab { name = "gloves", part = CharacterLook.Part.Gloves, tintA = CharacterLook.Tint.Gloves, labelA = "gloves",tintB = CharacterLook.Tint.Accent, labelB = "accent" },
            new CharTab { name = "shoes",  part = CharacterLook.Part.Shoes,  tintA = CharacterLook.Tint.Shoes,  labelA = "shoes", tintB = CharacterLook.Tint.Accent, labelB = "accent" },
        };

        /// <summary>
        /// One row of colour swatches: a label, the dot images, a single ring image and the tint
        /// the row edits.
        /// </summary>
        private class SwatchRow
        {
            public RectTransform root;
            public Text          label;
            public Image[]       dots;
            public Image         ring;
            public CharacterLook.Tint tint;
        }

        /// <summary>
        /// Index 0 is the free-for-all blurb and index 1 the team blurb. The team line is built
        /// during static initialisation from NetConst.TeamNames, which needs at least two entries,
        /// or the type initializer throws.
        /// </summary>
        private static readonly string[] ModeBlurbs =
        {
            "everyone for themselves  ·  first to 20",
            $"{NetConst.TeamNames[0]} vs {NetConst.TeamNames[1]}  ·  first team to 50",
        };

        /// <summary>
        /// Six short strings.
        /// </summary>
        private static readonly string[] LoadingQuips =
        {
            "sharpening pencils...", "ruling the horizon...", "hatching the shadows...",
            "erasing the last round...", "blowing off the eraser crumbs...", "finding a clean page...",
        };
    }
}
