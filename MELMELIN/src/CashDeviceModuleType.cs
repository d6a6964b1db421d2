namespace MELMELIN;

/// <summary>
/// Module types for the NV4000 type cash device.
/// <para />NV4000 devices will have a module selected when creating so CashDevice access will be limited to that module only.
/// </summary>
public enum CashDeviceModuleType
{
    /// <summary>
    /// Values are implicit from 0 in declared order. NV4000_ModuleAddress lists the same modules in
    /// the same order, starting at 0x10.
    /// </summary>
    CONVEYOR,
    RECYCLER_1,
    RECYCLER_2,
    RECYCLER_3,
    RECYCLER_4,
    INTERFACE,
    REPLENISH_CASS,
}
