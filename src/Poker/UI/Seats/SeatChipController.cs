using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using LorlaVo.UI;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI.Seats {
/// <summary>
/// Seat-side chip display: the animated chip count label plus the bet chip stack and its label.
/// lastKnownChips is the target value, currentDisplayedChips is what the label currently shows
/// mid-animation.
/// </summary>
public class SeatChipController : MonoBehaviour
{
    [Header("Chip Count Display")]
    [SerializeField] private TextMeshProUGUI chipCountLabel;
    
    [Header("Bet Display")]
    [SerializeField] private ChipStackDisplay betChipStackDisplay;
    [SerializeField] private TextMeshProUGUI betLabel;
    [SerializeField] private Transform betChipPosition;

    [Header("Animation Settings")]
    [Tooltip("Duration of the chip count animation when winning")]
    [SerializeField] private float chipAnimationDuration = 0.8f;
    [Tooltip("Duration of the punch scale effect when a bet is placed")]
    [SerializeField] private float betImpactDuration = 0.35f;
    [Tooltip("Scale punch strength (how much it overshoots)")]
    [SerializeField] private float betImpactStrength = 0.3f;
    [Tooltip("Number of vibrations in the punch effect")]
    [SerializeField] private int betImpactVibrato = 6;
    [Tooltip("Elasticity of the punch (0 = no bounce back, 1 = full bounce)")]
    [SerializeField] private float betImpactElasticity = 0.5f;

    private Coroutine chipAnimationCoroutine;
    /// <summary>
    /// Zero here means "no known count yet", so the first SetChipCount after Initialize or Clear
    /// never counts as a win.
    /// </summary>
    private long lastKnownChips = 0;
    private long currentDisplayedChips = 0;
    private bool isAnimatingChips = false;
    private long previousBetAmount = 0;
    private int seatIndex = -1;
    /// <summary>
    /// While true, SetBetAmount and ClearBet leave the stack alone because another owner is
    /// animating it; cleared by ForceSetBetForAnimation, OnBetChipAnimationComplete and
    /// ResetForNewHand.
    /// </summary>
    private bool isBetChipDetachedForAnimation = false;
    private bool suppressBetUpdates = false;
    private Vector2 defaultBetChipPosition;
    /// <summary>
    /// Guards defaultBetChipPosition so repeated Initialize calls keep the first layout position
    /// instead of a shifted one.
    /// </summary>
    private bool hasStoredDefaultPosition = false;

    public bool IsAnimatingChips => isAnimatingChips;
    public long LastKnownChips => lastKnownChips;

    /// <summary>
    /// Returns true if this seat has an active bet (bet amount > 0).
    /// Used to determine chip spawn position - uses local BetChipPosition when true,
    /// falls back to seat coordinates when seat has no local chip position.
    /// </summary>
    public bool HasActiveBet => previousBetAmount > 0 && betChipStackDisplay != null && betChipStackDisplay.gameObject.activeInHierarchy;

    // Chip label color constants
    private static readonly Color ChipWinColor = new Color(0.2f, 0.9f, 0.3f); // Green for wins
    private static readonly Color ChipDefaultColor = new Color(0.043f, 1f, 0.141f); // Green default


    /// <summary>
    /// Seat index 4 turns on the multi-stack shift and the position restore in ClearBet; any other
    /// value, including the default -1, skips both.
    /// </summary>
    public void Initialize(int seat = -1)
    {
        this.seatIndex = seat;
        
        // Auto-wire ChipStackDisplay if not assigned
        AutoWireBetChipStackDisplay();
        
        // Store the default bet chip position (center, under avatar)
        if (betChipStackDisplay != null)
        {
            var rectTransform = betChipStackDisplay.GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                rectTransform = betChipStackDisplay.gameObject.AddComponent<RectTransform>();
            }
            
            // Captured only once; a later call could otherwise record the left-shifted position as
            // the default.
            if (!hasStoredDefaultPosition)
            {
                defaultBetChipPosition = rectTransform.anchoredPosition;
                hasStoredDefaultPosition = true;
            }
        }
        if (chipCountLabel != null)
        {
            chipCountLabel.color = ChipDefaultColor;
        }
    }

    /// <summary>
    /// When suppressed, SetBetAmount is ignored (e.g. chips are on stack during animation).
    /// </summary>
    public void SuppressBetUpdates(bool suppress)
    {
        suppressBetUpdates = suppress;
    }
    
    public void SetChipCount(long chips)
    {
        // If we're currently animating, update the target but don't interrupt
        if (isAnimatingChips)
        {
            lastKnownChips = chips;
            // Still update the text to show the new target immediately
            if (chipCountLabel != null)
            {
                chipCountLabel.text = FormatChips(chips);
            }
            return;
        }
        
        // Check if chips increased (player won)
        if (chips > lastKnownChips && lastKnownChips > 0)
        {
            long winAmount = chips - lastKnownChips;
            AnimateWinnings(winAmount);
        }
        else
        {
            // Normal display update
            if (chipCountLabel != null)
            {
                chipCountLabel.text = FormatChips(chips);
            }
            lastKnownChips = chips;
            currentDisplayedChips = chips;
        }
    }

    public void SetBetAmount(long amount)
    {
        // Both flags only block the update; previousBetAmount stays untouched, so the next
        // accepted bet is compared against the last shown amount.
        if (isBetChipDetachedForAnimation || suppressBetUpdates)
            return;
        
        // Ensure we have the correct ChipStackDisplay for this seat
        AutoWireBetChipStackDisplayIfNeeded();
        
        if (betChipStackDisplay != null)
        {
            if (amount > 0)
            {
                betChipStackDisplay.UpdateChipStack(amount);
                
                // Adjust bet position for multi-stack layouts (seat 4 can have 3+ stacks)
                AdjustBetPositionForMultiStack();
                
                if (betLabel != null)
                {
                    betLabel.text = FormatBetAmount(amount);
                    betLabel.gameObject.SetActive(true);
                }
                
                // Play impact animation if this is a new bet or increased bet
                if (amount > previousBetAmount)
                {
                    PlayBetImpactAnimation();
                }
            }
            else
            {
                ClearBet();
            }
            
            previousBetAmount = amount;
        }
    }

    /// <summary>
    /// Sets the bet amount directly for animation purposes, bypassing the detach flag.
    /// Used when we need to force-set the bet display (e.g., after server validation).
    /// </summary>
    public void ForceSetBetForAnimation(long amount)
    {
        if (amount <= 0)
            return;
        
        // Ensure we have the correct ChipStackDisplay for this seat
        AutoWireBetChipStackDisplayIfNeeded();
        
        // Clears the detach flag after setting the stack, but leaves the bet label and the
        // suppress flag unchanged.
        if (betChipStackDisplay == null)
            return;
            
        // Clear the detach flag so the chips actually show
        betChipStackDisplay.UpdateChipStack(amount);
        previousBetAmount = amount;
        isBetChipDetachedForAnimation = false;
    }

    public void ClearBet()
    {
        // While another owner holds the stack, only the tracked amount is zeroed so HasActiveBet
        // turns false; the visuals are left for that owner.
        if (isBetChipDetachedForAnimation || suppressBetUpdates)
        {
            previousBetAmount = 0;
            return;
        }
        
        if (betChipStackDisplay != null)
        {
            // Force clear all chips immediately
            betChipStackDisplay.ClearChips();
            betChipStackDisplay.Hide();
            // On seat slot 5 (index 4), restore bet chip position to default so it's fully inside the panel next time
            if (seatIndex == 4 && hasStoredDefaultPosition)
            {
                var rectTransform = betChipStackDisplay.GetComponent<RectTransform>();
                if (rectTransform != null)
                    rectTransform.anchoredPosition = defaultBetChipPosition;
            }
        }
        
        if (betLabel != null)
        {
            betLabel.text = "";
            betLabel.gameObject.SetActive(false);
        }
        
        previousBetAmount = 0;
    }

    /// <summary>
    /// Returns the Transform where bet chips should be positioned.
    /// Used by animation system to spawn chip stacks at the correct location.
    /// </summary>
    public Transform GetBetChipTransform()
    {
        // The layout anchor is returned only while a bet is showing; without one, the stack's own
        // transform is used if it is visible, otherwise null.
        if (betChipPosition != null && HasActiveBet)
            return betChipPosition;
        if (betChipStackDisplay != null && betChipStackDisplay.gameObject.activeInHierarchy)
            return betChipStackDisplay.transform;
        return null;
    }

    /// <summary>
    /// Detaches the bet chip stack for animation. The stack continues animating
    /// independently while the seat clears its display. Caller is responsible for
    /// destroying the returned GO when animation completes.
    /// </summary>
    public GameObject DetachBetChipStack()
    {
        // Returns null when no bet is showing, so callers must handle a missing object.
        if (!HasActiveBet || betChipStackDisplay == null)
            return null;

        GameObject chipStackGO = betChipStackDisplay.gameObject;
        
        if (betLabel != null)
        {
            betLabel.text = "";
            betLabel.gameObject.SetActive(false);
        }

        // Mark as detached so SetBetAmount/ClearBet won't touch it until animation completes
        isBetChipDetachedForAnimation = true;
        previousBetAmount = 0;

        return chipStackGO;
    }

    /// <summary>
    /// Called when the bet chip animation completes. Clears tracking so seat can show new bets.
    /// </summary>
    public void OnBetChipAnimationComplete()
    {
        isBetChipDetachedForAnimation = false;
        // Chip stack will be destroyed by caller, but ensure UI is clean
        if (betChipStackDisplay != null)
        {
            betChipStackDisplay.ClearChips();
        }
    }

    /// <summary>
    /// Animates chip count up to show winnings accumulating with visual effects.
    /// Shows the full win immediately, then animates from old value to new.
    /// </summary>
    public void AnimateWinnings(long winAmount)
    {
        if (chipCountLabel == null)
            return;
        
        // Update the target value immediately
        lastKnownChips += winAmount;
        
        // Continue from the currently displayed value if already animating, otherwise from the old value
        long fromValue = isAnimatingChips ? currentDisplayedChips : lastKnownChips - winAmount;
        
        isAnimatingChips = true;
        
        if (chipAnimationCoroutine != null)
        {
            StopCoroutine(chipAnimationCoroutine);
            chipAnimationCoroutine = null;
        }
        
        // Kill any existing tweens on the label
        chipCountLabel.DOKill();
        
        // Set initial green display
        chipCountLabel.color = ChipDefaultColor;
        
        // Start new animation from fromValue to the new target
        chipAnimationCoroutine = StartCoroutine(AnimateChipCountCoroutine(fromValue, lastKnownChips));
    }
    
    /// <summary>
    /// Plays an impact animation on the bet chip position (punch scale effect)
    /// </summary>
    public void PlayBetImpactAnimation()
    {
        if (betChipStackDisplay == null)
            return;
            
        // Get the RectTransform of the bet position or chip stack
        var targetTransform = (betChipPosition != null ? betChipPosition : betChipStackDisplay.transform);
        var rectTransform = targetTransform.GetComponent<RectTransform>();
        
        if (rectTransform == null)
            return;
        
        // Kill any existing tweens
        rectTransform.DOKill(true);
        
        // Reset scale to 1 before animation
        rectTransform.localScale = Vector3.one;
        
        // Create punch scale effect: quick scale up, then spring back to 1
        rectTransform.DOPunchScale(
            punch: Vector3.one * betImpactStrength,
            duration: betImpactDuration,
            vibrato: betImpactVibrato,
            elasticity: betImpactElasticity
        ).SetLink(gameObject);
    }

    /// <summary>
    /// Resets chip display for a new hand (resets previousBetAmount so next SetBetAmount triggers the bet impact animation).
    /// </summary>
    public void ResetForNewHand()
    {
        suppressBetUpdates = false;
        isBetChipDetachedForAnimation = false;
        ClearBet();
        // Ensures the next non-zero bet counts as an increase even if ClearBet returned early.
        previousBetAmount = 0;
    }

    public void Clear()
    {
        if (chipCountLabel != null)
        {
            chipCountLabel.text = "";
            chipCountLabel.DOKill();
            // Ensure label shows default color when cleared
            chipCountLabel.color = ChipDefaultColor;
        }
        
        // Resets the last-known count to zero, so the next SetChipCount sets the label directly
        // without an animation.
        isAnimatingChips = false;
        lastKnownChips = 0;
        currentDisplayedChips = 0;
        
        if (chipAnimationCoroutine != null)
        {
            StopCoroutine(chipAnimationCoroutine);
            chipAnimationCoroutine = null;
        }
        
        ClearBet();
    }

    private System.Collections.IEnumerator AnimateChipCountCoroutine(long fromValue, long toValue)
    {
        float elapsed = 0f;
        currentDisplayedChips = fromValue;
        
        // Flash to win color at the start of animation
        if (chipCountLabel != null)
        {
            chipCountLabel.DOColor(ChipWinColor, 0.1f).SetLink(gameObject);
        }
        
        while (elapsed < chipAnimationDuration)
        {
            elapsed += Time.deltaTime;
            
            // Calculate progress with ease-out curve (decelerates at the end)
            float t = elapsed / chipAnimationDuration;
            // Cubic ease-out: halfway through, t = 1 - 0.5^3 = 0.875, so 87.5% of the gain is
            // already shown.
            t = 1f - Mathf.Pow(1f - t, 3f); // Cubic ease out
            
            // Interpolation is done in double so large chip counts are not rounded the way float
            // would round them.
            currentDisplayedChips = (long)System.Math.Round(fromValue + (double)(toValue - fromValue) * (double)t);
            
            if (chipCountLabel != null)
            {
                chipCountLabel.text = FormatChips(currentDisplayedChips);
            }
            
            yield return null;
            // A count set meanwhile (SetChipCount) becomes the target.
            toValue = lastKnownChips;
        }
        
        // Ensure we end on exact target value
        currentDisplayedChips = toValue;
        if (chipCountLabel != null)
        {
            chipCountLabel.text = FormatChips(toValue);
            
            // Bounce the text for emphasis
            var rectTransform = chipCountLabel.rectTransform;
            rectTransform.DOPunchScale(Vector3.one * 0.15f, 0.2f, 5, 1f).SetLink(gameObject);
            
            // Hold the win color for a moment, then fade back
            yield return new WaitForSeconds(0.5f);
            
            // Fade back to default color
            if (chipCountLabel != null)
            {
                chipCountLabel.DOColor(ChipDefaultColor, 0.3f).SetLink(gameObject);
            }
        }
        
        isAnimatingChips = false;
        chipAnimationCoroutine = null;
    }

    /// <summary>
    /// Shifts the bet chip position on seat slot 5 when many chips are shown so they stay inside the panel.
    /// </summary>
    private void AdjustBetPositionForMultiStack()
    {
        // Only seat index 4 gets this shift; every other seat keeps the position from the layout.
        if (seatIndex != 4 || betChipStackDisplay == null || !hasStoredDefaultPosition)
            return;

        var rectTransform = betChipStackDisplay.GetComponent<RectTransform>();
        if (rectTransform == null)
            return;

        // Seat slot 5 with more than 5 active chips: shift left so stacks stay inside the panel.
        const float sideShiftX = 45f;
        int activeCount = betChipStackDisplay.GetActiveChipCount();
        // More than 5 active chips moves the stack 45 units left of its stored default; 5 or fewer
        // puts it back.
        if (activeCount > 5)
        {
            rectTransform.anchoredPosition = new Vector2(
                defaultBetChipPosition.x - sideShiftX,
                defaultBetChipPosition.y
            );
        }
        else
        {
            rectTransform.anchoredPosition = defaultBetChipPosition;
        }
    }

    /// <summary>
    /// Auto-wires the ChipStackDisplay component from BetChipPosition child if not already assigned
    /// </summary>
    private void AutoWireBetChipStackDisplay()
    {
        // Find the BetChipPosition child GameObject
        Transform betChipPos = transform.Find("BetChipPosition");
        
        if (betChipPos != null)
        {
            // First try to find BetChipStack child specifically
            Transform betChipStack = betChipPos.Find("BetChipStack");
            if (betChipStack != null)
            {
                ChipStackDisplay chipDisplay = betChipStack.GetComponent<ChipStackDisplay>();
                if (chipDisplay != null)
                {
                    this.betChipStackDisplay = chipDisplay;
                }
            }
            
            // Auto-wire the BetLabel as well
            if (betLabel == null)
            {
                Transform betLabelTransform = betChipPos.Find("BetLabel");
                if (betLabelTransform != null)
                {
                    betLabel = betLabelTransform.GetComponent<TextMeshProUGUI>();
                    if (betLabel != null)
                    {
                        betLabel.gameObject.SetActive(false);
                    }
                }
            }
            
            // Set betChipPosition if not already assigned
            if (betChipPosition == null)
            {
                betChipPosition = betChipPos;
            }
            
            // Only return if we have both ChipStackDisplay assigned (BetLabel is optional)
            if (betChipStackDisplay != null)
            {
                return;
            }
        }
        
        // Fallback: search recursively for any ChipStackDisplay component in children
        ChipStackDisplay chipDisplayInChildren = GetComponentInChildren<ChipStackDisplay>(true);
        
        if (chipDisplayInChildren != null)
        {
            this.betChipStackDisplay = chipDisplayInChildren;
            return;
        }
        
    }

    /// <summary>
    /// Auto-wire the bet chip display if it doesn't exist or belongs to another seat
    /// </summary>
    private void AutoWireBetChipStackDisplayIfNeeded()
    {
        if (betChipStackDisplay == null || !IsCorrectChipStackDisplay())
        {
            AutoWireBetChipStackDisplay();
        }
    }

    /// <summary>
    /// Checks if the current ChipStackDisplay belongs to this seat
    /// </summary>
    private bool IsCorrectChipStackDisplay()
    {
        if (betChipStackDisplay == null) return false;
        
        // Check if the ChipStackDisplay is a child of this seat
        Transform parent = betChipStackDisplay.transform.parent;
        // Walks every ancestor, so a display nested at any depth under this seat counts as its
        // own.
        while (parent != null)
        {
            if (parent == transform)
            {
                return true;
            }
            parent = parent.parent;
        }
        
        return false;
    }

    private string FormatChips(long chips)
    {
        return UtilitiesManager.FormatNumber(chips, decimals: 4);

    }
	/// <summary>
	/// Abbreviates at one decimal. Example: 1,250,000 becomes "1.3M", 2,000 becomes "2K" and 999
	/// stays unabbreviated.
	/// </summary>
	private string FormatBetAmount(long amount)
    {
        if (amount >= 1000000)
        {
            double millions = amount / 1000000.0;
            // Whole multiples drop the decimal; others use one digit, so 1,500 shows as "1.5K".
            if (millions % 1 != 0)
            {
                return $"{millions:0.#}M";
            }
            else
            {
                return $"{(long)millions}M";
            }
        }
        else if (amount >= 1000)
        {
            double thousands = amount / 1000.0;
            if (thousands % 1 != 0)
            {
                return $"{thousands:0.#}K";
            }
            else
            {
                return $"{(long)thousands}K";
            }
        }
        else
        {
            return UtilitiesManager.FormatNumber(amount, decimals: 4);  // Small numbers - no abbreviation
        }
    }
}
}
