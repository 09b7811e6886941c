/*
 * Defines the fixed lowercase, hyphenated identifiers sent in API calls to name each kind of
 * promotion; callers must pass these exact strings.
 */
namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Constants for promotion type identifiers used in API calls.
    /// </summary>
    public static class PromotionTypes
    {
        public const string DAILY_ACTION = "daily-action";
        public const string SEASON_PASS = "season-pass";
        public const string LEADERBOARDS = "leaderboards";
        public const string LOGIN_STREAK = "login-streak";
        public const string REFER_A_FRIEND = "refer-a-friend";
        public const string WELCOME_BUNDLE = "welcome-bundle";
        /// <summary>
        /// A separate key from WELCOME_BUNDLE, so each bundle is addressed by its own exact string.
        /// </summary>
        public const string WELCOME_BUNDLE_4999 = "welcome-bundle-4999";
        public const string INSIDE_TRACK = "inside-track";
    }
}
