using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.UI;
using LorlaVo.Utilities;
using UnityEngine;

namespace LorlaVo.Poker.Core
{
    /// <summary>
    /// Sequences poker animations from the server-side queue.
    /// Ensures animations play in the correct order and timing,
    /// preventing out-of-order card reveals and winner effects.
    /// </summary>
    public class PokerAnimationSequencer : MonoBehaviour
    {
        [Header("Controller References")]
        [SerializeField] private PokerTableUIController tableUIController;
        [SerializeField] private PokerPotDisplayController potDisplayController;
        
        [Header("Animation Timing")]
        [Tooltip("Minimum time between animations (prevents jarring transitions)")]
        [SerializeField] private float minAnimationGap = 0.1f;
        
        [Tooltip("Maximum queue depth before triggering catch-up mode")]
        [SerializeField] private int maxQueueDepth = 10;
        
        [Tooltip("Speed multiplier for catch-up mode (2x = animations play at double speed)")]
        [SerializeField] private float catchUpSpeedMultiplier = 2f;

        [Tooltip("Window to merge pot_awarded events for the same pot into one split-pot animation")]
        [SerializeField] private float potAwardBatchWindow = 0.25f;
        
        // Animation queue
        private Queue<IPokerAnimationData> animationQueue = new Queue<IPokerAnimationData>();

        // Pending pot awards grouped by pot index - flushed after batch window or before new animations
        private Dictionary<int, AnimationPotAwardData> pendingPotAwards = new Dictionary<int, AnimationPotAwardData>();
        
        // State tracking
        private ClientGameStateManager gameStateManager;
        private PokerSeatController[] seatControllers;
        private IPokerAnimationData currentAnimation;
        private bool isProcessing = false;
        private Coroutine processingCoroutine;
        private Coroutine potAwardBatchCoroutine;
        
        // Singleton pattern
        public static PokerAnimationSequencer Instance { get; private set; }
        
