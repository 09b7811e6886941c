/*
 * Shows side pots next to the main pot and plays out pot awards one pot at a time at the end of a
 * hand. A fixed pool of side pot entries is built in Awake. Table state updates from the event
 * bus, or calls to UpdateSidePots, fill those entries, and slot 0 of the pot list is the main pot,
 * which is never drawn here. ProcessPotAwarded collects award messages by pot index, and after a
 * short delay BuildAwardQueue turns them into one queued award per pot, in ascending pot order.
 * ProcessAwardQueue then raises OnPotAwardedToSeat for each winner so listeners can move chips,
 * and raises OnAllPotsAwarded once the queue is empty. A hand start clears pending messages,
 * queued awards and visible entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.UI.Seats;
using LorlaVo.Utilities;
using Object = UnityEngine.Object;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Manages side pot displays above the main pot and coordinates pot awarding animations.
    /// Works alongside PokerPotDisplayController to show multiple pots during all-in situations.
    /// </summary>
    public class SidePotManager : MonoBehaviour
    {
        #region Events

        /// <summary>
        /// Fired when pot chips should animate to a player's seat.
        /// Parameters: seatIndex, amount, isSplitPot
        /// </summary>
        public event Action<int, long, bool> OnPotAwardedToSeat;

        /// <summary>
        /// Fired when all side pot awards have been processed for a hand.
        /// </summary>
        public event Action OnAllPotsAwarded;

        #endregion

        #region Serialized Fields

        [Header("Side Pot Display")]
        [SerializeField] private Transform sidePotContainer;
        [SerializeField] private SidePotEntry sidePotEntryPrefab;
        /// <summary>
        /// The x offset is multiplied by the entry's position in the pool, so entries step outward
        /// from the container origin. With the default of 120, entry 0 sits at x 120 and entry 1 at
        /// x 240.
        /// </summary>
        [SerializeField] private Vector2 sidePotOffset = new Vector2(120f, 0f);
        /// <summary>
        /// Fixes the pool size. Pots beyond this count have no entry, so they are neither shown nor
        /// highlighted.
        /// </summary>
        [SerializeField] private int maxSidePots = 4;

        [Header("Animation Settings")]
        [SerializeField] private float potAwardDelay = 0.5f;
        [SerializeField] private float splitPotDelay = 0.3f;
        [SerializeField] private float potMoveAnimDuration = 0.6f;
        [SerializeField] private float potFadeOutDuration = 0.3f;
        [SerializeField] private AnimationCurve potMoveCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [Header("References")]
        [SerializeField] private PokerPotDisplayController mainPotDisplay;

        #endregion

        #region Private Fields

        private List<SidePotEntry> sidePotEntries = new List<SidePotEntry>();
        private Queue<PotAwardData> pendingAwards = new Queue<PotAwardData>();
        /// <summary>
        /// Keyed by the sidePotIndex carried in each message, with 0 meaning the main pot. Several
        /// messages under one key are separate winners of the same pot.
        /// </summary>
        private Dictionary<int, List<PotAwardedMessage>> pendingPotMessages = new Dictionary<int, List<PotAwardedMessage>>();
        private bool isProcessingAwards;
        private Coroutine awardProcessingCoroutine;
        /// <summary>
        /// Holds the largest totalSidePots seen since the last clear, and is reset to 1 by
        /// ClearAllPots.
        /// </summary>
        private int expectedTotalPots = 1;
        private int currentHandNumber = -1;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            InitializeSidePotPool();
        }

        private void OnEnable()
        {
            SubscribeToEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
            // Ends any delayed start or award sequence that is still running while the object is
            // disabled.
            StopAllCoroutines();
        }

        #endregion

        #region Initialization

        private void InitializeSidePotPool()
        {
            if (sidePotContainer == null)
            {
                Log.W("[SidePotManager] sidePotContainer not assigned");
                return;
            }

            for (int i = 0; i < maxSidePots; i++)
            {
                // Entries are created only once, up front. UpdateSidePots reuses them rather than
                // instantiating per hand.
                CreateSidePotEntry(i);
            }

            HideAllSidePots();
        }

        private SidePotEntry CreateSidePotEntry(int index)
        {
            if (sidePotEntryPrefab == null)
            {
                Log.E("[SidePotManager] sidePotEntryPrefab not assigned");
                // The pool loop ignores this null, so a missing prefab leaves sidePotEntries empty
                // and every later lookup falls through.
                return null;
            }

            var root = Instantiate(sidePotEntryPrefab.gameObject, sidePotContainer);
            root.name = $"SidePot_{index}";

            var rt = root.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Uses index + 1 so the first side pot does not overlap the main pot display at
                // the container origin.
                rt.anchoredPosition = new Vector2(sidePotOffset.x * (index + 1), sidePotOffset.y);
            }

            var entry = root.GetComponent<SidePotEntry>();
            // Entries are numbered from 1 to match pot indices, where 0 is reserved for the main
            // pot.
            entry.Initialize(index + 1);
            entry.Hide();
            sidePotEntries.Add(entry);

            return entry;
        }

        #endregion

        #region Event Handling

        private void SubscribeToEvents()
        {
            if (EventBus.Instance == null) return;

            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
            EventBus.Instance.OnTableStateUpdated += HandleTableStateUpdated;
        }

        private void UnsubscribeFromEvents()
        {
            if (EventBus.Instance == null) return;

            EventBus.Instance.OnHandStarted -= HandleHandStarted;
            EventBus.Instance.OnHandEnded -= HandleHandEnded;
            EventBus.Instance.OnTableStateUpdated -= HandleTableStateUpdated;
        }

        private void HandleHandStarted(int handNumber, int dealerSeat)
        {
            currentHandNumber = handNumber;
            // Drops leftover messages and awards from the previous hand so they cannot be animated
            // in the new one.
            ClearAllPots();
        }

        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            // Side pot handling is done through ProcessPotAwarded for split pots
        }

        private void HandleTableStateUpdated(Dictionary<string, object> tableData)
        {
            if (tableData == null) return;

            // Update side pot display from table state if available
            if (tableData.TryGetValue("sidePots", out var sidePotsObj))
            {
                // Any other shape of sidePots value, or no key at all, leaves the current display
                // unchanged.
                if (sidePotsObj is List<object> sidePotsList)
                {
                    UpdateSidePotsFromState(sidePotsList);
                }
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Processes a PotAwarded message for side pot display.
        /// </summary>
        public void ProcessPotAwarded(PotAwardedMessage msg, int displaySeatIndex)
        {
            // The message must not be null, because its fields are read before any check.
            expectedTotalPots = Math.Max(expectedTotalPots, msg.totalSidePots);

            if (!pendingPotMessages.ContainsKey(msg.sidePotIndex))
            {
                pendingPotMessages[msg.sidePotIndex] = new List<PotAwardedMessage>();
            }

            // Create a copy with the display seat index
            var adjustedMsg = msg;
            // Winners are stored under the caller's display seat index. The animations and
            // OnPotAwardedToSeat listeners receive this seat, not the one carried in the message.
            adjustedMsg.seatIndex = displaySeatIndex;
            pendingPotMessages[msg.sidePotIndex].Add(adjustedMsg);

            // Messages that arrive while awards are already animating are only stored here. Every
            // call made before processing begins starts its own delayed starter, but only the
            // first one to wake builds the queue.
            if (!isProcessingAwards)
            {
                StartCoroutine(StartAwardProcessingDelayed());
            }
        }

        /// <summary>
        /// Updates side pot display from pot info list.
        /// </summary>
        public void UpdateSidePots(List<SidePotInfo> sidePots)
        {
            if (sidePots == null || sidePots.Count <= 1)
            {
                HideAllSidePots();
                return;
            }

            // Pot i is shown in entry i - 1. For three pots, entries 0 and 1 show pots 1 and 2,
            // and pot 0 is left to the main pot display. The i <= Count bound drops pots past the
            // pool size.
            for (int i = 1; i < sidePots.Count && i <= sidePotEntries.Count; i++)
            {
                var entry = sidePotEntries[i - 1];
                var pot = sidePots[i];

                entry.Initialize(i);
                entry.SetAmount(pot.amount, animate: true);
                entry.Show();
            }

            // Hide unused entries
            for (int i = sidePots.Count - 1; i < sidePotEntries.Count; i++)
            {
                sidePotEntries[i].Hide();
            }
        }

        /// <summary>
        /// Clears all side pot displays.
        /// </summary>
        public void ClearAllPots()
        {
            pendingAwards.Clear();
            pendingPotMessages.Clear();
            expectedTotalPots = 1;
            isProcessingAwards = false;

            if (awardProcessingCoroutine != null)
            {
                // This stops every coroutine on this component, including delayed starters that
                // have not fired yet, not only the award loop.
                StopAllCoroutines();
                awardProcessingCoroutine = null;
            }

            HideAllSidePots();
        }

        /// <summary>
        /// Hides all side pot entries.
        /// </summary>
        public void HideAllSidePots()
        {
            foreach (var entry in sidePotEntries)
            {
                // Each entry is both reset and hidden, so amounts and highlight do not carry into
                // the next display.
                entry.Reset();
                entry.Hide();
            }
        }

        /// <summary>
        /// Gets the side pot entry for a specific index (1-based).
        /// </summary>
        public SidePotEntry GetSidePotEntry(int potIndex)
        {
            // Pot indices are 1-based and the list is 0-based. Index 0, the main pot, and indices
            // past the pool both return null.
            int arrayIndex = potIndex - 1;
            if (arrayIndex >= 0 && arrayIndex < sidePotEntries.Count)
            {
                return sidePotEntries[arrayIndex];
            }
            return null;
        }

        /// <summary>
        /// Returns true if currently processing pot award animations.
        /// </summary>
        public bool IsProcessingAwards => isProcessingAwards;

        #endregion

        #region Award Processing

        private IEnumerator StartAwardProcessingDelayed()
        {
            // The short wait lets messages for every pot of the same showdown arrive, so they are
            // grouped before any animation starts.
            yield return new WaitForSeconds(0.15f);

            if (!isProcessingAwards)
            {
                BuildAwardQueue();
                // StartCoroutine runs ProcessAwardQueue up to its first yield, which sets
                // isProcessingAwards before any other waiting starter checks it.
                awardProcessingCoroutine = StartCoroutine(ProcessAwardQueue());
            }
        }

        private void BuildAwardQueue()
        {
            pendingAwards.Clear();

            var potIndices = new List<int>(pendingPotMessages.Keys);
            // Sorting puts the main pot (0) first, then side pots in ascending order, whatever
            // order the messages came in.
            potIndices.Sort();

            foreach (int potIndex in potIndices)
            {
                var messages = pendingPotMessages[potIndex];
                if (messages.Count == 0) continue;

                var awardData = new PotAwardData
                {
                    PotIndex = potIndex,
                    TotalAmount = 0,
                    Winners = new List<PotWinnerInfo>()
                };

                foreach (var msg in messages)
                {
                    // The pot total is the sum of every winner's share. For a split of 500 and 500
                    // the total is 1000.
                    awardData.TotalAmount += msg.amount;
                    awardData.Winners.Add(new PotWinnerInfo
                    {
                        PlayerId = msg.winnerId,
                        SeatIndex = msg.seatIndex,
                        Amount = msg.amount,
                        HandDescription = msg.description ?? msg.handRank
                    });
                }

                pendingAwards.Enqueue(awardData);
            }

            // Clearing here lets messages for a later award round start a fresh batch.
            pendingPotMessages.Clear();
        }

        private IEnumerator ProcessAwardQueue()
        {
            isProcessingAwards = true;

            while (pendingAwards.Count > 0)
            {
                var award = pendingAwards.Dequeue();
                yield return StartCoroutine(AnimatePotAward(award));

                if (pendingAwards.Count > 0)
                {
                    // The pause comes only between pots, never after the last one, so
                    // OnAllPotsAwarded fires right after the final animation.
                    yield return new WaitForSeconds(potAwardDelay);
                }
            }

            isProcessingAwards = false;
            awardProcessingCoroutine = null;
            OnAllPotsAwarded?.Invoke();
        }

        private IEnumerator AnimatePotAward(PotAwardData award)
        {
            if (award.PotIndex == 0)
            {
                // Main pot
                yield return StartCoroutine(AnimateMainPotAward(award));
            }
            else
            {
                // Side pot
                yield return StartCoroutine(AnimateSidePotAward(award));
            }
        }

        private IEnumerator AnimateMainPotAward(PotAwardData award)
        {
            if (mainPotDisplay == null)
            {
                // Without a main pot display, each winner is announced at once with no pacing
                // between them.
                foreach (var winner in award.Winners)
                {
                    OnPotAwardedToSeat?.Invoke(winner.SeatIndex, winner.Amount, award.IsSplitPot);
                }
                yield break;
            }

            if (award.IsSplitPot)
            {
                foreach (var winner in award.Winners)
                {
                    OnPotAwardedToSeat?.Invoke(winner.SeatIndex, winner.Amount, true);
                    // The delay also runs after the last winner, so the next pot waits for the
                    // split to finish.
                    yield return new WaitForSeconds(splitPotDelay);
                }
            }
            else
            {
                // A pot that is not split is paid only to its first listed winner.
                var winner = award.Winners[0];
                OnPotAwardedToSeat?.Invoke(winner.SeatIndex, winner.Amount, false);
            }
        }

        private IEnumerator AnimateSidePotAward(PotAwardData award)
        {
            var sidePotEntry = GetSidePotEntry(award.PotIndex);
            if (sidePotEntry == null)
            {
                Log.W($"[SidePotManager] No side pot entry for index {award.PotIndex}");
                // A side pot with no pool entry raises no OnPotAwardedToSeat event for any of its
                // winners.
                yield break;
            }

            sidePotEntry.SetHighlighted(true);

            foreach (var winner in award.Winners)
            {
                OnPotAwardedToSeat?.Invoke(winner.SeatIndex, winner.Amount, award.IsSplitPot);

                if (award.IsSplitPot)
                {
                    yield return new WaitForSeconds(splitPotDelay);
                }
            }

            // Keeps the highlight visible briefly after the last payout before the entry is
            // hidden.
            yield return new WaitForSeconds(0.3f);

            sidePotEntry.SetHighlighted(false);
            sidePotEntry.Hide();
        }

        private void UpdateSidePotsFromState(List<object> sidePotsList)
        {
            var sidePots = new List<SidePotInfo>();

            foreach (var item in sidePotsList)
            {
                // Items that are not dictionaries are skipped. Missing amount or betLevel keys
                // leave those fields at their default values.
                if (item is Dictionary<string, object> potDict)
                {
                    var pot = new SidePotInfo();
                    if (potDict.TryGetValue("amount", out var amtVal))
                        pot.amount = Convert.ToInt64(amtVal);
                    if (potDict.TryGetValue("betLevel", out var betVal))
                        pot.betLevel = Convert.ToInt64(betVal);
                    sidePots.Add(pot);
                }
            }

            UpdateSidePots(sidePots);
        }

        #endregion
    }
}
