using System;

namespace LorlaVo.Data
{
    /// <summary>
    /// Chips and gems credited by a pack.
    /// </summary>
    [Serializable]
    public class CurrencyData
    {
        public long chips;
        public long gems;
    }
}
