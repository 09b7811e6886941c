using System;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Refund of a game left unfinished in an earlier session, as the active-game check reports
    /// it: the stake returned and the balance after it.
    /// </summary>
    [Serializable]
    public class InterruptedRefund
    {
        public long amount;
        public long newBalance;
    }
}
