using Graphite.Rendering;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// Centered context prompt for takedowns: a hand-drawn key ring + letter over the move
    /// label, on a torn scrap, popping in while an opening exists and fading out.
    /// Shows the takedown's own move name; the key glyph flips to ▼ on gamepad input.
    /// </summary>
    public class TakedownPrompt : SketchUIBehaviour
    {
        CanvasGroup _group;
        RectTransform _root;
        Text _key, _word, _move;
        Image _ring, _scrap;
        bool _want;

        /// Current alpha of the prompt.
        public float Alpha => _group != null ? _group.alpha : 0f;

        void Awake()
        {
            InitKit();
            // Sorting order 11 draws this over overlay canvases with lower orders.
            var root = CreateCanvas("Takedown Prompt Canvas", 11);
            _root = Rect("Prompt", root, Center, Center, new Vector2(0f, -168f), new Vector2(420f, 120f));
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            // The prompt never intercepts clicks meant for other UI.
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _scrap = Scrap(_root, Center, Center, new Vector2(8f, -6f), new Vector2(330f, 104f), 0.92f, -1.2f);
            _ring = Img(_root, A.ring, Center, Center, new Vector2(-96f, 6f),
                new Vector2(62f, 62f), Ink, Image.Type.Simple);
            _key = Label(_root, "F", 40, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(-96f, 8f), new Vector2(60f, 60f), Ink, false);
            _word = Label(_root, "takedown", 40, TextAnchor.MiddleLeft, Center, new Vector2(0f, 0.5f),
                new Vector2(-54f, 8f), new Vector2(260f, 56f), Ink, false);
            _move = Label(_root, "", 29, TextAnchor.MiddleCenter, Center, Center,
                new Vector2(10f, -33f), new Vector2(320f, 36f), Ink, false);
            Stroke(_root, new Vector2(-30f, -14f), 150f, 4f, 0.8f, Pencil);
        }

        /// Shows or hides the prompt with the current move name.
        public void Show(bool on, string moveName)
        {
            // Reset only when the prompt goes from hidden to wanted, so the pop-in restarts on
            // each appearance and not on every Show(true) call.
            if (on && !_want) _shownAt = Time.unscaledTime;
            _want = on;
            // Label only on change — avoids a string alloc per frame.
            if (on && moveName != _shownMove)
            {
                _shownMove = moveName;
                _move.text = "· " + moveName.ToLowerInvariant() + " ·";
            }
        }

        float _shownAt = -10f;
        int _wobbleFrame = -1;
        string _shownMove = "";

        void Update()
        {
            if (_group == null) return;
            // Unscaled time keeps the prompt animating while the time scale is slowed or paused.
            float dt = Time.unscaledDeltaTime;
            // Fade in fast, fade out slower.
            _group.alpha = Mathf.MoveTowards(_group.alpha, _want ? 1f : 0f, dt * (_want ? 9f : 5f));
            // At these rates a full fade takes about 0.11 s in and 0.2 s out. Once fully hidden,
            // the transform work is skipped.
            if (_group.alpha <= 0f)
                return;

            // Pop-in scale while shown; wobble only when the shared drawn frame advances.
            float t = Time.unscaledTime - _shownAt;
            // Scales from 0.82 up over 0.22 s after appearing; held at 1 while fading out.
            float pop = _want
                ? Mathf.Lerp(0.82f, 1f, Ease.OutBack(Mathf.Clamp01(t / 0.22f)))
                : 1f;
            _root.localScale = Vector3.one * pop;

            int frame = SketchGlobals.DrawnFrame;
            if (frame != _wobbleFrame)
            {
                _wobbleFrame = frame;
                float wobble = Mathf.Sin(frame * 2.1f) * 0.5f;
                // The ring steps through 0, 47 and 94 degrees; the whole prompt tilts at most ±0.3
                // degrees.
                _ring.rectTransform.localRotation = Quaternion.Euler(0f, 0f, (frame % 3) * 47f);
                _root.localRotation = Quaternion.Euler(0f, 0f, wobble * 0.6f);
            }

            _key.text = UsingGamepad ? "▼" : "F";
        }

        /// <summary>
        /// Static, so the last-used device is shared by all instances and stays until another
        /// device shows input.
        /// </summary>
        static bool _pad;

        static bool UsingGamepad
        {
            get
            {
                var pad = Gamepad.current;
                if (pad == null) return _pad = false;
                // A stick square-magnitude above 0.2 means a deflection of about 0.45 or more.
                if (pad.leftStick.ReadValue().sqrMagnitude > 0.2f ||
                    pad.rightStick.ReadValue().sqrMagnitude > 0.2f ||
                    pad.buttonSouth.isPressed || pad.buttonEast.isPressed ||
                    pad.buttonWest.isPressed || pad.buttonNorth.isPressed ||
                    pad.dpad.ReadValue().sqrMagnitude > 0.2f ||
                    pad.leftTrigger.ReadValue() > 0.3f || pad.rightTrigger.ReadValue() > 0.3f)
                    _pad = true;
                var kb = Keyboard.current;
                var mouse = Mouse.current;
                // Checked after the gamepad, so keyboard or mouse wins in a frame where both are
                // active. Mouse moves of 2 units or less are ignored.
                if ((kb != null && kb.anyKey.isPressed) ||
                    (mouse != null && mouse.delta.ReadValue().sqrMagnitude > 4f))
                    _pad = false;
                return _pad;
            }
        }
    }
}
