namespace MELMELIN;

/// <summary>
/// Represents the device state of a cashflow device.
/// </summary>
public enum DeviceState
{
    /// <summary>
    /// The default state of the CashDevice class.
    /// </summary>
    NOT_CONNECTED,
    /// <summary>
    /// OpenCasSystem has been called. The device is not resetting, but waiting for a SSP poll. Check all wiring and power supplies to the device.
    /// </summary>
    CONNECTING,
    /// <summary>
    /// OpenCasSystem has connected. A reset command and various SSP commands will now be sent to the device.
    /// </summary>
    STARTING,
    /// <summary>
    /// DeviceStarted Event has fired. Stash settings are available and the CashDevice class is ready to accept and return funds. It's at this point that a payout command can be sent if necessary.
    /// </summary>
    STARTED,
    /// <summary>
    /// The device has been disabled by a host command.
    /// </summary>
    DISABLED,
    /// <summary>
    /// Device startup complete and NOT_CONNECTED state entered after a number of retries.
    /// </summary>
    IDLE,
    /// <summary>
    /// Validated cash has been detected and is either escrow, moving to cashbox or bezel hold.
    /// </summary>
    ACCEPTING,
    /// <summary>
    /// A payout operation is under way. The host now needs to continue to poll to monitor events during payout.
    /// </summary>
    DISPENSING,
    /// <summary>
    /// No value in this enum is set explicitly. Every number depends on its position, so inserting
    /// or reordering members renumbers all later states.
    /// </summary>
    FLOATING,
    /// <summary>
    /// An empty cashbox command has been issued. Cashbox contents should be sent to recycler and cashbox contents are counted for accounting.
    /// </summary>
    EMPTYING,
    /// <summary>
    /// A Replenish command has been issued. Cash will be taken from the recycler and placed into cashbox without accounting.
    /// </summary>
    REPLENISHING,
    /// <summary>
    /// A jam has occurred and is in recovery mode.
    /// </summary>
    JAM_RECOVERY,
    /// <summary>
    /// A fault with the device has occurred. See the DeviceError parameter for coverage.
    /// </summary>
    ERROR,
    /// <summary>
    /// From here on, the states carry no summary. Only their position fixes their value.
    /// </summary>
    DEVICE_FULL,
    RESET,
    /// <summary>
    /// CONNECTED is a separate value from CONNECTING and STARTING declared above. A switch on
    /// device state must handle each one.
    /// </summary>
    CONNECTED,
    /// <summary>
    /// A Stop device command has been called. CashDevice.StartPolling() should be used to restart the device.
    /// </summary>
    STOPPED,
    PURGING,
    PURGED,
    INITIALISING,
    /// <summary>
    /// CASHBOX_REMOVED and CASHBOX_REPLACED are two of the states named in CashboxState's summary.
    /// In those states, the cashbox state is meaningful.
    /// </summary>
    CASHBOX_REMOVED,
    CASHBOX_REPLACED,
    /// <summary>
    /// Stop device has been called and the device will be in the STOPPED device state once all commands have been sent.
    /// </summary>
    STOPPING,
    /// <summary>
    /// These later states mix coin mechanism, note float, bar code ticket and hopper stirring
    /// conditions. Which of them appear depends on the connected device.
    /// </summary>
    PAY_IN_ACTIVE,
    COIN_MECH_ENABLED,
    COIN_MECH_DISABLED,
    MAINTENANCE_REQUIRED,
    CHANNEL_DISABLE,
    CALIBRATION_FAILED,
    /// <summary>
    /// A fraud has occurred.
    /// </summary>
    FRAUD_ATTEMPT,
    LIFTER_EVENT,
    REJECTING,
    REJECTED,
    COIN_MECH_JAMMED,
    /// <summary>
    /// Note in the escrow area but not accepted because the cashbox is full and no recycler is installed or configured.
    /// </summary>
    NOTE_HELD_IN_BEZEL,
    BAR_CODE_TICKET_VALIDATED,
    BAR_CODE_TICKET_ACKNOWLEDGE,
    NOTE_FLOAT_REMOVED,
    NOTE_FLOAT_ATTACHED,
    NOTE_PATH_OPEN,
    STIRRING,
    STIRRED,
    PROCESS_EVENT,
    PROCESS_EVENT_END,
    JAMMED,
    COIN_MECH_ERROR,
    TUBE_JAM,
}
