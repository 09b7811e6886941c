using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using DG.Tweening;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI.Seats {
/// <summary>
/// Turn countdown ring driven by one sprite per whole second, plus a bounce of the seat panel when
/// a turn starts.
/// </summary>
public class SeatTimerController : MonoBehaviour
{
    [Header("Timer Display")]
    [SerializeField] private Image timerRing;
    [Tooltip("Timer sprites from 0-20 seconds (21 sprites total)")]
    [SerializeField] private Sprite[] timerSprites; // 0-20 seconds
    
    [Header("Bounce Animation")]
    [Tooltip("Height of the upward bounce in pixels")]
    [SerializeField] private float bounceHeight = 12f;
    [Tooltip("Duration of the bounce effect when turn starts")]
    [SerializeField] private float bounceDuration = 0.25f;
    [Tooltip("Number of oscillations (gives visible bounces)")]
    [SerializeField] private int bounceVibrato = 4;
    [Tooltip("Elasticity of the bounce (slight overshoot on return)")]
    [SerializeField] private float bounceElasticity = 0.5f;
    
    [Header("Bounce Target")]
    [Tooltip("The RectTransform to bounce when turn starts (usually seat panel)")]
    [SerializeField] private RectTransform shakeTarget;

    // Event fired when timer expires (for auto-fold logic if needed)
    public event System.Action OnTimerExpired;

    private Coroutine timerCoroutine;
    private int lastDisplayedTimerSecond = -1;
    private int seatIndex = -1;

    public bool IsTimerRunning => timerCoroutine != null;

    public void Initialize(int index)
    {
        this.seatIndex = index;
        
        // Get SeatController to find the panel for shake effect (only SeatController has seatPanel)
        var seatController = GetComponentInParent<PokerSeatController>();
        if (seatController != null)
        {
            // Overrides any inspector-assigned bounce target whenever a PokerSeatController parent
            // exists.
            shakeTarget = seatController.GetComponent<RectTransform>();
        }
        
        // Load timer sprites if not assigned
        if (timerSprites == null || timerSprites.Length == 0)
        {
            LoadTimerSpritesFromResources();
        }
    }

    /// <summary>
    /// Start a countdown timer on this seat
    /// </summary>
    /// <param name="duration">Total time in seconds</param>
    /// <param name="playVibration">Whether to play the turn vibration animation (default: true)</param>
    public void StartTimer(float duration, bool playVibration = true)
    {
        if (timerRing == null) 
        {
            Log.W($"[SeatTimerController] Seat {seatIndex}: timerRing is null!");
            return;
        }
        
        if (timerSprites == null || timerSprites.Length == 0)
        {
            Log.W($"[SeatTimerController] Seat {seatIndex}: timerSprites is null or empty!");
            return;
        }

        // Stop any existing timer
        StopTimer();

        timerCoroutine = StartCoroutine(TimerCountdown(duration));
        
        // Play vibration animation when turn starts (only if not suppressed)
        if (playVibration)
        {
            PlayTurnVibration();
        }
    }

    /// <summary>
    /// Stop the timer and hide the ring
    /// </summary>
    public void StopTimer()
    {
        if (timerCoroutine != null)
        {
            StopCoroutine(timerCoroutine);
            timerCoroutine = null;
        }

        if (timerRing != null)
        {
            timerRing.gameObject.SetActive(false);
        }
        
        lastDisplayedTimerSecond = -1;
    }
    
    /// <summary>
    /// Play a bounce animation when it's this player's turn.
    /// Uses a single upward bounce that settles back to original position.
    /// </summary>
    public void PlayTurnVibration()
    {
        RectTransform target = shakeTarget;
        if (target == null) return;
        
        // Kill any existing shake/tween on this object
        target.DOKill(true);
        
        // Single upward bounce with settle back effect
        // AnchoredPosition uses local coordinates, so we use x=0 and y=bounceHeight
        target.DOPunchAnchorPos(new Vector2(0, bounceHeight), bounceDuration, bounceVibrato, bounceElasticity)
            .SetLink(gameObject);
    }
    
    /// <summary>
    /// Dim the timer ring
    /// </summary>
    public void SetDimmed(bool dimmed)
    {
        if (timerRing != null)
        {
            Color col = timerRing.color;
            col.a = dimmed ? 0.5f : 1f;
            timerRing.color = col;
        }
    }
    
    /// <summary>
    /// Reset timer for new hand
    /// </summary>
    public void ResetForNewHand()
    {
        StopTimer();
    }
    
    /// <summary>
    /// Load timer sprites from Resources folder as fallback
    /// </summary>
    private void LoadTimerSpritesFromResources()
    {
        // Twenty-one entries indexed by whole seconds 0-20; entries missing from Resources stay
        // null and are skipped when drawn.
        timerSprites = new Sprite[21]; // 0-20 seconds
        for (int i = 0; i <= 20; i++)
        {
            string path = $"Assets by Pages/Poker Table/Rings/Avatar Neon Counter - Green{i}";
            timerSprites[i] = Resources.Load<Sprite>(path);
        }
    }
    
    private IEnumerator TimerCountdown(float duration)
    {
        if (timerRing == null) yield break;
        
        timerRing.gameObject.SetActive(true);
        lastDisplayedTimerSecond = -1; // Reset tracking
        
        float remainingTime = duration;
        
        while (remainingTime > 0)
        {
            // Decrement time by the frame delta
            remainingTime -= Time.deltaTime;
            int secondsRemaining = Mathf.CeilToInt(remainingTime);
            // Durations above 20 seconds keep showing the 20-second sprite until the remaining
            // time falls below it.
            secondsRemaining = Mathf.Clamp(secondsRemaining, 0, 20);
            
            // Update display if second changed
            if (secondsRemaining != lastDisplayedTimerSecond)
            {
                lastDisplayedTimerSecond = secondsRemaining;
                UpdateTimerSprite(secondsRemaining);
            }
            
            yield return null; // Wait until next frame
        }
        
        // Timer expired - reach 0:00 and stay for a moment
        UpdateTimerSprite(0);
        
        // Hold at 0:00 for 0.5 seconds
        yield return new WaitForSeconds(0.5f);
        
        // Now hide and fire event
        if (timerRing != null)
        {
            timerRing.gameObject.SetActive(false);
        }
        
        // Cleared before the event fires so IsTimerRunning is false inside handlers, and a handler
        // may start a new timer.
        timerCoroutine = null;
        
        // Fire event - let the poker table handle auto-fold logic
        OnTimerExpired?.Invoke();
    }
    
    private void UpdateTimerSprite(int secondsRemaining)
    {
        if (timerRing == null || timerSprites == null || timerSprites.Length == 0)
            return;
        
        // Ensure index is within bounds
        int spriteIndex = Mathf.Clamp(secondsRemaining, 0, timerSprites.Length - 1);
        
        // A null sprite leaves the previous one showing rather than blanking the ring.
        if (spriteIndex < timerSprites.Length && timerSprites[spriteIndex] != null)
        {
            timerRing.sprite = timerSprites[spriteIndex];
        }
    }
}
}
