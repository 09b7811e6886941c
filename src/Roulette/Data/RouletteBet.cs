using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace LorlaVo.Roulette.Data
{
    /// <summary>
    /// One bet on the roulette board, as kept on the client and sent to the server with a spin.
    /// 00 is stored as the number 37. The type is sent as a snake_case string ("straight",
    /// "six_line", "five_number", ...), the same names the server uses for betType in payouts.
    /// </summary>
    [Serializable]
    public class RouletteBet
    {
        [JsonProperty("betType")]
        [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
        public RouletteBetType type;

        /// <summary>
        /// Numbers covered by the bet; null for column, dozen and even-money bets.
        /// </summary>
        [JsonProperty("numbers")]
        public int[] numbers;

        [JsonProperty("column")]
        public int column; // 1-3, Column bets only

        [JsonProperty("dozen")]
        public int dozen; // 1-3, Dozen bets only

        [JsonProperty("amount")]
        public long amount;

        /// <summary>
        /// Where the chip was placed on the board (display only, not sent to the server).
        /// </summary>
        [JsonIgnore]
        public Vector2 boardPosition;

        /// <summary>
        /// Key naming the board spot of this bet; bets on the same spot share a key.
        /// Keys: straight_N (straight_00 for 00), split_A_B (lower number first), street_N,
        /// corner_N_(N+3)_(N+1)_(N+4), five_number, sixline_N_(N+3), column_N, dozen_N,
        /// red, black, odd, even, low, high.
        /// </summary>
        public string GetPositionKey()
        {
            switch (type)
            {
                case RouletteBetType.Straight:
                    return $"straight_{NumberKey(numbers[0])}";

                case RouletteBetType.Split:
                    int a = Math.Min(numbers[0], numbers[1]);
                    int b = Math.Max(numbers[0], numbers[1]);
                    return $"split_{NumberKey(a)}_{NumberKey(b)}";

                case RouletteBetType.Street:
                    return $"street_{numbers[0]}";

                case RouletteBetType.Corner:
                    int n = numbers[0];
                    return $"corner_{n}_{n + 3}_{n + 1}_{n + 4}";

                case RouletteBetType.FiveNumber:
                    return "five_number";

                case RouletteBetType.SixLine:
                    return $"sixline_{numbers[0]}_{numbers[0] + 3}";

                case RouletteBetType.Column:
                    return $"column_{column}";

                case RouletteBetType.Dozen:
                    return $"dozen_{dozen}";

                default:
                    // Red, Black, Odd, Even, Low, High: one spot each
                    return type.ToString().ToLowerInvariant();
            }
        }

        // 37 stands for 00 and is written "00" in keys.
        private static string NumberKey(int number)
        {
            return number == 37 ? "00" : number.ToString();
        }

        public static RouletteBet CreateStraight(int number, long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = RouletteBetType.Straight,
                numbers = new int[] { number },
                amount = amount,
                boardPosition = boardPosition
            };
        }

        public static RouletteBet CreateSplit(int number1, int number2, long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = RouletteBetType.Split,
                numbers = new int[] { number1, number2 },
                amount = amount,
                boardPosition = boardPosition
            };
        }

        /// <summary>
        /// Street of three numbers starting at firstNumber (1, 4, 7, ... 34).
        /// </summary>
        public static RouletteBet CreateStreet(int firstNumber, long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = RouletteBetType.Street,
                numbers = new int[] { firstNumber, firstNumber + 1, firstNumber + 2 },
                amount = amount,
                boardPosition = boardPosition
            };
        }

        /// <summary>
        /// Corner of four numbers whose lowest is topLeftNumber: N, N+1, N+3, N+4
        /// (listed in the board's order N, N+3, N+1, N+4).
        /// </summary>
        public static RouletteBet CreateCorner(int topLeftNumber, long amount, Vector2 boardPosition)
        {
            int n = topLeftNumber;
            return new RouletteBet
            {
                type = RouletteBetType.Corner,
                numbers = new int[] { n, n + 3, n + 1, n + 4 },
                amount = amount,
                boardPosition = boardPosition
            };
        }

        /// <summary>
        /// 0, 00, 1, 2, 3 (double-zero wheel only).
        /// </summary>
        public static RouletteBet CreateFiveNumber(long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = RouletteBetType.FiveNumber,
                numbers = new int[] { 0, 37, 1, 2, 3 },
                amount = amount,
                boardPosition = boardPosition
            };
        }

        /// <summary>
        /// Two adjacent streets, six numbers starting at firstNumber.
        /// </summary>
        public static RouletteBet CreateSixLine(int firstNumber, long amount, Vector2 boardPosition)
        {
            int n = firstNumber;
            return new RouletteBet
            {
                type = RouletteBetType.SixLine,
                numbers = new int[] { n, n + 1, n + 2, n + 3, n + 4, n + 5 },
                amount = amount,
                boardPosition = boardPosition
            };
        }

        public static RouletteBet CreateColumn(int column, long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = RouletteBetType.Column,
                column = column,
                amount = amount,
                boardPosition = boardPosition
            };
        }

        public static RouletteBet CreateDozen(int dozen, long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = RouletteBetType.Dozen,
                dozen = dozen,
                amount = amount,
                boardPosition = boardPosition
            };
        }

        /// <summary>
        /// Even-money bet: Red, Black, Odd, Even, Low or High.
        /// </summary>
        public static RouletteBet CreateOutsideBet(RouletteBetType type, long amount, Vector2 boardPosition)
        {
            return new RouletteBet
            {
                type = type,
                amount = amount,
                boardPosition = boardPosition
            };
        }
    }
}
