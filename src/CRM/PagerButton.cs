using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.CRM
{
    /// <summary>
    /// The hub's pager button. A click opens the pager prefab (PagerController) on the root
    /// canvas, behind an optional blur overlay that the pager destroys when it closes.
    /// CRMMessagePopupController opens the pager by invoking this button's onClick.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class PagerButton : MonoBehaviour
    {
        [SerializeField] private GameObject pagerPrefab;
        [Tooltip("Optional. Full-screen blur placed behind the pager; a click on it closes the pager.")]
        [SerializeField] private GameObject overlayBlurPrefab;

        [Header("Audio")]
        [SerializeField] private string clickSFX = "button-standard-click2.ogg";

        private Button button;

        private void Awake()
        {
            button = GetComponent<Button>();
        }

        private void OnEnable()
        {
            if (button != null)
            {
                button.onClick.AddListener(OpenPager);
            }
        }

        private void OnDisable()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(OpenPager);
            }
        }

        private void OpenPager()
        {
            // One pager at a time: a second click while it is open does nothing.
            if (FindObjectOfType<PagerController>() != null)
            {
                return;
            }

            if (pagerPrefab == null)
            {
                Log.E($"[PagerButton] pagerPrefab is not assigned on {gameObject.name}");
                return;
            }

            if (AudioManager.Instance != null && !string.IsNullOrEmpty(clickSFX))
            {
                AudioManager.Instance.PlaySFX(clickSFX, 1f);
            }

            Canvas canvas = GetComponentInParent<Canvas>();
            Transform parent = canvas != null ? canvas.rootCanvas.transform : null;

            // The blur goes in first so it sits under the pager in draw order.
            GameObject overlayBlur = overlayBlurPrefab != null ? Instantiate(overlayBlurPrefab, parent) : null;
            GameObject pagerInstance = Instantiate(pagerPrefab, parent);

            if (overlayBlur != null)
            {
                pagerInstance.GetComponent<PagerController>().SetOverlayBlur(overlayBlur);
            }
        }
    }
}
