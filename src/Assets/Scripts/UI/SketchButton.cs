using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Graphite.Game;

namespace Graphite.UI
{
    /// <summary>
    /// A menu button that inks itself in on hover: the label slides and
    /// tilts, an underline and a tick mark fill in, and a press draws an
    /// expanding ring.
    /// </summary>
    public class SketchButton : Button
    {
        private Text _label, _sub;
        private Image _underline, _tick, _ring;
        private Vector2 _labelRest, _subRest, _tickRest;
        private float _hover;
        /// <summary>
        /// Far in the past, so the click ring starts hidden.
        /// </summary>
        private float _clickedAt = -10f;
        private bool _hovered;

        // Each button flickers on its own phase, so a column of buttons
        // never pulses in unison.
        private float _phase;

        /// <summary>Draw the button as if hovered.</summary>
        public bool ForceHover;

        /// <summary>
        /// Must run before Update does anything; label, underline, tick and ring are required,
        /// while sub may be null.
        /// </summary>
        public void Setup(Text label, Text sub, Image underline, Image tick, Image ring)
        {
            _label = label; _sub = sub; _underline = underline; _tick = tick; _ring = ring;
            _labelRest = label.rectTransform.anchoredPosition;
            if (sub != null) _subRest = sub.rectTransform.anchoredPosition;
            _tickRest = tick.rectTransform.anchoredPosition;
            // Turns off Button's own colour and sprite transitions; the hover motion is the only
            // visual response.
            transition = Transition.None;
            _phase = Random.Range(0f, 10f);
            Apply(0f);
        }

        public override void OnPointerEnter(PointerEventData e) { base.OnPointerEnter(e); SetHover(true); }
        public override void OnPointerExit(PointerEventData e) { base.OnPointerExit(e); SetHover(false); }
        public override void OnSelect(BaseEventData e) { base.OnSelect(e); SetHover(true); }
        public override void OnDeselect(BaseEventData e) { base.OnDeselect(e); SetHover(false); }

        // Pointer clicks and submit presses both play the click feedback.
        public override void OnPointerClick(PointerEventData e)
        {
            // Only the left button on an interactable button counts; feedback starts before the
            // base click invokes onClick.
            if (e.button != PointerEventData.InputButton.Left || !IsInteractable()) return;
            Clicked();
            base.OnPointerClick(e);
        }

        public override void OnSubmit(BaseEventData e)
        {
            if (!IsInteractable()) return;
            Clicked();
            base.OnSubmit(e);
        }

        private void Clicked()
        {
            _clickedAt = Time.unscaledTime; // ripple ring + page rustle kick
            GameAudio.Play2D("page", 0.55f, 0.06f, 1.15f);
        }

        private void SetHover(bool hovered)
        {
            if (hovered && !_hovered)
                GameAudio.Play2D("ui", 0.3f, 0.12f, 1.35f); // tiny scribbled tick, fresh hover only
            _hovered = hovered;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _hovered = false;
            _hover = 0f;
            // Snaps back to the rest pose, but only once Setup has run.
            if (_label != null) Apply(0f);
        }

        private void Update()
        {
            if (_label == null) return;
            float dt = Time.unscaledDeltaTime;
            // At 5.5 per second, a full hover in or out takes about 0.18 s.
            _hover = Mathf.MoveTowards(_hover, _hovered || ForceHover ? 1f : 0f, dt * 5.5f);
            Apply(Ease.OutCubic(_hover));
        }

        private void Apply(float e)
        {
            float t = Time.unscaledTime;
            // The whole label shifts, tilts and grows at once.
            float flicker = Mathf.Sin(t * 3.1f + _phase) * 0.6f * e;
            _label.rectTransform.anchoredPosition = _labelRest + new Vector2(22f * e, 2f * e);
            _label.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -1.6f * e + flicker);
            _label.rectTransform.localScale = Vector3.one * (1f + 0.05f * e);
            if (_sub != null)
            {
                _sub.rectTransform.anchoredPosition = _subRest + new Vector2(14f * e, 0f);
                var c = _sub.color; c.a = 0.55f + 0.45f * e; _sub.color = c;
            }
            _underline.fillAmount = e;
            // The tick starts at e ≈ 0.14 and is full at e ≈ 0.86, so it trails the underline.
            _tick.fillAmount = Mathf.Clamp01(e * 1.4f - 0.2f);
            _tick.rectTransform.anchoredPosition = _tickRest + new Vector2(-14f * (1f - e), 0f);

            // r counts in units of 0.28 s since the click: the ring fills for r 0..1, fades for
            // 1..1.6 (about 0.45 s in total), then is hidden.
            float r = (t - _clickedAt) / 0.28f;
            if (r < 1.6f)
            {
                _ring.enabled = true;
                _ring.fillAmount = Ease.OutCubic(Mathf.Clamp01(r));
                var c = _ring.color; c.a = 1f - Mathf.Clamp01((r - 1f) / 0.6f); _ring.color = c;
            }
            else if (_ring.enabled) _ring.enabled = false;
        }
    }
}
