namespace MELMELIN;

/// <summary>
/// Cashflow device types.
/// </summary>
public enum DeviceType
{
    /// <summary>
    /// BANKNOTE_VALIDATOR is 0, so a default DeviceType reads as a banknote validator, not UNKNOWN.
    /// </summary>
    BANKNOTE_VALIDATOR,
    /// <summary>
    /// present* SMART_COIN_DISPENSER
    /// </summary>
    SMART_HOPPER,
    /// <summary>
    /// present* SMART_COIN_ACCEPTOR and SMART_COIN_HOPPER
    /// </summary>
    TWIN_SMART_COIN_SYSTEM,
    /// <summary>
    /// present* RECYCLER
    /// </summary>
    MULTI_DENOMINATION_RECYCLER,
    /// <summary>
    /// present* SINGLE_TYPE_RECYCLER
    /// </summary>
    SINGLE_DENOMINATION_RECYCLER,
    /// <summary>
    /// present* PRINTER
    /// </summary>
    ADDON_PRINTER,
    /// <summary>
    /// present* SMART_COIN_ACCEPTOR
    /// </summary>
    SMART_COIN_SYSTEM,
    COIN_ELEVATOR,
    /// <summary>
    /// present* STANDALONE_PRINTER
    /// </summary>
    COUPON_PRINTER,
    NV4000,
    TEBS,
    TEBS_WITH_MULTI_DENOMINATION_RECYCLER,
    TEBS_WITH_SMART_TICKET,
    SMART_CURRENCY_SYSTEM,
    /// <summary>
    /// UNKNOWN is last here, while DeviceModel puts it first. The two enums' defaults differ.
    /// </summary>
    UNKNOWN
};
