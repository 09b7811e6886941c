namespace LorlaVo.Managers
{
    /// <summary>
    /// Result of an attempt to initiate a purchase.
    /// </summary>
    public struct IAPInitResult
    {
        public bool Success;
        public string Reason;

        // Per-attempt wall time when the outcome was produced.
        public int DurationMs;
        /// <summary>
        /// Counts from the first attempt, so a value above one means earlier attempts failed.
        /// </summary>
        public int AttemptNumber;
    }

    /// <summary>
    /// Fires when a purchase path is blocked because the store is not ready.
    /// </summary>
    public struct IAPPurchaseBlockedEvent
    {
        /// <summary>Product the caller tried to purchase.</summary>
        public string ProductId;

        /// <summary>Tells subscribers which UI surface fired the attempt.</summary>
        public string Surface;

        /// <summary>True when a background retry was queued.</summary>
        public bool Queued;
    }
}
