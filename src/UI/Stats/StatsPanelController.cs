/*
 * Shows the player's personal stats as four tabs over a fixed grid of stat boxes, all filled from
 * one payload. Awake restores the last viewed tab and creates the API client. OnEnable either
 * redraws from the cached payload or starts a fetch, and OnStatsReceived stores the result and
 * draws it. Tab switches only re-render from that cache, while Refresh drops the cache and fetches
 * again. isFetching keeps at most one request in flight, and the loading and error roots reflect
 * the current fetch.
 */
using System;
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Stats
{
    /// <summary>
    /// Controller for the personal stats panel: a tab bar switching between Poker /
    /// Blackjack / Roulette / Overall, with a 2×3 grid of stat boxes for the selected tab.
    ///
    /// Driven by GET /stats (PersonalStatsService.getMyStats): one payload carries all four
    /// tabs, each a fixed 6-slot list. The backend owns the stat catalog and display strings
    /// (StatSlot.displayValue/displayAverage); this script binds them to the fixed 6-slot grid
    /// and switches tabs fully locally. Draw-only: data is fetched once per open (cache → draw
    /// → fetch → update), Refresh() forces a re-fetch. No validator exists for /stats.
    ///
    /// Scene wiring (StatsPanel prefab — program-run code, builds prefab variants):
    ///   - Poker/Blackjack/Roulette/Overall tab buttons: radio_button_selected/
    ///     radio_button_unselected on the buttons, font_color_selected/unselected on the labels.
    ///   - Title label: header_text — e.g. "YOUR POKER STATS" ({0} = selected tab name).
    ///   - Slots: exactly 6 StatsSlot, row-major 2×3 (top row first).
    ///   - Icons: register each stat's key→sprite in statIcons (keys live in the backend's
    ///     StatsCatalog); keys without an entry simply show no icon.
    ///   - Loading/error roots (optional): loading_text, error_message + error_retry_button.
    /// </summary>
    public class StatsPanelController : MonoBehaviour
    {
        [Header("Tab Buttons (radio)")]
        [SerializeField] private Button pokerTabButton;
        [SerializeField] private Button blackjackTabButton;
        [SerializeField] private Button rouletteTabButton;
        [SerializeField] private Button overallTabButton;

        [Header("Tab Button Visuals")]
        [SerializeField] private Sprite selectedTabSprite;
        [SerializeField] private Sprite unselectedTabSprite;

        [Header("Tab Button Labels (font color + material)")]
        [SerializeField] private TextMeshProUGUI pokerTabLabel;
        [SerializeField] private TextMeshProUGUI blackjackTabLabel;
        [SerializeField] private TextMeshProUGUI rouletteTabLabel;
        [SerializeField] private TextMeshProUGUI overallTabLabel;
        [Tooltip("Optional. Font material applied to the selected tab's label (e.g. a glow/outline preset). " +
                 "Must belong to the label's font atlas.")]
        [SerializeField] private Material selectedTabFontMaterial;
        [Tooltip("Optional. Font material applied to unselected tab labels.")]
        [SerializeField] private Material unselectedTabFontMaterial;

        [Header("Title")]
        [Tooltip("e.g. \"YOUR POKER STATS\" — {0} is replaced by the tab name")]
        [SerializeField] private TextMeshProUGUI titleLabel;
        [SerializeField] private string titleFormat = "YOUR {0} STATS";

        [Header("Stat Icons (key -> sprite)")]
        [Tooltip("Optional. Maps a stat key (e.g. \"poker_vpip\") to its icon sprite. " +
                 "Missing keys hide the icon.")]
        [SerializeField] private StatIconEntry[] statIcons;

        [Header("Slots (exactly 6, the 2×3 grid)")]
        [SerializeField] private StatsSlot[] slots = new StatsSlot[6];

        [Header("State Roots (optional)")]
        [Tooltip("Shown while the first fetch is in flight.")]
        [SerializeField] private GameObject loadingRoot;
        [Tooltip("Shown with a retry button if the fetch fails.")]
        [SerializeField] private GameObject errorRoot;
        [SerializeField] private Button retryButton;

        [Header("Initial")]
        [SerializeField] private StatsTab initialTab = StatsTab.Poker;

        /// <summary>
        /// PlayerPrefs key holding the selected tab as its enum integer, so the panel reopens on
        /// that tab across sessions.
        /// </summary>
        private const string LAST_TAB_KEY = "LastStatsTab";

        public enum StatsTab
        {
            Poker,
            Blackjack,
            Roulette,
            Overall
        }

        [Serializable]
        private class StatIconEntry
        {
            public string key;
            public Sprite sprite;
        }

        /// <summary>
        /// Stays null when APIConfig is missing, which turns every Fetch into a no-op.
        /// </summary>
        private StatsAPIClient statsClient;
        /// <summary>
        /// Null until a fetch succeeds, and cleared again by Refresh. RenderCurrentTab draws
        /// nothing while it is null.
        /// </summary>
        private MyStatsData cachedStats;
        private Dictionary<string, Sprite> iconLookup;
        private StatsTab currentTab;
        /// <summary>
        /// True from Fetch until OnStatsReceived runs. It blocks duplicate requests from OnEnable,
        /// Refresh and the retry button.
        /// </summary>
        private bool isFetching;

        // ===== LIFECYCLE =====

        private void Awake()
        {
            // Built once here, so edits to statIcons after Awake are not seen by ResolveIcon.
            BuildIconLookup();

            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[StatsPanel] APIConfig not found in Resources — stats cannot be fetched.");
            }
            else
            {
                statsClient = new StatsAPIClient(config);
            }

            WireTab(pokerTabButton, StatsTab.Poker);
            WireTab(blackjackTabButton, StatsTab.Blackjack);
            WireTab(rouletteTabButton, StatsTab.Roulette);
            WireTab(overallTabButton, StatsTab.Overall);

            if (retryButton != null)
            {
                // Registered as a method-group delegate so OnDestroy can remove this same listener
                // with RemoveListener.
                retryButton.onClick.AddListener(Refresh);
            }

            // Default behavior per the task spec: land on the last viewed tab.
            currentTab = (StatsTab)PlayerPrefs.GetInt(LAST_TAB_KEY, (int)initialTab);
        }

        /// <summary>
        /// Tab visuals are set first so the selected tab shows correctly even while slots are still
        /// loading.
        /// </summary>
        private void OnEnable()
        {
            UpdateTabVisuals();

            if (cachedStats != null)
            {
                // Cache → draw. Fresh-ish for this open; Refresh()
                // (or a fresh panel instance) refetches.
                RenderCurrentTab();
            }
            else if (!isFetching)
            {
                // Only runs when there is no cache and no request in flight. A failed earlier
                // fetch leaves the cache null, so reopening the panel retries.
                Fetch();
            }

            // The tab name is lowercased for the event, for example "poker" or "overall".
            AmplitudeManager.Instance?.TrackStatsPanelViewed(currentTab.ToString().ToLowerInvariant());
        }

        private void OnDestroy()
        {
            UnwireTab(pokerTabButton, StatsTab.Poker);
            UnwireTab(blackjackTabButton, StatsTab.Blackjack);
            UnwireTab(rouletteTabButton, StatsTab.Roulette);
            UnwireTab(overallTabButton, StatsTab.Overall);

            if (retryButton != null)
            {
                retryButton.onClick.RemoveListener(Refresh);
            }
        }

        // ===== PUBLIC API =====

        /// <summary>Switch to a tab without refetching — data is already in the payload.</summary>
        public void ShowTab(StatsTab tab)
        {
            // Persists and redraws even when the tab is unchanged. The changed flag only
            // suppresses a duplicate analytics event.
            bool changed = currentTab != tab;
            currentTab = tab;
            PlayerPrefs.SetInt(LAST_TAB_KEY, (int)tab);

            UpdateTabVisuals();
            RenderCurrentTab();

            if (changed)
            {
                AmplitudeManager.Instance?.TrackStatsPanelViewed(tab.ToString().ToLowerInvariant());
            }
        }

        /// <summary>Force a re-fetch (a new panel instance also re-fetches on open).</summary>
        public void Refresh()
        {
            // Clearing first means OnEnable will not redraw stale data while the new request runs.
            // If a fetch is already in flight, Fetch returns early and that earlier request fills
            // the cache.
            cachedStats = null;
            Fetch();
        }

        // ===== FETCH =====

        private void Fetch()
        {
            if (statsClient == null || isFetching)
            {
                return;
            }

            isFetching = true;
            // The error root is hidden here so a retry after a failure shows only the loading
            // state.
            SetState(loading: true, error: false);
            ShowLoadingSlots();

            statsClient.GetMyStats(OnStatsReceived);
        }

        private void OnStatsReceived(MyStatsData data)
        {
            isFetching = false;

            // A null payload is treated as failure. The slots keep their "…" placeholders from
            // ShowLoadingSlots, and the cache stays null so the next open or retry fetches again.
            if (data == null)
            {
                SetState(loading: false, error: true);
                Log.W("[StatsPanel] Stats fetch failed — showing error/retry.");
                return;
            }

            cachedStats = data;
            SetState(loading: false, error: false);

            // If the panel was closed while the request ran, drawing is skipped. OnEnable draws
            // from the cache on the next open.
            if (isActiveAndEnabled)
            {
                RenderCurrentTab();
            }
        }

        // ===== BINDING =====

        private void RenderCurrentTab()
        {
            if (cachedStats == null)
            {
                return;
            }

            if (titleLabel != null)
            {
                // With the default format and the Poker tab this gives "YOUR POKER STATS", using
                // the enum name uppercased.
                titleLabel.text = string.Format(titleFormat, currentTab.ToString().ToUpperInvariant());
            }

            List<StatSlot> tabSlots = GetTab(currentTab);

            // Slot i binds to entry i of the tab list in row-major order. Entries past
            // slots.Length are ignored, and slots past the list's length are cleared.
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null)
                {
                    continue;
                }

                if (tabSlots != null && i < tabSlots.Count)
                {
                    StatSlot slot = tabSlots[i];
                    // A null entry in the list is passed through, and StatsSlot.Bind clears the
                    // box for it. Its key then resolves to no icon.
                    slots[i].Bind(slot, ResolveIcon(slot?.key));
                }
                else
                {
                    slots[i].Clear();
                }
            }
        }

        private List<StatSlot> GetTab(StatsTab tab)
        {
            switch (tab)
            {
                case StatsTab.Poker: return cachedStats.poker;
                case StatsTab.Blackjack: return cachedStats.blackjack;
                case StatsTab.Roulette: return cachedStats.roulette;
                case StatsTab.Overall: return cachedStats.overall;
                // Unreachable for the four defined tabs. Any other enum value falls back to the
                // poker list.
                default: return cachedStats.poker;
            }
        }

        private void ShowLoadingSlots()
        {
            foreach (StatsSlot slot in slots)
            {
                if (slot != null)
                {
                    slot.ShowLoading();
                }
            }
        }

        // ===== TAB BUTTONS =====

        private void WireTab(Button button, StatsTab tab)
        {
            if (button == null)
            {
                return;
            }

            // Disables Unity's built-in color or sprite transition so ApplyTabVisual alone decides
            // how the tab looks.
            button.transition = Selectable.Transition.None;
            // The lambda captures this button's own tab value, so each button selects its fixed
            // tab.
            button.onClick.AddListener(() => ShowTab(tab));
        }

        private void UnwireTab(Button button, StatsTab tab)
        {
            if (button != null)
            {
                // Clears every listener on the button, not only the one WireTab added.
                button.onClick.RemoveAllListeners();
            }
        }

        private void UpdateTabVisuals()
        {
            ApplyTabVisual(pokerTabButton, pokerTabLabel, currentTab == StatsTab.Poker);
            ApplyTabVisual(blackjackTabButton, blackjackTabLabel, currentTab == StatsTab.Blackjack);
            ApplyTabVisual(rouletteTabButton, rouletteTabLabel, currentTab == StatsTab.Roulette);
            ApplyTabVisual(overallTabButton, overallTabLabel, currentTab == StatsTab.Overall);
        }

        private void ApplyTabVisual(Button button, TextMeshProUGUI label, bool selected)
        {
            // The background sprite is swapped only when both sprites are assigned. Otherwise the
            // button keeps whatever image it has.
            if (button != null && selectedTabSprite != null && unselectedTabSprite != null)
            {
                Image image = button.GetComponent<Image>();
                if (image != null)
                {
                    image.sprite = selected ? selectedTabSprite : unselectedTabSprite;
                }
            }

            if (label != null)
            {
                // The label colors are fixed here rather than serialized: cream for the selected
                // tab, black for unselected ones.
                label.color = selected
                    ? new Color32(0xFF, 0xFD, 0xEE, 0xFF)  // font_color_selected
                    : new Color32(0x00, 0x00, 0x00, 0xFF); // font_color_unselected

                Material fontMaterial = selected ? selectedTabFontMaterial : unselectedTabFontMaterial;
                // An unassigned material leaves the label's current material in place. Assigning
                // only one of the two therefore lets that material stick after the tab is
                // deselected.
                if (fontMaterial != null)
                {
                    label.fontSharedMaterial = fontMaterial;
                }
            }
        }

        // ===== STATE / ICONS =====

        private void SetState(bool loading, bool error)
        {
            if (loadingRoot != null)
            {
                // Each root is independent and optional. A missing root is simply skipped.
                loadingRoot.SetActive(loading);
            }
            if (errorRoot != null)
            {
                errorRoot.SetActive(error);
            }
        }

        private void BuildIconLookup()
        {
            iconLookup = new Dictionary<string, Sprite>();
            if (statIcons == null)
            {
                return;
            }

            foreach (StatIconEntry entry in statIcons)
            {
                // Entries with an empty key or no sprite are skipped. For a duplicate key, the
                // later entry overwrites the earlier one.
                if (entry != null && !string.IsNullOrEmpty(entry.key) && entry.sprite != null)
                {
                    iconLookup[entry.key] = entry.sprite;
                }
            }
        }

        private Sprite ResolveIcon(string key)
        {
            if (string.IsNullOrEmpty(key) || iconLookup == null)
            {
                return null;
            }

            // An unknown key returns null, which StatsSlot treats as "hide the icon".
            return iconLookup.TryGetValue(key, out Sprite sprite) ? sprite : null;
        }
    }
}
