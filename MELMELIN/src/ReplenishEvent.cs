namespace MELMELIN;

/// <summary>
/// Events from a refill of the smart hopper.
/// </summary>
public enum ReplenishEvent
{
    /// <summary>
    /// Replenishing note is in the cashbox.
    /// </summary>
    REPLENISH_STORED,
    /// <summary>
    /// Replenishing note has moved to the payout recycler area.
    /// </summary>
    REPLENISH_SENT_TO_RC_TRAY,
    /// <summary>
    /// Cassette has been removed.
    /// </summary>
    REPLENISH_CASSETTE_REMOVED,
    /// <summary>
    /// Cassette has been replaced with a full one.
    /// </summary>
    REPLENISH_CASSETTE_REPLACED,
    /// <summary>
    /// Cassette is full.
    /// </summary>
    REPLENISH_CASSETTE_FULL
}
