using System;
using System.Collections;
using System.Collections.Generic; // List<FriendRowTableView> in the Your Friends tab
using System.Globalization;
using LorlaVo.API;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Player Info ('bio') popup shown when a seat is tapped.
    /// Slides in from the LEFT edge as a panel. Contains:
    ///   - Common header: avatar + name
    ///   - Tab strip:  PROFILE | FRIENDS | PHRASES | EMOTES   and   X close
    ///   - Profile tab: human bio (Member Since / Lifetime Hands / Lifetime Winnings /
    ///     Biggest Pot Won + friends feature gate + Add Friend CTA) OR bot bio
    ///     (Member Since "NPC" + dynamic Play Style / Skill Level + Bio panel)
    ///   - FRIENDS tab: friends list with an "Invite to Table" CTA per row
    ///   - PHRASES / EMOTES tabs: "coming soon" placeholder
    /// </summary>
    public class PlayerInfoPopupController : MonoBehaviour
    {
        // --- Common header (visible on every tab) ------------------------------
        [Header("Common")]
        [SerializeField] private AvatarDisplayNode avatarDisplay;
        [SerializeField] private TextMeshProUGUI nameLabel;
        [SerializeField] private Button closeButton;
        [Tooltip("Full-screen transparent button behind the panel. Tapping anywhere outside the panel closes the popup.")]
        [SerializeField] private Button backgroundButton;

        // --- Slide animation ---------------------------------------------------
        [SerializeField] private float slideDuration = 0.25f;
        [Header("Slide animation")]
        [Tooltip("The content panel that slides in from the left edge. If null, this object's own RectTransform is used.")]
        [SerializeField] private RectTransform panelRect;
        [Tooltip("Extra px past the panel width so it fully clears the left edge while hidden.")]
        [SerializeField] private float slideHiddenMargin = 40f;

        // --- Tabs --------------------------------------------------------------
        [Header("Tabs")]
        [SerializeField] private Button profileTabButton;
        [SerializeField] private Button friendsTabButton;
        [SerializeField] private Button phrasesTabButton;
        [SerializeField] private Button emotesTabButton;
        [SerializeField] private GameObject profileRoot;
        [Tooltip("Single 'coming soon' panel shown for both PHRASES and EMOTES.")]
        [SerializeField] private GameObject comingSoonRoot;
        [SerializeField] private Sprite selectedTabSprite;
        [SerializeField] private Sprite unselectedTabSprite;

        /// <summary>Tabs available in the popup.</summary>
        private enum Tab { Profile, Friends, Phrases, Emotes }

        // --- Tab font colour -----------------------------------------------------
        [Header("Tab font colour")]
        [Tooltip("TMP labels for each tab button (for the font-colour swap). Optional.")]
        [SerializeField] private TextMeshProUGUI profileTabLabel;
        [SerializeField] private TextMeshProUGUI friendsTabLabel;
        [SerializeField] private TextMeshProUGUI phrasesTabLabel;
        [SerializeField] private TextMeshProUGUI emotesTabLabel;
        [SerializeField] private Color selectedTabTextColor = new Color32(255, 253, 238, 255);
        [SerializeField] private Color unselectedTabTextColor = new Color32(86, 162, 171, 255);
        [Tooltip("Optional. Font material applied to the selected tab's label (e.g. a glow/outline preset). Must belong to the label's font atlas.")]
        [SerializeField] private Material selectedTabFontMaterial;
        [Tooltip("Optional. Font material applied to unselected tab labels.")]
        [SerializeField] private Material unselectedTabFontMaterial;

        // --- Your Friends tab (invite to the current table) ---
        [Header("Your Friends tab (invite to your poker table)")]
        [SerializeField] private GameObject friendsRoot;
        [Tooltip("ScrollRect Content the friend rows are instantiated under.")]
        [SerializeField] private Transform friendsListContent;
        [SerializeField] private FriendRowTableView friendRowPrefab;
        [Tooltip("Optional: shown when the friends list is empty.")]
        [SerializeField] private GameObject friendsEmptyRoot;

        // --- Human profile fields ----------------------------------------------
        [Header("Human profile")]
        [SerializeField] private GameObject humanRoot;
        [SerializeField] private TextMeshProUGUI memberSinceValue;
        [SerializeField] private TextMeshProUGUI lifetimeHandsValue;
        [SerializeField] private TextMeshProUGUI lifetimeWinningsValue;
        [SerializeField] private TextMeshProUGUI biggestPotValue;
        // Row titles — relabeled when the popup opens from an SNG table (the rows
        // then carry SNG stats, not cash-poker stats).
        [Header("Row titles (relabeled in SNG context)")]
        [Tooltip("Row 2 title — 'Lifetime Hands' (cash) / 'SNGs Played' (SNG).")]
        [SerializeField] private TextMeshProUGUI lifetimeHandsTitle;
        [Tooltip("Row 3 title — 'Lifetime Winnings' (cash) / 'SNG Winnings' (SNG).")]
        [SerializeField] private TextMeshProUGUI lifetimeWinningsTitle;
        [Tooltip("Row 4 title — 'Biggest Pot Won' (cash) / 'Highest Multiplier' (SNG).")]
        [SerializeField] private TextMeshProUGUI biggestPotTitle;
        [Space(4)]
        [Tooltip("The 'Friend Status' caption label. Wire it so the friends-feature gate can hide it too.")]
        [SerializeField] private GameObject friendStatusTitle;
        [SerializeField] private TextMeshProUGUI friendStatusValue;
        [SerializeField] private Button addFriendButton;

        [Header("Feature flags")]
        [Tooltip("Friends feature is not released yet. While false, the friend-status row and " +
                 "Add Friend button stay hidden on the human profile. Flip on at launch.")]
        [SerializeField] private bool friendsFeatureEnabled = false;

        // --- Bot profile fields ------------------------------------------------
        [Header("Bot profile")]
        [SerializeField] private GameObject botRoot;
        [SerializeField] private TextMeshProUGUI botMemberSinceValue;
        [SerializeField] private TextMeshProUGUI botPlayStyleValue;
        [SerializeField] private TextMeshProUGUI botSkillValue;
        [SerializeField] private TextMeshProUGUI botBioValue;

        private StatsAPIClient statsClient;
        // Friends client (created from APIConfig in Awake) powering the
        // "Your Friends" tab.
        private FriendsAPIClient friendsClient;
        private BotProfileSO botProfile;
        private bool friendsLoading;
        // When true, the human profile loads SNG stats instead of cash-poker stats.
        private bool sngMode;
        // Owned player id of the seat currently shown — guards against a stats response
        // arriving after the popup was retargeted to a different seat.
        private string currentPlayerId;
        private bool isBotOpen;

        private Vector2 shownPosition;       // where the panel rests when visible
        private Coroutine slideRoutine;      // tracks the in-flight open/close slide
        private bool isShown;                // popup is fully visible & finished opening

        private void Awake()
        {
            // Falling back to this object's RectTransform means the whole popup, including the
            // background button, slides.
            if (panelRect == null)
                panelRect = transform as RectTransform;

            // Resting (visible) position; hidden position is derived from it on open.
            if (panelRect != null)
                shownPosition = panelRect.anchoredPosition;

            if (closeButton != null)
                closeButton.onClick.AddListener(Close);
            if (backgroundButton != null)
                backgroundButton.onClick.AddListener(Close);

            if (addFriendButton != null)
                addFriendButton.onClick.AddListener(OnAddFriendClicked);

            if (profileTabButton != null)
                profileTabButton.onClick.AddListener(() => ShowTab(Tab.Profile));
            if (friendsTabButton != null)
                friendsTabButton.onClick.AddListener(() => ShowTab(Tab.Friends));
            if (phrasesTabButton != null)
                phrasesTabButton.onClick.AddListener(() => ShowTab(Tab.Phrases));
            if (emotesTabButton != null)
                emotesTabButton.onClick.AddListener(() => ShowTab(Tab.Emotes));

            // Friends client for the "Your Friends" tab.
            var cfg = Resources.Load<APIConfig>("APIConfig");
            if (cfg != null)
                friendsClient = new FriendsAPIClient(cfg);
        }

        private void OnDestroy()
        {
            // Removing the listeners here mirrors the AddListener calls in Awake.
            if (closeButton != null)
                closeButton.onClick.RemoveAllListeners();
            if (backgroundButton != null)
                backgroundButton.onClick.RemoveAllListeners();
            if (addFriendButton != null)
                addFriendButton.onClick.RemoveAllListeners();
            if (profileTabButton != null)
                profileTabButton.onClick.RemoveAllListeners();
            if (friendsTabButton != null)
                friendsTabButton.onClick.RemoveAllListeners();
            if (phrasesTabButton != null)
                phrasesTabButton.onClick.RemoveAllListeners();
            if (emotesTabButton != null)
                emotesTabButton.onClick.RemoveAllListeners();
        }

        /// <summary>Injects the stats client and bot profile after instantiation.</summary>
        public void Initialize(StatsAPIClient client, BotProfileSO profile, bool sngStats = false)
        {
            // Call this once, before the first Open, because Awake does not set these values.
            statsClient = client;
            botProfile = profile;
            sngMode = sngStats;

            // The Friends tab is scoped to cash poker: there is no table to
            // invite to from an SNG table, so the tab button is hidden there.
            if (friendsTabButton != null)
                friendsTabButton.gameObject.SetActive(!sngMode);
        }

        /// <summary>
        /// Populates and slides the popup open for the given seat.
        /// Does nothing for a null or unoccupied seat.
        /// </summary>
        public void Open(PlayerSeatState seat)
        {
            if (seat == null || seat.IsOccupied == false)
                return;

            gameObject.SetActive(true);

            // This is recorded before populating, because the stats callbacks read it to drop
            // human stats that land after a bot seat was opened.
            isBotOpen = seat.isBot;

            // Seat-popup opened; cash vs sng follows sngMode.
            AmplitudeManager.Instance?.TrackSeatPopupOpened(
                sngMode ? "sng" : "poker",
                seat.isBot ? "bot" : "human");

            if (avatarDisplay != null && seat.avatarData != null)
                avatarDisplay.LoadAvatarFromData(seat.avatarData);

            // Always land on the PROFILE tab when (re)opening — and refresh the per-player
            // content so the popup never shows stale stats from a previously-tapped seat.
            ShowTab(Tab.Profile);
            if (seat.isBot)
                PopulateBot(seat);
            else
                PopulateHuman(seat);

            // Any running open or close slide is stopped first, so two coroutines never write to
            // anchoredPosition at the same time.
            if (slideRoutine != null)
                StopCoroutine(slideRoutine);

            // A repeat tap while the panel is fully shown only refreshes its content. It does not
            // replay the slide from off-screen.
            if (isShown)
            {
                // Already visible: just guarantee it's in the resting position.
                if (panelRect != null)
                    panelRect.anchoredPosition = shownPosition;
            }
            else
            {
                slideRoutine = StartCoroutine(SlideIn());
            }
        }

        /// <summary>Slides the popup off-screen (left) and deactivates the GameObject.</summary>
        public void Close()
        {
            // An already-hidden popup returns here, so no coroutine is started on an inactive
            // object, which Unity would refuse.
            if (gameObject.activeSelf == false)
                return;

            // Clearing the id makes any stats response still in flight fail the playerId check in
            // OnPlayerStats and OnPlayerSngStats.
            currentPlayerId = null;
            ClearFriendRows(); // don't carry friend rows into the next seat tap

            if (slideRoutine != null)
                StopCoroutine(slideRoutine);

            slideRoutine = StartCoroutine(SlideOutAndDeactivate());
        }

        // ================= Slide animation =================

        private IEnumerator SlideIn()
        {
            if (panelRect != null)
            {
                // The panel is snapped to the hidden spot before the first frame, so it never
                // flashes at its resting place while the slide starts.
                Vector2 hidden = GetHiddenPosition();
                panelRect.anchoredPosition = hidden;
                yield return Slide(hidden, shownPosition, slideDuration);
                // The last Lerp step can stop just short of the end, so the final position is set
                // exactly.
                panelRect.anchoredPosition = shownPosition; // settle exactly
            }

            isShown = true;
            slideRoutine = null;
        }

        private IEnumerator SlideOutAndDeactivate()
        {
            // This is cleared before the slide starts, so an Open during the close-out restarts a
            // full SlideIn instead of snapping into place.
            isShown = false;

            if (panelRect != null)
            {
                Vector2 hidden = GetHiddenPosition();
                yield return Slide(panelRect.anchoredPosition, hidden, slideDuration);
                // This is set exactly before deactivating, so the next SlideIn starts from a clean
                // hidden spot even if the last frame fell short.
                panelRect.anchoredPosition = hidden; // settle exactly off-screen
            }

            slideRoutine = null;
            // Deactivation comes last. A stopped coroutine never gets here, so an Open during the
            // slide-out keeps the object active.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Position the panel rests at when fully hidden — fully off the LEFT edge.
        /// Derived from the panel's resting (shown) position plus its current width, so it
        /// always clears the screen's left side regardless of the visible layout. Shared by
        /// the open and close slides so they mirror each other.
        /// </summary>
        private Vector2 GetHiddenPosition()
        {
            // The hidden offset is the panel width plus the distance of the resting x from the
            // anchor plus the margin, so the panel's right edge ends up left of the anchor.
            // Example: width 600, shownPosition.x 20, margin 40 gives a distance of 660 and a
            // hidden x of -640.
            float distance = panelRect.rect.width + Mathf.Abs(shownPosition.x) + slideHiddenMargin;
            return new Vector2(shownPosition.x - distance, shownPosition.y);
        }

        private IEnumerator Slide(Vector2 from, Vector2 to, float duration)
        {
            // A zero or negative duration would divide by zero below, so the panel jumps straight
            // to the target.
            if (duration <= 0f)
            {
                if (panelRect != null)
                    panelRect.anchoredPosition = to;
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamp01 stops a large frame delta from overshooting past the target. Without it,
                // t could go above 1 and the panel would pass its resting spot.
                float t = Mathf.Clamp01(elapsed / duration);
                // Ease-out so it decelerates into place.
                float eased = 1f - (1f - t) * (1f - t);

                if (panelRect != null)
                    panelRect.anchoredPosition = Vector2.Lerp(from, to, eased);

                yield return null;
            }
        }

        // ================= Human profile =================

        private void PopulateHuman(PlayerSeatState seat)
        {
            if (humanRoot != null) humanRoot.SetActive(true);
            if (botRoot != null)   botRoot.SetActive(false);

            if (nameLabel != null)
                nameLabel.text = seat.playerName ?? "Player";

            // The id is stored before any request goes out, because the callbacks compare against
            // it to ignore responses for an earlier seat.
            currentPlayerId = seat.playerId;

            // Clear any stale stats from a previously-tapped seat while we refetch.
            SetText(memberSinceValue, "…");
            SetText(lifetimeHandsValue, "…");
            SetText(lifetimeWinningsValue, "…");
            SetText(biggestPotValue, "…");

            // For the local player the friend row is always hidden, whatever the feature flag
            // says.
            if (IsLocalPlayer(seat))
                SetFriendsUIActive(false); // can't friend yourself
            else
                RefreshFriendStatus(seat.playerId);

            // With no stats client the rows keep showing the "…" placeholders.
            if (statsClient == null)
            {
                Log.W("[PlayerInfoPopup] No stats client — human stats cannot be fetched.");
                return;
            }

            // Same row layout, different data: in SNG context the rows carry SNG
            // stats, not cash-poker stats.
            if (sngMode)
            {
                // Titles are set to the SNG wording only. Nothing here sets them back, so cash
                // wording relies on the prefab's own text, which matches because sngMode is fixed
                // once per instance.
                ApplySngRowLabels();
                // The callback captures this seat's id, not currentPlayerId, so the guard can tell
                // a stale reply apart from a current one.
                statsClient.GetPlayerSngStats(
                    seat.playerId,
                    data => OnPlayerSngStats(seat.playerId, data));
                return;
            }

            statsClient.GetPlayerStats(
                seat.playerId,
                data => OnPlayerStats(seat.playerId, data));
        }

        private void OnPlayerStats(string playerId, PlayerStatsData data)
        {
            // Ignore a stale response if the popup moved on to another seat.
            if (isBotOpen || currentPlayerId != playerId)
                return;

            if (data == null)
            {
                SetText(memberSinceValue, "—");
                SetText(lifetimeHandsValue, "—");
                SetText(lifetimeWinningsValue, "—");
                SetText(biggestPotValue, "—");
                return;
            }

            SetText(memberSinceValue, FormatMemberSince(data.memberSinceDays));
            SetText(lifetimeHandsValue, UtilitiesManager.FormatNumberCompact(data.lifetimeHands));
            SetText(lifetimeWinningsValue, UtilitiesManager.FormatNumberCompact(data.lifetimeWinnings));
            SetText(biggestPotValue, UtilitiesManager.FormatNumberCompact(data.biggestPot));
        }

        /// <summary>
        /// Backend returns days-since-signup. Convert to an upper-case "MMM YYYY"
        /// date counted back from today's UTC date.
        /// </summary>
        private static string FormatMemberSince(long daysAgo)
        {
            // Negative day counts are clamped to zero, so a bad value shows the current month
            // instead of a future date. Example: 45 days back from 10 March gives "JAN" of that
            // year.
            DateTime joined = DateTime.UtcNow.Date.AddDays(-Math.Max(0L, daysAgo));
            // InvariantCulture keeps the month abbreviation in English on every device locale.
            return joined.ToString("MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
        }

        private void OnPlayerSngStats(string playerId, PlayerSngStatsData data)
        {
            // Same stale-response guard as the cash humans.
            if (isBotOpen || currentPlayerId != playerId)
                return;

            if (data == null)
            {
                SetText(memberSinceValue, "—");
                SetText(lifetimeHandsValue, "—");
                SetText(lifetimeWinningsValue, "—");
                SetText(biggestPotValue, "—");
                return;
            }

            SetText(memberSinceValue, FormatMemberSince(data.memberSinceDays));
            SetText(lifetimeHandsValue, UtilitiesManager.FormatNumberCompact(data.sngPlayed));
            SetText(lifetimeWinningsValue, UtilitiesManager.FormatNumberCompact(data.sngWinnings));
            SetText(biggestPotValue, FormatMultiplier(data.highestMultiplier));
        }

        /// <summary>Relabel the shared stat rows for SNG: the same three rows now
        /// mean SNGs played / SNG winnings / highest multiplier.</summary>
        private void ApplySngRowLabels()
        {
            SetText(lifetimeHandsTitle, "SNGs Played");
            SetText(lifetimeWinningsTitle, "SNG Winnings");
            SetText(biggestPotTitle, "Highest Multiplier");
        }

        /// <summary>"2.41×" style; "—" when no multiplier is available.</summary>
        private static string FormatMultiplier(double? multiplier)
        {
            if (multiplier == null) return "—";
            // "0.##" drops trailing zeros: 2.0 shows as "2×" and 2.414 as "2.41×".
            return multiplier.Value.ToString("0.##", CultureInfo.InvariantCulture) + "×";
        }

        /// <summary>
        /// Applies the friends-feature gate. While <see cref="friendsFeatureEnabled"/> is
        /// off the friend-status row stays hidden; when on, it shows "Not Friends".
        /// </summary>
        private void RefreshFriendStatus(string playerId)
        {
            if (!friendsFeatureEnabled)
            {
                SetFriendsUIActive(false);
                return;
            }

            SetFriendsUIActive(true);
            // Every open resets the row to "Not Friends" with an enabled button, so a "Request
            // Sent" state does not carry over from a previous seat.
            SetText(friendStatusValue, "Not Friends");
            if (addFriendButton != null) addFriendButton.interactable = true;
        }

        /// <summary>Shows/hides the whole friend-status row + Add Friend CTA.</summary>
        private void SetFriendsUIActive(bool active)
        {
            if (friendStatusTitle != null) friendStatusTitle.SetActive(active);
            if (friendStatusValue != null) friendStatusValue.gameObject.SetActive(active);
            if (addFriendButton != null)   addFriendButton.gameObject.SetActive(active);
        }

        /// <summary>
        /// True when the tapped seat is the local player: the seat's player id is
        /// compared against the signed-in user's id.
        /// </summary>
        private static bool IsLocalPlayer(PlayerSeatState seat)
        {
            var player = PlayerDataManager.Instance;
            // A UserId of 0 or an empty seat id counts as "not local", so the friend row is shown
            // instead of being wrongly hidden.
            if (player == null || player.UserId == 0 || string.IsNullOrEmpty(seat.playerId))
                return false;

            // The numeric user id is compared as text, so this matches only if the seat id uses
            // the same plain decimal form.
            return seat.playerId == player.UserId.ToString();
        }

        private void OnAddFriendClicked()
        {
            // Visual-only: marks the request as sent locally.
            // Amplitude — target id was cached when this popup opened.
            AmplitudeManager.Instance?.TrackAddFriendClicked(currentPlayerId);
            SetText(friendStatusValue, "Request Sent");
            // The button is disabled so repeated taps do not fire the tracking event again.
            if (addFriendButton != null) addFriendButton.interactable = false;
        }

        // ================= Bot profile =================

        private void PopulateBot(PlayerSeatState seat)
        {
            if (humanRoot != null) humanRoot.SetActive(false);
            if (botRoot != null)   botRoot.SetActive(true);

            string characterName = botProfile != null
                ? botProfile.GetCharacterName(seat.characterId)
                : null;

            if (nameLabel != null)
                nameLabel.text = string.IsNullOrEmpty(characterName) ? (seat.playerName ?? "House Player") : characterName;

            SetText(botMemberSinceValue, "NPC");

            if (botProfile != null)
            {
                SetText(botPlayStyleValue, botProfile.GetPlayStyleLabel(seat.playStyle));

                float score = botProfile.GetSkillScore(seat.skillLevel);
                // One decimal place. For example, a score of 7.25 out of 10 shows as "7.2 / 10" or
                // "7.3 / 10", depending on rounding. Note that string.Format here uses the current
                // culture, so the decimal separator can vary.
                SetText(botSkillValue, string.Format("{0:0.0} / {1}", score, botProfile.SkillOutOf));

                SetText(botBioValue, botProfile.GetBio(seat.characterId));
            }
            else
            {
                Log.W("[PlayerInfoPopup] No BotProfileSO assigned — bot details unavailable.");
                SetText(botPlayStyleValue, "—");
                SetText(botSkillValue, "—");
                // The bio is blanked instead of set to "—", so the bio panel shows empty.
                SetText(botBioValue, string.Empty);
            }
        }

        // ================= Tabs (Profile | Friends | Phrases | Emotes) =================

        private void ShowTab(Tab tab)
        {
            if (profileRoot != null)
                profileRoot.SetActive(tab == Tab.Profile);

            // The friends list has its own root.
            if (friendsRoot != null)
                friendsRoot.SetActive(tab == Tab.Friends);

            if (comingSoonRoot != null)
                comingSoonRoot.SetActive(tab == Tab.Phrases || tab == Tab.Emotes);

            // The header (avatar + name) only belongs on the Profile/Phrases/Emotes tabs —
            // the FRIENDS tab is the friend list, so it hides the player identity block.
            if (avatarDisplay != null)
                avatarDisplay.gameObject.SetActive(tab != Tab.Friends);
            if (nameLabel != null)
                nameLabel.gameObject.SetActive(tab != Tab.Friends);

            ApplyTabVisual(profileTabButton, profileTabLabel, tab == Tab.Profile);
            ApplyTabVisual(friendsTabButton, friendsTabLabel, tab == Tab.Friends);
            ApplyTabVisual(phrasesTabButton, phrasesTabLabel, tab == Tab.Phrases);
            ApplyTabVisual(emotesTabButton, emotesTabLabel, tab == Tab.Emotes);

            // Every entry to the Friends tab refetches the list. Nothing is cached between visits.
            if (tab == Tab.Friends)
                LoadFriends();
        }

        private void ApplyTabVisual(Button button, TextMeshProUGUI label, bool selected)
        {
            // The sprite swap needs both sprites. If either is missing, the backgrounds are left
            // as they are.
            if (button != null && selectedTabSprite != null && unselectedTabSprite != null)
            {
                Image bg = button.GetComponent<Image>();
                if (bg != null)
                    bg.sprite = selected ? selectedTabSprite : unselectedTabSprite;
            }

            if (label != null)
            {
                label.color = selected ? selectedTabTextColor : unselectedTabTextColor;

                // Swap the font material alongside the colour for a glow/outline tell.
                Material mat = selected ? selectedTabFontMaterial : unselectedTabFontMaterial;
                // A null material leaves the label's current material in place instead of clearing
                // it.
                if (mat != null)
                    label.fontSharedMaterial = mat;
            }
        }

        // --- The "Your Friends" tab (invite to the current table) ---

        /// <summary>Server table id of the table this popup was opened from, or null
        /// in SNG context (the feature is cash-only).</summary>
        private string CurrentInviteTableId => sngMode
            ? null
            : PokerSceneController.Instance?.GetCurrentServerTableId();

        /// <summary>
        /// Fetches the friends list and shows one row per friend with an
        /// "Invite to Table" CTA. Row CTAs enable only while a current table id exists.
        /// </summary>
        private void LoadFriends()
        {
            // Rows are cleared even when the load is skipped below, so the tab never shows rows
            // from an earlier fetch.
            ClearFriendRows();

            if (friendsClient == null || friendRowPrefab == null || friendsListContent == null)
            {
                Log.W("[PlayerInfoPopup] Friends tab not fully configured — cannot load.");
                return;
            }

            // Don't stack duplicate GETs on rapid tab re-entry.
            if (friendsLoading)
                return;

            friendsLoading = true;
            friendsClient.GetFriends(list =>
            {
                // The loading flag is reset before the stale check, so a dropped reply still
                // allows the next fetch.
                friendsLoading = false;

                // Ignore a stale response if the popup closed or moved to another tab.
                if (!gameObject.activeSelf || friendsRoot == null || friendsRoot.activeSelf == false)
                    return;

                // Cleared again because Close or another LoadFriends may have changed the rows
                // while the request was pending.
                ClearFriendRows();

                // The table id is read once for all rows. A null or empty id, which is always the
                // case in SNG, disables every Invite button.
                bool inTable = !string.IsNullOrEmpty(CurrentInviteTableId);
                int count = list?.Count ?? 0;
                // A null list is treated like an empty one: the empty-state panel shows and no
                // rows are built.
                if (friendsEmptyRoot != null)
                    friendsEmptyRoot.SetActive(count == 0);

                if (list == null)
                    return;

                foreach (FriendEntry entry in list)
                {
                    FriendRowTableView row = Instantiate(friendRowPrefab, friendsListContent);
                    // The row is captured so a failed invite resets only the row that sent it.
                    FriendRowTableView captured = row; // ref for failure reset
                    row.Bind(entry, f => OnInviteFriend(f, captured), inTable);
                    friendRows.Add(row);
                }
            });
        }

        /// <summary>
        /// Per-row "Invite to Table" scoped to the table this popup was opened from.
        /// A failed send resets the row's CTA.
        /// </summary>
        private void OnInviteFriend(FriendEntry friend, FriendRowTableView row)
        {
            // The table id is read again at tap time, so an invite goes to the table current at
            // that moment, not the one from when the list loaded.
            string tableId = CurrentInviteTableId;
            if (friendsClient == null || friend == null || string.IsNullOrEmpty(tableId))
                return;

            friendsClient.InviteToPokerTable(friend.id, tableId, ok =>
            {
                if (ok)
                {
                    // Amplitude — success path only; a failed send resets
                    // the CTA and is not a sent invite.
                    AmplitudeManager.Instance?.TrackFriendInviteSent(friend.id);
                    return;
                }

                // The row may already be destroyed by a refresh or by Close. Unity's null check
                // covers that.
                if (row != null)
                    row.ResetInvite();
            });
        }

        private void ClearFriendRows()
        {
            // Rows destroyed by Unity some other way compare equal to null and are skipped.
            foreach (FriendRowTableView row in friendRows)
            {
                if (row != null)
                    Destroy(row.gameObject);
            }
            friendRows.Clear();

            if (friendsEmptyRoot != null)
                friendsEmptyRoot.SetActive(false);
        }

        /// <summary>
        /// Rows are owned by this list. Every row LoadFriends creates is added here so
        /// ClearFriendRows can destroy it.
        /// </summary>
        private readonly List<FriendRowTableView> friendRows = new List<FriendRowTableView>();

        private static void SetText(TextMeshProUGUI label, string value)
        {
            if (label != null)
                label.text = value;
        }
    }
}
