using UnityEngine;

namespace LorlaVo.Utilities
{
    /// <summary>
    /// The game's log: D (debug), W (warning) and E (error) over the engine's Debug log.
    /// </summary>
    public static class Log
    {
        public static void D(string message) => Debug.Log(message);
        public static void W(string message) => Debug.LogWarning(message);
        public static void E(string message) => Debug.LogError(message);
    }
}
