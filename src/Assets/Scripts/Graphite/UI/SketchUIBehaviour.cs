/*
 * Builds uGUI widgets entirely from code for the panels that derive from this abstract base. A
 * subclass calls InitKit first: it caches the shared asset kit, its UI material and the
 * handwriting font, and every recipe reads these fields. CreateCanvas makes a scaled overlay root,
 * and Rect places every child on it. Label and Img wrap Text and Image with shared defaults, and
 * the slider, toggle, cycler and scoreboard recipes are built from them, wiring callbacks that
 * play a sound or refresh a value label. FillScoreboard is static and only writes into rows that
 * BuildScoreRows created earlier.
 */
using System;
using Graphite.Rendering;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// Base for the hand-drawn menu/HUD panels: pulls in the shared <see cref="GraphiteAssets"/>
    /// kit and supplies the recurring widget recipes (slider, toggle, cycler, scoreboard row).
    /// </summary>
    public abstract class SketchUIBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Ink is the fallback color for every Label and Img call that passes no color, and Pencil
        /// marks secondary text.
        /// </summary>
        public static readonly Color Ink = new(0.1f, 0.1f, 0.11f);
        public static readonly Color Pencil = new(0.32f, 0.32f, 0.33f);
        /// <summary>
        /// Paper is used only to tint the label halo in Label.
        /// </summary>
        public static readonly Color Paper = new(0.965f, 0.96f, 0.945f);
        /// <summary>
        /// Most recipes use this as both anchor and pivot, so their positions are offsets from the
        /// parent's middle.
        /// </summary>
        protected static readonly Vector2 Center = new(0.5f, 0.5f);

        /// <summary>
        /// Static, so every subclass instance shares one font object.
        /// </summary>
        private static Font _sharedFont;

        /// The one font every HUD/menu panel uses: an OS handwriting face
        /// (falls back through the chain, then to Arial).
        public static Font HandwritingFont
        {
            get
            {
                // Created lazily on first access. Unity's overloaded null check also treats a
                // destroyed font as missing, so a new one is made. The OS uses the first listed
                // face it has, at size 64.
                if (_sharedFont == null)
                    _sharedFont = Font.CreateDynamicFontFromOSFont(
                        new[] { "Bradley Hand", "Noteworthy", "Marker Felt", "Chalkboard SE", "Arial" }, 64);
                return _sharedFont;
            }
        }

        /// <summary>
        /// Holds the value read from GraphiteAssets.I. The stroke, scrap, ring, dot and hatchFill
        /// sprites are read from here.
        /// </summary>
        protected GraphiteAssets A;
        protected Font Font;
        protected Material UIMat;

        /// <summary>
        /// Must run before any widget recipe. Without it A is null and calls such as Stroke, Scrap
        /// or SliderRow throw when they read sprites from it.
        /// </summary>
        protected void InitKit()
        {
            A = GraphiteAssets.I;
            UIMat = A.uiMaterial;
            Font = HandwritingFont;
        }

        /// <summary>
        /// The canvas is a child of this object, so it is destroyed along with it. With
        /// ScaleWithScreenSize at a 1920x1080 reference, all sizes in the recipes are reference
        /// pixels. At 3840x2160 the scale factor is 2.
        /// </summary>
        protected RectTransform CreateCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A value of 0.5 blends the width and height ratios. An ultrawide or tall screen
            // therefore scales between the two ratios rather than following one axis.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            // Adds an EventSystem only when the scene has none; without one, the raycaster's hits
            // never reach buttons, sliders or toggles. It is parented under this object, so it
            // goes away with it.
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                var es = new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(InputSystemUIInputModule));
                es.transform.SetParent(transform, false);
            }
            return go.transform as RectTransform;
        }

        protected internal static RectTransform Rect(string name, Transform parent,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the local anchors, position and size set below from
            // being adjusted for the parent's transform.
            go.transform.SetParent(parent, false);
            var r = go.transform as RectTransform;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.pivot = pivot;
            r.anchoredPosition = pos;
            // With equal anchors this is the full size. With split anchors, as in the slider's
            // fill and handle areas, it is added to the stretched span, so negative values shrink
            // it.
            r.sizeDelta = size;
            return r;
        }

        /// <summary>
        /// Point-anchored overload that passes the same anchor as both min and max.
        /// </summary>
        protected static RectTransform Rect(string name, Transform parent,
            Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
            => Rect(name, parent, anchor, anchor, pivot, pos, size);

        protected Text Label(Transform parent, string text, int size, TextAnchor align,
            Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 box, Color? color = null, bool halo = false, bool outside = false)
        {
            // Passing outside forces the halo on.
            halo |= outside; // a label outside the paper gets the paper halo
            var r = Rect("Text", parent, anchor, pivot, pos, box);
            var t = r.gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = size;
            t.text = text;
            t.alignment = align;
            t.color = color ?? Ink;
            t.material = UIMat;
            // Text neither wraps nor clips, so the box mainly sets where the alignment is measured
            // from.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels never block clicks meant for the controls under them.
            t.raycastTarget = false;
            if (halo)
            {
                // Outline draws offset copies of the glyphs in 85%-alpha paper color, giving a
                // light rim that keeps text readable over busy backgrounds.
                var shadow = r.gameObject.AddComponent<Outline>();
                shadow.effectColor = new Color(Paper.r, Paper.g, Paper.b, 0.85f);
                shadow.effectDistance = new Vector2(2.5f, -2.5f);
            }
            return t;
        }

        protected Image Img(Transform parent, Sprite sprite, Vector2 anchor, Vector2 pivot,
            Vector2 pos, Vector2 size, Color? color = null, Image.Type type = Image.Type.Simple)
        {
            // The GameObject is named after its sprite, or "Image" when the sprite is null.
            var r = Rect(sprite != null ? sprite.name : "Image", parent, anchor, pivot, pos, size);
            var i = r.gameObject.AddComponent<Image>();
            i.sprite = sprite;
            i.type = type;
            i.color = color ?? Ink;
            i.material = UIMat;
            // Off by default. Recipes that need presses, such as the slider line, the handle and
            // the toggle ring, switch it back on.
            i.raycastTarget = false;
            return i;
        }

        /// A stroke segment: the kit's stroke sprite stretched to length and rotated.
        protected Image Stroke(Transform parent, Vector2 pos, float length, float thickness,
            float angle, Color? color = null)
        {
            // Centered at pos, the sprite is stretched to length by thickness and turned angle
            // degrees about its own center.
            var img = Img(parent, A.stroke, Center, Center, pos,
                new Vector2(length, thickness), color, Image.Type.Simple);
            img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
            return img;
        }

        /// A torn paper scrap, sliced and optionally rotated: the "note" body
        /// the HUD/menu panels sit on.
        protected Image Scrap(Transform parent, Vector2 anchor, Vector2 pivot,
            Vector2 pos, Vector2 size, float alpha = 1f, float rot = 0f)
        {
            // A white tint keeps the sprite's own colors, so alpha only fades it. Sliced mode
            // keeps the sprite's borders unstretched while the middle fills the size.
            var img = Img(parent, A.scrap, anchor, pivot, pos, size,
                new Color(1f, 1f, 1f, alpha), Image.Type.Sliced);
            img.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rot);
            return img;
        }

        public class ScoreRow
        {
            public Text name, kills, deaths;
        }

        /// Header + row labels for a three-column table (name/kills/deaths); the rows
        /// start empty and are filled by <see cref="FillScoreboard"/>.
        protected ScoreRow[] BuildScoreRows(Transform parent, Vector2 headerPos, int count)
        {
            Label(parent, "name", 26, TextAnchor.MiddleLeft, Center, Center,
                headerPos + new Vector2(-150f, 0f), new Vector2(400f, 36f), Pencil, false);
            Label(parent, "kills", 26, TextAnchor.MiddleCenter, Center, Center,
                headerPos + new Vector2(170f, 0f), new Vector2(120f, 36f), Pencil, false);
            Label(parent, "deaths", 26, TextAnchor.MiddleCenter, Center, Center,
                headerPos + new Vector2(290f, 0f), new Vector2(120f, 36f), Pencil, false);
            // Columns sit at x offsets of -150, 170 and 290 from headerPos, matching the header
            // labels.
            var rows = new ScoreRow[count];
            for (int i = 0; i < count; i++)
            {
                // Rows step down 52 units starting 50 below the header. Row 0 is at y -50 and row
                // 2 at -154.
                var rp = headerPos + new Vector2(0f, -50f - i * 52f);
                rows[i] = new ScoreRow
                {
                    name = Label(parent, "", 34, TextAnchor.MiddleLeft, Center, Center,
                        rp + new Vector2(-150f, 0f), new Vector2(420f, 48f), Ink, false),
                    kills = Label(parent, "", 36, TextAnchor.MiddleCenter, Center, Center,
                        rp + new Vector2(170f, 0f), new Vector2(120f, 48f), Ink, false),
                    deaths = Label(parent, "", 36, TextAnchor.MiddleCenter, Center, Center,
                        rp + new Vector2(290f, 0f), new Vector2(120f, 48f), Ink, false),
                };
            }
            return rows;
        }

        /// <summary>
        /// Rows beyond the ranked entries are blanked, so one set of rows can show any entry count
        /// up to rows.Length. Extra ranked entries are not shown.
        /// </summary>
        public static void FillScoreboard(ScoreRow[] rows, Graphite.Game.FreeForAllMatch match)
        {
            var ranked = match.Ranked;
            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                if (i >= ranked.Count) { r.name.text = r.kills.text = r.deaths.text = ""; continue; }
                var e = ranked[i];
                // The player's entry reads "you", and other names are lowercased.
                var who = e.isPlayer ? "you" : e.name.ToLowerInvariant();
                // In team mode the team index is clamped to 0..1, so a team of 3 shows the second
                // name. Otherwise the row shows a 1-based rank, e.g. "1.  you".
                r.name.text = match.Teams
                    ? Graphite.Game.FreeForAllMatch.TeamNames[Mathf.Clamp(e.team, 0, 1)] + "  ·  " + who
                    : (i + 1) + ".  " + who;
                r.kills.text = e.kills.ToString();
                r.deaths.text = e.deaths.ToString();
                var c = e.isPlayer ? Ink : Pencil;
                // The player is drawn in Ink and others in Pencil. In team mode, opponents are
                // faded to 70% alpha.
                if (match.Teams && e.team != match.PlayerEntry.team && !e.isPlayer)
                    c = new Color(Pencil.r, Pencil.g, Pencil.b, 0.7f);
                r.name.color = r.kills.color = r.deaths.color = c;
            }
        }

        /// A labeled slider row: [label ——— track ●] [value]. The ring handle and
        /// hatched fill live on the track; the value text is only shown when a format is given.
        protected Slider SliderRow(Transform parent, string label, Vector2 pos, float min, float max,
            float value, Action<float> onChange, Func<float, string> format = null)
        {
            // The label's right edge sits 20 units left of the row center, and the 300-wide track
            // starts 10 units right of it.
            var row = Rect($"Slider {label}", parent, Center, Center, pos, new Vector2(860f, 56f));
            Label(row, label, 36, TextAnchor.MiddleRight, Center, new Vector2(1f, 0.5f),
                new Vector2(-20f, 0f), new Vector2(420f, 50f), Ink, false);

            var track = Rect("Slider", row, Center, new Vector2(0f, 0.5f),
                new Vector2(10f, 0f), new Vector2(300f, 34f));
            var slider = track.gameObject.AddComponent<Slider>();

            var bg = Img(track, A.stroke, Center, Center, Vector2.zero,
                new Vector2(300f, 8f), Pencil, Image.Type.Simple);
            // Gives presses on the drawn line a raycast target, so they reach the Slider on the
            // track.
            bg.raycastTarget = true;

            // Covers the middle half of the track's height and is inset 8 units at each end.
            var fillArea = Rect("Fill Area", track, new Vector2(0f, 0.25f),
                new Vector2(1f, 0.75f), Center, Vector2.zero, new Vector2(-16f, 0f));
            var fill = Img(fillArea, A.hatchFill, new Vector2(0f, 0f),
                new Vector2(0f, 0.5f), Vector2.zero, Vector2.zero, Ink, Image.Type.Simple);
            // The Slider moves the fill's anchorMax.x to the normalized value. Pinning the anchors
            // at the left and zeroing the size makes the fill span exactly from the start to the
            // value.
            fill.rectTransform.anchorMin = new Vector2(0f, 0f);
            fill.rectTransform.anchorMax = new Vector2(0f, 1f);
            fill.rectTransform.sizeDelta = Vector2.zero;

            // The 16-unit inset matches the fill area, so the handle's center lines up with the
            // fill's end.
            var handleArea = Rect("Handle Area", track, Vector2.zero, Vector2.one,
                Center, Vector2.zero, new Vector2(-16f, 0f));
            var handle = Img(handleArea, A.ring, new Vector2(0f, 0.5f), Center,
                Vector2.zero, new Vector2(32f, 32f), Ink, Image.Type.Simple);
            handle.raycastTarget = true;
            handle.rectTransform.anchorMin = new Vector2(0f, 0f);
            handle.rectTransform.anchorMax = new Vector2(0f, 1f);
            handle.rectTransform.sizeDelta = new Vector2(32f, 0f);

            // The value label only exists when a format is given. The listener below checks it for
            // null.
            Text valueText = format != null
                ? Label(row, format(value), 30, TextAnchor.MiddleLeft, Center, new Vector2(0f, 0.5f),
                    new Vector2(330f, 0f), new Vector2(120f, 50f), Pencil, false)
                : null;

            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            // Set after the range, so the value is clamped into min..max, and before the listener
            // is added, so setup does not call onChange.
            slider.value = value;
            // onChange runs first, then the value text is refreshed with the same format.
            slider.onValueChanged.AddListener(v =>
            {
                onChange(v);
                if (valueText != null) valueText.text = format(v);
            });
            return slider;
        }

        /// A labeled toggle row: label left, ring+dot checkbox right.
        protected Toggle ToggleRow(Transform parent, string label, Vector2 pos, bool value, Action<bool> onChange)
        {
            var row = Rect($"Toggle {label}", parent, Center, Center, pos, new Vector2(860f, 50f));
            // The Toggle sits on the whole row, so a press anywhere on the row flips it.
            var toggle = row.gameObject.AddComponent<Toggle>();
            Label(row, label, 36, TextAnchor.MiddleRight, Center, new Vector2(1f, 0.5f),
                new Vector2(-20f, 0f), new Vector2(420f, 50f), Ink, false);

            var box = Img(row, A.ring, Center, Center, new Vector2(30f, 0f),
                new Vector2(40f, 40f), Ink, Image.Type.Simple);
            box.raycastTarget = true;
            var dot = Img(box.transform, A.dot, Center, Center, Vector2.zero,
                new Vector2(20f, 20f), Ink, Image.Type.Simple);
            // A near-transparent Image fills the row so the whole row catches raycasts.
            var bg = row.gameObject.AddComponent<Image>(); // full-row invisible raycast target
            bg.color = new Color(1f, 1f, 1f, 0.001f);

            toggle.targetGraphic = box;
            // The Toggle shows or hides the dot to match isOn, and tints the ring as its target
            // graphic.
            toggle.graphic = dot;
            // Assigned before the listener, so building the row plays no sound and does not call
            // onChange.
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(v =>
            {
                GameAudio.Play2D("ui", 0.5f, 0.04f, 1f);
                onChange(v);
            });
            return toggle;
        }

        /// &lt; value &gt; row for cyclable options with optional flavor text per value.
        protected void CyclerRow(Transform parent, string label, Vector2 pos, string[] options,
            int value, Action<int> onChange, string[] descriptions = null)
        {
            var row = Rect($"Cycler {label}", parent, Center, Center, pos, new Vector2(860f, 56f));
            Label(row, label, 36, TextAnchor.MiddleRight, Center, new Vector2(1f, 0.5f),
                new Vector2(-20f, 0f), new Vector2(420f, 50f), Ink, false);
            // value must be a valid index into options, and into descriptions when they are given.
            var current = Label(row, options[value], 40, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(150f, 2f), new Vector2(200f, 56f), Ink, false);
            // Replaces the overflow modes set by Label, so the text is limited to its 200x56 box
            // and best fit can shrink it between sizes 40 and 18.
            current.horizontalOverflow = HorizontalWrapMode.Wrap;
            current.verticalOverflow = VerticalWrapMode.Truncate;
            // Long options shrink to fit the box.
            current.resizeTextForBestFit = true;
            current.resizeTextMinSize = 18;
            current.resizeTextMaxSize = 40;

            Text desc = descriptions != null
                ? Label(row, descriptions[value], 22, TextAnchor.UpperCenter, Center, Center,
                    new Vector2(150f, -38f), new Vector2(560f, 30f), Pencil, false)
                : null;

            // Local index captured by Step, so each cycler keeps its own position.
            int index = value;
            void Step(int dir)
            {
                // Adding the length keeps the sum non-negative before the modulo. With 3 options,
                // stepping back from 0 gives (0+3-1)%3 = 2, and stepping forward from 2 wraps to
                // 0.
                index = (index + options.Length + dir) % options.Length;
                current.text = options[index];
                // descriptions needs at least as many entries as options, or stepping past its end
                // throws.
                if (desc != null) desc.text = descriptions[index];
                GameAudio.Play2D("ui", 0.5f, 0.04f, 1f);
                onChange(index);
            }

            // The two arrows sit at x 30 and 270, on either side of the value text at 150.
            ArrowButton(row, "<", new Vector2(30f, 0f), () => Step(-1));
            ArrowButton(row, ">", new Vector2(270f, 0f), () => Step(1));
        }

        protected Button ArrowButton(Transform parent, string glyph, Vector2 pos, Action onClick)
        {
            var r = Rect("Arrow", parent, Center, Center, pos, new Vector2(56f, 56f));
            // A near-transparent Image gives the 56x56 button area a raycast target.
            var img = r.gameObject.AddComponent<Image>();
            img.color = new Color(1f, 1f, 1f, 0.001f);
            var btn = r.gameObject.AddComponent<Button>();
            // The glyph is white because the button's color tint multiplies the graphic's color.
            // The normal, highlight and pressed colors below then show exactly as set.
            var label = Label(r, glyph, 48, TextAnchor.MiddleCenter, Center, Center, Vector2.zero,
                new Vector2(56f, 56f), Color.white, false);
            btn.targetGraphic = label;
            var colors = btn.colors;
            colors.normalColor = Ink;
            colors.highlightedColor = new Color(0.5f, 0.5f, 0.5f);
            colors.pressedColor = new Color(0.75f, 0.75f, 0.75f);
            colors.selectedColor = Ink;
            btn.colors = colors;
            // Wraps the Action in a lambda, because onClick takes a UnityAction delegate.
            btn.onClick.AddListener(() => onClick());
            return btn;
        }
    }
}
