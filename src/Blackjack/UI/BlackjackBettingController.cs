using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.Core;
using LorlaVo.Blackjack.Audio;
using LorlaVo.Managers;
using LorlaVo.Haptics;
using LorlaVo.Utilities;
using LorlaVo.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using LorlaVo.Monetization;

namespace LorlaVo.Blackjack.UI
{
  /// <summary>
  /// Betting state for up to three hands. Each hand's bet is stored per index (0-2) and pushed to
  /// the multi-hand manager. OnBetsConfirmed carries only hands with a non-zero bet.
  /// </summary>
  public class BlackjackBettingController : MonoBehaviour
  {
    [Header("Betting Panel")]
    [SerializeField] private GameObject bettingPanel;
    [SerializeField] private GameObject bettingArea; // Betting-only area (hides when TapToPlay pressed)
    [SerializeField] private GameObject bettingButtons; // Bet controls (Undo/Deal OR InsufficientFunds) - under bettingArea
    [SerializeField] private Button dealButton; // Button to confirm and deal bets
    [SerializeField] private Button undoButton; // Button to undo/clear current bet

    [Header("Bet Amount Buttons (3 buttons: Low/Medium/High)")]
    [SerializeField] private Button[] betButtons = new Button[3];
    
    // Bet amounts are set programmatically based on table settings
    // These are helper fields, not meant to be set in Inspector
    [HideInInspector]
    [SerializeField] private int[] betAmounts = new int[] { 100, 200, 500 };

    [Header("Hand Activation (3 TapToPlay buttons)")]
    [SerializeField] private Button[] tapToPlayButtons = new Button[3]; // Hand 0, 1, 2
    [SerializeField] private TextMeshProUGUI[] tapToPlayLabels = new TextMeshProUGUI[3]; // "Tap to play" or ""
    
    // Chip text color - applied at runtime via code (not synced from prefabs)
    private static readonly Color chipTextColor = new Color(1f, 0.996f, 0.937f, 1f); // #FFFEEF - #FFF5E1 300
    
    [Header("Bet Button Chip Images")]
    [SerializeField] private Image[] betButtonChipImages = new Image[3]; // Chip images for each bet button (Low/Medium/High)
    
    // Multi-hand bet state
    private long[] handBets = new long[3]; // Bet amount for each hand (0 = not yet bet)
    /// <summary>
    /// A hand can be active with a zero bet, for example after an undo. Show() reactivates every
    /// hand whose bet is still above zero.
    /// </summary>
    private bool[] handsActive = new bool[3]; // Whether each hand is active (visible and receiving cards)
    /// <summary>
    /// Bet buttons and undo act only on this hand. It stays set after a bet so undo and the labels
    /// know which hand to target.
    /// </summary>
    private int activeHandIndex = -1; // Currently active hand for bet placement (-1 = none)
    /// <summary>
    /// When false, TapToPlay is ignored and every TapToPlay button is hidden. Only
    /// OnDealButtonClicked sets it false. Show, ResetForNewRound, ClearAllBets and
    /// RestoreBettingAfterRejectedDeal set it back to true.
    /// </summary>
    private bool isInBettingRound = true; // Whether we're still in betting phase
    
    [Header("Bet Display")]
    [SerializeField] private TextMeshProUGUI totalBetLabel;
    [SerializeField] private TextMeshProUGUI balanceLabel;

    [Header("References")]
    [SerializeField] private BlackjackMultiHandManager multiHandManager;
    [SerializeField] private BlackjackAudioController audioController;

    // Runtime state
    private long selectedBetAmount;
    private long playerBalance;
    private TableData currentTable;
    /// <summary>
    /// While true, UpdateUI returns early, so labels and buttons keep their state from the moment
    /// of the deal.
    /// </summary>
    private bool bettingComplete = false;
    private int currentTableId; // Store table ID for parsing bet amounts
    private bool isTutorialMode = false; // When true, skip HideBettingArea() so betting buttons stay visible for tutorial
    
    // Sprite caching with reference counting
    private Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Holds the Addressables handle for each cached sprite so OnDestroy can release it. Each
    /// handle is stored once per cache key; a second load of the same key is not recorded here.
    /// </summary>
    private Dictionary<string, AsyncOperationHandle<Sprite>> spriteCacheHandles = new Dictionary<string, AsyncOperationHandle<Sprite>>();

    // Events
    public System.Action<List<HandBet>> OnBetsConfirmed; // Called when player confirms bets
    public System.Action<int> OnHandActivated; // Called when a hand is activated
    public System.Action<int> OnHandDeactivated; // Called when a hand is deactivated

    private void Awake()
    {
      // Initialize bet amounts array
      betAmounts = new int[] { 100, 200, 500 }; // Default, already initialized
      
      // Ensure betting area never blocks raycasts to split buttons
      if (bettingArea != null)
      {
        // The betting area's background image would otherwise sit over the split buttons and
        // swallow their clicks. ShowBettingArea repeats this because the area may be re-enabled
        // later.
        Image bettingAreaImage = bettingArea.GetComponent<Image>();
        if (bettingAreaImage != null)
        {
      bettingAreaImage.raycastTarget = false; // Critical: Prevent blocking clicks
        }
      }
      
      SetupButtons();
      // The panel starts hidden; Show() must be called before the player can bet.
      Hide(); // Start hidden
    }

