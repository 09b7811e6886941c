/*
 * String action codes for poker moves, plus a struct describing an action that timed out. The
 * codes include show and muck, which have no PokerAction enum member, and all-in is written
 * all_in.
 */
using System;
using LorlaVo.API;
using LorlaVo.Poker.Data;
using UnityEngine;
using Newtonsoft.Json;

namespace LorlaVo.Poker.Network
{
    public struct ActionTimeoutEvent
    {
        public string MessageId;
        public string Action;
        public long Amount;
        public float TimeoutSeconds;
    }
    public static class PokerActions
    {
        public const string FOLD = "fold";
        public const string CHECK = "check";
        public const string CALL = "call";
        public const string BET = "bet";
        public const string RAISE = "raise";
        public const string ALL_IN = "all_in";
        public const string SHOW = "show";
        public const string MUCK = "muck";
    }
}
