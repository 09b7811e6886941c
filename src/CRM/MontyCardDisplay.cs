/*
 * Builds and drives a three-card find-the-queen display under its own GameObject. Initialize must
 * run first: it stores the sprite database and optional font, then BuildUI adds layout components,
 * a row of three framed card images, and prompt and outcome labels. The three Show methods repaint
 * those same images and labels. Pending shows card backs, waiting adds a frame around the player's
 * pick, and resolved turns the cards face up, dims the unpicked ones and prints the win or loss.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.CRM
{
    public class MontyCardDisplay : MonoBehaviour
    {
        /// <summary>
        /// Card image size; each frame is this plus 8 in both dimensions (78 by 106), which leaves
        /// a 4-unit gold border around the card when the frame is enabled.
        /// </summary>
        private static readonly Vector2 CardSize = new Vector2(70f, 98f);
        private static readonly Color TextColor = new Color(0.075f, 0.059f, 0.129f);
        private static readonly Color WinColor = new Color(0.2f, 0.8f, 0.2f);
        private static readonly Color LoseColor = new Color(0.9f, 0.3f, 0.3f);
        private static readonly Color PickFrameColor = new Color(0.95f, 0.78f, 0.25f);
        private static readonly Color DimColor = new Color(0.65f, 0.65f, 0.65f);
        /// <summary>
        /// Faces for the non-queen positions, used in order. If the queen index falls outside 0–2,
        /// all three positions are decoys and the clamp in ShowResolvedState makes the third reuse
        /// the last entry.
        /// </summary>
        private static readonly (string Rank, string Suit)[] Decoys = { ("2", "clubs"), ("7", "spades") };

        private CardSpriteDatabase _cardDb;
        private TMP_FontAsset _font;
        /// <summary>
        /// Indexed by table position 0–2 and filled once by BuildUI; the Show methods rely on
        /// Initialize having run.
        /// </summary>
        private readonly Image[] _cardImages = new Image[3];
        private readonly Image[] _cardFrames = new Image[3];
        private TextMeshProUGUI _promptLabel;
        private TextMeshProUGUI _outcomeLabel;

        /// <summary>
        /// Call once after adding the component, because each call builds another card row and
        /// another pair of labels under this object. A null cardDb is allowed: the Show methods
        /// then leave the card sprites unchanged.
        /// </summary>
        public void Initialize(CardSpriteDatabase cardDb, TMP_FontAsset font = null)
        {
            _cardDb = cardDb;
            _font = font;
            BuildUI();
        }

        private void BuildUI()
        {
            var rect = gameObject.AddComponent<RectTransform>();
            
            // The layout groups neither resize nor stretch their children; each child's
            // LayoutElement or sizeDelta sets its size, and the ContentSizeFitters shrink-wrap the
            // parents to those preferred sizes.
            var vLayout = gameObject.AddComponent<VerticalLayoutGroup>();
            vLayout.spacing = 6;
            vLayout.childAlignment = TextAnchor.MiddleCenter;
            vLayout.childControlWidth = false;
            vLayout.childControlHeight = false;
            vLayout.childForceExpandWidth = false;
            vLayout.childForceExpandHeight = false;
            vLayout.padding = new RectOffset(0, 0, 8, 8);
            
            var fitter = gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            var cardRow = CreateChild("CardRow");
            var hLayout = cardRow.AddComponent<HorizontalLayoutGroup>();
            hLayout.spacing = 10;
            hLayout.childAlignment = TextAnchor.MiddleCenter;
            hLayout.childControlWidth = false;
            hLayout.childControlHeight = false;
            hLayout.childForceExpandWidth = false;
            hLayout.childForceExpandHeight = false;
            var rowFitter = cardRow.AddComponent<ContentSizeFitter>();
            rowFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            rowFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Each position gets a frame Image in the row with a card Image centered inside it, so
            // enabling a frame draws the border only around that card.
            for (var i = 0; i < 3; i++)
            {
                var frameGo = new GameObject($"CardFrame{i}");
                frameGo.transform.SetParent(cardRow.transform, false);
                _cardFrames[i] = frameGo.AddComponent<Image>();
                _cardFrames[i].color = PickFrameColor;
                var frameLayout = frameGo.AddComponent<LayoutElement>();
                frameLayout.preferredWidth = CardSize.x + 8f;
                frameLayout.preferredHeight = CardSize.y + 8f;

                var cardGo = new GameObject($"Card{i}");
                cardGo.transform.SetParent(frameGo.transform, false);
                var cardRect = cardGo.AddComponent<RectTransform>();
                cardRect.anchorMin = new Vector2(0.5f, 0.5f);
                cardRect.anchorMax = new Vector2(0.5f, 0.5f);
                cardRect.sizeDelta = CardSize;
                _cardImages[i] = cardGo.AddComponent<Image>();
                _cardImages[i].preserveAspect = true;
                // Frames start hidden; HighlightPick is the only place one is switched on.
                _cardFrames[i].enabled = false;
            }

            _promptLabel = CreateLabel("PromptLabel", 20);
            _promptLabel.color = TextColor;
            _outcomeLabel = CreateLabel("OutcomeLabel", 20);
            // Only one of the two labels is visible at a time; the outcome label waits for
            // ShowResolvedState.
            _outcomeLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Resets all three positions face down. If the database is missing or returns no back
        /// sprite, the previous sprite stays instead of being cleared.
        /// </summary>
        public void ShowPendingState()
        {
            var back = _cardDb != null ? _cardDb.GetCardBack(1) : null;
            for (var i = 0; i < 3; i++)
            {
                if (back != null)
                {
                    _cardImages[i].sprite = back;
                }
                // Undoes the DimColor tint that ShowResolvedState leaves on unpicked cards.
                _cardImages[i].color = Color.white;
                _cardFrames[i].enabled = false;
            }

            _promptLabel.text = "Where's the lady?";
            _promptLabel.gameObject.SetActive(true);
            _outcomeLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs the full pending reset first, so a frame or outcome left from an earlier round is
        /// cleared, then frames only the chosen position. An out-of-range position leaves every
        /// frame off.
        /// </summary>
        public void ShowWaitingState(int pickedPosition)
        {
            ShowPendingState();
            HighlightPick(pickedPosition);
            _promptLabel.text = "Ricky's working the cards...";
        }

        /// <summary>
        /// A null visual returns before anything changes, so the previous state stays on screen. A
        /// null outcome is shown as a loss of stake.
        /// </summary>
        public void ShowResolvedState(RngVisualState visual, RngOutcomeState outcome, int stake)
        {
            if (visual == null)
            {
                return;
            }

            // Decoy ranks/suits avoid hearts — on a Q♥, hiding the lady in an
            // unrelated suit telegraphs which position is the winner.
            var decoyIndex = 0;
            // Example: with Queen = 1, position 0 gets the 2 of clubs (decoyIndex 0), position 1
            // the queen of hearts, and position 2 the 7 of spades (decoyIndex 1).
            for (var i = 0; i < 3; i++)
            {
                Sprite sprite;
                if (i == visual.Queen)
                {
                    sprite = _cardDb != null ? _cardDb.GetSprite("Q", "hearts") : null;
                }
                else
                {
                    var (rank, suit) = Decoys[Mathf.Min(decoyIndex, Decoys.Length - 1)];
                    decoyIndex++;
                    sprite = _cardDb != null ? _cardDb.GetSprite(rank, suit) : null;
                }

                if (sprite != null)
                {
                    _cardImages[i].sprite = sprite;
                }
                // Only the picked card keeps full brightness; if the pick missed, the queen itself
                // is dimmed too.
                _cardImages[i].color = i == visual.Picked ? Color.white : DimColor;
                _cardFrames[i].enabled = false;
            }

            // All frames were cleared in the loop, so only the pick ends up framed even if an
            // earlier state framed another position.
            HighlightPick(visual.Picked);

            _promptLabel.gameObject.SetActive(false);
            _outcomeLabel.gameObject.SetActive(true);

            // A win reports the outcome's own WinAmount, while a loss reports the stake argument,
            // so a null outcome still prints a sensible loss figure.
            if (outcome != null && outcome.Won)
            {
                var winText = UtilitiesManager.FormatNumber(outcome.WinAmount, 4);
                _outcomeLabel.text = $"You found her! Won {winText} chips";
                _outcomeLabel.color = WinColor;
            }
            else
            {
                var lossText = UtilitiesManager.FormatNumber(stake, 4);
                _outcomeLabel.text = $"Wrong card. Lost {lossText} chips";
                _outcomeLabel.color = LoseColor;
            }
        }

        /// <summary>
        /// Only turns a frame on, never off, so callers clear the others first. Positions outside
        /// 0–2 are ignored.
        /// </summary>
        private void HighlightPick(int position)
        {
            if (position < 0 || position >= _cardFrames.Length)
            {
                return;
            }
            _cardFrames[position].enabled = true;
        }

        /// <summary>
        /// Size is fixed at 260 by 24 through a LayoutElement, which the parent's vertical layout
        /// reads because it doesn't control child size. The custom font is applied only when one
        /// was supplied.
        /// </summary>
        private TextMeshProUGUI CreateLabel(string name, int fontSize)
        {
            var go = CreateChild(name);

            var label = go.AddComponent<TextMeshProUGUI>();
            label.fontSize = fontSize;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            if (_font != null)
            {
                label.font = _font;
            }

            var layout = go.AddComponent<LayoutElement>();
            layout.preferredWidth = 260f;
            layout.preferredHeight = 24f;

            return label;
        }

        /// <summary>
        /// With no parent given, the child is attached to this object. Passing false to SetParent
        /// keeps local values, so the new child isn't shifted to preserve its world position.
        /// </summary>
        private GameObject CreateChild(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ?? transform, false);
            go.AddComponent<RectTransform>();
            return go;
        }
    }
}
