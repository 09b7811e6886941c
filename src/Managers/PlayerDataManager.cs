using System.Collections.Generic;
using LorlaVo.API;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using Log = LorlaVo.Utilities.Log;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Holds the signed-in player's data for the whole session. The UserData from /auth/user is the
    /// single source of truth: callers fetch it and hand it over through UpdatePlayerData, and the
    /// balance, gem, action-point and name setters write into it. Every change to those four values
    /// is announced on the EventBus (when the bus exists) so HUD listeners can refresh.
    /// Creates itself on first use and survives scene loads.
    /// </summary>
    public class PlayerDataManager : MonoBehaviour
    {
        private static PlayerDataManager _instance;

        public static PlayerDataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("PlayerDataManager");
                    _instance = go.AddComponent<PlayerDataManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        /// <summary>Raised with the new data each time a full UserData is applied.</summary>
        public UnityEvent<UserData> OnUserDataLoaded = new UnityEvent<UserData>();

        /// <summary>The signed-in player's data; null until the first UpdatePlayerData.</summary>
        public UserData CurrentPlayerData { get; private set; }

        /// <summary>Days of the 7-day login streak already claimed; 0 until it is set.</summary>
        public int LoginStreakDaysCompleted { get; set; }

        // Set while a player who has not finished the welcome flow is signed in; cleared by
        // ClearSignupFlag once the flow is done.
        private bool signupPending;

        public int UserId => CurrentPlayerData != null ? CurrentPlayerData.id : 0;
        public string DisplayName => CurrentPlayerData?.display_name;
        public long Balance => CurrentPlayerData != null ? CurrentPlayerData.balance : 0;
        public long Gems => CurrentPlayerData != null ? CurrentPlayerData.gems : 0;
        public int ActionPoints => CurrentPlayerData != null ? CurrentPlayerData.action_points : 0;
        public bool WelcomeCompleted => CurrentPlayerData != null && CurrentPlayerData.welcome_completed;
        public bool WelcomeBundlePurchased => CurrentPlayerData != null && CurrentPlayerData.welcome_bundle_purchased;
        public bool WelcomeBundle4999Purchased => CurrentPlayerData != null && CurrentPlayerData.welcome_bundle_4999_purchased;
        public bool ComebackBundlePurchased => CurrentPlayerData != null && CurrentPlayerData.comeback_bundle_purchased;

        private void Awake()
        {
            // A second copy removes itself so the first keeps the player's data.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #region Player Data

        /// <summary>A player counts as logged in once their data has been loaded.</summary>
        public bool IsLoggedIn()
        {
            return CurrentPlayerData != null;
        }

        /// <summary>
        /// Replaces the cached data with fresh server data, raises the EventBus events for the
        /// values that differ from the previous data (all of them on the first load), then
        /// OnUserDataLoaded.
        /// </summary>
        public void UpdatePlayerData(UserData userData)
        {
            if (userData == null)
            {
                Log.W("[PlayerDataManager] UpdatePlayerData called with no data; keeping the current data.");
                return;
            }

            UserData previous = CurrentPlayerData;
            CurrentPlayerData = userData;
            if (!userData.welcome_completed)
            {
                signupPending = true;
            }

            if (previous == null || previous.balance != userData.balance)
                RaiseBalanceUpdated(userData.balance);
            if (previous == null || previous.gems != userData.gems)
                RaiseGemBalanceUpdated(userData.gems);
            if (previous == null || previous.action_points != userData.action_points)
                RaiseActionPointsUpdated(userData.action_points);
            if (previous == null || previous.display_name != userData.display_name)
                RaisePlayerNameUpdated(userData.display_name);

            OnUserDataLoaded?.Invoke(userData);
        }

        /// <summary>Forgets the signed-in player (sign-out, account deletion).</summary>
        public void ClearPlayerData()
        {
            CurrentPlayerData = null;
            signupPending = false;
            LoginStreakDaysCompleted = 0;
        }

        public string GetFirstName()
        {
            return CurrentPlayerData?.first_name;
        }

        /// <summary>Stores the names locally and announces the new display name.</summary>
        public void UpdateNameData(string firstName, string surname, string nickname, string displayName)
        {
            if (!HasPlayerData("UpdateNameData")) return;

            CurrentPlayerData.first_name = firstName;
            CurrentPlayerData.surname = surname;
            CurrentPlayerData.nickname = nickname;
            CurrentPlayerData.display_name = displayName;
            RaisePlayerNameUpdated(displayName);
        }

        public void SetWelcomeCompleted()
        {
            if (!HasPlayerData("SetWelcomeCompleted")) return;
            CurrentPlayerData.welcome_completed = true;
        }

        public void ClearSignupFlag()
        {
            signupPending = false;
        }

        public void SetWelcomeBundlePurchased(bool purchased)
        {
            if (!HasPlayerData("SetWelcomeBundlePurchased")) return;
            CurrentPlayerData.welcome_bundle_purchased = purchased;
        }

        public void SetWelcomeBundle4999Purchased(bool purchased)
        {
            if (!HasPlayerData("SetWelcomeBundle4999Purchased")) return;
            CurrentPlayerData.welcome_bundle_4999_purchased = purchased;
        }

        public void SetComebackBundlePurchased(bool purchased)
        {
            if (!HasPlayerData("SetComebackBundlePurchased")) return;
            CurrentPlayerData.comeback_bundle_purchased = purchased;
        }

        #endregion

        #region Currencies

        public long GetBalance()
        {
            return Balance;
        }

        /// <summary>Sets the chip balance and announces it.</summary>
        public void UpdateBalance(long newBalance)
        {
            if (!HasPlayerData("UpdateBalance")) return;
            CurrentPlayerData.balance = newBalance;
            RaiseBalanceUpdated(newBalance);
        }

        /// <summary>Sets the chip balance without announcing it (e.g. an optimistic bet debit).</summary>
        public void SetBalanceSilent(long newBalance)
        {
            if (!HasPlayerData("SetBalanceSilent")) return;
            CurrentPlayerData.balance = newBalance;
        }

        public void AddBalance(long amount)
        {
            if (!HasPlayerData("AddBalance")) return;
            UpdateBalance(CurrentPlayerData.balance + amount);
        }

        public void UpdateGems(long newGems)
        {
            if (!HasPlayerData("UpdateGems")) return;
            CurrentPlayerData.gems = newGems;
            RaiseGemBalanceUpdated(newGems);
        }

        public void AddGems(long amount)
        {
            if (!HasPlayerData("AddGems")) return;
            UpdateGems(CurrentPlayerData.gems + amount);
        }

        public void UpdateActionPoints(int newActionPoints)
        {
            if (!HasPlayerData("UpdateActionPoints")) return;
            CurrentPlayerData.action_points = newActionPoints;
            RaiseActionPointsUpdated(newActionPoints);
        }

        public void AddActionPoints(int amount)
        {
            if (!HasPlayerData("AddActionPoints")) return;
            UpdateActionPoints(CurrentPlayerData.action_points + amount);
        }

        #endregion

        #region Avatar

        /// <summary>
        /// The equipped avatar parts (category → part id), parsed afresh on each call, so callers
        /// may change the returned map freely. Empty when nothing is loaded.
        /// </summary>
        public Dictionary<string, string> GetAvatarData()
        {
            if (CurrentPlayerData == null) return new Dictionary<string, string>();
            return CurrentPlayerData.GetAvatarDataDictionary() ?? new Dictionary<string, string>();
        }

        public void UpdateAvatarData(Dictionary<string, string> avatarData)
        {
            if (!HasPlayerData("UpdateAvatarData")) return;
            CurrentPlayerData.avatar_data = avatarData != null ? JsonConvert.SerializeObject(avatarData) : null;
        }

        /// <summary>
        /// The owned avatar parts (part id → count), parsed afresh on each call. Empty when nothing
        /// is loaded.
        /// </summary>
        public Dictionary<string, int> GetOwnedAvatarParts()
        {
            if (CurrentPlayerData == null) return new Dictionary<string, int>();
            return CurrentPlayerData.GetOwnedAvatarPartsDictionary() ?? new Dictionary<string, int>();
        }

        public void UpdateOwnedAvatarParts(Dictionary<string, int> ownedParts)
        {
            if (!HasPlayerData("UpdateOwnedAvatarParts")) return;
            CurrentPlayerData.owned_avatar_parts = ownedParts != null ? JsonConvert.SerializeObject(ownedParts) : null;
        }

        #endregion

        #region Helpers

        private bool HasPlayerData(string caller)
        {
            if (CurrentPlayerData != null) return true;
            Log.W($"[PlayerDataManager] {caller} ignored: no player data loaded.");
            return false;
        }

        private static void RaiseBalanceUpdated(long balance)
        {
            if (EventBus.Instance != null) EventBus.Instance.TriggerBalanceUpdated(balance);
        }

        private static void RaiseGemBalanceUpdated(long gems)
        {
            if (EventBus.Instance != null) EventBus.Instance.TriggerGemBalanceUpdated(gems);
        }

        private static void RaiseActionPointsUpdated(int actionPoints)
        {
            if (EventBus.Instance != null) EventBus.Instance.TriggerActionPointsUpdated(actionPoints);
        }

        private static void RaisePlayerNameUpdated(string displayName)
        {
            if (EventBus.Instance != null) EventBus.Instance.TriggerPlayerNameUpdated(displayName);
        }

        #endregion
    }
}
