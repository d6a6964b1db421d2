namespace MELMELIN;

/// <summary>
/// The addresses of the NV4000 module types. By default the NV will be in Note Validator mode and no cassettes or payout hoppers have to be installed, but if any periferals are installed these are the channels.
/// </summary>
public enum NV4000_ModuleAddress
{
    /// <summary>
    /// Only the first member is explicit. The rest follow as 0x11 to 0x16, so their order must
    /// match CashDeviceModuleType.
    /// </summary>
    NV4000_MODULE_CONVEYOR = 0x10,
    NV4000_MODULE_RECYCLER_1,
    NV4000_MODULE_RECYCLER_2,
    NV4000_MODULE_RECYCLER_3,
    NV4000_MODULE_RECYCLER_4,
    NV4000_MODULE_INTERFACE,
    NV4000_MODULE_REPLENISHMENT_CASSETTE,
}
