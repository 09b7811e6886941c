using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Managers;

namespace LorlaVo.Data
{
    /// <summary>
    /// A location on the city map: how its button and marker look, the games it offers and the
    /// entry rules a player must meet to play there. A location either lists its games
    /// (availableGames) or, in the older single-game form, is one game described by gameType,
    /// targetScene, tableId and its stakes.
    /// </summary>
    [CreateAssetMenu(fileName = "MapLocation", menuName = "LorlaVo/Map Location")]
    public class MapLocationData : ScriptableObject
    {
        [Header("Identity")]
        public string locationId;
        [Tooltip("Name used in the editor")]
        public string locationName;
        [Tooltip("Name shown to players")]
        public string displayName;
        public string description;

        [Header("Map")]
        public Sprite mapButtonImage;
        [Tooltip("Icon for the info panel; the map button image is used when empty")]
        public Sprite infoPanelIcon;
        [Tooltip("Anchored position of the spawned map button (zero keeps the prefab's position)")]
        public Vector2 mapPosition;

        [Header("Availability")]
        public bool isAvailable = true;
        public string unavailableMessage = "Coming Soon";

        [Header("Games")]
        [Tooltip("Games offered here; with more than one the info panel lists them")]
        public List<GameOption> availableGames = new List<GameOption>();

        [Header("Single Game (Legacy)")]
        public GameType gameType;
        [Tooltip("Scene to load; empty uses the game type's default scene")]
        public string targetScene;
        public string tableId;
        public long minBet;
        public long maxBet;

        [Header("Entry Rules")]
        public LocationEntryRules entryRules;

        /// <summary>
        /// True when the location lists more than one game; otherwise it is shown as a single
        /// game from its own gameType and stakes.
        /// </summary>
        public bool HasMultipleGames => availableGames != null && availableGames.Count > 1;

        /// <summary>
        /// Stakes range of the single-game form, e.g. "100 - 500".
        /// </summary>
        public string GetStakesText()
        {
            return $"{UtilitiesManager.FormatNumber(minBet)} - {UtilitiesManager.FormatNumber(maxBet)}";
        }
    }
}
