/*
 * Builds a modal choice popup in code for a CRM message. Show creates a full-stretch object under
 * the given parent and stores the optional font, font material and button sprite. It then calls
 * Initialize, which builds a dimming overlay, a sized container, a close button, and one clickable
 * row per choice. Clicking a row raises OnChoiceSelected with that choice's Id and then closes.
 * Clicking the overlay or the X closes without a choice. Close raises OnPopupClosed and destroys
 * the object, and OnDestroy clears both events' listeners.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using LorlaVo.Managers;

namespace LorlaVo.CRM
{
    public class OptionsPopup : MonoBehaviour
    {
        private static readonly Color BackgroundColor = new Color(0.16f, 0.13f, 0.18f, 1f);
        private static readonly Color ChoiceRowColor = new Color(0.96f, 0.94f, 0.91f, 1f);
        private static readonly Color ActionButtonColor = new Color(0.35f, 0.7f, 0.65f, 1f);
        private static readonly Color ActionButtonOutline = new Color(0.25f, 0.55f, 0.5f, 1f);
        private static readonly Color CloseButtonColor = new Color(0.9f, 0.3f, 0.3f, 1f);
        /// <summary>
        /// Raised with the clicked row's choice Id just before the popup closes; Show attaches the
        /// caller's callback here.
        /// </summary>
        public UnityEvent<int> OnChoiceSelected = new UnityEvent<int>();
        /// <summary>
        /// Raised on every close path, including after a choice is picked, so a choice fires
        /// OnChoiceSelected and then OnPopupClosed.
        /// </summary>
        public UnityEvent OnPopupClosed = new UnityEvent();
        private RectTransform _container;
        private List<GameObject> _choiceRows = new List<GameObject>();
        private TMP_FontAsset _choiceFont;
        private Material _buttonFontMaterial;
        private Sprite _buttonSprite;

        /// <summary>
        /// The optional assets are stored on the component before Initialize, because building the
        /// rows reads them. The message must be non-null, since Initialize reads its HasChoices. A
        /// null callback is allowed; the popup still raises OnChoiceSelected for other listeners.
        /// </summary>
        public static OptionsPopup Show(Transform parent, CRMMessage message, System.Action<int> onChoiceSelected, TMP_FontAsset choiceFont = null, Material buttonFontMaterial = null, Sprite buttonSprite = null)
        {
            var popupGo = new GameObject("OptionsPopup");
            popupGo.transform.SetParent(parent, false);

            // Stretching to the parent centers the overlay and container on the parent's full
            // area.
            var rect = popupGo.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var popup = popupGo.AddComponent<OptionsPopup>();
            popup._choiceFont = choiceFont;
            popup._buttonFontMaterial = buttonFontMaterial;
            popup._buttonSprite = buttonSprite;
            popup.Initialize(message);
            if (onChoiceSelected != null)
            {
                popup.OnChoiceSelected.AddListener((choiceId) =>
                {
                    onChoiceSelected(choiceId);
                });
            }
            return popup;
        }

        private void Initialize(CRMMessage message)
        {
            // A missing sprite only logs a warning; CreateChoiceRow then falls back to a flat
            // ActionButtonColor fill.
            if (_buttonSprite == null)
            {
                Utilities.Log.W($"[OptionsPopup] _buttonSprite not provided by caller — choice buttons will render without their background sprite. Ensure PagerController.optionsButtonSprite is assigned in its prefab.");
            }
            // The overlay comes first and is also made the first sibling, so it draws behind the
            // container and only clicks outside the container reach it. CreateContainer must run
            // before CreateHeader and the rows, because both parent themselves to _container.
            CreateBackgroundOverlay();
            CreateContainer(message);
            CreateHeader();
            // Rows are built only when HasChoices is true and the list exists; otherwise the popup
            // shows the container and close button alone.
            if (message.HasChoices)
            {
                if (message.ChoiceData?.Choices != null)
                {
                    foreach (var choice in message.ChoiceData.Choices)
                    {
                        CreateChoiceRow(choice);
                    }
                }
            }
        }

        private void CreateBackgroundOverlay()
        {
            var overlayGo = new GameObject("BackgroundOverlay");
            overlayGo.transform.SetParent(transform, false);
            overlayGo.transform.SetAsFirstSibling();

            var rect = overlayGo.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 2000 by 2000 square centered on the popup, not stretched anchors, so it
            // covers screens up to that size in canvas units.
            rect.sizeDelta = new Vector2(2000f, 2000f);
            rect.anchoredPosition = Vector2.zero;

            var image = overlayGo.AddComponent<Image>();
            // The Button on this half-transparent layer is what turns an outside click into Close.
            image.color = new Color(0f, 0f, 0f, 0.5f);
            var button = overlayGo.AddComponent<Button>();
            button.onClick.AddListener(Close);
        }

        private void CreateContainer(CRMMessage message)
        {
            var containerGo = new GameObject("Container");
            containerGo.transform.SetParent(transform, false);

            _container = containerGo.AddComponent<RectTransform>();
            _container.anchorMin = new Vector2(0.5f, 0.5f);
            _container.anchorMax = new Vector2(0.5f, 0.5f);
            _container.pivot = new Vector2(0.5f, 0.5f);
            _container.anchoredPosition = new Vector2(0f, -40f);

            var choiceCount = message.ChoiceData?.Choices?.Count ?? 0;
            // Height is set by hand, not by the layout group, which doesn't control size here.
            // Example: 3 choices give 24 + 3 × 55 = 189 units tall; with no choices the container
            // is just 24 units.
            var height = 24f + (choiceCount * 55f);
            _container.sizeDelta = new Vector2(300f, height);

            var image = containerGo.AddComponent<Image>();
            image.color = BackgroundColor;

            var shadow = containerGo.AddComponent<Outline>();
            shadow.effectColor = new Color(0.1f, 0.08f, 0.12f, 1f);
            shadow.effectDistance = new Vector2(2f, -2f);

            var layout = containerGo.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.spacing = 6;
            layout.childAlignment = TextAnchor.UpperCenter;
            // Rows are stretched to the inner width (300 minus 16 padding = 284) but keep their
            // own 45 height, since height isn't controlled.
            layout.childControlWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // Choice rows are instantiated via CreateChoiceRow()
        }

        private void CreateHeader()
        {
            var closeButtonGo = new GameObject("CloseButton");
            closeButtonGo.transform.SetParent(_container, false);

            var closeRect = closeButtonGo.AddComponent<RectTransform>();
            // The top-right anchor with a (2, 2) offset puts the button's center just outside the
            // container's corner, so the button overlaps it.
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(0.5f, 0.5f);
            closeRect.sizeDelta = new Vector2(20f, 20f);
            closeRect.anchoredPosition = new Vector2(2f, 2f);

            // Without ignoreLayout, the vertical layout would treat the button as a row, stretch
            // it to full width and push the choices down.
            var closeLayout = closeButtonGo.AddComponent<LayoutElement>();
            closeLayout.ignoreLayout = true;

            var closeImage = closeButtonGo.AddComponent<Image>();
            closeImage.color = CloseButtonColor;

            var closeButton = closeButtonGo.AddComponent<Button>();
            closeButton.onClick.AddListener(Close);

            var xGo = new GameObject("XLabel");
            xGo.transform.SetParent(closeButtonGo.transform, false);

            var xRect = xGo.AddComponent<RectTransform>();
            xRect.anchorMin = Vector2.zero;
            xRect.anchorMax = Vector2.one;
            xRect.offsetMin = Vector2.zero;
            xRect.offsetMax = Vector2.zero;

            var xLabel = xGo.AddComponent<TextMeshProUGUI>();
            xLabel.text = "X";
            xLabel.fontSize = 11;
            xLabel.fontStyle = FontStyles.Bold;
            xLabel.color = Color.white;
            xLabel.alignment = TextAlignmentOptions.Center;
        }

        private void CreateChoiceRow(CRMChoice choice)
        {
            var rowGo = new GameObject($"ChoiceRow_{choice.Id}");
            rowGo.transform.SetParent(_container, false);

            var rowRect = rowGo.AddComponent<RectTransform>();
            // Only the 45 height matters; the container's layout overrides the width.
            rowRect.sizeDelta = new Vector2(0, 45f);

            var rowImage = rowGo.AddComponent<Image>();
            rowImage.color = ChoiceRowColor;

            var rowButton = rowGo.AddComponent<Button>();
            // Copies the Id into a local int, so the row always reports the Id it had when it was
            // built.
            var cachedChoiceId = choice.Id;
            rowButton.onClick.AddListener(() => OnChoiceClicked(cachedChoiceId));

            // Children fill the row height minus 12 padding (33 units). The text takes all
            // leftover width through flexibleWidth, and the action button holds at 80 wide.
            var rowLayout = rowGo.AddComponent<HorizontalLayoutGroup>();
            rowLayout.padding = new RectOffset(10, 10, 6, 6);
            rowLayout.spacing = 10;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = true;

            var labelGo = new GameObject("ChoiceText");
            labelGo.transform.SetParent(rowGo.transform, false);

            var label = labelGo.AddComponent<TextMeshProUGUI>();
            label.text = choice.Text;
            label.fontSize = 16;
            label.fontStyle = FontStyles.Bold;
            label.color = new Color(0.075f, 0.059f, 0.129f, 1f);
            label.alignment = TextAlignmentOptions.Left;
            label.enableWordWrapping = true;
            if (_choiceFont != null)
            {
                label.font = _choiceFont;
            }

            var labelLayout = labelGo.AddComponent<LayoutElement>();
            labelLayout.flexibleWidth = 1f;

            var actionButtonGo = new GameObject("ActionButton");
            actionButtonGo.transform.SetParent(rowGo.transform, false);

            var actionLayout = actionButtonGo.AddComponent<LayoutElement>();
            actionLayout.minWidth = 80f;
            actionLayout.preferredWidth = 80f;
            actionLayout.minHeight = 32f;

            var actionImage = actionButtonGo.AddComponent<Image>();
            // With a sprite, sliced drawing stretches it across the button without distorting its
            // borders, and white leaves it untinted.
            if (_buttonSprite != null)
            {
                actionImage.sprite = _buttonSprite;
                actionImage.type = Image.Type.Sliced;
                actionImage.color = Color.white;
            }
            else
            {
                actionImage.color = ActionButtonColor;
            }

            var actionTextGo = new GameObject("ButtonText");
            actionTextGo.transform.SetParent(actionButtonGo.transform, false);

            var actionTextRect = actionTextGo.AddComponent<RectTransform>();
            actionTextRect.anchorMin = Vector2.zero;
            actionTextRect.anchorMax = Vector2.one;
            // The text is inset 4 units on the left, right and bottom, but not at the top.
            actionTextRect.offsetMin = new Vector2(4f, 4f);
            actionTextRect.offsetMax = new Vector2(-4f, 0f);

            var actionText = actionTextGo.AddComponent<TextMeshProUGUI>();
            // Label priority: a purchase with a product id shows the store price or BUY. A bet or
            // higher-lower with a positive amount shows the amount. Anything else shows CHOOSE.
            // Example: a bet with Amount 0, or with null ActionData (the lifted comparison is
            // false), falls through to CHOOSE.
            if (choice.IsPurchase && !string.IsNullOrEmpty(choice.ActionData?.ProductId))
            {
                // Prefer the localized price the platform store reports. Empty or
                // "---" means the price isn't available yet.
                var productId = choice.ActionData.ProductId;
                // A null IAPManager.Instance yields a null price, which shows BUY.
                var localizedPrice = IAPManager.Instance?.GetLocalizedPrice(productId);
                if (!string.IsNullOrEmpty(localizedPrice) && localizedPrice != "---")
                {
                    actionText.text = localizedPrice;
                }
                else
                {
                    actionText.text = "BUY";
                }
            }
            else if ((choice.IsBet || choice.IsHigherLower) && choice.ActionData?.Amount > 0)
            {
                // Compact amount display (no currency icon in this context)
                actionText.text = UtilitiesManager.FormatNumber(choice.ActionData.Amount, 4);
            }
            else
            {
                // Fallback for unknown actions
                actionText.text = "CHOOSE";
            }
            actionText.fontSize = 20;
            actionText.fontStyle = FontStyles.Normal;
            actionText.color = new Color(1f, 0.996f, 0.937f, 1f);
            actionText.alignment = TextAlignmentOptions.Center;
            if (_choiceFont != null)
            {
                actionText.font = _choiceFont;
            }

            // Apply shader override AFTER font assignment so the material
            // survives the font change.
            if (_buttonFontMaterial != null)
            {
                actionText.fontSharedMaterial = _buttonFontMaterial;
            }

            _choiceRows.Add(rowGo);
        }

        /// <summary>
        /// Listeners run before Close, so they still see a live popup; Close then raises
        /// OnPopupClosed as well.
        /// </summary>
        private void OnChoiceClicked(int choiceId)
        {
            OnChoiceSelected?.Invoke(choiceId);
            Close();
        }

        /// <summary>
        /// Unity defers Destroy to the end of the frame, so code that runs after Close in the same
        /// call still sees a live object.
        /// </summary>
        public void Close()
        {
            OnPopupClosed?.Invoke();
            Destroy(gameObject);
        }

        /// <summary>
        /// Drops every listener, including the wrapper Show added, so anyone still holding these
        /// events can't reach the caller's callback after the popup is gone.
        /// </summary>
        private void OnDestroy()
        {
            OnChoiceSelected.RemoveAllListeners();
            OnPopupClosed.RemoveAllListeners();
        }
    }
}
