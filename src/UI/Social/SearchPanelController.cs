using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Social
{
    /// <summary>
    /// Controller for the SearchPanel under the Friends tab.
    ///
    /// Flow: the user types a name, taps SEARCH → the friends client searches
    /// for matching users. Results render as SearchRow prefab instances under
    /// resultsContent. Each row's ADD FRIEND button reads the row's
    /// relationship field: for an addable row it sends a friend request and
    /// optimistically flips the badge to "Pending", reverting (re-running the
    /// search) if the server rejects. Rows for users you're already friends
    /// with or have a pending request with are display-only here, and
    /// request_limit_reached rows render an explicit "LIMIT REACHED" badge.
    ///
    /// SIBLING-TAB SYNC: after a successful ADD FRIEND this controller fires
    /// EventBus.OnFriendsListChanged so neighbouring tabs can rebuild. And
    /// whenever OnFriendsListChanged fires while a search is active, this
    /// panel re-runs it so the rows refresh their relationship badge.
    /// </summary>
    public class SearchPanelController : MonoBehaviour
    {
        [Header("Search input")]
        [SerializeField] private TMP_InputField searchInput;
        [SerializeField] private Button searchButton;

        [Header("Results list")]
        [Tooltip("ScrollRect Content transform that result rows are instantiated under.")]
        [SerializeField] private Transform resultsContent;
        [Tooltip("SearchRowView prefab.")]
        [SerializeField] private SearchRowView rowPrefab;

        [Header("State roots (optional)")]
        [Tooltip("Shown while a search is in flight.")]
        [SerializeField] private GameObject loadingRoot;
        [Tooltip("Shown if the search request fails (network/server). Has the retry button.")]
        [SerializeField] private GameObject errorRoot;
        [SerializeField] private Button retryButton;
        [Tooltip("Shown when a search returns zero results.")]
        [SerializeField] private GameObject emptyRoot;
        [Tooltip("Optional hint shown when the query is too short.")]
        [SerializeField] private GameObject tooShortHintRoot;

        [Header("Refer a friend")]
        [Tooltip("ReferButton (in ReferContainer): opens the native share sheet with the user's referral link, same as the Promotions Refer-a-Friend panel.")]
        [SerializeField] private Button referButton;

        [Header("Feedback")]
        [Tooltip("Shared FeedbackLabel (child of SearchPanel): shows error/feedback for both the refer button and user search. Leave unassigned to fall back to logging only.")]
        [SerializeField] private TextMeshProUGUI feedbackLabel;

        [Tooltip("Minimum query length the backend accepts (it enforces 3).")]
        [SerializeField] private int minQueryLength = 3;

        [Tooltip("How long a transient message (refer-a-friend errors) stays visible before auto-hiding. Search feedback persists until the next action.")]
        [SerializeField] private float feedbackDisplayDuration = 5f;

        [Tooltip("Shown when the query is shorter than the minimum length.")]
        [SerializeField] private string tooShortMessage = "Type at least 3 characters to search.";
        [Tooltip("Shown when the search request fails (network/server).")]
        [SerializeField] private string searchErrorMessage = "Couldn't search right now. Please try again.";
        [Tooltip("Shown when a search returns no players.")]
        [SerializeField] private string noResultsMessage = "No players found.";

        private FriendsAPIClient friendsClient;
        private string lastQuery;
        private bool isSearching;
        private Coroutine hideFeedbackCoroutine;
        private readonly List<SearchRowView> spawnedRows = new List<SearchRowView>();

        private void Awake()
        {
            // Without the config the client stays null, and RunSearch and OnAddFriend quietly
            // return, so SEARCH does nothing and no loading state appears.
            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[SearchPanel] APIConfig not found in Resources — search cannot run.");
            }
            else
            {
                friendsClient = new FriendsAPIClient(config);
            }

            if (searchButton != null)
            {
                searchButton.onClick.AddListener(OnSearchClicked);
            }
            if (retryButton != null)
            {
                retryButton.onClick.AddListener(OnSearchClicked);
            }
            if (searchInput != null)
            {
                // Pressing Enter in the field runs the same path as the button, including the
                // in-flight guard and the length check.
                searchInput.onSubmit.AddListener(_ => OnSearchClicked());
            }
            if (referButton != null)
            {
                referButton.onClick.AddListener(OnReferClicked);
            }

            // Feedback starts hidden.
            if (feedbackLabel != null)
            {
                // Hidden at start so an empty label never shows before the first message.
                feedbackLabel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable keeps a hidden panel from
        /// re-running searches for list changes it cannot show.
        /// </summary>
        private void OnEnable()
        {
            // Friend actions elsewhere fire OnFriendsListChanged — re-running
            // the active search lets each result row refresh its relationship
            // badge without clearing what the user typed. No-op when
            // lastQuery is null.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnFriendsListChanged += HandleFriendsListChanged;
            }
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnFriendsListChanged -= HandleFriendsListChanged;
            }

            // Reset so every show starts from the empty-input state instead
            // of repopulating the last results.
            ResetSearch();
        }

        /// <summary>
        /// Clears rows, query, input, state roots and feedback together; lastQuery = null is what
        /// makes later friends-list changes and failed-request reverts skip the re-search.
        /// </summary>
        private void ResetSearch()
        {
            ClearRows();
            lastQuery = null;
            if (searchInput != null)
            {
                searchInput.text = string.Empty;
            }
            SetState(loading: false, error: false, empty: false, tooShort: false);
            ClearFeedback();
        }

        private void OnDestroy()
        {
            if (searchButton != null)
            {
                searchButton.onClick.RemoveAllListeners();
            }
            if (retryButton != null)
            {
                retryButton.onClick.RemoveAllListeners();
            }
            if (searchInput != null)
            {
                searchInput.onSubmit.RemoveAllListeners();
            }
            if (referButton != null)
            {
                referButton.onClick.RemoveAllListeners();
            }
        }

        // =====================================================================
        // REFER A FRIEND — same share-sheet flow as the Promotions Refer-a-
        // Friend panel.
        // =====================================================================
        private void OnReferClicked()
        {
            AmplitudeManager.Instance?.TrackEvent("promotion_panel_tapped", new Dictionary<string, object>
            {
                { "promo_type", "refer_a_friend" },
                { "source", "search_panel" },
            });
            ReferralManager.Instance?.ShareInviteLink(reason => ShowFeedback(reason, transient: true));
        }

        /// <summary>Shared feedback line. transient=true auto-hides after
        /// feedbackDisplayDuration (refer errors); transient=false stays until
        /// the next action clears it.</summary>
        private void ShowFeedback(string message, bool transient)
        {
            // Stop any pending auto-hide first, or an older timer could hide the message that
            // replaces it.
            if (hideFeedbackCoroutine != null)
            {
                StopCoroutine(hideFeedbackCoroutine);
                hideFeedbackCoroutine = null;
            }

            // With no label the message is only logged; a null message still logs an empty warning
            // line.
            if (feedbackLabel == null)
            {
                Log.W("[SearchPanel] " + message);
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                feedbackLabel.gameObject.SetActive(false);
                return;
            }

            feedbackLabel.text = message;
            feedbackLabel.gameObject.SetActive(true);

            // StartCoroutine throws on an inactive object, so a transient message shown while
            // disabled stays until something clears it.
            if (transient && isActiveAndEnabled)
            {
                hideFeedbackCoroutine = StartCoroutine(HideFeedbackAfterDelay());
            }
        }

        private void ClearFeedback()
        {
            ShowFeedback(null, transient: false);
        }

        private System.Collections.IEnumerator HideFeedbackAfterDelay()
        {
            yield return new WaitForSeconds(feedbackDisplayDuration);
            if (feedbackLabel != null)
            {
                feedbackLabel.gameObject.SetActive(false);
            }
            hideFeedbackCoroutine = null;
        }

        // =====================================================================
        // SEARCH
        // =====================================================================
        private void OnSearchClicked()
        {
            // Ignores taps while a request is in flight so two searches cannot interleave their
            // rows.
            if (isSearching)
            {
                return;
            }

            string query = searchInput != null ? searchInput.text?.Trim() : null;

            // The trimmed length counts, so "  ab  " is 2 characters and shows the too-short hint
            // with minQueryLength 3.
            if (string.IsNullOrEmpty(query) || query.Length < minQueryLength)
            {
                ShowTooShort();
                return;
            }

            lastQuery = query;
            RunSearch(query);
        }

        private void RunSearch(string query)
        {
            if (friendsClient == null)
            {
                return;
            }

            // isSearching is cleared only in OnResults, so the search client is expected to always
            // invoke the callback, with null on failure.
            isSearching = true;
            ClearRows();
            SetState(loading: true, error: false, empty: false, tooShort: false);
            ClearFeedback();

            friendsClient.SearchUsers(query, OnResults);
        }

        private void OnResults(List<FriendSearchResult> results)
        {
            // Cleared before the active check so a panel hidden mid-search can still search again
            // later.
            isSearching = false;
            if (!isActiveAndEnabled)
            {
                // Panel hid while the search was in flight — don't repaint an
                // inactive tab.
                return;
            }

            // Null means the request failed; an empty list means no matches and takes the empty
            // branch below.
            if (results == null)
            {
                SetState(loading: false, error: true, empty: false, tooShort: false);
                ShowFeedback(searchErrorMessage, transient: false);
                return;
            }

            // Strip yourself from the list — you can't friend yourself.
            int localId = (PlayerDataManager.Instance != null) ? PlayerDataManager.Instance.UserId : 0;
            results.RemoveAll(r => r.id == localId);

            // The tracked count excludes the local player, so a search matching only yourself
            // reports 0.
            AmplitudeManager.Instance?.TrackFriendSearchPerformed(results.Count);

            if (results.Count == 0)
            {
                SetState(loading: false, error: false, empty: true, tooShort: false);
                ShowFeedback(noResultsMessage, transient: false);
                return;
            }

            SetState(loading: false, error: false, empty: false, tooShort: false);
            ClearFeedback();
            RenderRows(results);
        }

        // =====================================================================
        // ROWS
        // =====================================================================
        private void RenderRows(List<FriendSearchResult> results)
        {
            if (rowPrefab == null || resultsContent == null)
            {
                Log.E("[SearchPanel] rowPrefab or resultsContent not assigned — cannot render results.");
                return;
            }

            foreach (FriendSearchResult result in results)
            {
                SearchRowView row = Instantiate(rowPrefab, resultsContent);
                row.Bind(result, OnAddFriend);
                spawnedRows.Add(row);
            }
        }

        private void OnAddFriend(FriendSearchResult result)
        {
            if (friendsClient == null)
            {
                return;
            }

            // The row has already switched to Pending before this request goes out; see
            // SearchRowView.OnActionClicked.
            friendsClient.SendRequest(result.id, resp =>
            {
                if (resp != null)
                {
                    AmplitudeManager.Instance?.TrackFriendRequestSent(result.id);
                    // The outgoing request just became pending — let the
                    // listening tabs rebuild without a manual refresh.
                    EventBus.Instance?.TriggerFriendsListChanged();
                    return; // optimistic "Pending" badge already applied
                }

                // Revert: re-run the last search so this row picks up the
                // server's real relationship state.
                Log.W($"[SearchPanel] Friend request to {result.id} failed — restoring results.");
                // The revert is skipped when the panel is hidden or reset, since OnDisable already
                // cleared the rows.
                if (isActiveAndEnabled && !string.IsNullOrEmpty(lastQuery))
                {
                    RunSearch(lastQuery);
                }
            });
        }

        private void ClearRows()
        {
            // Null checks cover rows already destroyed elsewhere, such as with their parent.
            foreach (SearchRowView row in spawnedRows)
            {
                if (row != null)
                {
                    Destroy(row.gameObject);
                }
            }
            spawnedRows.Clear();
        }

        private void SetState(bool loading, bool error, bool empty, bool tooShort)
        {
            if (loadingRoot != null) loadingRoot.SetActive(loading);
            if (errorRoot != null) errorRoot.SetActive(error);
            if (emptyRoot != null) emptyRoot.SetActive(empty);
            if (tooShortHintRoot != null) tooShortHintRoot.SetActive(tooShort);
        }

        private void ShowTooShort()
        {
            ClearRows();
            SetState(loading: false, error: false, empty: false, tooShort: true);
            ShowFeedback(tooShortMessage, transient: false);
        }

        /// <summary>
        /// Skipped while a search is in flight; that search's results already come after the
        /// change.
        /// </summary>
        private void HandleFriendsListChanged()
        {
            // Only the active search results need refreshing here.
            if (isActiveAndEnabled && !string.IsNullOrEmpty(lastQuery) && !isSearching)
            {
                RunSearch(lastQuery);
            }
        }
    }
}
