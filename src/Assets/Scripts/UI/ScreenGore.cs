using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Graphite.Game;

namespace Graphite.UI
{
    /// <summary>
    /// Ink spatters on the display when the player is hit. Splats gather
    /// around a point shifted toward the side the hit came from, grow with
    /// the hit's strength, hold their colour, may drip down, then fade out.
    /// </summary>
    public class ScreenGore : MonoBehaviour
    {
        private static ScreenGore _instance;
        private Canvas _canvas;
        private RectTransform _root;
        private Sprite[] _sprites;
        /// <summary>
        /// Index of the next pooled splat to recycle once the pool is full; it cycles 0 to Max-1.
        /// </summary>
        private int _next;

        private static ScreenGore I
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed object as null, so a lost
                // instance is rebuilt here.
                if (_instance == null)
                {
                    var go = new GameObject("Screen Gore");
                    // Keeps the overlay and its pooled splats alive across scene loads.
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<ScreenGore>();
                    _instance.Build();
                }
                return _instance;
            }
        }

        private void Build()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = -20;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match of 1 scales by height alone, so the canvas is always 1080 units tall and its
            // width follows the aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            _root = (RectTransform)transform;
            // Hidden until Add runs; Update skips all work while it is off.
            _canvas.enabled = false;
            // Without a decal texture _sprites stays null and Add returns at once, so spatters are
            // ignored.
            var tex = GraphiteAssets.I.decal != null ? GraphiteAssets.I.decal.mainTexture as Texture2D : null;
            if (tex != null)
            {
                // Two splat sprites cut from the lower half of the decal sheet.
                float halfW = tex.width * 0.5f, halfH = tex.height * 0.5f;
                _sprites = new[]
                {
                    Sprite.Create(tex, new Rect(0, 0, halfW, halfH), new Vector2(0.5f, 0.5f), 100f),
                    Sprite.Create(tex, new Rect(halfW, 0, halfW, halfH), new Vector2(0.5f, 0.5f), 100f)
                };
            }
        }

        public static void Spatter(float amount, Vector2 from)
        {
            // Tiny amounts are dropped, and anything above 1 is clamped so the counts and sizes in
            // Add stay in range.
            if (!GameSettings.Gore || amount <= 0.01f) return;
            I.Add(Mathf.Clamp01(amount), from);
        }

        // Hides every splat at once.
        public static void Clear()
        {
            if (_instance == null) return;
            // Only the images are switched off; their timers are left and Update skips disabled
            // splats.
            foreach (var s in _instance._splats) s.img.enabled = false;
            _instance._canvas.enabled = false;
        }

        private readonly List<Splat> _splats = new List<Splat>();
        /// <summary>
        /// A full-strength hit asks for 4 + 14 = 18 splats, so a second hard hit soon recycles
        /// splats that may still be visible.
        /// </summary>
        private const int Max = 28;

        private void Add(float amount, Vector2 from)
        {
            if (_sprites == null) return;
            _canvas.enabled = true;
            // Dark red in the pastel style, near-black otherwise.
            Color ink = ArtStyle.IsPastel ? new Color(0.56f, 0.015f, 0.03f, 1f) : new Color(0.08f, 0.08f, 0.09f, 1f);
            Vector2 size = _root.rect.size;
            // Screen centre relative, tilted toward the attacker's side.
            Vector2 bias = new Vector2(from.x - 0.5f, from.y - 0.5f) * size * 0.6f;
            // A few heavy blotches plus smaller flecks, more for a harder hit.
            int heavy = Mathf.RoundToInt(Mathf.Lerp(1f, 4f, amount));
            // For amount 0.5, heavy = RoundToInt(2.5) = 2 and kept = 9, giving 11 splats.
            int kept = Mathf.RoundToInt(Mathf.Lerp(4f, 14f, amount));
            for (int i = 0; i < heavy + kept; i++)
            {
                Splat s = Take();
                var r = s.img.rectTransform;
                // The first heavy iterations are blotches; the rest are flecks with a wider
                // spread.
                bool blotch = i < heavy;
                Vector2 spread = blotch ? new Vector2(size.x * 0.32f, size.y * 0.30f) : new Vector2(size.x * 0.48f, size.y * 0.45f);
                Vector2 p = bias + new Vector2(Random.Range(-1f, 1f) * spread.x, Random.Range(-1f, 1f) * spread.y);
                // Blotches landing too near the centre are pushed out to 14–30% of the screen
                // height along their own direction.
                if (blotch && p.magnitude < size.y * 0.12f)
                    p = p.normalized * (size.y * Random.Range(0.14f, 0.30f));
                r.anchoredPosition = p;
                // Big solid blotches and small flung droplets.
                float d = blotch ? Random.Range(170f, 420f) * Mathf.Lerp(0.7f, 1.15f, amount)
                                 : Random.Range(26f, 85f);
                r.sizeDelta = new Vector2(d, d * Random.Range(0.8f, 1.2f));
                r.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
                s.img.sprite = _sprites[Random.Range(0, _sprites.Length)];
                // The base alpha is kept so the fade in Update scales from it rather than from the
                // current colour.
                s.alpha = blotch ? Random.Range(0.95f, 1f) : Random.Range(0.9f, 1f);
                s.img.color = new Color(ink.r * Random.Range(0.85f, 1.1f), ink.g, ink.b, s.alpha);
                s.img.enabled = true;
                s.born = Now;
                // Harder hits linger longer: amount 1 adds 0.8 seconds to the hold.
                s.hold = Random.Range(0.9f, 1.8f) + amount * 0.8f;
                s.fade = Random.Range(0.9f, 1.6f);
                // Drip speed is in canvas units per second; every blotch drips and about 30% of
                // flecks do.
                s.drip = blotch ? Random.Range(14f, 34f) // heavy ink runs
                       : Random.value < 0.3f ? Random.Range(8f, 20f) : 0f;
                s.vel = Vector2.zero;
            }
        }

        private Splat Take()
        {
            // Once the pool is full, the splat at _next is handed back as is and Add overwrites
            // all of its state.
            if (_splats.Count >= Max)
            {
                var reused = _splats[_next];
                _next = (_next + 1) % Max;
                return reused;
            }
            var go = new GameObject("Splat", typeof(RectTransform));
            go.transform.SetParent(_root, false);
            var img = go.AddComponent<Image>();
            // Splats must not block clicks on UI under the overlay.
            img.raycastTarget = false;
            img.preserveAspect = false;
            var s = new Splat { img = img };
            _splats.Add(s);
            return s;
        }

        private class Splat
        {
            public Image img;
            public float born, hold, fade, drip, alpha;
            public Vector2 vel;
        }

        // Game time while capturing at a fixed frame rate, real time otherwise.
        private static float Now => Time.captureDeltaTime > 0f ? Time.time : Time.unscaledTime;
        /// <summary>
        /// Paired with Now so that ages and drip distances use the same clock.
        /// </summary>
        private static float Dt => Time.captureDeltaTime > 0f ? Time.deltaTime : Time.unscaledDeltaTime;

        private void Update()
        {
            if (!_canvas.enabled) return;
            float now = Now, dt = Dt;
            bool anyLeft = false;
            foreach (var s in _splats)
            {
                if (!s.img.enabled) continue;
                float age = now - s.born;
                // Solid hold, then a fade.
                if (age > s.hold + s.fade)
                {
                    s.img.enabled = false;
                    continue;
                }
                anyLeft = true;
                // Drips start after a quarter second, and the image also lengthens by 0.35 units
                // per unit it falls.
                if (s.drip > 0f && age > 0.25f)
                {
                    // Dripping ink runs down, stretching a touch as it runs.
                    var r = s.img.rectTransform;
                    r.anchoredPosition += Vector2.down * s.drip * dt;
                    r.sizeDelta += new Vector2(0f, s.drip * 0.35f * dt);
                }
                // For hold 1.2 and fade 1.0, an age of 1.7 gives t = 0.5, so alpha is half the
                // splat's base.
                float t = age < s.hold ? 1f : 1f - (age - s.hold) / s.fade;
                var col = s.img.color;
                col.a = s.alpha * Mathf.Clamp01(t);
                s.img.color = col;
            }
            // Turning the canvas off lets Update return early until the next spatter.
            if (!anyLeft) _canvas.enabled = false;
        }
    }
}
