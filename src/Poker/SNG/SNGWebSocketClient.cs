/*
 * Turns SNG server messages into typed UnityEvents and sends SNG requests over the shared
 * WebSocketManager. IsRelevantMessage widens the base class's filter with the SNG and balance
 * message types. RouteGameSpecificMessage maps each accepted type string to its payload class from
 * SNGDataClasses and raises the matching event through ParseAndInvoke. The Send methods go the
 * other way, wrapping requests as named messages. Dispose strips every listener added here before
 * handing off to the base teardown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Newtonsoft.Json.Linq;
using LorlaVo.Poker.Network;
using LorlaVo.Managers;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// SNG WebSocket client - handles SNG-specific messages
    /// </summary>
    public class SNGWebSocketClient : BasePokerWebSocketClient
    {
        // ==================== UNITY EVENTS ====================
        
        public UnityEvent<SNGJoinedMessage> OnSNGJoined = new UnityEvent<SNGJoinedMessage>();
        /// <summary>
        /// Each event is raised for one server message type, with the payload parsed into its
        /// class. The fields are created inline, so they stay non-null unless a caller assigns null
        /// to one of these public fields.
        /// </summary>
        public UnityEvent<SNGLeftMessage> OnSNGLeft = new UnityEvent<SNGLeftMessage>();
        public UnityEvent<SNGPlayerJoinedMessage> OnSNGPlayerJoined = new UnityEvent<SNGPlayerJoinedMessage>();
        public UnityEvent<SNGPlayerLeftMessage> OnSNGPlayerLeft = new UnityEvent<SNGPlayerLeftMessage>();
        public UnityEvent<SNGReconnectedMessage> OnSNGReconnected = new UnityEvent<SNGReconnectedMessage>();
        public UnityEvent<SNGStartingMessage> OnSNGStarting = new UnityEvent<SNGStartingMessage>();
        public UnityEvent<SNGBlindLevelChangedMessage> OnBlindLevelChanged = new UnityEvent<SNGBlindLevelChangedMessage>();
        public UnityEvent<SNGBlindTimerMessage> OnBlindTimer = new UnityEvent<SNGBlindTimerMessage>();
        public UnityEvent<SNGPlayerEliminatedMessage> OnPlayerEliminated = new UnityEvent<SNGPlayerEliminatedMessage>();
        public UnityEvent<SNGFinishedMessage> OnSNGFinished = new UnityEvent<SNGFinishedMessage>();
        
        // Hand/Gameplay events
        public UnityEvent<SNGHandStartingMessage> OnHandStarting = new UnityEvent<SNGHandStartingMessage>();
        /// <summary>
        /// These four gameplay events fire from the hand_starting, dealer_button_moved,
        /// blinds_posted and action_moved cases of the routing switch.
        /// </summary>
        public UnityEvent<DealerButtonMovedMessage> OnDealerButtonMoved = new UnityEvent<DealerButtonMovedMessage>();
        public UnityEvent<SNGBlindsPostedMessage> OnBlindsPosted = new UnityEvent<SNGBlindsPostedMessage>();
        public UnityEvent<SNGActionMovedMessage> OnActionMoved = new UnityEvent<SNGActionMovedMessage>();
        public UnityEvent<BalanceUpdatedMessage> OnBalanceUpdated = new UnityEvent<BalanceUpdatedMessage>();
        public UnityEvent<ChipsReturnedMessage> OnChipsReturned = new UnityEvent<ChipsReturnedMessage>();
        
        /// <summary>
        /// The same constants feed both IsRelevantMessage and the routing switch, so the filter and
        /// the router match on identical strings.
        /// </summary>
        private const string BALANCE_UPDATED = "balance_updated";
        private const string CHIPS_RETURNED = "chips_returned";
        
        /// <summary>
        /// The manager is passed to the base class and later reached as webSocketManager by the
        /// Send methods.
        /// </summary>
        public SNGWebSocketClient(WebSocketManager wsManager) : base(wsManager) { }
        
        protected override string GetClientName() => "SNGWebSocketClient";
        
        protected override bool IsRelevantMessage(string type)
        {
            // Calling the base check first keeps the types it already accepts. The four gameplay
            // types are not in this list, so whether they get through depends on
            // base.IsRelevantMessage.
            return base.IsRelevantMessage(type) ||
                   type == "sng_joined" ||
                   type == "sng_left" ||
                   type == "sng_player_joined" ||
                   type == "sng_player_left" ||
                   type == "sng_reconnected" ||
                   type == "sng_starting" ||
                   type == "sng_blind_level_changed" ||
                   type == "sng_blind_timer" ||
                   type == "sng_player_eliminated" ||
                   type == "sng_finished" ||
                   type == BALANCE_UPDATED ||
                   type == CHIPS_RETURNED;
        }
        
        protected override void RouteGameSpecificMessage(string messageType, JToken dataToken)
        {
            // A type string with no case here falls through and is ignored without error.
            switch (messageType)
            {
                case "sng_joined":
                    ParseAndInvoke<SNGJoinedMessage>(dataToken, OnSNGJoined);
                    break;
                    
                case "sng_left":
                    ParseAndInvoke<SNGLeftMessage>(dataToken, OnSNGLeft);
                    break;
                    
                case "sng_player_joined":
                    ParseAndInvoke<SNGPlayerJoinedMessage>(dataToken, OnSNGPlayerJoined);
                    break;
                    
                case "sng_player_left":
                    ParseAndInvoke<SNGPlayerLeftMessage>(dataToken, OnSNGPlayerLeft);
                    break;
                    
                case "sng_reconnected":
                    ParseAndInvoke<SNGReconnectedMessage>(dataToken, OnSNGReconnected);
                    break;
                    
                case "sng_starting":
                    ParseAndInvoke<SNGStartingMessage>(dataToken, OnSNGStarting);
                    break;
                    
                case "sng_blind_level_changed":
                    ParseAndInvoke<SNGBlindLevelChangedMessage>(dataToken, OnBlindLevelChanged);
                    break;
                    
                case "sng_blind_timer":
                    ParseAndInvoke<SNGBlindTimerMessage>(dataToken, OnBlindTimer);
                    break;
                    
                case "sng_player_eliminated":
                    ParseAndInvoke<SNGPlayerEliminatedMessage>(dataToken, OnPlayerEliminated);
                    break;
                    
                case "sng_finished":
                    ParseAndInvoke<SNGFinishedMessage>(dataToken, OnSNGFinished);
                    break;
                    
                // Hand/Gameplay messages
                case "hand_starting":
                    // The payload's "dealerPosition" and "name" keys map onto dealerSeat and
                    // playerName through the JsonProperty attributes on the message classes.
                    ParseAndInvoke<SNGHandStartingMessage>(dataToken, OnHandStarting);
                    break;
                    
                case "dealer_button_moved":
                    ParseAndInvoke<DealerButtonMovedMessage>(dataToken, OnDealerButtonMoved);
                    break;
                    
                case "blinds_posted":
                    ParseAndInvoke<SNGBlindsPostedMessage>(dataToken, OnBlindsPosted);
                    break;
                    
                case "action_moved":
                    ParseAndInvoke<SNGActionMovedMessage>(dataToken, OnActionMoved);
                    break;
                    
                case BALANCE_UPDATED:
                    ParseAndInvoke<BalanceUpdatedMessage>(dataToken, OnBalanceUpdated);
                    break;
                    
                case CHIPS_RETURNED:
                    ParseAndInvoke<ChipsReturnedMessage>(dataToken, OnChipsReturned);
                    break;
            }
        }
        
        /// <summary>
        /// The fee is sent as given. Callers can check it first with SNGEntryFees.IsValid, where
        /// 1000 passes and 500 does not.
        /// </summary>
        public void SendJoinSNG(int entryFee, string playerName, Dictionary<string, string> avatarData,
            Dictionary<string, object> platformData = null)
        {
            // Backend expects both "avatarData" and "platformData" (can be empty dict)
            var messageData = new Dictionary<string, object>
            {
                { "entryFee", entryFee },
                { "playerName", playerName },
                { "avatarData", avatarData ?? new Dictionary<string, string>() },
                { "platformData", platformData ?? new Dictionary<string, object>() }
            };
            
            // A null avatarData or platformData is swapped for an empty dictionary, so both keys
            // are always present. If webSocketManager is null, nothing is sent and no error is
            // raised.
            webSocketManager?.SendMessage("sng_join", messageData);
        }
        
        public void SendLeaveSNG()
        {
            // Leaving takes no payload. The server's answer comes back as sng_left, which carries
            // the refunded amount, and raises OnSNGLeft.
            webSocketManager?.SendMessage("sng_leave", null);
        }
        
        public void SendGetState()
        {
            // The request is sent with no payload. No response type for it appears in the routing
            // switch above.
            webSocketManager?.SendMessage("get_sng_state", null);
        }
        
        /// <summary>
        /// Listeners are removed before base.Dispose runs, so no subscriber of these events is
        /// called during or after the base teardown. Any event added to this class needs its own
        /// line here.
        /// </summary>
        public override void Dispose()
        {
            OnSNGJoined?.RemoveAllListeners();
            OnSNGLeft?.RemoveAllListeners();
            OnSNGPlayerJoined?.RemoveAllListeners();
            OnSNGPlayerLeft?.RemoveAllListeners();
            OnSNGReconnected?.RemoveAllListeners();
            OnSNGStarting?.RemoveAllListeners();
            OnBlindLevelChanged?.RemoveAllListeners();
            OnBlindTimer?.RemoveAllListeners();
            OnPlayerEliminated?.RemoveAllListeners();
            OnSNGFinished?.RemoveAllListeners();
            OnHandStarting?.RemoveAllListeners();
            OnDealerButtonMoved?.RemoveAllListeners();
            OnBlindsPosted?.RemoveAllListeners();
            OnActionMoved?.RemoveAllListeners();
            OnBalanceUpdated?.RemoveAllListeners();
            OnChipsReturned?.RemoveAllListeners();
            
            base.Dispose();
        }
        
        /// <summary>
        /// Cleanup only forwards to Dispose, so calling both runs the same teardown twice.
        /// </summary>
        public void Cleanup()
        {
            Dispose();
        }
    }
}
