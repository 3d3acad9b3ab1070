// Stand-in for UnityEngine.UI.InputField: focus, typed characters through onValidateInput (else the content type)
// and the character limit, Enter/Escape ending the edit, onEndEdit whenever an edit ends.
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, EmailAddress, Password }
        public enum LineType { SingleLine }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }

        static InputField s_Focused;
        string m_Text = "", m_Original = "";
        int m_Caret, m_CharacterLimit, m_ActivatedFrame = -1;
        bool m_Focused;
        ContentType m_ContentType;
        Text m_TextComponent;
        Graphic m_Placeholder;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnValidateInput onValidateInput { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool customCaretColor { get; set; }
        public bool isFocused => m_Focused;

        public ContentType contentType { get => m_ContentType; set { m_ContentType = value; Show(); } }
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; Show(); } }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Mathf.Max(0, value); text = m_Text; }
        }

        // Set text goes through the same checks as typed text.
        public string text
        {
            get => m_Text;
            set
            {
                m_Text = "";
                m_Caret = 0;
                Insert(value ?? "");
            }
        }

        public void ActivateInputField()
        {
            // The caret goes to the end with nothing selected, while Unity selects all the text
            // when the field gains focus.
            if (m_Focused || !isActiveAndEnabled || !IsInteractable()) return;
            if (s_Focused != null && s_Focused != this) s_Focused.DeactivateInputField();
            s_Focused = this;
            m_Focused = true;
            m_ActivatedFrame = Time.frameCount;
            m_Original = m_Text;
            m_Caret = m_Text.Length;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            if (s_Focused == this) s_Focused = null;
            onEndEdit.Invoke(m_Text);
        }

        /// <summary>
        /// shift is ignored, as this stub keeps no selection; Unity extends the selection to the
        /// end when shift is true.
        /// </summary>
        public void MoveTextEnd(bool shift) => m_Caret = m_Text.Length;

        // Characters from the keyboard reach the focused field.
        internal static void Typed(string chars) => s_Focused?.Insert(chars);

        void Insert(string chars)
        {
            foreach (var ch in chars)
            {
                if (ch == '\n' || ch == '\r') continue;
                if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) break;
                char c = onValidateInput != null ? onValidateInput(m_Text, m_Caret, ch) : Validate(ch);
                if (c == '\0') continue;
                m_Text = m_Text.Insert(m_Caret++, c.ToString());
            }
            Show();
        }

        // What the content type lets through.
        char Validate(char c)
        {
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber:
                    return char.IsDigit(c) || c == '-' && m_Caret == 0 && !m_Text.Contains("-") ? c : '\0';
                case ContentType.EmailAddress:
                    if (char.IsLetterOrDigit(c) || "!#$%&'*+-/=?^_`{|}~".IndexOf(c) >= 0) return c;
                    if (c == '@') return m_Text.Contains("@") ? '\0' : c;
                    if (c == '.') return m_Caret > 0 && m_Text[m_Caret - 1] != '.' ? c : '\0';
                    return '\0';
                default:
                    return c;
            }
        }

        void Show()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        // as Unity's activation takes effect on the next frame, the Enter or Escape that activated the field doesn't end its edit
        void Update()
        {
            if (!m_Focused || m_ActivatedFrame == Time.frameCount) return;
            // Only Escape and Enter are read: Backspace, Delete and the arrow keys change nothing
            // here, whereas Unity deletes characters and moves the caret with them.
            var k = Keyboard.current;
            if (k.escapeKey.wasPressedThisFrame)
            {
                text = m_Original;
                DeactivateInputField();
            }
            else if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) DeactivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
