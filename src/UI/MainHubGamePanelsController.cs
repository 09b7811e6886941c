/*
 * Builds the main hub's category view: one row of instantiated game or promotion panels inside a
 * horizontal scroll view, with three tab buttons choosing which row is active. Start creates every
 * panel up front. Only ShowGameCategory changes the active category: it toggles visibility,
 * resizes the scroll content, resets the scroll position and restyles the tabs. A RectMask2D fade
 * on the viewport edges is recalculated on each scroll change. Play presses from game panels come
 * back through HandleGamePanelPlayPressed, which either opens a stake-selection overlay on the
 * nearest canvas or asks SceneTransitionManager to switch scenes. The Promotions tab pulses in
 * scale until a PlayerPrefs flag records the first tap.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using LorlaVo.Utilities;
using LorlaVo.Managers;
using LorlaVo.UI.Promotions;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the two-panel layout in the MainHub scene:
    /// - Left panel fixed with game radio buttons (Poker, Table Games, Promotions)
    /// - Right scrollable panel with game cards
    /// </summary>
    public class MainHubGamePanelsController : MonoBehaviour
    {
        // Game category toggle constants
        public enum GameCategory
        {
            /// <summary>
            /// Member order fixes the integers ShowGameCategory writes to PlayerPrefs under
            /// LastGameCategory: Poker 0, TableGames 1, Promotions 2.
            /// </summary>
            Poker,
            TableGames,
            Promotions
        }
        [Header("Radio Buttons")]
        [SerializeField] private Button pokerButton;
        [SerializeField] private Button tableGamesButton;
        [SerializeField] private Button promotionsButton;
        
        [Header("ScrollView Setup")]
        [Tooltip("The ScrollView that will contain the game panels")]
        [SerializeField] private ScrollRect scrollView;
        
        [Tooltip("The Content RectTransform inside ScrollView (parent for panels)")]
        [SerializeField] private RectTransform scrollViewContent;
        
        [Header("Prefabs")]
        [Tooltip("The GamePanel prefab to instantiate")]
        [SerializeField] private GameObject gamePanelPrefab;
        
        [Tooltip("The GameStakeSelection prefab (shown when user clicks Play on Blackjack/Poker)")]
        [SerializeField] private GameObject gameStakeSelectionPrefab;
        
        [Header("Button Visual States")]
        [Tooltip("Sprite for selected/toggled-on state (Light Green - ps_genbutton_lightgreen_state1.png)")]
        [SerializeField] private Sprite selectedButtonSprite;
        
        [Tooltip("Sprite for unselected/default state (Grey - ps_genbutton_grey_state1.png)")]
        [SerializeField] private Sprite unselectedButtonSprite;
        
        [Header("Button Text Labels")]
        [SerializeField] private TextMeshProUGUI pokerButtonLabel;
        [SerializeField] private TextMeshProUGUI tableGamesButtonLabel;
        [SerializeField] private TextMeshProUGUI promotionsButtonLabel;
        
        [Header("Promotions")]
        [SerializeField] private PromotionPanelConfig promotionPanelConfig;
        
        [Header("Layout Settings")]
        [Tooltip("Horizontal spacing between panels")]
        [SerializeField] private float panelSpacing = 20f;
        
        [Tooltip("Panel dimensions")]
        [SerializeField] private Vector2 panelSize = new Vector2(190f, 274f);
        
        [Tooltip("Extra padding at the end to allow proper scrolling to last panel")]
        [SerializeField] private float endPadding = 200f;

        [Header("Scroll Edge Fade")]
        [Tooltip("Horizontal fade distance in pixels at the left/right edges of the scroll view")]
        [SerializeField] private int scrollFadeSoftness = 40;
        
        [Header("Button Text Fonts")]
        [Tooltip("Font for selected state (Handjet-Bold SDF)")]
        [SerializeField] private TMP_FontAsset selectedFont;
        
        [Tooltip("Material preset for selected state (Handjet-Bold Atlas Material_Shadow)")]
        [SerializeField] private Material selectedFontMaterial;
        
        [Tooltip("Font for unselected state (Handjet-SemiBold SDF)")]
        [SerializeField] private TMP_FontAsset unselectedFont;
        
        [Header("Initial State")]
        [SerializeField] private GameCategory initialSelection = GameCategory.Poker;
        
        /// <summary>
        /// Holds the enum default (Poker) until Start calls ShowGameCategory.
        /// RepositionPromotionPanels reads it to decide whether it may resize the content.
        /// </summary>
        private GameCategory currentSelection;
        /// <summary>
        /// Replaced wholesale by CreatePokerPanels. It stays an empty list if the prefab or content
        /// is missing, so the later loops over it do nothing.
        /// </summary>
        private List<GameObject> pokerPanelInstances = new List<GameObject>();
        private List<GameObject> tableGamePanelInstances = new List<GameObject>();
        /// <summary>
        /// Filled in config order by CreatePromotionPanels. Entries with a null prefab are skipped,
        /// so this list can be shorter than the config's promotions array.
        /// </summary>
        private List<GameObject> promotionPanelInstances = new List<GameObject>();
        
        // Fade-edge mask, see SetupScrollViewFadeMask / UpdateScrollFadeEdges.
        private RectMask2D _scrollFadeMask;
        
        /// <summary>
        /// PlayerPrefs flag: 0 or absent means the Promotions tab was never tapped and the pulse
        /// runs. OnPromotionsButtonClicked sets it to 1 and saves it.
        /// </summary>
        private const string PROMOTIONS_BUTTON_TAPPED_KEY = "PromotionsButtonTapped";

        // Game panel data (type and coming soon status for each panel)
        private readonly GamePanelData[] pokerGames = new GamePanelData[]
        {
            new GamePanelData { gameType = "nl-holdem", isComingSoon = false },
            new GamePanelData { gameType = "jackpotsng", isComingSoon = false },
            new GamePanelData { gameType = "mtt", isComingSoon = true },
        };

        /// <summary>
        /// Array order is left-to-right panel order. isComingSoon is passed straight to each
        /// panel's SetupGame.
        /// </summary>
        private readonly GamePanelData[] tableGames = new GamePanelData[]
        {
            new GamePanelData { gameType = "slots", isComingSoon = false },
            new GamePanelData { gameType = "blackjack", isComingSoon = false },
            new GamePanelData { gameType = "roulette", isComingSoon = false },
            new GamePanelData { gameType = "plinko", isComingSoon = false },
            new GamePanelData { gameType = "powerpump", isComingSoon = false },
            new GamePanelData { gameType = "craps", isComingSoon = true },
        };
        
        /// <summary>
        /// Non-null only while the pulse coroutine runs. StopPromotionsPulse clears it, so starting
        /// and stopping can repeat safely.
        /// </summary>
        private Coroutine promotionsPulseCoroutine;
        
        /// <summary>
        /// The null checks only log; the rest of the class guards each reference itself. The
        /// Promotions button is wired when present but not reported when missing.
        /// </summary>
        private void Awake()
        {
            if (pokerButton == null)
                Log.E("[MainHubGamePanelsController] PokerButton not assigned!");
            if (tableGamesButton == null)
                Log.E("[MainHubGamePanelsController] TableGamesButton not assigned!");
            if (scrollView == null)
                Log.E("[MainHubGamePanelsController] ScrollView not assigned!");
            if (scrollViewContent == null)
                Log.E("[MainHubGamePanelsController] ScrollViewContent not assigned!");
            if (gamePanelPrefab == null)
                Log.E("[MainHubGamePanelsController] GamePanelPrefab not assigned!");
            
            if (pokerButton != null)
            {
                // Transition None stops the Button's built-in tint or sprite swap from competing
                // with the sprites set by UpdateSingleButtonState.
                pokerButton.transition = Selectable.Transition.None;
                pokerButton.onClick.AddListener(OnPokerButtonClicked);
            }
            if (tableGamesButton != null)
            {
                tableGamesButton.transition = Selectable.Transition.None;
                tableGamesButton.onClick.AddListener(OnTableGamesButtonClicked);
            }
            if (promotionsButton != null)
            {
                promotionsButton.transition = Selectable.Transition.None;
                promotionsButton.onClick.AddListener(OnPromotionsButtonClicked);
            }
        }

        /// <summary>
        /// The order matters. The mask must exist before UpdateScrollFadeEdges runs, and all panel
        /// lists must be filled before ShowGameCategory toggles them. The initial ShowGameCategory
        /// also plays the click sound and writes LastGameCategory, as every call does.
        /// </summary>
        private void Start()
        {
            // Only warnings here; UpdateButtonStates repeats the check and returns without styling
            // any tab.
            if (selectedButtonSprite == null)
                Log.W("[MainHubGamePanelsController] selectedButtonSprite is not assigned in Inspector — selected category button will render without its background sprite.");
            if (unselectedButtonSprite == null)
                Log.W("[MainHubGamePanelsController] unselectedButtonSprite is not assigned in Inspector — unselected category button will render without its background sprite.");
            
            SetupScrollViewFadeMask();
            CreatePokerPanels();
            // Each Create call sets the content width for its own row, so the last one wins
            // briefly. ShowGameCategory then sets the width for the category actually shown.
            CreateTableGamePanels();
            CreatePromotionPanels();
            ShowGameCategory(initialSelection);
            // ShowGameCategory already calls this, so this second call reapplies the same styles.
            UpdateButtonStates();

            if (scrollView != null)
                scrollView.onValueChanged.AddListener(UpdateScrollFadeEdges);
            UpdateScrollFadeEdges(Vector2.zero);

            TryStartPromotionsPulse();
        }

        /// <summary>
        /// Listeners are removed before Destroy because Destroy only takes effect at the end of the
        /// frame. Until then a panel could still raise Play or OnPanelHidden into this component.
        /// </summary>
        private void OnDestroy()
        {
            if (pokerButton != null)
                pokerButton.onClick.RemoveListener(OnPokerButtonClicked);
            if (tableGamesButton != null)
                tableGamesButton.onClick.RemoveListener(OnTableGamesButtonClicked);
            if (promotionsButton != null)
                promotionsButton.onClick.RemoveListener(OnPromotionsButtonClicked);
            
            StopPromotionsPulse();
            if (scrollView != null)
                scrollView.onValueChanged.RemoveListener(UpdateScrollFadeEdges);
            ClearPanels(pokerPanelInstances);
            ClearPanels(tableGamePanelInstances);
            // Promotion panels have no GamePanelController, so they are not passed to ClearPanels.
            // Each known promo controller type that was subscribed in CreatePromotionPanels is
            // unsubscribed here instead.
            foreach (var panel in promotionPanelInstances)
            {
                if (panel != null)
                {
                    var welcomeCtrl = panel.GetComponent<WelcomeBundlePromoPanelController>();
                    if (welcomeCtrl != null) welcomeCtrl.OnPanelHidden -= RepositionPromotionPanels;
                    var welcome4999Ctrl = panel.GetComponent<WelcomeBundle4999PromoPanelController>();
                    if (welcome4999Ctrl != null) welcome4999Ctrl.OnPanelHidden -= RepositionPromotionPanels;
                    var insideTrackCtrl = panel.GetComponent<InsideTrackPromoPanelController>();
                    if (insideTrackCtrl != null) insideTrackCtrl.OnPanelHidden -= RepositionPromotionPanels;
                    Destroy(panel);
                }
            }
            promotionPanelInstances.Clear();
        }

        /// <summary>
        /// Shows the specified game category panels and hides the other
        /// </summary>
        public void ShowGameCategory(GameCategory category)
        {
            currentSelection = category;
            
            SetPanelsActive(pokerPanelInstances, category == GameCategory.Poker);
            SetPanelsActive(tableGamePanelInstances, category == GameCategory.TableGames);
            // Exactly one list ends up active. For Promotions this reactivates every panel,
            // including any that hid themselves earlier; RefreshPromotionPanels below then repacks
            // whatever is still active.
            SetPanelsActive(promotionPanelInstances, category == GameCategory.Promotions);
            
            int panelCount;
            switch (category)
            {
                case GameCategory.Poker:
                    panelCount = pokerGames.Length;
                    break;
                case GameCategory.TableGames:
                    panelCount = tableGames.Length;
                    break;
                case GameCategory.Promotions:
                    // Counts config entries, including ones skipped for a null prefab. For
                    // Promotions this width is provisional, because RefreshPromotionPanels
                    // overwrites it with the visible count.
                    panelCount = promotionPanelConfig != null ? promotionPanelConfig.promotions.Length : 0;
                    break;
                default:
                    // Unreachable for the three defined members; it falls back to the poker count
                    // if an unlisted enum value is cast in.
                    panelCount = pokerGames.Length;
                    break;
            }
            UpdateScrollViewContentSize(panelCount);

            if (category == GameCategory.Promotions)
            {
                RefreshPromotionPanels();
            }

            if (scrollView != null)
            {
                // The scroll resets to the left edge so a switch never leaves the view scrolled
                // past the end of a shorter row.
                scrollView.horizontalNormalizedPosition = 0f;
            }
            // Called explicitly because setting the position above does not necessarily raise
            // onValueChanged, for example when the value is already 0.
            UpdateScrollFadeEdges(Vector2.zero);

            UpdateButtonStates();
            
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg", 1f);
            }
            
            // Written without PlayerPrefs.Save, so it persists only when the prefs are flushed
            // elsewhere or on a normal quit.
            PlayerPrefs.SetInt("LastGameCategory", (int)category);
        }

        /// <summary>
        /// Gets the currently selected game category
        /// </summary>
        public GameCategory GetCurrentCategory()
        {
            return currentSelection;
        }

        /// <summary>
        /// Configures a RectMask2D with horizontal <see cref="scrollFadeSoftness"/> so the
        /// viewport fades to transparent at its left and right edges.
        /// </summary>
        private void SetupScrollViewFadeMask()
        {
            // Without a viewport there is nothing to mask; _scrollFadeMask stays null and
            // UpdateScrollFadeEdges does nothing.
            if (scrollView == null || scrollView.viewport == null)
                return;

            GameObject viewportObj = scrollView.viewport.gameObject;

            // Disable any existing Mask and Image on the viewport; the RectMask2D does the clipping.
            Mask existingMask = viewportObj.GetComponent<Mask>();
            if (existingMask != null)
            {
                existingMask.enabled = false;
            }
            Image viewportImage = viewportObj.GetComponent<Image>();
            if (viewportImage != null)
            {
                viewportImage.enabled = false;
            }

            // An existing RectMask2D is reused rather than stacking a second one on the viewport.
            RectMask2D rectMask = viewportObj.GetComponent<RectMask2D>();
            if (rectMask == null)
            {
                rectMask = viewportObj.AddComponent<RectMask2D>();
            }
            // Softness is horizontal only, so the top and bottom edges clip hard.
            rectMask.softness = new Vector2Int(scrollFadeSoftness, 0);
            _scrollFadeMask = rectMask;
        }

        /// <summary>
        /// Sets RectMask2D.padding from the scroll position. At a scroll boundary the
        /// edge is padded by -softness; away from it the padding moves towards 0, so
        /// the fade shows on the side that still has content to scroll to.
        /// </summary>
        private void UpdateScrollFadeEdges(Vector2 scrollPos)
        {
            // The mask null check also covers a missing viewport, because SetupScrollViewFadeMask
            // leaves the field null in that case.
            if (_scrollFadeMask == null || scrollView == null || scrollViewContent == null)
                return;

            float viewportWidth = scrollView.viewport.rect.width;
            // This is the scrollable distance in pixels. For example, content 1500 wide in an
            // 800-wide viewport gives 700.
            float contentExtent = scrollViewContent.rect.width - viewportWidth;

            // Content fits inside the viewport: pad both edges by -softness
            if (contentExtent <= 0f)
            {
                // Negative padding grows the clip rect outward by the softness, which moves the
                // soft band outside the visible area. Nothing is faded when nothing can scroll.
                _scrollFadeMask.padding = new Vector4(-scrollFadeSoftness, 0f, -scrollFadeSoftness, 0f);
                return;
            }

            // contentExtent > 0 — panel content is wider than the viewport, handle scrolling
            float scrollOffset = scrollView.horizontalNormalizedPosition * contentExtent;
            float remainingRight = contentExtent - scrollOffset;

            // clamp01 each side: left edge follows scrolled distance, right follows
            // remaining distance.
            float leftAlpha = Mathf.Clamp01(scrollOffset / scrollFadeSoftness);
            // With softness 40, an offset of 20 gives leftAlpha 0.5, while any offset of 40 or
            // more gives 1. The same holds for remainingRight on the right edge.
            float rightAlpha = Mathf.Clamp01(remainingRight / scrollFadeSoftness);

            // pad = (alpha - 1) * softness: at a boundary pad = -softness, elsewhere 0.
            float leftPad = -(1f - leftAlpha) * scrollFadeSoftness;
            // Continuing the example: leftAlpha 0.5 gives a leftPad of -20, so half the soft band
            // is visible. At offset 0, leftPad is -40 and the left edge shows no fade.
            float rightPad = -(1f - rightAlpha) * scrollFadeSoftness;
            _scrollFadeMask.padding = new Vector4(leftPad, 0f, rightPad, 0f);
        }

        private void CreatePokerPanels()
        {
            // Returning here leaves pokerPanelInstances as the empty list it was created with.
            if (gamePanelPrefab == null || scrollViewContent == null)
                return;

            pokerPanelInstances = CreatePanels(pokerGames);
        }

        private void CreateTableGamePanels()
        {
            if (gamePanelPrefab == null || scrollViewContent == null)
                return;

            tableGamePanelInstances = CreatePanels(tableGames);
        }

        private void CreatePromotionPanels()
        {
            if (promotionPanelConfig == null || scrollViewContent == null)
                return;

            // The index i counts every config entry, including ones skipped below. A skipped slot
            // leaves a gap until RepositionPromotionPanels repacks the active panels.
            for (int i = 0; i < promotionPanelConfig.promotions.Length; i++)
            {
                var entry = promotionPanelConfig.promotions[i];
                if (entry.prefab == null)
                {
                    continue;
                }

                GameObject panel = Instantiate(entry.prefab, scrollViewContent);
                // The name uses promoType only, so two entries with the same type produce
                // identically named objects.
                panel.name = $"PromoPanel_{entry.promoType}";
                RectTransform rt = panel.GetComponent<RectTransform>();

                // Must use exact same anchor pattern as CreatePanels so panels stack horizontally
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0, 1f);
                    rt.anchorMax = new Vector2(0, 1f);
                    rt.pivot = new Vector2(0, 1f);
                    rt.sizeDelta = panelSize;
                    // The same stride formula as CreatePanels: entry index 1 with default sizes
                    // lands at x = 210.
                    float xPosition = i * (panelSize.x + panelSpacing);
                    rt.anchoredPosition = new Vector2(xPosition, 0);
                }

                // Subscribe to OnPanelHidden so visible panels pack together after a
                // panel hides itself.
                WelcomeBundlePromoPanelController welcomeCtrl = panel.GetComponent<WelcomeBundlePromoPanelController>();
                if (welcomeCtrl != null)
                {
                    welcomeCtrl.OnPanelHidden += RepositionPromotionPanels;
                }
                WelcomeBundle4999PromoPanelController welcome4999Ctrl = panel.GetComponent<WelcomeBundle4999PromoPanelController>();
                if (welcome4999Ctrl != null)
                {
                    welcome4999Ctrl.OnPanelHidden += RepositionPromotionPanels;
                }
                InsideTrackPromoPanelController insideTrackCtrl = panel.GetComponent<InsideTrackPromoPanelController>();
                if (insideTrackCtrl != null)
                {
                    insideTrackCtrl.OnPanelHidden += RepositionPromotionPanels;
                }

                // Only panels that were actually instantiated are tracked. These are the ones
                // refreshed, repacked and destroyed later.
                promotionPanelInstances.Add(panel);
            }
        }

        private void RefreshPromotionPanels()
        {
            // Each controller type is looked up independently, so a panel carrying several of them
            // gets each one refreshed. A panel with none of them is left untouched.
            foreach (var panel in promotionPanelInstances)
            {
                if (panel == null)
                    continue;

                var dailyCtrl = panel.GetComponent<DailyActionPromoPanelController>();
                if (dailyCtrl != null) dailyCtrl.RefreshData();

                var seasonCtrl = panel.GetComponent<SeasonPassPromoPanelController>();
                if (seasonCtrl != null) seasonCtrl.RefreshData();

                var leaderboardCtrl = panel.GetComponent<LeaderboardPromoPanelController>();
                if (leaderboardCtrl != null) leaderboardCtrl.RefreshData();

                var loginStreakCtrl = panel.GetComponent<LoginStreakPromoPanelController>();
                if (loginStreakCtrl != null) loginStreakCtrl.RefreshData();

                var referAFriendCtrl = panel.GetComponent<ReferAFriendPromoPanelController>();
                if (referAFriendCtrl != null) referAFriendCtrl.RefreshData();

                var welcomeCtrl = panel.GetComponent<WelcomeBundlePromoPanelController>();
                if (welcomeCtrl != null) welcomeCtrl.RefreshData();

                var welcome4999Ctrl = panel.GetComponent<WelcomeBundle4999PromoPanelController>();
                if (welcome4999Ctrl != null) welcome4999Ctrl.RefreshData();

                var insideTrackCtrl = panel.GetComponent<InsideTrackPromoPanelController>();
                if (insideTrackCtrl != null) insideTrackCtrl.RefreshData();
            }

            // The repack runs after every RefreshData call, so positions and width follow whatever
            // activeSelf state the refresh left behind.
            RepositionPromotionPanels();
        }

        /// <summary>
        /// Recomputes X positions for the currently visible promotion panels so they
        /// pack together with no gap, and shrinks the scroll content width to the
        /// visible panel count while the Promotions category is shown.
        /// </summary>
        private void RepositionPromotionPanels()
        {
            // Reached from RefreshPromotionPanels and from each subscribed panel's OnPanelHidden.
            // While another category is shown, SetPanelsActive has deactivated every promotion
            // panel, so nothing moves and visibleCount stays 0.
            int visibleCount = 0;
            foreach (var panel in promotionPanelInstances)
            {
                if (panel == null)
                    continue;
                if (!panel.activeSelf)
                    continue;

                RectTransform rt = panel.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Slots are assigned by visible order, not list index. If the second of three
                    // panels is hidden, the third moves from x = 420 to x = 210.
                    float xPosition = visibleCount * (panelSize.x + panelSpacing);
                    rt.anchoredPosition = new Vector2(xPosition, 0f);
                }
                visibleCount++;
            }

            // The guard keeps a promotion hide event from shrinking the content while a game row
            // owns the scroll view.
            if (currentSelection == GameCategory.Promotions)
            {
                UpdateScrollViewContentSize(visibleCount);
            }
        }

        /// <summary>
        /// Each panel's Play event is routed to HandleGamePanelPlayPressed with its game type.
        /// ClearPanels removes that listener again.
        /// </summary>
        private List<GameObject> CreatePanels(GamePanelData[] games)
        {
            List<GameObject> createdPanels = new List<GameObject>();
            
            for (int i = 0; i < games.Length; i++)
            {
                // Instantiate panel
                GameObject panelInstance = Instantiate(gamePanelPrefab, scrollViewContent);
                panelInstance.name = $"GamePanel_{games[i].gameType}";
                
                // Position panel horizontally
                RectTransform rt = panelInstance.GetComponent<RectTransform>();
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0, 1);  // Anchor at top-left
                    rt.anchorMax = new Vector2(0, 1);  // Anchor at top-left
                    rt.pivot = new Vector2(0, 1);              // Pivot at top-left
                    rt.sizeDelta = panelSize;
                    
                    float xPosition = i * (panelSize.x + panelSpacing);
                    rt.anchoredPosition = new Vector2(xPosition, 0);
                }
                
                // Configure GamePanelController
                GamePanelController controller = panelInstance.GetComponent<GamePanelController>();
                if (controller != null)
                {
                    // gameType is the same string later matched in HandleGamePanelPlayPressed and
                    // ConvertToAnalyticsGameType.
                    controller.SetupGame(games[i].gameType, games[i].isComingSoon);
                    // Subscribe to play button click
                    controller.OnPlayPressed.AddListener(HandleGamePanelPlayPressed);
                }
                else
                {
                    // The panel is still positioned and added to the list, but it can never raise
                    // a Play press into this class.
                    Log.E($"[MainHubGamePanelsController] GamePanelController component NOT FOUND on instantiated prefab! Panel {i}");
                }
                
                createdPanels.Add(panelInstance);
            }
            
            // Update content size for scrolling
            UpdateScrollViewContentSize(games.Length);
            
            return createdPanels;
        }

        /// <summary>
        /// Updates the scroll view content size to accommodate all created panels
        /// </summary>
        private void UpdateScrollViewContentSize(int panelCount)
        {
            if (scrollViewContent == null)
                return;

            // Content size = (panelCount * panelWidth) + ((panelCount - 1) * spacing) + endPadding
            float totalWidth = (panelCount * panelSize.x) + ((panelCount - 1) * panelSpacing) + endPadding;
            scrollViewContent.sizeDelta = new Vector2(totalWidth, panelSize.y);
        }

        private void SetPanelsActive(List<GameObject> panels, bool active)
        {
            foreach (var panel in panels)
            {
                // Null entries are skipped; they can appear once Unity destroys a panel object
                // that is still listed.
                if (panel != null)
                    panel.SetActive(active);
            }
        }

        private void ClearPanels(List<GameObject> panels)
        {
            foreach (var panel in panels)
            {
                if (panel != null)
                {
                    GamePanelController controller = panel.GetComponent<GamePanelController>();
                    if (controller != null)
                        controller.OnPlayPressed.RemoveListener(HandleGamePanelPlayPressed);
                    
                    Destroy(panel);
                }
            }
            // Clearing here keeps the list from holding references to destroyed objects.
            panels.Clear();
        }

        private void UpdateButtonStates()
        {
            // Check that button sprites are assigned
            if (selectedButtonSprite == null || unselectedButtonSprite == null)
            {
                // Returning here leaves every tab's sprite, font and color unchanged, including
                // the label styling.
                Log.W("[MainHubGamePanelsController] Button sprites not assigned! Please assign in Inspector:\nSelected: .../Light Green/ps_genbutton_lightgreen_state1.png\nUnselected: .../Grey/ps_genbutton_grey_state1.png");
                return;
            }

            // Update button visual states using sprite assets
            UpdateSingleButtonState(pokerButton, pokerButtonLabel, currentSelection == GameCategory.Poker);
            UpdateSingleButtonState(tableGamesButton, tableGamesButtonLabel, currentSelection == GameCategory.TableGames);
            UpdateSingleButtonState(promotionsButton, promotionsButtonLabel, currentSelection == GameCategory.Promotions);
        }

        private void UpdateSingleButtonState(Button button, TextMeshProUGUI label, bool isSelected)
        {
            if (button == null)
                return;

            // The Image on the button's own GameObject receives the sprite. A button without one
            // still gets its label restyled.
            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage != null)
            {
                // Change button sprite based on selection state
                buttonImage.sprite = isSelected ? selectedButtonSprite : unselectedButtonSprite;
            }

            // Update text color and font based on selection state
            if (label != null)
            {
                if (isSelected)
                {
                    // Selected state: Use Handjet-Bold SDF and Handjet-Bold Atlas shadow material
                    if (selectedFont != null)
                        label.font = selectedFont;
                    // When no selected material is assigned, the label keeps whatever material it
                    // had before.
                    if (selectedFontMaterial != null)
                        label.fontSharedMaterial = selectedFontMaterial;
                    // Set custom color #FFFEEF for selected tab
                    label.color = new Color32(0xFF, 0xFE, 0xEF, 0xFF);
                }
                else
                {
                    // Unselected state: Use Handjet-SemiBold SDF with its own material
                    if (unselectedFont != null)
                        label.font = unselectedFont;
                    // IMPORTANT: Use the Handjet-SemiBold SDF's own material, not Bold's material
                    label.fontSharedMaterial = label.font.material;
                    // Set custom color #000000 for unselected tabs
                    label.color = new Color32(0x00, 0x00, 0x00, 0xFF);
                }
            }
        }

        private void OnPokerButtonClicked()
        {
            // Re-tapping the active tab does nothing, so the scroll position, click sound and
            // saved category stay as they are.
            if (currentSelection != GameCategory.Poker)
                ShowGameCategory(GameCategory.Poker);
        }

        private void OnTableGamesButtonClicked()
        {
            if (currentSelection != GameCategory.TableGames)
                ShowGameCategory(GameCategory.TableGames);
        }
        
        /// <summary>
        /// The pulse is stopped and the flag saved even when Promotions is already the active tab.
        /// </summary>
        private void OnPromotionsButtonClicked()
        {
            // Stop the attention pulse and remember the player has engaged.
            StopPromotionsPulse();
            if (PlayerPrefs.GetInt(PROMOTIONS_BUTTON_TAPPED_KEY, 0) == 0)
            {
                PlayerPrefs.SetInt(PROMOTIONS_BUTTON_TAPPED_KEY, 1);
                // Saved immediately so the pulse does not return on the next launch, even if the
                // app is killed without a normal quit.
                PlayerPrefs.Save();
            }
            
            if (currentSelection != GameCategory.Promotions)
                ShowGameCategory(GameCategory.Promotions);
        }

        /// <summary>
        /// Starts the slow scale pulse on the Promotions tab when the player
        /// has never tapped it before. Uses player prefs as the persistence flag.
        /// </summary>
        private void TryStartPromotionsPulse()
        {
            if (promotionsButton == null)
                return;
            if (PlayerPrefs.GetInt(PROMOTIONS_BUTTON_TAPPED_KEY, 0) != 0)
                return;
            
            // Stopping first ensures at most one pulse coroutine runs, even if this is ever called
            // again.
            StopPromotionsPulse();
            promotionsPulseCoroutine = StartCoroutine(PromotionsPulseRoutine());
        }

        /// <summary>
        /// Stops the pulse coroutine and resets the button scale to its original.
        /// </summary>
        private void StopPromotionsPulse()
        {
            if (promotionsPulseCoroutine != null)
            {
                StopCoroutine(promotionsPulseCoroutine);
                promotionsPulseCoroutine = null;
            }
            if (promotionsButton != null)
            {
                // The scale is reset so a pulse stopped mid-cycle does not leave the tab enlarged.
                promotionsButton.transform.localScale = Vector3.one;
            }
        }

        private System.Collections.IEnumerator PromotionsPulseRoutine()
        {
            Transform target = promotionsButton.transform;
            while (true)
            {
                // This gives one full cycle per second of Time.time, with t between 0 and 1. At
                // time 0.25, sin is 1, so t is 1 and the scale is 1.1; at time 0.75, t is 0 and
                // the scale is 1.0.
                float t = (Mathf.Sin(Time.time * 2f * Mathf.PI) + 1f) * 0.5f;
                float scale = Mathf.Lerp(1.0f, 1.1f, t);
                target.localScale = new Vector3(scale, scale, 1f);
                // Yielding null advances one step per rendered frame, and the loop runs until
                // StopCoroutine is called.
                yield return null;
            }
        }

        /// <summary>
        /// Handles what happens when a GamePanel's Play button is pressed
        /// </summary>
        private void HandleGamePanelPlayPressed(string gameType)
        {
            string analyticsGameType = ConvertToAnalyticsGameType(gameType);
            // Tracking happens before navigation and for every type, including types that only
            // reach the warning branch below.
            AmplitudeManager.Instance?.TrackGameSelected(analyticsGameType);
            
            // Games that need stake selection go through it
            if (gameType == "blackjack" || gameType == "nl-holdem")
            {
                ShowStakeSelection(gameType);
            }
            // Games that go directly to their scene
            else if (gameType == "jackpotsng")
            {
                // jackpotsng opens the same stake prefab, configured for sit-and-go entry fees
                // instead of a game scene.
                ShowSNGEntryFeeSelection();
            }
            else if (gameType == "plinko")
            {
                // If no SceneTransitionManager exists, the press is silently ignored apart from
                // the analytics call above.
                if (SceneTransitionManager.Instance != null)
                    SceneTransitionManager.Instance.GoToPlinkoScene();
            }
            else if (gameType == "roulette")
            {
                ShowStakeSelection(gameType);
            }
            else if (gameType == "powerpump")
            {
                if (SceneTransitionManager.Instance != null)
                    SceneTransitionManager.Instance.GoToPowerPumpScene();
            }
            else if (gameType == "sports")
            {
                if (SceneTransitionManager.Instance != null)
                    SceneTransitionManager.Instance.GoToSportsBettingScene();
            }
            else if (gameType == "slots")
            {
                if (SceneTransitionManager.Instance != null)
                    SceneTransitionManager.Instance.GoToSlotMachine();
            }
            else
            {
                // Any type not matched above lands here, including mtt and craps from the panel
                // tables.
                Log.W($"[MainHubGamePanelsController] No navigation logic for game type: {gameType}");
            }
        }

        /// <summary>
        /// Shows the stake selection panel (instantiates prefab in current scene)
        /// </summary>
        private void ShowStakeSelection(string gameType)
        {
            if (gameStakeSelectionPrefab != null)
            {
                // Find the Canvas in the scene (or parent if nested)
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas == null)
                {
                    canvas = UnityEngine.Object.FindObjectOfType<Canvas>();
                }

                if (canvas != null)
                {
                    // Instantiate as child of Canvas
                    GameObject panel = Instantiate(gameStakeSelectionPrefab, canvas.transform);
                    GameStakeSelectionController controller = panel.GetComponent<GameStakeSelectionController>();
                    if (controller != null)
                    {
                        if (gameType == "nl-holdem")
                        {
                            controller.ConfigureForGame("Poker", "PokerScene");
                        }
                        else if (gameType == "roulette")
                        {
                            controller.ConfigureForGame("Roulette", "RouletteScene");
                        }
                        else
                        {
                            // Blackjack is the fallback, since the only other caller path passes
                            // "blackjack".
                            controller.ConfigureForGame("Blackjack", "BlackjackScene");
                        }
                        // Show is called only when the prefab carries
                        // GameStakeSelectionController. Otherwise the instantiated object stays in
                        // the hierarchy without being configured.
                        controller.Show();
                    }
                }
                else
                {
                    Log.E("[MainHubGamePanelsController] Could not find Canvas in scene!");
                }
            }
            else
            {
                Log.E("[MainHubGamePanelsController] gameStakeSelectionPrefab not assigned!");
            }
        }

        /// <summary>
        /// Converts internal game type string to analytics-friendly game type
        /// </summary>
        private string ConvertToAnalyticsGameType(string internalGameType)
        {
            switch (internalGameType)
            {
                case "nl-holdem":
                    return "poker_cash";
                case "jackpotsng":
                    return "jackpot_sng";
                case "blackjack":
                    return "blackjack";
                case "plinko":
                    return "plinko";
                case "roulette":
                    return "roulette";
                case "powerpump":
                    return "power_pump";
                case "sports":
                    return "sports_betting";
                case "slots":
                    return "slots";
                default:
                    // Unlisted types pass through unchanged, so "mtt" is reported as "mtt".
                    return internalGameType;
            }
        }

        /// <summary>
        /// Shows the SNG entry fee selection panel (same as JackpotSNG Play button)
        /// </summary>
        private void ShowSNGEntryFeeSelection()
        {
            // Uses the same prefab and the same canvas lookup as ShowStakeSelection; only the
            // configure call differs.
            if (gameStakeSelectionPrefab != null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas == null)
                {
                    canvas = UnityEngine.Object.FindObjectOfType<Canvas>();
                }

                if (canvas != null)
                {
                    GameObject panel = Instantiate(gameStakeSelectionPrefab, canvas.transform);
                    GameStakeSelectionController controller = panel.GetComponent<GameStakeSelectionController>();
                    if (controller != null)
                    {
                        controller.ConfigureForSNG();
                        controller.Show();
                    }
                }
                else
                {
                    Log.E("[MainHubGamePanelsController] Could not find Canvas in scene!");
                }
            }
            else
            {
                Log.E("[MainHubGamePanelsController] gameStakeSelectionPrefab not assigned!");
            }
        }

        /// <summary>
        /// Data object for game panel configuration
        /// </summary>
        [System.Serializable]
        private class GamePanelData
        {
            /// <summary>
            /// Must match one of the strings handled in HandleGamePanelPlayPressed, or a Play press
            /// only logs a warning.
            /// </summary>
            public string gameType;
            public bool isComingSoon;
        }
    }
}
