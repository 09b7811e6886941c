using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Utilities;
using Mathf = UnityEngine.Mathf;

namespace LorlaVo.UI
{
    /// <summary>
    /// Manages notification popups - handles prefab instantiation and provides programmatic API.
    /// The notification can display simple messages or messages with a close button.
    /// Prefab hierarchy should be: NotificationPrefab > BackgroundBlur + Panel > Message + ActionButton
    /// </summary>
    public class GeneralNotificationController : MonoBehaviour
    {
        /// <summary>
        /// Hide runs from Awake, so a freshly instantiated notification starts inactive until one
        /// of the Show methods is called.
        /// </summary>
        [Header("Required References")]
        [SerializeField] private GameObject backgroundBlur;
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text messageText;
        
        [Header("Optional - Action Button")]
        [SerializeField] private Button actionButton;
        [SerializeField] private TMP_Text actionButtonText;
        
        [Header("Optional - Secondary Button")]
        [SerializeField] private Button secondaryButton;
        [SerializeField] private TMP_Text secondaryButtonText;
        
        // Auto-dismiss and countdown support
        private Coroutine countdownCoroutine;
        private Coroutine autoDismissCoroutine;
        /// <summary>
        /// Callbacks are held in fields so each button click can read the action, clear the field
        /// and hide the popup before the action runs.
        /// </summary>
        private System.Action currentButtonAction;
        private System.Action currentSecondaryAction;
        private System.Action onDismissCallback;
        
        // Button container for side-by-side layout when multiple buttons exist
        private GameObject buttonContainer;
        
        private void Awake()
        {
            // Start hidden
            Hide();
        }
        
        private void OnDestroy()
        {
            StopAllCoroutines();
        }
        
        /// <summary>
        /// Shows a simple message notification that auto-dismisses after the specified time
        /// </summary>
        public void ShowMessage(string message, float autoDismissSeconds = 0f, System.Action onDismiss = null)
        {
            // Every Show method first stops any running countdown or auto-dismiss, so an earlier
            // timer can never hide or complete the new message.
            StopAllActiveCoroutines();
            HideSecondaryButton();
            // Any dismiss callback from the previous message is replaced here without being
            // invoked.
            onDismissCallback = onDismiss;
            
            if (messageText != null)
            {
                messageText.text = message;
            }
            
            // Hide action button for simple messages
            HideActionButton();
            ShowNotification();
            
            // Start auto-dismiss coroutine if duration > 0
            if (autoDismissSeconds > 0)
            {
                // With zero or a negative duration the message stays up until Hide or a button
                // closes it.
                autoDismissCoroutine = StartCoroutine(AutoDismissCoroutine(autoDismissSeconds));
            }
        }
        
        /// <summary>
        /// Shows a message with an action button (for error notifications that need user acknowledgment)
        /// </summary>
        public void ShowWithButton(string message, string buttonLabel, System.Action onButtonClick, System.Action onDismiss = null)
        {
            StopAllActiveCoroutines();
            HideSecondaryButton();
            onDismissCallback = onDismiss;
            currentButtonAction = onButtonClick;
            
            if (messageText != null)
            {
                messageText.text = message;
            }
            
            SetupActionButton(buttonLabel);
            ShowNotification();
        }
        
        /// <summary>
        /// Shows a message with countdown that auto-dismisses and auto-schedules retry at countdown end
        /// Message format: "Please wait\nXXs remaining"
        /// </summary>
        public void ShowWithCountdown(string baseMessage, float countdownSeconds, System.Action onCountdownComplete, System.Action onDismiss = null, string countdownFormat = "{0}s remaining")
        {
            StopAllActiveCoroutines();
            HideSecondaryButton();
            onDismissCallback = onDismiss;
            
            // Countdown text is written by the coroutine, so messageText is not set here.
            HideActionButton();
            ShowNotification();
            
            countdownCoroutine = StartCoroutine(CountdownCoroutine(baseMessage, countdownSeconds, onCountdownComplete, countdownFormat));
        }
        
