/*
 * Wraps the purchase, package-list and daily free-chip endpoints, and each public method starts a
 * coroutine for its request. Every coroutine first loads the stored auth tokens and copies them
 * into the base client's UserToken and RefreshToken, and it stops early when no user token is
 * stored. Results reach callers in three ways. Checkout creation answers through the callback it
 * is given. Packages and free chips are announced through the UnityEvents. The balance refresh
 * writes fresh user data straight into PlayerDataManager.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Events;
using LorlaVo.Utilities;
using LorlaVo.Managers;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for chip package purchases and free chips claim
    /// </summary>
    public class PurchaseAPIClient : BaseAPIClient
    {
        // Events
        public UnityEvent<List<Dictionary<string, object>>> OnPackagesReceived = new UnityEvent<List<Dictionary<string, object>>>();
        /// <summary>
        /// Raised only when the claim response parses; a missing new_balance or
        /// last_free_chips_claim arrives as 0.
        /// </summary>
        public UnityEvent<long, long> OnFreeChipsClaimed = new UnityEvent<long, long>(); // newBalance, lastClaimTime
        public UnityEvent<string> OnPurchaseError = new UnityEvent<string>(); // error message

        public PurchaseAPIClient(APIConfig config) : base(config) { }

        /// <summary>
        /// Create Stripe checkout session for purchasing a chip package
        /// </summary>
        public void CreateStripeCheckoutSession(string productId, string successUrl, string cancelUrl, Action<bool, string, string> callback)
        {
            StartCoroutine(CreateStripeCheckoutSessionCoroutine(productId, successUrl, cancelUrl, callback));
        }

        private IEnumerator CreateStripeCheckoutSessionCoroutine(string productId, string successUrl, string cancelUrl, Action<bool, string, string> callback)
        {
            // Tokens are read from storage on each call, so credentials saved since the last
            // request are used by the next one.
            var (userToken, refreshToken, expiresAt) = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            if (string.IsNullOrEmpty(userToken))
            {
                // The callback arguments are (succeeded, checkout url, error message); with no
                // stored token it fails at once without sending any request.
                callback?.Invoke(false, null, "Not logged in");
                yield break;
            }
            UserToken = userToken;
            RefreshToken = refreshToken;

            var body = new StripeCheckoutRequest
            {
                product_id = productId,
                success_url = successUrl,
                cancel_url = cancelUrl
            };

            yield return PostRequest<StripeCheckoutRequest, StripeCheckoutResponse>("/purchases/create-checkout-session", body, response =>
            {
                // Success needs a successful wrapper, a data payload and a non-empty url; a
                // successful response with an empty url still reports failure and passes
                // response.message, which may be null.
                if (response.success && response.data != null && !string.IsNullOrEmpty(response.data.url))
                {
                    callback?.Invoke(true, response.data.url, null);
                }
                else
                {
                    callback?.Invoke(false, null, response.message);
                }
            }, includeAuth: false);
        }

        /// <summary>
        /// Refresh user data (balance, gems) after a successful Stripe payment.
        /// The server processes the chips when Stripe redirects to the success page;
        /// this client just needs to re-fetch /auth/user to pick up the new balance.
        /// </summary>
        public void RefreshUserData()
        {
            StartCoroutine(RefreshUserDataCoroutine());
        }

        private IEnumerator RefreshUserDataCoroutine()
        {
            var (userToken, refreshToken, expiresAt) = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            // With no stored token the refresh ends silently: nothing is logged and no event
            // fires.
            if (string.IsNullOrEmpty(userToken))
            {
                yield break;
            }
            UserToken = userToken;
            RefreshToken = refreshToken;

            yield return GetRequest<UserData>("auth/user", response =>
            {
                if (response.success && response.data != null)
                {
                    // The fetched user data is applied only when a PlayerDataManager instance
                    // exists; otherwise the result is dropped.
                    PlayerDataManager.Instance?.UpdatePlayerData(response.data);
                }
                else
                {
                    Log.W("[PurchaseAPI] Refresh after Stripe failed: " + response.message);
                }
            });
        }

        /// <summary>
        /// Fetch available chip packages
        /// </summary>
        public void FetchPackages()
        {
            StartCoroutine(FetchPackagesCoroutine());
        }

        private IEnumerator FetchPackagesCoroutine()
        {
            var (userToken, refreshToken, expiresAt) = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            if (string.IsNullOrEmpty(userToken))
            {
                Log.E("[PurchaseAPI] No auth token found");
                // OnPackagesReceived fires in every branch of this coroutine and carries an empty
                // list on a missing token, a failed request or a parse error, so listeners see
                // failure only as an empty list plus the logged error.
                OnPackagesReceived?.Invoke(new List<Dictionary<string, object>>());
                yield break;
            }
            UserToken = userToken;
            RefreshToken = refreshToken;

            string endpoint = "/packages";

            yield return GetRequest<JObject>(endpoint, response =>
            {
                if (response.success && response.data != null)
                {
                    try
                    {
                        var packages = ParsePackages(response.data);
                        OnPackagesReceived?.Invoke(packages);
                    }
                    catch (Exception e)
                    {
                        Log.E($"[PurchaseAPI] Failed to parse packages: {e.Message}");
                        OnPackagesReceived?.Invoke(new List<Dictionary<string, object>>());
                    }
                }
                else
                {
                    Log.E($"[PurchaseAPI] Failed to fetch packages: {response.message}");
                    OnPackagesReceived?.Invoke(new List<Dictionary<string, object>>());
                }
            });
        }

        /// <summary>
        /// Returns an empty list when data has no packages key or its value is not an array. Each
        /// element is converted to a string-keyed dictionary in which nested objects and arrays
        /// stay as Json.NET tokens; an element that is not an object throws, and the caller turns
        /// that into an empty list.
        /// </summary>
        private List<Dictionary<string, object>> ParsePackages(JObject data)
        {
            var packages = new List<Dictionary<string, object>>();

            if (data.ContainsKey("packages"))
            {
                var packagesArray = data["packages"] as JArray;
                if (packagesArray != null)
                {
                    foreach (var pkg in packagesArray)
                    {
                        var packageDict = pkg.ToObject<Dictionary<string, object>>();
                        packages.Add(packageDict);
                    }
                }
            }

            return packages;
        }

        /// <summary>
        /// Claim free chips (daily claim)
        /// </summary>
        public void ClaimFreeChips()
        {
            StartCoroutine(ClaimFreeChipsCoroutine());
        }

        private IEnumerator ClaimFreeChipsCoroutine()
        {
            var (userToken, refreshToken, expiresAt) = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            // Each branch of this coroutine raises exactly one of OnFreeChipsClaimed or
            // OnPurchaseError, starting here with the missing-token case.
            if (string.IsNullOrEmpty(userToken))
            {
                Log.E("[PurchaseAPI] No auth token found");
                OnPurchaseError?.Invoke("Not authenticated");
                yield break;
            }
            UserToken = userToken;
            RefreshToken = refreshToken;

            string endpoint = "/balance/claim-free-chips";

            // The claim is posted with a null body.
            yield return PostRequest<object, JObject>(endpoint, null, response =>
            {
                if (response.success && response.data != null)
                {
                    try
                    {
                        // Value<long>() throws on a value it cannot convert, which lands in the
                        // catch below and is reported as a processing failure instead of a claim.
                        long newBalance = response.data["new_balance"]?.Value<long>() ?? 0;
                        long lastClaimTime = response.data["last_free_chips_claim"]?.Value<long>() ?? 0;

                        OnFreeChipsClaimed?.Invoke(newBalance, lastClaimTime);
                    }
                    catch (Exception e)
                    {
                        Log.E($"[PurchaseAPI] Failed to parse claim response: {e.Message}");
                        OnPurchaseError?.Invoke("Failed to process claim");
                    }
                }
                else
                {
                    Log.E($"[PurchaseAPI] Failed to claim free chips: {response.message}");

                    // Check if it's a cooldown error
                    int? timeRemaining = response.data?["time_remaining"]?.Value<int>();
                    // A failed claim may still carry data with time_remaining in seconds; integer
                    // division truncates to whole hours, so 7200 gives 2 and 5400 gives 1.
                    if (timeRemaining.HasValue && timeRemaining.Value > 0)
                    {
                        int hoursRemaining = timeRemaining.Value / 3600;
                        OnPurchaseError?.Invoke($"Please wait {hoursRemaining} hours before claiming again");
                    }
                    else
                    {
                        // Without a positive time_remaining the server message is passed on, or a
                        // fixed text when that message is null.
                        OnPurchaseError?.Invoke(response.message ?? "Claim failed");
                    }
                }
            }, includeAuth: false);
        }

        /// <summary>
        /// Request body for checkout creation, filled from CreateStripeCheckoutSession's arguments.
        /// </summary>
        [Serializable]
        private class StripeCheckoutRequest
        {
            public string product_id;
            public string success_url;
            public string cancel_url;
        }

        /// <summary>
        /// Payload of a successful checkout response; only url is read, and it is the address
        /// handed to the callback.
        /// </summary>
        [Serializable]
        private class StripeCheckoutResponse
        {
            public string url;
            public string session_id;
        }
    }
}
