/*
 * Drives a lobby hub that switches between a games view and a social view, where the social view
 * has three mutually exclusive sub-tabs, and slides a row of view buttons open or closed. Awake
 * wires button clicks and records the authored rest positions; Start then applies the initial
 * state, including the social tab saved in PlayerPrefs. Each selection change updates the
 * current-view or current-tab field and then re-applies panel activation and button visuals from
 * that field. Expand and collapse share one coroutine slot, so a new toggle stops any running
 * animation and continues from wherever the elements currently are.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.UI.Stats
{
    public class MainHubViewController : MonoBehaviour
    {
        public enum ViewType
        {
            Games,
            Social
        }

        public enum SocialTab
        {
            Stats,
            Friends,
            Search
        }

        [Header("Top-level view buttons (radio)")]
        [SerializeField] private Button gamesButton;
        [SerializeField] private Button socialButton;

        [Header("Top-level roots")]
        [Tooltip("Parent of the existing game-panel UI (poker/table games/promotions). Left untouched.")]
        [SerializeField] private GameObject gamesRoot;
        [Tooltip("Parent of the SOCIAL sub-views (stats + friends).")]
        [SerializeField] private GameObject socialRoot;

        [Header("Social sub-tab buttons (radio)")]
        [SerializeField] private Button statsButton;
        [SerializeField] private Button friendsButton;
        [SerializeField] private Button searchButton;

        [Header("Social sub-roots")]
        [SerializeField] private GameObject statsPanelRoot;
        [SerializeField] private GameObject friendsPanelRoot;
        [Tooltip("Root of the SEARCH panel (search-for-a-user UI).")]
        [SerializeField] private GameObject searchPanelRoot;

        [Header("GAMES / SOCIAL button visuals (radio sprite-swap)")]
        [SerializeField] private Sprite selectedSprite;
        [SerializeField] private Sprite unselectedSprite;

        [Header("GAMES / SOCIAL button labels (font swap, mirrors game-category buttons)")]
        [SerializeField] private TextMeshProUGUI gamesLabel;
        [SerializeField] private TextMeshProUGUI socialLabel;
        [SerializeField] private TMP_FontAsset selectedFont;
        [SerializeField] private Material selectedFontMaterial;
        [SerializeField] private TMP_FontAsset unselectedFont;

        [Header("STATS / FRIENDS sub-tab visuals (separate from GAMES / SOCIAL)")]
        [Tooltip("Sprites for the STATS/FRIENDS buttons. If left empty, they fall back to the GAMES/SOCIAL sprites above.")]
        [SerializeField] private Sprite socialTabSelectedSprite;
        [SerializeField] private Sprite socialTabUnselectedSprite;
        [SerializeField] private TextMeshProUGUI statsLabel;
        [SerializeField] private TextMeshProUGUI friendsLabel;
        [SerializeField] private TextMeshProUGUI searchLabel;
        [SerializeField] private Color socialTabSelectedColor = new Color32(255, 253, 238, 255);
        [SerializeField] private Color socialTabUnselectedColor = new Color32(86, 162, 171, 255);
        [SerializeField] private TMP_FontAsset socialTabSelectedFont;
        [SerializeField] private Material socialTabSelectedFontMaterial;
        [SerializeField] private TMP_FontAsset socialTabUnselectedFont;

        [Header("SEARCH tab font colour (its own pair; black when unselected)")]
        [Tooltip("SEARCH tab label colour when selected.")]
        [SerializeField] private Color searchTabSelectedColor = new Color32(255, 253, 238, 255);
        [Tooltip("SEARCH tab label colour when NOT selected (black).")]
        [SerializeField] private Color searchTabUnselectedColor = Color.black;

        [Header("Collapse / expand (View toggle)")]
        [Tooltip("The View button (with its arrow). Clicking it toggles the GAMES/SOCIAL row open/closed.")]
        [SerializeField] private Button viewToggleButton;
        [Tooltip("The arrow button (the ViewToggleButton child of the View button). Wired to the same open/close toggle so the user can collapse/expand by pressing either button.")]
        [SerializeField] private Button arrowToggleButton;
        [Tooltip("Container holding ONLY the GAMES + SOCIAL buttons. Shown when expanded, hidden when collapsed. The View button and arrow live OUTSIDE this so they stay visible.")]
        [SerializeField] private GameObject navButtonsContainer;
        [Tooltip("Optional. If set, the container fades in/out instead of snapping. Add a CanvasGroup to navButtonsContainer and assign it here.")]
        [SerializeField] private CanvasGroup navCanvasGroup;
        [Tooltip("The arrow RectTransform. Author it at its COLLAPSED resting position (tucked against View); it slides by arrowExpandOffset when expanded.")]
        [SerializeField] private RectTransform arrowRect;
        [Tooltip("How far (anchored units) the arrow travels from its collapsed position when the row expands. e.g. (120, 0) moves it right, away from View.")]
        [SerializeField] private Vector2 arrowExpandOffset = new Vector2(120f, 0f);
        [Tooltip("Rotate the arrow between states (e.g. point right when collapsed, left when expanded).")]
        [SerializeField] private bool flipArrowOnExpand = false;
        [SerializeField] private float arrowCollapsedZRotation = 0f;
        [SerializeField] private float arrowExpandedZRotation = 180f;
        [Tooltip("Seconds for the expand/collapse animation. 0 = instant snap.")]
        [SerializeField] private float expandAnimDuration = 0.2f;
        [Tooltip("How far the GAMES/SOCIAL container slides as it collapses, so the buttons appear to slide into the View button. e.g. (-200, 0) slides them left toward View. Leave (0,0) to just show/hide with no slide.")]
        [SerializeField] private Vector2 navCollapseSlideOffset = Vector2.zero;

        /// <summary>
        /// PlayerPrefs key holding the last chosen social tab as its enum integer.
        /// </summary>
        private const string LAST_SOCIAL_TAB_KEY = "LastSocialTab";

        /// <summary>
        /// Source of truth for which top-level root is active; ApplyView derives all of its visuals
        /// from this field.
        /// </summary>
        private ViewType currentView;
        private SocialTab currentSocialTab;

        /// <summary>
        /// Tracks the target state, not the on-screen state, so it flips immediately even while an
        /// animation is still running.
        /// </summary>
        private bool isExpanded;
        /// <summary>
        /// Handle of the running expand or collapse animation, or null when none runs; used to stop
        /// it before another starts.
        /// </summary>
        private Coroutine expandRoutine;
        private Vector2 arrowCollapsedPos;
        private Vector2 arrowExpandedPos;
        private RectTransform navContainerRect;
        private Vector2 navExpandedPos;
        private Vector2 navCollapsedPos;

        private void Awake()
        {
            if (gamesButton != null)
            {
                // Turning off the built-in Selectable transition keeps it from tinting or swapping
                // the Image, which ApplyVisual sets itself.
                gamesButton.transition = Selectable.Transition.None;
                gamesButton.onClick.AddListener(() => ShowView(ViewType.Games));
            }

            if (socialButton != null)
            {
                socialButton.transition = Selectable.Transition.None;
                socialButton.onClick.AddListener(() => ShowView(ViewType.Social));
            }

            if (statsButton != null)
            {
                statsButton.transition = Selectable.Transition.None;
                statsButton.onClick.AddListener(() => ShowSocialTab(SocialTab.Stats));
            }

            if (friendsButton != null)
            {
                friendsButton.transition = Selectable.Transition.None;
                friendsButton.onClick.AddListener(() => ShowSocialTab(SocialTab.Friends));
            }

            if (searchButton != null)
            {
                searchButton.transition = Selectable.Transition.None;
                searchButton.onClick.AddListener(() => ShowSocialTab(SocialTab.Search));
            }

            if (viewToggleButton != null)
            {
                viewToggleButton.transition = Selectable.Transition.None;
                // Both the View button and the arrow call the same toggle, so either one collapses
                // or expands the row.
                viewToggleButton.onClick.AddListener(ToggleExpanded);
            }

            if (arrowToggleButton != null)
            {
                arrowToggleButton.transition = Selectable.Transition.None;
                arrowToggleButton.onClick.AddListener(ToggleExpanded);
            }

            if (arrowRect != null)
            {
                // Read once here, so the position authored in the scene becomes the collapsed rest
                // position for all later animation.
                arrowCollapsedPos = arrowRect.anchoredPosition;
                arrowExpandedPos = arrowCollapsedPos + arrowExpandOffset;
            }

            if (navButtonsContainer != null)
            {
                navContainerRect = navButtonsContainer.GetComponent<RectTransform>();
                if (navContainerRect != null)
                {
                    // Here the authored container position is the expanded one, the opposite of
                    // the arrow's convention.
                    navExpandedPos = navContainerRect.anchoredPosition;
                    navCollapsedPos = navExpandedPos + navCollapseSlideOffset;
                }
            }
        }

        private void Start()
        {
            // Set and applied directly, because ShowView ignores a request equal to the current
            // view and would skip this first pass.
            currentView = ViewType.Games;
            // Restores the tab saved by ShowSocialTab, defaulting to Stats on first run.
            currentSocialTab = (SocialTab)PlayerPrefs.GetInt(LAST_SOCIAL_TAB_KEY, (int)SocialTab.Stats);
            ApplyView();
            ApplySocialTab();
            // Snaps to collapsed without animating, so the row starts hidden and no sound plays on
            // load.
            SetExpanded(false, animate: false);
        }

        private void OnDestroy()
        {
            // RemoveAllListeners clears every runtime listener on these buttons, not only the ones
            // Awake added; inspector-assigned persistent listeners are not affected.
            gamesButton?.onClick.RemoveAllListeners();
            socialButton?.onClick.RemoveAllListeners();
            statsButton?.onClick.RemoveAllListeners();
            friendsButton?.onClick.RemoveAllListeners();
            searchButton?.onClick.RemoveAllListeners();
            viewToggleButton?.onClick.RemoveAllListeners();
            arrowToggleButton?.onClick.RemoveAllListeners();
        }

        public void ShowView(ViewType view)
        {
            // Clicking the already-selected top-level button does nothing and plays no sound.
            if (view == currentView) return;
            currentView = view;
            ApplyView();
            PlayButtonSfx();
        }

        /// <summary>
        /// Unlike ShowView this has no equality guard, so re-selecting the current tab still saves
        /// it, re-applies visuals and plays the click.
        /// </summary>
        public void ShowSocialTab(SocialTab tab)
        {
            if (currentView != ViewType.Social)
                ShowView(ViewType.Social);

            currentSocialTab = tab;
            // Saved on every selection, so the next Start opens on this tab.
            PlayerPrefs.SetInt(LAST_SOCIAL_TAB_KEY, (int)tab);
            ApplySocialTab();
            PlayButtonSfx();
        }

        private void ApplyView()
        {
            // Each root is active exactly when its enum value matches, so precisely one of the two
            // is shown.
            if (gamesRoot != null) gamesRoot.SetActive(currentView == ViewType.Games);
            if (socialRoot != null) socialRoot.SetActive(currentView == ViewType.Social);

            ApplyButtonVisual(gamesButton, gamesLabel, currentView == ViewType.Games);
            ApplyButtonVisual(socialButton, socialLabel, currentView == ViewType.Social);

            // Re-apply the inner tab in case we just switched to SOCIAL.
            if (currentView == ViewType.Social) ApplySocialTab();
        }

        private void ApplySocialTab()
        {
            // Same one-of-three rule for the sub-panels; each is enabled only when its tab is
            // current.
            if (statsPanelRoot != null) statsPanelRoot.SetActive(currentSocialTab == SocialTab.Stats);
            if (friendsPanelRoot != null) friendsPanelRoot.SetActive(currentSocialTab == SocialTab.Friends);
            if (searchPanelRoot != null) searchPanelRoot.SetActive(currentSocialTab == SocialTab.Search);

            ApplySocialTabVisual(statsButton, statsLabel, currentSocialTab == SocialTab.Stats);
            ApplySocialTabVisual(friendsButton, friendsLabel, currentSocialTab == SocialTab.Friends);

            // SEARCH tab uses its own font-colour pair (black when unselected).
            ApplySocialTabVisual(searchButton, searchLabel, currentSocialTab == SocialTab.Search,
                searchTabSelectedColor, searchTabUnselectedColor);
        }

        /// <summary>
        /// The GAMES and SOCIAL label colours are fixed here rather than read from inspector
        /// fields, so editing the social-tab colour fields does not change these buttons.
        /// </summary>
        private void ApplyButtonVisual(Button button, TextMeshProUGUI label, bool selected)
        {
            ApplyVisual(button, label, selected,
                selectedSprite, unselectedSprite,
                selectedFont, selectedFontMaterial, unselectedFont,
                new Color32(255, 253, 238, 255), new Color32(86, 162, 171, 255));
        }

        /// <summary>
        /// Stats and Friends share the social-tab colour pair; Search goes through the overload
        /// below with its own pair.
        /// </summary>
        private void ApplySocialTabVisual(Button button, TextMeshProUGUI label, bool selected)
        {
            ApplySocialTabVisual(button, label, selected, socialTabSelectedColor, socialTabUnselectedColor);
        }

        private void ApplySocialTabVisual(Button button, TextMeshProUGUI label, bool selected,
            Color selColor, Color unselColor)
        {
            // Each social-tab sprite falls back to its GAMES/SOCIAL counterpart on its own, so
            // setting just one of the two still leaves the other usable.
            var selSprite = socialTabSelectedSprite != null ? socialTabSelectedSprite : selectedSprite;
            var unselSprite = socialTabUnselectedSprite != null ? socialTabUnselectedSprite : unselectedSprite;
            ApplyVisual(button, label, selected, selSprite, unselSprite,
                socialTabSelectedFont, socialTabSelectedFontMaterial, socialTabUnselectedFont,
                selColor, unselColor);
        }

        /// <summary>
        /// Shared styling step: swaps the button sprite, then the label font, material and colour,
        /// skipping any piece whose reference is missing.
        /// </summary>
        private void ApplyVisual(Button button, TextMeshProUGUI label, bool selected,
            Sprite selSprite, Sprite unselSprite,
            TMP_FontAsset selFont, Material selFontMat, TMP_FontAsset unselFont,
            Color selColor, Color unselColor)
        {
            // The sprite is swapped only when both sprites are present, so one missing sprite
            // leaves the Image as authored instead of going blank.
            if (button != null && selSprite != null && unselSprite != null)
            {
                var image = button.GetComponent<Image>();
                if (image != null)
                    image.sprite = selected ? selSprite : unselSprite;
            }

            if (label != null)
            {
                if (selected)
                {
                    if (selFont != null) label.font = selFont;
                    // The material is applied only when the selected font is, so a font-specific
                    // material can be paired with it.
                    if (selFontMat != null) label.fontSharedMaterial = selFontMat;
                    label.color = selColor;
                }
                else
                {
                    if (unselFont != null) label.font = unselFont;
                    // Resets the material to the unselected font's own default, so a material
                    // applied while selected does not stay on a different font.
                    label.fontSharedMaterial = label.font.material;
                    // Colour is written on every call, even when no font asset is assigned.
                    label.color = unselColor;
                }
            }
        }
        // ---------- Collapse / expand ----------

        public void ToggleExpanded()
        {
            // Flips the target state and always animates when possible, so repeated quick clicks
            // reverse the motion midway.
            SetExpanded(!isExpanded);
            PlayButtonSfx();
        }

        private void SetExpanded(bool expand, bool animate = true)
        {
            isExpanded = expand;

            // Stopping the previous coroutine first keeps two animations from writing the same
            // positions and alpha on alternate frames.
            if (expandRoutine != null)
            {
                StopCoroutine(expandRoutine);
                expandRoutine = null;
            }

            // StartCoroutine needs an active, enabled behaviour, and a zero duration means snap,
            // so either case falls through to the instant path.
            if (animate && isActiveAndEnabled && expandAnimDuration > 0f)
            {
                expandRoutine = StartCoroutine(AnimateExpand(expand));
            }
            else
            {
                ApplyExpandedInstant(expand);
            }
        }

        /// <summary>
        /// Final state for both paths: positions, visibility, alpha and optional rotation are set
        /// exactly, so no interpolation rounding is left behind.
        /// </summary>
        private void ApplyExpandedInstant(bool expand)
        {
            if (navContainerRect != null)
                navContainerRect.anchoredPosition = expand ? navExpandedPos : navCollapsedPos;
            // On collapse the container is deactivated here, so a hidden row takes no clicks even
            // if no CanvasGroup is assigned.
            if (navButtonsContainer != null)
                navButtonsContainer.SetActive(expand);
            if (navCanvasGroup != null)
                navCanvasGroup.alpha = expand ? 1f : 0f;

            if (arrowRect != null)
            {
                arrowRect.anchoredPosition = expand ? arrowExpandedPos : arrowCollapsedPos;
                if (flipArrowOnExpand)
                    arrowRect.localRotation = Quaternion.Euler(0f, 0f, expand ? arrowExpandedZRotation : arrowCollapsedZRotation);
            }
        }

        /// <summary>
        /// Eases the arrow and the container from their current values toward the target, then
        /// hands off to ApplyExpandedInstant for the exact end state.
        /// </summary>
        private System.Collections.IEnumerator AnimateExpand(bool expand)
        {
            // Only let the container render while it's actually on screen. Turning it on for
            // a collapse would leave the (mid-fade) buttons visible the whole time.
            if (expand && navButtonsContainer != null)
                navButtonsContainer.SetActive(true);

            // Start values are read live rather than taken from the rest positions, so an
            // animation that interrupts another continues smoothly from mid-flight.
            Vector2 fromPos = arrowRect != null ? arrowRect.anchoredPosition : Vector2.zero;
            Vector2 toPos = expand ? arrowExpandedPos : arrowCollapsedPos;

            Vector2 navFrom = navContainerRect != null ? navContainerRect.anchoredPosition : Vector2.zero;
            Vector2 navTo = expand ? navExpandedPos : navCollapsedPos;

            // localEulerAngles reports 0 to 360 degrees; LerpAngle below takes the shorter way
            // around, so 350 to 0 turns 10 degrees rather than 350.
            float fromRot = arrowRect != null ? arrowRect.localEulerAngles.z : 0f;
            float toRot = expand ? arrowExpandedZRotation : arrowCollapsedZRotation;

            // Without a CanvasGroup the alpha is never applied, and this default only keeps the
            // values consistent.
            float fromAlpha = navCanvasGroup != null ? navCanvasGroup.alpha : (expand ? 0f : 1f);
            float toAlpha = expand ? 1f : 0f;

            float t = 0f;
            while (t < expandAnimDuration)
            {
                // Unscaled time keeps the animation running when Time.timeScale is zero.
                t += Time.unscaledDeltaTime;
                // SmoothStep eases both ends: with a 0.2 s duration, t = 0.05 gives 0.25 and eases
                // to about 0.156, and t = 0.1 gives 0.5 and stays at 0.5.
                float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / expandAnimDuration));

                if (arrowRect != null)
                {
                    arrowRect.anchoredPosition = Vector2.Lerp(fromPos, toPos, f);
                    if (flipArrowOnExpand)
                        arrowRect.localRotation = Quaternion.Euler(0f, 0f, Mathf.LerpAngle(fromRot, toRot, f));
                }
                if (navContainerRect != null)
                    navContainerRect.anchoredPosition = Vector2.Lerp(navFrom, navTo, f);
                if (navCanvasGroup != null)
                    navCanvasGroup.alpha = Mathf.Lerp(fromAlpha, toAlpha, f);

                // Yields one frame per step; the loop ends on the first frame where the elapsed
                // time reaches the duration.
                yield return null;
            }

            // On collapse this is also where the container is finally deactivated, after the fade
            // and slide have played.
            ApplyExpandedInstant(expand);
            expandRoutine = null;
        }
        private void PlayButtonSfx()
        {
            // If no AudioManager instance exists, the click is skipped silently rather than
            // throwing.
            LorlaVo.Managers.AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);
        }
    }
}