        /// <summary>
        /// Shows countdown with action button for user to initiate early action
        /// </summary>
        public void ShowWithCountdownAndButton(string baseMessage, float countdownSeconds, System.Action onCountdownComplete, string buttonLabel, System.Action onButtonClick, string countdownFormat = "{0}s remaining")
        {
            // Unlike ShowWithCountdown, this does not reset onDismissCallback, so a callback left
            // from an earlier call may still fire on Hide.
            StopAllActiveCoroutines();
            HideSecondaryButton();
            
            currentButtonAction = onButtonClick;
            SetupActionButton(buttonLabel);
            ShowNotification();
            
            // Start countdown coroutine
            countdownCoroutine = StartCoroutine(CountdownCoroutine(baseMessage, countdownSeconds, onCountdownComplete, countdownFormat));
        }
        
        /// <summary>
        /// Shows countdown with two action buttons side by side (primary + secondary)
        /// </summary>
        public void ShowWithCountdownAndTwoButtons(string baseMessage, float countdownSeconds, System.Action onCountdownComplete, string buttonLabel, System.Action onButtonClick, string secondaryLabel, System.Action onSecondaryClick, string countdownFormat = "{0}s remaining")
        {
            StopAllActiveCoroutines();
            
            // The secondary button is shown only by this method, and Hide always hides it again.
            currentButtonAction = onButtonClick;
            
            // Ensure buttons are in a shared container for side-by-side layout
            EnsureButtonContainer();
            
            SetupActionButton(buttonLabel);
            SetupSecondaryButton(secondaryLabel, onSecondaryClick);
            ShowNotification();
            
            // Start countdown coroutine
            countdownCoroutine = StartCoroutine(CountdownCoroutine(baseMessage, countdownSeconds, onCountdownComplete, countdownFormat));
        }
        
        /// <summary>
        /// Updates the message text (useful for updating countdown or other real-time info)
        /// </summary>
        public void UpdateMessage(string message)
        {
            if (messageText != null)
            {
                messageText.text = message;
            }
        }
        
        /// <summary>
        /// Hides the notification
        /// </summary>
        public void Hide()
        {
            // Coroutines stop first so a pending timer cannot call Hide again after this.
            StopAllActiveCoroutines();
            HideSecondaryButton();
            
            // Deactivate the background blur first
            if (backgroundBlur != null)
            {
                backgroundBlur.SetActive(false);
            }
            
            // Deactivate the panel
            if (panel != null)
            {
                panel.SetActive(false);
            }
            
            // Finally deactivate the root GameObject
            gameObject.SetActive(false);

            // Invoke dismiss callback if set
            var dismissCallback = onDismissCallback;
            // Cleared so the callback runs at most once per message.
            onDismissCallback = null;
            dismissCallback?.Invoke();
        }
        
        /// <summary>
        /// Gets whether the notification is currently visible
        /// </summary>
        public bool IsVisible => gameObject.activeSelf;
        
