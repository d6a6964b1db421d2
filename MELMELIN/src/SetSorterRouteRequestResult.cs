namespace MELMELIN;

/// <summary>
/// The result of a call to CashDevice.SetSorterRoute().
/// </summary>
public enum SetSorterRouteRequestResult
{
    /// <summary>
    /// NOT_SUPPORTED is 0, so a default result is not OK.
    /// </summary>
    NOT_SUPPORTED,
    OK,
    BUSY,
    INVALID_INPUT,
    FAILED,
}
