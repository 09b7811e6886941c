using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using LorlaVo.Utilities;
using LorlaVo.UI;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Displays player bets on table positions as stacked chip representations.
    /// Shows individual chip images stacked to visualize bet amounts (e.g., $200 bet shows two $100 chips).
    /// </summary>
    public class RouletteChipStackDisplay : MonoBehaviour
    {
        [Header("Chip Configuration")]
        [SerializeField] private Vector2 chipSize = new Vector2(26f, 26f); // Round chip size
        [SerializeField] private Vector2 plaqueSize = new Vector2(34f, 22f); // Rectangle chip size (scaled proportionally)
        [SerializeField] private float verticalOffset = 4f;  // Vertical stack spacing (small for straight pole effect)
        [SerializeField] private float horizontalSpacing = 45f;  // Horizontal spacing after max chips (increased for separation)
        [SerializeField] private int maxChipsPerStack = 5;  // Max chips vertically before wrapping horizontally
        [Header("Chip Prefab")]
        [SerializeField] private GameObject chipPrefab;

        // Shared sprite cache across all instances to prevent duplicate loads
        private static Dictionary<string, Sprite> sharedSpriteCache = new Dictionary<string, Sprite>();
        // Store async handles for cleanup - only release when last instance is destroyed
        private static Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>> sharedSpriteHandles = new Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<Sprite>>();
        // Track instance count to know when to release shared cache
        private static int instanceCount = 0;

        // Use shared denominations from ChipSpriteKeys instead of duplicating
        private readonly int[] denominations = ChipSpriteKeys.Denominations;

        private List<GameObject> activeChips = new List<GameObject>();
        private Stack<GameObject> chipPool = new Stack<GameObject>();
        private long currentAmount = 0;
        private int drawGeneration = 0;

        /// <summary>
        /// The pool is warmed with 10 inactive chip objects, so small bets need no instantiation at
        /// bet time.
        /// </summary>
        void Awake()
        {
            instanceCount++;

            // Only create default prefab if none was assigned in Inspector
            if (chipPrefab == null)
            {
                CreateDefaultChipPrefab();
            }

            // Pre-warm pool with 10 chip objects
            for (int i = 0; i < 10; i++)
            {
                CreateChipObject();
            }
        }

        /// <summary>
        /// Chips are returned to the pool before the pool is emptied. Pooled objects are children
        /// of this transform, so they are destroyed along with it.
        /// </summary>
        void OnDestroy()
        {
            // Release any sprite references from active chips
            foreach (var chip in activeChips)
            {
                if (chip != null)
                {
                    Image chipImage = chip.GetComponent<Image>();
                    if (chipImage == null) chipImage = chip.GetComponentInChildren<Image>();
                    if (chipImage != null)
                    {
                        chipImage.sprite = null;
                        chipImage.enabled = false;
                    }
                }
            }

            // Clear local references
            ClearChips();
            chipPool.Clear();

            // Only destroy prefab if it wasn't assigned from Inspector (to avoid breaking scene references)
            if (chipPrefab != null && chipPrefab.transform.parent == this.transform)
            {
                Destroy(chipPrefab);
            }

            // Release shared sprite cache when last table is destroyed
            instanceCount--;
            if (instanceCount <= 0)
            {
                foreach (var handle in sharedSpriteHandles.Values)
                {
                    if (handle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(handle);
                }
                sharedSpriteHandles.Clear();
                sharedSpriteCache.Clear();
                // Clamped back to 0 so an unmatched destroy cannot leave the count negative.
                instanceCount = 0;
            }
        }

        private void CreateDefaultChipPrefab()
        {
            chipPrefab = new GameObject("ChipPrefab");
            RectTransform rectTransform = chipPrefab.AddComponent<RectTransform>();
            // Size will be set per-chip in DisplayChips based on chip type (round vs plaque)
            rectTransform.sizeDelta = chipSize;

            Image image = chipPrefab.AddComponent<Image>();
            image.color = Color.white;  // Use full white for visibility
            image.type = Image.Type.Simple;  // Change to Simple for guaranteed visibility
            image.preserveAspect = false;  // Let chips fill their rect for better visibility

            chipPrefab.SetActive(false);
            // Kept inactive under this object, so the template never renders and is never taken
            // from the pool.
            chipPrefab.transform.SetParent(this.transform, false);
        }

        private GameObject CreateChipObject()
        {
            GameObject chipObj = Instantiate(chipPrefab, this.transform);
            chipObj.SetActive(false);
            chipPool.Push(chipObj);
            return chipObj;
        }

        private GameObject GetChipFromPool()
        {
            if (chipPool.Count == 0)
            {
                return CreateChipObject();
            }
            return chipPool.Pop();
        }

        private void ReturnChipToPool(GameObject chip)
        {
            chip.SetActive(false);
            chipPool.Push(chip);
        }

        /// <summary>
        /// Updates the chip stack display to show a total bet amount.
        /// Breaks down the amount into individual chips.
        /// </summary>
        public void UpdateChipStack(long betAmount)
        {
            ClearChips();
            // Set after ClearChips, which resets currentAmount to 0.
            currentAmount = betAmount;

            if (betAmount <= 0)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            List<int> chipValues = CalculateChipBreakdown(betAmount);
            DisplayChips(chipValues);
        }

        /// <summary>
        /// Breaks down an amount into chips, taking denominations in their listed order.
        /// Example: $200 = [100, 100], $550 = [500, 50]
        /// </summary>
        private List<int> CalculateChipBreakdown(long amount)
        {
            List<int> chips = new List<int>();
            long remaining = amount;

            // Greedy algorithm: use largest denominations first
            foreach (int denomination in denominations)
            {
                while (remaining >= denomination)
                {
                    chips.Add(denomination);
                    remaining -= denomination;
                }
            }

            // Log any remainder that no denomination covers
            if (remaining > 0)
            {
                Log.W($"[RouletteChipStackDisplay] Remainder of {remaining} when breaking down {amount}");
            }

            return chips;
        }

        /// <summary>
        /// Adds additional amount to the existing stack.
        /// </summary>
        public void AddToStack(long additionalAmount)
        {
            // The result can overflow, since this is unchecked long arithmetic.
            UpdateChipStack(currentAmount + additionalAmount);
        }

        /// <summary>
        /// Removes amount from the stack.
        /// </summary>
        public void RemoveFromStack(long amountToRemove)
        {
            // Clamped so that removing more than the stack holds empties it rather than going
            // negative.
            long newAmount = System.Math.Max(0, currentAmount - amountToRemove);
            UpdateChipStack(newAmount);
        }

        /// <summary>
        /// Gets the current bet amount displayed in this stack.
        /// </summary>
        public long GetCurrentAmount()
        {
            return currentAmount;
        }

        /// <summary>
        /// Clears all chips and returns them to the pool.
        /// </summary>
        public void ClearChips()
        {
            foreach (var chip in activeChips)
            {
                ReturnChipToPool(chip);
            }
            activeChips.Clear();
            currentAmount = 0;
            drawGeneration++;
        }

        /// <summary>
        /// Hides the stack display.
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the stack display if there are chips.
        /// </summary>
        public void Show()
        {
            if (activeChips.Count > 0)
            {
                gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Highlights the bet stack (e.g., when player wins and chips should glow).
        /// </summary>
        public void SetWinningHighlight(bool isWinning)
        {
            foreach (var chip in activeChips)
            {
                Image chipImage = chip.GetComponent<Image>();
                if (chipImage != null)
                {
                    // Normal chips: pure white
                    // Winning chips: warm yellowish tint
                    chipImage.color = isWinning ? new Color(1f, 1f, 0.7f) : Color.white;
                }
            }
        }

        /// <summary>
        /// Displays chips in vertical columns (stacked on top of each other) at table position.
        /// Starts a new column to the right once a column holds the maximum number of chips.
        /// </summary>
        private void DisplayChips(List<int> chipValues)
        {
            if (chipValues.Count == 0) return;

            int quadrant = 0;  // Horizontal spacing counter
            int chipInQuadrant = 0;  // Chip count within current vertical column

            float currentX = 0f;
            float currentY = 0f;
            int localGeneration = drawGeneration;

            foreach (int value in chipValues)
            {
                // Get sprite key for this chip value
                string addressableKey = ChipSpriteKeys.GetStackableKey(value);

                GameObject chipObj = GetChipFromPool();
                activeChips.Add(chipObj);

                // Set chip size based on type (round vs plaque/rectangular)
                RectTransform chipRT = chipObj.GetComponent<RectTransform>();
                if (chipRT != null)
                {
                    chipRT.sizeDelta = ChipSpriteKeys.IsPlaque(value) ? plaqueSize : chipSize;
                }

                // Get image component (try GetComponent first, then GetComponentInChildren)
                Image chipImage = chipObj.GetComponent<Image>();
                if (chipImage == null)
                {
                    chipImage = chipObj.GetComponentInChildren<Image>();
                }
                if (chipImage == null)
                {
                    Log.E($"[RouletteChipStackDisplay] No Image component found on chip prefab!");
                    // The chip is already added to activeChips but stays inactive, so it is
                    // returned to the pool on the next clear.
                    continue;
                }
                // Hidden until its sprite is assigned, so a pooled chip never briefly shows its
                // previous denomination.
                chipImage.sprite = null;
                chipImage.enabled = false;

                // Check if we need to start a new horizontal column
                if (chipInQuadrant >= maxChipsPerStack)
                {
                    // Move to next horizontal column
                    quadrant++;
                    chipInQuadrant = 0;

                    // Update horizontal offset for new column
                    currentX = quadrant * horizontalSpacing;
                    currentY = 0f;
                }

                RectTransform chipRTPos = chipObj.GetComponent<RectTransform>();
                if (chipRTPos != null)
                {
                    // Position chips in column with horizontal + vertical offset
                    chipRTPos.anchoredPosition = new Vector2(currentX, currentY);

                    // Ensure chip renders on top of table panel
                    chipRTPos.SetAsLastSibling();
                }

                // Update vertical offset for next chip in same column
                currentY += verticalOffset;

                // Track chip position in current column
                chipInQuadrant++;

                // Try to reuse shared cached sprite
                string cacheKey = value.ToString();
                if (sharedSpriteCache.TryGetValue(cacheKey, out Sprite cachedSprite))
                {
                    chipImage.sprite = cachedSprite;
                    // Only this branch activates the chip without setting image.enabled, and it
                    // was disabled above, so a cache hit stays invisible.
                    chipObj.SetActive(true);
                }
                else if (addressableKey != null)
                {
                    // Check if already loading or loaded to avoid duplicate dictionary overwrites
                    if (sharedSpriteHandles.ContainsKey(addressableKey))
                    {
                        // Use the existing handle directly if done, otherwise wait for it
                        var existingHandle = sharedSpriteHandles[addressableKey];
                        var localImage = chipImage;
                        var localChipObj = chipObj;
                        if (existingHandle.IsDone)
                        {
                            if (existingHandle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                            {
                                localImage.sprite = existingHandle.Result;
                                localImage.enabled = true;
                                localChipObj.SetActive(true);
                            }
                            else
                            {
                                ApplyPlaceholderColor(localImage, value);
                                localImage.enabled = true;
                                localChipObj.SetActive(true);
                            }
                        }
                        else
                        {
                            // The callback may run after this stack has been cleared or redrawn,
                            // so it only touches the chip if the draw it belongs to is current.
                            existingHandle.Completed += (op) =>
                            {
                                if (localImage != null && localChipObj != null && localGeneration == drawGeneration)
                                {
                                    localImage.sprite = op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded ? op.Result : null;
                                    if (localImage.sprite == null) ApplyPlaceholderColor(localImage, value);
                                    localImage.enabled = true;
                                    localChipObj.SetActive(true);
                                }
                            };
                        }
                    }
                    else
                    {
                        // First load for this denomination - create and store handle before using it
                        var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(addressableKey);
                        // The handle is stored before Completed is attached, so further chips of
                        // the same denomination in this same loop reuse it instead of starting
                        // another load.
                        sharedSpriteHandles[addressableKey] = handle;
                        var localImage = chipImage;
                        var localValue = value;
                        var localChipObj = chipObj;
                        var localKey = addressableKey;
                        handle.Completed += (op) =>
                        {
                            if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                            {
                                sharedSpriteCache[localKey] = op.Result;
                                if (localImage != null && localChipObj != null && localGeneration == drawGeneration)
                                {
                                    localImage.sprite = op.Result;
                                    localImage.enabled = true;
                                    localChipObj.SetActive(true);
                                }
                            }
                            else
                            {
                                Log.W($"[RouletteChipStackDisplay] Failed to load chip sprite: {localKey}");
                                if (localImage != null && localChipObj != null && localGeneration == drawGeneration)
                                {
                                    ApplyPlaceholderColor(localImage, localValue);
                                    localImage.enabled = true;
                                    localChipObj.SetActive(true);
                                }
                            }
                        };
                    }
                }
                else
                {
                    // No sprite available, use placeholder color
                    ApplyPlaceholderColor(chipImage, value);
                    chipObj.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Apply placeholder color for chip when sprite cannot be loaded
        /// </summary>
        private void ApplyPlaceholderColor(Image image, int value)
        {
            if (value >= 500)
                image.color = Color.black;
            else if (value >= 100)
                image.color = Color.green;
            else if (value >= 50)
                image.color = Color.red;
            else if (value >= 20)
                image.color = new Color(0.5f, 0f, 0.5f);  // Purple
            else
                image.color = Color.white;
        }
    }
}
