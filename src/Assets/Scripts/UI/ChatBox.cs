using System;
using System.Collections.Generic;
using Graphite.AI;
using Graphite.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Graphite.UI
{
    /// <summary>
    /// The chat line, in a box you type.
    ///
    /// Lives in the lower-left: seven lines fading out after ten seconds. The
    /// chat key opens a box under it. No window border, no scrollbars, nothing
    /// to resize - the same paper, the same ink as the rest of the UI.
    ///
    /// Enemies the player erases sometimes talk back in it.
    /// </summary>
    public class ChatBox : SketchUIBehaviour
    {
        public static ChatBox I { get; private set; }

        /// <summary>Local player has the box open.</summary>
        public static bool IsOpen => I != null && I._open;

        /// <summary>
        /// A line the player typed, for whoever sends it on.
        /// </summary>
        public static event Action<string> Sent;

        const int Lines = 7;
        const float Linger = 10f;              // seconds until a line is gone
        const int MaxLength = 120;             // one margin note's worth, not a speech

        /// <summary>
        /// The log keeps at most 40 entries, trimmed oldest first, though only seven rows show.
        /// </summary>
        readonly List<(string text, bool system, float time)> _log = new List<(string text, bool system, float time)>();
        UnityEngine.RectTransform _panel;
        CanvasGroup _back;
        Text[] _lines;
        InputField _input;                     // sits on the panel
        bool _open, _inputWas;
        float _openedAt;

        /// <summary>What an erased enemy says back, now and then.</summary>
        static readonly string[] Erased =
        {
            "lucky", "nice shot", "ow", "i'll be back", "who drew you",
            "rude", "that's going in the margin", "erased. again.",
        };

        public static void Post(string from, string text, bool system = false)
        {
            if (I == null || string.IsNullOrWhiteSpace(text)) return;
            // System or nameless lines get no "name:" prefix. Blank text, or no box yet, is
            // dropped.
            I.Add((system || string.IsNullOrEmpty(from) ? "" : from + ":  ") + text.Trim(), system);
        }

        void Awake()
        {
            // The last ChatBox to wake becomes the one Post and IsOpen use.
            I = this;
            InitKit();

            var c = CreateCanvas("Chat Canvas", 12);
            _panel = Rect("Chat", c, new Vector2(0, 0), new Vector2(0, 0), new Vector2(34, 172), new Vector2(640, 300));

            var back = Scrap(_panel, new Vector2(0, 0), new Vector2(0, 0), Vector2.zero,
                new Vector2(640, 300), 0.55f, 0f);
            back.raycastTarget = false;
            // A CanvasGroup lets the backdrop fade as a whole. It starts invisible.
            _back = back.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            _back.alpha = 0;

            // The log: newest at the bottom.
            _lines = new Text[Lines];
            for (int i = 0; i < Lines; i++)
            {
                // Row 0 is the bottom line (y 64), and each row above it is 32 px higher and one
                // entry older.
                _lines[i] = Label(_panel, "", 26, TextAnchor.LowerLeft,
                    new Vector2(0, 0), new Vector2(0, 0), new Vector2(18, 64 + i * 32),
                    new Vector2(610, 32), Ink);
                _lines[i].horizontalOverflow = HorizontalWrapMode.Wrap;
            }

            // The box: one rough rule under the line you type on.
            var boxGo = Rect("Input", _panel, new Vector2(0, 0), new Vector2(0, 0), new Vector2(12, 14), new Vector2(616, 42));
            Img(boxGo, A.stroke, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 2), new Vector2(616, 6),
                Ink).raycastTarget = false;
            var text = Label(boxGo, "", 28, TextAnchor.MiddleLeft,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(8, 4), new Vector2(600, 38), Ink, false);
            text.supportRichText = false;               // it's a margin note, not a styled post
            var placeholderText = Label(boxGo, "say something...  (enter sends, esc closes)", 26, TextAnchor.MiddleLeft,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(8, 4), new Vector2(600, 38), Pencil, false);
            placeholderText.color = new Color(Pencil.r, Pencil.g, Pencil.b, 0.6f);

            _input = boxGo.gameObject.AddComponent<UnityEngine.UI.InputField>();
            _input.textComponent = text;
            _input.placeholder = placeholderText;
            _input.characterLimit = MaxLength;
            _input.lineType = UnityEngine.UI.InputField.LineType.SingleLine;
            _input.caretColor = Ink;
            _input.customCaretColor = true;
            _input.selectionColor = new Color(Pencil.r, Pencil.g, Pencil.b, 0.3f);
            // Only Open shows the box, and only when the chat key is pressed during a live round.
            boxGo.gameObject.SetActive(false);          // hidden until you type; clicking doesn't summon it
        }

        // Bot lines fall out of EnemyAI's deaths.
        void OnEnable() => EnemyAI.Died += OnDied;

        /// <summary>
        /// Died is static, so without this a disabled or destroyed box would stay subscribed.
        /// </summary>
        void OnDisable() => EnemyAI.Died -= OnDied;

        private void Add(string line, bool system)
        {
            _log.Add((line, system, Time.unscaledTime));
            // Removing at 0 drops the oldest, keeping the newest at the end where row 0 reads it.
            if (_log.Count > 40) _log.RemoveAt(0);
        }

        void Update()
        {
            var gd = GameDirector.I;
            // Only while a round is live.
            bool live = gd != null && !gd.Paused
                        && (gd.CurrentPhase == GameDirector.Phase.Combat
                            || gd.CurrentPhase == GameDirector.Phase.Intermission);

            // One key both opens and sends. The 0.1 s guard after opening keeps the same press
            // from also submitting an empty line.
            if (!_open)
            {
                if (live && GInput.ChatPressed) Open();
            }
            else if (!live) Close();
            else if (GInput.ChatPressed && Time.unscaledTime - _openedAt > 0.1f) Submit();

            float now = Time.unscaledTime;
            for (int i = 0; i < Lines; i++)
            {
                int src = _log.Count - 1 - i;
                Text row = _lines[i];
                if (src < 0) { if (row.text.Length > 0) row.text = ""; continue; }
                var (txt, system, born) = _log[src];
                // While open, every line is solid. Otherwise a line fades over the last 1.5 s of
                // its 10 s life: at age 9.25 it is at half alpha, and at age 10 it is gone.
                float a = _open ? 1f : Mathf.Clamp01((Linger - (now - born)) / 1.5f);
                // Text is only assigned when it changes, to avoid rebuilding the label every
                // frame.
                if (a <= 0) { if (row.text.Length > 0) row.text = ""; continue; }
                if (row.text != txt) row.text = txt;
                Color c = system ? Pencil : Ink;
                c.a = a;
                row.color = c;
            }

            // The backdrop takes about a sixth of a second to fade fully in or out.
            _back.alpha = Mathf.MoveTowards(_back.alpha, _open ? 1f : 0f, Time.unscaledDeltaTime * 6f);
        }

        void Open()
        {
            _open = true;
            _openedAt = Time.unscaledTime;
            // The previous state is saved so Close restores it rather than forcing input back on.
            _inputWas = GInput.Enabled;
            GInput.Enabled = false;         // gameplay input must not fire while you type
            _input.gameObject.SetActive(true);
            _input.text = "";
            // Select the field and activate it, so the keys go to it.
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(_input.gameObject);
            _input.ActivateInputField();
        }

        void Submit()
        {
            string text = _input.text != null ? _input.text.Trim() : "";
            if (text.Length > 0)
            {
                // The local echo always reads "you:", and only non-empty lines reach Sent.
                Add("you:  " + text, false);
                Sent?.Invoke(text);
            }
            Close();
        }

        public void Close()
        {
            // Safe to call twice. Update calls it when the round stops being live.
            if (!_open) return;
            _open = false;
            _input.DeactivateInputField();
            _input.gameObject.SetActive(false);
            // The selection is only cleared if the field still holds it, so a selection made since
            // is left alone.
            if (EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == _input.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            GInput.Enabled = _inputWas;
            GInput.BlockFireUntilReleased();
        }

        /// <summary>Debug only: open the box and write into it like typing.</summary>
        internal void DebugType(string text, bool send)
        {
            if (!_open) Open();
            _input.text = text;
            _input.MoveTextEnd(false);
            if (send)
                Submit();
        }

        private void OnDied(EnemyAI who, ICombatant killer, bool head)
        {
            var gd = GameDirector.I;
            // Only kills made by the local player during a match can draw a reply.
            if (gd == null || !gd.IsMatch || who == null || who.Entry == null) return;
            if (killer == null || (object)killer != gd.Player) return;
            // A reply comes 30% of the time after a headshot and 15% otherwise.
            if (UnityEngine.Random.value > (head ? 0.3f : 0.15f)) return;       // the margin is busy, don't narrate
            Post(who.Entry.name.ToLowerInvariant(), head ? "my HEAD" : Erased[UnityEngine.Random.Range(0, Erased.Length)]);
        }
    }
}
