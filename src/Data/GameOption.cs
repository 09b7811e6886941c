using System;
using UnityEngine;
using LorlaVo.Managers;

namespace LorlaVo.Data
{
    /// <summary>
    /// One game offered at a map location (MapLocationData.availableGames): what the location's
    /// game list shows and where its PLAY button goes.
    /// </summary>
    [Serializable]
    public struct GameOption
    {
        [Tooltip("Name shown in the game list (e.g., 'High Roller Blackjack')")]
        public string displayName;

        public GameType gameType;

        [Tooltip("Icon shown in the game list and above the map marker (optional)")]
        public Sprite gameIcon;

        [Tooltip("Scene to load; empty uses the game type's default scene")]
        public string targetScene;

        [Tooltip("Table id handed to the game scene (e.g., 'high_stakes', 'poker_mid'); empty keeps the previous one")]
        public string tableId;

        public long minBet;
        public long maxBet;

        [Tooltip("False shows the game as coming soon")]
        public bool isAvailable;

        /// <summary>
        /// Stakes range as shown in the game list, e.g. "1,000 - 10,000".
        /// </summary>
        public string GetStakesText()
        {
            return $"{UtilitiesManager.FormatNumber(minBet)} - {UtilitiesManager.FormatNumber(maxBet)}";
        }
    }
}
