using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.SportsBetting
{
    /// <summary>
    /// One selection button in a fixture row. Shows "WIN" or "DRAW" with the price,
    /// forwards clicks to the row, and swaps its background sprite when selected.
    /// </summary>
    public class SportsSelectionButtonController : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private Image background;

        [Header("Selected State (optional)")]
        [SerializeField] private Sprite normalSprite;
        [SerializeField] private Sprite selectedSprite;

        public string SelectionCode { get; private set; }

        public void Setup(string selectionCode, decimal oddsDecimal, Action onClicked)
        {
            SelectionCode = selectionCode;

            if (label != null)
            {
                // Only the literal code "draw" is treated as a draw; every other code is labelled
                // as a win.
                string prefix = selectionCode == "draw" ? "DRAW" : "WIN";
                label.text = $"{prefix} {oddsDecimal:0.00}";
            }

            if (button != null)
            {
                // Clearing listeners keeps a reused button from firing callbacks left from an
                // earlier Setup.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => onClicked?.Invoke());
            }
        }

        public void SetSelected(bool selected)
        {
            // The sprite swap happens only when all three references are set; otherwise the
            // selected state is simply not shown.
            if (background != null && normalSprite != null && selectedSprite != null)
            {
                background.sprite = selected ? selectedSprite : normalSprite;
            }
        }
    }
}
