using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Authentication;
using LorlaVo.Managers;
using LorlaVo.Storage;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Drives the in-app account deletion flow: entry point →
    /// warning + optional reason + acknowledge →
    /// final irreversible confirm → API call. On success the client is fully
    /// logged out and returned to the login scene; on failure the user is
    /// informed and the sequence resets without logging them out.
    /// </summary>
    public class AccountDeletionController : MonoBehaviour
    {
        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        [Header("Entry Point")]
        [SerializeField] private Button deleteAccountButton;

        [Header("Warning Popup")]
        [SerializeField] private GameObject warningPopup;
        // 0 = "Prefer not to say", then the selectable reasons
        [SerializeField] private TMP_Dropdown reasonDropdown;
        [SerializeField] private Toggle understandToggle;
        [SerializeField] private Button warningDeleteButton;
        [SerializeField] private Button warningCancelButton;

        [Header("Final Confirm Popup")]
        [SerializeField] private GameObject finalConfirmPopup;
        [SerializeField] private Button finalYesButton;
        [SerializeField] private Button finalKeepButton;

        [Header("Notifications")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [SerializeField] private Transform notificationParent;

        private SettingsAPIClient settingsAPI;

        private bool deletionInFlight;

        private void Start()
        {
            // Own client so delete-result subscriptions stay local to this controller
            settingsAPI = new SettingsAPIClient(apiConfig);
            settingsAPI.OnAccountDeleted.AddListener(HandleDeletionResult);

            // Ensure popups start hidden
            if (warningPopup != null) warningPopup.SetActive(false);
            if (finalConfirmPopup != null) finalConfirmPopup.SetActive(false);
        }

        private void OnEnable()
        {
            if (deleteAccountButton != null)
                deleteAccountButton.onClick.AddListener(OpenWarningPopup);

            if (understandToggle != null)
                understandToggle.onValueChanged.AddListener(OnUnderstandToggled);

            if (warningDeleteButton != null)
                warningDeleteButton.onClick.AddListener(OpenFinalConfirm);

            if (warningCancelButton != null)
                warningCancelButton.onClick.AddListener(CloseAllPopups);

            if (finalYesButton != null)
                finalYesButton.onClick.AddListener(ConfirmDeletion);

            if (finalKeepButton != null)
                finalKeepButton.onClick.AddListener(CloseAllPopups);
        }

        private void OnDisable()
        {
            if (deleteAccountButton != null)
                deleteAccountButton.onClick.RemoveListener(OpenWarningPopup);

            if (understandToggle != null)
                understandToggle.onValueChanged.RemoveListener(OnUnderstandToggled);

            if (warningDeleteButton != null)
                warningDeleteButton.onClick.RemoveListener(OpenFinalConfirm);

            if (warningCancelButton != null)
                warningCancelButton.onClick.RemoveListener(CloseAllPopups);

            if (finalYesButton != null)
                finalYesButton.onClick.RemoveListener(ConfirmDeletion);

            if (finalKeepButton != null)
                finalKeepButton.onClick.RemoveListener(CloseAllPopups);
        }

        private void OnDestroy()
        {
            settingsAPI?.OnAccountDeleted.RemoveListener(HandleDeletionResult);
        }

        // ------------------------------------------------------------------
        // Flow
        // ------------------------------------------------------------------

        private void OpenWarningPopup()
        {
            // Once the delete request has been sent, the flow cannot be reopened; the flag clears
            // only when the request fails.
            if (deletionInFlight) return;

            // Defaults: toggle off, delete button locked until understood,
            // dropdown back on "Prefer not to say"
            if (understandToggle != null)
                understandToggle.isOn = false;

            // The final step stays locked until the acknowledge toggle is ticked, and reopening
            // the warning always resets it to off.
            if (warningDeleteButton != null)
                warningDeleteButton.interactable = false;

            if (reasonDropdown != null)
                reasonDropdown.value = 0;

            if (warningPopup != null) warningPopup.SetActive(true);
        }

        private void OnUnderstandToggled(bool isOn)
        {
            if (warningDeleteButton != null)
                warningDeleteButton.interactable = isOn;
        }

        /// <summary>
        /// The acknowledge toggle is not checked again here; this step relies on the delete button
        /// staying non-interactable until the toggle is on.
        /// </summary>
        private void OpenFinalConfirm()
        {
            if (warningPopup != null) warningPopup.SetActive(false);
            if (finalConfirmPopup != null) finalConfirmPopup.SetActive(true);
        }

        private void CloseAllPopups()
        {
            // While the request is pending, both cancel and keep are ignored, so the popups stay
            // up until a result arrives.
            if (deletionInFlight) return; // can't back out mid-deletion
            if (warningPopup != null) warningPopup.SetActive(false);
            if (finalConfirmPopup != null) finalConfirmPopup.SetActive(false);
        }

        private void ConfirmDeletion()
        {
            if (deletionInFlight) return;
            // The flag is set before the call so that a second click in the same frame returns
            // early and the request is sent only once.
            deletionInFlight = true;

            // Block double-fire while the request is in flight
            if (finalYesButton != null) finalYesButton.interactable = false;
            if (finalKeepButton != null) finalKeepButton.interactable = false; // can't back out mid-deletion

            settingsAPI.DeleteAccount(GetSelectedReason());
        }

        // Index 0 = "Prefer not to say" → null
        private string GetSelectedReason()
        {
            // Index 0 and out-of-range values both send no reason. For example, with four options,
            // value 4 returns null rather than throwing.
            if (reasonDropdown == null || reasonDropdown.value <= 0) return null;
            if (reasonDropdown.value >= reasonDropdown.options.Count) return null;
            return reasonDropdown.options[reasonDropdown.value].text;
        }

        // ------------------------------------------------------------------
        // Result
        // ------------------------------------------------------------------

        private void HandleDeletionResult(bool success, string message)
        {
            // On failure, the flag and both buttons are restored before CloseAllPopups runs, since
            // that method does nothing while the flag is set.
            if (!success)
            {
                deletionInFlight = false;
                if (finalYesButton != null) finalYesButton.interactable = true;
                if (finalKeepButton != null) finalKeepButton.interactable = true;

                CloseAllPopups();
                ShowNotification("We couldn't delete your account. Check your connection and try again, or contact support.");
                return;
            }

            // Ensure the confirm popup is closed behind the notification
            if (finalConfirmPopup != null) finalConfirmPopup.SetActive(false);

            // Full logout sequence
            AmplitudeManager.Instance?.Logout();
            // Each manager is optional and skipped when absent, so the remaining sign-outs and the
            // token clearing still run.
            OneSignalManager.Instance?.ClearUser();
            IntercomManager.Instance?.Logout();
            GoogleAuthManager.Instance?.SignOut();
            SecureStorage.ClearAuthTokens();
            PlayerDataManager.Instance?.ClearPlayerData();

            // Show final notification, then return to login on dismiss
            var notif = ShowNotification("Your account has been deleted.", 2.5f, GoToLogin);
            // Without a notification there is no dismiss callback, so the scene change has to be
            // started here.
            if (notif == null)
            {
                // Notification prefab not wired — don't leave the player stranded in-game
                GoToLogin();
            }
        }

        /// <summary>
        /// Instantiates a GeneralNotificationController from the notification
        /// prefab. Returns null if the prefab/parent aren't wired on the
        /// Inspector yet.
        /// </summary>
        private GeneralNotificationController ShowNotification(string message, float autoDismiss = 0f, Action onDismiss = null)
        {
            // Both the prefab and the parent are required; callers handle a null return
            // themselves.
            if (generalNotificationPrefab == null || notificationParent == null)
            {
                Log.E("[AccountDeletion] Notification prefab/parent not wired");
                return null;
            }

            GameObject notifObj = Instantiate(generalNotificationPrefab, notificationParent);
            GeneralNotificationController notif = notifObj.GetComponent<GeneralNotificationController>();
            // A prefab that lacks the controller gets one added, and it wires its references from
            // its own children.
            if (notif == null)
            {
                notif = notifObj.AddComponent<GeneralNotificationController>();
                notif.AutoWireReferences();
            }

            notif.ShowMessage(message, autoDismiss, onDismiss);
            return notif;
        }

        private void GoToLogin()
        {
            // Return to the login scene
            SceneTransitionManager.Instance.GoToLoginScene();
        }
    }
}
