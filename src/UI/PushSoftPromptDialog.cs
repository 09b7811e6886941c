/*
 * Presents a modal prompt and routes the user's choice to one of two callbacks. Show returns at
 * once while IsShowing is set. Otherwise it creates an overlay canvas that persists across scene
 * loads, a dim layer, and a vertically laid-out panel with title, body and two buttons. Each
 * button calls Close with the shared root and its own callback. Close clears the flag, destroys
 * the whole hierarchy, and only then invokes the callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    // Pre-system notification permission prompt: dim backdrop, panel,
    // Yes / No actions. Built entirely in code (no prefab, no Inspector
    // wiring) so any scene being open is enough to show it.
    // Session-only: nothing is persisted, so the next launch re-asks.
    public static class PushSoftPromptDialog
    {
        // Panel chrome colors kept as local constants.
        private static readonly Color32 PanelColor = new Color32(24, 27, 38, 255); // #181B26
        private static readonly Color32 AccentColor = new Color32(232, 179, 60, 255); // #E8B33C
        private static readonly Color32 AccentTextColor = new Color32(24, 27, 38, 255);
        private static readonly Color32 BodyTextColor = new Color32(214, 218, 230, 255);
        private static readonly Color32 MutedTextColor = new Color32(150, 155, 170, 255);

        /// <summary>
        /// Set by Show and cleared only by Close, so a second Show before the user answers is
        /// ignored, along with its callbacks.
        /// </summary>
        public static bool IsShowing { get; private set; }

        public static void Show(
            string title,
            string body,
            string acceptLabel,
            string declineLabel,
            Action onAccept,
            Action onDecline)
        {
            if (IsShowing)
                return;

            IsShowing = true;

            EnsureEventSystem();

            // Root canvas overlay, kept across scene loads so the prompt
            // survives a transition.
            var root = new GameObject("PushSoftPromptDialog");
            UnityEngine.Object.DontDestroyOnLoad(root);

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 5000 draws this overlay above screen-space overlay canvases that
            // have lower orders.
            canvas.sortingOrder = 5000;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            // With a 1080x1920 reference and a 0.5 match, the scale blends the width and height
            // ratios. On a 2160x3840 screen both ratios are 2, so every size set here doubles.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            scaler.matchWidthOrHeight = 0.5f;

            root.AddComponent<GraphicRaycaster>();

            // Full-screen dim. Also blocks every click behind the prompt so
            // nothing under it can be pressed mid-prompt.
            Image dim = CreateImage(root.transform, "Dim", new Color(0f, 0f, 0f, 0.65f));
            RectTransform dimRect = dim.rectTransform;
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = Vector2.zero;
            dimRect.offsetMax = Vector2.zero;

            // Panel
            Image panel = CreateImage(root.transform, "Panel", PanelColor);
            RectTransform panelRect = panel.rectTransform;
            // Only the width is fixed; the ContentSizeFitter replaces the height of 0 with the
            // layout's preferred height. A new RectTransform's default anchors and pivot sit at
            // the parent's center, so the panel is centered on screen.
            panelRect.sizeDelta = new Vector2(900f, 0f);

            var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(60, 60, 54, 44);
            layout.spacing = 30f;
            layout.childAlignment = TextAnchor.UpperCenter;
            // Children are stretched to the panel width minus horizontal padding (900 - 60 - 60 =
            // 780 units) and sized to their preferred heights.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var fitter = panel.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TextMeshProUGUI titleLabel = CreateText(
                panelRect,
                "Title",
                title,
                54f,
                FontStyles.Bold,
                Color.white
            );

            TextMeshProUGUI bodyLabel = CreateText(
                panelRect,
                "Body",
                body,
                40f,
                FontStyles.Normal,
                BodyTextColor
            );

            // Primary accent action
            CreateButton(
                panelRect,
                "AcceptButton",
                acceptLabel,
                AccentColor,
                AccentTextColor,
                130f,
                () => Close(root, onAccept)
            );

            // Muted secondary action
            CreateButton(
                panelRect,
                "DeclineButton",
                declineLabel,
                Color.clear,
                MutedTextColor,
                100f,
                () => Close(root, onDecline)
            );
        }

        /// <summary>
        /// The flag is cleared and the root destroyed before the callback runs, so a callback may
        /// call Show again. Destroy takes effect at the end of the frame. An exception thrown by
        /// the callback is logged by its message and not rethrown.
        /// </summary>
        private static void Close(GameObject root, Action callback)
        {
            IsShowing = false;
            UnityEngine.Object.Destroy(root);

            try
            {
                callback?.Invoke();
            }
            catch (Exception e)
            {
                Log.E($"[PushSoftPromptDialog] Callback failed: {e.Message}");
            }
        }

        // Scenes without an EventSystem need this one or the prompt's
        // buttons never raise a single pointer event.
        private static void EnsureEventSystem()
        {
            if (UnityEngine.EventSystems.EventSystem.current != null)
                return;

            // The StandaloneInputModule is added alongside so pointer input reaches the buttons,
            // and DontDestroyOnLoad keeps it when the scene changes.
            var go = new GameObject(
                "EventSystem",
                typeof(UnityEngine.EventSystems.EventSystem),
                typeof(UnityEngine.EventSystems.StandaloneInputModule)
            );
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        private static Image CreateImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local values instead of preserving the world position, so the
            // object takes its placement from the parent.
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            return image;
        }

        private static TextMeshProUGUI CreateText(
            RectTransform parent,
            string name,
            string content,
            float size,
            FontStyles style,
            Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var text = go.AddComponent<TextMeshProUGUI>();
            text.text = content;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = true;
            // Text never catches raycasts, so clicks fall through to the button image under a
            // label or to the dim layer.
            text.raycastTarget = false;
            return text;
        }

        private static Button CreateButton(
            RectTransform parent,
            string name,
            string label,
            Color background,
            Color textColor,
            float height,
            Action onClick)
        {
            Image image = CreateImage(parent, name, background);
            // The decline button's background is Color.clear; keeping its image a raycast target
            // still makes that invisible area clickable.
            image.raycastTarget = true;

            var layoutElement = image.gameObject.AddComponent<LayoutElement>();
            // The panel's VerticalLayoutGroup reads this height because it controls child heights:
            // the accept button gets 130 units and the decline button 100.
            layoutElement.preferredHeight = height;

            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onClick?.Invoke());

            TextMeshProUGUI labelText = CreateText(
                image.rectTransform,
                "Label",
                label,
                42f,
                FontStyles.Bold,
                textColor
            );

            RectTransform labelRect = labelText.rectTransform;
            // The label is stretched over the whole button, and its centered alignment places the
            // text in the middle.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            return button;
        }
    }
}
