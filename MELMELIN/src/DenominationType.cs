namespace MELMELIN;

/// <summary>
/// Type of configured cash object.
/// </summary>
public enum DenominationType
{
    /// <summary>
    /// Values are set explicitly, so reordering these members does not change their numbers.
    /// </summary>
    COIN = 0x00,
    BANKNOTE = 0x01,
    BARCODE_TICKET = 0x02,
}
