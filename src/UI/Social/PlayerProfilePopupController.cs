/*
 * Shows one player's profile in a popup with Profile, Stats and Remove tabs. Open records the
 * player, fills the name and avatar at once, shows the Remove tab only for friends and the Join
 * button only by presence, resets every stat field to a placeholder, and starts two stats
 * requests. OnVanityStats fills the header labels, and OnFullStats fills the item count and the
 * three game columns; each skips its work if the popup is no longer active. The Remove and Join
 * actions use the player saved by the last Open. Close only deactivates the GameObject, so each
 * Open re-points the same instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.UI.Stats;

namespace LorlaVo.UI.Social
{
    /// <summary>
    /// The three-tab Player Profile popup (Profile / Stats / Remove) opened from a friend
    /// row. Shows the avatar and name immediately, then fills the vanity stats and the
    /// per-game stat columns (StatsSlot cells, keys picked from the full-stats grid). The
    /// Remove tab confirms and fires EventBus.OnFriendsListChanged so an open Friends tab
    /// refreshes.
    /// </summary>
    public class PlayerProfilePopupController : MonoBehaviour
    {
        /// <summary>
        /// The name and avatar are set straight from the request in Open, without waiting for a
        /// fetch.
        /// </summary>
        [Header("Header")]
        [SerializeField] private AvatarDisplayNode avatar;
        [SerializeField] private TextMeshProUGUI nameLabel;

        [Header("Tab buttons")]
        [SerializeField] private Button profileTabButton;
        [SerializeField] private Button statsTabButton;
        [SerializeField] private Button removeTabButton;

        /// <summary>
        /// ApplyTabVisual swaps sprites only when both sprites are assigned. A label keeps its
        /// current font material when the material for its new state is unassigned.
        /// </summary>
        [Header("Tab visuals (selected/unselected sprite + font colour)")]
        [Tooltip("Tab background sprite when selected. Optional — leave empty to only swap font colour.")]
        [SerializeField] private Sprite selectedTabSprite;
        [Tooltip("Tab background sprite when NOT selected.")]
        [SerializeField] private Sprite unselectedTabSprite;
        [Tooltip("TMP labels for each tab button (for the font-colour swap).")]
        [SerializeField] private TextMeshProUGUI profileTabLabel;
        [SerializeField] private TextMeshProUGUI statsTabLabel;
        [SerializeField] private TextMeshProUGUI removeTabLabel;
        [SerializeField] private Color selectedTabTextColor = new Color32(255, 253, 238, 255);
        [SerializeField] private Color unselectedTabTextColor = new Color32(86, 162, 171, 255);
        [Tooltip("Optional. Font material applied to the selected tab's label (e.g. a glow/outline preset). Must belong to the label's font atlas.")]
        [SerializeField] private Material selectedTabFontMaterial;
        [Tooltip("Optional. Font material applied to unselected tab labels.")]
        [SerializeField] private Material unselectedTabFontMaterial;

        [Header("Tab roots")]
        [SerializeField] private GameObject profileRoot;
        [SerializeField] private GameObject statsRoot;
        [SerializeField] private GameObject removeRoot;

        [Header("Profile tab")]
        [SerializeField] private TextMeshProUGUI memberSinceLabel;
        [SerializeField] private TextMeshProUGUI lifetimeWinningsLabel;
        [SerializeField] private TextMeshProUGUI lifetimeHandsLabel;
        [SerializeField] private TextMeshProUGUI itemsCollectedLabel;
        /// <summary>
        /// Open always hides playOnTableButton. joinGameButton is shown only for a player at a
        /// poker table, and it needs a Button component to receive OnJoinGame.
        /// </summary>
        [Tooltip("Presence-gated buttons.")]
        [SerializeField] private GameObject playOnTableButton;
        [SerializeField] private GameObject joinGameButton;

        /// <summary>
        /// Each array is index-aligned with its key array: cell i shows the stat whose key is
        /// keys[i].
        /// </summary>
        [Header("Stats tab (reuse StatsSlot; bind from the full grid by key)")]
        [SerializeField] private StatsSlot[] pokerSlots;
        [SerializeField] private StatsSlot[] blackjackSlots;
        [SerializeField] private StatsSlot[] rouletteSlots;

        [Header("Remove tab")]
        [SerializeField] private TextMeshProUGUI removeConfirmLabel;
        [SerializeField] private Button confirmDeleteButton;
        [SerializeField] private Button cancelDeleteButton;
        /// <summary>
        /// Filled by string.Format with the display name as {0}. Any placeholder index other than 0
        /// would throw a FormatException.
        /// </summary>
        [SerializeField] private string removeConfirmFormat = "ARE YOU SURE YOU WANT TO DELETE {0}?";

        [Header("Close / state")]
        [SerializeField] private Button closeButton;
        [Tooltip("Full-screen transparent button behind the card. Tapping outside the card closes the popup.")]
        [SerializeField] private Button backgroundButton;
        [Tooltip("Shown while the stats fetch is in flight.")]
        [SerializeField] private GameObject loadingRoot;
        /// <summary>
        /// Only the full-stats request drives this root. A failed vanity request just shows dashes.
        /// </summary>
        [Tooltip("Shown if the full-stats fetch fails.")]
        [SerializeField] private GameObject errorRoot;

        // Stat keys per column, in StatsSlot-index order.
        private static readonly string[] PokerKeys = { "poker_hands_played", "poker_total_won", "poker_biggest_pot", "poker_vpip" };
        private static readonly string[] BlackjackKeys = { "bj_hands_played", "bj_win_rate", "bj_total_won", "bj_biggest_win" };
        private static readonly string[] RouletteKeys = { "roulette_spins", "roulette_win_rate", "roulette_total_won", "roulette_biggest_win" };

        private StatsAPIClient statsClient;
        private FriendsAPIClient friendsClient;

        /// <summary>
        /// Set by Open and read later by OnConfirmDelete and OnJoinGame, so both act on whichever
        /// player the popup was last opened for.
        /// </summary>
        private int currentUserId;
        private string currentDisplayName;
        private string currentTableId;
        private int currentStakeLevel;

        private void Awake()
        {
            // Without the config both clients stay null: Open skips the stats requests and
            // OnConfirmDelete returns early.
            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[PlayerProfilePopup] APIConfig not found in Resources — popup cannot fetch.");
            }
            else
            {
                statsClient = new StatsAPIClient(config);
                friendsClient = new FriendsAPIClient(config);
            }

            // WireButton clears listeners added earlier from script, so each button ends up with
            // just the handler set here.
            WireButton(profileTabButton, () => ShowTab(Tab.Profile));
            WireButton(statsTabButton, () => ShowTab(Tab.Stats));
            WireButton(removeTabButton, () => ShowTab(Tab.Remove));
            WireButton(closeButton, Close);
            WireButton(backgroundButton, Close); // tap outside the card → close
            // Cancelling a delete returns to the Profile tab rather than closing the popup.
            WireButton(cancelDeleteButton, () => ShowTab(Tab.Profile));
            WireButton(confirmDeleteButton, OnConfirmDelete);

            // The join control is held as a GameObject so it can be toggled with SetActive. Its
            // Button is looked up here to attach OnJoinGame.
            if (joinGameButton != null)
            {
                Button joinBtn = joinGameButton.GetComponent<Button>();
                if (joinBtn != null)
                {
                    joinBtn.onClick.RemoveAllListeners();
                    joinBtn.onClick.AddListener(OnJoinGame);
                }
            }
        }

        private void OnDestroy()
        {
            // The same buttons wired in Awake, so the listeners added there are removed on
            // destroy.
            Button[] buttons =
            {
                profileTabButton, statsTabButton, removeTabButton, closeButton,
                backgroundButton, cancelDeleteButton, confirmDeleteButton
            };
            foreach (Button button in buttons)
            {
                if (button != null)
                {
                    button.onClick.RemoveAllListeners();
                }
            }

            if (joinGameButton != null)
            {
                Button joinBtn = joinGameButton.GetComponent<Button>();
                if (joinBtn != null) joinBtn.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Open (or re-point) the popup at a player. Shows the avatar/name
        /// immediately, then fills the tabs once the two fetches land.
        /// </summary>
        public void Open(EventBus.PlayerProfileRequest req)
        {
            // These fields outlive the call and are what delete and join act on.
            currentUserId = req.UserId;
            currentDisplayName = req.DisplayName;
            currentTableId = req.TableId;
            currentStakeLevel = req.StakeLevel;

            if (nameLabel != null)
            {
                nameLabel.text = req.DisplayName;
            }
            if (avatar != null)
            {
                // The avatar JSON from the request is parsed and pushed to the avatar node before
                // any fetch.
                avatar.UpdateAvatar(FriendAvatar.Parse(req.AvatarDataJson));
            }

            if (removeTabButton != null)
            {
                // Non-friends get no Remove tab button, though ShowTab still manages the Remove
                // root.
                removeTabButton.gameObject.SetActive(req.IsFriend);
            }

            // Join is only offered when the friend is in a poker game with a known table.
            // playOnTableButton stays hidden.
            bool canJoinGame = req.Status == "online-in-game"
                && req.GameType == "poker"
                && !string.IsNullOrEmpty(req.TableId);
            if (playOnTableButton != null)
            {
                playOnTableButton.SetActive(false);
            }
            // Example: status online-in-game, game type poker and a set table id give canJoinGame
            // true. The same status with game type blackjack gives false, and so does a status
            // that differs only in case, because == compares exactly.
            if (joinGameButton != null)
            {
                joinGameButton.SetActive(canJoinGame);
            }

            if (removeConfirmLabel != null)
            {
                removeConfirmLabel.text = string.Format(removeConfirmFormat, req.DisplayName);
            }

            // Placeholders go in before the fetches start, so values from the previously viewed
            // player never show while the new ones load.
            ResetProfileFields();
            // Every Open starts on the Profile tab with the loading root on, whichever tab was
            // showing before.
            ShowTab(Tab.Profile);
            SetState(loading: true, error: false);

            // When statsClient is null no request is made, so the placeholders and the loading
            // root remain.
            if (statsClient != null)
            {
                // The two requests are independent and may complete in either order. Only
                // OnFullStats clears the loading state.
                string userId = req.UserId.ToString();

                // Vanity header (cheap path)
                statsClient.GetPlayerStats(userId, OnVanityStats);
                // Full grid for the three game columns + overall items
                statsClient.GetPlayerFullStats(userId, OnFullStats);
            }
        }

        public void Close()
        {
            // Only the GameObject is deactivated. Fields and labels keep their values until the
            // next Open overwrites them, and callbacks that arrive meanwhile hit the active check.
            gameObject.SetActive(false);
        }

        // ---- Per-tab fetch callbacks ----

        private void OnVanityStats(PlayerStatsData data)
        {
            // Callbacks can land after the popup was closed; skip stale completions.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // A null result marks the header values as unknown with dashes. itemsCollectedLabel is
            // left to OnFullStats.
            if (data == null)
            {
                if (memberSinceLabel != null)    memberSinceLabel.text    = "—";
                if (lifetimeWinningsLabel != null) lifetimeWinningsLabel.text = "—";
                if (lifetimeHandsLabel != null)  lifetimeHandsLabel.text  = "—";
                return;
            }

            if (memberSinceLabel != null)
            {
                memberSinceLabel.text = FormatMemberSince(data.memberSinceDays);
            }
            if (lifetimeWinningsLabel != null)
            {
                // N0 formats with group separators and no decimals in the current culture; for
                // example, 1234567 becomes 1,234,567 under en-US.
                lifetimeWinningsLabel.text = data.lifetimeWinnings.ToString("N0");
            }
            if (lifetimeHandsLabel != null)
            {
                lifetimeHandsLabel.text = data.lifetimeHands.ToString("N0");
            }
            // itemsCollected comes from the full-stats overall slot (see below).
        }

        private void OnFullStats(MyStatsData data)
        {
            // Same stale-completion guard as OnVanityStats.
            if (!isActiveAndEnabled)
            {
                return;
            }

            // On failure the error root replaces the loading root. The stat cells keep the loading
            // display set by ResetProfileFields.
            if (data == null)
            {
                SetState(loading: false, error: true);
                return;
            }

            SetState(loading: false, error: false);

            if (itemsCollectedLabel != null)
            {
                itemsCollectedLabel.text = ItemsDisplay(data);
            }

            // Each column looks up its own keys in its own mode list, so a missing or null list
            // just clears that column's cells.
            BindColumn(pokerSlots,     data.poker,     PokerKeys);
            BindColumn(blackjackSlots, data.blackjack, BlackjackKeys);
            BindColumn(rouletteSlots,  data.roulette,  RouletteKeys);
        }

        // ---- Remove tab ----

        private void OnConfirmDelete()
        {
            if (friendsClient == null)
            {
                return;
            }

            // The result argument is ignored: analytics, the list-change broadcast and Close all
            // run whenever the callback fires. The broadcast lets an open friends panel refetch.
            friendsClient.RemoveFriend(currentUserId, _ =>
            {
                AmplitudeManager.Instance?.TrackFriendRemoved(currentUserId);
                EventBus.Instance?.TriggerFriendsListChanged();
                Close();
            });
        }

        // Presence-gated Join. Hides the popup, then hands off to the poker scene via
        // PokerJoinRequest so the friend's table is joined.
        private void OnJoinGame()
        {
            // Open sets currentTableId; without one there is no table to join.
            if (string.IsNullOrEmpty(currentTableId))
            {
                return;
            }

            AmplitudeManager.Instance?.TrackFriendJoinGameTapped(currentUserId);
            Poker.PokerJoinRequest.Set(currentTableId, currentUserId.ToString(), currentStakeLevel);
            // Close runs before the scene load, so the popup is already hidden when the transition
            // begins.
            Close();
            SceneTransitionManager.Instance?.LoadScene("PokerScene");
        }

        // ---- Tab switching ----

        private enum Tab { Profile, Stats, Remove }

        private void ShowTab(Tab tab)
        {
            // Afterwards, only the selected tab's root is active among those assigned; unassigned
            // roots are skipped.
            if (profileRoot != null) profileRoot.SetActive(tab == Tab.Profile);
            if (statsRoot != null)   statsRoot.SetActive(tab == Tab.Stats);
            if (removeRoot != null)  removeRoot.SetActive(tab == Tab.Remove);

            // The avatar is only shown on the Profile tab.
            if (avatar != null)
            {
                avatar.gameObject.SetActive(tab == Tab.Profile);
            }

            // Each button gets its own selected flag, so the previously selected tab is reset in
            // the same call.
            ApplyTabVisual(profileTabButton, profileTabLabel, tab == Tab.Profile);
            ApplyTabVisual(statsTabButton,   statsTabLabel,   tab == Tab.Stats);
            ApplyTabVisual(removeTabButton,  removeTabLabel,  tab == Tab.Remove);
        }

        /// <summary>Apply selected/unselected visual (sprite + font colour) to one tab button.</summary>
        private void ApplyTabVisual(Button button, TextMeshProUGUI label, bool selected)
        {
            // The sprite swap needs both sprites and an Image on the button; otherwise only the
            // label changes.
            if (button != null && selectedTabSprite != null && unselectedTabSprite != null)
            {
                Image img = button.GetComponent<Image>();
                if (img != null)
                {
                    img.sprite = selected ? selectedTabSprite : unselectedTabSprite;
                }
            }
            if (label != null)
            {
                label.color = selected ? selectedTabTextColor : unselectedTabTextColor;
                // A null material for the target state leaves whatever material the label already
                // has.
                Material fontMat = selected ? selectedTabFontMaterial : unselectedTabFontMaterial;
                if (fontMat != null)
                {
                    label.fontSharedMaterial = fontMat;
                }
            }
        }

        private void ResetProfileFields()
        {
            // The ellipsis marks pending values. OnVanityStats and OnFullStats replace it with a
            // value or a dash.
            if (memberSinceLabel != null)    memberSinceLabel.text    = "…";
            if (lifetimeWinningsLabel != null) lifetimeWinningsLabel.text = "…";
            if (lifetimeHandsLabel != null)  lifetimeHandsLabel.text  = "…";
            if (itemsCollectedLabel != null) itemsCollectedLabel.text = "…";

            ShowLoadingSlots(pokerSlots);
            ShowLoadingSlots(blackjackSlots);
            ShowLoadingSlots(rouletteSlots);
        }

        // ---- Binding helpers ----

        // keys: column keys in StatsSlot-index order.
        private static void BindColumn(StatsSlot[] cells, List<StatSlot> modeList, string[] keys)
        {
            if (cells == null)
            {
                return;
            }

            // When two slots share a key, the later one overwrites the earlier one. Slots with a
            // null or empty key are dropped.
            Dictionary<string, StatSlot> index = new Dictionary<string, StatSlot>();
            if (modeList != null)
            {
                foreach (StatSlot slot in modeList)
                {
                    if (slot != null && !string.IsNullOrEmpty(slot.key))
                    {
                        index[slot.key] = slot;
                    }
                }
            }

            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] == null)
                {
                    continue;
                }

                // A cell is bound only when there is a key at its index and the list holds that
                // key; otherwise it is cleared. For example, five poker cells with four PokerKeys
                // leave the fifth cell cleared, and a list lacking poker_vpip clears the fourth.
                if (keys != null && i < keys.Length && index.TryGetValue(keys[i], out StatSlot slot))
                {
                    cells[i].Bind(slot, null);
                }
                else
                {
                    cells[i].Clear();
                }
            }
        }

        private static void ShowLoadingSlots(StatsSlot[] cells)
        {
            if (cells == null)
            {
                return;
            }
            foreach (StatsSlot cell in cells)
            {
                // Null entries in the array are skipped.
                cell?.ShowLoading();
            }
        }

        private static string ItemsDisplay(MyStatsData data)
        {
            if (data?.overall == null)
            {
                return "—";
            }
            // Returns the display value of the first slot keyed items_collected. If no such slot
            // exists, or its display value is empty, the result is a dash.
            foreach (StatSlot slot in data.overall)
            {
                if (slot != null && slot.key == "items_collected")
                {
                    return string.IsNullOrEmpty(slot.displayValue) ? "—" : slot.displayValue;
                }
            }
            return "—";
        }

        private static string FormatMemberSince(long days)
        {
            try
            {
                // Days are counted back from the current UTC time. Negative values are clamped to
                // 0 and show the current month. A count large enough to pass DateTime.MinValue
                // makes AddDays throw, and the catch turns that into a dash. The month
                // abbreviation follows the current culture before being upper-cased.
                DateTime joined = DateTime.UtcNow.AddDays(-System.Math.Max(0L, days));
                return joined.ToString("MMM yyyy").ToUpperInvariant();
            }
            catch
            {
                return "—";
            }
        }

        private void SetState(bool loading, bool error)
        {
            // Unlike the friends panel, this popup has no empty state, only loading and error.
            if (loadingRoot != null) loadingRoot.SetActive(loading);
            if (errorRoot != null)   errorRoot.SetActive(error);
        }

        private static void WireButton(Button button, UnityEngine.Events.UnityAction action)
        {
            // Unassigned buttons are skipped, so every button reference wired through this helper
            // is optional.
            if (button == null)
            {
                return;
            }
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(action);
        }
    }
}
