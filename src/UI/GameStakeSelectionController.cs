using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Haptics;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the pre-game stake selection screen, allowing players to choose
    /// table stakes before entering a game scene.
    /// </summary>
    public class GameStakeSelectionController : MonoBehaviour
    {
        #region Serialized Fields

        [Header("UI References")]
        [SerializeField]
        private GameObject selectionPanel;

        [SerializeField]
        private TextMeshProUGUI titleLabel;

        [SerializeField]
        private TextMeshProUGUI infoLabel;

        [SerializeField]
        private Button closeButton;

        [SerializeField]
        private TextMeshProUGUI balanceLabel;

        [Header("Add Chips Toggle")]
        [SerializeField]
        private Button addChipsButton;

        [SerializeField]
        private TextMeshProUGUI addChipsButtonLabel;

        [Header("Game Configuration")]
        [SerializeField]
        private string gameType = "Blackjack";

        [SerializeField]
        private string gameSceneName = "BlackjackScene";

        [Header("Stake Card Scroll View")]
        [SerializeField]
        private ScrollRect stakeScrollView;

        [SerializeField]
        private RectTransform scrollContent;

        [SerializeField]
        private GameObject stakeCardPrefab;

        [SerializeField]
        private Vector2 cardSize = new Vector2(190f, 260f);

        [SerializeField]
        private float cardSpacing = 16f;

        [SerializeField]
        private float endPadding = 20f;

        [Header("Package Panels")]
        [SerializeField]
        private GameObject packagePanelPrefab;

        [SerializeField]
        private Vector2 packageCardSize = new Vector2(180f, 208f);

        [SerializeField]
        private float packageCardSpacing = 16f;

        [Header("Casino Sprites")]
        [SerializeField]
        private Sprite[] casinoSprites;

        [Header("Background")]
        [Tooltip("Background blur element - clicking this will close the panel")]
        [SerializeField]
        private GameObject backgroundBlur;

        #endregion

        #region Private Fields

        private readonly List<GameObject> spawnedCards = new();

        private long playerBalance;
        private bool isShowingPackages;
        private bool isConfigured;

        // Casino sprite caching
        private Sprite turboLoungeSprite;
        private Sprite luckySaddleNeonOffSprite;
        private Sprite luckySaddleNeonOnSprite;
        private Sprite houseOfFortuneNeonOffSprite;
        private Sprite houseOfFortuneNeonOnSprite;

        // Stake data for different game types
        private int[] stakeLevels = new int[] { 100, 1000, 10000 };
        private int[] minBets = new int[] { 100, 1000, 10000 };
        private int[] maxBets = new int[] { 500, 10000, 100000 };
        private string[] tableNames = new string[] { "Turbo Lounge", "The Lucky Saddle", "House of Fortune" };

        // Poker-specific stake data
        private readonly int[] pokerSmallBlinds = new int[] { 5, 25, 50, 500 };
        private readonly int[] pokerBigBlinds = new int[] { 10, 50, 100, 1000 };
        private readonly int[] pokerMinBuyins = new int[] { 500, 2500, 5000, 50000 };
        private readonly int[] pokerMaxBuyins = new int[] { 1000, 5000, 10000, 100000 };

        // Roulette-specific stake data
        private readonly int[] rouletteMinBets = new int[] { 10, 500, 5000 };
        private readonly int[] rouletteMaxBets = new int[] { 1000, 5000, 200000 };

        // Casino descriptions
        private string[] casinoDescriptions = new string[]
        {
            "A low-rollers sanctuary. Play next to the vermin of the city, both animal and human.",
            "The oldest Casino in Paradice. Mid stakes. Mid atmosphere. Mid people. But with a cowboy theme.",
            "High stakes with a touch of cultural appropriation. A place where people wear watches and tops, usually."
        };

        // Jackpot SNG data
        private readonly string[] sngDescriptions = new string[]
        {
            "Entry-level tournament. Perfect for beginners looking to test their skills in a competitive 3-player format.",
            "Mid-tier tournament. The competition heats up as players with more experience battle for bigger prizes.",
            "High-roller tournament. Only the most confident players enter here. Winner takes all in this elite showdown."
        };

        private readonly string[] sngTableNames = new string[] { "Low Stakes", "Mid Stakes", "High Stakes" };
        private readonly int[] sngEntryFees = new int[] { 1000, 10000, 100000 };

        // Package purchase options (id, price, chips, gems, productId)
        private static readonly (int id, float price, int chips, int gems, string productId)[] DefaultPackages = new[]
        {
            (6, 99.99f, 2500000, 20000, "pack_9999"),
            (5, 49.99f, 1000000, 8000, "pack_4999"),
            (4, 19.99f, 350000, 3200, "pack_1999"),
            (3, 9.99f, 150000, 1250, "pack_999"),
            (2, 4.99f, 70000, 500, "pack_499"),
            (1, 1.99f, 25000, 200, "pack_199"),
        };

        #endregion

        #region Data Structs

        public struct StakeCardData
        {
            public int Index;
            public string Title;
            public string BlindsOrRange;
            public string BuyinInfo;
            public string Description;
            public Sprite CasinoSprite;
            public Sprite AlternateCasinoSprite;
            public Vector2 CasinoImageSize;
            public int RequiredBalance;
        }

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Show() runs on its own only when nothing called ConfigureForGame or ConfigureForSNG
        /// first. A caller that configures before Start must call Show itself, otherwise the panel
        /// stays unbuilt.
        /// </summary>
        private void Start()
        {
            if (isConfigured)
            {
                return;
            }

            // Auto-show if configured (for standalone scene usage)
            Show();
        }

        private void OnEnable()
        {
            // Subscribe to IAP events
            if (IAPManager.Instance != null)
            {
                // Listeners are attached only if the IAP manager exists when this component is
                // enabled. If it appears later, purchase results are not received until the next
                // enable.
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from IAP events
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
            }
        }

        #endregion

        #region Stake Card Management

        private void BuildStakeCards()
        {
            ClearCards();

            var cardData = CreateStakeCardData();

            for (int i = 0; i < cardData.Length; i++)
            {
                // This check sits inside the loop, so with a missing prefab nothing is spawned and
                // the content size is not updated.
                if (stakeCardPrefab == null)
                {
                    Log.E($"[GameStakeSelection] stakeCardPrefab is not assigned!");
                    return;
                }

                // Every card is parented to scrollContent. If scrollContent is null, the card is
                // created at the scene root instead.
                GameObject cardInstance = Instantiate(stakeCardPrefab, scrollContent);
                cardInstance.name = $"StakeCard_{i}_{cardData[i].Title}";

                RectTransform rectTransform = cardInstance.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    // Anchor and pivot at top-left
                    rectTransform.anchorMin = new Vector2(0f, 1f);
                    rectTransform.anchorMax = new Vector2(0f, 1f);
                    rectTransform.pivot = new Vector2(0f, 1f);

                    // Set horizontal position: start at 0, add card width + spacing for each subsequent card
                    rectTransform.sizeDelta = cardSize;
                    // Cards are laid out left to right with a fixed stride of width plus spacing.
                    // For example, card 2 sits at 2 × (190 + 16) = 412.
                    float xPos = i * (cardSize.x + cardSpacing);
                    rectTransform.anchoredPosition = new Vector2(xPos, 0f);
                }

                StakeCardController cardController = cardInstance.GetComponent<StakeCardController>();
                if (cardController != null)
                {
                    cardController.Configure(cardData[i], playerBalance);
                    cardController.OnPlayClicked.AddListener(HandleCardPlayClicked);
                }
                else
                {
                    Log.E($"[GameStakeSelection] StakeCardController not found on prefab instance {i}");
                }

                spawnedCards.Add(cardInstance);
            }


            // The content width must be recalculated on every rebuild, because stake and package
            // views use different sizes and counts.
            UpdateScrollContentSize(cardData.Length, cardSize, cardSpacing);
        }

        private void BuildPackagePanels()
        {
            ClearCards();

            if (packagePanelPrefab == null)
            {
                Log.E($"[GameStakeSelection] packagePanelPrefab is not assigned!");
                return;
            }

            // Check if IAP is available
            bool iapAvailable = IAPManager.Instance != null && IAPManager.Instance.IsInitialized;

            for (int i = 0; i < DefaultPackages.Length; i++)
            {
                var pkg = DefaultPackages[i];
                GameObject panelInstance = Instantiate(packagePanelPrefab, scrollContent);
                panelInstance.name = $"PackagePanel_{pkg.id}";

                RectTransform rectTransform = panelInstance.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    rectTransform.anchorMin = new Vector2(0f, 1f);
                    rectTransform.anchorMax = new Vector2(0f, 1f);
                    rectTransform.pivot = new Vector2(0f, 1f);
                    rectTransform.sizeDelta = packageCardSize;

                    float xPos = i * (packageCardSize.x + packageCardSpacing);
                    // Negative Y offset pushes cards down from top for natural spacing
                    rectTransform.anchoredPosition = new Vector2(xPos, -32f);
                }

                PackagePanelController packageController = panelInstance.GetComponent<PackagePanelController>();
                if (packageController != null)
                {
                    // Get localized price from IAP if available
                    string localizedPrice = null;
                    if (iapAvailable)
                    {
                        localizedPrice = IAPManager.Instance.GetLocalizedPrice(pkg.productId);
                        // "---" is treated as no price, so Setup gets null instead of a
                        // placeholder string.
                        if (localizedPrice == "---") localizedPrice = null;
                    }

                    packageController.Setup(pkg.id, pkg.price, pkg.chips, pkg.gems, pkg.productId, localizedPrice);
                    packageController.OnPackageBoughtTemp.AddListener(HandlePackagePurchase);
                }

                spawnedCards.Add(panelInstance);
            }

            UpdateScrollContentSize(DefaultPackages.Length, packageCardSize, packageCardSpacing);

            // Reset scroll position to the left for package view
            if (stakeScrollView != null)
            {
                // Package view always starts at the left edge. Stake view instead restores the
                // last played card through ScrollToLastPlayed.
                stakeScrollView.horizontalNormalizedPosition = 0f;
            }
        }

        private StakeCardData[] CreateStakeCardData()
        {
            // Determine which stake levels to use based on game type
            if (gameType == "Poker")
            {
                return CreatePokerCards();
            }
            else if (gameType == "Roulette")
            {
                return CreateRouletteCards();
            }
            else if (gameType == "Jackpot SNG")
            {
                return CreateSNGCards();
            }
            else
            {
                // Blackjack and others use the original stake levels
                return CreateBlackjackCards();
            }
        }

        private StakeCardData[] CreateBlackjackCards()
        {
            StakeCardData[] data = new StakeCardData[stakeLevels.Length];

            for (int i = 0; i < stakeLevels.Length; i++)
            {
                data[i] = new StakeCardData
                {
                    Index = i,
                    Title = tableNames[i],
                    BlindsOrRange = $"{UtilitiesManager.FormatNumber(minBets[i])} - {UtilitiesManager.FormatNumber(maxBets[i])} Bet Range",
                    BuyinInfo = $"Min Balance: {UtilitiesManager.FormatNumber(GetRequiredBalance(i))}",
                    Description = casinoDescriptions[i],
                    CasinoSprite = GetCasinoSprite(i),
                    AlternateCasinoSprite = GetAlternateCasinoSprite(i),
                    CasinoImageSize = GetCasinoImageSize(i),
                    RequiredBalance = GetRequiredBalance(i)
                };
            }

            return data;
        }

        private StakeCardData[] CreatePokerCards()
        {
            // Poker builds four cards, and each card reads tableNames[i] and casinoDescriptions[i]
            // up to index 3. Those arrays hold four entries only after ApplyGameSpecificOverrides
            // has run for "Poker", so ConfigureForGame("Poker", ...) must come before this method.
            StakeCardData[] data = new StakeCardData[pokerSmallBlinds.Length]; // 4 cards for poker

            for (int i = 0; i < pokerSmallBlinds.Length; i++)
            {
                data[i] = new StakeCardData
                {
                    Index = i,
                    Title = tableNames[i],
                    BlindsOrRange = $"{UtilitiesManager.FormatNumber(pokerSmallBlinds[i])}/{UtilitiesManager.FormatNumber(pokerBigBlinds[i])} Blinds",
                    BuyinInfo = $"{UtilitiesManager.FormatNumber(pokerMinBuyins[i])} - {UtilitiesManager.FormatNumber(pokerMaxBuyins[i])} Buy-in",
                    Description = casinoDescriptions[i],
                    CasinoSprite = GetCasinoSprite(i),
                    AlternateCasinoSprite = GetAlternateCasinoSprite(i),
                    CasinoImageSize = GetCasinoImageSize(i),
                    RequiredBalance = GetRequiredBalance(i)
                };
            }

            return data;
        }

        private StakeCardData[] CreateRouletteCards()
        {
            StakeCardData[] data = new StakeCardData[rouletteMinBets.Length]; // 3 cards for roulette

            for (int i = 0; i < rouletteMinBets.Length; i++)
            {
                data[i] = new StakeCardData
                {
                    Index = i,
                    Title = tableNames[i],
                    BlindsOrRange = $"{UtilitiesManager.FormatNumber(rouletteMinBets[i])} - {UtilitiesManager.FormatNumber(rouletteMaxBets[i])} Bet Range",
                    BuyinInfo = $"Min Balance: {UtilitiesManager.FormatNumber(GetRequiredBalance(i))}",
                    Description = casinoDescriptions[i],
                    CasinoSprite = GetCasinoSprite(i),
                    AlternateCasinoSprite = GetAlternateCasinoSprite(i),
                    CasinoImageSize = GetCasinoImageSize(i),
                    RequiredBalance = GetRequiredBalance(i)
                };
            }

            return data;
        }

        private StakeCardData[] CreateSNGCards()
        {
            StakeCardData[] data = new StakeCardData[sngEntryFees.Length]; // 3 cards for SNG

            for (int i = 0; i < sngEntryFees.Length; i++)
            {
                data[i] = new StakeCardData
                {
                    Index = i,
                    Title = sngTableNames[i],
                    BlindsOrRange = $"{UtilitiesManager.FormatNumber(sngEntryFees[i])} Chips Entry",
                    BuyinInfo = $"3-Player Tournament • Winner Takes All",
                    Description = sngDescriptions[i],
                    CasinoSprite = GetCasinoSprite(i),
                    AlternateCasinoSprite = GetAlternateCasinoSprite(i),
                    CasinoImageSize = GetCasinoImageSize(i),
                    RequiredBalance = sngEntryFees[i]
                };
            }

            return data;
        }

        // Load casino sprites from Resources
        private void LoadCasinoSprites()
        {
            // Lazy load casino sprites
            if (turboLoungeSprite == null)
            {
                turboLoungeSprite = Resources.Load<Sprite>("Assets by Pages/StakeSelection/turbo_lounge_building");
            }
            if (luckySaddleNeonOffSprite == null)
            {
                luckySaddleNeonOffSprite = Resources.Load<Sprite>("Assets by Pages/StakeSelection/choosestakes_the-lucky-saddle_casino-cowboy-off_456x420");
            }
            if (luckySaddleNeonOnSprite == null)
            {
                luckySaddleNeonOnSprite = Resources.Load<Sprite>("Assets by Pages/StakeSelection/choosestakes_the-lucky-saddle_casino-bluelights1_456x420");
            }
            if (houseOfFortuneNeonOffSprite == null)
            {
                houseOfFortuneNeonOffSprite = Resources.Load<Sprite>("Assets by Pages/StakeSelection/HouseofFortune_neonoff");
            }
            if (houseOfFortuneNeonOnSprite == null)
            {
                houseOfFortuneNeonOnSprite = Resources.Load<Sprite>("Assets by Pages/StakeSelection/HouseofFortune_neonon");
            }
        }

        /// <summary>
        /// The sprite is chosen by table name, not by index. Serialized sprites are used only when
        /// the named sprite failed to load or the name has no match.
        /// </summary>
        private Sprite GetCasinoSprite(int index)
        {
            // Return casino-specific sprites
            string tableName = GetTableNameForIndex(index);

            if (tableName == "Turbo Lounge" && turboLoungeSprite != null)
            {
                return turboLoungeSprite;
            }
            if (tableName == "The Lucky Saddle" && luckySaddleNeonOffSprite != null)
            {
                return luckySaddleNeonOffSprite;
            }
            if (tableName == "House of Fortune" && houseOfFortuneNeonOffSprite != null)
            {
                return houseOfFortuneNeonOffSprite;
            }

            // Fallback to serialized sprites if assigned
            if (casinoSprites != null && index >= 0 && index < casinoSprites.Length)
            {
                return casinoSprites[index];
            }

            return null;
        }

        // Get alternate sprite for hover state (used for casinos with neon variants)
        private Sprite GetAlternateCasinoSprite(int index)
        {
            string tableName = GetTableNameForIndex(index);

            // Return alternate neon sprites for hover state
            if (tableName == "The Lucky Saddle" && luckySaddleNeonOnSprite != null)
            {
                return luckySaddleNeonOnSprite;
            }
            if (tableName == "House of Fortune" && houseOfFortuneNeonOnSprite != null)
            {
                return houseOfFortuneNeonOnSprite;
            }

            return null;
        }

        /// <summary>
        /// Any name that is not matched, including the empty name returned for an out-of-range
        /// index, gets the Turbo Lounge size.
        /// </summary>
        private Vector2 GetCasinoImageSize(int index)
        {
            string tableName = GetTableNameForIndex(index);

            // Sizes designed to fit building images within the card bounds
            if (tableName == "The Lucky Saddle")
            {
                return new Vector2(228, 210);
            }
            else if (tableName == "House of Fortune")
            {
                return new Vector2(228, 217);
            }

            return new Vector2(155, 159); // Default size for Turbo Lounge (scaled 2/3 from 233x239)
        }

        /// <summary>
        /// Returns an empty string when the index is out of range, so the name-based lookups fall
        /// through to their defaults.
        /// </summary>
        private string GetTableNameForIndex(int index)
        {
            if (index >= 0 && index < tableNames.Length)
            {
                return tableNames[index];
            }
            return "";
        }

        private void UpdateScrollContentSize(int cardCount, Vector2 size, float spacing)
        {
            if (scrollContent == null)
            {
                return;
            }

            // Calculate total width needed: (number of cards × card width) + ((number of cards - 1) × spacing) + (end padding)
            // End padding ensures the last card is fully visible with padding to prevent cropping when scrolled to the right
            float totalWidth = (cardCount * size.x) + ((cardCount - 1) * spacing) + endPadding;

            // Set the scroll content size to accommodate all cards horizontally
            // Anchor to left edge and height should match viewport to allow horizontal scrolling
            scrollContent.anchorMin = new Vector2(0f, 1f);
            scrollContent.anchorMax = new Vector2(0f, 1f);
            scrollContent.pivot = new Vector2(0f, 1f);
            scrollContent.sizeDelta = new Vector2(totalWidth, size.y);
        }

        private void ClearCards()
        {
            // The null check skips cards Unity has already destroyed. The list is cleared right
            // away even though Destroy only takes effect at the end of the frame.
            foreach (GameObject card in spawnedCards)
            {
                if (card != null)
                {
                    Destroy(card);
                }
            }
            spawnedCards.Clear();
        }

        private void ScrollToLastPlayed()
        {
            // With zero or one card there is nothing to scroll, and this guard also avoids
            // dividing by zero below.
            if (stakeScrollView == null || spawnedCards.Count <= 1)
            {
                return;
            }

            // Load the last played stake index from PlayerPrefs
            int lastPlayedIndex = PlayerPrefs.GetInt($"{gameType}_LastPlayedStake", 0);

            // Calculate the horizontal position to scroll to the last played card
            int cardCount = spawnedCards.Count;

            // Ensure the index is valid
            if (lastPlayedIndex < 0 || lastPlayedIndex >= cardCount)
            {
                lastPlayedIndex = 0;
            }

            // Calculate the normalized position (0 to 1) for horizontal scrolling
            if (cardCount > 1)
            {
                // Maps the card index onto the 0–1 scroll range. For example, index 2 of 4 cards
                // gives 2 / 3 ≈ 0.667. A stale saved index outside the current card count was
                // already reset to 0 above.
                float normalizedPosition = (float)lastPlayedIndex / (cardCount - 1);
                stakeScrollView.horizontalNormalizedPosition = Mathf.Clamp01(normalizedPosition);
            }
        }

        #endregion

        #region UI Actions

        private void ToggleView()
        {
            if (Application.isPlaying && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk");
            }

            // The flag flips before rebuilding, so it always describes the view that is currently
            // shown.
            isShowingPackages = !isShowingPackages;

            if (isShowingPackages)
            {
                BuildPackagePanels();
                if (titleLabel != null)
                {
                    titleLabel.text = "Chip Packages";
                }
                if (infoLabel != null)
                {
                    infoLabel.text = "Top up your balance";
                }
                if (addChipsButtonLabel != null)
                {
                    addChipsButtonLabel.text = "GAMES";
                }
            }
            else
            {
                // Refresh current balance before showing games
                if (PlayerDataManager.Instance != null)
                {
                    // The balance is read again before the stake cards are rebuilt, so each card's
                    // affordability reflects purchases made in the package view.
                    playerBalance = PlayerDataManager.Instance.GetBalance();
                    UpdateBalanceDisplay();
                }

                if (titleLabel != null)
                {
                    titleLabel.text = GetDisplayTitle();
                }

                // The cards must be built before scrolling, because ScrollToLastPlayed counts
                // spawnedCards.
                BuildStakeCards();
                ScrollToLastPlayed();

                if (infoLabel != null)
                {
                    infoLabel.text = "Choose Your Stakes";
                }
                if (addChipsButtonLabel != null)
                {
                    addChipsButtonLabel.text = "ADD CHIPS";
                }
            }
        }

        private void HandlePackagePurchase(int packageId, long chips, long gems)
        {
            // Get the productId for this package
            string productId = null;
            // If no package has this id, productId stays null. Analytics then records
            // "package_{id}" with price 0, and the purchase goes to the branch below that
            // re-enables the buttons.
            foreach (var pkg in DefaultPackages)
            {
                if (pkg.id == packageId)
                {
                    productId = pkg.productId;
                    break;
                }
            }

            // Track purchase initiated at view level
            float price = 0f;
            foreach (var pkg in DefaultPackages)
            {
                if (pkg.id == packageId)
                {
                    price = pkg.price;
                    break;
                }
            }
            AmplitudeManager.Instance?.TrackPurchaseInitiated(productId ?? $"package_{packageId}", price, "StakeSelection");

            if (IAPManager.Instance != null && !string.IsNullOrEmpty(productId))
            {
                // Use the real IAP purchase flow
                IAPManager.Instance.PurchaseProduct(productId, null, "stake_selection");
            }
            else
            {
                // Fallback: IAP not available, purchase cannot proceed
                Log.W($"[GameStakeSelection] IAP not available, purchase cannot proceed");

                // Re-enable buttons on all package panels
                foreach (var card in spawnedCards)
                {
                    var panel = card?.GetComponent<PackagePanelController>();
                    panel?.SetButtonEnabled(true);
                }
            }
        }

        /// <summary>
        /// Handle successful IAP purchase - update balance and refresh UI.
        /// </summary>
        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // The balance comes from the purchase result rather than being re-read. Stake cards
            // already shown keep the affordability they were configured with until the next
            // rebuild.
            playerBalance = newBalance;
            UpdateBalanceDisplay();

            // Play success sounds
            AudioManager.Instance?.PlaySFX("chip-handling-medium1");
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            // Re-enable buy buttons on all panels
            foreach (var card in spawnedCards)
            {
                var panel = card?.GetComponent<PackagePanelController>();
                panel?.SetButtonEnabled(true);
            }
        }

        /// <summary>
        /// Handle failed IAP purchase.
        /// </summary>
        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            Log.W($"[GameStakeSelection] IAP purchase failed: {productId} - {reason}");

            // Cancellations skip the error haptic, but the buttons are still re-enabled below.
            if (!reason.Contains("UserCancelled") && !reason.Contains("Cancelled"))
            {
                HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);
            }

            // Re-enable buy buttons on all panels
            foreach (var card in spawnedCards)
            {
                var panel = card?.GetComponent<PackagePanelController>();
                panel?.SetButtonEnabled(true);
            }
        }

        /// <summary>
        /// SNG uses its own play path with its own PlayerPrefs key and scene name. Every other game
        /// type shares OnPlayButtonClicked.
        /// </summary>
        private void HandleCardPlayClicked(int stakeIndex)
        {
            // Check if this is SNG mode
            if (gameType == "Jackpot SNG")
            {
                OnSNGPlayButtonClicked(stakeIndex);
            }
            else
            {
                OnPlayButtonClicked(stakeIndex);
            }
        }

        private void OnPlayButtonClicked(int tableId)
        {
            // Check if player has enough balance for selected stake
            int requiredBalance = GetRequiredBalance(tableId);
            // The balance is compared against the same threshold the card displayed. If it is
            // short, nothing is saved and no scene loads.
            if (playerBalance < requiredBalance)
            {
                Log.W($"[GameStakeSelection] Insufficient balance. Required: {requiredBalance}, Current: {playerBalance}");
                return;
            }

            // Play UI button click sound effect
            if (Application.isPlaying && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk");
            }

            // Store the selected table ID in PlayerPrefs so the game scene can access it
            PlayerPrefs.SetInt($"{gameType}_SelectedTableId", tableId);

            // Store the last played stake for scrolling position next time
            PlayerPrefs.SetInt($"{gameType}_LastPlayedStake", tableId);

            // Saved before the scene change so both keys persist even if the app is closed during
            // loading.
            PlayerPrefs.Save();

            // Track stake selection
            string gameTypeForAnalytics = ConvertGameTypeToAnalytics(gameType);
            string stakeLevel = ConvertIndexToStakeLevel(tableId);
            int minBetOrBuyIn = GetMinBetOrBuyIn(tableId);
            // Non-SNG games report their minimum bet or buy-in and 0 as the entry fee, while SNG
            // reports the reverse.
            AmplitudeManager.Instance?.TrackStakeSelected(gameTypeForAnalytics, stakeLevel, minBetOrBuyIn, 0);

            // Destroy this GameObject first to remove it from the hierarchy
            // This prevents it from being carried over by DontDestroyOnLoad objects
            Destroy(gameObject);

            // Use SceneTransitionManager to load the game scene (synchronous)
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene(gameSceneName, false);
            }
            else
            {
                // Fallback to standard scene loading
                SceneManager.LoadScene(gameSceneName);
            }
        }

        private void OnSNGPlayButtonClicked(int stakeIndex)
        {
            // Check if player has enough balance for selected entry fee
            int entryFee = sngEntryFees[stakeIndex];
            if (playerBalance < entryFee)
            {
                Log.W($"[GameStakeSelection] Insufficient balance for SNG. Required: {entryFee}, Current: {playerBalance}");
                return;
            }

            // Play UI button click sound effect
            if (Application.isPlaying && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk");
            }

            // Store the selected SNG info in PlayerPrefs so SNG scene can access it
            PlayerPrefs.SetInt("SNG_SelectedEntryFee", stakeIndex);

            // Store the last played stake for scrolling position next time
            PlayerPrefs.SetInt($"{gameType}_LastPlayedStake", stakeIndex);

            PlayerPrefs.Save();

            // Track stake selection for SNG
            string sngStakeLevel = ConvertIndexToStakeLevel(stakeIndex);
            AmplitudeManager.Instance?.TrackStakeSelected("jackpot_sng", sngStakeLevel, 0, entryFee);

            // Destroy this GameObject first
            Destroy(gameObject);

            // Load the SNG scene using SceneTransitionManager
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("SNGScene", false);
            }
            else
            {
                SceneManager.LoadScene("SNGScene");
            }
        }

        /// <summary>
        /// Only poker changes these arrays. Index 1 and index 2 both use The Lucky Saddle, so the
        /// sprite, size and description lookups by name give both cards the same art and text.
        /// </summary>
        private void ApplyGameSpecificOverrides()
        {
            // Apply game-specific configuration that may override serialized values
            if (gameType == "Poker")
            {
                // Override the serialized arrays with poker-specific values
                tableNames = new string[] { "Turbo Lounge", "The Lucky Saddle", "The Lucky Saddle", "House of Fortune" };
                casinoDescriptions = new string[]
                {
                    "A low-rollers sanctuary. Play next to the vermin of the city, both animal and human.",
                    "The oldest Casino in Paradice. Mid stakes. Mid atmosphere. Mid people. But with a cowboy theme.",
                    "The oldest Casino in Paradice. Mid stakes. Mid atmosphere. Mid people. But with a cowboy theme.",
                    "High stakes with a touch of cultural appropriation. A place where people wear watches and tops, usually."
                };
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Configures the stake selection controller for a specific game type.
        /// Call this before Show() when using standalone scene mode.
        /// </summary>
        /// <param name="newGameType">Game type identifier (Blackjack, Poker, Roulette, Jackpot SNG)</param>
        /// <param name="newSceneName">Name of the game scene to load when play is clicked</param>
        public void ConfigureForGame(string newGameType, string newSceneName)
        {
            isConfigured = true;
            gameType = newGameType;
            gameSceneName = newSceneName;

            // Apply game-specific configuration overrides for stake data
            ApplyGameSpecificOverrides();
        }

        /// <summary>
        /// Configures stake selection specifically for SNG mode with Low/Mid/High entry fees.
        /// </summary>
        public void ConfigureForSNG()
        {
            isConfigured = true;
            gameType = "Jackpot SNG";
            gameSceneName = "SNGScene";

            // SNG doesn't use the stakeLevels/minBets/maxBets arrays (uses sngEntryFees instead)
            // but we override them with the entry fees to keep them consistent
            stakeLevels = new int[] { 1000, 10000, 100000 }; // Match entry fees
            minBets = new int[] { 1000, 10000, 100000 };
            maxBets = new int[] { 1000, 10000, 100000 };
        }

        /// <summary>
        /// Can be called repeatedly. It rereads the balance, rebuilds the cards, and always returns
        /// to the stake view regardless of the previous toggle state.
        /// </summary>
        public void Show()
        {
            // Load casino sprites
            LoadCasinoSprites();

            // Update balance from PlayerDataManager
            if (PlayerDataManager.Instance != null)
            {
                playerBalance = PlayerDataManager.Instance.GetBalance();
                UpdateBalanceDisplay();
            }

            // Update UI based on selected game
            if (titleLabel != null)
            {
                titleLabel.text = GetDisplayTitle();
            }

            if (infoLabel != null)
            {
                infoLabel.text = "Choose Your Stakes";
            }

            // Wire up buttons
            if (closeButton != null)
            {
                // Removing before adding keeps each button bound to one handler when Show is
                // called more than once.
                closeButton.onClick.RemoveListener(Close);
                closeButton.onClick.AddListener(Close);
            }

            if (addChipsButton != null)
            {
                addChipsButton.onClick.RemoveListener(ToggleView);
                addChipsButton.onClick.AddListener(ToggleView);
            }

            if (addChipsButtonLabel != null)
            {
                addChipsButtonLabel.text = "ADD CHIPS";
            }

            // Show stake cards view
            isShowingPackages = false;

            // Setup background blur to close when clicked
            SetupBackgroundBlurClose();

            // Build stake cards instead of nested blackjack UI
            BuildStakeCards();

            // Scroll to the horizontal position of the last played stake card
            ScrollToLastPlayed();

            // Show the main panel
            if (selectionPanel != null)
            {
                selectionPanel.SetActive(true);
            }
        }

        public void Hide()
        {
            if (selectionPanel != null)
            {
                selectionPanel.SetActive(false);
            }
        }

        public void Close()
        {
            // Play close sound
            if (Application.isPlaying && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk");
            }

            // Hide the panel
            if (selectionPanel != null)
            {
                selectionPanel.SetActive(false);
            }

            // If standalone mode, destroy this GameObject to return to home
            // Only destroy if we're at root level (no parent) or directly under the Canvas
            if (transform.parent == null || transform.parent.name == "Canvas")
            {
                Destroy(gameObject);
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// The title is chosen from the scene name first. Unknown scenes show the raw gameType.
        /// </summary>
        private string GetDisplayTitle()
        {
            // Display the game scene name as the stake selection title
            switch (gameSceneName)
            {
                case "PokerScene":
                    return "NL Hold'em";
                case "SNGScene":
                    return "Jackpot SNG";
                case "BlackjackScene":
                    return "Blackjack";
                case "RouletteScene":
                    return "Roulette";
                case "PlinkoScene":
                    return "Plinko";
                case "PowerPumpScene":
                    return "Power Pump";
                default:
                    return gameType;
            }
        }

        /// <summary>
        /// Picks the affordability threshold per game type. The index must be valid for that game's
        /// array, or an index exception is thrown. Examples: poker index 2 gives big blind 100 ×
        /// 100 = 10000; roulette index 1 gives 500 × 10 = 5000; blackjack index 1 gives 1000 × 10 =
        /// 10000.
        /// </summary>
        private int GetRequiredBalance(int tableId)
        {
            // For Poker, use big blind * 100 buy-ins
            if (gameType == "Poker")
            {
                return pokerBigBlinds[tableId] * 100;
            }
            // For SNG, use entry fee
            if (gameType == "Jackpot SNG")
            {
                return sngEntryFees[tableId];
            }
            // For Roulette, use min bet * 10
            if (gameType == "Roulette")
            {
                return rouletteMinBets[tableId] * 10;
            }
            // For blackjack, use min bet * 10
            return minBets[tableId] * 10;
        }

        private void UpdateBalanceDisplay()
        {
            if (balanceLabel != null)
            {
                balanceLabel.text = $"{UtilitiesManager.FormatNumber(playerBalance)}";
            }
        }

        /// <summary>
        /// The overlay is reused if it is already present, so repeated Show calls do not stack
        /// components. Its target is always this controller's object.
        /// </summary>
        private void SetupBackgroundBlurClose()
        {
            if (backgroundBlur == null)
            {
                return;
            }

            // Add or get the ClickToCloseOverlay component
            ClickToCloseOverlay clickHandler = backgroundBlur.GetComponent<ClickToCloseOverlay>();
            if (clickHandler == null)
            {
                clickHandler = backgroundBlur.AddComponent<ClickToCloseOverlay>();
            }

            // Set the target to close - this GameObject
            clickHandler.SetTarget(gameObject);
        }

        /// <summary>
        /// Unknown types are reported as lower-case versions of the game type.
        /// </summary>
        private string ConvertGameTypeToAnalytics(string type)
        {
            switch (type)
            {
                case "Poker":
                    return "poker_cash";
                case "Blackjack":
                    return "blackjack";
                case "Roulette":
                    return "roulette";
                case "Jackpot SNG":
                    return "jackpot_sng";
                default:
                    return type.ToLower();
            }
        }

        /// <summary>
        /// Poker has four tiers, so index 1 is reported as "bridge" between low and mid.
        /// Out-of-range indices report "low".
        /// </summary>
        private string ConvertIndexToStakeLevel(int index)
        {
            if (gameType == "Poker")
            {
                switch (index)
                {
                    case 0: // Turbo Lounge (5/10)
                        return "low";
                    case 1: // The Lucky Saddle (25/50)
                        return "bridge";
                    case 2: // The Lucky Saddle (50/100)
                        return "mid";
                    case 3: // House of Fortune (500/1000)
                        return "high";
                    default:
                        return "low";
                }
            }
            else
            {
                switch (index)
                {
                    case 0: // Turbo Lounge
                        return "low";
                    case 1: // The Lucky Saddle
                        return "mid";
                    case 2: // House of Fortune
                        return "high";
                    default:
                        return "low";
                }
            }
        }

        /// <summary>
        /// SNG falls through to minBets. After ConfigureForSNG, that array holds the entry fees.
        /// </summary>
        private int GetMinBetOrBuyIn(int tableId)
        {
            if (gameType == "Poker")
            {
                return pokerMinBuyins[tableId];
            }
            else if (gameType == "Roulette")
            {
                return rouletteMinBets[tableId];
            }
            return minBets[tableId];
        }

        /// <summary>
        /// Releases spawned cards and button listeners so nothing keeps calling into a destroyed
        /// controller.
        /// </summary>
        private void OnDestroy()
        {
            ClearCards();

            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
            }

            if (addChipsButton != null)
            {
                addChipsButton.onClick.RemoveAllListeners();
            }
        }

        #endregion
    }
}
