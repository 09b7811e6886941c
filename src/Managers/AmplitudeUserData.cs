using LorlaVo.API;

namespace LorlaVo.Managers
{
    /// <summary>
    /// The server's user record reduced to the values sent to Amplitude as user properties
    /// (see Analytics.UserProperties).
    /// </summary>
    public class AmplitudeUserData
    {
        public string authProvider;
        public long balance;
        public long gems;
        public int actionPoints;
        public bool welcomeCompleted;

        /// <summary>
        /// Returns null for a null record. A missing provider reads as "email", as at login.
        /// </summary>
        public static AmplitudeUserData FromAPIUserData(UserData userData)
        {
            if (userData == null)
            {
                return null;
            }

            return new AmplitudeUserData
            {
                authProvider = userData.auth_provider ?? "email",
                balance = userData.balance,
                gems = userData.gems,
                actionPoints = userData.action_points,
                welcomeCompleted = userData.welcome_completed
            };
        }
    }
}
