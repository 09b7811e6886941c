using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace LorlaVo.UI
{
    /// <summary>
    /// Put on a dimming/blur overlay behind a panel: a click on the overlay raises
    /// OnOverlayClicked and destroys the target panel, if one is set. With no target the owner
    /// closes things itself from the event.
    /// </summary>
    public class ClickToCloseOverlay : MonoBehaviour, IPointerClickHandler
    {
        public UnityEvent OnOverlayClicked = new UnityEvent();

        private GameObject target;

        /// <summary>
        /// The object destroyed on click; null means nothing is destroyed.
        /// </summary>
        public void SetTarget(GameObject targetToClose)
        {
            target = targetToClose;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            OnOverlayClicked.Invoke();

            if (target != null)
            {
                Destroy(target);
                target = null;
            }
        }
    }
}
