using LorlaVo.Managers;
using UnityEngine;

namespace LorlaVo.UI.Social
{
    /// <summary>
    /// Attach to a GameObject in a scene that already hosts <see cref="EventBus"/>.
    /// Assign the player-profile popup in the Inspector. The popup starts
    /// inactive; this manager activates it and forwards every
    /// <see cref="EventBus.PlayerProfileRequest"/> to it.
    /// </summary>
    public class PlayerProfilePopupManager : MonoBehaviour
    {
        [Tooltip("The player-profile popup in the scene. Starts inactive; this manager activates + opens it.")]
        [SerializeField] private PlayerProfilePopupController popup;

        /// <summary>
        /// Subscribes only if the bus already exists at enable time; if EventBus comes up later,
        /// this manager never hears profile requests until it is re-enabled.
        /// </summary>
        private void OnEnable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnPlayerProfileRequested += HandleProfileRequested;
            }
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnPlayerProfileRequested -= HandleProfileRequested;
            }
        }

        private void HandleProfileRequested(EventBus.PlayerProfileRequest req)
        {
            if (popup == null)
            {
                return;
            }

            // Activate before Open so the popup's own enable logic has run and any coroutines it
            // starts can run on an active object.
            popup.gameObject.SetActive(true);
            popup.Open(req);
        }
    }
}
