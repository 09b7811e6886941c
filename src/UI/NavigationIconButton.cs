/*
 * Sets a button's icon once, in Start: activeIcon when the active scene's name equals
 * targetSceneName, and defaultIcon otherwise. The Image is cached in Awake, and RequireComponent
 * ensures it exists.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace LorlaVo.UI
{
    /// <summary>
    /// Swaps a button's icon sprite based on whether its target scene is currently active.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class NavigationIconButton : MonoBehaviour
    {
        [Tooltip("Icon shown when this button's scene is NOT the active scene")]
        [SerializeField] private Sprite defaultIcon;
        [Tooltip("Icon shown when this button's scene IS the active scene")]
        [SerializeField] private Sprite activeIcon;
        [Tooltip("Scene name to match (use SceneTransitionManager constants)")]
        [SerializeField] private string targetSceneName;

        private Image _image;

        private void Awake()
        {
            _image = GetComponent<Image>();
        }

        private void Start()
        {
            if (defaultIcon == null || activeIcon == null)
            {
                // With either sprite unassigned, the Image keeps the sprite it already had and
                // only a warning is logged.
                Utilities.Log.W($"[NavigationIconButton] Missing icon sprite on {gameObject.name}");
                return;
            }

            var activeSceneName = SceneManager.GetActiveScene().name;
            // The string comparison is exact and case-sensitive. It runs only once, so the icon
            // stays the same if the active scene later changes while this object exists.
            _image.sprite = activeSceneName == targetSceneName
                ? activeIcon
                : defaultIcon;
        }
    }
}
