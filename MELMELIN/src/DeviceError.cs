namespace MELMELIN;

/// <summary>
/// Represents the error state of the device when the DeviceState parameter is ERROR.
/// <para />When CashDevice.DeviceState is ERROR a call to CashDevice.GetLastError() will give more detail on the error.
/// <para />Which error fields are set is also dependent on the device type.
/// </summary>
public enum DeviceError
{
    /// <summary>
    /// NONE is 0, so an unset DeviceError field reads as no error.
    /// </summary>
    NONE,
    /// <summary>
    /// Unable to connect to the device. The device could be already in use by another program or the device failed to respond.
    ///  Check the com port number is the correct which the NV4000/SMART_HOPPER/SMART_COIN_SYSTEM is connected. Check the power supply to the device.
    /// </summary>
    COMMS_LOST,
    /// <summary>
    /// The bill path may be jammed. The NV device stops its operation after it faces an error. Make sure the bill path is clear, then reset the NV device.
    /// </summary>
    NOTE_PATH_JAM,
    /// <summary>
    /// The stacker did not respond within the expected time. Make sure the stacker drawer has the back plate attached. Make sure the stacker drawer is pushed all the way in.
    /// </summary>
    STACKER_JAM,
    /// <summary>
    /// No cash can be collected from the NV4000/SMART_HOPPER/SMART_COIN_SYSTEM. The cashbox has been taken out from its home. Remove the cashbox then attach it again to reset the error. Coin full detection for smart systems.
    /// </summary>
    STACKER_FULL,
    /// <summary>
    /// This shares its name with DeviceState.CASHBOX_REMOVED, but the two enums number their
    /// members independently. Never cast one to the other.
    /// </summary>
    CASHBOX_REMOVED,
    UNSUPPORTED_DEVICE,
    /// <summary>
    /// The NV4000 device’s Replenishment Cassette has been removed.
    /// </summary>
    REPLENISHMENT_CASSETTE_REMOVED,
    /// <summary>
    /// An issue has occurred with the mechanism. Check for coin jams. Check mechanism is connected.
    /// </summary>
    COIN_MECH_ERROR,
    /// <summary>
    /// Members after NONE take implicit sequential values. Inserting a member shifts every later
    /// number, so new codes belong at the end.
    /// </summary>
    UNKNOWN,
    /// <summary>
    /// The command supplied to the device failed. The mode of the device when the command was issued may not have been correct.
    /// </summary>
    COMMAND_FAILED,
    /// <summary>
    /// There may be a problem starting the device. Power cycle or reset device.
    /// </summary>
    STARTUP_ERROR,
    HOPPER_PAYOUT_TIMEOUT,
    HOPPER_PAYOUT_MOTOR_NOT_DETECTED,
}
