using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorlaVo.Slots.Data
{
    /// <summary>
    /// Response for GET /slots/config?machine=<id>
    /// </summary>
    [Serializable]
    public class SlotsConfigResponse
    {
        public bool success;
        public string error;
        public SlotMachineDef machine;
    }

    [Serializable]
    public class SlotMachineDef
    {
        public string machineId;
        public string displayName;
        public int mathVersion;
        /// <summary>
        /// Each inner array is one reel strip of symbol ids.
        /// </summary>
        public string[][] reels;       // each reel is a strip of symbol ids
        public long[] stakes;          // allowed bets
        public long minBet;
        public long maxBet;
        public long betStep;
        /// <summary>
        /// Payouts keyed by symbol id.
        /// </summary>
        public Dictionary<string, int> pays;
        public int bigWinMultiple;
        public double expectedRTP;
    }

    /// <summary>
    /// Request for POST /slots/spin. Carries only the machine, bet, and an idempotency key.
    /// </summary>
    [Serializable]
    public class SlotsSpinRequest
    {
        public string machine_id;
        public long bet;
        public string request_id;
        /// <summary>
        /// Can be null when AmplitudeManager.Instance is null.
        /// </summary>
        public Dictionary<string, object> platform_data;
    }

    [Serializable]
    public class SlotsSpinResponse
    {
        public bool success;
        public string error;
        /// <summary>
        /// GET /slots/spin-status returns this same shape inside SlotsSpinStatusResponse.spin, so
        /// the reconcile path and a direct spin deliver the same type.
        /// </summary>
        public long gameId;
        public string sessionId;
        public SlotsSpinResult result;
        public long newBalance;
    }

    [Serializable]
    public class SlotsSpinResult
    {
        /// <summary>
        /// One stop per reel.
        /// </summary>
        public int[] stops;
        public string[] line;
        public string[][] window;
        public string winType;
        public long bet;
        public long winAmount;
        public long netResult;
        public string seedHash;
        public string serverSeed;
    }

    /// <summary>
    /// Response for GET /slots/spin-status/{request_id} — the reconcile path used after an
    /// ambiguous network failure mid-spin.
    /// </summary>
    [Serializable]
    public class SlotsSpinStatusResponse
    {
        /// <summary>
        /// Any value other than these two is reported by the client as a malformed response.
        /// </summary>
        public string status; // "found" | "not_found"
        public SlotsSpinResponse spin; // used when status == "found"
    }
}
