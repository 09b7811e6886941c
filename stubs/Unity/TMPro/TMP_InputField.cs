// Stand-in for TextMesh Pro's TMPro.TMP_InputField (engine not rebuilt): an editable text field without a keyboard;
// keeps its text (raising onValueChanged), mirrors it into its text component (masked for passwords) and tracks focus.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Password }
        public enum LineType { SingleLine, MultiLineNewline }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private string m_Text = "";
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();

        private static TMP_InputField focusedField;
        private bool focused;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }

        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; ForceLabelUpdate(); } }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public bool isFocused => focused;

        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); text = m_Text; }
        }

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
                if (v == m_Text) return;
                m_Text = v;
                ForceLabelUpdate();
                m_OnValueChanged.Invoke(v);
            }
        }

        // Selecting an input field starts editing it, as Unity does through the selection event.
        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }

        // Starts editing: the field takes focus from any other focused field (there is no caret or keyboard to show).
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || focused) return;
            if (focusedField != null && focusedField != this) focusedField.LoseFocus();
            focused = true;
            focusedField = this;
            m_OnSelect.Invoke(m_Text);
        }

        private void LoseFocus()
        {
            if (!focused) return;
            focused = false;
            if (ReferenceEquals(focusedField, this)) focusedField = null;
            m_OnDeselect.Invoke(m_Text);
        }

        // Shows the current text in the text component (asterisks for passwords) and the placeholder only while empty.
        public void ForceLabelUpdate()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        protected override void Start()
        {
            base.Start();
            ForceLabelUpdate();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            LoseFocus();
        }
    }
}
