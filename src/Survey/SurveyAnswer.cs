using Newtonsoft.Json;

namespace LorlaVo.Survey
{
    /// <summary>
    /// The player's answer to one question: AnswerInt for a rating, AnswerText for free text.
    /// Kept while the player pages through the survey and sent with the rest on submit.
    /// </summary>
    [System.Serializable]
    public class SurveyAnswer
    {
        [JsonProperty("question_id")]
        public int QuestionId { get; set; }

        [JsonProperty("answer_int")]
        public int? AnswerInt { get; set; }

        [JsonProperty("answer_text")]
        public string AnswerText { get; set; }
    }
}
