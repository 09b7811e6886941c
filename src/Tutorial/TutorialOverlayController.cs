using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using DG.Tweening;
using LorlaVo.Managers;
using LorlaVo.Tutorial;
using LorlaVo.Utilities;
using System.Collections.Generic;

namespace LorlaVo.Tutorial
{
    /// <summary>
    /// Controls the tutorial overlay UI and spotlight effect.
    /// Manages step progression, animations, and user interaction.
    /// </summary>
    public class TutorialOverlayController : MonoBehaviour
    {
        [Header("Overlay References")]
        [SerializeField] private Image spotlightOverlay;
        [SerializeField] private RectTransform contentPanel;

        [Header("Text References")]
        [SerializeField] private TextMeshProUGUI titleLabel;
        [SerializeField] private TextMeshProUGUI explanationText;
        [SerializeField] private TextMeshProUGUI stepIndicator;

        [Header("Button References")]
        [SerializeField] private Button nextButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private TextMeshProUGUI nextButtonText;

        [Header("Animation Settings")]
        [SerializeField] private float transitionDuration = 0.3f;
        [SerializeField] private float spotlightMoveDuration = 0.4f;
        
        [Header("Layout Settings")]
        [SerializeField] private float contentPanelBottomY = 20f;
        [SerializeField] private float contentPanelTopY = -20f;
        [SerializeField] private float contentPanelLeftX = 20f;
        [SerializeField] private float contentPanelRightX = -20f;

        // Cached shader property IDs for performance
        private static readonly int SpotlightCenterID = Shader.PropertyToID("_SpotlightCenter");
        private static readonly int SpotlightRadiusID = Shader.PropertyToID("_SpotlightRadius");
        private static readonly int EdgeSoftnessID = Shader.PropertyToID("_EdgeSoftness");
        private static readonly int OverlayColorID = Shader.PropertyToID("_OverlayColor");
        private static readonly int GlowIntensityID = Shader.PropertyToID("_GlowIntensity");
        private static readonly int GlowColorID = Shader.PropertyToID("_GlowColor");
        private static readonly int AspectRatioID = Shader.PropertyToID("_AspectRatio");

        private TutorialStepsSO tutorialData;
        private List<TutorialStep> activeSteps; // Filtered steps for current visit
        private int currentStepIndex = 0;
        private Material spotlightMaterial;
        private Material originalSpotlightMaterial;
        private Canvas parentCanvas;
        private RectTransform canvasRect;

        // Events for parent panel to listen to
        public System.Action OnTutorialComplete;
        public System.Action OnTutorialClosed;
        public System.Action<TutorialPreStepAction> OnPreStepActionRequired;

        /// <summary>
        /// Initializes the tutorial with data and sets up the overlay.
        /// </summary>
        /// <param name="data">Tutorial steps configuration</param>
        /// <param name="canvas">Parent canvas for coordinate conversion</param>
        /// <param name="filteredSteps">Optional filtered steps for the current visit. If null, uses all steps.</param>
        public void Initialize(TutorialStepsSO data, Canvas canvas, List<TutorialStep> filteredSteps = null)
        {
            tutorialData = data;
            parentCanvas = canvas;
            canvasRect = canvas.GetComponent<RectTransform>();
            // Resetting the index here means a second Initialize call restarts the tour from the
            // first step; the existing button listeners stay in place, so SetupButtons adds a
            // second copy of each.
            currentStepIndex = 0;
            
            // Use filtered steps if provided, otherwise use all steps
            activeSteps = filteredSteps ?? data.steps;

            // Initialize the overlay material
            InitializeMaterial();

            // Setup button listeners
            SetupButtons();

            // Apply styling from SO
            ApplyStyling();

            // Show first step
            ShowStep(0);
        }

        /// <summary>
        /// Initializes the spotlight shader material.
        /// </summary>
        private void InitializeMaterial()
        {
            if (spotlightOverlay == null || spotlightOverlay.material == null)
            {
                Log.E("[TutorialOverlay] SpotlightOverlay or its material is not assigned!");
                return;
            }

            // Store reference to original material for cleanup
            originalSpotlightMaterial = spotlightOverlay.material;

            // Clone the material instance to avoid modifying the shared asset
            spotlightMaterial = new Material(spotlightOverlay.material);
            spotlightOverlay.material = spotlightMaterial;

            // Set aspect ratio for proper circular spotlight
            float aspectRatio = canvasRect.rect.width / canvasRect.rect.height;
            spotlightMaterial.SetFloat(AspectRatioID, aspectRatio);
        }

