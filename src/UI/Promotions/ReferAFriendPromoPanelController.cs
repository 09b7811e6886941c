/*
 * Shows the player's referral count and starts invite-link sharing from a button, with a temporary
 * error when ReferralManager reports the player cannot refer. RefreshData hides any old error and
 * asks ReferralManager for stats asynchronously. The Go button logs an analytics event and passes
 * OnIneligible as the failure callback. OnIneligible shows the reason and starts a coroutine that
 * hides it after errorDisplayDuration; the coroutine handle is shared, so a newer error or
 * disabling the panel cancels the pending hide.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Controller for the Refer a Friend promotion panel.
    /// Displays how many friends the player has referred and lets them share their invite link.
    /// Also shows an error message when the player is ineligible to refer.
    /// </summary>
    public class ReferAFriendPromoPanelController : MonoBehaviour
    {
        [Header("Display")]
        [SerializeField] private TextMeshProUGUI friendsInvitedText;

        [Header("Error Feedback")]
        [SerializeField] private TextMeshProUGUI errorLabel;
        [SerializeField] private float errorDisplayDuration = 5f;

        [Header("Navigation")]
        [SerializeField] private Button goButton;

        private Coroutine hideErrorCoroutine;

        private void OnEnable()
        {
            if (goButton != null)
                goButton.onClick.AddListener(OnGoPressed);

            if (errorLabel != null)
                errorLabel.gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            if (goButton != null)
                goButton.onClick.RemoveListener(OnGoPressed);

            // Stopping and clearing the handle keeps it from pointing at a dead coroutine; a label
            // left visible is hidden again by OnEnable.
            if (hideErrorCoroutine != null)
            {
                StopCoroutine(hideErrorCoroutine);
                hideErrorCoroutine = null;
            }
        }

        public void RefreshData()
        {
            if (errorLabel != null)
                errorLabel.gameObject.SetActive(false);

            ReferralManager.Instance?.GetReferralStats(stats =>
            {
                // A null stats result leaves the previous text unchanged.
                if (friendsInvitedText != null && stats != null)
                    friendsInvitedText.text = $"{stats.total_referred} friends invited";
            });
        }

        private void OnGoPressed()
        {
            AmplitudeManager.Instance?.TrackEvent("promotion_panel_tapped", new System.Collections.Generic.Dictionary<string, object>
            {
                { "promo_type", "refer_a_friend" }
            });
            ReferralManager.Instance?.ShareInviteLink(OnIneligible);
        }

        private void OnIneligible(string reason)
        {
            if (errorLabel == null) return;

            errorLabel.text = reason;
            errorLabel.gameObject.SetActive(true);

            // Restarting the timer gives each new error its full display time instead of letting
            // an older timer hide it early.
            if (hideErrorCoroutine != null)
                StopCoroutine(hideErrorCoroutine);

            hideErrorCoroutine = StartCoroutine(HideErrorAfterDelay());
        }

        private IEnumerator HideErrorAfterDelay()
        {
            yield return new WaitForSeconds(errorDisplayDuration);
            if (errorLabel != null)
                errorLabel.gameObject.SetActive(false);
            hideErrorCoroutine = null;
        }
    }
}
