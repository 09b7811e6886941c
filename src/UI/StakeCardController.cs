/*
 * Shows one stake option. Configure fills the labels and the casino image from a StakeCardData,
 * locks the card when the balance is below the required amount, and styles the play button for the
 * locked or unlocked state. Awake wires the button to HandlePlayClicked, which forwards the stake
 * index through OnPlayClicked only while the card is unlocked. When both a casino sprite and an
 * alternate sprite are present, a looping coroutine swaps between them at random intervals to make
 * the image flicker. The original button sprite, label material and label color are captured the
 * first time the style is applied and restored when the card is unlocked.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls a single stake card. Configured with data from GameStakeSelectionController.
    /// Handles per-button play clicks and lock overlay.
    /// </summary>
    public class StakeCardController : MonoBehaviour
    {
        [Header("Labels")]
        [SerializeField] private TextMeshProUGUI titleLabel;
        [SerializeField] private TextMeshProUGUI blindsLabel;
        [SerializeField] private TextMeshProUGUI buyinLabel;
        [SerializeField] private TextMeshProUGUI descriptionLabel;

        [Header("Visuals")]
        [SerializeField] private UnityEngine.UI.Image casinoImage;
        [SerializeField] private UnityEngine.UI.Button playButton;
        [SerializeField] private TextMeshProUGUI playButtonLabel;

        [Header("Lock Overlay")]
        [SerializeField] private GameObject lockOverlay;
        [SerializeField] private CanvasGroup cardCanvasGroup;

        [Header("Locked Button Style")]
        [Tooltip("Sprite shown on the play button when the stake is locked (e.g. low chips). Assign in prefab.")]
        [SerializeField] private Sprite lockedButtonSprite;
        [SerializeField] private Material lockedButtonLabelMaterial;

        /// <summary>Invoked when this card's play button is clicked. Passes the card's stake index.</summary>
        [HideInInspector]
        public UnityEngine.Events.UnityEvent<int> OnPlayClicked = new UnityEngine.Events.UnityEvent<int>();

        private int stakeIndex;
        private bool isLocked;
        private Sprite primarySprite;
        private Sprite alternateSprite;
        private Coroutine neonFlickerCoroutine;

        private Sprite originalButtonSprite;
        private Material originalLabelMaterial;
        private Color originalLabelColor;

        public void Configure(GameStakeSelectionController.StakeCardData data, long playerBalance)
        {
            stakeIndex = data.Index;
            // The card locks only when the balance is strictly lower. For example, with 5000
            // required, a balance of 4999 locks the card and 5000 unlocks it.
            isLocked = playerBalance < data.RequiredBalance;

            if (titleLabel != null)
            {
                titleLabel.text = data.Title;
            }

            if (blindsLabel != null)
            {
                // The TMP rich-text font tag draws an icon glyph from the icon font in front of
                // the blinds text.
                blindsLabel.text = $"<font=\"Lorlavo-icons SDF\">c</font> {data.BlindsOrRange}";
            }

            if (buyinLabel != null)
            {
                buyinLabel.text = data.BuyinInfo;
            }

            if (descriptionLabel != null)
            {
                descriptionLabel.text = data.Description;
            }

            if (casinoImage != null && data.CasinoSprite != null)
            {
                casinoImage.sprite = data.CasinoSprite;
                // The size is applied only when both sides are positive; a zero or negative size
                // keeps the size set in the prefab.
                if (data.CasinoImageSize.x > 0f && data.CasinoImageSize.y > 0f)
                {
                    casinoImage.rectTransform.sizeDelta = data.CasinoImageSize;
                }
                // Updated only when a casino sprite is given; otherwise it keeps its earlier
                // value, which the flicker loop swaps back to.
                primarySprite = data.CasinoSprite;
            }

            alternateSprite = data.AlternateCasinoSprite;
            if (alternateSprite != null && primarySprite != null)
            {
                // Stopping the previous loop first keeps repeated Configure calls from running two
                // flicker loops at once.
                if (neonFlickerCoroutine != null)
                {
                    StopCoroutine(neonFlickerCoroutine);
                }
                neonFlickerCoroutine = StartCoroutine(NeonFlickerRoutine());
            }

            if (lockOverlay != null)
            {
                lockOverlay.SetActive(isLocked);
            }

            if (playButton != null)
            {
                // Making the button non-interactable and the check in HandlePlayClicked both keep
                // a locked card from being played.
                playButton.interactable = !isLocked;
            }

            ApplyLockedButtonStyle(isLocked);
        }

        private void Awake()
        {
            if (playButton != null)
            {
                playButton.onClick.AddListener(HandlePlayClicked);
            }
        }

        private void OnDestroy()
        {
            if (neonFlickerCoroutine != null)
            {
                StopCoroutine(neonFlickerCoroutine);
            }
            if (playButton != null)
            {
                playButton.onClick.RemoveListener(HandlePlayClicked);
            }
        }

        /// <summary>
        /// Each cycle shows the alternate sprite for 0.8 to 2.5 seconds, blinks the primary for
        /// 0.08 to 0.15 seconds, shows the alternate again for 0.05 to 0.12 seconds, then holds the
        /// primary for 1 to 3 seconds. Every wait is picked at random.
        /// </summary>
        private System.Collections.IEnumerator NeonFlickerRoutine()
        {
            while (true)
            {
                if (casinoImage != null) casinoImage.sprite = alternateSprite;
                yield return new WaitForSeconds(Random.Range(0.8f, 2.5f));

                if (casinoImage != null) casinoImage.sprite = primarySprite;
                yield return new WaitForSeconds(Random.Range(0.08f, 0.15f));

                if (casinoImage != null) casinoImage.sprite = alternateSprite;
                yield return new WaitForSeconds(Random.Range(0.05f, 0.12f));

                if (casinoImage != null) casinoImage.sprite = primarySprite;
                yield return new WaitForSeconds(Random.Range(1f, 3f));
            }
        }

        private void ApplyLockedButtonStyle(bool locked)
        {
            var image = playButton != null ? playButton.GetComponent<Image>() : null;
            // The originals are captured only while the stored value is still null, so later calls
            // keep the unlocked look to restore. The label color is captured together with the
            // material, under the same null check.
            if (image != null && originalButtonSprite == null)
            {
                originalButtonSprite = image.sprite;
            }

            if (playButtonLabel != null && originalLabelMaterial == null)
            {
                originalLabelMaterial = playButtonLabel.fontSharedMaterial;
                originalLabelColor = playButtonLabel.color;
            }

            if (locked)
            {
                if (image != null && lockedButtonSprite != null)
                {
                    image.sprite = lockedButtonSprite;
                }
                if (playButtonLabel != null)
                {
                    // The locked state always sets the text to LOW CHIPS and the label color to
                    // black; the sprite and material are swapped only when assigned in the prefab.
                    playButtonLabel.text = "LOW CHIPS";
                    playButtonLabel.color = Color.black;
                    if (lockedButtonLabelMaterial != null)
                    {
                        playButtonLabel.fontSharedMaterial = lockedButtonLabelMaterial;
                    }
                }
            }
            else
            {
                if (image != null && originalButtonSprite != null)
                {
                    image.sprite = originalButtonSprite;
                }
                if (playButtonLabel != null)
                {
                    playButtonLabel.text = "PLAY HERE";
                    playButtonLabel.color = originalLabelColor;
                    if (originalLabelMaterial != null)
                    {
                        playButtonLabel.fontSharedMaterial = originalLabelMaterial;
                    }
                }
            }
        }

        private void HandlePlayClicked()
        {
            // Rechecks the lock so OnPlayClicked never fires for a locked card, even if the
            // button's click event is invoked while the button is non-interactable.
            if (isLocked) return;
            OnPlayClicked?.Invoke(stakeIndex);
        }
    }
}
