using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using LorlaVo.SeasonPass;
using LorlaVo.UI.Lobby;
using LorlaVo.Roulette.Data;

namespace LorlaVo.UI
{
    /// <summary>
    /// Destination for the skip button on the splash screen.
    /// </summary>
    public enum SkipDestination
    {
        /// <summary>
        /// Chooses the scene the skip button opens.
        /// </summary>
        Poker,
        Blackjack
    }
}