    private void SetupButtons()
    {
      // Setup bet amount buttons
      for (int i = 0; i < betButtons.Length; i++)
      {
        // A fresh local per iteration, so each listener keeps its own index instead of sharing the
        // loop variable's final value.
        int buttonIndex = i; // Capture for lambda
        if (betButtons[i] != null)
        {
          // Clears listeners first so calling SetupButtons again does not stack duplicate click
          // handlers. The deal and undo buttons below are not cleared this way.
          betButtons[i].onClick.RemoveAllListeners();
        betButtons[i].onClick.AddListener(() => OnBetButtonClicked(buttonIndex));
        betButtons[i].interactable = true; // Ensure buttons are clickable
        }
        else
        {
          Log.W($"[BlackjackBettingController] Bet button {i} is null!");
        }
      }
      
      // Setup tapToPlay buttons (one per hand)
      for (int i = 0; i < tapToPlayButtons.Length; i++)
      {
        int handIndex = i; // Capture for lambda
        if (tapToPlayButtons[i] != null)
        {
          tapToPlayButtons[i].onClick.RemoveAllListeners();
        tapToPlayButtons[i].onClick.AddListener(() => OnTapToPlayClicked(handIndex));
        tapToPlayButtons[i].interactable = true; // Ensure buttons are clickable
        }
        else
        {
          Log.W($"[BlackjackBettingController] TapToPlay button {i} is null!");
        }
      }

      // Setup action buttons
      if (dealButton != null)
        dealButton.onClick.AddListener(OnDealButtonClicked);
      
      if (undoButton != null)
        undoButton.onClick.AddListener(UndoLastBet);
    }

    /// <summary>
    /// Initializes the betting controller with tableId (reads from local BlackjackTables database)
    /// </summary>
    public void InitializeWithTableId(int tableId, long balance)
    {
      // Unlike Initialize, this keeps any existing hand bets and does not reset selectedBetAmount.
      currentTableId = tableId;
      playerBalance = balance;
      
      // Get table settings from local database
      var tableSettings = BlackjackTables.GetTableSettings(tableId);
      
      // Update bet amounts from local database
      betAmounts[0] = tableSettings.lowBetAmount;
      // Assumes betAmounts has at least three slots. Awake sets it to three entries before this
      // can run.
      betAmounts[1] = tableSettings.mediumBetAmount;
      betAmounts[2] = tableSettings.highBetAmount;
      
      // Convert to TableData for compatibility with existing code
      currentTable = new TableData
      {
        id = tableSettings.tableId,
        name = tableSettings.tableName,
        minBet = tableSettings.minBet,
        maxBet = tableSettings.maxBet,
        stakeLevel = tableSettings.minBet
      };
      
      // Update bet button labels with formatted suggested bet amounts
      // Use fixed chip text color (won't inherit from selectable states on press)
      for (int i = 0; i < betButtons.Length && i < betAmounts.Length; i++)
      {
        if (betButtons[i] != null)
        {
          TextMeshProUGUI buttonText = betButtons[i].GetComponentInChildren<TextMeshProUGUI>();
          if (buttonText != null)
          {
            // Labels are refreshed here because the amounts can change per table. The button index
            // maps to betAmounts by position (0 low, 1 medium, 2 high).
            buttonText.text = UtilitiesManager.FormatNumberCompact(betAmounts[i]);
            buttonText.color = chipTextColor; // Fixed color - won't change on press
          }
        }
      }
      
      // Load and apply chip sprites to button chip images
      UpdateBetButtonChipImages();
      
      UpdateBalanceLabel();
      UpdateUI();
    }

    /// <summary>
    /// Initializes the betting controller with table and balance info
    /// </summary>
    public void Initialize(TableData table, long balance)
    {
      // Requires a non-null table; GetSuggestedBets is called on it without a check.
      currentTable = table;
      playerBalance = balance;
      
      // Update bet amounts from table if available
      int[] tableBets = table.GetSuggestedBets();
      // If fewer than three suggested bets come back, the previous amounts stay, e.g. the {100,
      // 200, 500} set in Awake.
      if (tableBets != null && tableBets.Length >= 3)
      {
        betAmounts[0] = tableBets[0];
        betAmounts[1] = tableBets[1];
        betAmounts[2] = tableBets[2];
      }
      
      // Update bet button labels with formatted suggested bet amounts
      // Use fixed chip text color (won't inherit from selectable states on press)
      for (int i = 0; i < betButtons.Length && i < betAmounts.Length; i++)
      {
        if (betButtons[i] != null)
        {
          TextMeshProUGUI buttonText = betButtons[i].GetComponentInChildren<TextMeshProUGUI>();
          if (buttonText != null)
          {
            buttonText.text = UtilitiesManager.FormatNumberCompact(betAmounts[i]);
            buttonText.color = chipTextColor; // Fixed color - won't change on press
          }
        }
      }
      
      // Load and apply chip sprites to button chip images
      UpdateBetButtonChipImages();
      
      // Always start fresh - clear any residual bets from previous sessions
      ClearAllBets();
      
      // Set initial selected amount to suggested Medium value (for remote server bet label updates)
      selectedBetAmount = betAmounts[1]; // Medium is index 1
      
      UpdateUI();
    }

