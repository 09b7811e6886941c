/*
 * Exposes the messenger operations as static calls that do no messenger work. Every void method
 * returns at once and GetUnreadCount always reports 0. TrackEvent only serializes non-null
 * metadata to JSON and discards the string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using LorlaVo.API;
using LorlaVo.Debugging;
using LorlaVo.Haptics;
using Log = LorlaVo.Utilities.Log;

namespace LorlaVo.Intercom
{
    /// <summary>
    /// Stub bridge for the Intercom messenger; the calls do nothing.
    /// </summary>
    internal static class IntercomBridge
    {
        public static void Initialize(string apiKey, string appId) { }
        public static void LoginUser(string uid, string email, string name) { }
        public static void Logout() { }
        public static void UpdateAttribute(string key, string value) { }
        public static void TrackEvent(string name, Dictionary<string, object> meta = null)
        {
            if (meta != null)
            {
                JsonConvert.SerializeObject(meta);
            }
        }
        public static void PresentMessenger() { }
        public static int GetUnreadCount() => 0;
    }
}
