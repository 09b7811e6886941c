using System;
using System.Collections.Generic;

namespace LorlaVo.Managers
{
    /// <summary>
    /// The single top-corner popup slot shared by the CRM, task-progress, season-pass milestone
    /// and rebuy popups, so only one of them is on screen at a time.
    /// A popup takes the slot with TryAcquire under its own id; when the slot is busy the id and
    /// its retry callback wait in arrival order. Release(id) gives up whatever that id has: the
    /// held slot, which then goes straight to the waiters in order, or its place in the queue.
    /// </summary>
    public static class PopupSlotManager
    {
        /// <summary>
        /// X of the shared column for popups anchored and pivoted on the top-right corner; the
        /// negative value insets them from the right edge.
        /// </summary>
        public const float AnchoredX = -10f;

        private static string holderId;
        private static readonly List<KeyValuePair<string, Action>> waiters = new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// True while some popup is queued for the slot; showing popups use it to cut their
        /// display short.
        /// </summary>
        public static bool HasWaiters => waiters.Count > 0;

        /// <summary>
        /// Takes the slot for popupId when it is free (or already held by popupId) and returns
        /// true. Otherwise popupId is queued, once, with onSlotFreed to be called when the slot
        /// frees up, and false is returned. The callback is expected to call TryAcquire again.
        /// </summary>
        public static bool TryAcquire(string popupId, Action onSlotFreed)
        {
            if (holderId == null || holderId == popupId)
            {
                holderId = popupId;
                RemoveWaiter(popupId);
                return true;
            }

            // A repeated request keeps its place in the queue and takes the newest callback.
            int index = waiters.FindIndex(w => w.Key == popupId);
            var entry = new KeyValuePair<string, Action>(popupId, onSlotFreed);
            if (index >= 0)
            {
                waiters[index] = entry;
            }
            else
            {
                waiters.Add(entry);
            }
            return false;
        }

        /// <summary>
        /// Frees the slot if popupId holds it and calls the waiters in order until one takes it;
        /// a waiter that does not take it is dropped. If popupId only waits, it leaves the queue.
        /// Any other id is ignored, so a late or repeated release cannot free another popup's slot.
        /// </summary>
        public static void Release(string popupId)
        {
            if (holderId != popupId)
            {
                RemoveWaiter(popupId);
                return;
            }

            holderId = null;
            while (holderId == null && waiters.Count > 0)
            {
                Action onSlotFreed = waiters[0].Value;
                waiters.RemoveAt(0);
                onSlotFreed?.Invoke();
            }
        }

        private static void RemoveWaiter(string popupId)
        {
            waiters.RemoveAll(w => w.Key == popupId);
        }
    }
}
