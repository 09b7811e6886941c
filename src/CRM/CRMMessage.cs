using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using LorlaVo.Data;
using LorlaVo.Utilities;
using LorlaVo.Managers;
using UnityEngine.UI;
using LorlaVo.CRM;
using DG.Tweening;

namespace LorlaVo.CRM
{
    [System.Serializable]
    public class CRMCharacter
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("title")]
        public string Title { get; set; }
        
        [JsonProperty("image_path")]
        public string ImagePath { get; set; }
        
        /// <summary>
        /// Left as an untyped object; HasAvatarData only tests for null.
        /// </summary>
        [JsonProperty("avatar_data")]
        public object AvatarData { get; set; }

        public bool HasImagePath => !string.IsNullOrEmpty(ImagePath);
        public bool HasAvatarData => AvatarData != null;
    }



    [System.Serializable]
    public class CRMMessage
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("message_id")]
        public int MessageId { get; set; }
        
        [JsonProperty("title")]
        public string Title { get; set; }
        
        [JsonProperty("content")]
        public string Content { get; set; }
        
        [JsonProperty("image_url")]
        public string ImageUrl { get; set; }
        
        [JsonProperty("sender_name")]
        public string SenderName { get; set; }
        
        [JsonProperty("sender_title")]
        public string SenderTitle { get; set; }
        
        /// <summary>
        /// Raw text; it may hold JSON that was encoded as a string once more, which
        /// GetSenderAvatarData unwraps.
        /// </summary>
        [JsonProperty("sender_avatar_data")]
        public string SenderAvatarDataRaw { get; set; }

        // Parse sender_avatar_data to CRMCharacter
        public CRMCharacter GetSenderAvatarData()
        {
            // Null or empty raw text gives null with no parse attempt.
            if (string.IsNullOrEmpty(SenderAvatarDataRaw)) return null;
            try
            {
                // First deserialize the JSON object to get the inner JSON string
                var innerJson = JsonConvert.DeserializeObject<string>(SenderAvatarDataRaw);
                if (string.IsNullOrEmpty(innerJson)) return null;
                // Then deserialize that JSON string to CRMCharacter
                return JsonConvert.DeserializeObject<CRMCharacter>(innerJson);
            }
            catch (System.Exception)
            {
                // If that fails, try deserializing directly
                try
                {
                    // Reached when the raw text is not a JSON string literal, i.e. a plain object.
                    return JsonConvert.DeserializeObject<CRMCharacter>(SenderAvatarDataRaw);
                }
                catch (System.Exception)
                {
                    // Any parse failure gives null, so callers must handle a missing avatar.
                    return null;
                }
            }
        }
        
        [JsonProperty("inviter_avatar_data")]
        public string InviterAvatarData { get; set; }
        
        [JsonProperty("message_type")]
        public string MessageType { get; set; }
        
        [JsonProperty("read")]
        public bool Read { get; set; }
        
        [JsonProperty("archived")]
        public bool Archived { get; set; }
        
        [JsonProperty("completed")]
        public bool Completed { get; set; }
        
        [JsonProperty("completion_count")]
        public int CompletionCount { get; set; }
        
        /// <summary>
        /// Null when the message has no completion target.
        /// </summary>
        [JsonProperty("completion_target")]
        public int? CompletionTarget { get; set; }
        
        [JsonProperty("reward_claimed")]
        public bool RewardClaimed { get; set; }
        
        // Activity fields
        [JsonProperty("choice_data")]
        public CRMChoiceData ChoiceData { get; set; }
        
        /// <summary>
        /// Null until a choice is made; ChoiceAlreadyMade tests only this.
        /// </summary>
        [JsonProperty("choice_made")]
        public int? ChoiceMade { get; set; }
        
        [JsonProperty("timeout_seconds")]
        public int? TimeoutSeconds { get; set; }
        
        [JsonProperty("timeout_at")]
        public string TimeoutAt { get; set; }
        
        [JsonProperty("reward_type")]
        public string RewardType { get; set; }
        
        [JsonProperty("reward_amount")]
        public int? RewardAmount { get; set; }


        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("task_data")]
        public Dictionary<string, object> TaskData { get; set; }

        // Message state (per-player outcome rolls, per-message higher/lower state)
        [JsonProperty("message_state")]
        public MessageStateData MessageState { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        // Per-message computed states
        public bool HasHigherLowerData => MessageState?.HigherLower != null;
        /// <summary>
        /// Only the exact status "resolved" counts; any other status, or no higher_lower state, is
        /// unresolved.
        /// </summary>
        public bool IsHigherLowerResolved => MessageState?.HigherLower?.Status == "resolved";

        /// <summary>Check if this message has pic choices [{id, text}, ...]</summary>
        public bool HasChoices => ChoiceData != null && ChoiceData.Choices != null && ChoiceData.Choices.Count > 0;

        /// <summary>Which RNG-driven visual display to use (e.g. DiceRollDisplay), null if not RNG</summary>
        public string RngVisualType => ChoiceData?.Visual;

        /// <summary>Check if RNG outcome has been resolved</summary>
        public bool IsRngResolved => MessageState?.Outcome != null;

        /// <summary>Check if any choice has been selected</summary>
        public bool ChoiceAlreadyMade => ChoiceMade.HasValue;

        /// <summary>
        /// A reward needs a type and an amount above zero; an amount of 0 or below, or none at all,
        /// means no reward.
        /// </summary>
        public bool HasReward
        {
            get
            {
                if (string.IsNullOrEmpty(RewardType)) return false;
                if (!RewardAmount.HasValue) return false;
                return RewardAmount.Value > 0;
            }
        }
    }
    
    /// <summary>
    /// Per-player state for a message.
    /// Stored in message_state as JSON.
    /// </summary>
    [System.Serializable]
    public class MessageStateData
    {
        [JsonProperty("choice_text")]
        public string ChoiceText { get; set; }

        [JsonProperty("accepted")]
        public bool Accepted { get; set; }

        [JsonProperty("higher_lower")]
        public HigherLowerState HigherLower { get; set; }

        [JsonProperty("bet")]
        public BetStateData Bet { get; set; }

        [JsonProperty("payout")]
        public PayoutStateData Payout { get; set; }

        [JsonProperty("outcome")]
        public RngOutcomeState Outcome { get; set; }

        /// <summary>Pre-rolled visual: full dice {"type":"dice_roll","d1":N,"d2":N,"sum":N} or cup {"type":"cup","picked":N,"queen":C}</summary>
        [JsonProperty("visual")]
        public RngVisualState Visual { get; set; }
    }

    /// <summary>
    /// Stored in MessageStateData.Outcome after the player has made their choice.
    /// </summary>
    [System.Serializable]
    public class RngOutcomeState
    {
        [JsonProperty("condition")]
        public string Condition { get; set; }  // "win" or "lose"

        [JsonProperty("outcome_message_id")]
        public int OutcomeMessageId { get; set; }

        [JsonProperty("win_amount")]
        public int WinAmount { get; set; }

        /// <summary>
        /// Any condition other than exactly "win", including null, reads as a loss.
        /// </summary>
        public bool Won => Condition == "win";
    }

    /// <summary>
    /// Stored in MessageStateData.Visual to drive the visual before and after the player's choice resolves.
    /// For dice: d1/d2/sum. For cups: picked (1-indexed cup) and queen (1-indexed cup with the Queen).
    /// </summary>
    [System.Serializable]
    public class RngVisualState
    {
        // Common
        [JsonProperty("type")]
        public string Type { get; set; }  // "dice_roll" or "cup"

        // Cups (3-cup)
        [JsonProperty("picked")]
        public int Picked { get; set; }   // 1, 2 or 3 — cup the player chose

        /// <summary>
        /// Cup indices are 1-based; 0 means the key was absent.
        /// </summary>
        [JsonProperty("queen")]
        public int Queen { get; set; }    // 1, 2 or 3 — cup hiding the Queen

        // Dice (2-die) — drives DiceRollDisplay
        [JsonProperty("d1")]
        public int D1 { get; set; }

        [JsonProperty("d2")]
        public int D2 { get; set; }

        /// <summary>
        /// Sent separately from D1 and D2 and shown as is.
        /// </summary>
        [JsonProperty("sum")]
        public int Sum { get; set; }
    }
}
