namespace LorlaVo.Roulette.Data
{
    /// <summary>
    /// Fixed facts of the roulette layout. 0 and 00 (37) are green and in neither list.
    /// </summary>
    public static class RouletteConstants
    {
        public static readonly int[] RED_NUMBERS =
        {
            1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36
        };

        public static readonly int[] BLACK_NUMBERS =
        {
            2, 4, 6, 8, 10, 11, 13, 15, 17, 20, 22, 24, 26, 28, 29, 31, 33, 35
        };
    }
}
