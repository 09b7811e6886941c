/*
 * Shows a multiline input for a free-text question, with a character limit taken from the question
 * or 500 by default, and a "typed/limit" counter. Text changes are listened to only while the
 * component is enabled, and each one refreshes the counter and raises AnswerChanged.
 */
using TMPro;
using UnityEngine;

namespace LorlaVo.Survey
{
    /// <summary>
    /// A multiline free-text input for a `text` type question, with a live
    /// character counter.
    /// </summary>
    public class SurveyTextQuestionView : SurveyQuestionViewBase
    {
        [Header("References")]
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private TMP_Text charCountText;
        [SerializeField] private TMP_Text privacyHintText;

        private int _maxLength = 500;

        /// <summary>
        /// Whitespace-only input does not count as an answer, and AnswerText returns the trimmed
        /// text.
        /// </summary>
        public override bool HasAnswer =>
            !string.IsNullOrWhiteSpace(inputField != null ? inputField.text : null);

        public override int? AnswerInt => null;
        public override string AnswerText => inputField != null ? inputField.text.Trim() : "";

        protected override void OnSetup(SurveyQuestion question, SurveyAnswer existing)
        {
            // A MaxLength of zero or less falls back to 500.
            _maxLength = question.MaxLength > 0 ? question.MaxLength : 500;

            if (inputField != null)
            {
                inputField.lineType = TMP_InputField.LineType.MultiLineNewline;
                inputField.characterLimit = _maxLength;
                inputField.text = existing?.AnswerText ?? "";

                var placeholder = inputField.placeholder as TMP_Text;
                if (placeholder != null && !string.IsNullOrEmpty(question.Placeholder))
                    placeholder.text = question.Placeholder;
            }

            RefreshCharCount();
        }

        private void OnEnable()
        {
            if (inputField != null)
                inputField.onValueChanged.AddListener(OnTextChanged);
        }

        /// <summary>
        /// Removing the listener on disable pairs with OnEnable, so re-enabling never adds a second
        /// handler.
        /// </summary>
        private void OnDisable()
        {
            if (inputField != null)
                inputField.onValueChanged.RemoveListener(OnTextChanged);
        }

        private void OnTextChanged(string _)
        {
            RefreshCharCount();
            RaiseAnswerChanged();
        }

        private void RefreshCharCount()
        {
            if (charCountText != null && inputField != null)
                charCountText.text = $"{inputField.text.Length}/{_maxLength}";
        }
    }
}
