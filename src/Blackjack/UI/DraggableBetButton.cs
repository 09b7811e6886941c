using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// Makes a bet button draggable onto hand boxes
    /// Drag a button and drop it on a hand box to place the bet
    /// </summary>
    public class DraggableBetButton : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Header("Configuration")]
        [SerializeField] private int betButtonIndex = 0; // 0 = first, 1 = second, 2 = third
        [SerializeField] private float dragScale = 1.2f;
        
        [Header("Visual Feedback")]
        [SerializeField] private GameObject dragVisualPrefab;
        
        private BlackjackBettingController bettingController;
        private GameObject dragVisual;
        private RectTransform canvasRectTransform;
        private Canvas canvas;
        private Vector3 originalPosition;
        private bool isDragging = false;

        void Awake()
        {
            canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                canvasRectTransform = canvas.GetComponent<RectTransform>();
            }
        }

        void Start()
        {
            bettingController = GetComponentInParent<BlackjackBettingController>();
            if (bettingController == null)
            {
                bettingController = FindObjectOfType<BlackjackBettingController>();
            }
            
            // Auto-detect button index from name
            if (betButtonIndex == 0)
            {
                // An index of 0 set in the Inspector looks the same as an unset one, so a button
                // whose name contains a higher keyword is still remapped; a name with no keyword
                // keeps index 0.
                AutoDetectButtonIndex();
            }
        }

        /// <summary>
        /// Detect which bet button this is from the GameObject name
        /// </summary>
        private void AutoDetectButtonIndex()
        {
            string buttonName = gameObject.name.ToLower();
            // The first match wins, so the medium keywords are checked before the high ones. "mid"
            // also matches any name that merely contains those letters.
            if (buttonName.Contains("medium") || buttonName.Contains("mid") || buttonName.Contains("bet2") || buttonName.Contains("button2"))
            {
                betButtonIndex = 1;
                return;
            }
            if (buttonName.Contains("high") || buttonName.Contains("bet3") || buttonName.Contains("button3"))
            {
                betButtonIndex = 2;
            }
        }

        /// <summary>
        /// Set which bet button this is (0, 1, or 2) - for dynamically created buttons
        /// </summary>
        public void SetBetButtonIndex(int index)
        {
            // This can run before or after Start. Setting 0 before Start still lets the name-based
            // detection in Start override it.
            betButtonIndex = index;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Outside a betting round isDragging stays false, so OnDrag and OnEndDrag do nothing
            // for the rest of this gesture.
            if (bettingController == null || !bettingController.IsInBettingRound())
            {
                return;
            }

            isDragging = true;
            // originalPosition is recorded here but is not read anywhere in this class.
            originalPosition = transform.position;
            
            // Create drag visual at the drag start position (where button was clicked)
            CreateDragVisual();
            
            // Play chip pickup sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("chip-handling-single-chip");
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!isDragging || dragVisual == null)
            {
                return;
            }

            // Update drag visual position (follow mouse) - continuous movement
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                canvasRectTransform,
                eventData.position,
                eventData.pressEventCamera,
                out Vector3 worldPoint))
            {
                // If the screen point cannot be mapped onto the canvas plane, the visual stays
                // where it was last placed.
                dragVisual.transform.position = worldPoint;
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!isDragging)
            {
                return;
            }

            isDragging = false;

            // Check if dropped on a hand box
            int dropTargetBoxIndex = GetDropTargetBoxIndex(eventData);
            
            // A drop outside every hand box places no bet. The visual is destroyed either way.
            if (dropTargetBoxIndex >= 0)
            {
                // Place bet on the target hand
                PlaceBetOnBox(dropTargetBoxIndex);
                
                // Play sound
                if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlaySFX("bet_chips");
                }
            }

            // Destroy drag visual
            DestroyDragVisual();
        }

        /// <summary>
        /// Create visual feedback during drag (copy of button that follows mouse)
        /// </summary>
        private void CreateDragVisual()
        {
            if (dragVisualPrefab != null)
            {
                dragVisual = Instantiate(dragVisualPrefab, canvas.transform);
            }
            else
            {
                // Create simple visual copy
                dragVisual = new GameObject("DragVisual");
                // worldPositionStays is false, so the new object takes the canvas's space rather
                // than keeping a world transform.
                dragVisual.transform.SetParent(canvas.transform, false);
                
                var image = dragVisual.AddComponent<Image>();
                var originalImage = GetComponent<Image>();
                
                if (originalImage != null)
                {
                    image.sprite = originalImage.sprite;
                    // Same tint as the button at 80% opacity, so the hand box stays partly visible
                    // under the chip.
                    image.color = new Color(originalImage.color.r, originalImage.color.g, originalImage.color.b, 0.8f);
                }
                
                // Scale up slightly
                var rect = dragVisual.GetComponent<RectTransform>();
                var originalRect = GetComponent<RectTransform>();
                // Example: a 100x40 button with dragScale 1.2 gives a 120x48 drag visual.
                rect.sizeDelta = originalRect.sizeDelta * dragScale;
                
                // Copy text if exists
                var textComponent = GetComponentInChildren<TextMeshProUGUI>();
                if (textComponent != null)
                {
                    var dragText = new GameObject("Text");
                    dragText.transform.SetParent(dragVisual.transform, false);
                    var dragTextComponent = dragText.AddComponent<TextMeshProUGUI>();
                    dragTextComponent.text = textComponent.text;
                    dragTextComponent.font = textComponent.font;
                    // The text grows by the same factor as the box, e.g. 36pt becomes 43.2pt.
                    dragTextComponent.fontSize = textComponent.fontSize * dragScale;
                    dragTextComponent.alignment = TextAlignmentOptions.Center;
                    dragTextComponent.color = textComponent.color;
                    
                    var textRect = dragText.GetComponent<RectTransform>();
                    // Zero anchors-to-one with a zero sizeDelta stretches the text to fill the
                    // drag visual exactly.
                    textRect.anchorMin = Vector2.zero;
                    textRect.anchorMax = Vector2.one;
                    textRect.sizeDelta = Vector2.zero;
                }
            }
            
            // Bring to front
            dragVisual.transform.SetAsLastSibling();
            
            // Disable raycast blocking
            var canvasGroup = dragVisual.AddComponent<CanvasGroup>();
            // The visual sits under the pointer at drop time. If it blocked raycasts, RaycastAll
            // would report the visual instead of the hand box beneath it.
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Destroy drag visual
        /// </summary>
        private void DestroyDragVisual()
        {
            if (dragVisual != null)
            {
                Destroy(dragVisual);
                dragVisual = null;
            }
        }

        /// <summary>
        /// Determine which hand box was dropped on (check BEFORE destroying visual)
        /// </summary>
        private int GetDropTargetBoxIndex(PointerEventData eventData)
        {
            // Raycast to find what's under the pointer
            var raycastResults = new List<RaycastResult>();
            // RaycastAll sorts hits front to back, and the loop returns on the first usable hit,
            // so the topmost hand box wins.
            EventSystem.current.RaycastAll(eventData, raycastResults);
            
            // Check each result to find a hand box
            foreach (var result in raycastResults)
            {
                GameObject hitObject = result.gameObject;
                
                // Priority 1: Check for hand box by traversing hierarchy (most reliable)
                int boxIndex = GetBoxIndexFromHierarchy(hitObject);
                // A Box/Hand/TapToPlay name anywhere up the hierarchy takes precedence over a
                // BlackjackHandController index.
                if (boxIndex >= 0)
                {
                    return boxIndex;
                }
                
                // Priority 2: Check if hit object has BlackjackHandController AND it matches name-based index
                var handController = hitObject.GetComponent<BlackjackHandController>();
                if (handController == null)
                {
                    handController = hitObject.GetComponentInParent<BlackjackHandController>();
                }
                
                if (handController != null)
                {
                    // Get handIndex but verify it matches name-based detection
                    int handIndex = handController.GetHandIndex();
                    
                    // Verify handIndex matches name-based detection (fallback check)
                    int nameBasedIndex = GetBoxIndexFromHierarchy(handController.gameObject);
                    // When the controller's own index and its name disagree, the name is trusted
                    // and the mismatch is logged.
                    if (nameBasedIndex >= 0 && nameBasedIndex != handIndex)
                    {
                        // Name-based detection is more reliable, use it
                        Log.W($"[DraggableBetButton] HandController.handIndex ({handIndex}) doesn't match name-based index ({nameBasedIndex}). Using name-based index.");
                        return nameBasedIndex;
                    }
                    
                    return handIndex;
                }
            }
            
            // -1 means no hand box was hit. Callers treat any negative value as "no drop".
            return -1;
        }
        
        /// <summary>
        /// Get box index by traversing GameObject hierarchy looking for Box1/Box2/Box3
        /// </summary>
        private int GetBoxIndexFromHierarchy(GameObject obj)
        {
            Transform current = obj.transform;
            
            // Check this object and all parents
            while (current != null)
            {
                // The nearest named ancestor decides the index. Box3 and Box2 are tested before
                // Box1 because these are substring checks.
                string name = current.name;
                
                // Check for Box3, Box2, Box1
                // Also check for "Hand" names (Hand1, Hand2, Hand3) as alternative
                if (name == "Box3" || name.Contains("Box3") || name == "Hand3")
                {
                    return 2;
                }
                else if (name == "Box2" || name.Contains("Box2") || name == "Hand2")
                {
                    return 1;
                }
                else if (name == "Box1" || name.Contains("Box1") || name == "Hand1")
                {
                    return 0;
                }
                // Also check if name contains "TapToPlay" with number (TapToPlayButton 1/2/3)
                else if (name.Contains("TapToPlay"))
                {
                    // The digits are tested from 3 down, so a name holding several digits maps to
                    // the highest one. A TapToPlay name with no digit falls through to its parent.
                    if (name.Contains("3"))
                    {
                        return 2;
                    }
                    else if (name.Contains("2"))
                    {
                        return 1;
                    }
                    else if (name.Contains("1"))
                    {
                        return 0;
                    }
                }
                
                // The walk stops at the root, where parent is null.
                current = current.parent;
            }
            
            return -1; // Not found
        }

        /// <summary>
        /// Place bet on the specified hand box
        /// </summary>
        private void PlaceBetOnBox(int boxIndex)
        {
            if (bettingController == null)
            {
                Log.E("[DraggableBetButton] BettingController not found!");
                return;
            }

            // Place bet using the betting controller
            bettingController.ActivateHandAndPlaceBet(boxIndex, betButtonIndex);
        }
    }
}
