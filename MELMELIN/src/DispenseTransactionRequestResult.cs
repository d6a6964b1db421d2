namespace MELMELIN;

/// <summary>
/// The result of a call to CashDevice.DispenseTransaction().
/// </summary>
public enum DispenseTransactionRequestResult
{
    /// <summary>
    /// NOT_SUPPORTED is 0 and OK is 1. A default value does not mean success.
    /// </summary>
    NOT_SUPPORTED,
    OK,
    BUSY,
    INVALID_INPUT,
    NOT_ENOUGH_VALUE,
    CANNOT_PAY_EXACT_AMOUNT,
    MULTI_CURRENCY_MODE,
}
