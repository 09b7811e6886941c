/*
 * Wraps the friends and poker-invite endpoints in callback-style methods built on the base request
 * coroutines. Each method that sends a request first reloads the access token from SecureStorage
 * into UserToken. It then starts a GET, POST, PUT or DELETE and, in its callback, converts the
 * APIResponse to the caller's type. Failures are reported as null, or as false for the two boolean
 * methods, so callers must treat null as an error. The DTOs below map the backend's JSON to the
 * lists and results these methods return.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using LorlaVo.Storage;
using UnityEngine;

namespace LorlaVo.API
{
    /// <summary>
    /// Client for the friends social system. Extends BaseAPIClient the same
    /// way the other feature API clients do.
    /// </summary>
    public class FriendsAPIClient : BaseAPIClient
    {
        public FriendsAPIClient(APIConfig config) : base(config)
        {
            // Seeds UserToken from storage at construction; each request method reloads it again
            // before sending.
            RefreshAuthToken();
        }

        /// <summary>
        /// Pull the latest token from SecureStorage on every request. Auth
        /// could rotate between requests and we don't want the client's
        /// snapshot to drift.
        /// </summary>
        private void RefreshAuthToken()
        {
            // Only the access token is used, and the other two stored values are discarded. An
            // empty stored token leaves the current UserToken unchanged instead of clearing it.
            var (accessToken, _, _) = SecureStorage.LoadAuthTokens();
            if (!string.IsNullOrEmpty(accessToken))
            {
                UserToken = accessToken;
            }
        }

        // ---------- Search ----------

        public void SearchUsers(string query, Action<List<FriendSearchResult>> callback)
        {
            // Null or empty input is rejected locally: the callback receives null and no request
            // is sent.
            if (string.IsNullOrEmpty(query))
            {
                Utilities.Log.W("[FriendsAPIClient] SearchUsers called with empty query");
                callback?.Invoke(null);
                return;
            }

            RefreshAuthToken();
            // The query is URL-escaped because it goes into the query string, where a raw "&" or
            // space would break the parameter.
            string escaped = UnityEngine.Networking.UnityWebRequest.EscapeURL(query);
            StartCoroutine(GetRequest<List<FriendSearchResult>>(
                $"friends/search?query={escaped}",
                response =>
                {
                    // A null argument to the callback means failure. A successful search with no
                    // matches arrives as an empty, non-null list.
                    if (response != null && response.success && response.data != null)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] SearchUsers failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                }
            ));
        }

        // ---------- Requests ----------

        public void SendRequest(int friendId, Action<FriendRequestResult> callback)
        {
            RefreshAuthToken();
            // Success here needs a non-null FriendRequestResult, unlike RespondToRequest, which
            // accepts a success with no data.
            StartCoroutine(PostRequest<SendRequestBody, FriendRequestResult>(
                "friends/request",
                new SendRequestBody { friendId = friendId },
                response =>
                {
                    if (response != null && response.success && response.data != null)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] SendRequest({friendId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                },
                includeAuth: false
            ));
        }

        /// <summary>
        /// PUT /friends/request/:id with the accept/reject status.
        /// </summary>
        public void RespondToRequest(int friendshipId, bool accept, Action<FriendRequestResult> callback)
        {
            RefreshAuthToken();
            StartCoroutine(PutRequest<RespondBody, FriendRequestResult>(
                $"friends/request/{friendshipId}",
                new RespondBody { status = accept ? "accepted" : "rejected" },
                response =>
                {
                    // Only the success flag is checked, so a successful reply whose body
                    // deserializes to null hands the callback null, the same value used for
                    // failure.
                    if (response != null && response.success)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] RespondToRequest({friendshipId}, accept={accept}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                }
            ));
        }

        /// <summary>
        /// GET /friends/pending. Returns all pending friend REQUESTS where the
        /// current user is the RECIPIENT. Each entry's User is the REQUESTER.
        /// </summary>
        public void GetPending(Action<List<FriendPendingEntry>> callback)
        {
            RefreshAuthToken();
            StartCoroutine(GetRequest<List<FriendPendingEntry>>(
                "friends/pending",
                response =>
                {
                    // Same convention as the other list calls: null signals failure, and an empty
                    // list means there are no pending requests.
                    if (response != null && response.success && response.data != null)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] GetPending failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                }
            ));
        }

        /// <summary>
        /// GET /friends/pending/outgoing. Friend requests this user has
        /// SENT. Each entry's Friend is the recipient.
        /// </summary>
        public void GetOutgoingPending(Action<List<FriendOutgoingEntry>> callback)
        {
            RefreshAuthToken();
            StartCoroutine(GetRequest<List<FriendOutgoingEntry>>(
                "friends/pending/outgoing",
                response =>
                {
                    if (response != null && response.success && response.data != null)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] GetOutgoingPending failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                }
            ));
        }

        // ---------- Roster ----------

        public void GetFriends(Action<List<FriendEntry>> callback)
        {
            RefreshAuthToken();
            StartCoroutine(GetRequest<List<FriendEntry>>(
                "friends/list",
                response =>
                {
                    if (response != null && response.success && response.data != null)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] GetFriends failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                }
            ));
        }

        /// <summary>
        /// Takes friendId in the path, a different key from the friendshipId that RespondToRequest
        /// uses.
        /// </summary>
        public void RemoveFriend(int friendId, Action<FriendRemoveResult> callback)
        {
            RefreshAuthToken();
            StartCoroutine(DeleteRequest<FriendRemoveResult>(
                $"friends/{friendId}",
                response =>
                {
                    // As with RespondToRequest, success with no parsed data passes null to the
                    // callback.
                    if (response != null && response.success)
                        callback?.Invoke(response.data);
                    else
                    {
                        Utilities.Log.E($"[FriendsAPIClient] RemoveFriend({friendId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        callback?.Invoke(null);
                    }
                }
            ));
        }

        // ---------- Poker table invite (queue) ----------

        /// <summary>
        /// POST /poker/invite. Invites a friend to the given poker table and
        /// reports whether the request succeeded.
        /// </summary>
        public void InviteToPokerTable(int friendId, string tableId, Action<bool> callback)
        {
            RefreshAuthToken();
            StartCoroutine(PostRequest<PokerInviteBody, PokerInviteAck>(
                "poker/invite",
                new PokerInviteBody { friendId = friendId, tableId = tableId },
                response =>
                {
                    // The reply's own PokerInviteAck.success field is not read; only the
                    // transport-level success decides the result.
                    bool ok = response != null && response.success;
                    if (!ok)
                        Utilities.Log.E($"[FriendsAPIClient] InviteToPokerTable({friendId},{tableId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    callback?.Invoke(ok);
                },
                includeAuth: false
            ));
        }

        /// <summary>
        /// Check whether a poker table still exists and (optionally) is still
        /// hosted by the given user. Reports false for an empty table id or
        /// any failed request.
        /// </summary>
        public void CheckTableAvailable(string tableId, string hostUserId, Action<bool> callback)
        {
            // An empty table id reports false at once, without contacting the server.
            if (string.IsNullOrEmpty(tableId))
            {
                callback?.Invoke(false);
                return;
            }

            RefreshAuthToken();
            // Example: tableId "t1" and hostUserId "42" build
            // poker/table-available?tableId=t1&hostUserId=42. Without a host id, only the tableId
            // parameter is sent.
            string endpoint = "poker/table-available?tableId=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(tableId);
            if (!string.IsNullOrEmpty(hostUserId))
            {
                endpoint += "&hostUserId=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(hostUserId);
            }
            StartCoroutine(GetRequest<TableAvailableResult>(
                endpoint,
                response =>
                {
                    // A failed request, a missing payload and available=false all give false, and
                    // nothing is logged here, so the caller cannot tell an unreachable server from
                    // an unavailable table.
                    bool available = response != null && response.success && response.data != null && response.data.available;
                    callback?.Invoke(available);
                }
            ));
        }
    }

    // ---------- Body / response DTOs ----------

    [Serializable]
    internal class SendRequestBody
    {
        /// <summary>
        /// Newtonsoft serializes this as {"friendId":n}, the body of POST friends/request.
        /// </summary>
        public int friendId;
    }

    [Serializable]
    internal class PokerInviteBody
    {
        public int friendId;
        public string tableId;
    }

    /// <summary>
    /// Success ack for POST /poker/invite.
    /// </summary>
    [Serializable]
    public class PokerInviteAck
    {
        public bool success;
    }

    [Serializable]
    internal class RespondBody
    {
        public string status;
    }

    [Serializable]
    public class FriendSearchResult
    {
        public int id;
        public string display_name;
        /// <summary>
        /// Deserialized through JsonObjectToStringConverter so the field stays a string; AvatarDict
        /// parses it when read.
        /// </summary>
        [JsonConverter(typeof(JsonObjectToStringConverter))]
        public string avatar_data;
        public string status;
        public string relationship;
        /// <summary>
        /// Nullable, so a JSON null here deserializes without error.
        /// </summary>
        public int? friendship_id;

        /// <summary>
        /// Recomputed through FriendAvatar.Parse on every access rather than cached. JsonIgnore
        /// keeps it out of serialization.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> AvatarDict => FriendAvatar.Parse(avatar_data);
    }

    [Serializable]
    public class FriendRequestResult
    {
        public string message;
        public FriendshipRow friendship;
    }

    [Serializable]
    public class FriendshipRow
    {
        public int id;
        public int user_id;
        public int friend_id;
        public string status; // pending|accepted|rejected
    }

    /// <summary>
    /// Row from GET friends/pending (friend requests this user has received).
    /// One per incoming request; `User` is the requester.
    /// </summary>
    [Serializable]
    public class FriendPendingEntry
    {
        public int id;
        public int user_id;
        public int friend_id;
        public string status;
        public string createdAt;
        public string updatedAt;
        /// <summary>
        /// Field names, including the capitalized User, must match the reply's keys for Newtonsoft
        /// to fill them.
        /// </summary>
        public FriendUserSummary User;
    }

    [Serializable]
    public class FriendUserSummary
    {
        public int id;
        public string display_name;
        [JsonConverter(typeof(JsonObjectToStringConverter))]
        public string avatar_data;

        [JsonIgnore]
        public Dictionary<string, string> AvatarDict => FriendAvatar.Parse(avatar_data);
    }

    /// <summary>
    /// Friend entry from GET friends/list.
    /// </summary>
    [Serializable]
    public class FriendEntry
    {
        public int id;
        public string display_name;
        [JsonConverter(typeof(JsonObjectToStringConverter))]
        public string avatar_data;
        public string status;
        public string gameType;
        public string tableId;
        /// <summary>
        /// Nullable so a JSON null is accepted. By contrast, a null friendship_id would make
        /// Newtonsoft throw, and HandleResponse would then report the whole list as a parse
        /// failure.
        /// </summary>
        public int? stakeLevel;
        public int friendship_id;

        [JsonIgnore]
        public Dictionary<string, string> AvatarDict => FriendAvatar.Parse(avatar_data);
    }

    /// <summary>
    /// Row from GET friends/pending/outgoing — a request you've sent that
    /// the other user hasn't accepted/rejected yet.
    /// </summary>
    [Serializable]
    public class FriendOutgoingEntry
    {
        public int id;
        public int user_id;
        public int friend_id;
        public string status;
        public string createdAt;
        public string updatedAt;
        /// <summary>
        /// Holds the other party of a request this user sent, mirroring User in FriendPendingEntry.
        /// </summary>
        public FriendUserSummary Friend;
    }

    [Serializable]
    public class FriendRemoveResult
    {
        public string message;
        /// <summary>
        /// RemoveFriend passes this object to its callback without reading any of its fields.
        /// </summary>
        public int friendId;
    }

    /// <summary>
    /// Payload returned by GET /poker/table-available. The `available` flag is
    /// the only thing the client acts on; `reason` is informational.
    /// </summary>
    [Serializable]
    public class TableAvailableResult
    {
        /// <summary>
        /// Read by CheckTableAvailable only after a successful request with a non-null payload.
        /// </summary>
        public bool available;
        public string reason;
    }
}
