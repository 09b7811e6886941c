using LorlaVo.API;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;
using UnityEngine;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Owns the Player Info popup lifecycle.
    /// Subscribes to <see cref="EventBus.OnSeatTapped"/>; when an occupied seat is
    /// tapped, instantiates the popup on demand (once) and forwards the seat state.
    /// The popup prefab is populated/animated by <see cref="PlayerInfoPopupController"/>.
    ///
    /// Scene setup: a single GameObject with:
    ///   - This script
    ///   - Reference to the PlayerInfoPopup prefab
    ///   - (optional) parent transform — defaults to the canvas this lives under
    /// </summary>
    public class PlayerInfoPopupManager : MonoBehaviour
    {
        [Header("Popup")]
        [Tooltip("PlayerInfoPopup prefab (contains PlayerInfoPopupController).")]
        [SerializeField] private GameObject popupPrefab;
        [Tooltip("Canvas to parent the popup under. Defaults to the canvas in this object's parents.")]
        [SerializeField] private Transform popupParent;

        [Header("Bot content")]
        [SerializeField] private BotProfileSO botProfile;

        [Header("Context")]
        [Tooltip("Tick on the SNGScene manager so the human popup shows SNG stats (SNGs played / winnings / highest multiplier) instead of cash-poker stats.")]
        [SerializeField] private bool sngContext;

        // Cached references.
        private StatsAPIClient statsClient;
        private PlayerInfoPopupController popup;

        private void Awake()
        {
            var config = Resources.Load<APIConfig>("APIConfig");
            if (config != null)
                statsClient = new StatsAPIClient(config);
            else
                Log.E("[PlayerInfoPopupManager] APIConfig not found in Resources — human stats won't load.");

            if (popupParent == null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                // With no parent Canvas, the popup falls back to this transform and may not render
                // on a canvas.
                popupParent = canvas != null ? canvas.transform : transform;
            }
        }

        private void OnEnable()
        {
            if (EventBus.Instance != null)
                EventBus.Instance.OnSeatTapped += HandleSeatTapped;
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
                EventBus.Instance.OnSeatTapped -= HandleSeatTapped;
        }

        private void HandleSeatTapped(EventBus.SeatTappedEvent evt)
        {
            // Empty seats are filtered here too, so no popup is created for them.
            if (evt.seatState == null || evt.seatState.IsOccupied == false)
                return;

            EnsurePopup();
            popup?.Open(evt.seatState);
        }

        /// <summary>Instantiates the popup prefab the first time it's needed.</summary>
        private void EnsurePopup()
        {
            // Only one popup instance ever exists. Later taps reuse it.
            if (popup != null)
                return;

            if (popupPrefab == null)
            {
                Log.E("[PlayerInfoPopupManager] popupPrefab not assigned.");
                return;
            }

            GameObject instance = Instantiate(popupPrefab, popupParent);
            popup = instance.GetComponent<PlayerInfoPopupController>();

            // A prefab without the controller is destroyed, so the next tap tries again and logs
            // the same error.
            if (popup == null)
            {
                Log.E("[PlayerInfoPopupManager] popupPrefab has no PlayerInfoPopupController.");
                Destroy(instance);
                return;
            }

            popup.Initialize(statsClient, botProfile, sngContext);
            // The popup starts hidden. Open activates it and runs the slide-in.
            instance.SetActive(false);
        }
    }
}
