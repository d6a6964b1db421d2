namespace MELMELIN;

/// <summary>
/// Replenishment cassette mode.
/// </summary>
public enum ReplenishmentCassetteMode
{
    /// <summary>
    /// Replenish mode.
    /// </summary>
    RC_MODE_REPLENISH,
    /// <summary>
    /// Payout mode. Denomination of notes moved to cashbox - is payout area.
    /// </summary>
    RC_MODE_PAYOUT,
    /// <summary>
    /// RC_MODE_INVALID is the last value and marks a mode that is neither replenish nor payout.
    /// </summary>
    RC_MODE_INVALID,
}
