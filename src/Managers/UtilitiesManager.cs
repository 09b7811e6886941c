using System;
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Central utilities manager for common game operations.
    /// Provides formatting, string manipulation, color conversion, and math helpers.
    /// </summary>
    public static class UtilitiesManager
    {
        // ==================== NUMBER FORMATTING ====================
        
        /// <summary>
        /// Formats a number with commas, decimals, and unit suffixes.
        /// Examples: 408.82009 → "409", 1000 → "1,000", 1000000 → "1.0000m", 1000000000 → "1.0000bn"
        /// </summary>
        /// <param name="number">Number to format</param>
        /// <param name="decimals">Number of decimal places for millions and billions (default: 4)</param>
        /// <returns>Formatted number string</returns>
        public static string FormatNumber(object number, int decimals = 4)
        {
            double value = ConvertToDouble(number);
            bool isNegative = value < 0;
            double absValue = Math.Abs(value);
            string prefix = isNegative ? "-" : "";

            if (absValue >= 1_000_000_000)
            {
                double billions = absValue / 1_000_000_000.0;
                // decimals must be 0 or more for a valid "F" format; 1,234,567,890 with 4 decimals
                // gives "1.2346bn".
                return prefix + billions.ToString($"F{decimals}") + "bn";
            }
            else if (absValue >= 1_000_000)
            {
                double millions = absValue / 1_000_000.0;
                return prefix + millions.ToString($"F{decimals}") + "m";
            }
            else if (absValue >= 1_000)
            {
                return $"{prefix}{absValue:N0}"; // N0 = comma-separated integer, no decimals
            }
            else
            {
                return $"{prefix}{absValue:F0}"; // F0 = integer, no comma
            }
        }

        /// <summary>
        /// Formats a number with thousands separators (commas).
        /// Example: 1000 → "1,000", 1000000 → "1,000,000"
        /// </summary>
        public static string FormatNumberWithCommas(object number)
        {
            double value = ConvertToDouble(number);
            return value.ToString("N0");
        }

        /// <summary>
        /// Formats a number with compact notation (K, M, B only) without decimals for whole values.
        /// Examples: 1000 → "1k", 1500 → "1.5k", 3000000 → "3m", 2000000000 → "2bn"
        /// </summary>
        public static string FormatNumberCompact(object number)
        {
            double value = ConvertToDouble(number);
            double absValue = Math.Abs(value);
            string prefix = value < 0 ? "-" : "";

            if (absValue >= 1_000_000_000)
            {
                double billions = absValue / 1_000_000_000.0;
                // Whole values drop the decimal: 3,000,000 gives "3m" and 1,550,000 gives "1.6m".
                // The cast to int limits whole values to int range.
                string formatted = (billions % 1 == 0) ? $"{(int)billions}" : $"{billions:F1}";
                return prefix + formatted + "bn";
            }
            else if (absValue >= 1_000_000)
            {
                double millions = absValue / 1_000_000.0;
                string formatted = (millions % 1 == 0) ? $"{(int)millions}" : $"{millions:F1}";
                return prefix + formatted + "m";
            }
            else if (absValue >= 1_000)
            {
                double thousands = absValue / 1_000.0;
                // 999,999 gives "1000.0k", because the unit is picked before rounding.
                string formatted = (thousands % 1 == 0) ? $"{(int)thousands}" : $"{thousands:F1}";
                return prefix + formatted + "k";
            }
            else
            {
                return $"{prefix}{absValue:F0}";
            }
        }

        /// <summary>
        /// Formats a number as currency with 2 decimal places.
        /// Example: 1234.5 → "$1,234.50"
        /// </summary>
        public static string FormatCurrency(object number, string currencySymbol = "$")
        {
            double value = ConvertToDouble(number);
            return $"{currencySymbol}{value:N2}";
        }

        /// <summary>
        /// Converts any numeric type to double safely
        /// </summary>
        private static double ConvertToDouble(object value)
        {
            if (value == null)
                return 0.0;

            if (value is double d)
                return d;

            if (value is float f)
                return f;

            if (value is int i)
                return i;

            if (value is long l)
                return l;

            // Try parsing from string
            if (value is string s && double.TryParse(s, out double result))
                return result;

            Log.W($"[Utilities] Could not convert {value} to double, using 0");
            return 0.0;
        }

        /// <summary>
        /// Formats a time duration given in total seconds as HH:MM:SS.
        /// </summary>
        public static string FormatTime(float seconds)
        {
            // Hours are not wrapped at 24, so 90000 seconds gives "25:00:00". Negative input
            // produces negative fields.
            int totalSeconds = Mathf.FloorToInt(seconds);
            int hours = totalSeconds / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int secs = totalSeconds % 60;
            return string.Format("{0:D2}:{1:D2}:{2:D2}", hours, minutes, secs);
        }

        /// <summary>
        /// Formats a time duration given in total seconds as MM:SS (without hours).
        /// </summary>
        public static string FormatTimeShort(float seconds)
        {
            int totalSeconds = Mathf.FloorToInt(seconds);
            // Minutes are not wrapped at 60: 3725 seconds gives "62:05".
            int minutes = totalSeconds / 60;
            int secs = totalSeconds % 60;
            return string.Format("{0:D2}:{1:D2}", minutes, secs);
        }

        /// <summary>
        /// Formats time as a human-readable string in its largest whole unit.
        /// Example: 90 seconds → "1 minute"
        /// </summary>
        public static string FormatTimeHumanReadable(float seconds)
        {
            // Each unit is floored, never rounded: 119 seconds gives "1 minute" and 172800 gives
            // "2 days".
            int totalSeconds = Mathf.FloorToInt(seconds);
            
            if (totalSeconds < 60)
            {
                return $"{totalSeconds} second{(totalSeconds != 1 ? "s" : "")}";
            }
            
            int minutes = totalSeconds / 60;
            if (minutes < 60)
            {
                return $"{minutes} minute{(minutes != 1 ? "s" : "")}";
            }
            
            int hours = minutes / 60;
            if (hours < 24)
            {
                return $"{hours} hour{(hours != 1 ? "s" : "")}";
            }
            
            int days = hours / 24;
            return $"{days} day{(days != 1 ? "s" : "")}";
        }

        // ==================== STRING UTILITIES ====================

        /// <summary>
        /// Truncates a string to a maximum length with ellipsis.
        /// </summary>
        public static string TruncateString(string text, int maxLength, string suffix = "...")
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            if (text.Length <= maxLength)
                return text;
            
            // maxLength must be at least suffix.Length, otherwise Substring throws. Truncated
            // results are exactly maxLength long: ("abcdefgh", 5) gives "ab...".
            return text.Substring(0, maxLength - suffix.Length) + suffix;
        }

        /// <summary>
        /// Capitalizes the first letter of a string.
        /// </summary>
        public static string CapitalizeFirst(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            if (text.Length == 1)
                return text.ToUpper();
            
            return char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Converts a string to title case (capitalizes each word).
        /// </summary>
        public static string ToTitleCase(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // Runs of spaces collapse to a single space, and the trailing space is trimmed. The
            // rest of each word is lowercased.
            string[] words = text.Split(' ');
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            
            foreach (string word in words)
            {
                if (word.Length > 0)
                {
                    result.Append(CapitalizeFirst(word.ToLower()));
                    result.Append(" ");
                }
            }
            
            return result.ToString().TrimEnd();
        }

        /// <summary>
        /// Removes all whitespace from a string.
        /// </summary>
        public static string RemoveWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            
            // Only space, tab, newline and carriage return are removed; other Unicode whitespace
            // stays.
            return text.Replace(" ", "").Replace("\t", "").Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Checks if a string is null or empty or contains only whitespace.
        /// </summary>
        public static bool IsNullOrWhitespace(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        // ==================== COLOR UTILITIES ====================

        /// <summary>
        /// Converts a hex color string to Unity Color.
        /// Supports formats: "#RRGGBB", "#RRGGBBAA", "RRGGBB", "RRGGBBAA"
        /// </summary>
        public static Color ParseHexColor(string hex, Color fallback = default)
        {
            // A null hex throws here, before the fallback can be used. Unity's parser also accepts
            // named colours and short forms.
            if (!hex.StartsWith("#"))
                hex = "#" + hex;
            
            if (ColorUtility.TryParseHtmlString(hex, out Color color))
                return color;
            
            Log.W($"[Utilities] Failed to parse hex color: {hex}");
            return fallback;
        }

        /// <summary>
        /// Converts a Unity Color to hex string format.
        /// </summary>
        public static string ColorToHex(Color color, bool includeAlpha = false)
        {
            if (includeAlpha)
                return "#" + ColorUtility.ToHtmlStringRGBA(color);
            
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Lerps between two colors.
        /// </summary>
        public static Color LerpColor(Color a, Color b, float t)
        {
            return Color.Lerp(a, b, Mathf.Clamp01(t));
        }

        // ==================== MATH UTILITIES ====================

        /// <summary>
        /// Clamps a value between min and max.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Clamps a value between min and max.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Rounds a float to nearest int.
        /// </summary>
        public static int Round(float value)
        {
            return Mathf.RoundToInt(value);
        }

        /// <summary>
        /// Rounds a float to decimal places.
        /// </summary>
        public static float RoundToDecimals(float value, int decimals)
        {
            // Binary floats cannot hold every decimal exactly, so RoundToDecimals(1.005f, 2) may
            // return 1.0 and not 1.01.
            float multiplier = Mathf.Pow(10f, decimals);
            return Mathf.Round(value * multiplier) / multiplier;
        }

        /// <summary>
        /// Calculates percentage of value within range.
        /// </summary>
        public static float GetPercentage(float value, float total)
        {
            if (total == 0) return 0f;
            return (value / total) * 100f;
        }

        /// <summary>
        /// Gets value from percentage.
        /// </summary>
        public static float GetValueFromPercentage(float percentage, float total)
        {
            return (percentage / 100f) * total;
        }

        /// <summary>
        /// Generates a random integer between min (inclusive) and max (exclusive).
        /// </summary>
        public static int RandomInt(int min, int max)
        {
            return UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// Generates a random float between min and max (inclusive).
        /// </summary>
        public static float RandomFloat(float min, float max)
        {
            // The float overload of Unity's Random.Range includes max; the int overload above
            // excludes it.
            return UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// Randomly returns true or false.
        /// </summary>
        public static bool RandomBool()
        {
            return UnityEngine.Random.value >= 0.5f;
        }

        /// <summary>
        /// Shuffles an array using Fisher-Yates algorithm.
        /// </summary>
        public static void ShuffleArray<T>(T[] array)
        {
            // Working backwards, each element is swapped with a random index from 0 up to itself,
            // which gives every order equal probability. Empty and single-element arrays are left
            // as they are, and a null array throws.
            for (int i = array.Length - 1; i > 0; i--)
            {
                int randomIndex = UnityEngine.Random.Range(0, i + 1);
                T temp = array[i];
                array[i] = array[randomIndex];
                array[randomIndex] = temp;
            }
        }

        // ==================== VALIDATION ====================

        /// <summary>
        /// Checks if a string is a valid email format.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                var mail = new System.Net.Mail.MailAddress(email);
                return mail.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a string can be parsed as a number.
        /// </summary>
        public static bool IsNumeric(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return double.TryParse(text, out _);
        }

        /// <summary>
        /// Checks if a string contains only letters.
        /// </summary>
        public static bool IsAlphabetic(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Unicode letters count, so accented and non-Latin letters pass.
            foreach (char c in text)
            {
                if (!char.IsLetter(c))
                    return false;
            }

            return true;
        }

        // ==================== PLATFORM UTILITIES ====================

        /// <summary>
        /// Checks if the platform is mobile (iOS or Android).
        /// </summary>
        public static bool IsMobile()
        {
            return Application.platform == RuntimePlatform.Android || 
                   Application.platform == RuntimePlatform.IPhonePlayer;
        }

        /// <summary>
        /// Checks if the platform is iOS.
        /// </summary>
        public static bool IsIOS()
        {
            return Application.platform == RuntimePlatform.IPhonePlayer;
        }

        /// <summary>
        /// Checks if the platform is Android.
        /// </summary>
        public static bool IsAndroid()
        {
            return Application.platform == RuntimePlatform.Android;
        }

        /// <summary>
        /// Checks if the platform is desktop (Windows, Mac, or Linux).
        /// </summary>
        public static bool IsDesktop()
        {
            return Application.platform == RuntimePlatform.WindowsPlayer || 
                   Application.platform == RuntimePlatform.OSXPlayer || 
                   Application.platform == RuntimePlatform.LinuxPlayer;
        }

        /// <summary>
        /// Checks if the app is running in the Unity editor.
        /// </summary>
        public static bool IsEditor()
        {
            return Application.isEditor;
        }
    }
}
