// Stand-in for Unity's UI text input and drop-down (UnityEngine.UI: InputField, Dropdown): replacement for their
// text, caret, focus, options, value and events (as the engine raises them); reads no keyboard, draws nothing.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public class InputField : Selectable, IPointerClickHandler {
        public class OnChangeEvent : UnityEvent<string> {}
        public class SubmitEvent : UnityEvent<string> {}
        OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        SubmitEvent m_OnEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged { get { Own(); return m_OnValueChanged; } set { Own(); m_OnValueChanged = value; } }
        public SubmitEvent onEndEdit { get { Own(); return m_OnEndEdit; } set { Own(); m_OnEndEdit = value; } }
        protected override void OwnState() { m_OnValueChanged = new OnChangeEvent(); m_OnEndEdit = new SubmitEvent(); }
        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public float caretBlinkRate = 0.85f;
        public int caretWidth = 1;
        string m_Text = "";
        int anchor, focus;
        bool focused;

        public string text {
            get => m_Text;
            set {
                value = value ?? "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (m_Text == value) return;
                m_Text = value;
                anchor = Mathf.Min(anchor, value.Length);
                focus = Mathf.Min(focus, value.Length);
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public int selectionAnchorPosition { get => anchor; set => anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => focus; set => focus = Mathf.Clamp(value, 0, m_Text.Length); }
        public int caretPosition { get => focus; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public bool isFocused => focused;

        public void ActivateInputField() {
            // Focus is set at once here, whereas Unity's ActivateInputField only requests focus
            // and the field takes it on its next update.
            if (enabled && gameObject.activeInHierarchy && interactable) focused = true;
        }

        // Leaving the field ends the edit.
        public void DeactivateInputField() {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) { ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }
        /// <summary>
        /// Any pointer button activates the field here, whereas Unity's InputField ignores clicks
        /// from buttons other than the left one.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { ActivateInputField(); }
    }

    public class Dropdown : Selectable {
        public class OptionData {
            public string text;
            public Sprite image;
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }

        public class DropdownEvent : UnityEvent<int> {}
        DropdownEvent m_OnValueChanged = new DropdownEvent();
        List<OptionData> m_Options = new List<OptionData>();
        public Text captionText;
        public DropdownEvent onValueChanged { get { Own(); return m_OnValueChanged; } set { Own(); m_OnValueChanged = value; } }
        public List<OptionData> options { get { Own(); return m_Options; } set { Own(); m_Options = value; } }
        protected override void OwnState() { m_OnValueChanged = new DropdownEvent(); m_Options = new List<OptionData>(m_Options); }
        int m_Value;

        // As in the engine: ignored with no options, else clamped, shown and announced.
        public int value {
            get => m_Value;
            set {
                if (value == m_Value || options.Count == 0) return;
                m_Value = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
                onValueChanged.Invoke(m_Value);
            }
        }

        public void RefreshShownValue() {
            // An out-of-range value gives empty caption text here, whereas Unity clamps the index
            // into the option list and shows that option.
            if (captionText != null) captionText.text = m_Value >= 0 && m_Value < options.Count ? options[m_Value].text ?? "" : "";
        }

        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) {
            foreach (string s in options) this.options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void ClearOptions() {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }
}
