using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// Action-button panel of the blackjack table: hit, stand, double, split and exit, plus the
    /// balance and last-round labels. Buttons only raise events; BlackjackSceneController decides
    /// what each one does.
    /// </summary>
    public class BlackjackUIController : MonoBehaviour
    {
        [Header("Action Buttons")]
        [SerializeField] private Button hitButton;
        [SerializeField] private Button standButton;
        [SerializeField] private Button doubleButton;
        [SerializeField] private Button splitButton;

        [Header("Navigation")]
        [SerializeField] private Button exitButton;

        [Header("Labels")]
        [SerializeField] private TextMeshProUGUI balanceLabel;
        [SerializeField] private TextMeshProUGUI previousRoundLabel;

        public event Action OnHit;
        public event Action OnStand;
        public event Action OnDouble;
        public event Action OnSplit;
        public event Action OnExit;

        // Actions the server last offered ("hit", "stand", "double", "split")
        private readonly HashSet<string> validActions = new HashSet<string>();
        private bool actionButtonsVisible;

        private void Awake()
        {
            if (hitButton != null) hitButton.onClick.AddListener(() => OnHit?.Invoke());
            if (standButton != null) standButton.onClick.AddListener(() => OnStand?.Invoke());
            if (doubleButton != null) doubleButton.onClick.AddListener(() => OnDouble?.Invoke());
            if (splitButton != null) splitButton.onClick.AddListener(() => OnSplit?.Invoke());
            if (exitButton != null) exitButton.onClick.AddListener(() => OnExit?.Invoke());

            // Action buttons stay hidden until the first turn offers them
            RefreshActionButtons();
        }

        /// <summary>
        /// Keeps only the buttons of the given actions; the others are hidden the next time the
        /// buttons are shown (or at once when they are shown already).
        /// </summary>
        public void SetValidActions(List<string> actions)
        {
            validActions.Clear();
            if (actions != null)
            {
                foreach (var action in actions)
                {
                    if (!string.IsNullOrEmpty(action))
                        validActions.Add(action.ToLowerInvariant());
                }
            }
            RefreshActionButtons();
        }

        public void ShowActionButtons()
        {
            actionButtonsVisible = true;
            RefreshActionButtons();
        }

        public void HideActionButtons()
        {
            actionButtonsVisible = false;
            RefreshActionButtons();
        }

        public void UpdateBalance(long balance)
        {
            if (balanceLabel != null)
                balanceLabel.text = UtilitiesManager.FormatNumber(balance);
        }

        /// <summary>
        /// Shows the last round's net result with its sign, e.g. "+750", "-500" or "0" for a push.
        /// </summary>
        public void UpdatePreviousRoundOutcome(long netChange)
        {
            if (previousRoundLabel == null)
                return;

            if (netChange > 0)
                previousRoundLabel.text = "+" + UtilitiesManager.FormatNumber(netChange);
            else if (netChange < 0)
                previousRoundLabel.text = "-" + UtilitiesManager.FormatNumber(-netChange);
            else
                previousRoundLabel.text = "0";
        }

        private void RefreshActionButtons()
        {
            SetButtonVisible(hitButton, "hit");
            SetButtonVisible(standButton, "stand");
            SetButtonVisible(doubleButton, "double");
            SetButtonVisible(splitButton, "split");
        }

        private void SetButtonVisible(Button button, string action)
        {
            if (button != null)
                button.gameObject.SetActive(actionButtonsVisible && validActions.Contains(action));
        }
    }
}
