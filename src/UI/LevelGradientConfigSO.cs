/*
 * Holds the shared gradient colors and the per-level animation speed and saturation that a
 * background gradient effect reads, editable as an asset made from the Create menu.
 * GetSettingsForLevel maps a level to its pair of values, and a speed of zero signals that no
 * effect should be applied.
 */
using UnityEngine;

namespace LorlaVo.UI
{
    /// <summary>
    /// Configuration asset for level-based background gradient effects.
    /// Create via: Project > Right-click > Create > LorlaVo > UI > Level Gradient Config
    /// </summary>
    [CreateAssetMenu(fileName = "LevelGradientConfig", menuName = "LorlaVo/UI/Level Gradient Config")]
    public class LevelGradientConfigSO : ScriptableObject
    {
        /// <summary>
        /// These three colors are shared by every level; only speed and saturation differ per
        /// level.
        /// </summary>
        [Header("Gradient Colors")]
        [Tooltip("First gradient color (soft coral)")]
        public Color color1 = new Color(1.0f, 0.604f, 0.620f, 1.0f);      // FF9A9E

        [Tooltip("Second gradient color (warm peach)")]
        public Color color2 = new Color(0.996f, 0.812f, 0.937f, 1.0f);    // FECFEF

        [Tooltip("Third gradient color (golden accent)")]
        public Color color3 = new Color(0.980f, 0.816f, 0.769f, 1.0f);    // FAD0C4

        /// <summary>
        /// The Range attributes only limit Inspector editing, and values set from code are not
        /// clamped; setting a level's speed to 0 makes it act like level 1 for LevelGradientEffect,
        /// which restores the original material when speed is zero or less.
        /// </summary>
        [Header("Level 2 Settings")]
        [Tooltip("Animation speed for level 2 (slow)")]
        [Range(0f, 2f)]
        public float level2Speed = 0.3f;

        [Tooltip("Saturation boost for level 2 (subtle)")]
        [Range(0f, 1f)]
        public float level2Saturation = 0.2f;

        [Header("Level 3 Settings")]
        [Tooltip("Animation speed for level 3 (moderate)")]
        [Range(0f, 2f)]
        public float level3Speed = 0.5f;

        [Tooltip("Saturation boost for level 3 (moderate)")]
        [Range(0f, 1f)]
        public float level3Saturation = 0.4f;

        [Header("Level 4 Settings")]
        [Tooltip("Animation speed for level 4 (faster)")]
        [Range(0f, 2f)]
        public float level4Speed = 0.8f;

        [Tooltip("Saturation boost for level 4 (high)")]
        [Range(0f, 1f)]
        public float level4Saturation = 0.6f;

        [Header("Level 5 Settings")]
        [Tooltip("Animation speed for level 5 (fastest)")]
        [Range(0f, 2f)]
        public float level5Speed = 1.2f;

        [Tooltip("Saturation boost for level 5 (maximum)")]
        [Range(0f, 1f)]
        public float level5Saturation = 0.9f;

        /// <summary>
        /// Gets the speed and saturation values for a specific level.
        /// </summary>
        /// <param name="level">Level number (2-5)</param>
        /// <returns>Tuple of (speed, saturation) values</returns>
        public (float speed, float saturation) GetSettingsForLevel(int level)
        {
            // Any level other than 2 to 5, including 1, 0, negative values or 6 and above, gets
            // (0, 0).
            switch (level)
            {
                case 2:
                    return (level2Speed, level2Saturation);
                case 3:
                    return (level3Speed, level3Saturation);
                case 4:
                    return (level4Speed, level4Saturation);
                case 5:
                    return (level5Speed, level5Saturation);
                default:
                    return (0f, 0f);  // Level 1 = no effect
            }
        }
    }
}
