namespace LorlaVo.Analytics
{
    /// <summary>
    /// Centralized event name constants to prevent typos and enable easy refactoring
    /// </summary>
    /// <remarks>
    /// Events are the things that happen in your game - key user actions or milestones.
    /// Each event has a name and optional properties (also called attributes)
    /// </remarks>
    public static class AnalyticsEvents
    {
        // Auth events
        public const string SIGNUP_STARTED = "signup_started";
        /// <summary>
        /// Values are sent verbatim as event names; renaming a value splits history in reports,
        /// while renaming the constant is free.
        /// </summary>
        public const string SIGNUP_COMPLETED = "signup_completed";
        public const string SIGNUP_FAILED = "signup_failed";
        public const string LOGIN_STARTED = "login_started";
        public const string LOGIN_COMPLETED = "login_completed";
        public const string LOGIN_FAILED = "login_failed";

        // Onboarding events
        public const string WELCOME_STEP_COMPLETED = "welcome_step_completed";
        public const string WELCOME_COMPLETED = "welcome_completed";

        // Navigation events
        public const string SCENE_VIEWED = "scene_viewed";
        public const string MENU_OPENED = "menu_opened";

        // Game selection events
        public const string GAME_SELECTED = "game_selected";
        public const string STAKE_SELECTED = "stake_selected";

        // Gameplay events
        public const string GAME_SESSION_STARTED = "game_session_started";
        /// <summary>
        /// These three use title case with spaces unlike the rest, so reports must match them
        /// exactly as written.
        /// </summary>
        public const string POKER_HAND_PLAYED = "Poker Hand Played";
        public const string BLACKJACK_HAND_PLAYED = "Blackjack Hand Played";
        public const string PLINKO_GAME_PLAYED = "Plinko Game Played";

        // marketplace allowed events
        public const string ROULETTE_SPIN_COMPLETED = "roulette_spin_completed";
        public const string POWER_PUMP_COMPLETED = "power_pump_completed";
        public const string SNG_COMPLETED = "sng_completed";

        // Purchase events
        public const string PURCHASE_INITIATED = "purchase_initiated";
        public const string PURCHASE_COMPLETED = "purchase_completed";
        public const string PURCHASE_FAILED = "purchase_failed";
        public const string PACK_PURCHASED = "pack_purchased";
        public const string PACK_OPENED = "pack_opened";

        // Engagement events
        public const string DAILY_TASK_COMPLETED = "daily_task_completed";
        public const string SEASON_MILESTONE_CLAIMED = "season_milestone_claimed";
        public const string FREE_CHIPS_CLAIMED = "free_chips_claimed";
        public const string DAILY_ACTION_OVERLAY_OPENED = "daily_action_overlay_opened";
        public const string DAILY_ACTION_REWARD_CLAIMED = "daily_action_reward_claimed";

        // Social events
        public const string LEADERBOARD_VIEWED = "leaderboard_viewed";

        // avatar events
        public const string AVATAR_CUSTOMIZED = "avatar_customized";

    }
}
