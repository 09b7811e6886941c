/*
 * Runs a server-defined survey inside a panel. Show instantiates the prefab and calls Load, which
 * builds a SurveyClient carrying the stored user token and requests the survey by slug;
 * HandleSurveyLoaded sizes _answers to the question count and shows question 0. ShowQuestion swaps
 * in one view per question, seeded from the stored answer at that index, and every answer change
 * re-evaluates the buttons. Back and Next copy the view's answer into _answers before moving, and
 * Next on the last question submits. _submitting locks both buttons until the reply arrives, and
 * since Close destroys the panel, each server callback first checks that it still exists.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.Storage;
using LorlaVo.Utilities;

namespace LorlaVo.Survey
{
    /// <summary>
    /// The in-app survey panel opened from a pager message (PagerController, survey choice). It
    /// loads the survey by slug, shows one question at a time with Back/Next, keeps the answers
    /// while the player pages, and sends them all on the last page. The panel closes by
    /// destroying its own GameObject.
    /// </summary>
    public class SurveyPanelController : MonoBehaviour
    {
        [Header("Texts")]
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text promptText;
        [SerializeField] private TMP_Text progressText;
        [Tooltip("Loading, error and thank-you line.")]
        [SerializeField] private TMP_Text statusText;

        [Header("Question page")]
        [SerializeField] private GameObject questionPage;
        [SerializeField] private Transform questionContainer;
        [SerializeField] private SurveyRatingQuestionView ratingViewPrefab;
        [SerializeField] private SurveyTextQuestionView textViewPrefab;

        [Header("Buttons")]
        [SerializeField] private Button backButton;
        [SerializeField] private Button nextButton;
        [SerializeField] private TMP_Text nextButtonLabel;
        [SerializeField] private Button closeButton;

        [Header("Copy")]
        [SerializeField] private string loadingCopy = "Loading…";
        [SerializeField] private string nextCopy = "Next";
        [SerializeField] private string submitCopy = "Submit";
        [SerializeField] private string thanksCopy = "Thank you for your feedback!";

        private SurveyClient _client;
        private string _slug;
        private List<SurveyQuestion> _questions = new List<SurveyQuestion>();
        /// <summary>
        /// Index-aligned with _questions; a null entry means that question has no answer yet, or
        /// its answer was cleared.
        /// </summary>
        private SurveyAnswer[] _answers;
        private int _index;
        private SurveyQuestionViewBase _currentView;
        /// <summary>
        /// True from the moment Submit sends until its response arrives.
        /// </summary>
        private bool _submitting;

        /// <summary>
        /// Instantiates the panel prefab under parent and starts loading the survey.
        /// </summary>
        public static SurveyPanelController Show(GameObject prefab, Transform parent, string slug)
        {
            GameObject go = Instantiate(prefab, parent);
            SurveyPanelController panel = go.GetComponent<SurveyPanelController>();
            // Awake has already run inside Instantiate, so the button listeners are in place
            // before loading starts.
            panel.Load(slug);
            return panel;
        }

        private void Awake()
        {
            if (backButton != null) backButton.onClick.AddListener(OnBackPressed);
            if (nextButton != null) nextButton.onClick.AddListener(OnNextPressed);
            if (closeButton != null) closeButton.onClick.AddListener(Close);
        }

        private void OnDestroy()
        {
            if (backButton != null) backButton.onClick.RemoveListener(OnBackPressed);
            if (nextButton != null) nextButton.onClick.RemoveListener(OnNextPressed);
            if (closeButton != null) closeButton.onClick.RemoveListener(Close);
        }

        private void Load(string slug)
        {
            _slug = slug;
            SetStatus(loadingCopy);
            // The question page stays hidden until questions arrive, leaving only the loading line
            // visible.
            if (questionPage != null) questionPage.SetActive(false);

            var apiConfig = Resources.Load<APIConfig>("APIConfig");
            if (apiConfig == null)
            {
                Log.E("[SurveyPanel] APIConfig not found in Resources folder!");
                // Without a config the panel stays on the loading text until the player closes it.
                return;
            }

            _client = new SurveyClient(apiConfig);
            _client.UserToken = SecureStorage.LoadAuthTokens().userToken;
            _client.GetSurvey(slug, HandleSurveyLoaded);
        }

        private void HandleSurveyLoaded(APIResponse<SurveyData> response)
        {
            // The panel may have been closed while the request was in flight.
            if (this == null) return;

            if (response == null || !response.success || response.data?.questions == null || response.data.questions.Count == 0)
            {
                Log.W($"[SurveyPanel] Survey '{_slug}' could not be loaded: {response?.message ?? "no response"}");
                // The server's own message is shown when it reported a failure; a success with no
                // questions, or no response at all, gets the generic text.
                SetStatus(response != null && !response.success ? response.message : "This survey is not available.");
                return;
            }

            _questions = response.data.questions;
            // One slot per question, all null at first.
            _answers = new SurveyAnswer[_questions.Count];
            if (titleText != null) titleText.text = response.data.title ?? "";
            // Null hides the status line.
            SetStatus(null);
            if (questionPage != null) questionPage.SetActive(true);
            ShowQuestion(0);
        }

        private void ShowQuestion(int index)
        {
            _index = index;
            SurveyQuestion question = _questions[index];

            if (_currentView != null)
            {
                // Unsubscribed before the old view is destroyed so it can no longer trigger
                // RefreshButtons.
                _currentView.AnswerChanged -= RefreshButtons;
                Destroy(_currentView.gameObject);
            }

            // Every type other than "rating" is answered as free text.
            SurveyQuestionViewBase prefab = question.Type == "rating" ? ratingViewPrefab : textViewPrefab;
            _currentView = Instantiate(prefab, questionContainer);
            // Activated explicitly so the view shows even when the prefab was saved inactive.
            _currentView.gameObject.SetActive(true);
            _currentView.AnswerChanged += RefreshButtons;
            // _answers[index] is null on the first visit and holds the stored answer when the
            // player pages back.
            _currentView.Setup(question, _answers[index]);

            if (promptText != null) promptText.text = question.Prompt ?? "";
            if (progressText != null) progressText.text = $"{index + 1}/{_questions.Count}";
            // With five questions, index 4 shows "5/5" and the Submit label; every earlier page
            // shows Next.
            if (nextButtonLabel != null) nextButtonLabel.text = index == _questions.Count - 1 ? submitCopy : nextCopy;
            RefreshButtons();
        }

        private void RefreshButtons()
        {
            if (_currentView == null) return;

            SurveyQuestion question = _questions[_index];
            if (backButton != null) backButton.interactable = !_submitting && _index > 0;
            // An optional question always allows Next; a required one allows it only once the view
            // reports an answer.
            if (nextButton != null) nextButton.interactable = !_submitting && (!question.Required || _currentView.HasAnswer);
        }

        private void StoreCurrentAnswer()
        {
            // Overwritten on every move: clearing an answer stores null, which Submit then leaves
            // out. Both AnswerInt and AnswerText are copied, whatever the question type.
            _answers[_index] = _currentView.HasAnswer
                ? new SurveyAnswer
                {
                    QuestionId = _questions[_index].Id,
                    AnswerInt = _currentView.AnswerInt,
                    AnswerText = _currentView.AnswerText
                }
                : null;
        }

        private void OnBackPressed()
        {
            // Back skips the Required check and still stores the partial answer, so nothing typed
            // is lost when returning later.
            if (_currentView == null || _index == 0) return;
            StoreCurrentAnswer();
            ShowQuestion(_index - 1);
        }

        private void OnNextPressed()
        {
            if (_currentView == null || _submitting) return;
            SurveyQuestion question = _questions[_index];
            // Repeats the rule RefreshButtons applies to the button's interactable state.
            if (question.Required && !_currentView.HasAnswer) return;

            StoreCurrentAnswer();
            if (_index < _questions.Count - 1)
            {
                ShowQuestion(_index + 1);
            }
            else
            {
                Submit();
            }
        }

        /// <summary>
        /// Unanswered optional questions are left out of the submission.
        /// </summary>
        private void Submit()
        {
            _submitting = true;
            // Both buttons are disabled here, before the request goes out.
            RefreshButtons();
            SetStatus(null);

            // With four questions where only the third was skipped, _answers is [a, b, null, d]
            // and three answers are sent.
            var body = new SurveySubmission { answers = _answers.Where(a => a != null).ToList() };
            _client.SubmitAnswers(_slug, body, response =>
            {
                // The panel may have been closed while the submission was in flight.
                if (this == null) return;
                _submitting = false;

                if (response != null && response.success)
                {
                    if (questionPage != null) questionPage.SetActive(false);
                    SetStatus(thanksCopy);
                }
                else
                {
                    // The answers stay in place so the player can press Submit again.
                    Log.W($"[SurveyPanel] Survey '{_slug}' submit failed: {response?.message ?? "no response"}");
                    SetStatus(response?.message ?? "Could not send your answers.");
                    // _submitting is now false, so this re-enables Back and Next for a retry.
                    RefreshButtons();
                }
            });
        }

        private void SetStatus(string text)
        {
            if (statusText == null) return;
            statusText.text = text ?? "";
            // The status object is hidden whenever there is no text to show.
            statusText.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        private void Close()
        {
            Destroy(gameObject);
        }

        // ---------- Server calls ----------

        /// <summary>
        /// GET surveys/:slug for the questions; POST surveys/:slug/responses with the answers.
        /// </summary>
        private class SurveyClient : BaseAPIClient
        {
            public SurveyClient(APIConfig apiConfig) : base(apiConfig) { }

            public void GetSurvey(string slug, System.Action<APIResponse<SurveyData>> callback)
            {
                // The slug is URL-escaped so characters such as spaces or slashes stay inside one
                // path segment.
                StartCoroutine(GetRequest($"surveys/{UnityEngine.Networking.UnityWebRequest.EscapeURL(slug)}", callback));
            }

            public void SubmitAnswers(string slug, SurveySubmission body, System.Action<APIResponse<object>> callback)
            {
                StartCoroutine(PostRequest($"surveys/{UnityEngine.Networking.UnityWebRequest.EscapeURL(slug)}/responses", body, callback));
            }
        }

        /// <summary>
        /// Shape of the data field of the survey response: the title shown in the header and the
        /// ordered questions.
        /// </summary>
        private class SurveyData
        {
            public string title;
            public List<SurveyQuestion> questions;
        }

        /// <summary>
        /// POST body; it carries only the non-null answers.
        /// </summary>
        private class SurveySubmission
        {
            public List<SurveyAnswer> answers;
        }
    }
}
