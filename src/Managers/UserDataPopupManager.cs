using LorlaVo.API;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Base of the popup managers that check every user-data load of PlayerDataManager (and the
    /// data already loaded when the manager starts), acting once per player per session.
    /// </summary>
    public abstract class UserDataPopupManager<T> : PopupManager<T> where T : UserDataPopupManager<T>
    {
        /// <summary>Kept from OnEnable so OnDisable does not create a PlayerDataManager during teardown.</summary>
        protected PlayerDataManager PlayerData { get; private set; }

        /// <summary>Player already acted for in this session; 0 when none.</summary>
        protected int HandledUserId { get; private set; }

        protected virtual void OnEnable()
        {
            PlayerData = PlayerDataManager.Instance;
            PlayerData.OnUserDataLoaded.AddListener(HandleUserDataLoaded);
        }

        /// <summary>
        /// Data loaded before the manager existed is checked once here.
        /// </summary>
        protected virtual void Start()
        {
            if (PlayerData != null && PlayerData.CurrentPlayerData != null)
            {
                HandleUserDataLoaded(PlayerData.CurrentPlayerData);
            }
        }

        protected virtual void OnDisable()
        {
            if (PlayerData != null)
            {
                PlayerData.OnUserDataLoaded.RemoveListener(HandleUserDataLoaded);
            }
        }

        /// <summary>Called on every user-data load.</summary>
        protected abstract void HandleUserDataLoaded(UserData userData);

        /// <summary>
        /// Every scene that refreshes the user data raises the load again; true only the first
        /// time this is asked for the player in this session.
        /// </summary>
        protected bool FirstTimeForPlayer(int userId)
        {
            if (HandledUserId == userId) return false;
            HandledUserId = userId;
            return true;
        }
    }
}
