/*
 * Shows one map location as a clickable UI button. It holds a MapLocationData, copies its sprite,
 * name and availability onto optional child visuals, and re-raises the Button's click as
 * OnButtonClicked carrying that data. Data can come from the Inspector, applied in Start, or from
 * Initialize right after instantiation. The click listener is attached in OnEnable and detached in
 * OnDisable, and hover scaling runs as one eased coroutine at a time, measured against the scale
 * captured in Awake.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TMPro;
using LorlaVo.Data;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    public class MapLocationButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Visual Components")]
        [Tooltip("Main button component")]
        [SerializeField] private Button button;

        [Tooltip("Image showing the building/location")]
        [SerializeField] private Image locationImage;

        [Tooltip("Optional label showing location name")]
        [SerializeField] private TextMeshProUGUI nameLabel;

        [Tooltip("Optional 'Coming Soon' overlay")]
        [SerializeField] private GameObject comingSoonOverlay;

        [Header("Data (Optional - can be set via Inspector)")]
        [Tooltip("Location data for this button (can be assigned in Inspector or via Initialize())")]
        [SerializeField] private MapLocationData locationData;

        [Header("Hover Effects")]
        [Tooltip("Scale multiplier when hovered")]
        [SerializeField] private float hoverScale = 1.05f;

        [Tooltip("Duration of hover animation")]
        [SerializeField] private float hoverAnimDuration = 0.15f;

        // Event fired when this location button is clicked
        public UnityEvent<MapLocationData> OnButtonClicked = new UnityEvent<MapLocationData>();

        // Private stuff
        private Vector3 originalScale;
        private bool isHovering = false;
        private Coroutine scaleCoroutine;

        private void Awake()
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            // Captured once, so every hover target and the OnDisable reset are relative to the
            // scale the object had at Awake, not to any scale set later.
            originalScale = transform.localScale;
        }

        private void OnEnable()
        {
            if (button != null)
            {
                // Pairing this with the RemoveListener in OnDisable keeps repeated enable/disable
                // cycles from stacking duplicate click listeners.
                button.onClick.AddListener(HandleButtonClicked);
            }
        }

        /// <summary>
        /// Besides detaching the click, disabling snaps the scale back so a button turned off
        /// mid-hover or mid-animation returns at its original size.
        /// </summary>
        private void OnDisable()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(HandleButtonClicked);
            }

            // Reset scale when disabled
            transform.localScale = originalScale;
        }

        private void Start()
        {
            // Covers Inspector-assigned data; a button spawned and then given Initialize before
            // Start simply has the same values applied twice.
            if (locationData != null)
            {
                ApplyLocationData();
            }
        }

        /// <summary>
        /// Initialize the button with location data (call this after instantiation)
        /// </summary>
        public void Initialize(MapLocationData data)
        {
            // A null argument keeps whatever data the button already had instead of clearing it.
            if (data == null)
            {
                Log.E($"[MapLocationButton] Initialize called with null data");
                return;
            }

            locationData = data;
            ApplyLocationData();
        }

        /// <summary>
        /// Apply location data to visual components
        /// </summary>
        private void ApplyLocationData()
        {
            if (locationData == null)
            {
                return;
            }

            // Set image
            if (locationImage != null && locationData.mapButtonImage != null)
            {
                // Only replaced when the data supplies a sprite, so the prefab's own image stays
                // otherwise.
                locationImage.sprite = locationData.mapButtonImage;
            }

            // Set name label
            if (nameLabel != null)
            {
                nameLabel.text = locationData.displayName;
            }

            // Set coming soon overlay visibility
            if (comingSoonOverlay != null)
            {
                comingSoonOverlay.SetActive(!locationData.isAvailable);
            }

            // Enable/disable button interaction
            if (button != null)
            {
                // Availability is shown only through the overlay; clicks still go out, and
                // MapController's navigation returns early for unavailable locations.
                button.interactable = true; // Always allow clicking to show info panel
            }
        }

        /// <summary>
        /// Handle button click
        /// </summary>
        private void HandleButtonClicked()
        {
            if (locationData == null)
            {
                Log.W($"[MapLocationButton] Button clicked but no location data assigned");
                return;
            }

            OnButtonClicked?.Invoke(locationData);
        }

        /// <summary>
        /// Mouse hover enter - scale up slightly
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Uses the button assigned in the Inspector or found by GetComponent in Awake;
            // ApplyLocationData sets interactable to true once data is applied.
            if (!button.interactable)
            {
                return; // Don't hover effect if not interactable
            }

            isHovering = true;

            // Stopping the running animation first keeps two coroutines from writing localScale at
            // once; the new one starts from wherever the old one left off.
            if (scaleCoroutine != null)
            {
                StopCoroutine(scaleCoroutine);
            }
            // With an original scale of 1 and hoverScale 1.05, the target is 1.05 on each axis.
            scaleCoroutine = StartCoroutine(AnimateScale(originalScale * hoverScale));
        }

        /// <summary>
        /// Mouse hover exit - scale back to original
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            isHovering = false;

            if (scaleCoroutine != null)
            {
                StopCoroutine(scaleCoroutine);
            }
            scaleCoroutine = StartCoroutine(AnimateScale(originalScale));
        }

        /// <summary>
        /// Smoothly animate scale to target
        /// </summary>
        private System.Collections.IEnumerator AnimateScale(Vector3 targetScale)
        {
            // Starting from the current scale, not originalScale, lets a quick exit reverse a
            // half-finished grow without a jump.
            Vector3 startScale = transform.localScale;
            float elapsed = 0f;

            // If hoverAnimDuration is zero or negative the loop is skipped and the scale jumps
            // straight to the target at the end.
            while (elapsed < hoverAnimDuration)
            {
                elapsed += Time.deltaTime;
                // On the last frame elapsed can pass the duration so t exceeds 1; Vector3.Lerp
                // clamps it, and the final assignment sets the exact target.
                float t = elapsed / hoverAnimDuration;

                // Smooth easing
                t = 1f - Mathf.Pow(1f - t, 3f);

                // With the cubic ease-out, halfway through time (t = 0.5) gives 1 - 0.5^3 = 0.875
                // of the way to the target.
                transform.localScale = Vector3.Lerp(startScale, targetScale, t);
                yield return null;
            }

            transform.localScale = targetScale;
        }

        /// <summary>
        /// Public getter for location data (useful for querying from other scripts)
        /// </summary>
        public MapLocationData GetLocationData()
        {
            return locationData;
        }

        /// <summary>
        /// Set enabled/disabled state
        /// </summary>
        public void SetAvailable(bool available)
        {
            if (locationData != null)
            {
                // Writes into the data object itself, so any other holder of the same
                // MapLocationData, such as MapController's availability check, sees the new value.
                locationData.isAvailable = available;
            }

            if (comingSoonOverlay != null)
            {
                comingSoonOverlay.SetActive(!available);
            }
        }

        /// <summary>
        /// Force refresh display (useful for dynamic location updates)
        /// </summary>
        public void RefreshDisplay()
        {
            // Re-applies the current data to the visuals; with no data assigned it does nothing.
            ApplyLocationData();
        }
    }
}
