/*
 * Runs the pack-opening popup. RevealRewards loads the pack art for the pack type, starts a
 * spin-pool request and begins PlayRevealAnimation. That coroutine plays the closed-pack bounce
 * and shake, slides the opened layers away, creates face-down cards sorted by rarity and reveals
 * them one at a time, with a rarity-filtered spin or a plain fade. Per-card Keep/Trade callbacks
 * and the Keep All/Trade All buttons update local inventory and gems and count processed cards.
 * When the count reaches the reward total, CloseAndEmitCompleted syncs the avatar to the server if
 * anything was added, hides the popup, raises OnRevealCompleted and destroys the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using LorlaVo.Data;

using LorlaVo.Managers;
using LorlaVo.Haptics;
using LorlaVo.API;
using LorlaVo.Storage;

namespace LorlaVo.UI
{
    public class PackRevealPopupController : MonoBehaviour
    {
        [Header("Pack Animation")]
        [SerializeField] private Image packSprite;
        [SerializeField] private CanvasGroup packCanvasGroup;

        [Header("Pack Opening Animation - Layered")]
        [SerializeField] private Image openPackBackImage;
        [SerializeField] private CanvasGroup openPackBackCanvasGroup;
        [SerializeField] private Image openPackFrontImage;
        [SerializeField] private CanvasGroup openPackFrontCanvasGroup;
        [SerializeField] private Image cardBackImage;
        [SerializeField] private CanvasGroup cardBackCanvasGroup;

        [Header("Reward Display")]
        [SerializeField] private ScrollRect itemCardsScrollRect;
        [SerializeField] private GameObject itemCardsContainer;
        [SerializeField] private CanvasGroup itemCardsCanvasGroup;
        [SerializeField] private GameObject itemCardPrefab;

        [Header("Action Buttons")]
        [SerializeField] private Button keepAllButton;
        [SerializeField] private Button tradeAllButton;

        [Header("Background")]
        [SerializeField] private GameObject background;

        [Header("Spin Reveal")]
        [SerializeField] private AvatarPartsDatabase avatarPartsDatabase;
        [SerializeField] private CardSpinConfigSO cardSpinConfig;

        [Header("Events")]
        public UnityEvent OnRevealCompleted;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        /// <summary>
        /// Pack type as passed to RevealRewards; it picks the open sound and the minimum spin
        /// rarity for each slot.
        /// </summary>
        private string currentPackType = "";
        /// <summary>
        /// Rewards for the current reveal; its item count is the target that CheckAllItemsProcessed
        /// compares cardsProcessedCount against.
        /// </summary>
        private PackRewardsData currentRewards;
        /// <summary>
        /// Counts cards that were kept or traded, whether one at a time or in bulk; reset on each
        /// reveal.
        /// </summary>
        private int cardsProcessedCount = 0;

        /// <summary>
        /// Items traded during this reveal; AddItemToInventory checks it so a traded card is not
        /// also granted.
        /// </summary>
        private HashSet<AvatarItemData> tradedItems = new();
        /// <summary>
        /// Cards created for this reveal, in rarity order; RevealCardsSequentially walks this list
        /// by index.
        /// </summary>
        private List<ItemCardController> instantiatedCards = new();
        /// <summary>
        /// When set, trade buttons stay hidden and kept items are also equipped in their category.
        /// </summary>
        private bool disableTrading = false;
        /// <summary>
        /// Set once any item is written to owned parts, so the close path knows to push avatar data
        /// to the server.
        /// </summary>
        private bool pendingAvatarSync = false;

        /// <summary>
        /// Sprites per lower-case rarity key, built once per pack open by PreloadRarityBackgrounds
        /// and handed to every spin animator.
        /// </summary>
        private Dictionary<string, CardSpinAnimator.RaritySpinArt> raritySpinArtCache;
        /// <summary>
        /// Spin icons keyed by part id; reset at the start of each reveal animation and filled by
        /// PreloadSpinIconsByIds.
        /// </summary>
        private Dictionary<string, Sprite> preloadedSpinIcons;
        private AvatarAPIClient avatarAPI;
        private InventoryAPIClient spinPoolAPI;
        /// <summary>
        /// Part ids the server reports as droppable. Null means the request has not answered or
        /// gave nothing, and then the spin uses the full catalogue.
        /// </summary>
        private HashSet<string> droppableItemIds;
        /// <summary>
        /// Set by the spin-pool callback, or at once when no request is made; spins wait on it for
        /// at most SPIN_POOL_WAIT_SECONDS.
        /// </summary>
        private bool spinPoolRequestDone;
        /// <summary>
        /// Upper bound on how long a spin waits for the spin pool before it goes ahead with
        /// whatever droppableItemIds holds.
        /// </summary>
        private const float SPIN_POOL_WAIT_SECONDS = 3f;

        /// <summary>
        /// Anchored position of the card back as first read. It is kept so the briefcase offset is
        /// applied from a fixed base rather than piling up over repeated reveals.
        /// </summary>
        private Vector2 cardBackOriginalPos;

        /// <summary>
        /// The popup starts hidden with its cards transparent and its bulk buttons off, and it
        /// creates its API clients once. RevealRewards is what activates it later.
        /// </summary>
        private void Awake()
        {
            if (OnRevealCompleted == null)
                OnRevealCompleted = new UnityEvent();

            gameObject.SetActive(false);

            if (itemCardsCanvasGroup != null)
                itemCardsCanvasGroup.alpha = 0f;

            UpdateActionButtonsVisibility(false);

            InitializeAPIClient();
        }

        /// <summary>
        /// A config set in the Inspector takes priority; otherwise one is loaded from Resources.
        /// Both clients share the stored auth token, which is read only here. If no config is
        /// found, avatarAPI and spinPoolAPI stay null, and every later use checks for that.
        /// </summary>
        private void InitializeAPIClient()
        {
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }

            if (apiConfig != null)
            {
                avatarAPI = new AvatarAPIClient(apiConfig);
                spinPoolAPI = new InventoryAPIClient(apiConfig);

                var (authToken, _, _) = SecureStorage.LoadAuthTokens();
                if (!string.IsNullOrEmpty(authToken))
                {
                    avatarAPI.UserToken = authToken;
                    spinPoolAPI.UserToken = authToken;
                }
            }
            else
            {
                Utilities.Log.W("[PackReveal] APIConfig not found - server sync will not work");
            }
        }

        /// <summary>
        /// Listeners are added on enable and removed on disable in matching pairs, so activating
        /// the popup several times does not register duplicate click handlers.
        /// </summary>
        private void OnEnable()
        {
            if (keepAllButton != null)
                keepAllButton.onClick.AddListener(OnKeepAllPressed);

            if (tradeAllButton != null)
                tradeAllButton.onClick.AddListener(OnTradeAllPressed);

        }

        private void OnDisable()
        {
            if (keepAllButton != null)
                keepAllButton.onClick.RemoveListener(OnKeepAllPressed);

            if (tradeAllButton != null)
                tradeAllButton.onClick.RemoveListener(OnTradeAllPressed);

        }

        /// <summary>
        /// Entry point for one reveal. It resets per-reveal state, starts the spin-pool fetch,
        /// clears old cards, sets up the pack sprites for packType and then starts
        /// PlayRevealAnimation. The trade flag is stored before any card is created, because
        /// CreateItemCard and UpdateActionButtonsVisibility read it.
        /// </summary>
        public void RevealRewards(string packType, PackRewardsData rewardsData, bool disableTrade = false)
        {
            currentRewards = rewardsData;
            currentPackType = packType;
            disableTrading = disableTrade;
            cardsProcessedCount = 0;
            // Per-reveal state is reset so that a reused instance does not carry over traded cards
            // or counts.
            tradedItems.Clear();
            pendingAvatarSync = false;

            // Clearing the pool and its done flag makes spins in this reveal wait for a fresh
            // answer instead of reusing the last one.
            droppableItemIds = null;
            spinPoolRequestDone = false;
            // The spin pool request runs alongside the pack animation. StartCoroutine cannot run
            // on an inactive object, so the popup is activated before the request starts.
            gameObject.SetActive(true);
            // If the client is missing, or the object is not actually active after SetActive, the
            // request is skipped. The done flag is then set at once, so spins do not wait and they
            // use the unfiltered pool.
            if (spinPoolAPI != null && isActiveAndEnabled)
            {
                StartCoroutine(spinPoolAPI.FetchSpinPoolCoroutine((ids) =>
                {
                    droppableItemIds = ids;
                    spinPoolRequestDone = true;
                }));
            }
            else
            {
                spinPoolRequestDone = true;
            }

            // Destroy only takes effect at the end of the frame. The old children are removed
            // before the new cards are created later in the animation.
            ClearPreviousCards();

            // Pack art is set up only when both the closed-pack image and its canvas group are
            // assigned. Without them, the layered images keep whatever sprites they already had.
            if (packSprite != null && packCanvasGroup != null)
            {
                string closedPackPath;
                // Each of the three switches maps the lower-cased pack type to a Resources path,
                // and any unknown type falls back to the envelope art. For example, "Briefcase"
                // lowers to "briefcase" and picks the metal-briefcase sprites.
                switch (packType.ToLower())
                {
                    case "envelope":
                        closedPackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/packs_envelope_160x210 3";
                        break;
                    case "holdall":
                        closedPackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/holdall_packs-228x186 4";
                        break;
                    case "briefcase":
                        closedPackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/metal-briefcase_packs-216x177 4";
                        break;
                    default:
                        closedPackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/packs_envelope_160x210 3";
                        break;
                }

                string openPackBackPath;
                switch (packType.ToLower())
                {
                    case "envelope":
                        openPackBackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_envelope-back_160x250 2";
                        break;
                    case "holdall":
                        openPackBackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_holdall-back_228x200 2";
                        break;
                    case "briefcase":
                        openPackBackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_briefcase-back_225x172 2";
                        break;
                    default:
                        openPackBackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_envelope-back_160x250 2";
                        break;
                }

                string openPackFrontPath;
                switch (packType.ToLower())
                {
                    case "envelope":
                        openPackFrontPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_envelope-front_160x250 2";
                        break;
                    case "holdall":
                        openPackFrontPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_holdall-front_228x200 2";
                        break;
                    case "briefcase":
                        openPackFrontPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_briefcase-front_225x172 2";
                        break;
                    default:
                        openPackFrontPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/pack-opening_envelope-front_160x250 2";
                        break;
                }

                string cardBackPath = "Assets by Pages/Packs - Store Version Overlay/NewPackOpening/trading-cards-back_testred_230x320 1";

                // A missing sprite only logs a warning and leaves the previous sprite in place.
                // SetNativeSize resizes each image to the pixel size of its new sprite.
                Sprite closedPackTexture = Resources.Load<Sprite>(closedPackPath);
                if (closedPackTexture != null)
                {
                    packSprite.sprite = closedPackTexture;
                    packSprite.SetNativeSize();
                }
                else
                {
                    Utilities.Log.W($"[PackReveal] Closed pack texture not found: {closedPackPath}");
                }

                Sprite openPackBackTexture = Resources.Load<Sprite>(openPackBackPath);
                Sprite openPackFrontTexture = Resources.Load<Sprite>(openPackFrontPath);
                Sprite cardBackTexture = Resources.Load<Sprite>(cardBackPath);

                if (openPackBackImage != null && openPackBackTexture != null)
                {
                    openPackBackImage.sprite = openPackBackTexture;
                    openPackBackImage.SetNativeSize();
                }
                if (openPackFrontImage != null && openPackFrontTexture != null)
                {
                    openPackFrontImage.sprite = openPackFrontTexture;
                    openPackFrontImage.SetNativeSize();
                }
                if (cardBackImage != null && cardBackTexture != null)
                {
                    cardBackImage.sprite = cardBackTexture;
                    cardBackImage.SetNativeSize();
                }

                // The opened layers and the card back start invisible, and the closed pack starts
                // fully visible at scale 1, so the sequence looks the same on each reveal.
                if (openPackBackCanvasGroup != null) openPackBackCanvasGroup.alpha = 0f;
                if (openPackFrontCanvasGroup != null) openPackFrontCanvasGroup.alpha = 0f;
                if (cardBackCanvasGroup != null) cardBackCanvasGroup.alpha = 0f;

                packCanvasGroup.alpha = 1f;
                packSprite.transform.localScale = Vector3.one;

                if (cardBackImage != null)
                {
                    var cardBackRT = cardBackImage.GetComponent<RectTransform>();
                    if (cardBackRT != null)
                    {
                        // The base position is read only while the field still holds the zero
                        // vector, which is its default before the first reveal.
                        if (cardBackOriginalPos == Vector2.zero)
                        {
                            cardBackOriginalPos = cardBackRT.anchoredPosition;
                        }

                        // The briefcase raises the card back 20 units above the base; every other
                        // type puts it back at the base. For example, a base y of -40 becomes -20
                        // for a briefcase.
                        if (packType.ToLower() == "briefcase")
                        {
                            cardBackRT.anchoredPosition = new Vector2(cardBackOriginalPos.x, cardBackOriginalPos.y + 20f);
                        }
                        else
                        {
                            cardBackRT.anchoredPosition = cardBackOriginalPos;
                        }
                    }
                }
            }

            if (itemCardsCanvasGroup != null)
                itemCardsCanvasGroup.alpha = 0f;

            // Activated again right before the reveal coroutine starts, since StartCoroutine needs
            // an active object.
            gameObject.SetActive(true);

            StartCoroutine(PlayRevealAnimation());
        }

        /// <summary>
        /// Runs the whole visual sequence in order: closed-pack bounce and shake, swap to the
        /// layered open pack, slide the layers away, deal face-down cards, reveal each card and
        /// scroll back to the start. Every step is awaited before the next begins, except where two
        /// coroutines are started together and then awaited.
        /// </summary>
        private IEnumerator PlayRevealAnimation()
        {
            // Rarity art and the icon cache are rebuilt for this pack before any spin can ask for
            // them.
            PreloadRarityBackgrounds();
            preloadedSpinIcons = new Dictionary<string, Sprite>();

            if (openPackBackCanvasGroup != null) openPackBackCanvasGroup.alpha = 0f;
            if (openPackFrontCanvasGroup != null) openPackFrontCanvasGroup.alpha = 0f;
            if (cardBackCanvasGroup != null) cardBackCanvasGroup.alpha = 0f;

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("trunk-opening");

            // The bounce grows to 1.15 over 0.3 seconds and comes back to 1 over 0.2 seconds, then
            // shakes for 0.4 seconds with 6 swings of up to 8 units.
            yield return StartCoroutine(AnimatePackScale(Vector3.one, new Vector3(1.15f, 1.15f, 1f), 0.3f));

            yield return StartCoroutine(AnimatePackScale(new Vector3(1.15f, 1.15f, 1f), Vector3.one, 0.2f));

            yield return StartCoroutine(AnimatePackShake(0.4f, 8f, 6));

            // The opening sound depends on the pack type, and an unmatched type uses the latch
            // sound. The haptic pulse fires with it.
            if (AudioManager.Instance != null)
            {
                string packOpenSfx = currentPackType switch
                {
                    "briefcase" => "metal-case-open-latch",
                    "holdall" => "holdall-bag-zip-open",
                    "envelope" => "card-reveal",
                    _ => "metal-case-open-latch"
                };
                AudioManager.Instance.PlaySFX(packOpenSfx);
            }
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Medium);

            // A final squeeze to 0.95 over 0.1 seconds, after which the closed pack is hidden
            // instantly and the layered version takes its place.
            yield return StartCoroutine(AnimatePackScale(Vector3.one, new Vector3(0.95f, 0.95f, 1f), 0.1f));

            packCanvasGroup.alpha = 0f;

            // Each SetAsLastSibling moves the image to the end of its parent, so this order leaves
            // back, card back, front from bottom to top. The card back therefore looks as if it
            // sits inside the pack.
            if (openPackBackImage != null)
                openPackBackImage.transform.SetAsLastSibling();
            if (cardBackImage != null)
                cardBackImage.transform.SetAsLastSibling();
            if (openPackFrontImage != null)
                openPackFrontImage.transform.SetAsLastSibling();

            if (openPackBackCanvasGroup != null) openPackBackCanvasGroup.alpha = 1f;
            if (openPackFrontCanvasGroup != null) openPackFrontCanvasGroup.alpha = 1f;
            if (cardBackCanvasGroup != null) cardBackCanvasGroup.alpha = 1f;

            // Start positions are captured so the layers can be put back after they slide
            // off-screen, leaving them in place for the next reveal.
            Vector2 backOriginalPos = Vector2.zero, frontOriginalPos = Vector2.zero;
            RectTransform backRT = openPackBackImage != null ? openPackBackImage.GetComponent<RectTransform>() : null;
            RectTransform frontRT = openPackFrontImage != null ? openPackFrontImage.GetComponent<RectTransform>() : null;

            if (backRT != null) backOriginalPos = backRT.anchoredPosition;
            if (frontRT != null) frontOriginalPos = frontRT.anchoredPosition;

            // The bounce scales the shared parent of the layered images, so the back, front and
            // card back pulse together. Without a parent, an equal 0.25-second wait keeps the
            // timing the same.
            var layeredParent = openPackBackImage != null ? openPackBackImage.transform.parent : null;
            if (layeredParent != null)
            {
                yield return StartCoroutine(AnimateTransformScale(layeredParent, Vector3.one, new Vector3(1.05f, 1.05f, 1f), 0.15f));
                yield return StartCoroutine(AnimateTransformScale(layeredParent, new Vector3(1.05f, 1.05f, 1f), Vector3.one, 0.1f));
            }
            else
                yield return new WaitForSeconds(0.25f);

            yield return new WaitForSeconds(0.4f);

            // Back and front slide 800 units down at the same time. Both coroutines start before
            // either is awaited, so the pair takes about 0.5 seconds rather than 1.
            float slideDistance = 800f;
            Coroutine slideBack = null, slideFront = null;

            if (backRT != null)
                slideBack = StartCoroutine(AnimateSlideDown(backRT, backOriginalPos.y, backOriginalPos.y - slideDistance, 0.5f));
            if (frontRT != null)
                slideFront = StartCoroutine(AnimateSlideDown(frontRT, frontOriginalPos.y, frontOriginalPos.y - slideDistance, 0.5f));

            if (slideBack != null) yield return slideBack;
            if (slideFront != null) yield return slideFront;

            // The layers are hidden before they are snapped back, so the reset to their start
            // positions is never seen.
            if (openPackBackCanvasGroup != null) openPackBackCanvasGroup.alpha = 0f;
            if (openPackFrontCanvasGroup != null) openPackFrontCanvasGroup.alpha = 0f;

            if (backRT != null) backRT.anchoredPosition = backOriginalPos;
            if (frontRT != null) frontRT.anchoredPosition = frontOriginalPos;

            yield return new WaitForSeconds(0.4f);

            // Cards are created with their backs showing while the item container is still
            // transparent. If there are no rewards, this call closes the popup instead.
            CreateSortedCardsWithBacksVisible();

            // The lone card back fades out while the card row fades in, both over 0.3 seconds, so
            // the single back seems to turn into the row of cards.
            Coroutine fadeOutCardBack = null;
            if (cardBackCanvasGroup != null)
                fadeOutCardBack = StartCoroutine(AnimateCanvasGroupFade(cardBackCanvasGroup, 1f, 0f, 0.3f));

            yield return StartCoroutine(AnimateItemCardsFade(0f, 1f, 0.3f));

            if (fadeOutCardBack != null)
                yield return fadeOutCardBack;

            // After all cards are revealed, the row scrolls back to the left edge (normalized
            // position 0) over 0.5 seconds.
            yield return StartCoroutine(RevealCardsSequentially());

            if (itemCardsScrollRect != null)
            {
                yield return StartCoroutine(AnimateScrollPosition(itemCardsScrollRect.horizontalNormalizedPosition, 0f, 0.5f));
            }
        }

        /// <summary>
        /// Linear scale tween on the closed-pack sprite. The last assignment sets the exact target,
        /// because the loop can stop one frame short of t = 1.
        /// </summary>
        private IEnumerator AnimatePackScale(Vector3 from, Vector3 to, float duration)
        {
            if (packSprite == null) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                packSprite.transform.localScale = Vector3.Lerp(from, to, t);
                yield return null;
            }

            packSprite.transform.localScale = to;
        }

        private IEnumerator AnimatePackFade(float from, float to, float duration)
        {
            if (packCanvasGroup == null) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                packCanvasGroup.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }

            packCanvasGroup.alpha = to;
        }

        /// <summary>
        /// Horizontal shake whose amplitude falls linearly to zero. With 6 swings, 8 units and 0.4
        /// seconds, at t = 1/24 the sine peaks and the offset is 8 × 23/24 ≈ 7.7 units. The sprite
        /// is put back at its start position afterwards.
        /// </summary>
        private IEnumerator AnimatePackShake(float duration, float intensity, int oscillations)
        {
            if (packSprite == null) yield break;

            Vector3 originalPos = packSprite.transform.localPosition;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);

                float fadeOut = 1f - t;
                // t × oscillations × 2π completes the given number of full sine cycles over the
                // duration, and (1 − t) damps each cycle.
                float shakeX = Mathf.Sin(t * oscillations * Mathf.PI * 2) * intensity * fadeOut;

                packSprite.transform.localPosition = originalPos + new Vector3(shakeX, 0f, 0f);
                yield return null;
            }

            packSprite.transform.localPosition = originalPos;
        }

        /// <summary>
        /// Moves only the y of the anchored position and keeps x from when the coroutine started.
        /// </summary>
        private IEnumerator AnimateSlideDown(RectTransform target, float startY, float endY, float duration)
        {
            if (target == null) yield break;

            float elapsed = 0f;
            Vector2 pos = target.anchoredPosition;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);

                // Squaring progress gives an ease-in. Halfway through the time the target has
                // covered a quarter of the distance, for example 200 of 800 units.
                float easedProgress = progress * progress;

                pos.y = Mathf.Lerp(startY, endY, easedProgress);
                target.anchoredPosition = pos;
                yield return null;
            }

            pos.y = endY;
            target.anchoredPosition = pos;
        }

        /// <summary>
        /// Same linear tween as AnimatePackScale, but for any transform; used for the layered
        /// pack's parent.
        /// </summary>
        private IEnumerator AnimateTransformScale(Transform target, Vector3 from, Vector3 to, float duration)
        {
            if (target == null) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                target.localScale = Vector3.Lerp(from, to, t);
                yield return null;
            }

            target.localScale = to;
        }

        /// <summary>
        /// Linear alpha tween for any canvas group; used for the card-back cross-fade.
        /// </summary>
        private IEnumerator AnimateCanvasGroupFade(CanvasGroup cg, float from, float to, float duration)
        {
            if (cg == null) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                cg.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }

            cg.alpha = to;
        }

        /// <summary>
        /// Linear alpha tween for the whole row of item cards.
        /// </summary>
        private IEnumerator AnimateItemCardsFade(float from, float to, float duration)
        {
            if (itemCardsCanvasGroup == null) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                itemCardsCanvasGroup.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }

            itemCardsCanvasGroup.alpha = to;
        }

        /// <summary>
        /// Reveals cards one after another in list order, which is rarity order from lowest to
        /// highest, so the rarest card comes last.
        /// </summary>
        private IEnumerator RevealCardsSequentially()
        {
            if (instantiatedCards == null || instantiatedCards.Count == 0)
                yield break;

            int cardCount = instantiatedCards.Count;
            // With more than three cards the row is taken to overflow, and it scrolls to each card
            // before revealing it.
            bool needsScrolling = cardCount > 3;

            // The pause after each reveal comes from the spin config, or 0.5 seconds without one.
            float delayBetween = cardSpinConfig != null ? cardSpinConfig.delayBetweenCards : 0.5f;

            for (int i = 0; i < instantiatedCards.Count; i++)
            {
                ItemCardController card = instantiatedCards[i];

                if (card == null) continue;

                if (needsScrolling && itemCardsScrollRect != null)
                {
                    // Spreads the cards evenly over normalized scroll 0 to 1. With 5 cards, cards
                    // 0 to 4 scroll to 0, 0.25, 0.5, 0.75 and 1. cardCount is at least 4 here, so
                    // the divisor is never zero.
                    float targetScrollPosition = (float)i / (cardCount - 1);

                    yield return StartCoroutine(AnimateScrollPosition(
                        itemCardsScrollRect.horizontalNormalizedPosition,
                        targetScrollPosition,
                        0.3f
                    ));
                }

                yield return StartCoroutine(RevealSingleCard(card, i));

                yield return new WaitForSeconds(delayBetween);
            }
        }

        /// <summary>
        /// slotIndex is the card's position in the sorted list. It is passed through so the spin
        /// can apply that slot's minimum rarity.
        /// </summary>
        private IEnumerator RevealSingleCard(ItemCardController card, int slotIndex = 0)
        {
            if (card == null) yield break;

            CanvasGroup revealCanvasGroup = card.GetCardBackCanvasGroup();
            if (revealCanvasGroup == null)
            {
                Utilities.Log.W("[PackReveal] Card CanvasGroup not found - skipping reveal animation");
                yield break;
            }

            // The card decides whether its reveal layer fades in or out. Both reveal paths honour
            // that choice.
            bool usesFadeIn = card.UsesFadeInReveal();

            if (CanUseSpinReveal(card))
            {
                yield return StartCoroutine(RevealWithSpin(card, revealCanvasGroup, usesFadeIn, slotIndex));
            }
            else
            {
                yield return StartCoroutine(RevealWithFade(card, revealCanvasGroup, usesFadeIn));
            }
        }

        /// <summary>
        /// A spin needs real item data that is not a currency bundle, plus both the spin config and
        /// the parts database. Anything else falls back to the fade reveal.
        /// </summary>
        private bool CanUseSpinReveal(ItemCardController card)
        {
            if (card.ItemData == null)
                return false;

            if (card.ItemData.IsCurrencyBundle)
                return false;

            if (cardSpinConfig == null)
                return false;

            if (avatarPartsDatabase == null)
                return false;

            return true;
        }

        /// <summary>
        /// Fades the reveal layer in 0.15 seconds and switches the card into spin mode. It attaches
        /// a temporary CardSpinAnimator, builds a sequence from a filtered pool, preloads its icons
        /// and plays it. Then it finishes the card setup, shows the buttons, fades in the real icon
        /// with sound and haptics, and removes the animator.
        /// </summary>
        private IEnumerator RevealWithSpin(ItemCardController card, CanvasGroup revealCanvasGroup, bool usesFadeIn, int slotIndex = 0)
        {
            float fadeDuration = 0.15f;
            float elapsed = 0f;

            // Fades the reveal layer to 1 or to 0 depending on the card's choice, and always ends
            // on the exact value.
            if (usesFadeIn)
            {
                while (elapsed < fadeDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / fadeDuration);
                    revealCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
                    yield return null;
                }
                revealCanvasGroup.alpha = 1f;
            }
            else
            {
                while (elapsed < fadeDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / fadeDuration);
                    revealCanvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
                    yield return null;
                }
                revealCanvasGroup.alpha = 0f;
            }

            card.ShowSpinMode();

            // The spin animator is added for this reveal only and destroyed at the end, so a card
            // never carries more than one.
            var spinner = card.gameObject.AddComponent<CardSpinAnimator>();
            var spinUI = card.GetSpinUIReferences();
            spinner.Initialize(
                spinUI.ItemNameLabel,
                spinUI.RarityDotLabel,
                spinUI.RarityValueLabel,
                spinUI.TradeValueLabel,
                spinUI.RarityBackground,
                spinUI.RarityBoxBackground,
                spinUI.ItemDot,
                spinUI.ItemDescriptionBorder,
                spinUI.ItemIcon,
                raritySpinArtCache
            );

            // The slot's minimum rarity is worked out before the wait. The wait is bounded: after
            // 3 seconds the spin goes ahead even if the pool request has not answered.
            string slotMinRarity = GetSlotMinRarity(currentPackType, slotIndex);
            float spinPoolWait = 0f;
            while (!spinPoolRequestDone && spinPoolWait < SPIN_POOL_WAIT_SECONDS)
            {
                spinPoolWait += Time.deltaTime;
                yield return null;
            }

            // Narrows the catalogue first to droppable parts and then to the slot's minimum
            // rarity. Each filter returns its input when it would leave nothing, so the spin
            // always has parts whenever the catalogue has any.
            AvatarPartsDatabase.AvatarPartData[] filteredPool =
                FilterPoolByMinRarity(FilterPoolToDroppable(avatarPartsDatabase.parts), slotMinRarity);
            // The sequence is built before icons are loaded. GetRequiredIconPartIds reports which
            // parts it will show, so only those icons are fetched.
            spinner.BuildSpinSequence(
                filteredPool,
                card.ItemData,
                cardSpinConfig.sequenceLength,
                cardSpinConfig.nearMissCount,
                cardSpinConfig.nearMissHighRarityCount,
                preloadedSpinIcons
            );

            // Without an AvatarLoader no icons are preloaded, and the spin plays with whatever the
            // cache holds.
            if (AvatarLoader.Instance != null)
            {
                yield return StartCoroutine(PreloadSpinIconsByIds(spinner.GetRequiredIconPartIds()));
            }

            yield return StartCoroutine(spinner.PlaySpin(
                cardSpinConfig.spinDuration,
                cardSpinConfig.startTickDelay,
                cardSpinConfig.endTickDelay,
                cardSpinConfig.tickSfxId,
                cardSpinConfig.tickVolume
            ));

            // Setup is finished only after the spin lands, so the real item details are applied
            // once the spinning images stop.
            card.CompleteSetup();

            if (card.ItemData != null && !card.ItemData.IsCurrencyBundle)
            {
                // The trade button stays hidden when trading is disabled or the item is a starter
                // item, matching CreateItemCard.
                card.SetKeepButtonVisible(true);
                card.SetTradeButtonVisible(!disableTrading && !card.ItemData.IsStarterItem);
            }

            // The landed icon is set fully transparent, then faded in after the configured
            // post-landing delay.
            Image iconImage = card.GetSpinUIReferences().ItemIcon;
            if (iconImage != null)
                iconImage.color = new Color(1f, 1f, 1f, 0f);

            yield return null;

            yield return new WaitForSeconds(cardSpinConfig.postLandingDelay);

            yield return StartCoroutine(card.FadeInIcon(cardSpinConfig.iconFadeInDuration));

            // The landing sound always plays here. Rare and ultra-rare cards add the rare-reveal
            // sound and a heavy haptic, and other rarities get a light haptic.
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(cardSpinConfig.landingSfxId);

                // A null rarity becomes an empty string, so the comparison below is simply false
                // instead of throwing.
                var rarity = card.ItemData.rarity?.ToLower() ?? "";
                if (rarity == "rare" || rarity == "ultrarare")
                {
                    AudioManager.Instance.PlaySFX(cardSpinConfig.rareRevealSfxId);
                    HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Heavy);
                }
                else
                {
                    HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Light);
                }
            }

            // Removes only the animator component and leaves the card in place.
            Destroy(spinner);
        }

        /// <summary>
        /// Plain reveal for cards that cannot spin. Setup runs first, then two frames and 0.15
        /// seconds pass before the 0.4-second fade of the reveal layer.
        /// </summary>
        private IEnumerator RevealWithFade(ItemCardController card, CanvasGroup revealCanvasGroup, bool usesFadeIn)
        {
            card.CompleteSetup();
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.15f);

            float elapsed = 0f;
            float duration = 0.4f;

            if (usesFadeIn)
            {
                while (elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);
                    revealCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
                    yield return null;
                }
                revealCanvasGroup.alpha = 1f;
            }
            else
            {
                while (elapsed < duration)
                {
                    elapsed += Time.deltaTime;
                    float t = Mathf.Clamp01(elapsed / duration);
                    revealCanvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
                    yield return null;
                }
                revealCanvasGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Tweens the horizontal scroll position. Callers pass the current position as the start,
        /// so the motion begins from wherever the row is.
        /// </summary>
        private IEnumerator AnimateScrollPosition(float from, float to, float duration)
        {
            if (itemCardsScrollRect == null) yield break;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                itemCardsScrollRect.horizontalNormalizedPosition = Mathf.Lerp(from, to, t);
                yield return null;
            }

            itemCardsScrollRect.horizontalNormalizedPosition = to;
        }

        /// <summary>
        /// Minimum rarity the spin may show for a pack's slot. Only the first slot of
        /// holdall and briefcase packs is raised above the lowest tier.
        /// </summary>
        private static string GetSlotMinRarity(string packType, int slotIndex)
        {
            // Applies only to the first slot, which holds the lowest-rarity card after sorting.
            // For example, slot 0 of a briefcase spins only rare or better, and all other slots
            // and pack types spin from common blue up.
            switch (packType?.ToLower())
            {
                case "holdall":
                    return slotIndex == 0 ? "uncommonbrown" : "commonblue";
                case "briefcase":
                    return slotIndex == 0 ? "rare" : "commonblue";
                default:
                    return "commonblue";
            }
        }

        /// <summary>
        /// Numeric rank for the rarity names, compared without regard to case. Unknown or null
        /// names count as rank 0, the same as basic.
        /// </summary>
        private static int GetRarityRank(string rarity)
        {
            switch (rarity?.ToLower())
            {
                case "basic": return 0;
                case "commonblue": return 1;
                case "commonred": return 2;
                case "uncommonbrown": return 3;
                case "uncommongreen": return 4;
                case "rare": return 5;
                case "ultrarare": return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// Intersects the spin pool from the server with the avatar parts database, so the
        /// spin only shows parts that can drop. Returns the original pool unchanged when the
        /// request failed or when the intersection is empty, since an empty spin pool would
        /// break the animation itself.
        /// </summary>
        private AvatarPartsDatabase.AvatarPartData[] FilterPoolToDroppable(AvatarPartsDatabase.AvatarPartData[] pool)
        {
            // A null pool is returned as is. A pool that has not arrived, because it timed out or
            // failed, also returns the catalogue unchanged after a warning.
            if (pool == null || droppableItemIds == null)
            {
                if (droppableItemIds == null)
                    Utilities.Log.W("[PackReveal] Spin pool unavailable — spin uses the unfiltered catalogue");
                return pool;
            }

            // A part is kept when its id is in the server's set. Parts missing from the set are
            // dropped even if they exist in the catalogue.
            var filtered = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(pool, part => droppableItemIds.Contains(part.id)));

            if (filtered.Length == 0)
            {
                return pool;
            }

            return filtered;
        }

        /// <summary>
        /// Keeps only non-starter parts at or above the given minimum rarity. Returns the
        /// original pool when nothing is left.
        /// </summary>
        private static AvatarPartsDatabase.AvatarPartData[] FilterPoolByMinRarity(
            AvatarPartsDatabase.AvatarPartData[] pool, string minRarity)
        {
            // Null or empty pools are returned as they are, so later code sees the same value.
            if (pool == null || pool.Length == 0)
                return pool;

            // An unknown minimum rarity ranks 0. Rank 0 turns off the rarity check, and only
            // starter items are then removed.
            int minRank = GetRarityRank(minRarity);

            var filtered = new List<AvatarPartsDatabase.AvatarPartData>();
            foreach (var part in pool)
            {
                // Starter parts are always excluded. For minimum "rare" (rank 5), a part marked
                // "UltraRare" (rank 6) passes and "commonred" (rank 2) does not.
                if (!part.starterItem && (minRank <= 0 || GetRarityRank(part.rarity) >= minRank))
                {
                    filtered.Add(part);
                }
            }

            // If no part meets the minimum, the whole input pool is returned, starter parts
            // included.
            if (filtered.Count <= 0)
                return pool;

            return filtered.ToArray();
        }

        /// <summary>
        /// Caches the rarity background, rarity-box, dot and description-border sprites once
        /// per pack open, so the spin can reuse them instead of loading them again.
        /// </summary>
        private void PreloadRarityBackgrounds()
        {
            // Created new on each call, so art from an earlier pack never stays in the cache.
            // Seven entries match the seven rarity tiers listed below.
            raritySpinArtCache = new Dictionary<string, CardSpinAnimator.RaritySpinArt>(7);

            // Each tuple holds the lower-case cache key, the Resources subfolder and the file
            // prefix shared by that rarity's sprites.
            var raritySubFolders = new (string key, string folder, string file)[]
            {
                ("basic", "Basic", "tc-lightgreen"),
                ("commonblue", "CommonBlue", "tc-blue"),
                ("commonred", "CommonRed", "tc-red"),
                ("uncommonbrown", "UncommonBrown", "tc-brown"),
                ("uncommongreen", "UncommonGreen", "tc-darkgreen"),
                ("rare", "Rare", "tc-black"),
                ("ultrarare", "UltraRare", "tc-shiny"),
            };

            string basePath = "Assets by Pages/Character Inventory/JiraFinal/";
            foreach (var (key, folder, file) in raritySubFolders)
            {
                string dir = basePath + folder;
                // UltraRare's background omits the "_back" suffix the other rarities use.
                string backTexturePath = key == "ultrarare"
                    ? $"{dir}/trading-card-shiny_sec1"
                    : $"{dir}/{file}_back-texture-230x320";

                var art = new CardSpinAnimator.RaritySpinArt
                {
                    Background = Resources.Load<Sprite>(backTexturePath),
                    RarityBox = Resources.Load<Sprite>($"{dir}/{file}_rarityboxes-188x20"),
                    Dot = Resources.Load<Sprite>($"{dir}/{file}_circle-30x30"),
                    DescriptionBorder = Resources.Load<Sprite>($"{dir}/{file}_descriptionboxes-188x82"),
                };

                if (art.Background == null)
                    Utilities.Log.W($"[PackReveal] Rarity background not found: {backTexturePath}");
                if (art.RarityBox == null || art.Dot == null || art.DescriptionBorder == null)
                    Utilities.Log.W($"[PackReveal] Missing rarity box/dot/border sprite(s) under: {dir}");

                // Entries are stored even when some sprites are missing. The warnings above are
                // the only sign, and the spin receives null sprites for those slots.
                raritySpinArtCache[key] = art;
            }
        }

        /// <summary>
        /// Pre-loads the spin icon for every part the spin needs, keyed by id so the spin can
        /// distinguish two distinct parts that happen to share a name or image.
        /// </summary>
        private IEnumerator PreloadSpinIconsByIds(IEnumerable<string> partIds)
        {
            // Loads each icon asynchronously through AvatarLoader and waits until every started
            // load has reported back.
            if (partIds == null || avatarPartsDatabase == null) yield break;

            // Empty ids, ids already cached and repeats in the request are skipped, so each icon
            // is requested at most once per reveal.
            var idsToLoad = new List<string>();
            foreach (string id in partIds)
            {
                if (string.IsNullOrEmpty(id) || preloadedSpinIcons.ContainsKey(id) || idsToLoad.Contains(id))
                    continue;
                idsToLoad.Add(id);
            }

            if (idsToLoad.Count == 0) yield break;

            // Counts outstanding loads. Ids without catalogue data are subtracted at once, so the
            // wait below does not depend on them.
            int remaining = idsToLoad.Count;

            foreach (var id in idsToLoad)
            {
                var capturedId = id;
                var partData = avatarPartsDatabase.GetPartData(capturedId);
                if (partData == null)
                {
                    remaining--;
                    continue;
                }

                // The folder comes from the part's type, and the file name is the id plus "Card".
                // For example, id "hat01" loads "hat01Card".
                string folder = AvatarLoader.GetFolderForCategory(partData.type);
                string filename = capturedId + "Card";

                // A null sprite is not cached, but it still counts as finished so the wait can
                // end.
                AvatarLoader.Instance.LoadAvatarPart(folder, filename, (sprite) =>
                {
                    if (sprite != null)
                        preloadedSpinIcons[capturedId] = sprite;
                    remaining--;
                });
            }

            // Resumes only when every callback has run. The cache is then complete for
            // BuildSpinSequence's icons before the spin plays.
            yield return new WaitUntil(() => remaining <= 0);
        }

        /// <summary>
        /// Builds the face-down cards and shows the bulk buttons. A reveal with missing or empty
        /// rewards closes the popup straight away instead.
        /// </summary>
        private void CreateSortedCardsWithBacksVisible()
        {
            if (itemCardsCanvasGroup != null)
                itemCardsCanvasGroup.alpha = 0f;

            if (currentRewards == null || currentRewards.items == null)
            {
                Utilities.Log.W("[PackReveal] No rewards data!");
                CloseAndEmitCompleted();
                return;
            }

            if (currentRewards.items.Count == 0)
            {
                CloseAndEmitCompleted();
                return;
            }

            // Cards follow rarity order, lowest first, so the reveal builds up towards the best
            // item.
            var sortedItems = SortItemsByRarity(currentRewards.items);

            instantiatedCards.Clear();
            int itemCount = sortedItems.Count;

            foreach (var itemData in sortedItems)
            {
                var cardController = CreateItemCard(itemData, showCardBack: true);
                if (cardController != null)
                {
                    instantiatedCards.Add(cardController);
                }
            }

            // itemCount counts sorted items, not cards that were created, so the buttons show even
            // if some cards failed to instantiate.
            UpdateActionButtonsVisibility(itemCount > 0);
        }

        /// <summary>
        /// Orders ascending by rarity rank. Unknown or missing rarities rank 0 next to basic, and
        /// OrderBy keeps the original order between items of equal rank.
        /// </summary>
        private List<AvatarItemData> SortItemsByRarity(List<AvatarItemData> items)
        {
            Dictionary<string, int> rarityOrder = new()
            {
                { "basic", 0 },
                { "commonblue", 1 },
                { "commonred", 2 },
                { "uncommonbrown", 3 },
                { "uncommongreen", 4 },
                { "rare", 5 },
                { "ultrarare", 6 }
            };

            return items.OrderBy(item => {
                string rarity = item.rarity?.ToLower() ?? "";
                return rarityOrder.ContainsKey(rarity) ? rarityOrder[rarity] : 0;
            }).ToList();
        }

        /// <summary>
        /// Instantiates a card under the container, fills the item's season from the catalogue,
        /// shows either the back or the full card, and hooks the card's Keep and Trade events to
        /// this controller.
        /// </summary>
        private ItemCardController CreateItemCard(AvatarItemData itemData, bool showCardBack = false)
        {
            if (itemCardPrefab == null || itemCardsContainer == null)
            {
                Utilities.Log.E("[PackReveal] ItemCardPrefab or ItemCardsContainer not assigned!");
                return null;
            }

            GameObject cardObj = Instantiate(itemCardPrefab, itemCardsContainer.transform);
            ItemCardController cardController = cardObj.GetComponent<ItemCardController>();

            if (cardController == null)
            {
                Utilities.Log.E("[PackReveal] ItemCardPrefab missing ItemCardController!");
                Destroy(cardObj);
                return null;
            }

            // The season on the item data is overwritten from the catalogue entry when one exists
            // for that id.
            if (avatarPartsDatabase != null && !itemData.IsCurrencyBundle)
            {
                var partData = avatarPartsDatabase.GetPartData(itemData.id);
                if (partData != null)
                {
                    itemData.season = partData.season;
                }
            }

            // In back mode the card shows the rarity's back now and keeps the item for a later
            // CompleteSetup, which the reveal coroutines call.
            if (showCardBack)
            {
                cardController.ShowCardBack(itemData.rarity);
                cardController.DeferSetup(itemData);
            }
            else
            {
                cardController.Setup(itemData);
            }

            // Currency bundles, starter items and disabled trading hide the trade button from the
            // start. The spin reveal applies the same rule again after landing.
            bool isCurrencyBundle = itemData.IsCurrencyBundle;
            bool isStarterItem = itemData.IsStarterItem;
            if (disableTrading || isCurrencyBundle || isStarterItem)
            {
                cardController.SetTradeButtonVisible(false);
            }

            // Each lambda captures its own cardController, so every card's events report that
            // card.
            cardController.OnItemAdded.AddListener(() =>
            {
                OnItemCardAddPressed(cardController);
            });

            cardController.OnItemTraded.AddListener((long gemsAmount) =>
            {
                OnItemCardTradePressed(cardController, gemsAmount);
            });

            return cardController;
        }

        /// <summary>
        /// Removes every child of the container, including anything that is not a card.
        /// </summary>
        private void ClearPreviousCards()
        {
            if (itemCardsContainer == null) return;

            foreach (Transform child in itemCardsContainer.transform)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Takes the cards still showing at press time and disables both bulk buttons so the batch
        /// cannot be started twice.
        /// </summary>
        private void OnKeepAllPressed()
        {
            var cardsToProcess = GetRemainingCards();
            if (cardsToProcess.Count == 0) return;

            SetActionButtonsEnabled(false);

            StartCoroutine(ProcessKeepAll(cardsToProcess));
        }

        private void OnTradeAllPressed()
        {
            var cardsToProcess = GetRemainingCards();
            if (cardsToProcess.Count == 0) return;

            SetActionButtonsEnabled(false);

            StartCoroutine(ProcessTradeAll(cardsToProcess));
        }

        /// <summary>
        /// Keeps each card in turn, fading it out with a 0.1-second gap. Cards are faded but not
        /// destroyed, and their zero alpha keeps them out of GetRemainingCards later.
        /// </summary>
        private IEnumerator ProcessKeepAll(List<ItemCardController> cards)
        {
            foreach (var card in cards)
            {
                if (card != null && card.ItemData != null)
                {
                    AddItemToInventory(card.ItemData);

                    yield return StartCoroutine(FadeOutCard(card.gameObject));

                    cardsProcessedCount++;
                }

                // The gap is waited for every card, including null ones, so the batch keeps a
                // steady rhythm.
                yield return new WaitForSeconds(0.1f);
            }

            // The completion check runs once after the whole batch, so the popup closes only after
            // the last fade.
            CheckAllItemsProcessed();
        }

        /// <summary>
        /// Trades every tradable card for its own tradeValue in gems. Currency bundles and starter
        /// items in the batch are kept instead of traded, so each card is still counted once.
        /// </summary>
        private IEnumerator ProcessTradeAll(List<ItemCardController> cards)
        {
            foreach (var card in cards)
            {
                if (card != null && card.ItemData != null)
                {
                    if (card.ItemData.IsCurrencyBundle || card.ItemData.IsStarterItem)
                    {
                        AddItemToInventory(card.ItemData);
                        yield return StartCoroutine(FadeOutCard(card.gameObject));
                        cardsProcessedCount++;
                        yield return new WaitForSeconds(0.1f);
                        continue;
                    }

                    // Bulk trading uses the item's tradeValue. The single-card path uses the
                    // amount the card's event passes.
                    long gemsAmount = card.ItemData.tradeValue;

                    // The card is recorded before anything else so a later AddItemToInventory for
                    // the same card does nothing.
                    if (!string.IsNullOrEmpty(card.ItemData.id))
                        tradedItems.Add(card.ItemData);

                    // Gems are added locally at once. The server trade request is sent without
                    // waiting for its result.
                    AddGemsToPlayer(gemsAmount);

                    if (avatarAPI != null && !string.IsNullOrEmpty(card.ItemData.id))
                    {
                        avatarAPI.TradeItem(card.ItemData.id);
                    }

                    yield return StartCoroutine(FadeOutCard(card.gameObject));

                    cardsProcessedCount++;
                }

                yield return new WaitForSeconds(0.1f);
            }

            CheckAllItemsProcessed();
        }

        /// <summary>
        /// Single-card Keep. The fade runs in the background while the count and completion check
        /// happen at once, so the last card's close can come before its fade ends.
        /// </summary>
        private void OnItemCardAddPressed(ItemCardController card)
        {
            if (card == null || card.ItemData == null) return;

            AddItemToInventory(card.ItemData);

            StartCoroutine(FadeOutAndDestroyCard(card.gameObject));

            cardsProcessedCount++;

            CheckAllItemsProcessed();
        }

        /// <summary>
        /// Single-card Trade. Currency bundles and starter items are refused with a warning and not
        /// counted, so they must be kept before the reveal can finish.
        /// </summary>
        private void OnItemCardTradePressed(ItemCardController card, long gemsAmount)
        {
            if (card == null || card.ItemData == null) return;

            if (card.ItemData.IsCurrencyBundle)
            {
                Utilities.Log.W("[PackReveal] Cannot trade currency bundles");
                return;
            }

            if (card.ItemData.IsStarterItem)
            {
                Utilities.Log.W("[PackReveal] Cannot trade starter items");
                return;
            }

            if (!string.IsNullOrEmpty(card.ItemData.id))
                tradedItems.Add(card.ItemData);

            AddGemsToPlayer(gemsAmount);

            if (avatarAPI != null && !string.IsNullOrEmpty(card.ItemData.id))
            {
                avatarAPI.TradeItem(card.ItemData.id);
            }

            StartCoroutine(FadeOutAndDestroyCard(card.gameObject));

            cardsProcessedCount++;

            CheckAllItemsProcessed();
        }

        /// <summary>
        /// Fades a card to alpha 0 over 0.3 seconds and adds a CanvasGroup if the card has none.
        /// The card stays in the hierarchy afterwards.
        /// </summary>
        private IEnumerator FadeOutCard(GameObject cardObj)
        {
            var canvasGroup = cardObj.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = cardObj.AddComponent<CanvasGroup>();
            }

            float elapsed = 0f;
            float duration = 0.3f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
                yield return null;
            }

            canvasGroup.alpha = 0f;
        }

        /// <summary>
        /// Used by the per-card paths, which remove the card after its fade. The bulk paths only
        /// fade.
        /// </summary>
        private IEnumerator FadeOutAndDestroyCard(GameObject cardObj)
        {
            yield return StartCoroutine(FadeOutCard(cardObj));
            Destroy(cardObj);
        }

        /// <summary>
        /// Adds one copy of the item to the owned-parts map held by PlayerDataManager. Currency
        /// bundles and items already traded in this reveal are skipped. Nothing is sent to the
        /// server here: it only marks that a sync is due.
        /// </summary>
        private void AddItemToInventory(AvatarItemData itemData)
        {
            if (itemData == null) return;

            if (itemData.IsCurrencyBundle)
            {
                return;
            }

            // A card traded earlier in this reveal is not added as well. Cards are matched by
            // their own item, so a second copy of a traded item is still added.
            if (tradedItems.Contains(itemData))
            {
                return;
            }

            if (PlayerDataManager.Instance != null)
            {
                var ownedParts = PlayerDataManager.Instance.GetOwnedAvatarParts();

                // Duplicates stack. Owning 2 and keeping another gives 3, and a new id starts at
                // 1.
                if (ownedParts.ContainsKey(itemData.id))
                {
                    ownedParts[itemData.id]++;
                }
                else
                {
                    ownedParts[itemData.id] = 1;
                }

                PlayerDataManager.Instance.UpdateOwnedAvatarParts(ownedParts);

                // When trading is disabled, the kept item is also equipped in its category slot of
                // the avatar data.
                if (disableTrading && !string.IsNullOrEmpty(itemData.category))
                {
                    var avatarData = PlayerDataManager.Instance.GetAvatarData();
                    avatarData[itemData.category] = itemData.id;
                    PlayerDataManager.Instance.UpdateAvatarData(avatarData);
                }

                pendingAvatarSync = true;
            }
        }

        /// <summary>
        /// Zero or negative amounts are ignored, so a card with no trade value changes nothing.
        /// </summary>
        private void AddGemsToPlayer(long gemsAmount)
        {
            if (gemsAmount <= 0) return;

            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.AddGems(gemsAmount);
            }
        }

        /// <summary>
        /// A card counts as remaining when its object is active, it has a controller, and it has no
        /// CanvasGroup or one with alpha above 0.5. Cards already faded by a bulk action fail the
        /// last test.
        /// </summary>
        private List<ItemCardController> GetRemainingCards()
        {
            var cards = new List<ItemCardController>();
            if (itemCardsContainer == null) return cards;

            foreach (Transform child in itemCardsContainer.transform)
            {
                if (child.gameObject.activeSelf)
                {
                    var card = child.GetComponent<ItemCardController>();
                    if (card != null)
                    {
                        var canvasGroup = child.GetComponent<CanvasGroup>();
                        if (canvasGroup == null || canvasGroup.alpha > 0.5f)
                        {
                            cards.Add(card);
                        }
                    }
                }
            }

            return cards;
        }

        /// <summary>
        /// Trade All shows only when trading is allowed. Keep All follows the requested visibility.
        /// </summary>
        private void UpdateActionButtonsVisibility(bool visible)
        {
            if (keepAllButton != null)
                keepAllButton.gameObject.SetActive(visible);

            if (tradeAllButton != null)
                tradeAllButton.gameObject.SetActive(visible && !disableTrading);
        }

        /// <summary>
        /// Changes only interactability, so the buttons stay visible but cannot be pressed while a
        /// batch runs.
        /// </summary>
        private void SetActionButtonsEnabled(bool enabled)
        {
            if (keepAllButton != null)
                keepAllButton.interactable = enabled;

            if (tradeAllButton != null)
                tradeAllButton.interactable = enabled;
        }

        /// <summary>
        /// Closes once the processed count reaches the number of rewards. With no rewards the check
        /// does nothing, since CreateSortedCardsWithBacksVisible has already closed in that case.
        /// </summary>
        private void CheckAllItemsProcessed()
        {
            int totalItems = currentRewards != null && currentRewards.items != null
                ? currentRewards.items.Count
                : 0;

            if (totalItems == 0) return;

            // Uses >= so that a count above the total still closes.
            if (cardsProcessedCount >= totalItems)
            {
                CloseAndEmitCompleted();
            }
        }

        /// <summary>
        /// Runs once per popup. The active check stops a second call, because the object is
        /// deactivated here.
        /// </summary>
        private void CloseAndEmitCompleted()
        {
            if (!gameObject.activeSelf) return;

            // The sync is sent before deactivation, and the flag is cleared so that a later call
            // does not send it again.
            if (pendingAvatarSync && PlayerDataManager.Instance != null)
            {
                SyncAvatarToServer();
                pendingAvatarSync = false;
            }

            // Deactivating stops this object's running coroutines, and it turns off the button
            // listeners through OnDisable.
            gameObject.SetActive(false);

            OnRevealCompleted?.Invoke();

            // Listeners hear of completion first, and the popup object is destroyed half a second
            // later.
            Destroy(gameObject, 0.5f);
        }

        /// <summary>
        /// Syncs the updated avatar data to the server via API.
        /// Called when items are added to inventory during pack reveal.
        /// </summary>
        private void SyncAvatarToServer()
        {
            if (avatarAPI == null)
            {
                Utilities.Log.W("[PackReveal] Cannot sync - API client not initialized");
                return;
            }

            if (PlayerDataManager.Instance == null)
            {
                Utilities.Log.W("[PackReveal] Cannot sync - PlayerDataManager not available");
                return;
            }

            var avatarData = PlayerDataManager.Instance.GetAvatarData();
            var ownedParts = PlayerDataManager.Instance.GetOwnedAvatarParts();

            if (avatarData == null || ownedParts == null)
            {
                Utilities.Log.W("[PackReveal] Cannot sync - avatar data or owned parts is null");
                return;
            }

            // Both handlers are added before the request and each removes both, so whichever
            // result arrives first unregisters the pair.
            avatarAPI.OnUpdateAvatarSuccess.AddListener(HandleAvatarSyncSuccess);
            avatarAPI.OnUpdateAvatarFailed.AddListener(HandleAvatarSyncFailed);
            avatarAPI.UpdateAvatar(avatarData, ownedParts);
        }

        /// <summary>
        /// The success result needs no local change, since the data was already updated before the
        /// sync. It only unregisters the handlers.
        /// </summary>
        private void HandleAvatarSyncSuccess(Dictionary<string, string> avatarData, Dictionary<string, int> ownedParts)
        {
            if (avatarAPI != null)
            {
                avatarAPI.OnUpdateAvatarSuccess.RemoveListener(HandleAvatarSyncSuccess);
                avatarAPI.OnUpdateAvatarFailed.RemoveListener(HandleAvatarSyncFailed);
            }
        }

        /// <summary>
        /// On failure the error is logged and the handlers are unregistered. The local changes
        /// stay, and no retry is made here.
        /// </summary>
        private void HandleAvatarSyncFailed(string error)
        {
            Utilities.Log.E($"[PackReveal] Failed to sync avatar data to server: {error}");

            if (avatarAPI != null)
            {
                avatarAPI.OnUpdateAvatarSuccess.RemoveListener(HandleAvatarSyncSuccess);
                avatarAPI.OnUpdateAvatarFailed.RemoveListener(HandleAvatarSyncFailed);
            }
        }
    }
}
