/*
 * Sends avatar and profile changes to the server: saving the avatar layout and owned composite
 * parts, trading an owned item for gems, updating name fields, and fetching a suggested display
 * name. Each public method starts a coroutine that awaits an inherited PUT, POST or GET helper and
 * routes the wrapped response to one of the public UnityEvents. Profile updates split failures by
 * HTTP status: a 409 goes to the taken-name event, a 400 to the rejected-name event, and
 * everything else to the generic failure event, so the UI can react to each differently. Success
 * events carry the values the server returned rather than the ones sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace LorlaVo.API
{
    /// <summary>
    /// Avatar API client for updating character customization.
    /// Supports both basic cosmetics and composite avatar shop items.
    /// </summary>
    public class AvatarAPIClient : BaseAPIClient
    {
        /// <summary>
        /// The two maps have the same shapes as UserData's parsed avatar_data and
        /// owned_avatar_parts: string to string for the layout, and part id to count for owned
        /// parts.
        /// </summary>
        [Serializable]
        public class AvatarUpdateEvent : UnityEvent<Dictionary<string, string>, Dictionary<string, int>> { }

        /// <summary>
        /// Argument order is gems received, new gem balance, remaining quantity of the traded item,
        /// then the updated owned-parts map.
        /// </summary>
        [Serializable]
        public class ItemTradeEvent : UnityEvent<long, long, int, Dictionary<string, int>> { }

        /// <summary>
        /// Argument order is first name, surname, nickname, display name, the same order as
        /// UpdateProfile's parameters.
        /// </summary>
        [Serializable]
        public class ProfileUpdateEvent : UnityEvent<string, string, string, string> { }

        public AvatarUpdateEvent OnUpdateAvatarSuccess = new AvatarUpdateEvent();
        public UnityEvent<string> OnUpdateAvatarFailed = new UnityEvent<string>();

        public ItemTradeEvent OnTradeSuccess = new ItemTradeEvent();
        public UnityEvent<string> OnTradeFailed = new UnityEvent<string>();

        public ProfileUpdateEvent OnUpdateProfileSuccess = new ProfileUpdateEvent();
        public UnityEvent<string> OnUpdateProfileFailed = new UnityEvent<string>();

        // Server-rejected the requested display name (HTTP 400). Distinct from
        // OnUpdateProfileFailed (generic error) so the caller can let the player pick a different name.
        public UnityEvent<string> OnNameRejected = new UnityEvent<string>();

        // OnDisplayNameTaken fires on a 409; OnRandomName*Received/Failed are the replies to GetRandomName().
        public UnityEvent<string> OnDisplayNameTaken = new UnityEvent<string>();
        public UnityEvent<string> OnRandomNameReceived = new UnityEvent<string>();
        public UnityEvent<string> OnRandomNameFailed = new UnityEvent<string>();

        public AvatarAPIClient(APIConfig config) : base(config)
        {
        }

        /// <summary>
        /// Update user avatar with customization dictionary and owned composite parts
        /// </summary>
        public void UpdateAvatar(Dictionary<string, string> avatarData, Dictionary<string, int> ownedParts)
        {
            StartCoroutine(UpdateAvatarCoroutine(avatarData, ownedParts));
        }

        private IEnumerator UpdateAvatarCoroutine(Dictionary<string, string> avatarData, Dictionary<string, int> ownedParts)
        {
            // Both maps go into the request as given. On success, listeners receive the maps from
            // the response body, so any changes the server made reach the UI instead of the local
            // copies.
            UpdateAvatarRequest request = new UpdateAvatarRequest
            {
                avatar_data = avatarData,
                owned_avatar_parts = ownedParts
            };

            yield return PutRequest<UpdateAvatarRequest, UpdateAvatarResponse>(
                "auth/update-avatar",
                request,
                (APIResponse<UpdateAvatarResponse> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        OnUpdateAvatarSuccess?.Invoke(response.data.avatar_data, response.data.owned_avatar_parts);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[AvatarAPI] Avatar update failed: {response.message}");
                        OnUpdateAvatarFailed?.Invoke(response.message);
                    }
                }
            );
        }

        /// <summary>
        /// Trade an unwanted item for gems
        /// </summary>
        public void TradeItem(string itemId)
        {
            StartCoroutine(TradeItemCoroutine(itemId));
        }

        private IEnumerator TradeItemCoroutine(string itemId)
        {
            TradeItemRequest request = new TradeItemRequest
            {
                item_id = itemId
            };

            // Only the item id is sent; the gem amount and the new counts all come back from the
            // server.
            yield return PostRequest<TradeItemRequest, TradeItemResponse>(
                "auth/trade-item",
                request,
                (APIResponse<TradeItemResponse> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        // Forwards the response values in the ItemTradeEvent order, so listeners
                        // can replace their local gem balance and owned-parts map directly.
                        OnTradeSuccess?.Invoke(response.data.gems_received, response.data.new_gems_balance, response.data.remaining_quantity, response.data.owned_avatar_parts);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[AvatarAPI] Item trade failed: {response.message}");
                        OnTradeFailed?.Invoke(response.message);
                    }
                }
            );
        }

        /// <summary>
        /// Update user profile (name fields)
        /// </summary>
        public void UpdateProfile(string firstName, string surname, string nickname, string displayName)
        {
            StartCoroutine(UpdateProfileCoroutine(firstName, surname, nickname, displayName));
        }

        private IEnumerator UpdateProfileCoroutine(string firstName, string surname, string nickname, string displayName)
        {
            UpdateProfileRequest request = new UpdateProfileRequest
            {
                first_name = firstName,
                surname = surname,
                nickname = nickname,
                display_name = displayName
            };

            yield return PutRequest<UpdateProfileRequest, UpdateProfileResponseData>(
                "auth/update-profile",
                request,
                (APIResponse<UpdateProfileResponseData> response) =>
                {
                    // Checks run in order: success with a payload, then 409, then 400. A 409 or
                    // 400 never reaches OnUpdateProfileFailed, so a name clash is not treated as a
                    // hard error.
                    if (response.success && response.data != null)
                    {
                        OnUpdateProfileSuccess?.Invoke(
                            response.data.first_name,
                            response.data.surname,
                            response.data.nickname,
                            response.data.display_name
                        );
                    }
                    else if (response.statusCode == 409)
                    {
                        // Uniqueness conflict — distinguished by status code, not message text.
                        LorlaVo.Utilities.Log.W($"[AvatarAPI] Display name taken (HTTP 409): {response.message}");
                        // An empty or null server message is swapped for fixed text, so the
                        // taken-name listener always gets something to display.
                        OnDisplayNameTaken?.Invoke(string.IsNullOrEmpty(response.message)
                            ? "That name is already taken. Please choose another."
                            : response.message);
                    }
                    else if (response.statusCode == 400)
                    {
                        // Name rejected by the server — recoverable.
                        LorlaVo.Utilities.Log.W($"[AvatarAPI] Name rejected by server (HTTP 400): {response.message}");
                        OnNameRejected?.Invoke(string.IsNullOrEmpty(response.message)
                            ? "That name isn't allowed. Please choose another."
                            : response.message);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[AvatarAPI] Profile update failed: {response.message}");
                        OnUpdateProfileFailed?.Invoke(response.message);
                    }
                }
            );
        }

        /// <summary>
        /// Request a server-suggested display name of the given type.
        /// Any failure (error response or empty name) fires OnRandomNameFailed so a caller
        /// waiting on the request always gets an answer.
        /// </summary>
        public void GetRandomName(string nameType)
        {
            StartCoroutine(GetRandomNameCoroutine(nameType));
        }

        private IEnumerator GetRandomNameCoroutine(string nameType)
        {
            // nameType is inserted into the query string as is; for example, a value T requests
            // "names/random?type=T".
            yield return GetRequest<RandomNameResponse>(
                $"names/random?type={nameType}",
                (APIResponse<RandomNameResponse> response) =>
                {
                    // An empty name counts as failure even when the flag is true, so
                    // OnRandomNameReceived never receives null or an empty string.
                    if (response.success && response.data != null && !string.IsNullOrEmpty(response.data.name))
                    {
                        OnRandomNameReceived?.Invoke(response.data.name);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[AvatarAPI] Random name request failed: {response.message}");
                        // Only a null message is replaced by the fallback; an empty message is
                        // passed through unchanged.
                        OnRandomNameFailed?.Invoke(response.message ?? "Failed to get random name");
                    }
                }
            );
        }
    }

    // Request data structures

    [Serializable]
    public class UpdateAvatarRequest
    {
        /// <summary>
        /// Field names are the JSON keys the update-avatar endpoint reads, which is why they stay
        /// in snake case.
        /// </summary>
        public Dictionary<string, string> avatar_data;
        public Dictionary<string, int> owned_avatar_parts;
    }

    [Serializable]
    public class TradeItemRequest
    {
        public string item_id;
    }

    [Serializable]
    public class UpdateProfileRequest
    {
        public string first_name;
        public string surname;
        public string nickname;
        public string display_name;
    }

    [Serializable]
    public class UpdateAvatarResponse
    {
        public bool success;
        public string message;
        public Dictionary<string, string> avatar_data;
        public Dictionary<string, int> owned_avatar_parts;
    }

    [Serializable]
    public class TradeItemResponse
    {
        public bool success;
        public string message;
        public long gems_received;
        public long new_gems_balance;
        public long new_flash_balance;
        public Dictionary<string, int> owned_avatar_parts;
        public int remaining_quantity;
    }

    [Serializable]
    public class UpdateProfileResponseData
    {
        public int id;
        public string email;
        public long balance;
        public long gems;
        public string display_name;
        public string first_name;
        public string surname;
        public string nickname;
        public bool welcome_completed;
    }

    [Serializable]
    public class RandomNameResponse
    {
        public string name;
    }
}
