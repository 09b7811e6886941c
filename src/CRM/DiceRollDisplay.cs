/*
 * Builds, entirely in code, a self-sizing UI block with two die faces and a sum label in a row,
 * plus a prompt line and an outcome line beneath. Initialize must run once before anything else,
 * because it stores the optional font and creates every child that the Show methods touch.
 * ShowPendingState and ShowWaitingState show faded placeholder faces with a prompt.
 * ShowResolvedState swaps in the rolled faces from an RngVisualState and writes a colored win or
 * loss line from an RngOutcomeState and the stake. Die sprites are loaded by name from Resources
 * on every face change.
 */
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Data;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Visual display that is placed in the card container for dice_roll activity blocks.
    /// Shows two die sprites side by side, with optional sum and outcome labels.
    /// </summary>
    public class DiceRollDisplay : MonoBehaviour
    {
        /// <summary>
        /// Optional; when null, the labels keep TextMeshPro's default font.
        /// </summary>
        private TMP_FontAsset _font;

        private Image _die1Image;
        private Image _die2Image;
        private TextMeshProUGUI _sumLabel;
        private TextMeshProUGUI _promptLabel;
        private TextMeshProUGUI _outcomeLabel;

        /// <summary>
        /// Recorded as the preferred size on each die's LayoutElement; its height is also given to
        /// the sum label.
        /// </summary>
        private static readonly Vector2 DieSize = new Vector2(64, 64);
        private static readonly Color TextColor = new Color(0.075f, 0.059f, 0.129f);
        private static readonly Color WinColor = new Color(0.2f, 0.8f, 0.2f);
        private static readonly Color LoseColor = new Color(0.9f, 0.3f, 0.3f);
        /// <summary>
        /// Image.color multiplies the sprite, so an alpha of 0.35 fades the placeholder faces;
        /// ShowResolvedState sets the tint back to white.
        /// </summary>
        private static readonly Color PendingDim = new Color(1f, 1f, 1f, 0.35f);

        /// <summary>
        /// Resources.Load path prefix; the face number is appended, e.g. face 4 loads die_4.
        /// </summary>
        private const string DieSpritePath = "Assets by Pages/Pager/die_";

        /// <summary>
        /// The font must be stored before BuildUI runs, since BuildUI applies it while creating the
        /// labels.
        /// </summary>
        public void Initialize(TMP_FontAsset font = null)
        {
            _font = font;
            BuildUI();
        }

        private void BuildUI()
        {
            gameObject.AddComponent<RectTransform>();

            var rootVLayout = gameObject.AddComponent<VerticalLayoutGroup>();
            rootVLayout.spacing = 6;
            rootVLayout.childAlignment = TextAnchor.MiddleCenter;
            // The layout groups neither resize nor stretch their children, and the
            // ContentSizeFitter sizes the root to the group's preferred size.
            rootVLayout.childControlWidth = false;
            rootVLayout.childControlHeight = false;
            rootVLayout.childForceExpandWidth = false;
            rootVLayout.childForceExpandHeight = false;
            rootVLayout.padding = new RectOffset(0, 0, 8, 8);

            var rootFitter = gameObject.AddComponent<ContentSizeFitter>();
            rootFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            rootFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            var diceRow = CreateChild("DiceRow", transform);
            var diceHLayout = diceRow.AddComponent<HorizontalLayoutGroup>();
            diceHLayout.spacing = 12;
            diceHLayout.childAlignment = TextAnchor.MiddleCenter;
            diceHLayout.childControlWidth = false;
            diceHLayout.childControlHeight = false;
            diceHLayout.childForceExpandWidth = false;
            diceHLayout.childForceExpandHeight = false;

            var diceRowFitter = diceRow.AddComponent<ContentSizeFitter>();
            diceRowFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            diceRowFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _die1Image = CreateDieImage(diceRow.transform, "Die1");
            _die2Image = CreateDieImage(diceRow.transform, "Die2");

            var sumObj = CreateChild("SumLabel", diceRow.transform);
            _sumLabel = sumObj.AddComponent<TextMeshProUGUI>();
            _sumLabel.fontSize = 26;
            _sumLabel.fontStyle = FontStyles.Bold;
            _sumLabel.color = TextColor;
            _sumLabel.alignment = TextAlignmentOptions.Center;
            if (_font != null)
                _sumLabel.font = _font;
            var sumLayout = sumObj.AddComponent<LayoutElement>();
            sumLayout.preferredWidth = 70;
            sumLayout.preferredHeight = DieSize.y;
            // Hidden until ShowResolvedState has a sum to display.
            sumObj.SetActive(false);

            _promptLabel = CreateLabel("PromptLabel");
            _promptLabel.color = TextColor;

            _outcomeLabel = CreateLabel("OutcomeLabel");
            _outcomeLabel.gameObject.SetActive(false);
        }

        public void ShowPendingState()
        {
            // Fixed faces 3 and 4 stand in until the roll is known.
            SetDieFace(_die1Image, 3);
            SetDieFace(_die2Image, 4);

            _die1Image.color = PendingDim;
            _die2Image.color = PendingDim;

            _sumLabel.gameObject.SetActive(false);
            _promptLabel.text = "Call the roll";
            _promptLabel.gameObject.SetActive(true);
            _outcomeLabel.gameObject.SetActive(false);
        }

        public void ShowWaitingState()
        {
            // Reuses the pending layout and then overwrites only the prompt; the call must come
            // first, because ShowPendingState sets its own prompt text.
            ShowPendingState();
            _promptLabel.text = "Dice are rolling...";
        }

        public void ShowResolvedState(RngVisualState visual, RngOutcomeState outcome, int stake)
        {
            // With no visual, the display keeps whatever state it last showed, including the
            // pending prompt.
            if (visual == null) return;

            SetDieFace(_die1Image, visual.D1);
            SetDieFace(_die2Image, visual.D2);

            _die1Image.color = Color.white;
            _die2Image.color = Color.white;

            _sumLabel.text = $"= {visual.Sum}";
            _sumLabel.gameObject.SetActive(true);

            _promptLabel.gameObject.SetActive(false);
            _outcomeLabel.gameObject.SetActive(true);

            // A null outcome takes the loss branch. That branch reports the stake argument, not
            // anything from the outcome; e.g. a stake of 500 produces "Not your roll. Lost "
            // followed by FormatNumber(500) and " chips".
            if (outcome != null && outcome.Won)
            {
                string payout = UtilitiesManager.FormatNumber(outcome.WinAmount);
                _outcomeLabel.text = $"Your roll! Won {payout} chips";
                _outcomeLabel.color = WinColor;
            }
            else
            {
                string lost = UtilitiesManager.FormatNumber(stake);
                _outcomeLabel.text = $"Not your roll. Lost {lost} chips";
                _outcomeLabel.color = LoseColor;
            }
        }

        private void SetDieFace(Image image, int value)
        {
            // Out-of-range values are clamped, e.g. 0 shows face 1 and 9 shows face 6, so the
            // requested name is always die_1 through die_6.
            int clamped = Mathf.Clamp(value, 1, 6);
            var sprite = Resources.Load<Sprite>($"{DieSpritePath}{clamped}");
            // If no sprite is found, the image keeps its previous sprite and only a warning is
            // logged.
            if (sprite != null)
                image.sprite = sprite;
            else
                Utilities.Log.W($"DiceRollDisplay: Missing die sprite '{DieSpritePath}{clamped}'");
        }

        private Image CreateDieImage(Transform parent, string name)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);

            var image = obj.AddComponent<Image>();
            image.preserveAspect = true;

            var layoutElement = obj.AddComponent<LayoutElement>();
            layoutElement.preferredWidth = DieSize.x;
            layoutElement.preferredHeight = DieSize.y;

            return image;
        }

        private TextMeshProUGUI CreateLabel(string name)
        {
            // With no parent given, the label is placed under the root, so it stacks below the
            // dice row in creation order: prompt first, then outcome.
            var obj = CreateChild(name);
            var label = obj.AddComponent<TextMeshProUGUI>();
            label.fontSize = 20;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            if (_font != null)
                label.font = _font;
            var layout = obj.AddComponent<LayoutElement>();
            layout.preferredWidth = 260;
            layout.preferredHeight = 24;
            return label;
        }

        private GameObject CreateChild(string name, Transform parent = null)
        {
            var obj = new GameObject(name);
            // Falls back to this object as parent; passing false to SetParent keeps the child's
            // local position and scale rather than its world ones.
            obj.transform.SetParent(parent ?? transform, false);
            obj.AddComponent<RectTransform>();
            return obj;
        }
    }
}
