/*
 * Builds in code a self-sizing UI block for a higher-or-lower round: two card images with a "vs"
 * label between them, and a prompt line and an outcome line below. Initialize must run first,
 * storing the card sprite source and optional font before BuildUI creates the children.
 * ShowPendingState shows the known first card against a card back. ShowResolvedState reveals both
 * cards from a HigherLowerState and writes a colored win or loss line. A null database or a
 * missing sprite leaves the previous image in place.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.CRM
{
    /// <summary>
    /// Unlike DiceRollDisplay, this takes sprites from an injected CardSpriteDatabase rather than
    /// Resources, and builds its loss text from the state's own bet amount instead of a passed-in
    /// stake.
    /// </summary>
    public class HigherLowerCardDisplay : MonoBehaviour
    {
        /// <summary>
        /// May be null; every sprite lookup checks it and skips the update when it is.
        /// </summary>
        private CardSpriteDatabase _cardDb;
        private TMP_FontAsset _font;

        private Image _card1Image;
        private Image _card2Image;
        private TextMeshProUGUI _vsLabel;
        private TextMeshProUGUI _promptLabel;
        private TextMeshProUGUI _outcomeLabel;

        /// <summary>
        /// Recorded on both card images' LayoutElements; its height is also given to the vs label.
        /// </summary>
        private static readonly Vector2 CardSize = new Vector2(80, 112);
        private static readonly Color TextColor = new Color(0.075f, 0.059f, 0.129f);
        private static readonly Color WinColor = new Color(0.2f, 0.8f, 0.2f);
        private static readonly Color LoseColor = new Color(0.9f, 0.3f, 0.3f);

        /// <summary>
        /// Both fields must be set before BuildUI, which reads the font while creating the labels.
        /// </summary>
        public void Initialize(CardSpriteDatabase cardDb, TMP_FontAsset font = null)
        {
            _cardDb = cardDb;
            _font = font;
            BuildUI();
        }

        private void BuildUI()
        {
            gameObject.AddComponent<RectTransform>();

            var rootVLayout = gameObject.AddComponent<VerticalLayoutGroup>();
            rootVLayout.spacing = 6;
            rootVLayout.childAlignment = TextAnchor.MiddleCenter;
            rootVLayout.childControlWidth = false;
            rootVLayout.childControlHeight = false;
            rootVLayout.childForceExpandWidth = false;
            rootVLayout.childForceExpandHeight = false;
            rootVLayout.padding = new RectOffset(0, 0, 8, 8);

            var rootFitter = gameObject.AddComponent<ContentSizeFitter>();
            rootFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            rootFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            var cardRow = CreateChild("CardRow", transform);
            var cardHLayout = cardRow.AddComponent<HorizontalLayoutGroup>();
            cardHLayout.spacing = 10;
            cardHLayout.childAlignment = TextAnchor.MiddleCenter;
            cardHLayout.childControlWidth = false;
            cardHLayout.childControlHeight = false;
            cardHLayout.childForceExpandWidth = false;
            cardHLayout.childForceExpandHeight = false;

            var cardRowFitter = cardRow.AddComponent<ContentSizeFitter>();
            cardRowFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            cardRowFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Creation order fixes the left-to-right order in the row: first card, vs label,
            // second card.
            _card1Image = CreateCardImage(cardRow.transform, "Card1");

            var vsObj = CreateChild("VsLabel", cardRow.transform);
            _vsLabel = vsObj.AddComponent<TextMeshProUGUI>();
            _vsLabel.text = "vs";
            _vsLabel.fontSize = 20;
            _vsLabel.fontStyle = FontStyles.Bold;
            _vsLabel.color = TextColor;
            _vsLabel.alignment = TextAlignmentOptions.Center;
            if (_font != null)
                _vsLabel.font = _font;
            var vsLayout = vsObj.AddComponent<LayoutElement>();
            vsLayout.preferredWidth = 30;
            vsLayout.preferredHeight = CardSize.y;

            _card2Image = CreateCardImage(cardRow.transform, "Card2");

            // A null parent makes CreateChild attach these labels to the root, so they stack below
            // the card row.
            var promptObj = CreateChild("PromptLabel", null);
            _promptLabel = promptObj.AddComponent<TextMeshProUGUI>();
            _promptLabel.fontSize = 20;
            _promptLabel.fontStyle = FontStyles.Bold;
            _promptLabel.color = TextColor;
            _promptLabel.alignment = TextAlignmentOptions.Center;
            if (_font != null) _promptLabel.font = _font;
            var promptLayout = promptObj.AddComponent<LayoutElement>();
            promptLayout.preferredWidth = 250;
            promptLayout.preferredHeight = 22;

            var outcomeObj = CreateChild("OutcomeLabel", null);
            _outcomeLabel = outcomeObj.AddComponent<TextMeshProUGUI>();
            _outcomeLabel.fontSize = 20;
            _outcomeLabel.fontStyle = FontStyles.Bold;
            _outcomeLabel.alignment = TextAlignmentOptions.Center;
            if (_font != null) _outcomeLabel.font = _font;
            var outcomeLayout = outcomeObj.AddComponent<LayoutElement>();
            outcomeLayout.preferredWidth = 250;
            outcomeLayout.preferredHeight = 24;
            // Hidden until ShowResolvedState writes a result.
            outcomeObj.SetActive(false);
        }

        public void ShowPendingState(CardData initialCard)
        {
            // The first card changes only when the database and the card are both present and a
            // sprite is found; otherwise the image keeps its old sprite.
            if (_cardDb != null && initialCard != null)
            {
                var sprite = _cardDb.GetSprite(initialCard.Rank, initialCard.Suit);
                if (sprite != null) _card1Image.sprite = sprite;
            }
            if (_cardDb != null)
            {
                // The second card shows the back returned by GetCardBack while its value is still
                // unknown.
                var backSprite = _cardDb.GetCardBack(1);
                if (backSprite != null) _card2Image.sprite = backSprite;
            }
            _promptLabel.text = "Higher or Lower?";
            _promptLabel.gameObject.SetActive(true);
            _outcomeLabel.gameObject.SetActive(false);
        }

        public void ShowResolvedState(HigherLowerState hlState)
        {
            // A null state returns early and leaves the pending view as it was.
            if (hlState == null) return;

            if (_cardDb != null && hlState.InitialCard != null)
            {
                var sprite = _cardDb.GetSprite(hlState.InitialCard.Rank, hlState.InitialCard.Suit);
                if (sprite != null) _card1Image.sprite = sprite;
            }
            if (_cardDb != null && hlState.SecondCard != null)
            {
                var sprite = _cardDb.GetSprite(hlState.SecondCard.Rank, hlState.SecondCard.Suit);
                if (sprite != null) _card2Image.sprite = sprite;
            }
            _promptLabel.gameObject.SetActive(false);
            _outcomeLabel.gameObject.SetActive(true);

            // Won is read straight from the state; this class does no rank comparison itself.
            if (hlState.Won)
            {
                string payout = UtilitiesManager.FormatNumber(hlState.Payout);
                _outcomeLabel.text = $"You won {payout} chips!";
                _outcomeLabel.color = WinColor;
            }
            else
            {
                string bet = UtilitiesManager.FormatNumber(hlState.BetAmount);
                // A loss whose Comparison is "equal" gets a tie note. For example, a BetAmount of
                // 200 with equal cards gives "Lost " plus FormatNumber(200) plus " chips (Tie -
                // house wins)". Any other comparison gives the plain loss line.
                string lossReason = hlState.Comparison == "equal" ? " (Tie - house wins)" : "";
                _outcomeLabel.text = $"Lost {bet} chips{lossReason}";
                _outcomeLabel.color = LoseColor;
            }
        }

        private Image CreateCardImage(Transform parent, string name)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);

            var image = obj.AddComponent<Image>();
            // White leaves the sprite untinted.
            image.color = Color.white;
            image.preserveAspect = true;

            var layoutElement = obj.AddComponent<LayoutElement>();
            layoutElement.preferredWidth = CardSize.x;
            layoutElement.preferredHeight = CardSize.y;

            return image;
        }

        private GameObject CreateChild(string name, Transform parent = null)
        {
            var obj = new GameObject(name);
            // Falls back to this object as parent; passing false keeps local position and scale
            // rather than world ones.
            obj.transform.SetParent(parent ?? transform, false);
            obj.AddComponent<RectTransform>();
            return obj;
        }
    }
}
