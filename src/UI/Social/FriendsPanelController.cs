/*
 * Fetches incoming requests, outgoing requests and friends in three parallel calls whenever the
 * panel is enabled, the retry button is pressed, or the EventBus reports a friends-list change,
 * then rebuilds the scrolling list once all three have answered. Fetch resets the shared caches
 * and a countdown of outstanding calls. Each callback stores its list and decrements the countdown
 * through OnOneFetchDone, and only the last callback chooses between the error state and Render.
 * Render destroys the previous rows and spawns one row per entry. Accept and reject on those rows
 * broadcast a list change, which triggers another Fetch while the panel is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI.Social
{
    /// <summary>
    /// Friends panel inside the Friends tab. On enable it kicks off a fetch via
    /// FriendsAPIClient, merges pending + outgoing-pending + friends into one scrolling
    /// list, and spawns one FriendRowView per row (pending rows get accept/reject wired up).
    /// Also handles the three loading / error / empty states.
    /// </summary>
    public class FriendsPanelController : MonoBehaviour
    {
        /// <summary>
        /// Rows are instantiated under listContent from rowPrefab. If either is unassigned, Render
        /// logs an error and draws nothing, but only after it has already set the empty or list
        /// state.
        /// </summary>
        [Header("List")]
        [Tooltip("ScrollRect Content transform that rows are instantiated under.")]
        [SerializeField] private Transform listContent;
        [SerializeField] private FriendRowView rowPrefab;

        /// <summary>
        /// Any of these may be left unassigned, because SetState skips null roots. Awake attaches
        /// Refresh to retryButton.
        /// </summary>
        [Header("State roots (optional)")]
        [SerializeField] private GameObject loadingRoot;
        [SerializeField] private GameObject errorRoot;
        [SerializeField] private Button retryButton;
        [Tooltip("Shown when there are no requests and no friends.")]
        [SerializeField] private GameObject emptyRoot;

        /// <summary>
        /// Every row that Render creates is tracked here, so ClearRows destroys exactly those rows
        /// before the next render.
        /// </summary>
        private readonly List<FriendRowView> spawnedRows = new List<FriendRowView>();

        private FriendsAPIClient friendsClient;

        // When any of the three fetches fails the whole panel falls back to the
        // error state rather than showing a half-empty list.
        private List<FriendPendingEntry> pendingCache;
        private List<FriendOutgoingEntry> outgoingCache;
        private List<FriendEntry> friendsCache;
        /// <summary>
        /// Counts the fetch callbacks still outstanding. Fetch sets it to 3 and each callback
        /// decrements it once, so the completion logic runs only when it reaches 0.
        /// </summary>
        private int pendingFetches;
        /// <summary>
        /// Set by any callback that receives a null list. A true value also forces the loading
        /// state on the next Fetch.
        /// </summary>
        private bool fetchFailed;

        /// <summary>
        /// hasFetched becomes true after the first completed round, whether it succeeded or failed.
        /// isFetching blocks overlapping rounds started from OnEnable, the EventBus handler or
        /// Refresh.
        /// </summary>
        private bool hasFetched;
        private bool isFetching;

        private void Awake()
        {
            // Without the config, friendsClient stays null, and every Fetch, accept and reject
            // returns immediately.
            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[FriendsPanel] APIConfig not found in Resources — friends cannot be fetched.");
            }
            else
            {
                friendsClient = new FriendsAPIClient(config);
            }

            if (retryButton != null)
            {
                retryButton.onClick.AddListener(Refresh);
            }
        }

        private void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                // This subscription is paired with the removal in OnDisable, so a disabled panel
                // receives no list-change events.
                EventBus.Instance.OnFriendsListChanged += HandleFriendsListChanged;
            }

            // Fresh data every open.
            if (!isFetching)
            {
                Fetch();
            }
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnFriendsListChanged -= HandleFriendsListChanged;
            }
        }

        private void OnDestroy()
        {
            if (retryButton != null)
            {
                retryButton.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Refresh is public, so the retry button and other callers can use it. A request made
        /// while a round is in flight is dropped rather than queued.
        /// </summary>
        public void Refresh()
        {
            Fetch();
        }

        private void HandleFriendsListChanged()
        {
            // A list change while the panel is hidden or mid-fetch is ignored. OnEnable fetches
            // fresh data on the next open anyway.
            if (isActiveAndEnabled && !isFetching)
            {
                Fetch();
            }
        }

        private void Fetch()
        {
            if (friendsClient == null || isFetching)
            {
                return;
            }

            // Only show the loading state on first/failed loads. A later refresh leaves
            // the current list intact, then swaps it out once all three fetches land.
            bool showLoading = !hasFetched || fetchFailed;

            // showLoading is computed before fetchFailed is reset here, and that order matters. On
            // the first open hasFetched is false, so loading shows. After a success, both flags
            // allow a silent refresh. After a failure, fetchFailed is still true when showLoading
            // is read, so the retry shows loading again.
            isFetching = true;
            fetchFailed = false;
            // The caches are cleared so that Render only ever uses lists from this round.
            pendingCache = null;
            outgoingCache = null;
            friendsCache = null;
            pendingFetches = 3;

            if (showLoading)
            {
                SetState(loading: true, error: false, empty: false);
            }

            // A null result marks the round as failed, but it is still replaced by an empty list
            // and counted. A failed call therefore still advances the countdown.
            friendsClient.GetPending(result =>
            {
                if (result == null)
                {
                    fetchFailed = true;
                }
                pendingCache = result ?? new List<FriendPendingEntry>();
                OnOneFetchDone();
            });

            friendsClient.GetOutgoingPending(result =>
            {
                if (result == null)
                {
                    fetchFailed = true;
                }
                outgoingCache = result ?? new List<FriendOutgoingEntry>();
                OnOneFetchDone();
            });

            friendsClient.GetFriends(result =>
            {
                if (result == null)
                {
                    fetchFailed = true;
                }
                friendsCache = result ?? new List<FriendEntry>();
                OnOneFetchDone();
            });
        }

        private void OnOneFetchDone()
        {
            // Example: the three callbacks arrive in any order. The first two leave pendingFetches
            // at 2 and then 1 and return; the third takes it to 0 and runs the rest.
            pendingFetches--;
            if (pendingFetches > 0)
            {
                return;
            }

            isFetching = false;
            hasFetched = true;

            // A single failed call discards the whole round and shows the error root. Rows spawned
            // by an earlier render are left untouched.
            if (fetchFailed)
            {
                SetState(loading: false, error: true, empty: false);
                Log.W("[FriendsPanel] One or both friend fetches failed — showing error/retry.");
                return;
            }

            // The friend count is reported only for successful rounds, and a null cache counts as
            // 0.
            AmplitudeManager.Instance?.SetFriendCount(friendsCache?.Count ?? 0);

            // A round that finishes after the panel was disabled is not drawn. hasFetched is
            // already set by this point, and the next OnEnable fetches again.
            if (isActiveAndEnabled)
            {
                Render();
            }
        }

        private void Render()
        {
            // Old rows are destroyed on every render, including when the result is empty.
            ClearRows();

            int pendingCount = pendingCache?.Count ?? 0;
            int outgoingCount = outgoingCache?.Count ?? 0;
            int friendCount = friendsCache?.Count ?? 0;

            // The empty state is chosen before the prefab check, so it shows even when rows could
            // not be spawned.
            if (pendingCount == 0 && outgoingCount == 0 && friendCount == 0)
            {
                SetState(loading: false, error: false, empty: true);
                return;
            }

            SetState(loading: false, error: false, empty: false);

            if (rowPrefab == null || listContent == null)
            {
                Log.E("[FriendsPanel] rowPrefab or listContent not assigned — cannot render.");
                return;
            }

            // Incoming requests first — they're the time-sensitive ones.
            if (pendingCache != null)
            {
                foreach (FriendPendingEntry entry in pendingCache)
                {
                    FriendRowView row = Instantiate(rowPrefab, listContent);
                    row.BindRequest(entry, OnAccept, OnReject);
                    spawnedRows.Add(row);
                }
            }

            // Outgoing requests I've sent — no response needed; just reassurance the request is waiting.
            if (outgoingCache != null)
            {
                foreach (FriendOutgoingEntry entry in outgoingCache)
                {
                    FriendRowView row = Instantiate(rowPrefab, listContent);
                    row.BindOutgoing(entry);
                    spawnedRows.Add(row);
                }
            }

            // Friends — online first (alphabetical within), then offline.
            if (friendsCache != null)
            {
                // Sorts friendsCache in place. IsOnline accepts any status that begins with
                // online, ignoring case, so a status like online-in-game sorts with the online
                // friends. Names compare ordinally ignoring case, so alpha and Alpha tie.
                friendsCache.Sort((a, b) =>
                {
                    bool aOnline = IsOnline(a.status);
                    bool bOnline = IsOnline(b.status);
                    if (aOnline != bOnline)
                    {
                        return aOnline ? -1 : 1;
                    }
                    return string.Compare(a.display_name, b.display_name, StringComparison.OrdinalIgnoreCase);
                });

                foreach (FriendEntry entry in friendsCache)
                {
                    FriendRowView row = Instantiate(rowPrefab, listContent);
                    row.BindFriend(entry, OnOpenProfile, OnJoinGame);
                    spawnedRows.Add(row);
                }
            }
        }

        private static bool IsOnline(string status)
        {
            // A null or empty status counts as offline.
            return !string.IsNullOrEmpty(status)
                && status.StartsWith("online", StringComparison.OrdinalIgnoreCase);
        }

        private void ClearRows()
        {
            foreach (FriendRowView row in spawnedRows)
            {
                // Unity reports destroyed objects as null, so rows already destroyed elsewhere are
                // skipped instead of raising an error.
                if (row != null)
                {
                    Destroy(row.gameObject);
                }
            }
            spawnedRows.Clear();
        }

        private void SetState(bool loading, bool error, bool empty)
        {
            // Sets each assigned root from its flag. Callers pass at most one true flag, and all
            // false shows the list alone.
            if (loadingRoot != null)
            {
                loadingRoot.SetActive(loading);
            }
            if (errorRoot != null)
            {
                errorRoot.SetActive(error);
            }
            if (emptyRoot != null)
            {
                emptyRoot.SetActive(empty);
            }
        }

        // ---- Row actions -------------------------------------------------------

        private void OnAccept(FriendPendingEntry entry)
        {
            if (friendsClient == null)
            {
                return;
            }

            // The result of the call is discarded. The callback always records analytics and
            // broadcasts a list change, which makes HandleFriendsListChanged refetch if the panel
            // is open and idle.
            friendsClient.RespondToRequest(entry.id, true, _ =>
            {
                AmplitudeManager.Instance?.TrackFriendRequestResponded(accepted: true);
                EventBus.Instance?.TriggerFriendsListChanged();
            });
        }

        private void OnReject(FriendPendingEntry entry)
        {
            if (friendsClient == null)
            {
                return;
            }

            // Same flow as OnAccept, with false as the accept flag.
            friendsClient.RespondToRequest(entry.id, false, _ =>
            {
                AmplitudeManager.Instance?.TrackFriendRequestResponded(accepted: false);
                EventBus.Instance?.TriggerFriendsListChanged();
            });
        }

        private void OnOpenProfile(FriendEntry entry)
        {
            // Records the view, then publishes a profile request carrying the row's presence
            // fields. A null stakeLevel becomes 0 via GetValueOrDefault. IsFriend is set to true
            // because these rows come from the friends list.
            AmplitudeManager.Instance?.TrackFriendProfileViewed(entry.id, source: "friends");
            // The profile popup is opened through the EventBus.
            EventBus.Instance?.TriggerPlayerProfileRequested(new EventBus.PlayerProfileRequest
            {
                UserId = entry.id,
                DisplayName = entry.display_name,
                AvatarDataJson = entry.avatar_data,
                IsFriend = true,
                Status = entry.status,
                GameType = entry.gameType,
                TableId = entry.tableId,
                StakeLevel = entry.stakeLevel.GetValueOrDefault()
            });
        }

        // Jump straight to the friend's live table: stage the join request, then load the poker scene.
        private void OnJoinGame(FriendEntry entry)
        {
            // A friend without a table id gives no join target, so the tap does nothing.
            if (entry == null || string.IsNullOrEmpty(entry.tableId))
            {
                return;
            }

            AmplitudeManager.Instance?.TrackFriendJoinGameTapped(entry.id);
            // The friend's id is passed as a string, and a null stakeLevel is passed as 0.
            Poker.PokerJoinRequest.Set(entry.tableId, entry.id.ToString(), entry.stakeLevel.GetValueOrDefault());
            SceneTransitionManager.Instance?.LoadScene("PokerScene");
        }
    }
}
