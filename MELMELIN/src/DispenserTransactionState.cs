namespace MELMELIN;

/// <summary>
/// The state of the current transaction. Part of the DispenserTransaction event.
/// </summary>
public enum DispenserTransactionState
{
    /// <summary>
    /// IN_PROGRESS is 0, so a default state reads as an ongoing transaction.
    /// </summary>
    IN_PROGRESS,
    COMPLETED,
    ERROR,
}
