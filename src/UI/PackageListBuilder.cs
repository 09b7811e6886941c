/*
 * Orders the store's package dictionaries and chooses which SKUs an offer card shows. Each package
 * is a string-keyed dictionary with entries such as "product_id", "price" and "chips". GetPrice
 * and GetAmount turn whatever numeric or text value the data layer supplied into a float or long,
 * using zero as the fallback. The SKU checks classify product ids by prefix or suffix. For the
 * one-time bundles they also read ownership flags from PlayerDataManager.Instance, so the same
 * input can give different lists once the player buys something. ResolveOfferCardPair uses these
 * checks and falls back in turn from explicit offer ids, to a price ladder, to a default pair, and
 * can swap a rung for its "_bonus" variant.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using UnityEngine;

namespace LorlaVo.UI
{
    public static class PackageListBuilder
    {
        // Shared price extraction (string parse handles API floats).
        public static float GetPrice(Dictionary<string, object> package)
        {
            // A missing dictionary, a missing key or a null value all give 0, so a package with no
            // price sorts first in any ascending ordering.
            if (package == null || !package.TryGetValue("price", out var raw) || raw == null)
                return 0f;

            // Boxed numbers convert directly; double and decimal are narrowed to float and may
            // lose precision.
            switch (raw)
            {
                case float f:
                    return f;
                case double d:
                    return (float)d;
                case decimal m:
                    return (float)m;
                case long l:
                    return l;
                case int i:
                    return i;
            }

            // Any other value, such as the string "9.99", is parsed with the invariant culture so
            // the device locale can't change the decimal separator; unparseable text gives 0.
            if (float.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d2))
                return d2;
            return 0f;
        }

        public static long GetAmount(Dictionary<string, object> package, string key)
        {
            if (package == null || !package.TryGetValue(key, out var raw) || raw == null)
                return 0;

            // Floating values are truncated toward zero by the cast, so 1499.9 becomes 1499.
            switch (raw)
            {
                case long l:
                    return l;
                case int i:
                    return i;
                case double d:
                    return (long)d;
                case float f:
                    return (long)f;
                case decimal m:
                    return (long)m;
            }

            // Text is parsed as an integer only, so "1.5" fails and gives 0.
            if (long.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return 0;
        }

        // Merchandising order: eligible one-time bundles ascending by price, then regular
        // store SKUs ascending by price.
        public static List<Dictionary<string, object>> BuildOrderedPackages(List<Dictionary<string, object>> source)
        {
            // A null source gives a new empty list, which the pinned overload can then insert
            // into.
            if (source == null)
                return new List<Dictionary<string, object>>();

            // Packages that match neither filter are dropped from the result, for example
            // pack_*_bonus variants, bundles the player already owns, unknown prefixes and entries
            // without a product_id.
            var packSource = source
                .Where(p => p.ContainsKey("product_id") && p["product_id"] != null
                            && IsOneTimeBundleEligible(p["product_id"].ToString()))
                .ToList();
            var offerSource = source
                .Where(p => p.ContainsKey("product_id") && p["product_id"] != null
                            && IsRegularStoreSku(p["product_id"].ToString()))
                .ToList();

            // OrderBy is stable, so packages with equal prices keep their source order.
            var ordered = packSource
                .OrderBy(p => GetPrice(p))
                .ToList();
            var offers = offerSource
                .OrderBy(p => GetPrice(p))
                .ToList();

            // Bundles always come before regular SKUs whatever their price, so a 49.99 bundle is
            // listed ahead of a 0.99 pack.
            var combined = new List<Dictionary<string, object>>(ordered.Count + offers.Count);
            combined.AddRange(ordered);
            combined.AddRange(offers);
            return combined;
        }

        // Same order, with an offer-only SKU pinned to the front when it exists in the source.
        public static List<Dictionary<string, object>> BuildOrderedPackages(List<Dictionary<string, object>> source, string pinnedOfferSku)
        {
            var ordered = BuildOrderedPackages(source);
            // Only SKUs ending in "_bonus" can be pinned; for any other value the plain ordering
            // is returned unchanged.
            if (string.IsNullOrEmpty(pinnedOfferSku) || !IsOfferOnly(pinnedOfferSku))
                return ordered;

            // The lookup is done in the raw source because the ordering above drops pack_*_bonus
            // variants.
            var pinned = FindByProductId(source, pinnedOfferSku);
            if (pinned != null)
                ordered.Insert(0, pinned);
            return ordered;
        }

        // One-time bundles stay eligible until the player owns them.
        public static bool IsOneTimeBundleEligible(string productId)
        {
            // Without player data no bundle is eligible, so bundles stay hidden until the manager
            // exists.
            var player = PlayerDataManager.Instance;
            if (player == null)
                return false;

            // Ids are matched exactly; other bundle-looking ids fall to default and are never
            // eligible.
            switch (productId)
            {
                case "welcome_bundle_999":
                    return !player.WelcomeBundlePurchased;
                case "welcome_bundle_4999":
                    return !player.WelcomeBundle4999Purchased;
                case "comeback_bundle_4999":
                    // Comeback is only offered to a player who already owns a Welcome Bundle.
                    return !player.ComebackBundlePurchased
                           && (player.WelcomeBundlePurchased
                               || player.WelcomeBundle4999Purchased);
                default:
                    return false;
            }
        }

        public static bool IsOfferOnly(string productId)
        {
            return !string.IsNullOrEmpty(productId) && productId.EndsWith("_bonus");
        }

        public static bool IsFlashOnly(string productId)
        {
            return !string.IsNullOrEmpty(productId) && productId.StartsWith("flash_");
        }

        // Bundle-styled SKUs: the welcome and comeback bundles.
        public static bool IsBundleStyled(string productId)
        {
            if (string.IsNullOrEmpty(productId))
                return false;

            return productId.StartsWith("welcome_bundle_") || productId.StartsWith("comeback_bundle_");
        }

        // Buyer-facing title override for a bundle-styled SKU. Returns null when no override
        // applies, so the caller can skip title reconciliation. Only comeback bundles get one.
        public static string BundleTitleOverride(string productId)
        {
            if (string.IsNullOrEmpty(productId))
                return null;

            return productId.StartsWith("comeback_bundle_") ? "COMEBACK OFFER" : null;
        }

        // A regular catalog sku: pack_* (but not its offer-only bonus variant) or flash_*.
        public static bool IsRegularStoreSku(string productId)
        {
            if (string.IsNullOrEmpty(productId))
                return false;

            // "pack_999_bonus" is not a regular SKU, while any "flash_" id is, whatever its
            // suffix.
            return (productId.StartsWith("pack_") && !IsOfferOnly(productId)) || IsFlashOnly(productId);
        }

        // Gate for "can this product_id appear in the store at all right now?".
        public static bool IsDisplayable(string productId)
        {
            if (string.IsNullOrEmpty(productId))
                return false;
            // Unlike IsRegularStoreSku, this accepts pack_*_bonus, so offer-only variants count as
            // displayable.
            if (productId.StartsWith("pack_") || IsFlashOnly(productId))
                return true;
            return IsOneTimeBundleEligible(productId);
        }

        public static Dictionary<string, object> FindByProductId(List<Dictionary<string, object>> source, string productId)
        {
            if (source == null || string.IsNullOrEmpty(productId))
                return null;

            // The first match wins when ids are duplicated; ids are compared through ToString, so
            // a numeric id matches its text.
            return source.FirstOrDefault(p => p.ContainsKey("product_id")
                                              && p["product_id"] != null
                                              && p["product_id"].ToString() == productId);
        }

        // IAP store price for a product, or null when IAP is unavailable or the store has
        // no resolvable localized price.
        public static string GetLocalizedPriceOrNull(string productId)
        {
            if (string.IsNullOrEmpty(productId))
                return null;
            // An uninitialized IAP manager gives null instead of whatever placeholder text it
            // might return.
            if (IAPManager.Instance == null || !IAPManager.Instance.IsInitialized)
                return null;

            var price = IAPManager.Instance.GetLocalizedPrice(productId);
            // "---" is the store's no-price text and is mapped to null, so callers only need a
            // null check.
            return price == "---" ? null : price;
        }

        // Resolve the packages an offer card should advertise: offer display.product_ids
        // first, then price-ladder neighbors of the offer's SKU, then the default pair.
        public static List<string> ResolveOfferCardPair(OfferData offer, List<Dictionary<string, object>> packages)
        {
            if (offer == null || packages == null)
                return new List<string>();

            // Explicit ids are kept in their given order, filtered to ones renderable from this
            // package list, de-duplicated and capped at two.
            var explicitIds = ReadDisplayStringList(offer.display, "product_ids")
                .Where(id => IsRenderable(id, packages))
                .Distinct()
                .Take(2)
                .ToList();
            if (explicitIds.Count > 0)
                return explicitIds;

            var ladder = PriceLadder(packages);
            // An abandoned product in the offer context takes precedence over the offer's own SKU.
            // The bonus suffix is stripped, so "pack_4999_bonus" anchors at "pack_4999".
            var anchorSku = ReadDisplayString(offer.context, "abandoned_product_id") ?? offer.product_id;
            anchorSku = ToBaseSku(anchorSku);

            // Flash SKUs are not ladder rungs and must never be a comparison baseline —
            // render the deal's own SKU instead.
            if (IsFlashOnly(anchorSku))
                return IsRenderable(anchorSku, packages) ? new List<string> { anchorSku } : new List<string>();

            // The ladder never holds flash or offer-only SKUs, so such an anchor, or a null one,
            // gives -1 here.
            var anchorIndex = anchorSku != null ? ladder.IndexOf(anchorSku) : -1;
            // With ladder [pack_999, pack_4999, pack_9999], anchor pack_4999 (index 1) gives
            // baseline pack_999 and focus pack_4999, while anchor pack_999 (index 0) gives
            // baseline pack_999 and focus pack_4999. The focus may then become its bonus variant.
            if (anchorIndex >= 0 && ladder.Count > 1)
            {
                // At the bottom rung there is no previous rung for the baseline, so the
                // next rung up becomes the focus tier instead.
                var baseline = anchorIndex == 0 ? ladder[0] : ladder[anchorIndex - 1];
                var focusRung = anchorIndex == 0 ? ladder[1] : ladder[anchorIndex];
                return new List<string>
                {
                    baseline,
                    BonusVariantOrBase(focusRung, packages)
                };
            }

            // A one-rung ladder that contains the anchor shows just that rung.
            if (anchorIndex >= 0)
                return new List<string> { ladder[anchorIndex] };

            // The default pair is used only if both SKUs are renderable; otherwise it is skipped
            // completely.
            var defaultPair = new List<string> { "pack_999", "pack_4999" };
            var defaultRungs = defaultPair.Where(id => IsRenderable(id, packages)).ToList();
            if (defaultRungs.Count == 2)
                return new List<string> { defaultRungs[0], BonusVariantOrBase(defaultRungs[1], packages) };

            // As a last resort the two cheapest rungs are shown, or fewer if the ladder is
            // shorter, without bonus substitution.
            return ladder.Take(2).ToList();
        }

        public static string ResolveOfferBonusSku(OfferData offer, List<Dictionary<string, object>> packages)
        {
            var pair = ResolveOfferCardPair(offer, packages);
            // Gives null when neither SKU in the pair ends in "_bonus".
            return pair.FirstOrDefault(IsOfferOnly);
        }

        public static string GetBonusPercentText(List<Dictionary<string, object>> packages, string bonusSku)
        {
            // "100%" is the fallback whenever a real percentage can't be worked out.
            if (!IsOfferOnly(bonusSku))
                return "100%";

            var bonus = FindByProductId(packages, bonusSku);
            var baseline = FindByProductId(packages, ToBaseSku(bonusSku));
            if (bonus == null || baseline == null || !bonus.ContainsKey("chips") || !baseline.ContainsKey("chips"))
                return "100%";

            var bonusChips = GetAmount(bonus, "chips");
            var baseChips = GetAmount(baseline, "chips");
            // A missing or zero base amount, or a bonus that isn't larger than the base, also
            // falls back to "100%".
            if (baseChips <= 0 || bonusChips <= baseChips)
                return "100%";

            // With a base of 25000 chips and a bonus of 70000: 45000 * 100 / 25000 = 180, giving
            // "180%". Math.Round's default rounds exact halves to the even neighbour.
            var pct = (long)Math.Round((bonusChips - baseChips) * 100.0 / baseChips);
            return $"{pct}%";
        }

        public static string ToBaseSku(string productId)
        {
            if (productId != null && productId.EndsWith("_bonus"))
                return productId.Substring(0, productId.Length - "_bonus".Length);
            return productId;
        }

        public static bool IsOfferLive(OfferData offer)
        {
            if (offer == null)
                return false;
            // An offer with no expiry, or one that can't be parsed, counts as live indefinitely.
            if (!TryGetOfferExpiryUtc(offer, out var expiresUtc))
                return true;

            return expiresUtc > DateTime.UtcNow;
        }

        public static bool TryGetOfferExpiryUtc(OfferData offer, out DateTime expiresUtc)
        {
            expiresUtc = default;
            if (offer == null || string.IsNullOrEmpty(offer.expires_at))
                return false;

            // A timestamp without an offset is read as UTC; one with an offset is converted to
            // UTC.
            return DateTime.TryParse(
                offer.expires_at,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out expiresUtc);
        }

        private static string BonusVariantOrBase(string baseSku, List<Dictionary<string, object>> packages)
        {
            // Only pack_* rungs are given a bonus variant; a null SKU or any other prefix is
            // returned as it is.
            if (baseSku == null || !baseSku.StartsWith("pack_"))
                return baseSku;

            var bonusSku = baseSku + "_bonus";
            if (FindByProductId(packages, bonusSku) == null)
                return baseSku;

            // If IAP is not ready, the bonus variant is picked just because it exists in the list.
            // Once IAP is ready, the bonus variant also needs a localized price.
            var iapReady = IAPManager.Instance != null && IAPManager.Instance.IsInitialized;
            if (iapReady && GetLocalizedPriceOrNull(bonusSku) == null)
                return baseSku;

            return bonusSku;
        }

        private static bool IsRenderable(string productId, List<Dictionary<string, object>> packages)
        {
            // Both checks must pass: the SKU is displayable right now and it appears in this
            // particular list.
            if (!IsDisplayable(productId))
                return false;
            return FindByProductId(packages, productId) != null;
        }

        // Display-only rung ladder: displayable SKUs ascending by price, pack_* first on
        // equal prices — never offer-only or flash SKUs.
        private static List<string> PriceLadder(List<Dictionary<string, object>> packages)
        {
            // Unlike BuildOrderedPackages, a "price" key is required here. At equal prices, pack_*
            // rungs come before bundles. Distinct keeps the first occurrence, so duplicated ids
            // stay at their cheapest position.
            return packages
                .Where(p => p.ContainsKey("product_id") && p["product_id"] != null
                            && p.ContainsKey("price")
                            && IsDisplayable(p["product_id"].ToString())
                            && !IsOfferOnly(p["product_id"].ToString())
                            && !IsFlashOnly(p["product_id"].ToString()))
                .OrderBy(p => GetPrice(p))
                .ThenBy(p => p["product_id"].ToString().StartsWith("pack_") ? 0 : 1)
                .Select(p => p["product_id"].ToString())
                .Distinct()
                .ToList();
        }

        public static string ReadDisplayString(Dictionary<string, object> dict, string key)
        {
            // Empty text becomes null, so callers' "??" fallbacks apply to it as well.
            if (dict != null && dict.TryGetValue(key, out var value) && value != null)
            {
                var text = value.ToString();
                return string.IsNullOrEmpty(text) ? null : text;
            }
            return null;
        }

        public static List<string> ReadDisplayStringList(Dictionary<string, object> dict, string key)
        {
            var result = new List<string>();
            if (dict == null || !dict.TryGetValue(key, out var value) || value == null)
                return result;

            // Elements are turned into text with ToString, and null elements are skipped.
            if (value is IEnumerable<object> enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item != null)
                        result.Add(item.ToString());
                }
                return result;
            }

            if (value is JArray jArray)
            {
                foreach (var token in jArray)
                {
                    var text = token?.ToString();
                    if (!string.IsNullOrEmpty(text))
                        result.Add(text);
                }
            }

            // A scalar value, such as a single string, gives an empty list rather than a list with
            // one item.
            return result;
        }
    }
}
