using UnityEngine;
using LorlaVo.API;
using LorlaVo.SeasonPass;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Base of the popup managers that load the player's season pass data (/season-pass/current)
    /// on the first user-data load of each player in a session and may then show a
    /// GeneralNotification popup with one button.
    /// </summary>
    public abstract class SeasonPassCheckPopupManager<T> : UserDataPopupManager<T> where T : SeasonPassCheckPopupManager<T>
    {
        private SeasonPassAPIClient seasonPassAPI;
        private GeneralNotificationController currentPopup;

        /// <summary>Resources path of the popup prefab.</summary>
        protected abstract string PopupResourcesPath { get; }

        /// <summary>Name given to the popup instance.</summary>
        protected abstract string PopupId { get; }

        protected override void OnDestroy()
        {
            if (seasonPassAPI != null)
            {
                seasonPassAPI.OnSeasonPassDataReceived.RemoveListener(HandleSeasonPassData);
                seasonPassAPI.OnSeasonPassError.RemoveListener(HandleSeasonPassError);
            }

            base.OnDestroy();
        }

        protected override void HandleUserDataLoaded(UserData userData)
        {
            if (userData == null) return;

            // The season pass data is loaded once per player per session.
            if (!FirstTimeForPlayer(userData.id)) return;

            if (seasonPassAPI == null)
            {
                APIConfig config = Resources.Load<APIConfig>("APIConfig");
                if (config == null)
                {
                    Log.E($"[{typeof(T).Name}] APIConfig not found in Resources");
                    return;
                }

                seasonPassAPI = new SeasonPassAPIClient(config);
                seasonPassAPI.OnSeasonPassDataReceived.AddListener(HandleSeasonPassData);
                seasonPassAPI.OnSeasonPassError.AddListener(HandleSeasonPassError);
            }

            seasonPassAPI.LoadSeasonPassData();
        }

        /// <summary>Called with the season pass data loaded for the player.</summary>
        protected abstract void HandleSeasonPassData(SeasonPassData data);

        private void HandleSeasonPassError(string error)
        {
            Log.W($"[{typeof(T).Name}] Season data not loaded: {error}");
        }

        protected void ShowPopup(string message, string buttonText, System.Action onButton)
        {
            EnsurePopupInstance();
            if (currentPopup == null)
            {
                Log.E($"[{typeof(T).Name}] Cannot show popup - failed to create instance");
                return;
            }

            currentPopup.ShowWithButton(message, buttonText, onButton);
        }

        private void EnsurePopupInstance()
        {
            // The overlay canvas shows again for a popup shown again.
            EnsurePopupCanvas();
            if (currentPopup != null) return;

            GameObject popupPrefab = LoadPopupPrefab(PopupResourcesPath);
            if (popupPrefab == null) return;

            GameObject popupObject = Instantiate(popupPrefab, PopupSafeArea, false);
            popupObject.name = PopupId;

            currentPopup = NotificationControllerOf(popupObject);
        }
    }
}
