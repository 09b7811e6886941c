/*
 * Constant string values naming each friend relationship state: none, pending outgoing or
 * incoming, accepted, or request limit reached.
 */
using Newtonsoft.Json;

namespace LorlaVo.API
{
    public static class FriendRelationship
    {
        public const string None = "none";
        public const string PendingOutgoing = "pending_outgoing";
        public const string PendingIncoming = "pending_incoming";
        public const string Accepted = "accepted";
        public const string RequestLimitReached = "request_limit_reached";
    }
}
