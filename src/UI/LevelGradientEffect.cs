using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls level-based background gradient effects.
    /// Applies an animated gradient shader to the level background Image component.
    /// </summary>
    public class LevelGradientEffect : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Material gradientMaterial;
        [SerializeField] private Image levelBackground;
        [SerializeField] private LevelGradientConfigSO config;

        // Runtime state
        private Material materialInstance;
        private Material originalMaterial;
        /// <summary>
        /// Starts at 1, so SetLevel(1) on a fresh object returns early and never touches the
        /// material.
        /// </summary>
        private int currentLevel = 1;
        private bool isInitialized = false;

        // Shader property IDs (cached for performance)
        private static readonly int Color1ID = Shader.PropertyToID("_Color1");
        private static readonly int Color2ID = Shader.PropertyToID("_Color2");
        private static readonly int Color3ID = Shader.PropertyToID("_Color3");
        private static readonly int SpeedID = Shader.PropertyToID("_AnimationSpeed");
        private static readonly int SaturationID = Shader.PropertyToID("_Saturation");
        private static readonly int EffectStrengthID = Shader.PropertyToID("_EffectStrength");

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize references and cache original material.
        /// </summary>
        private void Initialize()
        {
            if (isInitialized) return;

            // Without a background the component stays uninitialized, and every later
            // ApplyLevelEffect call retries and returns.
            if (this.levelBackground == null)
            {
                Log.W("[LevelGradientEffect] Level background not assigned");
                return;
            }

            // Cache original material for restoration
            originalMaterial = this.levelBackground.material;

            isInitialized = true;
        }

        /// <summary>
        /// Sets the current level and applies appropriate gradient effect.
        /// </summary>
        /// <param name="level">Level number (1-5)</param>
        public void SetLevel(int level)
        {
            // Repeated calls with the same level do no work, and the material is not reapplied
            // even if the config asset changed.
            if (level == currentLevel) return;  // No change needed

            currentLevel = level;
            ApplyLevelEffect();
        }

        /// <summary>
        /// Applies gradient effect based on current level.
        /// </summary>
        private void ApplyLevelEffect()
        {
            if (!isInitialized)
            {
                Initialize();
                // Initialization can fail again here if the background is still missing, so the
                // method stops before touching it.
                if (!isInitialized) return;
            }

            if (config == null)
            {
                Log.W("[LevelGradientEffect] Config not assigned");
                return;
            }

            var (speed, saturation) = config.GetSettingsForLevel(currentLevel);

            // Level 1 = no effect (restore original)
            if (speed <= 0f)
            {
                RestoreOriginalMaterial();
                return;
            }

            // Ensure material instance exists
            this.EnsureMaterialInstance();

            // Apply settings
            this.ApplySettings(speed, saturation);
        }

        /// <summary>
        /// Creates material instance (instantiates asset to avoid runtime modification issues).
        /// </summary>
        private void EnsureMaterialInstance()
        {
            if (this.gradientMaterial == null)
            {
                Log.W("[LevelGradientEffect] Gradient material not assigned");
                return;
            }

            // The copy is made once and reused across level changes. Only RestoreOriginalMaterial
            // and OnDestroy release it.
            if (this.materialInstance == null)
            {
                // Copying the assigned material keeps the SetColor and SetFloat calls below from
                // changing the shared asset used elsewhere.
                this.materialInstance = new Material(this.gradientMaterial);
                this.materialInstance.name = "LevelGradient_Instance";
            }

            this.levelBackground.material = this.materialInstance;
        }

        /// <summary>
        /// Applies the gradient colors, speed and saturation to the material instance.
        /// </summary>
        private void ApplySettings(float speed, float saturation)
        {
            // This is null when the gradient material is unassigned, and the background then keeps
            // its current material.
            if (this.materialInstance == null) return;

            // Apply gradient colors from config
            this.materialInstance.SetColor(Color1ID, this.config.color1);
            this.materialInstance.SetColor(Color2ID, this.config.color2);
            this.materialInstance.SetColor(Color3ID, this.config.color3);

            // Apply animation speed
            this.materialInstance.SetFloat(SpeedID, speed);

            // Apply saturation
            this.materialInstance.SetFloat(SaturationID, saturation);

            // Enable effect at full strength
            this.materialInstance.SetFloat(EffectStrengthID, 1.0f);
        }

        /// <summary>
        /// Restores the original background material.
        /// </summary>
        private void RestoreOriginalMaterial()
        {
            if (this.levelBackground == null) return;

            // Store material instance reference before clearing
            if (this.materialInstance != null)
            {
                var oldInstance = this.materialInstance;
                this.materialInstance = null;

                // Only restore if we're currently using our material instance
                if (this.levelBackground.material == oldInstance)
                {
                    if (this.originalMaterial != null)
                    {
                        this.levelBackground.material = this.originalMaterial;
                    }
                }

                // Clean up the instance to prevent memory leak
                if (Application.isPlaying)
                    Destroy(oldInstance);
                else
                    DestroyImmediate(oldInstance);
            }
            else if (this.originalMaterial != null)
            {
                // With no copy alive, the background is still reset to the original material.
                this.levelBackground.material = this.originalMaterial;
            }
        }

        /// <summary>
        /// Resets the effect and restores original material.
        /// </summary>
        public void ResetEffect()
        {
            // Resetting the level means the next SetLevel to 2 or above reapplies the effect
            // instead of returning early.
            currentLevel = 1;
            this.RestoreOriginalMaterial();
        }

        private void OnDestroy()
        {
            // Clean up instantiated material
            if (materialInstance != null)
            {
                var matToDestroy = materialInstance;
                materialInstance = null;

                // Restore original material before destroying instance
                if (this.levelBackground != null && this.levelBackground.material == matToDestroy)
                {
                    if (this.originalMaterial != null)
                    {
                        this.levelBackground.material = this.originalMaterial;
                    }
                }

                if (Application.isPlaying)
                {
                    Destroy(matToDestroy);
                }
                else
                {
                    DestroyImmediate(matToDestroy);
                }
            }
        }
    }
}
