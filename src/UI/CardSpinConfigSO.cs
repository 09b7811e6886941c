using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// Timing and sound of the slot-style spin that reveals each card of an opened pack.
    /// </summary>
    [CreateAssetMenu(fileName = "CardSpinConfig", menuName = "LorlaVo/UI/Card Spin Config")]
    public class CardSpinConfigSO : ScriptableObject
    {
        [Header("Sequence")]
        [Tooltip("Frames shown per spin, the landing frame included")]
        public int sequenceLength = 20;
        [Tooltip("Frames just before the landing that show a part rarer than the one landed on")]
        public int nearMissCount = 2;
        [Tooltip("How many of the near misses come from the top tiers (rare, ultrarare)")]
        public int nearMissHighRarityCount = 1;

        [Header("Timing")]
        [Tooltip("Total spin time in seconds")]
        public float spinDuration = 2.5f;
        [Tooltip("Pause after the first frame, before scaling to the spin duration")]
        public float startTickDelay = 0.05f;
        [Tooltip("Pause before the landing frame, before scaling to the spin duration")]
        public float endTickDelay = 0.35f;
        public float postLandingDelay = 0.2f;
        public float iconFadeInDuration = 0.3f;
        [Tooltip("Pause between one card's reveal and the next")]
        public float delayBetweenCards = 0.5f;

        [Header("Audio")]
        public string tickSfxId = "short-tick";
        [Range(0f, 1f)]
        public float tickVolume = 0.5f;
        public string landingSfxId = "card-reveal";
        public string rareRevealSfxId = "special-achievement3";
    }
}
