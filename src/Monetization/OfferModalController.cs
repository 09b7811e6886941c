using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using DG.Tweening;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Monetization
{
    /// <summary>
    /// In-game wiring for the time-limited offer modal shown at login. Game/API decides
    /// which package is featured; this controller binds it to the prefab's card (the
    /// shared PackagePanelController, in its plain, welcome-bundle or flash style),
    /// shows the discount sticker, the countdown and Clem's speech bubble, and runs the
    /// IAP purchase with an optional ATM balance animation afterwards.
    ///
    /// Close = Decline for resolution purposes ("offer_dismissed"), unless a buy tap
    /// already resolved "offer_tapped". Auto-dismiss after AUTO_DISMISS_SECONDS of idle
    /// keeps a forgotten open modal from waiting forever.
    ///
    /// Clem's line comes from offers.display.sales_text (per-offer), else a random pick
    /// from the inspector-serialized default lines; the bubble hides itself when no line
    /// resolves.
    /// </summary>
    public class OfferModalController : MonoBehaviour
    {
        [Serializable]
        private class PackageSlot
        {
            public PackagePanelController panel;

            [Tooltip("Optional WelcomeBundlePackPanel-styled instance for this slot — activated instead of the regular card when the SKU is a welcome bundle (mirrors the stores' welcomeBundlePackagePrefab variant). Leave empty to render bundles on the regular card.")]
            public PackagePanelController bundlePanel;

            [Tooltip("Optional PackagePanelFlash-styled instance for this slot — activated instead of the regular card when the SKU is a gems-only flash_* pack (mirrors the stores' flashPackagePanelPrefab variant). Leave empty to render flash packs on the regular card.")]
            public PackagePanelController flashPanel;

            public GameObject discountRoot;
            public TMP_Text discountLabel;
            [NonSerialized] public PackagePanelController activePanel;
        }

        [Header("Countdown")]
        [Tooltip("The time readout on the watch face (e.g. \"09:54\") — 'OFFER ENDS IN' stays static art/text on the prefab")]
        [SerializeField] private TMP_Text timerLabel;

        [Header("Buttons")]
        [Tooltip("Optional close X / backdrop button — strongly recommended so the modal is dismissible")]
        [SerializeField] private Button closeButton;

        [Header("Package Cards")]
        [Tooltip("CardA — UNUSED since single-card mode (Aug 4): always hidden at runtime; kept so older prefab wiring doesn't break")]
        [SerializeField] private PackageSlot slotA;

        [Tooltip("CardB — the featured/special package (the only card shown); carries the DiscountSticker")]
        [SerializeField] private PackageSlot slotB;

        [Header("Clem (Pit Boss)")]
        [Tooltip("Clem art root — optional; falls back to a child named 'ClemImage'. Expected hierarchy = the PurchaseScene Cashier paste: SpeechBubblePhase1/2 trail dots + SpeechBubble main with a SpeechText TMP. Swap the root Image's sprite to the Clem art (pitboss-clem-test_200px).")]
        [SerializeField] private GameObject clemRoot;

        [Tooltip("Main speech bubble — optional; falls back to a child named 'SpeechBubble'. Hidden when no line resolves.")]
        [SerializeField] private GameObject speechBubbleRoot;

        [Tooltip("The bubble's TMP label — optional; falls back to a child named 'SpeechLabel' or 'SpeechText'")]
        [SerializeField] private TMP_Text speechLabel;

        [Tooltip("Clem lines when the featured package IS a bonus variant — SET IN THE INSPECTOR (code ships none; empty = bubble hidden). Value claims (\"pays double\") allowed here ONLY, but keep them currency-neutral (flash_*_bonus grants gems, not chips). offers.display.sales_text overrides per-offer via SQL. Approved set: voice/approved/modal_offer-clem-sales.md in the copywriting skill.")]
        [SerializeField] private string[] defaultBonusLines = new string[0];

        [Tooltip("Clem lines when the featured package is a regular or flash SKU — SET IN THE INSPECTOR (code ships none; empty = bubble hidden). Keep value-neutral: no doubling/percent claims, no currency name.")]
        [SerializeField] private string[] defaultGenericLines = new string[0];

        [Header("Post-purchase")]
        [Tooltip("Optional ATMDisplay prefab — played over the modal after a successful purchase (balance count-up, same sequence as PurchaseScene) before the modal closes. Leave empty to close immediately.")]
        [SerializeField] private GameObject atmDisplayPrefab;

        private const float AUTO_DISMISS_SECONDS = 30f;

        /// <summary>
        /// Close/backdrop buttons wired by WireCloseHandlers — ShowAtmSequence makes them
        /// non-interactable while the ATM sequence plays.
        /// </summary>
        private readonly List<Button> wiredCloseButtons = new List<Button>();

        private Action<string> resolver;
        private GameObject atmInstance;  // ATM display instance, destroyed with the modal
        private int userOfferId;
        private DateTime expiresUtc;
        private bool hasExpiry;
        private bool purchaseTapped;
        private bool isProcessingPurchase;
        private float idleSeconds;

        void OnEnable()
        {
            if (IAPManager.Instance != null)
            {
                // The listeners are added and removed with the component's enable and disable.
                // Purchase results that arrive while the modal is disabled are therefore not
                // handled here.
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
            }
        }

        void OnDisable()
        {
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
            }
        }

        void OnDestroy()
        {
            // Destruction without Close() (scene change etc.) — resolve anyway with a
            // null outcome so the caller isn't left waiting.
            if (atmInstance != null) Destroy(atmInstance);
            // When Close already ran, resolver is null here and nothing is reported twice. Only a
            // destruction that bypasses Close reaches the caller, with a null outcome.
            resolver?.Invoke(null);
            resolver = null;
        }

        /// <returns>false when this prefab isn't wired for the offer (caller falls back to default art + direct mapping).</returns>
        public bool TrySetup(OfferData offer, List<Dictionary<string, object>> packages, Action<string> resolve)
        {
            if (offer == null || packages == null || packages.Count == 0) return false;

            // The close and backdrop handlers are wired before setup succeeds, so they are in
            // place even if a later step returns false.
            WireCloseHandlers();

            try
            {
                // One card (Aug 4): the featured/special package IS the offer; slot 2 of
                // the shared pair helper is unused by this surface.
                List<string> ids = PackageListBuilder.ResolveOfferCardPair(offer, packages);
                if (ids.Count == 0) return false;

                resolver = resolve;
                userOfferId = offer.user_offer_id;

                // Only the featured card gets a discount sticker. Source order:
                // 1. explicit per-offer override text (display.discount_text);
                // 2. offer-only (flash_*) featured package → live SKU sticker via the
                // shared bonus% formula; 3. none.
                // Card A (PackageSlotA) is unused since Aug 4.
                string featuredId = ids[ids.Count - 1];
                // Slot index 1 is slot B. The per-offer override text wins. The computed
                // bonus-percent sticker is used only for offer-only SKUs when no override exists.
                string discountText = GetDiscountText(offer, 1);
                if (discountText == null && PackageListBuilder.IsOfferOnly(featuredId))
                    discountText = PackageListBuilder.GetBonusPercentText(packages, featuredId);

                // Passing a null id always hides every panel in slot A and its sticker.
                SetupSlot(slotA, null, packages, null);
                SetupSlot(slotB, featuredId, packages, discountText);
                SetupClem(offer, PackageListBuilder.IsOfferOnly(featuredId));
            }
            catch (Exception e)
            {
                Log.E($"[OfferModal] Setup failed for offer {offer.offer_key}: {e}");
                // The resolver is cleared so that a failed setup never reports an outcome. The
                // caller gets false and handles the offer itself. The close handlers wired above
                // stay attached.
                resolver = null;
                return false;
            }

            // The time is parsed as UTC when it has no zone, and converted to UTC when it has one,
            // so subtracting DateTime.UtcNow is consistent. If parsing fails, hasExpiry stays
            // false, the timer label is cleared, and only the idle timeout or a tap closes the
            // modal.
            hasExpiry = DateTime.TryParse(offer.expires_at, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiresUtc);

            EnsureWatchVisible();
            StartCoroutine(TickCountdown());
            return true;
        }

        /// <summary>
        /// Activates the watch art and the gradient overlay, and turns raycastTarget off
        /// on the decorative graphics (watch, badge, Clem, bubble) so they never block
        /// the close button's raycasts.
        /// </summary>
        private void EnsureWatchVisible()
        {
            string[] showAlways = { "Watch", "WatchBackground", "GradientOverlay" };
            // Turning off raycastTarget for a name also covers every Graphic under it, including
            // inactive ones.
            string[] neverBlock = { "Watch", "WatchBackground", "GradientOverlay", "ForYou", "ForYouBadge", "ClemImage", "SpeechBubble" };

            foreach (string name in showAlways)
            {
                Transform t = FindDeepChild(transform, name);
                if (t != null) t.gameObject.SetActive(true);
            }

            foreach (string name in neverBlock)
            {
                Transform t = FindDeepChild(transform, name);
                if (t == null) continue;
                foreach (Graphic g in t.GetComponentsInChildren<Graphic>(true))
                    g.raycastTarget = false;
            }
        }

        /// <summary>
        /// The designed ways out: the close button by explicit reference, else by the
        /// prefab's convention ("PromoCloseButton"); and the backdrop = the first of
        /// "OverlayBlur"/"Backdrop" whose Graphic has raycastTarget on, wrapped in a
        /// zero-transition Button if it isn't one already. Every exit resolves as
        /// "offer_dismissed" — or null once a buy tap already resolved "offer_tapped".
        /// </summary>
        private void WireCloseHandlers()
        {
            Button close = closeButton;
            if (close == null)
            {
                Transform t = FindDeepChild(transform, "PromoCloseButton");
                if (t != null) close = t.GetComponent<Button>();
            }

            if (close != null)
            {
                // Any listeners wired in the prefab are removed, so the button only closes through
                // Close and the outcome is always reported.
                close.onClick.RemoveAllListeners();
                // purchaseTapped is read when the click happens, not when the handler is wired.
                // After any buy tap, closing reports null because "offer_tapped" was already sent.
                close.onClick.AddListener(() => Close(purchaseTapped ? null : "offer_dismissed"));
                wiredCloseButtons.Add(close);
            }
            else
            {
                Log.W("[OfferModal] No close button found (closeButton field / 'PromoCloseButton') — backdrop tap and auto-dismiss are the only exits");
            }

            foreach (string name in new[] { "OverlayBlur", "Backdrop" })
            {
                Transform t = FindDeepChild(transform, name);
                if (t == null) continue;
                Graphic g = t.GetComponent<Graphic>();
                if (g == null || !g.raycastTarget) continue;
                Button b = t.GetComponent<Button>();
                if (b == null)
                {
                    b = t.gameObject.AddComponent<Button>();
                    // Transition None is used so the backdrop does not tint or flash when pressed.
                    b.transition = Selectable.Transition.None;
                }
                b.onClick.RemoveAllListeners();
                b.onClick.AddListener(() => Close(purchaseTapped ? null : "offer_dismissed"));
                wiredCloseButtons.Add(b);
                // Only the first qualifying backdrop is wired. "OverlayBlur" is preferred over
                // "Backdrop". A backdrop whose Graphic has raycastTarget off could never receive a
                // click, so it is skipped.
                return;
            }
        }

        /// <summary>
        /// DFS by name — the prefab names its parts without fixing where in the
        /// hierarchy they live (transform.Find only matches an exact path).
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string childName)
        {
            foreach (Transform child in parent)
            {
                if (child.name == childName) return child;
                Transform found = FindDeepChild(child, childName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>productId == null disables the slot. The bound panel defaults to the
        /// plain card; a welcome-bundle SKU activates the slot's bonus-styled panel
        /// instead when one is wired (the stores' welcomeBundlePackagePrefab mirror),
        /// and a flash_* SKU activates the slot's flash-styled panel likewise (the
        /// stores' flashPackagePanelPrefab mirror) — exactly one panel is active per slot.</summary>
        private void SetupSlot(PackageSlot slot, string productId, List<Dictionary<string, object>> packages, string discountText)
        {
            if (slot == null) return;
            PackagePanelController[] panels = { slot.panel, slot.bundlePanel, slot.flashPanel };
            if (Array.TrueForAll(panels, v => v == null)) return;  // nothing wired in the inspector

            // When slot.discountRoot isn't assigned, find the DiscountSticker by convention
            // (under any of the slot's panels) instead of requiring inspector wiring.
            if (slot.discountRoot == null)
            {
                foreach (PackagePanelController v in panels)
                {
                    if (v == null) continue;
                    Transform t = FindDeepChild(v.transform, "DiscountSticker");
                    if (t != null) { slot.discountRoot = t.gameObject; break; }
                }
            }

            if (slot.discountLabel == null && slot.discountRoot != null)
            {
                // The sticker's TMP sits on a "BoostLabel" object — find by name so the
                // text is bound regardless of the sticker's nesting depth.
                Transform boost = FindDeepChild(slot.discountRoot.transform, "BoostLabel");
                if (boost != null) slot.discountLabel = boost.GetComponent<TMP_Text>();
            }

            var package = productId != null ? PackageListBuilder.FindByProductId(packages, productId) : null;
            if (package == null)
            {
                foreach (PackagePanelController v in panels) if (v != null) v.gameObject.SetActive(false);
                if (slot.discountRoot != null) slot.discountRoot.SetActive(false);
                return;  // no id or unknown id — leave the card hidden rather than show $/amount 0
            }

            // Flash wins over bundle: mirrors the stores' getPackagePrefab order
            // (flash → welcome bundle → package).
            bool flashStyled = PackageListBuilder.IsFlashOnly(productId);
            bool bundleStyled = PackageListBuilder.IsBundleStyled(productId);
            // Flash takes priority over bundle, and each styled panel is used only when it is
            // wired. Otherwise the code falls back to the plain card, and then to whichever panel
            // exists.
            PackagePanelController panel = flashStyled && slot.flashPanel != null
                ? slot.flashPanel : bundleStyled && slot.bundlePanel != null ? slot.bundlePanel : slot.panel;
            if (panel == null)
            {
                // Flash/bundle style wired but not the plain card — fall back to any card
                // rather than leave the slot blank.
                panel = Array.Find(panels, v => v != null);
            }
            // Every panel except the chosen one is deactivated, which keeps exactly one card
            // visible per slot.
            foreach (PackagePanelController v in panels)
                if (v != null && v != panel) v.gameObject.SetActive(false);
            slot.activePanel = panel;

            // The id is narrowed from long to int.
            int id = (int)PackageListBuilder.GetAmount(package, "id");
            float price = PackageListBuilder.GetPrice(package);
            long chips = PackageListBuilder.GetAmount(package, "chips");
            long gems = PackageListBuilder.GetAmount(package, "gems");

            panel.gameObject.SetActive(true);
            panel.Setup(id, price, chips, gems, productId, PackageListBuilder.GetLocalizedPriceOrNull(productId));
            panel.SetBundleTitle(PackageListBuilder.BundleTitleOverride(productId));
            // Old listeners are cleared so a repeated setup does not start two purchases per tap.
            // The panel's own arguments are ignored in favour of the captured productId and price.
            panel.OnPackageBoughtTemp.RemoveAllListeners();
            panel.OnPackageBoughtTemp.AddListener((_, __, ___) => OnPackageBuyTapped(productId, price));

            bool hasDiscount = !string.IsNullOrEmpty(discountText);
            if (slot.discountRoot != null) slot.discountRoot.SetActive(hasDiscount);
            // Without a discount, the label keeps its previous text but stays hidden because the
            // sticker root is inactive.
            if (slot.discountLabel != null && hasDiscount) slot.discountLabel.text = discountText;
        }

        /// <summary>Expected shape: display.discount_texts = { OFF_A, OFF_B }; falls
        /// back to the scalar display.discount_text for slot B (offers that use the
        /// single-string shape).</summary>
        private static string GetDiscountText(OfferData offer, int slotIndex)
        {
            var list = PackageListBuilder.ReadDisplayStringList(offer.display, "discount_texts");
            // With two or more entries in the list, the indexed entry wins. A shorter list falls
            // back to the scalar field, and only for slot B.
            if (list.Count > slotIndex) return list[slotIndex];
            if (slotIndex != 1) return null;
            return PackageListBuilder.ReadDisplayString(offer.display, "discount_text");
        }

        // ─── Clem speech ─────────────────────────────────────────────

        /// <summary>
        /// Shows the cashier-style speech bubble: trail bubbles pop in first, then the
        /// main bubble with the text, pop-scaled like the cashier's bubble (0.2s from 0 to 1).
        /// Content comes from display.sales_text (per-offer); when unset, a RANDOM pick
        /// from this prefab's inspector-serialized array — the bonus array when the
        /// featured SKU is a bonus one (`isBonusSku`), otherwise the generic one; when
        /// that's empty too, the bubble stays hidden. Nothing is done when neither a
        /// Clem root nor a 'ClemImage' child exists.
        /// </summary>
        private void SetupClem(OfferData offer, bool isBonusSku)
        {
            // Clem art: explicit root, else the 'ClemImage' child convention
            if (clemRoot == null)
            {
                Transform t = FindDeepChild(transform, "ClemImage");
                if (t != null) clemRoot = t.gameObject;
            }
            if (clemRoot == null) return;

            // Defensive: a leftover CashierSpeech under the Clem object would drive the
            // bubble as well — this controller drives Clem's bubble itself.
            CashierSpeech strayCashierSpeech = clemRoot.GetComponentInChildren<CashierSpeech>(true);
            if (strayCashierSpeech != null)
            {
                Log.W("[OfferModal] Removing stray CashierSpeech under ClemImage — OfferModalController drives Clem's bubble");
                Destroy(strayCashierSpeech);
            }

            // Main bubble: explicit root or the prefab's 'SpeechBubble' child; the label
            // lives under it (explicit label, else 'SpeechLabel', else the PurchaseScene
            // paste's 'SpeechText', else anywhere under Clem)
            if (speechBubbleRoot == null)
            {
                Transform t = FindDeepChild(clemRoot.transform, "SpeechBubble");
                if (t != null) speechBubbleRoot = t.gameObject;
            }
            if (speechLabel == null)
            {
                Transform bubble = speechBubbleRoot != null ? speechBubbleRoot.transform : clemRoot.transform;
                Transform t = FindDeepChild(bubble, "SpeechLabel") ?? FindDeepChild(bubble, "SpeechText");
                if (t == null) t = FindDeepChild(clemRoot.transform, "SpeechText");
                if (t != null) speechLabel = t.GetComponent<TMP_Text>();
            }

            clemRoot.SetActive(true);

            // Sales copy: per-offer display.sales_text first;
            // otherwise a fresh random pick from the inspector-serialized defaults
            string line = PackageListBuilder.ReadDisplayString(offer.display, "sales_text");
            if (string.IsNullOrEmpty(line))
            {
                string[] pool = isBonusSku ? defaultBonusLines : defaultGenericLines;
                // Index 0 through Length-1 is used, because Random.Range with ints excludes the
                // upper bound. A null or empty pool leaves the line empty, and the bubble stays
                // hidden.
                if (pool != null && pool.Length > 0)
                    line = pool[UnityEngine.Random.Range(0, pool.Length)];
            }

            bool bubbleVisible = !string.IsNullOrEmpty(line) && speechLabel != null;
            if (!bubbleVisible)
            {
                Log.W($"[OfferModal] No Clem line to show ({(speechLabel == null ? "no speech label found" : (isBonusSku ? "defaultBonusLines" : "defaultGenericLines") + " empty and no sales_text")}) — bubble stays hidden");
            }

            // Resolve both trail bubbles regardless of visibility — the hide loop below
            // must cover them even when bubbleVisible is false, or an editor-left-enabled
            // trail bubble (eg 'SpeechBubblePhase1') strands on screen by itself.
            Transform phase1 = FindDeepChild(clemRoot.transform, "SpeechBubblePhase1");
            Transform phase2 = FindDeepChild(clemRoot.transform, "SpeechBubblePhase2");

            // Everything starts hidden (pop-in activates each one in turn)
            foreach (Transform t in new[] { phase1, phase2, speechBubbleRoot != null ? speechBubbleRoot.transform : (Transform)null })
            {
                if (t != null) t.gameObject.SetActive(false);
            }

            if (!bubbleVisible) return;

            speechLabel.text = line;
            StartCoroutine(PopInBubbles(new[] { phase1, phase2, speechBubbleRoot != null ? speechBubbleRoot.transform : null }));
        }

        /// <summary>Phase1 → 0.15s → Phase2 → 0.15s → main bubble, each scaling 0 → 1 over 0.2s (cashier cadence).</summary>
        private IEnumerator PopInBubbles(Transform[] bubbles)
        {
            var wait = new WaitForSeconds(0.15f);
            foreach (Transform t in bubbles)
            {
                // A missing bubble is skipped without waiting, so the remaining bubbles keep the
                // 0.15-second spacing.
                if (t == null) continue;
                t.gameObject.SetActive(true);
                t.localScale = Vector3.zero;
                // SetLink ties the tween to the bubble's GameObject, so destroying the modal kills
                // the tween rather than leaving it to run against a destroyed transform.
                t.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack).SetLink(t.gameObject);
                yield return wait;
            }
        }

        // ─── Countdown + dismissal ───────────────────────────────────

        private IEnumerator TickCountdown()
        {
            var wait = new WaitForSeconds(1f);
            while (true)
            {
                if (hasExpiry)
                {
                    TimeSpan remaining = expiresUtc - DateTime.UtcNow;
                    // An expiry already in the past closes the modal on the first tick, before any
                    // time is shown.
                    if (remaining.TotalSeconds <= 0d)
                    {
                        Close(purchaseTapped ? null : "offer_dismissed");
                        yield break;
                    }
                    if (timerLabel != null) timerLabel.text = FormatRemaining(remaining);
                }
                else if (timerLabel != null && !string.IsNullOrEmpty(timerLabel.text))
                {
                    timerLabel.text = "";  // no expiry → don't show a stale time
                }

                // The idle clock pauses while a purchase is in flight, so a slow store dialog
                // cannot auto-dismiss the modal. Buy taps and failures reset it to 0. With
                // 1-second ticks it reaches AUTO_DISMISS_SECONDS on the 30th tick, roughly 29
                // seconds after opening.
                if (!isProcessingPurchase)
                {
                    idleSeconds += 1f;
                    if (idleSeconds >= AUTO_DISMISS_SECONDS)
                    {
                        Close(purchaseTapped ? null : "offer_dismissed");
                        yield break;
                    }
                }

                yield return wait;
            }
        }

        /// <summary>Below 1h: MM:SS (prefab's example smallTime "09:54"); at/over 1h: HH:MM.</summary>
        private static string FormatRemaining(TimeSpan remaining)
        {
            // From one hour up, the format switches to hours and minutes. For example, 1h 05m 30s
            // shows "01:05" and 9m 54s shows "09:54". Hours are the total, so 26h shows "26:…" and
            // can exceed two digits.
            if (remaining.TotalHours >= 1d)
                return string.Format("{0:D2}:{1:D2}", (int)remaining.TotalHours, remaining.Minutes);
            return string.Format("{0:D2}:{1:D2}", remaining.Minutes, remaining.Seconds);
        }

        // ─── Buy ─────────────────────────────────────────────────────

        private void OnPackageBuyTapped(string productId, float price)
        {
            // Repeated taps during a pending purchase are ignored. The flag is reset only by a
            // failure. A success closes the modal.
            if (isProcessingPurchase) return;
            // No IAPManager = nothing to buy through. Resolving here would claim a buy
            // attempt for a purchase that could never go through, so log it instead.
            if (IAPManager.Instance == null)
            {
                Log.E($"[OfferModal] Cannot purchase '{productId}' — IAPManager missing");
                return;
            }
            isProcessingPurchase = true;
            idleSeconds = 0f;
            // This disables the buy button on the active panel of each slot, or on the plain panel
            // when none was chosen.
            SetButtonsEnabled(false);

            // First tap = resolution signal (tapped).
            if (!purchaseTapped)
            {
                purchaseTapped = true;
                resolver?.Invoke("offer_tapped");
            }

            var tapTimer = Stopwatch.StartNew();
            AmplitudeManager.Instance?.TrackPurchaseInitiated(productId, price, "OfferModal");
            Log.W($"[OfferModal] tap timing: amplitude {tapTimer.ElapsedMilliseconds}ms");
            // "login_modal" and userOfferId go to the purchase call, which attributes the purchase
            // to this offer.
            IAPManager.Instance.PurchaseProduct(productId, userOfferId, "login_modal");
            Log.W($"[OfferModal] tap timing: PurchaseProduct returned at {tapTimer.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// After a successful purchase, updates the player's data and plays the
        /// PurchaseScene ATM display (balance count-up from pre-purchase to post-purchase
        /// values), closing the modal once its sequence completes — or immediately when
        /// no ATM display is available. The buy tap already resolved, so Close gets null.
        /// </summary>
        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            var pdm = PlayerDataManager.Instance;
            // These are read before UpdateBalance and UpdateGems below. Reading them afterwards
            // would make the ATM count-up start at the final value and add nothing.
            long previousChips = pdm != null ? pdm.Balance : 0;
            long previousGems = pdm != null ? pdm.Gems : 0;

            // Mark one-time bundles as purchased, then apply the new balances
            if (pdm != null)
            {
                // The flags are set before the balances change. Product ids other than these three
                // mark nothing.
                if (productId == "welcome_bundle_999") pdm.SetWelcomeBundlePurchased(true);
                else if (productId == "welcome_bundle_4999") pdm.SetWelcomeBundle4999Purchased(true);
                else if (productId == "comeback_bundle_4999") pdm.SetComebackBundlePurchased(true);
                pdm.UpdateBalance(newBalance);
                pdm.UpdateGems(newGems);
            }

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("chip-handling-medium1.ogg");

            // The added amounts are derived from the balances read before the update. For example,
            // 1,000 chips before and newBalance 6,000 gives chipsAdded 5,000. If PlayerDataManager
            // is missing, both previous values are 0, so the whole new balance counts as added.
            if (ShowAtmSequence(previousChips, previousGems, newBalance - previousChips, newGems - previousGems))
                return;  // Close() runs when the ATM sequence reports completion

            Close(null);  // no ATM display — close immediately
        }

        /// <summary>
        /// Instantiates the ATM display over the modal, hides the rest of the modal
        /// content (backdrop stays so the ATM renders over a dimmed modal, PurchaseScene
        /// style), and fires DisplayTransaction. Returns false if no ATM prefab is wired
        /// or it has no ATMDisplayController.
        /// </summary>
        private bool ShowAtmSequence(long previousChips, long previousGems, long chipsAdded, long gemsAdded)
        {
            if (atmDisplayPrefab == null) return false;

            // Prompt parent so the ATM renders on the scene canvas; modal as fallback
            Transform parent = RebuyOfferPromptService.FindPromptParent();
            if (parent == null) parent = transform;

            GameObject atmRoot = Instantiate(atmDisplayPrefab, parent);

            // Keep the authored scale and shift the prefab so its art ('ATMImage', else
            // the whole prefab) is centered on the parent's rect.
            if (atmRoot.transform is RectTransform atmRootRect && parent is RectTransform cardRect)
            {
                atmRootRect.localScale = Vector3.one;
                // `as RectTransform` gives null when ATMImage has a plain Transform, so the whole
                // prefab root is centered instead.
                RectTransform artRect = FindDeepChild(atmRoot.transform, "ATMImage") as RectTransform ?? atmRootRect;
                var artBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(cardRect, artRect);
                // The offset moves the art's bounds center onto the parent rect's center in parent
                // space. For example, art centered at (40, -20) in a rect centered at (0, 0)
                // shifts the root by (-40, 20).
                var offset = cardRect.rect.center - (Vector2)artBounds.center;
                atmRootRect.anchoredPosition += offset;
            }

            var atmController = atmRoot.GetComponent<ATMDisplayController>();
            if (atmController == null)
            {
                Log.W("[OfferModal] atmDisplayPrefab has no ATMDisplayController — closing without animation");
                Destroy(atmRoot);
                return false;
            }

            // This stops the countdown and idle timer, which would otherwise call Close and
            // destroy the modal mid-animation. It also stops the bubble pop-in coroutine, but that
            // has usually finished by the time a purchase completes.
            StopAllCoroutines();  // countdown must not pop the modal mid-animation

            // The sequence can't be cut short by the close/backdrop buttons
            foreach (Button b in wiredCloseButtons)
                if (b != null) b.interactable = false;

            // Hide modal chrome; keep the backdrop and the ATM itself
            foreach (Transform child in transform)
            {
                // When the ATM is parented to the modal, it is a direct child and must be skipped.
                // Backdrop names are matched only among direct children.
                if (child == atmRoot.transform) continue;
                if (child.name == "Backdrop" || child.name == "OverlayBlur") continue;
                child.gameObject.SetActive(false);
            }

            atmInstance = atmRoot;
            atmRoot.SetActive(true);  // prefab art may ship authored-inactive
            atmController.OnTransactionCompleted.RemoveAllListeners();
            // RemoveAllListeners comes first so that a reused controller does not also fire a
            // listener left from an earlier use. Closing with null works because the buy tap
            // already reported the outcome.
            atmController.OnTransactionCompleted.AddListener(() => Close(null));
            atmController.DisplayTransaction(previousChips, previousGems, chipsAdded, gemsAdded);
            return true;
        }

        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            isProcessingPurchase = false;
            idleSeconds = 0f;
            SetButtonsEnabled(true);
        }

        private void SetButtonsEnabled(bool enabled)
        {
            // activePanel is null until SetupSlot picks one, so the plain panel is the fallback.
            PackagePanelController a = slotA?.activePanel ?? slotA?.panel;
            PackagePanelController b = slotB?.activePanel ?? slotB?.panel;
            if (a != null) a.SetButtonEnabled(enabled);
            if (b != null) b.SetButtonEnabled(enabled);
        }

        // ─── Close ───────────────────────────────────────────────────

        /// <param name="outcome">Resolution outcome ("offer_dismissed" on user close, null when "offer_tapped" was already emitted by a buy tap).</param>
        private void Close(string outcome)
        {
            // The ATM can be parented outside the modal, where Destroy(gameObject) would not reach
            // it.
            if (atmInstance != null) Destroy(atmInstance);  // may live under another parent, so destroy it explicitly

            Action<string> current = resolver;
            // The resolver is taken and cleared before it runs, so if its callback re-enters Close
            // or the object is destroyed during it, OnDestroy and any later Close see null and
            // cannot report a second outcome.
            resolver = null;  // cleared first so the resolver can never fire twice
            current?.Invoke(outcome);
            Destroy(gameObject);
        }
    }
}