        /// <summary>
        /// Sets up button click listeners.
        /// </summary>
        private void SetupButtons()
        {
            if (nextButton != null)
            {
                nextButton.onClick.AddListener(OnNextClicked);
            }

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseClicked);
            }
        }

        /// <summary>
        /// Applies shader styling from the ScriptableObject.
        /// </summary>
        private void ApplyStyling()
        {
            if (spotlightMaterial == null || tutorialData == null) return;

            spotlightMaterial.SetColor(OverlayColorID, tutorialData.overlayColor);
            spotlightMaterial.SetColor(GlowColorID, tutorialData.glowColor);
            spotlightMaterial.SetFloat(GlowIntensityID, tutorialData.glowIntensity);
            spotlightMaterial.SetFloat(EdgeSoftnessID, tutorialData.edgeSoftness);
        }

        /// <summary>
        /// Shows a specific tutorial step.
        /// </summary>
        private void ShowStep(int stepIndex)
        {
            if (activeSteps == null || activeSteps.Count == 0)
            {
                Log.E("[TutorialOverlay] No tutorial steps!");
                return;
            }

            // An index past the end is how the tour ends. OnNextClicked always asks for current +
            // 1, so Next on the last step completes the tour rather than throwing.
            if (stepIndex >= activeSteps.Count)
            {
                CompleteTutorial();
                return;
            }

            TutorialStep step = activeSteps[stepIndex];
            currentStepIndex = stepIndex;

            // Check if this step requires a pre-step action
            if (step.preStepAction != TutorialPreStepAction.None)
            {
                // A step with a pre-step action shows a frame and 0.15 s later, after listeners
                // have had time to change the layout, so the spotlight reads the new target
                // position. A Next click during that wait can start the following step first, and
                // this one will still display later.
                StartCoroutine(ExecutePreStepActionAndShow(step));
            }
            else
            {
                DisplayStep(step);
            }
        }

        /// <summary>
        /// Executes the pre-step action and then displays the step.
        /// </summary>
        private IEnumerator ExecutePreStepActionAndShow(TutorialStep step)
        {
            // Trigger the callback
            OnPreStepActionRequired?.Invoke(step.preStepAction);

            // Wait a frame, then a short delay for the UI to settle
            yield return null;
            yield return new WaitForSeconds(0.15f);

            // Now display the step
            DisplayStep(step);
        }

        /// <summary>
        /// Displays the step content and updates the UI.
        /// </summary>
        private void DisplayStep(TutorialStep step)
        {
            // Update step indicator
            UpdateStepIndicator();

            // Update title text (if provided)
            UpdateTitleText(step);

            // Update explanation text
            UpdateExplanationText(step);

            // Position content panel
            PositionContentPanel(step.contentPosition);

            // Move spotlight to target
            MoveSpotlightToTarget(step);

            // Update next button text
            UpdateNextButtonText();

            // Animate transition
            AnimateStepTransition();
        }

        /// <summary>
        /// Updates the step indicator text (e.g., "1/4").
        /// </summary>
        private void UpdateStepIndicator()
        {
            if (stepIndicator != null)
            {
                stepIndicator.text = $"{currentStepIndex + 1}/{activeSteps.Count}";
            }
        }

        /// <summary>
        /// Updates the title text. Hides title if empty.
        /// </summary>
        private void UpdateTitleText(TutorialStep step)
        {
            if (titleLabel != null)
            {
                bool hasTitle = !string.IsNullOrEmpty(step.titleText);
                titleLabel.gameObject.SetActive(hasTitle);
                if (hasTitle)
                {
                    titleLabel.text = step.titleText;
                }
            }
        }

        /// <summary>
        /// Updates the explanation text.
        /// </summary>
        private void UpdateExplanationText(TutorialStep step)
        {
            if (explanationText != null)
            {
                explanationText.text = step.explanationText;
            }
        }

        /// <summary>
        /// Positions the content panel based on ContentPosition enum.
        /// Accounts for safe area insets to ensure content is not cut off by notches or rounded corners.
        /// </summary>
        private void PositionContentPanel(ContentPosition position)
        {
            if (contentPanel == null) return;

            // Get safe area insets in canvas units
            Vector2 safeAreaInsets = GetSafeAreaInsets();

            // Reset anchors and position based on enum
            Vector2 anchorMin, anchorMax, pivot, anchoredPos;

            switch (position)
            {
                case ContentPosition.Top:
                    anchorMin = new Vector2(0.5f, 1f);
                    anchorMax = new Vector2(0.5f, 1f);
                    pivot = new Vector2(0.5f, 1f);
                    // Move below top notch/safe area
                    anchoredPos = new Vector2(0, contentPanelTopY - safeAreaInsets.y);
                    break;

                case ContentPosition.Bottom:
                    anchorMin = new Vector2(0.5f, 0f);
                    anchorMax = new Vector2(0.5f, 0f);
                    pivot = new Vector2(0.5f, 0f);
                    // Move above bottom safe area indicator
                    anchoredPos = new Vector2(0, contentPanelBottomY + safeAreaInsets.y);
                    break;

                case ContentPosition.Left:
                    anchorMin = new Vector2(0f, 0.5f);
                    anchorMax = new Vector2(0f, 0.5f);
                    pivot = new Vector2(0f, 0.5f);
                    // Move right from left safe area
                    anchoredPos = new Vector2(contentPanelLeftX + safeAreaInsets.x, 0);
                    break;

                case ContentPosition.Right:
                    anchorMin = new Vector2(1f, 0.5f);
                    anchorMax = new Vector2(1f, 0.5f);
                    pivot = new Vector2(1f, 0.5f);
                    // Move left from right safe area
                    anchoredPos = new Vector2(contentPanelRightX - safeAreaInsets.x, 0);
                    break;

                case ContentPosition.Centre:
                default:
                    anchorMin = new Vector2(0.5f, 0.5f);
                    anchorMax = new Vector2(0.5f, 0.5f);
                    pivot = new Vector2(0.5f, 0.5f);
                    anchoredPos = Vector2.zero;
                    break;
            }

            contentPanel.anchorMin = anchorMin;
            contentPanel.anchorMax = anchorMax;
            contentPanel.pivot = pivot;
            contentPanel.anchoredPosition = anchoredPos;
        }

        /// <summary>
        /// Calculates safe area insets in canvas coordinates.
        /// Returns a Vector2 with x=horizontal inset, y=vertical inset (in canvas units).
        /// </summary>
        private Vector2 GetSafeAreaInsets()
        {
            Rect safeArea = Screen.safeArea;

            // Get scale factor to convert screen pixels to canvas units
            float scaleFactor = canvasRect.rect.width / Screen.width;

            // Calculate insets in canvas units
            float topInset = (Screen.height - safeArea.yMax) * scaleFactor;
            float bottomInset = safeArea.yMin * scaleFactor;
            float leftInset = safeArea.xMin * scaleFactor;
            float rightInset = (Screen.width - safeArea.xMax) * scaleFactor;

            // Return the maximum of top/bottom and left/right insets for more generous padding
            float maxVerticalInset = Mathf.Max(topInset, bottomInset);

            return new Vector2(Mathf.Max(leftInset, rightInset), maxVerticalInset);
        }

        /// <summary>
        /// Moves the spotlight to the target UI element with smooth animation.
        /// </summary>
        private void MoveSpotlightToTarget(TutorialStep step)
        {
            if (spotlightMaterial == null) return;

            // Get target element's UV position
            Vector2 targetUV = GetTargetUVPosition(step.targetElementName, step.spotlightOffset);

            // Animate spotlight movement
            // Get current shader values
            Vector4 currentCenter = spotlightMaterial.GetVector(SpotlightCenterID);
            // The tween starts from whatever centre the shader holds now, so consecutive steps
            // glide from the previous target. The first step starts from the material's stored
            // value.
            Vector2 startPos = new Vector2(currentCenter.x, currentCenter.y);

            // The tween is not tied to this object, so DOTween.Kill(this) in OnDestroy does not
            // reach it. Its setter also uses spotlightMaterial, which is nulled on destroy.
            DOTween.To(
                () => startPos,
                (Vector2 pos) => {
                    spotlightMaterial.SetVector(SpotlightCenterID, new Vector4(pos.x, pos.y, 0, 0));
                },
                targetUV,
                spotlightMoveDuration
            ).SetEase(Ease.OutCubic);

            // Set radius immediately
            spotlightMaterial.SetFloat(SpotlightRadiusID, step.spotlightRadius);
        }

        /// <summary>
        /// Converts target element name to UV coordinates (0-1 range, bottom-left origin).
        /// Uses GameObject.Find to get the target element's position dynamically.
        /// If target is not found, defaults to centering spotlight on screen.
        /// </summary>
        private Vector2 GetTargetUVPosition(string elementName, Vector2 offset)
        {
            if (string.IsNullOrEmpty(elementName))
            {
                Log.W("[TutorialOverlay] No target element specified, centering spotlight");
                return new Vector2(0.5f, 0.5f) + offset;
            }

            // Find the target GameObject
            GameObject targetObj = GameObject.Find(elementName);

            if (targetObj == null)
            {
                Log.W($"[TutorialOverlay] Target not found: '{elementName}', centering spotlight");
                return new Vector2(0.5f, 0.5f) + offset;
            }

            RectTransform targetRect = targetObj.GetComponent<RectTransform>();
            if (targetRect == null)
            {
                Log.W($"[TutorialOverlay] Target '{elementName}' has no RectTransform");
                return new Vector2(0.5f, 0.5f) + offset;
            }

            // Get world position of target element
            Vector3[] worldCorners = new Vector3[4];
            targetRect.GetWorldCorners(worldCorners);

            // Calculate center in world space
            Vector3 worldCenter = (worldCorners[0] + worldCorners[2]) / 2f;

            // Convert world position to canvas-local position
            Vector2 targetLocalPos;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                RectTransformUtility.WorldToScreenPoint(parentCanvas.worldCamera, worldCenter),
                parentCanvas.worldCamera,
                out targetLocalPos
            );

            // Convert canvas-local position to UV coordinates (0-1)
            // Canvas local coords are centered at (0,0), so adjust to bottom-left origin
            Vector2 uvPos = new Vector2(
                (targetLocalPos.x + canvasRect.rect.width / 2f) / canvasRect.rect.width,
                (targetLocalPos.y + canvasRect.rect.height / 2f) / canvasRect.rect.height
            );

            return uvPos + offset;
        }

        /// <summary>
        /// Updates the next button text (NEXT or DONE based on step position).
        /// </summary>
        private void UpdateNextButtonText()
        {
            if (nextButtonText == null) return;

            // The >= comparison keeps a single-step tour showing DONE on its only step.
            bool isLastStep = currentStepIndex >= activeSteps.Count - 1;
            nextButtonText.text = isLastStep ? "DONE" : "NEXT";
        }

        /// <summary>
        /// Animates the transition between steps.
        /// </summary>
        private void AnimateStepTransition()
        {
            // Fade in explanation text
            if (explanationText != null)
            {
                // Alpha is reset before the fade so that every step fades in from invisible, even
                // if the previous fade has not finished.
                explanationText.alpha = 0;
                explanationText.DOFade(1f, transitionDuration);
            }

            // Scale content panel for emphasis
            if (contentPanel != null)
            {
                contentPanel.localScale = Vector3.one * 0.9f;
                contentPanel.DOScale(Vector3.one, transitionDuration).SetEase(Ease.OutBack);
            }
        }

        /// <summary>
        /// Called when Next button is clicked.
        /// </summary>
        private void OnNextClicked()
        {
            PlayButtonSound();
            ShowStep(currentStepIndex + 1);
        }

        /// <summary>
        /// Called when Close button is clicked.
        /// </summary>
        private void OnCloseClicked()
        {
            PlayButtonSound();
            // Closing early counts as full completion, the same as finishing. The
            // OnTutorialComplete event is not raised on this path, only OnTutorialClosed.
            MarkTutorialComplete();
            CloseTutorial();
        }

        /// <summary>
        /// Called when all steps are completed.
        /// </summary>
        private void CompleteTutorial()
        {
            // Completion is saved before the events fire, so listeners that read IsCompleted see
            // the tutorial as done.
            MarkTutorialComplete();
            OnTutorialComplete?.Invoke();
            CloseTutorial();
        }

        /// <summary>
        /// Marks the tutorial as completed in PlayerPrefs.
        /// </summary>
        private void MarkTutorialComplete()
        {
            if (tutorialData != null)
            {
                tutorialData.MarkCompleted();
            }
        }

        /// <summary>
        /// Closes the tutorial with fade-out animation.
        /// </summary>
        private void CloseTutorial()
        {
            // Fade out and destroy
            CanvasGroup cg = GetComponent<CanvasGroup>();
            if (cg != null)
            {
                // The object is destroyed only after the fade ends. Clicks during the fade can
                // still reach the buttons if the CanvasGroup does not block them.
                cg.DOFade(0f, transitionDuration * 0.5f).OnComplete(() => {
                    OnTutorialClosed?.Invoke();
                    Destroy(gameObject);
                });
            }
            else
            {
                // No CanvasGroup, just destroy
                OnTutorialClosed?.Invoke();
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Plays button click sound.
        /// </summary>
        private void PlayButtonSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);
            }
        }

        /// <summary>
        /// Cleanup when destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // Remove button listeners
            if (nextButton != null)
            {
                nextButton.onClick.RemoveAllListeners();
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
            }

            // Restore original material and cleanup temporary material
            if (spotlightMaterial != null)
            {
                // The field is cleared before the material is destroyed, so any code that still
                // checks spotlightMaterial for null skips it.
                Material tempMaterial = spotlightMaterial;
                spotlightMaterial = null;

                // Restore original material to prevent modifying shared asset
                if (spotlightOverlay != null && spotlightOverlay.material == tempMaterial)
                {
                    if (originalSpotlightMaterial != null)
                    {
                        spotlightOverlay.material = originalSpotlightMaterial;
                    }
                }

                // Destroy temporary material
                Destroy(tempMaterial);
            }

            // Kill any active tweens
            DOTween.Kill(this);
        }
    }
}