        private void Awake()
        {
            // Singleton setup
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        private void OnDestroy()
        {
            // Stop all coroutines to prevent orphaned yields
            StopAllCoroutines();
            
            // Only clear Instance if it's this instance
            if (Instance == this)
            {
                Instance = null;
            }
        }
        
        /// <summary>
        /// Events
        /// </summary>
        public event Action OnQueueEmpty;
        public event Action<string> OnAnimationStarted;
        public event Action<string> OnAnimationCompleted;
        public event Action<int> OnHandVisualsComplete; // Fires when a HandBoundary is processed
        
        /// <summary>
        /// Whether any animation is currently playing.
        /// </summary>
        public bool IsAnimating => isProcessing || animationQueue.Count > 0;
        
        /// <summary>
        /// Number of animations remaining in queue.
        /// </summary>
        public int QueueDepth => animationQueue.Count;
        
        /// <summary>
        /// Whether we're in catch-up mode (queue is too deep).
        /// </summary>
        public bool IsCatchingUp => animationQueue.Count >= maxQueueDepth;
        
        /// <summary>
        /// Initialize with table state references.
        /// </summary>
        public void Initialize(ClientGameStateManager stateManager, PokerSeatController[] seats)
        {
            if (stateManager == null)
            {
                Log.E("[PokerAnimationSequencer] Initialize: stateManager is null! Animations requiring state will fail.");
            }
            if (seats == null || seats.Length == 0)
            {
                Log.E("[PokerAnimationSequencer] Initialize: seats array is null or empty! Seat animations will fail.");
            }
            
            gameStateManager = stateManager;
            seatControllers = seats;
        }

        /// <summary>
        /// Set the pot display controller reference.
        /// </summary>
        public void SetPotDisplayController(PokerPotDisplayController controller)
        {
            potDisplayController = controller;
        }

        /// <summary>
        /// Set the table UI controller reference.
        /// </summary>
        public void SetTableUIController(PokerTableUIController controller)
        {
            tableUIController = controller;
        }

        /// <summary>
        /// Queue a showdown cards event.
        /// </summary>
        public void QueueShowdownCards(ShowdownCardsData data)
        {
            EnqueueAnimation(data);
        }
        
        /// <summary>
        /// Queue a winner effects event.
        /// </summary>
        public void QueueWinnerEffects(WinnerEffectsData data)
        {
            EnqueueAnimation(data);
        }
        
        /// <summary>
        /// Queue a pot award event.
        /// </summary>
        public void QueuePotAward(AnimationPotAwardData data)
        {
            if (data.Winners == null || data.Winners.Count == 0)
            {
                Log.W($"[PokerAnimationSequencer] QueuePotAward called with no winners - ignoring");
                return;
            }

            // Merge with any pending award for the same pot so split pots render as one animation
            if (pendingPotAwards.TryGetValue(data.PotIndex, out var existing))
            {
                // Merging mutates the first award's Winners list in place, so the queued object
                // ends up holding every winner reported for this pot inside the batch window.
                existing.Winners.AddRange(data.Winners);
                // Keep the largest pot count seen, so a later partial report cannot shrink the
                // total shown for a split pot.
                existing.TotalPots = Math.Max(existing.TotalPots, data.TotalPots);
                // Writing back matters if the award type is a struct; for a class it is a harmless
                // reassignment.
                pendingPotAwards[data.PotIndex] = existing;
            }
            else
            {
                pendingPotAwards[data.PotIndex] = data;
            }

            // Only one batch timer runs at a time; later awards join the open window rather than
            // extending it, so the window is measured from the first award.
            if (potAwardBatchCoroutine == null)
            {
                potAwardBatchCoroutine = StartCoroutine(FlushPotAwardsAfterWindow());
            }
        }

        private IEnumerator FlushPotAwardsAfterWindow()
        {
            yield return new WaitForSeconds(potAwardBatchWindow);
            // Clear the handle before flushing so FlushPendingPotAwards does not try to stop the
            // coroutine that is currently running it.
            potAwardBatchCoroutine = null;
            FlushPendingPotAwards();
        }

        private void FlushPendingPotAwards()
        {
            if (potAwardBatchCoroutine != null)
            {
                StopCoroutine(potAwardBatchCoroutine);
                potAwardBatchCoroutine = null;
            }

            if (pendingPotAwards.Count == 0)
            {
                return;
            }

            // Sort by pot index so awards enqueue in index order regardless of arrival order, e.g.
            // indexes 2, 0, 1 play as 0, 1, 2.
            var sortedIndexes = new List<int>(pendingPotAwards.Keys);
            sortedIndexes.Sort();
            foreach (var index in sortedIndexes)
            {
                EnqueueAnimation(pendingPotAwards[index]);
            }
            pendingPotAwards.Clear();
        }
        
        /// <summary>
        /// Queue a hand cleanup event.
        /// </summary>
        public void QueueHandCleanup(HandCleanupData data)
        {
            EnqueueAnimation(data);
        }
        
        /// <summary>
        /// Queue a hand start event.
        /// </summary>
        public void QueueHandStart(HandStartData data)
        {
            EnqueueAnimation(data);
        }
        
        /// <summary>
        /// Queue a card deal event.
        /// </summary>
        public void QueueCardDeal(CardDealData data)
        {
            EnqueueAnimation(data);
        }
        
        /// <summary>
        /// Queue a community cards event.
        /// </summary>
        public void QueueCommunityCards(CommunityCardsData data)
        {
            EnqueueAnimation(data);
        }

        /// <summary>
        /// Queue a hand boundary event (fires after cleanup).
        /// </summary>
        public void QueueHandBoundary(int handNumber)
        {
            EnqueueAnimation(new HandBoundaryData { HandNumber = handNumber });
        }

        /// <summary>
        /// Queue a bets collected event (bet chips animate to pot).
        /// </summary>
        public void QueueBetsCollected(BetsCollectedData data)
        {
            EnqueueAnimation(data);
        }
        
        /// <summary>
        /// Clear the animation queue (call on reconnect or error).
        /// </summary>
        public void ClearQueue()
        {
            // Clear pending pot awards (discard without applying)
            pendingPotAwards.Clear();
            if (potAwardBatchCoroutine != null)
            {
                StopCoroutine(potAwardBatchCoroutine);
                potAwardBatchCoroutine = null;
            }

            if (animationQueue.Count > 0)
            {
                try
                {
                    // Scan for HandBoundary events and fire them so the UI doesn't time out
                    // We iterate the queue before clearing it.
                    foreach (var anim in animationQueue)
                    {
                        // Boundaries are reported even when the queue is discarded, so anything
                        // waiting for a hand's visuals to finish still hears about it.
                        if (anim.AnimationType == PokerAnimationType.HandBoundary)
                        {
                            var data = (HandBoundaryData)anim;
                            OnHandVisualsComplete?.Invoke(data.HandNumber);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.E($"[PokerAnimationSequencer] ClearQueue: Error firing HandBoundary: {e.Message}");
                }
                finally
                {
                    // The queue is cleared in finally so a throwing listener cannot leave stale
                    // animations behind.
                    animationQueue.Clear();
                }
            }
        }
        
        /// <summary>
        /// Skip all pending animations and apply final state immediately.
        /// </summary>
        public void SkipToEnd()
        {
            // Flush any pending pot awards so they're included in the final state pass
            FlushPendingPotAwards();

            // Stop the loop before draining so it cannot dequeue the same items being applied
            // below.
            if (processingCoroutine != null)
            {
                StopCoroutine(processingCoroutine);
                processingCoroutine = null;
                // The interrupted animation was already dequeued, so settle it here.
                if (currentAnimation != null)
                {
                    ApplyFinalState(currentAnimation);
                }
            }
            
            // Resetting the flag lets the next enqueue start a fresh loop.
            isProcessing = false;
            
            // Apply final states for all queued animations
            while (animationQueue.Count > 0)
            {
                var anim = animationQueue.Dequeue();
                ApplyFinalState(anim);
            }
            
            currentAnimation = null;
            OnQueueEmpty?.Invoke();
        }
        
        /// <summary>
        /// Pause current animation processing.
        /// </summary>
        public void Pause()
        {
            if (processingCoroutine != null)
            {
                StopCoroutine(processingCoroutine);
                processingCoroutine = null;
            }
            // Items stay queued while paused; Resume or the next enqueue restarts processing from
            // the front.
            isProcessing = false;
        }
        
        /// <summary>
        /// Resume animation processing.
        /// </summary>
        public void Resume()
        {
            // Resume does nothing on an empty queue; a later enqueue starts processing on its own.
            if (!isProcessing && animationQueue.Count > 0)
            {
                processingCoroutine = StartCoroutine(ProcessQueue());
            }
        }
        
        /// <summary>
        /// Enqueue an animation and start processing if not already running.
        /// </summary>
        private void EnqueueAnimation(IPokerAnimationData data)
        {
            // Ensure pending pot awards drain into the queue BEFORE any non-award animation
            // is scheduled, preserving the server's hand_cleanup -> pot_awarded -> new hand ordering.
            if (data.AnimationType != PokerAnimationType.PotAward && pendingPotAwards.Count > 0)
            {
                // Any non-award event closes the batch early, so awards always land in the queue
                // ahead of the event that followed them from the server.
                FlushPendingPotAwards();
            }

            animationQueue.Enqueue(data);
            
            if (!isProcessing)
            {
                // Starting only when idle keeps a single processing loop; a second loop would
                // dequeue concurrently and break ordering.
                processingCoroutine = StartCoroutine(ProcessQueue());
            }
        }
        
        /// <summary>
        /// Main queue processing loop.
        /// </summary>
        private IEnumerator ProcessQueue()
        {
            isProcessing = true;

            while (animationQueue.Count > 0)
            {
                currentAnimation = animationQueue.Dequeue();
                var animationType = currentAnimation.AnimationType.ToString();
                OnAnimationStarted?.Invoke(animationType);
                
                // The speed is chosen per item from the depth after dequeue, so with maxQueueDepth
                // 10 an item plays fast only while 10 or more remain behind it.
                float speedMultiplier = IsCatchingUp ? catchUpSpeedMultiplier : 1f;
                
                yield return ExecuteAnimation(currentAnimation, speedMultiplier);
                currentAnimation = null;
                
                OnAnimationCompleted?.Invoke(animationType);

                // In catch-up mode the gap shrinks alongside the animation duration.
                yield return new WaitForSeconds(minAnimationGap / speedMultiplier);
            }

            currentAnimation = null;
            isProcessing = false;
            processingCoroutine = null;
            OnQueueEmpty?.Invoke();
        }
        
        /// <summary>
        /// Execute a single animation based on its type.
        /// </summary>
        private IEnumerator ExecuteAnimation(IPokerAnimationData data, float speedMultiplier = 1f)
        {
            // Example: an estimated 1.2 s animation runs 0.6 s at the 2x catch-up multiplier.
            var duration = data.EstimatedDuration / speedMultiplier;
            
            switch (data.AnimationType)
            {
                case PokerAnimationType.ShowdownCards:
                    yield return ExecuteShowdownCards((ShowdownCardsData)data, duration);
                    break;
                    
                case PokerAnimationType.WinnerEffects:
                    yield return ExecuteWinnerEffects((WinnerEffectsData)data, duration);
                    break;
                    
                case PokerAnimationType.PotAward:
                    yield return ExecutePotAward((AnimationPotAwardData)data, duration);
                    break;
                    
                case PokerAnimationType.HandCleanup:
                    yield return ExecuteHandCleanup((HandCleanupData)data, duration);
                    break;
                    
                case PokerAnimationType.HandStart:
                    yield return ExecuteHandStart((HandStartData)data, duration);
                    break;
                    
                case PokerAnimationType.CardDeal:
                    yield return ExecuteCardDeal((CardDealData)data, duration);
                    break;
                    
                case PokerAnimationType.CommunityCards:
                    yield return ExecuteCommunityCards((CommunityCardsData)data, duration);
                    break;
                    
                case PokerAnimationType.HandBoundary:
                    ExecuteHandBoundary((HandBoundaryData)data);
                    // A boundary has no visual; firing at once lets listeners learn the hand's
                    // visuals are done without an added wait, though the loop's gap still follows.
                    yield break; // No wait, immediate event fire
                    
                case PokerAnimationType.BetsCollected:
                    yield return ExecuteBetsCollected((BetsCollectedData)data, duration);
                    break;
                    
                default:
                    Log.W($"[PokerAnimationSequencer] Unknown animation type: {data.AnimationType}");
                    yield return new WaitForSeconds(duration);
                    break;
            }
        }
        
        #region Animation Executors
        
        private void ExecuteHandBoundary(HandBoundaryData data)
        {
            OnHandVisualsComplete?.Invoke(data.HandNumber);
        }


        private IEnumerator ExecuteShowdownCards(ShowdownCardsData data, float duration)
        {
            if (seatControllers == null)
            {
                yield return new WaitForSeconds(duration);
                yield break;
            }
            
            if (data.PlayerHands != null)
            {
                foreach (var hand in data.PlayerHands)
                {
                    if (hand.SeatIndex >= 0 && hand.SeatIndex < seatControllers.Length)
                    {
                        var seat = seatControllers[hand.SeatIndex];
                        if (seat != null)
                        {
                            if (hand.SeatIndex > 0)
                            {
                                // Raise opponent hole cards so the transition is visible against the felt.
                                seat.RaiseHoleCardsForShowdown();
                            }

                            // Show winner effect if applicable
                            if (hand.IsWinner)
                            {
                                seat.ShowWinnerEffect();
                            }
                        }
                    }
                }
            }
            
            yield return new WaitForSeconds(duration);
        }
        
        private IEnumerator ExecuteWinnerEffects(WinnerEffectsData data, float duration)
        {
            if (seatControllers == null)
            {
                yield return new WaitForSeconds(duration);
                yield break;
            }
            
            if (data.Winners != null)
            {
                foreach (var winner in data.Winners)
                {
                    if (winner.SeatIndex >= 0 && winner.SeatIndex < seatControllers.Length)
                    {
                        var seat = seatControllers[winner.SeatIndex];
                        if (seat != null)
                        {
                            seat.ShowWinnerEffect();
                            seat.ShowWinnerLabel(winner.AmountWon);
                        }
                    }
                }
            }
            
            yield return new WaitForSeconds(duration);
        }
        
        private IEnumerator ExecutePotAward(AnimationPotAwardData data, float duration)
        {
            if (seatControllers == null || potDisplayController == null)
            {
                // Without seats or a pot display the chip counts are still applied, so the end
                // state matches a full animation.
                ApplyFinalState(data);
                yield return new WaitForSeconds(duration);
                yield break;
            }
            
            // Determine label text - "SPLIT" if multiple winners
            string potLabelText = data.IsSplitPot ? "SPLIT" : null;
            
            // Build list of winner positions and amounts
            var winnerTargets = new List<PotFlightTarget>();
            
            if (data.Winners != null)
            {
                foreach (var winner in data.Winners)
                {
                    if (winner.SeatIndex >= 0 && winner.SeatIndex < seatControllers.Length)
                    {
                        var seat = seatControllers[winner.SeatIndex];
                        if (seat != null)
                        {
                            // Show winner label on seat
                            seat.ShowWinnerLabel(winner.Amount, potLabelText);

                            winnerTargets.Add(new PotFlightTarget
                            {
                                WorldPosition = seat.GetPotWinPosition(),
                                Amount = winner.Amount
                            });
                        }
                    }
                }
            }
            
            // Animate pot flying to winners
            if (winnerTargets.Count > 0)
            {
                // The pot flight is started but not waited on; the duration wait below sets the
                // pacing.
                potDisplayController.AnimatePotToWinners(winnerTargets);
            }
            
            yield return new WaitForSeconds(duration);
        }
        
        private IEnumerator ExecuteHandCleanup(HandCleanupData data, float duration)
        {
            if (seatControllers == null) 
            {
                yield return new WaitForSeconds(duration);
                yield break;
            }

            // Reset hole card z-overrides before clearing.
            for (int i = 1; i < seatControllers.Length; i++)
                seatControllers[i]?.ResetHoleCardsZOrder();

            // Clear cards FIRST - keeps bet chips visible during fold animation
            if (data.ClearCards)
            {
                foreach (var seat in seatControllers)
                {
                    seat?.HideHoleCards();
                }
            }
            
            // Reset pot display
            if (data.ResetPot && potDisplayController != null)
            {
                potDisplayController.SetPotAmount(0);
            }
            
            // Clear bet chips LAST - after card fold animation completes
            if (data.ResetBets)
            {
                foreach (var seat in seatControllers)
                {
                    seat?.ResetForNewHand();
                }
            }
            
            yield return new WaitForSeconds(duration);
        }
        
        private IEnumerator ExecuteHandStart(HandStartData data, float duration)
        {
            // This just ensures proper timing
            yield return new WaitForSeconds(duration);
        }
        
        private IEnumerator ExecuteCardDeal(CardDealData data, float duration)
        {
            // This just ensures proper timing
            yield return new WaitForSeconds(duration);
        }
        
        private IEnumerator ExecuteCommunityCards(CommunityCardsData data, float duration)
        {
            // This just ensures proper timing
            yield return new WaitForSeconds(duration);
        }

        private IEnumerator ExecuteBetsCollected(BetsCollectedData data, float duration)
        {
            // With no chip objects only the pot total changes; seats are not refreshed or
            // unsuppressed on this path.
            if (data.BetChipStacks == null || data.BetChipStacks.Count == 0)
            {
                // No chips to animate - just update pot display
                if (potDisplayController != null)
                {
                    potDisplayController.SetPotAmount(data.NewPotTotal, animate: true);
                }
                yield break;
            }
            
            // Store initial values for animation
            var validChips = new List<GameObject>();
            var startPositions = new List<Vector3>();
            var startScales = new List<Vector3>();
            var canvasGroups = new List<CanvasGroup>();
            
            // Setup all chip animations
            foreach (var chipStack in data.BetChipStacks)
            {
                if (chipStack == null) continue;
                
                validChips.Add(chipStack);
                startPositions.Add(chipStack.transform.position);
                startScales.Add(chipStack.transform.localScale);
                
                // Get or add CanvasGroup for fade effect
                var canvasGroup = chipStack.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    // A CanvasGroup is added when missing so the fade can drive alpha; it stays on
                    // the chip afterwards.
                    canvasGroup = chipStack.AddComponent<CanvasGroup>();
                }
                canvasGroups.Add(canvasGroup);
            }
            
            if (validChips.Count == 0)
            {
                Log.W($"[PokerAnimationSequencer] All chip stacks were null");
                // Just update pot and finish
                if (potDisplayController != null)
                {
                    potDisplayController.SetPotAmount(data.NewPotTotal, animate: true);
                }
                yield break;
            }
            
            // Animate all chips to pot with smooth movement
            var elapsed = 0f;
            // Fading begins halfway through, in normalized time rather than seconds.
            var fadeStartTime = 0.5f;
            
            // Elapsed is counted in scaled frame time, so the loop runs at least one frame and may
            // overshoot the duration by one frame.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / duration);
                
                // Ease-in-out for smooth acceleration/deceleration
                var easedT = t < 0.5f 
                    ? 2f * t * t 
                    : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
                
                for (int i = 0; i < validChips.Count; i++)
                {
                    if (validChips[i] != null)
                    {
                        validChips[i].transform.position = Vector3.Lerp(
                            startPositions[i], 
                            data.PotPosition, 
                            easedT
                        );
                        
                        // Fade out in second half
                        if (t > fadeStartTime && canvasGroups[i] != null)
                        {
                            // Fade progress maps t 0.5–1 onto 0–1; at t 0.75 alpha is 0.5 and
                            // scale is 85 percent of the start.
                            var fadeProgress = (t - fadeStartTime) / (1f - fadeStartTime);
                            // At the end alpha reaches 0 and scale 70 percent of the start.
                            canvasGroups[i].alpha = 1f - fadeProgress;
                            
                            // Slightly scale down chips as they merge into pot
                            validChips[i].transform.localScale = 
                                startScales[i] * (1f - fadeProgress * 0.3f);
                        }
                    }
                }
                
                yield return null;
            }
            
            // Restore chips to original state and hide them
            for (int i = 0; i < validChips.Count; i++)
            {
                if (validChips[i] != null)
                {
                    // Reset canvas group alpha
                    if (canvasGroups[i] != null)
                    {
                        canvasGroups[i].alpha = 1f;
                    }
                    
                    // Restore original scale
                    validChips[i].transform.localScale = startScales[i];

                    // Re-parent to the seat and restore local position BEFORE hiding,
                    // so seat.OnBetChipAnimationComplete() can find the chip again.
                    if (data.OriginalParents != null && i < data.OriginalParents.Count &&
                        data.OriginalParents[i] != null)
                    {
                        // Passing false keeps the local transform, so the stored local position
                        // below puts the chip back where it sat.
                        validChips[i].transform.SetParent(data.OriginalParents[i], false);
                    }
                    // Parents and local positions are matched to chips by index, so these lists
                    // line up only when no chip stacks were null and skipped.
                    if (data.OriginalLocalPositions != null && i < data.OriginalLocalPositions.Count)
                    {
                        validChips[i].transform.localPosition = data.OriginalLocalPositions[i];
                    }

                    // Alpha and scale are restored before hiding, so a chip reused next hand
                    // appears at full size and opacity.
                    validChips[i].SetActive(false);
                }
            }
            
            // Refresh seats BEFORE unsuppressing so the chips are visible once they show.
            if (seatControllers != null)
            {
                foreach (var seat in seatControllers)
                {
                    seat?.OnBetChipAnimationComplete();
                    // Seats are refreshed before bet updates are released, so chips are already in
                    // place when they reappear.
                    seat?.SuppressBetUpdates(false);
                }
            }
            
            // Update pot display to new total (this plays the pot arrival animation)
            if (potDisplayController != null)
            {
                potDisplayController.SetPotAmount(data.NewPotTotal, animate: true);
            }
            
            // Play chip handling sound effect
            var audioManager = AudioManager.Instance;
            audioManager?.PlaySFX("chip-handling-medium1", 1f);
        }
        
        #endregion
        
        /// <summary>
        /// Apply final state for an animation without playing it.
        /// Used when skipping to end.
        /// </summary>
        private void ApplyFinalState(IPokerAnimationData data)
        {
            switch (data.AnimationType)
            {
                case PokerAnimationType.PotAward:
                    // Only pot awards, cleanup, boundaries and bet collection leave lasting state;
                    // other types are dropped when skipped.
                    var potAward = (AnimationPotAwardData)data;
                    if (seatControllers != null && potAward.Winners != null)
                    {
                        foreach (var winner in potAward.Winners)
                        {
                            if (winner.SeatIndex >= 0 && winner.SeatIndex < seatControllers.Length)
                            {
                                // Skipping sets each winner's chip count directly from
                                // NewChipCount, with no winner labels or pot flight.
                                seatControllers[winner.SeatIndex]?.UpdateChipCount(winner.NewChipCount);
                            }
                        }
                    }
                    break;
                    
                case PokerAnimationType.HandCleanup:
                    var cleanup = (HandCleanupData)data;
                    if (seatControllers != null)
                    {
                        for (int i = 1; i < seatControllers.Length; i++)
                            seatControllers[i]?.ResetHoleCardsZOrder();

                        if (cleanup.ClearCards)
                        {
                            foreach (var seat in seatControllers)
                            {
                                seat?.HideHoleCards();
                            }
                        }
                        if (cleanup.ResetBets)
                        {
                            foreach (var seat in seatControllers)
                            {
                                seat?.ResetForNewHand();
                            }
                        }
                    }
                    if (cleanup.ResetPot)
                    {
                        potDisplayController?.SetPotAmount(0);
                    }
                    break;

                case PokerAnimationType.HandBoundary:
                    var boundary = (HandBoundaryData)data;
                    // Skipped boundaries still fire, so listeners waiting on a hand's visuals are
                    // released.
                    OnHandVisualsComplete?.Invoke(boundary.HandNumber);
                    break;
                    
                case PokerAnimationType.BetsCollected:
                    var betsCollected = (BetsCollectedData)data;
                    
                    if (betsCollected.BetChipStacks != null)
                    {
                        for (int i = 0; i < betsCollected.BetChipStacks.Count; i++)
                        {
                            var chipStack = betsCollected.BetChipStacks[i];
                            if (chipStack != null)
                            {
                                // Re-parent to the seat and restore local position before hiding
                                if (betsCollected.OriginalParents != null && i < betsCollected.OriginalParents.Count &&
                                    betsCollected.OriginalParents[i] != null)
                                {
                                    chipStack.transform.SetParent(betsCollected.OriginalParents[i], false);
                                }
                                if (betsCollected.OriginalLocalPositions != null && i < betsCollected.OriginalLocalPositions.Count)
                                {
                                    chipStack.transform.localPosition = betsCollected.OriginalLocalPositions[i];
                                }
                                // Restores the alpha an interrupted fade left part way down.
                                var canvasGroup = chipStack.GetComponent<CanvasGroup>();
                                if (canvasGroup != null) canvasGroup.alpha = 1f;
                                chipStack.SetActive(false);
                            }
                        }
                    }
                    
                    if (seatControllers != null)
                    {
                        foreach (var seat in seatControllers)
                        {
                            seat?.OnBetChipAnimationComplete();
                            seat?.SuppressBetUpdates(false);
                        }
                    }
                    
                    // No animate flag here, so the pot jumps straight to the new total.
                    potDisplayController?.SetPotAmount(betsCollected.NewPotTotal);
                    break;
            }
        }
    }
}
