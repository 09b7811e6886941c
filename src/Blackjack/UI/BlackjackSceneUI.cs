/*
 * Fills the blackjack scene's dealer marker and the local player's name, balance and avatar once
 * at Start, using PlayerDataManager's current data. After that, EventBus's balance event keeps the
 * balance label current while the object is enabled. The handler is added in OnEnable and removed
 * in OnDisable. Because OnEnable runs before Start, a balance event may update the label before
 * Start overwrites it with the stored balance.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using LorlaVo.Managers;
using LorlaVo.API;
using LorlaVo.Utilities;
using Newtonsoft.Json;

namespace LorlaVo.Blackjack.UI
{
    /// <summary>
    /// UI manager for blackjack scene - handles dealer and player UI elements
    /// </summary>
    public class BlackjackSceneUI : MonoBehaviour
    {
        [Header("Dealer UI")]
        [SerializeField] private TextMeshProUGUI dealerLabel; // "D" for dealer
        
        [Header("Player UI")]
        [SerializeField] private TextMeshProUGUI playerNameLabel;
        [SerializeField] private TextMeshProUGUI balanceLabel;
        [SerializeField] private GameObject avatarDisplayObject; // GameObject with AvatarDisplayNode component
        
        private void Start()
        {
            InitializeDealerUI();
            InitializePlayerUI();
            SubscribeToEvents();
        }
        
        private void OnEnable()
        {
            // Subscribes only if the bus already exists when the object is enabled. A bus created
            // later is not picked up until the next enable.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += UpdateBalanceDisplay;
            }
        }
        
        private void OnDisable()
        {
            // Removing the handler mirrors OnEnable, so a disabled or destroyed UI stops receiving
            // balance updates.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= UpdateBalanceDisplay;
            }
        }
        
        /// <summary>
        /// Initializes dealer UI elements
        /// </summary>
        private void InitializeDealerUI()
        {
            // Set dealer label
            if (dealerLabel != null)
            {
                dealerLabel.text = "D";
            }
        }
        
        /// <summary>
        /// Initializes player UI elements using existing user data
        /// </summary>
        private void InitializePlayerUI()
        {
            // Use PlayerDataManager directly - user must be authenticated to reach game scenes
            if (PlayerDataManager.Instance != null)
            {
                // If either the manager or its data is missing, the name, balance and avatar keep
                // their scene values. Only the missing-data case is logged.
                var currentPlayerData = PlayerDataManager.Instance.CurrentPlayerData;
                if (currentPlayerData != null)
                {
                    UpdatePlayerName(currentPlayerData.display_name);
                    UpdateBalanceDisplay(currentPlayerData.balance);
                    LoadPlayerAvatar(currentPlayerData);
                }
                else
                {
                    Log.W($"[BlackjackSceneUI] User data not available at initialization");
                }
            }
        }
        
        /// <summary>
        /// Subscribes to relevant events
        /// </summary>
        private void SubscribeToEvents()
        {
        }
        
        /// <summary>
        /// Updates player name display
        /// </summary>
        private void UpdatePlayerName(string displayName)
        {
            if (playerNameLabel != null)
            {
                // A null name falls back to "Player"; an empty string is shown as it is.
                playerNameLabel.text = displayName ?? "Player";
            }
        }
        
        /// <summary>
        /// Updates balance display
        /// </summary>
        private void UpdateBalanceDisplay(long balance)
        {
            if (balanceLabel != null)
            {
                string formattedBalance = UtilitiesManager.FormatNumber(balance);
                balanceLabel.text = formattedBalance;
            }
        }
        
        /// <summary>
        /// Loads player avatar from serialized avatar data
        /// </summary>
        private void LoadPlayerAvatar(UserData userData)
        {
            // avatar_data is read as a JSON object with string keys and string values. A parse
            // failure is logged and the avatar is left as it was, while a missing node or empty
            // data only logs a warning.
            if (avatarDisplayObject != null && userData != null)
            {
                // Get the AvatarDisplayNode component
                var avatarDisplayNode = avatarDisplayObject.GetComponent<AvatarDisplayNode>();
                if (avatarDisplayNode != null)
                {
                    // Parse avatar data from JSON string and load avatar
                    if (!string.IsNullOrEmpty(userData.avatar_data))
                    {
                        try
                        {
                            var avatarData = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(userData.avatar_data);
                            // A JSON literal null deserializes to null and is skipped without any
                            // log.
                            if (avatarData != null)
                            {
                                avatarDisplayNode.LoadAvatarFromData(avatarData);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Log.E($"[BlackjackSceneUI] Failed to parse avatar data: {ex.Message}");
                        }
                    }
                    else
                    {
                        Log.W($"[BlackjackSceneUI] No avatar data available");
                    }
                }
                else
                {
                    Log.W($"[BlackjackSceneUI] AvatarDisplayNode component not found on avatar GameObject");
                }
            }
        }
    }
}
