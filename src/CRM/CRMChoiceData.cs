/*
 * Defines the JSON shape, read through Newtonsoft attributes, of the choice block carried by a CRM
 * message: a list of choices plus a visual tag. Each choice names its action as a string, which
 * the Is* properties test. It also carries action parameters, may point to a next message, and may
 * list outcome messages, each with a condition and a weight.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorlaVo.CRM
{
    [System.Serializable]
    public class CRMChoiceData
    {
        [JsonProperty("choices")]
        public List<CRMChoice> Choices { get; set; }

        /// <summary>
        /// Copied out by CRMMessage.RngVisualType; a missing key leaves it null.
        /// </summary>
        [JsonProperty("visual")]
        public string Visual { get; set; }
    }

    [System.Serializable]
    public class CRMChoice
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("action_type")]
        public string ActionType { get; set; }

        [JsonProperty("action_data")]
        public CRMActionData ActionData { get; set; }

        /// <summary>
        /// Nullable, so a missing or null next_message_id stays distinct from an id of 0.
        /// </summary>
        [JsonProperty("next_message_id")]
        public int? NextMessageId { get; set; }

        [JsonProperty("outcome_messages")]
        public List<CRMOutcomeMessage> OutcomeMessages { get; set; }

        /// <summary>
        /// These are exact, case-sensitive matches; an unrecognised or null ActionType makes every
        /// Is* property false.
        /// </summary>
        public bool IsBet => ActionType == "bet";
        public bool IsHigherLower => ActionType == "higher_lower";
        public bool IsNavigate => ActionType == "navigate";
        public bool IsPurchase => ActionType == "purchase";
        public bool IsJoinTable => ActionType == "join_table";
        public bool IsSurvey => ActionType == "survey";
        /// <summary>
        /// False for both a null list and an empty one.
        /// </summary>
        public bool HasOutcomes => OutcomeMessages != null && OutcomeMessages.Count > 0;
    }

    [System.Serializable]
    public class CRMActionData
    {
        /// <summary>
        /// The non-nullable ints here (Amount, StakeLevel, HostUserId) stay 0 when their key is
        /// absent, unlike Position, which stays null.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("bet_type")]
        public string BetType { get; set; }

        [JsonProperty("guess")]
        public string Guess { get; set; }

        [JsonProperty("position")]
        public int? Position { get; set; }

        [JsonProperty("scene")]
        public string Scene { get; set; }

        [JsonProperty("product_id")]
        public string ProductId { get; set; }

        [JsonProperty("survey_slug")]
        public string SurveySlug { get; set; }

        [JsonProperty("table_id")]
        public string TableId { get; set; }

        [JsonProperty("stake_level")]
        public int StakeLevel { get; set; }

        [JsonProperty("host_user_id")]
        public int HostUserId { get; set; }
    }

    [System.Serializable]
    public class CRMOutcomeMessage
    {
        [JsonProperty("message_id")]
        public int MessageId { get; set; }

        [JsonProperty("condition")]
        public string Condition { get; set; }

        [JsonProperty("weight")]
        public int Weight { get; set; }
    }
}
