using System;

namespace LorlaVo.Roulette.Data
{
    /// <summary>
    /// Bet type constants for roulette game.
    /// </summary>
    public enum RouletteBetType
    {
        /// <summary>
        /// Payouts in comments are odds-to-one; a 10-chip Straight win returns 350 in winnings plus
        /// the 10-chip stake.
        /// </summary>
        Straight,   // Single number (35:1)
        Split,      // Two adjacent numbers (17:1)
        Street,     // Three numbers in a row (11:1)
        Corner,     // Four numbers (8:1)
        /// <summary>
        /// Valid only on a double-zero wheel and should be refused for single-zero layouts.
        /// </summary>
        FiveNumber, // 0, 00, 1, 2, 3 (6:1) - American only
        SixLine,    // Two streets - six numbers (5:1)
        Column,     // Third of the table (2:1)
        Dozen,      // First 12, middle 12, or last 12 (2:1)
        Red,        // Red numbers (1:1)
        Black,      // Black numbers (1:1)
        Odd,        // Odd numbers 1-35 (1:1)
        Even,       // Even numbers 2-36 (1:1)
        Low,        // 1-18 (1:1)
        High        // 19-36 (1:1)
    }
}
