namespace LorlaVo.Analytics
{
    /// <summary>
    /// Authentication method constants for tracking signups and logins
    /// </summary>
    public static class AuthMethods
    {
        /// <summary>
        /// Recorded as the auth method on signup and login events; values are lowercase strings.
        /// </summary>
        public const string EMAIL = "email";
        public const string GOOGLE = "google";
        public const string APPLE = "apple";
        
        // Session/auto-login (no explicit signup flow)
        public const string AUTO = "auto";
    }
}
