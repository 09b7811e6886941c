/*
 * Enum of poker player moves, with None as default value.
 */
namespace LorlaVo.Poker.Data
{
    public enum PokerAction
    {
        None,
        Fold,
        Check,
        Call,
        Bet,
        Raise,
        AllIn
    }
}
