using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Roulette.Data;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace LorlaVo.Roulette.Networking
{
    /// <summary>
    /// HTTP client for the roulette API. Restores the persisted auth tokens on startup.
    /// </summary>
    public class RouletteAPIClient : BaseAPIClient
    {
        // Events
        public UnityEvent<RouletteTablesResponse> OnTablesReceived = new UnityEvent<RouletteTablesResponse>();
        /// <summary>
        /// Raised only when both the transport and the body report success and a result is present,
        /// so listeners always get a non-null result.
        /// </summary>
        public UnityEvent<RouletteSpinResponse> OnSpinComplete = new UnityEvent<RouletteSpinResponse>();
        public UnityEvent<string> OnError = new UnityEvent<string>();

        public RouletteAPIClient(APIConfig config) : base(config)
        {
            // Restore persisted auth tokens on startup.
            var (userToken, refreshToken, _) = Storage.SecureStorage.LoadAuthTokens();
            if (!string.IsNullOrEmpty(userToken))
            {
                UserToken = userToken;
                RefreshToken = refreshToken;
            }
        }

        /// <summary>
        /// Only clears listeners on the three events; coroutines already started keep running and
        /// may invoke an event that now has no listeners.
        /// </summary>
        public void Dispose()
        {
            OnTablesReceived.RemoveAllListeners();
            OnSpinComplete.RemoveAllListeners();
            OnError.RemoveAllListeners();
        }

        /// <summary>
        /// Get the available roulette tables. Fires OnTablesReceived on success or OnError on failure.
        /// </summary>
        public void GetTables()
        {
            StartCoroutine(GetTablesCoroutine());
        }

        /// <summary>
        /// Spin with the given bets. Fires OnSpinComplete on success or OnError on failure.
        /// If no answer comes, callers use GetSpinStatus(requestId) to reconcile rather than
        /// retrying.
        /// </summary>
        public void Spin(string tableId, List<RouletteBet> bets, string requestId)
        {
            StartCoroutine(SpinCoroutine(tableId, bets, requestId));
        }

        /// <summary>
        /// Reconcile endpoint — asks whether the spin with this requestId was recorded. Exactly one
        /// of the three callbacks fires on completion.
        /// </summary>
        public void GetSpinStatus(string requestId, Action<RouletteSpinResponse> onFound, Action onNotFound, Action<string> onError)
        {
            StartCoroutine(GetSpinStatusCoroutine(requestId, onFound, onNotFound, onError));
        }

        private IEnumerator GetTablesCoroutine()
        {
            yield return GetRequest<RouletteTablesResponse>("/roulette/tables", (response) =>
            {
                if (response.success && response.data != null && response.data.success && response.data.tables != null)
                {
                    OnTablesReceived?.Invoke(response.data);
                }
                else
                {
                    string error = response.message ?? "Failed to fetch roulette tables";
                    Log.E($"[RouletteAPIClient] {error}");
                    OnError?.Invoke(error);
                }
            });
        }

        private IEnumerator SpinCoroutine(string tableId, List<RouletteBet> bets, string requestId)
        {
            var request = new RouletteSpinRequest
            {
                table_id = tableId,
                bets = bets,
                request_id = requestId,
                platform_data = AmplitudeManager.Instance?.GetPlatformData()
            };

            yield return PostRequest<RouletteSpinRequest, RouletteSpinResponse>("/roulette/spin", request, (response) =>
            {
                if (response.success && response.data != null)
                {
                    if (response.data.success && response.data.result != null)
                    {
                        OnSpinComplete?.Invoke(response.data);
                    }
                    else
                    {
                        // The server answered but refused the spin; a definite outcome.
                        string error = response.data.error ?? "Spin failed";
                        Log.E($"[RouletteAPIClient] {error}");
                        OnError?.Invoke(error);
                    }
                }
                else
                {
                    // Transport-level failure, where the server may or may not have recorded the
                    // spin.
                    string error = response.message ?? "Failed to process spin";
                    Log.E($"[RouletteAPIClient] {error}");
                    OnError?.Invoke(error);
                }
            });
        }

        private IEnumerator GetSpinStatusCoroutine(string requestId, Action<RouletteSpinResponse> onFound, Action onNotFound, Action<string> onError)
        {
            string url = config.GetEndpoint($"/roulette/spin-status/{requestId}");
            using (var request = UnityWebRequest.Get(url))
            {
                ApplyStandardHeaders(request, UserToken);
                request.timeout = Mathf.CeilToInt(config.rouletteReconcileTimeoutSeconds);

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    string error = string.IsNullOrEmpty(request.error) ? $"HTTP {request.responseCode}" : request.error;
                    Log.E($"[RouletteAPIClient] spin-status failed: {error}");
                    onError?.Invoke(error);
                    yield break;
                }

                try
                {
                    var result = JsonConvert.DeserializeObject<RouletteSpinStatusResponse>(request.downloadHandler.text);
                    // A "found" status must carry a spin with a result, the same as a direct answer.
                    if (result?.status == "found" && result.spin?.result != null)
                    {
                        onFound?.Invoke(result.spin);
                    }
                    else if (result?.status == "not_found")
                    {
                        onNotFound?.Invoke();
                    }
                    else
                    {
                        onError?.Invoke("Malformed reconcile response");
                    }
                }
                catch (Exception ex)
                {
                    Log.E($"[RouletteAPIClient] spin-status parse error: {ex.Message}");
                    onError?.Invoke(ex.Message);
                }
            }
        }
    }
}
