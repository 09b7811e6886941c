using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorlaVo.API
{
    /// <summary>
    /// Data models for the Daily Tasks system
    /// </summary>

    [Serializable]
    public class DailyTasksResponse
    {
        public string set_name;
        public long reset_time;
        public Dictionary<string, TaskInfo> tasks;
        public Dictionary<string, TaskProgress> progress;
        public bool user_has_inside_track;

        /// <summary>
        /// Returns null instead of throwing on bad JSON; the literal "null" input also yields null
        /// without an error log.
        /// </summary>
        public static DailyTasksResponse ParseFromJSON(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<DailyTasksResponse>(json);
            }
            catch (JsonException e)
            {
                Utilities.Log.E($"[DailyTasksData] JSON parse error: {e.Message}");
                return null;
            }
            catch (Exception e)
            {
                Utilities.Log.E($"[DailyTasksData] Failed to parse JSON: {e.Message}");
                return null;
            }
        }
    }

    [Serializable]
    public class TaskInfo
    {
        public string name;
        public string description;
        public int required_repetitions;
        public string reward_type;
        public long reward_amount;
        public TaskAction action;

        /// <summary>
        /// Multi-level task data (if applicable)
        /// </summary>
        public List<TaskLevelInfo> levels;

        /// <summary>
        /// Returns true if this task has multiple levels
        /// </summary>
        public bool HasLevels => levels != null && levels.Count > 0;

        /// <summary>
        /// Gets task info for a specific level (1-indexed)
        /// </summary>
        public TaskLevelInfo GetLevel(int level)
        {
            // Level is 1-based: with 3 levels, GetLevel(3) returns levels[2], and 0 or 4 return
            // null.
            if (!HasLevels || level < 1 || level > levels.Count)
                return null;
            return levels[level - 1];
        }
    }

    [Serializable]
    public class TaskLevelInfo
    {
        public int level;
        public int required_repetitions;
        public string reward_type;
        public long reward_amount;
        public bool requires_inside_track;
    }

    [Serializable]
    public class TaskAction
    {
        public string id;
        public string name;
        public string tracking_event;
    }

    [Serializable]
    public class TaskProgress
    {
        public int current_repetitions;
        public bool completed;
        public bool reward_claimed;

        /// <summary>
        /// Current level the player is on (for multi-level tasks)
        /// </summary>
        public int current_level;

        /// <summary>
        /// True if player has reached target but not collected last level's reward yet
        /// </summary>
        public bool reward_pending;
    }

    [Serializable]
    public class TaskProgressUpdateRequest
    {
        public string task_id;
        public int increment;
    }

    [Serializable]
    public class TaskProgressUpdateResponse
    {
        public bool success;
        public string task_id;
        public int current_repetitions;
        public int required_repetitions;
        public bool completed;
        public bool reward_claimed;
        public bool isNewlyCompleted;

        // Single reward (old format - kept for compatibility)
        public string reward_type;
        /// <summary>
        /// Nullable so a reply that omits the amount can be told apart from an actual zero reward.
        /// </summary>
        public long? reward_amount;

        // Multiple rewards from CRM campaigns (new format)
        public List<CRMRewardInfo> crm_rewards;
        /// <summary>
        /// Nullable for the same reason: absent means no CRM total was sent, not a total of zero.
        /// </summary>
        public long? total_reward_amount;

        public string message;

        // Multi-level task fields
        public int current_level;
        public bool reward_pending;
        public bool level_completed;
    }

    [Serializable]
    public class CollectRewardRequest
    {
        public string task_id;

        /// <summary>
        /// Optional platform-specific data (Steam, Oculus, etc.)
        /// </summary>
        public Dictionary<string, object> platform_data;
    }

    /// <summary>
    /// Response from collecting rewards - matches backend CollectRewardResponse
    /// </summary>
    [Serializable]
    public class CollectRewardResponse
    {
        public bool success;
        public string task_id;

        // Collected reward (from COMPLETED state transition)
        public CollectedRewardInfo collected_reward;

        // User's new balances
        public long new_balance;
        public long new_gems;
        public int new_action_points;

        // Task progression state
        public int previous_level;
        public int new_level;
        public bool task_completed;

        // Info about next level (if true progression)
        public NextLevelInfo next_level_info;

        public string message;
        public string error;

        // Legacy properties for backward compatibility
        public int level_completed => previous_level;
        public string reward_type => collected_reward?.type ?? "";
        public long reward_amount => collected_reward?.amount ?? 0;
        public bool task_fully_completed => task_completed;
    }

    /// <summary>
    /// Collected reward information
    /// </summary>
    [Serializable]
    public class CollectedRewardInfo
    {
        public string type;
        public long amount;
    }

    /// <summary>
    /// Information about the next level after collecting a reward
    /// </summary>
    [Serializable]
    public class NextLevelInfo
    {
        public int level;
        public int required_repetitions;
        public string reward_type;
        public long reward_amount;
        public bool requires_inside_track;
        public bool is_locked;
    }

    /// <summary>
    /// Information about a CRM campaign reward
    /// </summary>
    [Serializable]
    public class CRMRewardInfo
    {
        public int message_id;
        public string reward_type;
        public long reward_amount;
    }
}
