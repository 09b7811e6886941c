using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Invisible hit area laid over the avatar's face in the customizer: a tap on it runs the
    /// callback given to Initialize (the customizer's face hide/show toggle).
    /// </summary>
    public class AvatarFaceToggleZone : MonoBehaviour, IPointerClickHandler
    {
        private Action onToggle;

        public void Initialize(Action onToggle)
        {
            this.onToggle = onToggle;

            // Taps only reach objects with a raycast target, so the zone gets a fully
            // transparent Image.
            var image = GetComponent<Image>();
            if (image == null)
            {
                image = gameObject.AddComponent<Image>();
                image.color = new Color(1f, 1f, 1f, 0f);
            }
            image.raycastTarget = true;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            onToggle?.Invoke();
        }
    }
}
