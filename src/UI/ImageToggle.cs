using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Toggles the Image.sprite component between two sprites when a Unity Toggle is switched.
    /// Attach to any GameObject with an Image component. Assign the Toggle in Inspector,
    /// or leave empty to auto-find on same GameObject or parent.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class ImageToggle : MonoBehaviour
    {
        [Header("Sprites")]
        [SerializeField] private Sprite onSprite;
        [SerializeField] private Sprite offSprite;
        
        [Header("Toggle Reference (optional - auto-finds if not set)")]
        [SerializeField] private Toggle toggle;
        
        private Image targetImage;
        
        private void Awake()
        {
            // RequireComponent ensures an Image exists here.
            targetImage = GetComponent<Image>();
            
            // Auto-find toggle if not assigned
            if (toggle == null)
            {
                // Looks on this object first, then on its parents; the nearest Toggle is used.
                toggle = GetComponent<Toggle>();
                if (toggle == null)
                {
                    toggle = GetComponentInParent<Toggle>();
                }
            }
            
            if (toggle == null)
            {
                Log.E("[ImageToggle] No Toggle found! Assign one in Inspector or add this component to a Toggle.");
                // Without a toggle the component does nothing, because OnEnable and Refresh both
                // check for null.
                return;
            }
        }
        
        private void OnEnable()
        {
            if (toggle != null)
            {
                // Added on enable and removed on disable, so enabling twice never doubles the
                // handler.
                toggle.onValueChanged.AddListener(OnToggleValueChanged);
                // Syncs the sprite on enable, so changes made while the toggle was disabled are
                // shown.
                UpdateImage(toggle.isOn);
            }
        }
        
        private void OnDisable()
        {
            if (toggle != null)
            {
                toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
            }
        }
        
        private void OnToggleValueChanged(bool isOn)
        {
            UpdateImage(isOn);
        }
        
        private void UpdateImage(bool isOn)
        {
            if (targetImage == null) return;
            
            // A null sprite is assigned as it is, leaving the Image with no sprite.
            targetImage.sprite = isOn ? onSprite : offSprite;
        }
        
        /// <summary>
        /// Manually refresh the image to match current toggle state.
        /// </summary>
        public void Refresh()
        {
            if (toggle != null)
            {
                UpdateImage(toggle.isOn);
            }
        }
    }
}
