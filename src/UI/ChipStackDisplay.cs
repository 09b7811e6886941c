using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Shows an amount (a seat's bet, a pot, a side pot, a blackjack hand's bet) as stacked chip
    /// images, e.g. 350 shows 200, 100 and 50 chips. Chips stack upwards in columns of
    /// maxChipsPerStack; further chips start a new column to the right.
    /// Same layout and sprite loading as RouletteChipStackDisplay.
    /// </summary>
    public class ChipStackDisplay : MonoBehaviour
    {
        [Header("Chip Configuration")]
        [SerializeField] private Vector2 chipSize = new Vector2(26f, 26f);
        [SerializeField] private Vector2 plaqueSize = new Vector2(34f, 22f);
        [SerializeField] private float verticalOffset = 4f;
        [SerializeField] private float horizontalSpacing = 45f;
        [SerializeField] private int maxChipsPerStack = 5;
        [Header("Chip Prefab")]
        [SerializeField] private GameObject chipPrefab;

        // Sprites and handles are shared by every stack and released when the last one goes.
        private static readonly Dictionary<string, Sprite> sharedSpriteCache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, AsyncOperationHandle<Sprite>> sharedSpriteHandles = new Dictionary<string, AsyncOperationHandle<Sprite>>();
        private static int instanceCount = 0;

        private readonly List<GameObject> activeChips = new List<GameObject>();
        // Sprite key of each active chip, parallel to activeChips.
        private readonly List<string> activeChipKeys = new List<string>();
        private readonly Stack<GameObject> chipPool = new Stack<GameObject>();

        private void Awake()
        {
            instanceCount++;

            if (chipPrefab == null)
            {
                CreateDefaultChipPrefab();
            }

            // Warm the pool so small stacks need no instantiation at bet time.
            for (int i = 0; i < 10; i++)
            {
                chipPool.Push(CreateChipObject());
            }
        }

        private void OnDestroy()
        {
            ClearChips();
            chipPool.Clear();

            instanceCount--;
            if (instanceCount <= 0)
            {
                foreach (var handle in sharedSpriteHandles.Values)
                {
                    if (handle.IsValid()) Addressables.Release(handle);
                }
                sharedSpriteHandles.Clear();
                sharedSpriteCache.Clear();
                instanceCount = 0;
            }
        }

        /// <summary>
        /// Replaces the stack with the chips for amount. Zero or less hides the stack.
        /// </summary>
        public void UpdateChipStack(long amount)
        {
            ClearChips();

            if (amount <= 0)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            DisplayChips(CalculateChipBreakdown(amount));
        }

        /// <summary>
        /// Returns every chip to the pool.
        /// </summary>
        public void ClearChips()
        {
            foreach (var chip in activeChips)
            {
                if (chip == null) continue;
                chip.SetActive(false);
                chipPool.Push(chip);
            }
            activeChips.Clear();
            activeChipKeys.Clear();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public int GetActiveChipCount()
        {
            return activeChips.Count;
        }

        /// <summary>
        /// Takes the chip sizes, spacing, column height and rect layout of another stack, so a
        /// stack made at runtime looks like the one it stands in for.
        /// </summary>
        public void CopyLayoutFrom(ChipStackDisplay source)
        {
            if (source == null) return;

            chipSize = source.chipSize;
            plaqueSize = source.plaqueSize;
            verticalOffset = source.verticalOffset;
            horizontalSpacing = source.horizontalSpacing;
            maxChipsPerStack = source.maxChipsPerStack;

            RectTransform rect = GetComponent<RectTransform>();
            RectTransform sourceRect = source.GetComponent<RectTransform>();
            if (rect != null && sourceRect != null)
            {
                rect.anchorMin = sourceRect.anchorMin;
                rect.anchorMax = sourceRect.anchorMax;
                rect.pivot = sourceRect.pivot;
                rect.sizeDelta = sourceRect.sizeDelta;
                rect.localScale = sourceRect.localScale;
            }
        }

        private void CreateDefaultChipPrefab()
        {
            chipPrefab = new GameObject("ChipPrefab");
            RectTransform rectTransform = chipPrefab.AddComponent<RectTransform>();
            rectTransform.sizeDelta = chipSize;

            Image image = chipPrefab.AddComponent<Image>();
            image.color = Color.white;
            image.type = Image.Type.Simple;
            image.preserveAspect = false;

            // Kept inactive under this object, so the template never renders.
            chipPrefab.SetActive(false);
            chipPrefab.transform.SetParent(transform, false);
        }

        private GameObject CreateChipObject()
        {
            GameObject chipObj = Instantiate(chipPrefab, transform);
            chipObj.SetActive(false);
            return chipObj;
        }

        /// <summary>
        /// Greedy breakdown over the shared denominations, largest first.
        /// </summary>
        private List<int> CalculateChipBreakdown(long amount)
        {
            List<int> chips = new List<int>();
            long remaining = amount;

            foreach (int denomination in ChipSpriteKeys.Denominations)
            {
                while (remaining >= denomination)
                {
                    chips.Add(denomination);
                    remaining -= denomination;
                }
            }

            if (remaining > 0)
            {
                Log.W($"[ChipStackDisplay] Remainder of {remaining} when breaking down {amount}");
            }

            return chips;
        }

        private void DisplayChips(List<int> chipValues)
        {
            int column = 0;
            int chipInColumn = 0;
            float currentY = 0f;
            // Keys still to load, with their value. Loads start after every chip is placed, and
            // one callback per key fills in every chip showing that key.
            Dictionary<string, int> keysToLoad = new Dictionary<string, int>();

            foreach (int value in chipValues)
            {
                if (chipInColumn >= maxChipsPerStack)
                {
                    column++;
                    chipInColumn = 0;
                    currentY = 0f;
                }

                GameObject chipObj = chipPool.Count > 0 ? chipPool.Pop() : CreateChipObject();
                string key = ChipSpriteKeys.GetStackableKey(value);
                activeChips.Add(chipObj);
                activeChipKeys.Add(key);

                RectTransform chipRT = chipObj.GetComponent<RectTransform>();
                if (chipRT != null)
                {
                    chipRT.sizeDelta = ChipSpriteKeys.IsPlaque(value) ? plaqueSize : chipSize;
                    chipRT.anchoredPosition = new Vector2(column * horizontalSpacing, currentY);
                    // Later chips draw on top of earlier ones.
                    chipRT.SetAsLastSibling();
                }

                currentY += verticalOffset;
                chipInColumn++;

                Image chipImage = GetChipImage(chipObj);
                if (chipImage == null)
                {
                    Log.E("[ChipStackDisplay] No Image component found on chip prefab!");
                    continue;
                }

                chipImage.color = Color.white;
                if (sharedSpriteCache.TryGetValue(key, out Sprite cached))
                {
                    chipImage.sprite = cached;
                    chipImage.enabled = true;
                }
                else
                {
                    // Hidden until its sprite arrives, so a pooled chip never shows its previous
                    // denomination.
                    chipImage.sprite = null;
                    chipImage.enabled = false;
                    keysToLoad[key] = value;
                }
                chipObj.SetActive(true);
            }

            foreach (var pair in keysToLoad)
            {
                LoadSprite(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Starts one shared load per key; when it finishes, this stack fills in the chips that
        /// still show that key.
        /// </summary>
        private void LoadSprite(string key, int value)
        {
            if (!sharedSpriteHandles.TryGetValue(key, out var handle))
            {
                handle = Addressables.LoadAssetAsync<Sprite>(key);
                sharedSpriteHandles[key] = handle;
                handle.Completed += op =>
                {
                    if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                    {
                        sharedSpriteCache[key] = op.Result;
                    }
                    else
                    {
                        Log.W($"[ChipStackDisplay] Failed to load chip sprite: {key}");
                    }
                };
            }

            handle.Completed += op =>
            {
                // The stack may have been destroyed, or its chips redrawn, while loading.
                if (this == null) return;
                Sprite sprite = op.Status == AsyncOperationStatus.Succeeded ? op.Result : null;
                for (int i = 0; i < activeChips.Count; i++)
                {
                    if (activeChipKeys[i] != key) continue;
                    Image chipImage = GetChipImage(activeChips[i]);
                    if (chipImage == null || chipImage.enabled) continue;
                    chipImage.sprite = sprite;
                    if (sprite == null) ApplyPlaceholderColor(chipImage, value);
                    chipImage.enabled = true;
                }
            };
        }

        private static Image GetChipImage(GameObject chipObj)
        {
            Image chipImage = chipObj.GetComponent<Image>();
            if (chipImage == null) chipImage = chipObj.GetComponentInChildren<Image>();
            return chipImage;
        }

        /// <summary>
        /// Colour by value for a chip whose sprite could not be loaded.
        /// </summary>
        private static void ApplyPlaceholderColor(Image image, int value)
        {
            if (value >= 500)
                image.color = Color.black;
            else if (value >= 100)
                image.color = Color.green;
            else if (value >= 50)
                image.color = Color.red;
            else if (value >= 20)
                image.color = new Color(0.5f, 0f, 0.5f);
            else
                image.color = Color.white;
        }
    }
}