        /// <summary>
        /// Creates action button container and sets up side-by-side layout for multiple buttons
        /// </summary>
        private void EnsureButtonContainer()
        {
            // Needs an assigned actionButton; without one the buttons are left where they are.
            if (buttonContainer != null) return;
            if (actionButton == null) return;
            
            // Find the parent of the action button
            Transform buttonParent = actionButton.transform.parent;
            int buttonIndex = actionButton.transform.GetSiblingIndex();
            
            // Create container object
            buttonContainer = new GameObject("ButtonContainer");
            buttonContainer.transform.SetParent(buttonParent, false);
            // Takes the button's sibling index so the container is drawn in the same order the
            // button was.
            buttonContainer.transform.SetSiblingIndex(buttonIndex);
            
            // Make full width to fill the panel
            var containerRect = buttonContainer.AddComponent<RectTransform>();
            // Anchored to the bottom edge across the full width; sizeDelta.x of 0 then makes it as
            // wide as the parent.
            containerRect.anchorMin = new Vector2(0, 0);
            containerRect.anchorMax = new Vector2(1, 0);
            containerRect.pivot = new Vector2(0.5f, 0);
            
            // Position at same spot as button
            var buttonRect = actionButton.GetComponent<RectTransform>();
            containerRect.anchoredPosition = buttonRect.anchoredPosition;
            containerRect.sizeDelta = new Vector2(0, buttonRect.sizeDelta.y); // Full width, match button height
            
            // Add horizontal layout group with spacing
            var layoutGroup = buttonContainer.AddComponent<HorizontalLayoutGroup>();
            layoutGroup.spacing = 10f;
            layoutGroup.childAlignment = TextAnchor.MiddleCenter; // Center the buttons
            // Child size control is off, so each button keeps its own size and the group only
            // arranges them in a row with 10 units between.
            layoutGroup.childControlWidth = false;
            layoutGroup.childControlHeight = false;
            layoutGroup.childForceExpandWidth = false;
            layoutGroup.childForceExpandHeight = false;
            // Add content size fitter
            var sizeFitter = buttonContainer.AddComponent<ContentSizeFitter>();
            sizeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            
            // Move buttons into container
            actionButton.transform.SetParent(buttonContainer.transform, false);
            
            if (secondaryButton != null)
            {
                secondaryButton.transform.SetParent(buttonContainer.transform, false);
            }
        }
        
        #region Private Methods
        
        private void ShowNotification()
        {
            // Activate root GameObject
            gameObject.SetActive(true);
            
            // Activate blur and panel
            if (backgroundBlur != null)
            {
                backgroundBlur.SetActive(true);
            }
            
            if (panel != null)
            {
                panel.SetActive(true);
            }
        }
        
        private void SetupActionButton(string label)
        {
            if (actionButton != null)
            {
                actionButton.gameObject.SetActive(true);
                
                // Clear existing listeners and add new one
                actionButton.onClick.RemoveAllListeners();
                actionButton.onClick.AddListener(OnActionButtonClicked);
                
                // Set label if available
                if (actionButtonText != null)
                {
                    actionButtonText.text = label;
                }
            }
            else
            {
                Log.W("[GeneralNotificationController] Action button not assigned - cannot show button");
            }
        }
        
        private void HideActionButton()
        {
            if (actionButton != null)
            {
                actionButton.gameObject.SetActive(false);
                actionButton.onClick.RemoveAllListeners();
            }
            // The action is cleared even if no button is assigned, so a stale action can never
            // run.
            currentButtonAction = null;
        }
        
        private void SetupSecondaryButton(string label, System.Action onClick)
        {
            currentSecondaryAction = onClick;
            
            if (secondaryButton != null)
            {
                secondaryButton.gameObject.SetActive(true);
                
                // Clear existing listeners and add new one
                secondaryButton.onClick.RemoveAllListeners();
                secondaryButton.onClick.AddListener(OnSecondaryButtonClicked);
                
                // Set label if available
                if (secondaryButtonText != null)
                {
                    secondaryButtonText.text = label;
                }
            }
            else
            {
                Log.W("[GeneralNotificationController] Secondary button not assigned");
            }
        }
        
        private void HideSecondaryButton()
        {
            if (secondaryButton != null)
            {
                secondaryButton.gameObject.SetActive(false);
                secondaryButton.onClick.RemoveAllListeners();
            }
            currentSecondaryAction = null;
        }
        
        private void OnSecondaryButtonClicked()
        {
            var action = currentSecondaryAction;
            // The dismiss callback is cleared before Hide, so a button click runs only its own
            // action and not onDismiss.
            onDismissCallback = null;
            Hide();
            // The action runs after Hide, so it can open a new notification without this one
            // closing it.
            action?.Invoke();
        }
        
        private void OnActionButtonClicked()
        {
            var action = currentButtonAction;
            onDismissCallback = null;
            Hide();
            action?.Invoke();
        }
        
        private void StopAllActiveCoroutines()
        {
            if (countdownCoroutine != null)
            {
                StopCoroutine(countdownCoroutine);
                countdownCoroutine = null;
            }
            if (autoDismissCoroutine != null)
            {
                StopCoroutine(autoDismissCoroutine);
                autoDismissCoroutine = null;
            }
        }
        
