using System;
using System.Collections;
using System.Text;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// The PowerPump round client. A game is bet once (/powerpump/start), then played round by
    /// round: round-begin starts the server's timing and gives the pump rate, stop is judged by the
    /// server against the round's target and margin. A won round can be cashed out or followed by
    /// the next; a burst ends the game and forfeits the unbanked winnings.
    /// </summary>
    public class PowerPumpGameManager : MonoBehaviour
    {
        [Header("Configuration")]
        [SerializeField] private PowerPumpConfig config;
        [SerializeField] private APIConfig apiConfig;

        [Header("Timing")]
        [Tooltip("Seconds a won round's result stays on screen before the next round can start")]
        [SerializeField] private float roundResultHoldSeconds = 2f;

        public UnityEvent<PowerPumpPhase> OnPhaseChanged = new UnityEvent<PowerPumpPhase>();
        public UnityEvent<RoundParams> OnRoundParamsReceived = new UnityEvent<RoundParams>();
        public UnityEvent<RoundWinResult> OnRoundWon = new UnityEvent<RoundWinResult>();
        public UnityEvent<RoundFailResult> OnRoundFailed = new UnityEvent<RoundFailResult>();
        public UnityEvent<CashoutResult> OnCashedOut = new UnityEvent<CashoutResult>();
        public UnityEvent<long> OnCumulativeWinningsChanged = new UnityEvent<long>();
        public UnityEvent<long> OnBalanceUpdated = new UnityEvent<long>();
        /// <summary>
        /// Carries the round's pump rate, the display's increase per second.
        /// </summary>
        public UnityEvent<float> OnPumpingStarted = new UnityEvent<float>();
        public UnityEvent OnPumpingStopped = new UnityEvent();
        public UnityEvent<string> OnError = new UnityEvent<string>();
        public UnityEvent<InterruptedRefund> OnInterruptedRefund = new UnityEvent<InterruptedRefund>();

        private string authToken;
        private PumpDisplayController pumpDisplay;

        private PowerPumpPhase phase = PowerPumpPhase.Betting;
        private string sessionId;
        private long betAmount;
        private long cumulativeWinnings;
        private float pumpRate;
        private float pumpStartTime;
        /// <summary>
        /// One request at a time: a second press while the server has not answered is ignored.
        /// </summary>
        private bool isRequestInFlight;
        private Coroutine nextRoundCoroutine;

        public PowerPumpConfig Config => config;
        public long CumulativeWinnings => cumulativeWinnings;

        private void Awake()
        {
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }
        }

        public void SetAuthToken(string token)
        {
            authToken = token;
        }

        /// <summary>
        /// The display whose shown value is reported with each stop.
        /// </summary>
        public void SetPumpDisplayController(PumpDisplayController display)
        {
            pumpDisplay = display;
        }

        #region Player Actions

        public void StartGame(long bet)
        {
            if (phase != PowerPumpPhase.Betting || isRequestInFlight)
            {
                return;
            }

            StartCoroutine(Send("POST", "/powerpump/start", new { betAmount = bet }, json =>
            {
                var result = JsonConvert.DeserializeObject<GameStartResult>(json);
                sessionId = result.SessionId;
                betAmount = bet;
                SetCumulativeWinnings(0);
                ApplyBalance(result.NewBalance);

                OnRoundParamsReceived?.Invoke(new RoundParams
                {
                    Round = result.Round,
                    Target = result.Target,
                    MarginPercent = result.MarginPercent,
                    MarginValue = result.MarginValue,
                    MultiplierRange = result.MultiplierRange,
                    IsGolden = result.IsGolden
                });

                SetPhase(PowerPumpPhase.ReadyToStart);
            }));
        }

        /// <summary>
        /// PLAY between rounds begins the next round; STOP while pumping ends it.
        /// </summary>
        public void OnPlayButtonPressed()
        {
            if (isRequestInFlight)
            {
                return;
            }

            if (phase == PowerPumpPhase.ReadyToStart)
            {
                BeginRound();
            }
            else if (phase == PowerPumpPhase.Pumping)
            {
                StopPumping();
            }
        }

        /// <summary>
        /// Banks the winnings between rounds and ends the game.
        /// </summary>
        public void Cashout()
        {
            if (phase != PowerPumpPhase.ReadyToStart || cumulativeWinnings <= 0 || isRequestInFlight)
            {
                return;
            }

            StartCoroutine(Send("POST", "/powerpump/cashout", new { sessionId }, json =>
            {
                var result = JsonConvert.DeserializeObject<CashoutResult>(json);
                sessionId = null;
                ApplyBalance(result.NewBalance);
                OnCashedOut?.Invoke(result);
                SetPhase(PowerPumpPhase.GameOver);
            }));
        }

        /// <summary>
        /// Back to betting for a new game once the last one is over.
        /// </summary>
        public void ResetGame()
        {
            if (nextRoundCoroutine != null)
            {
                StopCoroutine(nextRoundCoroutine);
                nextRoundCoroutine = null;
            }

            sessionId = null;
            betAmount = 0;
            SetCumulativeWinnings(0);
            OnRoundParamsReceived?.Invoke(new RoundParams());
            SetPhase(PowerPumpPhase.Betting);
        }

        /// <summary>
        /// Asks whether a game was left open by an earlier session. The server ends such a game
        /// and refunds its stake; the refund is announced so the player knows where the chips went.
        /// </summary>
        public void CheckForActiveGame()
        {
            StartCoroutine(Send("GET", "/powerpump/active-game", null, json =>
            {
                var response = JsonConvert.DeserializeObject<ActiveGameResponse>(json);
                if (response?.interruptedRefund == null)
                {
                    return;
                }

                ApplyBalance(response.interruptedRefund.newBalance);
                OnInterruptedRefund?.Invoke(response.interruptedRefund);
            }));
        }

        #endregion

        #region Round Flow

        private void BeginRound()
        {
            StartCoroutine(Send("POST", "/powerpump/round-begin", new { sessionId }, json =>
            {
                var result = JsonConvert.DeserializeObject<RoundBeginResult>(json);
                pumpRate = result.PumpRate;
                pumpStartTime = Time.time;

                OnPumpingStarted?.Invoke(pumpRate);
                SetPhase(PowerPumpPhase.Pumping);
            }));
        }

        private void StopPumping()
        {
            // The display stops at once; the server's judged value replaces it when the answer comes.
            float shownValue = pumpDisplay != null
                ? pumpDisplay.GetDisplayedValue()
                : (Time.time - pumpStartTime) * pumpRate;
            OnPumpingStopped?.Invoke();

            StartCoroutine(Send("POST", "/powerpump/stop", new { sessionId, clientPumpValue = shownValue }, json =>
            {
                JObject body = JObject.Parse(json);
                if (body.Value<bool?>("win") == true)
                {
                    HandleRoundWon(body.ToObject<RoundWinResult>());
                }
                else
                {
                    HandleRoundFailed(body.ToObject<RoundFailResult>());
                }
            }));
        }

        private void HandleRoundWon(RoundWinResult result)
        {
            SetCumulativeWinnings(result.CumulativeWinnings);
            OnRoundWon?.Invoke(result);
            SetPhase(PowerPumpPhase.RoundResult);

            if (result.AutoCashedOut)
            {
                // The last round was won: the server has paid out, so the game ends as a cashout.
                sessionId = null;
                ApplyBalance(result.NewBalance);
                OnCashedOut?.Invoke(new CashoutResult
                {
                    TotalPayout = result.TotalPayout,
                    BetAmount = betAmount,
                    Winnings = result.CumulativeWinnings,
                    RoundsCompleted = result.RoundsCompleted,
                    NewBalance = result.NewBalance
                });
                SetPhase(PowerPumpPhase.GameOver);
                return;
            }

            nextRoundCoroutine = StartCoroutine(ShowNextRound(result.NextRound));
        }

        /// <summary>
        /// The won value stays on the display for a while before the next round's parameters
        /// replace it.
        /// </summary>
        private IEnumerator ShowNextRound(RoundParams nextRound)
        {
            yield return new WaitForSeconds(roundResultHoldSeconds);

            nextRoundCoroutine = null;
            OnRoundParamsReceived?.Invoke(nextRound);
            SetPhase(PowerPumpPhase.ReadyToStart);
        }

        private void HandleRoundFailed(RoundFailResult result)
        {
            sessionId = null;
            ApplyBalance(result.NewBalance);
            OnRoundFailed?.Invoke(result);
            SetCumulativeWinnings(0);
            SetPhase(PowerPumpPhase.GameOver);
        }

        #endregion

        #region Helpers

        private void SetPhase(PowerPumpPhase newPhase)
        {
            phase = newPhase;
            OnPhaseChanged?.Invoke(newPhase);
        }

        private void SetCumulativeWinnings(long winnings)
        {
            cumulativeWinnings = winnings;
            OnCumulativeWinningsChanged?.Invoke(winnings);
        }

        private void ApplyBalance(long balance)
        {
            PlayerDataManager.Instance?.UpdateBalance(balance);
            OnBalanceUpdated?.Invoke(balance);
        }

        /// <summary>
        /// Sends one JSON request with the player's token. A 2xx answer goes to onSuccess; anything
        /// else raises OnError with the server's reason.
        /// </summary>
        private IEnumerator Send(string method, string path, object body, Action<string> onSuccess)
        {
            isRequestInFlight = true;

            using (UnityWebRequest request = new UnityWebRequest(apiConfig.GetEndpoint(path), method))
            {
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                BaseAPIClient.ApplyStandardHeaders(request, authToken);
                request.timeout = apiConfig.requestTimeout;

                yield return request.SendWebRequest();

                isRequestInFlight = false;

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string error = ExtractError(request.downloadHandler?.text)
                        ?? (string.IsNullOrEmpty(request.error) ? $"HTTP {request.responseCode}" : request.error);
                    Log.W($"[PowerPumpGameManager] {method} {path} failed: {error}");
                    OnError?.Invoke(error);
                    yield break;
                }

                try
                {
                    onSuccess(request.downloadHandler.text);
                }
                catch (JsonException ex)
                {
                    Log.E($"[PowerPumpGameManager] Bad response from {path}: {ex.Message}");
                    OnError?.Invoke("Something went wrong. Please try again.");
                }
            }
        }

        private static string ExtractError(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var error = JsonConvert.DeserializeObject<ErrorResponse>(json);
                return error?.message ?? error?.error;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// GET /powerpump/active-game answer; interruptedRefund is null when nothing was refunded.
        /// </summary>
        [Serializable]
        private class ActiveGameResponse
        {
            public InterruptedRefund interruptedRefund;
        }
    }
}
