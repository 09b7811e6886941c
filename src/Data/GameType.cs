using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LorlaVo.Data
{
    /// <summary>
    /// Defines the types of games available in the application.
    /// Used for data storage and application logic.
    /// </summary>
    public enum GameType
    {
        /// <summary>
        /// Stored as its ordinal in data, so new members go at the end to keep saved values.
        /// </summary>
        Blackjack,
        Poker,
        Plinko,
        Roulette,
		Slots,
        Craps,
    }
}
