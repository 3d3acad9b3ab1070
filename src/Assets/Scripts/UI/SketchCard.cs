/*
 * A clickable card is animated by one hover value that eases toward 1 while the card is hovered,
 * selected or highlighted and toward 0 otherwise; Apply maps it to lift, tilt, shadow offset and
 * the frame strokes filling one after another. Clicks and submits restart a stamp ripple that
 * Apply plays out from the click time. Setup must run first, since Update and OnDisable do nothing
 * until a card is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Graphite.Game;

namespace Graphite.UI
{
    /// <summary>
    /// A card that reacts to hover by lifting, tilting and wiggling while
    /// its shadow drifts away and its frame strokes trace themselves out
    /// one after another; pressing it draws a stamp ripple.
    /// </summary>
    public class SketchCard : Button
    {
        private RectTransform _card, _shadow;
        private Image[] _frame;
        private Image _stamp;
        private float _hover;
        private float _phase, _restTilt;
        /// <summary>
        /// Far enough in the past that the stamp ripple is already finished when the card appears.
        /// </summary>
        private float _clickedAt = -10f;
        private bool _hovered;

        /// <summary>Keyboard highlight: draw the card in as if hovering, wiggle
        /// and all, without the cursor being on it.</summary>
        public bool Highlight;

        public void Setup(RectTransform card, RectTransform shadow, Image[] frame, Image stamp, float restTilt)
        {
            _card = card; _shadow = shadow; _frame = frame; _stamp = stamp; _restTilt = restTilt;
            transition = Transition.None; // the hover motion is the only response
            // Gives each card its own wiggle phase so neighbouring cards do not move in step.
            _phase = Random.Range(0f, 10f);
            Apply(0f);
        }

        /// <summary>
        /// Pointer hover and keyboard or controller selection share the same hover flag.
        /// </summary>
        public override void OnPointerEnter(PointerEventData e) { base.OnPointerEnter(e); SetHover(true); }
        public override void OnPointerExit(PointerEventData e) { base.OnPointerExit(e); SetHover(false); }
        public override void OnSelect(BaseEventData e) { base.OnSelect(e); SetHover(true); }
        public override void OnDeselect(BaseEventData e) { base.OnDeselect(e); SetHover(false); }

        // Pointer clicks and submit presses both stamp here.
        public override void OnPointerClick(PointerEventData e)
        {
            // Only the left button on an interactable card stamps; the stamp starts before the
            // base click handler runs.
            if (e.button != PointerEventData.InputButton.Left || !IsInteractable()) return;
            Stamp();
            base.OnPointerClick(e);
        }

        public override void OnSubmit(BaseEventData e)
        {
            if (!IsInteractable()) return;
            Stamp();
            base.OnSubmit(e);
        }

        /// <summary>
        /// Public, so code can play the stamp feedback without a click.
        /// </summary>
        public void Stamp()
        {
            _clickedAt = Time.unscaledTime;
            GameAudio.Play2D("page", 0.6f, 0.06f, 1.1f);
        }

        private void SetHover(bool hovered)
        {
            // The hover sound plays only on a change from not hovered to hovered.
            if (hovered && !_hovered)
                GameAudio.Play2D("ui", 0.3f, 0.12f, 1.25f);
            _hovered = hovered;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _hovered = false;
            // A disabled card loses its highlight and snaps back to its rest pose instead of
            // easing out later.
            Highlight = false;
            _hover = 0f;
            if (_card != null) Apply(0f);
        }

        private void Update()
        {
            if (_card == null) return;
            // At 6 per second, a full change from rest to hovered takes about 0.17 seconds before
            // easing.
            _hover = Mathf.MoveTowards(_hover, _hovered || Highlight ? 1f : 0f, Time.unscaledDeltaTime * 6f);
            Apply(Ease.OutCubic(_hover));
        }

        private void Apply(float e)
        {
            float t = Time.unscaledTime;
            float wiggle = Mathf.Sin(t * 2.6f + _phase) * 0.5f * e;
            _card.localScale = Vector3.one * (1f + 0.045f * e);
            // Tilt blends from restTilt at rest to -1.2 degrees when fully hovered, plus the
            // wiggle, which is zero at rest.
            _card.localRotation = Quaternion.Euler(0f, 0f, _restTilt * (1f - e) - 1.2f * e + wiggle);
            _card.anchoredPosition = new Vector2(0f, 8f * e);
            _shadow.anchoredPosition = new Vector2(6f + 10f * e, -8f - 12f * e);
            _shadow.localScale = Vector3.one * (1f + 0.03f * e);
            for (int i = 0; i < _frame.Length; i++)
                _frame[i].fillAmount = Mathf.Clamp01(e * _frame.Length - i);

            // Time since the click in units of 0.3 seconds: the stamp draws in over the first 0.3
            // seconds, fades between 0.42 and 0.66 seconds, then is hidden.
            float r = (t - _clickedAt) / 0.3f;
            if (r < 2.2f)
            {
                _stamp.enabled = true;
                _stamp.fillAmount = Ease.OutCubic(Mathf.Clamp01(r));
                var c = _stamp.color; c.a = 1f - Mathf.Clamp01((r - 1.4f) / 0.8f); _stamp.color = c;
            }
            else if (_stamp.enabled) _stamp.enabled = false;
        }
    }
}
