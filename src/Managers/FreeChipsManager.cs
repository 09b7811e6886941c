using System;
using System.Collections;
using DG.Tweening;
using LorlaVo.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Free chips claim button state: the button is interactable only once the cooldown since the
    /// last claim has run out, the timer label counts down to the next claim, and the button
    /// bounces while a claim is waiting (unless the Free Chips tab is already showing). The claim
    /// itself is the server's: this only mirrors the last claim time it reported.
    /// </summary>
    public class FreeChipsManager : MonoBehaviour
    {
        // Key the purchase screens save the server's last claim time (unix seconds) under.
        private const string LAST_CLAIM_PREF_KEY = "LastFreeChipsClaim";

        [SerializeField] private Button claimButton;
        [SerializeField] private TMP_Text timerLabel;
        [Tooltip("Transform that bounces while a claim is available; defaults to the claim button")]
        [SerializeField] private Transform bounceTarget;
        [Tooltip("Hours between claims; must match the server's claim-free-chips cooldown")]
        [SerializeField] private float cooldownHours = 24f;

        private long lastClaimUnixSeconds;
        private bool initialized;
        private bool bounceSuppressed;
        // Availability last applied to the button; null forces the next refresh to apply it. The
        // button is only touched when availability changes, so a caller that disabled it for a
        // claim in flight keeps it disabled until the server answers.
        private bool? appliedAvailability;
        private Tween bounceTween;
        private Coroutine tickRoutine;

        /// <summary>
        /// Reads the last claim time and starts keeping the button in step with the cooldown.
        /// With user data, its last_free_chips_claim (unix ms) is used; with null, the claim time
        /// saved on this device by the last claim.
        /// </summary>
        public void Initialize(UserData userData)
        {
            lastClaimUnixSeconds = userData != null
                ? userData.last_free_chips_claim / 1000
                : PlayerPrefs.GetInt(LAST_CLAIM_PREF_KEY, 0);
            initialized = true;
            appliedAvailability = null;
            StartTicking();
        }

        /// <summary>
        /// Takes the last claim time (unix seconds) the server returned for a successful claim;
        /// the next claim opens one cooldown later.
        /// </summary>
        public void SetNextClaimTime(int lastClaimTime)
        {
            lastClaimUnixSeconds = lastClaimTime;
            initialized = true;
            appliedAvailability = null;
            StartTicking();
        }

        public bool IsClaimAvailable()
        {
            return SecondsUntilNextClaim() <= 0;
        }

        /// <summary>
        /// Stops the bounce while the Free Chips tab is selected; false lets it bounce again.
        /// </summary>
        public void SetBounceSuppressed(bool suppressed)
        {
            bounceSuppressed = suppressed;
            UpdateBounce(initialized && IsClaimAvailable());
        }

        private void OnEnable()
        {
            if (initialized)
            {
                StartTicking();
            }
        }

        private void OnDisable()
        {
            tickRoutine = null;
            UpdateBounce(false);
        }

        private long SecondsUntilNextClaim()
        {
            long nextClaim = lastClaimUnixSeconds + (long)(cooldownHours * 3600f);
            return nextClaim - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private void StartTicking()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }
            if (tickRoutine != null)
            {
                StopCoroutine(tickRoutine);
            }
            tickRoutine = StartCoroutine(Tick());
        }

        private IEnumerator Tick()
        {
            var wait = new WaitForSeconds(1f);
            while (true)
            {
                Refresh();
                yield return wait;
            }
        }

        private void Refresh()
        {
            long remaining = SecondsUntilNextClaim();
            bool available = remaining <= 0;

            if (claimButton != null && appliedAvailability != available)
            {
                claimButton.interactable = available;
            }
            appliedAvailability = available;

            if (timerLabel != null)
            {
                timerLabel.text = available
                    ? ""
                    : $"{remaining / 3600:D2}:{remaining / 60 % 60:D2}:{remaining % 60:D2}";
            }

            UpdateBounce(available);
        }

        private void UpdateBounce(bool available)
        {
            Transform target = bounceTarget != null ? bounceTarget : (claimButton != null ? claimButton.transform : null);
            if (target == null)
            {
                return;
            }

            bool shouldBounce = available && !bounceSuppressed && isActiveAndEnabled;
            if (shouldBounce && bounceTween == null)
            {
                bounceTween = target.DOScale(1.08f, 0.5f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo).SetLink(target.gameObject);
            }
            else if (!shouldBounce && bounceTween != null)
            {
                target.DOKill();
                target.localScale = Vector3.one;
                bounceTween = null;
            }
        }
    }
}
