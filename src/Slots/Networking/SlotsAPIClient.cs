/*
 * Wraps three slot endpoints: machine config, spin, and spin-status reconcile. Each public method
 * only starts a coroutine. Config and spin go through the base class's GetRequest/PostRequest
 * helpers and report through the shared UnityEvents. Spin-status builds its own UnityWebRequest
 * and reports only to the callbacks passed with that call. UserToken, restored in the constructor,
 * is the shared state that the spin-status request sends as its bearer header.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Slots.Data;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace LorlaVo.Slots.Networking
{
    /// <summary>
    /// HTTP client for the slot machine API. Restores the persisted auth tokens on startup.
    /// </summary>
    public class SlotsAPIClient : BaseAPIClient
    {
        // Events
        public UnityEvent<SlotMachineDef> OnConfigReceived = new UnityEvent<SlotMachineDef>();
        /// <summary>
        /// Fires only when both the transport envelope and the server body report success and a
        /// result is present.
        /// </summary>
        public UnityEvent<SlotsSpinResponse> OnSpinComplete = new UnityEvent<SlotsSpinResponse>();
        public UnityEvent<string> OnError = new UnityEvent<string>();

        /// <summary>
        /// The auth tokens are loaded from secure storage before any request can run, so the first
        /// call already carries them.
        /// </summary>
        public SlotsAPIClient(APIConfig config) : base(config)
        {
            // Restore persisted auth tokens on startup.
            var (userToken, refreshToken, _) = Storage.SecureStorage.LoadAuthTokens();
            // The refresh token is taken only together with a non-empty user token, and the third
            // stored value is ignored. With no saved user token, both properties keep their
            // defaults.
            if (!string.IsNullOrEmpty(userToken))
            {
                UserToken = userToken;
                RefreshToken = refreshToken;
            }
        }

        /// <summary>
        /// Releases nothing but the subscribers of the three events. A later Invoke on an event
        /// with no listeners does nothing.
        /// </summary>
        public void Dispose()
        {
            OnConfigReceived.RemoveAllListeners();
            OnSpinComplete.RemoveAllListeners();
            OnError.RemoveAllListeners();
        }

        /// <summary>
        /// Get the machine config catalog (reel layout + paytable) for a machine id.
        /// Fires OnConfigReceived on success or OnError on failure.
        /// </summary>
        public void GetConfig(string machineId)
        {
            StartCoroutine(GetConfigCoroutine(machineId));
        }

        /// <summary>
        /// Spin a machine. Fires OnSpinComplete on success or OnError on failure.
        /// If the outcome is ambiguous (network error after the server may have
        /// already committed), callers can use GetSpinStatus(requestId) to
        /// reconcile rather than retrying.
        /// </summary>
        public void Spin(string machineId, long bet, string requestId)
        {
            StartCoroutine(SpinCoroutine(machineId, bet, requestId));
        }

        /// <summary>
        /// Reconcile endpoint — called after a spin request appears to have
        /// failed with an ambiguous status. At most one of the three callbacks fires on completion.
        /// </summary>
        public void GetSpinStatus(string requestId, Action<SlotsSpinResponse> onFound, Action onNotFound, Action<string> onError)
        {
            StartCoroutine(GetSpinStatusCoroutine(requestId, onFound, onNotFound, onError));
        }

        private IEnumerator GetConfigCoroutine(string machineId)
        {
            yield return GetRequest<SlotsConfigResponse>($"/slots/config?machine={machineId}", (response) =>
            {
                // All four checks must pass. A body with success true but a null machine is still
                // treated as an error.
                if (response.success && response.data != null && response.data.success && response.data.machine != null)
                {
                    OnConfigReceived?.Invoke(response.data.machine);
                }
                else
                {
                    // Fallback order for the message: the server's own error, then the transport
                    // message, then fixed text.
                    string error = response.data?.error ?? response.message ?? "Failed to fetch slot config";
                    Log.E($"[SlotsAPIClient] {error}");
                    OnError?.Invoke(error);
                }
            });
        }

        private IEnumerator SpinCoroutine(string machineId, long bet, string requestId)
        {
            // platform_data is null when AmplitudeManager.Instance is null, because of the ?.
            // access.
            var request = new SlotsSpinRequest
            {
                machine_id = machineId,
                bet = bet,
                request_id = requestId,
                platform_data = AmplitudeManager.Instance?.GetPlatformData()
            };

            // Callers decide whether to reconcile instead of showing a failure straight away.
            yield return PostRequest<SlotsSpinRequest, SlotsSpinResponse>("/slots/spin", request, (response) =>
            {
                // There are two layers of success. The outer response.success and message describe
                // the transport call, while data.success and data.error come from the server's
                // reply body.
                if (response.success && response.data != null)
                {
                    if (response.data.success && response.data.result != null)
                    {
                        OnSpinComplete?.Invoke(response.data);
                    }
                    else
                    {
                        // This branch covers a reply that arrived but was refused, or that has
                        // success true with no result.
                        string error = response.data.error ?? "Spin failed";
                        Log.E($"[SlotsAPIClient] {error}");
                        OnError?.Invoke(error);
                    }
                }
                else
                {
                    string error = response.message ?? "Failed to process spin";
                    Log.E($"[SlotsAPIClient] {error}");
                    OnError?.Invoke(error);
                }
            });
        }

        private IEnumerator GetSpinStatusCoroutine(string requestId, Action<SlotsSpinResponse> onFound, Action onNotFound, Action<string> onError)
        {
            // This request is built directly rather than through the base helpers, so it sets its
            // own headers and timeout and parses the status field itself.
            string url = config.GetEndpoint($"/slots/spin-status/{requestId}");
            using (var request = UnityWebRequest.Get(url))
            {
                ApplyStandardHeaders(request, null);
                // The Authorization header is added only when a token exists. With no token the
                // request goes out without it.
                if (!string.IsNullOrEmpty(UserToken))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {UserToken}");
                }
                // UnityWebRequest.timeout is in seconds, so the call gives up after 5 seconds.
                request.timeout = 5;

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
                {
                    // When Unity supplies no error text, the HTTP code is used instead. For
                    // example, a 500 with an empty error becomes "HTTP 500".
                    string error = string.IsNullOrEmpty(request.error) ? $"HTTP {request.responseCode}" : request.error;
                    Log.E($"[SlotsAPIClient] spin-status failed: {error}");
                    onError?.Invoke(error);
                    yield break;
                }

                try
                {
                    var result = JsonConvert.DeserializeObject<SlotsSpinStatusResponse>(request.downloadHandler.text);
                    // A "found" status with a null spin does not reach onFound. Like any other
                    // status value, or a body that deserializes to null, it falls through to the
                    // malformed branch.
                    if (result?.status == "found" && result.spin != null)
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
                    // Text that is not valid JSON for this shape ends up here, and the exception
                    // message is passed to onError.
                    Log.E($"[SlotsAPIClient] spin-status parse error: {ex.Message}");
                    onError?.Invoke(ex.Message);
                }
            }
        }
    }
}
