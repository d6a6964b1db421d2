namespace MELMELIN;

/// <summary>
/// Result code for CashDevice.OpenCashSystem().
/// </summary>
public enum CashSystemOpenResult
{
    /// <summary>
    /// The cash system has been successfully opened by the com port.
    /// </summary>
    OK,
    /// <summary>
    /// The caller has already called OpenCashSystem.
    /// </summary>
    ALREADY_OPEN,
    /// <summary>
    /// The port could not be opened.
    /// </summary>
    PORT_ERROR,
}
