using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Data
{
    /// <summary>
    /// The stock ticker's fallback messages and display settings, used when the ticker feed
    /// cannot be fetched. Content may hold the tokens {playerName}, {chipBalance}, {gemBalance}
    /// and {streakCount}.
    /// </summary>
    [CreateAssetMenu(fileName = "TickerMessagesSO", menuName = "LorlaVo/Ticker Messages")]
    public class TickerMessagesSO : ScriptableObject
    {
        [Serializable]
        public class FallbackMessage
        {
            public string messageId;
            [TextArea] public string content;
            public TickerMessageType type;
            public int priority;
        }

        [Header("Messages")]
        public List<FallbackMessage> messages = new List<FallbackMessage>();

        [Header("Display Settings")]
        public float scrollSpeed = 50f;
        public float messagePauseDuration = 2f;
        public bool loopQueue = true;
    }
}
