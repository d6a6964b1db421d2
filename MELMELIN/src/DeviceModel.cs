namespace MELMELIN;

/// <summary>
/// A list of known Cashflow devices. When CashDevice.DeviceStarted event fires, the model of the device can be accessed from CashDevice.RequestDeviceInformation().
/// </summary>
public enum DeviceModel
{
    /// <summary>
    /// UNKNOWN is 0, so a DeviceModel that was never assigned reads as UNKNOWN. Values follow
    /// declaration order.
    /// </summary>
    UNKNOWN,
    NOTE_VALIDATOR,
    SPECTRAL_DEVICE,
    NV4000,
    SMART_HOPPER_3,
    SMART_HOPPER_4,
    SMART_COIN_SYSTEM,
    /// <summary>
    /// 130mm and 160mm variants.
    /// </summary>
    TWIN_SMART_COIN_SYSTEM,
    SMART_CURRENCY_SYSTEM,
    ST3000,
    NOTE_FLOAT,
}
