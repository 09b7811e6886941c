/*
 * Shows the player's daily rank on two leaderboards, poker winnings and casino winnings, and opens
 * the leaderboard scene from a button. RefreshData creates one LeaderboardAPIClient per board from
 * the APIConfig resource the first time it runs, puts a placeholder in both labels, subscribes a
 * one-shot handler to each client and starts both requests. Each handler unsubscribes itself and
 * writes the rank that ExtractRank finds. OnDisable drops the button listener and any pending data
 * handlers, so a response that arrives after the panel is hidden does not touch the labels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Controller for the Leaderboard promotion panel.
    /// Fetches daily poker_winnings and casino_winnings leaderboards
    /// and displays the current user's rank for each game type.
    /// </summary>
    public class LeaderboardPromoPanelController : MonoBehaviour
    {
        [Header("Rank Display")]
        [SerializeField] private TextMeshProUGUI pokerRankLabel;
        [SerializeField] private TextMeshProUGUI casinoRankLabel;

        [Header("Navigation")]
        [SerializeField] private Button goButton;

        /// <summary>
        /// Separate clients for the two boards, so each data event only reaches the handler for its
        /// own game type.
        /// </summary>
        private LeaderboardAPIClient pokerAPI;
        private LeaderboardAPIClient casinoAPI;

        private void OnEnable()
        {
            if (goButton != null)
                goButton.onClick.AddListener(OnGoPressed);
        }

        private void OnDisable()
        {
            if (goButton != null)
                goButton.onClick.RemoveListener(OnGoPressed);

            UnsubscribeAPIs();
        }

        public void RefreshData()
        {
            EnsureAPIClients();

            // Placeholder shown until the matching response arrives; it stays if no response
            // comes.
            if (pokerRankLabel != null) pokerRankLabel.text = "...";
            if (casinoRankLabel != null) casinoRankLabel.text = "...";

            pokerAPI.OnLeaderboardDataReceived.AddListener(HandlePokerData);
            casinoAPI.OnLeaderboardDataReceived.AddListener(HandleCasinoData);

            pokerAPI.GetLeaderboard("daily", "poker_winnings");
            casinoAPI.GetLeaderboard("daily", "casino_winnings");
        }

        private void EnsureAPIClients()
        {
            // Clients are created once and reused across refreshes; creation is skipped only when
            // both already exist.
            if (pokerAPI != null && casinoAPI != null) return;

            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[LeaderboardPromoPanel] APIConfig not found in Resources");
                return;
            }

            pokerAPI = new LeaderboardAPIClient(config);
            casinoAPI = new LeaderboardAPIClient(config);
        }

        private void HandlePokerData(List<LeaderboardEntry> entries)
        {
            // The handler removes itself, so each subscription made by RefreshData handles exactly
            // one response.
            pokerAPI.OnLeaderboardDataReceived.RemoveListener(HandlePokerData);
            if (pokerRankLabel != null)
                pokerRankLabel.text = ExtractRank(entries);
        }

        private void HandleCasinoData(List<LeaderboardEntry> entries)
        {
            casinoAPI.OnLeaderboardDataReceived.RemoveListener(HandleCasinoData);
            if (casinoRankLabel != null)
                casinoRankLabel.text = ExtractRank(entries);
        }

        private string ExtractRank(List<LeaderboardEntry> entries)
        {
            // Uses the entry flagged as the current user; for example rank 12 gives "#12", while
            // no such entry or a null rank gives "Unranked".
            LeaderboardEntry currentUser = entries.Find(e => e.isCurrentUser);
            if (currentUser != null && currentUser.rank.HasValue)
                return $"#{currentUser.rank.Value}";
            return "Unranked";
        }

        private void UnsubscribeAPIs()
        {
            if (pokerAPI != null) pokerAPI.OnLeaderboardDataReceived.RemoveListener(HandlePokerData);
            if (casinoAPI != null) casinoAPI.OnLeaderboardDataReceived.RemoveListener(HandleCasinoData);
        }

        private void OnGoPressed()
        {
            AmplitudeManager.Instance?.TrackEvent("promotion_panel_tapped", new Dictionary<string, object>
            {
                { "promo_type", "leaderboards" }
            });
            SceneTransitionManager.Instance?.GoToLeaderboardScene();
        }
    }
}
