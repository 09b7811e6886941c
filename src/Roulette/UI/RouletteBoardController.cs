using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using LorlaVo.Roulette.Data;
using LorlaVo.Roulette.Core;
using LorlaVo.Managers;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Maps normalized board regions (0-1 on each axis of boardContainer) to bet definitions, turns
    /// clicks into bets for RouletteGameManager, and keeps one chip stack display per position key.
    /// </summary>
    public class RouletteBoardController : MonoBehaviour
    {
        [Header("Board References")]
        [SerializeField] private RectTransform boardContainer;
        [SerializeField] private Image boardImage;
        [SerializeField] private Transform betSpotsContainer;

        [Header("Chip Display")]
        [SerializeField] private Transform chipContainer;
        [SerializeField] private GameObject chipStackPrefab;

        [Header("Highlight")]
        [SerializeField] private Image highlightImage;
        [SerializeField] private Color validHighlightColor = new Color(0f, 1f, 0f, 0.3f);
        [SerializeField] private Color invalidHighlightColor = new Color(1f, 0f, 0f, 0.3f);

        /// <summary>
        /// Keyed by strings like "straight_17" or "split_2_3". The same key is used for chip stacks
        /// and for RemoveChip, so renaming a key breaks the link between a placed bet and its chip
        /// display.
        /// </summary>
        private Dictionary<string, BetPosition> betPositions = new Dictionary<string, BetPosition>();
        /// <summary>
        /// Entries can hold destroyed objects. Unity's null check on a destroyed component returns
        /// true, which is why every reader here tests for null before use.
        /// </summary>
        private Dictionary<string, RouletteChipStackDisplay> chipStackDisplays = new Dictionary<string, RouletteChipStackDisplay>();
        /// <summary>
        /// Holds the key of the highlighted position so the highlight is only rebuilt when the
        /// hovered key changes. A null value means nothing is highlighted.
        /// </summary>
        private string currentHoverPosition;

        private void Awake()
        {
            // Positions must exist before any caller asks for world positions or displays chips.
            // Awake runs before OnEnable and Start, so this is done here.
            InitializeBetPositions();

            if (highlightImage != null)
            {
                highlightImage.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Subscribing only when the bus exists means a controller enabled before EventBus.Instance
        /// is set will never receive phase changes until it is disabled and enabled again.
        /// </summary>
        private void OnEnable()
        {
            // Subscribe to game events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRoulettePhaseChanged += HandlePhaseChanged;
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                // This mirrors the subscription in OnEnable so a disabled or destroyed board is
                // not called by the bus.
                EventBus.Instance.OnRoulettePhaseChanged -= HandlePhaseChanged;
            }
        }

        private void Update()
        {
        }

        /// <summary>
        /// Initialize bet position regions on the roulette board
        /// </summary>
        private void InitializeBetPositions()
        {
            // GetBetPositionAtPoint returns the smallest rect that contains the point, so splits,
            // corners and six lines win over the straight cells and streets they overlap. Among
            // rects of equal size, the first in dictionary enumeration order wins.
            InitializeNumberPositions();
            InitializeSplitPositions();
            InitializeStreetPositions();
            InitializeCornerPositions();
            InitializeSixLinePositions();
            InitializeOutsideBetPositions();
        }

        /// <summary>
        /// Initialize straight bet positions (individual numbers)
        /// </summary>
        private void InitializeNumberPositions()
        {
            // Roulette table layout with 0 and 00
            float cellWidth = 0.065f;  // Width of each number cell
            // Together with cellWidth, this gives a 12 x 3 grid. Its x range runs from 0.12 to
            // 0.12 + 12*0.065 = 0.90.
            float cellHeight = 0.22f;  // Height of each number cell
            // Straight cell for column index col spans x = 0.12 + col*0.065. For example, numbers
            // 10, 11 and 12 (col 3) start at x = 0.315.
            float startX = 0.12f;      // Starting X position for numbers
            float startY; // Y position for 1, 4, 7, etc.
            startY = 0.28f;
            float startY2 = 0.50f;     // Y position for 2, 5, 8, etc.
            float startY3 = 0.72f;     // Y position for 3, 6, 9, etc.

            // 0 and 00
            AddBetPosition("straight_0", RouletteBetType.Straight, 0.06f, 0.61f, startX - 0.06f, 0.22f, new int[] { 0 });
            // 00 is stored as the number 37 everywhere in this class. Winning-number checks and
            // GetWorldPositionForNumber rely on that encoding.
            AddBetPosition("straight_00", RouletteBetType.Straight, 0.06f, 0.39f, startX - 0.06f, 0.22f, new int[] { 37 });

            // Numbers 1-36
            for (int col = 0; col < 12; col++)
            {
                // Rows are stacked by y. Row y = 0.28 holds 1, 4, 7 and so on, y = 0.50 holds 2,
                // 5, 8, and y = 0.72 holds 3, 6, 9. A larger y is higher on the board in
                // RectTransform local space.
                float x = startX + col * cellWidth;
                
                // Column 1 (1, 4, 7, 10, ...)
                int num1 = 1 + col * 3;
                AddBetPosition($"straight_{num1}", RouletteBetType.Straight, x, startY, cellWidth, cellHeight, new int[] { num1 });
                
                // Column 2 (2, 5, 8, 11, ...)
                int num2 = 2 + col * 3;
                AddBetPosition($"straight_{num2}", RouletteBetType.Straight, x, startY2, cellWidth, cellHeight, new int[] { num2 });
                
                // Column 3 (3, 6, 9, 12, ...)
                int num3 = 3 + col * 3;
                AddBetPosition($"straight_{num3}", RouletteBetType.Straight, x, startY3, cellWidth, cellHeight, new int[] { num3 });
            }
        }

        /// <summary>
        /// Initialize split bet positions (two adjacent numbers)
        /// </summary>
        private void InitializeSplitPositions()
        {
            float splitWidth = 0.03f;  // Half the width of a cell
            float splitHeight = 0.03f;
            float startX = 0.12f;
            float cellWidth = 0.065f;
            float cellHeight = 0.22f;

            // Vertical splits (between number rows)
            for (int col = 0; col < 12; col++)
            {
                // This centers a thin strip on the cell's x. For col 0 that is 0.12 + 0.0325 -
                // 0.015 = 0.1375.
                float x = startX + col * cellWidth + cellWidth / 2 - splitWidth / 2;
                
                // 2-3 split
                int num23 = 2 + col * 3;
                int num32 = 3 + col * 3;
                // The strip is centered on y = 0.72, the border between row 2 and row 3.
                AddBetPosition($"split_{num23}_{num32}", RouletteBetType.Split, x, 0.72f - splitHeight / 2, splitWidth, splitHeight, new int[] { num23, num32 });
                
                // 1-2 split
                int num12 = 1 + col * 3;
                int num21 = 2 + col * 3;
                // y = 0.50 is the 1/2 row border (0.28 + 0.22). For rect hits, these strips lie
                // inside the straight cells they overlap.
                AddBetPosition($"split_{num12}_{num21}", RouletteBetType.Split, x, 0.50f - splitHeight / 2, splitWidth, splitHeight, new int[] { num12, num21 });
            }

            // Horizontal splits (between columns)
            for (int col = 0; col < 11; col++)
            {
                // The strip straddles the vertical line between column col and col+1. For col 0 it
                // is x = 0.12 + 0.065 - 0.015 = 0.17.
                float x = startX + (col + 1) * cellWidth - splitWidth / 2;
                
                for (int row = 0; row < 3; row++)
                {
                    int num1 = row + 1 + col * 3;
                    // The neighbour across the boundary is always 3 higher, for example 1 and 4,
                    // or 2 and 5.
                    int num2 = row + 1 + (col + 1) * 3;
                    
                    float y = row == 0 ? 0.28f : (row == 1 ? 0.50f : 0.72f);
                    // This centers the 0.03-high strip vertically inside the row. Row 0 gives y =
                    // 0.28 + 0.11 - 0.015 = 0.375.
                    y += cellHeight / 2 - splitHeight / 2;
                    
                    AddBetPosition($"split_{num1}_{num2}", RouletteBetType.Split, x, y, splitWidth, splitHeight, new int[] { num1, num2 });
                }
            }
        }

        /// <summary>
        /// Initialize street bet positions (three numbers in a row)
        /// </summary>
        private void InitializeStreetPositions()
        {
            float streetWidth = 0.065f;  // Cell width
            float streetHeight = 0.04f;
            float startX = 0.12f;
            // At 0.22 the street strip (height 0.04) spans y 0.22 to 0.26, just below the number
            // grid that starts at 0.28.
            float bottomY = 0.22f; // Bottom of number grid

            for (int col = 0; col < 12; col++)
            {
                float x = startX + col * 0.065f;
                int firstNum = 1 + col * 3;
                
                // A street covers one board column of three numbers, for example 4, 5 and 6 for
                // col 1. The key uses only the first number.
                AddBetPosition($"street_{firstNum}", RouletteBetType.Street, x, bottomY, streetWidth, streetHeight, 
                    new int[] { firstNum, firstNum + 1, firstNum + 2 });
            }
        }

        /// <summary>
        /// Initialize corner bet positions (four numbers)
        /// </summary>
        private void InitializeCornerPositions()
        {
            float cornerSize = 0.03f;
            float startX = 0.12f;
            float cellWidth = 0.065f;
            
            for (int col = 0; col < 11; col++)
            {
                // The square is centered on the intersection of the column boundary and a row
                // border. Only 11 boundaries exist between 12 columns.
                float x = startX + (col + 1) * cellWidth - cornerSize / 2;
                
                // Top row corners (2-3 / 5-6, 8-9 / 11-12, etc.)
                int num23 = 2 + col * 3;
                int num26 = 2 + (col + 1) * 3;
                int num32 = 3 + col * 3;
                int num35 = 3 + (col + 1) * 3;
                
                // The key lists the numbers in the order 2, 5, 3, 6 (for col 0). A different
                // ordering would make a different, unmatched key.
                AddBetPosition($"corner_{num23}_{num26}_{num32}_{num35}", RouletteBetType.Corner, x, 0.72f - cornerSize / 2, 
                    cornerSize, cornerSize, new int[] { num23, num26, num32, num35 });
                
                // Bottom row corners (1-2 / 4-5, 7-8 / 10-11, etc.)
                num23 = 1 + col * 3;
                num26 = 1 + (col + 1) * 3;
                num32 = 2 + col * 3;
                num35 = 2 + (col + 1) * 3;
                
                AddBetPosition($"corner_{num23}_{num26}_{num32}_{num35}", RouletteBetType.Corner, x, 0.50f - cornerSize / 2, 
                    cornerSize, cornerSize, new int[] { num23, num26, num32, num35 });
            }
        }

        /// <summary>
        /// Initialize six line bet positions (two streets)
        /// </summary>
        private void InitializeSixLinePositions()
        {
            float lineWidth = 0.03f;
            float lineHeight = 0.04f;
            float startX = 0.12f;
            float cellWidth = 0.065f;
            float bottomY = 0.22f;

            for (int col = 0; col < 11; col++)
            {
                float x = startX + (col + 1) * cellWidth - lineWidth / 2;
                int firstNum = 1 + col * 3;
                
                // A six line spans two adjacent streets, for example 1 to 6 for col 0. It shares
                // bottomY with the street strips and straddles their shared edge.
                AddBetPosition($"sixline_{firstNum}_{firstNum + 3}", RouletteBetType.SixLine, x, bottomY, lineWidth, lineHeight,
                    new int[] { firstNum, firstNum + 1, firstNum + 2, firstNum + 3, firstNum + 4, firstNum + 5 });
            }
        }

        /// <summary>
        /// Initialize outside bet positions
        /// </summary>
        private void InitializeOutsideBetPositions()
        {
            // Columns
            float columnWidth = 0.26f;
            float columnHeight = 0.06f;
            float columnY = 0.16f;
            
            // Column bets carry no numbers array. Winning is decided from the column index in
            // IsPositionWinner, and CreateBetFromPosition must not read numbers for them.
            AddBetPosition("column_1", RouletteBetType.Column, 0.12f, columnY, columnWidth, columnHeight, null, 1);
            AddBetPosition("column_2", RouletteBetType.Column, 0.12f + columnWidth, columnY, columnWidth, columnHeight, null, 2);
            // The three columns are laid side by side along x: 0.12, 0.38 and 0.64, each 0.26
            // wide. Together they cover the same 0.78 width as the number grid.
            AddBetPosition("column_3", RouletteBetType.Column, 0.12f + columnWidth * 2, columnY, columnWidth, columnHeight, null, 3);

            // Dozens
            float dozenWidth = 0.26f;
            float dozenHeight = 0.06f;
            float dozenY = 0.10f;
            
            // The null and 0 arguments fill the numbers and column parameters so that the last
            // argument lands in dozen.
            AddBetPosition("dozen_1", RouletteBetType.Dozen, 0.12f, dozenY, dozenWidth, dozenHeight, null, 0, 1);
            AddBetPosition("dozen_2", RouletteBetType.Dozen, 0.12f + dozenWidth, dozenY, dozenWidth, dozenHeight, null, 0, 2);
            AddBetPosition("dozen_3", RouletteBetType.Dozen, 0.12f + dozenWidth * 2, dozenY, dozenWidth, dozenHeight, null, 0, 3);

            // Even money bets
            float evenMoneyWidth = 0.13f;
            float evenMoneyHeight = 0.06f;
            float evenMoneyY = 0.04f;
            
            // Left to right: Low, Even, Red, Black, Odd, High
            AddBetPosition("low", RouletteBetType.Low, 0.12f, evenMoneyY, evenMoneyWidth, evenMoneyHeight);
            // Six 0.13-wide boxes span from 0.12 to 0.90, matching the grid width.
            AddBetPosition("even", RouletteBetType.Even, 0.12f + evenMoneyWidth, evenMoneyY, evenMoneyWidth, evenMoneyHeight);
            AddBetPosition("red", RouletteBetType.Red, 0.12f + evenMoneyWidth * 2, evenMoneyY, evenMoneyWidth, evenMoneyHeight);
            AddBetPosition("black", RouletteBetType.Black, 0.12f + evenMoneyWidth * 3, evenMoneyY, evenMoneyWidth, evenMoneyHeight);
            AddBetPosition("odd", RouletteBetType.Odd, 0.12f + evenMoneyWidth * 4, evenMoneyY, evenMoneyWidth, evenMoneyHeight);
            AddBetPosition("high", RouletteBetType.High, 0.12f + evenMoneyWidth * 5, evenMoneyY, evenMoneyWidth, evenMoneyHeight);

            // Five number bet (0, 00, 1, 2, 3)
            AddBetPosition("five_number", RouletteBetType.FiveNumber, 0.08f, 0.28f, 0.04f, 0.44f, 
                new int[] { 0, 37, 1, 2, 3 });
        }

        /// <summary>
        /// Add a bet position definition
        /// </summary>
        private void AddBetPosition(string key, RouletteBetType type, float x, float y, float width, float height, 
            int[] numbers = null, int column = 0, int dozen = 0)
        {
            // This is a duplicate-safe write. Adding the same key twice keeps only the last
            // definition.
            BetPosition position = new BetPosition
            {
                key = key,
                type = type,
                rect = new Rect(x, y, width, height),
                numbers = numbers,
                column = column,
                dozen = dozen
            };

            betPositions[key] = position;
        }

        /// <summary>
        /// Get world position on the board for a specific number
        /// </summary>
        /// <param name="number">The roulette number (0-36, or 37 for 00)</param>
        /// <returns>World position for the number on the board</returns>
        public Vector3 GetWorldPositionForNumber(int number)
        {
            // Convert number to straight bet position key
            string key = number == 37 ? "straight_00" : $"straight_{number}";
            
            // Numbers outside 0-37 fall through here and yield Vector3.zero, which callers cannot
            // tell apart from a real position.
            if (!betPositions.TryGetValue(key, out BetPosition position))
            {
                LorlaVo.Utilities.Log.W($"[RouletteBoardController] Could not find position for number: {number}");
                return Vector3.zero;
            }
            
            if (boardContainer == null)
            {
                return Vector3.zero;
            }
            
            // Convert normalized coordinates to world position
            float xCenter = position.rect.x + position.rect.width / 2f;
            float yCenter = position.rect.y + position.rect.height / 2f;
            
            // Convert from 0-1 normalized coordinates to board local coordinates
            float localX = (xCenter - 0.5f) * boardContainer.rect.width;
            float localY = (yCenter - 0.5f) * boardContainer.rect.height;
            
            // Convert to world position
            return boardContainer.TransformPoint(new Vector3(localX, localY, 0f));
        }

        /// <summary>
        /// Get anchored position (UI) for a specific number
        /// </summary>
        /// <param name="number">The roulette number (0-36, or 37 for 00)</param>
        /// <returns>Anchored position for UI placement on the board</returns>
        public Vector2 GetAnchoredPositionForNumber(int number)
        {
            if (betSpotsContainer == null)
            {
                LorlaVo.Utilities.Log.W("[RouletteBoardController] BetSpots container not assigned");
                return Vector2.zero;
            }
            
            // Find the corresponding BetSpot GameObject
            string betSpotName = number == 37 ? "BetSpot_Straight_00" : $"BetSpot_Straight_{number}";
            // This looks up a child GameObject by exact name, independent of betPositions. Both
            // the "BetSpot_Straight_00" naming and its direct-child placement are required.
            Transform betSpot = betSpotsContainer.Find(betSpotName);
            
            if (betSpot == null)
            {
                LorlaVo.Utilities.Log.W($"[RouletteBoardController] Could not find BetSpot: {betSpotName}");
                return Vector2.zero;
            }
            
            RectTransform betSpotRect = betSpot as RectTransform;
            if (betSpotRect != null)
            {
                return betSpotRect.anchoredPosition;
            }
            
            return Vector2.zero;
        }

        /// <summary>
        /// Get board position from screen point
        /// </summary>
        public BetPosition GetBetPositionAtPoint(Vector2 screenPoint)
        {
            if (boardContainer == null)
                return null;

            // Convert screen point to local position on board
            Vector2 localPoint;
            // Passing a null camera matches a Screen Space - Overlay canvas. Under a
            // camera-rendered canvas, the local point would be computed without that camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                boardContainer,
                screenPoint,
                null,
                out localPoint
            );

            // Convert to normalized coordinates (0-1)
            Rect boardRect = boardContainer.rect;
            // rect.x and rect.y are the lower-left corner in local space, so this maps the board's
            // left and bottom edges to 0. Points outside the board give values outside 0-1 and
            // match nothing.
            float normalizedX = (localPoint.x - boardRect.x) / boardRect.width;
            float normalizedY = (localPoint.y - boardRect.y) / boardRect.height;

            // Check each position
            BetPosition best = null;
            foreach (var kvp in betPositions)
            {
                // Rect.Contains includes the min edges and excludes the max edges, so a point on a
                // shared border belongs to the right-hand or upper cell.
                if (kvp.Value.rect.Contains(new Vector2(normalizedX, normalizedY)) &&
                    (best == null || kvp.Value.rect.width * kvp.Value.rect.height < best.rect.width * best.rect.height))
                {
                    best = kvp.Value;
                }
            }

            return best;
        }

        /// <summary>
        /// Update highlight for the position under cursor
        /// </summary>
        private void UpdateHoverHighlight()
        {
            if (highlightImage == null || boardContainer == null)
                return;

            // This uses the legacy Input Manager. It requires that input handling is not set to
            // the new Input System only.
            Vector2 mousePos = Input.mousePosition;
            BetPosition position = GetBetPositionAtPoint(mousePos);

            // Moving straight from one position to another re-shows the highlight without hiding
            // it first.
            if (position != null && position.key != currentHoverPosition)
            {
                currentHoverPosition = position.key;
                ShowHighlight(position);
            }
            else if (position == null && currentHoverPosition != null)
            {
                currentHoverPosition = null;
                highlightImage.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Show highlight over a bet position
        /// </summary>
        private void ShowHighlight(BetPosition position)
        {
            highlightImage.gameObject.SetActive(true);
            
            // Position the highlight
            Rect boardRect = boardContainer.rect;
            // This is the inverse of the normalization in GetBetPositionAtPoint, using the same
            // lower-left origin.
            float highlightX = boardRect.x + position.rect.x * boardRect.width;
            float highlightY = boardRect.y + position.rect.y * boardRect.height;
            float highlightWidth = position.rect.width * boardRect.width;
            float highlightHeight = position.rect.height * boardRect.height;

            highlightImage.rectTransform.anchoredPosition = new Vector2(
                highlightX + highlightWidth / 2,
                highlightY + highlightHeight / 2
            );
            highlightImage.rectTransform.sizeDelta = new Vector2(highlightWidth, highlightHeight);

            // Set color based on validity
            bool isValid = RouletteGameManager.Instance != null && 
                          RouletteGameManager.Instance.GameState.CanAffordBet(RouletteGameManager.Instance.SelectedChipValue);
            highlightImage.color = isValid ? validHighlightColor : invalidHighlightColor;
        }

        /// <summary>
        /// Handle board click for placing bets
        /// </summary>
        public void OnBoardClicked(BaseEventData eventData)
        {
            // Clicks outside the betting window are dropped here, before any hit test.
            if (RouletteGameManager.Instance == null || !RouletteGameManager.Instance.CanPlaceBets)
                return;

            // BaseEventData is typed loosely by EventTrigger, so non-pointer events are filtered
            // out here.
            var pointerData = eventData as UnityEngine.EventSystems.PointerEventData;
            if (pointerData == null)
                return;

            BetPosition position = GetBetPositionAtPoint(pointerData.position);
            if (position == null)
                return;

            // Convert position to bet
            RouletteBet bet = CreateBetFromPosition(position);
            if (bet != null)
            {
                RouletteGameManager.Instance.PlaceBet(bet);
            }
        }

        /// <summary>
        /// Handle right-click for removing chips
        /// </summary>
        public void OnBoardRightClicked(BaseEventData eventData)
        {
            if (RouletteGameManager.Instance == null || !RouletteGameManager.Instance.CanPlaceBets)
                return;

            var pointerData = eventData as UnityEngine.EventSystems.PointerEventData;
            if (pointerData == null)
                return;

            BetPosition position = GetBetPositionAtPoint(pointerData.position);
            if (position == null)
                return;

            // Remove chip at this position
            RouletteGameManager.Instance.RemoveChip(position.key);
        }

        /// <summary>
        /// Create a bet from a board position
        /// </summary>
        private RouletteBet CreateBetFromPosition(BetPosition position)
        {
            // This is the lower-left corner of the region in normalized units, not its center.
            Vector2 displayPos = new Vector2(position.rect.x, position.rect.y);

            switch (position.type)
            {
                case RouletteBetType.Straight:
                    // For 00, numbers[0] is 37.
                    return RouletteBet.CreateStraight(position.numbers[0], 0, displayPos);

                case RouletteBetType.Split:
                    return RouletteBet.CreateSplit(position.numbers[0], position.numbers[1], 0, displayPos);

                case RouletteBetType.Street:
                    return RouletteBet.CreateStreet(position.numbers[0], 0, displayPos);

                case RouletteBetType.Corner:
                    // Only the lowest-listed number of the corner key is passed, for example 2 for
                    // corner_2_5_3_6.
                    return RouletteBet.CreateCorner(position.numbers[0], 0, displayPos);

                case RouletteBetType.FiveNumber:
                    return RouletteBet.CreateFiveNumber(0, displayPos);

                case RouletteBetType.SixLine:
                    // The six line is identified by its first number, for example 1 for numbers 1
                    // to 6.
                    return RouletteBet.CreateSixLine(position.numbers[0], 0, displayPos);

                case RouletteBetType.Column:
                    return RouletteBet.CreateColumn(position.column, 0, displayPos);

                case RouletteBetType.Dozen:
                    return RouletteBet.CreateDozen(position.dozen, 0, displayPos);

                case RouletteBetType.Red:
                    return RouletteBet.CreateOutsideBet(RouletteBetType.Red, 0, displayPos);

                case RouletteBetType.Black:
                    return RouletteBet.CreateOutsideBet(RouletteBetType.Black, 0, displayPos);

                case RouletteBetType.Odd:
                    return RouletteBet.CreateOutsideBet(RouletteBetType.Odd, 0, displayPos);

                case RouletteBetType.Even:
                    return RouletteBet.CreateOutsideBet(RouletteBetType.Even, 0, displayPos);

                case RouletteBetType.Low:
                    return RouletteBet.CreateOutsideBet(RouletteBetType.Low, 0, displayPos);

                case RouletteBetType.High:
                    return RouletteBet.CreateOutsideBet(RouletteBetType.High, 0, displayPos);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Display chips at a specific board position
        /// </summary>
        public void DisplayChipAtPosition(string positionKey, long totalBetAmount)
        {
            if (!betPositions.TryGetValue(positionKey, out BetPosition position))
            {
                LorlaVo.Utilities.Log.W($"[RouletteBoardController] Unknown position: {positionKey}");
                return;
            }

            RouletteChipStackDisplay display = GetOrCreateChipStackDisplay(positionKey, position);
            if (display != null)
            {
                // This sets an absolute total and creates the stack on first use.
                // AddChipToPosition adds a delta instead.
                display.UpdateChipStack(totalBetAmount);
            }
        }

        /// <summary>
        /// Add a chip to a position
        /// </summary>
        public void AddChipToPosition(string positionKey, long additionalAmount)
        {
            if (!betPositions.TryGetValue(positionKey, out BetPosition position))
            {
                LorlaVo.Utilities.Log.W($"[RouletteBoardController] Unknown position: {positionKey}");
                return;
            }

            RouletteChipStackDisplay display = GetOrCreateChipStackDisplay(positionKey, position);
            if (display != null)
            {
                display.AddToStack(additionalAmount);
            }
        }

        /// <summary>
        /// Remove a chip from a position
        /// </summary>
        public void RemoveChipFromPosition(string positionKey, long amountToRemove)
        {
            // Removing from a position with no stack does nothing.
            if (!chipStackDisplays.TryGetValue(positionKey, out RouletteChipStackDisplay display))
            {
                return;
            }

            if (display != null)
            {
                display.RemoveFromStack(amountToRemove);
                
                // Destroy the chip stack if it's empty
                if (display.GetCurrentAmount() <= 0)
                {
                    Destroy(display.gameObject);
                    chipStackDisplays.Remove(positionKey);
                }
            }
        }

        /// <summary>
        /// Clear all chip displays
        /// </summary>
        public void ClearAllChips()
        {
            foreach (var display in chipStackDisplays.Values)
            {
                if (display != null)
                {
                    Destroy(display.gameObject);
                }
            }
            // The clear runs after the loop, because changing the dictionary during enumeration
            // would throw.
            chipStackDisplays.Clear();
        }

        /// <summary>
        /// Get or create chip stack display for a position
        /// </summary>
        private RouletteChipStackDisplay GetOrCreateChipStackDisplay(string positionKey, BetPosition position)
        {
            // Check if we already have a display for this position
            if (chipStackDisplays.TryGetValue(positionKey, out RouletteChipStackDisplay existingDisplay))
            {
                // A destroyed object compares equal to null, so a stale entry is replaced rather
                // than returned.
                if (existingDisplay != null)
                {
                    return existingDisplay;
                }
                else
                {
                    // Clean up destroyed reference
                    chipStackDisplays.Remove(positionKey);
                }
            }

            // Create new chip stack display
            if (chipContainer == null)
            {
                LorlaVo.Utilities.Log.W("[RouletteBoardController] No chip container assigned");
                return null;
            }

            GameObject chipStackObj;
            if (chipStackPrefab != null)
            {
                // With a prefab assigned, both the RectTransform and the display component are
                // taken from it. The display is added below if the prefab lacks one.
                chipStackObj = Instantiate(chipStackPrefab, chipContainer);
            }
            else
            {
                // Create simple chip stack GameObject if no prefab
                chipStackObj = new GameObject($"ChipStack_{positionKey}");
                // Passing false keeps local values so the new object sits in the container's UI
                // space.
                chipStackObj.transform.SetParent(chipContainer, false);
                chipStackObj.AddComponent<RectTransform>();
                chipStackObj.AddComponent<RouletteChipStackDisplay>();
            }

            // Position the chip stack on the board
            RectTransform chipRect = chipStackObj.GetComponent<RectTransform>();
            if (chipRect != null && boardContainer != null)
            {
                // Position at center of the bet position
                Vector2 targetPosition = GetAnchoredPositionForBetPosition(position);
                chipRect.anchoredPosition = targetPosition;
            }

            // Get or add chip stack display component
            RouletteChipStackDisplay chipStackDisplay = chipStackObj.GetComponent<RouletteChipStackDisplay>();
            if (chipStackDisplay == null)
            {
                chipStackDisplay = chipStackObj.AddComponent<RouletteChipStackDisplay>();
            }

            // Store the display
            chipStackDisplays[positionKey] = chipStackDisplay;
            
            return chipStackDisplay;
        }

        /// <summary>
        /// Calculate anchored position for a bet position
        /// </summary>
        private Vector2 GetAnchoredPositionForBetPosition(BetPosition position)
        {
            if (boardContainer == null)
                return Vector2.zero;

            // Convert from normalized coordinates (0-1) to board space
            Rect boardRect = boardContainer.rect;
            // This puts the center of the region in board-local coordinates. For example,
            // straight_1 (x 0.12, width 0.065) centers at 15.25% of the width from the left edge.
            float x = boardRect.x + (position.rect.x + position.rect.width / 2f) * boardRect.width;
            float y = boardRect.y + (position.rect.y + position.rect.height / 2f) * boardRect.height;

            return new Vector2(x, y);
        }

        /// <summary>
        /// Handle bet placed event
        /// </summary>
        private void HandleBetPlaced(EventBus.RouletteBetPlacedEvent evt)
        {
        }

        /// <summary>
        /// Handle bet removed event
        /// </summary>
        private void HandleBetRemoved(EventBus.RouletteBetRemovedEvent evt)
        {
        }

        /// <summary>
        /// Handle bets cleared event
        /// </summary>
        private void HandleBetsCleared(EventBus.RouletteBetsClearedEvent evt)
        {
        }

        /// <summary>
        /// Handle phase changed event
        /// </summary>
        private void HandlePhaseChanged(EventBus.RoulettePhaseChangedEvent evt)
        {
            // Hide highlight when not in betting phase
            if (evt.newPhase != RoulettePhase.Betting && highlightImage != null)
            {
                highlightImage.gameObject.SetActive(false);
                currentHoverPosition = null;
            }
        }

        /// <summary>
        /// Highlight winning positions after spin
        /// </summary>
        public void HighlightWinningPositions(int winningNumber)
        {
            // Every position whose rule matches is lit, not only the bets the player made. Only
            // positions that have a chip stack get a visible highlight.
            foreach (var kvp in betPositions)
            {
                if (IsPositionWinner(kvp.Value, winningNumber))
                {
                    // Find chip display and highlight it
                    if (chipStackDisplays.TryGetValue(kvp.Key, out RouletteChipStackDisplay display))
                    {
                        if (display != null)
                        {
                            display.SetWinningHighlight(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clear highlights after round
        /// </summary>
        public void ClearWinningHighlights()
        {
            foreach (var display in chipStackDisplays.Values)
            {
                if (display != null)
                {
                    display.SetWinningHighlight(false);
                }
            }
        }

        /// <summary>
        /// Check if a position is a winner for the given number
        /// </summary>
        private bool IsPositionWinner(BetPosition position, int winningNumber)
        {
            switch (position.type)
            {
                case RouletteBetType.Straight:
                    // Winning number 37 means 00, so straight_00 matches it.
                    return position.numbers != null && position.numbers.Length > 0 && position.numbers[0] == winningNumber;

                case RouletteBetType.Split:
                case RouletteBetType.Street:
                case RouletteBetType.Corner:
                case RouletteBetType.FiveNumber:
                case RouletteBetType.SixLine:
                    return position.numbers != null && System.Array.IndexOf(position.numbers, winningNumber) >= 0;

                case RouletteBetType.Column:
                    if (winningNumber == 0 || winningNumber == 37) return false;
                    // The row index (n-1)%3 maps 1 to column 1, 2 to column 2 and 3 to column 3.
                    // For example, 14 gives 13%3 + 1 = 2.
                    return (winningNumber - 1) % 3 + 1 == position.column;

                case RouletteBetType.Dozen:
                    if (winningNumber == 0 || winningNumber == 37) return false;
                    // For example, 25 gives 24/12 + 1 = 3. The earlier zero checks keep 0 and 00
                    // from landing in dozen 1.
                    return (winningNumber - 1) / 12 + 1 == position.dozen;

                case RouletteBetType.Red:
                    return System.Array.IndexOf(RouletteConstants.RED_NUMBERS, winningNumber) >= 0;

                case RouletteBetType.Black:
                    return System.Array.IndexOf(RouletteConstants.BLACK_NUMBERS, winningNumber) >= 0;

                case RouletteBetType.Odd:
                    // 0 and 00 are excluded, so both lose on odd and even.
                    return winningNumber > 0 && winningNumber != 37 && winningNumber % 2 == 1;

                case RouletteBetType.Even:
                    return winningNumber > 0 && winningNumber != 37 && winningNumber % 2 == 0;

                case RouletteBetType.Low:
                    // The range checks alone exclude 0 and 37.
                    return winningNumber >= 1 && winningNumber <= 18;

                case RouletteBetType.High:
                    return winningNumber >= 19 && winningNumber <= 36;

                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Represents a clickable position on the roulette board
    /// </summary>
    public class BetPosition
    {
        public string key;
        public RouletteBetType type;
        /// <summary>
        /// Normalized coordinates with the lower-left corner as the origin. A y of 0 is the bottom
        /// edge of boardContainer.
        /// </summary>
        public Rect rect; // Normalized coordinates (0-1)
        /// <summary>
        /// This is null for column, dozen and even-money positions. 00 is listed as 37.
        /// </summary>
        public int[] numbers; // Numbers covered by this bet
        public int column; // For column bets
        public int dozen; // For dozen bets
    }
}
