/*
 * Drives one daily-action task row: it shows the task text with an "(n/required)" count, the
 * reward amount and icon, a bar of ten meter images, and, for level-based tasks, a level number
 * and a Collect button. Setup or SetupWithLevels fills the row first and stores the id,
 * description and level state. The UpdateProgress methods then redraw from that stored state. When
 * Collect is pressed, the controller asks DailyActionManager to claim the reward. The reply then
 * drives a reward animation and either moves the row to the next level or switches it to a final
 * "Completed" state.
 */
using System.Collections.Generic;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Expected to be configured by calling Setup or SetupWithLevels before any progress update,
    /// since the update methods reuse baseDescription and the level fields those calls store.
    /// </summary>
    public class DailyActionTaskController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI taskDescription;
        [SerializeField] private TextMeshProUGUI rewardLabel;
        [SerializeField] private TextMeshProUGUI rewardIcon;
        [SerializeField] private RectTransform progressContainer;
        [SerializeField] private TextMeshProUGUI rewardAnimationLabel;
        
        [Header("Level System UI")]
        [SerializeField] private TextMeshProUGUI levelIndicator;
        [SerializeField] private GameObject lockIcon;
        [SerializeField] private Button collectButton;
        [SerializeField] private TextMeshProUGUI collectButtonText;
        
        /// <summary>
        /// A level above 5 reuses the last sprite, and a missing entry falls back to
        /// progressMeterSprite.
        /// </summary>
        [Tooltip("Level-specific progress meter sprites, indexed by (level - 1). Populate all 5 in the prefab.")]
        [SerializeField] private Sprite[] levelMeterSprites = new Sprite[5];

        /// <summary>
        /// Applied as the sizeDelta of every generated meter piece.
        /// </summary>
        [SerializeField] private Vector2 meterSize = new Vector2(10f, 22f);
        [SerializeField] private float meterSpacing = 2f;
        
        [Header("Reward Animation")]
        [SerializeField] private TMP_FontAsset rewardAnimationFont;

        [Header("Progress Meter")]
        [SerializeField] private Sprite progressMeterSprite;
        
        private string taskId;
        private string baseDescription;
        private int requiredRepetitions;
        /// <summary>
        /// Defaults to 1 and 5 so meter-sprite and completion checks have usable values before
        /// SetupWithLevels runs; totalLevels stays 5 when the task has no level list.
        /// </summary>
        private int currentLevel = 1;
        private int totalLevels = 5;
        private bool isLevelTask;
        /// <summary>
        /// Together with isLevelLocked, decides whether the Collect button or the progress bar is
        /// visible; see UpdateCollectButton.
        /// </summary>
        private bool rewardPending;
        private bool isLevelLocked;
        /// <summary>
        /// Only assigned by SetupWithLevels, so for rows set up with Setup it stays null and the
        /// per-level reward refreshes below are skipped.
        /// </summary>
        private TaskInfo taskInfo;

        /// <summary>
        /// Maps a lower-cased reward type to the single glyph written into rewardIcon. Two pairs of
        /// types share a glyph: "chips" and "balance", and "gems" and "flash".
        /// </summary>
        private static readonly Dictionary<string, string> rewardIconCharMap = new()
        {
            { "chips", "c" },
            { "balance", "c" },
            { "gems", "f" },
            { "flash", "f" },
            { "action_points", "a" }
        };
        
        /// <summary>
        /// Reference problems are only logged, so a row with missing fields still runs; each later
        /// method checks its own field for null before touching it.
        /// </summary>
        private void Awake()
        {
            ValidateReferences();
            
            if (rewardAnimationLabel == null)
            {
                CreateRewardAnimationLabel();
            }
            
            if (collectButton != null)
            {
                // The listener is added once here and not in the Setup methods, so a row that is
                // set up again does not stack duplicate click handlers.
                collectButton.onClick.AddListener(OnCollectButtonClicked);
                collectButton.gameObject.SetActive(false);
            }
            
            if (levelIndicator != null)
            {
                levelIndicator.gameObject.SetActive(false);
            }

            if (lockIcon != null)
            {
                lockIcon.SetActive(false);
            }
        }
        
        /// <summary>
        /// Configures a plain, non-level task. isLevelTask is cleared so the meters use the shared
        /// progressMeterSprite, and the level indicator, lock icon and Collect button are hidden
        /// while the progress bar is forced visible.
        /// </summary>
        public void Setup(string id, string description, int requiredReps, string rewardType, long rewardAmount)
        {
            taskId = id;
            baseDescription = description;
            requiredRepetitions = requiredReps;

            if (taskDescription != null)
            {
                taskDescription.text = description;
            }

            if (rewardLabel != null)
            {
                rewardLabel.text = FormatRewardText(rewardType, rewardAmount);
            }

            UpdateRewardIcon(rewardType);
            // Starts the bar at zero, so a plain task always opens with all ten pieces dimmed
            // until UpdateProgress is called.
            UpdateProgressVisualization(0, requiredReps);

            isLevelTask = false;
            if (levelIndicator != null) levelIndicator.gameObject.SetActive(false);
            if (lockIcon != null) lockIcon.SetActive(false);
            if (collectButton != null) collectButton.gameObject.SetActive(false);
            if (progressContainer != null) progressContainer.gameObject.SetActive(true);
        }
        
        /// <summary>
        /// Configures a level-based task from its definition and the player's progress. The row
        /// either goes straight to the completed state, or shows the current level's count, reward
        /// and button state.
        /// </summary>
        public void SetupWithLevels(string id, TaskInfo task, TaskProgress progress, bool hasInsideTrack)
        {
            taskId = id;
            taskInfo = task;
            baseDescription = task.description;
            isLevelTask = true;

            // A level of 0 or less is read as level 1, and a null level list counts as 5 levels.
            // Example: 5 levels with current_level 6 takes the fully completed branch below.
            currentLevel = progress.current_level > 0 ? progress.current_level : 1;
            rewardPending = progress.reward_pending;
            totalLevels = task.levels?.Count ?? 5;

            // currentLevel > totalLevels means every level has been completed
            if (currentLevel > totalLevels)
            {
                ShowFullyCompletedState();
                return;
            }

            var levelInfo = task.GetLevel(currentLevel);
            if (levelInfo == null)
            {
                // The row is left with whatever it showed before, since nothing below runs without
                // level data.
                Log.E($"[DailyActionTask] No level info for level {currentLevel}");
                return;
            }

            requiredRepetitions = levelInfo.required_repetitions;
            
            isLevelLocked = false;
            
            // A level whose repetitions are done but whose reward is neither pending nor claimed
            // is treated as pending so the Collect button appears.
            if (!rewardPending && !isLevelLocked && !progress.reward_claimed &&
                progress.current_repetitions >= requiredRepetitions)
            {
                // Example: 10 of 10 repetitions with reward_pending false and reward_claimed false
                // becomes pending, so UpdateCollectButton shows Collect and hides the bar.
                rewardPending = true;
            }
            
            if (taskDescription != null)
            {
                // Repetitions past the target are capped for display, so 13 of 10 reads "(10/10)".
                var displayReps = Mathf.Min(progress.current_repetitions, requiredRepetitions);
                taskDescription.text = $"{baseDescription} ({displayReps}/{requiredRepetitions})";
            }
            
            if (rewardLabel != null)
            {
                rewardLabel.text = FormatRewardText(levelInfo.reward_type, levelInfo.reward_amount);
            }
            
            UpdateRewardIcon(levelInfo.reward_type);
            UpdateLevelIndicator();
            UpdateLockState();
            // UpdateCollectButton runs after UpdateLockState because its visibility rule reads
            // isLevelLocked. The bar is rebuilt even when hidden, so it is ready when the button
            // goes away.
            UpdateCollectButton();
            UpdateProgressVisualization(progress.current_repetitions, requiredRepetitions);
        }
        
        /// <summary>
        /// Redraws a plain task's bar and count, and resets the CanvasGroup alpha to fully opaque.
        /// </summary>
        public void UpdateProgress(int currentReps, int requiredReps, bool completed)
        {
            UpdateProgressVisualization(currentReps, requiredReps);

            if (taskDescription != null)
            {
                var displayReps = Mathf.Min(currentReps, requiredReps);
                taskDescription.text = $"{baseDescription} ({displayReps}/{requiredReps})";
            }

            var canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }
        }
        
        /// <summary>
        /// Level-aware counterpart of UpdateProgress. It overwrites the level, pending flag and
        /// target first, so that the level indicator, meter sprite and Collect button all read the
        /// new values.
        /// </summary>
        public void UpdateProgressWithLevel(int currentReps, int requiredReps, int level, bool pending)
        {
            currentLevel = level;
            rewardPending = pending;
            requiredRepetitions = requiredReps;

            // totalLevels comes from the last SetupWithLevels call, and the default 5 applies if
            // that call has not been made.
            if (isLevelTask && currentLevel > totalLevels)
            {
                ShowFullyCompletedState();
                return;
            }

            UpdateProgressVisualization(currentReps, requiredReps);

            if (taskDescription != null)
            {
                var displayReps = Mathf.Min(currentReps, requiredReps);
                taskDescription.text = $"{baseDescription} ({displayReps}/{requiredReps})";
            }

            UpdateLevelIndicator();

            // The reward text and icon are only refreshed when the task definition is known and
            // defines the new level; otherwise the previous level's reward stays on screen.
            if (isLevelTask && taskInfo != null)
            {
                var levelInfo = taskInfo.GetLevel(currentLevel);
                if (levelInfo != null)
                {
                    isLevelLocked = false;
                    UpdateLockState();
                    
                    if (rewardLabel != null)
                        rewardLabel.text = FormatRewardText(levelInfo.reward_type, levelInfo.reward_amount);

                    UpdateRewardIcon(levelInfo.reward_type);
                }
            }

            UpdateCollectButton();
        }
        
        /// <summary>
        /// Lets outside code toggle between the Collect button and the progress bar without
        /// redrawing anything else.
        /// </summary>
        public void SetRewardPending(bool pending)
        {
            rewardPending = pending;
            UpdateCollectButton();
        }
        
        /// <summary>
        /// Without a label the reward is only logged. Awake normally creates one when the prefab
        /// has none, so this path is reached only if that label is later destroyed.
        /// </summary>
        public void ShowReward(string rewardType, long rewardAmount)
        {
            if (rewardAnimationLabel == null)
            {
                Log.W("[DailyActionTask] RewardAnimationLabel is null, cannot show reward");
                return;
            }
            
            StartCoroutine(ShowRewardAnimation(rewardType, rewardAmount));
        }
        
        /// <summary>
        /// Runs four timed phases of about 1.3 seconds in total: scale up to 1.5x in 0.3s, back to
        /// 1x in 0.2s, rise 50 units in 0.5s, then fade out in 0.3s. t can exceed 1 on a phase's
        /// last frame, but Vector3.Lerp and Mathf.Lerp clamp it, so each phase ends exactly on its
        /// target value.
        /// </summary>
        private System.Collections.IEnumerator ShowRewardAnimation(string rewardType, long rewardAmount)
        {
            var rewardText = FormatRewardAnimationText(rewardType, rewardAmount);
            
            rewardAnimationLabel.text = rewardText;
            rewardAnimationLabel.gameObject.SetActive(true);
            rewardAnimationLabel.alpha = 1f;
            
            // The starting position is captured so that the rise phase moves relative to it and
            // the reset at the end puts the label back.
            var startPos = rewardAnimationLabel.rectTransform.anchoredPosition;
            rewardAnimationLabel.rectTransform.localScale = Vector3.one;
            
            var elapsed = 0f;
            while (elapsed < 0.3f)
            {
                elapsed += Time.deltaTime;
                var t = elapsed / 0.3f;
                rewardAnimationLabel.rectTransform.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 1.5f, t);
                yield return null;
            }
            
            elapsed = 0f;
            while (elapsed < 0.2f)
            {
                elapsed += Time.deltaTime;
                var t = elapsed / 0.2f;
                rewardAnimationLabel.rectTransform.localScale = Vector3.Lerp(Vector3.one * 1.5f, Vector3.one, t);
                yield return null;
            }
            
            elapsed = 0f;
            while (elapsed < 0.5f)
            {
                elapsed += Time.deltaTime;
                var t = elapsed / 0.5f;
                var yOffset = Mathf.Lerp(startPos.y, startPos.y + 50f, t);
                rewardAnimationLabel.rectTransform.anchoredPosition = new Vector2(startPos.x, yOffset);
                yield return null;
            }
            
            elapsed = 0f;
            while (elapsed < 0.3f)
            {
                elapsed += Time.deltaTime;
                var t = elapsed / 0.3f;
                rewardAnimationLabel.alpha = Mathf.Lerp(1f, 0f, t);
                yield return null;
            }
            
            // The label is hidden and its position, scale and alpha are restored, so the next run
            // starts from the same resting state.
            rewardAnimationLabel.gameObject.SetActive(false);
            rewardAnimationLabel.rectTransform.anchoredPosition = startPos;
            rewardAnimationLabel.rectTransform.localScale = Vector3.one;
            rewardAnimationLabel.alpha = 1f;
        }
        
        public string GetTaskId()
        {
            return taskId;
        }
        
        /// <summary>
        /// Returns the level-specific progress meter sprite for the given level (1-indexed).
        /// Each level has its own distinct meter asset; no tinting is applied.
        /// </summary>
        private Sprite GetProgressMeterSpriteForLevel(int level)
        {
            // Array is 0-indexed; level is 1-indexed.
            // Clamp so level 1–5 always maps safely regardless of how the array was populated.
            var index = Mathf.Clamp(level - 1, 0, 4);

            // Covers a null array, an array shorter than five entries, and an empty slot. In each
            // case the caller falls back to the shared sprite.
            if (levelMeterSprites != null
                && index < levelMeterSprites.Length
                && levelMeterSprites[index] != null)
            {
                return levelMeterSprites[index];
            }

            Log.W($"[DailyActionTask] Level meter sprite for level {level} not assigned in prefab");
            return null;
        }

        /// <summary>
        /// Rebuilds the ten meter pieces from scratch on every call instead of updating existing
        /// ones.
        /// </summary>
        private void UpdateProgressVisualization(int currentReps, int requiredReps)
        {
            if (progressContainer == null)
            {
                Log.E("[DailyActionTask] ProgressContainer is null");
                return;
            }

            foreach (Transform child in progressContainer)
            {
                // Object.Destroy is deferred to the end of the frame, so destroying children while
                // iterating the container does not disturb the enumeration.
                Destroy(child.gameObject);
            }

            var meterCount = 10; // Always show 10 pieces

            // Each piece stands for a tenth of the target, rounded down and capped at ten.
            // Example: 7 of 20 gives 0.35 × 10 = 3.5, so 3 opaque pieces; 25 of 20 gives 12,
            // capped to 10. A target of 0 gives no completed pieces.
            var completedMeters = Mathf.Min(
                Mathf.FloorToInt(
                    (requiredReps > 0 ? (float)currentReps / requiredReps : 0f) * 10f
                ),
                10
            );

            // Pick the level-specific sprite; fall back to the shared fallback if unavailable
            Sprite meterSprite = null;
            // Plain tasks skip the per-level lookup and go straight to progressMeterSprite.
            if (isLevelTask && currentLevel >= 1)
            {
                meterSprite = GetProgressMeterSpriteForLevel(currentLevel);
            }

            if (meterSprite == null)
            {
                meterSprite = progressMeterSprite;
            }

            if (meterSprite == null)
            {
                // With no sprite at all the old pieces are still destroyed, so the bar is left
                // empty.
                Log.E("[DailyActionTask] Failed to load progress meter sprite!");
                return;
            }

            for (int i = 0; i < meterCount; i++)
            {
                var isCompleted = i < completedMeters;
                CreateProgressMeter(i, isCompleted, meterSprite);
            }
        }

        private void CreateProgressMeter(int index, bool isCompleted, Sprite sprite)
        {
            var meterObj = new GameObject($"ProgressMeter_{index}");
            // Passing false keeps the new object's local transform rather than its world position,
            // so it fits the UI container's layout.
            meterObj.transform.SetParent(progressContainer, false);

            var image = meterObj.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;

            // Completed and incomplete slots both use the same level sprite;
            // completed slots are fully opaque while incomplete ones are dimmed.
            var color = image.color;
            // Example: with 3 completed, pieces 0–2 are at alpha 1 and pieces 3–9 at 0.5.
            color.a = isCompleted ? 1f : 0.5f;
            image.color = color;

            var rect = meterObj.GetComponent<RectTransform>();
            rect.sizeDelta = meterSize;
        }
        
        /// <summary>
        /// Only the amount appears in the text, formatted with group separators in the current
        /// culture, for example 12500 as "12,500"; the reward type is shown by the icon instead.
        /// </summary>
        private string FormatRewardText(string rewardType, long rewardAmount)
        {
            return $"{rewardAmount:N0}";
        }
        
        private void UpdateRewardIcon(string rewardType)
        {
            if (rewardIcon == null)
            {
                return;
            }

            // The type is lower-cased before lookup, so "Gems" and "gems" give the same glyph; a
            // null type becomes an empty key, matches nothing, and hides the icon.
            var normalizedType = rewardType?.ToLower() ?? "";

            if (rewardIconCharMap.TryGetValue(normalizedType, out var iconChar))
            {
                rewardIcon.text = iconChar;
                rewardIcon.gameObject.SetActive(true);
            }
            else
            {
                Log.W($"[DailyActionTask] No icon character for reward type: {rewardType}");
                rewardIcon.gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Builds the floating "+amount Name" text. "gems" is shown as "Flash", and any type not
        /// listed, such as "flash", is appended as given. No group separators are used here, so
        /// 12500 reads "+12500".
        /// </summary>
        private string FormatRewardAnimationText(string rewardType, long rewardAmount)
        {
            var simpleAmount = $"+{rewardAmount} ";
            
            var rewardText = rewardType.ToLower() switch
            {
                "gems" => simpleAmount + "Flash",
                "chips" => simpleAmount + "Chips",
                "balance" => simpleAmount + "Chips",
                "action_points" => simpleAmount + "Action Points",
                _ => simpleAmount + rewardType
            };
            
            return rewardText;
        }
        
        /// <summary>
        /// Terminal view for a task with all levels done: the description loses its count, every
        /// progress and level element is hidden, and the reward label reads "Completed".
        /// </summary>
        private void ShowFullyCompletedState()
        {
            if (taskDescription != null)
            {
                taskDescription.text = baseDescription;
            }

            if (levelIndicator != null)
            {
                levelIndicator.gameObject.SetActive(false);
            }

            if (progressContainer != null)
            {
                progressContainer.gameObject.SetActive(false);
            }

            if (collectButton != null)
            {
                collectButton.gameObject.SetActive(false);
            }

            if (lockIcon != null)
            {
                lockIcon.SetActive(false);
            }

            if (rewardIcon != null)
            {
                rewardIcon.gameObject.SetActive(false);
            }

            if (rewardLabel != null)
            {
                rewardLabel.text = "Completed";
            }
        }
        
        private void UpdateLevelIndicator()
        {
            if (levelIndicator != null)
            {
                // Shown only for level tasks, so a row reused for a plain task hides it.
                levelIndicator.gameObject.SetActive(isLevelTask);
                if (isLevelTask)
                {
                    levelIndicator.text = $"{currentLevel}";
                }
            }
        }
        
        /// <summary>
        /// The CanvasGroup alpha here is shared with UpdateProgress, which forces it back to 1;
        /// whichever runs last decides the row's opacity.
        /// </summary>
        private void UpdateLockState()
        {
            if (lockIcon != null)
            {
                lockIcon.SetActive(isLevelLocked);
            }

            var canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.alpha = isLevelLocked ? 0.5f : 1f;
            }
        }
        
        private void UpdateCollectButton()
        {
            // The Collect button and the progress bar are mutually exclusive, so the bar is
            // visible exactly when the button is not.
            bool showCollect = rewardPending && !isLevelLocked;

            if (collectButton != null)
            {
                collectButton.gameObject.SetActive(showCollect);
            }

            if (progressContainer != null)
            {
                progressContainer.gameObject.SetActive(!showCollect);
            }
        }
        
        /// <summary>
        /// Repeats the visibility rule as a guard, so a click that arrives after the state has
        /// changed does nothing.
        /// </summary>
        private void OnCollectButtonClicked()
        {
            if (!rewardPending || isLevelLocked)
            {
                Log.W($"[DailyActionTask] Cannot collect: pending={rewardPending}, locked={isLevelLocked}");
                return;
            }

            if (collectButton != null)
            {
                // The button stays non-interactable while the request is in flight, which blocks
                // repeat claims. Both the success and error callbacks turn it back on.
                collectButton.interactable = false;
            }

            DailyActionManager.Instance.CollectReward(
                taskId,
                response =>
                {
                    AudioManager.Instance?.PlaySFX("special-achievement4", 1f);
                    ShowReward(response.reward_type, response.reward_amount);

                    rewardPending = false;
                    // The server's new_level replaces the local one before the branches below, so
                    // the level indicator and level lookup use the level just reached.
                    currentLevel = response.new_level;

                    if (response.task_fully_completed)
                    {
                        ShowFullyCompletedState();
                    }
                    else
                    {
                        // rewardPending is already false here, so this hides the button and shows
                        // the progress bar again for the new level.
                        UpdateCollectButton();
                        UpdateLevelIndicator();

                        if (taskInfo != null)
                        {
                            // The new level's target and reward are read from the cached task
                            // definition; if that level is not defined, the previous level's
                            // values stay in place.
                            var newLevelInfo = taskInfo.GetLevel(response.new_level);
                            if (newLevelInfo != null)
                            {
                                requiredRepetitions = newLevelInfo.required_repetitions;
                                isLevelLocked = false;

                                if (rewardLabel != null)
                                {
                                    rewardLabel.text = FormatRewardText(newLevelInfo.reward_type, newLevelInfo.reward_amount);
                                }

                                UpdateRewardIcon(newLevelInfo.reward_type);
                                UpdateLockState();
                            }
                        }
                    }

                    if (collectButton != null)
                    {
                        collectButton.interactable = true;
                    }
                },
                error =>
                {
                    // Local state is left unchanged on failure, so the reward stays pending and
                    // the button can be pressed again.
                    Log.E($"[DailyActionTask] Failed to collect reward: {error}");

                    if (collectButton != null)
                    {
                        collectButton.interactable = true;
                    }
                }
            );
        }
        
        /// <summary>
        /// Only the three fields the row cannot display without are checked, and each missing one
        /// is logged instead of throwing.
        /// </summary>
        private void ValidateReferences()
        {
            if (taskDescription == null)
            {
                Log.E("[DailyActionTask] TaskDescription not assigned!");
            }

            if (rewardLabel == null)
            {
                Log.E("[DailyActionTask] RewardLabel not assigned!");
            }

            if (progressContainer == null)
            {
                Log.E("[DailyActionTask] ProgressContainer not assigned!");
            }
        }
        
        /// <summary>
        /// Fallback label built when the prefab provides none. It is a child of this row, centered
        /// with a fixed 200×50 size, font size 24 and a fixed colour. It starts inactive so that
        /// only ShowRewardAnimation makes it visible.
        /// </summary>
        private void CreateRewardAnimationLabel()
        {
            var animObj = new GameObject("RewardAnimation");
            animObj.transform.SetParent(transform, false);

            rewardAnimationLabel = animObj.AddComponent<TextMeshProUGUI>();
            rewardAnimationLabel.fontSize = 24f;
            rewardAnimationLabel.alignment = TextAlignmentOptions.Center;
            rewardAnimationLabel.color = new Color(0.878f, 0.792f, 0.235f, 1f);

            if (rewardAnimationFont != null)
            {
                // Without an assigned font asset, the label keeps TextMeshPro's default font.
                rewardAnimationLabel.font = rewardAnimationFont;
            }

            var rect = animObj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(200f, 50f);
            rect.anchoredPosition = Vector2.zero;

            animObj.SetActive(false);
        }
    }
}
