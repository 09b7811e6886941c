using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Slots.UI
{
    /// <summary>
    /// One reel (column) of the slot backdrop: a scrolling strip of symbols inside a mask.
    /// The strip is a seamless loop, so the reel is simply a continuous,
    /// float "strip position" rendered as five pooled cells (two above and two below the centre).
    /// </summary>
    public class SlotReelView : MonoBehaviour
    {
        /// <summary>Pooled cells per reel: the centre row plus two rows above and two below it.</summary>
        private const int CELL_COUNT = 5;

        [SerializeField] private RectTransform content;             // strip parent (a child of this reel's mask)
        [Tooltip("Row height in reference units. 0 = auto: viewport height / 3, so the 3 visible rows always fill the reel window art.")]
        [SerializeField] private float cellHeight = 0f;
        [Tooltip("Symbol sprite scale relative to its cell-fit size. >1 overlaps the row dividers like a mechanical reel strip (masked at the window edge).")]
        [SerializeField] private float symbolScale = 1.0f;
        [Tooltip("Uniform padding around the symbol sprite inside its cell.")]
        [SerializeField] private float symbolPadding = 0f;
        [SerializeField] private float spinSpeedCellsPerSec = 18f;
        [SerializeField] private float spinUpTime = 0.25f;
        [Tooltip("On = symbols travel downward past the window (classic mechanical reel); off = upward (original behaviour).")]
        [SerializeField] private bool spinDownward = true;
        [Header("Dressing")]
        [Tooltip("Material for the symbol sprites (multiply blend against the reel backdrop).")]
        [SerializeField] private Material symbolMaterial;
        [Tooltip("Win-light overlay (vivid light) — shown while this reel is part of the winning line.")]
        [SerializeField] private GameObject winLight;

        public bool IsBusy { get; private set; }
        /// <summary>Stop index currently displayed (valid once IsBusy is false).</summary>
        public int CurrentStop { get; private set; }

        /// <summary>Invoked on the exact frame a stop lands.</summary>
        public event System.Action OnLanded;

        private string[] strip;
        private Image[] cellTiles;        // fallback badge tiles (coloured squares)
        private Image[] cellSprites;      // real art (hidden when no sprite loads)
        private TextMeshProUGUI[] cellLabels;
        private string[] cellCodes;       // code bound to each pool cell; guards stale async sprite callbacks
        private float position;           // strip index shown at the vertical centre (float = fractional scroll)
        private Coroutine activeRoutine;
        private int lastBoundBase = int.MinValue;
        private float stopTimeScale = 1f;

        /// <summary><paramref name="machineStrip"/> is the machine's seamless loop.</summary>
        public void Init(string[] machineStrip, int initialStop)
        {
            strip = machineStrip;
            if (cellHeight <= 0f)
                cellHeight = ((RectTransform)transform).rect.height / 3f;
            // Cells must exist before SetImmediate renders, since Render indexes the pooled arrays
            // unconditionally.
            BuildCells();
            SetImmediate(initialStop);
        }

        public void SetImmediate(int stop)
        {
            // Cancels any spin or stop in progress so the jump is not overwritten on the next
            // frame by a running coroutine.
            if (activeRoutine != null) StopCoroutine(activeRoutine);
            activeRoutine = null;
            IsBusy = false;
            CurrentStop = Mod(stop, strip.Length);
            position = CurrentStop;
            // Forces Render to rebind every cell even when the new stop has the same floor as the
            // old position.
            lastBoundBase = int.MinValue;
            Render();
        }

        public void StartSpin()
        {
            // StartSpin before Init is ignored; StopAt and SetImmediate have no such guard and
            // need Init first, since they read strip.Length.
            if (strip == null) return;
            if (activeRoutine != null) StopCoroutine(activeRoutine);
            IsBusy = true;
            // Clears any Compress from the previous spin so each spin starts at normal timing.
            stopTimeScale = 1f;
            SetWinLight(false);
            activeRoutine = StartCoroutine(SpinLoop());
        }

        /// <summary>Toggle the win-light overlay (shown while this reel is part of the winning line).</summary>
        public void SetWinLight(bool on)
        {
            if (winLight != null && winLight.activeSelf != on) winLight.SetActive(on);
        }

        /// <summary>
        /// Spin freely for <paramref name="delay"/> seconds, then decelerate so that strip index
        /// <paramref name="stop"/> lands dead-centre, snapping through with a small overshoot.
        /// </summary>
        public void StopAt(int stop, float delay, float decelDuration = 0.7f)
        {
            if (activeRoutine != null) StopCoroutine(activeRoutine);
            // The stop is normalised into 0..n-1 here, so negative or oversized indices land on
            // the matching strip entry, and CurrentStop is set from it.
            activeRoutine = StartCoroutine(StopRoutine(Mod(stop, strip.Length), delay, decelDuration));
        }

        /// <summary>
        /// Near-miss compression: call this on a tense reel when the stop has been decided and the reel has spun for a while.
        /// Collapses whatever remains of a still-pending delay fast, and speeds up the final deceleration.
        /// Reset automatically by the next StartSpin.
        /// </summary>
        public void Compress()
        {
            // Scales the dwell clock and the deceleration by 6, so a 0.7 s decel finishes in about
            // 0.12 s; the overshoot bounce is capped at 2x in StopRoutine.
            stopTimeScale = 6f;
        }

        /// <summary>-1 while spinning downward, +1 upward.</summary>
        private float Dir => spinDownward ? -1f : 1f;

        private IEnumerator SpinLoop()
        {
            var speed = 0f;
            while (true)
            {
                // Linear ramp to full speed over spinUpTime; with 18 cells/s and 0.25 s that is 72
                // cells/s², so full speed is reached after about 15 frames at 60 fps.
                speed = Mathf.Min(spinSpeedCellsPerSec, speed + (spinSpeedCellsPerSec / spinUpTime) * Time.deltaTime);
                position += Dir * speed * Time.deltaTime;
                // Keeps the float position bounded so precision does not degrade over a long spin;
                // shifting by a whole number of strip lengths leaves the shown symbols unchanged.
                if (position > strip.Length * 4)
                    position -= strip.Length * 2;
                else if (position < -strip.Length * 4)
                    position += strip.Length * 2;
                Render();
                yield return null;
            }
        }

        private IEnumerator StopRoutine(int stop, float delay, float decelDuration)
        {
            // Keep spinning at constant speed for the requested dwell time.
            for (var t = 0f; t < delay;)
            {
                // Only the dwell clock is scaled by stopTimeScale; scroll speed stays constant, so
                // Compress shortens the wait without making the reel visibly jump.
                t += Time.deltaTime * stopTimeScale;
                position += Dir * spinSpeedCellsPerSec * Time.deltaTime;
                Render();
                yield return null;
            }

            // Target strip position — at least 6 cells away in our direction of travel
            // (so the deceleration below is smooth), on the next copy of `stop`.
            float target;
            // The target is a whole strip index ahead of the current position in the travel
            // direction, so the ease below never reverses the reel.
            if (Dir > 0f)
            {
                target = Mathf.Ceil(position + 6f);
                // Example with n = 20, stop = 3, position 41.2: Ceil(47.2) = 48, Mod(3 - 48, 20) =
                // 15, target 63, and Mod(63, 20) = 3.
                target += Mod(stop - (int)target, strip.Length);   // smallest k ≥ 0 with Mod(target + k, n) == stop
            }
            else
            {
                target = Mathf.Floor(position - 6f);
                // Example with n = 20, stop = 3, position -41.2: Floor(-47.2) = -48, Mod(-48 - 3,
                // 20) = 9, target -57, and Mod(-57, 20) = 3.
                target -= Mod((int)target - stop, strip.Length);   // smallest k ≥ 0 with Mod(target - k, n) == stop
            }

            // Smoothly decelerate onto the target.
            var start = position;
            // Travel is 6 to 6+n-1 cells, so the ease length varies with the stop but always
            // covers at least 6 rows.
            var travel = target - start;
            for (var t = 0f; t < 1f;)
            {
                t += (Time.deltaTime / decelDuration) * stopTimeScale;
                // Clamping keeps the last frame exactly on target even when t overshoots 1 by a
                // large deltaTime.
                var a = EaseOutCubic(Mathf.Clamp01(t));
                position = start + travel * a;
                Render();
                yield return null;
            }

            // Brief, weighty overshoot bounce (sped up less than the deceleration when compressed).
            for (var t = 0f; t < 1f;)
            {
                // 0.16 s half-sine bounce; compression is capped at 2x so the landing still reads
                // as a weighty snap.
                t += (Time.deltaTime / 0.16f) * Mathf.Min(stopTimeScale, 2f);
                var b = Mathf.Clamp01(t);
                // Peaks at 0.32 of a row past the target in the travel direction, and returns to
                // zero at b = 1.
                position = target + Dir * Mathf.Sin(b * Mathf.PI) * 0.32f;
                Render();
                yield return null;
            }

            // Snap exactly onto the integer target, discarding any float residue from the bounce.
            position = target;
            CurrentStop = stop;
            Render();
            IsBusy = false;
            activeRoutine = null;
            // Fired last, after IsBusy is cleared and the routine handle reset, so handlers may
            // immediately call StartSpin or StopAt.
            OnLanded?.Invoke();
        }

        // ---------------------------------------------------------------- rendering

        private void BuildCells()
        {
            // Cells are built once per component; a second Init reuses them, and changes to
            // cellHeight, padding or scale after the first build are not applied to existing
            // cells.
            if (cellTiles != null) return;
            cellTiles = new Image[CELL_COUNT];
            cellSprites = new Image[CELL_COUNT];
            cellLabels = new TextMeshProUGUI[CELL_COUNT];
            cellCodes = new string[CELL_COUNT];

            for (var i = 0; i < CELL_COUNT; i++)
            {
                var cell = new GameObject($"Cell{i}", typeof(RectTransform), typeof(Image));
                var cellRect = (RectTransform)cell.transform;
                cellRect.SetParent(content, false);
                cellRect.anchorMin = new Vector2(0f, 0.5f);
                cellRect.anchorMax = new Vector2(1f, 0.5f);
                cellRect.sizeDelta = new Vector2(0f, cellHeight);   // full width, 1 cell tall (units: cellHeight reference px)
                cellTiles[i] = cell.GetComponent<Image>();

                // Real symbol art.
                var spriteObj = new GameObject("Sprite", typeof(RectTransform), typeof(Image));
                var spriteRect = (RectTransform)spriteObj.transform;
                spriteRect.SetParent(cellRect, false);
                spriteRect.anchorMin = Vector2.zero;
                spriteRect.anchorMax = Vector2.one;
                spriteRect.offsetMin = new Vector2(symbolPadding, symbolPadding);
                spriteRect.offsetMax = new Vector2(-symbolPadding, -symbolPadding);
                // Scale applies after padding, so a symbolScale above 1 lets the art spill past
                // its cell; the reel's mask clips it at the window edge.
                spriteRect.localScale = Vector3.one * symbolScale;
                cellSprites[i] = spriteObj.GetComponent<Image>();
                cellSprites[i].preserveAspect = true;
                cellSprites[i].enabled = false;
                if (symbolMaterial != null) cellSprites[i].material = symbolMaterial;

                // Fallback label (code text) drawn over the coloured badge tile when no real art resolves.
                var labelObj = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                var labelRect = (RectTransform)labelObj.transform;
                labelRect.SetParent(cellRect, false);
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;
                cellLabels[i] = labelObj.GetComponent<TextMeshProUGUI>();
                cellLabels[i].alignment = TextAlignmentOptions.Center;
                cellLabels[i].fontStyle = FontStyles.Bold;
                cellLabels[i].enableAutoSizing = true;
                cellLabels[i].fontSizeMin = 18f;
                cellLabels[i].fontSizeMax = 64f;
                cellLabels[i].color = Color.white;
                cellLabels[i].raycastTarget = false;
                cellCodes[i] = null;
            }
        }

        private void Render()
        {
            var baseIndex = Mathf.FloorToInt(position);
            var frac = position - baseIndex;
            // Rebinding only when the integer row changes keeps sprite lookups to row crossings
            // rather than every frame.
            if (baseIndex != lastBoundBase)
            {
                lastBoundBase = baseIndex;
                for (var i = 0; i < CELL_COUNT; i++)
                {
                    // Cell i shows strip[base - (i - 2)]: lower strip indices sit higher, so
                    // increasing position moves symbols upward and decreasing moves them down.
                    var stripIdx = baseIndex - (i - 2);
                    var code = strip[Mod(stripIdx, strip.Length)];
                    // Unchanged codes are skipped so a cell whose symbol stays the same does not
                    // flicker through the hidden state.
                    if (cellCodes[i] != code)
                    {
                        cellCodes[i] = code;
                        BindCell(i, code);
                    }
                }
            }
            for (var i = 0; i < CELL_COUNT; i++)
            {
                var rel = i - 2;   // -2..+2, +2 = top, 0 = centre (payline), -2 = bottom
                var r = (RectTransform)cellTiles[i].transform;
                // Offsets all cells by the fractional scroll; at frac 0.5 the centre cell sits
                // half a row above the payline.
                r.anchoredPosition = new Vector2(0f, (rel + frac) * cellHeight);
            }
        }

        private void BindCell(int i, string code)
        {
            // All three visuals are hidden until the callback; a cached sprite calls back
            // synchronously, so art present in the cache shows on the same frame.
            cellTiles[i].enabled = false;       // hidden until we know whether real art resolved
            cellLabels[i].enabled = false;
            cellSprites[i].enabled = false;

            SlotSymbolVisuals.GetSprite(code, sprite =>
            {
                // The pooled cell may have been rebound to another code before an async load
                // finished; a stale result must not overwrite the newer symbol.
                if (cellCodes == null || cellCodes[i] != code) return;  // cell was reassigned while loading
                if (sprite != null)
                {
                    cellSprites[i].sprite = sprite;
                    cellSprites[i].enabled = true;
                    return;
                }
                var style = SlotSymbolVisuals.GetStyle(code);
                // An empty label marks a symbol that shows nothing in fallback, so the cell stays
                // fully hidden.
                if (string.IsNullOrEmpty(style.Label)) return;  // blank symbol
                cellTiles[i].enabled = true;
                cellTiles[i].color = style.Tile;
                cellLabels[i].text = style.Label;
                cellLabels[i].enabled = true;
            });
        }

        private static float EaseOutCubic(float t) => 1f - Mathf.Pow(1f - t, 3f);
        /// <summary>
        /// Wraps negative values into 0..n-1, e.g. Mod(-3, 20) = 17, which plain % would give as
        /// -3.
        /// </summary>
        private static int Mod(int a, int n) => ((a % n) + n) % n;
        private static float Mod(float a, float n) => ((a % n) + n) % n;
    }
}
