// Stand-in for UnityEngine.UI.Selectable, Button, Toggle and Slider: interactable (own flag and the CanvasGroups
// above), hover/selection state tinting the target graphic, and the events the widgets raise.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint }

        bool m_Interactable = true, m_Hovered, m_Selected;
        ColorBlock m_Colors = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
        };
        Graphic m_TargetGraphic;

        public bool interactable { get => m_Interactable; set { m_Interactable = value; Tint(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Tint(); } }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; Tint(); } }

        public bool IsInteractable()
        {
            if (!m_Interactable) return false;
            // ignoreParentGroups is not honoured: every enabled group up to the root counts, while
            // Unity stops climbing past a group that ignores its parents.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; Tint(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; Tint(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_Hovered = true; Tint(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Hovered = false; Tint(); }

        internal override void OnEnable() => Tint();

        protected override void OnDisable()
        {
            m_Hovered = m_Selected = false;
            Tint();
        }

        /// <summary>
        /// The colour is set at once and pressedColor is never used, with no pointer-down state
        /// kept; Unity cross-fades over fadeDuration and shows pressedColor while pressed.
        /// </summary>
        void Tint()
        {
            var r = transition == Transition.ColorTint && m_TargetGraphic != null ? m_TargetGraphic.canvasRenderer : null;
            if (r == null) return;
            var c = m_Colors;
            r.m_Tint = !IsInteractable() ? c.disabledColor
                : m_Selected ? c.selectedColor : m_Hovered ? c.highlightedColor : c.normalColor;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();

        void Press()
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>
    /// Clicks and Submit never flip isOn here; Unity's Toggle flips it on a left click or a submit
    /// while interactable.
    /// </summary>
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool m_IsOn;
        Graphic m_Graphic;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get => m_Graphic; set { m_Graphic = value; Show(); } }

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                Show();
                onValueChanged.Invoke(value);
            }
        }

        // The check mark shows while on (its renderer's alpha, as a cross-fade would leave it).
        void Show()
        {
            if (m_Graphic == null) return;
            var r = m_Graphic.canvasRenderer;
            r.m_Tint = new Color(r.m_Tint.r, r.m_Tint.g, r.m_Tint.b, m_IsOn ? 1f : 0f);
        }
    }

    /// <summary>
    /// There is no pointer, drag or arrow-key handling here, so the value moves only through its
    /// setters, while Unity's Slider also moves it by dragging and keys.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }
        public class SliderEvent : UnityEvent<float> { }

        float m_Min, m_Max = 1f, m_Value;
        RectTransform m_FillRect, m_HandleRect;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public Direction direction { get; set; }
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; Place(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; Place(); } }
        public float minValue { get => m_Min; set { m_Min = value; SetValue(m_Value); } }
        public float maxValue { get => m_Max; set { m_Max = value; SetValue(m_Value); } }
        public float value { get => m_Value; set => SetValue(value); }

        void SetValue(float v)
        {
            v = Mathf.Clamp(v, m_Min, m_Max);
            if (v == m_Value) return;
            m_Value = v;
            Place();
            onValueChanged.Invoke(v);
        }

        // Fill from the left edge to the value, handle at the value: both by their anchors.
        void Place()
        {
            float n = m_Max > m_Min ? (m_Value - m_Min) / (m_Max - m_Min) : 0f;
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = new Vector2(0f, 0f);
                m_FillRect.anchorMax = new Vector2(n, 1f);
            }
            if (m_HandleRect != null)
            {
                m_HandleRect.anchorMin = new Vector2(n, 0f);
                m_HandleRect.anchorMax = new Vector2(n, 1f);
            }
        }
    }
}
