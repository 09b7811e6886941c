/*
 * Runs the sports betting screen. Start builds the API client, then asks for the events and the
 * bet history. The events response supplies the stake limits, which AddToSlip checks and which
 * each fixture row receives together with AddToSlip as its callback. Rows hand SportsBetSlipItems
 * to AddToSlip, which appends the valid ones to slip; RefreshSlip redraws the slip label and
 * enables the place button. PlaceBets hands a copy of the slip to PlaceNext, which sends one bet
 * per callback while isPlacing blocks a second run, and the history reloads once anything is
 * placed.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.SportsBetting
{
    /// <summary>
    /// Screen controller of the sports betting scene. Loads the events into fixture rows, keeps
    /// the bet slip the rows add to, places the slip as one straight bet per item, and shows the
    /// player's bet history. Odds, limits and the balance come from the server.
    /// </summary>
    public class SportsBettingSceneController : MonoBehaviour
    {
        [Header("Configuration")]
        [SerializeField] private APIConfig apiConfig;
        [SerializeField] private SportsBettingConfigSO config;

        [Header("Fixtures")]
        [SerializeField] private Transform fixtureListContainer;
        [SerializeField] private SportsFixtureRowController fixtureRowPrefab;

        [Header("Bet Slip")]
        [SerializeField] private TextMeshProUGUI slipLabel;
        [SerializeField] private Button placeBetsButton;

        [Header("Bet History")]
        [SerializeField] private Transform historyListContainer;
        [SerializeField] private BetHistoryRowController historyRowPrefab;

        [Header("Status")]
        [SerializeField] private TextMeshProUGUI statusLabel;

        private SportsBettingAPIClient apiClient;
        private SportsStakeLimits limits;
        private readonly List<SportsBetSlipItem> slip = new List<SportsBetSlipItem>();
        private readonly List<SportsFixtureRowController> fixtureRows = new List<SportsFixtureRowController>();
        private readonly List<BetHistoryRowController> historyRows = new List<BetHistoryRowController>();
        private bool isPlacing;

        private void Start()
        {
            // Falls back to the APIConfig asset in a Resources folder when none is assigned in the
            // inspector.
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }
            apiClient = new SportsBettingAPIClient(apiConfig);

            if (placeBetsButton != null)
            {
                placeBetsButton.onClick.AddListener(PlaceBets);
            }

            // Drawn before any load, so the label starts as "SLIP IS EMPTY" and the place button
            // starts disabled.
            RefreshSlip();
            LoadEvents();
            LoadHistory();
        }

        #region Events

        private void LoadEvents()
        {
            apiClient.GetEvents(response =>
            {
                // Missing limits count as a failure too, because AddToSlip refuses every item
                // while limits is null.
                if (response == null || !response.success || response.limits == null)
                {
                    ShowStatus("Couldn't load the fixtures. Please try again.");
                    return;
                }

                // Kept for AddToSlip's checks and handed to every row built below.
                limits = response.limits;
                BuildFixtureRows(response.events ?? new List<SportsEventData>());
            });
        }

        private void BuildFixtureRows(List<SportsEventData> events)
        {
            // Old rows are destroyed first so a repeated load replaces the list instead of
            // stacking onto it; the null check skips rows already destroyed elsewhere.
            foreach (SportsFixtureRowController row in fixtureRows)
            {
                if (row != null)
                {
                    Destroy(row.gameObject);
                }
            }
            fixtureRows.Clear();

            // The old rows are already cleared at this point, so missing references leave an empty
            // list rather than stale rows.
            if (fixtureListContainer == null || fixtureRowPrefab == null)
            {
                return;
            }

            foreach (SportsEventData evt in events)
            {
                SportsFixtureRowController row = Instantiate(fixtureRowPrefab, fixtureListContainer);
                row.Setup(evt, limits, config, AddToSlip);
                fixtureRows.Add(row);
            }

            // Only an empty list writes a status; a non-empty list leaves the previous status text
            // as it was.
            if (events.Count == 0)
            {
                ShowStatus("No fixtures open for betting right now.");
            }
        }

        #endregion

        #region Bet Slip

        /// <summary>
        /// A stake outside the server's limits, or one whose payout passes the payout cap, is
        /// refused here rather than sent.
        /// </summary>
        private void AddToSlip(SportsBetSlipItem item)
        {
            // limits stays null until an events load succeeds, so items added before then are
            // dropped without a message.
            if (limits == null || item == null)
            {
                return;
            }

            // Both bounds are inclusive: with minStake 100 and maxStake 5000, stakes of 100 and
            // 5000 pass while 99 and 5001 are refused.
            if (item.Stake < limits.minStake || item.Stake > limits.maxStake)
            {
                ShowStatus($"Stake must be between {UtilitiesManager.FormatNumberWithCommas(limits.minStake)} and {UtilitiesManager.FormatNumberWithCommas(limits.maxStake)}.");
                return;
            }

            // Compares the payout stored on the item; it is not recomputed here from stake and
            // odds.
            if (item.PotentialPayout > limits.maxPayout)
            {
                ShowStatus($"Payout can't exceed {UtilitiesManager.FormatNumberWithCommas(limits.maxPayout)}.");
                return;
            }

            slip.Add(item);
            // Clears any refusal message left by an earlier attempt.
            ShowStatus(string.Empty);
            RefreshSlip();
        }

        private void RefreshSlip()
        {
            if (slipLabel != null)
            {
                var text = new StringBuilder();
                long totalStake = 0;
                foreach (SportsBetSlipItem item in slip)
                {
                    text.AppendLine($"{item.HomeTeam} VS {item.AwayTeam}".ToUpper());
                    text.AppendLine($"{item.SelectionLabel}: {UtilitiesManager.FormatNumberWithCommas(item.Stake)} @ {item.OddsDecimal:0.00} - PAYS {UtilitiesManager.FormatNumberWithCommas(item.PotentialPayout)}");
                    totalStake += item.Stake;
                }
                text.Append(slip.Count == 0 ? "SLIP IS EMPTY" : $"TOTAL STAKE {UtilitiesManager.FormatNumberWithCommas(totalStake)}");
                slipLabel.text = text.ToString();
            }

            if (placeBetsButton != null)
            {
                // Disabled while a run is in progress, so a second tap cannot start a parallel run
                // over the same items.
                placeBetsButton.interactable = slip.Count > 0 && !isPlacing;
            }
        }

        #endregion

        #region Placing

        /// <summary>
        /// Places the slip's items one after another, one POST each. Placed items leave the slip;
        /// a refused item stays on it with the server's reason shown.
        /// </summary>
        private void PlaceBets()
        {
            if (isPlacing || slip.Count == 0)
            {
                return;
            }

            // Set and redrawn before the first request, so the button is already disabled when the
            // first POST goes out.
            isPlacing = true;
            RefreshSlip();
            // A copy is walked because each success removes its item from slip: with [A, B, C] and
            // A placed, index 1 of the copy is still B, whereas in the live list it would be C and
            // B would be skipped.
            PlaceNext(new List<SportsBetSlipItem>(slip), 0, 0);
        }

        private void PlaceNext(List<SportsBetSlipItem> items, int index, int placedCount)
        {
            // Past the last item: the run ends, the button is re-evaluated against whatever
            // remains on the slip, and the history reloads only when at least one bet went
            // through.
            if (index >= items.Count)
            {
                isPlacing = false;
                RefreshSlip();
                if (placedCount > 0)
                {
                    LoadHistory();
                }
                return;
            }

            SportsBetSlipItem item = items[index];
            apiClient.PlaceBet(item.EventId, item.SelectionCode, item.Stake, result =>
            {
                if (result.success)
                {
                    // Removal is by reference; the copy holds the same item objects as slip, so
                    // this removes exactly the placed one.
                    slip.Remove(item);
                    placedCount++;
                    // The balance shown elsewhere is replaced by the server's figure after each
                    // placed bet.
                    PlayerDataManager.Instance?.UpdateBalance(result.newBalance);
                    // Counts this run's placements so far, e.g. "2 BETS PLACED" after the second
                    // success; a later refusal overwrites it with the server's reason.
                    ShowStatus($"{placedCount} BET{(placedCount == 1 ? "" : "S")} PLACED");
                }
                else
                {
                    Log.W($"[SportsBettingSceneController] Bet on event {item.EventId} refused: {result.errorMessage}");
                    ShowStatus(result.errorMessage);
                }

                // The next request starts only inside this callback, so bets go strictly one after
                // another, and a refused item does not stop the rest of the run.
                PlaceNext(items, index + 1, placedCount);
            });
        }

        #endregion

        #region History

        private void LoadHistory()
        {
            apiClient.GetMyBets("all", 1, response =>
            {
                if (response == null || !response.success)
                {
                    ShowStatus("Couldn't load your bets.");
                    return;
                }

                // A successful response with no bets list is shown as an empty history.
                BuildHistoryRows(response.bets ?? new List<SportsBetData>());
            });
        }

        private void BuildHistoryRows(List<SportsBetData> bets)
        {
            // Same replace-not-append pattern as the fixture rows.
            foreach (BetHistoryRowController row in historyRows)
            {
                if (row != null)
                {
                    Destroy(row.gameObject);
                }
            }
            historyRows.Clear();

            if (historyListContainer == null || historyRowPrefab == null)
            {
                return;
            }

            foreach (SportsBetData bet in bets)
            {
                BetHistoryRowController row = Instantiate(historyRowPrefab, historyListContainer);
                row.Setup(bet);
                historyRows.Add(row);
            }
        }

        #endregion

        /// <summary>
        /// Without a status label, messages are dropped; an empty string clears the line.
        /// </summary>
        private void ShowStatus(string message)
        {
            if (statusLabel != null)
            {
                statusLabel.text = message;
            }
        }
    }
}
