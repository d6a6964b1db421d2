namespace MELMELIN;

/// <summary>
/// The destination route for the denomination.
/// </summary>
public enum DenominationRoute
{
    /// <summary>
    /// Route to the cashbox.
    /// </summary>
    CASHBOX              = 0x00,
    /// <summary>
    /// Route to the recycler.
    /// </summary>
    RECYCLER             = 0x01,
    /// <summary>
    /// Route to the recycler.
    /// </summary>
    RECYCLER_1           = 0x02,
    /// <summary>
    /// Route to the recycler.
    /// </summary>
    RECYCLER_2           = 0x03,
    /// <summary>
    /// Route to the recycler.
    /// </summary>
    RECYCLER_3           = 0x04,
    /// <summary>
    /// Route to the recycler.
    /// </summary>
    RECYCLER_4           = 0x05,
    /// <summary>
    /// Route to the replenishment cassette.
    /// </summary>
    REPLENISHMENT_CASSETTE = 0x06,
    /// <summary>
    /// Cannot be set - for board information purposes only.
    /// </summary>
    PAYOUT               = 0x07,
}
