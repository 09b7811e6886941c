/*
 * Shows a seat's win percentage on an overlay and counts the label from the last shown value to
 * each new one. SetProbability reveals the overlay and restarts the AnimateCount coroutine, which
 * eases currentDisplayValue toward the target and rewrites the label each frame. Hide stops that
 * coroutine, resets the shown value to zero and hides the overlay, so the next reveal counts up
 * from 0. The leading flag stored by SetProbability picks the label color on every label update.
 */
using UnityEngine;
using TMPro;
using System.Collections;

namespace LorlaVo.Poker.UI.Seats {
public class SeatWinProbabilityController : MonoBehaviour
{
    [Header("Overlay")]
    [SerializeField] private GameObject probabilityOverlay;
    [SerializeField] private TextMeshProUGUI probabilityLabel;
    
    [Header("Animation")]
    [Tooltip("Duration of the count-up/down animation in seconds")]
    [SerializeField] private float animationDuration = 0.5f;
    
    [Header("Colors")]
    [SerializeField] private Color leadingColor = new Color(0.2f, 0.9f, 0.2f, 1f);    // Green text
    [SerializeField] private Color trailingColor = new Color(0.9f, 0.2f, 0.2f, 1f);   // Red text
    
    /// <summary>
    /// Each new count starts from this value, so a count cut short by a newer SetProbability
    /// continues from the number on screen instead of jumping.
    /// </summary>
    private float currentDisplayValue = 0f;
    private Coroutine countAnimation;
    private bool currentIsLeading = true;

    public void Initialize(int seatIndex)
    {
        Hide();
    }

    public void SetProbability(float equity, bool isLeading)
    {
        if (probabilityOverlay == null || probabilityLabel == null)
            return;

        if (!probabilityOverlay.activeSelf)
            probabilityOverlay.SetActive(true);

        currentIsLeading = isLeading;
        
        float targetValue = equity;
        
        // Stopping the running count first keeps a single coroutine writing currentDisplayValue
        // and the label.
        if (countAnimation != null)
            StopCoroutine(countAnimation);
        
        countAnimation = StartCoroutine(AnimateCount(currentDisplayValue, targetValue));
    }

    public void Hide()
    {
        if (countAnimation != null)
        {
            StopCoroutine(countAnimation);
            countAnimation = null;
        }
        
        currentDisplayValue = 0f;
        
        if (probabilityOverlay != null)
            probabilityOverlay.SetActive(false);
    }

    private IEnumerator AnimateCount(float from, float to)
    {
        float elapsed = 0f;
        float duration = animationDuration;
        
        // Changes under 0.2 skip the animation and write the target at once, e.g. 45.0 to 45.1.
        if (Mathf.Abs(from - to) < 0.2f)
        {
            currentDisplayValue = to;
            UpdateLabel(to);
            countAnimation = null;
            yield break;
        }
        
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            
            float t = elapsed / duration;
            // Mathf.SmoothStep clamps t to 0..1, so the last frame, where elapsed overshoots the
            // duration, still lands on the target.
            t = Mathf.SmoothStep(0f, 1f, t);
            
            currentDisplayValue = Mathf.Lerp(from, to, t);
            UpdateLabel(currentDisplayValue);
            
            yield return null;
        }
        
        currentDisplayValue = to;
        UpdateLabel(to);
        
        countAnimation = null;
    }

    private void UpdateLabel(float winPct)
    {
        if (probabilityLabel == null)
            return;
        
        // Update text - show win probability
        if (winPct >= 99.95f)
        {
            // From 99.95 up the label reads 100% rather than F1's 100.0%, and below 0.05 the next
            // branch gives 0% rather than 0.0%.
            probabilityLabel.text = "100%";
        }
        else if (winPct < 0.05f)
        {
            probabilityLabel.text = "0%";
        }
        else
        {
            probabilityLabel.text = $"{winPct:F1}%";
        }
        
        // Color based on leading status
        probabilityLabel.color = currentIsLeading ? leadingColor : trailingColor;
    }
}
}
