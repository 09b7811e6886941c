using Newtonsoft.Json;

namespace LorlaVo.Survey
{
    /// <summary>
    /// One question of a survey as the server sends it. Type picks the view: "rating" (a row of
    /// numeric chips from ScaleMin to ScaleMax) or "text" (free text up to MaxLength).
    /// </summary>
    [System.Serializable]
    public class SurveyQuestion
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        /// <summary>
        /// A required question must be answered before the panel moves on.
        /// </summary>
        [JsonProperty("required")]
        public bool Required { get; set; }

        [JsonProperty("scale_min")]
        public int ScaleMin { get; set; }

        [JsonProperty("scale_max")]
        public int ScaleMax { get; set; }

        [JsonProperty("scale_min_label")]
        public string ScaleMinLabel { get; set; }

        [JsonProperty("scale_max_label")]
        public string ScaleMaxLabel { get; set; }

        /// <summary>
        /// 0 when absent; the text view then allows 500 characters.
        /// </summary>
        [JsonProperty("max_length")]
        public int MaxLength { get; set; }

        [JsonProperty("placeholder")]
        public string Placeholder { get; set; }
    }
}
