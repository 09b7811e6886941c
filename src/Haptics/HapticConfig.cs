using UnityEngine;

namespace LorlaVo.Haptics
{
    /// <summary>
    /// Centralized haptic feedback configuration for consistent tactile feedback across mobile platforms.
    /// Includes iOS Core Haptics and Android VibrationEffect definitions.
    /// </summary>
    public static class HapticConfig
    {
        // iOS Core Haptics Types
        public const int iOS_Light = 0;    // UIImpactFeedbackGenerator.Light
        public const int iOS_Medium = 1;   // UIImpactFeedbackGenerator.Medium
        public const int iOS_Heavy = 2;    // UIImpactFeedbackGenerator.Heavy

        // iOS Notification Types
        public const int iOS_Success = 0;  // UINotificationFeedbackGenerator.Success
        public const int iOS_Warning = 1;  // UINotificationFeedbackGenerator.Warning
        public const int iOS_Error = 2;    // UINotificationFeedbackGenerator.Error

        // Android VibrationEffect Durations (milliseconds) - Legacy API
        public const int AndroidLegacy_Light = 30;       // Button taps
        public const int AndroidLegacy_Medium = 50;      // Raise/Call actions
        public const int AndroidLegacy_Heavy = 100;      // Important actions
        public const int AndroidLegacy_Selection = 20;   // Selection changes

        // Android VibrationEffect with Amplitude - Modern API
        // Format: (duration_ms, amplitude_0_to_255)
        public static readonly (int duration, int amplitude) Android_Light = (50, 50);      // Subtle, buttons
        public static readonly (int duration, int amplitude) Android_Medium = (80, 128);     // Poker actions
        public static readonly (int duration, int amplitude) Android_Heavy = (120, 255);     // Important actions
        public static readonly (int duration, int amplitude) Android_Selection = (25, 30);   // Selection changes

        // Roulette-specific timings
        public const float RouletteTotalDuration = 4.0f; // Total duration synchronized with animation
        // Pulse intervals in milliseconds, growing longer as the wheel slows down
        public static readonly int[] RouletteIntervals = new[]
        {
            100, 120, 150, 180, 220, 270, 330, 400
        };
    }
}
