/*
 * Draws names from three fixed lists of 40 entries each. Pick takes a uniform index from
 * UnityEngine.Random, and FormatDisplayName builds the quoted display form that EditNamePopup
 * sends to the server.
 */
namespace LorlaVo.Utilities
{
    /// <summary>
    /// Picks random first names, nicknames and surnames for players who do not choose their own.
    /// </summary>
    public static class RandomNameGenerator
    {
        private static readonly string[] FirstNames =
        {
            "Frankie", "Vinnie", "Rosa", "Sal", "Lou", "Maggie", "Tommy", "Dolores", "Eddie", "Connie",
            "Benny", "Lola", "Joey", "Vera", "Nicky", "Gloria", "Sammy", "Ruby", "Marty", "Stella",
            "Johnny", "Bette", "Harry", "Ida", "Rocco", "Dottie", "Leo", "Mae", "Artie", "Pearl",
            "Carmine", "Hazel", "Gus", "Nina", "Ray", "Frances", "Max", "Lillian", "Vic", "June"
        };

        /// <summary>
        /// Some nicknames hold a space, such as "Big Shot", which gives Frankie "Big Shot" Romano
        /// in the display form.
        /// </summary>
        private static readonly string[] Nicknames =
        {
            "Lucky", "Ace", "Slick", "Dice", "Big Shot", "Snake Eyes", "High Roller", "Jackpot", "Chips", "Velvet",
            "The Shark", "Two Tone", "Diamonds", "Sharp", "Smooth", "Blackjack", "Neon", "Cool Hand", "The Kid", "Boss",
            "Sugar", "Whisper", "Sparkle", "Maverick", "Fast Eddie", "Lady Luck", "Silver", "The Brain", "Golden", "Wildcard",
            "Roulette", "Moonlight", "Pinstripe", "Top Hat", "Easy Money", "The Duke", "Starlight", "Ringside", "Dapper", "Royal"
        };

        private static readonly string[] Surnames =
        {
            "Romano", "Malone", "Costello", "Delgado", "Marino", "Kowalski", "Fontaine", "Russo", "Sullivan", "Moretti",
            "Bianchi", "O'Hara", "Valentine", "Rossi", "Carter", "DeLuca", "Monroe", "Gallo", "Hayes", "Lombardi",
            "Sinclair", "Ricci", "Bennett", "Castillo", "Donovan", "Esposito", "Flynn", "Greco", "Harlow", "Conti",
            "Madison", "Navarro", "Palmer", "Quinn", "Santoro", "Thornton", "Vargas", "Whitmore", "Caruso", "Sterling"
        };

        public static string GetRandomFirstName() => Pick(FirstNames);

        public static string GetRandomSurname() => Pick(Surnames);

        public static string GetRandomNickname() => Pick(Nicknames);

        /// <summary>
        /// The display form used for player names, e.g. Frankie "Lucky" Romano.
        /// </summary>
        public static string FormatDisplayName(string firstName, string nickname, string surname)
        {
            // No trimming or null checks happen here. A null or empty nickname gives Frankie ""
            // Romano.
            return $"{firstName} \"{nickname}\" {surname}";
        }

        private static string Pick(string[] names)
        {
            // The int overload of Random.Range excludes its maximum, so indexes run 0 to Length-1.
            // For these 40-entry lists that is 0 to 39.
            return names[UnityEngine.Random.Range(0, names.Length)];
        }
    }
}
