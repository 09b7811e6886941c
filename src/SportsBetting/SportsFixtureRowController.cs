/*
 * Drives one fixture row. Setup stores the event, stake limits, config and add-to-slip callback,
 * fills the labels, rebuilds one selection button per selection and collapses the row. Tapping a
 * button records currentSelection, highlights it and opens the bet panel. The panel's slider range
 * is bounded by the stake limits, the player's balance and the maximum payout, and the slider
 * keeps currentStake in step-sized amounts. ADD TO SLIP builds a slip item from the event and the
 * selection, hands it to the callback and collapses the row. Setup must run before any tap,
 * because the handlers read the stored event and limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.SportsBetting
{
    // One fixture (event) row in the scrolling fixture list.
    // Collapsed: kickoff + home-team VS away-team with their H2H selectors.
    // Tapping a team selector expands an in-place bet panel (stake + ADD TO SLIP) under the row.
    public class SportsFixtureRowController : MonoBehaviour
    {
        [Header("Condensed View")]
        [SerializeField] private TextMeshProUGUI kickoffLabel;
        [SerializeField] private TextMeshProUGUI homeTeamLabel;
        [SerializeField] private TextMeshProUGUI awayTeamLabel;
        [SerializeField] private Transform selectionButtonContainer;
        [SerializeField] private GameObject selectionButtonPrefab;

        [Header("Row Sizing")]
        [SerializeField] private float collapsedHeight = 100f;
        [SerializeField] private float expandedHeight = 148f;

        [Header("Expanded Bet Panel")]
        [SerializeField] private GameObject betPanel;
        [SerializeField] private Slider stakeSlider;
        [SerializeField] private TextMeshProUGUI stakeSummaryLabel;
        [SerializeField] private Button addToSlipButton;

        private SportsEventData eventData;
        private SportsStakeLimits limits;
        private SportsBettingConfigSO config;
        private Action<SportsBetSlipItem> onAddToSlip;

        private SportsSelectionData currentSelection;
        private long currentStake;
        private LayoutElement layoutElement;
        private readonly List<SportsSelectionButtonController> selectionButtons = new List<SportsSelectionButtonController>();

        private void Awake()
        {
            // A LayoutElement is added if none exists, so SetRowHeight always has something to
            // size.
            layoutElement = GetComponent<LayoutElement>();
            if (layoutElement == null)
            {
                layoutElement = gameObject.AddComponent<LayoutElement>();
            }
        }

        public void Setup(SportsEventData evt, SportsStakeLimits stakeLimits, SportsBettingConfigSO configSO, Action<SportsBetSlipItem> addToSlipCallback)
        {
            eventData = evt;
            limits = stakeLimits;
            config = configSO;
            onAddToSlip = addToSlipCallback;

            if (kickoffLabel != null)
            {
                DateTime local = evt.commenceTime.ToLocalTime();
                // The time is converted to device-local time first, then the whole line is
                // uppercased, including the month name and the zone suffix.
                kickoffLabel.text = $"{local:dd MMMM} : KICK OFF {local:HH:mm} {FormatTimezone(local)}".ToUpper();
            }

            if (homeTeamLabel != null) homeTeamLabel.text = evt.homeTeam.ToUpper();
            if (awayTeamLabel != null) awayTeamLabel.text = evt.awayTeam.ToUpper();

            BuildSelectionButtons();
            Collapse();
        }

        // Formatted as offset-from-UTC (e.g. UTC-4, UTC+5:30) so every row reads the same.
        private static string FormatTimezone(DateTime localTime)
        {
            // The offset is taken for the kickoff time itself, so daylight-saving changes between
            // now and kickoff are reflected.
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(localTime);

            if (offset == TimeSpan.Zero)
            {
                return "UTC";
            }

            string sign = offset < TimeSpan.Zero ? "-" : "+";
            TimeSpan magnitude = offset.Duration();

            // Whole-hour offsets drop the minutes. A −4:00 offset gives "UTC-4", while +5:30 gives
            // "UTC+5:30".
            return magnitude.Minutes == 0
                ? $"UTC{sign}{magnitude.Hours}"
                : $"UTC{sign}{magnitude.Hours}:{magnitude.Minutes:D2}";
        }

        // Top level selection buttons lead straight onto this row's bet panel beneath.
        private void BuildSelectionButtons()
        {
            // Old buttons are destroyed first, so calling Setup again on a reused row does not
            // stack duplicates.
            foreach (SportsSelectionButtonController button in selectionButtons)
            {
                if (button != null)
                {
                    Destroy(button.gameObject);
                }
            }
            selectionButtons.Clear();

            if (selectionButtonContainer == null || selectionButtonPrefab == null || eventData.selections == null)
            {
                return;
            }

            foreach (SportsSelectionData selection in eventData.selections)
            {
                GameObject buttonObject = Instantiate(selectionButtonPrefab, selectionButtonContainer);
                SportsSelectionButtonController button = buttonObject.GetComponent<SportsSelectionButtonController>();

                if (button == null)
                {
                    Log.E("[SportsFixtureRow] SportsSelectionButtonController missing on selection button prefab");
                    continue;
                }

                SportsSelectionData captured = selection;
                // Each button's click passes its own selection back to OnSelectionTapped.
                button.Setup(selection.code, selection.oddsDecimal, () => OnSelectionTapped(captured));
                selectionButtons.Add(button);
            }
        }

        private void OnSelectionTapped(SportsSelectionData selection)
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);

            // Tapping the selection of an already open bet panel closes it.
            if (currentSelection != null && currentSelection.code == selection.code && betPanel != null && betPanel.activeSelf)
            {
                Collapse();
                return;
            }

            currentSelection = selection;
            HighlightSelection(selection.code);
            ExpandBetPanel();
        }

        private void ExpandBetPanel()
        {
            if (betPanel == null) { return; }

            betPanel.SetActive(true);
            SetRowHeight(expandedHeight);

            long balance = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.GetBalance() : 0;
            // The stake is capped so the payout stays within maxPayout. For example, a maxPayout
            // of 100000 at odds 2.50 allows at most 40000.
            long maxAffordableStake = (long)Math.Floor(limits.maxPayout / currentSelection.oddsDecimal);
            // The slider maximum is the smallest of three limits. With maxStake 50000, a balance
            // of 30000 and an affordable stake of 40000, the slider tops out at 30000.
            long sliderMax = Math.Min(Math.Min(limits.maxStake, balance), maxAffordableStake);
            bool canAfford = sliderMax >= limits.minStake;

            if (stakeSlider != null)
            {
                // Listeners are removed before min, max and value are set, so those writes do not
                // run OnSliderChanged. This also stops listeners piling up on repeated expands.
                stakeSlider.onValueChanged.RemoveAllListeners();
                stakeSlider.minValue = limits.minStake;
                // The maximum is never below minStake, so when the player cannot afford a bet the
                // range is not inverted; the slider is made non-interactable instead.
                stakeSlider.maxValue = Math.Max(limits.minStake, sliderMax);
                stakeSlider.value = limits.minStake;
                stakeSlider.interactable = canAfford;
                stakeSlider.onValueChanged.AddListener(OnSliderChanged);
            }

            if (addToSlipButton != null)
            {
                addToSlipButton.onClick.RemoveAllListeners();
                addToSlipButton.onClick.AddListener(OnAddToSlipClicked);
                addToSlipButton.interactable = canAfford;
            }

            currentStake = limits.minStake;
            UpdateStakeSummary(canAfford);
        }

        public void Collapse()
        {
            // Clearing currentSelection makes OnAddToSlipClicked and UpdateStakeSummary do nothing
            // until the next tap.
            currentSelection = null;

            if (betPanel != null)
            {
                betPanel.SetActive(false);
            }

            // Highlighting with null deselects every button whose code is non-null.
            HighlightSelection(null);
            SetRowHeight(collapsedHeight);
        }

        private void SetRowHeight(float height)
        {
            if (layoutElement == null) { return; }
            // Min and preferred height are both set, so the parent layout group uses exactly this
            // height.
            layoutElement.minHeight = height;
            layoutElement.preferredHeight = height;
        }

        private void HighlightSelection(string selectedCode)
        {
            foreach (SportsSelectionButtonController button in selectionButtons)
            {
                if (button != null)
                {
                    button.SetSelected(button.SelectionCode == selectedCode);
                }
            }
        }

        private void OnSliderChanged(float value)
        {
            // The stake step falls back to 100 with no config, and a configured step is raised to
            // at least 1.
            long stakeStep = config != null ? Math.Max(1, config.stakeStep) : 100;
            // The value snaps to the nearest step using Math.Round's to-even rule. With a step of
            // 100, 1260 becomes 1300 and 1250 becomes 1200.
            long snapped = (long)Math.Round((double)value / stakeStep) * stakeStep;
            // Snapping can overshoot, so the result is clamped to the slider range. With a maximum
            // of 1250, a snapped 1300 becomes 1250.
            currentStake = Math.Max(limits.minStake, Math.Min(snapped, (long)stakeSlider.maxValue));
            // The slider is interactable only when affordable, so the summary is refreshed as
            // affordable.
            UpdateStakeSummary(true);
        }

        private void UpdateStakeSummary(bool canAfford)
        {
            if (stakeSummaryLabel == null || currentSelection == null) { return; }

            if (!canAfford)
            {
                stakeSummaryLabel.text = "NOT ENOUGH CHIPS";
                return;
            }

            // The summary reads as the stake, then "@" with the odds to two decimals, then "-
            // PAYS" with the potential payout.
            long potentialPayout = SportsBetSlipItem.CalculatePayout(currentStake, currentSelection.oddsDecimal);
            stakeSummaryLabel.text = $"{UtilitiesManager.FormatNumberWithCommas(currentStake)} @ {currentSelection.oddsDecimal:0.00} - PAYS {UtilitiesManager.FormatNumberWithCommas(potentialPayout)}";
        }

        private void OnAddToSlipClicked()
        {
            if (currentSelection == null) { return; }

            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);

            var item = new SportsBetSlipItem
            {
                EventId = eventData.eventId,
                HomeTeam = eventData.homeTeam,
                AwayTeam = eventData.awayTeam,
                CommenceTime = eventData.commenceTime,
                SelectionCode = currentSelection.code,
                SelectionLabel = currentSelection.code == "draw"
                    ? "DRAW"
                    : $"{currentSelection.label} TO WIN".ToUpper(),
                OddsDecimal = currentSelection.oddsDecimal,
                Stake = currentStake,
                PotentialPayout = SportsBetSlipItem.CalculatePayout(currentStake, currentSelection.oddsDecimal)
            };

            onAddToSlip?.Invoke(item);
            // The row collapses after handing the item over, which clears the selection and closes
            // the panel.
            Collapse();
        }
    }
}