    /// <summary>
    /// Updates the bet button chip images with flat chip sprites
    /// </summary>
    private void UpdateBetButtonChipImages()
    {
      for (int i = 0; i < betButtonChipImages.Length && i < betAmounts.Length; i++)
      {
        // Buttons without a chip image are skipped; their text label is still set by the caller.
        if (betButtonChipImages[i] == null) continue;

        int betAmount = betAmounts[i];
        string addressableKey = GetFlatChipAddressableKey(betAmount);
        
        if (!string.IsNullOrEmpty(addressableKey))
        {
          LoadAndApplyChipSprite(betButtonChipImages[i], addressableKey, betAmount, i);
        }
        else
        {
          Log.W($"[BlackjackBettingController] No chip mapping found for bet amount: {betAmount}");
        }
      }
    }

    /// <summary>
    /// Loads chip sprite from Addressables and applies it to the image
    /// </summary>
    private void LoadAndApplyChipSprite(Image image, string addressableKey, int betAmount, int buttonIndex)
    {
      // The cache is keyed by amount, not by Addressables key, so two buttons with the same amount
      // share one load after the first finishes. Loads started before it completes each run
      // separately.
      string cacheKey = $"flat_{betAmount}";
      
      // Check cache first
      if (spriteCache.TryGetValue(cacheKey, out Sprite cachedSprite))
      {
        ApplyChipSpriteToImage(image, cachedSprite, betAmount, buttonIndex);
        return;
      }

      // Load sprite
      var loadHandle = Addressables.LoadAssetAsync<Sprite>(addressableKey);
      
      // Capture variables for closure
      var localImage = image;
      // Copies for the completion callback, which may run in a later frame after these values
      // would otherwise change.
      var localCacheKey = cacheKey;
      var localBetAmount = betAmount;
      var localButtonIndex = buttonIndex;
      
      loadHandle.Completed += (op) =>
      {
        if (op.Status == AsyncOperationStatus.Succeeded)
        {
          // Cache sprite
          if (!spriteCache.ContainsKey(localCacheKey))
          {
            // Only the first completed load for a key is cached and tracked. Later duplicate loads
            // still apply their sprite but are not stored, so OnDestroy does not release them.
            spriteCache[localCacheKey] = op.Result;
            spriteCacheHandles[localCacheKey] = op;
          }

          // Apply to image
          if (localImage != null)
          {
            // Unity's null check on the Image also catches a destroyed component, since the load
            // may finish after the image is gone.
            ApplyChipSpriteToImage(localImage, op.Result, localBetAmount, localButtonIndex);
          }
        }
        else
        {
          Log.W($"[BlackjackBettingController] Failed to load chip sprite for value {localBetAmount}");
        }
      };
    }

    /// <summary>
    /// Applies the chip sprite to the image - just sets sprite, no color modification
    /// </summary>
    private void ApplyChipSpriteToImage(Image image, Sprite sprite, int betAmount, int buttonIndex)
    {
      image.sprite = sprite;
      // SetNativeSize sizes the rect to the sprite. The scale is reset below so an inherited scale
      // does not enlarge the native size again.
      image.SetNativeSize();
      
      // Reset scale to 1 - the native size is the correct size
      image.transform.localScale = Vector3.one;
    }

    /// <summary>
    /// Gets the Addressable key for a Flat chip based on bet amount
    /// Uses the mapping from ChipSpriteKeys
    /// </summary>
    private string GetFlatChipAddressableKey(int betAmount)
    {
      return LorlaVo.UI.ChipSpriteKeys.GetFlatKey(betAmount);
    }

    /// <summary>
    /// Shows the betting panel and ensures it's ready for input
    /// Always shows in clean "Place your bets" state - chip selection is done at casino/selection menu
    /// </summary>
    public void Show()
    {
      if (bettingPanel != null)
      {
        bettingPanel.SetActive(true);
      }
      
      // Reopening the panel always starts an open betting round, even right after a deal.
      bettingComplete = false;
      isInBettingRound = true;
      
      // Check if we should show betting controls (if there's an existing bet, keep them visible)
      bool hasExistingBet = GetTotalBet() > 0;
      
      // Restore hands that have bets (for continue betting after a deal)
      // Hands are kept visible if they had bets, so restore their active state
      for (int i = 0; i < 3; i++)
      {
        // Hands keep their bets between rounds, e.g. a hand with 200 bet is reactivated and shown
        // again without a new TapToPlay.
        if (handBets[i] > 0)
        {
          handsActive[i] = true;
        }
      }
      
      // Hide betting area initially (only TapToPlay buttons visible)
      // If there's an existing bet, show betting controls after container is properly sized
      if (hasExistingBet)
      {
        // Delay showing betting controls to allow container to be properly sized
        StartCoroutine(ShowBettingControlsDelayed());
      }
      else
      {
        // With no bet there is nothing to undo or deal, so only the TapToPlay buttons stay visible
        // until a hand is tapped.
        HideBettingArea();
      }
      
      // Controller starts hidden by default
      // Parent GameObject controls overall visibility
      
      UpdateTapToPlayButtons();
      UpdateUI();
    }

