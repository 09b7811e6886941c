using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using LorlaVo.Roulette.Core;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.UI;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Controls the display and interaction of roulette chip buttons.
    /// Shows available chips and allows selection.
    /// </summary>
    public class RouletteChipRackController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform chipButtonContainer;
        [SerializeField] private GameObject chipButtonPrefab;

        [Header("Selection Indicator")]
        [Tooltip("Name of the ellipse child object in the ChipButton prefab (for round chips)")]
        [SerializeField] private string ellipseChildName = "SelectionEllipse";
        [Tooltip("Name of the rectangle child object in the ChipButton prefab (for plaque chips)")]
        [SerializeField] private string rectangleChildName = "SelectionRectangle";
        [Tooltip("Name of the chip image child object in the ChipButton prefab")]
        [SerializeField] private string chipImageChildName = "ChipImage";

        [Tooltip("Size for round chip images")]
        [SerializeField] private Vector2 roundChipSize = new Vector2(50f, 50f);
        [Tooltip("Size for plaque chip images")]
        [SerializeField] private Vector2 plaqueChipSize = new Vector2(80f, 50f);

        // Sprite cache to avoid redundant loading
        private Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
        // Store async handles to release on cleanup
        private Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>> spriteCacheHandles = new Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>>();

        [Header("Colors")]
        [SerializeField] private Color selectedColor = Color.yellow;
        [SerializeField] private Color normalColor = Color.white;
        [SerializeField] private Color disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        [Tooltip("Text color for chip values (hex FFFEEF)")]
        [SerializeField] private Color lightTextColor = new Color(1f, 0.996f, 0.937f, 1f); // #FFFEEF

        // Track individual chip buttons
        private class ChipButton
        {
            public GameObject gameObject;
            public Button button;
            public Image image;
            public TextMeshProUGUI valueText;
            public GameObject selectionEllipse;    // For round chips
            public GameObject selectionRectangle;  // For plaque chips
            public bool isPlaque;
            public int value;
            public int index;
        }

        private List<ChipButton> chipButtons = new List<ChipButton>();
        private int selectedIndex;

        /// <summary>
        /// Subscribes on every enable and unsubscribes on every disable, so the handlers fire only
        /// while the rack is active. If EventBus.Instance is still null at enable time, nothing is
        /// subscribed and the rack misses every chip, phase and balance event until it is
        /// re-enabled.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to events using callback pattern
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRouletteChipSelected += HandleChipSelected;
                EventBus.Instance.OnRoulettePhaseChanged += HandlePhaseChanged;
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdatedInt;
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRouletteChipSelected -= HandleChipSelected;
                EventBus.Instance.OnRoulettePhaseChanged -= HandlePhaseChanged;
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdatedInt;
            }
        }

        /// <summary>
        /// Addressables handles are released only here, so cached sprites stay loaded for the
        /// rack's whole lifetime. Sprites are cleared from the images first so no Image keeps
        /// pointing at an asset after its handle is released.
        /// </summary>
        private void OnDestroy()
        {
            // Release sprite references to prevent memory leaks
            foreach (var chipButton in chipButtons)
            {
                if (chipButton.image != null)
                {
                    chipButton.image.sprite = null;
                    chipButton.image.enabled = false;
                }
            }
            // Release Addressable assets
            foreach (var handle in spriteCacheHandles.Values)
            {
                if (handle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(handle);
            }
            spriteCacheHandles.Clear();
            spriteCache.Clear();
        }

        /// <summary>
        /// Initialize chip buttons based on table denominations
        /// </summary>
        public void Initialize(int[] denominations)
        {
            // Destroy is deferred to the end of the frame, but chipButtons is emptied at once, so
            // new buttons get indices starting from 0.
            ClearChipButtons();

            foreach (int value in denominations)
            {
                CreateChipButton(value);
            }

            // Default to first chip
            if (chipButtons.Count > 0)
            {
                SelectChip(0);
            }
        }

        /// <summary>
        /// Clear all existing chip buttons
        /// </summary>
        private void ClearChipButtons()
        {
            foreach (var chip in chipButtons)
            {
                if (chip.gameObject != null)
                {
                    Destroy(chip.gameObject);
                }
            }
            chipButtons.Clear();
        }

        /// <summary>
        /// Create a chip button for a given denomination
        /// </summary>
        private void CreateChipButton(int value)
        {
            // When a reference is missing, no button is added for this value. Later denominations
            // then take lower indices than their position in the input array.
            if (chipButtonPrefab == null || chipButtonContainer == null)
            {
                Log.W("[RouletteChipRackController] Missing prefab or container reference");
                return;
            }

            // The value label is the first TextMeshProUGUI found under the prefab, so the prefab
            // should carry only one text component.
            GameObject chipObj = Instantiate(chipButtonPrefab, chipButtonContainer);
            ChipButton chipButton = new ChipButton
            {
                gameObject = chipObj,
                value = value,
                index = chipButtons.Count
            };

            // Get components from the prefab
            chipButton.button = chipObj.GetComponent<Button>();
            chipButton.valueText = chipObj.GetComponentInChildren<TextMeshProUGUI>();

            // Get the ChipImage child object
            Transform chipImageTransform = chipObj.transform.Find(chipImageChildName);
            if (chipImageTransform != null)
            {
                chipButton.image = chipImageTransform.GetComponent<Image>();
            }

            if (chipButton.valueText != null)
            {
                chipButton.valueText.text = FormatChipValue(value);
            }

            // Get the selection indicators (one for round chips, one for plaque chips)
            Transform ellipseTransform = chipObj.transform.Find(ellipseChildName);
            if (ellipseTransform != null)
            {
                chipButton.selectionEllipse = ellipseTransform.gameObject;
                chipButton.selectionEllipse.SetActive(false);
            }

            Transform rectTransform = chipObj.transform.Find(rectangleChildName);
            if (rectTransform != null)
            {
                chipButton.selectionRectangle = rectTransform.gameObject;
                chipButton.selectionRectangle.SetActive(false);
            }

            // Add button listener
            int buttonIndex = chipButton.index;
            if (chipButton.button != null)
            {
                chipButton.button.onClick.AddListener(() => OnChipButtonClicked(buttonIndex));
            }

            // Try to load actual chip image from Addressables
            // Falls back to placeholder colors if sprite not found
            LoadBlankChipSprite(chipButton, value);

            // Add draggable component
            RouletteDraggableChip draggable = chipObj.AddComponent<RouletteDraggableChip>();
            draggable.SetChipIndex(chipButton.index);

            chipButtons.Add(chipButton);
        }

        /// <summary>
        /// Load blank chip sprite from Addressables asynchronously.
        /// Uses sprite caching to avoid redundant loading.
        /// </summary>
        private void LoadBlankChipSprite(ChipButton chipButton, int value)
        {
            if (chipButton.image == null) return;

            // Create cache key (use "flat_" prefix for blank chips)
            string cacheKey = $"flat_{value}";

            // Check cache first
            if (spriteCache.TryGetValue(cacheKey, out Sprite cachedSprite))
            {
                ApplyChipSprite(chipButton, cachedSprite, ChipSpriteKeys.GetFlatKey(value), value);
                return;
            }

            // Get the flat chip key for this denomination
            string addressableKey = ChipSpriteKeys.GetFlatKey(value);

            if (string.IsNullOrEmpty(addressableKey))
            {
                Log.W($"[RouletteChipRackController] No chip mapping for value: {value}");
                return;
            }

            // Load actual chip sprite from Addressables using type-safe key
            var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(addressableKey);
            var localChipButton = chipButton; // Capture for closure
            var localValue = value; // Capture for closure
            var localCacheKey = cacheKey; // Capture for closure
            // Runs asynchronously, possibly after Initialize has rebuilt the rack. The first
            // successful result for a key is the one cached with its handle. A second handle for
            // the same key, started before the first finished, is never stored, so OnDestroy never
            // releases it.
            handle.Completed += (op) =>
            {
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    // Cache the sprite and handle for cleanup
                    if (!spriteCache.ContainsKey(localCacheKey))
                    {
                        spriteCache[localCacheKey] = op.Result;
                        spriteCacheHandles[localCacheKey] = op;
                    }
                    ApplyChipSprite(localChipButton, op.Result, addressableKey, localValue);
                }
                else
                {
                    Log.W($"[RouletteChipRackController] Failed to load chip sprite: {addressableKey} - {op.OperationException}");
                    // Fallback to placeholder color if sprite not found
                    if (localChipButton.image != null)
                    {
                        // Only the failure path sets a placeholder color. A later
                        // UpdateButtonVisuals overwrites it with normalColor or disabledColor.
                        localChipButton.image.color = GetPlaceholderColor(localValue);
                    }
                }
            };
        }

        /// <summary>
        /// Apply chip sprite to button, handling plaque vs round chips
        /// </summary>
        private void ApplyChipSprite(ChipButton chipButton, Sprite sprite, string addressableKey, int value)
        {
            if (chipButton.image == null) return;

            chipButton.image.sprite = sprite;
            // Resets any placeholder tint from a failed load. This also drops the affordability
            // dimming until UpdateButtonVisuals runs again.
            chipButton.image.color = Color.white; // Reset color
            chipButton.image.preserveAspect = true;

            // Determine if this is a plaque (rectangular chip)
            chipButton.isPlaque = addressableKey.Contains("plaque");
            if (chipButton.isPlaque && chipButton.selectionEllipse != null && chipButton.selectionEllipse.activeSelf)
            {
                chipButton.selectionEllipse.SetActive(false);
                if (chipButton.selectionRectangle != null) chipButton.selectionRectangle.SetActive(true);
            }

            // Resize based on chip type
            RectTransform imageRT = chipButton.image.GetComponent<RectTransform>();
            if (imageRT != null)
            {
                imageRT.sizeDelta = chipButton.isPlaque ? plaqueChipSize : roundChipSize;
            }

            // Also resize the parent button to match
            RectTransform buttonRT = chipButton.gameObject.GetComponent<RectTransform>();
            if (buttonRT != null)
            {
                buttonRT.sizeDelta = chipButton.isPlaque ? plaqueChipSize : roundChipSize;
            }

            if (chipButton.valueText != null)
            {
                chipButton.valueText.color = lightTextColor;
            }
        }

        /// <summary>
        /// Get the Addressable key for a flat/blank chip sprite with given value
        /// </summary>
        private string GetFlatChipAddressableKey(int value)
        {
            return ChipSpriteKeys.GetFlatKey(value);
        }

        /// <summary>
        /// Get a placeholder color for chip values when sprites aren't loaded
        /// </summary>
        private Color GetPlaceholderColor(int value)
        {
            // Color code by value
            if (value >= 10000) return Color.yellow;      // $10k = yellow
            if (value >= 5000) return Color.green;        // $5k = green
            if (value >= 1000) return Color.red;          // $1k = red
            if (value >= 500) return Color.black;         // $500 = black
            if (value >= 100) return Color.green;         // $100 = green
            if (value >= 50) return Color.red;            // $50 = red
            return Color.white;                           // lower values = white
        }

        /// <summary>
        /// Handle chip button click
        /// </summary>
        private void OnChipButtonClicked(int index)
        {
            if (RouletteGameManager.Instance == null) return;

            if (index >= 0 && index < chipButtons.Count)
            {
                // Use the game manager method which properly raises events
                RouletteGameManager.Instance.SelectChipByIndex(index);
                HapticsManager.Instance?.TriggerSelectionFeedback();
            }
        }

        /// <summary>
        /// Select a chip by index
        /// </summary>
        private void SelectChip(int index)
        {
            if (index < 0 || index >= chipButtons.Count) return;

            selectedIndex = index;
            UpdateButtonVisuals();
            UpdateSelectionIndicator();
        }

        /// <summary>
        /// Update button visuals based on selection and affordability
        /// </summary>
        private void UpdateButtonVisuals()
        {
            for (int i = 0; i < chipButtons.Count; i++)
            {
                var chip = chipButtons[i];
                bool canAfford = CanAffordChip(chip.value);

                // Update image color (dim if can't afford)
                if (chip.image != null)
                {
                    chip.image.color = canAfford ? normalColor : disabledColor;
                }

                // Keep scale fixed; the selection indicators show the selection
                chip.gameObject.transform.localScale = Vector3.one;

                // Update button interactability
                if (chip.button != null)
                {
                    chip.button.interactable = canAfford &&
                        RouletteGameManager.Instance?.CanPlaceBets == true;
                }
            }
        }

        /// <summary>
        /// Update selection indicator to show which chip is selected
        /// Shows the appropriate shape (ellipse or rectangle) based on chip type
        /// </summary>
        private void UpdateSelectionIndicator()
        {
            for (int i = 0; i < chipButtons.Count; i++)
            {
                var chip = chipButtons[i];
                bool isSelected = (i == selectedIndex);

                if (chip.isPlaque)
                {
                    // Plaque chip - show rectangle indicator
                    if (chip.selectionRectangle != null)
                    {
                        chip.selectionRectangle.SetActive(isSelected);
                    }
                    if (chip.selectionEllipse != null)
                    {
                        chip.selectionEllipse.SetActive(false);
                    }
                }
                else
                {
                    // Round chip - show ellipse indicator
                    if (chip.selectionEllipse != null)
                    {
                        chip.selectionEllipse.SetActive(isSelected);
                    }
                    if (chip.selectionRectangle != null)
                    {
                        chip.selectionRectangle.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Check if player can afford a chip
        /// </summary>
        private bool CanAffordChip(int value)
        {
            if (RouletteGameManager.Instance == null) return false;
            return RouletteGameManager.Instance.GameState.CanAffordBet(value);
        }

        /// <summary>
        /// Format chip value for display (e.g., 1000 -> "1k")
        /// </summary>
        private string FormatChipValue(int value)
        {
            return UtilitiesManager.FormatNumberCompact(value);
        }

        // Callback handlers
        private void HandleChipSelected(EventBus.RouletteChipSelectedEvent evt)
            => SelectChip(evt.chipIndex);

        /// <summary>
        /// Betting is unlocked only in the Betting phase. The selection indicator is hidden in
        /// every other phase and comes back here once Betting starts again.
        /// </summary>
        private void HandlePhaseChanged(EventBus.RoulettePhaseChangedEvent evt)
        {
            bool canPlace = evt.newPhase == RoulettePhase.Betting;
            foreach (var chip in chipButtons)
            {
                if (chip.button != null)
                    chip.button.interactable = canPlace && CanAffordChip(chip.value);
                // Show the selection only during the betting phase
                bool keepSelected = canPlace && chip.index == selectedIndex;

                // Update appropriate selection indicator
                if (chip.isPlaque)
                {
                    if (chip.selectionRectangle != null)
                        chip.selectionRectangle.SetActive(keepSelected);
                    if (chip.selectionEllipse != null)
                        chip.selectionEllipse.SetActive(false);
                }
                else
                {
                    if (chip.selectionEllipse != null)
                        chip.selectionEllipse.SetActive(keepSelected);
                    if (chip.selectionRectangle != null)
                        chip.selectionRectangle.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The balance value itself is not used; affordability is re-queried from the game state
        /// for each chip.
        /// </summary>
        private void HandleBalanceUpdatedInt(long newBalance)
            => UpdateButtonVisuals();

        /// <summary>
        /// Select next affordable chip
        /// </summary>
        public void SelectNextChip()
        {
            if (chipButtons.Count == 0) return;

            int next = (selectedIndex + 1) % chipButtons.Count;
            while (next != selectedIndex && !CanAffordChip(chipButtons[next].value))
            {
                next = (next + 1) % chipButtons.Count;
            }

            if (CanAffordChip(chipButtons[next].value))
            {
                RouletteGameManager.Instance?.SelectChipByIndex(next);
            }
        }

        /// <summary>
        /// Select previous affordable chip
        /// </summary>
        public void SelectPreviousChip()
        {
            if (chipButtons.Count == 0) return;

            int prev = (selectedIndex - 1 + chipButtons.Count) % chipButtons.Count;
            while (prev != selectedIndex && !CanAffordChip(chipButtons[prev].value))
            {
                prev = (prev - 1 + chipButtons.Count) % chipButtons.Count;
            }

            if (CanAffordChip(chipButtons[prev].value))
            {
                RouletteGameManager.Instance?.SelectChipByIndex(prev);
            }
        }

        /// <summary>
        /// Get currently selected chip value
        /// </summary>
        public int GetSelectedChipValue()
        {
            if (selectedIndex >= 0 && selectedIndex < chipButtons.Count)
            {
                return chipButtons[selectedIndex].value;
            }
            return 0;
        }
    }
}
