using System;

namespace LorlaVo.API
{
    /// <summary>
    /// Process-wide holder that carries the "a newer client is available" signal
    /// from wherever it's detected to the UI that decides what to do about it.
    /// </summary>
    public static class ClientUpdateNotice
    {
        public const string StatusAvailable = "update_available";
        public const string StatusRequired = "update_required";

        /// <summary>
        /// The most recent notice info received by any call site. Null when no
        /// update has been offered yet.
        /// </summary>
        public static ClientUpdateInfo Pending { get; private set; }

        /// <summary>
        /// Convenience accessor — true when the Pending info carries a
        /// blocking requirement.
        /// </summary>
        public static bool IsRequired => Pending != null && Pending.status == StatusRequired;

        /// <summary>
        /// Set to true by the UI after it has displayed the pending notice to
        /// the user, so subsequent panel opens don't re-prompt. Does not affect
        /// the "required" state — a required update keeps blocking.
        /// </summary>
        public static bool HasBeenShown { get; private set; }

        /// <summary>
        /// True when a notice is pending that hasn't been shown yet, OR the
        /// notice is required (required updates never suppress on repeat).
        /// UI code should use this to decide when to open the dialog.
        /// </summary>
        public static bool ShouldShow => Pending != null && (IsRequired || !HasBeenShown);

        /// <summary>
        /// Fired after Record() has stored a new pending notice.
        /// </summary>
        public static event Action OnNoticeChanged;

        /// <summary>
        /// Records an update notice from any call site. A call that repeats the
        /// pending status and latest version is ignored. A null, empty or
        /// unknown status is ignored as well.
        /// </summary>
        public static void Record(ClientUpdateInfo info)
        {
            // Only the two known status strings are accepted; anything else, including differently
            // cased values, leaves Pending unchanged.
            if (info == null || string.IsNullOrEmpty(info.status)) return;
            if (info.status != StatusAvailable && info.status != StatusRequired) return;

            // Dedup compares status and latest only. RecordRequired always has latest unset, so
            // repeated 403s fire the event once, until a different notice replaces it.
            if (Pending != null
                && Pending.status == info.status
                && Pending.latest == info.latest) return;

            // A new notice replaces the old one, but HasBeenShown is not reset, so a newer
            // non-required notice stays hidden after any earlier dialog was shown.
            Pending = info;
            OnNoticeChanged?.Invoke();
        }

        /// <summary>
        /// Convenience for the version-gate 403 path.
        /// </summary>
        public static void RecordRequired()
        {
            // Only status is set; latest and other fields stay default, so this notice carries no
            // version to show.
            Record(new ClientUpdateInfo { status = StatusRequired });
        }

        /// <summary>
        /// Called by the UI after it has shown the user a non-blocking notice.
        /// Required notices ignore this and continue blocking regardless.
        /// </summary>
        public static void MarkShown()
        {
            // Never cleared anywhere in this class, so once set it holds for the rest of the
            // process.
            HasBeenShown = true;
        }
    }
}
