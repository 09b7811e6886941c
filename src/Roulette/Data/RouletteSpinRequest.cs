using System;
using System.Collections.Generic;

namespace LorlaVo.Roulette.Data
{
    /// <summary>
    /// Body of POST /roulette/spin. request_id is the idempotency key the server records the spin
    /// under; the reconcile path looks the spin up by it.
    /// </summary>
    [Serializable]
    public class RouletteSpinRequest
    {
        public string table_id;
        public List<RouletteBet> bets;
        public string request_id;
        /// <summary>
        /// Can be null when AmplitudeManager.Instance is null.
        /// </summary>
        public Dictionary<string, object> platform_data;
    }

    /// <summary>
    /// Answer of GET /roulette/spin-status/{requestId}.
    /// </summary>
    [Serializable]
    public class RouletteSpinStatusResponse
    {
        public string status; // "found" | "not_found"
        public RouletteSpinResponse spin; // used when status == "found"
    }
}
