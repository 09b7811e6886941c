// Stand-in for Unity's UnityEngine.ColorUtility (engine not rebuilt): html colour string parsing and formatting.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        // Accepts "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" and a few colour names.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return TryName(htmlString.ToLowerInvariant(), ref color);

            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                char[] wide = new char[hex.Length * 2];
                for (int i = 0; i < hex.Length; i++) { wide[2 * i] = hex[i]; wide[2 * i + 1] = hex[i]; }
                hex = new string(wide);
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        /// <summary>
        /// Only the names below are recognised here, so anything else returns false; Unity's
        /// TryParseHtmlString also accepts further names such as orange, purple, navy, teal and
        /// lime.
        /// </summary>
        private static bool TryName(string name, ref Color color)
        {
            switch (name)
            {
                case "white": color = Color.white; return true;
                case "black": color = Color.black; return true;
                case "clear": color = Color.clear; return true;
                case "red": color = Color.red; return true;
                case "green": color = Color.green; return true;
                case "blue": color = Color.blue; return true;
                case "yellow": color = Color.yellow; return true;
                case "cyan": color = Color.cyan; return true;
                case "magenta": color = Color.magenta; return true;
                case "gray":
                case "grey": color = Color.gray; return true;
                default: return false;
            }
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }
}
