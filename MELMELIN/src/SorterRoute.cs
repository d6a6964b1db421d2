namespace MELMELIN;

/// <summary>
/// Used to route notes to the primary or secondary route via calls to CashDevice.SetSorterRoute().
/// </summary>
public enum SorterRoute
{
    /// <summary>
    /// Notes are stacked into the cashbox.
    /// </summary>
    PRIMARY,
    /// <summary>
    /// Notes are routed to the recycler.
    /// </summary>
    SECONDARY,
}
