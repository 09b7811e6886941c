using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Root of the burger menu that NavigationHelper.OpenBurgerMenu instantiates; its presence is
    /// how NavigationHelper knows the menu is already open. The close button removes the menu.
    /// </summary>
    public class BurgerMenuController : MonoBehaviour
    {
        [SerializeField] private Button closeButton;

        private void OnEnable()
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(CloseMenu);
            }
        }

        private void OnDisable()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(CloseMenu);
            }
        }

        private void CloseMenu()
        {
            Destroy(gameObject);
        }
    }
}
