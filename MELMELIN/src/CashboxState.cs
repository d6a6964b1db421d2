namespace MELMELIN;

/// <summary>
/// Represents the current state of the Cashbox(CB) on a device(D) that has a CB.
/// <para />The CB state is available when DeviceState property is CASHBOX_REMOVED, CASHBOX_REPLACED, JAMMED or ERROR.
/// </summary>
public enum CashboxState
{
    /// <summary>
    /// The cashbox is in place and was empty.
    /// </summary>
    INSERTED,
    /// <summary>
    /// This means the cashbox has been removed.
    /// </summary>
    REMOVED,
    /// <summary>
    /// The cashbox has reached it's sensing point in the device.
    /// </summary>
    FULL
}
