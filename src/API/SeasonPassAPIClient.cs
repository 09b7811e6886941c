/*
 * Loads season pass progress and milestones and claims milestone rewards, parsing the JSON replies
 * by hand into SeasonPassData and MilestoneData. Loading season data stores the player's action
 * points in playerActionPoints, and milestone parsing compares each milestone's required points
 * against that stored value. LoadSeasonPassData therefore has to finish before LoadMilestones for
 * the Available and Locked states to reflect real progress. Each coroutine reloads the stored
 * tokens first and reports through OnSeasonPassError when none exists or when the request or
 * parsing fails. A successful claim writes the returned balances into PlayerDataManager before it
 * raises OnMilestoneClaimSuccess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorlaVo.SeasonPass;
using LorlaVo.Utilities;
using LorlaVo.Managers;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for season pass system endpoints
    /// </summary>
    public class SeasonPassAPIClient : BaseAPIClient
    {
        public UnityEvent<SeasonPassData> OnSeasonPassDataReceived = new UnityEvent<SeasonPassData>();
        public UnityEvent<List<MilestoneData>> OnMilestonesReceived = new UnityEvent<List<MilestoneData>>();
        /// <summary>
        /// Carries the milestone number that was claimed, echoed from the call rather than read
        /// from the response.
        /// </summary>
        public UnityEvent<int> OnMilestoneClaimSuccess = new UnityEvent<int>();
        public UnityEvent<string> OnSeasonPassError = new UnityEvent<string>();

        // Store the current action points loaded from /season-pass/current
        // so that milestone state (Claimed / Available / Locked) can be computed
        // in context of the user's real progress.
        private int playerActionPoints = 0;

        public SeasonPassAPIClient(APIConfig config) : base(config) { }

        /// <summary>
        /// Load current season pass data
        /// </summary>
        public void LoadSeasonPassData()
        {
            StartCoroutine(LoadSeasonPassDataCoroutine());
        }

        private IEnumerator LoadSeasonPassDataCoroutine()
        {
            var seasonPassTokens = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            string seasonPassToken = seasonPassTokens.userToken;
            if (string.IsNullOrEmpty(seasonPassToken))
            {
                Log.E("[SeasonPassAPI] No auth token found");
                OnSeasonPassError?.Invoke("Not authenticated");
                yield break;
            }
            UserToken = seasonPassToken;
            RefreshToken = seasonPassTokens.refreshToken;

            string endpoint = "/season-pass/current";

            yield return GetRequest<JObject>(endpoint, response =>
            {
                if (response.success && response.data != null)
                {
                    try
                    {
                        // Parsing errors throw inside ParseSeasonPassData and end up here as a
                        // generic parse error instead of data; this includes a missing season or
                        // user_progress object.
                        var spData = ParseSeasonPassData(response.data);
                        OnSeasonPassDataReceived?.Invoke(spData);
                    }
                    catch (Exception e)
                    {
                        Log.E($"[SeasonPassAPI] Failed to parse season pass data: {e.Message}");
                        OnSeasonPassError?.Invoke("Failed to parse season pass data");
                    }
                }
                else
                {
                    Log.E($"[SeasonPassAPI] Failed to load season pass data: {response.message}");
                    OnSeasonPassError?.Invoke(response.message ?? "Failed to load season pass data");
                }
            });
        }

        /// <summary>
        /// Indexing season or user_progress throws when either object is absent, and the caller
        /// catches that. As a side effect this overwrites playerActionPoints, which ParseMilestones
        /// reads later.
        /// </summary>
        private SeasonPassData ParseSeasonPassData(JObject data)
        {
            var season = data["season"];
            var userProgress = data["user_progress"];

            // Store action points so milestone claim states can be computed against them
            playerActionPoints = userProgress["action_points"]?.Value<int>() ?? 0;

            var startDateStr = season["start_date"]?.ToString();
            var endDateStr = season["end_date"]?.ToString();

            // Dates that are missing or unparsable fall back to now for the start and to now plus
            // 30 days for the end, and the end becomes resetTime.
            DateTime startDate = DateTime.TryParse(startDateStr, out var sd) ? sd : DateTime.UtcNow;
            DateTime endDate = DateTime.TryParse(endDateStr, out var ed) ? ed : DateTime.UtcNow.AddDays(30);

            // The day count is the whole days since start plus one, so 2.5 days after start gives
            // day 3; a start in the future yields zero or less and is clamped to day 1.
            int currentDay = (int)(DateTime.UtcNow - startDate).TotalDays + 1;
            currentDay = Mathf.Max(1, currentDay);

            // totalDays comes from total_chapters and defaults to 30, and season_number is fixed
            // at 1. hasInsideTrack is true only when has_inside_track reads as the integer 1, so a
            // missing field gives false.
            var spData = new SeasonPassData
            {
                seasonId = season["season_id"]?.ToString() ?? "",
                seasonName = season["name"]?.ToString() ?? "Season Pass",
                season_number = 1,
                currentDay = currentDay,
                totalDays = season["total_chapters"]?.Value<int>() ?? 30,
                resetTime = endDate,
                playerProgress = playerActionPoints,
                hasInsideTrack = userProgress["has_inside_track"]?.Value<int>() == 1
            };

            return spData;
        }

        /// <summary>
        /// Load all milestones for current season
        /// </summary>
        public void LoadMilestones()
        {
            StartCoroutine(LoadMilestonesCoroutine());
        }

        private IEnumerator LoadMilestonesCoroutine()
        {
            var milestoneTokens = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            string milestoneToken = milestoneTokens.userToken;
            if (string.IsNullOrEmpty(milestoneToken))
            {
                Log.E("[SeasonPassAPI] No auth token found");
                OnSeasonPassError?.Invoke("Not authenticated");
                yield break;
            }
            UserToken = milestoneToken;
            RefreshToken = milestoneTokens.refreshToken;

            string endpoint = "/season-pass/milestones";

            yield return GetRequest<JObject>(endpoint, response =>
            {
                if (response.success && response.data != null)
                {
                    try
                    {
                        var milestones = ParseMilestones(response.data);
                        OnMilestonesReceived?.Invoke(milestones);
                    }
                    catch (Exception e)
                    {
                        Log.E($"[SeasonPassAPI] Failed to parse milestones: {e.Message}");
                        OnSeasonPassError?.Invoke("Failed to parse milestones");
                    }
                }
                else
                {
                    Log.E($"[SeasonPassAPI] Failed to load milestones: {response.message}");
                    OnSeasonPassError?.Invoke(response.message ?? "Failed to load milestones");
                }
            });
        }

        /// <summary>
        /// Builds one MilestoneData per object in the milestones array and skips non-object entries
        /// while keeping their array positions as milestoneIndex. A missing or non-array milestones
        /// value gives an empty list.
        /// </summary>
        private List<MilestoneData> ParseMilestones(JObject data)
        {
            var milestones = new List<MilestoneData>();

            if (data.ContainsKey("milestones"))
            {
                var milestonesArray = data["milestones"] as JArray;
                if (milestonesArray != null)
                {
                    for (int i = 0; i < milestonesArray.Count; i++)
                    {
                        var m = milestonesArray[i] as JObject;
                        if (m != null)
                        {
                            // Missing values default to 0 required points, not claimed and not
                            // locked.
                            int requiredPoints = m["required_points"]?.Value<int>() ?? 0;
                            bool isClaimed = m["is_claimed"]?.Value<bool>() ?? false;
                            bool isLockedForUser = m["is_locked_for_user"]?.Value<bool>() ?? false;

                            string trackTypeStr = m["track_type"]?.ToString() ?? "basic";

                            // Compute claim state from user progress
                            // Server already returns is_claimed and is_locked_for_user per milestone
                            ClaimState claimState;
                            // Claimed takes precedence; otherwise the stored action points decide.
                            // With 250 points, a 200-point milestone is Available and a 300-point
                            // one is Locked. isLockedForUser plays no part in this choice and is
                            // only copied onto the milestone.
                            if (isClaimed)
                            {
                                claimState = ClaimState.Claimed;
                            }
                            else if (playerActionPoints >= requiredPoints)
                            {
                                claimState = ClaimState.Available;
                            }
                            else
                            {
                                claimState = ClaimState.Locked;
                            }

                            // Only the exact string inside_track selects the inside track; any
                            // other value, or a missing one, gives Basic.
                            TrackType trackType = trackTypeStr == "inside_track" ? TrackType.InsideTrack : TrackType.Basic;

                            // Parse rewards — API uses "rewards" array with "reward_type", "reward_amount"
                            // Fall back to legacy "free_reward"/"paid_reward" for backward compatibility
                            List<RewardData> allRewards = new List<RewardData>();
                            // The rewards array is used when it has at least one entry; an absent
                            // or empty array falls back to free_reward, then paid_reward. The
                            // foreach casts each element to JObject, so a non-object entry throws
                            // and fails the whole parse.
                            var rewardsArray = m["rewards"] as JArray;
                            if (rewardsArray != null && rewardsArray.Count > 0)
                            {
                                foreach (JObject reward in rewardsArray)
                                {
                                    var rd = ParseRewardData(reward);
                                    if (rd != null) allRewards.Add(rd);
                                }
                            }
                            else
                            {
                                // Legacy format fallback
                                var freeReward = ParseRewardData(m["free_reward"] as JObject);
                                var paidReward = ParseRewardData(m["paid_reward"] as JObject);
                                if (freeReward != null) allRewards.Add(freeReward);
                                if (paidReward != null) allRewards.Add(paidReward);
                            }

                            // Sort by display_order so basic rewards come before inside-track rewards
                            allRewards.Sort((a, b) => a.displayOrder.CompareTo(b.displayOrder));

                            // basicReward and insideReward are the first and second rewards after
                            // sorting by displayOrder, so with orders 2 and 1 the order-1 reward
                            // becomes basicReward. milestoneNumber falls back to the position plus
                            // one, so index 0 becomes 1.
                            var milestone = new MilestoneData
                            {
                                milestoneIndex = i,
                                milestoneNumber = m["milestone_number"]?.Value<int>() ?? (i + 1),
                                requiredPoints = requiredPoints,
                                actionPointsRequired = requiredPoints,
                                trackType = trackType,
                                isLockedForUser = isLockedForUser,
                                claimState = claimState,
                                rewards = allRewards,
                                // Keep legacy fields for backward compat with UI
                                basicReward = allRewards.Count > 0 ? allRewards[0] : null,
                                insideReward = allRewards.Count > 1 ? allRewards[1] : null,
                            };

                            milestones.Add(milestone);
                        }
                    }
                }
            }

            return milestones;
        }

        /// <summary>
        /// Returns null only for a null object, so an absent legacy reward is skipped. The
        /// reward_type and reward_amount keys are preferred over type and amount:
        /// {"type":"gems","amount":50} gives gems and 50, and with neither key the type is empty
        /// and the amount is 0.
        /// </summary>
        private RewardData ParseRewardData(JObject rewardObj)
        {
            if (rewardObj == null) return null;

            // API uses both "reward_type"/"reward_amount" (new) and "type"/"amount" (legacy)
            string type = rewardObj["reward_type"]?.ToString() ?? rewardObj["type"]?.ToString() ?? "";
            long amount = rewardObj["reward_amount"]?.Value<long>() ?? rewardObj["amount"]?.Value<long>() ?? 0;
            
            return new RewardData
            {
                type = MapRewardType(type),
                iconName = GetRewardIconName(type),
                amount = amount,
                itemId = rewardObj["item_id"]?.ToString() ?? "",
                itemType = rewardObj["item_type"]?.ToString() ?? "",
                displayOrder = rewardObj["display_order"]?.Value<int>() ?? 0
            };
        }

        /// <summary>
        /// Matches after lowering the text, so case does not matter; an empty or unknown type maps
        /// to Chips.
        /// </summary>
        private RewardType MapRewardType(string apiType)
        {
            switch (apiType.ToLower())
            {
                case "chips": return RewardType.Chips;
                case "gems": return RewardType.Gems;
                case "item": return RewardType.Item;
                case "avatar": return RewardType.Avatar;
                case "avatar_part": return RewardType.AvatarPart;
                case "envelope_pack": return RewardType.EnvelopePack;
                case "holdall_pack": return RewardType.HoldallPack;
                case "briefcase_pack": return RewardType.BriefcasePack;
                case "action_points": return RewardType.ActionPoints;
                default: return RewardType.Chips;
            }
        }

        /// <summary>
        /// Icon names follow their own table, separate from MapRewardType: item, avatar and unknown
        /// types all get item_icon, while avatar_part gets avatar_icon.
        /// </summary>
        private string GetRewardIconName(string rewardType)
        {
            switch (rewardType.ToLower())
            {
                case "chips": return "chip_icon";
                case "gems": return "gem_icon";
                case "envelope_pack": return "envelope_pack_icon";
                case "holdall_pack": return "holdall_pack_icon";
                case "briefcase_pack": return "briefcase_pack_icon";
                case "avatar_part": return "avatar_icon";
                case "action_points": return "action_point_icon";
                default: return "item_icon";
            }
        }

        /// <summary>
        /// Claim milestone reward
        /// </summary>
        public void ClaimMilestone(int milestoneNumber)
        {
            StartCoroutine(ClaimMilestoneCoroutine(milestoneNumber));
        }

        private IEnumerator ClaimMilestoneCoroutine(int milestoneNumber)
        {
            var claimTokens = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            string claimToken = claimTokens.userToken;
            if (string.IsNullOrEmpty(claimToken))
            {
                Log.E("[SeasonPassAPI] No auth token found");
                OnSeasonPassError?.Invoke("Not authenticated");
                yield break;
            }
            UserToken = claimToken;
            RefreshToken = claimTokens.refreshToken;

            string endpoint = "/season-pass/claim-milestone";
            // platform_data is null when the manager instance supplying it is absent, but the key
            // is still sent.
            var body = new Dictionary<string, object>
            {
                { "milestone_number", milestoneNumber },
                { "platform_data", LorlaVo.Managers.AmplitudeManager.Instance?.GetPlatformData() }
            };

            yield return PostRequest<Dictionary<string, object>, JObject>(endpoint, body, response =>
            {
                if (response.success && response.data != null)
                {
                    // The API returns the updated balances after a successful claim.
                    // Update PlayerDataManager so the HUD reflects the rewards immediately.
                    if (PlayerDataManager.Instance != null)
                    {
                        long newBalance = response.data["new_balance"]?.Value<long>() ?? 0;
                        long newGems = response.data["new_gems"]?.Value<long>() ?? 0;
                        int newActionPoints = response.data["new_action_points"]?.Value<int>() ?? 0;

                        // Each value is applied only when it is positive, so a field that is
                        // missing or 0 leaves the stored value unchanged.
                        if (newBalance > 0) PlayerDataManager.Instance.UpdateBalance(newBalance);
                        if (newGems > 0) PlayerDataManager.Instance.UpdateGems(newGems);
                        if (newActionPoints > 0) PlayerDataManager.Instance.UpdateActionPoints(newActionPoints);
                    }

                    // The success event fires whether or not a PlayerDataManager instance exists.
                    OnMilestoneClaimSuccess?.Invoke(milestoneNumber);
                }
                else
                {
                    Log.E($"[SeasonPassAPI] Failed to claim milestone: {response.message}");
                    OnSeasonPassError?.Invoke(response.message ?? "Failed to claim milestone");
                }
            }, includeAuth: false);
        }
    }

    #region Response Models

    /// <summary>
    /// Typed models of the season pass replies, with field names matching the JSON keys.
    /// </summary>
    [Serializable]
    public class SeasonPassDataResponse
    {
        public SeasonInfoAPIData season;
        public UserProgressAPIData user_progress;
    }

    [Serializable]
    public class SeasonInfoAPIData
    {
        public string season_id;
        public int days_remaining;
        public int total_days;
        public string end_date;
    }

    [Serializable]
    public class UserProgressAPIData
    {
        public int action_points;
        public bool has_inside_track;
    }

    [Serializable]
    public class SeasonPassMilestonesResponse
    {
        public List<MilestoneAPIData> milestones;
    }

    /// <summary>
    /// Holds both the rewards list and the legacy free_reward and paid_reward, matching the two
    /// formats that ParseMilestones accepts.
    /// </summary>
    [Serializable]
    public class MilestoneAPIData
    {
        public int milestone_number;
        public int required_points;
        public string track_type;
        public bool is_claimed;
        public bool is_locked_for_user;
        public List<RewardAPIData> rewards;
        public RewardAPIData free_reward;
        public RewardAPIData paid_reward;
    }

    [Serializable]
    public class RewardAPIData
    {
        /// <summary>Reward type from API — may be serialized as "reward_type" or "type" depending on the milestone format.</summary>
        public string reward_type;
        /// <summary>
        /// Both key spellings are kept as separate fields; ParseRewardData prefers reward_type over
        /// type and reward_amount over amount.
        /// </summary>
        public string type;
        /// <summary>Reward amount from API — serialized as "reward_amount" in the new format, or "amount" in legacy format.</summary>
        public long reward_amount;
        public long amount;
        public string item_type;
        public string item_id;
        /// <summary>
        /// Sort key for a milestone's rewards; the parser uses 0 when it is absent.
        /// </summary>
        public int display_order;
    }

    #endregion
}
