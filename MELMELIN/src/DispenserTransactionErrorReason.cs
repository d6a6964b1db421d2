namespace MELMELIN;

/// <summary>
/// Used in conjunction with the DispenserTransactionState parameter passed in the DispenserTransaction event to get the reason for state DispenserTransactionState.ERROR.
/// </summary>
public enum DispenserTransactionErrorReason
{
    /// <summary>
    /// Values 0 to 9 are fixed explicitly. NONE goes with states other than
    /// DispenserTransactionState.ERROR.
    /// </summary>
    NONE = 0,
    BUSY = 1,
    NOT_ENOUGH_VALUE = 2,
    CANNOT_PAY_EXACT_AMOUNT = 3,
    DEVICE_DISABLED = 4,
    ERROR_DURING_PAYOUT = 5,
    JAMMED = 6,
    HALTED = 7,
    UNKNOWN = 8,
    TIME_OUT = 9,
}
