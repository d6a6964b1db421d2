namespace MELMELIN;

/// <summary>
/// The current transaction type.
/// </summary>
public enum DispenserTransactionType
{
    /// <summary>
    /// PAYOUT is 0 and therefore the default transaction type.
    /// </summary>
    PAYOUT,
    FLOAT,
    REPLENISH,
    EMPTY,
    PAYOUT_BY_DENOMINATION,
    COIN_STIR,
}
