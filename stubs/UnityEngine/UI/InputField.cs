// Stand-in for UnityEngine.UI.InputField: an editable text. While focused it takes the characters typed on
// the stand-in keyboard (Keyboard.onTextInput); Backspace deletes and Enter submits a single-line field.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Integer = 1, Decimal = 2, Alphanumeric = 3, Name = 4, EmailAddress = 5 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        string m_Text = "";
        bool m_Focused;
        InputSystem.Keyboard m_Keyboard;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool shouldActivateOnSelect { get; set; } = true;
        public char asteriskChar { get; set; } = '*';
        public Color caretColor { get; set; } = Color.black;
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public bool isFocused => m_Focused;
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            caretPosition = m_Text.Length;
            if (textComponent != null) textComponent.text = inputType == InputType.Password || contentType == ContentType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
            if (notify) onValueChanged.Invoke(m_Text);
        }

        /// <summary>
        /// Only contentType is consulted here, and characterValidation is ignored. Name and
        /// EmailAddress accept every character, where Unity validates them. Alphanumeric takes any
        /// Unicode letter or digit, where Unity takes only ASCII ones.
        /// </summary>
        bool Accepts(char c)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber: return char.IsDigit(c) || (c == '-' && caretPosition == 0 && !m_Text.Contains("-"));
                case ContentType.DecimalNumber: return char.IsDigit(c) || (c == '.' && !m_Text.Contains(".")) || (c == '-' && caretPosition == 0 && !m_Text.Contains("-"));
                case ContentType.Alphanumeric: return char.IsLetterOrDigit(c);
                case ContentType.Pin: return char.IsDigit(c);
                default: return true;
            }
        }

        void OnTextInput(char c)
        {
            if (!m_Focused || readOnly) return;
            if (c == '\b')
            {
                if (m_Text.Length > 0) SetText(m_Text.Substring(0, m_Text.Length - 1), true);
                return;
            }
            if (c == '\n' || c == '\r')
            {
                if (lineType == LineType.MultiLineNewline) Append('\n');
                else Submit();
                return;
            }
            if (c < ' ') return;
            Append(c);
        }

        /// <summary>
        /// Characters are always added at the end, ignoring caretPosition and any selection. Unity
        /// inserts at the caret and replaces the selection. onValidateInput gets the text length as
        /// the index.
        /// </summary>
        void Append(char c)
        {
            if (onValidateInput != null) c = onValidateInput(m_Text, m_Text.Length, c);
            if (c == '\0' || !Accepts(c)) return;
            if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
            SetText(m_Text + c, true);
        }

        void Submit()
        {
            string value = m_Text;
            DeactivateInputField();
            onSubmit.Invoke(value);
        }

        /// <summary>
        /// Unity activates on the next update; here focus and the keyboard subscription start at
        /// once.
        /// </summary>
        public void ActivateInputField()
        {
            if (m_Focused || !IsActive() || !IsInteractable()) return;
            m_Focused = true;
            m_Keyboard = InputSystem.Keyboard.current;
            if (m_Keyboard != null) m_Keyboard.onTextInput += OnTextInput;
            caretPosition = m_Text.Length;
        }

        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            if (m_Keyboard != null) m_Keyboard.onTextInput -= OnTextInput;
            m_Keyboard = null;
            onEndEdit.Invoke(m_Text);
        }

        public void ForceLabelUpdate() { }
        public void MoveTextEnd(bool shift) => caretPosition = m_Text.Length;
        public void MoveTextStart(bool shift) => caretPosition = 0;

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !m_Focused) ActivateInputField();
        }

        public virtual void OnUpdateSelected(BaseEventData eventData) { }

        /// <summary>
        /// Escape here only ends editing and keeps the typed text; Unity restores the text from
        /// before editing began.
        /// </summary>
        void Update()
        {
            if (!m_Focused || m_Keyboard == null) return;
            if (m_Keyboard.backspaceKey.wasPressedThisFrame && !readOnly && m_Text.Length > 0)
                SetText(m_Text.Substring(0, m_Text.Length - 1), true);
            if ((m_Keyboard.enterKey.wasPressedThisFrame || m_Keyboard.numpadEnterKey.wasPressedThisFrame) && lineType != LineType.MultiLineNewline)
                Submit();
            else if (m_Keyboard.escapeKey.wasPressedThisFrame)
                DeactivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
