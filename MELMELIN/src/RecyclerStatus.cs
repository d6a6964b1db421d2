namespace MELMELIN;

/// <summary>
/// Status of the Recycler(R) when polled.
/// </summary>
public enum RecyclerStatus
{
    /// <summary>
    /// OK is 0, so a default RecyclerStatus reads as healthy.
    /// </summary>
    OK,
    OUT_OF_SERVICE,
    /// <summary>
    /// Burst of stored bank notes do not match the bank notes configured in recycling mode.
    /// </summary>
    INCOMPATABLE_CURRENCY,
    REQUIRES_EMPTYING,
    FULL,
}