        private System.Collections.IEnumerator AutoDismissCoroutine(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Hide();
        }
        
        /// <summary>
        /// Counts down in whole seconds, ceiling-rounded: 2.5 s shows "3s", "2s", "1s" across three
        /// 1-second waits before completing, about 3 s in all. A zero or negative total completes
        /// immediately.
        /// </summary>
        private System.Collections.IEnumerator CountdownCoroutine(string baseMessage, float totalSeconds, System.Action onComplete, string countdownFormat)
        {
            float remaining = totalSeconds;
            
            while (remaining > 0)
            {
                string countdownText = string.Format(countdownFormat, Mathf.CeilToInt(remaining));
                string fullMessage = baseMessage + "\n" + countdownText;
                
                if (messageText != null)
                {
                    messageText.text = fullMessage;
                }
                
                yield return new WaitForSeconds(1f);
                remaining -= 1f;
            }
            
            // Countdown finished - hide and trigger callback
            countdownCoroutine = null;
            // Completion runs onComplete instead of the dismiss callback.
            onDismissCallback = null; // Don't call dismiss callback when auto-completing
            Hide();

            onComplete?.Invoke();
        }
        
        #endregion
        
        #region Static Factory Method
        
        /// <summary>
        /// Helper method to instantiate and show a notification from a prefab
        /// </summary>
        /// <param name="prefab">The notification prefab</param>
        /// <param name="parent">Parent transform to instantiate under</param>
        /// <param name="message">Message to display</param>
        /// <param name="autoDismissSeconds">Optional auto-dismiss time</param>
        /// <returns>The instantiated notification controller</returns>
        public static GeneralNotificationController ShowNotification(GameObject prefab, Transform parent, string message, float autoDismissSeconds = 0f)
        {
            if (prefab == null || parent == null)
            {
                Log.E("[GeneralNotificationController] Prefab or parent is null");
                return null;
            }
            
            GameObject instance = Instantiate(prefab, parent);
            GeneralNotificationController controller = instance.GetComponent<GeneralNotificationController>();
            
            if (controller == null)
            {
                // A prefab without the controller gets one added, and its references are looked up
                // by child name.
                controller = instance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }
            
            // ShowMessage activates the instance even though Awake hid it while adding the
            // component.
            controller.ShowMessage(message, autoDismissSeconds);
            return controller;
        }
        
        /// <summary>
        /// Attempts to automatically wire up component references based on naming convention
        /// </summary>
        public void AutoWireReferences()
        {
            // Try to find BackgroundBlur
            if (backgroundBlur == null)
            {
                // Transform.Find matches direct children only, so BackgroundBlur and Panel must
                // sit directly under the root, and Message and ActionButton directly under Panel.
                Transform blurTransform = transform.Find("BackgroundBlur");
                if (blurTransform != null)
                {
                    backgroundBlur = blurTransform.gameObject;
                }
            }
            
            // Try to find Panel
            if (panel == null)
            {
                Transform panelTransform = transform.Find("Panel");
                if (panelTransform != null)
                {
                    panel = panelTransform.gameObject;
                }
            }
            
            // Find messageText deep in hierarchy
            if (messageText == null)
            {
                Transform panelTransform = transform.Find("Panel");
                if (panelTransform != null)
                {
                    Transform messageTransform = panelTransform.Find("Message");
                    if (messageTransform != null)
                    {
                        messageText = messageTransform.GetComponent<TMP_Text>();
                    }
                }
            }
            
            // Find action button deep in hierarchy
            if (actionButton == null)
            {
                Transform panelTransform = transform.Find("Panel");
                if (panelTransform != null)
                {
                    Transform actionButtonTransform = panelTransform.Find("ActionButton");
                    if (actionButtonTransform != null)
                    {
                        actionButton = actionButtonTransform.GetComponent<Button>();
                        // The first TMP_Text found under the button becomes its label.
                        actionButtonText = actionButtonTransform.GetComponentInChildren<TMP_Text>();
                    }
                }
            }
        }
        
        #endregion
    }
}
