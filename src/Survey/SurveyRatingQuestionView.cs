/*
 * Builds one tappable chip per integer from ScaleMin to ScaleMax, remembers which value is
 * selected, and tints the chosen chip and its label. OnSetup rebuilds the chips and restores a
 * prior in-range answer. Chip clicks go through SelectValue, which updates the highlight and
 * raises AnswerChanged for the base class.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Survey
{
    /// <summary>
    /// A horizontal row of tappable numeric chips for a `rating` type question.
    /// The chip prefab (`ratingButtonPrefab`) should be a Button containing a
    /// TMP_Text child (the number label). The scale labels (e.g. "Very happy"
    /// / "Very unhappy") are wired separately as plain labels.
    /// </summary>
    public class SurveyRatingQuestionView : SurveyQuestionViewBase
    {
        [Header("References")]
        [SerializeField] private Transform buttonContainer;
        [SerializeField] private GameObject ratingButtonPrefab;
        [SerializeField] private TMP_Text minLabel;
        [SerializeField] private TMP_Text maxLabel;

        [Header("Colors")]
        [SerializeField] private Color normalColor = new Color(0.96f, 0.94f, 0.91f, 1f);
        [SerializeField] private Color selectedColor = new Color(0.35f, 0.7f, 0.65f, 1f);
        [SerializeField] private Color normalTextColor = new Color(0.16f, 0.13f, 0.18f, 1f);
        [SerializeField] private Color selectedTextColor = Color.white;

        private readonly List<Image> _buttonImages = new();
        private readonly List<TMP_Text> _buttonLabels = new();
        private int _scaleMin = 1;
        /// <summary>
        /// -1 marks no selection. HasAnswer compares against _scaleMin, so any value below the
        /// scale's minimum counts as unanswered.
        /// </summary>
        private int _selectedValue = -1;

        public override bool HasAnswer => _selectedValue >= _scaleMin;
        public override int? AnswerInt => HasAnswer ? _selectedValue : null;
        public override string AnswerText => null;

        protected override void OnSetup(SurveyQuestion question, SurveyAnswer existing)
        {
            // Clear any previously built chips.
            foreach (Transform child in buttonContainer)
                Destroy(child.gameObject);
            // Destroy only takes effect at the end of the frame, so old chips linger briefly, but
            // the lists are reset here and hold only the new chips.
            _buttonImages.Clear();
            _buttonLabels.Clear();

            _scaleMin = question.ScaleMin;
            _selectedValue = -1;

            // The chip at list index i represents value ScaleMin + i. For a 1–5 scale that is five
            // chips, and index 2 means 3. A max below the min builds no chips.
            for (int value = question.ScaleMin; value <= question.ScaleMax; value++)
            {
                // The loop variable is copied so each click handler selects its own value instead
                // of all handlers sharing one variable.
                int captured = value;
                var chip = Instantiate(ratingButtonPrefab, buttonContainer);
                chip.SetActive(true);

                var label = chip.GetComponentInChildren<TMP_Text>();
                if (label != null) label.text = value.ToString();
                // The label and image are added even when null so both lists stay index-aligned
                // with the values. RefreshHighlight checks each entry for null.
                _buttonLabels.Add(label);
                _buttonImages.Add(chip.GetComponent<Image>());

                var button = chip.GetComponent<Button>();
                if (button != null)
                    button.onClick.AddListener(() => SelectValue(captured));
            }

            if (minLabel != null)
            {
                minLabel.text = question.ScaleMinLabel ?? "";
                // Each scale label is hidden when its text is null or empty.
                minLabel.gameObject.SetActive(!string.IsNullOrEmpty(question.ScaleMinLabel));
            }
            if (maxLabel != null)
            {
                maxLabel.text = question.ScaleMaxLabel ?? "";
                maxLabel.gameObject.SetActive(!string.IsNullOrEmpty(question.ScaleMaxLabel));
            }

            // A stored answer outside the current scale is ignored, and the view starts
            // unselected. Restoring goes through SelectValue, so AnswerChanged is raised during
            // setup too.
            if (existing != null
                && existing.AnswerInt.HasValue
                && existing.AnswerInt.Value >= question.ScaleMin
                && existing.AnswerInt.Value <= question.ScaleMax)
            {
                SelectValue(existing.AnswerInt.Value);
            }
            else
            {
                RefreshHighlight();
            }
        }

        private void SelectValue(int value)
        {
            _selectedValue = value;
            RefreshHighlight();
            RaiseAnswerChanged();
        }

        private void RefreshHighlight()
        {
            for (int i = 0; i < _buttonImages.Count; i++)
            {
                bool active = (_scaleMin + i) == _selectedValue;
                if (_buttonImages[i] != null) _buttonImages[i].color = active ? selectedColor : normalColor;
                if (_buttonLabels[i] != null) _buttonLabels[i].color = active ? selectedTextColor : normalTextColor;
            }
        }
    }
}
