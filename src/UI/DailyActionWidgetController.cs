/*
 * Drives a ten-pip daily-task meter for one game type. It picks one task from DailyActionManager's
 * cached tasks whose ID contains gameTypeFilter, then shows it as a progress meter with a percent
 * label, as a pulsing "Claim" state, or hides itself. Manager events either run RefreshTask or
 * update the shown task's counters, and SetState switches the visuals; counter changes are batched
 * into LateUpdate. Pip sprites load through Addressables, off sprites once and on sprites per
 * level on demand, and their handles are released in OnDestroy. A tap either collects the reward,
 * plays a text animation and refreshes, or opens a single shared overlay instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Shows and hides by toggling its own GameObject, so manager subscriptions are kept across
    /// self-hides and a manager event can bring the widget back.
    /// </summary>
    public class DailyActionWidgetController : MonoBehaviour
    {
        [Header("Center UI")]
        [SerializeField] private GameObject progressContainer;
        [SerializeField] private TextMeshProUGUI progressLabel;

        [Header("Segments (10 Image components, pip0-pip9)")]
        [SerializeField] private Image[] segmentImages = new Image[10];

        [Header("Reward Animation")]
        [SerializeField] private TextMeshProUGUI rewardAnimText;

        [Header("Overlay")]
        [Tooltip("DailyActionOverlay prefab to open when tapped during progress state")]
        [SerializeField] private GameObject dailyActionOverlayPrefab;

        [Header("Configuration")]
        [Tooltip("Game type keyword to match task IDs. E.g. 'poker' matches task IDs containing 'poker'.")]
        [SerializeField] private string gameTypeFilter;

        private enum WidgetState { Progress, Claimable, Animating, Hidden }
        /// <summary>
        /// Starts as Hidden, so a disable before any task is shown keeps manager subscriptions, as
        /// OnDisable only drops them for non-hidden states.
        /// </summary>
        private WidgetState currentState = WidgetState.Hidden;

        private string currentTaskId;
        private TaskInfo currentTaskInfo;
        /// <summary>
        /// Level, repetitions and requirement of the shown task; RefreshTask sets all three, and
        /// the progress and level events overwrite them between refreshes.
        /// </summary>
        private int currentLevel;
        private int currentReps;
        private int requiredReps;

        private Coroutine pulseCoroutine;
        private Coroutine rewardAnimCoroutine;
        /// <summary>
        /// Set when a claim request is sent and cleared by the success callback after the
        /// animation, by the error callback, or by OnDisable; it blocks repeat taps and makes
        /// HandleRewardCollected ignore the echo of this widget's own claim.
        /// </summary>
        private bool isClaimInProgress;

        private Button widgetButton;

        // Sprite cache: addressable sprites per level
        private Dictionary<int, Sprite[]> onSpritesByLevel = new Dictionary<int, Sprite[]>();
        /// <summary>
        /// Gray pips shared by all levels, with null entries for sprites that failed to load;
        /// offSpritesLoaded turns true only after all ten requests finish, and UpdateSegments draws
        /// nothing before that.
        /// </summary>
        private Sprite[] offSprites;
        private bool offSpritesLoaded;
        /// <summary>
        /// Every requested handle, off and on, so OnDestroy can release them all; a load restarted
        /// after being stopped appends new handles rather than replacing old ones.
        /// </summary>
        private List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>> spriteHandles
            = new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>>();

        // Track which level sprites are currently being loaded (prevents duplicate coroutines)
        private HashSet<int> onSpritesLoading = new HashSet<int>();

        // Track overlay to prevent duplicate instantiation
        private static GameObject activeOverlayInstance;

        // Cached overlay parent — reused across opens until destroyed.
        private Canvas cachedOverlayCanvas;

        // Batch progress label updates — applied at most once per frame in LateUpdate
        private bool progressDirty;

        private void Awake()
        {
            // The Button is optional; without one the widget still displays but never reacts to
            // taps.
            widgetButton = GetComponent<Button>();
        }

        /// <summary>
        /// Resubscribes, hooks the tap, starts the off-sprite load if needed and picks a task.
        /// Because SetState reactivates this object, an event-driven refresh on a hidden widget
        /// runs OnEnable, and so a nested RefreshTask, before the outer refresh finishes.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to task manager events
            if (DailyActionManager.Instance != null)
            {
                // Drop any subscription kept from a self-hide so handlers are not added twice
                UnsubscribeFromManager();
                DailyActionManager.Instance.OnDailyTasksUpdated += HandleTasksUpdated;
                DailyActionManager.Instance.OnTaskProgressUpdated += HandleProgressUpdated;
                DailyActionManager.Instance.OnLevelCompleted += HandleLevelCompleted;
                DailyActionManager.Instance.OnRewardCollected += HandleRewardCollected;
                DailyActionManager.Instance.OnTaskCompleted += HandleTaskCompleted;
            }

            // Register tap handler
            if (widgetButton != null)
            {
                // Removed again in OnDisable, so each enable adds exactly one listener.
                widgetButton.onClick.AddListener(OnWidgetTapped);
            }

            // Load sprites
            if (!offSpritesLoaded)
            {
                // A self-hide stops a load in flight and leaves offSpritesLoaded false, so the
                // next enable starts it again from scratch.
                StartCoroutine(LoadOffSpritesAsync());
            }

            // Clear stale loading markers from any in-flight coroutines destroyed on scene unload
            onSpritesLoading.Clear();

            // Refresh data
            RefreshTask();
        }

        /// <summary>
        /// Unity also stops every coroutine of this behaviour when the object deactivates,
        /// including sprite loads, which is why their loading markers are cleared here.
        /// </summary>
        private void OnDisable()
        {
            // Unsubscribe from events, unless the widget hid itself and still needs to hear about tasks
            if (currentState != WidgetState.Hidden)
            {
                UnsubscribeFromManager();
            }

            // Remove listeners
            if (widgetButton != null)
            {
                widgetButton.onClick.RemoveListener(OnWidgetTapped);
            }

            // Stop coroutines
            StopPulse();
            // Stopping the reward animation skips its completion callback, so the claim flag has
            // to be reset here or every later claim would be refused.
            StopRewardAnim();

            // Reset flags to prevent stale state on scene reload (event-triggered, not per-frame)
            progressDirty = false;
            isClaimInProgress = false;
            onSpritesLoading.Clear();
        }

        /// <summary>
        /// Removing a handler that was never added has no effect on a C# event, so this also serves
        /// as a reset before subscribing.
        /// </summary>
        private void UnsubscribeFromManager()
        {
            if (DailyActionManager.Instance == null) return;
            DailyActionManager.Instance.OnDailyTasksUpdated -= HandleTasksUpdated;
            DailyActionManager.Instance.OnTaskProgressUpdated -= HandleProgressUpdated;
            DailyActionManager.Instance.OnLevelCompleted -= HandleLevelCompleted;
            DailyActionManager.Instance.OnRewardCollected -= HandleRewardCollected;
            DailyActionManager.Instance.OnTaskCompleted -= HandleTaskCompleted;
        }

        /// <summary>
        /// Unsubscribes regardless of state, because a hidden widget keeps its subscriptions and a
        /// destroyed one must not receive events.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeFromManager();

            // Release addressable sprite handles
            foreach (var handle in spriteHandles)
            {
                // IsValid is false for handles that were already released or never created, so
                // each handle is released at most once here.
                if (handle.IsValid())
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
            }
            spriteHandles.Clear();
            onSpritesByLevel.Clear();

            // Don't release offSprites handles here - they're in spriteHandles
            offSprites = null;
        }

        /// <summary>
        /// Applies counter changes from HandleProgressUpdated once per frame after that frame's
        /// events; if the state left Progress in the meantime the change is dropped, as SetState
        /// has already redrawn the meter.
        /// </summary>
        private void LateUpdate()
        {
            if (progressDirty)
            {
                progressDirty = false;
                if (currentState == WidgetState.Progress)
                {
                    UpdateSegments();
                    UpdateProgressLabel();
                }
            }
        }

        /// <summary>
        /// Requests all ten off sprites before waiting on any, so they load together and the loop
        /// only waits on ones not yet done. A failed pip logs a warning and keeps a null entry, and
        /// UpdateSegments then leaves that image's sprite unchanged.
        /// </summary>
        private IEnumerator LoadOffSpritesAsync()
        {
            offSprites = new Sprite[10];
            var handles = new UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>[10];

            for (int i = 0; i < 10; i++)
            {
                string address = $"da-table-meter_pip{i}_off";
                handles[i] = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(address);
                spriteHandles.Add(handles[i]);
            }

            for (int i = 0; i < 10; i++)
            {
                if (!handles[i].IsDone)
                    yield return handles[i];

                if (handles[i].Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                    offSprites[i] = handles[i].Result;
                else
                    LorlaVo.Utilities.Log.W($"[DailyActionWidget] Off sprite not found: da-table-meter_pip{i}_off");
            }

            // Set even when some pips failed, so the meter can still draw with the sprites that
            // did load.
            offSpritesLoaded = true;

            // Re-update segments now that off sprites are available
            if (currentState != WidgetState.Hidden)
                UpdateSegments();
        }

        /// <summary>
        /// Loads the ten coloured pips for one level with the same parallel pattern, and caches the
        /// array even when some entries stay null.
        /// </summary>
        private IEnumerator LoadOnSpritesAsync(int level)
        {
            var sprites = new Sprite[10];
            var handles = new UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>[10];

            for (int i = 0; i < 10; i++)
            {
                string address = $"da-table-meter_pip{i}_level{level}";
                handles[i] = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(address);
                spriteHandles.Add(handles[i]);
            }

            for (int i = 0; i < 10; i++)
            {
                if (!handles[i].IsDone)
                    yield return handles[i];

                if (handles[i].Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    sprites[i] = handles[i].Result;
                }
                else
                {
                    // Fallback to level 1 sprites if level-specific not found
                    if (level != 1 && onSpritesByLevel.TryGetValue(1, out var l1Sprites))
                    {
                        // This fallback only works if level 1 was already cached when this pip
                        // failed; otherwise the entry stays null, and since the array is cached it
                        // is not retried.
                        sprites[i] = l1Sprites[i];
                    }
                }
            }

            onSpritesByLevel[level] = sprites;
            // Removed only after caching, so GetOnSprites cannot start a second load for this
            // level in between.
            onSpritesLoading.Remove(level);

            // Re-update segments if this is the current level
            if (currentState != WidgetState.Hidden)
                UpdateSegments();
        }

        /// <summary>
        /// Returns the cached array, or starts at most one load per level and returns null
        /// meanwhile; callers must cope with null, and the finished load redraws through
        /// UpdateSegments.
        /// </summary>
        private Sprite[] GetOnSprites(int level)
        {
            if (onSpritesByLevel.TryGetValue(level, out var sprites))
                return sprites;

            // Start loading this level if not already cached and not already loading
            if (!onSpritesLoading.Contains(level))
            {
                onSpritesLoading.Add(level);
                StartCoroutine(LoadOnSpritesAsync(level));
            }

            // Not loaded yet
            return null;
        }

        /// <summary>
        /// Rebuilds the view from the manager's cache: chooses a task, copies its level and
        /// counters into the fields and calls SetState, which is the only place the widget hides or
        /// shows. Tasks with no progress entry are never chosen.
        /// </summary>
        private void RefreshTask()
        {
            if (DailyActionManager.Instance == null ||
                !DailyActionManager.Instance.HasCachedTasks ||
                string.IsNullOrEmpty(gameTypeFilter))
            {
                SetState(WidgetState.Hidden);
                return;
            }

            var tasks = DailyActionManager.Instance.CurrentTasks;
            var progress = DailyActionManager.Instance.TaskProgress;

            // Find best matching task:
            // 1. Prioritize reward_pending tasks (level done, claim available) - any level
            // 2. Fallback to task with highest progress percentage in current regular task
            // 3. Skip fully completed tasks (non-leveling and reward_claimed)
            string bestTaskId = null;
            // Starting at -1 lets the first eligible task win even at 0% progress.
            float bestProgressPercent = -1f;
            bool bestHasPending = false;

            foreach (var kvp in tasks)
            {
                string taskId = kvp.Key;
                TaskInfo taskInfo = kvp.Value;

                // Several tasks may pass this filter; the rest of the loop chooses among them.
                if (taskId.IndexOf(gameTypeFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (progress.ContainsKey(taskId))
                {
                    TaskProgress prog = progress[taskId];

                    // Skip level tasks where all levels are exhausted (current_level > levels.Count)
                    // and no reward is pending.
                    // Tasks with a pending reward must stay visible so the player can claim it.
                    if (taskInfo.HasLevels)
                    {
                        // Example: with 3 levels, current_level 3 stays eligible, while
                        // current_level 4 is skipped unless a reward is pending.
                        if (prog.current_level <= taskInfo.levels.Count || prog.reward_pending)
                        {
                            // Task still has remaining levels or a claim pending
                        }
                        else
                        {
                            continue; // All levels done, no reward pending
                        }
                    }
                    else
                    {
                        // Non-leveling task: skip if both completed and reward claimed
                        if (prog.completed && prog.reward_claimed)
                            continue;
                    }

                    bool hasPending = prog.reward_pending;

                    // Calculate progress percentage
                    float progressPercent = 0f;
                    // The percent is only a ranking key and is not clamped, so repetitions beyond
                    // the requirement give values over 1 and rank higher still.
                    if (taskInfo.HasLevels)
                    {
                        var level = taskInfo.GetLevel(prog.current_level);
                        // A missing level or a zero requirement leaves 0%, which avoids dividing
                        // by zero.
                        if (level != null && level.required_repetitions > 0)
                            progressPercent = (float)prog.current_repetitions / level.required_repetitions;
                    }
                    else if (taskInfo.required_repetitions > 0)
                    {
                        progressPercent = (float)prog.current_repetitions / taskInfo.required_repetitions;
                    }

                    // Pending tasks get priority over non-pending
                    if (hasPending && !bestHasPending)
                    {
                        bestTaskId = taskId;
                        bestProgressPercent = progressPercent;
                        bestHasPending = true;
                    }
                    else if (hasPending == bestHasPending && progressPercent > bestProgressPercent)
                    {
                        bestTaskId = taskId;
                        bestProgressPercent = progressPercent;
                        bestHasPending = hasPending;
                    }
                }
            }

            if (bestTaskId == null)
            {
                currentTaskId = null;
                currentTaskInfo = null;
                SetState(WidgetState.Hidden);
                return;
            }

            currentTaskId = bestTaskId;
            // Both lookups find their key, because bestTaskId was only taken from entries present
            // in both dictionaries.
            currentTaskInfo = tasks[bestTaskId];
            TaskProgress prog2 = progress[bestTaskId];

            if (currentTaskInfo.HasLevels)
            {
                currentLevel = prog2.current_level;
                var levelInfo = currentTaskInfo.GetLevel(currentLevel);
                // If current_level points past the level list, GetLevel gives nothing to show, so
                // the widget hides unless a reward is pending, which stays claimable.
                if (levelInfo == null)
                {
                    if (prog2.reward_pending)
                    {
                        SetState(WidgetState.Claimable);
                        return;
                    }
                    SetState(WidgetState.Hidden);
                    return;
                }
                // requiredReps comes from the current level, so the meter restarts against that
                // level's requirement after each level change.
                currentReps = prog2.current_repetitions;
                requiredReps = levelInfo.required_repetitions;

                if (prog2.reward_pending)
                    SetState(WidgetState.Claimable);
                else
                    SetState(WidgetState.Progress);
            }
            else
            {
                // Non-leveling tasks reuse the level 1 on sprites.
                currentLevel = 1;
                currentReps = prog2.current_repetitions;
                requiredReps = currentTaskInfo.required_repetitions;

                // Completed but unclaimed is claimable; completed and claimed hides.
                if (prog2.completed && !prog2.reward_claimed)
                    SetState(WidgetState.Claimable);
                else if (prog2.completed)
                    SetState(WidgetState.Hidden);
                else
                    SetState(WidgetState.Progress);
            }
        }

        /// <summary>
        /// Sets the state first so that the OnDisable triggered by hiding sees Hidden and keeps
        /// manager subscriptions. Every call stops the pulse and restores scale, then hides both
        /// containers before showing what the new state needs; Animating leaves them hidden for
        /// RewardAnimRoutine to show.
        /// </summary>
        private void SetState(WidgetState state)
        {
            currentState = state;

            // Stop any existing pulse
            StopPulse();

            if (state == WidgetState.Hidden)
            {
                // Hiding deactivates this GameObject, which runs OnDisable: coroutines stop and
                // the claim flag clears, but manager events stay subscribed. The widget comes
                // back when a manager event finds a task, or when something enables it again.
                gameObject.SetActive(false);
                return;
            }

            // Reactivating runs OnEnable, which resubscribes and runs RefreshTask once more before
            // this call continues.
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);

            // Show/hide containers
            if (progressContainer != null) progressContainer.SetActive(false);
            if (rewardAnimText != null) rewardAnimText.gameObject.SetActive(false);

            switch (state)
            {
                case WidgetState.Progress:
                    if (progressContainer != null) progressContainer.SetActive(true);
                    UpdateSegments();
                    UpdateProgressLabel();
                    break;

                case WidgetState.Claimable:
                    if (progressContainer != null) progressContainer.SetActive(true);
                    // Show segments full, update label and pulse
                    FillAllSegments();
                    UpdateClaimLabel();
                    StartPulse();
                    break;

                case WidgetState.Animating:
                    // Handled by reward animation coroutine
                    break;
            }
        }

        /// <summary>
        /// Lights pips left to right in proportion to currentReps over requiredReps, rounding down.
        /// Example: 7 of 20 gives 0.35, so pips 0 to 2 are on and 3 to 9 off, while 20 of 20 lights
        /// all ten. A requirement of zero shows all pips off.
        /// </summary>
        private void UpdateSegments()
        {
            if (segmentImages == null || segmentImages.Length == 0) return;
            // offSprites is indexed below, so nothing is drawn until the off load has finished.
            if (!offSpritesLoaded) return;

            float percent = requiredReps > 0 ? Mathf.Clamp01((float)currentReps / requiredReps) : 0f;
            int filledSegments = Mathf.FloorToInt(percent * 10);
            // Once complete, show all 10
            if (currentReps >= requiredReps && requiredReps > 0)
                filledSegments = 10;

            // May be null while this level loads; lit pips then keep their current sprite until
            // the load finishes and redraws.
            Sprite[] onSprites = GetOnSprites(currentLevel);

            for (int i = 0; i < segmentImages.Length && i < 10; i++)
            {
                if (segmentImages[i] == null) continue;

                if (i < filledSegments)
                {
                    // Use level-specific on sprite
                    if (onSprites != null && onSprites[i] != null)
                        segmentImages[i].sprite = onSprites[i];
                }
                else
                {
                    // Use off (gray) sprite
                    if (offSprites[i] != null)
                        segmentImages[i].sprite = offSprites[i];
                }
            }
        }

        /// <summary>
        /// Lights every pip with the current level's on sprites whatever the counters say; it does
        /// nothing while that level is still loading, and it needs no off sprites.
        /// </summary>
        private void FillAllSegments()
        {
            Sprite[] onSprites = GetOnSprites(currentLevel);
            if (onSprites == null) return;

            for (int i = 0; i < segmentImages.Length && i < 10; i++)
            {
                if (segmentImages[i] != null && onSprites[i] != null)
                    segmentImages[i].sprite = onSprites[i];
            }
        }

        /// <summary>
        /// Uses the same ratio as the pips, rounded down to a whole percent: 7 of 20 shows 35%, and
        /// overshoot is clamped to 100%.
        /// </summary>
        private void UpdateProgressLabel()
        {
            if (progressLabel == null) return;

            if (requiredReps > 0)
            {
                float percent = Mathf.Clamp01((float)currentReps / requiredReps);
                int percentInt = Mathf.FloorToInt(percent * 100);
                progressLabel.text = $"{percentInt}%";
            }
            else
            {
                progressLabel.text = "0%";
            }
        }

        private void UpdateClaimLabel()
        {
            if (progressLabel != null)
                progressLabel.text = "Claim";
        }

        /// <summary>
        /// Taps during Animating or Hidden do nothing.
        /// </summary>
        private void OnWidgetTapped()
        {
            switch (currentState)
            {
                case WidgetState.Claimable:
                    OnClaimPressed();
                    break;

                case WidgetState.Progress:
                    OpenDailyActionOverlay();
                    break;
            }
        }

        /// <summary>
        /// Only one overlay exists across all widgets, because activeOverlayInstance is static.
        /// Unity's null check treats a destroyed overlay as null, so once the overlay is destroyed
        /// the next tap opens a new one.
        /// </summary>
        private void OpenDailyActionOverlay()
        {
            if (dailyActionOverlayPrefab == null)
            {
                LorlaVo.Utilities.Log.W("[DailyActionWidget] DailyActionOverlay prefab not assigned");
                return;
            }

            // Prevent multiple instantiation - only one overlay can be open at a time
            if (activeOverlayInstance != null)
            {
                return;
            }
            
            AudioManager.Instance?.PlaySFX("button-standard-click2");

            // Cache the overlay parent canvas
            if (cachedOverlayCanvas == null)
                cachedOverlayCanvas = FindOverlayCanvas();

            // The canvas is searched for once and then reused; Unity treats a destroyed canvas as
            // null, so the search runs again after the parent is gone.
            Canvas overlayCanvas = cachedOverlayCanvas;

            // Instantiate the prefab directly under the overlay canvas when one was found
            GameObject overlayGO;
            if (overlayCanvas != null)
                overlayGO = Instantiate(dailyActionOverlayPrefab, overlayCanvas.transform);
            else
                overlayGO = Instantiate(dailyActionOverlayPrefab);

            activeOverlayInstance = overlayGO;

            // Set RectTransform before any Canvas component is added
            RectTransform childRect = overlayGO.GetComponent<RectTransform>();
            if (childRect != null)
            {
                // Anchors at 0 and 1 with zero offsets stretch the overlay to fill its parent's
                // rect exactly, at unit scale.
                childRect.localScale = Vector3.one;
                childRect.anchorMin = Vector2.zero;
                childRect.anchorMax = Vector2.one;
                childRect.offsetMin = Vector2.zero;
                childRect.offsetMax = Vector2.zero;
            }

            Canvas childCanvas = overlayGO.GetComponent<Canvas>();
            if (childCanvas == null)
                childCanvas = overlayGO.AddComponent<Canvas>();

            if (overlayCanvas != null)
            {
                // Play Screen context: child Canvas overlays the parent canvas.
                childCanvas.overrideSorting = true;
                // overrideSorting lets this nested canvas sort by its own order of 100 instead of
                // the parent's.
                childCanvas.sortingOrder = 100;
            }
            else
            {
                // Lobby context: no Play Screen parent found; standalone Screen Space Overlay.
                childCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                childCanvas.sortingOrder = 100;
                CanvasScaler scaler = overlayGO.GetComponent<CanvasScaler>();
                if (scaler == null)
                    scaler = overlayGO.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // A match of 0.5 weighs screen width and height equally when scaling against this
                // reference size.
                scaler.referenceResolution = new Vector2(874, 402);
                scaler.matchWidthOrHeight = 0.5f;
            }

            // The overlay's own canvas needs a raycaster to receive input.
            if (overlayGO.GetComponent<GraphicRaycaster>() == null)
                overlayGO.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Scans the loaded canvases, which FindObjectsOfType returns only for active objects by
        /// default, and returns the active root Screen Space Overlay canvas with the highest
        /// sorting order; on equal orders the first one found wins. Null means none qualified and
        /// sends the overlay down the standalone path.
        /// </summary>
        private Canvas FindOverlayCanvas()
        {
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            
            Canvas bestCandidate = null;
            int highestSortingOrder = int.MinValue;
            
            foreach (Canvas c in canvases)
            {
                if (!c.gameObject.activeInHierarchy) continue;
                
                // Only consider root canvases (skip nested ones)
                Canvas parentCanvas = c.transform.parent?.GetComponentInParent<Canvas>();
                // The search starts at the parent because GetComponentInParent includes the
                // starting object and would otherwise find c itself; a canvas with no parent
                // yields null and counts as a root.
                bool isNested = parentCanvas != null;
                if (isNested) continue;
                
                // Pick the ScreenSpaceOverlay root canvas with the highest sorting order
                if (c.renderMode == RenderMode.ScreenSpaceOverlay && c.sortingOrder > highestSortingOrder)
                {
                    highestSortingOrder = c.sortingOrder;
                    bestCandidate = c;
                }
            }
            
            // Null if none found (standalone)
            return bestCandidate;
        }

        /// <summary>
        /// Needs a current task and no claim in flight; the flag stays set until a callback clears
        /// it, so repeated taps send a single request.
        /// </summary>
        private void OnClaimPressed()
        {
            if (isClaimInProgress || string.IsNullOrEmpty(currentTaskId))
                return;

            isClaimInProgress = true;
            AudioManager.Instance?.PlaySFX("chip-handling-medium1");

            // The result arrives through OnClaimSuccess or OnClaimError.
            DailyActionManager.Instance.CollectReward(
                currentTaskId,
                OnClaimSuccess,
                OnClaimError
            );
        }

        /// <summary>
        /// Moving to Animating makes the progress, level and task-completed handlers skip work
        /// while the text plays; RefreshTask then picks the next task once it ends.
        /// </summary>
        private void OnClaimSuccess(CollectRewardResponse response)
        {
            StopPulse();

            // Transition to animating state
            SetState(WidgetState.Animating);

            // Format reward text
            string rewardText = FormatReward(response.reward_type, response.reward_amount);

            // The claim flag stays set until the animation ends, which keeps HandleRewardCollected
            // from refreshing over it.
            StartRewardAnim(rewardText, () =>
            {
                // After animation, refresh to next task or hide
                isClaimInProgress = false;
                RefreshTask();
            });
        }

        /// <summary>
        /// Refreshes from the local cache at once, then asks the manager to fetch the tasks from
        /// the server again.
        /// </summary>
        private void OnClaimError(string error)
        {
            LorlaVo.Utilities.Log.W($"[DailyActionWidget] Claim failed: {error}");
            isClaimInProgress = false;
            RefreshTask();

            // Trigger full refresh from server to ensure consistency
            DailyActionManager.Instance?.FetchDailyTasks();
        }

        /// <summary>
        /// N0 gives a whole number with the current culture's group separators, so 12345 chips
        /// becomes "+12,345 Chips" under an English culture. The type match is case-insensitive
        /// through ToLower, and null or unknown types get only the number.
        /// </summary>
        private string FormatReward(string rewardType, long amount)
        {
            string formatted = amount.ToString("N0");
            switch (rewardType?.ToLower())
            {
                case "chips":
                case "balance":
                    return $"+{formatted} Chips";
                case "gems":
                case "flash":
                    return $"+{formatted} Flash";
                case "action_points":
                    return $"+{formatted} AP";
                default:
                    return $"+{formatted}";
            }
        }

        /// <summary>
        /// Any running pulse is stopped first, so pulses never stack.
        /// </summary>
        private void StartPulse()
        {
            StopPulse();
            pulseCoroutine = StartCoroutine(PulseRoutine());
        }

        private void StopPulse()
        {
            if (pulseCoroutine != null)
            {
                StopCoroutine(pulseCoroutine);
                pulseCoroutine = null;
            }
            // Runs on every stop, so each SetState restores normal scale even when no pulse was
            // running.
            transform.localScale = Vector3.one;
        }

        private IEnumerator PulseRoutine()
        {
            while (true)
            {
                // Time.time drives a sine with a one-second period, so t cycles between 0 and 1
                // and the widget scales between 1.0 and 1.1 once per second.
                float t = (Mathf.Sin(Time.time * 2f * Mathf.PI) + 1f) * 0.5f;
                float scale = Mathf.Lerp(1f, 1.1f, t);
                transform.localScale = new Vector3(scale, scale, 1f);
                yield return null;
            }
        }

        /// <summary>
        /// Any running animation is cut off first, and its completion callback is not called.
        /// </summary>
        private void StartRewardAnim(string text, Action onComplete)
        {
            StopRewardAnim();
            rewardAnimCoroutine = StartCoroutine(RewardAnimRoutine(text, onComplete));
        }

        private void StopRewardAnim()
        {
            if (rewardAnimCoroutine != null)
            {
                StopCoroutine(rewardAnimCoroutine);
                rewardAnimCoroutine = null;
            }
            if (rewardAnimText != null)
                rewardAnimText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs about 0.3s in, 1s hold and 0.3s out. Without a CanvasGroup only the scale changes
        /// and the text appears and vanishes fully opaque; without reward text the completion runs
        /// at once.
        /// </summary>
        private IEnumerator RewardAnimRoutine(string text, Action onComplete)
        {
            if (rewardAnimText == null)
            {
                onComplete?.Invoke();
                yield break;
            }

            // Show progress container with segments at 100%
            if (progressContainer != null)
                progressContainer.SetActive(true);
            // SetState(Animating) hid the container, so it is shown again here with every pip lit.
            FillAllSegments();

            rewardAnimText.gameObject.SetActive(true);
            rewardAnimText.text = text;

            // Scale punch: 0.3s from 1.0 to 1.3
            Transform t = rewardAnimText.transform;
            CanvasGroup cg = rewardAnimText.GetComponent<CanvasGroup>();
            bool hasCG = cg != null;

            float elapsed = 0f;
            t.localScale = Vector3.one;
            if (hasCG) cg.alpha = 0f;

            // Fade in + scale punch
            while (elapsed < 0.3f)
            {
                elapsed += Time.deltaTime;
                // progress can pass 1 on the last frame; Lerp clamps the scale, and the lines
                // after the loop set the exact end values.
                float progress = elapsed / 0.3f;
                float scale = Mathf.Lerp(1f, 1.3f, progress);
                t.localScale = new Vector3(scale, scale, 1f);
                if (hasCG) cg.alpha = progress;
                yield return null;
            }
            t.localScale = new Vector3(1.3f, 1.3f, 1f);
            if (hasCG) cg.alpha = 1f;

            // Hold for 1s
            yield return new WaitForSeconds(1f);

            // Fade out
            elapsed = 0f;
            while (elapsed < 0.3f)
            {
                elapsed += Time.deltaTime;
                // On the last frame this value can fall below zero, before the text is hidden and
                // alpha is reset to 1.
                if (hasCG) cg.alpha = 1f - (elapsed / 0.3f);
                yield return null;
            }

            rewardAnimText.gameObject.SetActive(false);
            t.localScale = Vector3.one;
            if (hasCG) cg.alpha = 1f;

            // Cleared before the callback so that the field no longer refers to this finished
            // routine when RefreshTask runs.
            rewardAnimCoroutine = null;
            onComplete?.Invoke();
        }

        // Event handlers
        private void HandleTasksUpdated()
        {
            RefreshTask();
        }

        /// <summary>
        /// For the shown task this only writes counters and marks them dirty, so several updates in
        /// one frame cost one redraw; an update for another task reruns selection in case that task
        /// now ranks higher.
        /// </summary>
        private void HandleProgressUpdated(string taskId, int newReps, int newRequired)
        {
            // While in Animating or Claimable state, ignore progress updates
            // (the reward animation / claim sequence will trigger RefreshTask when done)
            if (currentState == WidgetState.Animating || currentState == WidgetState.Claimable)
                return;

            if (taskId == currentTaskId)
            {
                currentReps = newReps;
                requiredReps = newRequired;
                // Batch updates: mark dirty, apply at most once per frame
                progressDirty = true;
            }
            else
            {
                // Different task now has progress — refresh to pick the richer one
                RefreshTask();
            }
        }

        /// <summary>
        /// Switches the shown task straight to Claimable with the level given by the event, so the
        /// pips light in that level's colours; events for other tasks rerun selection.
        /// </summary>
        private void HandleLevelCompleted(string taskId, int level)
        {
            if (currentState == WidgetState.Animating)
                return;

            if (taskId == currentTaskId)
            {
                currentLevel = level;
                SetState(WidgetState.Claimable);
            }
            else
            {
                RefreshTask();
            }
        }

        /// <summary>
        /// A collection made elsewhere for the shown task refreshes the view, unless an animation
        /// is playing.
        /// </summary>
        private void HandleRewardCollected(string taskId, int level, string rewardType, long rewardAmount)
        {
            // Ignore the reward event when it arrives during our own collect flow
            if (isClaimInProgress && taskId == currentTaskId)
                return;

            if (taskId == currentTaskId && currentState != WidgetState.Animating)
                RefreshTask();
        }

        /// <summary>
        /// Only the shown task's completion refreshes; completions of other tasks are ignored here.
        /// </summary>
        private void HandleTaskCompleted(string taskId, string rewardType, long rewardAmount)
        {
            if (taskId == currentTaskId && currentState != WidgetState.Animating)
                RefreshTask();
        }
    }
}
