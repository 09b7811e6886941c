/*
 * Shows an update modal driven by the static ClientUpdateNotice state. Enabling subscribes to its
 * change event and renders at once. Each refresh picks required or optional copy, shows the panel,
 * marks the notice shown and sends an analytics event. The update button opens a download link and
 * closes the panel only for an optional update, while the later button just hides it.
 */
using LorlaVo.API;
using LorlaVo.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Shows the server-driven nudge/required-update modal on MainHub. Pure logic — the
    /// button/text wiring lives on a per-platform prefab. The copy is
    /// Serialized over a fallback so Team Voice can retune it without a rebuild.
    /// </summary>
    public class UpdateNoticePanelController : MonoBehaviour
    {
        [Header("Wiring")]
        [SerializeField] private GameObject panelRoot;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text bodyText;
        [SerializeField] private Button updateButton;
        [SerializeField] private Button laterButton;

        // Copy (Team voice — copywriting skill, Aug 31 2026). Serialized so it reads off any
        // inspector if the voice wants a tweak without a rebuild.
        [Header("Copy (Team voice — copywriting skill, Aug 31 2026)")]
        [SerializeField] private string availableTitle = "Update available";
        /// <summary>
        /// Refresh fills {0} and {1} through string.Format. Dropping one just leaves that value
        /// out, but adding a higher index such as {2} throws a FormatException.
        /// </summary>
        [SerializeField, TextArea] private string availableBodyTemplate =
            "LorlaVo {0} is out. You're playing {1}. Update to keep new games, offers and season content coming.";
        [SerializeField] private string requiredTitle = "Update required";
        [SerializeField, TextArea] private string requiredBody =
            "This version of LorlaVo is too old to connect. Download the latest version to keep playing.";

        private const string FallbackDesktopUrl = "https://game-downloads.example/download/";
        private const string FallbackIosUrl = "https://apps.apple.com/app/idYOUR_APP_ID";
        private const string FallbackAndroidUrl = "https://play.google.com/store/apps/details?id=YOUR_PACKAGE_ID";

        /// <summary>
        /// Refresh runs right after subscribing, so a notice that arrived before the panel was
        /// enabled is still shown.
        /// </summary>
        private void OnEnable()
        {
            ClientUpdateNotice.OnNoticeChanged += Refresh;
            updateButton?.onClick.AddListener(HandleUpdateClicked);
            laterButton?.onClick.AddListener(HandleLaterClicked);
            Refresh();
        }

        /// <summary>
        /// Removes exactly the handlers OnEnable added, so enabling the panel again does not stack
        /// duplicate listeners.
        /// </summary>
        private void OnDisable()
        {
            ClientUpdateNotice.OnNoticeChanged -= Refresh;
            updateButton?.onClick.RemoveListener(HandleUpdateClicked);
            laterButton?.onClick.RemoveListener(HandleLaterClicked);
        }

        /// <summary>
        /// When ShouldShow is false it returns without touching the panel, so a panel that is
        /// already open stays open.
        /// </summary>
        private void Refresh()
        {
            if (!ClientUpdateNotice.ShouldShow) return;

            bool required = ClientUpdateNotice.IsRequired;
            string latest = ClientUpdateNotice.Pending?.latest;
            titleText.text = required ? requiredTitle : availableTitle;
            // The template gets the latest version as {0} and Application.version as {1}. A null
            // latest formats as empty text.
            bodyText.text = required ? requiredBody : string.Format(availableBodyTemplate, latest, Application.version);

            // 'Later' is hidden when the update is required — dismissing breaks the requirement.
            laterButton?.gameObject.SetActive(!required);

            panelRoot.SetActive(true);
            ClientUpdateNotice.MarkShown();
            AmplitudeManager.Instance?.TrackEvent("update_nudge_shown", new System.Collections.Generic.Dictionary<string, object>
            {
                { "status", ClientUpdateNotice.Pending?.status },
                { "latest", latest },
                { "current", Application.version },
            });
        }

        private void HandleUpdateClicked()
        {
            AmplitudeManager.Instance?.TrackEvent("update_nudge_clicked", new System.Collections.Generic.Dictionary<string, object>
            {
                { "status", ClientUpdateNotice.Pending?.status },
            });
            Application.OpenURL(ResolveDownloadUrl());
            // For a required update the panel stays open after the link opens, so the player
            // cannot close it from here.
            if (!ClientUpdateNotice.IsRequired) panelRoot.SetActive(false);
        }

        private void HandleLaterClicked()
        {
            // This-session dismissal only.
            panelRoot.SetActive(false);
        }

        /// <summary>
        /// Prefers a non-empty url from the pending notice; otherwise it returns the desktop
        /// fallback link.
        /// </summary>
        private string ResolveDownloadUrl()
        {
            string serverUrl = ClientUpdateNotice.Pending?.url;
            if (!string.IsNullOrEmpty(serverUrl)) return serverUrl;
            return FallbackDesktopUrl;
        }
    }
}
