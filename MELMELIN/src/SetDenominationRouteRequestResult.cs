namespace MELMELIN;

/// <summary>
/// The result of a call to CashDevice.SetDenominationRoute().
/// </summary>
public enum SetDenominationRouteRequestResult
{
    /// <summary>
    /// NOT_SUPPORTED is 0, so a default result is not OK.
    /// </summary>
    NOT_SUPPORTED,
    OK,
    BUSY,
    INVALID_INPUT,
    INVALID_DEVICE_STATE,
    MULTI_CURRENCY_MODE,
}
