using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.SNG;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Controls all poker game audio by subscribing to EventBus events.
    ///
    /// Event-driven audio system:
    /// - OnHoleCardsDealt: Plays card deal sounds with configurable delay
    /// - OnCommunityCardsUpdated: Plays flip sounds when new community cards appear
    /// - OnPlayerActionTaken: Plays fold/check/call/raise sounds based on action
    /// - OnPotAwardedExtended: Plays win pot sound if hero won
    /// - OnPlayerTurnStarted: Plays attention sound if it's hero's turn
    ///
    /// Audio keys (from AudioManager):
    /// - card-deal-one-card-v3: Hole card deals
    /// - card-deal-hit: Community cards
    /// - card-reveal: Showdown reveals
    /// - bet_chips: Bet/raise sounds
    /// - call_chips: Call sounds
    /// - short-click1: Check sound
    /// - win_pot: Win notification
    /// - pager-message-alert2: Your turn notification
    /// </summary>
    public class PokerAudioController : MonoBehaviour
    {
        [Header("Card Sounds")]
        [SerializeField] private AudioClip cardDealSound;      // Single card deal (falls back to AudioManager key)
        [SerializeField] private AudioClip communityCardSound; // Community card deal
        [SerializeField] private AudioClip cardRevealSound;    // Showdown reveal

        [Header("Betting Sounds")]
        [SerializeField] private AudioClip betSound;           // Bet/raise
        [SerializeField] private AudioClip callSound;          // Call
        [SerializeField] private AudioClip checkSound;         // Check
        [SerializeField] private AudioClip foldSound;          // Fold
        [SerializeField] private AudioClip raiseSound;         // Raise

        [Header("Game Sounds")]
        [SerializeField] private AudioClip winPotSound;        // Winning the pot
        [SerializeField] private AudioClip yourTurnSound;      // Turn alert

        [Header("Sound Timing")]
        [SerializeField] private float cardDealDelay = 0.15f;  // Delay between hole cards
        [SerializeField] private float communityCardDelay = 0.1f; // Delay between community cards

        [Header("Toggles")]
        [SerializeField] private bool playTurnAlert = true;
        [SerializeField] private bool playCardSounds = true;
        [SerializeField] private bool playBettingSounds = true;
        [SerializeField] private bool playWinSounds = true;

        [Header("Debug")]
        [SerializeField] private bool enableDebugLogs = true;

        // Audio key fallbacks (if AudioClips aren't assigned)
        private const string CARD_DEAL_KEY = "card-deal-one-card-v3";
        private const string CARD_DEAL_COMMUNITY_KEY = "card-deal-hit";
        private const string CARD_REVEAL_KEY = "card-reveal";
        private const string BET_CHIPS_KEY = "bet_chips";
        private const string CALL_CHIPS_KEY = "call_chips";
        private const string CHECK_SOUND_KEY = "short-click1";
        private const string FOLD_SOUND_KEY = "card-deal-hit";
        private const string RAISE_SOUND_KEY = "bet_chips";
        private const string WIN_POT_KEY = "win_pot";
        private const string YOUR_TURN_KEY = "pager-message-alert2";

        // Track community cards for flip detection
        private int lastCommunityCardCount = 0;

        // References to check my seat (will be set when we have access)
        private ClientGameStateManager cashGameManager;
        private SNGGameStateManager sngGameManager;

        #region Lifecycle

        private void OnEnable()
        {
            LogDebug("PokerAudioController OnEnable - subscribing to events");

            if (EventBus.Instance != null)
            {
                // Every handler added here must also be removed in OnDisable. If EventBus is
                // missing at enable time, no events arrive until the next enable.
                EventBus.Instance.OnHoleCardsDealt += HandleHoleCardsDealt;
                EventBus.Instance.OnCommunityCardsUpdated += HandleCommunityCardsUpdated;
                EventBus.Instance.OnPlayerActionTaken += HandlePlayerActionTaken;
                EventBus.Instance.OnPotAwardedExtended += HandlePotAwarded;
                EventBus.Instance.OnPlayerTurnStarted += HandlePlayerTurnStarted;
                EventBus.Instance.OnHandEnded += HandleHandEnded;

                LogDebug("Subscribed to EventBus events");
            }
            else
            {
                LogDebug("WARNING: EventBus.Instance is null!");
            }

            // Cache manager references
            cashGameManager = ClientGameStateManager.Instance;
            sngGameManager = SNGGameStateManager.Instance;
        }

        private void OnDisable()
        {
            LogDebug("PokerAudioController OnDisable - unsubscribing from events");

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnHoleCardsDealt -= HandleHoleCardsDealt;
                EventBus.Instance.OnCommunityCardsUpdated -= HandleCommunityCardsUpdated;
                EventBus.Instance.OnPlayerActionTaken -= HandlePlayerActionTaken;
                EventBus.Instance.OnPotAwardedExtended -= HandlePotAwarded;
                EventBus.Instance.OnPlayerTurnStarted -= HandlePlayerTurnStarted;
                EventBus.Instance.OnHandEnded -= HandleHandEnded;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handle hole cards being dealt - plays card deal sounds.
        /// </summary>
        private void HandleHoleCardsDealt(List<Dictionary<string, object>> playerData)
        {
            LogDebug($"HandleHoleCardsDealt called with {playerData?.Count ?? 0} players");

            if (!playCardSounds)
            {
                LogDebug("Card sounds disabled, skipping");
                return;
            }

            // Count total cards to deal
            int totalCards = 0;
            if (playerData != null)
            {
                foreach (var player in playerData)
                {
                    if (player.ContainsKey("cards"))
                    {
                        var cards = player["cards"];
                        if (cards is List<Card> cardList)
                        {
                            totalCards += cardList.Count;
                        }
                        else if (cards is IList<object> cardIList)
                        {
                            totalCards += cardIList.Count;
                        }
                    }
                }
            }

            LogDebug($"Total cards to deal: {totalCards}");

            if (totalCards > 0)
            {
                StartCoroutine(PlayCardDealSounds(totalCards, cardDealDelay));
            }
        }

        /// <summary>
        /// Handle community cards being updated - plays flip sounds for new cards.
        /// </summary>
        private void HandleCommunityCardsUpdated(List<Dictionary<string, object>> cards)
        {
            // Calculate new cards - use state as source of truth, not event payload
            int currentCount = GetCommunityCardCount();
            // State is read instead of the event payload. If the state count has dropped, for
            // example after a new hand starts without a hand-ended event, the difference is
            // negative, nothing plays, and the baseline is reset.
            LogDebug($"HandleCommunityCardsUpdated called: {lastCommunityCardCount} -> {currentCount} cards (from state)");

            if (!playCardSounds)
            {
                LogDebug("Card sounds disabled, skipping");
                // The baseline is kept up to date while muted, so turning sounds back on doesn't
                // replay cards dealt earlier.
                lastCommunityCardCount = currentCount;
                return;
            }

            // Only the cards added since the last update make a sound. For example, 0→3 on the
            // flop plays three sounds, and 3→4 on the turn plays one.
            int newCards = currentCount - lastCommunityCardCount;
            if (newCards > 0)
            {
                LogDebug($"Playing {newCards} community card sounds");
                StartCoroutine(PlayCommunitySounds(newCards));
            }
            lastCommunityCardCount = currentCount;
        }

        /// <summary>
        /// Get community card count from whichever game manager has state.
        /// </summary>
        private int GetCommunityCardCount()
        {
            if (cashGameManager != null)
            {
                // The cash-game manager takes precedence whenever it is non-null, even if the SNG
                // manager also has state.
                return cashGameManager.CurrentTableState.communityCards?.Count ?? 0;
            }
            if (sngGameManager != null)
            {
                return sngGameManager.CurrentTableState.communityCards?.Count ?? 0;
            }
            return 0;
        }

        /// <summary>
        /// Play a number of card deal sounds, spaced by the given delay.
        /// </summary>
        private IEnumerator PlayCardDealSounds(int count, float delay)
        {
            LogDebug($"Playing {count} card deal sounds with {delay}s delay");

            for (int i = 0; i < count; i++)
            {
                // N cards give N sounds with N-1 waits between them. For example, 6 players with 2
                // cards each give 12 sounds across 11 × 0.15 = 1.65 s.
                PlaySound(cardDealSound, CARD_DEAL_KEY);
                if (i < count - 1)
                {
                    yield return new WaitForSeconds(delay);
                }
            }
        }

        /// <summary>
        /// Play a number of community card sounds, spaced by the community card delay.
        /// </summary>
        private IEnumerator PlayCommunitySounds(int count)
        {
            LogDebug($"Playing {count} community card sounds");

            for (int i = 0; i < count; i++)
            {
                PlaySound(communityCardSound, CARD_DEAL_COMMUNITY_KEY);
                if (i < count - 1)
                {
                    yield return new WaitForSeconds(communityCardDelay);
                }
            }
        }

        /// <summary>
        /// Handle player action (fold, check, call, bet, raise).
        /// </summary>
        private void HandlePlayerActionTaken(string playerId, string action, long amount, int seatIndex)
        {
            LogDebug($"HandlePlayerActionTaken: player={playerId}, action={action}, amount={amount}, seat={seatIndex}");

            if (!playBettingSounds)
            {
                LogDebug("Betting sounds disabled, skipping");
                return;
            }

            // Check if this is hero's action
            int mySeat = GetMySeatIndex();

            // Matching ignores case. A null action becomes the empty string and falls to the
            // default case.
            string actionLower = action?.ToLower() ?? "";
            switch (actionLower)
            {
                case "fold":
                    LogDebug("Playing fold sound");
                    PlaySound(foldSound, FOLD_SOUND_KEY);
                    break;
                case "check":
                    LogDebug("Playing check sound");
                    PlaySound(checkSound, CHECK_SOUND_KEY);
                    break;
                case "call":
                    LogDebug("Playing call sound");
                    PlaySound(callSound, CALL_CHIPS_KEY);
                    break;
                case "bet":
                    LogDebug("Playing bet sound");
                    PlaySound(betSound, BET_CHIPS_KEY);
                    break;
                case "raise":
                    LogDebug("Playing raise sound");
                    PlaySound(raiseSound, RAISE_SOUND_KEY);
                    break;
                // Both spellings of all-in map to the same sound.
                case "all_in":
                case "allin":
                    LogDebug("Playing all-in sound (using bet sound)");
                    PlaySound(betSound, BET_CHIPS_KEY);
                    break;
                default:
                    LogDebug($"Unknown action: {action}");
                    break;
            }
        }

        /// <summary>
        /// Handle pot awarded - plays win sound if hero won.
        /// </summary>
        private void HandlePotAwarded(string winnerId, long amount, Dictionary<string, object> handInfo, int seatIndex, int sidePotIndex, int totalSidePots)
        {
            LogDebug($"HandlePotAwarded: winner={winnerId}, amount={amount}, seat={seatIndex}, sidePot={sidePotIndex}/{totalSidePots}");

            if (!playWinSounds)
            {
                LogDebug("Win sounds disabled, skipping");
                return;
            }

            int mySeat = GetMySeatIndex();
            LogDebug($"My seat index: {mySeat}, winner seat: {seatIndex}");

            // Check if hero won
            if (mySeat >= 0 && seatIndex == mySeat)
            {
                // Only play once (for main pot or last side pot)
                if (sidePotIndex == 0 || totalSidePots <= 1)
                {
                    // The sound fires for the main pot, or when there is at most one pot. With
                    // three pots, a hero who wins pots 0 and 2 hears it once, and a hero who wins
                    // only pot 1 never hears it.
                    LogDebug("Hero won! Playing win pot sound");
                    PlaySound(winPotSound, WIN_POT_KEY);
                    HapticsManager.Instance?.TriggerHaptic(Haptics.HapticIntensity.Medium);
                }
            }
            else if (mySeat >= 0)
            {
                // Only the main pot (or last side pot) triggers other seats' feedback,
                // so the dopamine confirmation doesn't double-fire on side-pot wins.
                if (sidePotIndex == 0 || totalSidePots <= 1)
                {
                    // Other players' wins give light feedback only while the hero has a seat. With
                    // no seat (-1), neither branch runs.
                    HapticsManager.Instance?.TriggerHaptic(Haptics.HapticIntensity.Light);
                }
                LogDebug("Not hero's win, skipping sound");
            }
        }

        /// <summary>
        /// Handle player's turn starting - plays attention sound.
        /// </summary>
        private void HandlePlayerTurnStarted(string playerId, int seatIndex)
        {
            LogDebug($"HandlePlayerTurnStarted: player={playerId}, seat={seatIndex}");

            if (!playTurnAlert)
            {
                LogDebug("Turn alert disabled, skipping");
                return;
            }

            int mySeat = GetMySeatIndex();
            LogDebug($"My seat index: {mySeat}");

            if (mySeat >= 0 && seatIndex == mySeat)
            {
                LogDebug("Playing your turn sound");
                PlaySound(yourTurnSound, YOUR_TURN_KEY);
            }
            else
            {
                LogDebug("Not my turn, skipping sound");
            }
        }

        /// <summary>
        /// Handle hand ended - reset community card tracking.
        /// </summary>
        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            LogDebug($"HandleHandEnded: hand #{handNumber}, winners={winners?.Count ?? 0}");
            // Resetting to zero lets the next hand's flop count as three new cards rather than a
            // drop from the previous board.
            lastCommunityCardCount = 0;
        }

        #endregion

        #region Audio Playback

        /// <summary>
        /// Get my seat index from whichever game manager is active.
        /// </summary>
        private int GetMySeatIndex()
        {
            // -1 means no seat. A valid cash-game seat is returned before any SNG seat is checked.
            if (cashGameManager != null && cashGameManager.MySeatIndex >= 0)
            {
                return cashGameManager.MySeatIndex;
            }
            if (sngGameManager != null && sngGameManager.MySeatIndex >= 0)
            {
                return sngGameManager.MySeatIndex;
            }
            return -1;
        }

        /// <summary>
        /// Play a sound using assigned AudioClip or AudioManager fallback key.
        /// </summary>
        private void PlaySound(AudioClip clip, string fallbackKey)
        {
            if (AudioManager.Instance == null)
            {
                LogDebug("AudioManager.Instance is null!");
                return;
            }

            if (clip != null)
            {
                LogDebug($"Playing assigned AudioClip: {clip.name}");
                // An assigned clip is played by its name, so AudioManager must know that name as a
                // key.
                AudioManager.Instance.PlaySFX(clip.name, 1f);
            }
            else
            {
                LogDebug($"Playing fallback key: {fallbackKey}");
                AudioManager.Instance.PlaySFX(fallbackKey, 1f);
            }
        }

        /// <summary>
        /// Debug logging hook; messages are not written.
        /// </summary>
        private void LogDebug(string message)
        {
            // The flag is only read here, and nothing is written.
            _ = enableDebugLogs;
        }

        #endregion
    }
}
