/*
 * Wraps each CRM message action in one coroutine request started through the base client. Each
 * request's callback turns the reply into a UnityEvent. The message id a caller passes in is
 * echoed back in that event, so listeners can match a result to its message. Listing and choices
 * report failures through their own events. Read, archive, complete, claim and trigger failures
 * are only logged, so a listener waiting on those hears nothing when they fail. The DTOs at the
 * end hold the request bodies and reply data, with snake_case field names.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using LorlaVo.CRM;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    /// <summary>
    /// Client for the CRM (pager) messages: list, read, archive, task, reward, choice and
    /// trigger-event calls. Results are reported through the events below, which CRMManager
    /// listens to. The owner sets UserToken/RefreshToken before calling.
    /// </summary>
    public class CRMAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Raised with the list from each successful GetMessages; never null, because missing data
        /// becomes an empty list.
        /// </summary>
        public UnityEvent<List<CRMMessage>> OnMessagesReceived = new UnityEvent<List<CRMMessage>>();
        public UnityEvent<string> OnMessagesFailed = new UnityEvent<string>();
        public UnityEvent<int> OnMessageMarkedAsRead = new UnityEvent<int>();
        public UnityEvent<int> OnMessageArchived = new UnityEvent<int>();
        public UnityEvent<int, string, long> OnTaskCompleted = new UnityEvent<int, string, long>(); // messageId, rewardType, rewardAmount
        public UnityEvent<int, int, int> OnTaskAccepted = new UnityEvent<int, int, int>(); // messageId, completionCount, completionTarget
        public UnityEvent<int, string, long> OnRewardClaimed = new UnityEvent<int, string, long>(); // messageId, rewardType, rewardAmount
        public UnityEvent<int, int, long> OnChoiceSuccess = new UnityEvent<int, int, long>(); // messageId, choiceId, newBalance (-1 when none)
        public UnityEvent<int, string> OnChoiceFailed = new UnityEvent<int, string>(); // messageId, error
        public UnityEvent<bool, int> OnTriggerEventResponse = new UnityEvent<bool, int>(); // hasNewMessages, count

        public CRMAPIClient(APIConfig apiConfig) : base(apiConfig) { }

        /// <summary>
        /// GET crm/messages. A failure raises OnMessagesFailed with the server's message.
        /// </summary>
        public void GetMessages()
        {
            StartCoroutine(GetRequest<List<CRMMessage>>(
                "crm/messages",
                response =>
                {
                    // The null check must come before reading success; a null response and success
                    // == false both take the failure branch.
                    if (response != null && response.success)
                    {
                        // An empty body reads as no messages rather than a failure.
                        OnMessagesReceived.Invoke(response.data ?? new List<CRMMessage>());
                    }
                    else
                    {
                        // Both a null response and a response with a null message raise
                        // OnMessagesFailed("no response").
                        OnMessagesFailed.Invoke(response?.message ?? "no response");
                    }
                }
            ));
        }

        public void MarkAsRead(int messageId)
        {
            // The body is null and the id travels in the route; only success is checked, and the
            // reply data is never read.
            StartCoroutine(PostRequest<object, object>(
                $"crm/messages/{messageId}/read",
                null,
                response =>
                {
                    // On failure no event is raised. With a null response, statusCode reads
                    // through ?. and logs as an empty HTTP code.
                    if (response != null && response.success)
                        OnMessageMarkedAsRead.Invoke(messageId);
                    else
                        Log.E($"[CRMAPIClient] MarkAsRead({messageId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                }
            ));
        }

        public void ArchiveMessage(int messageId)
        {
            // Same shape as MarkAsRead: null body, id in the route, event only on success.
            StartCoroutine(PostRequest<object, object>(
                $"crm/messages/{messageId}/archive",
                null,
                response =>
                {
                    if (response != null && response.success)
                        OnMessageArchived.Invoke(messageId);
                    else
                        Log.E($"[CRMAPIClient] ArchiveMessage({messageId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                }
            ));
        }

        /// <summary>
        /// POST crm/messages/:id/complete. The server decides: a finished task raises
        /// OnTaskCompleted with its reward, otherwise the task counts as accepted and
        /// OnTaskAccepted carries its progress.
        /// </summary>
        public void CompleteTask(int messageId)
        {
            StartCoroutine(PostRequest<object, CRMTaskResult>(
                $"crm/messages/{messageId}/complete",
                null,
                response =>
                {
                    // Unlike GetMessages, data is required here because the branch below reads
                    // completed and the reward fields from it. A success with no data is only
                    // logged.
                    if (response == null || !response.success || response.data == null)
                    {
                        Log.E($"[CRMAPIClient] CompleteTask({messageId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                        return;
                    }

                    CRMTaskResult result = response.data;
                    // completed picks the event. For example, completed false with
                    // completion_count 2 and completion_target null arrives as (id, 2, 0).
                    if (result.completed)
                        OnTaskCompleted.Invoke(messageId, result.reward_type, result.reward_amount);
                    else
                        OnTaskAccepted.Invoke(messageId, result.completion_count, result.completion_target ?? 0);
                }
            ));
        }

        public void ClaimReward(int messageId)
        {
            StartCoroutine(PostRequest<object, CRMRewardResult>(
                $"crm/messages/{messageId}/claim",
                null,
                response =>
                {
                    // A success without data counts as failure and is logged, rather than raising
                    // OnRewardClaimed with empty reward values.
                    if (response != null && response.success && response.data != null)
                        OnRewardClaimed.Invoke(messageId, response.data.reward_type, response.data.reward_amount);
                    else
                        Log.E($"[CRMAPIClient] ClaimReward({messageId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                }
            ));
        }

        /// <summary>
        /// POST crm/messages/:id/choice. new_balance is sent back only when the choice cost
        /// chips; without it OnChoiceSuccess carries -1.
        /// </summary>
        public void MakeChoice(int messageId, int choiceId)
        {
            // The choice id goes in the JSON body as choice_id, while the message id goes in the
            // route.
            StartCoroutine(PostRequest<CRMChoiceBody, CRMChoiceResult>(
                $"crm/messages/{messageId}/choice",
                new CRMChoiceBody { choice_id = choiceId },
                response =>
                {
                    // Success here does not need data; a reply without it still raises
                    // OnChoiceSuccess.
                    if (response != null && response.success)
                    {
                        // Missing data and a null new_balance both give -1. A reply with
                        // new_balance 1500 passes 1500.
                        long newBalance = response.data?.new_balance ?? -1;
                        OnChoiceSuccess.Invoke(messageId, choiceId, newBalance);
                    }
                    else
                    {
                        // Unlike read or archive, a failed choice raises an event carrying the
                        // message id and either the server's message or "no response".
                        OnChoiceFailed.Invoke(messageId, response?.message ?? "no response");
                    }
                }
            ));
        }

        /// <summary>
        /// POST crm/trigger-event, which lets the server create event-driven messages
        /// (login, action, level_up, ...).
        /// </summary>
        public void TriggerEvent(string eventType, Dictionary<string, object> eventData)
        {
            // eventData goes into the body unchanged as event_data, next to the event_type string.
            StartCoroutine(PostRequest<CRMTriggerEventBody, CRMTriggerEventResult>(
                "crm/trigger-event",
                new CRMTriggerEventBody { event_type = eventType, event_data = eventData },
                response =>
                {
                    // Failures log at warning level and raise no event, so OnTriggerEventResponse
                    // fires only on a full success with data.
                    if (response != null && response.success && response.data != null)
                        OnTriggerEventResponse.Invoke(response.data.has_new_messages, response.data.count);
                    else
                        Log.W($"[CRMAPIClient] TriggerEvent({eventType}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                }
            ));
        }
    }

    // ---------- Body / response DTOs ----------

    [Serializable]
    internal class CRMChoiceBody
    {
        /// <summary>
        /// Serialized into the choice request body.
        /// </summary>
        public int choice_id;
    }

    [Serializable]
    internal class CRMTriggerEventBody
    {
        public string event_type;
        /// <summary>
        /// Values are typed object, so one event can carry numbers, strings or nested data
        /// together.
        /// </summary>
        public Dictionary<string, object> event_data;
    }

    [Serializable]
    internal class CRMTaskResult
    {
        /// <summary>
        /// Chooses between the two CompleteTask events. The reward fields are read only when this
        /// is true, and the progress fields only when it is false.
        /// </summary>
        public bool completed;
        public int completion_count;
        /// <summary>
        /// Nullable, so a missing target can be told apart from zero; CompleteTask still turns null
        /// into 0 for the event.
        /// </summary>
        public int? completion_target;
        public string reward_type;
        public long reward_amount;
    }

    [Serializable]
    internal class CRMRewardResult
    {
        /// <summary>
        /// Passed through unchanged in OnRewardClaimed.
        /// </summary>
        public string reward_type;
        public long reward_amount;
    }

    [Serializable]
    internal class CRMChoiceResult
    {
        /// <summary>
        /// Nullable; MakeChoice maps null to -1.
        /// </summary>
        public long? new_balance;
    }

    [Serializable]
    internal class CRMTriggerEventResult
    {
        public bool has_new_messages;
        /// <summary>
        /// Sent together with has_new_messages in OnTriggerEventResponse.
        /// </summary>
        public int count;
    }
}
