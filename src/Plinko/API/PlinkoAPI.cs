using System;
using System.Collections.Generic;

namespace LorlaVo.Plinko.API
{
    /// <summary>
    /// Response when a Plinko game is started
    /// </summary>
    [Serializable]
    public class PlinkoGameStartedMessage
    {
        public bool success;
        public int gameId;
        public string sessionId;
        public float[] multipliers;
        public long balance;
        public long betAmount;
        public int ballCount;
    }
    
    /// <summary>
    /// Response when a Plinko bonus round is started
    /// </summary>
    [Serializable]
    public class PlinkoBonusStartedMessage
    {
        public bool success;
        public int gameId;
        public string sessionId;
        public float[] multipliers;
        public long betAmount;
        public int ballCount;
        public bool isBonusRound;
    }

    /// <summary>
    /// Response with predetermined ball outcome
    /// </summary>
    [Serializable]
    public class PlinkoBallOutcomeMessage
    {
        public int ballIndex;
        public int targetSlot;
        public float dropPosition;
        public string pathSeed;
        public int[] bounceSequence;
    }

    /// <summary>
    /// Response with server-validated result for a ball
    /// </summary>
    [Serializable]
    public class PlinkoBallValidatedMessage
    {
        public int ballIndex;
        public int validatedSlot;
        public int reportedSlot;
        public float multiplier;
        public long winAmount;
        public long balance;
        public PlinkoValidationResult validation;
        public bool gameComplete;
        public int? bonusProgress;
        public bool? bonusReady;
        /// <summary>
        /// Filled only on the message where gameComplete is true; null otherwise.
        /// </summary>
        public PlinkoGameResults gameResults; // Only if gameComplete = true
    }

    /// <summary>
    /// Validation result containing details about slot differences
    /// </summary>
    [Serializable]
    public class PlinkoValidationResult
    {
        public bool valid;
        public int slotDifference;
        public string reason;
        public int serverSlot;
        public int clientSlot;
        public float elapsedTime;
    }

    /// <summary>
    /// Response with predetermined ball path
    /// </summary>
    [Serializable]
    public class PlinkoBallPathMessage
    {
        public int ballIndex;
        public PlinkoBounce[] path;
        public float dropPosition;
        public string pathSeed;
        public int totalAnimationTime;
    }

    /// <summary>
    /// Response when a ball lands (final result)
    /// </summary>
    [Serializable]
    public class PlinkoBallLandedMessage
    {
        public int ballIndex;
        public int slotIndex;
        public float multiplier;
        public long winAmount;
        public long balance;
        public bool gameComplete;
        public int? bonusProgress;
        public bool? bonusReady;
        public PlinkoGameResults gameResults; // Only if gameComplete = true
    }

    /// <summary>
    /// Represents a single bounce in the ball's path
    /// </summary>
    [Serializable]
    public class PlinkoBounce
    {
        public int row;
        public int pegIndex;
        public float x;
        public float y;
        public string direction; // "left" or "right"
    }

    /// <summary>
    /// Game results for a completed round
    /// </summary>
    [Serializable]
    public class PlinkoGameResults
    {
        public int totalBalls;
        public long totalWin;
        public long betAmount;
        public PlinkoSlotResult[] slotResults;
    }

    /// <summary>
    /// Result for a specific slot
    /// </summary>
    [Serializable]
    public class PlinkoSlotResult
    {
        public int slotIndex;
        public float multiplier;
        public int hits;
        public long totalWin;
    }

    /// <summary>
    /// Bonus triggered notification
    /// </summary>
    [Serializable]
    public class PlinkoBonusTriggeredMessage
    {
        public int progress;
        public int maxProgress;
    }

    /// <summary>
    /// Bonus status response
    /// </summary>
    [Serializable]
    public class PlinkoBonusStatusMessage
    {
        public int progress;
        public int maxProgress;
        public bool ready;
        public string lastClaimedAt;
        public int totalClaimed;
    }

    /// <summary>
    /// Session restored after reconnection
    /// </summary>
    [Serializable]
    public class PlinkoSessionRestoredMessage
    {
        public int gameId;
        public string sessionId;
        public string status; // 'active', 'validated', 'completed'
        public long betAmount;
        public int ballCount;
        public int ballsDropped;
        public long totalWin;
        public bool isBonusRound;
        public float[] multipliers;
        public PlinkoBallDrop[] drops;
    }

    /// <summary>
    /// Individual ball drop data from restored session
    /// </summary>
    [Serializable]
    public class PlinkoBallDrop
    {
        public int ballIndex;
        public int reportedSlot;
        public int validatedSlot;
        public float multiplier;
        public long winAmount;
    }

    /// <summary>
    /// Security warning (app backgrounded or security issue)
    /// </summary>
    [Serializable]
    public class PlinkoSecurityNoticeMessage
    {
        public int ballIndex;
        public string reason;    // 'app_background'
        public string message;   // Human-readable explanation - display in UI
    }

    /// <summary>
    /// Error message from server
    /// </summary>
    [Serializable]
    public class PlinkoErrorMessage
    {
        public string message;
        public string action; // e.g. 'refresh_session'
    }

    /// <summary>
    /// Request object for starting a Plinko game
    /// </summary>
    [Serializable]
    public class PlinkoStartRequest
    {
        public long betAmount;
        public int ballCount;
        public Dictionary<string, object> platform_data;
    }

    /// <summary>
    /// Phase 2 drop request with an optional client seed
    /// </summary>
    [Serializable]
    public class PlinkoDropPhase2Request
    {
        public int ballIndex;
        public float dropPosition;
        public string clientSeed; // Optional client seed for fairness proof
    }
    
    /// <summary>
    /// Request object for submitting ball results
    /// </summary>
    [Serializable]
    public class PlinkoResultRequest
    {
        public int ballIndex;
        public int reportedSlot;
        public PlinkoClientPhysicsData clientPhysicsData;
    }

    /// <summary>
    /// Client-side physics data for a ball drop
    /// </summary>
    [Serializable]
    public class PlinkoClientPhysicsData
    {
        public float dropTime;      // Time from drop to bottom
        public int bounceCount;     // Number of peg bounces
        public float finalX;        // Final X position
        public float finalY;        // Final Y position
    }
    
    /// <summary>
    /// Phase 1 request: request the ball outcome for a drop position
    /// </summary>
    [Serializable]
    public class PlinkoDropRequest
    {
        public int ballIndex;
        public float dropPosition;
    }
    
    /// <summary>
    /// Request object for restoring session on reconnect
    /// </summary>
    [Serializable]
    public class PlinkoSessionRestoreRequest
    {
        public string sessionId;
    }
}