    /// <summary>
    /// Hides the betting panel
    /// </summary>
    public void Hide()
    {
      if (bettingPanel != null)
      {
        bettingPanel.SetActive(false);
      }
    }
    
    /// <summary>
    /// Activates a hand and notifies multiHandManager (deferred to avoid triggering CanvasVisibilityController during same frame)
    /// </summary>
    private IEnumerator ActivateHandNextFrame(int handIndex)
    {
      // Wait one frame to avoid triggering other canvas controllers' OnEnable callbacks during same frame
      yield return null;
      
      if (multiHandManager != null)
      {
        multiHandManager.SetActiveHand(handIndex);
      }
      OnHandActivated?.Invoke(handIndex);
    }

    /// <summary>
    /// Shows betting controls after a delay to allow container to be properly sized
    /// Called when showing betting panel with existing bets (from continue betting)
    /// </summary>
    private IEnumerator ShowBettingControlsDelayed()
    {
      // Wait for end of frame to ensure layout rebuild completes (only when showing panel with existing bets)
      yield return new WaitForEndOfFrame();
      
      // Wait one more frame to ensure container is properly sized
      yield return null;
      
      // Now show betting area with proper position/size
      ShowBettingArea();
    }

    /// <summary>
    /// Hides the betting area (betting buttons and chip selection)
    /// Keeps the TapToPlay buttons visible for hand selection
    /// When tutorial mode is enabled, does nothing so betting buttons stay visible.
    /// </summary>
    public void HideBettingArea()
    {
      // In tutorial mode the whole method is a no-op, so the deal and undo buttons also stay in
      // their current state.
      if (isTutorialMode)
        return;
      if (bettingButtons != null)
      {
        bettingButtons.SetActive(false);
      }
      
      // Explicitly ensure deal and undo buttons are hidden when hiding betting area
      if (dealButton != null)
      {
        dealButton.gameObject.SetActive(false);
      }
      
      if (undoButton != null)
      {
        undoButton.gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// Enables tutorial mode: HideBettingArea() will not hide betting buttons during welcome playthrough.
    /// </summary>
    public void EnableTutorialMode()
    {
      isTutorialMode = true;
    }

    /// <summary>
    /// Disables tutorial mode so betting panel can be hidden again.
    /// </summary>
    public void DisableTutorialMode()
    {
      isTutorialMode = false;
    }

    /// <summary>
    /// Shows the betting area (betting buttons for chip selection, deal, undo)
    /// Shows all betting controls (bet buttons, deal, undo)
    /// </summary>
    public void ShowBettingArea()
    {
      if (bettingArea != null)
      {
        bettingArea.SetActive(true);
        
        // Ensure betting area image doesn't block split button clicks
        Image bettingAreaImage = bettingArea.GetComponent<Image>();
        if (bettingAreaImage != null)
        {
          bettingAreaImage.raycastTarget = false; // Prevent blocking split button clicks
        }
      }
      
      if (bettingButtons != null)
      {
        bettingButtons.SetActive(true);
      }
      
      // Explicitly ensure deal and undo buttons are visible
      if (dealButton != null)
      {
        dealButton.gameObject.SetActive(true);
      }
      
      if (undoButton != null)
      {
        undoButton.gameObject.SetActive(true);
      }
      
      // Force canvas update to ensure all buttons are properly rendered
      Canvas.ForceUpdateCanvases();
      
      // Force layout rebuild to ensure containers are properly sized
      if (bettingArea != null && bettingArea.GetComponent<LayoutGroup>() != null)
      {
        // The rebuild runs right after visibility changes so the newly enabled buttons get a
        // correct size in this frame instead of the next.
        LayoutRebuilder.ForceRebuildLayoutImmediate(bettingArea.GetComponent<RectTransform>());
      }
      
      // Ensure all bet buttons are interactable and properly set up
      for (int i = 0; i < betButtons.Length; i++)
      {
        if (betButtons[i] != null)
        {
          betButtons[i].interactable = true;
        }
      }
    }

    /// <summary>
    /// Resets hand active states for a new round - existing bets are kept
    /// </summary>
    public void ResetForNewRound()
    {
      // Clear hand active states for new round
      for (int i = 0; i < 3; i++)
      {
        // Active flags and the selected hand are cleared, but handBets is kept. The betting area
        // is shown only if some bet is still above zero.
        handsActive[i] = false;
      }
      activeHandIndex = -1;
      bettingComplete = false;
      isInBettingRound = true;

      bool hasExistingBet = GetTotalBet() > 0;

      if (bettingArea != null)
      {
        // Only the area's active state changes here. The bettingButtons child and the deal and
        // undo buttons keep their last visibility.
        bettingArea.SetActive(hasExistingBet);
      }

      UpdateTapToPlayButtons();
    }
    
    /// <summary>
    /// Clears all bets and hand active states
    /// </summary>
    public void ClearAllBets()
    {
      // Reset bets and hand active states
      for (int i = 0; i < 3; i++)
      {
        handBets[i] = 0;
        handsActive[i] = false;
      }      // No need to call SetActiveHand here since we're clearing everything at once
      
      activeHandIndex = -1;
      bettingComplete = false;
      isInBettingRound = true;
      
      // Hide betting area until a hand is activated
      if (bettingArea != null)
      {
        // Unlike HideBettingArea, this hides the whole area and ignores tutorial mode.
        bettingArea.SetActive(false);
      }
      
      UpdateTapToPlayButtons();
      UpdateUI();
    }

    #region Bet Selection

    /// <summary>
    /// Handles tapToPlay button click for hand activation
    /// Activates a hand by making it visible and receiving cards
    /// </summary>
    private void OnTapToPlayClicked(int handIndex)
    {
      if (handIndex < 0 || handIndex >= 3) 
      {
        return;
      }
      
      // Don't allow activating hands after betting round ends
      if (!isInBettingRound) 
      {
        return;
      }

      // Play activation sound
      if (audioController != null)
      {
        // The sound plays even when the tapped hand is already the active one.
        audioController.PlayHandActivate();
      }

      // Activate the hand (visible and receiving cards)
      handsActive[handIndex] = true;
      activeHandIndex = handIndex;

      // Show betting area when hand is activated
      ShowBettingArea();

      // Notify multi-hand manager to enable this hand
      if (multiHandManager != null)
      {
        multiHandManager.SetActiveHand(handIndex);
      }

      UpdateTapToPlayButtons();
      
      // Notify listeners that a hand was activated (for tutorial guidance)
      OnHandActivated?.Invoke(handIndex);
    }

    /// <summary>
    /// Handles betting button clicks (chip selection)
    /// Places a bet on the currently active hand
    /// </summary>
    private void OnBetButtonClicked(int buttonIndex)
    {
      // This guard and all limit checks below use the bet amounts and table of the last Initialize
      // call. currentTable must be set before any bet button is pressed.
      if (buttonIndex < 0 || buttonIndex >= betAmounts.Length) 
  {
        Log.E($"[BlackjackBettingController] Invalid button index: {buttonIndex}");
        return;
      }

      // Must have an active hand to place bets
      if (activeHandIndex < 0)
      {
        Log.W($"[BlackjackBettingController] No hand active. Press TapToPlay first.");
        return;
      }

      // Use the actual bet amount from the button, not a pool-based mapping
      // This allows server updates to change bet amounts between rounds
      int betAmount = betAmounts[buttonIndex];
      
      // Enforce table min/max limits
      if (betAmount < currentTable.minBet || betAmount > currentTable.maxBet)
      {
        // A chip that is smaller than the table minimum or larger than the maximum is rejected
        // outright rather than clamped.
        Log.W($"[BlackjackBettingController] Bet amount {betAmount} outside table limits");
        return;
      }
      
      // Calculate what this hand's total bet would become
      long newHandBet = handBets[activeHandIndex] + betAmount;
      
      // Enforce max bet limit - cap the hand's bet at table max
      if (newHandBet > currentTable.maxBet)
      {
        // Clamps the sum, not the chip. For example, with maxBet 1000, a hand at 900 plus a 500
        // chip becomes 1000.
        newHandBet = currentTable.maxBet;
      }
      
      // Check if already at max bet for this hand
      if (handBets[activeHandIndex] >= currentTable.maxBet)
      {
        // This check follows the clamp. A hand already at the max would clamp to the same value,
        // so the negative sound is played instead.
        Log.W($"[BlackjackBettingController] Already at max bet: {currentTable.maxBet}");
        // Play negative sound indicating max reached
        if (AudioManager.Instance != null)
        {
          AudioManager.Instance.PlaySFX("short-negative-arp", 1f);
        }
        return;
      }
      
      // Check if this would exceed player balance for this hand's bet
      // Calculate new hand bet amount and check against remaining balance
      long totalBetAfter = GetTotalBet() - handBets[activeHandIndex] + newHandBet;
      // Counts the other hands' bets plus this hand's new total. For example, with bets 300 and
      // 200, adding 500 to the 200 hand gives 300 + 700 = 1000, which must not exceed the balance.
      if (totalBetAfter > playerBalance)
      {
          Log.W($"[BlackjackBettingController] Insufficient balance: {totalBetAfter} > {playerBalance}");
          ShowInsufficientBalancePrompt();
          return;
      }
      
      // Add to hand's total bet
      handBets[activeHandIndex] = newHandBet;
      // Only the last chip amount is recorded, not the hand's running total.
      selectedBetAmount = betAmount;
      
      // Ensure multi-hand manager reference is valid (in case it was lost after action button press)
      if (multiHandManager == null)
      {
        // Looks the manager up again if the serialized reference was lost.
        multiHandManager = FindObjectOfType<BlackjackMultiHandManager>();
      }
      
      // Set the hand bet on the multi-hand manager
      if (multiHandManager != null)
      {
        multiHandManager.SetHandBet(activeHandIndex, handBets[activeHandIndex]);
      }
      else
      {
        Log.E($"[BlackjackBettingController] MultiHandManager not found!");
      }

      // Play chip place sound
      if (audioController != null)
      {
        audioController.PlayChipPlace();
      }
      
      // Play selection haptic feedback for bet placement
      HapticsManager.Instance?.TriggerSelectionFeedback();

      // DON'T clear activeHandIndex - we need it to know WHICH hand's button to hide/show
      
      // Update TapToPlay buttons for all hands (including active hand)
      UpdateTapToPlayButtons();
      UpdateUI();
    }

    #endregion

    #region Action Handlers
    

    /// <summary>
    /// Handles deal button click - confirms bets and starts the hand
    /// </summary>
    private void OnDealButtonClicked()
    {
      long totalBet = GetTotalBet();
      
      // A deal with no bet is ignored here; the deal button is also hidden in that state by
      // UpdateDealButtonState.
      if (totalBet <= 0)
      {
        Log.W($"[BlackjackBettingController] Cannot deal with zero bet");
        return;
      }
      
      // Validate balance
      if (totalBet > playerBalance)
      {
        Log.W($"[BlackjackBettingController] Insufficient balance");
        ShowInsufficientBalancePrompt();
        return;
      }
      
      // Create list of hand bets
      List<HandBet> bets = new List<HandBet>();
      for (int i = 0; i < 3; i++)
      {
        // Only hands with a bet are sent. An active hand with a zero bet is left out.
        if (handBets[i] > 0)
        {
          bets.Add(new HandBet { index = i, amount = handBets[i] });
        }
      }

      // Lock betting
      bettingComplete = true;
      isInBettingRound = false;

      // Hide betting UI and all action buttons
      if (bettingButtons != null)
      {
        bettingButtons.SetActive(false);
      }
      
      // Explicitly ensure deal and undo buttons are hidden
      if (dealButton != null)
      {
        dealButton.gameObject.SetActive(false);
      }
      
      if (undoButton != null)
      {
        undoButton.gameObject.SetActive(false);
      }

      // Play confirm sound
      if (audioController != null)
      {
        audioController.PlayBetConfirm();
      }
      
      // Play medium haptic feedback for bet confirmation (matches controller's confirm handling)
      HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Medium);

      // Trigger confirmation event with initial bets
      OnBetsConfirmed?.Invoke(bets);
    }

    /// <summary>
    /// Handles undo button click - removes the last bet on the active hand
    /// </summary>
    private void UndoLastBet()
    {
      // Only clear the bet on the currently active hand
      if (activeHandIndex >= 0 && activeHandIndex < 3)
      {
        // Check if this hand has any bets to clear
        if (handBets[activeHandIndex] > 0)
        {
          // Clear the bet for the active hand
          handBets[activeHandIndex] = 0;
          
          // Update the multi-hand manager to show the hand without a bet
          if (multiHandManager != null)
          {
            // A zero bet tells the manager to show the hand with no bet while keeping it visible.
            multiHandManager.SetHandBet(activeHandIndex, 0);
          }
          
          // Don't clear hand state or fold hand - just clear the bet
          // This keeps the hand visible and active, just removes the bet
          
          // Play undo/cancel sound if available
          if (audioController != null)
          {
            audioController.PlayButtonClick(); // Use button click sound for undo action
          }
          
          // Update UI (hides betting area chip slot, shows TapToPlay buttons)
          UpdateTapToPlayButtons();
          UpdateUI();
        }
        else
        {
          Log.W($"[BlackjackBettingController] No bet to clear on active hand {activeHandIndex}");
        }
      }
      else
      {
        Log.W($"[BlackjackBettingController] No hand is currently active/selected");
      }
    }

    #endregion

    #region UI Updates

    /// <summary>
    /// Updates all UI elements (call when total bet, balance, or selection changes)
    /// Skips updates if betting is complete
    /// </summary>
    private void UpdateUI()
    {
      // Don't update UI during cards action state
      if (bettingComplete)
      {
        // Skips the labels and buttons during card play; they are refreshed again once the round
        // is reopened.
        return;
      }
      
      UpdateTotalBetLabel();
      UpdateBalanceLabel();
      UpdateDealButtonState();
      UpdateUndoButtonState();
    }

    /// <summary>
    /// Refreshes TapToPlay button visibility based on current state
    /// Can be called externally to force a refresh (e.g., when Show() is called)
    /// </summary>
    public void RefreshTapToPlayVisibility()
    {
      UpdateTapToPlayButtons();
    }

    /// <summary>
    /// Updates TapToPlay button states and labels for each hand
    /// Buttons are visible during the betting round and hidden once bets are dealt
    /// </summary>
    private void UpdateTapToPlayButtons()
    {
      for (int i = 0; i < 3; i++)
      {
        if (tapToPlayButtons[i] == null || tapToPlayLabels[i] == null) 
        {
          continue;
        }
        
        // Hide ALL TapToPlay buttons when betting round is over (bets confirmed and dealt)
        if (!isInBettingRound)
        {
          tapToPlayButtons[i].gameObject.SetActive(false);
          tapToPlayButtons[i].interactable = false;
          // The active state is also set to false so a hidden button cannot be clicked if it is
          // re-enabled elsewhere before this runs again.
          tapToPlayLabels[i].text = "";
          continue;
        }
        
        // Only show tapToPlay during betting round
        tapToPlayButtons[i].gameObject.SetActive(true);
        tapToPlayButtons[i].interactable = true;
        
        // Update label: show "Tap to play" unless hand already has a bet
        if (handBets[i] > 0)
        {
          // A hand that already has a bet shows no prompt, even when it is the active hand.
          tapToPlayLabels[i].text = "";
        }
        else if (i == activeHandIndex)
        {
          tapToPlayLabels[i].text = "Place bets";
        }
        else
        {
          tapToPlayLabels[i].text = "Tap to play";
        }
      }
    }

    /// <summary>
    /// Updates the total bet label
    /// </summary>
    private void UpdateTotalBetLabel()
    {
      if (totalBetLabel != null)
      {
        long totalBet = GetTotalBet();
        // The "N0" format adds group separators and no decimals, e.g. 12500 becomes "12,500" in an
        // English culture.
        totalBetLabel.text = $"Total Bet: {totalBet:N0}";
      }
    }

    /// <summary>
    /// Updates the player balance label
    /// </summary>
    private void UpdateBalanceLabel()
    {
      if (balanceLabel != null)
      {
        // 4 minimum because it's recommended that balances stay above 1000
        string formattedBalance = UtilitiesManager.FormatNumber(playerBalance, 4);
        balanceLabel.text = formattedBalance;
      }
    }

    /// <summary>
    /// Updates the deal button visibility and interactable state based on whether there is a bet
    /// </summary>
    private void UpdateDealButtonState()
    {
      if (dealButton == null) 
      {
        return;
      }
      
      long totalBet = GetTotalBet();
      // Check if player has enough balance for the total bet
      bool canAfford = totalBet <= playerBalance;
      
      // Show deal button if there's a bet (even if balance is insufficient, user can see their balance)
      bool hasBet = totalBet > 0;
      // Shown and enabled whenever the total bet is above zero, even if it exceeds the balance, so
      // the player still gets the rebuy prompt on deal.
      dealButton.gameObject.SetActive(hasBet);
      dealButton.interactable = hasBet;
    }

    /// <summary>
    /// Updates the undo button state (enabled when there are bets to undo)
    /// </summary>
    private void UpdateUndoButtonState()
    {
      if (undoButton == null) 
      {
        return;
      }
      
      bool hasBets = GetTotalBet() > 0;
      // Show undo button if there's a bet to undo
      undoButton.gameObject.SetActive(hasBets);
      undoButton.interactable = hasBets;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Updates the player balance (call after winning/losing)
    /// </summary>
    public void UpdateBalance(long newBalance)
    {
      // UpdateUI does nothing while bettingComplete is true, so the balance label is refreshed
      // only after the round reopens.
      playerBalance = newBalance;
      UpdateUI();
    }

    /// <summary>
    /// Gets the total bet across all hands
    /// </summary>
    public long GetTotalBet()
    {
      long total = 0;
      for (int i = 0; i < 3; i++)
      {
        total += handBets[i];
      }
      return total;
    }

    /// <summary>
    /// Gets the bet amount for a specific hand
    /// </summary>
    public long GetHandBet(int handIndex)
    {
      // Out-of-range indices return 0, the same as a hand with no bet.
      if (handIndex < 0 || handIndex >= 3)
        return 0;
      return handBets[handIndex];
    }

    /// <summary>
    /// Returns true if betting round is still active (allowing hand activation)
    /// </summary>
    public bool IsInBettingRound()
    {
      return isInBettingRound;
    }

    /// <summary>
    /// Returns true if a hand is currently active for bet placement
    /// </summary>
    public bool HasActiveHand()
    {
      return activeHandIndex >= 0;
    }
    
    /// <summary>
    /// Activates a hand and places a bet on it (used by tutorial playthrough)
    /// </summary>
    /// <param name="handIndex">Hand index (0-2) to activate</param>
    /// <param name="betButtonIndex">Bet button index (0-2) for the bet amount</param>
    public void ActivateHandAndPlaceBet(int handIndex, int betButtonIndex)
    {
      // Tutorial path for placing a bet. It skips the check that the chip lies inside the table
      // min/max, and it raises OnHandActivated only the first time a hand is activated.
      if (!isInBettingRound)
  {
        Log.W($"[BlackjackBettingController] Cannot place bet - not in betting round");
        return;
      }
      
      if (handIndex < 0 || handIndex >= 3)
      {
        Log.W($"[BlackjackBettingController] Invalid hand index: {handIndex}");
        return;
      }
      
      if (betButtonIndex < 0 || betButtonIndex >= betAmounts.Length)
      {
        Log.W($"[BlackjackBettingController] Invalid bet button index: {betButtonIndex}");
        return;
      }
      
      // Activate the hand first (shows betting area and notifies listeners)
      if (!handsActive[handIndex])
      {
        // The hand's active flag is set before the event fires, so listeners see it as active.
        handsActive[handIndex] = true;
        OnHandActivated?.Invoke(handIndex);
        ShowBettingArea();
      }
      
      // Set as active hand for betting
      activeHandIndex = handIndex;
      if (multiHandManager != null)
      {
        multiHandManager.SetActiveHand(handIndex);
      }
      
      // Place bet using the specified bet button
      int betAmount = betAmounts[betButtonIndex];
      long newHandBet = handBets[handIndex] + betAmount;
      
      // Enforce table limits
      if (newHandBet > currentTable.maxBet)
  {
        // The same clamping as OnBetButtonClicked. A chip that would overshoot is cut down to
        // maxBet.
        newHandBet = currentTable.maxBet;
      }
      
      // Check if already at max bet for this hand
      if (handBets[handIndex] >= currentTable.maxBet)
      {
        Log.W($"[BlackjackBettingController] Already at max bet: {currentTable.maxBet}");
        if (AudioManager.Instance != null)
        {
          AudioManager.Instance.PlaySFX("short-negative-arp", 1f);
        }
        return;
      }
      
      // Check balance
      long totalBetAfter = GetTotalBet() - handBets[handIndex] + newHandBet;
      if (totalBetAfter > playerBalance)
      {
        Log.W($"[BlackjackBettingController] Insufficient balance: {totalBetAfter} > {playerBalance}");
        ShowInsufficientBalancePrompt();
        return;
      }
      
      // Place the bet
      handBets[handIndex] = newHandBet;
      selectedBetAmount = betAmount;
      
      // Play chip place sound
      if (audioController != null)
      {
        audioController.PlayChipPlace();
      }
      
      // Update multi-hand manager
      if (multiHandManager != null)
      {
        multiHandManager.SetHandBet(handIndex, handBets[handIndex]);
      }
      
      UpdateTapToPlayButtons();
      UpdateUI();
    }
    
    /// <summary>
    /// Restores betting after a rejected deal request from the server.
    /// Deal errors are recoverable, so the pending bets remain in place.
    /// </summary>
    public void RestoreBettingAfterRejectedDeal()
    {
      // Reopens the round without touching handBets, so the player can retry the deal with the
      // same bets.
      bettingComplete = false;
      isInBettingRound = true;

      ShowBettingArea();
      UpdateTapToPlayButtons();
      UpdateUI();
    }

    private void ShowInsufficientBalancePrompt()
    {
      var sceneController = FindObjectOfType<BlackjackSceneController>();
      var notificationPrefab = sceneController != null ? sceneController.GeneralNotificationPrefab : null;

      // The rebuy offer takes priority. The plain notice is shown only if no rebuy prompt
      // appeared.
      if (RebuyOfferPromptService.TryShowRebuyPrompt("blackjack", notificationPrefab, "Not enough chips to cover that bet."))
        return;

      Transform parent = RebuyOfferPromptService.FindPromptParent();
      // Without a notification prefab or a parent for the prompt, nothing is shown beyond the
      // earlier log warning.
      if (notificationPrefab != null && parent != null)
        GeneralNotificationController.ShowNotification(notificationPrefab, parent, "Not enough chips to cover that bet.", 4f);
    }

    #endregion

    /// <summary>
    /// Clears the chip images before releasing handles, so no image keeps a sprite whose asset may
    /// be unloaded.
    /// </summary>
    private void OnDestroy()
    {
      // Clear sprite references on the chip images
      if (betButtonChipImages != null)
      {
        foreach (var image in betButtonChipImages)
        {
          if (image != null)
          {
            image.sprite = null;
            image.enabled = false;
          }
        }
      }
      
      // Release sprite cache handles
      foreach (var handle in spriteCacheHandles.Values)
      {
        // Only tracked handles are released, one per cache key.
        if (handle.IsValid())
        {
          Addressables.Release(handle);
        }
      }
      
      spriteCacheHandles.Clear();
      spriteCache.Clear();
    }
  }
}
