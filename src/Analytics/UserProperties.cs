namespace LorlaVo.Analytics
{
    /// <summary>
    /// Centralized user property constants to prevent typos and enable easy refactoring
    /// </summary>
    public static class UserProperties
    {
        // Account info (tells us who they are/who is playing our game )
        public const string AUTH_PROVIDER = "auth_provider";
        /// <summary>
        /// Property keys are sent as plain strings, so renaming a value starts a new property
        /// instead of updating the old one.
        /// </summary>
        public const string ACCOUNT_CREATED = "account_created";

        // Balance tracking (tells us what the player's economic state is)
        public const string BALANCE = "balance";
        public const string GEMS = "gems";
        public const string ACTION_POINTS = "action_points";

        // Onboarding status (tells us how players interact with our product)
        public const string WELCOME_COMPLETED = "welcome_completed";
        public const string LAST_PLAYED_GAME = "last_played_game";

        // Purchase history (tells us about the player's actions)
        public const string TOTAL_PURCHASES = "total_purchases";
        public const string LIFETIME_REVENUE = "lifetime_revenue";
        public const string VIP_LEVEL = "vip_level";

        // Pack data
        public const string PACKS_ENVELOPE = "packs_envelope";
        public const string PACKS_HOLDALL = "packs_holdall";
        public const string PACKS_BRIEFCASE = "packs_briefcase";
        public const string TOTAL_PACKS = "total_packs";
        public const string AVATAR_ITEMS_OWNED = "avatar_items_owned";
    }
}
