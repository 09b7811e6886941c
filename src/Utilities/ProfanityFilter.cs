using System.Collections.Generic;
using System.Text;

namespace LorlaVo.Utilities
{
    /// <summary>
    /// Word-list check for player-chosen names. Text is lower-cased and common look-alike
    /// characters are mapped back to letters (0→o, 1→i, 3→e, 4/@→a, 5/$→s, 7→t) before matching.
    /// </summary>
    public static class ProfanityFilter
    {
        private const string RejectedMessage = "That name isn't allowed. Please choose another.";

        /// <summary>
        /// Rejected when they appear as a whole word.
        /// </summary>
        private static readonly HashSet<string> BlockedWords = new HashSet<string>
        {
            "ass", "arse", "asshole", "arsehole", "bastard", "bitch", "bollocks", "boner", "boob", "boobs",
            "butthole", "cock", "crap", "cum", "cunt", "damn", "dick", "dildo", "dyke", "fag",
            "faggot", "fuck", "fucker", "fucking", "hitler", "jizz", "kike", "nazi", "nigga", "nigger",
            "penis", "piss", "porn", "prick", "pussy", "rape", "rapist", "retard", "shit", "slut",
            "spic", "tits", "twat", "vagina", "wank", "wanker", "whore"
        };

        /// <summary>
        /// Rejected anywhere in the text, even inside a longer word or across the gaps between
        /// words; kept to stems that do not occur inside ordinary names.
        /// </summary>
        private static readonly string[] BlockedStems =
        {
            "fuck", "shit", "nigger", "nigga", "faggot", "asshole", "motherf", "whore", "wanker"
        };

        /// <summary>
        /// Checks one name. On rejection, error holds the message to show the player.
        /// </summary>
        public static bool ValidateName(string name, out string error)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "Please enter a name.";
                return false;
            }

            if (ContainsProfanity(name))
            {
                error = RejectedMessage;
                return false;
            }

            error = null;
            return true;
        }

        public static bool ContainsProfanity(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string normalized = Normalize(text);

            foreach (string word in normalized.Split(' '))
            {
                if (word.Length > 0 && BlockedWords.Contains(word))
                {
                    return true;
                }
            }

            string joined = normalized.Replace(" ", "");
            foreach (string stem in BlockedStems)
            {
                if (joined.Contains(stem))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lower-cases, maps look-alike digits and symbols to letters and turns everything else
        /// into a word break.
        /// </summary>
        private static string Normalize(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char raw in text.ToLowerInvariant())
            {
                char c;
                switch (raw)
                {
                    case '0': c = 'o'; break;
                    case '1': c = 'i'; break;
                    case '!': c = 'i'; break;
                    case '3': c = 'e'; break;
                    case '4': c = 'a'; break;
                    case '@': c = 'a'; break;
                    case '5': c = 's'; break;
                    case '$': c = 's'; break;
                    case '7': c = 't'; break;
                    default: c = raw; break;
                }
                sb.Append(c >= 'a' && c <= 'z' ? c : ' ');
            }
            return sb.ToString();
        }
    }
}
