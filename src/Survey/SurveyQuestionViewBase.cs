using System;
using UnityEngine;

namespace LorlaVo.Survey
{
    /// <summary>
    /// Base of the per-type question views that SurveyPanelController places on its page. A view
    /// draws one question, reports its current answer, and raises AnswerChanged whenever the
    /// player changes it.
    /// </summary>
    public abstract class SurveyQuestionViewBase : MonoBehaviour
    {
        public event Action AnswerChanged;

        public abstract bool HasAnswer { get; }
        public abstract int? AnswerInt { get; }
        public abstract string AnswerText { get; }

        /// <summary>
        /// existing is the answer given earlier to this question (when the player pages back), or
        /// null.
        /// </summary>
        public void Setup(SurveyQuestion question, SurveyAnswer existing)
        {
            OnSetup(question, existing);
        }

        protected abstract void OnSetup(SurveyQuestion question, SurveyAnswer existing);

        protected void RaiseAnswerChanged()
        {
            AnswerChanged?.Invoke();
        }
    }
}
