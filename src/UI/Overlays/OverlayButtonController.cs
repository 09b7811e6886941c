using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI.Overlays
{
    /// <summary>
    /// Attach this to any button to open an overlay when clicked.
    /// The overlay prefab should contain its own backdrop and close button.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class OverlayButtonController : MonoBehaviour
    {
        [Header("Overlay Configuration")]
        [Tooltip("The overlay prefab to instantiate when button is clicked")]
        [SerializeField] private GameObject overlayPrefab;

        [Header("Audio")]
        [SerializeField] private string clickSFX = "button-standard-click2.ogg";

        private Button button;
        /// <summary>
        /// Shared by every instance of this button, so one open overlay blocks all of them. The
        /// field goes back to null when the overlay object is destroyed, which is what lets another
        /// open.
        /// </summary>
        private static GameObject activeOverlayInstance; // Static to track across all buttons
        private Canvas cachedMainCanvas; // Cache the main canvas reference

        /// <summary>
        /// Get the name of the current overlay prefab (or null if not set).
        /// </summary>
        public string OverlayPrefabName => overlayPrefab != null ? overlayPrefab.name : null;

        private void Awake()
        {
            button = GetComponent<Button>();

            if (overlayPrefab == null)
            {
                // Only logged, not thrown, so a misconfigured button still exists. ShowOverlay
                // then does nothing.
                Log.E($"OverlayButtonController on {gameObject.name}: overlayPrefab is not assigned!");
            }
        }

        private void OnEnable()
        {
            if (button != null)
            {
                button.onClick.AddListener(OnButtonClicked);
            }
        }

        private void OnDisable()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(OnButtonClicked);
            }
        }

        private void OnButtonClicked()
        {
            PlayClickSound();
            ShowOverlay();
        }

        /// <summary>
        /// Instantiates the overlay prefab as a child of the main canvas.
        /// Only one overlay can be open at a time - clicking will do nothing if one is already open.
        /// </summary>
        public void ShowOverlay()
        {
            if (overlayPrefab == null)
            {
                Log.E($"OverlayButtonController on {gameObject.name}: Cannot show overlay - prefab not assigned!");
                return;
            }

            // Only allow one overlay at a time - do nothing if one is already open
            if (activeOverlayInstance != null)
            {
                // Returns before any setup, so a second click leaves the open overlay exactly as
                // it was.
                return;
            }

            // Always parent to main canvas regardless of where this button is
            if (cachedMainCanvas == null)
            {
                // The lookup runs again whenever the cached canvas is null or has been destroyed,
                // for example after a scene change.
                cachedMainCanvas = FindMainCanvas();
            }
            
            Canvas mainCanvas = cachedMainCanvas;
            if (mainCanvas != null)
            {
                // Parenting to the main canvas makes the overlay inherit that canvas's scaling, so
                // no CanvasScaler is added on this path.
                activeOverlayInstance = Instantiate(overlayPrefab, mainCanvas.transform);
            }
            else
            {
                // Fallback: instantiate without parent if no main canvas found
                activeOverlayInstance = Instantiate(overlayPrefab);
            }
            
            GameObject overlayInstance = activeOverlayInstance;
            
            // Ensure the overlay is properly set up for fullscreen UI
            RectTransform overlayRect = overlayInstance.GetComponent<RectTransform>();
            if (overlayRect != null)
            {
                // Stretching to both anchors with zero offsets makes the overlay fill its parent
                // whatever size the prefab was authored at. Scale is reset because instantiating
                // under a scaled parent can leave a non-unit local scale.
                overlayRect.localScale = Vector3.one;
                overlayRect.anchorMin = Vector2.zero;
                overlayRect.anchorMax = Vector2.one;
                overlayRect.offsetMin = Vector2.zero;
                overlayRect.offsetMax = Vector2.zero;
                overlayRect.pivot = new Vector2(0.5f, 0.5f);
            }
            
            // When we have a main canvas, don't add our own Canvas/CanvasScaler
            // because the overlay uses the main canvas's scaling system
            Canvas overlayCanvas = overlayInstance.GetComponent<Canvas>();
            if (overlayCanvas == null)
            {
                // A Canvas on the overlay is needed so it can sort independently. Without one, the
                // overlay would draw in hierarchy order and might end up under later siblings.
                overlayCanvas = overlayInstance.AddComponent<Canvas>();
            }
            
            if (mainCanvas != null)
            {
                // Using main canvas - configure as nested canvas with override sorting
                overlayCanvas.overrideSorting = true;
                // With override sorting, 100 places the overlay above sibling canvases using lower
                // orders within the main canvas.
                overlayCanvas.sortingOrder = 100;
            }
            else
            {
                // Standalone overlay - set up own rendering mode
                overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                overlayCanvas.sortingOrder = 100;
                
                // Add CanvasScaler if creating standalone canvas
                CanvasScaler scaler = overlayInstance.GetComponent<CanvasScaler>();
                if (scaler == null)
                {
                    scaler = overlayInstance.AddComponent<CanvasScaler>();
                }
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // With a match of 0.5, the overlay scales by the geometric mean of width and
                // height ratios to 874×402. At 1748×804 the scale is 2.
                scaler.referenceResolution = new Vector2(874, 402);
                scaler.matchWidthOrHeight = 0.5f;
            }
            
            // Add GraphicRaycaster for touch/click input
            if (overlayInstance.GetComponent<GraphicRaycaster>() == null)
            {
                // A nested or standalone canvas needs its own raycaster, or its buttons, including
                // the close button, will not receive clicks.
                overlayInstance.AddComponent<GraphicRaycaster>();
            }
        }

        /// <summary>
        /// Finds the main canvas (the one without a parent Canvas component)
        /// </summary>
        private Canvas FindMainCanvas()
        {
            // This searches only active objects and runs once per button until something is
            // cached, so it is not repeated each click.
            Canvas[] allCanvases = FindObjectsOfType<Canvas>();
            Canvas mainCanvas = null;
            
            // Find the canvas that doesn't have a parent Canvas component
            // and has the highest sortingOrder (usually the main UI)
            int highestSortingOrder = int.MinValue;
            
            foreach (Canvas canvas in allCanvases)
            {
                // Check if this canvas has a parent Canvas (nested canvas)
                Canvas parentCanvas = canvas.transform.parent?.GetComponentInParent<Canvas>();
                
                // Also ensure it's an active canvas
                if (canvas.gameObject.activeInHierarchy && parentCanvas == null)
                {
                    // Look for ScreenSpaceOverlay canvases as they're top-level UI
                    if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    {
                        // Strict greater-than means that on equal orders the first canvas returned
                        // by the search wins. Camera and world-space canvases are never picked, so
                        // the result may be null.
                        if (canvas.sortingOrder > highestSortingOrder)
                        {
                            highestSortingOrder = canvas.sortingOrder;
                            mainCanvas = canvas;
                        }
                    }
                }
            }
            
            return mainCanvas;
        }

        private void PlayClickSound()
        {
            if (AudioManager.Instance != null && !string.IsNullOrEmpty(clickSFX))
            {
                AudioManager.Instance.PlaySFX(clickSFX, 1f);
            }
        }
    }
}
