/*
 * Shows only the content view of the chosen tab and restyles four tab buttons to match. Awake
 * wires each button's click to a handler, and each handler calls ShowTab only when its tab is not
 * already current. ShowTab records the tab in currentTab and toggles the views. UpdateButtonStates
 * then reads currentTab to swap sprites, label fonts and colors, and to tell the free-chips
 * manager whether to suppress its bounce. A null button, label or view is skipped silently, except
 * the two sprites, whose absence is logged.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the tabbed purchase view switching between Packages, Packs, Inside Track, and Free Chips.
    /// </summary>
    public class PurchaseTabController : MonoBehaviour
    {
        /// <summary>
        /// The declaration order gives Packages the value 0, which is also the value currentTab
        /// holds before Awake runs.
        /// </summary>
        private enum PurchaseTab
        {
            Packages,
            Packs,
            InsideTrack,
            FreeChips
        }

        [Header("Toggle Buttons")]
        [SerializeField] private Button packagesButton;
        [SerializeField] private Button packsButton;
        [SerializeField] private Button insideTrackButton;
        [SerializeField] private Button freeChipsButton;

        [Header("Button Labels")]
        [SerializeField] private TextMeshProUGUI packagesButtonLabel;
        [SerializeField] private TextMeshProUGUI packsButtonLabel;
        [SerializeField] private TextMeshProUGUI insideTrackButtonLabel;
        [SerializeField] private TextMeshProUGUI freeChipsButtonLabel;

        [Header("Content Views")]
        [Tooltip("The existing PackagesScroll parent containing chip packages")]
        [SerializeField] private GameObject packagesView;
        [Tooltip("The Packs content view")]
        [SerializeField] private GameObject packsView;
        [Tooltip("The Inside Track content view")]
        [SerializeField] private GameObject insideTrackView;
        [Tooltip("The Free Chips content view")]
        [SerializeField] private GameObject freeChipsView;

        [Header("Button Visual States")]
        [Tooltip("Sprite for selected state (ps_genbutton_lightgreen_state1)")]
        [SerializeField] private Sprite selectedButtonSprite;
        [Tooltip("Sprite for unselected state (ps_genbutton_grey_state1)")]
        [SerializeField] private Sprite unselectedButtonSprite;

        [Header("Free Chips Manager")]
        [Tooltip("FreeChipsManager to suppress bounce when FreeChips tab is selected")]
        [SerializeField] private FreeChipsManager freeChipsManager;

        [Header("Button Text Fonts")]
        [Tooltip("Font for selected state (Handjet-Bold SDF)")]
        [SerializeField] private TMP_FontAsset selectedFont;
        [Tooltip("Material preset for selected state (Handjet-Bold Atlas Material_Shadow)")]
        [SerializeField] private Material selectedFontMaterial;
        [Tooltip("Font for unselected state (Handjet-SemiBold SDF)")]
        [SerializeField] private TMP_FontAsset unselectedFont;

        /// <summary>
        /// Holds Packages by default; the click handlers compare against it to ignore clicks on the
        /// tab already shown.
        /// </summary>
        private PurchaseTab currentTab;

        /// <summary>
        /// Calls ShowTab directly rather than through OnPackagesButtonClicked, because currentTab
        /// already equals Packages here and that handler's guard would skip it. The views and
        /// buttons would then keep whatever state the scene saved.
        /// </summary>
        private void Awake()
        {
            if (packagesButton != null)
            {
                // Turning off the built-in transition stops the Button from tinting or swapping
                // its own graphic on hover and press, so only the sprite set by
                // UpdateSingleButtonState shows. The other three buttons get the same setting.
                packagesButton.transition = Selectable.Transition.None;
                packagesButton.onClick.AddListener(OnPackagesButtonClicked);
            }

            if (packsButton != null)
            {
                packsButton.transition = Selectable.Transition.None;
                packsButton.onClick.AddListener(OnPacksButtonClicked);
            }

            if (insideTrackButton != null)
            {
                insideTrackButton.transition = Selectable.Transition.None;
                insideTrackButton.onClick.AddListener(OnInsideTrackButtonClicked);
            }

            if (freeChipsButton != null)
            {
                freeChipsButton.transition = Selectable.Transition.None;
                freeChipsButton.onClick.AddListener(OnFreeChipsButtonClicked);
            }

            // Show Packages by default
            ShowTab(PurchaseTab.Packages);
        }

        /// <summary>
        /// Mirrors Awake so the buttons keep no callbacks into a destroyed controller.
        /// </summary>
        private void OnDestroy()
        {
            if (packagesButton != null)
            {
                packagesButton.onClick.RemoveListener(OnPackagesButtonClicked);
            }

            if (packsButton != null)
            {
                packsButton.onClick.RemoveListener(OnPacksButtonClicked);
            }

            if (insideTrackButton != null)
            {
                insideTrackButton.onClick.RemoveListener(OnInsideTrackButtonClicked);
            }

            if (freeChipsButton != null)
            {
                freeChipsButton.onClick.RemoveListener(OnFreeChipsButtonClicked);
            }
        }

        /// <summary>
        /// Each view's active flag comes from a comparison with tab, so switching between any two
        /// tabs needs no knowledge of the previous one. Views change first, then buttons, then the
        /// click sound plays; the sound also plays for the default tab shown from Awake.
        /// </summary>
        private void ShowTab(PurchaseTab tab)
        {
            currentTab = tab;

            // Show only the selected view
            if (packagesView != null)
            {
                packagesView.SetActive(tab == PurchaseTab.Packages);
            }

            if (packsView != null)
            {
                packsView.SetActive(tab == PurchaseTab.Packs);
            }

            if (insideTrackView != null)
            {
                insideTrackView.SetActive(tab == PurchaseTab.InsideTrack);
            }

            if (freeChipsView != null)
            {
                freeChipsView.SetActive(tab == PurchaseTab.FreeChips);
            }

            // Update button visual states
            UpdateButtonStates();

            // Play button click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1.0f);
        }

        /// <summary>
        /// Needs both sprites. If either is missing it returns after the warning, so labels and the
        /// free-chips bounce stay unchanged too, not just the sprites.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (selectedButtonSprite == null || unselectedButtonSprite == null)
            {
                Utilities.Log.W("[PurchaseTabController] Button sprites not assigned in Inspector");
                return;
            }

            // Update Packages button
            UpdateSingleButtonState(packagesButton, packagesButtonLabel, currentTab == PurchaseTab.Packages);

            // Update Packs button
            UpdateSingleButtonState(packsButton, packsButtonLabel, currentTab == PurchaseTab.Packs);

            // Update Inside Track button
            UpdateSingleButtonState(insideTrackButton, insideTrackButtonLabel, currentTab == PurchaseTab.InsideTrack);

            // Update Free Chips button
            bool isFreeChipsSelected = currentTab == PurchaseTab.FreeChips;
            UpdateSingleButtonState(freeChipsButton, freeChipsButtonLabel, isFreeChipsSelected);

            // Suppress bounce animation on Free Chips button when selected
            UpdateFreeChipsBounce(isFreeChipsSelected);
        }

        /// <summary>
        /// A missing Image only skips the sprite swap, and a missing label only skips the text
        /// styling. Fonts and the selected material are applied only when assigned, but the color
        /// is always set. For example, selecting Packs runs this with isSelected true for the packs
        /// button and false for the other three.
        /// </summary>
        private void UpdateSingleButtonState(Button button, TextMeshProUGUI label, bool isSelected)
        {
            if (button == null)
                return;

            // Update sprite
            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage != null)
            {
                buttonImage.sprite = isSelected ? selectedButtonSprite : unselectedButtonSprite;
            }

            // Update font and color
            if (label != null)
            {
                // The selected branch may swap in a separate shared material. The unselected
                // branch therefore always resets the material to the font's own, whether or not
                // unselectedFont is assigned, so a label that was selected earlier does not keep
                // that material.
                if (isSelected)
                {
                    // Selected state: Handjet-Bold with shadow material, #FFFEEF color
                    if (selectedFont != null)
                    {
                        label.font = selectedFont;
                    }
                    if (selectedFontMaterial != null)
                    {
                        label.fontSharedMaterial = selectedFontMaterial;
                    }
                    label.color = new Color32(255, 254, 239, 255);
                }
                else
                {
                    // Unselected state: Handjet-SemiBold default material, #000000 color
                    if (unselectedFont != null)
                    {
                        label.font = unselectedFont;
                    }
                    // Force reset to font's default material to ensure proper restoration
                    label.fontSharedMaterial = label.font.material;
                    label.color = new Color32(0, 0, 0, 255);
                }
            }
        }

        /// <summary>
        /// Suppression follows selection: it is true while Free Chips is the current tab and false
        /// on any other, so the bounce resumes as soon as another tab is chosen.
        /// </summary>
        private void UpdateFreeChipsBounce(bool isFreeChipsSelected)
        {
            if (freeChipsManager != null)
            {
                freeChipsManager.SetBounceSuppressed(isFreeChipsSelected);
            }
        }

        /// <summary>
        /// Clicking the tab already shown does nothing: no view toggling, no restyle and no click
        /// sound. The other three handlers follow the same pattern.
        /// </summary>
        private void OnPackagesButtonClicked()
        {
            if (currentTab != PurchaseTab.Packages)
            {
                ShowTab(PurchaseTab.Packages);
            }
        }

        private void OnPacksButtonClicked()
        {
            if (currentTab != PurchaseTab.Packs)
            {
                ShowTab(PurchaseTab.Packs);
            }
        }

        private void OnInsideTrackButtonClicked()
        {
            if (currentTab != PurchaseTab.InsideTrack)
            {
                ShowTab(PurchaseTab.InsideTrack);
            }
        }

        private void OnFreeChipsButtonClicked()
        {
            if (currentTab != PurchaseTab.FreeChips)
            {
                ShowTab(PurchaseTab.FreeChips);
            }
        }
    }
}
